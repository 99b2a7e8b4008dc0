using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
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
    /// <summary>
    /// Teste da renovacao pelo Pix: pedidos, ida e volta com o servidor, o pagamento
    /// caindo sozinho, o Pix expirando e o caminho da chave de revendedor.
    /// </summary>
    public static class TesteRenovarPix
    {
        /// <summary>
        /// POINT and these user32 imports let the close-button check move the real cursor, press
        /// and release the left button, then put the cursor back; LEFTDOWN and LEFTUP are the press
        /// and release flags passed to mouse_event.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)] struct POINT { public int X, Y; }
        [DllImport("user32.dll")] static extern bool SetCursorPos(int x, int y);
        [DllImport("user32.dll")] static extern bool GetCursorPos(out POINT p);
        [DllImport("user32.dll")] static extern void mouse_event(int flags, int dx, int dy, int dados, IntPtr extra);
        const int LEFTDOWN = 0x2, LEFTUP = 0x4;

        /// <summary>
        /// relatorio is the report file and fotos the screenshot folder; returns 0 only when no
        /// check failed, and 1 otherwise or when MAGO_PASTA_DADOS is unset. It blocks inside
        /// app.Run until the queued work calls Shutdown.
        /// </summary>
        public static int Rodar(string relatorio, string fotos)
        {
            var sb = new StringBuilder();
            int falhas = 0, total = 0;
            // Each call counts one check, writes an "ok" or "FALHA" line and tallies failures; the
            // two counters become the report's closing lines.
            Action<bool, string> ok = (c, t) => { total++; sb.AppendLine((c ? "ok     " : "FALHA  ") + t); if (!c) falhas++; };
            // Without the variable the run stops before touching any folder and writes a report
            // with one failure, so it still reads as failed.
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("MAGO_PASTA_DADOS")))
            {
                File.WriteAllText(relatorio, "FALTA MAGO_PASTA_DADOS\nfalhas: 1\n", Encoding.UTF8);
                return 1;
            }
            Directory.CreateDirectory(Sistema.PastaDados);
            Directory.CreateDirectory(fotos);
            var apiUrl = Path.Combine(Sistema.PastaDados, "api-url.txt");
            // Points the code under test at port 59997; the next checks expect RenovacaoPix.Url to
            // be this base plus "/renovar".
            File.WriteAllText(apiUrl, "http://127.0.0.1:59997/api/mago");

            // OnExplicitShutdown keeps the application running while windows open and close one
            // after another; only app.Shutdown in the finally block ends Run.
            var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
            // The checks are queued on the dispatcher so they run inside the message loop that
            // app.Run starts; each await hands control back to the loop so windows can lay out and
            // react.
            app.Dispatcher.BeginInvoke(new Action(async () =>
            {
                try
                {
                    sb.AppendLine("--- LEVE: conversa com o servidor");
                    ok(RenovacaoPix.Url == "http://127.0.0.1:59997/api/mago/renovar", "endereco da renovacao sai do endereco da licenca: " + RenovacaoPix.Url);
                    bool pasta;
                    var planos = RenovacaoPix.Planos(out pasta);
                    // Expected: three plans, the first at 1990 cents, the third named "1 ano", and
                    // pasta returned true.
                    ok(planos != null && planos.Count == 3 && pasta && planos[0].ValorCentavos == 1990 && planos[2].Nome == "1 ano",
                        "3 planos com preco (" + (planos == null ? "nulo" : string.Join(", ", planos.Select(p => p.Nome + " " + RenovacaoPix.Reais(p.ValorCentavos)))) + ")");
                    var pedido = RenovacaoPix.Criar("MAGO-AAAA-BBBB-CCCC", "3m");
                    // The "3m" order must cost 4790 cents and carry a copy-and-paste code starting
                    // "000201" plus a base64 QR longer than 20 characters.
                    ok(pedido.Resultado == "ok" && pedido.ValorCentavos == 4790 && pedido.CopiaCola.StartsWith("000201") && pedido.QrBase64.Length > 20,
                        "Pix criado: " + RenovacaoPix.Reais(pedido.ValorCentavos) + ", copia e cola e QR");
                    ok(RenovacaoPix.Criar("MAGO-REVE-BBBB-CCCC", "1m").Resultado == "com_revendedor", "chave de revendedor: o servidor recusa");
                    ok(RenovacaoPix.Recado("com_revendedor").Contains("revendedor") && RenovacaoPix.Recado("qualquer").Length > 10, "cada recusa tem recado em portugues");
                    // Reais writes cents as reais with a comma: 14790 gives "R$ 147,90".
                    ok(RenovacaoPix.Reais(14790) == "R$ 147,90" && RenovacaoPix.Reais(1990) == "R$ 19,90", "valor com virgula: R$ 147,90");

                    sb.AppendLine("--- MEDIO: a janela, clicando");
                    // Placed at Left -20000 with ShowActivated false so the window lays out and
                    // renders without taking focus; the other windows use the same setup except
                    // the real-click case.
                    var j = new JanelaPix("MAGO-AAAA-BBBB-CCCC", null);
                    j.Janela.WindowStartupLocation = WindowStartupLocation.Manual;
                    j.Janela.Left = -20000;
                    j.Janela.ShowActivated = false;
                    j.Janela.Show();
                    await j.MostrarPlanos();
                    // Plan buttons are Border elements whose automation name starts with "Plano ",
                    // the same filter the later cases use.
                    var botoes = Achar<Border>(j.Janela).Where(b => AutomationProperties.GetName(b).StartsWith("Plano ")).ToList();
                    ok(botoes.Count == 3, "3 botoes de plano na janela");
                    Foto(j.Janela, Path.Combine(fotos, "pix-1-planos.png"));
                    // Clicar raises only MouseLeftButtonUp, so the plan Border must react to that
                    // event for an order to start.
                    Clicar(botoes[0]);
                    // Polls up to 40 times at 100 ms, about 4 s, until UltimoTitulo is set, then
                    // expects the 1-month plan at R$ 19,90.
                    for (int i = 0; i < 40 && j.UltimoTitulo == ""; i++) await Task.Delay(100);
                    ok(j.UltimoTitulo == "1 m\u00eas · R$ 19,90", "clicou no plano de 1 mes: Pix de R$ 19,90 na tela (" + j.UltimoTitulo + ")");
                    ok(Achar<Image>(j.Janela).Any(im => im.Source != null), "QR code na tela");
                    ok(Achar<TextBox>(j.Janela).Any(t => t.Text.StartsWith("000201")), "copia e cola na tela");
                    Foto(j.Janela, Path.Combine(fotos, "pix-2-qr.png"));
                    // Waits up to 200 x 100 ms, about 20 s, for Renovou to turn true without any
                    // further click.
                    for (int i = 0; i < 200 && !j.Renovou; i++) await Task.Delay(100);
                    ok(j.Renovou, "pagamento caiu: a janela mostra renovado sozinha");
                    ok(Achar<TextBlock>(j.Janela).Any(t => (t.Text ?? "").StartsWith("Pagamento recebido")), "recado de pagamento recebido");
                    Foto(j.Janela, Path.Combine(fotos, "pix-3-renovado.png"));
                    j.Janela.Close();

                    // Pix que expira: a volta aos planos aparece com o recado.
                    var j2 = new JanelaPix("MAGO-AAAA-BBBB-CCCC", null);
                    // Replacing ConsultarEstado with a function that always answers "expirado"
                    // makes the window see the Pix expire without asking the server.
                    j2.ConsultarEstado = id => "expirado";
                    j2.Janela.WindowStartupLocation = WindowStartupLocation.Manual;
                    j2.Janela.Left = -20000;
                    j2.Janela.ShowActivated = false;
                    j2.Janela.Show();
                    await j2.MostrarPlanos();
                    Clicar(Achar<Border>(j2.Janela).First(b => AutomationProperties.GetName(b).StartsWith("Plano ")));
                    for (int i = 0; i < 100 && !j2.Status.Contains("expirou"); i++) await Task.Delay(100);
                    ok(j2.Status.Contains("expirou") && !j2.Renovou, "Pix expirou: volta aos planos e avisa (" + j2.Status + ")");
                    j2.Janela.Close();

                    // Chave de revendedor: o servidor recusa, e a janela explica.
                    var j3 = new JanelaPix("MAGO-REVE-BBBB-CCCC", null);
                    j3.Janela.WindowStartupLocation = WindowStartupLocation.Manual;
                    j3.Janela.Left = -20000;
                    j3.Janela.ShowActivated = false;
                    j3.Janela.Show();
                    await j3.MostrarPlanos();
                    Clicar(Achar<Border>(j3.Janela).First(b => AutomationProperties.GetName(b).StartsWith("Plano ")));
                    for (int i = 0; i < 50 && !j3.Status.Contains("revendedor"); i++) await Task.Delay(100);
                    ok(j3.Status.Contains("revendedor"), "chave de revendedor que chegou aqui: explica que renova com o revendedor");
                    j3.Janela.Close();

                    // Clique de mouse de verdade: posiciona em cima do X e clica para
                    // valer (SetCursorPos + mouse_event): tem que fechar de verdade.
                    var j4 = new JanelaPix("MAGO-AAAA-BBBB-CCCC", null);
                    // fechou is set only by the Closed event, so the check shows the real click
                    // reached the window's close path.
                    bool fechou = false;
                    j4.Janela.Closed += (s, e) => fechou = true;
                    j4.Janela.WindowStartupLocation = WindowStartupLocation.Manual;
                    // This window is on screen and Topmost because SetCursorPos and mouse_event
                    // act on whatever lies at those screen coordinates.
                    j4.Janela.Left = 200; j4.Janela.Top = 150;
                    j4.Janela.Topmost = true;
                    j4.Janela.Show();
                    j4.Janela.Activate();
                    await j4.MostrarPlanos();
                    await Task.Delay(400);
                    var x = j4.BotaoFechar;
                    // PointToScreen turns the button's centre into screen pixels; the int casts
                    // below drop the fraction.
                    var centro = x.PointToScreen(new System.Windows.Point(x.ActualWidth / 2, x.ActualHeight / 2));
                    POINT antes;
                    // The cursor position is saved first and restored after the wait, whether or
                    // not the window closed.
                    GetCursorPos(out antes);
                    SetCursorPos((int)centro.X, (int)centro.Y);
                    await Task.Delay(150);
                    mouse_event(LEFTDOWN, 0, 0, 0, IntPtr.Zero);
                    await Task.Delay(80);
                    mouse_event(LEFTUP, 0, 0, 0, IntPtr.Zero);
                    for (int i = 0; i < 20 && !fechou; i++) await Task.Delay(100);
                    SetCursorPos(antes.X, antes.Y);
                    ok(fechou, "clique de mouse de verdade no X fecha a janela");
                    // A window the click failed to close is closed here so it does not stay open.
                    if (!fechou) j4.Janela.Close();

                    // Servidor fora do ar: aviso, sem travar, e a janela continua viva.
                    File.WriteAllText(apiUrl, "http://127.0.0.1:59996/api/mago");
                    var j5 = new JanelaPix("MAGO-AAAA-BBBB-CCCC", null);
                    j5.Janela.WindowStartupLocation = WindowStartupLocation.Manual;
                    j5.Janela.Left = -20000;
                    j5.Janela.ShowActivated = false;
                    j5.Janela.Show();
                    await j5.MostrarPlanos();
                    ok(j5.Status.Contains("internet"), "servidor fora do ar: avisa sem travar (" + j5.Status + ")");
                    j5.Janela.Close();
                    File.WriteAllText(apiUrl, "http://127.0.0.1:59997/api/mago");

                    sb.AppendLine("--- PESADO");
                    var sw = Stopwatch.StartNew();
                    int criados = 0;
                    for (int n = 0; n < 100; n++)
                        if (RenovacaoPix.Criar("MAGO-AAAA-BBBB-CCCC", new[] { "1m", "3m", "12m" }[n % 3]).Resultado == "ok") criados++;
                    ok(criados == 100, "100 Pix seguidos: " + criados + " ok (" + sw.ElapsedMilliseconds + " ms)");
                    int abriram = 0;
                    // Fifteen open/close cycles; a cycle counts only when exactly three plan
                    // buttons appear.
                    for (int n = 0; n < 15; n++)
                    {
                        var jw = new JanelaPix("MAGO-AAAA-BBBB-CCCC", null);
                        jw.Janela.WindowStartupLocation = WindowStartupLocation.Manual;
                        jw.Janela.Left = -20000;
                        jw.Janela.ShowActivated = false;
                        jw.Janela.Show();
                        await jw.MostrarPlanos();
                        if (Achar<Border>(jw.Janela).Count(b => AutomationProperties.GetName(b).StartsWith("Plano ")) == 3) abriram++;
                        jw.Janela.Close();
                    }
                    ok(abriram == 15, "abrir e fechar a janela 15 vezes: " + abriram + " certas");
                }
                catch (Exception e) { ok(false, "excecao: " + e); }
                finally
                {
                    // The finally block always removes api-url.txt, writes the totals and the
                    // report with a UTF-8 byte order mark, and shuts the app down so app.Run
                    // returns and Rodar can give its exit code.
                    try { File.Delete(apiUrl); } catch { }
                    sb.AppendLine("checagens: " + total);
                    sb.AppendLine("falhas: " + falhas);
                    File.WriteAllText(relatorio, sb.ToString(), new UTF8Encoding(true));
                    app.Shutdown();
                }
            }));
            app.Run();
            return falhas == 0 ? 0 : 1;
        }

        /// <summary>
        /// Breadth-first walk of the logical tree from raiz, collecting every node of type T, raiz
        /// included; children that are not DependencyObject, such as plain strings, are skipped,
        /// and elements that exist only in the visual tree are not reached.
        /// </summary>
        static List<T> Achar<T>(DependencyObject raiz) where T : DependencyObject
        {
            var lista = new List<T>();
            var fila = new System.Collections.Generic.Queue<DependencyObject>();
            fila.Enqueue(raiz);
            while (fila.Count > 0)
            {
                var no = fila.Dequeue();
                if (no is T t) lista.Add(t);
                foreach (var filho in LogicalTreeHelper.GetChildren(no).OfType<DependencyObject>()) fila.Enqueue(filho);
            }
            return lista;
        }

        static void Clicar(UIElement el)
        {
            // The event uses timestamp 0 and the primary mouse; no down event is raised, so
            // handlers listening only for MouseLeftButtonDown do not run.
            el.RaiseEvent(new MouseButtonEventArgs(Mouse.PrimaryDevice, 0, MouseButton.Left) { RoutedEvent = UIElement.MouseLeftButtonUpEvent });
        }

        /// <summary>
        /// Saves the window's content, without its frame, as a PNG; any error, including Content
        /// not being a FrameworkElement, is swallowed so a screenshot never fails a check.
        /// </summary>
        static void Foto(Window janela, string arquivo)
        {
            try
            {
                janela.UpdateLayout();
                var conteudo = (FrameworkElement)janela.Content;
                int w = (int)Math.Ceiling(conteudo.ActualWidth) + 28;
                int h = (int)Math.Ceiling(conteudo.ActualHeight) + 28;
                // At 96 DPI one layout unit is one pixel: content 400.3 wide gives 401 + 28 = 429
                // pixels.
                var render = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
                var visual = new DrawingVisual();
                using (var dc = visual.RenderOpen())
                {
                    dc.DrawRectangle(new SolidColorBrush(Color.FromRgb(0x28, 0x2c, 0x34)), null, new Rect(0, 0, w, h));
                }
                // The dark rectangle is rendered first and the content over it in the same bitmap,
                // so areas the content leaves transparent show the background.
                render.Render(visual);
                render.Render(conteudo);
                var png = new PngBitmapEncoder();
                png.Frames.Add(BitmapFrame.Create(render));
                using (var f = File.Create(arquivo)) png.Save(f);
            }
            catch { }
        }
    }
}
