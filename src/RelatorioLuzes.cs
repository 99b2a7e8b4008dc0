using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Security.Cryptography;
using System.Text;

namespace CydaZo
{
    // O relatório das luzes. O cliente aperta um botão e abre na mesa um arquivo de texto
    // com o que o Mago sabe sobre as luzes: o programa, o computador, os aparelhos USB, o que
    // o OpenRGB achou, as peças que o Mago controla, as respostas da varredura e o efeito escolhido.
    //
    // O relatório fica na área de trabalho e é gerado pelo próprio app, em C# puro.
    // Não passa por PowerShell nenhum.
    public static class RelatorioLuzes
    {
        public static string Pasta = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);

        public static string ArquivoPadrao { get { return Path.Combine(Pasta, "Mago Booster - relatorio das luzes.txt"); } }

        // O conteúdo do relatório.
        public static string Montar(string situacao, ControleLuzes c)
        {
            var sb = new StringBuilder();
            Action<string> l = s => sb.AppendLine(s);

            l("RELATÓRIO DAS LUZES DO MAGO BOOSTER");
            l("Gerado em " + DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss"));
            l("");

            l("== Programa ==");
            try
            {
                // Reading the module or hashing the file can fail, and the catch writes the error
                // in place of the line so the rest of the report is still built.
                string main = Process.GetCurrentProcess().MainModule.FileName;
                using (var sha = SHA256.Create())
                using (var fs = File.OpenRead(main))
                {
                    // Only the first 8 hex characters of the SHA-256 of the running executable are
                    // written, enough to tell builds apart in the report.
                    l("Mago Booster: " + main + " | impressão " + LuzesSmbus.Hex(sha.ComputeHash(fs)).Substring(0, 8));
                }
            }
            catch (Exception e) { l("Mago Booster: não li (" + e.Message + ")"); }
            l("Administrador: " + (Sistema.EhAdmin() ? "sim" : "NÃO"));
            l("PawnIO (driver das luzes): " + (PawnIOInstalador.Instalado ? "instalado" : "NÃO instalado"));
            l("OpenRGB: " + (LuzesOpenRgb.Instalado ? "instalado em " + LuzesOpenRgb.CaminhoPadrao : "NÃO instalado"));
            l("Situação das luzes: " + (string.IsNullOrEmpty(situacao) ? "(vazia)" : situacao));

            try
            {
                // A failure listing the vendor lighting apps leaves one "não li" line and does not
                // stop the report.
                var conf = ConflitoLuzes.Abertos();
                l("Apps de luz de fabricante abertos: " + (conf.Count == 0 ? "nenhum" : string.Join(", ", conf.ToArray())));
            }
            catch (Exception e) { l("Apps de luz de fabricante abertos: não li (" + e.Message + ")"); }
            l("");

            l("== Quanto tempo as luzes levaram para ligar (última vez) ==");
            string tempos = TemposLuzes.ParaRelatorio();
            // An empty string means no timing was recorded yet, so a fixed sentence goes in its
            // place.
            l(tempos.Length > 0 ? tempos : "ainda não ligaram nesta instalação");
            l("");

            l("== Computador ==");
            Wmi(l, "Windows", "SELECT Caption, Version FROM Win32_OperatingSystem", "Caption", "Version");
            Wmi(l, "Placa-mãe", "SELECT Manufacturer, Product FROM Win32_BaseBoard", "Manufacturer", "Product");
            Wmi(l, "BIOS", "SELECT Manufacturer, SMBIOSBIOSVersion FROM Win32_BIOS", "Manufacturer", "SMBIOSBIOSVersion");
            Wmi(l, "Processador", "SELECT Name FROM Win32_Processor", "Name");
            // The fields go in the order given here, so each memory line starts with the slot and
            // then maker and part number.
            Wmi(l, "Memória", "SELECT Manufacturer, PartNumber, DeviceLocator FROM Win32_PhysicalMemory", "DeviceLocator", "Manufacturer", "PartNumber");
            Wmi(l, "Placa de vídeo", "SELECT Name FROM Win32_VideoController", "Name");
            l("");

            // O hub USB das ventoinhas e o controlador das fitas aparecem como aparelhos USB.
            l("== Aparelhos USB (as ventoinhas e fitas com controladora aparecem aqui) ==");
            try
            {
                var vistos = new System.Collections.Generic.HashSet<string>();
                using (var s = new ManagementObjectSearcher(
                    "SELECT Name, PNPDeviceID FROM Win32_PnPEntity WHERE PNPDeviceID LIKE 'USB\\\\VID%' OR PNPDeviceID LIKE 'HID\\\\VID%'"))
                    foreach (ManagementObject p in s.Get())
                    {
                        // Convert.ToString gives "" for a missing value, and the ?? keeps id
                        // non-null for IndexOf either way.
                        string id = Convert.ToString(p["PNPDeviceID"]) ?? "";
                        // Corta no VID e PID. O sufixo depois deles é o número de série da interface.
                        // Uma linha por aparelho, sem repetir, até 80.
                        int at = id.IndexOf("VID_", StringComparison.OrdinalIgnoreCase);
                        // VID_ plus four hex digits, "&PID_" and four more is exactly 17
                        // characters, so "USB\VID_1234&PID_5678\ABC" keeps "VID_1234&PID_5678". An
                        // id too short after VID_, or with no VID_ at all, is kept whole.
                        string vid = at >= 0 && id.Length >= at + 17 ? id.Substring(at, 17) : id;
                        string linha = vid + " | " + p["Name"];
                        // The set holds whole lines, so the same VID/PID under two different names
                        // still gets two lines; only an exact repeat is dropped.
                        if (vistos.Add(linha)) l(linha);
                        // The count is checked after adding, so the list stops at 80 distinct
                        // lines even when the machine has more devices.
                        if (vistos.Count >= 80) break;
                    }
            }
            catch (Exception e) { l("não li (" + e.Message + ")"); }
            l("");

            l("== O que o OpenRGB achou ==");
            var visao = LuzesOpenRgb.UltimosVistos;
            if (visao.Count == 0) l("nada (ou o OpenRGB não abriu)");
            foreach (string s in visao) l(s);
            l("");

            l("== O que o Mago Booster controla ==");
            // With no controller only this line is written; state, warnings, devices and scan
            // answers all need c.
            if (c == null) l("nada: as luzes não abriram");
            else
            {
                l("Estado: " + c.Estado);
                foreach (string a in c.Avisos) l("aviso: " + a);
                foreach (AparelhoLuz ap in c.Aparelhos)
                {
                    l(ap.Id + " | " + ap.Nome);
                    foreach (PecaLuz p in ap.Pecas)
                        l("   " + p.Nome + " | " + p.Leds + " de " + p.LedsDoChip + " LEDs, a partir do " + p.Inicio
                            + (p.Enderecavel ? " | ARGB" : "")
                            + (p.Inteira ? " | acende toda junta" : "")
                            + (p.SoUmaCor ? " | uma cor só" : "")
                            + (p.SempreTemLuz ? " | sempre tem luz" : " | a varredura pergunta"));
                }
                l("Varredura feita: " + (c.Config.VarreduraFeita ? "sim" : "não"));
                foreach (var r in c.Config.LedsDaPeca)
                    l("   resposta " + r.Key + " = " + (r.Value == 0 ? "nada pisca" : r.Value == -1 ? "acende toda junta" : r.Value + " LEDs"));
                l("Efeito escolhido: " + c.Config.Modo + " | cor " + c.Config.Cor);
            }
            return sb.ToString();
        }

        /// <summary>
        /// One line per WMI instance, fields joined by " | ", so a machine with two video cards or
        /// four memory sticks gets several lines under the same label. Any WMI error becomes a
        /// single "não li" line for that label.
        /// </summary>
        private static void Wmi(Action<string> l, string rotulo, string consulta, params string[] campos)
        {
            try
            {
                using (var s = new ManagementObjectSearcher(consulta))
                    foreach (ManagementObject o in s.Get())
                    {
                        var partes = new List<string>();
                        // A null field is written as empty instead of failing the line.
                        foreach (string c in campos) partes.Add((Convert.ToString(o[c]) ?? "").Trim());
                        l(rotulo + ": " + string.Join(" | ", partes.ToArray()));
                    }
            }
            catch (Exception e) { l(rotulo + ": não li (" + e.Message + ")"); }
        }

        // Gera o arquivo e devolve o caminho. Nunca lança: o botão não pode derrubar o programa
        // por causa de um relatório; quando não grava, devolve null.
        public static string Gerar(string situacao, ControleLuzes c, bool abrirPasta)
        {
            try
            {
                string arq = ArquivoPadrao;
                // UTF8Encoding(true) writes a byte order mark so the accented text opens correctly
                // in Notepad.
                File.WriteAllText(arq, Montar(situacao, c), new UTF8Encoding(true));
                if (abrirPasta)
                {
                    // Failing to open Explorer is ignored, since the file was already written and
                    // its path is still returned.
                    try { Process.Start("explorer.exe", "/select,\"" + arq + "\""); } catch { }
                }
                return arq;
            }
            catch { return null; }
        }
    }

