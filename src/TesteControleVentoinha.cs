/*
 * Runs a self-test of the fan controller and writes a pass/fail report, plus a second routine that
 * renders the settings window to PNG files. Rodar goes from the pure decision and config parsing
 * functions to a ControleVentoinha driving the in-memory DriverFalso, then to long randomized
 * runs, and optionally to real hardware through Real. Every check goes through one closure that
 * appends a line and counts failures. The test config and marker files live in a throwaway temp
 * folder that is deleted at the end. FotoAjustes starts its own WPF Application and returns an
 * exit-style code.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using Brushes = System.Windows.Media.Brushes;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using Point = System.Windows.Point;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using TextAlignment = System.Windows.TextAlignment;
using Thickness = System.Windows.Thickness;

namespace CydaZo
{
    public static class TesteControleVentoinha
    {
        // teste do controle da ventoinha: decisao, preferencia, curva e driver de mentira
        public static int Rodar(string relatorio, bool real)
        {
            // Report buffer; it is written to disk even when a section throws, because the catch
            // only records the error and counting continues.
            var sb = new StringBuilder();
            int falhas = 0;
            // Single assertion helper: prefixes "ok" or "FALHA", and the captured falhas counter
            // becomes the method's return value, so 0 means every check passed.
            Action<bool, string> ok = (c, t) =>
            {
                sb.AppendLine((c ? "ok     " : "FALHA  ") + t);
                if (!c) falhas++;
            };
            // A fresh GUID-named folder per run keeps parallel or leftover runs from sharing the
            // config and marker files.
            string pasta = Path.Combine(Path.GetTempPath(), "mago-ventoinha-teste-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(pasta);
            string cfgArq = Path.Combine(pasta, "ventoinha-config.txt");
            // Marker file whose presence means this program left the fan in manual; the controller
            // is expected to create and delete it as it takes and returns control.
            string marca = Path.Combine(pasta, "ventoinha-em-manual.txt");
            try
            {
                // ===== LEVE: a decisao (ligar, desligar, preferencia) =====
                sb.AppendLine("--- LEVE: decisao e preferencia");
                // Flattens Decidir's three out values into one comparable string, e.g.
                // manual=true, n=100, s=true gives "manual 100 seg".
                Func<string, int, int, bool, string> decide = (modo, nivel, temp, seg) =>
                {
                    bool m; int n; bool s;
                    ControleVentoinha.Decidir(modo, nivel, temp, seg, out m, out n, out s);
                    return (m ? "manual " + n : "auto") + (s ? " seg" : "");
                };
                ok(decide("Auto", 60, 40, false) == "auto", "automatico nao mexe: " + decide("Auto", 60, 40, false));
                ok(decide("Fixa", 60, 40, false) == "manual 60", "fixa 60 a 40 C: " + decide("Fixa", 60, 40, false));
                // Fixed levels are expected to clamp into 30..100: 10 becomes 30 and 150 becomes
                // 100.
                ok(decide("Fixa", 10, 40, false) == "manual 30" && decide("Fixa", 150, 40, false) == "manual 100",
                    "limites 30 e 100: " + decide("Fixa", 10, 40, false) + " / " + decide("Fixa", 150, 40, false));
                // Safety hysteresis as asserted: 80 C switches on 100% with the seg flag, 78 C
                // with seg already set stays at 100, and 75 C releases back to the chosen 60.
                ok(decide("Fixa", 60, 80, false) == "manual 100 seg", "80 C liga a seguranca: " + decide("Fixa", 60, 80, false));
                ok(decide("Fixa", 60, 78, true) == "manual 100 seg", "78 C continua em 100% (so volta abaixo de 75): " + decide("Fixa", 60, 78, true));
                ok(decide("Fixa", 60, 75, true) == "manual 60", "75 C volta para a velocidade escolhida: " + decide("Fixa", 60, 75, true));
                // A reading of -1 stands for an unknown temperature; while safety is active, it
                // must not release.
                ok(decide("Fixa", 60, -1, true) == "manual 100 seg", "temperatura desconhecida mantem a seguranca: " + decide("Fixa", 60, -1, true));
                // In Auto the safety flag is dropped even at 90 C, because the controller hands
                // the fan back rather than forcing 100%.
                ok(decide("Auto", 60, 90, true) == "auto", "automatico desliga a seguranca (o driver cuida): " + decide("Auto", 60, 90, true));
                var salva = new VentoinhaConfig { Modo = "Fixa", Nivel = 65 };
                salva.Salvar(cfgArq);
                var le = VentoinhaConfig.Carregar(cfgArq);
                ok(le.Modo == "Fixa" && le.Nivel == 65, "gravar e ler a preferencia");
                // Overwrites the saved file with bad values to test load-time validation: an
                // unknown mode falls back to Auto and level 5 is raised to the 30 floor.
                File.WriteAllLines(cfgArq, new string[] { "modo=Turbo", "nivel=5" });
                le = VentoinhaConfig.Carregar(cfgArq);
                ok(le.Modo == "Auto" && le.Nivel == 30, "arquivo estragado: modo invalido ignorado, nivel 5 vira 30");

                // ===== MEDIO: controle de mentira (driver falso) =====
                sb.AppendLine("--- MEDIO: controle com ventoinha de mentira");
                // Fan already manual at 45% with no marker file simulates another program owning
                // it; an Auto controller must issue zero requests.
                var drv = new DriverFalso { Manual = true, Nivel = 45 };
                var ctl = new ControleVentoinha(drv, new VentoinhaConfig { Modo = "Auto" }, cfgArq, marca);
                ctl.Iniciar(0);
                ok(drv.Manual && drv.Nivel == 45 && drv.Pedidos == 0, "em automatico nao desfaz o manual de OUTRO programa");
                // Cleared by hand so the next step starts from an automatic fan.
                drv.Manual = false;

                // One Aplicar must cost exactly one driver call and leave the marker behind.
                ctl.Aplicar(new VentoinhaConfig { Modo = "Fixa", Nivel = 60 });
                ok(drv.Manual && drv.Nivel == 60 && File.Exists(marca) && drv.Pedidos == 1,
                    "fixa 60%: ventoinha em 60 e marca gravada (pedidos " + drv.Pedidos + ")");
                // Ciclo re-evaluates on each call, but with no change in temperature or config it
                // must not resend the same level, so Pedidos stays 1.
                for (int i = 0; i < 5; i++) ctl.Ciclo();
                ok(drv.Pedidos == 1, "5 ciclos sem mudanca nao pedem nada de novo (pedidos " + drv.Pedidos + ")");

                // Drives the safety hysteresis through the real controller: 82 goes to 100, 78
                // holds 100, and 74 drops back to the fixed 60 with Estado back to "fixa".
                drv.TempAtual = 82;
                ctl.Ciclo();
                ok(drv.Nivel == 100 && ctl.EmSeguranca && ctl.Estado == "seguranca", "placa a 82 C: 100% (" + ctl.Estado + ")");
                drv.TempAtual = 78;
                ctl.Ciclo();
                ok(drv.Nivel == 100, "78 C: continua 100%");
                drv.TempAtual = 74;
                ctl.Ciclo();
                ok(drv.Nivel == 60 && !ctl.EmSeguranca && ctl.Estado == "fixa", "74 C: volta para 60%");

                // Config is edited in place, and Mudou must both apply it and persist it to
                // cfgArq, verified by reloading the file.
                ctl.Config.Nivel = 85; ctl.Mudou();
                ok(drv.Nivel == 85 && VentoinhaConfig.Carregar(cfgArq).Nivel == 85, "usuario muda para 85%: aplica e grava");
                ctl.Config.Modo = "Auto"; ctl.Mudou();
                ok(!drv.Manual && !File.Exists(marca), "voltar para automatico: devolve ao driver e apaga a marca");

                // With NegarAdmin set, Mudar returns false and still increments Pedidos, so an
                // unchanged count across five cycles proves the controller stopped retrying after
                // the refusal.
                drv.NegarAdmin = true;
                ctl.Aplicar(new VentoinhaConfig { Modo = "Fixa", Nivel = 50 });
                int antes = drv.Pedidos;
                for (int i = 0; i < 5; i++) ctl.Ciclo();
                ok(ctl.Estado == "precisa de administrador" && drv.Pedidos == antes && !drv.Manual,
                    "sem administrador: avisa e nao martela o driver (" + ctl.Estado + ", pedidos " + antes + " -> " + drv.Pedidos + ")");
                // NegarAdmin is reset only after Dispose, so any return-to-auto attempt during
                // Dispose is refused too; the next controller uses a new driver.
                ctl.Dispose();
                drv.NegarAdmin = false;

                // Mago Booster caiu com a ventoinha em manual: ao abrir, devolve o automatico
                var drv2 = new DriverFalso { Manual = true, Nivel = 50 };
                // Marker left over from a crash: unlike the earlier case without a marker, a
                // starting Auto controller must restore automatic mode and delete the file.
                File.WriteAllText(marca, "sobra");
                var ctlSobra = new ControleVentoinha(drv2, new VentoinhaConfig { Modo = "Auto" }, cfgArq, marca);
                ctlSobra.Iniciar(0);
                ok(!drv2.Manual && !File.Exists(marca), "Mago Booster caiu com a ventoinha em manual: ao abrir, devolve o automatico");
                ctlSobra.Dispose();

                // fechar o programa devolve o automatico
                var drv3 = new DriverFalso();
                var ctl3 = new ControleVentoinha(drv3, new VentoinhaConfig { Modo = "Fixa", Nivel = 70 }, cfgArq, marca);
                ctl3.Iniciar(0);
                // Captured before Dispose, because Dispose is expected to hand the fan back.
                bool foi = drv3.Manual && drv3.Nivel == 70;
                ctl3.Dispose();
                int peds = drv3.Pedidos;
                // Called after Dispose to check that a disposed controller issues no more driver
                // requests.
                ctl3.Ciclo(); // depois de fechar, nao mexe mais
                ok(foi && !drv3.Manual && !File.Exists(marca) && drv3.Pedidos == peds, "fechar o Mago Booster em 70%: devolve o automatico e para de mexer");

                // ===== LEVE: a curva (a tabela do que fazer em cada temperatura) =====
                sb.AppendLine("--- LEVE: curva");
                // nivelEq evaluates the stock "Equilibrada" curve. The 52 C expectation matches a
                // straight line between the asserted 45 C=35 and 58 C=55 points: 35 + 7*20/13 ≈
                // 45.8, rounded to 46.
                var eq = VentoinhaConfig.CurvaModelo("Equilibrada");
                Func<int, int> nivelEq = t => ControleVentoinha.NivelDaCurva(eq, t);
                ok(nivelEq(30) == 35 && nivelEq(45) == 35 && nivelEq(58) == 55 && nivelEq(76) == 95 && nivelEq(79) == 95,
                    "pontos da curva equilibrada: 30C=35 45C=35 58C=55 76C=95 79C=95 ("
                    + nivelEq(30) + "," + nivelEq(45) + "," + nivelEq(58) + "," + nivelEq(76) + "," + nivelEq(79) + ")");
                ok(nivelEq(52) == 46 && nivelEq(60) == 59 && nivelEq(72) == 85, "entre os pontos a velocidade sobe em reta: 52C=46 60C=59 72C=85 ("
                    + nivelEq(52) + "," + nivelEq(60) + "," + nivelEq(72) + ")");
                Func<int, bool, int, string> decCurva = (temp, seg, ultimo) =>
                {
                    bool m; int n; bool s;
                    // Curve overload of Decidir: ultimo is the level currently applied (0 meaning
                    // none yet), and the result depends on it when the temperature falls.
                    ControleVentoinha.Decidir(new VentoinhaConfig { Modo = "Curva", Curva = eq }, temp, seg, ultimo, out m, out n, out s);
                    return (m ? "manual " + n : "auto") + (s ? " seg" : "");
                };
                ok(decCurva(60, false, 0) == "manual 59", "curva a 60C: 59% (" + decCurva(60, false, 0) + ")");
                // The 80/75 safety band overrides the curve the same way it overrides a fixed
                // level.
                ok(decCurva(82, false, 59) == "manual 100 seg" && decCurva(77, true, 0) == "manual 100 seg", "a protecao de 80C vale por cima da curva e so solta abaixo de 75");
                ok(decCurva(74, true, 0) == "manual 90", "74C saindo da protecao: volta para a curva (90%): " + decCurva(74, true, 0));
                // Per the messages, cooling is judged 3 C higher and capped at the current level:
                // at 66 C from 75% it reads the curve at 69 C (77) and keeps 75, while at 62 C it
                // reads 65 C (69) and drops.
                ok(decCurva(66, false, 75) == "manual 75", "esfriando de 75% para 66C: segura em 75 (a curva de 69C da 77, nunca passa do que estava): " + decCurva(66, false, 75));
                ok(decCurva(62, false, 75) == "manual 69", "esfriou mais (62C): desce, mas pela curva de 65C (69%): " + decCurva(62, false, 75));
                // Rising temperatures get no margin: 70 C from 60% jumps straight to the curve's
                // 80.
                ok(decCurva(70, false, 60) == "manual 80", "esquentando nao tem folga: 70C sobe na hora para 80%: " + decCurva(70, false, 60));
                // With the temperature unknown, the last level is held; with no last level (0),
                // the fan goes to 100 for safety.
                ok(decCurva(-1, false, 60) == "manual 60" && decCurva(-1, false, 0) == "manual 100",
                    "sem ler a temperatura: fica onde estava, e sem nada ainda vai a 100% por seguranca");
                // Arrumar normalizes a hand-made curve. Per the expected output, points are sorted
                // by degree, the duplicate 70 is pushed to 71, 200 C is capped at 85, and levels
                // are clamped to 30..100 and made non-decreasing, so 70:40 and 71:10 both become
                // 90.
                var torta = VentoinhaConfig.Arrumar(new List<PontoCurva> {
                    new PontoCurva { Grau = 70, Nivel = 40 }, new PontoCurva { Grau = 40, Nivel = 90 },
                    new PontoCurva { Grau = 70, Nivel = 10 }, new PontoCurva { Grau = 200, Nivel = 500 }});
                ok(string.Join(",", Enumerable.ToArray(Enumerable.Select(torta, x => x.Grau + ":" + x.Nivel))) == "40:90,70:90,71:90,85:100",
                    "curva torta se arruma: grau subindo, 30 a 100%, velocidade nunca desce ("
                    + string.Join(",", Enumerable.ToArray(Enumerable.Select(torta, x => x.Grau + ":" + x.Nivel))) + ")");
                // Fewer than four points is treated as invalid and replaced by a four-point
                // default.
                ok(VentoinhaConfig.Arrumar(new List<PontoCurva> { new PontoCurva { Grau = 50, Nivel = 50 } }).Count == 4, "curva com menos de 4 pontos: volta para a equilibrada");
                var comCurva = new VentoinhaConfig { Modo = "Curva", Curva = VentoinhaConfig.CurvaModelo("Gamer") };
                comCurva.Salvar(cfgArq);
                le = VentoinhaConfig.Carregar(cfgArq);
                // Round-trips a preset curve through the file, compared via its "grau:nivel" text
                // form.
                ok(le.Modo == "Curva" && le.CurvaTexto == "40:45,52:65,62:85,70:100", "gravar e ler a curva: " + le.CurvaTexto);
                File.WriteAllLines(cfgArq, new string[] { "modo=Curva", "curva=abc,1:2:3" });
                le = VentoinhaConfig.Carregar(cfgArq);
                // A malformed curve line keeps the mode but falls back to the default config's
                // curve.
                ok(le.Modo == "Curva" && le.CurvaTexto == new VentoinhaConfig().CurvaTexto, "curva estragada no arquivo: fica a equilibrada");
                // RecursosPagos.Ventoinha gates the saved config on the boolean key flag: without
                // it the result is not manual, and with it the saved Curva mode survives.
                ok(!RecursosPagos.Ventoinha(false, cfgArq).Manual && RecursosPagos.Ventoinha(true, cfgArq).Modo == "Curva",
                    "curva e do plano pago: sem chave fica no automatico, com chave vale a curva");
                // UsavaAlgo is expected to report true from the curve config alone, with the
                // second path pointing at a file that does not exist.
                ok(RecursosPagos.UsavaAlgo(cfgArq, Path.Combine(pasta, "nao-existe.txt")),
                    "quem usava a curva conta como quem usava recurso pago (recado ao vencer)");

                // controle de mentira com a curva: sobe, segura, volta a subir
                sb.AppendLine("--- MEDIO: curva com ventoinha de mentira");
                // Controller driven by the curve: starts at 50 C, then rises, trips safety,
                // releases, and cools, checking the same rules as the pure Decidir calls.
                var drv4 = new DriverFalso { TempAtual = 50 };
                var ctl4 = new ControleVentoinha(drv4, new VentoinhaConfig { Modo = "Curva", Curva = eq }, cfgArq, marca);
                ctl4.Iniciar(0);
                ok(drv4.Manual && drv4.Nivel == nivelEq(50) && ctl4.Estado == "curva" && File.Exists(marca),
                    "50C: ventoinha em " + drv4.Nivel + "% seguindo a curva (" + ctl4.Estado + ")");
                drv4.TempAtual = 70;
                ctl4.Ciclo();
                ok(drv4.Nivel == 80 && ctl4.AlvoAtual == 80, "70C: sobe para 80%");
                drv4.TempAtual = 82;
                ctl4.Ciclo();
                ok(drv4.Nivel == 100 && ctl4.Estado == "seguranca", "82C: protecao, 100%");
                drv4.TempAtual = 74;
                ctl4.Ciclo();
                ok(drv4.Nivel == 90 && ctl4.Estado == "curva", "74C: volta para a curva (90%)");
                // Cooling from 90% at 70 C targets the curve at 73 C (88), not 80; the driver may
                // sit up to 2% off the target, a dead band that avoids tiny adjustments.
                drv4.TempAtual = 70; // esfriou, a curva de 70C e 88%
                ctl4.Ciclo();
                ok(ctl4.AlvoAtual == 88 && Math.Abs(drv4.Nivel - 88) <= 2,
                    "70C esfriando: quer 88% (a curva de 73C), e nao 80; a ventoinha fica em " + drv4.Nivel + " (folga de 2%)");
                // temperatura pulando de 60 para 61 o tempo todo: nao fica subindo e descendo
                int pedsAntes = drv4.Pedidos;
                // Alternates 60 and 61 C for 40 cycles; the cooling margin plus the dead band
                // should allow at most two driver changes instead of one per flip.
                for (int i = 0; i < 40; i++) { drv4.TempAtual = 60 + (i % 2); ctl4.Ciclo(); }
                ok(drv4.Pedidos - pedsAntes <= 2, "temperatura pulando 60/61C 40 vezes: a ventoinha mudou so "
                    + (drv4.Pedidos - pedsAntes) + " vez(es), sem sobe e desce");
                ctl4.Config.Modo = "Auto"; ctl4.Mudou();
                ok(!drv4.Manual && !File.Exists(marca), "voltar para automatico: devolve ao driver");
                ctl4.Dispose();

                // a curva aguenta o tranco: 3.000 temperaturas aleatorias
                sb.AppendLine("--- PESADO: curva com a temperatura andando 3.000 vezes");
                // Long randomized run on the "Gamer" curve; Random(11) is seeded, so the
                // 3,000-step walk is the same every run.
                var drv5 = new DriverFalso { TempAtual = 40 };
                var ctl5 = new ControleVentoinha(drv5, new VentoinhaConfig { Modo = "Curva", Curva = VentoinhaConfig.CurvaModelo("Gamer") }, cfgArq, marca);
                ctl5.Iniciar(0);
                var rnd = new Random(11);
                int foraDe = 0, defasada = 0, naoLiguou = 0;
                int at = 40;
                for (int i = 0; i < 3000; i++)
                {
                    // Random walk of -3..+3 C per step, clamped to 25..92 so it regularly crosses
                    // the 80 C safety threshold.
                    at = Math.Max(25, Math.Min(92, at + rnd.Next(-3, 4)));
                    drv5.TempAtual = at;
                    ctl5.Ciclo();
                    if (drv5.Nivel < 30 || drv5.Nivel > 100) foraDe++;
                    // Counts only levels more than 2% below the curve at the actual temperature.
                    // Being above the curve while cooling is allowed; being below it is not.
                    if (drv5.Nivel + 2 < ControleVentoinha.NivelDaCurva(ctl5.Config.Curva, at)) defasada++;
                    // naoLiguou counts steps at 80 C or more where the fan was not at 100.
                    if (at >= 80 && drv5.Nivel != 100) naoLiguou++;
                }
                ok(foraDe == 0 && defasada == 0 && naoLiguou == 0,
                    "3.000 temperaturas aleatorias: sempre de 30 a 100%, nunca mais devagar que a curva, sempre 100% a partir de 80C ("
                    + foraDe + "/" + defasada + "/" + naoLiguou + ")");
                // The cap of 1500 (half the readings) checks that the cooling margin and dead band
                // actually suppress changes.
                ok(drv5.Pedidos < 1500, "e sem martelar o driver: " + drv5.Pedidos + " mudancas em 3.000 leituras");
                ctl5.Dispose();
                ok(!drv5.Manual && !File.Exists(marca), "fechar com a curva ligada: devolve o automatico");

                sb.AppendLine("--- PESADO: 300 mudancas com o relogio rodando junto");
                var drv6 = new DriverFalso();
                // Iniciar(5) instead of 0 goes with the heading's running clock, so Aplicar calls
                // here can overlap periodic cycles; DriverFalso's lock keeps its fields consistent
                // under that.
                var ctl6 = new ControleVentoinha(drv6, new VentoinhaConfig(), cfgArq, marca);
                ctl6.Iniciar(5);
                var rnd6 = new Random(3);
                Exception erroMisto = null;
                // Exceptions are caught locally so a crash in the loop is reported in this check's
                // message instead of aborting the remaining checks.
                try
                {
                    for (int i = 0; i < 300; i++)
                    {
                        drv6.TempAtual = rnd6.Next(30, 90);
                        // Roughly one in three configs is Auto; levels 0..119 include out-of-range
                        // values that must be clamped.
                        ctl6.Aplicar(new VentoinhaConfig { Modo = rnd6.Next(3) == 0 ? "Auto" : "Fixa", Nivel = rnd6.Next(0, 120) });
                        // Brief sleeps every tenth iteration give the clock a chance to run cycles
                        // between changes.
                        if (i % 10 == 0) Thread.Sleep(3);
                    }
                }
                catch (Exception e) { erroMisto = e; }
                drv6.TempAtual = 40; // termina numa fixa, vendo se gruda
                ctl6.Aplicar(new VentoinhaConfig { Modo = "Fixa", Nivel = 55 });
                // Waits so pending cycles run before checking that the final 55% sticks and is not
                // overwritten by an earlier config.
                Thread.Sleep(50);
                ok(erroMisto == null && drv6.Manual && drv6.Nivel == 55,
                    "300 mudancas misturadas sem erro, termina em 55% (" + (erroMisto == null ? drv6.Nivel + "%" : erroMisto.Message) + ")");
                ctl6.Dispose();
                ok(!drv6.Manual && !File.Exists(marca), "e ao fechar volta ao automatico");

                // Hardware checks run only when requested, because they change the real fan.
                if (real) Real(ok, sb, cfgArq, marca);
            }
            catch (Exception e) { falhas++; sb.AppendLine("ERRO: " + e); }
            finally { try { Directory.Delete(pasta, true); } catch { } }

            sb.AppendLine("falhas: " + falhas);
            // The report is written after the temp folder is deleted; the return value equals the
            // number of failed checks plus any section-level exception.
            File.WriteAllText(relatorio, sb.ToString(), Encoding.UTF8);
            return falhas;
        }

        /// <summary>
        /// In-memory driver with public fields the test sets and inspects; Pedidos counts every
        /// Mudar call, including refused ones, and is the main measure of how often the controller
        /// touches the hardware.
        /// </summary>
        internal class DriverFalso : IDriverVentoinha
        {
            public bool Manual;
            public bool NegarAdmin;
            public int Nivel;
            public int Pedidos;
            public string Nome { get { return "placa de mentira"; } }
            public string Erro { get { return ""; } }
            public bool Abrir() { return true; }
            /// <summary>
            /// Reports one fan, Id 1, with range 0..100. Automatic mode shows level 0 and a fixed
            /// 830 rpm; manual mode shows rpm = 400 + level*25, e.g. 60% gives 1900.
            /// </summary>
            public List<VentoinhaItem> Ler(out int cs, out int cc)
            {
                cs = cc = 0;
                // Ler and Mudar lock the same object so a timer-thread cycle and a test-thread
                // change cannot interleave their reads and writes of Manual, Nivel and Pedidos.
                lock (this)
                {
                    return new List<VentoinhaItem> { new VentoinhaItem {
                        Id = 1, Min = 0, Max = 100, Manual = Manual,
                        Nivel = (uint)(Manual ? Nivel : 0), Rpm = (uint)(Manual ? 400 + Nivel * 25 : 830) } };
                }
            }
            /// <summary>
            /// Pedidos is incremented before the refusal check, so refused calls are counted. On
            /// success the level is stored only in manual mode, and leaving manual resets it to 0.
            /// </summary>
            public bool Mudar(uint id, bool manual, int nivel, out string como)
            {
                lock (this)
                {
                    Pedidos++;
                    if (NegarAdmin) { como = "ClientFanCoolersSetControl=-137"; return false; }
                    Manual = manual;
                    Nivel = manual ? nivel : 0;
                    como = "ok";
                    return true;
                }
            }
            public int Temperatura() { return TempAtual; }
            /// <summary>
            /// TempAtual is read without the lock; tests set it between cycles.
            /// </summary>
            public int TempAtual = 40;
        }

        /// <summary>
        /// Hardware run: requires admin, refuses to touch a fan another program already has in
        /// manual, and uses the real driver's level and rpm readings to confirm each change.
        /// </summary>
        static void Real(Action<bool, string> ok, StringBuilder sb, string cfgArq, string marca)
        {
            sb.AppendLine("--- REAL: GTX com o controle de verdade");
            if (!Sistema.EhAdmin()) { ok(false, "parte real precisa de administrador"); return; }
            var drv = new VentoinhaNvidia();
            var ctl = new ControleVentoinha(drv, new VentoinhaConfig { Modo = "Auto" }, cfgArq, marca);
            // Iniciar(1000) returns false when the driver cannot be opened, and Estado then
            // carries the reason.
            if (!ctl.Iniciar(1000)) { ok(false, "nao abriu: " + ctl.Estado); return; }
            bool alheia = false;
            try
            {
                int cs, cc;
                var antes = drv.Ler(out cs, out cc)[0];
                // alheia records that the fan was already in manual before the test, so the
                // finally block must not force it back to automatic.
                if (antes.Manual) { alheia = true; ok(false, "ventoinha ja estava em manual (outro programa?): nao mexi"); return; }
                // fixa em 70% e confere pelo RPM
                Func<int, bool> seguro = seg =>
                {
                    // Waits the given number of seconds while polling the temperature each second,
                    // and returns false as soon as it reaches 75 C so the test stops before the 80
                    // C safety zone.
                    for (int i = 0; i < seg; i++) { Thread.Sleep(1000); if (drv.Temperatura() >= 75) return false; }
                    return true;
                };
                ctl.Config.Modo = "Fixa"; ctl.Config.Nivel = 70; ctl.Mudou();
                if (!seguro(7)) { ok(false, "placa passou de 75 C: parei"); return; }
                var a = drv.Ler(out cs, out cc)[0];
                // The fixed 70% counts only if the reported level is within 3 and rpm rose more
                // than 300 above the automatic reading taken before.
                ok(a.Manual && Math.Abs((int)a.Nivel - 70) <= 3 && a.Rpm > antes.Rpm + 300,
                    "fixa 70%: " + a.Nivel + "%, " + a.Rpm + " rpm (antes " + antes.Rpm + " rpm) | estado " + ctl.Estado);
                ctl.Config.Nivel = 35; ctl.Mudou();
                if (!seguro(7)) { ok(false, "placa passou de 75 C: parei"); return; }
                a = drv.Ler(out cs, out cc)[0];
                ok(a.Manual && Math.Abs((int)a.Nivel - 35) <= 3, "fixa 35%: " + a.Nivel + "%, " + a.Rpm + " rpm");
                // troca varias vezes e confere que nao gruda
                var rnd = new Random(9);
                // Thirty quick changes, about one in seven to Auto, 60 ms apart, to check that the
                // final setting is not lost behind earlier ones.
                for (int i = 0; i < 30; i++)
                {
                    ctl.Config.Modo = i % 7 == 3 ? "Auto" : "Fixa";
                    ctl.Config.Nivel = rnd.Next(40, 91);
                    ctl.Mudou();
                    Thread.Sleep(60);
                }
                ctl.Config.Modo = "Fixa"; ctl.Config.Nivel = 50; ctl.Mudou();
                if (!seguro(6)) { ok(false, "placa passou de 75 C: parei"); return; }
                a = drv.Ler(out cs, out cc)[0];
                ok(a.Manual && Math.Abs((int)a.Nivel - 50) <= 3,
                    "30 mudancas seguidas e termina em 50%: " + a.Nivel + "%, " + a.Rpm + " rpm (chamadas ao driver: " + ctl.Chamadas + ")");
            }
            finally
            {
                // fecha: devolve o automatico e confere que voltou
                ctl.Dispose();
                // Dispose hands the fan back; the 6-second wait lets the hardware settle before
                // the final reading is compared.
                Thread.Sleep(6000);
                int cs, cc;
                var fim = drv.Ler(out cs, out cc)[0];
                ok(!fim.Manual && !File.Exists(marca), "fechar devolveu o automatico: " + fim.Rpm + " rpm, modo " + (fim.Manual ? "MANUAL" : "automatico"));
                // Last-resort reset so the real fan is never left in manual after the test,
                // unless another program already had it in manual before the test.
                if (fim.Manual && !alheia) drv.AutomaticoEmTodas();
            }
        }

        // retrato da janela de ajustes (cada menu e o bloco da ventoinha) e o texto
        // que aparece na tela
        public static int FotoAjustes(string arquivo)
        {
            // Headless screenshot routine. OnExplicitShutdown keeps the dispatcher alive when the
            // window closes, so the async work finishes and only app.Shutdown ends Run. The result
            // is 0 when the screen text checks pass, 2 when they fail, and stays 1 on an
            // exception.
            var app = new Application();
            app.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            int resultado = 1;
            // Queued before Run, so the async lambda starts once the dispatcher loop is running,
            // and each await resumes on the UI thread.
            app.Dispatcher.BeginInvoke(new Action(async () =>
            {
                string pasta = Path.Combine(Path.GetTempPath(), "mago-foto-" + Guid.NewGuid().ToString("N"));
                try
                {
                    Directory.CreateDirectory(pasta);
                    var d1 = new DriverFalso { TempAtual = 57 };
                    // Two controllers on fake drivers: c1 on a curve at 57 C, and c2 fixed at 70%
                    // at 45 C. The final check expects c2's state in the processor text.
                    var c1 = new ControleVentoinha(d1, new VentoinhaConfig { Modo = "Curva", Nivel = 60 }, Path.Combine(pasta, "c.txt"), Path.Combine(pasta, "m.txt"));
                    c1.Iniciar(0);
                    var d2 = new DriverFalso { TempAtual = 45 };
                    var c2 = new ControleVentoinha(d2, new VentoinhaConfig { Modo = "Fixa", Nivel = 70 }, Path.Combine(pasta, "c2.txt"), Path.Combine(pasta, "m2.txt"));
                    c2.Iniciar(0);

                    var hud = new HudAjustes(new HudConfig(), () => { }, () => "admin", c1, null, null, null, null, c2, () => "");
                    // Placed far off screen, not activated and hidden from the taskbar, so it
                    // renders for real without appearing to the user.
                    hud.Janela.WindowStartupLocation = WindowStartupLocation.Manual;
                    hud.Janela.Left = -20000;
                    hud.Janela.ShowActivated = false;
                    hud.Janela.ShowInTaskbar = false;
                    hud.Janela.Show();
                    // Waits for the initial layout and any first controller updates before
                    // capturing.
                    await System.Threading.Tasks.Task.Delay(1500);

                    // cada menu, do jeito que volta a janela quando o usuario clica no botao
                    foreach (string secao in new string[] { "hud", "ventoinha", "geral" })
                    {
                        hud.MostrarSecao(secao);
                        await System.Threading.Tasks.Task.Delay(300);
                        hud.Janela.UpdateLayout();
                        var borda = (FrameworkElement)hud.Janela.Content;
                        // Bitmap size is the content size rounded up plus 28 px of margin, with
                        // the dark background drawn first and the window content rendered over it.
                        int jl = (int)Math.Ceiling(borda.ActualWidth) + 28, ja = (int)Math.Ceiling(borda.ActualHeight) + 28;
                        var img = new RenderTargetBitmap(jl, ja, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
                        var vis = new DrawingVisual();
                        using (DrawingContext dc = vis.RenderOpen())
                            dc.DrawRectangle(new SolidColorBrush(System.Windows.Media.Color.FromRgb(40, 44, 52)), null, new System.Windows.Rect(0, 0, jl, ja));
                        img.Render(vis); img.Render(borda);
                        var enc = new PngBitmapEncoder(); enc.Frames.Add(BitmapFrame.Create(img));
                        using (var f = File.Create(Path.ChangeExtension(arquivo, null) + "-janela-" + secao + ".png")) enc.Save(f);
                    }

                    // zoom no bloco da ventoinha, com esse menu de novo
                    hud.MostrarSecao("ventoinha");
                    await System.Threading.Tasks.Task.Delay(300);
                    string ventTela = hud.TextoVentoinha ?? "";
                    string cpuTela = hud.TextoVentoinhaCpu ?? "";
                    // Shown again after reading the texts, then laid out, so ConteudoParaFoto has
                    // current actual sizes.
                    hud.MostrarSecao("ventoinha");
                    hud.Janela.UpdateLayout();
                    FrameworkElement area = hud.ConteudoParaFoto;
                    // 30 px border on each side (60 in total), matching the VisualBrush rectangle
                    // offset of 30,30.
                    int w = (int)Math.Ceiling(area.ActualWidth) + 60, h = (int)Math.Ceiling(area.ActualHeight) + 60;
                    var img2 = new RenderTargetBitmap(w, h, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
                    var fundo = new DrawingVisual();
                    using (DrawingContext dc = fundo.RenderOpen())
                    {
                        dc.DrawRectangle(new SolidColorBrush(System.Windows.Media.Color.FromRgb(11, 17, 32)), null, new System.Windows.Rect(0, 0, w, h));
                        dc.DrawRectangle(new VisualBrush(area), null, new System.Windows.Rect(30, 30, area.ActualWidth, area.ActualHeight));
                    }
                    img2.Render(fundo);
                    var enc2 = new PngBitmapEncoder(); enc2.Frames.Add(BitmapFrame.Create(img2));
                    using (var f = File.Create(arquivo)) enc2.Save(f);
                    File.WriteAllText(arquivo + ".txt", "texto da ventoinha na tela: " + ventTela
                        + "\r\nprocessador: " + cpuTela + "\r\naltura do conteudo: " + h + " px\r\njanela: " + Math.Round(hud.Janela.ActualHeight)
                        + " px (tela util " + Math.Round(SystemParameters.WorkArea.Height) + " px)\r\n", Encoding.UTF8);
                    hud.Janela.Close();
                    c1.Dispose(); c2.Dispose();
                    // Passes only if the fan text shows the curve-following wording and the
                    // processor text shows both the 45 °C reading and the fixed-speed wording.
                    resultado = ventTela.Contains("Seguindo a temperatura") && cpuTela.Contains("processador a 45 °C") && cpuTela.Contains("Velocidade fixa") ? 0 : 2;
                }
                catch (Exception e) { File.WriteAllText(arquivo + ".txt", "ERRO: " + e, Encoding.UTF8); }
                finally { try { Directory.Delete(pasta, true); } catch { } }
                app.Shutdown();
            }));
            // Blocks until app.Shutdown, so resultado has been set when it is returned.
            app.Run();
            return resultado;
        }
    }
}
