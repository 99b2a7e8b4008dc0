/*
 * Runs a scripted behaviour check of the paid features against fake fan and light drivers, and
 * writes a plain-text report of ok/FALHA lines with the failure count as its return value. Rodar
 * builds a throwaway temp folder with the customer's saved choices and then checks what
 * RecursosPagos returns with and without a key. It then flips the key on live ControleVentoinha
 * and ControleLuzes instances, first sequentially and then from four threads at once. TelaAjustes
 * runs last, on its own STA thread, and drives real HudAjustes windows; it reports back through
 * the same ok callback and StringBuilder. Textos, Achar and Varrer walk the WPF logical tree so
 * that those checks can read text and find controls by automation name.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace CydaZo
{
    // Teste de comportamento dos recursos pagos, com o driver de mentira:
    //   1. o que o cliente paga: com chave vale o que o cliente escolheu; sem chave a ventoinha fica no
    //      automatico e as luzes como vieram;
    //   2. chave cai sem reiniciar: o cliente volta ao de fabrica e o que escolheu nao se perde;
    //   3. chave volta com o PC ligado: as escolhas voltam sozinhas;
    //   4. 4 threads trocando a chave 2000 vezes: nao trava e a placa recebe poucas gravacoes;
    //   5. pela tela de ajustes: sem chave aparece o cadeado, com a chave os controles normais, e uma
    //      tela aberta passa a ver a chave cair.
    public static class TesteRecursosPagos
    {
        // hash da alma de um arquivo, para conferir que as escolhas do cliente nao foram mexidas
        static string Hash(string arq)
        {
            // The digest comes out as dash-separated hex, so two calls can be compared as plain
            // strings to prove the file's bytes did not change.
            using (var fs = File.OpenRead(arq))
            using (var sha = System.Security.Cryptography.SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(fs));
        }

        /// <summary>
        /// Writes the report file even when a step throws, because the catch records the exception
        /// as one more failure; returns the failure count, so zero means every check passed.
        /// </summary>
        public static int Rodar(string relatorio)
        {
            int falhas = 0;
            var sb = new StringBuilder();
            // Each check appends one line and bumps falhas only on a false condition; TelaAjustes
            // receives this same delegate, so its failures count here too.
            Action<bool, string> ok = (cond, txt) =>
            {
                sb.AppendLine((cond ? "ok     " : "FALHA  ") + txt);
                if (!cond) falhas++;
            };

            // A GUID-named folder keeps parallel or repeated runs from sharing files; the finally
            // block deletes it recursively and ignores errors.
            var dir = Path.Combine(Path.GetTempPath(), "mago-pagos-teste-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            var arqV = Path.Combine(dir, "ventoinha-config.txt");
            var marca = Path.Combine(dir, "ventoinha-em-manual.txt");
            var arqL = Path.Combine(dir, "luzes-config.txt");
            var orig = Path.Combine(dir, "luzes-original.txt");
            try
            {
                // --- 1. o que o cliente paga ----------------------------------------------
                sb.AppendLine("--- LEVE: o que vale com e sem chave");
                // Non-default choices (fixed at 65%, breathing pink) are saved so that with-key
                // and without-key results are distinguishable from the factory defaults.
                new VentoinhaConfig { Modo = "Fixa", Nivel = 65 }.Salvar(arqV);
                new LuzesConfig { Modo = "Respirar", Cor = "#FF2EB8", Velocidade = "Rapida" }.Salvar(arqL);

                var v = RecursosPagos.Ventoinha(true, arqV);
                var l = RecursosPagos.Luzes(true, arqL);
                ok(v.Modo == "Fixa" && v.Nivel == 65 && l.Modo == "Respirar" && l.Cor == "#FF2EB8",
                   "com chave: vale o que o cliente escolheu");
                // Without a key the same files must be ignored and the defaults returned, even
                // though the saved choices are still on disk.
                v = RecursosPagos.Ventoinha(false, arqV);
                l = RecursosPagos.Luzes(false, arqL);
                ok(v.Modo == "Auto" && l.Modo == "Original", "sem chave: ventoinha no automatico e luzes como vieram");
                ok(RecursosPagos.UsavaAlgo(arqV, arqL), "sabe que o cliente tinha mudado algo");
                // Passing a path that was never created for both files checks the empty case,
                // where no choice exists and UsavaAlgo must report false.
                var semNada = Path.Combine(dir, "nao-existe.txt");
                ok(!RecursosPagos.UsavaAlgo(semNada, semNada), "cliente que nunca mexeu: nao recebe aviso");

                // --- 2 e 3. chave cai e volta com o PC ligado ------------------------------
                sb.AppendLine("--- MEDIO: chave cai e volta com o PC ligado");
                // These digests are the baseline for proving that neither losing the key nor the
                // stress run rewrites the customer's saved choices.
                var hash0 = Hash(arqV); var hash1 = Hash(arqL);
                var conV = new TesteControleVentoinha.DriverFalso { TempAtual = 50 };
                // Iniciar(0) is called before any check because the driver state read below is
                // only expected once the controller has started.
                var cv = new ControleVentoinha(conV, RecursosPagos.Ventoinha(true, arqV), arqV, marca);
                cv.Iniciar(0);
                var luz = new TesteControleLuzes.LuzFalsa();
                var cl = new ControleLuzes(luz, RecursosPagos.Luzes(true, arqL), arqL, orig);
                cl.Iniciar(0);
                ok(conV.Manual && conV.Nivel == 65, $"com chave: ventoinha fixa em 65% ({conV.Manual} {conV.Nivel})");
                ok(luz.Est["mem"].StartsWith("respirar:") && luz.Est["placa"].StartsWith("respirar:"),
                   "com chave: luzes respirando (" + luz.Est["mem"] + ")");

                // Aplicar receives both controllers and both config paths, so one call switches
                // fan and lights together between the saved choice and factory state.
                RecursosPagos.Aplicar(false, cv, arqV, cl, arqL);
                ok(!conV.Manual, "chave caiu: ventoinha voltou ao automatico");
                ok(luz.Est["mem"] == "arco-iris" && luz.Est["placa"] == "vermelho-fabrica",
                   "chave caiu: luzes como vieram (" + luz.Est["mem"] + ", " + luz.Est["placa"] + ")");
                // Dropping to factory state must happen in hardware only; the config files must
                // keep their exact bytes so the choice can come back.
                ok(Hash(arqV) == hash0 && Hash(arqL) == hash1, "chave caiu: as escolhas do cliente continuam guardadas");

                RecursosPagos.Aplicar(true, cv, arqV, cl, arqL);
                ok(conV.Manual && conV.Nivel == 65 && luz.Est["mem"].StartsWith("respirar:"),
                   "chave voltou: as escolhas voltam sozinhas");

                // --- 4. confusao: 4 threads, 2000 trocas -----------------------------------
                sb.AppendLine("--- PESADO: 2000 trocas, 4 ao mesmo tempo");
                // Four tasks of 500 iterations give the 2000 toggles; seeds 0, 7919, 15838 and
                // 23757 make each thread's random on/off sequence repeatable between runs.
                var tarefas = Enumerable.Range(0, 4).Select(t => Task.Run(() =>
                {
                    var r = new Random(t * 7919);
                    for (int i = 0; i < 500; i++)
                        RecursosPagos.Aplicar(r.Next(2) == 0, cv, arqV, cl, arqL);
                })).ToArray();
                // WaitAll returns false if the tasks are still running after 120000 ms (two
                // minutes), which is reported as a hang instead of blocking the run.
                var fim = Task.WaitAll(tarefas, 120000);
                ok(fim, "2000 trocas terminaram sem travar");

                // The final off-then-on pair sets a known end state, since the random sequence may
                // have ended in either state.
                RecursosPagos.Aplicar(false, cv, arqV, cl, arqL);
                ok(!conV.Manual && luz.Est["mem"] == "arco-iris" && luz.Est["placa"] == "vermelho-fabrica",
                   "depois da confusao, sem chave: tudo de fabrica");
                RecursosPagos.Aplicar(true, cv, arqV, cl, arqL);
                // Counts how many writes reached the "placa" target, the one backed by flash,
                // across the whole run including the two calls just above.
                var gravouPlaca = luz.Conta(luz.AplicarPor, "placa");
                ok(conV.Manual && conV.Nivel == 65 && luz.Est["mem"].StartsWith("respirar:"),
                   "depois da confusao, com chave: ventoinha e memoria com a escolha de volta na hora");
                // The 65 ceiling leaves a few writes of headroom over the daily limit of 60 quoted
                // in the message.
                ok(gravouPlaca <= 65,
                   $"2000 trocas em segundos: a placa que grava na flash recebeu so {gravouPlaca} gravacoes (a protecao segura em 60 por dia)");
                // Moving the controller's clock 25 hours ahead and removing the gap between writes
                // lets one Ciclo call show the deferred board write going out once the day has
                // passed.
                cl.Agora = () => DateTime.UtcNow.AddHours(25);
                cl.EsperaEntreGravacoesMs = 0;
                cl.Ciclo();
                ok(luz.Est["placa"].StartsWith("respirar:"),
                   "passado o dia, a placa recebe sozinha a escolha que ficou esperando (" + luz.Est["placa"] + ")");
                ok(Hash(arqV) == hash0 && Hash(arqL) == hash1,
                   "2000 trocas e nenhuma escolha do cliente foi regravada");
                // Both controllers are disposed before the UI part, which builds its own separate
                // instances from the same files.
                cv.Dispose(); cl.Dispose();

                // --- 5. a tela de verdade ----------------------------------------------------
                sb.AppendLine("--- TELA Alt+M: cadeado sem chave, controles com chave");
                // Runs synchronously: TelaAjustes blocks on its thread's Join, so its checks land
                // in sb before the summary line is written.
                TelaAjustes(ok, sb, arqV, marca, arqL, orig);
            }
            catch (Exception ex) { ok(false, $"erro: {ex}"); }
            finally { try { Directory.Delete(dir, true); } catch { } }

            // The summary goes after the finally, so it is written even when an exception ended
            // the checks early.
            sb.AppendLine(falhas == 0 ? "TUDO OK" : $"{falhas} FALHA(S)");
            File.WriteAllText(relatorio, sb.ToString(), Encoding.UTF8);
            return falhas;
        }

        // A tela do Alt+M numa thread STA: clica em Ativar chave, confere que a tela fecha para dar
        // lugar a tela da chave e que os controles reais aparecem quando a chave existe.
        static void TelaAjustes(Action<bool, string> ok, StringBuilder sb, string arqV, string marca,
                                string arqL, string orig)
        {
            // WPF windows need an STA thread with its own dispatcher, so the whole screen test
            // lives on this new thread.
            var t = new System.Threading.Thread(() =>
            {
                // OnExplicitShutdown keeps the dispatcher running while test windows are opened
                // and closed; only app.Shutdown in the finally ends Run.
                var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
                // Queued before Run starts, so the async body runs on the dispatcher once the loop
                // is up, and each await gives the UI time to lay out and react.
                app.Dispatcher.BeginInvoke(new Action(async () =>
                {
                    try
                    {
                        // One started controller pair is shared by all three windows below and
                        // disposed at the end of this block.
                        var cvBlueprint = new ControleVentoinha(new TesteControleVentoinha.DriverFalso { TempAtual = 50 },
                                                                RecursosPagos.Ventoinha(true, arqV), arqV, marca);
                        cvBlueprint.Iniciar(0);
                        var clBlueprint = new ControleLuzes(new TesteControleLuzes.LuzFalsa(),
                                                            RecursosPagos.Luzes(true, arqL), arqL, orig);
                        clBlueprint.Iniciar(0);
                        // The window reads pago through a lambda on each check, so changing this
                        // local later simulates the key appearing or dropping while the screen is
                        // open.
                        bool pago = false, pediuAtivar = false;

                        var aj = new HudAjustes(new HudConfig(), () => { }, () => "admin", cvBlueprint,
                            new LuzesNaTela { Situacao = () => "ok", Controle = () => clBlueprint,
                                              Instalar = () => { } }, () => pago, () => { pediuAtivar = true; });
                        // Placed far off-screen, not activated and out of the taskbar, so the
                        // window renders without stealing focus from the machine running the test.
                        aj.Janela.WindowStartupLocation = WindowStartupLocation.Manual;
                        aj.Janela.Left = -20000; aj.Janela.ShowActivated = false; aj.Janela.ShowInTaskbar = false;
                        aj.Janela.Show();
                        await Task.Delay(1500);

                        // Checks the lock text and the absence of control labels by scanning every
                        // TextBlock in the logical tree.
                        string tela = Textos(aj.Janela);
                        ok(tela.Contains("O controle da ventoinha faz parte da versão paga") &&
                           tela.Contains("O controle das luzes RGB faz parte da versão paga"),
                           "sem chave: cadeado na ventoinha e nas luzes");
                        ok(!tela.Contains("Velocidade fixa") && !tela.Contains("Arco-íris"),
                           "sem chave: nenhum controle da ventoinha ou das luzes aparece");
                        Foto(aj, Path.Combine(Path.GetDirectoryName(Programa.Exe), "ajustes-sem-chave.png"));

                        // Controls are found by AutomationProperties.Name, and the click is raised
                        // as a bare MouseLeftButtonUp routed event on that element.
                        var btn1 = Achar(aj.Janela, "Ativar chave");
                        ok(btn1 != null, "sem chave: botao Ativar chave aparece");
                        if (btn1 != null)
                            btn1.RaiseEvent(new MouseButtonEventArgs(Mouse.PrimaryDevice, 0, MouseButton.Left)
                                            { RoutedEvent = UIElement.MouseLeftButtonUpEvent });
                        ok(pediuAtivar, "clicar em Ativar chave abre a ativacao");
                        // After the click the window gets 300 ms to close itself before Aberta is
                        // checked.
                        await Task.Delay(300);
                        ok(!aj.Aberta, "clicar em Ativar chave fecha o Alt+M (ele ficava na frente da tela da chave)");

                        // com chave de verdade
                        pago = true;
                        var aj2 = new HudAjustes(new HudConfig(), () => { }, () => "admin", cvBlueprint,
                            new LuzesNaTela { Situacao = () => "ok", Controle = () => clBlueprint,
                                              Instalar = () => { } }, () => pago, () => { });
                        aj2.Janela.WindowStartupLocation = WindowStartupLocation.Manual;
                        aj2.Janela.Left = -20000; aj2.Janela.ShowActivated = false; aj2.Janela.ShowInTaskbar = false;
                        aj2.Janela.Show();
                        await Task.Delay(1500);
                        // The lights section is shown explicitly and the layout forced so that
                        // IsVisible on the found control reflects the current state.
                        aj2.MostrarSecao("luzes");
                        aj2.Janela.UpdateLayout();
                        tela = Textos(aj2.Janela);
                        var velFixa = Achar(aj2.Janela, "Cor fixa");
                        ok(tela.Contains("Velocidade fixa") && velFixa != null && velFixa.IsVisible &&
                           !tela.Contains("faz parte da versão paga"),
                           "com chave: controles normais, sem cadeado");
                        pago = false;                                    // a chave cai com a tela aberta
                        // Waits 1600 ms with the window open so that it can pick up the changed
                        // pago value without any other trigger.
                        await Task.Delay(1600);
                        tela = Textos(aj2.Janela);
                        ok(tela.Contains("O controle das luzes RGB faz parte da versão paga"),
                           "chave caiu com a tela aberta: luzes viram cadeado sozinhas");
                        aj2.Janela.Close();

                        // chave cai enquanto a tela espera: o clique no automatico confere na hora
                        var hashAntes = Hash(arqV);
                        bool conferiu = false;
                        // The extra delegate stands for an on-the-spot key check: it records that
                        // it was called and answers false, while the () => true before it still
                        // says the key is present.
                        var aj3 = new HudAjustes(new HudConfig(), () => { }, () => "admin", cvBlueprint,
                            new LuzesNaTela { Situacao = () => "ok", Controle = () => clBlueprint,
                                              Instalar = () => { } }, () => true, () => { },
                            () => { conferiu = true; return false; });     // chave conferida: caiu
                        aj3.Janela.WindowStartupLocation = WindowStartupLocation.Manual;
                        aj3.Janela.Left = -20000; aj3.Janela.ShowActivated = false; aj3.Janela.ShowInTaskbar = false;
                        aj3.Janela.Show();
                        await Task.Delay(800);
                        var b3 = Achar(aj3.Janela, "Automático (o driver decide)");
                        if (b3 != null)
                            b3.RaiseEvent(new MouseButtonEventArgs(Mouse.PrimaryDevice, 0, MouseButton.Left)
                                          { RoutedEvent = UIElement.MouseLeftButtonUpEvent });
                        await Task.Delay(300);
                        // Passes only if the button was found, the on-the-spot check ran, and the
                        // fan config file was left byte-for-byte unchanged.
                        ok(b3 != null && conferiu && Hash(arqV) == hashAntes,
                           "chave saiu e a tela ainda nao sabia: o clique confere na hora e nao grava nada");
                        aj3.Janela.Close();

                        cvBlueprint.Dispose(); clBlueprint.Dispose();
                    }
                    catch (Exception e) { ok(false, "tela: " + e.Message); }
                    finally { app.Shutdown(); }
                }));
                // Blocks this thread in the dispatcher loop until the queued body calls Shutdown.
                app.Run();
            });
            t.SetApartmentState(System.Threading.ApartmentState.STA);
            t.Start();
            // A 60-second timeout turns a stuck UI thread into a failure instead of hanging Rodar.
            if (!t.Join(60000)) ok(false, "tela de ajustes nao terminou em 60 s");
        }

        // todo texto dos TextBlock da tela
        static string Textos(DependencyObject raiz)
        {
            // TextBlock texts are joined with line breaks, so a Contains check can match text from
            // any block but not across two blocks.
            var txt = new StringBuilder();
            Varrer(raiz, d =>
            {
                if (d is TextBlock tb) txt.Append(tb.Text).Append('\n');
            });
            return txt.ToString();
        }

        static UIElement Achar(DependencyObject raiz, string nome)
        {
            UIElement achado = null;
            Varrer(raiz, d =>
            {
                // Keeps the first match in depth-first order and ignores later elements with the
                // same name.
                if (achado == null && d is UIElement ue && AutomationProperties.GetName(ue) == nome) achado = ue;
            });
            return achado;
        }

        static void Varrer(DependencyObject d, Action<DependencyObject> f)
        {
            f(d);
            // Logical children can include plain strings and other non-DependencyObject content,
            // so OfType filters those out before recursing.
            foreach (var filho in System.Windows.LogicalTreeHelper.GetChildren(d).OfType<DependencyObject>())
                Varrer(filho, f);
        }

        // foto PNG da tela de ajustes (a Janela escondida no teste de bancada so vira bitmap assim)
        static void Foto(HudAjustes aj, string arquivo)
        {
            // Any rendering or file error is swallowed, so a missing screenshot never fails the
            // run.
            try
            {
                aj.MostrarSecao("ventoinha");
                aj.Janela.UpdateLayout();
                // The fan section is shown and laid out first so that ActualWidth and ActualHeight
                // hold real sizes for the bitmap.
                var alvo = aj.ConteudoParaFoto;
                // Adds 30 pixels of margin on every side; for example, a 400×300 content area
                // gives a 460×360 image with the content drawn at (30, 30).
                int w = (int)Math.Ceiling(alvo.ActualWidth) + 60, h = (int)Math.Ceiling(alvo.ActualHeight) + 60;
                var dv = new DrawingVisual();
                using (var dc = dv.RenderOpen())
                {
                    // A solid dark background is painted first so the transparent parts of the
                    // content do not come out empty in the PNG.
                    dc.DrawRectangle(new SolidColorBrush(Color.FromRgb(0x0B, 0x11, 0x20)), null, new System.Windows.Rect(0, 0, w, h));
                    dc.DrawRectangle(new VisualBrush(alvo), null, new System.Windows.Rect(30, 30, alvo.ActualWidth, alvo.ActualHeight));
                }
                // At 96 DPI one device-independent unit maps to one pixel, so w and h are both the
                // WPF size and the pixel size.
                var rtb = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
                rtb.Render(dv);
                var enc = new PngBitmapEncoder(); enc.Frames.Add(BitmapFrame.Create(rtb));
                using (var fs = File.Create(arquivo)) enc.Save(fs);
            }
            catch { }
        }
    }
}
