/*
 * Checks Sistema.TrazerHistoricoAntigo, which merges historico.log from the old data folder into
 * the current one with the old lines first and then writes the marker historico-migrado.txt. It
 * also checks Sistema.Historico appending afterwards. Every scenario starts with Preparar, which
 * deletes the three files and writes the given old and current contents. Preparar then clears
 * Sistema's private verified flag through reflection, so the migration runs again as in a fresh
 * process. Results build up in static fields that Rodar resets, and the selected levels run in the
 * order light, medium, heavy.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Diagnostics;
using System.Linq;

namespace CydaZo
{
    // A migracao unica da pasta antiga para a atual traz, de uma vez, o
    // historico que o cliente com a versao anterior ja tinha.
    public static class TesteHistoricoMigrado
    {
        /// <summary>
        /// The report and counters are shared by all levels. Only the main thread calls Conferir,
        /// so they need no locking.
        /// </summary>
        private static StringBuilder rel;
        private static int ok, falhas;

        private static void Conferir(bool c, string t) { if (c) ok++; else falhas++; rel.AppendLine((c ? "  OK    " : "  FALHA ") + t); }

        /// <summary>
        /// Paths are recomputed on each read so they follow Sistema's current folders.
        /// </summary>
        private static string Atual { get { return Path.Combine(Sistema.PastaDados, "historico.log"); } }
        private static string Antigo { get { return Path.Combine(Sistema.PastaAntiga, "historico.log"); } }
        private static string Marca { get { return Path.Combine(Sistema.PastaDados, "historico-migrado.txt"); } }

        /// <summary>
        /// A null argument leaves that file absent; both folders are still created.
        /// </summary>
        private static void Preparar(string velho, string novo)
        {
            // Deletions ignore errors so a file that is not there does not stop setup.
            foreach (var a in new[] { Atual, Marca, Antigo }) try { File.Delete(a); } catch { }
            Directory.CreateDirectory(Sistema.PastaDados);
            Directory.CreateDirectory(Sistema.PastaAntiga);
            if (velho != null) File.WriteAllText(Antigo, velho, Encoding.UTF8);
            if (novo != null) File.WriteAllText(Atual, novo, Encoding.UTF8);
            // Rearming comes last, so Sistema's next call sees the prepared files with the check
            // still pending.
            ArmarTrava();
        }

        private static void ArmarTrava()
        {
            // If the private field is renamed, GetField returns null and SetValue throws, which
            // Rodar records as a failure.
            typeof(Sistema).GetField("historicoAntigoVerificado",
                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, false);
        }

        private static string[] Linhas(string arq)
        {
            // Empty lines are dropped so a trailing line break does not change the counts.
            return File.ReadAllLines(arq, Encoding.UTF8).Where(l => l.Length > 0).ToArray();
        }

        public static int Rodar(string relatorio, string nivel)
        {
            rel = new StringBuilder();
            ok = falhas = 0;

            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("MAGO_PASTA_DADOS")))
            {
                // Sem a pasta propria o teste mexeria na AppData de verdade. Escreve e se recusa.
                File.WriteAllText(relatorio, "Recusado: rode com MAGO_PASTA_DADOS apontando para uma pasta de teste.");
                // Exit code 2 sets a refusal apart from failed checks, which return 1.
                return 2;
            }

            try
            {
                if (nivel == "leve" || nivel == "todos") Leve();
                if (nivel == "medio" || nivel == "todos") Medio();
                if (nivel == "pesado" || nivel == "todos") Pesado();
            }
            catch (Exception e)
            {
                // An exception counts as one failure and skips the remaining levels.
                falhas++;
                rel.AppendLine("  FALHA exceção: " + e);
            }
            finally
            {
                // Cleanup runs even after an exception so the test folder never keeps a
                // half-merged history.
                foreach (var a in new[] { Atual, Marca, Antigo }) try { File.Delete(a); } catch { }
            }

            rel.AppendLine("RESULTADO: " + ok + " ok, " + falhas + " falha(s)");
            File.WriteAllText(relatorio, rel.ToString(), Encoding.UTF8);
            return falhas == 0 ? 0 : 1;
        }

        private static void Leve()
        {
            rel.AppendLine("--- LEVE");
            Preparar("2026-09-20 10:00:00  velho 1\r\n2026-09-20 10:00:01  velho 2\r\n2026-09-21 10:00:00  velho 3\r\n",
                      "2026-09-25 12:40:45  novo 1\r\n2026-09-25 12:41:01  novo 2\r\n");

            Sistema.TrazerHistoricoAntigo();
            string[] l = Linhas(Atual);
            // 3 old lines plus 2 current lines give 5, with the old ones first.
            Conferir(l.Length == 5, "3 linhas antigas + 2 atuais = 5 (" + l.Length + ")");
            Conferir(l.Length == 5 && l[0].EndsWith("velho 1") && l[2].EndsWith("velho 3") && l[3].EndsWith("novo 1") && l[4].EndsWith("novo 2"),
                      "o antigo vem na frente e a ordem de cada lado se mantém");
            Conferir(File.Exists(Marca), "a marca historico-migrado.txt foi gravada");
            Conferir(File.Exists(Antigo) && Linhas(Antigo).Length == 3, "o arquivo antigo não foi apagado nem mexido");

            ArmarTrava();
            // After rearming, only the marker file is left to prevent a repeat. This shows the
            // marker, not the in-memory flag, stops a second merge.
            Sistema.TrazerHistoricoAntigo();   // segunda vez (outro processo): nada de novo
            Conferir(Linhas(Atual).Length == 5, "chamar de novo (outro processo) não repete: continua 5");

            Sistema.Historico("linha nova depois da migração");
            l = Linhas(Atual);
            // The new line must land sixth, at the end of the merged file.
            Conferir(l.Length == 6 && l[5].EndsWith("linha nova depois da migração"), "o histórico segue recebendo linhas no fim");
        }

        private static void Medio()
        {
            rel.AppendLine("--- MÉDIO");

            // Sem a pasta antiga: nada muda.
            Preparar(null, "2026-10-01 10:00:00  so atual\r\n");
            Sistema.TrazerHistoricoAntigo();
            // With no old file, the current file stays at 1 line and no marker is written.
            Conferir(Linhas(Atual).Length == 1 && !File.Exists(Marca), "sem pasta antiga: nada muda e não cria marca");

            // Nem antigo nem atual: a primeira linha do programa cria o arquivo.
            Preparar(null, null);
            Sistema.TrazerHistoricoAntigo();
            // With neither file present, the first Historico call must create the current file.
            Sistema.Historico("primeira linha");
            Conferir(File.Exists(Atual) && Linhas(Atual).Length == 1, "sem nada de nenhum lado: a primeira linha cria o histórico");

            // Antigo que nao termina em quebra de linha: nao cola as duas na mesma linha.
            Preparar("2026-09-20 10:00:00  sem quebra final", "2026-09-25 12:40:45  atual\r\n");
            // Old content without a final line break must not join the first current line, so the
            // result is 2 lines.
            Sistema.TrazerHistoricoAntigo();
            string[] l = Linhas(Atual);
            Conferir(l.Length == 2 && l[0].EndsWith("sem quebra final") && l[1].EndsWith("atual"),
                      "antigo sem quebra de linha final não cola na primeira linha atual");

            // Texto com acento, cedilha e sem BOM.
            Preparar("2026-09-20 10:00:00  ação já aplicável é ótima\r\n", "2026-09-25 12:40:45  atual\r\n");
            Sistema.TrazerHistoricoAntigo();
            string tudo = File.ReadAllText(Atual, Encoding.UTF8);
            Conferir(tudo.Contains("ação já aplicável é ótima"), "acentos ficam intactos");
            // Preparar writes both files with Encoding.UTF8, which emits a byte order mark, and
            // ReadAllText drops only a leading one. Searching from index 1 therefore finds a mark
            // carried into the middle when the old file's bytes are joined.
            Conferir(tudo.IndexOf('\uFEFF', 1) < 0, "nenhuma marca BOM no meio do arquivo");

            // Sem o atual: o antigo vira o arquivo.
            Preparar("2026-09-20 10:00:00  velho\r\n", null);
            Sistema.TrazerHistoricoAntigo();
            Conferir(File.Exists(Atual) && Linhas(Atual).Length == 1, "o atual não existia: vira cópia do antigo");

            // Marca ja gravada: nunca mais mescla, mesmo que apareca um antigo novo.
            Preparar("2026-09-20 10:00:00  velho\r\n", "2026-09-25 12:40:45  atual\r\n");
            // A marker present before the call blocks the merge, so the current file stays at 1
            // line.
            File.WriteAllText(Marca, "ja migrado");
            Sistema.TrazerHistoricoAntigo();
            Conferir(Linhas(Atual).Length == 1, "com a marca já gravada, nunca mescla de novo (não ressuscita o apagado)");
        }

        private static void Pesado()
        {
            rel.AppendLine("--- PESADO");
            var velho = new StringBuilder();
            var novo = new StringBuilder();
            // 5000 numbered lines on each side let the order be checked at the boundaries 0, 4999,
            // 5000 and 9999.
            for (int i = 0; i < 5000; i++) velho.AppendLine("2026-09-20 10:00:00  velho " + i);
            for (int i = 0; i < 5000; i++) novo.AppendLine("2026-10-01 10:00:00  atual " + i);
            Preparar(velho.ToString(), novo.ToString());

            // Elapsed time is only reported; no limit is checked.
            var sw = Stopwatch.StartNew();
            Sistema.TrazerHistoricoAntigo();
            sw.Stop();
            string[] l = Linhas(Atual);
            Conferir(l.Length == 10000 && l[0].EndsWith("velho 0") && l[4999].EndsWith("velho 4999") && l[5000].EndsWith("atual 0") && l[9999].EndsWith("atual 4999"),
                      "10000 linhas, 5000 antigas na frente e 5000 atuais atrás, na ordem (" + l.Length + ", " + sw.ElapsedMilliseconds + " ms)");

            // Oito threads de Sistema.Historico rodando contra a migracao pendente:
            // a migracao tem de acontecer uma vez so, sem perder nem duplicar linhas.
            Preparar(velho.ToString(), novo.ToString());
            // 8 threads times 25 lines make 200 appends. Whichever call first meets the pending
            // migration must merge exactly once, giving 10000 + 200 = 10200 lines.
            var ths = Enumerable.Range(0, 8).Select(n => new Thread(() =>
            {
                for (int j = 0; j < 25; j++) Sistema.Historico("thread " + n + " linha " + j);
            })).ToList();
            foreach (var t in ths) t.Start();
            foreach (var t in ths) t.Join();
            l = Linhas(Atual);
            Conferir(l.Length == 10200, "oito threads gravando com a migração pendente: 10000 + 200 linhas, sem perder nem duplicar (" + l.Length + ")");
            Conferir(l.Count(x => x.EndsWith("velho 0")) == 1 && l.Count(x => x.EndsWith("atual 0")) == 1,
                      "migrou uma vez só: cada marcador aparece uma vez");
            // Thread lines say thread, not velho. The first 5000 all being old lines shows no
            // append landed ahead of the merged block.
            Conferir(l.Take(5000).All(x => x.Contains("velho")), "as 5000 antigas continuam todas na frente");
        }
    }
}
