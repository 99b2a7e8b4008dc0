using System;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace CydaZo
{
    /// <summary>
    /// Motherboard and accessories that OpenRGB recognizes, talking to its local server.
    /// Starts OpenRGB hidden if it is not open, with no window.
    /// Every LED gets our colour; the device's own state can be read first and put back.
    /// </summary>
    public class LuzesOpenRgb : IDriverLuzes, IDisposable
    {
        public int Escritas;
        private OpenRgbCliente cli;
        private Process meu;
        private readonly Dictionary<string, EstadoOrgb> estados = new Dictionary<string, EstadoOrgb>();

        public int Porta = OpenRgbCliente.PortaPadrao;
        public string Exe = CaminhoPadrao;
        /// <summary>
        /// How long to wait for it to answer and to find every device.
        /// </summary>
        public int EsperaDaDeteccaoMs = 30000;
        /// <summary>
        /// Devices that are already handled, with their own driver, so OpenRGB leaves them alone.
        /// </summary>
        public Func<OrgbAparelho, bool> Ignorar = delegate { return false; };
        /// <summary>
        /// Stays -1 until a scan reads the device count.
        /// </summary>
        public int VistosNaProcura = -1;
        public string Erro { get; private set; }

        /// <summary>
        /// What the last search saw, for the report.
        /// </summary>
        public static List<string> UltimosVistos = new List<string>();

        // Our mode name first, then the names the devices give their own modes.
        private static readonly string[][] NomesDoModoDoChip = new string[][]
        {
            new string[] { "ArcoIris", "rainbow wave", "rainbow", "spectrum cycle", "color cycle", "spectrum" },
            new string[] { "Ciclo", "spectrum cycle", "color cycle", "cycle", "rainbow" },
            new string[] { "Respirar", "breathing", "breath" },
            new string[] { "Piscar", "flashing", "blinking", "strobe", "blink" },
            new string[] { "Varredura", "scan" },
            new string[] { "Agua", "water" },
            new string[] { "Onda", "wave" },
        };

        /// <summary>Where the program is installed.</summary>
        public static string CaminhoPadrao
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CydaZo", "OpenRGB", "OpenRGB.exe"); }
        }

        public static bool Instalado
        {
            get { return File.Exists(CaminhoPadrao); }
        }

        // How many devices OpenRGB has seen, watched while the others show up.
        public int ContarAgora()
        {
            // A local copy, so a Dispose that sets cli to null between the check and the call
            // can't cause a null dereference.
            OpenRgbCliente a = cli;
            if (a == null || !a.Conectado)
                return -1;
            try { return a.Quantos(); }
            catch { return -1; }
        }

        // Opens OpenRGB if it is not open, waiting until it talks back.
        public bool Abrir()
        {
            if (cli != null && cli.Conectado)
                return true;
            cli = new OpenRgbCliente();
            if (!cli.Conectar("127.0.0.1", Porta, 700))
            {
                TemposLuzes.Marcar("OpenRGB não estava aberto: abrindo");
                if (string.IsNullOrEmpty(Exe) || !File.Exists(Exe))
                {
                    Erro = "OpenRGB não instalado";
                    cli = null;
                    return false;
                }
                // It starts hidden, with no window, so nobody sees it.
                try
                {
                    // The server is only started when nothing answered on the port. meu stays null
                    // for a server that was already open, so Matar and Dispose only kill one this
                    // class started.
                    meu = Process.Start(new ProcessStartInfo(Exe, "--server --server-port " + Porta + " --noautoconnect")
                    {
                        UseShellExecute = false,
                        CreateNoWindow = true,
                        WindowStyle = ProcessWindowStyle.Hidden,
                        WorkingDirectory = Path.GetDirectoryName(Exe),
                    });
                }
                catch (Exception e)
                {
                    Erro = "não abriu o OpenRGB: " + e.Message;
                    cli = null;
                    return false;
                }
                DateTime limite = DateTime.UtcNow.AddMilliseconds(EsperaDaDeteccaoMs);
                bool ok = false;
                // ok is assigned inside the condition. The loop ends on the deadline, on a
                // successful connect, or when the started process exits. Each round costs up to
                // 700 ms of connect plus 300 ms of sleep.
                while (DateTime.UtcNow < limite && !(ok = cli.Conectar("127.0.0.1", Porta, 700)))
                {
                    if (meu.HasExited)
                        break;
                    Thread.Sleep(300);
                }
                if (!ok)
                {
                    Erro = "o OpenRGB não respondeu";
                    Matar();
                    cli = null;
                    return false;
                }
                TemposLuzes.Marcar("OpenRGB respondeu");
            }
            else
                TemposLuzes.Marcar("OpenRGB já estava aberto e respondeu");
            // It talks back before it has looked at the devices, so a scan made right then sees nothing.
            EsperarDeteccao();
            return true;
        }

        // Waits while OpenRGB keeps finding devices, then gets out.
        private void EsperarDeteccao()
        {
            DateTime limite = DateTime.UtcNow.AddMilliseconds(EsperaDaDeteccaoMs);
            // The count has to come back unchanged and nonzero on 3 polls after it was first seen,
            // so four equal readings in a row. At 700 ms apart that is about 2.1 s of no change.
            int antes = -1, igual = 0;
            while (DateTime.UtcNow < limite)
            {
                int n;
                try { n = cli.Quantos(); }
                catch { TemposLuzes.Marcar("OpenRGB parou de responder na procura"); return; }
                // Zero never counts as settled. A machine where OpenRGB finds nothing waits the
                // whole EsperaDaDeteccaoMs, polling once a second.
                if (n == antes && n > 0)
                {
                    if (++igual >= 3)
                    {
                        TemposLuzes.Marcar("OpenRGB parou de achar coisa nova: " + n + " aparelho(s)");
                        return;
                    }
                }
                else
                {
                    if (n != antes)
                        TemposLuzes.Marcar("OpenRGB está com " + n + " aparelho(s)");
                    igual = 0;
                    antes = n;
                }
                Thread.Sleep(n == 0 ? 1000 : 700);
            }
            TemposLuzes.Marcar("OpenRGB: acabou o tempo de espera (" + (EsperaDaDeteccaoMs / 1000) + " s) ainda achando aparelhos (" + antes + ")");
        }

        // A piece's id has to say the same thing every time the program opens.
        private static string Estavel(string s)
        {
            // FNV-1a over the UTF-16 chars, with its standard offset basis and prime. Unlike
            // string.GetHashCode, the result never changes between runs, so saved ids keep
            // pointing at the same device. The output is always 8 lowercase hex digits.
            uint h = 2166136261u;
            foreach (char c in s) { h ^= c; h *= 16777619u; }
            return h.ToString("x8");
        }

        /// <summary>
        /// Gives a motherboard lighting zone a name people know.
        /// </summary>
        public static string NomeDaZona(string nome)
        {
            string n = nome.ToLowerInvariant();
            // The last number in the name, voltages left out (for example "Device 4 5V" gives 4).
            MatchCollection nums = Regex.Matches(Regex.Replace(nome, @"\d+\s*[vV]\b", ""), @"\d+");
            string num = nums.Count > 0 ? " " + nums[nums.Count - 1].Value : "";
            // The 5V/ARGB test comes before the header/12V test, so "5V header" counts as ARGB.
            if (n.Contains("addressable") || n.Contains("argb") || n.Contains("5v"))
                return "Conector ARGB" + num + " (fitas e ventoinhas)";
            if (n.Contains("header") || n.Contains("12v"))
                return "Conector RGB" + num;
            if (n == "pch" || n.Contains("chipset"))
                return "Luzes da placa (PCH)";
            if (n.Contains("io cover") || n.Contains("i/o") || n.Contains("io shield") || n.Contains("rear io"))
                return "Tampa das entradas de trás";
            if (n.Contains("audio"))
                return "Luzes do áudio";
            if (n.Contains("mainboard") || n == "motherboard" || n.Contains("onboard"))
                return "Luzes da placa";
            return nome;
        }

        /// <summary>A connector that may have nothing plugged into it: resizable, or a header or ARGB zone.</summary>
        public static bool PodeEstarVazia(OrgbZona z)
        {
            string n = z.Nome.ToLowerInvariant();
            return z.Ajustavel || n.Contains("header") || n.Contains("addressable") || n.Contains("argb");
        }

        /// <summary>
        /// Device types that sit on the desk: keyboards, mice, headsets and the like.
        /// </summary>
        static readonly int[] TiposDeMesa = { 5, 6, 7, 8, 9, 10, 11, 14, 16 };

        public static bool EhPeriferico(OrgbAparelho a)
        {
            return Array.IndexOf(TiposDeMesa, a.Tipo) >= 0;
        }

        /// <summary>
        /// A motherboard talked to over the motherboard's own bus (I2C or SMBus).
        /// </summary>
        public static bool PeloBarramentoDaPlaca(OrgbAparelho a)
        {
            if (a.Tipo != 0)
                return false;
            string l = (a.Local ?? "").ToLowerInvariant();
            return l.StartsWith("i2c") || l.Contains("smbus");
        }

        // The device's own mode for one of ours, if it has one: an exact name first, then a name that holds it.
        public static OrgbModo ModoDoChip(OrgbAparelho a, string nosso)
        {
            // The first entry of a row is our name and is never compared with the device's modes.
            // A name missing from the table gives null.
            string[] linha = NomesDoModoDoChip.FirstOrDefault(l => l[0] == nosso);
            if (linha == null)
                return null;
            // Exact names are tried in every position before any substring match, so an exact
            // later name beats a partial earlier one.
            for (int i = 1; i < linha.Length; i++)
            {
                OrgbModo m = a.Modos.FirstOrDefault(x => x.Nome.Equals(linha[i], StringComparison.OrdinalIgnoreCase));
                if (m != null)
                    return m;
            }
            for (int i = 1; i < linha.Length; i++)
            {
                OrgbModo m = a.Modos.FirstOrDefault(x => x.Nome.IndexOf(linha[i], StringComparison.OrdinalIgnoreCase) >= 0);
                if (m != null)
                    return m;
            }
            return null;
        }

        // The mode we paint with: Direct, which only takes our colours, else a per-LED mode, else a mode with one colour.
        public static OrgbModo EscolherModo(OrgbAparelho a)
        {
            // Returns null when no mode takes colours. Within each kind, a mode named "Static"
            // wins over the others.
            return a.Modos.FirstOrDefault(m => m.Direto)
                ?? a.Modos.FirstOrDefault(m => m.LedALed && m.Nome.Equals("Static", StringComparison.OrdinalIgnoreCase))
                ?? a.Modos.FirstOrDefault(m => m.LedALed)
                ?? a.Modos.FirstOrDefault(m => m.CorDoModo && m.Nome.Equals("Static", StringComparison.OrdinalIgnoreCase))
                ?? a.Modos.FirstOrDefault(m => m.CorDoModo);
        }

        public List<AparelhoLuz> Procurar(List<string> avisos)
        {
            List<AparelhoLuz> res = new List<AparelhoLuz>();
            List<string> vistos = new List<string>();
            UltimosVistos = vistos;
            // Every scan forgets the previous devices. An AparelhoLuz from an earlier scan then
            // makes De throw, and the public methods return false or null for it.
            estados.Clear();
            if (cli == null) return res;
            int total;
            try { total = cli.Quantos(); }
            catch (Exception e) { avisos.Add("OpenRGB: " + e.Message); return res; }
            VistosNaProcura = total;
            // Two devices can say the same thing; the second one gets a number on its id.
            Dictionary<string, int> usados = new Dictionary<string, int>();
            for (int idx = 0; idx < total; idx++)
            {
                try
                {
                    OrgbAparelho a = cli.Aparelho(idx);
                    bool mantido = Ignorar(a);
                    vistos.Add(a.NomeDoTipo + ": " + a.Nome + " | " + a.Local + (mantido ? " | fica com o driver próprio" : "")
                        + " | modos: " + string.Join(", ", a.Modos.Select(m => m.Nome + (m.LedALed ? "*" : "")).ToArray())
                        + " | zonas: " + string.Join(", ", a.Zonas.Select(z => z.Nome + " " + z.Qtd + (z.Ajustavel ? " (" + z.Min + " a " + z.Max + ")" : "")).ToArray()));
                    // Kept with its own driver: only listed.
                    if (mantido)
                        continue;
                    // Resizable zones are grown to their maximum (up to 300 LEDs) before the device is read again.
                    bool mudou = false;
                    for (int zi = 0; zi < a.Zonas.Count; zi++)
                    {
                        // Zones whose maximum is over 300 keep their current size.
                        if (a.Zonas[zi].Ajustavel && a.Zonas[zi].Qtd < a.Zonas[zi].Max && a.Zonas[zi].Max <= 300)
                        {
                            cli.MudarTamanho(idx, zi, (int)a.Zonas[zi].Max);
                            mudou = true;
                        }
                    }
                    if (mudou)
                    {
                        // The device is read again after resizing, so Zonas, TotalLeds and Cores
                        // match the new sizes.
                        Thread.Sleep(150);
                        a = cli.Aparelho(idx);
                    }
                    OrgbModo modo = EscolherModo(a);
                    if (modo == null || a.TotalLeds == 0)
                    {
                        avisos.Add(a.Nome + ": o OpenRGB achou, mas não dá para escolher a cor dele");
                        continue;
                    }
                    // The id depends only on the name and the location, so a device keeps its id
                    // as long as OpenRGB reports both the same way.
                    string id = "orgb-" + Estavel(a.Nome + "|" + a.Local);
                    int n;
                    // TryGetValue leaves n at 0 when the id is new, so the first device keeps the
                    // plain id and later twins get "-1", "-2" in scan order. A twin's id therefore
                    // changes if the server lists it in a different order.
                    usados.TryGetValue(id, out n);
                    usados[id] = n + 1;
                    if (n > 0)
                        id = id + "-" + n;
                    AparelhoLuz ap = new AparelhoLuz { Id = id, Nome = a.NomeDoTipo + ": " + a.Nome, Chip = a, SoModoDoChip = PeloBarramentoDaPlaca(a), EhPeriferico = EhPeriferico(a) };
                    bool soUmaCor = !modo.LedALed;
                    for (int zi = 0; zi < a.Zonas.Count; zi++)
                    {
                        OrgbZona z = a.Zonas[zi];
                        // Empty zones are skipped, but zi still counts them, so each piece's Id
                        // and Zona stay the server's zone index.
                        if (z.Qtd == 0) continue;
                        // Enderecavel needs a resizable zone with more than one LED and a painting
                        // mode that takes one colour per LED.
                        ap.Pecas.Add(new PecaLuz
                        {
                            Id = id + "#" + zi,
                            // When the device has one zone only, the zone says nothing new: the type name does.
                            Nome = (a.Zonas.Count == 1 ? a.NomeDoTipo : NomeDaZona(z.Nome)),
                            Zona = (byte)Math.Min(255, zi),
                            Leds = (int)z.Qtd,
                            LedsDoChip = (int)z.Qtd,
                            Inicio = z.Inicio,
                            Enderecavel = z.Ajustavel && z.Qtd > 1 && !soUmaCor,
                            SempreTemLuz = !PodeEstarVazia(z),
                            SoUmaCor = soUmaCor,
                        });
                    }
                    if (ap.Pecas.Count == 0)
                        continue;
                    // The buffer starts as a copy of the device's current colours, so LEDs no
                    // strip covers keep them when painted. If the length doesn't match 3 per LED,
                    // it falls back to all black.
                    estados[id] = new EstadoOrgb { Info = a, ModoDePintar = modo, Buffer = (byte[])a.Cores.Clone() };
                    if (estados[id].Buffer.Length != 3 * a.TotalLeds)
                        estados[id].Buffer = new byte[3 * a.TotalLeds];
                    res.Add(ap);
                }
                catch (Exception e)
                {
                    avisos.Add("OpenRGB, aparelho " + idx + ": " + e.Message);
                }
            }
            return res;
        }

        private EstadoOrgb De(AparelhoLuz a)
        {
            EstadoOrgb e;
            if (!estados.TryGetValue(a.Id, out e))
                throw new InvalidOperationException("aparelho do OpenRGB desconhecido");
            return e;
        }

        public string LerEstado(AparelhoLuz a)
        {
            try
            {
                EstadoOrgb e = De(a);
                OrgbAparelho ap = cli.Aparelho(e.Info.Indice);
                if (ap.Ativo < 0 || ap.Ativo >= ap.Modos.Count)
                    return "orgb:-1::" + Hex(ap.Cores);
                return "orgb:" + ap.Ativo + ":" + Hex(ap.Modos[ap.Ativo].Bruto) + ":" + Hex(ap.Cores);
            }
            catch { return null; }
        }

        public bool Devolver(AparelhoLuz a, string estado)
        {
            try
            {
                EstadoOrgb e = De(a);
                string[] p = estado.Split(':');
                if (p.Length != 4 || p[0] != "orgb") return false;
                int ativo = int.Parse(p[1]);
                byte[] bruto = DeHex(p[2]);
                byte[] cores = DeHex(p[3]);
                // The mode goes back only when there was one. Colours go back only for a per-LED
                // or Direct mode, and only when their length still matches the current LED count.
                if (ativo >= 0 && bruto.Length > 0)
                    cli.MudarModo(e.Info.Indice, ativo, bruto);
                bool protegido = ativo >= 0 && ativo < e.Info.Modos.Count && (e.Info.Modos[ativo].LedALed || e.Info.Modos[ativo].Direto);
                if (protegido && cores.Length == 3 * e.Info.TotalLeds && cores.Length > 0)
                    cli.Pintar(e.Info.Indice, cores);
                // The saved mode replaced our painting mode, so the next paint must switch it on
                // again. A null Assinatura makes Confere fail until the next Aplicar.
                e.ModoLigado = false;
                e.Assinatura = null;
                e.UltimaCor = null;
                return true;
            }
            catch { return false; }
        }

        private static string Assinar(EfeitoLuz ef, AparelhoLuz a)
        {
            // Mode name, then one "R,G,B" per piece in piece order. For example, "Ciclo" with
            // pieces red and blue gives "Ciclo;255,0,0;0,0,255".
            StringBuilder sb = new StringBuilder(ef.Modo);
            foreach (PecaLuz p in a.Pecas)
            {
                byte[] c = ef.CorDe(p.Id);
                sb.Append(';').Append(c[0]).Append(',').Append(c[1]).Append(',').Append(c[2]);
            }
            return sb.ToString();
        }

        public bool Confere(AparelhoLuz a, EfeitoLuz ef)
        {
            try { return De(a).Assinatura == Assinar(ef, a); } catch { return false; }
        }

        /// <summary>
        /// An animated effect first tries a mode the device runs by itself, with its own speed and nothing of ours to feed the whole time.
        /// Otherwise the colours are painted.
        /// </summary>
        public bool Aplicar(AparelhoLuz a, EfeitoLuz ef)
        {
            if (ef.Animado)
            {
                try
                {
                    EstadoOrgb e0 = De(a);
                    OrgbModo m = ModoDoChip(e0.Info, ef.Modo);
                    if (m != null)
                    {
                        byte[] bruto = m.CorDoModo ? OpenRgbCliente.ModoComCor(m, ef.R, ef.G, ef.B) : m.Bruto;
                        cli.MudarModo(e0.Info.Indice, m.Indice, bruto);
                        // The chip's own mode now runs, so a later paint has to switch the
                        // painting mode back on.
                        e0.ModoLigado = false;
                        e0.UltimaCor = null;
                        e0.Assinatura = Assinar(ef, a);
                        return true;
                    }
                    // Other devices leave the animation to us; one on the board's bus just takes the colour.
                    if (!a.SoModoDoChip)
                        return false;
                }
                catch { return false; }
            }
            List<FaixaCor> faixas = new List<FaixaCor>();
            foreach (PecaLuz p in a.Pecas)
            {
                byte[] c = ef.Modo == "Desligada" ? new byte[3] : ef.CorDe(p.Id);
                // Each strip covers at least one LED, even for a piece the chip reports as empty.
                faixas.Add(new FaixaCor { Primeiro = p.Inicio, Quantos = Math.Max(1, p.LedsDoChip), R = c[0], G = c[1], B = c[2] });
            }
            if (!PintarFaixas(a, faixas)) return false;
            try { De(a).Assinatura = Assinar(ef, a); } catch { }
            return true;
        }

        public bool PintarFaixas(AparelhoLuz a, List<FaixaCor> faixas)
        {
            try
            {
                EstadoOrgb e = De(a);
                int d = e.Info.Indice;
                foreach (FaixaCor f in faixas)
                {
                    // Writes are clamped to LEDs 0 to TotalLeds-1. For example, Primeiro -2 and
                    // Quantos 5 writes LEDs 0 to 2 only.
                    for (int i = Math.Max(0, f.Primeiro); i < f.Primeiro + f.Quantos && i < e.Info.TotalLeds; i++)
                    {
                        e.Buffer[3 * i] = f.R;
                        e.Buffer[3 * i + 1] = f.G;
                        e.Buffer[3 * i + 2] = f.B;
                    }
                }
                OrgbModo m = e.ModoDePintar;
                if (m.LedALed || m.Direto)
                {
                    // The mode is switched on once; after that only the colours are sent.
                    if (!e.ModoLigado)
                    {
                        if (m.Direto)
                            cli.LigarModoProprio(d);
                        else
                            cli.MudarModo(d, m.Indice, m.Bruto);
                        e.ModoLigado = true;
                    }
                    cli.Pintar(d, e.Buffer);
                }
                else
                {
                    // A mode with one colour: every LED of the device takes the first strip's colour.
                    FaixaCor primeira = faixas.Count > 0 ? faixas[0] : new FaixaCor();
                    byte[] sozinha = { primeira.R, primeira.G, primeira.B };
                    // The same single colour is not sent again, and Escritas does not grow for it.
                    if (e.ModoLigado && e.UltimaCor != null && e.UltimaCor.SequenceEqual(sozinha))
                        return true;
                    cli.MudarModo(d, m.Indice, OpenRgbCliente.ModoComCor(m, primeira.R, primeira.G, primeira.B));
                    e.ModoLigado = true;
                    e.UltimaCor = sozinha;
                }
                Escritas++;
                return true;
            }
            catch { return false; }
        }

        public bool ProtegerConfiguracao(AparelhoLuz a)
        {
            return true;
        }

        private static string Hex(byte[] b)
        {
            return b == null ? "" : BitConverter.ToString(b).Replace("-", "");
        }

        private static byte[] DeHex(string s)
        {
            byte[] r = new byte[s.Length / 2];
            for (int i = 0; i < r.Length; i++)
                r[i] = Convert.ToByte(s.Substring(2 * i, 2), 16);
            return r;
        }

        private void Matar()
        {
            try { if (meu != null && !meu.HasExited) meu.Kill(); } catch { }
            meu = null;
        }

        public void Dispose()
        {
            try { if (cli != null) cli.Dispose(); } catch { }
            cli = null;
            Matar();
        }
    }

    /// <summary>
    /// How this program gets OpenRGB when it is not installed.
    /// Fetched from the official site over HTTPS and checked against a fixed size and hash.
    /// </summary>
    public static class OpenRgbInstalador
    {
        /// <summary>Version 1.0 for 64-bit Windows.</summary>
        public const string Url = "https://codeberg.org/OpenRGB/OpenRGB/releases/download/release_1.0/OpenRGB_1.0_Windows_64_81bbe18.zip";
        /// <summary>22.012.179 bytes.</summary>
        public const long Tamanho = 22012179;
        /// <summary>SHA-256 of the zip.</summary>
        public const string Sha256 = "182A52A3C97C4C4AE52C80286B4260C9666C51C3447DBC416EE8945F66192E90";
        // The zip has one folder in it, and everything in that folder.
        private const string PastaDentro = "OpenRGB Windows 64-bit/";

        public static bool Conferir(byte[] dados)
        {
            // The size is checked first, so a wrong download is turned down without hashing. The
            // hash must equal the Sha256 text exactly.
            if (dados == null || dados.Length != Tamanho) return false;
            using (var h = System.Security.Cryptography.SHA256.Create())
                return LuzesSmbus.Hex(h.ComputeHash(dados)) == Sha256;
        }

        /// <summary>
        /// Only the files inside the zip's folder, and never outside the destination.
        /// </summary>
        public static int Extrair(byte[] zip, string destino)
        {
            int n = 0;
            // The trailing separator stops a sibling folder whose name only starts like the
            // destination from passing the check below.
            string raizDestino = Path.GetFullPath(destino).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            using (MemoryStream m = new MemoryStream(zip))
            using (System.IO.Compression.ZipArchive z = new System.IO.Compression.ZipArchive(m, System.IO.Compression.ZipArchiveMode.Read))
            {
                foreach (System.IO.Compression.ZipArchiveEntry e in z.Entries)
                {
                    string nome = e.FullName.Replace('\\', '/');
                    // Folder entries are skipped; folders are created for each file instead.
                    if (!nome.StartsWith(PastaDentro) || nome.EndsWith("/")) continue;
                    string para = Path.GetFullPath(Path.Combine(destino, nome.Substring(PastaDentro.Length)));
                    // Entries whose resolved path would fall outside the destination, for example
                    // through "..", are skipped.
                    if (!para.StartsWith(raizDestino, StringComparison.OrdinalIgnoreCase)) continue;
                    Directory.CreateDirectory(Path.GetDirectoryName(para));
                    using (Stream f = e.Open()) using (FileStream saida = File.Create(para)) f.CopyTo(saida);
                    n++;
                }
            }
            return n;
        }

        /// <summary>Installs OpenRGB from the official site and checks that it is really their file. Returns why it could not, or null.</summary>
        public static string Instalar()
        {
            if (LuzesOpenRgb.Instalado) return null;
            try
            {
                // Adds TLS 1.2 to the protocols enabled. .NET Framework 4.5 doesn't enable it by
                // default.
                System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12;
                byte[] dados;
                try
                {
                    using (System.Net.WebClient w = new System.Net.WebClient())
                        dados = w.DownloadData(Url);
                }
                catch (Exception e) { return "não baixou o OpenRGB (" + e.Message + ")"; }
                if (!Conferir(dados)) return "o arquivo baixado não é o OpenRGB oficial conferido";
                string destino = Path.GetDirectoryName(LuzesOpenRgb.CaminhoPadrao);
                // Files go to a sibling ".novo" folder first. The destination is only replaced
                // after the extract has at least 5 files and OpenRGB.exe.
                string temporario = destino + ".novo";
                try { if (Directory.Exists(temporario)) Directory.Delete(temporario, true); } catch { }
                if (Extrair(dados, temporario) < 5 || !File.Exists(Path.Combine(temporario, "OpenRGB.exe")))
                    return "o OpenRGB veio incompleto";
                // A failed delete is ignored here. The Move below then throws, and its message is
                // returned.
                try { if (Directory.Exists(destino)) Directory.Delete(destino, true); } catch { }
                Directory.Move(temporario, destino);
                return LuzesOpenRgb.Instalado ? null : "instalou, mas o OpenRGB não apareceu";
            }
            catch (Exception e) { return e.Message; }
        }
    }
}
