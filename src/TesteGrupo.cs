/*
 * Runs the group-invite checks against Grupo in one pass and writes a plain-text report, returning
 * 0 when every check passes and 1 otherwise. The checks go from light to heavy. They cover the
 * link rule on fixed inputs, updates read from a local file URI in place of the site, a tampered
 * saved file and an unresponsive host. Then come the shown-once invite flag, a seeded random sweep
 * compared against a literal restatement of the rule, and a concurrent rewrite of the saved file.
 * Every check goes through one closure that counts totals and failures.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Diagnostics;
using System.Linq;

namespace CydaZo
{
    // Testes do convite de grupo: validacao do link, atualizacao pelo site e convite mostrado uma vez so.
    public static class TesteGrupo
    {
        public static int Rodar(string relatorio)
        {
            var sb = new StringBuilder();
            int falhas = 0, total = 0;
            // Each check adds to the total, appends an aligned ok or FALHA line and counts a
            // failure. The counts are read after the try block, so they hold even when an
            // exception stops the run part way.
            Action<bool, string> ok = (c, t) =>
            {
                total++;
                sb.AppendLine((c ? "ok     " : "FALHA  ") + t);
                if (!c) falhas++;
            };

            // Without the variable the method stops before touching any file, writing a report
            // that already counts one failure.
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("MAGO_PASTA_DADOS")))
            {
                File.WriteAllText(relatorio, "FALTA MAGO_PASTA_DADOS\nfalhas: 1\n", Encoding.UTF8);
                return 1;
            }

            try
            {
                string pasta = Sistema.PastaDados;
                Directory.CreateDirectory(pasta);
                string guardado = Path.Combine(pasta, "grupo.txt");
                // Removing the saved link and the invite file means the first checks see nothing
                // stored by an earlier run.
                File.Delete(guardado);
                File.Delete(Path.Combine(pasta, "grupo-convite.txt"));

                // ---------------- LEVE ----------------
                sb.AppendLine("--- LEVE: link");
                ok(Grupo.LinkValido("https://chat.whatsapp.com/ExemploDeConviteGrupo1"), "o link do senhor passa: https://chat.whatsapp.com/ExemploDeConviteGrupo1");
                // With no saved file, Link is expected to return the link built into the app.
                ok(Grupo.Link == "https://chat.whatsapp.com/ExemploDeConviteGrupo1", "sem nada guardado, vale o link que veio no app");

                // Enderecos que NAO sao o convite: recusa. Esse e o caso que protege o cliente.
                string[] falsos = {
                    "", "   ", null, "http://chat.whatsapp.com/ExemploDeConviteGrupo1",
                    "https://chat.whatsapp.com.golpe.com/ExemploDeConviteGrupo1",
                    "https://golpe.com/?https://chat.whatsapp.com/ExemploDeConviteGrupo1",
                    "https://chat.whatsapp.com/", "https://chat.whatsapp.com/abc",
                    "https://chat.whatsapp.com/ExemploDeConviteGrupo1/../../golpe",
                    "https://chat.whatsapp.com/ExemploDeConviteGrupo1?x=1",
                    "https://chat.whatsapp.com/ExemploDeConviteGrupo1ExemploDeConviteGrupo1Exemplo",
                    "https://chat.whatsapp.com/ExemploDeConviteGrupoé",
                    "javascript:alert(1)", "file:///C:/Windows/System32/calc.exe",
                    "HTTPS://CHAT.WHATSAPP.COM/ExemploDeConviteGrupo1"
                };
                // None of these may pass: null, blanks, plain http, look-alike hosts, a
                // 3-character code, a 51-character code (above the limit of 40), a path, a query,
                // an accented letter, other schemes, and an upper-case scheme and host.
                int aceitos = falsos.Count(r => Grupo.LinkValido(r));
                ok(aceitos == 0, "recusa " + falsos.Length + " enderecos que nao sao convite de grupo (outro site, http, golpe no caminho, acento): " + aceitos + " aceitos");

                // Surrounding whitespace is expected to be trimmed before validation, matching the
                // Trim in the random check below.
                ok(Grupo.LinkValido(" https://chat.whatsapp.com/ExemploDeConviteGrupo1 \r\n"), "espaco e quebra de linha em volta nao atrapalham");

                // ---------------- MEDIO: o site manda ----------------
                sb.AppendLine("--- MEDIO: link vindo do site (arquivo local no lugar do site)");
                string site = Path.Combine(pasta, "site-grupo.txt");
                string novo = "https://chat.whatsapp.com/Outro0Grupo0De0Teste1";
                File.WriteAllText(site, novo + "\n");
                // A local file URI stands in for the site; success requires both a true return and
                // a changed Link.
                ok(Grupo.AtualizarAgora(new Uri(site).AbsoluteUri) && Grupo.Link == novo, "site com link novo: o app passa a usar ele (" + Grupo.Link + ")");

                File.WriteAllText(site, "https://golpe.com/pix");
                // A rejected update must return false and keep the last good link, not the
                // built-in one.
                ok(!Grupo.AtualizarAgora(new Uri(site).AbsoluteUri) && Grupo.Link == novo, "site com endereco estranho: recusa e fica o ultimo bom");

                // resposta enorme do site: recusa sem travar
                File.WriteAllText(site, new string('x', 2000000));
                ok(!Grupo.AtualizarAgora(new Uri(site).AbsoluteUri) && Grupo.Link == novo, "site devolvendo 2 MB de lixo: recusa sem travar");

                ok(!Grupo.AtualizarAgora(new Uri(Path.Combine(pasta, "nao-existe.txt")).AbsoluteUri) && Grupo.Link == novo, "site fora do ar: fica o ultimo bom");

                // arquivo adulterado no disco continua recusado
                File.WriteAllText(guardado, "https://golpe.com/pix");
                // A bad link written straight into the saved file makes Link return the built-in
                // link rather than the last good one, so Link is expected to validate what it
                // reads from that file.
                ok(Grupo.Link == "https://chat.whatsapp.com/ExemploDeConviteGrupo1", "arquivo guardado adulterado: volta para o link que veio no app");
                File.Delete(guardado);

                // site lento de verdade: o programa desiste no tempo certo, nao trava
                var sw = Stopwatch.StartNew();
                bool lento = Grupo.AtualizarAgora("https://10.255.255.1/grupo.txt"); // rota nao roteada: nunca responde
                // The limit is 20 seconds; the report shows whole seconds because the division is
                // integer.
                ok(!lento && sw.ElapsedMilliseconds < 20000, "site que nao responde: desiste sozinho em " + sw.ElapsedMilliseconds / 1000 + " s");

                // ---------------- MEDIO: convite so uma vez ----------------
                ok(!Grupo.JaConvidou, "convite ainda nao mostrado");
                Grupo.MarcarConvidado();
                ok(Grupo.JaConvidou, "depois de mostrar, nao mostra de novo");

                // ---------------- PESADO ----------------
                sb.AppendLine("--- PESADO");
                // Seed 3 makes the 20,000 inputs identical on every run, so a failure can be
                // reproduced.
                var rnd = new Random(3);
                int rfalhas = 0;
                for (int i = 0; i < 20000; i++)
                {
                    // Half the inputs get the real prefix, then 0 to 79 characters drawn from
                    // letters, digits, URL punctuation, an accented letter and a space, so many
                    // land near the length bounds.
                    int n = rnd.Next(0, 80);
                    var sb2 = new StringBuilder(rnd.Next(2) == 0 ? "https://chat.whatsapp.com/" : "");
                    for (int j = 0; j < n; j++) sb2.Append("abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789:/._-?=&%@#é "[rnd.Next("abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789:/._-?=&%@#é ".Length)]);
                    string alvo = sb2.ToString();
                    // o que a regra literal diz que e valido, contado um por um mesmo
                    string a = alvo.Trim();
                    // 26 is the prefix length, and the code after it must be 10 to 40 ASCII
                    // letters or digits. The prefix plus 9 letters is false and plus 10 letters is
                    // true. Plus 10 letters and a trailing space is still true after Trim.
                    bool esperado = a.StartsWith("https://chat.whatsapp.com/") && a.Length - 26 >= 10 && a.Length - 26 <= 40
                        && a.Substring(26).All(c => c < 128 && char.IsLetterOrDigit(c));
                    if (Grupo.LinkValido(alvo) != esperado) rfalhas++;
                }
                ok(rfalhas == 0, "20.000 enderecos aleatorios: a validacao acerta todos (" + rfalhas + " erros)");

                // o arquivo guardado sendo regravado enquanto o app le: nunca sai um link pela metade
                int pelaMetade = 0;
                // The writer alternates between the two valid links 300 times and ignores write
                // errors raised while the file is open for reading.
                var t = new Thread(() => { for (int i = 0; i < 300; i++) { try { File.WriteAllText(guardado, i % 2 == 0 ? novo : "https://chat.whatsapp.com/ExemploDeConviteGrupo1"); } catch { } } });
                t.Start();
                for (int i = 0; i < 3000; i++)
                {
                    // Both links count as good, including the built-in fallback, so the count
                    // rises only if a half-written file yields some third value.
                    string a = Grupo.Link;
                    if (a != novo && a != "https://chat.whatsapp.com/ExemploDeConviteGrupo1") pelaMetade++;
                }
                t.Join();
                ok(pelaMetade == 0, "3.000 leituras enquanto o arquivo e regravado 300 vezes: sempre um link bom (" + pelaMetade + " ruins)");

                File.Delete(guardado); File.Delete(site);
            }
            catch (Exception e) { ok(false, "excecao: " + e); }

            sb.AppendLine("checagens: " + total);
            sb.AppendLine("falhas: " + falhas);
            // The report is written with a UTF-8 byte order mark.
            File.WriteAllText(relatorio, sb.ToString(), new UTF8Encoding(true));
            return falhas == 0 ? 0 : 1;
        }
    }
}
