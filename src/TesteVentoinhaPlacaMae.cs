/*
 * Self-tests for the motherboard fan control. Each test writes a pass/fail report to the given
 * path and returns its failure count. Rodar needs no hardware: through Testar, it checks the chip
 * table and drives VentoinhaPlacaMae.Autoteste with simulated fans whose callbacks record every
 * level set and every return to automatic. Ler only opens the real chip and reads it. Pesado and
 * Real change fan speeds on real hardware, and their finally blocks hand the chip back to factory
 * mode through the saved original-state file.
 */
using System;
using System.IO;
using System.Text;
using System.Linq;
using System.Threading;
using System.Diagnostics;
using System.Collections.Generic;

namespace CydaZo {
    public static class TesteVentoinhaPlacaMae {
        /// <summary>
        /// Runs the autotest over channels 0 to Count-1 of the simulated fans. Setting a level
        /// fails when AceitaManual is false; otherwise it marks the fan manual and stores the
        /// level. The return callback counts every call in Devolvidas, even refused ones, and
        /// leaves manual only when Devolve is true. Reads throw IOException when ErroNaLeitura is
        /// set; otherwise they give RpmDoNivel of the stored level in manual, or a fixed 1500 rpm
        /// in automatic. The wait callback only counts calls, so no real time passes and esperas
        /// reports how many waits were asked for.
        /// </summary>
        private static Dictionary<int, string> Testar(List<FanFalsa> fans, out int esperas) {
            var e = 0;
            var r = VentoinhaPlacaMae.Autoteste(Enumerable.Range(0, fans.Count).ToList(), (c, n) => { if (!fans[c].AceitaManual) return false; fans[c].EmManual = true; fans[c].Nivel = n; return true; }, c => { fans[c].Devolvidas++; if (!fans[c].Devolve) return false; fans[c].EmManual = false; return true; }, c => { if (fans[c].ErroNaLeitura) throw new IOException("leitura caiu"); return fans[c].EmManual ? fans[c].RpmDoNivel(fans[c].Nivel) : 1500; }, ms => e++);
            esperas = e; return r;
        }

