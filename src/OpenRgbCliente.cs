/*
 * Talks to an OpenRGB server over TCP, where every message is a 16-byte header followed by a
 * payload. Conectar opens the socket, sends a client name and settles the protocol version, which
 * later decides how Interpretar reads a device record. Questions send a request and block in
 * Esperar until the reply with the same command id arrives, all under one lock so two requests
 * never share the stream. Commands that change LEDs are written without waiting for any reply. The
 * Orgb classes hold the parsed device with its modes, zones and current colors.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace CydaZo
{
    public class OrgbModo
    {
        public string Nome = "";
        public int Indice;
        public int Valor;
        public uint Flags;
        public uint CorModo;             // 0 — nenhuma, 1 — cor em LED, 2 — cores do modo, 3 — a vontade
        public uint CoresMin;
        public int QtdCores;             // qtd de cores no fim do modo
        /// <summary>Estes bytes vão de volta exatamente iguais ao pedir o modo.</summary>
        public byte[] Bruto;

        public bool Direto { get { return Nome.Equals("Direct", StringComparison.OrdinalIgnoreCase); } }
        public bool LedALed { get { return CorModo == 1; } }
        /// <summary>
        /// True only for per-mode colors with at least one color slot, which is the case where
        /// ModoComCor has a slot to overwrite.
        /// </summary>
        public bool CorDoModo { get { return CorModo == 2 && QtdCores > 0; } }
    }

    public class OrgbZona
    {
        public string Nome = "";
        public int Tipo;
        public int Inicio;               // posição, na lista geral de LEDs
        public uint Min; public uint Max; public uint Qtd;
        /// <summary>
        /// True when Min and Max differ; e.g. Min 0 and Max 120 gives true, Min 60 and Max 60 gives
        /// false.
        /// </summary>
        public bool Ajustavel { get { return Min != Max; } }
    }

    public class OrgbAparelho
    {
        public string Nome = "", Fabricante = "", Local = "";
        public int Indice, Tipo, Ativo;
        public List<OrgbModo> Modos = new List<OrgbModo>();
        public List<OrgbZona> Zonas = new List<OrgbZona>();
        public byte[] Cores = new byte[0];                  // o que está aceso: r,g,b de cada LED
        public int TotalLeds;

        public static readonly string[] NomesDosTipos =
        {
            "Placa-mãe", "Memória", "Placa de vídeo", "Cooler", "Fita LED", "Teclado", "Mouse",
            "Mousepad", "Fone", "Suporte de fone", "Controle", "Caixa de som", "Virtual",
            "Gabinete", "Microfone", "Acessório", "Teclado numérico", "Aparelho"
        };

        /// <summary>
        /// A Tipo that is negative or past the table falls back to "Aparelho", the same text as the
        /// table's last entry.
        /// </summary>
        public string NomeDoTipo { get { return Tipo >= 0 && Tipo < NomesDosTipos.Length ? NomesDosTipos[Tipo] : "Aparelho"; } }
    }

    public class OpenRgbCliente : IDisposable
    {
        public const int PortaPadrao = 6742;
        public const int VersaoPedida = 3;

        private const uint PedirQuantos = 0, PedirAparelho = 1, PedirVersao = 40, DarNome = 50;
        private const uint ListaMudou = 100;
        private const uint MudarTamanhoZona = 1000, PintarTodos = 1050, ModoProprio = 1100, MudarModoId = 1101;

        private TcpClient tcp;
        private NetworkStream rede;
        private readonly object trava = new object();   // uma pergunta de cada vez
        public volatile bool AvisouMudanca;             // ele disse que a lista de aparelhos mudou
        /// <summary>
        /// Set in Conectar to the smaller of the server's reply and VersaoPedida; e.g. a server
        /// reply of 4 gives 3, and a reply of 2 gives 2.
        /// </summary>
        public int Versao { get; private set; }

        #region ligação

        public bool Conectar(string host, int porta, int esperaMs)
        {
            try
            {
                tcp = new TcpClient();
                // BeginConnect plus WaitOne puts a time limit on connecting; on timeout or a
                // failed connect, the socket is closed and false is returned.
                IAsyncResult a = tcp.BeginConnect(host, porta, null, null);
                if (!a.AsyncWaitHandle.WaitOne(esperaMs) || !tcp.Connected) { Fechar(); return false; }
                tcp.EndConnect(a);
                tcp.NoDelay = true;
                // This bounds each Read in Ler, so a silent server makes a question throw
                // IOException instead of hanging forever.
                tcp.ReceiveTimeout = 15000;
                tcp.SendTimeout = 5000;
                rede = tcp.GetStream();
                lock (trava)
                {
                    // No reply is awaited for the name; only the version request that follows is
                    // answered. Any exception here lands in the catch, which closes everything.
                    Enviar(0, DarNome, Encoding.ASCII.GetBytes("Mago Booster\0"));
                    Enviar(0, PedirVersao, BitConverter.GetBytes((uint)VersaoPedida));
                    byte[] resp = Esperar(PedirVersao);
                    Versao = (int)Math.Min(BitConverter.ToUInt32(resp, 0), (uint)VersaoPedida);
                }
                return true;
            }
            catch { Fechar(); return false; }
        }

        public bool Conectado { get { return tcp != null && tcp.Connected && rede != null; } }

        #endregion

        #region envelope de rede

        private void Enviar(uint dev, uint id, byte[] dados)
        {
            dados = dados ?? new byte[0];
            // Header layout: "ORGB" at 0, device index at 4, command id at 8 and payload length at
            // 12, all little-endian uints on the usual platforms, with the payload from 16 on.
            byte[] cab = new byte[16 + dados.Length];
            Encoding.ASCII.GetBytes("ORGB").CopyTo(cab, 0);
            BitConverter.GetBytes(dev).CopyTo(cab, 4);
            BitConverter.GetBytes(id).CopyTo(cab, 8);
            BitConverter.GetBytes((uint)dados.Length).CopyTo(cab, 12);
            dados.CopyTo(cab, 16);
            rede.Write(cab, 0, cab.Length);
        }

        private byte[] Ler(int n)
        {
            byte[] b = new byte[n];
            int got = 0;
            while (got < n)
            {
                // Read can return fewer bytes than asked, so the loop keeps going until n bytes
                // have arrived; 0 means the peer closed.
                int k = rede.Read(b, got, n - got);
                if (k <= 0) throw new IOException("o OpenRGB fechou a conexão");
                got += k;
            }
            return b;
        }

        /// <summary>Espera o pedaço cuja etiqueta é a que a gente pediu. Se um aviso de "a lista mudou"
        /// chegar antes, anota e segue esperando.</summary>
        private byte[] Esperar(uint id)
        {
            // Frames with another id are read in full and dropped so the stream stays aligned;
            // after 50 such frames it gives up.
            for (int guarda = 0; guarda < 50; guarda++)
            {
                byte[] cab = Ler(16);
                if (cab[0] != 'O' || cab[1] != 'R' || cab[2] != 'G' || cab[3] != 'B')
                    throw new IOException("resposta estranha do OpenRGB");
                uint idResp = BitConverter.ToUInt32(cab, 8);
                uint tam = BitConverter.ToUInt32(cab, 12);
                // A bad length is rejected before a payload buffer of that size is allocated.
                if (tam > 64u * 1024u * 1024u) throw new IOException("resposta grande demais do OpenRGB");
                byte[] dados = Ler((int)tam);
                if (idResp == id) return dados;
                if (idResp == ListaMudou) AvisouMudanca = true;
            }
            throw new IOException("o OpenRGB não respondeu o pedido " + id);
        }

        #endregion

        #region as perguntas

        public int Quantos()
        {
            lock (trava)
            {
                Enviar(0, PedirQuantos, null);
                // The reply's first four bytes are the device count.
                return (int)BitConverter.ToUInt32(Esperar(PedirQuantos), 0);
            }
        }

        public OrgbAparelho Aparelho(int indice)
        {
            byte[] dados;
            lock (trava)
            {
                // The device index goes in the header and the settled version in the payload, so
                // the record comes back in the layout Interpretar is given.
                Enviar((uint)indice, PedirAparelho, BitConverter.GetBytes((uint)Versao));
                dados = Esperar(PedirAparelho);
            }
            // Parsing happens outside the lock because it only touches the received bytes.
            OrgbAparelho ap = Interpretar(dados, Versao);
            ap.Indice = indice;
            return ap;
        }

        #endregion

        #region o que se manda

        /// <summary>Põe o tamanho que a zona tem.</summary>
        public void MudarTamanho(int indice, int zona, int leds)
        {
            // The payload holds the zone index and the new LED count as two 32-bit ints; nothing
            // is read back.
            byte[] pac = new byte[8];
            BitConverter.GetBytes(zona).CopyTo(pac, 0);
            BitConverter.GetBytes(leds).CopyTo(pac, 4);
            lock (trava) { Enviar((uint)indice, MudarTamanhoZona, pac); }
        }

        public void LigarModoProprio(int indice)
        {
            lock (trava) { Enviar((uint)indice, ModoProprio, null); }
        }

        /// <summary>Pinta TODOS os LEDs de uma vez.</summary>
        public void Pintar(int indice, byte[] rgb)
        {
            // Each 3-byte RGB triple becomes a 4-byte entry whose fourth byte stays zero. The
            // payload starts with its own total length and then a 16-bit count. E.g. 6 rgb bytes
            // give qtd 2 and a 14-byte pac with length 14. A leftover of 1 or 2 bytes is dropped
            // by the division.
            int qtd = rgb.Length / 3;
            byte[] pac = new byte[6 + 4 * qtd];
            BitConverter.GetBytes((uint)pac.Length).CopyTo(pac, 0);
            BitConverter.GetBytes((ushort)qtd).CopyTo(pac, 4);
            for (int i = 0; i < qtd; i++)
            {
                pac[6 + 4 * i] = rgb[3 * i];
                pac[7 + 4 * i] = rgb[3 * i + 1];
                pac[8 + 4 * i] = rgb[3 * i + 2];
            }
            lock (trava) { Enviar((uint)indice, PintarTodos, pac); }
        }

        public void MudarModo(int indice, int modo, byte[] bruto)
        {
            // The payload is its total length, the mode index, then the mode record as read; e.g.
            // a 100-byte bruto gives a 108-byte pac whose length field is 108.
            byte[] pac = new byte[8 + bruto.Length];
            BitConverter.GetBytes((uint)pac.Length).CopyTo(pac, 0);
            BitConverter.GetBytes(modo).CopyTo(pac, 4);
            bruto.CopyTo(pac, 8);
            lock (trava) { Enviar((uint)indice, MudarModoId, pac); }
        }

        /// <summary>Manda o modo do jeito que ele veio e mete a cor nele.</summary>
        public static byte[] ModoComCor(OrgbModo m, byte r, byte g, byte b)
        {
            // The clone keeps the stored Bruto unchanged. Colors sit in the last 4*QtdCores bytes,
            // and only the first is replaced; e.g. 80 bytes and QtdCores 2 put it at 72.
            byte[] bruto = (byte[])m.Bruto.Clone();
            if (m.QtdCores <= 0) return bruto;
            int ini = bruto.Length - 4 * m.QtdCores;
            bruto[ini] = r; bruto[ini + 1] = g; bruto[ini + 2] = b; bruto[ini + 3] = 0;
            return bruto;
        }

        #endregion

        #region a leitura do aparelho

        /// <summary>Transforma o que o OpenRGB mandou no que o programa usa.</summary>
        public static OrgbAparelho Interpretar(byte[] d, int versao)
        {
            // Fields are read in the order the server writes them, and version checks decide which
            // optional fields exist. A read without assignment only moves the cursor past a field.
            Leitor lei = new Leitor(d);
            OrgbAparelho ap = new OrgbAparelho();
            lei.U32();                                  // tamanho total
            ap.Tipo = lei.I32();
            ap.Nome = lei.Txt();
            if (versao >= 1) ap.Fabricante = lei.Txt();
            lei.Txt();                                  // descrição
            lei.Txt();                                  // versão
            lei.Txt();                                  // série
            ap.Local = lei.Txt();
            int qModos = lei.U16();
            ap.Ativo = lei.I32();
            for (int i = 0; i < qModos; i++)
            {
                // Marks where this mode's record starts, so that Bruto later copies the whole
                // record, color list included.
                int de = lei.I;
                OrgbModo m = new OrgbModo { Indice = i, Nome = lei.Txt(), Valor = lei.I32(),
                                            Flags = lei.U32() };
                lei.U32();
                lei.U32();
                if (versao >= 3)
                {
                    lei.U32();
                    lei.U32();
                }
                m.CoresMin = lei.U32();
                lei.U32();
                lei.U32();
                if (versao >= 3) lei.U32();
                lei.U32();
                m.CorModo = lei.U32();
                m.QtdCores = lei.U16();
                // Mode colors are skipped here, but they still end up inside Bruto because the
                // copy runs up to the new cursor.
                lei.I += 4 * m.QtdCores;
                m.Bruto = lei.Pedaco(de, lei.I);
                ap.Modos.Add(m);
            }

            int qZonas = lei.U16();
            int leds = 0;
            for (int i = 0; i < qZonas; i++)
            {
                // Inicio adds up the Qtd of earlier zones; e.g. zones of 10 and 20 LEDs start at 0
                // and 10.
                OrgbZona z = new OrgbZona { Nome = lei.Txt(), Tipo = lei.I32(),
                                            Min = lei.U32(), Max = lei.U32(), Qtd = lei.U32(),
                                            Inicio = leds };
                int nSegs = lei.U16();
                lei.I += nSegs;                          // os segmentos a gente não usa
                leds += (int)z.Qtd;
                ap.Zonas.Add(z);
            }

            int qLeds = lei.U16();
            // Each LED entry, a name and a 32-bit value, is read past and discarded.
            for (int i = 0; i < qLeds; i++) { lei.Txt(); lei.U32(); }

            ap.TotalLeds = qLeds;
            int qCores = lei.U16();
            ap.Cores = new byte[3 * qCores];
            for (int i = 0; i < qCores; i++)
            {
                uint cor = lei.U32();
                // Each color is a little-endian uint with red in the lowest byte; the top byte is
                // dropped, so Cores keeps 3 bytes per LED.
                ap.Cores[3 * i] = (byte)(cor & 0xFF);
                ap.Cores[3 * i + 1] = (byte)((cor >> 8) & 0xFF);
                ap.Cores[3 * i + 2] = (byte)((cor >> 16) & 0xFF);
            }
            return ap;
        }

        /// <summary>
        /// A forward cursor over the payload in which each read advances I. Reading past the end
        /// makes BitConverter or the copy throw, which ends Interpretar.
        /// </summary>
        private class Leitor
        {
            private readonly byte[] b;
            public int I;
            public Leitor(byte[] b) { this.b = b; }
            public ushort U16() { ushort v = BitConverter.ToUInt16(b, I); I += 2; return v; }
            public uint U32() { uint v = BitConverter.ToUInt32(b, I); I += 4; return v; }
            public int I32() { int v = BitConverter.ToInt32(b, I); I += 4; return v; }
            public string Txt()
            {
                int n = U16();
                // Strings have a 16-bit length prefix that counts a trailing null, and TrimEnd
                // strips that null.
                string s = Encoding.UTF8.GetString(b, I, n).TrimEnd('\0');
                I += n;
                return s;
            }
            public byte[] Pedaco(int de, int ate)
            {
                byte[] p = new byte[ate - de];
                Array.Copy(b, de, p, 0, p.Length);
                return p;
            }
        }

        #endregion

        private void Fechar()
        {
            // Close errors are swallowed and both fields are set to null, so Conectado is false
            // afterwards and a second call does nothing.
            try { if (rede != null) rede.Close(); } catch { }
            try { if (tcp != null) tcp.Close(); } catch { }
            rede = null; tcp = null;
        }

        /// <summary>
        /// Taking the lock keeps the stream from closing in the middle of a request from another
        /// thread.
        /// </summary>
        public void Dispose() { lock (trava) { Fechar(); } }
    }

    /// <summary>O que o programa amarra ao aparelho: o modo pelo qual ele pinta
    /// e a memória para onde manda as cores.</summary>
    internal class EstadoOrgb
    {
        public OrgbAparelho Info;
        public OrgbModo ModoDePintar;
        public byte[] Buffer;
        public bool ModoLigado;
        public string Assinatura;
        public byte[] UltimaCor;
    }
}
