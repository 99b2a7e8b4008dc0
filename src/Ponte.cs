/*
 * Keeps an outgoing WebSocket to a relay server so a phone or site can send commands to this PC
 * and see its state. Iniciar bumps a generation counter and starts two background threads.
 * LacoDaGeracao connects, reads until the socket ends and reconnects after a growing delay, while
 * LacoEstado pushes state snapshots while someone is watching. Each incoming text goes to Tratar,
 * which updates the phone list, answers a pending code request, fires AoParear, or runs a command
 * on the thread pool through executar and sends back the result. The ws field is shared by the
 * reading thread and every sender, and EnviarTexto serializes sends with a semaphore.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace CydaZo
{
    // O celular (ou o site) fala com este aparelho por um túnel de saída. Nada aqui abre porta, ouve rede
    // ou redireciona: o aparelho começa a conversa, o servidor só carrega os recados e o pareamento exige
    // o segredo deste arquivo.
    public class Ponte : IDisposable
    {
        public const string UrlPadrao = "wss://ponte.servico.example";
        /// <summary>
        /// The 1 MB limit matches the cap that Receber puts on an assembled incoming message.
        /// </summary>
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 1024 * 1024 };

        /// <summary>
        /// The environment variable, when set, replaces the default relay address.
        /// </summary>
        public static string Url { get { return Environment.GetEnvironmentVariable("MAGO_PONTE_URL") ?? UrlPadrao; } }
        public static string ArquivoPadrao { get { return Path.Combine(Sistema.PastaDados, "ponte.txt"); } }

        private readonly string segredo;
        /// <summary>
        /// Gets the command name, its args and the sender's name; a null return is answered as an
        /// unknown command.
        /// </summary>
        private readonly Func<string, Dictionary<string, object>, string, RespostaPonte> executar;
        private readonly Func<Dictionary<string, object>> estado;
        private volatile bool ligado;
        private ClientWebSocket ws;
        private readonly SemaphoreSlim travaEnvio = new SemaphoreSlim(1, 1);
        /// <summary>
        /// One-shot callback: PedirCodigo sets it and Tratar clears it when a code arrives, and a
        /// second request before the reply replaces the first.
        /// </summary>
        private Action<string, DateTime> esperaCodigo;
        /// <summary>
        /// Each Iniciar increments this; threads started under an older value exit at their next
        /// Vale check instead of running beside the new ones.
        /// </summary>
        private int geracao;
        private int lacosVivos;
        public volatile bool Conectado;
        /// <summary>
        /// Viewer count taken from the server's "olhando" field; LacoEstado sends only while it is
        /// above zero, and a disconnect resets it to 0.
        /// </summary>
        public volatile int Olhando;
        public string PcId { get; private set; }
        public List<Celular> Celulares = new List<Celular>();
        public string UltimoErro = "";
        public Action<string> AoParear;
        public int IntervaloEstadoMs = 2000;
        /// <summary>
        /// Refreshed on every complete message; the watchdog in Receber measures silence from this
        /// time.
        /// </summary>
        private DateTime ultimaMensagem = DateTime.UtcNow;

        public Ponte(string arquivo, Func<string, Dictionary<string, object>, string, RespostaPonte> executar, Func<Dictionary<string, object>> estado)
        {
            string id, seg;
            Identidade(arquivo, out id, out seg);
            PcId = id; segredo = seg;
            this.executar = executar; this.estado = estado;
        }

        // Segredo aleatório, gravado uma vez e reusado: sem isso quem soubesse o id do PC
        // controlaria o aparelho sozinho.
        public static void Identidade(string arquivo, out string id, out string seg)
        {
            id = seg = null;
            try
            {
                string[] l = File.ReadAllLines(arquivo);
                // Accepts the file only when the lines have the hex lengths that Hex(16) and
                // Hex(32) produce (32 and 64); anything else makes a new id and secret.
                if (l.Length >= 2 && l[0].Length == 32 && l[1].Length == 64) { id = l[0].Trim(); seg = l[1].Trim(); return; }
            }
            catch { }
            id = Hex(16); seg = Hex(32);
            // A failed write is ignored, so that identity lasts only for this run and a different
            // one is made on the next start.
            try { Directory.CreateDirectory(Path.GetDirectoryName(arquivo)); File.WriteAllLines(arquivo, new[] { id, seg }); }
            catch { }
        }

        private static string Hex(int bytes)
        {
            byte[] b = new byte[bytes];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) rng.GetBytes(b);
            // Two lowercase hex digits per byte, so 16 bytes give 32 characters.
            return string.Concat(System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(b, x => x.ToString("x2"))));
        }

        public void Iniciar()
        {
            // A second call while running does nothing; Parar has to come first.
            if (ligado) return;
            ligado = true;
            int g = Interlocked.Increment(ref geracao);
            new Thread(() => Laco(g)) { IsBackground = true, Name = "Ponte celular" }.Start();
            new Thread(() => LacoEstado(g)) { IsBackground = true, Name = "Ponte estado" }.Start();
        }

        private bool Vale(int g) { return ligado && g == Volatile.Read(ref geracao); }

        public void Parar()
        {
            // Clearing ligado before the abort makes the loop return instead of reconnecting, and
            // the abort unblocks the pending receive wait.
            ligado = false;
            ClientWebSocket w = ws;
            if (w != null) { try { w.Abort(); } catch { } }
            Conectado = false;
        }

        public void PararComAviso(string tipo)
        {
            // Sent first, while the socket is still open; if it is not connected, Enviar just
            // returns false.
            Enviar(new Dictionary<string, object> { { "t", "evento" }, { "tipo", tipo } });
            ligado = false;
            ClientWebSocket w = ws;
            if (w != null)
            {
                // Fecha a conexão antes de ela desaparecer: o aparelho fica sabendo na hora, em vez do tempo do ping.
                try { w.CloseAsync(WebSocketCloseStatus.NormalClosure, tipo, CancellationToken.None).Wait(3000); } catch { }
            }
            // Still needed after the close, to abort the socket if it is not done and to clear
            // Conectado.
            Parar();
        }

        public void Dispose() { Parar(); }

        /// <summary>
        /// Number of Laco threads currently inside LacoDaGeracao.
        /// </summary>
        public int LacosVivos { get { return Volatile.Read(ref lacosVivos); } }

        private void Laco(int g)
        {
            // A contagem é deste envelope, não do código de dentro: Parar e voltar não pode somar os dois.
            Interlocked.Increment(ref lacosVivos);
            try { LacoDaGeracao(g); } finally { Interlocked.Decrement(ref lacosVivos); }
        }
        private void LacoDaGeracao(int g)
        {
            // The retry delay doubles from 3 s through 6, 12, 24 and 48 s to a 60 s cap, and goes
            // back to 3 s after each successful connect.
            int espera = 3000;
            while (Vale(g))
            {
                try
                {
                    using (ClientWebSocket w = new ClientWebSocket())
                    {
                        w.Options.KeepAliveInterval = TimeSpan.FromSeconds(30);
                        ws = w;
                        // The PC identifies itself to the relay with its id and secret as query
                        // parameters.
                        Uri u = new Uri(Url + "/pc?pc=" + PcId + "&seg=" + segredo);
                        // Wait returns without throwing on timeout; the State check below turns a
                        // timeout or refusal into an exception, so the catch records UltimoErro.
                        w.ConnectAsync(u, CancellationToken.None).Wait(20000);
                        if (w.State != WebSocketState.Open) throw new Exception("não conectou");
                        Conectado = true; UltimoErro = ""; espera = 3000;
                        ultimaMensagem = DateTime.UtcNow;
                        Receber(w);
                        // Close code 4000 sets the delay to 60 s; after the doubling below,
                        // min(120000, 60000) keeps it at 60 s.
                        if (w.CloseStatus.HasValue && w.CloseStatus.Value == (WebSocketCloseStatus)4000) espera = 60000;
                    }
                }
                catch (Exception e) { UltimoErro = Mensagem(e); }
                // A newer generation now owns ws, Conectado and Olhando, so an old loop leaves
                // them alone.
                if (g != Volatile.Read(ref geracao)) return;
                Conectado = false; Olhando = 0; ws = null;
                if (!ligado) return;
                Thread.Sleep(espera);
                espera = Math.Min(espera * 2, 60000);
            }
        }

        /// <summary>
        /// Task.Wait wraps failures in AggregateException; unwrapping to the innermost keeps the
        /// real message.
        /// </summary>
        private static string Mensagem(Exception e)
        {
            while (e is AggregateException && e.InnerException != null) e = e.InnerException;
            return e.Message;
        }

        private void Receber(ClientWebSocket w)
        {
            byte[] bloco = new byte[16 * 1024];
            MemoryStream fio = new MemoryStream();
            // Checks every 30 s: after 5 minutes of silence it sends "ping", whose "pong" reply
            // refreshes ultimaMensagem, and after 6 minutes it aborts so the loop reconnects.
            Timer vigia = new Timer(_ =>
            {
                TimeSpan parado = DateTime.UtcNow - ultimaMensagem;
                if (parado > TimeSpan.FromMinutes(6)) { try { w.Abort(); } catch { } }
                else if (parado > TimeSpan.FromMinutes(5)) EnviarTexto("ping");
            }, null, 30000, 30000);
            try
            {
                while (ligado && w.State == WebSocketState.Open)
                {
                    // One buffer is reused per message, and fragments are appended to it until
                    // EndOfMessage.
                    fio.SetLength(0);
                    while (true)
                    {
                        Task<WebSocketReceiveResult> t = w.ReceiveAsync(new ArraySegment<byte>(bloco), CancellationToken.None);
                        t.Wait();
                        WebSocketReceiveResult r = t.Result;
                        // A Close frame ends reading, and CloseStatus is then set for the code
                        // 4000 check in the loop.
                        if (r.MessageType == WebSocketMessageType.Close) return;
                        fio.Write(bloco, 0, r.Count);
                        // A message over 1 MB leaves Receber; the socket is disposed and reopened
                        // after the delay.
                        if (fio.Length > 1024 * 1024) return;
                        if (r.EndOfMessage) break;
                    }
                    ultimaMensagem = DateTime.UtcNow;
                    Tratar(Encoding.UTF8.GetString(fio.ToArray()));
                }
            }
            finally { vigia.Dispose(); }
        }

        private void Tratar(string texto)
        {
            if (texto == "pong") return;
            Dictionary<string, object> m;
            try { m = Json.Deserialize<Dictionary<string, object>>(texto); } catch { return; }
            if (m == null) return;
            string t = Texto(m, "t");
            // Both message types replace the whole phone list and the viewer count.
            if (t == "ola" || t == "celulares") { Olhando = Numero(m, "olhando"); Celulares = Lista(m); return; }
            if (t == "codigo")
            {
                // The callback is taken and cleared before it is invoked, so a repeated "codigo"
                // message does not fire it twice.
                Action<string, DateTime> a = esperaCodigo; esperaCodigo = null;
                // expira counts milliseconds since the Unix epoch in UTC; for example 60000 gives
                // 00:01:00 on 1 January 1970.
                if (a != null) a(Texto(m, "codigo"), new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddMilliseconds(NumeroD(m, "expira")));
                return;
            }
            // Exceptions from the handler are swallowed so they cannot end the receive loop.
            if (t == "pareado") { Action<string> a = AoParear; if (a != null) { try { a(Texto(m, "nome")); } catch { } } return; }
            if (t == "cmd")
            {
                string id = Texto(m, "id"), cmd = Texto(m, "cmd"), dev = Texto(m, "dev"), nome = Texto(m, "nome");
                // Missing or non-object args become an empty dictionary below, so executar never
                // gets null.
                Dictionary<string, object> args = m.ContainsKey("args") ? m["args"] as Dictionary<string, object> : null;
                // Runs off the receive thread so a slow command does not stall reading; id and dev
                // are echoed so the reply can be matched to its request.
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    RespostaPonte r;
                    try { r = executar(cmd, args ?? new Dictionary<string, object>(), nome); }
                    catch (Exception e) { r = RespostaPonte.Erro("Deu erro no PC: " + e.Message); }
                    if (r == null) r = RespostaPonte.Erro("Comando desconhecido.");
                    // O estado volta junto com a resposta: o botão muda na hora em quem mandou, em vez de o
                    // usuário clicar de novo.
                    Dictionary<string, object> resp = new Dictionary<string, object>
                        { { "t", "resp" }, { "id", id }, { "dev", dev }, { "ok", r.Ok }, { "texto", r.Texto } };
                    if (r.Dados != null) resp["dados"] = r.Dados;
                    // State is attached only on success, and a failing estado leaves the reply
                    // without it.
                    if (r.Ok) { try { resp["estado"] = estado(); } catch { } }
                    Enviar(resp);
                });
            }
        }

        private static List<Celular> Lista(Dictionary<string, object> m)
        {
            List<Celular> c = new List<Celular>();
            System.Collections.ArrayList l = m.ContainsKey("lista") ? m["lista"] as System.Collections.ArrayList : null;
            if (l == null) return c;
            foreach (object o in l)
            {
                Dictionary<string, object> d = o as Dictionary<string, object>;
                if (d == null) continue;
                // Online is true only for a real JSON true; the string "true" counts as offline.
                c.Add(new Celular { Dev = Texto(d, "dev"), Nome = Texto(d, "nome"), Online = d.ContainsKey("online") && d["online"] is bool && (bool)d["online"] });
            }
            return c;
        }

        public static string Texto(Dictionary<string, object> m, string k)
        {
            object o; if (m == null || !m.TryGetValue(k, out o) || o == null) return "";
            return Convert.ToString(o, CultureInfo.InvariantCulture);
        }
        public static int Numero(Dictionary<string, object> m, string k)
        {
            double d = NumeroD(m, k);
            // Values above int.MaxValue are clamped and fractions are truncated, so 2.9 becomes 2.
            return d > int.MaxValue ? int.MaxValue : (int)d;
        }
        public static double NumeroD(Dictionary<string, object> m, string k)
        {
            object o; if (m == null || !m.TryGetValue(k, out o) || o == null) return 0;
            // A value that cannot be converted reads as 0, the same as a missing one.
            try { return Convert.ToDouble(o, CultureInfo.InvariantCulture); } catch { return 0; }
        }
        public static bool Sim(Dictionary<string, object> m, string k)
        {
            // Only a JSON true gives true; "true" or 1 give false.
            object o; return m != null && m.TryGetValue(k, out o) && o is bool && (bool)o;
        }

        public bool PedirCodigo(Action<string, DateTime> aoChegar)
        {
            // The callback is stored before the request is sent, so a fast reply finds it.
            if (!Conectado) return false;
            esperaCodigo = aoChegar;
            return Enviar(new Dictionary<string, object> { { "t", "codigo" } });
        }
        public bool Remover(string dev) { return Enviar(new Dictionary<string, object> { { "t", "remover" }, { "dev", dev } }); }

        public bool Enviar(Dictionary<string, object> m) { return EnviarTexto(Json.Serialize(m)); }

        private bool EnviarTexto(string texto)
        {
            ClientWebSocket w = ws;
            if (w == null || w.State != WebSocketState.Open) return false;
            byte[] dados = Encoding.UTF8.GetBytes(texto);
            // ClientWebSocket allows one pending send, and both threads plus pool workers send, so
            // sends take turns; after 10 s of waiting it gives up and returns false.
            if (!travaEnvio.Wait(10000)) return false;
            try { return w.SendAsync(new ArraySegment<byte>(dados), WebSocketMessageType.Text, true, CancellationToken.None).Wait(10000); }
            catch { return false; }
            finally { travaEnvio.Release(); }
        }

        // Manda o estado de tempo em tempo, só enquanto alguém está olhando.
        private void LacoEstado(int g)
        {
            while (Vale(g))
            {
                // Sleeps first, so the first snapshot goes out one interval after start; the
                // interval is read each round, so a change takes effect on the next one.
                Thread.Sleep(IntervaloEstadoMs);
                if (!Conectado || Olhando <= 0) continue;
                Dictionary<string, object> e;
                try { e = estado(); } catch { continue; }
                // Tags the snapshot as "estado" so the receiver can tell it from command replies.
                e["t"] = "estado"; Enviar(e);
            }
        }

        public class Celular
        {
            public string Dev, Nome;
            public bool Online;
        }
    }

    /// <summary>
    /// Result of a command run for the relay: Feito and Erro build success and failure, and Tratar
    /// sends Ok, Texto and any Dados back.
    /// </summary>
    public class RespostaPonte
    {
        public bool Ok;
        public string Texto;
        // Dados devolvidos pelo comando; vão junto na resposta.
        public Dictionary<string, object> Dados;
        public static RespostaPonte Feito(string texto) { return new RespostaPonte { Ok = true, Texto = texto }; }
        public static RespostaPonte Erro(string texto) { return new RespostaPonte { Ok = false, Texto = texto }; }
    }
}