        // Leve, sem placa mãe: chips conhecidos e o teste automático com ventoinhas falsas.
        public static int Rodar(string relatorio) {
            var sb = new StringBuilder(); int falhas = 0;
            // Logs each check with an aligned ok/FALHA prefix and counts failures; falhas is also
            // the return value, so 0 means every check passed.
            Action<bool, string> OK = delegate(bool c, string t) { sb.AppendLine((c ? "ok     " : "FALHA  ") + t); if (!c) falhas++; };
            try {
                sb.AppendLine("--- LEVE: chips conhecidos");
                // Renders a lookup as name/connectors, appending /nova and /destrava only when
                // set, or a dash when AcharChip returns null. One string comparison then checks
                // every field; for example C5 62 must give exactly NCT6779D/5.
                Func<int, int, string> Chip = delegate(int id, int rev) { var k = VentoinhaPlacaMae.AcharChip(id, rev); return k == null ? "-" : k.Nome + "/" + k.Conectores + (k.SaidaNova ? "/nova" : "") + (k.DestravarIo ? "/destrava" : ""); };
                OK(Chip(0xC5, 0x62) == "NCT6779D/5", "C5 62 = NCT6779D, 5 conectores, sem destravar (a placa do senhor): " + Chip(0xC5, 0x62));
                OK(Chip(0xC8, 0x03) == "NCT6791D/6/destrava" && Chip(0xD1, 0x21) == "NCT6793D/6/destrava" && Chip(0xD4, 0x23) == "NCT6796D/6/destrava", "6791D, 6793D e 6796D: 6 conectores, saida antiga, destrava");
                OK(Chip(0xD4, 0x2B) == "NCT6798D/7/nova/destrava" && Chip(0xD8, 0x02) == "NCT6799D/7/nova/destrava" && Chip(0xD4, 0x2A) == "NCT6796DR/7/nova/destrava", "6798D, 6799D e 6796DR: 7 conectores, saida nova");
                // A known id with a different revision (C5 50) is also expected to miss, so a
                // match depends on both bytes, not the id alone.
                OK(Chip(0xD4, 0x40) == "-" && Chip(0xD5, 0x92) == "-" && Chip(0xC5, 0x50) == "-" && Chip(0x87, 0x12) == "-", "fora da tabela (6686D, 6687D da MSI, revisao errada, ITE): nao controla");

                sb.AppendLine("--- LEVE: teste automatico, um caso por vez");
                int espera;
                var so = Testar(new List<FanFalsa> { new FanFalsa() }, out espera);
                // The default fan reads 400 + 20 rpm per level point in manual and 1500 in
                // automatic; it is expected to pass with exactly two waits.
                OK(so[0].StartsWith("ok") && espera == 2, "ventoinha que obedece: aprovada (" + so[0] + ", " + espera + " esperas)");
                var naoMuda = new FanFalsa { RpmDoNivel = n => 1500 };
                so = Testar(new List<FanFalsa> { naoMuda }, out espera);
                // A fan stuck at 1500 rpm whatever the level must fail, end out of manual, and be
                // returned exactly once.
                OK(so[0].StartsWith("a rotação não mudou") && !naoMuda.EmManual && naoMuda.Devolvidas == 1, "ventoinha de 3 pinos que ignora o comando: reprovada e devolvida (" + so[0] + ")");
                // Below level 35 this fan reads 0 rpm, so at a low test level it looks stopped
                // even though it follows the level above that.
                var paraNoMin = new FanFalsa { RpmDoNivel = n => n < 35 ? 0 : 400 + n * 20 };
                so = Testar(new List<FanFalsa> { paraNoMin }, out espera);
                OK(so[0] == "a ventoinha parou na velocidade mínima" && !paraNoMin.EmManual, "ventoinha que para no mínimo do Mago: reprovada (" + so[0] + ")");
                var naoVolta = new FanFalsa { Devolve = false };
                so = Testar(new List<FanFalsa> { naoVolta }, out espera);
                OK(so[0] == "não voltou ao automático da placa", "obedece mas não volta ao automático: reprovada (" + so[0] + ")");
                // Even when setting the level fails, the channel must still get one
                // return-to-automatic call.
                var naoAceita = new FanFalsa { AceitaManual = false };
                so = Testar(new List<FanFalsa> { naoAceita }, out espera);
                OK(so[0] == "o chip não aceitou a velocidade" && naoAceita.Devolvidas == 1, "chip que não aceita a velocidade: reprovado e mesmo assim devolvido");
                // The rpm moves by only one per level point, so a change of a few tens of rpm must
                // not count as obeying.
                var migalha = new FanFalsa { RpmDoNivel = n => 1400 + n };
                so = Testar(new List<FanFalsa> { migalha }, out espera);
                OK(so[0].StartsWith("a rotação não mudou"), "mudança pequena demais (1430 a 1500 rpm) não conta como obedecer (" + so[0] + ")");

                sb.AppendLine("--- MEDIO: varios conectores misturados");
                // Fan 1 is fixed at 2000 rpm and is the only one expected to fail; fan 2 slopes
                // from 300 rpm and still passes. All four must be returned once, and two waits in
                // total show the channels are tested together rather than one after another.
                var quatro = new List<FanFalsa> { new FanFalsa(), new FanFalsa { RpmDoNivel = n => 2000 }, new FanFalsa { RpmDoNivel = n => 300 + n * 15 }, new FanFalsa() };
                var res = Testar(quatro, out espera);
                var aprov = res.Where(kv => kv.Value.StartsWith("ok")).Select(kv => kv.Key).OrderBy(x => x).ToList();
                OK(string.Join(",", aprov.Select(x => x.ToString()).ToArray()) == "0,2,3" && quatro.All(f => !f.EmManual && f.Devolvidas == 1) && espera == 2, "4 conectores, 1 de 3 pinos: aprova 1, 3 e 4, devolve os 4 e testa todos juntos (2 esperas)");
                // One failing read must fail the whole run: every channel reports an error and all
                // of them, the healthy one included, leave manual.
                var lerErro = new List<FanFalsa> { new FanFalsa(), new FanFalsa { ErroNaLeitura = true } };
                res = Testar(lerErro, out espera);
                OK(res.Values.All(v => v.StartsWith("erro no teste")) && lerErro.All(f => !f.EmManual && f.Devolvidas == 1), "a leitura cai no meio do teste: ninguém é aprovado e todos voltam ao automático");

                sb.AppendLine("--- PESADO: 2.000 placas sorteadas");
                // The fixed seed makes the 2000 random boards repeatable; each board has 1 to 7
                // connectors, since the upper bound of Next is exclusive.
                var sorte = new Random(3102026); int aprovouRuim = 0, nuncaDevolveu = 0, recusouBoa = 0, conferidos = 0;
                for (int rodada = 0; rodada < 2000; rodada++) {
                    int n = sorte.Next(1, 8);
                    var fans = new List<FanFalsa>(); var deveAprovar = new List<bool>();
                    for (int c = 0; c < n; c++) {
                        // Six fan types: 0 obeys, 1 ignores the level with 1200–1239 rpm noise, 2
                        // stops below 35, 3 never leaves manual, 4 refuses manual half of the
                        // time, and 5 jumps from minimo to carga only at level 100.
                        int tipo = sorte.Next(6);
                        // The extra draw happens only for type 4, because || short-circuits.
                        var f = new FanFalsa { Devolve = tipo != 3, AceitaManual = tipo != 4 || sorte.Next(2) == 0 };
                        // This closure draws from the shared generator on every read, so how many
                        // reads the autotest makes shifts all later random values.
                        if (tipo == 1) f.RpmDoNivel = x => 1200 + sorte.Next(0, 40);
                        if (tipo == 2) f.RpmDoNivel = x => x < 35 ? 0 : 300 + x * 18;
                        // Both values are drawn for every connector, whatever its type, and carga
                        // is always at least 400 rpm above minimo; for example, minimo 500 gives
                        // carga of 900 or more.
                        int minimo = 300 + sorte.Next(0, 600), carga = minimo + 400 + sorte.Next(0, 2000);
                        if (tipo == 5) f.RpmDoNivel = x => x >= 100 ? carga : minimo;
                        fans.Add(f);
                        // Expected verdict: types 0 and 5 pass, and type 4 passes only when it
                        // accepted manual; type 3 must fail because it cannot go back to
                        // automatic.
                        deveAprovar.Add(tipo == 0 || tipo == 5 || (tipo == 4 && f.AceitaManual));
                    }
                    res = Testar(fans, out espera);
                    for (int c = 0; c < n; c++) {
                        conferidos++;
                        bool aprovada = res[c].StartsWith("ok"); if (aprovada && !deveAprovar[c]) aprovouRuim++; if (!aprovada && deveAprovar[c]) recusouBoa++;
                        // Flags a connector unless it got exactly one return call and, when it is
                        // able to leave manual, actually did.
                        if (fans[c].Devolvidas != 1 || (fans[c].Devolve && fans[c].EmManual)) nuncaDevolveu++;
                    }
                }
                OK(aprovouRuim == 0, "em " + conferidos + " conectores sorteados, nenhuma ventoinha ruim foi aprovada (" + aprovouRuim + ")");
                OK(nuncaDevolveu == 0, "todos foram devolvidos ao automático uma vez só (" + nuncaDevolveu + " problemas)");
                OK(recusouBoa == 0, "e nenhuma ventoinha boa ficou de fora (" + recusouBoa + ")");
            } catch (Exception ex) { falhas++; sb.AppendLine("ERRO: " + ex); }
            sb.AppendLine("falhas: " + falhas);
            File.WriteAllText(relatorio, sb.ToString(), Encoding.UTF8);
            return falhas;
        }

