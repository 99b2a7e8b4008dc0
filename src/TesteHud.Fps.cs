/*
 * Runs an end-to-end check of the frame-rate meter, writing one ok/FALHA line per check to a UTF-8
 * report and returning the failure count. Fps creates a WPF Application, queues one async sequence
 * on its dispatcher, and blocks in app.Run until that sequence calls Shutdown, so every await
 * resumes on the UI thread. The sequence animates its own window and reads it through an
 * FpsMedidor. It then starts Programa.Exe as a second drawing process, shows a HudJanela, toggles
 * a test startup task, and opens and closes the event session twenty times. JanelaAnimada is a
 * standalone animated window that ends its own Application after a given number of seconds.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Threading.Tasks;
using System.Linq;

namespace CydaZo
{
    public static partial class TesteHud
    {
        /// <summary>
        /// ok appends a line prefixed "ok" or "FALHA" and counts each false condition; falhas is
        /// the return value, so 0 means no check failed.
        /// </summary>
        public static int Fps(string relatorio, int segundos)
        { var sb = new System.Text.StringBuilder(); int falhas = 0; Action<bool,string> ok = (c,t)=>{ sb.AppendLine((c?"ok     ":"FALHA  ")+t); if(!c) falhas++; };
            // Without administrator rights, the report holds only a notice and one failure, and no
            // window is created.
            if (!Sistema.EhAdmin())
            { System.IO.File.WriteAllText(relatorio, "PRECISA DE ADMINISTRADOR\nfalhas: 1\n", System.Text.Encoding.UTF8); return 1; }
            // OnExplicitShutdown keeps app.Run going when the test window is closed midway; only
            // the Shutdown call at the end of the sequence stops it.
            var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
            // BeginInvoke queues the sequence before Run starts the message loop, so it begins
            // once the loop is up; the lambda returns at its first await and later resumes on this
            // dispatcher.
            app.Dispatcher.BeginInvoke(new Action(async () =>
            {
                try
                {
                // janela de animacao constante
                var bloco = new Rectangle { Width = 50, Height = 50, Fill = Brushes.DeepSkyBlue };
                var canvas = new Canvas { Background = Brushes.Black };
                canvas.Children.Add(bloco);
                var j = new Window
                {
                    Title = "Mago Booster teste de FPS", Width = 260, Height = 170,
                    Content = canvas, Topmost = true, ShowActivated = false,
                    WindowStartupLocation = WindowStartupLocation.Manual,
                    Left = SystemParameters.PrimaryScreenWidth - 290, Top = SystemParameters.PrimaryScreenHeight - 240
                };
                double ang = 0;
                // Each Rendering callback advances the angle by 0.08 rad and moves the square
                // around an ellipse of radii 80 and 40 centred at (100, 50), so every frame
                // differs; about 78 frames make one lap.
                EventHandler mover = (o, e) =>
                {
                    ang += 0.08;
                    Canvas.SetLeft(bloco, 100 + 80 * Math.Cos(ang));
                    Canvas.SetTop(bloco, 50 + 40 * Math.Sin(ang));
                };
                CompositionTarget.Rendering += mover;
                j.Show();
                var medidor = new FpsMedidor();
                // Ler can only return data after Iniciar succeeds; Erro is appended so that a
                // refusal shows its reason.
                ok(medidor.Iniciar(), "sessao de eventos do Windows abriu " + medidor.Erro);
                int pid = Process.GetCurrentProcess().Id;
                var fpsMedidos = new List<double>();
                for (int s = 0; s < segundos; s++)
                {
                    await Task.Delay(1000);
                    // Ler gives the rate for one process id, while QuadrosNoUltimoSegundo maps
                    // process ids to frame counts; the four busiest are named through NomeProcesso
                    // for the diagnostic line.
                    bool leu = medidor.Ler(pid, out double fps, out double quadroMs, out double low1);
                    var quadros = medidor.QuadrosNoUltimoSegundo();
                    var topo = quadros.OrderByDescending(x => x.Value).Take(4).Select(x => NomeProcesso(x.Key) + "=" + x.Value);
                    sb.AppendLine(string.Format("  {0,2}s  janela de teste: {1}  |  eventos {2}  |  mais ativos: {3}",
                        s + 1, leu ? fps.ToString("0.0") + " fps, " + quadroMs.ToString("0.00") + " ms, 1% low " + low1.ToString("0") : "sem leitura", medidor.Eventos, string.Join(", ", topo)));
                    if (leu && s >= 2) fpsMedidos.Add(fps);          //a 1a leitura ja vem zerada; ignorar os 2 primeiros segundos
                }
                sb.AppendLine("  unidade do horario dos eventos: " + medidor.UnidadeDoHorario);
                // Confronto com a taxa do monitor
                int hz = Frequencia();
                // With no kept readings the average is set to 0, which fails the next check
                // instead of letting Average throw on an empty list.
                double media = fpsMedidos.Count > 0 ? fpsMedidos.Average() : 0;
                // Readings count only from the third second on, so with segundos = 10 at most 8
                // exist and at least 6 are required, and their average must exceed 20 fps.
                ok(fpsMedidos.Count >= segundos - 4 && media > 20, "janela animada medida: media " + media.ToString("0.0") + " fps em " + fpsMedidos.Count + " leituras (monitor " + hz + " Hz)");
                // Frequencia returns 0 when the rate can't be read, which skips this ceiling; at
                // 60 Hz the allowed maximum is 60 × 1.1 + 2 = 68 fps.
                ok(hz <= 0 || media <= hz * 1.1 + 2, "nao passa da taxa do monitor");
                // fechar a janela tem que zerar o FPS
                CompositionTarget.Rendering -= mover;
                j.Close();
                await Task.Delay(4500);
                bool leu2 = medidor.Ler(pid, out double fps2, out double quadro2, out double low2);
                medidor.QuadrosNoUltimoSegundo().TryGetValue(pid, out int quadros2);
                double segSemDesenhar = medidor.SegundosDesdeUltimo(pid);
                sb.AppendLine("  depois de fechar a janela: ultimo quadro deste processo ha " + segSemDesenhar.ToString("0.0") + " s" +
                    ", quadros no ultimo segundo " + quadros2 + ", leitura " + (leu2 ? fps2.ToString("0.0") + " fps" : "nenhuma"));
                // Passes when no reading remains, or when a reading remains but this process's
                // last frame is under 3 s old, meaning something else in it still draws.
                ok(!leu2 || segSemDesenhar < 3, "janela fechada: para de medir, ou o processo ainda desenha (ver diagnostico acima)");

                // OUTRO PROCESSO desenhando tem que ser lido tambem
                var outro = new ProcessStartInfo(Programa.Exe, "--janela-fps 6") { UseShellExecute = false };
                var pOutro = Process.Start(outro);
                await Task.Delay(4000);
                bool leuOutro = medidor.Ler(pOutro.Id, out double fpsOutro, out double quadroOutro, out double low1Outro);
                ok(leuOutro && fpsOutro > 20, "outro processo desenhando: " + (leuOutro ? fpsOutro.ToString("0.0") + " fps, 1% low " + low1Outro.ToString("0") : "sem leitura"));
                pOutro.WaitForExit(10000);
                // e PARA de contar quando fecha
                var semDono = Stopwatch.StartNew();
                while (medidor.Ler(pOutro.Id, out fpsOutro, out quadroOutro, out low1Outro) && semDono.Elapsed.TotalSeconds < 12)
                    await Task.Delay(200);
                double sumiu = semDono.Elapsed.TotalSeconds;
                ok(sumiu <= 6.5, "outro processo fechou: o FPS dele sumiu em " + sumiu.ToString("0.0") + " s (limite 6,5 s)");
                medidor.Dispose();

                // HUD como administrador mostrando o FPS de outro processo
                var cfgFps = new HudConfig { Itens = new List<string> { "fps", "quadro", "low1", "cpu" } };
                var hudFps = new HudJanela(cfgFps);
                var jogo = new ProcessStartInfo(Programa.Exe, "--janela-fps 9") { UseShellExecute = false };
                var pJogo = Process.Start(jogo);
                await Task.Delay(1500);
                hudFps.Mostrar();
                await Task.Delay(5000);
                string fpsTela = hudFps.TextoNaTela("fps");
                // The HUD must report state "ok" and show a number over 20 in its fps slot; the
                // helper process starts 1.5 s before the HUD appears, and the HUD then gets 5 s.
                ok(hudFps.EstadoFps == "ok" && double.TryParse(fpsTela, out double fpsNum) && fpsNum > 20,
                    "HUD como administrador mostra FPS: " + fpsTela + " | " + hudFps.TextoNaTela("quadro") + " | 1% low " + hudFps.TextoNaTela("low1") + " (estado " + hudFps.EstadoFps + ")");
                hudFps.Dispose();
                // Waiting for the helper to end is best effort; any error is ignored.
                try { pJogo.WaitForExit(8000); } catch { }

                // Inicio automatico com uma tarefa de teste
                Environment.SetEnvironmentVariable("MAGO_NOME_INICIO", "Mago Booster TESTE");
                string liga = InicioAutomatico.Ligar();
                Sistema.Rodar("schtasks.exe", "/query /tn \"Mago Booster TESTE\" /xml", out string xml, null, null);
                ok(InicioAutomatico.TemTarefa() && !InicioAutomatico.TemRun() && xml.Contains("HighestAvailable") && xml.Contains("--bandeja") && xml.Contains("PT0S"),
                    "tarefa de inicio criada: elevada, com --bandeja e sem limite de tempo (" + liga + ")");
                string desliga = InicioAutomatico.Desligar();
                ok(!InicioAutomatico.TemTarefa() && !InicioAutomatico.TemRun(), "tarefa de teste apagada (" + desliga + ")");

                // abrir e fechar a sessao de eventos varias vezes nao pode deixar sessao sobrando
                for (int i = 0; i < 20; i++)
                {
                    var m = new FpsMedidor();
                    bool abriu = m.Iniciar();
                    await Task.Delay(60);
                    m.Dispose();
                    if (!abriu) { ok(false, "abrir e fechar numero " + (i + 1) + ": " + m.Erro); break; }
                }
                // logman query -ets lists running event trace sessions; any entry still containing
                // CydaZoFps fails the check.
                Sistema.Rodar("logman.exe", "query -ets", out string sessoes, null, null);
                ok(!sessoes.Contains("CydaZoFps"), "20 vezes abre e fecha: nenhuma sessao de eventos sobrando");
            }
            catch (Exception ex) { falhas++; sb.AppendLine("ERRO: " + ex); }
            app.Shutdown();
            }));
            app.Run();
            // Run returns only after Shutdown, so the report is written once the sequence has
            // ended.
            sb.AppendLine("falhas: " + falhas);
            System.IO.File.WriteAllText(relatorio, sb.ToString(), System.Text.Encoding.UTF8);
            return falhas;
        }

        /// <summary>Janela animada que desenha sem parar por alguns segundos e depois fecha o programa.</summary>
        public static int JanelaAnimada(int segundos)
        {
            var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
            var bloco = new Rectangle { Width = 40, Height = 40, Fill = Brushes.Orange };
            var canvas = new Canvas { Background = Brushes.Black };
            canvas.Children.Add(bloco);
            var j = new Window
            {
                Title = "Mago Booster teste de FPS 2", Width = 220, Height = 150,
                Content = canvas, Topmost = true,
                WindowStartupLocation = WindowStartupLocation.Manual,
                Left = SystemParameters.PrimaryScreenWidth - 540, Top = SystemParameters.PrimaryScreenHeight - 240
            };
            double ang = 0;
            // The square moves 0.1 rad per rendered frame around an ellipse of radii 70 and 35, so
            // every frame differs.
            CompositionTarget.Rendering += (o, e) =>
            {
                ang += 0.1;
                Canvas.SetLeft(bloco, 90 + 70 * Math.Cos(ang));
                Canvas.SetTop(bloco, 45 + 35 * Math.Sin(ang));
            };
            // The timer's Tick calls Shutdown, which ends Run; the method always returns 0.
            var fim = new DispatcherTimer { Interval = TimeSpan.FromSeconds(segundos) };
            fim.Tick += (o, e) => app.Shutdown();
            // Starting the timer on Loaded counts segundos from when the window is loaded;
            // Activate brings it to the foreground, unlike the first test window, which is shown
            // without activation.
            j.Loaded += (o, e) => { j.Activate(); fim.Start(); };
            j.Show();
            app.Run();
            return 0;
        }
    }
}
