using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Media;
using System.Runtime.InteropServices;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace CydaZo
{
    // La cuenta atras y el resultado en GRANDE, en una ventana por encima de todo.
    public class AvisoNaTela
    {
        /// <summary>
        /// Public so callers can reach the window itself; the constructor hands it to
        /// CantoDaTela.ManterPorCima, and Abrir and Esconder show and hide it.
        /// </summary>
        public readonly Window Janela;
        private readonly TextBlock titulo;
        private readonly TextBlock texto;
        private readonly TextBlock centroNumero;
        private readonly TextBlock contagem;
        private readonly TextBlock pct;
        private readonly FrameworkElement raio;
        private readonly FrameworkElement centro;
        private readonly FrameworkElement barraCaixa;
        private readonly FrameworkElement rodape;
        private readonly Border barra;
        private readonly DispatcherTimer fechar;
        /// <summary>
        /// Generation counter bumped by every Abrir and Esconder, so a fade-out hides the window
        /// only if no later call came first. Example: Esconder sets it to 5, then Abrir runs within
        /// 350 ms and sets it to 6, so the fade's Completed sees 5 != 6 and leaves the window
        /// shown.
        /// </summary>
        private int geracaoFade;
        /// <summary>
        /// Title brush used in place of the given colour when that colour equals
        /// TesteFpsFluxo.Ciano.
        /// </summary>
        private static readonly Brush Claro = new SolidColorBrush(Color.FromRgb(232, 236, 246));

        [DllImport("user32.dll", EntryPoint = "GetWindowLong")]
        private static extern int GetWindowLong(IntPtr h, int i);
        [DllImport("user32.dll", EntryPoint = "SetWindowLong")]
        private static extern int SetWindowLong(IntPtr h, int i, int v);

        public string Titulo { get { return titulo.Text; } }
        public string Texto { get { return texto.Text; } }
        /// <summary>
        /// Empty whenever the centre block is collapsed, which Preencher does when no number is
        /// given, so stale text in centroNumero is never reported.
        /// </summary>
        public string Numero { get { return centro.Visibility == Visibility.Visible ? centroNumero.Text : ""; } }
        public bool BarraVisivel { get { return barraCaixa.Visibility == Visibility.Visible; } }

        public AvisoNaTela()
        {
            FrameworkElement raiz;
            // The XAML comes from an embedded resource, and every name looked up below must exist
            // in it with the cast type, or the constructor throws.
            using (var el = typeof(AvisoNaTela).Assembly.GetManifestResourceStream("TesteFps.xaml"))
                raiz = (FrameworkElement)XamlReader.Load(el);
            Func<string, object> nomear = n => raiz.FindName(n);
            titulo = (TextBlock)nomear("Titulo");
            texto = (TextBlock)nomear("Texto");
            centroNumero = (TextBlock)nomear("CentroNumero");
            contagem = (TextBlock)nomear("Contagem");
            pct = (TextBlock)nomear("Pct");
            raio = (FrameworkElement)nomear("Raio");
            centro = (FrameworkElement)nomear("Centro");
            barraCaixa = (FrameworkElement)nomear("BarraCaixa");
            rodape = (FrameworkElement)nomear("Rodape");
            barra = (Border)nomear("Barra");
            Janela = JanelaPorCima("Mago Booster teste de FPS", raiz);
            // The window sizes to its content, so each size change from new text re-runs
            // Posicionar to place it again.
            Janela.SizeChanged += (s, a) => Posicionar();
            CantoDaTela.ManterPorCima(Janela);
            fechar = new DispatcherTimer();
            // One-shot: the tick stops the timer before fading out, so a close scheduled by Abrir
            // fires once.
            fechar.Tick += (s, a) => { fechar.Stop(); Esconder(); };
        }

        // Janela por cima de tudo que nao pega clique, nao rouba o foco e fica fora da barra de
        // tarefas (o recado do Alt+B e o HUD).
        internal static Window JanelaPorCima(string titulo, object conteudo)
        {
            // Starts far off screen at -10000 until Posicionar places it, so nothing flashes at a
            // default spot.
            Window janela = new Window
            {
                Title = titulo, WindowStyle = WindowStyle.None, AllowsTransparency = true,
                Background = Brushes.Transparent, Topmost = true, ShowInTaskbar = false, ShowActivated = false,
                ResizeMode = ResizeMode.NoResize, SizeToContent = SizeToContent.WidthAndHeight, Focusable = false,
                IsHitTestVisible = false, WindowStartupLocation = WindowStartupLocation.Manual, Left = -10000, Top = -10000,
                Content = conteudo
            };
            // The native handle exists only from SourceInitialized on, so the style change has to
            // wait for this event.
            janela.SourceInitialized += (s, a) =>
            {
                IntPtr h = new WindowInteropHelper(janela).Handle;
                // Reads the extended style (index -20) and ORs in four extra bits, keeping the
                // bits already set.
                SetWindowLong(h, -20, GetWindowLong(h, -20) | 0x20 | 0x80000 | 0x80 | 0x08000000);
            };
            return janela;
        }

        public void Medindo(string t, string corpo, double fracao, string restante)
        {
            Preencher(t, corpo, TesteFpsFluxo.Ciano, null);
            barraCaixa.Visibility = Visibility.Visible;
            rodape.Visibility = Visibility.Visible;
            contagem.Text = restante ?? "";
            // Clamped to 0..1, so 1.3 shows "100%" and -0.2 shows "0%".
            fracao = Math.Max(0, Math.Min(1, fracao));
            pct.Text = Math.Round(fracao * 100) + "%";
            // Shown and laid out before the bar width is read, so ActualWidth reflects the real
            // layout.
            Abrir(0);
            // Falls back to 320 while the box is unmeasured. Example: width 320 and fracao 0.5
            // animate the bar to 160 over 950 ms; fracao 0 uses 0 ms, so the bar snaps empty.
            double cheio = barraCaixa.ActualWidth > 0 ? barraCaixa.ActualWidth : 320;
            barra.BeginAnimation(FrameworkElement.WidthProperty, new DoubleAnimation(cheio * fracao, TimeSpan.FromMilliseconds(fracao <= 0 ? 0 : 950)));
        }

        public void Resultado(string numero, string t, string corpo, Color cor, int segundos)
        {
            Preencher(t, corpo, cor, numero);
            SemBarra();
            Abrir(segundos);
        }

        public void Mostrar(string t, string corpo, Color cor, int segundos)
        {
            Preencher(t, corpo, cor, null);
            SemBarra();
            Abrir(segundos);
        }

        private void Preencher(string t, string corpo, Color cor, string numero)
        {
            titulo.Text = t ?? "";
            titulo.Foreground = cor == TesteFpsFluxo.Ciano ? Claro : new SolidColorBrush(cor);
            texto.Text = corpo ?? "";
            // An empty body is collapsed so it takes no space in the sized-to-content window.
            texto.Visibility = string.IsNullOrEmpty(corpo) ? Visibility.Collapsed : Visibility.Visible;
            bool comNumero = !string.IsNullOrEmpty(numero);
            centroNumero.Text = numero ?? "";
            // A number replaces the raio element in the centre; without one, raio is shown
            // instead.
            centro.Visibility = comNumero ? Visibility.Visible : Visibility.Collapsed;
            raio.Visibility = comNumero ? Visibility.Collapsed : Visibility.Visible;
        }

        private void SemBarra()
        {
            // The running animation must be removed first, or its held value would override the
            // local Width of 0.
            barra.BeginAnimation(FrameworkElement.WidthProperty, null);
            barra.Width = 0;
            barraCaixa.Visibility = Visibility.Collapsed;
            rodape.Visibility = Visibility.Collapsed;
        }

        private void Abrir(int segundos)
        {
            // Cancels any pending timed close, and the generation bump stops a running fade-out
            // from hiding the window.
            fechar.Stop();
            geracaoFade++;
            // Only a hidden window restarts from opacity 0; a visible one fades up from its
            // current opacity.
            if (!Janela.IsVisible) { Janela.Opacity = 0; Janela.Show(); }
            Janela.UpdateLayout();
            Posicionar();
            Janela.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(1, TimeSpan.FromMilliseconds(250)));
            // Zero or less keeps the window open until Esconder is called; Medindo always passes
            // 0.
            if (segundos > 0) { fechar.Interval = TimeSpan.FromSeconds(segundos); fechar.Start(); }
        }

        public void Esconder()
        {
            fechar.Stop();
            // Nothing to fade when already hidden; the timer is still stopped above.
            if (!Janela.IsVisible) return;
            int minha = ++geracaoFade;
            DoubleAnimation f = new DoubleAnimation(0, TimeSpan.FromMilliseconds(350));
            f.Completed += (s, a) => { if (minha == geracaoFade) { Janela.Hide(); CantoDaTela.Sair(Janela); } };
            Janela.BeginAnimation(UIElement.OpacityProperty, f);
        }

        public bool Visivel { get { return Janela.IsVisible; } }

        private void Posicionar()
        {
            // Skips placement until the window has a measured size; SizeChanged calls back in once
            // it does.
            if (Janela.ActualWidth <= 0 || Janela.ActualHeight <= 0) return;
            CantoDaTela.Entrar(Janela, 24);
        }
    }
}