        // Só lê: abrir uma vez, depois mais cinco vezes seguidas. Nada é gravado.
        public static int Ler(string relatorio) {
            var sb = new StringBuilder(); int falhas = 0;
            Action<bool, string> OK = delegate(bool c, string t) { sb.AppendLine((c ? "ok     " : "FALHA  ") + t); if (!c) falhas++; };
            // A GUID makes the folder unique per run; the original-state path inside it must never
            // be created when the code only reads.
            var pasta = Path.Combine(Path.GetTempPath(), "mago-placa-ler-" + Guid.NewGuid().ToString("N"));
            try {
                SensorCpu.Ligar();
                var d = new VentoinhaPlacaMae(Path.Combine(pasta, "original.txt"), () => SensorCpu.Graus);
                var abriu = d.Abrir();
                OK(abriu, "abriu: " + d.Nome + " | erro: " + d.Erro);
                if (abriu) {
                    sb.AppendLine("conectores com rotacao: " + string.Join(", ", d.Canais.Select(c => (c + 1).ToString()).ToArray()));
                    // Raw bytes per connector: byte 0 is the mode, byte 1 the command, byte 2 the
                    // output on a 0–255 scale shown as a percent, e.g. 128 / 2.55 = 50.2, rounded
                    // to 50%.
                    for (int c = 0; c < d.Conectores; c++) { var b = d.Cru(c); sb.AppendLine("  conector " + (c + 1) + ": " + d.RpmCanal[c] + " rpm | modo 0x" + b[0].ToString("X2") + " comando " + b[1] + " saida " + b[2] + " (" + Math.Round(b[2] / 2.55) + "%)"); }
                    var cronometro = Stopwatch.StartNew();
                    List<VentoinhaItem> itens = null; int codStatus, codControle;
                    // Only the last of the 200 reads is kept; the check expects exactly one item
                    // with nonzero rpm, and the elapsed time is logged.
                    for (int i = 0; i < 200; i++) itens = d.Ler(out codStatus, out codControle);
                    OK(itens != null && itens.Count == 1 && itens[0].Rpm != 0, "200 leituras em " + cronometro.ElapsedMilliseconds + " ms; agora " + (itens.Count > 0 ? itens[0].Rpm + " rpm, " + itens[0].Nivel + "%, " + (itens[0].Manual ? "MANUAL" : "automatico") : "nada"));
                    Thread.Sleep(2500); OK(d.Temperatura() > 0, "temperatura do processador: " + d.Temperatura() + " °C");
                    OK(!File.Exists(Path.Combine(pasta, "original.txt")), "so leu: nada gravado");
                    // Five more fresh instances open the same chip in a row with a temperature
                    // callback of -1, each logging its Tentativas count.
                    for (int tentativa = 2; tentativa <= 6; tentativa++) { var outra = new VentoinhaPlacaMae(Path.Combine(pasta, "original.txt"), () => -1); OK(outra.Abrir(), "abertura " + tentativa + ": " + (outra.Erro == "" ? "ok" : outra.Erro) + " (tentativas " + outra.Tentativas + ")"); }
                }
            } catch (Exception ex) { falhas++; sb.AppendLine("ERRO: " + ex); }
            finally { try { Directory.Delete(pasta, true); } catch { } }
            sb.AppendLine("falhas: " + falhas);
            File.WriteAllText(relatorio, sb.ToString(), Encoding.UTF8); return falhas;
        }

