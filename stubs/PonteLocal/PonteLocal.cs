// Stand-in (stub) for the maker's phone bridge server, which cannot be had here. It is a small relay
// for 127.0.0.1, written from what src/Ponte.cs and src/TestePonte.cs send and expect:
//   ws://HOST/pc?pc=ID&seg=SEGREDO   the PC (Ponte.cs); the first secret seen for an id is the one that counts
//   POST http://HOST/parear           {pc, codigo, nome} -> {ok, token, dev}: a code the PC asked for ({"t":"codigo"}) pairs a phone
//   ws://HOST/cel?pc=ID&tok=TOKEN     the paired phone; any other token is refused at the handshake
// It carries "cmd" from the phone to the PC (with dev and nome), "resp" back to that phone, and everything
// else the PC sends ("estado", "evento") to its phone; tells the PC who is paired and watching ("ola",
// "celulares", "pareado") and the phone when the PC leaves or comes back ("pc"); one phone per PC: pairing
// another one, or "remover" from the PC, drops the old phone and its token.
// WebSocket (RFC 6455) and HTTP are done by hand on a TcpListener: Mono's HttpListener has no WebSockets.
// Start: dotnet build stubs/PonteLocal/PonteLocal.csproj && mono stubs/PonteLocal/bin/Debug/net48/PonteLocal.exe [PORTA]
// then MAGO_PONTE_URL=ws://127.0.0.1:PORTA.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace CydaZo.Stubs
{
    public class PonteLocal : IDisposable
    {
        const string Desligado = "O PC está desligado ou sem internet.";
        static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 8 * 1024 * 1024 };
        readonly TcpListener ouvinte;
        readonly object trava = new object();
        readonly Dictionary<string, Pc> pcs = new Dictionary<string, Pc>();
        readonly Dictionary<string, Codigo> codigos = new Dictionary<string, Codigo>();
        volatile bool ligado;
        public TimeSpan ValidadeDoCodigo = TimeSpan.FromMinutes(5);

        class Pc { public string Id, Segredo; public Ligacao Ws; public Celular Cel; }
        class Celular { public string Dev, Nome, Token; public Ligacao Ws; }
        class Codigo { public string Pc; public DateTime Expira; }

        // Porta 0: o sistema escolhe uma livre (veja Porta e Url depois de Iniciar).
        public PonteLocal(int porta) { ouvinte = new TcpListener(IPAddress.Loopback, porta); }
        public int Porta { get { return ((IPEndPoint)ouvinte.LocalEndpoint).Port; } }
        public string Url { get { return "ws://127.0.0.1:" + Porta; } }

        public static int Main(string[] args)
        {
            using (PonteLocal p = new PonteLocal(args.Length > 0 ? int.Parse(args[0]) : 8799))
            {
                p.Iniciar();
                Console.WriteLine("Ponte local em " + p.Url + " (MAGO_PONTE_URL=" + p.Url + "); Ctrl+C para parar.");
                Thread.Sleep(Timeout.Infinite);
            }
            return 0;
        }

        public void Iniciar()
        {
            ouvinte.Start();
            ligado = true;
            new Thread(Aceitar) { IsBackground = true, Name = "Ponte local" }.Start();
        }

        public void Dispose()
        {
            ligado = false;
            try { ouvinte.Stop(); } catch { }
            List<Ligacao> todas;
            lock (trava) todas = pcs.Values.SelectMany(p => new[] { p.Ws, p.Cel == null ? null : p.Cel.Ws }).Where(w => w != null).ToList();
            foreach (Ligacao w in todas) w.Fechar(1001, "ponte desligada");
        }

        void Aceitar()
        {
            while (ligado)
            {
                TcpClient c;
                try { c = ouvinte.AcceptTcpClient(); }
                catch { if (ligado) continue; return; }
                new Thread(() => Atender(c)) { IsBackground = true }.Start();
            }
        }

        void Atender(TcpClient c)
        {
            try
            {
                NetworkStream s = c.GetStream();
                string cabeca = LerCabeca(s);
                if (cabeca == null) return;
                string[] linhas = cabeca.Split(new[] { "\r\n" }, StringSplitOptions.None);
                string[] pedido = linhas[0].Split(' ');
                if (pedido.Length < 2) return;
                Dictionary<string, string> cab = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (string l in linhas.Skip(1))
                {
                    int i = l.IndexOf(':');
                    if (i > 0) cab[l.Substring(0, i).Trim()] = l.Substring(i + 1).Trim();
                }
                Uri u = new Uri("http://127.0.0.1" + pedido[1]);
                Dictionary<string, string> q = Consulta(u.Query);
                string caminho = u.AbsolutePath.TrimEnd('/');
                string chave;
                if (pedido[0] == "POST" && caminho == "/parear")
                {
                    string tamanho;
                    int n = cab.TryGetValue("Content-Length", out tamanho) ? int.Parse(tamanho) : 0;
                    string expect;
                    if (cab.TryGetValue("Expect", out expect) && expect.Equals("100-continue", StringComparison.OrdinalIgnoreCase))
                        Escrever(s, "HTTP/1.1 100 Continue\r\n\r\n");
                    byte[] corpo = Ligacao.LerTudo(s, Math.Min(n, 64 * 1024));
                    int status;
                    Dictionary<string, object> r = Parear(corpo == null ? "" : Encoding.UTF8.GetString(corpo), out status);
                    Responder(s, status, r);
                }
                else if (!cab.TryGetValue("Sec-WebSocket-Key", out chave)) Responder(s, 404, Erro("Não existe."));
                else if (caminho == "/pc") AtenderPc(c, s, chave, q);
                else if (caminho == "/cel") AtenderCelular(c, s, chave, q);
                else Responder(s, 404, Erro("Não existe."));
            }
            catch { }
            finally { try { c.Close(); } catch { } }
        }

        void AtenderPc(TcpClient c, Stream s, string chave, Dictionary<string, string> q)
        {
            string id = Q(q, "pc"), seg = Q(q, "seg");
            Pc pc = null;
            lock (trava)
            {
                if (id.Length > 0 && seg.Length > 0)
                {
                    if (!pcs.TryGetValue(id, out pc)) pcs[id] = pc = new Pc { Id = id, Segredo = seg };
                    else if (pc.Segredo != seg) pc = null;
                }
            }
            if (pc == null) { Responder(s, 403, Erro("PC sem o segredo certo.")); return; }
            Abrir(s, chave);
            Ligacao w = new Ligacao(c, s), velha;
            lock (trava)
            {
                velha = pc.Ws;
                pc.Ws = w;
                w.Enviar(Lista(pc, "ola"));
                AoCelular(pc, Json.Serialize(new Dictionary<string, object> { { "t", "pc" }, { "online", true } }));
            }
            // Uma conexão por PC: a nova fica, a antiga recebe 4000 e espera antes de tentar de novo.
            if (velha != null) velha.Fechar(4000, "outra conexão deste PC");
            string texto;
            while ((texto = w.Receber()) != null)
            {
                if (texto == "ping") { w.Enviar("pong"); continue; }
                Dictionary<string, object> m = Ler(texto);
                if (m == null) continue;
                string t = Texto(m, "t");
                if (t == "codigo")
                {
                    string cod = Aleatorio(8, "ABCDEFGHJKLMNPQRSTUVWXYZ23456789");
                    DateTime expira = DateTime.UtcNow + ValidadeDoCodigo;
                    lock (trava) codigos[cod] = new Codigo { Pc = pc.Id, Expira = expira };
                    w.Enviar(Json.Serialize(new Dictionary<string, object>
                        { { "t", "codigo" }, { "codigo", cod }, { "expira", (long)(expira - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds } }));
                }
                else if (t == "remover")
                {
                    Ligacao tel = null;
                    lock (trava)
                    {
                        if (pc.Cel != null && pc.Cel.Dev == Texto(m, "dev")) { tel = pc.Cel.Ws; pc.Cel = null; }
                        w.Enviar(Lista(pc, "celulares"));
                    }
                    if (tel != null) tel.Fechar(4001, "desconectado no PC");
                }
                else
                {
                    // "resp" vai ao celular do dev; "estado", "evento" e o resto, ao celular pareado.
                    string dev = Texto(m, "dev");
                    lock (trava) if (dev.Length == 0 || (pc.Cel != null && pc.Cel.Dev == dev)) AoCelular(pc, texto);
                }
            }
            lock (trava)
            {
                if (pc.Ws != w) return;
                pc.Ws = null;
                AoCelular(pc, Json.Serialize(new Dictionary<string, object> { { "t", "pc" }, { "online", false } }));
            }
        }

        void AtenderCelular(TcpClient c, Stream s, string chave, Dictionary<string, string> q)
        {
            string tok = Q(q, "tok");
            Pc pc;
            Celular cel = null;
            lock (trava)
                if (pcs.TryGetValue(Q(q, "pc"), out pc) && pc.Cel != null && tok.Length > 0 && pc.Cel.Token == tok) cel = pc.Cel;
            if (cel == null) { Responder(s, 403, Erro("Celular não pareado com este PC.")); return; }
            Abrir(s, chave);
            Ligacao w = new Ligacao(c, s), velha;
            lock (trava)
            {
                velha = cel.Ws;
                cel.Ws = w;
                w.Enviar(Json.Serialize(new Dictionary<string, object> { { "t", "ola" }, { "online", pc.Ws != null }, { "nome", cel.Nome } }));
                if (pc.Ws != null) pc.Ws.Enviar(Lista(pc, "celulares"));
            }
            if (velha != null) velha.Fechar(4001, "o celular conectou de novo");
            string texto;
            while ((texto = w.Receber()) != null)
            {
                if (texto == "ping") { w.Enviar("pong"); continue; }
                Dictionary<string, object> m = Ler(texto);
                if (m == null || Texto(m, "t") != "cmd") continue;
                m["dev"] = cel.Dev;
                m["nome"] = cel.Nome;
                Ligacao mago;
                lock (trava) mago = pc.Ws;
                if (mago == null || !mago.Enviar(Json.Serialize(m)))
                    w.Enviar(Json.Serialize(new Dictionary<string, object>
                        { { "t", "resp" }, { "id", Texto(m, "id") }, { "ok", false }, { "erro", Desligado }, { "texto", Desligado } }));
            }
            lock (trava)
            {
                if (cel.Ws != w) return;
                cel.Ws = null;
                if (pc.Ws != null) pc.Ws.Enviar(Lista(pc, "celulares"));
            }
        }

        Dictionary<string, object> Parear(string corpo, out int status)
        {
            Dictionary<string, object> m = Ler(corpo);
            string id = Texto(m, "pc"), cod = Texto(m, "codigo").Trim().ToUpperInvariant(), nome = Texto(m, "nome");
            Celular velho, novo;
            lock (trava)
            {
                Codigo c;
                Pc pc;
                if (!codigos.TryGetValue(cod, out c) || c.Pc != id || c.Expira < DateTime.UtcNow || !pcs.TryGetValue(id, out pc))
                {
                    status = 403;
                    return Erro("Código errado ou vencido. Gere outro no PC.");
                }
                codigos.Remove(cod);
                velho = pc.Cel;
                pc.Cel = novo = new Celular { Dev = Aleatorio(16, "0123456789abcdef"), Nome = nome, Token = Aleatorio(48, "0123456789abcdef") };
                if (pc.Ws != null)
                {
                    pc.Ws.Enviar(Json.Serialize(new Dictionary<string, object> { { "t", "pareado" }, { "nome", nome } }));
                    pc.Ws.Enviar(Lista(pc, "celulares"));
                }
            }
            // Um celular por PC: o anterior cai e o token dele deixa de valer.
            if (velho != null && velho.Ws != null) velho.Ws.Fechar(4001, "outro celular foi pareado");
            status = 200;
            return new Dictionary<string, object> { { "ok", true }, { "token", novo.Token }, { "dev", novo.Dev } };
        }

        // Chamado com a trava: quem está pareado e se está olhando.
        static string Lista(Pc pc, string t)
        {
            bool olhando = pc.Cel != null && pc.Cel.Ws != null;
            object[] lista = pc.Cel == null ? new object[0]
                : new object[] { new Dictionary<string, object> { { "dev", pc.Cel.Dev }, { "nome", pc.Cel.Nome }, { "online", olhando } } };
            return Json.Serialize(new Dictionary<string, object> { { "t", t }, { "olhando", olhando ? 1 : 0 }, { "lista", lista } });
        }

        static void AoCelular(Pc pc, string texto)
        {
            if (pc.Cel != null && pc.Cel.Ws != null) pc.Cel.Ws.Enviar(texto);
        }

        static Dictionary<string, object> Erro(string texto) { return new Dictionary<string, object> { { "ok", false }, { "erro", texto } }; }

        static Dictionary<string, object> Ler(string texto)
        {
            try { return Json.Deserialize<Dictionary<string, object>>(texto); } catch { return null; }
        }

        static string Texto(Dictionary<string, object> m, string k)
        {
            object o;
            return m != null && m.TryGetValue(k, out o) && o != null ? Convert.ToString(o) : "";
        }

        static string Q(Dictionary<string, string> q, string k) { string v; return q.TryGetValue(k, out v) ? v : ""; }

        static Dictionary<string, string> Consulta(string query)
        {
            Dictionary<string, string> q = new Dictionary<string, string>();
            foreach (string par in query.TrimStart('?').Split('&'))
            {
                int i = par.IndexOf('=');
                if (i > 0) q[Uri.UnescapeDataString(par.Substring(0, i))] = Uri.UnescapeDataString(par.Substring(i + 1));
            }
            return q;
        }

        static string Aleatorio(int n, string letras)
        {
            byte[] b = new byte[n];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) rng.GetBytes(b);
            return new string(b.Select(x => letras[x % letras.Length]).ToArray());
        }

        // O cabeçalho HTTP, byte a byte até a linha em branco (nada do corpo é lido junto).
        static string LerCabeca(Stream s)
        {
            StringBuilder sb = new StringBuilder();
            while (sb.Length < 16 * 1024)
            {
                int b = s.ReadByte();
                if (b < 0) return null;
                sb.Append((char)b);
                if (sb.Length >= 4 && sb[sb.Length - 1] == '\n' && sb.ToString(sb.Length - 4, 4) == "\r\n\r\n") return sb.ToString(0, sb.Length - 4);
            }
            return null;
        }

        static void Escrever(Stream s, string texto)
        {
            byte[] b = Encoding.ASCII.GetBytes(texto);
            s.Write(b, 0, b.Length);
        }

        static void Responder(Stream s, int status, object corpo)
        {
            byte[] b = Encoding.UTF8.GetBytes(Json.Serialize(corpo));
            Escrever(s, "HTTP/1.1 " + status + (status == 200 ? " OK" : status == 403 ? " Forbidden" : " Not Found")
                + "\r\nContent-Type: application/json; charset=utf-8\r\nContent-Length: " + b.Length
                + "\r\nAccess-Control-Allow-Origin: *\r\nConnection: close\r\n\r\n");
            s.Write(b, 0, b.Length);
        }

        static void Abrir(Stream s, string chave)
        {
            string aceite;
            using (SHA1 sha = SHA1.Create())
                aceite = Convert.ToBase64String(sha.ComputeHash(Encoding.ASCII.GetBytes(chave + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
            Escrever(s, "HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: " + aceite + "\r\n\r\n");
        }

        // Uma ponta WebSocket: quadros de texto, ping/pong e fechamento.
        class Ligacao
        {
            const int Maximo = 4 * 1024 * 1024;
            readonly TcpClient cliente;
            readonly Stream s;
            readonly object travaEnvio = new object();
            volatile bool fechando;

            public Ligacao(TcpClient cliente, Stream s) { this.cliente = cliente; this.s = s; }

            public bool Enviar(string texto) { return Quadro(1, Encoding.UTF8.GetBytes(texto)); }

            bool Quadro(int op, byte[] dados)
            {
                MemoryStream m = new MemoryStream();
                m.WriteByte((byte)(0x80 | op));
                if (dados.Length < 126) m.WriteByte((byte)dados.Length);
                else if (dados.Length <= 65535) { m.WriteByte(126); m.WriteByte((byte)(dados.Length >> 8)); m.WriteByte((byte)dados.Length); }
                else { m.WriteByte(127); for (int i = 7; i >= 0; i--) m.WriteByte((byte)((long)dados.Length >> (8 * i))); }
                m.Write(dados, 0, dados.Length);
                lock (travaEnvio)
                {
                    try { s.Write(m.GetBuffer(), 0, (int)m.Length); return true; }
                    catch { return false; }
                }
            }

            // Manda o fechamento; a outra ponta responde e o Receber termina. Se ela não responder, o
            // socket fecha em 2 s.
            public void Fechar(int codigo, string motivo)
            {
                fechando = true;
                byte[] texto = Encoding.UTF8.GetBytes(motivo);
                byte[] d = new byte[2 + texto.Length];
                d[0] = (byte)(codigo >> 8); d[1] = (byte)codigo;
                Array.Copy(texto, 0, d, 2, texto.Length);
                Quadro(8, d);
                new Timer(_ => { try { cliente.Close(); } catch { } }, null, 2000, Timeout.Infinite);
            }

            // A próxima mensagem inteira; null quando a ligação acabou.
            public string Receber()
            {
                MemoryStream msg = new MemoryStream();
                while (true)
                {
                    byte[] h = LerTudo(s, 2);
                    if (h == null) return null;
                    int op = h[0] & 0x0F;
                    long n = h[1] & 0x7F;
                    if (n >= 126)
                    {
                        byte[] e = LerTudo(s, n == 126 ? 2 : 8);
                        if (e == null) return null;
                        n = 0;
                        foreach (byte x in e) n = (n << 8) | x;
                    }
                    if (n > Maximo) return null;
                    byte[] mascara = (h[1] & 0x80) != 0 ? LerTudo(s, 4) : null;
                    byte[] d = LerTudo(s, (int)n);
                    if (d == null || ((h[1] & 0x80) != 0 && mascara == null)) return null;
                    if (mascara != null) for (int i = 0; i < d.Length; i++) d[i] ^= mascara[i % 4];
                    if (op == 8) { if (!fechando) Quadro(8, d.Take(2).ToArray()); return null; }
                    if (op == 9) { Quadro(10, d); continue; }
                    if (op == 10) continue;
                    msg.Write(d, 0, d.Length);
                    if (msg.Length > Maximo) return null;
                    if ((h[0] & 0x80) != 0) return Encoding.UTF8.GetString(msg.ToArray());
                }
            }

            public static byte[] LerTudo(Stream s, int n)
            {
                byte[] b = new byte[n];
                int lidos = 0;
                while (lidos < n)
                {
                    int r;
                    try { r = s.Read(b, lidos, n - lidos); } catch { return null; }
                    if (r <= 0) return null;
                    lidos += r;
                }
                return b;
            }
        }
    }
}
