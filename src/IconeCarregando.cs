/*
 * Shows a small round, animated, always-on-top loading badge in the bottom-right corner of the
 * work area, and includes a self-test for it. The constructor parses the animated XAML and wraps
 * it in a circular border. It then builds the window and adds extended style bits once the native
 * handle exists. Mostrar shows the window and records the time, and Fechar closes it no sooner
 * than 1200 ms after that time. Testar runs its own Application to check visibility, placement,
 * style bits, focus and cleanup, writes a report file and returns the failure count.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Threading;
using System.Runtime.InteropServices;

namespace CydaZo
{
    public class IconeCarregando
    {
        // O icone inteiro: dois aneis girando em sentidos opostos em volta do raio.
        public const int Tamanho = 72;
        /// <summary>
        /// Gap in device-independent pixels between the badge and the right and bottom edges of the
        /// work area.
        /// </summary>
        public const int Margem = 24;

        /// <summary>
        /// The Grid is 180 by 180 and is scaled down by the Viewbox in the constructor. The outer
        /// ring turns clockwise every 1.6 s, the inner ring turns counter-clockwise every 2.4 s,
        /// and the glyph fades between full and 0.35 opacity.
        /// </summary>
        public const string XamlDoIcone =
            "<Grid xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' Width='180' Height='180'>" +
            "<Ellipse Stroke='#1022D3EE' StrokeThickness='1'/>" +
            "<Ellipse Stroke='#22D3EE' StrokeThickness='4' StrokeDashArray='16 40' StrokeDashCap='Round' RenderTransformOrigin='0.5,0.5' Margin='4'>"
            + "<Ellipse.RenderTransform><RotateTransform/></Ellipse.RenderTransform>"
            + "<Ellipse.Effect><DropShadowEffect Color='#22D3EE' BlurRadius='18' ShadowDepth='0'/></Ellipse.Effect>"
            + "<Ellipse.Triggers><EventTrigger RoutedEvent='Loaded'><BeginStoryboard><Storyboard RepeatBehavior='Forever'>"
            + "<DoubleAnimation Storyboard.TargetProperty='(UIElement.RenderTransform).(RotateTransform.Angle)' From='0' To='360' Duration='0:0:1.6'/>"
            + "</Storyboard></BeginStoryboard></EventTrigger></Ellipse.Triggers></Ellipse>"
            + "<Ellipse Stroke='#A855F7' StrokeThickness='3' StrokeDashArray='8 22' StrokeDashCap='Round' RenderTransformOrigin='0.5,0.5' Margin='28'>"
            + "<Ellipse.RenderTransform><RotateTransform/></Ellipse.RenderTransform>"
            + "<Ellipse.Effect><DropShadowEffect Color='#A855F7' BlurRadius='16' ShadowDepth='0'/></Ellipse.Effect>"
            + "<Ellipse.Triggers><EventTrigger RoutedEvent='Loaded'><BeginStoryboard><Storyboard RepeatBehavior='Forever'>"
            + "<DoubleAnimation Storyboard.TargetProperty='(UIElement.RenderTransform).(RotateTransform.Angle)' From='360' To='0' Duration='0:0:2.4'/>"
            + "</Storyboard></BeginStoryboard></EventTrigger></Ellipse.Triggers></Ellipse>"
            + "<TextBlock Text='&#xE945;' FontFamily='Segoe Fluent Icons, Segoe MDL2 Assets' FontSize='46' Foreground='White' HorizontalAlignment='Center' VerticalAlignment='Center'>"
            + "<TextBlock.Effect><DropShadowEffect Color='#22D3EE' BlurRadius='24' ShadowDepth='0'/></TextBlock.Effect>"
            + "<TextBlock.Triggers><EventTrigger RoutedEvent='Loaded'><BeginStoryboard><Storyboard RepeatBehavior='Forever' AutoReverse='True'>"
            + "<DoubleAnimation Storyboard.TargetProperty='Opacity' From='1' To='0.35' Duration='0:0:0.8'/>"
            + "</Storyboard></BeginStoryboard></EventTrigger></TextBlock.Triggers></TextBlock></Grid>";

        public readonly Window Janela;
        /// <summary>
        /// Starts at construction time and is reset by Mostrar, so Fechar measures from whichever
        /// of the two happened last.
        /// </summary>
        DateTime mostrado = DateTime.UtcNow;

        public IconeCarregando()
        {
            // Parse builds the tree together with its Loaded triggers, so the storyboards start by
            // themselves once the element is loaded into the window. The cast needs the root to be
            // a FrameworkElement, which the Grid is.
            var icone = (FrameworkElement)XamlReader.Parse(XamlDoIcone);              // animado (o Parse liga o Storyboard)
            // 72 minus 6 of margin on each side leaves 60, so the 180 grid is drawn at one third
            // of its size. The corner radius of half the size turns the border into a circle.
            var etiqueta = new Border
            {
                Width = Tamanho, Height = Tamanho, CornerRadius = new CornerRadius(Tamanho / 2.0),
                Background = new SolidColorBrush(Color.FromArgb(235, 4, 6, 11)),
                Child = new Viewbox { Margin = new Thickness(6), Child = icone },     // 180 em 60
            };
            var tela = SystemParameters.WorkArea;
            // Example: with a work area whose right edge is 1920 and bottom edge is 1040, Left =
            // 1920 - 72 - 24 = 1824 and Top = 1040 - 72 - 24 = 944.
            Janela = new Window
            {
                Title = "Mago Booster limpando",
                WindowStyle = WindowStyle.None, AllowsTransparency = true, Background = Brushes.Transparent,
                Topmost = true, ShowInTaskbar = false,
                ShowActivated = false, ResizeMode = ResizeMode.NoResize,
                Width = Tamanho, Height = Tamanho, Content = etiqueta,
                Left = tela.Right - Tamanho - Margem, Top = tela.Bottom - Tamanho - Margem,
            };
            // The native handle exists only from SourceInitialized onward, so the style bits
            // cannot be set earlier.
            Janela.SourceInitialized += (s, e) =>
            {
                var h = new WindowInteropHelper(Janela).Handle;
                // Index -20 selects the extended style. The new bits are OR'd into the current
                // value so the styles already set are kept.
                SetWindowLong(h, -20, GetWindowLong(h, -20) | 0x00000020 | 0x00080000 | 0x00000080 | 0x08000000);
            };
            CantoDaTela.ManterPorCima(Janela);
        }

        public void Mostrar() { Janela.Show(); mostrado = DateTime.UtcNow; }

        // Estilos estendidos ligados na janela do icone:
        //   0x08000000 NOACTIVATE  nao rouba o foco.
        //   0x00000020 TRANSPARENT os cliques passam por ela.
        //   0x00000080 TOOLWINDOW  nao aparece no Alt+Tab.
        //   0x00080000 LAYERED     janela em camada.
        [DllImport("user32.dll")] static extern int GetWindowLong(IntPtr h, int i);
        [DllImport("user32.dll")] static extern int SetWindowLong(IntPtr h, int i, int v);
        [DllImport("user32.dll")] static extern IntPtr GetForegroundWindow();
        /// <summary>
        /// Reads the live extended style from the native window, so it is only meaningful after the
        /// window has been shown.
        /// </summary>
        public int EstiloEstendido => GetWindowLong(new WindowInteropHelper(Janela).Handle, -20);

        public static int Testar(string relatorio)
        {
            var sb = new System.Text.StringBuilder();
            var falhas = 0;
            // Records each check as one report line and counts the failures.
            Action<bool, string> ok = (passou, t) => { sb.AppendLine((passou ? "ok     " : "FALHA  ") + t); if (!passou) falhas++; };
            // With explicit shutdown, closing the test windows does not end Run; only the Shutdown
            // in the finally block stops the loop.
            var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
            // The async lambda starts once Run pumps the dispatcher, and each await resumes on
            // that same UI thread.
            app.Dispatcher.BeginInvoke(new Action(async () =>
            {
                try
                {
                var fg = GetForegroundWindow();
                var icone = new IconeCarregando();
                icone.Mostrar();
                await System.Threading.Tasks.Task.Delay(300);
                var wa = SystemParameters.WorkArea;
                ok(icone.Janela.IsVisible && icone.Janela.Topmost, "aparece por cima de tudo");
                // Checks that the badge sits inside the work area and less than 200 from its right
                // and bottom edges.
                ok(icone.Janela.Left + Tamanho <= wa.Right && icone.Janela.Top + Tamanho <= wa.Bottom && icone.Janela.Left > wa.Right - 200 && icone.Janela.Top > wa.Bottom - 200,
                   "no canto de baixo, a direita, dentro da tela (" + icone.Janela.Left + ", " + icone.Janela.Top + ")");
                var estilo = icone.EstiloEstendido;
                ok((estilo & 0x08000000) != 0 && (estilo & 0x00000020) != 0 && (estilo & 0x00000080) != 0,
                   "nao pega foco, nao pega clique e nao aparece no Alt+Tab (0x" + estilo.ToString("X") + ")");
                // Compares the foreground window captured before the badge appeared with the one
                // after, to show that the badge never took activation.
                ok(GetForegroundWindow() == fg && !icone.Janela.IsActive, "a janela da frente continua a mesma (o jogo nao perde o teclado)");
                icone.Fechar();
                // About 300 ms have already passed, so this 1500 ms wait goes past the remaining
                // minimum of about 900 ms.
                await System.Threading.Tasks.Task.Delay(1500);
                ok(!icone.Janela.IsVisible, "fechou depois de ficar o tempo minimo");

                icone = new IconeCarregando();
                icone.Mostrar();
                icone.Fechar();
                await System.Threading.Tasks.Task.Delay(500);
                // Fechar was called right after Mostrar, so about 1200 ms remain and the window
                // must still be up at 500 ms; by 1700 ms it must be gone.
                ok(icone.Janela.IsVisible, "limpeza curta: ainda na tela meio segundo depois (nao pisca)");
                await System.Threading.Tasks.Task.Delay(1200);
                ok(!icone.Janela.IsVisible, "e some sozinha depois");

                var varias = new System.Collections.Generic.List<IconeCarregando>();
                for (int i = 0; i < 30; i++) { var c = new IconeCarregando(); c.Mostrar(); varias.Add(c); }
                foreach (var c in varias) c.Fechar();
                await System.Threading.Tasks.Task.Delay(1800);
                // An empty app.Windows shows that every closed badge left the application's window
                // list.
                ok(varias.All(x => !x.Janela.IsVisible) && app.Windows.Count == 0, "30 abertas e fechadas: nenhuma ficou para tras (" + app.Windows.Count + ")");
                }
                catch (Exception e) { falhas++; sb.AppendLine("ERRO: " + e); }
                finally { app.Shutdown(); }
            }));

            // Blocks until Shutdown, so the report below is written only after all checks have
            // finished.
            app.Run();
            sb.AppendLine("falhas: " + falhas);
            System.IO.File.WriteAllText(relatorio, sb.ToString(), System.Text.Encoding.UTF8);
            return falhas;
        }

        // Minimo de 1200 ms na tela pra dar tempo de ler
        // e nao piscar quando a limpeza acaba rapido.
        public void Fechar(Action depois = null)
        {
            // The callback runs only after the window has closed.
            Action fim = () => { Janela.Close(); depois?.Invoke(); };
            // Example: Fechar called 300 ms after showing gives 1200 - 300 = 900, so a timer
            // closes the window later; called 1500 ms after gives -300, so it closes at once.
            var falta = (int)(1200 - (DateTime.UtcNow - mostrado).TotalMilliseconds);
            if (falta <= 0) { fim(); return; }
            var t = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(falta) };
            // The timer is stopped on its first tick so the close runs only once.
            t.Tick += (s, e) => { t.Stop(); fim(); };
            t.Start();
        }
    }
}
