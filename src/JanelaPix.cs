/*
 * Runs a Pix renewal flow inside a borderless WPF window: it lists plans, asks the server for a
 * Pix charge for the chosen plan, and shows the QR image and copy-paste code. It then polls the
 * payment state until it is approved, expired, cancelled or timed out. All content is swapped in
 * the single `corpo` panel, and messages go through `Recado` to the status line below it. Network
 * calls run through `Task.Run`, and their results are handled back on the window's thread after
 * each `await`. `relogio` is the only polling timer, so a new Pix or closing the window stops the
 * previous one.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace CydaZo
{
    // "Renovar pelo Pix" - o cliente escolhe o plano na janela; o Pix e gerado no servidor e aqui
    // aparecem o QR e o copia e cola, e a chave renova sozinha quando o pagamento cai.
    public class JanelaPix
    {
        /// <summary>
        /// Borderless, transparent window built in the constructor; callers are the ones who show
        /// it.
        /// </summary>
        public readonly Window Janela;
        private readonly string chave;
        private readonly StackPanel corpo;
        private readonly TextBlock status;
        /// <summary>
        /// Polling timer created by `Acompanhar`. It is null until a Pix is shown and is stopped by
        /// `Fechar`, `Closed`, or a final payment state.
        /// </summary>
        private DispatcherTimer relogio;

        /// <summary>
        /// Takes a payment id and returns its state string, called off the UI thread. The tick
        /// lambda reads this field on every call, so replacing it changes later polls too.
        /// </summary>
        public Func<string, string> ConsultarEstado;

        /// <summary>
        /// Becomes true only in `Renovado`, after a poll returned "aprovado".
        /// </summary>
        public bool Renovou { get; private set; }
        public FrameworkElement BotaoFechar;

        private static readonly FontFamily Familia = new FontFamily("Bahnschrift, Segoe UI");

        /// <summary>
        /// Parses a hex color string; eight-digit values such as "#F50B1120" carry alpha first.
        /// </summary>
        private static SolidColorBrush B(string hex) { return (SolidColorBrush)new BrushConverter().ConvertFromString(hex); }

        public JanelaPix(string chave, Window dono)
        {
            this.chave = chave;
            ConsultarEstado = (id) => RenovacaoPix.Estado(id, this.chave);

            Janela = new Window {
                Title = "Renovar pelo Pix",
                Width = 460, SizeToContent = SizeToContent.Height,
                WindowStyle = WindowStyle.None, AllowsTransparency = true, Background = Brushes.Transparent,
                ResizeMode = ResizeMode.NoResize, FontFamily = Familia, Foreground = Brushes.White, ShowInTaskbar = false,
                WindowStartupLocation = dono != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen,
                Owner = dono
            };

            var raiz = new Border {
                Background = B("#F50B1120"), BorderBrush = B("#5522D3EE"), BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(16), Padding = new Thickness(26, 20, 26, 22), Margin = new Thickness(14),
                Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 24, ShadowDepth = 0, Opacity = 0.6, Color = Colors.Black }
            };
            var pilha = new StackPanel();

            var cab = new Grid(); cab.ColumnDefinitions.Add(new ColumnDefinition()); cab.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            cab.Children.Add(new TextBlock { Text = "RENOVAR PELO PIX", FontSize = 19, FontWeight = FontWeights.Bold });
            // The close control is a `Border`, not a `Button`. Marking the press handled stops it
            // bubbling to the header handler, which would otherwise start a `DragMove`.
            var fechar = Botao("✕", false); fechar.Width = 36;
            fechar.MouseLeftButtonDown += (s, e) => { e.Handled = true; Fechar(); };
            fechar.ToolTip = "Fechar (Esc)";
            System.Windows.Automation.AutomationProperties.SetName(fechar, "Fechar");
            BotaoFechar = fechar;
            Grid.SetColumn(fechar, 1); cab.Children.Add(fechar);
            // `DragMove` throws if the left button is no longer pressed, so that failure is
            // swallowed.
            cab.MouseLeftButtonDown += (s, e) => { try { Janela.DragMove(); } catch { } };
            pilha.Children.Add(cab);

            corpo = new StackPanel { Margin = new Thickness(0, 14, 0, 0) };
            pilha.Children.Add(corpo);

            status = new TextBlock { FontSize = 13, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 0), Foreground = B("#8B93A7") };
            pilha.Children.Add(status);

            raiz.Child = pilha; Janela.Content = raiz;
            Janela.KeyDown += (s, e) => { if (e.Key == Key.Escape) Fechar(); };
            // Stops polling even when the window is closed by the owner or the system rather than
            // by `Fechar`.
            Janela.Closed += (s, e) => { if (relogio != null) relogio.Stop(); };
        }

        private void Fechar() { if (relogio != null) relogio.Stop(); Janela.Close(); }

        public string Status { get { return status.Text; } }

        // Consultas ao servidor nunca rodam na thread da janela: rede fraca nao pode travar o app.
        private Licenciamento.Estado VerificarLicenca()
        {
            return Licenciamento.Verificar(this.chave);
        }

        /// <summary>
        /// Rebuilds the body with one button per plan. The fetch runs on a worker thread and also
        /// reports whether Pix is enabled. An empty or null list is reported as no connection
        /// before the Pix flag is checked.
        /// </summary>
        public async System.Threading.Tasks.Task MostrarPlanos()
        {
            corpo.Children.Clear();
            Recado("Buscando os planos...", "#8B93A7");
            bool pix = false;
            // `pix` is assigned inside the worker lambda through `out` and is read only after the
            // `await` completes.
            var lista = await System.Threading.Tasks.Task.Run(() => RenovacaoPix.Planos(out pix));
            corpo.Children.Clear();

            if (lista == null || lista.Count == 0) { Recado(RenovacaoPix.Recado("sem_internet"), "#FBBF24"); return; }
            if (!pix) { Recado(RenovacaoPix.Recado("pix_desligado"), "#FBBF24"); return; }

            corpo.Children.Add(new TextBlock {
                Text = "Escolha por quanto tempo quer renovar. Os dias somam ao que você ainda tem.",
                Foreground = B("#C0C6D4"), FontSize = 13.5, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10)
            });
            foreach (var plano in lista)
            {
                var b = Botao(plano.Nome + "   ·   " + RenovacaoPix.Reais(plano.ValorCentavos), true);
                b.Margin = new Thickness(0, 4, 0, 4);
                // The async lambda becomes an async void handler; clicking a plan replaces this
                // list with the generation screen.
                b.MouseLeftButtonUp += async (s, e) => { await Gerar(plano); };
                System.Windows.Automation.AutomationProperties.SetName(b, "Plano " + plano.Nome);
                corpo.Children.Add(b);
            }
            // An empty text collapses the status line, clearing the loading message.
            Recado("", "#8B93A7");
        }

        private async System.Threading.Tasks.Task Gerar(RenovacaoPix.Plano plano)
        {
            corpo.Children.Clear();
            Recado("Gerando o Pix de " + plano.Nome + "...", "#8B93A7");
            var p = await System.Threading.Tasks.Task.Run(() => RenovacaoPix.Criar(chave, plano.Codigo));

            // A non-ok result or an empty id or code returns to the plan list. The error is set
            // afterwards because `MostrarPlanos` ends by clearing the status.
            if (p.Resultado != "ok" || p.Id.Length == 0 || p.CopiaCola.Length == 0) { await MostrarPlanos(); Recado(RenovacaoPix.Recado(p.Resultado), "#FBBF24"); return; }
            MostrarPix(p);
        }

        public string UltimoTitulo = "";

        /// <summary>
        /// Public entry that renders an existing order and starts polling its id, so it works
        /// without going through `Gerar`.
        /// </summary>
        public void MostrarPix(RenovacaoPix.Pedido ped)
        {
            corpo.Children.Clear();
            UltimoTitulo = ped.Plano + " · " + RenovacaoPix.Reais(ped.ValorCentavos);

            corpo.Children.Add(new TextBlock {
                Text = UltimoTitulo, FontSize = 17, FontWeight = FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Center
            });

            // `Qr` returns null for missing or undecodable data, and then only the copy-paste code
            // is shown.
            var qr = Qr(ped.QrBase64);
            if (qr != null)
            {
                corpo.Children.Add(new Border {
                    Background = Brushes.White, CornerRadius = new CornerRadius(12), Padding = new Thickness(10),
                    Margin = new Thickness(0, 12, 0, 12), HorizontalAlignment = HorizontalAlignment.Center,
                    Child = new System.Windows.Controls.Image { Source = qr, Width = 220, Height = 220 }
                });
            }

            corpo.Children.Add(new TextBlock {
                Text = "Abra o app do banco, escolha Pix e leia o QR code, ou use o Pix copia e cola:",
                Foreground = B("#C0C6D4"), FontSize = 13, TextWrapping = TextWrapping.Wrap
            });
            // Read-only but selectable, so the code can still be copied by hand if the clipboard
            // call fails.
            var caixa = new TextBox {
                Text = ped.CopiaCola, IsReadOnly = true, TextWrapping = TextWrapping.NoWrap,
                Margin = new Thickness(0, 8, 0, 8), Padding = new Thickness(8, 6, 8, 6),
                Background = B("#14FFFFFF"), Foreground = Brushes.White, BorderBrush = B("#33FFFFFF"), FontSize = 12
            };
            corpo.Children.Add(caixa);

            var copiar = Botao("COPIAR O CÓDIGO PIX", true);
            copiar.MouseLeftButtonUp += (s, e) =>
            {
                // `Clipboard.SetText` can throw when another process holds the clipboard. The
                // fallback selects the text and asks for Ctrl+C.
                try { Clipboard.SetText(ped.CopiaCola); Recado("Código copiado. Cole no app do banco, na opção Pix copia e cola.", "#25D366"); }
                catch { caixa.SelectAll(); caixa.Focus(); Recado("Selecionei o código: aperte Ctrl+C para copiar.", "#FBBF24"); }
            };
            corpo.Children.Add(copiar);

            Recado("Esperando o pagamento. Quando cair, a chave renova sozinha aqui.", "#8B93A7");
            Acompanhar(ped.Id);
        }

        /// <summary>
        /// Polls every 4 seconds for at most 32 minutes from now (UTC), which is about 480 ticks.
        /// Any earlier timer is stopped first, so only one order is watched.
        /// </summary>
        private void Acompanhar(string id)
        {
            if (relogio != null) relogio.Stop();
            DateTime fim = DateTime.UtcNow.AddMinutes(32);
            bool perguntando = false;
            relogio = new DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };
            relogio.Tick += async (s, e) =>
            {
                // `DispatcherTimer` keeps ticking while a query is awaited. This per-call flag
                // makes ticks skip instead of stacking when the server takes longer than 4
                // seconds.
                if (perguntando) return;
                perguntando = true;
                try
                {
                    string est = await System.Threading.Tasks.Task.Run(() => ConsultarEstado(id));
                    // Any state other than approved, expired or cancelled keeps polling until the
                    // deadline passes; the deadline is checked only after a reply arrives.
                    if (est == "aprovado") { relogio.Stop(); await Renovado(); }
                    else if (est == "expirado" || est == "cancelado" || DateTime.UtcNow > fim)
                    {
                        relogio.Stop();
                        await MostrarPlanos();
                        // Set after `MostrarPlanos` because that call ends by clearing the status
                        // line.
                        Recado("Esse Pix expirou sem pagamento. Escolha o plano de novo para gerar outro.", "#FBBF24");
                    }
                }
                finally { perguntando = false; }
            };
            relogio.Start();
        }

        private async System.Threading.Tasks.Task Renovado()
        {
            // The license is read on a worker thread before the screen changes, so the success
            // view appears only after that lookup returns.
            Licenciamento.Estado st = await System.Threading.Tasks.Task.Run(new Func<Licenciamento.Estado>(this.VerificarLicenca));
            Renovou = true;
            corpo.Children.Clear();
            corpo.Children.Add(new TextBlock {
                Text = "✓", FontSize = 54, Foreground = B("#25D366"), HorizontalAlignment = HorizontalAlignment.Center
            });
            // Days appear only for a non-null state with a positive count; 30 gives "… renovada
            // por 30 dias.", otherwise the sentence ends with a period.
            corpo.Children.Add(new TextBlock {
                Text = "Pagamento recebido! Sua chave está renovada" + (st != null && st.DiasRestantes > 0 ? " por " + st.DiasRestantes + " dias." : "."),
                FontSize = 16, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center
            });
            var bt = Botao("FECHAR", true);
            bt.Margin = new Thickness(0, 14, 0, 0);
            bt.MouseLeftButtonUp += new MouseButtonEventHandler(this.FecharClique);
            corpo.Children.Add(bt);
            Recado("", "#8B93A7");
        }

        /// <summary>
        /// Each call parses the color anew; null or empty text hides the line so it takes no space.
        /// </summary>
        private void Recado(string t, string cor)
        {
            status.Text = t; status.Foreground = B(cor);
            status.Visibility = string.IsNullOrEmpty(t) ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Decodes base64 image bytes into a bitmap, returning null on empty input, bad base64 or
        /// bad image data. `OnLoad` reads the whole stream during `EndInit`, and `Freeze` makes the
        /// bitmap read-only.
        /// </summary>
        private static System.Windows.Media.Imaging.BitmapImage Qr(string base64)
        {
            try
            {
                if (string.IsNullOrEmpty(base64)) return null;
                var img = new System.Windows.Media.Imaging.BitmapImage();
                img.BeginInit(); img.StreamSource = new MemoryStream(Convert.FromBase64String(base64));
                img.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad; img.EndInit(); img.Freeze();
                return img;
            }
            catch { return null; }
        }

        /// <summary>
        /// Builds a `Border` that acts as a button: a vertical green gradient when `verde`, a faint
        /// translucent fill otherwise. Hovering dims it to 0.88 opacity, and its automation name
        /// defaults to the text.
        /// </summary>
        private static Border Botao(string texto, bool verde)
        {
            var tb = new TextBlock { Text = texto, FontSize = 14, FontWeight = FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            var b = new Border {
                CornerRadius = new CornerRadius(10), Padding = new Thickness(12, 11, 12, 11), Cursor = Cursors.Hand,
                Background = verde ? (Brush)new LinearGradientBrush(Color.FromRgb(43, 222, 111), Color.FromRgb(23, 163, 74), 90) : B("#0DFFFFFF"),
                BorderBrush = verde ? B("#4CFFFFFF") : B("#22FFFFFF"), BorderThickness = new Thickness(1), Child = tb
            };
            b.MouseEnter += (s, e) => b.Opacity = 0.88; b.MouseLeave += (s, e) => b.Opacity = 1;
            System.Windows.Automation.AutomationProperties.SetName(b, texto);
            return b;
        }
        /// <summary>
        /// Named handler for the success screen's close button; it goes through `Fechar` so the
        /// timer is stopped too.
        /// </summary>
        private void FecharClique(object s, MouseButtonEventArgs a) { Fechar(); }
    }
}
