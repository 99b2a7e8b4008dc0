using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace CydaZo
{
    // Check-up para jogos: lê o monitor, o cabo, as placas de vídeo e a memória do PC e diz o que está
    // tirando FPS (Diagnosticar) e o que esperar deste PC (Limite). As regras só olham a Entrada, então
    // o teste passa PCs de mentira e o Coletar lê o de verdade.
    public class CheckupJogos
    {
        public class Tela
        {
            public string Dispositivo = "", Adaptador = "";
            public int Largura, Altura, HzAgora, HzMax;
            public bool Principal;
        }

        public class Memoria
        {
            public string Fabricante = "", Codigo = "";
            // Nominal: a velocidade que o Windows diz que o pente tem. Agora: a que ele está rodando.
            public int Nominal, Agora;
        }

        public class Entrada
        {
            public List<Tela> Telas = new List<Tela>();
            public List<string> PlacasDeVideo = new List<string>();
            public List<Memoria> Memorias = new List<Memoria>();
            public string MarcaDaPlaca = "", Processador = "";
            public bool Notebook;
        }

        public class Achado
        {
            public string Tipo = "", Titulo = "", Detalhe = "", Botao = "";
            // Só os achados de Hz têm tela (e o botão que troca a taxa dela).
            public Tela Tela;
        }

        // Folga para arredondamento: 2666 a 2667 não é rodar acima nem abaixo.
        private const int Folga = 50;

        // ---------------- memória ----------------

        private static readonly int[] Velocidades = { 1333, 1600, 1866, 2133, 2400, 2666, 2933, 3000, 3200, 3333, 3466, 3600, 3733, 3866, 4000, 4133, 4266, 4400, 4600, 4800, 5200, 5600, 6000, 6400, 6800, 7200, 8000,
            // As de kit vêm no fim: nos 2 dígitos, HX434 segue lido 3466 (e 38, 3866), não 3400 (e 3800).
            2800, 3400, 3800, 4500, 5000, 5400, 6200, 6600, 7000, 7600, 7800, 8200, 8400 };

        // A velocidade escrita no código do pente: 4 dígitos da lista (CMK16GX4M2B3000C15, F4-3600C18D) ou,
        // na Kingston e na Crucial, 2 dígitos depois da geração ou da capacidade (HX424, KF436, BL8G32).
        // 0 quando o código não diz.
        public static int VelocidadeDoCodigo(string codigo)
        {
            if (string.IsNullOrEmpty(codigo)) return 0;
            string c = codigo.Trim().ToUpperInvariant();
            foreach (Match m in Regex.Matches(c, @"\d{4,}"))
            {
                int v = int.Parse(m.Value.Substring(0, 4));
                if (Velocidades.Contains(v)) return v;
            }
            Match curto = Regex.Match(c, @"^(?:HX|KF)\d(\d{2})C");
            if (!curto.Success) curto = Regex.Match(c, @"^BL\d+G(\d{2})C");
            if (!curto.Success) return 0;
            int dois = int.Parse(curto.Groups[1].Value);
            return Velocidades.FirstOrDefault(v => v / 100 == dois);
        }

        // O máximo que o pente aguenta: o código manda. O Windows só ganha quando diz mais que o código
        // e não está só repetindo a velocidade de agora. 0 quando não dá para saber.
        public static int LimiteDoPente(Memoria m)
        {
            int codigo = VelocidadeDoCodigo(m.Codigo);
            if (codigo == 0) return 0;
            if (m.Nominal > codigo && m.Nominal != m.Agora) return m.Nominal;
            return codigo;
        }

        public static string NomeDoPente(Memoria m)
        {
            string marca = (m.Fabricante ?? "").Trim();
            string codigo = (m.Codigo ?? "").Trim();
            if (marca.Length == 0 || marca.Equals("Unknown", StringComparison.OrdinalIgnoreCase)) return codigo;
            return marca + " " + codigo;
        }

        private static string Marca(string placa)
        {
            string p = (placa ?? "").ToUpperInvariant();
            if (p.Contains("ASROCK")) return "asrock";
            if (p.Contains("ASUS")) return "asus";
            if (p.Contains("MICRO-STAR") || p.Contains("MSI")) return "msi";
            if (p.Contains("GIGABYTE")) return "gigabyte";
            return "";
        }

        // Como ligar o XMP na BIOS de cada marca.
        public static string PassosDaBios(string marca)
        {
            switch (Marca(marca))
            {
                case "asus": return "Na BIOS da ASUS (Del ao ligar): aperte F7 para o Advanced Mode, vá em Ai Tweaker e troque Ai Overclock Tuner para XMP I. Salve com F10.";
                case "asrock": return "Na BIOS da ASRock (F2 ao ligar): vá em OC Tweaker > DRAM Configuration e troque Load XMP Setting (DRAM Profile) para XMP 2.0 Profile 1. Salve com F10.";
                case "msi": return "Na BIOS da MSI (Del ao ligar): ligue o botão A-XMP no alto da tela, no Perfil 1. Salve com F10.";
                case "gigabyte": return "Na BIOS da Gigabyte (Del ao ligar): vá em Tweaker e troque Extreme Memory Profile (X.M.P.) para Profile1. Salve com F10.";
                default: return "Na BIOS (Del ou F2 ao ligar o PC): procure XMP, DOCP ou EXPO na parte da memória e ligue o Perfil 1. Salve com F10.";
            }
        }

        // Como baixar a memória para a velocidade que o pente aguenta, na BIOS de cada marca.
        public static string PassosParaBaixar(string marca, int mhz)
        {
            switch (Marca(marca))
            {
                case "asus": return "Na BIOS da ASUS (Del ao ligar): aperte F7 para o Advanced Mode, vá em Ai Tweaker e ponha Memory Frequency para " + mhz + " MHz. Salve com F10.";
                case "asrock": return "Na BIOS da ASRock (F2 ao ligar): vá em OC Tweaker > DRAM Configuration e ponha DRAM Frequency para " + mhz + " MHz. Salve com F10.";
                case "msi": return "Na BIOS da MSI (Del ao ligar): vá em OC e ponha DRAM Frequency em " + mhz + " MHz. Salve com F10.";
                case "gigabyte": return "Na BIOS da Gigabyte (Del ao ligar): vá em Tweaker e ponha System Memory Multiplier no valor que dá " + mhz + " MHz. Salve com F10.";
                default: return "Na BIOS (Del ou F2 ao ligar o PC): procure a frequência da memória (DRAM Frequency ou Memory Frequency) e ponha em " + mhz + " ou em Auto. Salve com F10.";
            }
        }

        // ---------------- vídeo ----------------

        public static bool Dedicada(string nome)
        {
            string n = (nome ?? "").ToUpperInvariant();
            return n.Contains("NVIDIA") || Regex.IsMatch(n, @"RADEON\s+(RX|PRO|R9|R7)\b") || Regex.IsMatch(n, @"\bARC\b");
        }

        // O vídeo do processador (Intel UHD/HD/Iris, Radeon Graphics/Vega dos Ryzen G).
        public static bool Integrada(string nome)
        {
            string n = (nome ?? "").ToUpperInvariant();
            return !Dedicada(nome) && (n.Contains("INTEL") || n.Contains("RADEON") || n.Contains("VEGA"));
        }

        // Placa forte: RTX 30 para cima, RX 6600 para cima e as RX 7000/9000.
        public static bool PlacaForte(string nome)
        {
            string n = (nome ?? "").ToUpperInvariant();
            Match rtx = Regex.Match(n, @"RTX\s*(\d{4})");
            if (rtx.Success) return int.Parse(rtx.Groups[1].Value) >= 3000;
            Match rx = Regex.Match(n, @"RX\s*(\d{4})");
            if (rx.Success) return int.Parse(rx.Groups[1].Value) >= 6600;
            return false;
        }

        // O nome do processador como o cliente conhece: sem (R), (TM), geração, "with Radeon Graphics", clock.
        public static string Curto(string processador)
        {
            string s = Regex.Replace(processador ?? "", @"\((R|TM)\)", "", RegexOptions.IgnoreCase);
            s = Regex.Replace(s, @"^\s*\d+(th|st|nd|rd)\s+Gen\s+", "", RegexOptions.IgnoreCase);
            s = Regex.Replace(s, @"\s+(with\s.*|CPU\b.*|@.*|\S+-Core\b.*|Processor\b.*)$", "", RegexOptions.IgnoreCase);
            return Regex.Replace(s, @"\s+", " ").Trim();
        }

        private static string NomeDaPlaca(string placa)
        {
            return Regex.Replace(placa ?? "", @"^(NVIDIA\s+GeForce|NVIDIA|AMD\s+Radeon|AMD|Intel\(R\)|Intel)\s+", "", RegexOptions.IgnoreCase).Trim();
        }

        // Processador que não dá conta de uma placa forte: Intel Core até a 9ª geração, Ryzen 1000/2000
        // e os Ryzen G (menos cache).
        private static bool ProcessadorFraco(string processador)
        {
            string c = Curto(processador);
            Match intel = Regex.Match(c, @"\bi[3579]-(\d{4,5})", RegexOptions.IgnoreCase);
            if (intel.Success) return intel.Groups[1].Value.Length == 4;
            Match ryzen = Regex.Match(c, @"Ryzen\s+\d\s+(?:PRO\s+)?(\d)\d{3}(\w*)", RegexOptions.IgnoreCase);
            if (ryzen.Success) return int.Parse(ryzen.Groups[1].Value) <= 2 || ryzen.Groups[2].Value.ToUpperInvariant().StartsWith("G");
            return false;
        }

        // O que mais sobe o FPS na placa: DLSS/FSR, com geração de quadros onde a placa tem.
        private static string Escala(string placa)
        {
            string n = (placa ?? "").ToUpperInvariant();
            Match rtx = Regex.Match(n, @"RTX\s*(\d{4})");
            if (rtx.Success) return int.Parse(rtx.Groups[1].Value) >= 4000 ? "o DLSS com geração de quadros" : "o DLSS";
            Match rx = Regex.Match(n, @"RX\s*(\d{4})");
            if (rx.Success) return int.Parse(rx.Groups[1].Value) >= 7000 ? "o FSR com geração de quadros" : "o FSR";
            if (Regex.IsMatch(n, @"\bARC\b")) return "o XeSS";
            return "o FSR";
        }

        // ---------------- as regras ----------------

        public static List<Achado> Diagnosticar(Entrada e)
        {
            List<Achado> achados = new List<Achado>();

            // Memória acima do que o pente aguenta: trava, fecha jogo, reinicia. Vem primeiro.
            int agora = e.Memorias.Count == 0 ? 0 : e.Memorias.Max(m => m.Agora);
            Memoria acima = e.Memorias.Where(m => LimiteDoPente(m) > 0 && m.Agora > LimiteDoPente(m) + Folga)
                .OrderBy(m => LimiteDoPente(m)).FirstOrDefault();
            if (acima != null)
            {
                int lim = LimiteDoPente(acima);
                achados.Add(new Achado
                {
                    Tipo = "memoria-acima",
                    Titulo = "A memória está a " + acima.Agora + " MHz, mas o pente " + NomeDoPente(acima) + " só aguenta " + lim + " MHz",
                    Detalhe = "Acima do que o pente aguenta o PC pode travar, fechar jogos ou reiniciar sozinho. Baixe a memória para " + lim + " MHz. " + PassosParaBaixar(e.MarcaDaPlaca, lim)
                });
            }

            // Cabo do monitor na placa-mãe com uma placa de vídeo no PC (notebook é assim de fábrica).
            string dedicada = e.PlacasDeVideo.FirstOrDefault(Dedicada);
            if (!e.Notebook && dedicada != null && e.Telas.Count > 0 && e.Telas.All(t => !Dedicada(t.Adaptador)))
            {
                achados.Add(new Achado
                {
                    Tipo = "cabo",
                    Titulo = "O cabo do monitor está na placa-mãe, não na placa de vídeo",
                    Detalhe = "O monitor está ligado na saída de vídeo da placa-mãe: os jogos rodam no vídeo do processador e a sua " + NomeDaPlaca(dedicada) + " fica parada. Passe o cabo para a saída da placa de vídeo (a de baixo, deitada, atrás do PC)."
                });
            }

            // Monitor abaixo da taxa que aguenta (5 Hz de diferença não conta).
            foreach (Tela t in e.Telas)
            {
                if (t.HzMax <= t.HzAgora + 5) continue;
                achados.Add(new Achado
                {
                    Tipo = "hz",
                    Titulo = "O monitor está a " + t.HzAgora + " Hz, mas aguenta " + t.HzMax + " Hz",
                    Detalhe = "O Windows deixou o monitor na taxa mais baixa: o jogo pode dar mais FPS do que a tela mostra. Troque para " + t.HzMax + " Hz.",
                    Botao = "Usar " + t.HzMax + " Hz",
                    Tela = t
                });
            }

            // XMP desligado: pentes misturados andam no mais lento, então vale o menor que todos aguentam.
            if (e.Memorias.Count > 0 && acima == null)
            {
                int aguenta = e.Memorias.Min(m => Math.Max(VelocidadeDoCodigo(m.Codigo), m.Nominal));
                if (agora > 0 && agora + Folga < aguenta)
                {
                    achados.Add(new Achado
                    {
                        Tipo = "memoria",
                        Titulo = "A memória está a " + agora + " MHz, mas aguenta " + aguenta + " MHz",
                        Detalhe = "O perfil de velocidade da memória (XMP) está desligado. Ligando, ela vai para " + aguenta + " MHz e o FPS sobe. " + PassosDaBios(e.MarcaDaPlaca)
                    });
                }
            }
            return achados;
        }

        // O aviso da entrada: o que esperar deste PC. null quando a otimização do Windows rende de verdade.
        public static Achado Limite(Entrada e)
        {
            string placa = e.PlacasDeVideo.Where(Dedicada).OrderByDescending(PlacaForte).FirstOrDefault();
            if (placa == null)
            {
                string integrada = e.PlacasDeVideo.FirstOrDefault(Integrada);
                if (integrada == null) return null;
                return new Achado
                {
                    Tipo = "so-integrada",
                    Titulo = "Este PC não tem placa de vídeo",
                    Detalhe = "Os jogos rodam no vídeo do processador (" + NomeDaPlaca(integrada) + "), que tem um teto baixo. A otimização ajuda, mas para jogar melhor baixe a resolução e ligue o FSR nos jogos que têm."
                };
            }
            if (!PlacaForte(placa)) return null;
            string cpu = Curto(e.Processador);
            if (ProcessadorFraco(e.Processador))
            {
                return new Achado
                {
                    Tipo = "processador",
                    Titulo = "Neste PC quem segura o FPS é o processador",
                    Detalhe = "A " + NomeDaPlaca(placa) + " é mais rápida do que o " + cpu + " consegue alimentar: em jogos que pesam no processador (Warzone, Fortnite, CS2) o FPS para nele, e otimizar o Windows ajuda pouco. O que mais rende aqui é ligar " + Escala(placa) + " nos jogos."
                };
            }
            return new Achado
            {
                Tipo = "forte",
                Titulo = "Seu PC já é forte e equilibrado",
                Detalhe = "O " + cpu + " com a " + NomeDaPlaca(placa) + " já rende bem: o ganho otimizando o Windows é pequeno. Para subir o FPS de verdade, ligue " + Escala(placa) + " nos jogos."
            };
        }

        // ---------------- o PC de verdade ----------------

        public static Entrada Coletar()
        {
            Entrada e = new Entrada();
            e.Telas = LerTelas();
            Wmi("SELECT Name FROM Win32_VideoController", o => { string n = Texto(o["Name"]); if (n.Length > 0) e.PlacasDeVideo.Add(n); });
            Wmi("SELECT Manufacturer, PartNumber, Speed, ConfiguredClockSpeed FROM Win32_PhysicalMemory", o => e.Memorias.Add(new Memoria
            {
                Fabricante = Texto(o["Manufacturer"]),
                Codigo = Texto(o["PartNumber"]),
                Nominal = Numero(o["Speed"]),
                Agora = Numero(o["ConfiguredClockSpeed"])
            }));
            Wmi("SELECT Manufacturer FROM Win32_BaseBoard", o => { if (e.MarcaDaPlaca.Length == 0) e.MarcaDaPlaca = Texto(o["Manufacturer"]); });
            Wmi("SELECT Name FROM Win32_Processor", o => { if (e.Processador.Length == 0) e.Processador = Texto(o["Name"]); });
            // Notebook: gabinete portátil (8, 9, 10, 14, 30, 31, 32) ou bateria.
            Wmi("SELECT ChassisTypes FROM Win32_SystemEnclosure", o =>
            {
                ushort[] tipos = o["ChassisTypes"] as ushort[];
                if (tipos != null && tipos.Any(t => new ushort[] { 8, 9, 10, 14, 30, 31, 32 }.Contains(t))) e.Notebook = true;
            });
            Wmi("SELECT Name FROM Win32_Battery", o => e.Notebook = true);
            return e;
        }

        private static void Wmi(string consulta, Action<ManagementBaseObject> cada)
        {
            try
            {
                using (ManagementObjectSearcher s = new ManagementObjectSearcher(consulta))
                    foreach (ManagementBaseObject o in s.Get()) cada(o);
            }
            catch { }
        }

        private static string Texto(object o) { return o == null ? "" : Convert.ToString(o).Trim(); }
        private static int Numero(object o) { try { return o == null ? 0 : Convert.ToInt32(o); } catch { return 0; } }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct DISPLAY_DEVICE
        {
            public int cb;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string DeviceName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceString;
            public int StateFlags;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceID;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceKey;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct DEVMODE
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmDeviceName;
            public short dmSpecVersion, dmDriverVersion, dmSize, dmDriverExtra;
            public int dmFields;
            public int dmPositionX, dmPositionY, dmDisplayOrientation, dmDisplayFixedOutput;
            public short dmColor, dmDuplex, dmYResolution, dmTTOption, dmCollate;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmFormName;
            public short dmLogPixels;
            public int dmBitsPerPel, dmPelsWidth, dmPelsHeight, dmDisplayFlags, dmDisplayFrequency;
            public int dmICMMethod, dmICMIntent, dmMediaType, dmDitherType, dmReserved1, dmReserved2, dmPanningWidth, dmPanningHeight;
        }

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern bool EnumDisplayDevices(string dispositivo, int indice, ref DISPLAY_DEVICE dd, int flags);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern bool EnumDisplaySettings(string dispositivo, int modo, ref DEVMODE dm);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int ChangeDisplaySettingsEx(string dispositivo, ref DEVMODE dm, IntPtr hwnd, int flags, IntPtr param);

        private const int AnexadoAoDesktop = 0x1, Primario = 0x4, ConfigAtual = -1, CampoFrequencia = 0x400000, GravarNoRegistro = 0x1;

        // Cada monitor ligado: a taxa de agora e a maior que ele aceita na mesma resolução.
        public static List<Tela> LerTelas()
        {
            List<Tela> telas = new List<Tela>();
            try
            {
                DISPLAY_DEVICE d = new DISPLAY_DEVICE { cb = Marshal.SizeOf(typeof(DISPLAY_DEVICE)) };
                for (int i = 0; EnumDisplayDevices(null, i, ref d, 0); i++, d.cb = Marshal.SizeOf(typeof(DISPLAY_DEVICE)))
                {
                    if ((d.StateFlags & AnexadoAoDesktop) == 0) continue;
                    DEVMODE atual = new DEVMODE { dmSize = (short)Marshal.SizeOf(typeof(DEVMODE)) };
                    if (!EnumDisplaySettings(d.DeviceName, ConfigAtual, ref atual)) continue;
                    Tela t = new Tela
                    {
                        Dispositivo = d.DeviceName, Adaptador = d.DeviceString, Largura = atual.dmPelsWidth, Altura = atual.dmPelsHeight,
                        HzAgora = atual.dmDisplayFrequency, HzMax = atual.dmDisplayFrequency, Principal = (d.StateFlags & Primario) != 0
                    };
                    DEVMODE modo = new DEVMODE { dmSize = (short)Marshal.SizeOf(typeof(DEVMODE)) };
                    for (int m = 0; EnumDisplaySettings(d.DeviceName, m, ref modo); m++)
                        if (modo.dmPelsWidth == t.Largura && modo.dmPelsHeight == t.Altura && modo.dmDisplayFrequency > t.HzMax)
                            t.HzMax = modo.dmDisplayFrequency;
                    telas.Add(t);
                }
            }
            catch { }
            return telas;
        }

        // Troca a taxa do monitor e grava. null deu certo; senão, o motivo.
        public static string TrocarHz(Tela tela, int hz)
        {
            try
            {
                DEVMODE dm = new DEVMODE { dmSize = (short)Marshal.SizeOf(typeof(DEVMODE)) };
                if (!EnumDisplaySettings(tela.Dispositivo, ConfigAtual, ref dm)) return "o Windows não achou esse monitor";
                dm.dmDisplayFrequency = hz;
                dm.dmFields = CampoFrequencia;
                int r = ChangeDisplaySettingsEx(tela.Dispositivo, ref dm, IntPtr.Zero, GravarNoRegistro, IntPtr.Zero);
                return r == 0 ? null : "o Windows recusou " + hz + " Hz (código " + r + ")";
            }
            catch (Exception e) { return e.Message; }
        }
    }
}
