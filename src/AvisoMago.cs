/*
 * Shows small topmost notification windows that never take focus, stacked upward from the
 * bottom-right corner of the work area, with at most three on screen and any extra kept waiting as
 * deferred calls in a queue. Mostrar decides between queueing and MostrarJa, which builds the
 * window, gives it the next free slot, fades and slides it in, then starts its timer or, for a
 * fixed notice, calls Fixar. Sair fades a notice out, removes it from the shared stack, lets
 * Arrumar slide the rest down, and then either shows the next queued notice or raises PilhaVazia.
 * Fixed notices hold a named mutex that FixoNaTela can detect, and they hide while EsconderAgora
 * returns true. The static pilha and fila are touched from dispatcher-thread code, and Testar
 * drives all of this inside its own Application and writes a text report.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Linq;
using System.Text;

namespace CydaZo
{
    // Notificação pequena do Mago, no canto de baixo à direita. Nao rouba o
    // foco e nao atrapalha quem esta usando o PC. De um em um, em pilha.
    //
    //   AvisoMago.Mostrar(titulo, texto, botao, acao);
    public class AvisoMago
    {
        // ---- geometria ----
        public const int Largura = 380, Altura = 156;
        /// <summary>
        /// Gap in pixels between the stack and the right and bottom edges of the work area.
        /// </summary>
        public const int Margem = 16;
        /// <summary>
        /// Vertical gap between stacked notices, so each slot is Altura + Espaco = 166 px tall.
        /// </summary>
        public const int Espaco = 10;
        /// <summary>
        /// Default lifetime; the mutable Vida below starts from it, and the test lowers Vida to
        /// 1500.
        /// </summary>
        public const int VidaMs = 8000;
        // Fica na tela um tempo e some sozinho, sem o usuario fazer nada.
        public static int Vida = VidaMs;
        // De quanto em quanto tempo o aviso fixo confere se deve se esconder.
        public static int VigiaJogoMs = 5000;
        // Aviso fixo: fica na tela ate o usuario clicar. Enquanto esta na
        // tela, segura esta marca de recurso nomeado.
        public const string NomeMarcaFixo = @"Local\CydaZoAvisoFixo";
        // ---- timing ----
        public const int EntradaMs = 350;
        /// <summary>
        /// Duration of the fade-out in Sair; the stack only rearranges after this fade completes.
        /// </summary>
        public const int SaidaMs = 450;
        /// <summary>
        /// Duration of the slide Arrumar uses to move the remaining notices into their new slots.
        /// </summary>
        public const int EscorregaMs = 320;
        /// <summary>
        /// Stack limit checked in Mostrar; a fixed notice also takes one of these slots.
        /// </summary>
        public const int MaximoNaTela = 3;

        /// <summary>
        /// Shared brush for the label, the button background and the button's colour.
        /// </summary>
        private static readonly Brush Ciano = new SolidColorBrush(Color.FromRgb(34, 211, 238));

        /// <summary>
        /// The notice's own borderless window; Sair closes it, and its Top and Opacity are animated
        /// directly.
        /// </summary>
        public readonly Window Janela;
        public static IList<AvisoMago> NaTela
        {
            // Returns a new list from ToList, so callers get a snapshot and cannot change the real
            // stack.
            get { return pilha.ToList(); }
        }
        public static int NaFila
        {
            // Count of notices waiting because the stack was full when Mostrar was called.
            get { return fila.Count; }
        }
        public readonly string Titulo;
        public readonly bool Fixo;
        /// <summary>
        /// Started by MostrarJa only for non-fixed notices; it stops on its first tick and calls
        /// Sair.
        /// </summary>
        private readonly DispatcherTimer relogio;   // some sozinho depois de Vida ms
        /// <summary>
        /// Only created by Fixar, so it stays null for ordinary notices, and Sair checks it before
        /// stopping it.
        /// </summary>
        private DispatcherTimer vigiaJogo;
        /// <summary>
        /// Named mutex held while a fixed notice exists; Sair releases and disposes it after the
        /// fade.
        /// </summary>
        private Mutex marca;
        /// <summary>
        /// Set once by Sair; it makes later Sair calls do nothing and stops the hover and watcher
        /// handlers from reviving a notice that is leaving.
        /// </summary>
        private bool saindo;
        /// <summary>
        /// Set by the window's Closed event, which runs when Sair's fade completes, not when the
        /// fade starts.
        /// </summary>
        public bool Fechou { get; private set; }    // o teste le isto
        /// <summary>
        /// Set only by the main button, so closing with the X leaves it false.
        /// </summary>
        public bool Clicou { get; private set; }

        // A pilha que esta na tela.
        private static readonly List<AvisoMago> pilha = new List<AvisoMago>();
        // Os que nao couberam (mais de 3): entram quando um daqui some.
        private static readonly Queue<Action> fila = new Queue<Action>();

        /// <summary>
        /// Called on the thread pool through Task.Run by the fixed-notice watcher; null turns the
        /// check off, and an exception counts as false, which shows the notice.
        /// </summary>
        public static Func<bool> EsconderAgora;      // true = esconde os avisos agora

        /// <summary>
        /// Raised from Sair's fade completion only when the queue is empty and the last notice has
        /// gone.
        /// </summary>
        public static event Action PilhaVazia;

        /// <summary>
        /// Tries to open the named mutex instead of creating it, so the check never takes ownership
        /// and can run from any process in the same session.
        /// </summary>
        public static bool FixoNaTela()
        {
            try
            {
                Mutex t;
                if (Mutex.TryOpenExisting(NomeMarcaFixo, out t))
                {
                    // The opened handle is disposed at once; ownership stays with the process
                    // whose fixed notice created the mutex.
                    t.Dispose();        // quem abre nao é dono: não mexe
                    return true;
                }
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                // Access denied means the mutex exists but this caller cannot open it, so a fixed
                // notice is counted as present.
                return true;
            }
            catch
            {
                // Any other failure is reported as no fixed notice.
                return false;
            }
        }

        /// <summary>
        /// Builds the whole visual tree in code and wires the click, hover, lifetime and
        /// window-style handlers. It neither shows nor places the window; MostrarJa does that after
        /// construction.
        /// </summary>
        private AvisoMago(string titulo, string texto, string botao, Action acao, bool fixo)
        {
            Titulo = titulo;
            Fixo = fixo;
            // The logo's rotation and pulse animations are defined as Loaded triggers, so they
            // start by themselves once the window is shown and need no code-side timers.
            var logo = (FrameworkElement)XamlReader.Parse(
                "<Grid xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' " +
                "Width='180' Height='180'>" +
                "<Ellipse Stroke='#1022D3EE' StrokeThickness='1'/>" +
                "<Ellipse Stroke='#22D3EE' StrokeThickness='4' StrokeDashArray='16 40' " +
                " StrokeDashCap='Round' RenderTransformOrigin='0.5,0.5' Margin='4'>" +
                "<Ellipse.RenderTransform><RotateTransform/></Ellipse.RenderTransform>" +
                "<Ellipse.Effect><DropShadowEffect Color='#22D3EE' BlurRadius='18' ShadowDepth='0'/></Ellipse.Effect>" +
                "<Ellipse.Triggers><EventTrigger RoutedEvent='Loaded'><BeginStoryboard><Storyboard RepeatBehavior='Forever'>" +
                "<DoubleAnimation Storyboard.TargetProperty='(UIElement.RenderTransform).(RotateTransform.Angle)' " +
                " From='0' To='360' Duration='0:0:1.6'/></Storyboard></BeginStoryboard></EventTrigger></Ellipse.Triggers>" +
                "</Ellipse>" +
                "<Ellipse Stroke='#A855F7' StrokeThickness='3' StrokeDashArray='8 22' " +
                " StrokeDashCap='Round' RenderTransformOrigin='0.5,0.5' Margin='28'>" +
                "<Ellipse.RenderTransform><RotateTransform/></Ellipse.RenderTransform>" +
                "<Ellipse.Effect><DropShadowEffect Color='#A855F7' BlurRadius='16' ShadowDepth='0'/></Ellipse.Effect>" +
                "<Ellipse.Triggers><EventTrigger RoutedEvent='Loaded'><BeginStoryboard><Storyboard RepeatBehavior='Forever'>" +
                "<DoubleAnimation Storyboard.TargetProperty='(UIElement.RenderTransform).(RotateTransform.Angle)' " +
                " From='360' To='0' Duration='0:0:2.4'/></Storyboard></BeginStoryboard></EventTrigger></Ellipse.Triggers>" +
                "</Ellipse>" +
                "<TextBlock Text='&#xE945;' FontFamily='Segoe Fluent Icons, Segoe MDL2 Assets' FontSize='46' " +
                " Foreground='White' HorizontalAlignment='Center' VerticalAlignment='Center'>" +
                "<TextBlock.Effect><DropShadowEffect Color='#22D3EE' BlurRadius='24' ShadowDepth='0'/></TextBlock.Effect>" +
                "<TextBlock.Triggers><EventTrigger RoutedEvent='Loaded'><BeginStoryboard><Storyboard RepeatBehavior='Forever' AutoReverse='True'>" +
                "<DoubleAnimation Storyboard.TargetProperty='Opacity' From='1' To='0.35' Duration='0:0:0.8'/></Storyboard></BeginStoryboard></EventTrigger></TextBlock.Triggers>" +
                "</TextBlock>" +
                "</Grid>");
            // Right-hand column: label, title and the optional body text and button, stacked
            // vertically.
            var textos = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 8, 0) };
            textos.Children.Add(new TextBlock
            {
                Text = "MAGO BOOSTER",
                FontFamily = new FontFamily("Bahnschrift, Segoe UI"),
                FontSize = 11, FontWeight = FontWeights.SemiBold, Foreground = Ciano
            });
            // The title is trimmed to one line with an ellipsis so a long title cannot change the
            // fixed 156 px height.
            textos.Children.Add(new TextBlock
            {
                Text = titulo,
                FontFamily = new FontFamily("Bahnschrift, Segoe UI"),
                FontSize = 16, FontWeight = FontWeights.SemiBold, Foreground = Brushes.White,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Margin = new Thickness(0, 1, 0, 0)
            });
            // The body is omitted when null or empty; otherwise it wraps, but is capped at 80 px
            // and trimmed.
            if (!string.IsNullOrEmpty(texto))
                textos.Children.Add(new TextBlock
                {
                    Text = texto, FontSize = 12,
                    Foreground = new SolidColorBrush(Color.FromRgb(192, 198, 212)),
                    TextWrapping = TextWrapping.Wrap, MaxHeight = 80,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    Margin = new Thickness(0, 2, 0, 0)
                });

            // With no button text no button is created, and botaoBorda stays null.
            if (!string.IsNullOrEmpty(botao))
            {
                // Tocar no botao principal fecha o aviso e executa a acao.
                var b = new Border
                {
                    CornerRadius = new CornerRadius(7), Background = Ciano,
                    Padding = new Thickness(14, 4, 14, 5),
                    HorizontalAlignment = HorizontalAlignment.Left,
                    Margin = new Thickness(0, 7, 0, 0),
                    Cursor = Cursors.Hand,
                    Child = new TextBlock
                    {
                        Text = botao, FontFamily = new FontFamily("Bahnschrift, Segoe UI"),
                        FontSize = 13, FontWeight = FontWeights.SemiBold,
                        Foreground = new SolidColorBrush(Color.FromRgb(4, 6, 11))
                    }
                };
                // Sair runs before the action, so the notice starts leaving even if the action
                // throws; the exception is swallowed. Handled stops the click from reaching the
                // window underneath.
                b.MouseLeftButtonUp += (s, e) =>
                {
                    Clicou = true;
                    e.Handled = true;
                    Sair();
                    if (acao != null) { try { acao(); } catch { } }
                };
                botaoBorda = b;
                textos.Children.Add(b);
            }

            // The X only calls Sair, so Clicou stays false and no action runs.
            var fechar = new TextBlock
            {
                Text = "✕", FontSize = 13, Foreground = new SolidColorBrush(Color.FromRgb(138, 146, 166)),
                Margin = new Thickness(0, 8, 10, 0), VerticalAlignment = VerticalAlignment.Top,
                Cursor = Cursors.Hand
            };
            fechar.MouseLeftButtonUp += (s, e) => { e.Handled = true; Sair(); };
            xFechar = fechar;

            // Three columns: 58 px for the logo, the remaining width for the texts, and Auto width
            // for the X.
            var grade = new Grid();
            grade.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(58) });
            grade.ColumnDefinitions.Add(new ColumnDefinition());
            grade.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grade.Children.Add(new Viewbox
            {
                Child = logo,
                Margin = new Thickness(12, 0, 0, 0),
                Width = 42, Height = 42,
                VerticalAlignment = VerticalAlignment.Center
            });
            Grid.SetColumn(textos, 1); grade.Children.Add(textos);
            Grid.SetColumn(fechar, 2); grade.Children.Add(fechar);

            // Same size as the window, so the transparent window shows just this rounded card.
            var aviso = new Border
            {
                Width = Largura, Height = Altura, CornerRadius = new CornerRadius(12),
                Background = new SolidColorBrush(Color.FromArgb(242, 11, 16, 32)),
                BorderBrush = new SolidColorBrush(Color.FromArgb(102, 34, 211, 238)),
                BorderThickness = new Thickness(1),
                Child = grade
            };
            // Opacity starts at 0 so the fade-in in MostrarJa starts from nothing; ShowActivated
            // false keeps Show from activating the window.
            Janela = new Window
            {
                Title = "Mago Booster aviso", WindowStyle = WindowStyle.None,
                AllowsTransparency = true, Background = Brushes.Transparent,
                Topmost = true, ShowInTaskbar = false, ShowActivated = false,
                ResizeMode = ResizeMode.NoResize,
                Width = Largura, Height = Altura, Content = aviso, Opacity = 0
            };
            // The native handle exists only from SourceInitialized on, so the style change has to
            // be made here, before the window first appears.
            Janela.SourceInitialized += (s, e) =>
            {
                // Nao rouba o foco: aparece por cima sem virar o jogo.
                IntPtr h = new WindowInteropHelper(Janela).Handle;
                // Reads the current extended style and ORs two extra bits into it, so the styles
                // WPF has already set are kept.
                SetWindowLong(h, -20, GetWindowLong(h, -20) | 0x80 | 0x08000000);
            };
            Janela.Closed += (s, e) => Fechou = true;

            // Some sozinho depois de Vida ms; com o mouse em cima, espera.
            relogio = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(Vida) };
            relogio.Tick += (s, e) => { relogio.Stop(); Sair(); };
            // Hovering stops the countdown with no limit on time; only leaving starts it again.
            Janela.MouseEnter += (s, e) => relogio.Stop();
            // After the mouse leaves, a non-fixed notice gets a fresh, shorter countdown of
            // min(Vida, 3000): 3000 ms with the default 8000, or 1500 ms when the test sets Vida
            // to 1500.
            Janela.MouseLeave += (s, e) => { if (!saindo && !Fixo) { relogio.Interval = TimeSpan.FromMilliseconds(Math.Min(Vida, 3000)); relogio.Start(); } };
        }

        /// <summary>
        /// Kept as fields so Testar can raise click events on them directly; botaoBorda is null
        /// when there is no button.
        /// </summary>
        private Border botaoBorda;
        private TextBlock xFechar;
        /// <summary>
        /// Win32 window-style calls used in SourceInitialized; GetForegroundWindow is used only by
        /// Testar to check focus.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern int GetWindowLong(IntPtr h, int i);
        [DllImport("user32.dll")]
        private static extern int SetWindowLong(IntPtr h, int i, int v);
        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();

        // Topo da janela que ocupa o posicao-esima vaga da pilha: 0 = baixo.
        private static double TopoDe(int posicao)
        {
            // Slots count upward from the bottom. With a work-area bottom of 1040, slot 0 gets
            // 1040 - 16 - 156 = 868, slot 1 gets 702 and slot 2 gets 536.
            return SystemParameters.WorkArea.Bottom - Margem - Altura - posicao * (Altura + Espaco);
        }

        public static void Mostrar(string titulo, string texto, string botao, Action acao, bool fixo = false)
        {
            // The check is made at call time; queued calls later go straight to MostrarJa from
            // Sair, after a slot has been freed.
            if (pilha.Count >= MaximoNaTela)
            {
                // Passou de 3: espera na fila, em ordem, sem empilhar acima de 3.
                fila.Enqueue(delegate { MostrarJa(titulo, texto, botao, acao, fixo); });
                return;
            }
            MostrarJa(titulo, texto, botao, acao, fixo);
        }

        /// <summary>
        /// Returns the new notice so callers, including the test, can hold it, and does no
        /// stack-limit check of its own.
        /// </summary>
        private static AvisoMago MostrarJa(string titulo, string texto, string botao, Action acao, bool fixo)
        {
            var a = new AvisoMago(titulo, texto, botao, acao, fixo);
            var area = SystemParameters.WorkArea;
            // Its slot index is the count before it is added, so the new notice lands directly
            // above the ones already shown.
            int posicao = pilha.Count;   // ele entra em cima dos que ja estao na tela
            pilha.Add(a);
            double topoFinal = TopoDe(posicao);
            // Right-aligned with Margem to spare: Left = area.Right - 380 - 16.
            a.Janela.Left = area.Right - Largura - Margem;
            a.Janela.Top = topoFinal + 18;   // começa um pouco pra baixo: a animação sobe até o lugar
            a.Janela.Show();
            // Fade and slide share EntradaMs, so the window reaches full opacity and its final Top
            // together.
            a.Janela.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(EntradaMs)));
            a.Janela.BeginAnimation(Window.TopProperty,
                new DoubleAnimation(topoFinal + 18, topoFinal, TimeSpan.FromMilliseconds(EntradaMs))
                { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
            // Fixed notices never start relogio, which is why they stay until clicked.
            if (fixo) { a.Fixar(); return a; }
            // Cada aviso segura mais um pouco que o debaixo, pra dar tempo dos
            // três ficarem visiveis ao mesmo tempo quando saem juntos.
            a.relogio.Interval = TimeSpan.FromMilliseconds(Vida + posicao * 1500);
            a.relogio.Start();
            return a;
        }

        // Aviso fixo: segura a marca de recurso nomeado e só some com clique no
        // botão ou com o X. Enquanto EsconderAgora disser que sim, a janela
        // fica escondida e volta depois.
        private void Fixar()
        {
            // If the named mutex already exists, this thread does not become its owner; the later
            // ReleaseMutex then throws, and Sair's catch absorbs that.
            try { marca = new Mutex(true, NomeMarcaFixo); }
            catch { }
            vigiaJogo = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(VigiaJogoMs) };
            // Guard flag: a tick that arrives while the previous check is still awaiting returns
            // early, so checks never overlap.
            bool olhando = false;
            vigiaJogo.Tick += async (s, e) =>
            {
                // The delegate is read into a local once, so the null test and the call use the
                // same value even if EsconderAgora is replaced in between.
                var esconder = EsconderAgora;
                if (olhando || esconder == null) return;
                olhando = true;
                bool jogando = false;
                // The check runs off the UI thread; the code after the await runs again on the
                // dispatcher, where the window can be touched.
                try { jogando = await Task.Run(esconder); } catch { }
                olhando = false;
                // The notice may have started leaving while the check ran, so no hide or show is
                // done then.
                if (saindo) return;
                // A hidden fixed notice keeps its place in pilha, so the notices above it do not
                // slide down while it is hidden.
                if (jogando && Janela.IsVisible)
                    Janela.Hide();                       // some de verdade, sem ícone na barra
                else if (!jogando && !Janela.IsVisible)
                {
                    // Show brings the window back hidden-to-visible, and the fade restarts from 0
                    // so it reappears the same way it first entered.
                    Janela.Show();                       // nao traz a janela para a frente
                    Janela.BeginAnimation(UIElement.OpacityProperty,
                        new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(EntradaMs)));
                }
            };
            vigiaJogo.Start();
        }

        /// <summary>
        /// Can be called many times by the button, the X, the timer or outside code; only the first
        /// call has an effect.
        /// </summary>
        public void Sair()
        {
            if (saindo) return;
            saindo = true;
            relogio.Stop();
            if (vigiaJogo != null) vigiaJogo.Stop();
            // The fade starts from the current opacity, so a notice leaving during its fade-in
            // does not jump to full opacity first.
            var fade = new DoubleAnimation(Janela.Opacity, 0, TimeSpan.FromMilliseconds(SaidaMs));
            fade.Completed += delegate
            {
                // Removal waits until the fade ends, so the notice keeps its slot, and the others
                // do not slide, while it fades.
                pilha.Remove(this);
                try { Janela.Close(); } catch { }
                if (marca != null)
                {
                    // Releasing before Dispose drops ownership of the mutex, so FixoNaTela in
                    // other processes stops seeing it once the handle closes.
                    try { marca.ReleaseMutex(); } catch { }   // some a marca de recurso
                    marca.Dispose(); marca = null;
                }
                // Rearranges before dequeuing, so the next notice gets the slot at the new top of
                // the stack.
                Arrumar();
                // At most one queued notice enters per notice that leaves, which keeps the count
                // on screen at or below MaximoNaTela.
                if (fila.Count > 0) fila.Dequeue()();
                else if (pilha.Count == 0 && PilhaVazia != null) PilhaVazia();
            };
            Janela.BeginAnimation(UIElement.OpacityProperty, fade);
        }

        // Assenta todos na ordem certa (0 = embaixo). Só anima quem
        // precisa, e escorrega com CubicEase tanto pra subir quanto pra descer.
        private static void Arrumar()
        {
            // Each notice's slot is its index in pilha, so removing one lowers every slot above it
            // by one.
            for (int posicao = 0; posicao < pilha.Count; posicao++)
            {
                var janela = pilha[posicao].Janela;
                double destino = TopoDe(posicao);
                // Windows already within half a pixel of their target are skipped, so a settled
                // notice is not restarted.
                if (Math.Abs(janela.Top - destino) < 0.5) continue;
                // Top is read as its current animated value, so a window that is still sliding
                // continues from where it is.
                janela.BeginAnimation(Window.TopProperty,
                    new DoubleAnimation(janela.Top, destino, TimeSpan.FromMilliseconds(EscorregaMs))
                    { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
            }
        }

        // Topo em que a janela ocupa a posicao-esima vaga (0 = embaixo).
        public static double TopoEsperado(int posicao)
        {
            // Public wrapper so outside code can compute slot positions with the same formula.
            return TopoDe(posicao);
        }

        // -- exemplos para a demonstracao e o teste --
        private static readonly string[][] Exemplos = new string[][]
        {
            new string[] { "Seu plano vence em 3 dias", "Renove agora e continue com o PC otimizado.", "Renovar" },
            new string[] { "Nova versão do Mago Booster", "A versão 58 está pronta. Atualizar leva menos de um minuto.", "Atualizar" },
            new string[] { "Seu teste grátis acaba amanhã", "Garanta o preço antes de acabar.", "Assinar" }
        };

        /// <summary>
        /// Creates its own Application, queues the scripted checks on its dispatcher and runs the
        /// message loop until the finally block calls Shutdown. It then writes the report as UTF-8
        /// and returns 0 with no failures, 1 otherwise.
        /// </summary>
        public static int Testar(string relatorio, bool demo)
        {
            var sb = new StringBuilder();
            int falhas = 0;
            // Records one report line per check and counts the failures that set the return code.
            Action<bool, string> ok = delegate(bool passou, string t)
            {
                sb.AppendLine((passou ? "ok     " : "FALHA  ") + t);
                if (!passou) falhas++;
            };

            // With explicit shutdown, closing the notice windows does not end Run; only the
            // finally block does.
            var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
            Func<int, Task> esperar = ms => Task.Delay(ms);
            // Position checks allow 1.5 px of tolerance because Top values come from animations.
            Func<double, double, bool> perto = (a, b) => Math.Abs(a - b) < 1.5;

            app.Dispatcher.BeginInvoke(new Action(async delegate
            {
                try
                {
                    // Demo mode shows the three examples 1200 ms apart, waits up to 60 s for them
                    // to leave and records no checks.
                    if (demo)
                    {
                        // Para olhar na tela: chega um, espera ele ir embora, chega o próximo.
                        foreach (var x in Exemplos)
                        {
                            Mostrar(x[0], x[1], x[2], null);
                            await esperar(1200);
                        }
                        var fim = DateTime.UtcNow.AddSeconds(60);
                        while (pilha.Count > 0 && DateTime.UtcNow < fim) await esperar(200);
                        sb.AppendLine("demo mostrada");
                        return;
                    }

                    // O teste LE a realidade (janelas que existem de verdade) e a
                    // posicao na tela, em vez de adivinhar pelo estado programado.
                    Vida = 1500;   // mais curto pra o teste todo correr rapido
                    sb.AppendLine("--- LEVE: 3 avisos empilhados");
                    // The foreground window is captured before showing, so it can be compared
                    // afterwards to prove no notice took focus.
                    IntPtr janelaDaFrente = GetForegroundWindow();
                    for (int i = 0; i < MaximoNaTela; i++)
                        Mostrar(Exemplos[i][0], Exemplos[i][1], Exemplos[i][2], null);
                    await esperar(150);
                    // 150 ms into the 350 ms entry, each opacity should be strictly between 0 and
                    // 1.
                    ok(pilha.Count == MaximoNaTela && pilha.All(a => a.Janela.Opacity > 0 && a.Janela.Opacity < 1), "entram em fade");
                    await esperar(EntradaMs + 50);
                    // Empilhados, o primeiro embaixo e os outros um em cima.
                    ok(pilha.Count == MaximoNaTela && perto(pilha[0].Janela.Top, TopoDe(0))
                       && perto(pilha[1].Janela.Top, TopoDe(1)) && perto(pilha[2].Janela.Top, TopoDe(2)),
                       "um em cima do outro, o primeiro embaixo (" + string.Join(", ", pilha.Select(a => a.Janela.Top.ToString("0"))) + ")");
                    var area = SystemParameters.WorkArea;
                    ok(pilha.All(a => a.Janela.Left + Largura <= area.Right
                       && a.Janela.Top + Altura <= area.Bottom && a.Janela.Topmost),
                       "canto de baixo, à direita, por cima de tudo, sem passar da barra de tarefas");
                    // Also checks that the style bits set in SourceInitialized did their job.
                    ok(GetForegroundWindow() == janelaDaFrente, "não rouba o foco de quem está usando o PC");

                    sb.AppendLine("--- MEDIO: o de baixo sai com fade, os de cima escorregam");
                    var fundo = pilha[0];
                    var meio = pilha[1];
                    var topo = pilha[2];
                    // Espera ele começar a sair de verdade (nao um tempo fixo).
                    var limiteMedio = DateTime.UtcNow.AddSeconds(6);
                    while (!fundo.saindo && DateTime.UtcNow < limiteMedio) await esperar(20);
                    await esperar(150);
                    ok(fundo.saindo && !meio.saindo && fundo.Janela.Opacity < 1 && fundo.Janela.Opacity > 0,
                       "o de baixo sai primeiro, em fade (opacidade " + fundo.Janela.Opacity.ToString("0.00") + ")");
                    // Confere no MEIO do deslize: o de cima (meio) já desceu um
                    // pouco, mas ainda não chegou ao lugar do fundo. Olhando só no
                    // fim, já chegou lá e nao prova a animação.
                    var limiteDesliz = DateTime.UtcNow.AddSeconds(2);
                    while (!fundo.Fechou && DateTime.UtcNow < limiteDesliz) await esperar(Espaco);
                    ok(fundo.Fechou && pilha.Count == 2, "o de baixo fechou");
                    await esperar(100);
                    // 100 ms into the 320 ms slide, the middle notice must sit strictly between
                    // slot 1 and slot 0.
                    ok(meio.Janela.Top > TopoDe(1) + 1 && meio.Janela.Top < TopoDe(0) - 1,
                       "no meio do caminho: o de cima está escorregando (" + meio.Janela.Top.ToString("0") + ")");
                    await esperar(EscorregaMs);
                    ok(perto(meio.Janela.Top, TopoDe(0)) && perto(topo.Janela.Top, TopoDe(1)),
                       "cada um desceu um lugar");

                    // o botão executa a ordem e fecha
                    bool fez = false;
                    Mostrar("Clique", "teste", "Renovar", () => fez = true);
                    await esperar(400);
                    var novo = pilha.Last();
                    // Raises the routed event straight on the button border, which runs its
                    // handler without a real mouse.
                    novo.botaoBorda.RaiseEvent(new MouseButtonEventArgs(Mouse.PrimaryDevice, 0, MouseButton.Left)
                    { RoutedEvent = UIElement.MouseLeftButtonUpEvent });
                    // 550 ms covers the 450 ms fade, after which Closed has set Fechou.
                    await esperar(550);
                    ok(fez && novo.Clicou && novo.Fechou, "tocar no botão faz a ação e fecha o aviso");

                    // espera o de cima fechar sozinho
                    var fim2 = DateTime.UtcNow.AddSeconds(10);
                    while (pilha.Count > 0 && DateTime.UtcNow < fim2) await esperar(50);
                    ok(pilha.Count == 0 && app.Windows.Count == 0, "todos somem sozinhos");

                    sb.AppendLine("--- PESADO: 10 avisos de uma vez");
                    int total = 10;
                    for (int i = 0; i < total; i++)
                        Mostrar("Aviso " + i, "texto " + i, (i % 2 == 0) ? "Abrir" : null, null);
                    // 430 ms is shorter than the 1500 ms lifetime, so the first three are still
                    // shown and the other seven are queued.
                    await esperar(430);
                    ok(pilha.Count == 3 && AvisoMago.NaFila == 7, "no máximo 3 na tela, 7 esperando (" + pilha.Count + " + " + AvisoMago.NaFila + ")");
                    ok(pilha.All(a => a.Janela.Top >= area.Top), "nenhum passa do topo da tela");
                    // espera terminar a fila inteira
                    int pico = 0;
                    var fim3 = DateTime.UtcNow.AddSeconds(40);
                    // Tracks the largest stack size seen while the queue drains, to prove it never
                    // went above three.
                    while ((pilha.Count > 0 || AvisoMago.NaFila > 0) && DateTime.UtcNow < fim3)
                    {
                        pico = Math.Max(pico, pilha.Count);
                        await esperar(40);
                    }
                    ok(pilha.Count == 0 && AvisoMago.NaFila == 0 && app.Windows.Count == 0 && pico <= 3,
                       "os 10 passaram, nunca mais de 3 juntos, e a tela ficou limpa");

                    // ---------------- aviso fixo ----------------
                    Func<AvisoMago, MouseButtonEventArgs> clique = x => new MouseButtonEventArgs(Mouse.PrimaryDevice, 0, MouseButton.Left)
                    { RoutedEvent = UIElement.MouseLeftButtonUpEvent };
                    Func<AvisoMago, MouseEventArgs> mouseFora = x => new MouseEventArgs(Mouse.PrimaryDevice, 0)
                    { RoutedEvent = Mouse.MouseLeaveEvent };

                    // ---------------- aviso fixo LEVE ----------------
                    sb.AppendLine("--- FIXO LEVE: fica na tela, o comum do lado vai embora");
                    // Must come before any fixed notice, since the mutex only exists while one is
                    // alive.
                    ok(!FixoNaTela(), "sem aviso fixo, ninguém marcado");
                    Mostrar(Exemplos[1][0], Exemplos[1][1], Exemplos[1][2], null, true);
                    Mostrar(Exemplos[0][0], Exemplos[0][1], Exemplos[0][2], null, false);
                    // The fixed notice was shown first, so it is in slot 0.
                    var fixo = pilha[0];
                    ok(fixo.Fixo && FixoNaTela(), "fixo na tela e marcado para os outros processos do Mago");
                    // The ordinary notice is in slot 1, so its timer is Vida + 1500 = 3000 ms plus
                    // the 450 ms fade; the extra 600 ms is margin.
                    await esperar(Vida + 1500 + SaidaMs + 600);
                    ok(pilha.Count == 1 && pilha[0] == fixo && !fixo.saindo && fixo.Janela.Opacity > 0.99,
                       "depois do tempo, o comum saiu e o fixo continua inteiro");
                    ok(perto(fixo.Janela.Top, TopoDe(0)), "o fixo ficou no lugar de baixo");
                    // Simulates the mouse leaving; for an ordinary notice this would start a 1500
                    // ms countdown, and 3750 ms is far longer.
                    fixo.Janela.RaiseEvent(mouseFora(fixo));
                    await esperar(3750);
                    ok(!fixo.saindo && pilha.Count == 1, "passar o mouse e tirar não faz o fixo sumir");

                    // ---------------- aviso fixo MEDIO ----------------
                    sb.AppendLine("--- FIXO MEDIO: some com jogo aberto, volta depois, X fecha");
                    bool jogandoAgora = true;
                    // Set before MostrarJa so that Fixar builds the watcher with the short
                    // interval.
                    VigiaJogoMs = 150;
                    EsconderAgora = () => jogandoAgora;
                    // Calls MostrarJa directly, so this notice enters without going through
                    // Mostrar's stack limit.
                    var fixoDeJogo = MostrarJa("Fixo de jogo", "teste", "Atualizar", null, true);
                    var limiteEsconde = DateTime.UtcNow.AddSeconds(3);
                    while (fixoDeJogo.Janela.IsVisible && DateTime.UtcNow < limiteEsconde) await esperar(30);
                    ok(!fixoDeJogo.Janela.IsVisible && !fixoDeJogo.saindo, "jogo aberto: o fixo se esconde, sem fechar");
                    ok(GetForegroundWindow() != new WindowInteropHelper(fixoDeJogo.Janela).Handle, "esconder não traz o aviso para a frente");
                    jogandoAgora = false;
                    var limiteVolta = DateTime.UtcNow.AddSeconds(3);
                    while (!fixoDeJogo.Janela.IsVisible && DateTime.UtcNow < limiteVolta) await esperar(30);
                    await esperar(SaidaMs);
                    ok(fixoDeJogo.Janela.IsVisible && fixoDeJogo.Janela.Opacity > 0.99, "jogo fechou: o fixo volta (visível " + fixoDeJogo.Janela.IsVisible + ", opacidade " + fixoDeJogo.Janela.Opacity.ToString("0.00") + ")");
                    ok(GetForegroundWindow() != new WindowInteropHelper(fixoDeJogo.Janela).Handle, "voltar não rouba o foco");
                    // The X must close the fixed notice without marking it as clicked.
                    fixoDeJogo.xFechar.RaiseEvent(clique(fixoDeJogo));
                    await esperar(650);
                    ok(fixoDeJogo.Fechou && !fixoDeJogo.Clicou, "o X fecha o fixo");

                    // tira o primeiro fixo; o botão principal também fecha o fixo, e some a marca
                    bool atualizou = false;
                    // The first fixed notice is torn down by hand, with no fade or Arrumar,
                    // releasing its mutex so the later FixoNaTela check can see none left.
                    pilha.Remove(fixo);
                    fixo.saindo = true;
                    fixo.vigiaJogo.Stop();
                    try { fixo.Janela.Close(); } catch { }
                    try { fixo.marca.ReleaseMutex(); } catch { }
                    fixo.marca.Dispose(); fixo.marca = null;
                    // The new fixed notice creates the mutex again, and its own close must release
                    // it.
                    Mostrar("Nova versão", "teste", "Atualizar", () => atualizou = true, true);
                    await esperar(400);
                    var novoFixo = pilha.Last();
                    novoFixo.botaoBorda.RaiseEvent(clique(novoFixo));
                    await esperar(650);
                    ok(atualizou && novoFixo.Clicou && novoFixo.Fechou && pilha.Count == 0, "o botão Atualizar faz a ação e fecha o fixo");
                    ok(!FixoNaTela(), "fechou: a marca sai junto");

                    // ---------------- aviso fixo PESADO ----------------
                    sb.AppendLine("--- FIXO PESADO: fixo embaixo e 10 comuns passando por cima");
                    jogandoAgora = false;
                    Mostrar("Fixo", "teste", "Atualizar", null, true);
                    var fixoPesado = pilha[0];
                    // Espaco is 10, so ten ordinary notices are requested; with the fixed one
                    // holding a slot, at most two of them share the screen.
                    for (int i = 0; i < Espaco; i++)
                        Mostrar("Comum " + i, "texto " + i, null, null);
                    pico = 0;
                    bool ficouTodoTempo = true;
                    var fimFixo = DateTime.UtcNow.AddSeconds(60);
                    // Loops until only the fixed notice remains and the queue is empty, checking
                    // each pass that it never started leaving.
                    while ((pilha.Count > 1 || AvisoMago.NaFila > 0) && DateTime.UtcNow < fimFixo)
                    {
                        pico = Math.Max(pico, pilha.Count);
                        if (fixoPesado.saindo || !pilha.Contains(fixoPesado)) ficouTodoTempo = false;
                        await esperar(40);
                    }
                    await esperar(420);
                    ok(AvisoMago.NaFila == 0 && pilha.Count == 1 && pilha[0] == fixoPesado && ficouTodoTempo && pico <= 3,
                       "os 10 passaram (nunca mais de 3 juntos) e o fixo ficou o tempo todo");
                    ok(perto(fixoPesado.Janela.Top, TopoDe(0)), "o fixo continua no lugar dele");
                    // The fixed notice is closed through Sair, so the last check also covers mutex
                    // release and the empty-screen state.
                    fixoPesado.Sair();
                    var limiteFim = DateTime.UtcNow.AddSeconds(3);
                    while (pilha.Count > 0 && DateTime.UtcNow < limiteFim) await esperar(30);
                    ok(pilha.Count == 0 && app.Windows.Count == 0 && !FixoNaTela(), "tela limpa e sem marca no fim");
                }
                catch (Exception exErro)
                {
                    // An exception counts as a failure and ends the scripted run; finally still
                    // shuts the app down, so Run returns.
                    falhas++;
                    sb.AppendLine("ERRO: " + exErro);
                }
                finally
                {
                    app.Shutdown();
                }
            }));

            // Blocks here, pumping messages, until the async script calls Shutdown.
            app.Run();
            sb.AppendLine("falhas: " + falhas);
            File.WriteAllText(relatorio, sb.ToString(), Encoding.UTF8);
            return falhas == 0 ? 0 : 1;
        }
    }
}
