/*
 * Runs a self-check of InternetJogos in three stages and returns how many checks failed. The first
 * stage uses only fixed data. The second measures the real connection, every target and each DNS
 * option. The third sends 300 DNS queries and grades 20,000 random combinations. Checks in the
 * last two stages depend on the internet and can fail on a poor connection.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace CydaZo {
    public static class TesteInternet {
        public static int Rodar(string rel) {
            StringBuilder log = new StringBuilder();
            int falhas = 0;
            // The whole log is rewritten to rel after every line, so a partial report stays on
            // disk if a later network stage hangs or throws.
            Action<string> L = t => { log.AppendLine(t); File.WriteAllText(rel, log.ToString()); };
            // Each false condition adds to falhas and logs the line with a FALHA prefix.
            Action<bool, string> ok = (c, t) => { if (!c) falhas++; L((c ? "ok     " : "FALHA  ") + t); };

            // ---------- nota: matemática pura, roda em qualquer máquina ----------
            L("--- LEVE: contas");
            // Expected values with the -1 ignored: the mean is (10+12+10+14)/4 = 11.5, the loss is
            // 1 of 5 = 20%, and the differences 2, 2 and 4 average 8/3.
            MedidaRede m = new MedidaRede { Tempos = { 10, 12, 10, -1, 14 } };
            ok(Math.Abs(m.Media - 11.5) < 0.01 && Math.Abs(m.Perda - 20) < 0.01, "média ignora perdido (11,5) e perda 20%");
            ok(Math.Abs(m.Oscilacao - 8.0 / 3) < 0.01, "oscilação = média das diferenças seguidas");
            ok(InternetJogos.Nota(12, 1, 0, out string t1) == 0 && t1.StartsWith("Ótimo"), "12 ms estável: ótimo");
            ok(InternetJogos.Nota(60, 2, 0, out _) == 1, "60 ms: bom");
            ok(InternetJogos.Nota(20, 30, 0, out string t2) == 2 && t2.Contains("oscilando"), "20 ms mas oscilando 30: cai para 'dá para jogar' e explica");
            // A loss of 4% passes the threshold of 2, so grade 3 wins over the low 20 ms ping.
            ok(InternetJogos.Nota(20, 1, 4, out string t3) == 3 && t3.Contains("teleporte"), "4% de perda: ruim, com o motivo em frase de gente");
            ok(InternetJogos.Nota(-1, 0, 100, out _) == 4, "sem resposta: nota própria");

            AlvoRede amazon = new AlvoRede { PorConexao = true };
            MedidaRede ok1 = new MedidaRede { Alvo = amazon };
            // One failure out of 20 is below the connection threshold of 3. The grade is 0 from
            // the 10 ms ping, then lifted to 1 with the "Bom" text.
            for (int i = 0; i < 19; i++) ok1.Tempos.Add(10);
            ok1.Tempos.Add(-1);
            ok(InternetJogos.NotaDa(ok1, out string n1) == 1 && !n1.Contains("teleporte") && n1.StartsWith("Bom"),
               "Amazon com 1 conexão de 20 falhando: não acusa perda de pacote (" + n1 + ")");
            MedidaRede ruim = new MedidaRede { Alvo = amazon };
            for (int i = 0; i < 17; i++) ruim.Tempos.Add(10);
            // Three failures reach the threshold, so the real loss goes to Nota and it returns 3.
            for (int i = 0; i < 3; i++) ruim.Tempos.Add(-1);
            ok(InternetJogos.NotaDa(ruim, out _) == 3, "Amazon com 3 de 20 falhando: aí sim é problema");
            // An AlvoRede without PorConexao uses the ping threshold of 2, so one loss is a
            // warning and two count as loss.
            MedidaRede ping = new MedidaRede { Alvo = new AlvoRede() };
            for (int i = 0; i < 19; i++) ping.Tempos.Add(8);
            ping.Tempos.Add(-1);
            ok(InternetJogos.NotaDa(ping, out string n3) == 1 && n3.Contains("se repetir"), "ping com 1 perdida: aviso leve, não vermelho");
            MedidaRede ping2 = new MedidaRede { Alvo = new AlvoRede() };
            for (int i = 0; i < 18; i++) ping2.Tempos.Add(8);
            ping2.Tempos.Add(-1); ping2.Tempos.Add(-1);
            ok(InternetJogos.NotaDa(ping2, out _) == 3, "ping com 2 perdidas de 20: problema");
            byte[] pergunta = InternetJogos.Pergunta("www.google.com", 0x1234);
            // Checks the id bytes 0x12 and 0x34, the label lengths 3 and 6 at offsets 12 and 16,
            // the low byte of the type at Length-3, and the 32-byte total.
            ok(pergunta.Length == 32 && pergunta[0] == 0x12 && pergunta[1] == 0x34 && pergunta[12] == 3 && pergunta[16] == 6 && pergunta[pergunta.Length - 3] == 1, "pergunta de DNS montada no formato certo");

            List<InternetJogos.OpcaoDns> opcoes = new List<InternetJogos.OpcaoDns> {
                new InternetJogos.OpcaoDns { Nome = "atual", Atual = true, Mediana = 12 },
                new InternetJogos.OpcaoDns { Nome = "a", Mediana = 9 },
                new InternetJogos.OpcaoDns { Nome = "b", Mediana = 3, Falhas = 2 },
            };
            // b is fastest but is excluded by its failures. a is only 12 - 9 = 3 ms faster, which
            // is under 5, so the current one is kept.
            ok(InternetJogos.Recomendado(opcoes).Nome == "atual", "o mais rápido ganha só 3 ms: fica o de agora (não vale trocar)");
            opcoes[0].Mediana = 30;
            // 30 - 9 = 21 is at least 5, so the recommendation moves to a.
            ok(InternetJogos.Recomendado(opcoes).Nome == "a", "o de agora 21 ms mais lento: recomenda trocar; o que falhou não entra");
            InternetJogos.Conexao cn = new InternetJogos.Conexao { Dns = { IPAddress.Parse("1.1.1.1") } };
            List<InternetJogos.OpcaoDns> lista = InternetJogos.OpcoesDns(cn);
            ok(lista.Count(x => x.Atual) == 1 && lista.First(x => x.Atual).Nome == "Cloudflare" && lista.Count == 4, "se o de agora já é o Cloudflare, marca ele em vez de repetir");

            // ---------- a que mede de verdade: pode falhar por internet ruim ----------
            L("--- MEDIO: medida de verdade");
            InternetJogos.Conexao c = InternetJogos.ConexaoAtual();
            ok(c != null, "achou a conexão: " + (c == null ? "nada" : c.Tipo + " · " + c.Nome + " · " + c.Mbps + " Mbps · DNS " + string.Join(", ", c.Dns)));
            foreach (AlvoRede a in InternetJogos.Alvos) {
                // Takes 10 samples 100 ms apart with no progress callback. Passing requires a host
                // to have answered and Recebidos to be at least 9.
                MedidaRede r = InternetJogos.Medir(a, 10, 100, null);
                InternetJogos.NotaDa(r, out string txt);
                L("  " + a.Nome + " (" + r.HostUsado + "): " + r.Media.ToString("0") + " ms, oscila " + r.Oscilacao.ToString("0.0") + ", perda " + r.Perda.ToString("0") + "% -> " + txt);
                ok(r.HostUsado != "" && r.Recebidos >= 9, a.Nome + " respondeu");
            }
            // If c is null, only the four public resolvers are measured.
            List<InternetJogos.OpcaoDns> dns = InternetJogos.OpcoesDns(c);
            foreach (InternetJogos.OpcaoDns d in dns) {
                InternetJogos.MedirDns(d, 1);
                L("  DNS " + d.Nome + " " + d.Ips[0] + ": " + d.Mediana + " ms, falhas " + d.Falhas + (d.Atual ? " (atual)" : ""));
            }
            // The check counts medians above 0, so a 0 ms median would not count toward the three.
            ok(dns.Count(d => d.Mediana > 0) >= 3, "pelo menos 3 DNS responderam");
            InternetJogos.OpcaoDns recom = InternetJogos.Recomendado(dns);
            L("  recomendado: " + (recom == null ? "nenhum" : recom.Nome));
            ok(recom != null, "sempre tem uma recomendação quando algum responde");

            // ---------- a pesada: muitas perguntas e notas sorteadas ----------
            L("--- PESADO: 300 perguntas de DNS e 20.000 notas sorteadas");
            int certo = 0;
            Stopwatch sw = Stopwatch.StartNew();
            // The 300 queries run one after another, each allowed up to 1500 ms. The check
            // tolerates up to 10 missed answers.
            for (int i = 0; i < 300; i++) if (InternetJogos.PerguntarDns("1.1.1.1", "www.google.com", 1500) >= 0) certo++;
            ok(certo >= 290, "300 perguntas ao 1.1.1.1: " + certo + " respostas em " + sw.ElapsedMilliseconds + " ms");

            // The fixed seed makes the draws the same on every run.
            Random rnd = new Random(19092026);
            int contra = 0;
            for (int i = 0; i < 20000; i++) {
                // Next excludes its upper bound, so the ping is 1 to 299, the jitter 0 to 59 and
                // the loss 0 to 9. The ping is never negative, so grade 4 cannot occur here.
                double md = rnd.Next(1, 300), osc = rnd.Next(0, 60), pr = rnd.Next(0, 10);
                int nA = InternetJogos.Nota(md, osc, pr, out _);
                int nComMaisPing = InternetJogos.Nota(md + 30, osc, pr, out _);
                // A lower number is a better grade, so this counts any case where 30 ms more ping
                // improved the grade. The next line counts any loss of 2 or more that did not give
                // 3.
                if (nComMaisPing < nA) contra++;
                if (pr >= 2 && nA != 3) contra++;
            }
            ok(contra == 0, "20.000 sorteios: mais ping nunca melhora a nota e perda sempre é ruim");
            L("RESULTADO: " + falhas + " falhas");
            return falhas;
        }
    }
}