        // Curva forte no chip, processador esquentado, ventoinha acompanha; troca 50 vezes quente sem erro; fechar desliga; o vigia de cooler parado olha o chip o tempo todo.
        public static int Pesado(string relatorio, string queimador) {
            var sb = new StringBuilder(); int falhas = 0;
            // Each log line rewrites the whole report with a timestamp, so progress reaches disk
            // even if the run never finishes.
            Action<string> L = delegate(string s) { sb.AppendLine(DateTime.Now.ToString("HH:mm:ss") + " " + s); File.WriteAllText(relatorio, sb.ToString(), Encoding.UTF8); };
            Action<bool, string> OK = delegate(bool c, string t) { L((c ? "ok     " : "FALHA  ") + t); if (!c) falhas++; };
            var pasta = Path.Combine(Path.GetTempPath(), "mago-placa-pesado-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(pasta);
            var arquivoOriginal = Path.Combine(pasta, "original.txt"); var arquivoConfig = Path.Combine(pasta, "cfg.txt"); var marca = Path.Combine(pasta, "marca.txt");
            // Polls up to 20 times at 250 ms, at most 5 s, for the CPU sensor to report a
            // non-negative temperature.
            SensorCpu.Ligar(); for (int t = 0; t < 20 && SensorCpu.Graus < 0; t++) Thread.Sleep(250);
            VentoinhaPlacaMae d = new VentoinhaPlacaMae(arquivoOriginal, () => SensorCpu.Graus);
            if (!d.Abrir()) { OK(false, "nao abriu: " + d.Erro); L("falhas: " + falhas); return 1; }
            // Factory mode byte of the first connector with rpm, compared after Dispose to confirm
            // the chip was handed back.
            int modoOriginal = d.Cru(d.Canais[0])[0];
            var cfg = new VentoinhaConfig { Modo = "Curva", Curva = VentoinhaConfig.CurvaModelo("Gamer") };
            var ctl = new ControleVentoinha(d, cfg, arquivoConfig, marca); Process queimadorP = null;
            var vigia = new VigiaCooler(); int leiturasVigia = 0, alarmesFalsos = 0;
            // Every second, after a 1 s delay, the stall watcher gets current rpm and output per
            // channel, skipping ticks while an autotest runs. Any alarm it returns is counted as
            // false, since the fans are being driven the whole time.
            Timer trilha = new Timer(delegate(object a) { if (d.Testando) return; leiturasVigia++; alarmesFalsos += vigia.Passo(d.Canais.ToList(), x => d.RpmCanal[x], x => d.SaidaCanal[x], DateTime.Now).Count; }, null, 1000, 1000);
            try {
                OK(ctl.Iniciar(1000), "curva Gamer ligada no chip (" + ctl.Estado + ")"); Thread.Sleep(3000);
                int frio = ctl.Temp, nivelParado = ctl.Ultima == null ? 0 : (int)ctl.Ultima.Nivel, rpmParado = ctl.Ultima == null ? 0 : (int)ctl.Ultima.Rpm;
                L("parado: " + frio + " °C, " + nivelParado + "%, " + rpmParado + " rpm");
                if (queimador != null && File.Exists(queimador)) {
                    // The burner gets the logical processor count as its argument.
                    queimadorP = Process.Start(new ProcessStartInfo(queimador, Environment.ProcessorCount.ToString()) { CreateNoWindow = true, UseShellExecute = false });
                    int quente = 0, nivelPico = 0, rpmPico = 0, desacelerou = 0, leituras = 0;
                    for (int t = 0; t < 40; t++) {
                        Thread.Sleep(1000); var u = ctl.Ultima;
                        // A sample counts as too slow when the level is more than 2 points under
                        // the curve at 2 °C below the current temperature. For example, with the
                        // curve at 60% there, 57% counts and 58% does not. The loop stops early at
                        // 85 °C.
                        if (u != null && ctl.Temp >= 0) { leituras++; quente = Math.Max(quente, ctl.Temp); nivelPico = Math.Max(nivelPico, (int)u.Nivel); rpmPico = Math.Max(rpmPico, (int)u.Rpm); if (u.Nivel + 2 < ControleVentoinha.NivelDaCurva(ctl.Config.Curva, ctl.Temp - 2)) desacelerou++; if (ctl.Temp >= 85) { L("passou de 85 °C: soltei o processador"); break; } }
                    }
                    // Kill errors are ignored, as when the burner has already exited.
                    try { queimadorP.Kill(); } catch { } L("com o processador a 100%: ate " + quente + " °C, " + nivelPico + "%, " + rpmPico + " rpm");
                    OK(quente >= frio + 5, "o processador esquentou (" + frio + " -> " + quente + " °C)");
                    OK(nivelPico > nivelParado && rpmPico > rpmParado + 200, "a ventoinha acelerou junto (" + nivelParado + "% -> " + nivelPico + "%, " + rpmParado + " -> " + rpmPico + " rpm)");
                    OK(leituras > 20 && desacelerou == 0, "em " + leituras + " leituras nunca ficou mais devagar que a curva (" + desacelerou + " fora)");
                    Thread.Sleep(15000);
                    L("15 s depois de soltar: " + ctl.Temp + " °C, " + ctl.Ultima.Nivel + "%, " + ctl.Ultima.Rpm + " rpm");
                    // At 100% the level cannot drop while still warm, so a temperature below the
                    // peak is accepted instead.
                    OK(ctl.Ultima.Nivel < nivelPico || (nivelPico == 100 && ctl.Temp < quente), "esfriando, a ventoinha desacelera pela curva");
                } else OK(false, "sem o queimador: nao deu para esquentar o processador");
                // 50 trocas seguidas de modo e nível, com o processador quente.
                Random sorte = new Random(3102026); Exception erroNaTroca = null;
                // i % 9 == 4 picks Auto at i = 4, 13, 22, 31, 40 and 49; the other 44 switches use
                // Fixa at a level from 35 to 95. An exception ends the loop and is kept for the
                // check below.
                try { for (int i = 0; i < 50; i++) { ctl.Config.Modo = i % 9 == 4 ? "Auto" : "Fixa"; ctl.Config.Nivel = sorte.Next(35, 96); ctl.Aplicar(ctl.Config); Thread.Sleep(40); } } catch (Exception ex) { erroNaTroca = ex; }
                // Ends on a known state, Fixa at 60%, and allows 5 s before reading it back.
                ctl.Config.Modo = "Fixa"; ctl.Config.Nivel = 60; ctl.Aplicar(ctl.Config); Thread.Sleep(5000);
                int codStatus, codControle; var depois = d.Ler(out codStatus, out codControle)[0];
                OK(erroNaTroca == null && depois.Manual && Math.Abs((int)depois.Nivel - 60) <= 2, "50 trocas seguidas sem erro e termina em 60%: " + depois.Nivel + "%, " + depois.Rpm + " rpm (chamadas ao chip: " + ctl.Chamadas + ")");
                // The timer is stopped before its counters are checked; over the whole run it must
                // have fired more than 50 times.
                trilha.Dispose();
                OK(leiturasVigia > 50 && alarmesFalsos == 0, "aviso de cooler parado olhou o chip " + leiturasVigia + " vezes durante tudo isso e não deu alarme falso (" + alarmesFalsos + ")");
            } catch (Exception ex) { falhas++; L("ERRO: " + ex); }
            finally {
                try { if (queimadorP != null && !queimadorP.HasExited) queimadorP.Kill(); } catch { }
                // Dispose is expected to restore the factory mode and delete both the
                // original-state file and the mark file; the short sleep comes before reading the
                // chip back.
                ctl.Dispose(); Thread.Sleep(500);
                int modoAgora = d.Cru(d.Canais[0])[0];
                OK(modoAgora == modoOriginal && !File.Exists(arquivoOriginal) && !File.Exists(marca), "fechar devolveu o modo de fabrica (0x" + modoOriginal.ToString("X2") + " -> 0x" + modoAgora.ToString("X2") + ")");
                // If the mode did not come back, a fresh instance reads the saved original state
                // and forces connector 0 back to automatic, ignoring any error.
                if (modoAgora != modoOriginal) { try { var garantia = new VentoinhaPlacaMae(arquivoOriginal, () => -1); if (garantia.Abrir()) { garantia.Mudar(0, false, 0, out string reGar); L("garantia: " + reGar); } } catch { } }
                try { Directory.Delete(pasta, true); } catch { }
            }
            L("falhas: " + falhas); return falhas;
        }

        // A mudança real: três rotações seguidas no mesmo conector (100, 40, 30), o Mago fechado e reaberto, o modo de fábrica voltando no chip e o arquivo apagado; depois o mesmo com o controle completo.
        public static int Real(string relatorio) {
            var sb = new StringBuilder(); int falhas = 0;
            Action<string> L = delegate(string s) { sb.AppendLine(DateTime.Now.ToString("HH:mm:ss") + " " + s); File.WriteAllText(relatorio, sb.ToString(), Encoding.UTF8); };
            Action<bool, string> OK = delegate(bool c, string t) { L((c ? "ok     " : "FALHA  ") + t); if (!c) falhas++; };
            var pasta = Path.Combine(Path.GetTempPath(), "mago-placa-real-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(pasta);
            var arquivoOriginal = Path.Combine(pasta, "original.txt"); var arquivoConfig = Path.Combine(pasta, "cfg.txt"); var marca = Path.Combine(pasta, "marca.txt");
            SensorCpu.Ligar(); for (int t = 0; t < 20 && SensorCpu.Graus < 0; t++) Thread.Sleep(250);
            var d = new VentoinhaPlacaMae(arquivoOriginal, () => SensorCpu.Graus);
            if (!d.Abrir()) { OK(false, "nao abriu: " + d.Erro); L("falhas: " + falhas); return 1; }
            // Raw bytes of every connector before any change; later checks compare mode byte 0
            // against this snapshot.
            var antes = d.Canais.ToDictionary(c => c, c => d.Cru(c));
            L("antes: " + string.Join(" | ", antes.Select(kv => "conector " + (kv.Key + 1) + " modo 0x" + kv.Value[0].ToString("X2") + " comando " + kv.Value[1] + " " + d.RpmCanal[kv.Key] + " rpm").ToArray()));
            // Waits the given seconds one at a time and returns -1 as soon as the CPU reaches 75
            // °C; otherwise it returns the first item's rpm, or 0 when nothing is read.
            Func<int, int> RpmEm = delegate(int seg) { for (int x = 0; x < seg; x++) { Thread.Sleep(1000); if (SensorCpu.Graus >= 75) return -1; } int r, m; var it = d.Ler(out r, out m); return it.Count > 0 ? (int)it[0].Rpm : 0; };
            bool paradoPorCalor = false;
            try {
                OK(!d.Testado, "placa ainda nao testada nesta pasta");
                var t1 = Stopwatch.StartNew();
                // The first change to 100% is expected to write the factory-state file and also
                // run the autotest, which leaves ventoinha-cpu-teste.txt in the same folder.
                OK(d.Mudar(0, true, 100, out string re1) && File.Exists(arquivoOriginal), "100%: chip aceitou e o estado de fabrica foi gravado antes (" + re1 + ")");
                OK(d.Testado && d.Aprovados.Contains(d.Canais[0]) && File.Exists(Path.Combine(pasta, "ventoinha-cpu-teste.txt")), "a primeira mudanca rodou o teste automatico em " + t1.Elapsed.TotalSeconds.ToString("0") + " s e aprovou o conector " + (d.Canais[0] + 1) + " | " + d.ResumoTeste);
                int rpm1 = RpmEm(7);
                // Early returns for heat still pass through finally, which restores automatic
                // through the saved file.
                if (rpm1 < 0) { paradoPorCalor = true; OK(false, "processador passou de 75 °C: parei"); return falhas; }
                // Passes when 100% reads 300 rpm above the rpm seen at opening, or above 2000 rpm
                // outright.
                OK(rpm1 > d.RpmCanal[d.Canais[0]] + 300 || rpm1 > 2000, "100%: " + rpm1 + " rpm");
                d.Mudar(0, true, 40, out string re2);
                int rpm2 = RpmEm(8);
                if (rpm2 < 0) { paradoPorCalor = true; OK(false, "processador passou de 75 °C: parei"); return falhas; }
                OK(rpm2 > 0 && rpm2 < rpm1 - 300, "40%: " + rpm2 + " rpm (girando e mais devagar)");
                d.Mudar(0, true, ControleVentoinha.Minimo, out string re3);
                int rpm3 = RpmEm(8);
                if (rpm3 < 0) { paradoPorCalor = true; OK(false, "processador passou de 75 °C: parei"); return falhas; }
                OK(rpm3 > 0, "30% (o minimo do Mago): " + rpm3 + " rpm, nao parou");
                // volta para 70% antes de reabrir
                d.Mudar(0, true, 70, out string re4); Thread.Sleep(2000);
                // Mago reaberto: o modo de fábrica volta pelo arquivo e o resultado do teste também.
                var d2 = new VentoinhaPlacaMae(arquivoOriginal, () => SensorCpu.Graus);
                // A second instance on the same file must find the stored factory state and the
                // earlier test result, so no new autotest runs.
                OK(d2.Abrir() && d2.TemOriginalGuardado, "Mago reaberto acha o estado de fabrica guardado");
                OK(d2.Testado && d2.Aprovados.SequenceEqual(d.Aprovados), "e lembra do teste automatico (nao testa de novo)");
                // Mudar with false restores automatic from the file. Every connector's mode byte
                // must then match the snapshot, and the file must be gone.
                OK(d2.Mudar(0, false, 0, out string reF), "devolveu o automatico pelo arquivo (" + reF + ")");
                bool tudoOriginal = d2.Canais.All(c => { var b = d2.Cru(c); return b[0] == antes[c][0]; });
                OK(tudoOriginal && !File.Exists(arquivoOriginal), "voltou para o modo de fabrica (0x" + antes[d2.Canais[0]][0].ToString("X2") + ") e o arquivo de fabrica foi apagado");
                // De novo, agora com o controle completo e a curva carregada.
                var d3 = new VentoinhaPlacaMae(arquivoOriginal, () => SensorCpu.Graus); d3.Abrir();
                // A third instance with the full controller on the Gamer curve; Ciclo is then
                // called by hand four times, 1.5 s apart.
                var ctl = new ControleVentoinha(d3, new VentoinhaConfig { Modo = "Curva", Curva = VentoinhaConfig.CurvaModelo("Gamer") }, arquivoConfig, marca);
                bool ligou = ctl.Iniciar(0); OK(ligou, "controle completo abriu (" + ctl.Estado + ")");
                if (!ligou) return falhas;
                for (int i = 0; i < 4; i++) { Thread.Sleep(1500); ctl.Ciclo(); }
                int aPedir = ControleVentoinha.NivelDaCurva(ctl.Config.Curva, ctl.Temp);
                // Passing needs the curve state, manual mode and a level within 2 points of
                // AlvoAtual; the level the curve gives at the current temperature is only logged.
                OK(ctl.Estado == "curva" && ctl.Ultima != null && ctl.Ultima.Manual && Math.Abs((int)ctl.Ultima.Nivel - ctl.AlvoAtual) <= 2, "curva Gamer a " + ctl.Temp + " °C: " + ctl.Ultima.Nivel + "% (a curva pede " + aPedir + "%), " + ctl.Ultima.Rpm + " rpm");
                ctl.Dispose();
                Thread.Sleep(500);
                bool tudoOriginal2 = d3.Canais.All(c => { var b = d3.Cru(c); return b[0] == antes[c][0]; });
                OK(tudoOriginal2 && !File.Exists(marca) && !File.Exists(arquivoOriginal), "fechar o controle devolveu o modo de fabrica, sem marca e sem arquivo");
            } catch (Exception ex) { falhas++; L("ERRO: " + ex); }
            finally {
                // A last-resort restore that runs only while a factory-state file is still stored,
                // e.g. after a stop for heat. It then waits 5 s and logs every connector through
                // the first instance.
                try { var g = new VentoinhaPlacaMae(arquivoOriginal, () => -1); if (g.Abrir() && g.TemOriginalGuardado) { g.Mudar(0, false, 0, out string re); L("garantia final devolveu: " + re + (paradoPorCalor ? " (parada por calor)" : "")); } } catch { }
                Thread.Sleep(5000);
                int codStatus, codControle; var depois = d.Ler(out codStatus, out codControle);
                L("depois: " + string.Join(" | ", d.Canais.Select(c => { var b = d.Cru(c); return "conector " + (c + 1) + " modo 0x" + b[0].ToString("X2") + " comando " + b[1]; }).ToArray()) + " | " + (depois.Count > 0 ? depois[0].Rpm + " rpm" : "?"));
                try { Directory.Delete(pasta, true); } catch { }
            }
            L("falhas: " + falhas); return falhas;
        }

        /// <summary>
        /// Simulated connector for Testar: its flags choose how it answers, and its counters record
        /// what the autotest did to it. By default it accepts manual, returns to automatic and
        /// gives 400 + 20 rpm per level point, e.g. 1000 at level 30 and 2400 at level 100.
        /// </summary>
        private class FanFalsa {
            public bool ErroNaLeitura;
            public int Nivel;
            /// <summary>
            /// Counts return-to-automatic calls, including ones Devolve refuses; the checks expect
            /// exactly one.
            /// </summary>
            public int Devolvidas;
            public bool EmManual;
            public Func<int, int> RpmDoNivel = n => 400 + n * 20;
            public bool AceitaManual = true;
            public bool Devolve = true;
        }
    }
}
