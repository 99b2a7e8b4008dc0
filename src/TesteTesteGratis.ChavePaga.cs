/*
 * Stress-tests the paid-key grace logic in TesteGratis against a scratch registry key, and reports
 * every result through the ok callback. The grace logic is driven by two files in
 * Sistema.PastaDados: cortesia-paga.txt holds the "visto" (first time a key was seen expired), and
 * teste-desfeito.txt holds the "already undone" marker. The checks cover recording the visto,
 * clearing both files on renewal, re-asking the server through the swappable
 * TesteGratis.Reconferir delegate, and a randomized check of PrecisaDesfazer against a
 * hand-written rule. They also cover concurrent access, corrupted files, full expire/undo/renew
 * cycles, a bulk undo of 1500 changes, and the threaded ConferirEDesfazer path when elevated.
 * Reconferir is static shared state, so each section that replaces it puts the previous delegate
 * back in a finally block.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Win32;

namespace CydaZo
{
    // O EXTREMO do teste do desfazer: a chave paga.
    public static partial class TesteTesteGratis
    {
        /// <summary>
        /// Called by Rodar only after it has confirmed an isolated data folder and an empty change
        /// history, because later sections call Desfazer on whatever the history holds. L appends a
        /// line to the report, and ok records a pass or a failure.
        /// </summary>
        static void ExtremoPaga(Action<string> L, Action<bool, string> ok)
        {
            string arq = Path.Combine(Sistema.PastaDados, "cortesia-paga.txt");
            string marcaArq = Path.Combine(Sistema.PastaDados, "teste-desfeito.txt");
            // Deletes both the visto and the marker file and ignores errors, so each section
            // starts as if this PC had never seen an expired key and never undone anything.
            Action limpaCortesia = () => { try { File.Delete(arq); } catch { } try { File.Delete(marcaArq); } catch { } };
            // One fixed clock for the whole method: every state and every expected timestamp is
            // built from it, so the checks can compare with a tolerance of one or two seconds.
            DateTime agora = DateTime.UtcNow;
            // Builds a paid (Teste=false) state whose expiry is diasVencida days before agora,
            // with Agora equal to that same clock; for example, 10 gives a key that expired 10
            // days ago.
            Func<string, EstadoLicenca, double, Licenciamento.Estado> estado =
                (chave, tipo, diasVencida) => new Licenciamento.Estado { Teste = false, Tipo = tipo, Chave = chave, ExpiraEm = agora.AddDays(-diasVencida), Agora = agora };
            // Context for RegPasso.Aplicar that discards all step output, so the report only shows
            // ok lines.
            var ctxRev = new Contexto { SemHistorico = true, Saida = (s) => { } };

            // [E1] O "visto" da cortesia paga: anota a 1ª vez que viu, e não empurra.
            L("[E1] anotar a primeira vez que viu a chave vencida");
            limpaCortesia();
            var vencidaFim = estado("MAGO-EXT-1", EstadoLicenca.Vencida, 10);
            // Precondition: right after the cleanup, this key has no visto.
            ok(!TesteGratis.VistoVencida("MAGO-EXT-1").HasValue, "começa sem 'visto'");
            TesteGratis.AnotarVencida(vencidaFim);
            var visto1 = TesteGratis.VistoVencida("MAGO-EXT-1");
            // The recorded visto must be the state's Agora, which is the fixed clock, within one
            // second.
            ok(visto1.HasValue && Math.Abs((visto1.Value - agora).TotalSeconds) < 1, "anotou a 1ª vez que viu a chave vencida");
            // ver de novo, mais tarde, não pode mover o "visto" para frente
            var vencidaFim2 = estado("MAGO-EXT-1", EstadoLicenca.Vencida, 10);
            // Same key and expiry, but seen 5 hours later; the following check proves the earliest
            // sighting is kept, so seeing the key again never extends the grace.
            vencidaFim2.Agora = agora.AddHours(5);
            TesteGratis.AnotarVencida(vencidaFim2);
            ok(TesteGratis.VistoVencida("MAGO-EXT-1").Value == visto1.Value, "ver de novo NÃO empurra a cortesia para frente");
            // teste grátis, chave ativa, bloqueada, sem internet e null: NADA
            TesteGratis.AnotarVencida(new Licenciamento.Estado { Teste = true, Tipo = EstadoLicenca.Vencida, Chave = "MAGO-EXT-T", Agora = agora });
            TesteGratis.AnotarVencida(estado("MAGO-EXT-A1", EstadoLicenca.Ativa, 0));
            TesteGratis.AnotarVencida(estado("MAGO-EXT-B1", EstadoLicenca.Bloqueada, 5));
            TesteGratis.AnotarVencida(estado("MAGO-EXT-S1", EstadoLicenca.SemInternet, 5));
            TesteGratis.AnotarVencida(null);
            // The trial, active, blocked and no-internet states and the null each had to leave the
            // file untouched, so MAGO-EXT-1 must still hold its first visto.
            ok(TesteGratis.VistoVencida("MAGO-EXT-T") == null && TesteGratis.VistoVencida("MAGO-EXT-A1") == null
               && TesteGratis.VistoVencida("MAGO-EXT-B1") == null && TesteGratis.VistoVencida("MAGO-EXT-S1") == null
               && TesteGratis.VistoVencida("MAGO-EXT-1").Value == visto1.Value,
               "teste grátis, ativa, bloqueada, sem internet e null: não anotam nada nem mexem no arquivo");
            // uma data no FUTURO no arquivo
            TesteGratis.GravarVisto("MAGO-EXT-1", agora.AddDays(400));
            // The file now holds a visto 400 days ahead; a fresh sighting must replace it with the
            // state's Agora instead of keeping a future date that would never let the grace end.
            TesteGratis.AnotarVencida(vencidaFim);
            ok(Math.Abs((TesteGratis.VistoVencida("MAGO-EXT-1").Value - agora).TotalSeconds) < 1, "data do FUTURO no arquivo: conserta para agora");
            // chave nova toma o lugar, não guarda uma linha por chave que passa
            TesteGratis.AnotarVencida(estado("MAGO-EXT-2", EstadoLicenca.Vencida, 3));
            // The file holds a single key: recording MAGO-EXT-2 must make MAGO-EXT-1 unreadable.
            ok(TesteGratis.VistoVencida("MAGO-EXT-2") != null && TesteGratis.VistoVencida("MAGO-EXT-1") == null, "chave nova toma o lugar no arquivo (uma por PC)");

            // renovou: a marca de "já desfeito" E o "visto" somem
            L("[E2] renovou: a marca e o 'visto' somem, só da chave certa");
            limpaCortesia();
            string cat = "MAGO-EXT-3";
            DateTime quando = DateTime.Now;
            // Writes a marker for MAGO-EXT-3 so the calls below can be checked for whether they
            // remove it.
            TesteGratis.GravarMarca(cat, quando.ToString("s"), 4, "mago", true);
            TesteGratis.GravarVisto("MAGO-EXT-3", agora.AddDays(-2));
            // Each of the four calls below lacks one part of the rule (still expired, a different
            // key, a trial state, null), so none of them may delete anything.
            TesteGratis.LimparMarcaSeRenovou(estado("MAGO-EXT-3", EstadoLicenca.Vencida, 5));   // ainda vencida
            TesteGratis.LimparMarcaSeRenovou(estado("MAGO-EXT-9", EstadoLicenca.Ativa, 0));     // outra chave
            TesteGratis.LimparMarcaSeRenovou(new Licenciamento.Estado { Teste = true, Tipo = EstadoLicenca.Ativa, Chave = "MAGO-EXT-3" }); // virou teste
            TesteGratis.LimparMarcaSeRenovou(null);
            ok(TesteGratis.JaDesfeito("MAGO-EXT-3") && TesteGratis.VistoVencida("MAGO-EXT-3") != null, "ainda vencida, outra chave renovou, teste, null: nada é apagado");
            // Only a paid Ativa state for the same key counts as a renewal.
            TesteGratis.LimparMarcaSeRenovou(estado("MAGO-EXT-3", EstadoLicenca.Ativa, 0));     // renovou
            // A renewal deletes both files entirely, not just the entries, so the next expiry
            // starts with no visto and no marker.
            ok(!TesteGratis.JaDesfeito("MAGO-EXT-3")
               && TesteGratis.VistoVencida("MAGO-EXT-3") == null && !File.Exists(arq) && !File.Exists(marcaArq),
               "renovou: marca e 'visto' somem, o próximo vencimento começa do zero");

            // antes de desfazer a chave paga pergunta ao servidor outra vez:
            // ele pode já ter renovado
            L("[E3] pergunta de novo ao servidor antes de desfazer");
            // Keeps the current delegate so the finally block can restore it for the later
            // sections and for Rodar.
            var reconferirAntes = TesteGratis.Reconferir;
            try
            {
                // Makes Reconferir return the given state for any key, then asks whether
                // MAGO-EXT-4 should still be undone.
                Func<Licenciamento.Estado, bool> comResposta = (est) =>                         // chave "MAGO-EXT-4" sempre
                {
                    TesteGratis.Reconferir = (ch) => est;
                    return TesteGratis.PagaContinuaVencida("MAGO-EXT-4");
                };
                limpaCortesia();
                // A visto 2 days old is past the one-day grace, so only the server's answer
                // decides the checks below.
                TesteGratis.GravarVisto("MAGO-EXT-4", agora.AddDays(-2));
                ok(comResposta(estado("MAGO-EXT-4", EstadoLicenca.Vencida, 5)), "servidor ainda diz vencida e passou a cortesia: pode desfazer");
                // A renewed answer must both refuse the undo and clear the visto, so a later
                // expiry restarts the grace.
                ok(!comResposta(estado("MAGO-EXT-4", EstadoLicenca.Ativa, 0)) && TesteGratis.VistoVencida("MAGO-EXT-4") == null,
                   "servidor diz que RENOVOU: não desfaz, e limpa o 'visto'");
                limpaCortesia();
                // A visto half a day old is still inside the grace, so even an expired answer must
                // refuse.
                TesteGratis.GravarVisto("MAGO-EXT-4", agora.AddDays(-0.5));
                ok(!comResposta(estado("MAGO-EXT-4", EstadoLicenca.Vencida, 5)), "servidor diz vencida, mas ainda dentro da cortesia: não desfaz");
                limpaCortesia();
                TesteGratis.GravarVisto("MAGO-EXT-4", agora.AddDays(-2));
                ok(!comResposta(estado("MAGO-EXT-4", EstadoLicenca.SemInternet, 5)), "resposta SemInternet: não desfaz");
                ok(!comResposta(estado("MAGO-EXT-4", EstadoLicenca.Bloqueada, 5)), "resposta Bloqueada: não desfaz");
                ok(!comResposta(estado("MAGO-EXT-4", EstadoLicenca.PcDiferente, 5)), "resposta PcDiferente: não desfaz");
                ok(!comResposta(estado("MAGO-EXT-4", EstadoLicenca.SemChave, 5)), "resposta SemChave: não desfaz");
                ok(!comResposta(new Licenciamento.Estado { Teste = true, Tipo = EstadoLicenca.Vencida, Chave = "MAGO-EXT-4", ExpiraEm = agora.AddDays(-5), Agora = agora }),
                   "resposta de chave de TESTE: não entra aqui");
                // Neither a null answer nor an exception from the delegate may allow the undo;
                // PagaContinuaVencida must catch the exception itself, because nothing here would.
                TesteGratis.Reconferir = (ch) => null;
                ok(!TesteGratis.PagaContinuaVencida("MAGO-EXT-4"), "conferência devolveu nada: não desfaz");
                TesteGratis.Reconferir = (ch) => { throw new InvalidOperationException("falha de rede"); };
                ok(!TesteGratis.PagaContinuaVencida("MAGO-EXT-4"), "conferência estourou exceção: não desfaz e não derruba o Mago");
            }
            finally { TesteGratis.Reconferir = reconferirAntes; }

            // 6000 estados aleatórios: o que desfaz é só o que diz a regra escrita
            // na mão, mais as regras fixas, e nada pode estourar
            L("[E4] 6000 estados aleatórios contra o gabarito");
            // A fixed seed makes the 6000 states identical on every run, so the first divergence
            // printed in the report can be reproduced.
            var rnd = new Random(20261004);
            var tipos = (EstadoLicenca[])Enum.GetValues(typeof(EstadoLicenca));
            int divergencias = 0, desfaria = 0;
            const int total = 6000;
            string primeiro = "";
            for (int i = 0; i < total; i++)
            {
                var tipo = tipos[rnd.Next(tipos.Length)];
                bool teste = rnd.Next(4) == 0;
                // Range from -5 to 55 days; a negative value puts the expiry in the future.
                double dv = rnd.NextDouble() * 60 - 5;                  // -5 a 55 dias de vencida
                // One in five states has no visto; otherwise the visto is between 8 days in the
                // future and 72 days in the past.
                double? vistoHa = rnd.Next(5) == 0 ? (double?)null : rnd.NextDouble() * 80 - 8; // às vezes nunca visto, às vezes no FUTURO
                // The number of recorded changes: 0 for one state in three, otherwise 1 to 299.
                int m = rnd.Next(3) == 0 ? 0 : rnd.Next(1, 300);
                bool jaD = rnd.Next(5) == 0;
                bool temData = rnd.Next(10) != 0;
                // Only the visto file is reset, so each iteration sees exactly the visto written
                // on the next line and no earlier one.
                try { File.Delete(arq); } catch { }
                DateTime? visto = null;
                if (vistoHa.HasValue) { visto = agora.AddDays(-vistoHa.Value); TesteGratis.GravarVisto("MAGO-RND", visto.Value); }
                var est = new Licenciamento.Estado
                {
                    Teste = teste,
                    Tipo = tipo,
                    Chave = "MAGO-RND",
                    ExpiraEm = temData ? (DateTime?)(agora.AddDays(-dv)) : null,
                    Agora = agora
                };
                bool got = TesteGratis.PrecisaDesfazer(est, m, jaD);
                // Expected answer: no undo without changes or with the marker set. A trial undoes
                // when Vencida or SemInternet. A paid key needs Vencida, an expiry date and a
                // visto; the visto may be at most a minute in the future and no more than a minute
                // before the expiry, and a full day must have passed since the later of the two.
                // Example: expiry 3 days ago and visto 2 days ago give the visto as the later one,
                // 2 ≥ 1, so it undoes.
                bool deve = m > 0 && !jaD && (teste
                    ? (tipo == EstadoLicenca.Vencida || tipo == EstadoLicenca.SemInternet)
                    : tipo == EstadoLicenca.Vencida && temData && visto.HasValue
                      && visto.Value <= agora.AddMinutes(1) && visto.Value >= est.ExpiraEm.Value.AddMinutes(-1)
                      && (agora - (visto.Value > est.ExpiraEm.Value ? visto.Value : est.ExpiraEm.Value)).TotalDays >= 1);
                bool diverge = got != deve;
                // Checks below hold even if the expected answer above were wrong: a paid key may
                // never undo unless Vencida.
                if (!teste && tipo != EstadoLicenca.Vencida && got) diverge = true;               // paga desfez sem estar vencida
                // The 0.999 threshold sits just under one day, so the one-minute tolerances in the
                // rule cannot trigger it.
                if (!teste && got && vistoHa.HasValue && vistoHa.Value < 0.999) diverge = true;   // desfez antes de 1 dia do "visto"
                if (!teste && got && temData && dv < 0.999) diverge = true;                       // desfez antes de 1 dia do vencimento
                // Only the first divergence is kept, with every input that produced it, so the
                // report line stays short.
                if (diverge) { divergencias++; if (primeiro == "") primeiro = "tipo=" + tipo + " teste=" + teste + " dv=" + dv.ToString("0.###") + " visto=" + (vistoHa.HasValue ? vistoHa.Value.ToString("0.###") : "-") + " mud=" + m + " ja=" + jaD + " got=" + got; }
                if (got) desfaria++;
            }
            ok(divergencias == 0, total + " estados aleatórios (" + desfaria + " mandaram desfazer): " + divergencias + " divergências do gabarito e das regras fixas" + (primeiro.Length > 0 ? " [1º: " + primeiro + "]" : ""));
            // Over 200 undo answers show that the random states reached the true side of the rule
            // and not only the refusals.
            ok(desfaria > 200, "o sorteio exercitou os dois lados da regra (" + desfaria + " desfazem, " + (total - desfaria) + " não)");
            try { File.Delete(arq); } catch { }

            // 32 threads brigando pelo mesmo arquivo da cortesia e pela marca
            L("[E5] 32 threads x 300 operações ao mesmo tempo");
            limpaCortesia();
            int excecoes = 0;
            var threads = new System.Collections.Generic.List<Thread>();
            // 32 threads share the same two files, with no reset between operations.
            for (int v = 0; v < 32; v++)
            {
                // Copies the loop variable so each closure keeps its own thread number.
                int id = v;
                var th = new Thread(() =>
                {
                    try
                    {
                        for (int d = 0; d < 300; d++)
                        {
                            // Threads use three keys (C0 to C2), even threads see Vencida and odd
                            // ones SemInternet, so writes for different keys and states collide.
                            var est = estado("MAGO-EXT-C" + (id % 3), id % 2 == 0 ? EstadoLicenca.Vencida : EstadoLicenca.SemInternet, 3);
                            // (d + id) % 5 rotates through five operations, so at any moment
                            // different threads are running different calls.
                            switch ((d + id) % 5)
                            {
                                case 0: TesteGratis.AnotarVencida(est); break;
                                case 1: TesteGratis.PassouCortesiaPaga(est); break;
                                case 2: TesteGratis.LimparMarcaSeRenovou(est); break;
                                case 3: TesteGratis.PrecisaDesfazer(est, 3, false); break;
                                default: TesteGratis.VistoVencida(est.Chave); TesteGratis.JaDesfeito(est.Chave); break;
                            }
                        }
                    }
                    catch { Interlocked.Increment(ref excecoes); }
                });
                // Background threads cannot keep the process alive if one of them hangs.
                th.IsBackground = true;
                threads.Add(th);
                th.Start();
            }
            bool todasTerminaram = true;
            // Waits up to 60 s for each thread; the &= keeps false if any single Join timed out.
            foreach (var th in threads) todasTerminaram &= th.Join(60000);
            ok(todasTerminaram && excecoes == 0, "32 threads x 300 operações no mesmo arquivo: terminaram e nenhuma exceção escapou (" + excecoes + ")");
            string conteudo = "";
            try { conteudo = File.Exists(arq) ? File.ReadAllText(arq).Trim() : ""; } catch { }
            // After the contention, the file must be absent or one whole line of the form
            // key|value for one of the three keys, never a mix of two writes.
            ok(conteudo == "" || (conteudo.Split('|').Length == 2 && conteudo.StartsWith("MAGO-EXT-C")),
               "depois da briga o arquivo da cortesia está inteiro ou ausente (nunca pela metade): '" + conteudo + "'");

            // arquivos estragados: nunca contam a cortesia como cumprida, nunca
            // estouram, e o arquivo é consertado com a hora de agora
            L("[E6] arquivos estragados nunca desfazem nem derrubam");
            limpaCortesia();
            // Each entry replaces the visto file with a broken form: empty, separators only, a
            // missing or non-numeric value, numbers that overflow or lie at the edges of the date
            // range, extra fields, control characters, a very long text, or a leading byte order
            // mark.
            string[] estragados = {
                "", "|", "||", "MAGO-EXT-5|", "MAGO-EXT-5|abc", "MAGO-EXT-5|-1",
                "MAGO-EXT-5|99999999999999999999999", "MAGO-EXT-5|" + long.MaxValue, "\0\0\0\0",
                new string('x', 100000), "MAGO-EXT-5|0", "MAGO-EXT-5|" + DateTime.MaxValue.Ticks,
                "MAGO-EXT-5|" + agora.AddDays(-400).Ticks, "MAGO-EXT-5|" + agora.AddDays(400).Ticks,
                "MAGO-EXT-5|1|2|3", "\uFEFFMAGO-EXT-5|x"
            };
            int falhaEstrago = 0; string primeiroEstrago = "";
            foreach (var s in estragados)
            {
                File.WriteAllText(arq, s);
                var est = estado("MAGO-EXT-5", EstadoLicenca.Vencida, 30);
                // passou starts true so that an exception, which skips the assignment, still
                // counts as a failure.
                bool passou = true, estourou = false;
                // The broken file must not count as a finished grace, and a sighting must then
                // rewrite it.
                try { passou = TesteGratis.PassouCortesiaPaga(est); TesteGratis.AnotarVencida(est); }
                catch { estourou = true; }
                var pos = TesteGratis.VistoVencida("MAGO-EXT-5");
                // Repaired means the visto now equals the fixed clock within two seconds.
                bool consertado = pos.HasValue && Math.Abs((pos.Value - agora).TotalSeconds) < 2;
                // With the visto just set to now, the grace has to be running again.
                bool naCortesia = !TesteGratis.PassouCortesiaPaga(est);
                if (estourou || passou || !consertado || !naCortesia)
                { falhaEstrago++; if (primeiroEstrago.Length == 0) primeiroEstrago = (s.Length > 40 ? s.Substring(0, 40) + "..." : s); }
            }
            ok(falhaEstrago == 0, estragados.Length + " versões de arquivo estragado: nenhuma contou a cortesia como cumprida, nenhuma estourou, todas foram consertadas" + (primeiroEstrago.Length > 0 ? " [1ª falha: '" + primeiroEstrago + "']" : ""));
            // o arquivo da marca "já desfeito" também estragado
            string[] estragados2 = { "", "|", "\0\0", new string('y', 200000), "MAGO-EXT-5", "MAGO-EXT-5|x", "MAGO-EXT-5|x|y|z|enviado", "|||||" };
            int falhaMarca = 0;
            foreach (var s in estragados2)
            {
                File.WriteAllText(marcaArq, s);
                try
                {
                    TesteGratis.JaDesfeito("MAGO-EXT-5");
                    TesteGratis.ReenviarSePendente();
                    // A paid Ativa state for the same key goes through the delete path while the
                    // marker is unreadable.
                    TesteGratis.LimparMarcaSeRenovou(estado("MAGO-EXT-5", EstadoLicenca.Ativa, 0));
                }
                catch { falhaMarca++; }
            }
            ok(falhaMarca == 0, estragados2.Length + " versões de 'marca' estragada: nenhuma derrubou o Mago");
            limpaCortesia();

            // ciclos completos: vence, o Mago desfaz; a chave é renovada;
            // o histórico fica vazio; o "visto" some; a marca some. 25 vezes.
            L("[E7] 25 ciclos de vencer, desfazer e renovar");
            // Resets the scratch key so that Base holds 11 before anything is recorded.
            ZerarReg(11);
            int ciclosOk = 0; string ultimoCiclo = "";
            for (int ciclo = 0; ciclo < 25; ciclo++)
            {
                limpaCortesia();
                // Two changes per cycle: Base goes to 100 + cycle, and a new value named for the
                // cycle is created.
                RegPasso.Dword(Raiz, "Base", (uint)(100 + ciclo)).Aplicar(ctxRev);
                RegPasso.Dword(Raiz, "Ciclo" + ciclo, 1).Aplicar(ctxRev);
                Backup.Recarregar();
                // Must be exactly 2, which proves the previous cycle's undo left the history
                // empty.
                int mudou = Backup.Chaves().Count(x => x.Contains("CydaZoTesteGratis"));
                TesteGratis.GravarVisto("MAGO-EXT-CIC", agora.AddDays(-2));   // viu vencida faz 2 dias
                var vencido = estado("MAGO-EXT-CIC", EstadoLicenca.Vencida, 4);
                bool deve = TesteGratis.PrecisaDesfazer(vencido, Backup.Chaves().Count, TesteGratis.JaDesfeito("MAGO-EXT-CIC"));
                // Desfazer returns the number of changes it undid, 2 here.
                int d = TesteGratis.Desfazer("MAGO-EXT-CIC", "mago");
                // Base back to 11 and the cycle's value gone: the value from before the first
                // change comes back, not the previous cycle's.
                bool voltouBase = Convert.ToInt32(LerReg("Base")) == 11 && LerReg("Ciclo" + ciclo) == null;
                Backup.Recarregar();
                // With the history now empty and the marker written, asking again must say no.
                bool repete = TesteGratis.PrecisaDesfazer(vencido, Backup.Chaves().Count, TesteGratis.JaDesfeito("MAGO-EXT-CIC"));
                TesteGratis.LimparMarcaSeRenovou(estado("MAGO-EXT-CIC", EstadoLicenca.Ativa, 0));   // renovou
                bool limpo = !TesteGratis.JaDesfeito("MAGO-EXT-CIC") && TesteGratis.VistoVencida("MAGO-EXT-CIC") == null;
                // The cycle counts only when all six conditions hold; otherwise the first failing
                // cycle and its values are kept for the report.
                if (mudou == 2 && deve && d == 2 && voltouBase && !repete && limpo) ciclosOk++;
                else if (ultimoCiclo.Length == 0) ultimoCiclo = "ciclo " + ciclo + ": anot=" + mudou + " deve=" + deve + " n=" + d + " voltou=" + voltouBase + " repete=" + repete + " limpo=" + limpo;
            }
            ok(ciclosOk == 25, "25 ciclos completos: cada vencimento desfez as 2 mudanças, o valor de fábrica voltou, não repetiu, e a renovação zerou tudo (" + ciclosOk + "/25)" + (ultimoCiclo.Length > 0 ? " [" + ultimoCiclo + "]" : ""));

            // 1500 mudanças de uma vez: desfaz todas, e não trava o PC
            L("[E8] 1500 mudanças de uma vez");
            limpaCortesia();
            ZerarReg(11);
            // Creates 1500 new values, P0 to P1499, holding 1 to 1500.
            for (int f = 0; f < 1500; f++) RegPasso.Dword(Raiz, "P" + f, (uint)(f + 1)).Aplicar(ctxRev);
            Backup.Recarregar();
            int anotadas = Backup.Chaves().Count(x => x.Contains("CydaZoTesteGratis"));
            var cronometro = System.Diagnostics.Stopwatch.StartNew();
            int desfeitas = TesteGratis.Desfazer("MAGO-EXT-1500", "mago");
            long tempoMs = cronometro.ElapsedMilliseconds;
            int sobram;
            // Counts the P values left on the key; a missing key counts as none left.
            using (var x = Registry.CurrentUser.OpenSubKey(@"Software\CydaZoTesteGratis")) sobram = x == null ? 0 : x.GetValueNames().Count(v => v.StartsWith("P"));
            Backup.Recarregar();
            // Base was never changed in this section, so it must still be 11 after the bulk undo.
            ok(anotadas == 1500 && desfeitas == 1500 && sobram == 0 && Backup.Chaves().Count == 0 && Convert.ToInt32(LerReg("Base")) == 11,
               "1500 mudanças anotadas, 1500 desfeitas em " + tempoMs + " ms, nenhuma sobrou e o histórico ficou vazio");
            ok(tempoMs < 120000, "e dentro de 2 minutos (" + tempoMs + " ms)");
            limpaCortesia();

            // o mesmo desfazer, com a conferência inteira (desfaz na thread e o
            // aviso só sai depois). Esta parte precisa de administrador — sem ele
            // o teste NÃO conta como "ok".
            L("[E9] caminho completo ConferirEDesfazer");
            // Without elevation, only a log line is written and no ok call is made, so the section
            // adds neither a pass nor a failure to the count.
            if (!Sistema.EhAdmin())
            {
                L("pulado (NÃO conta como ok): o caminho completo só roda como administrador; rode este teste elevado");
            }
            else
            {
                // This section also replaces Reconferir, so the current delegate is saved
                // separately.
                var reconferirAntes2 = TesteGratis.Reconferir;
                try
                {
                    ZerarReg(11);
                    limpaCortesia();
                    RegPasso.Dword(Raiz, "A1", 1).Aplicar(ctxRev);
                    RegPasso.Dword(Raiz, "A2", 2).Aplicar(ctxRev);
                    Backup.Recarregar();
                    TesteGratis.GravarVisto("MAGO-EXT-A", agora.AddDays(-2));
                    var vencida = estado("MAGO-EXT-A", EstadoLicenca.Vencida, 4);
                    // The server keeps answering that the key is still expired.
                    TesteGratis.Reconferir = (ch) => vencida;                   // ainda vencida no servidor
                    string msg = null;
                    // The return value only says the undo was started; the work and the message
                    // happen on another thread, so the code below polls for the marker and then
                    // for the message.
                    bool d1 = TesteGratis.ConferirEDesfazer(vencida, (m) => msg = m);
                    bool pronto = Espera(() => TesteGratis.JaDesfeito("MAGO-EXT-A"), 30000);
                    Espera(() => msg != null, 5000);                             // o aviso sai na thread
                    ok(d1 && pronto && LerReg("A1") == null && LerReg("A2") == null && Convert.ToInt32(LerReg("Base")) == 11,
                       "paga vencida passada a cortesia: a thread desfez as 2 mudanças de verdade");
                    ok(msg != null && msg.StartsWith("O plano venceu e o Mago desfez as 2 otimizações"), "o aviso da paga: " + msg);
                    // Gives the thread time to finish before the second call, which must see the
                    // marker and refuse.
                    Thread.Sleep(500);
                    ok(!TesteGratis.ConferirEDesfazer(vencida), "chamar de novo não desfaz outra vez");

                    // dentro da cortesia, sem internet ou ativa: nada começa
                    limpaCortesia();
                    RegPasso.Dword(Raiz, "A3", 3).Aplicar(ctxRev);
                    Backup.Recarregar();
                    // A visto half a day old puts the key back inside the grace while A3 is still
                    // recorded.
                    TesteGratis.GravarVisto("MAGO-EXT-A", agora.AddDays(-0.5));
                    ok(!TesteGratis.ConferirEDesfazer(vencida) && LerReg("A3") != null, "dentro da cortesia: não começa e nada muda");
                    ok(!TesteGratis.ConferirEDesfazer(estado("MAGO-EXT-A", EstadoLicenca.SemInternet, 30)) && LerReg("A3") != null,
                       "SemInternet com data velha: não começa e nada muda");
                    ok(!TesteGratis.ConferirEDesfazer(estado("MAGO-EXT-A", EstadoLicenca.Ativa, 0)) && LerReg("A3") != null,
                       "paga ativa: não começa e nada muda");

                    // vencida no arquivo (passou a cortesia), mas no servidor já renovou:
                    // a thread desiste, não desfaz e limpa o "visto"
                    TesteGratis.GravarVisto("MAGO-EXT-A", agora.AddDays(-2));
                    // The local visto is past the grace, but the server now says the key is
                    // active.
                    TesteGratis.Reconferir = (ch) => estado("MAGO-EXT-A", EstadoLicenca.Ativa, 0);
                    // Starts, because the local check passes; the thread then asks the server
                    // again and gives up. Nothing can be polled for, so the fixed sleep gives it
                    // time.
                    bool comecou = TesteGratis.ConferirEDesfazer(vencida);
                    Thread.Sleep(2500);
                    ok(comecou && LerReg("A3") != null && !TesteGratis.JaDesfeito("MAGO-EXT-A") && TesteGratis.VistoVencida("MAGO-EXT-A") == null,
                       "o arquivo dizia vencida mas o servidor diz que RENOVOU: a thread desiste, nada é desfeito");

                    // o teste grátis continua do jeito de antes: na hora, sem cortesia
                    // e sem perguntar ao servidor
                    limpaCortesia();
                    // The original delegate is restored before the trial check, so no stub answer
                    // affects the trial path.
                    TesteGratis.Reconferir = reconferirAntes2;
                    // Trial state expired one day ago, with no visto written.
                    var vencidaTeste = new Licenciamento.Estado { Teste = true, Tipo = EstadoLicenca.Vencida, Chave = "MAGO-EXT-TESTE", ExpiraEm = agora.AddDays(-1), Agora = agora };
                    string msgT = null;
                    bool d3 = TesteGratis.ConferirEDesfazer(vencidaTeste, (m) => msgT = m);
                    bool prontoT = Espera(() => TesteGratis.JaDesfeito("MAGO-EXT-TESTE"), 30000);
                    Espera(() => msgT != null, 5000);
                    // A3 is the change still recorded from the steps above, so its removal proves
                    // the trial undo ran.
                    ok(d3 && prontoT && LerReg("A3") == null, "teste grátis (regressão): continua desfazendo na hora, sem cortesia e sem perguntar ao servidor");
                    ok(msgT != null && msgT.StartsWith("Seu teste grátis de 1 dia acabou"), "e com o aviso do teste: " + msgT);
                }
                finally { TesteGratis.Reconferir = reconferirAntes2; limpaCortesia(); }
            }
        }
    }
}