    // O relatório para mandar para o suporte: o diagnóstico, a placa de vídeo e o processador,
    // o relatório das luzes, o Modo Jogo e o registro do OpenRGB, num arquivo só.
    public static class RelatorioSuporte
    {
        public static string Pasta = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        // onde o OpenRGB guarda o registro dele. Existe arquivo por execução (OpenRGB_aaaa-mm-dd-...).
        public static string PastaRegistrosOpenRgb = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "OpenRGB", "logs");
        // até tanto do registro entra no arquivo, pegando o FIM (que é onde mora o que falhou).
        public const int LimiteRegistro = 60000;

        // O Mago abre link e arquivo por aqui; o teste pode trocar estas funções para não abrir janela.
        public static Func<string, bool> AbrirLink = link =>
        {
            try
            {
                // When elevated, the link goes through explorer.exe so the browser opens outside
                // the administrator process; otherwise the shell opens it directly.
                if (Sistema.EhAdmin())
                    Process.Start(new ProcessStartInfo("explorer.exe", "\"" + link + "\"") { UseShellExecute = false });
                else
                    Process.Start(new ProcessStartInfo(link) { UseShellExecute = true }); // link de navegador, abre no default
                return true;
            }
            catch { return false; }
        };
        public static Func<string, bool> MostrarArquivo = arq =>
        {
            try { Process.Start("explorer.exe", "/select,\"" + arq + "\""); return true; }
            catch { return false; }
        };

