/*
 * Reads the state of the built-in Windows antivirus through a PowerShell script that prints one
 * "field=value" line per fact, and parses those lines into an EstadoAntivirus. Varrer reads the
 * state, then asks the antivirus to refresh its list and run a quick scan, then reads again. It
 * stops early when the read failed, when another antivirus is in charge, or when the context is a
 * simulation. Resumo turns a state into a one-line verdict. Testar checks the parser with canned
 * answers, then the live read, and optionally a real scan, and returns the number of failures.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;

namespace CydaZo
{
    // Pergunta a defesa embutida do Windows (Microsoft Defender) e pede a varredura que ela já faz.
    // Este programa não é antivírus e não procura arquivo parecido com vírus.
    public class EstadoAntivirus
    {
        /// <summary>
        /// Set only when a "ligado=" line is parsed, so it marks that the status command answered
        /// at all.
        /// </summary>
        public bool Leu;
        public bool Ligado;
        public bool TempoReal;
        public string Modo = "";                 // "Normal", ou "Passive Mode" quando cuida outro antivírus
        public string ListaAtualizada = "";
        public string UltimaVarredura = "";      // vazio se nunca houve
        public List<Ameaca> Ameacas = new List<Ameaca>();

        /// <summary>
        /// True when the antivirus answered but reports itself off, which includes passive mode
        /// because Interpretar forces Ligado to false there. A failed read also leaves Ligado false
        /// but gives false here, since Leu gates it.
        /// </summary>
        public bool OutroAntivirus { get { return Leu && !Ligado; } }
        /// <summary>
        /// Counts detections whose last action did not succeed; for example, two detections, one
        /// with ActionSuccess False, give 1.
        /// </summary>
        public int Ativas { get { return Ameacas.Count(a => !a.Resolvida); } }
    }

    public class Ameaca
    {
        public string Nome;
        public string Arquivo;
        public string Quando;
        public bool Resolvida;
    }

    public static class Antivirus
    {
        /// <summary>
        /// Detections are the 20 newest, each written as name|first resource|time|ActionSuccess.
        /// The name is looked up from Get-MpThreat by ThreatID, and a leading "file:_" is stripped
        /// from the resource. The "varredura=" line is printed only when QuickScanEndTime exists,
        /// so UltimaVarredura otherwise stays empty.
        /// </summary>
        const string LerPs =
            "$s = Get-MpComputerStatus -ErrorAction Stop; " +
            "'ligado=' + $s.AntivirusEnabled; " +
            "'temporeal=' + $s.RealTimeProtectionEnabled; " +
            "'modo=' + $s.AMRunningMode; " +
            "'lista=' + $s.AntivirusSignatureLastUpdated.ToString('dd/MM/yyyy HH:mm'); " +
            "if ($s.QuickScanEndTime) { 'varredura=' + $s.QuickScanEndTime.ToString('dd/MM/yyyy HH:mm') }; " +
            "$nomes = @{}; " +
            "Get-MpThreat -ErrorAction SilentlyContinue | ForEach-Object { $nomes[[string]$_.ThreatID] = $_.ThreatName }; " +
            "Get-MpThreatDetection -ErrorAction SilentlyContinue | Sort-Object InitialDetectionTime -Descending | Select-Object -First 20 | " +
            "ForEach-Object { 'ameaca=' + $nomes[[string]$_.ThreatID] + '|' + (($_.Resources | Select-Object -First 1) -replace '^file:_','') + '|' + $_.InitialDetectionTime.ToString('dd/MM/yyyy HH:mm') + '|' + $_.ActionSuccess }";

        public static EstadoAntivirus Ler()
        {
            int cod;
            // The exit code is ignored; success is judged only by whether the output contained a
            // "ligado=" line.
            return Interpretar(Sistema.PowerShell(LerPs, out cod));
        }

        // Separado a parte de propósito, para o teste exercitar a conta muitas vezes com respostas já prontas.
        public static EstadoAntivirus Interpretar(string saida)
        {
            EstadoAntivirus e = new EstadoAntivirus();
            // Null output counts as empty, and the Trim below also removes the '\r' left by CRLF
            // line endings.
            foreach (string bruta in (saida ?? "").Split('\n'))
            {
                string l = bruta.Trim();
                int p = l.IndexOf('=');
                // Lines with no '=', or that start with one, are skipped. An output made only of a
                // PowerShell error therefore yields a state with Leu false and nothing invented.
                if (p <= 0) continue;
                // Splits at the first '=' only, so a value that contains '=' keeps it.
                string campo = l.Substring(0, p);
                string valor = l.Substring(p + 1).Trim();
                switch (campo)
                {
                    case "ligado":
                        e.Leu = true;
                        e.Ligado = valor.Equals("True", StringComparison.OrdinalIgnoreCase);
                        break;
                    case "temporeal":
                        e.TempoReal = valor.Equals("True", StringComparison.OrdinalIgnoreCase);
                        break;
                    case "modo":
                        e.Modo = valor;
                        break;
                    case "lista":
                        e.ListaAtualizada = valor;
                        break;
                    case "varredura":
                        e.UltimaVarredura = valor;
                        break;
                    case "ameaca":
                        string[] a = valor.Split('|');
                        // An entry with fewer than four parts is dropped, and extra parts are
                        // ignored. For example, "|C:\b.exe|01/10/2026 09:00|True" gets the
                        // placeholder name and Resolvida true.
                        if (a.Length < 4) break;
                        e.Ameacas.Add(new Ameaca
                        {
                            Nome = a[0].Length > 0 ? a[0] : "ameaça sem nome",
                            Arquivo = a[1],
                            Quando = a[2],
                            Resolvida = a[3].Equals("True", StringComparison.OrdinalIgnoreCase),
                        });
                        break;
                }
            }
            // No modo passivo o Defender fica na sombra e o Windows conta outro antivírus; não é "ligado" de verdade.
            if (e.Modo.IndexOf("Passive", StringComparison.OrdinalIgnoreCase) >= 0) e.Ligado = false;
            return e;
        }

        public static EstadoAntivirus Varrer(Contexto c)
        {
            c.Log("PROCURAR VÍRUS (antivírus do Windows)" + (c.Simulacao ? " (simulação)" : ""));

            // The guards below return this first reading unchanged, so callers always get a state
            // back, even when nothing was scanned.
            EstadoAntivirus antes = Ler();
            if (!antes.Leu) { c.Log("  Não consegui falar com o antivírus do Windows."); return antes; }
            if (antes.OutroAntivirus) { c.Log("  Outro antivírus cuida deste PC (o do Windows está desligado). Use a varredura dele."); return antes; }

            // The status query above still runs in simulation; only the list update and the scan
            // are skipped.
            if (c.Simulacao) { c.Log("  atualizaria a lista e faria a varredura rápida"); return antes; }

            // Atualiza a lista antes de varrer, como o próprio Windows faz por conta dele.
            // Sem internet ela falha e a varredura segue com a lista que já está no PC, sem travar.
            c.Log("  Atualizando a lista de vírus...");
            int cod;
            Sistema.PowerShell("Update-MpSignature -ErrorAction Stop", out cod);
            // Only the exit code is used here, and the scan below runs whether or not the update
            // succeeded.
            if (cod == 0) c.Log("  Lista atualizada.");
            else c.Log("  Sem internet para atualizar; seguindo com a lista que já está no PC.");

            // A rápida só olha onde os vírus moram (Temp, Downloads e os programas que abrem sozinhos).
            // A completa confere o computador inteiro e leva muito mais tempo.
            c.Log("  Varredura rápida rodando (de 5 a 15 minutos)...");
            string saida = Sistema.PowerShell("Start-MpScan -ScanType QuickScan -ErrorAction Stop", out cod);
            // A nonzero code is logged together with the command's output, but the state is still
            // re-read afterwards.
            if (cod != 0) c.Log("  A varredura terminou com aviso: " + saida.Trim());

            // Re-reading is what brings back the new last-scan time and any fresh detections;
            // Testar compares that time with the earlier one.
            EstadoAntivirus depois = Ler();
            c.Log("  " + Resumo(depois));
            foreach (Ameaca a in depois.Ameacas)
                c.Log("  " + (a.Resolvida ? "resolvida: " : "PENDENTE: ") + a.Nome + "  " + a.Arquivo + "  (" + a.Quando + ")");
            return depois;
        }

        /// <summary>
        /// The checks run in a fixed order: unread, another antivirus, no detections, all resolved,
        /// then pending. For example, three detections with one unresolved return the singular "1
        /// ameaça precisa de atenção..." message.
        /// </summary>
        public static string Resumo(EstadoAntivirus e)
        {
            if (!e.Leu) return "Não consegui falar com o antivírus do Windows.";
            if (e.OutroAntivirus) return "Outro antivírus cuida deste PC. Use a varredura dele.";
            if (e.Ameacas.Count == 0) return "Nenhum vírus encontrado.";
            if (e.Ativas == 0)
                return e.Ameacas.Count + (e.Ameacas.Count == 1 ? " ameaça encontrada e já resolvida" : " ameaças encontradas e já resolvidas")
                    + " pelo antivírus do Windows.";
            return e.Ativas + (e.Ativas == 1 ? " ameaça precisa" : " ameaças precisam")
                + " de atenção. Abra Segurança do Windows, Proteção contra vírus e ameaças.";
        }

        /// <summary>
        /// Writes the report to the path in relatorio and returns the number of failed checks. The
        /// real scan tier runs only when real is true.
        /// </summary>
        public static int Testar(string relatorio, bool real)
        {
            StringBuilder sb = new StringBuilder();
            int falhas = 0;
            // Records each check as an "ok" or "FALHA" line, and counts the failures that Testar
            // returns.
            Action<bool, string> confere = delegate(bool passou, string t)
            {
                sb.AppendLine((passou ? "ok     " : "FALHA  ") + t);
                if (!passou) falhas++;
            };
            try
            {
                sb.AppendLine("--- LEVE: respostas de exemplo");
                EstadoAntivirus limpo = Interpretar("ligado=True\r\ntemporeal=True\r\nmodo=Normal\r\nlista=02/10/2026 21:00\r\nvarredura=02/10/2026 22:13\r\n");
                confere(limpo.Leu && limpo.Ligado && limpo.Ameacas.Count == 0 && Resumo(limpo) == "Nenhum vírus encontrado.",
                    "PC limpo: " + Resumo(limpo));

                string suja = "ligado=True\ntemporeal=True\nmodo=Normal\nlista=x\n" +
                    "ameaca=Trojan:Win32/Teste|C:\\Users\\x\\a.exe|01/10/2026 10:00|False\n" +
                    "ameaca=|C:\\b.exe|01/10/2026 09:00|True\n";
                EstadoAntivirus achou = Interpretar(suja);
                confere(achou.Ameacas.Count == 2 && achou.Ativas == 1 && achou.Ameacas[1].Nome == "ameaça sem nome" && achou.Ameacas[0].Arquivo == "C:\\Users\\x\\a.exe",
                    "duas ameaças, uma pendente: " + Resumo(achou));

                // Even with ligado=True, a passive-mode line has to produce OutroAntivirus,
                // because the passive override in Interpretar runs after all lines are parsed.
                EstadoAntivirus passivo = Interpretar("ligado=True\nmodo=Passive Mode\n");
                confere(passivo.OutroAntivirus, "modo passivo = outro antivírus cuida: " + Resumo(passivo));

                EstadoAntivirus mudo = Interpretar("Get-MpComputerStatus : erro qualquer\n");
                confere(!mudo.Leu && Resumo(mudo).StartsWith("Não consegui"), "sem resposta do Defender não inventa: " + Resumo(mudo));

                // A parte que mexe de verdade roda aqui como simulação: nada atualiza, nada varre.
                List<string> linhas = new List<string>();
                // SemHistorico and a list collector are passed, and the check below only requires
                // that some log lines appeared and that none of them report an update.
                Varrer(new Contexto { Simulacao = true, SemHistorico = true, Saida = linhas.Add });
                confere(linhas.Count > 0 && !linhas.Any(l => l.Contains("Lista atualizada")), "simulação não atualiza nem varre");

                sb.AppendLine("--- MEDIO: o antivírus deste PC");
                Stopwatch cron = Stopwatch.StartNew();
                EstadoAntivirus meu = Ler();
                sb.AppendLine("       ligado=" + meu.Ligado + " temporeal=" + meu.TempoReal + " modo=" + meu.Modo +
                    " lista=" + meu.ListaAtualizada + " varredura=" + meu.UltimaVarredura + " ameacas=" + meu.Ameacas.Count);
                confere(meu.Leu, "leu o estado do antivírus em " + cron.Elapsed.TotalSeconds.ToString("0.0") + " s: " + Resumo(meu));
                // The live read has to finish within 30 seconds, measured from just before Ler was
                // called.
                confere(cron.Elapsed.TotalSeconds < 30, "ler é rápido o bastante para a tela e o celular");

                sb.AppendLine("--- PESADO: varredura de verdade" + (real ? "" : " (pulado: rode com \"real\", como admin)"));
                if (real)
                {
                    Stopwatch rodou = Stopwatch.StartNew();
                    string antes = meu.UltimaVarredura;
                    List<string> log = new List<string>();
                    EstadoAntivirus fim = Varrer(new Contexto { SemHistorico = true, Saida = delegate(string l) { log.Add(l); sb.AppendLine("       " + l); } });
                    confere(fim.Leu, "terminou em " + rodou.Elapsed.TotalMinutes.ToString("0.0") + " min: " + Resumo(fim));
                    // Passes when another antivirus is in charge, or when the last-scan time is
                    // non-empty and differs from the one read in the medium tier.
                    confere(fim.OutroAntivirus || (fim.UltimaVarredura != "" && fim.UltimaVarredura != antes),
                        "a data da última varredura mudou (" + antes + " -> " + fim.UltimaVarredura + ")");
                }
            }
            catch (Exception e) { falhas++; sb.AppendLine("ERRO: " + e); }

            // An exception counts as one more failure and skips the remaining checks, but the
            // report is still written and the count returned.
            sb.AppendLine("falhas: " + falhas);
            File.WriteAllText(relatorio, sb.ToString(), Encoding.UTF8);
            return falhas;
        }
    }
}
