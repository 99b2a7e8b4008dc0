/*
 * Runs an acceptance test of the light-program guard in three tiers: pure name matching on
 * invented process lists, the exclusion of the Mago's own OpenRGB together with Decidir's choices,
 * and finally real processes started from renamed copies of PING.EXE that Fechar must close
 * selectively. Every check goes through Conferir, which counts it and writes an "ok" or "FALHA"
 * line. The report is saved as a file, and the return code says whether anything failed.
 */
namespace CydaZo
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Threading;

    /// <summary>
    /// Aceite do aviso dos programas de luz dos fabricantes.
    /// </summary>
    public static class TesteConflitoLuzes
    {
        /// <summary>
        /// Returns 0 when every check passed and 1 otherwise; relatorio is the report path, and any
        /// existing file there is overwritten.
        /// </summary>
        public static int Rodar(string relatorio)
        {
            var sb = new StringBuilder();
            int falhas = 0, total = 0;
            Action<bool, string> Conferir = (c, t) => { total++; sb.AppendLine((c ? "ok     " : "FALHA  ") + t); if (!c) falhas++; };

            // Lista inventada de processos, sem abrir nada.
            Func<string[], System.Collections.Generic.List<ConflitoLuzes.Processo>> Fingir = nomes =>
                nomes.Select((n, i) => new ConflitoLuzes.Processo { Id = 1000 + i, Nome = n }).ToList();
            // Caminho vazio para os testes leves; o OpenRGB tem caminhoDe próprio nos testes de baixo.
            Func<int, string> CaminhoVazio = id => "";

            // One try wraps all three tiers, so an exception such as a failed File.Copy skips the
            // remaining checks and is recorded as a single failure instead of escaping.
            try
            {
                // LEVE: a identificação (pura, não acha processo nenhum)
                sb.AppendLine("--- LEVE: reconhecer os apps dos fabricantes");
                // Both ArmouryCrate names contain "armourycrate" and share one label, and
                // Encontrar's HashSet collapses them, so exactly two labels are expected, in
                // Conhecidos order; "lghub" and the others match no fragment.
                var p1 = Fingir(new[] { "ArmouryCrate.UserSessionHelper", "ArmouryCrate.Service", "LightingService", "chrome", "lghub", "lghub_agent", "Discord" });
                var achados = ConflitoLuzes.Encontrar(p1, CaminhoVazio);
                Conferir(achados.SequenceEqual(new[] { "Armoury Crate da ASUS", "Aura da ASUS" }), "Armoury Crate + LightingService da ASUS, sem repetir; Chrome, G Hub e Discord de fora (" + string.Join(", ", achados.ToArray()) + ")");

                // After lowercasing, each name contains one fragment, for example "ledkeeper2"
                // holds "ledkeeper" and "polychromergb" holds "polychrome", so seven distinct
                // labels come back.
                var p2 = Fingir(new[] { "iCUE", "LEDKeeper2", "RGBFusion", "SignalRgb", "NZXT CAM", "L-Connect 3", "PolychromeRGB" });
                var achados2 = ConflitoLuzes.Encontrar(p2, CaminhoVazio);
                Conferir(achados2.Count == 7 && achados2.Contains("iCUE da Corsair") && achados2.Contains("Mystic Light da MSI") && achados2.Contains("RGB Fusion da Gigabyte") && achados2.Contains("SignalRGB") && achados2.Contains("NZXT CAM") && achados2.Contains("L-Connect da Lian Li") && achados2.Contains("Polychrome da ASRock"), "os 7 de outras marcas: " + string.Join(", ", achados2.ToArray()));

                Conferir(ConflitoLuzes.Encontrar(Fingir(new[] { "ICUE", "lightingSERVICE" }), CaminhoVazio).Count == 2, "não liga para maiúscula e minúscula");
                Conferir(ConflitoLuzes.Encontrar(Fingir(new[] { "explorer", "svchost", "CydaZo", "steam", "RazerAppEngine", "lghub" }), CaminhoVazio).Count == 0, "PC sem app de luz de placa: nada");

                // MEDIO: o OpenRGB do próprio Mago não pode contar como se fosse o do cliente, e a decisão da guarda (puro)
                sb.AppendLine("--- MEDIO: o OpenRGB do próprio Mago não conta; a decisão da guarda");
                var soOpenRgb = Fingir(new[] { "OpenRGB" });
                // caminhoDe returns exactly LuzesOpenRgb.CaminhoPadrao, so the full paths compare
                // equal and NomeDe returns null.
                Conferir(ConflitoLuzes.Encontrar(soOpenRgb, id => LuzesOpenRgb.CaminhoPadrao).Count == 0, "o OpenRGB que o Mago abre (pasta dele) não é conflito");
                Conferir(ConflitoLuzes.Encontrar(soOpenRgb, id => @"C:\Program Files\OpenRGB\OpenRGB.exe").SequenceEqual(new[] { "outro OpenRGB" }), "OpenRGB que o cliente instalou por fora é conflito");
                // NomeDe swallows the exception, leaving the path empty, and an empty path never
                // counts as a conflict.
                Conferir(ConflitoLuzes.Encontrar(soOpenRgb, id => { throw new InvalidOperationException(); }).Count == 0, "sem conseguir ler o caminho do OpenRGB: não acusa à toa");
                // Parar needs at least one program open and a state of "ok", "procurando" or one
                // starting with "nenhuma: ".
                Conferir(ConflitoLuzes.Decidir(1, "ok") == ConflitoLuzes.Acao.Parar && ConflitoLuzes.Decidir(1, "procurando") == ConflitoLuzes.Acao.Parar && ConflitoLuzes.Decidir(1, "nenhuma: sem luz") == ConflitoLuzes.Acao.Parar,
                    "app de luz aberto com o Mago mexendo ou procurando: solta as luzes");
                Conferir(ConflitoLuzes.Decidir(0, "conflito: Aura da ASUS") == ConflitoLuzes.Acao.Religar, "fechou o app do fabricante: religa sozinho");
                // A null state becomes "" inside Decidir, which fits neither rule; "conflito: "
                // with one program open and "ok" with none also fall through to Nada.
                Conferir(ConflitoLuzes.Decidir(1, "conflito: Aura da ASUS") == ConflitoLuzes.Acao.Nada && ConflitoLuzes.Decidir(0, "ok") == ConflitoLuzes.Acao.Nada && ConflitoLuzes.Decidir(1, "admin") == ConflitoLuzes.Acao.Nada &&
                    ConflitoLuzes.Decidir(1, "sem-pawnio") == ConflitoLuzes.Acao.Nada && ConflitoLuzes.Decidir(1, "instalando") == ConflitoLuzes.Acao.Nada && ConflitoLuzes.Decidir(1, null) == ConflitoLuzes.Acao.Nada,
                    "nas outras situações a guarda não mexe (sem admin, sem driver, instalando, já parado)");

                // PESADO: de verdade, com uma cópia do PING.EXE que leva o nome de um dos programas de luz
                sb.AppendLine("--- PESADO: fechar de verdade só o programa de luz");
                // A GUID-named folder keeps copies from different runs apart.
                var pasta = Path.Combine(Path.GetTempPath(), "mago-conflito-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(pasta);
                var ping = Path.Combine(Environment.SystemDirectory, "PING.EXE");                // qualquer .exe serve para fingir ser um programa de luz
                // Windows reports this process as "SignalRgb", which lowercases to contain
                // "signalrgb"; "ProgramaQualquer" matches no fragment.
                var exeLuz = Path.Combine(pasta, "SignalRgb.exe");
                var exeOutro = Path.Combine(pasta, "ProgramaQualquer.exe");
                File.Copy(ping, exeLuz); File.Copy(ping, exeOutro);
                // "-n 120" makes ping send 120 echoes about a second apart, so both copies stay
                // alive for the whole tier.
                Func<string, ProcessStartInfo> PingEscondido = exe => new ProcessStartInfo(exe, "-n 120 127.0.0.1") { CreateNoWindow = true, UseShellExecute = false, WindowStyle = ProcessWindowStyle.Hidden };
                Process pLuz = Process.Start(PingEscondido(exeLuz)), pOutro = Process.Start(PingEscondido(exeOutro));
                // A short pause gives both processes time to appear in the process list.
                Thread.Sleep(500);
                try
                {
                    Conferir(ConflitoLuzes.Abertos().Contains("SignalRGB"), "acha o \"SignalRGB\" rodando de verdade entre os processos do Windows");

                    var sw = Stopwatch.StartNew();
                    // The list is filtered to the two test processes so nothing else on the
                    // machine gets killed. No Win32_Service owns them, so Fechar waits zero
                    // seconds and kills at once.
                    var fechados = ConflitoLuzes.Fechar(ConflitoLuzes.Listar().Where(p => p.Id == pLuz.Id || p.Id == pOutro.Id), id => "");
                    Conferir(fechados == 1 && pLuz.WaitForExit(3000) && !pOutro.HasExited,
                        "\"Fechar e usar o Mago\" fecha só o programa de luz (" + sw.ElapsedMilliseconds + " ms) e deixa o outro aberto");
                    // This also relies on no other SignalRGB running on the test machine.
                    Conferir(!ConflitoLuzes.Abertos().Contains("SignalRGB"), "depois de fechar, a guarda não acha mais nada");

                    // Conferir os programas abertos tem que ser rápido o bastante para a guarda chamar sem pesar.
                    var sw2 = Stopwatch.StartNew();
                    for (int i = 0; i < 20; i++) ConflitoLuzes.Abertos();
                    // Integer division gives the average per call, which must stay under 300 ms.
                    Conferir(sw2.ElapsedMilliseconds / 20 < 300, "conferir os programas abertos leva " + (sw2.ElapsedMilliseconds / 20) + " ms por vez (a guarda roda a cada 3 s)");
                }
                finally
                {
                    // Survivors are killed here even when a check failed, with errors ignored.
                    try { if (!pLuz.HasExited) pLuz.Kill(); } catch { }
                    try { if (!pOutro.HasExited) pOutro.Kill(); } catch { }
                    // The pause lets the killed executables release their files before the folder
                    // is deleted.
                    Thread.Sleep(300);
                    try { Directory.Delete(pasta, true); } catch { }
                }
            }
            catch (Exception ex) { Conferir(false, "excecao: " + ex); }

            sb.AppendLine("checagens: " + total);
            sb.AppendLine("falhas: " + falhas);
            // UTF8Encoding(true) writes a byte order mark at the start of the report.
            File.WriteAllText(relatorio, sb.ToString(), new UTF8Encoding(true));
            return falhas == 0 ? 0 : 1;
        }
    }
}