        public static string Arquivo
        {
            get { return Path.Combine(Pasta, "Mago Booster - relatorio para o suporte.txt"); }
        }

        // O registro do OpenRGB. Há um arquivo por execução, o mais novo é o do último abrir.
        public static string UltimoRegistroOpenRgb()
        {
            try
            {
                if (!Directory.Exists(PastaRegistrosOpenRgb)) return "sem registro do OpenRGB neste PC";
                // The newest file is picked by last write time, not by the date in its name.
                var arq = new DirectoryInfo(PastaRegistrosOpenRgb).GetFiles("OpenRGB_*.log")
                    .OrderByDescending(f => f.LastWriteTimeUtc).FirstOrDefault();
                if (arq == null) return "sem registro do OpenRGB neste PC";
                string texto;
                // FileShare.ReadWrite | Delete lets the file be read while OpenRGB still has it
                // open for writing.
                using (var fs = new FileStream(arq.FullName, FileMode.Open, FileAccess.Read,
                        FileShare.ReadWrite | FileShare.Delete))
                using (var leitor = new StreamReader(fs, System.Text.Encoding.UTF8))
                    texto = leitor.ReadToEnd();
                string cabeca = arq.Name + " (" + arq.LastWriteTime.ToString("dd/MM/yyyy HH:mm") + ")" + Environment.NewLine;
                // Only the last LimiteRegistro characters are kept, since the end of the log is
                // where the failure shows, and a marker says the start was cut.
                if (texto.Length > LimiteRegistro)
                    texto = "[começo cortado]" + Environment.NewLine
                        + texto.Substring(texto.Length - LimiteRegistro);
                return cabeca + texto;
            }
            catch (Exception e) { return "não li o registro do OpenRGB (" + e.Message + ")"; }
        }

        // O Modo Jogo em forma lida pelo suporte: se está ligado, as opções marcadas, o jogo
        // aberto, a última partida e as últimas linhas do histórico.
        //
        // Recebe a lista de processos e a hora por baixo, para ser testável sem depender de
        // ter um jogo aberto.
        public static string ModoJogoParaRelatorio(
            IEnumerable<string> processos, DateTime agora)
        {
            var sb = new StringBuilder();
            sb.AppendLine("== Modo Jogo ==");
            try
            {
                string dados = Sistema.PastaDados;
                var cfg = ModoJogo.LerConfig();
                var auto = JogoVigia.LerConfig();

                sb.AppendLine("Modo Jogo agora: "
                    + (ModoJogo.Ativo() ? "LIGADO desde " + ModoJogo.AtivoDesde().ToString("dd/MM HH:mm") : "desligado"));
                sb.AppendLine("automático (liga ao abrir um jogo): "
                    + (auto.Ligado ? "ligado" : "desligado")
                    + " | ligado por ele para: " + (JogoVigia.LigadoPorMim() ?? "ninguém"));
                sb.AppendLine("opções: plano de energia " + Sim(cfg.Plano)
                    + ", notificações " + Sim(cfg.Notificacoes)
                    + ", Windows Update " + Sim(cfg.Update)
                    + ", fechar programas " + Sim(cfg.Fechar) + " (" + cfg.Apps.Count + " marcados)"
                    + ", memória " + Sim(cfg.Memoria)
                    + ", anti-travada " + Sim(cfg.AntiTravada));
                sb.AppendLine("jogos acrescentados pelo cliente: "
                    + (auto.Extras.Count == 0 ? "nenhum" : string.Join(", ", auto.Extras)));
                string jogo = JogoVigia.JogoAberto(processos, auto);
                sb.AppendLine("jogo da lista aberto agora: " + (jogo ?? "nenhum"));
                var ult = JogoVigia.UltimaPartida();
                sb.AppendLine("última partida: " + (ult == null ? "nenhuma" : ult.Item1 + ", começou "
                    + ult.Item2.ToString("dd/MM HH:mm")
                    + (ult.Item3 == null ? ", ainda jogando" : ", acabou " + ult.Item3.Value.ToString("dd/MM HH:mm"))));

                // These marker files are only reported when present; their contents are not read.
                foreach (string m in new[] { "modo-jogo-sem-jogo.txt", "modo-jogo-jogo-sumiu.txt" })
                    if (File.Exists(Path.Combine(dados, m)))
                        sb.AppendLine("marca " + m + ": existe (relógio correndo)");

                sb.AppendLine("últimas linhas do Modo Jogo e do Anti-travada no histórico:");
                string hist = Path.Combine(dados, "historico.log");
                var linhas = new List<string>();
                if (File.Exists(hist))
                    using (var fs = new FileStream(hist, FileMode.Open, FileAccess.Read,
                            FileShare.ReadWrite | FileShare.Delete))
                    using (var leitor = new StreamReader(fs, System.Text.Encoding.UTF8))
                    {
                        // Lê linha por linha e guarda só as últimas 30 que interessam.
                        string l;
                        while ((l = leitor.ReadLine()) != null)
                        {
                            // Each history line is taken to start with a 20-character timestamp;
                            // the message after it is what gets matched, and shorter lines are
                            // skipped.
                            string msg = l.Length > 20 ? l.Substring(20).TrimStart() : "";
                            if (!msg.StartsWith("MODO JOGO") && !msg.StartsWith("Modo Jogo")
                                && !msg.StartsWith("Anti-travada")) continue;
                            linhas.Add(l);
                            // Dropping the oldest entry once the list passes 30 keeps only the
                            // last 30 matching lines without loading the whole file into the list.
                            if (linhas.Count > 30) linhas.RemoveAt(0);
                        }
                    }
                sb.AppendLine(linhas.Count == 0 ? "  (nenhuma)"
                    : "  " + string.Join(Environment.NewLine + "  ", linhas));
            }
            catch (Exception e)
            {
                sb.AppendLine("não consegui ler o Modo Jogo (" + e.Message + ")");
            }
            return sb.ToString();
        }

        private static string Sim(bool b) { return b ? "sim" : "não"; }

        public static string Montar(string situacaoLuzes, ControleLuzes c)
        {
            var sb = new StringBuilder();
            sb.AppendLine("RELATÓRIO PARA O SUPORTE DO MAGO BOOSTER");
            sb.AppendLine("Versão " + VersaoApp.Nome + " | gerado em " + DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss"));
            sb.AppendLine();

            // O que o Mago leu nesta máquina, pelo mesmo diagnóstico da tela.
            try
            {
                // The support report runs the same diagnosis as the screen, with the lighting
                // state and controller passed in as lambdas.
                var e = DiagnosticoSuporte.Coletar(new LuzesNaTela { Situacao = () => situacaoLuzes, Controle = () => c });
                sb.AppendLine(DiagnosticoSuporte.ParaRelatorio(DiagnosticoSuporte.Diagnosticar(e)).TrimEnd());
            }
            catch (Exception e) { sb.AppendLine("== O que o Mago achou ==" + Environment.NewLine + "não consegui conferir (" + e.Message + ")"); }
            sb.AppendLine();

            sb.AppendLine("== Placa de vídeo e processador ==");
            try { sb.AppendLine(GpuWindows.Relatorio().TrimEnd()); }
            catch (Exception e) { sb.AppendLine("placa: erro " + e.Message); }
            sb.AppendLine("luz de temperatura da placa pelo Windows: "
                + (SensorGpu.Graus >= 0 ? SensorGpu.Graus + " °C" : "sem leitura"));
            sb.AppendLine("processador: " + TempCpu.NomeDoProcessador() + " | temperatura: "
                + (SensorCpu.Graus >= 0 ? SensorCpu.Graus + " °C" : "sem leitura (" + SensorCpu.Erro + ")"));
            sb.AppendLine();

            // O relatório das luzes, inteiro.
            string lu;
            // A failing lighting report is caught here so the rest of the support report is still
            // written.
            try { lu = RelatorioLuzes.Montar(situacaoLuzes, c); }
            catch (Exception e) { lu = "não montei o relatório das luzes (" + e.Message + ")"; }
            sb.AppendLine(lu.TrimEnd());
            sb.AppendLine();

            sb.AppendLine(ModoJogoParaRelatorio(JogoVigia.ProcessosAbertos(), DateTime.Now).TrimEnd());
            sb.AppendLine();
            sb.AppendLine("== Registro do OpenRGB (o mais novo) ==");
            sb.AppendLine(UltimoRegistroOpenRgb().TrimEnd());
            return sb.ToString();
        }

        public static string Gerar(string situacaoLuzes, ControleLuzes c)
        {
            try
            {
                string arq = Arquivo;
                File.WriteAllText(arq, Montar(situacaoLuzes, c), new UTF8Encoding(true));
                return arq;
            }
            catch { return null; }
        }

        // Põe o arquivo na área de transferência, para colar na conversa com o suporte.
        public static bool Copiar(string arq)
        {
            // The clipboard gets the file itself as a file drop, not its text, so it can be pasted
            // as an attachment in a chat.
            try { System.Windows.Clipboard.SetFileDropList(new System.Collections.Specialized.StringCollection { arq }); return true; }
            catch { return false; }
        }

        // O link do WhatsApp traz a mensagem digitada na caixinha, para o cliente só apertar Enviar.
        public static string LinkWhats(Licenciamento.Estado e)
        {
            string msg = "Oi! Preciso de ajuda com o Mago Booster. Vou mandar o relatório aqui.";
            // The key is added only when there is a state and a non-empty key.
            if (e != null && e.Chave.Length > 0) msg += " Minha chave: " + e.Chave;
            // EscapeDataString encodes spaces, accents and punctuation so the message survives in
            // the query string.
            return "https://wa.me/5500000000000?text=" + Uri.EscapeDataString(msg);
        }

        public static string ComQuemFalar(Licenciamento.Estado e) { return "o suporte"; }
    }
}
