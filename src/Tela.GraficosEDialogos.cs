/*
 * Updates the monitor visuals (per-core bars, disk rows, top-process rows and a CPU/GPU/RAM
 * history chart), wires the weekly-maintenance and game-mode checkboxes to their saved settings,
 * drives the loading overlay and the in-window dialog, appends to the terminal log, saves a PNG of
 * the window and handles the phone tab's QR request and parsing. The bar, row and process controls
 * are built lazily into barrasNucleos, linhasDisco and linhasTop and then updated in place on
 * later calls. Passo and Log go through Ui, so background work can call them and have the change
 * land on the window's dispatcher thread. Perguntar and Avisar return tasks that complete only
 * when a dialog button is clicked.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Microsoft.Win32;
using MessageBox = System.Windows.MessageBox;

namespace CydaZo
{
    public partial class Tela
    {
        /// <summary>
        /// Rebuilds the core columns only when the core count changes, then animates each bar
        /// toward its share of the background track, treating each value as a percentage from 0 to
        /// 100.
        /// </summary>
        private void AtualizarNucleos(double[] nucleos)
        {
            // A null sample leaves the existing bars as they are.
            if (nucleos == null) return;
            // On the first call barrasNucleos is null, so this branch also does the initial build.
            if (barrasNucleos == null || barrasNucleos.Count != nucleos.Length)
            {
                MonNucleos.Children.Clear();
                MonNucleos.ColumnDefinitions.Clear();
                barrasNucleos = new System.Collections.Generic.List<Border>();
                // One gradient is shared by every bar, and freezing it makes it read-only so it
                // can be shared.
                var grad = new LinearGradientBrush((Color)ColorConverter.ConvertFromString("#A855F7"), (Color)ColorConverter.ConvertFromString("#22D3EE"), 90);
                grad.Freeze();
                for (int i = 0; i < nucleos.Length; i++)
                {
                    MonNucleos.ColumnDefinitions.Add(new ColumnDefinition());
                    var pai = new Grid { Margin = new Thickness(3, 0, 3, 0) };
                    pai.RowDefinitions.Add(new RowDefinition());
                    pai.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                    // The track is added first on purpose, because the update loop finds it as
                    // Children[0] of the bar's parent.
                    pai.Children.Add(new Border { CornerRadius = new CornerRadius(4), Background = Cores.Pincel("#10FFFFFF") });
                    // Aligned to the bottom, so a larger Height fills upward; it starts at 0 so
                    // the first animation grows from empty.
                    var barra = new Border { CornerRadius = new CornerRadius(4), Background = grad, VerticalAlignment = VerticalAlignment.Bottom, Height = 0 };
                    pai.Children.Add(barra);
                    var n = new TextBlock { Text = (i + 1).ToString(), FontSize = 10, Foreground = Cores.Apagado, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 4, 0, 0) };
                    Grid.SetRow(n, 1);
                    pai.Children.Add(n);
                    Grid.SetColumn(pai, i);
                    MonNucleos.Children.Add(pai);
                    barrasNucleos.Add(barra);
                }
            }
            for (int i = 0; i < nucleos.Length; i++)
            {
                var barra = barrasNucleos[i];
                var fundo = (FrameworkElement)((Grid)barra.Parent).Children[0];
                // Example: a 120 px track at 37.5% gives 45 px. At 0%, or before layout when
                // ActualHeight is still 0, the floor keeps the bar at 2 px.
                double h = Math.Max(2, fundo.ActualHeight * nucleos[i] / 100.0);
                barra.BeginAnimation(FrameworkElement.HeightProperty, new DoubleAnimation(h, TimeSpan.FromMilliseconds(400)));
                barra.ToolTip = "Núcleo " + (i + 1) + ": " + Math.Round(nucleos[i]) + "%";
            }
        }

        /// <summary>
        /// Same lazy pattern for disks: one grid per disk, kept as a tuple of name text (Item1),
        /// usage text (Item2), track (Item3) and bar (Item4), matched to the samples by index.
        /// </summary>
        private void AtualizarDiscos(System.Collections.Generic.List<DiscoAmostra> discos)
        {
            // Rows are rebuilt only when the disk count changes. Names are rewritten on every
            // call, so a different disk at the same index simply relabels its row.
            if (linhasDisco == null || linhasDisco.Count != discos.Count)
            {
                MonDiscos.Children.Clear();
                linhasDisco = new System.Collections.Generic.List<Tuple<TextBlock, TextBlock, Border, Border>>();
                foreach (var d in discos)
                {
                    var grade = new Grid { Margin = new Thickness(0, 7, 0, 0) };
                    grade.RowDefinitions.Add(new RowDefinition());
                    grade.RowDefinitions.Add(new RowDefinition { Height = new GridLength(9) });
                    var nome = new TextBlock { FontSize = 12, Foreground = Cores.Texto };
                    var uso = new TextBlock { FontSize = 11.5, Foreground = Cores.Cinza, HorizontalAlignment = HorizontalAlignment.Right };
                    var fundo = new Border { CornerRadius = new CornerRadius(2), Background = Cores.Pincel("#12FFFFFF"), Margin = new Thickness(0, 5, 0, 0) };
                    var barra = new Border { CornerRadius = new CornerRadius(2), HorizontalAlignment = HorizontalAlignment.Left, Width = 0, Background = (Brush)Janela.FindResource("GradienteNeon"), Margin = new Thickness(0, 5, 0, 0) };
                    // Name and usage share row 0; the usage text is right-aligned so both fit in
                    // the same cell.
                    Grid.SetRow(fundo, 1); Grid.SetRow(barra, 1);
                    grade.Children.Add(nome); grade.Children.Add(uso); grade.Children.Add(fundo); grade.Children.Add(barra);
                    MonDiscos.Children.Add(grade);
                    linhasDisco.Add(Tuple.Create(nome, uso, fundo, barra));
                }
            }
            for (int i = 0; i < discos.Count; i++)
            {
                var l = linhasDisco[i]; var d = discos[i];
                l.Item1.Text = NomeDisco(d.Nome);
                l.Item2.Text = Math.Round(d.Ocupado) + "%  ·  lê " + PorSegundo(d.Leitura) + "  ·  grava " + PorSegundo(d.Escrita);
                // Set directly without animation. Example: a 300 px track at 62% gives 186 px.
                l.Item4.Width = Math.Max(0, l.Item3.ActualWidth * d.Ocupado / 100.0);
            }
        }

        /// <summary>
        /// Builds exactly six rows once, whatever the list length, and then only rewrites their
        /// text.
        /// </summary>
        private void AtualizarTop(System.Collections.Generic.List<ProcAmostra> top)
        {
            if (top == null) return;
            if (linhasTop == null)
            {
                linhasTop = new System.Collections.Generic.List<TextBlock[]>();
                for (int i = 0; i < 6; i++)
                {
                    var grade = new Grid { Margin = new Thickness(0, 5, 0, 0) };
                    grade.ColumnDefinitions.Add(new ColumnDefinition());
                    grade.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(90) });
                    grade.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(100) });
                    var celulas = new[] {
                        new TextBlock { FontSize = 13, Foreground = Brushes.White, TextTrimming = TextTrimming.CharacterEllipsis },
                        new TextBlock { FontSize = 13, Foreground = Cores.Ciano, HorizontalAlignment = HorizontalAlignment.Right, FontFamily = (FontFamily)Janela.FindResource("Tecnica") },
                        new TextBlock { FontSize = 12.5, Foreground = Cores.Cinza, HorizontalAlignment = HorizontalAlignment.Right }
                    };
                    Grid.SetColumn(celulas[1], 1); Grid.SetColumn(celulas[2], 2);
                    foreach (var c in celulas) grade.Children.Add(c);
                    MonTop.Children.Add(grade);
                    linhasTop.Add(celulas);
                }
            }
            // Rows past top.Count are blanked so a shorter list leaves no stale names; entries
            // past the sixth are not shown.
            for (int i = 0; i < 6; i++)
            {
                var c = linhasTop[i]; bool tem = i < top.Count;
                c[0].Text = tem ? top[i].Nome : "";
                // Formatted with one decimal, so 12.345 shows as "12.3%".
                c[1].Text = tem ? top[i].Cpu.ToString("0.0") + "%" : "";
                c[2].Text = tem ? Maquina.Bytes(top[i].Ram) : "";
            }
        }
        private void DesenharGrafico()
        {
            double w = MonGrafico.ActualWidth, alt = MonGrafico.ActualHeight;
            // Skips drawing while the chart area is under 10 px in either direction, such as
            // before the first layout.
            if (w < 10 || alt < 10) return;
            MonLinhaCpu.Points = Pontos(histCpu, w, alt);
            // Without Sensores.TemNvidiaSmi the GPU line gets an empty collection, which clears
            // it.
            MonLinhaGpu.Points = Sensores.TemNvidiaSmi ? Pontos(histGpu, w, alt) : new PointCollection();
            MonLinhaRam.Points = Pontos(histRam, w, alt);
        }
        /// <summary>
        /// The latest sample sits on the right edge, and the width is split into 59 steps so 60
        /// samples fill it; older samples beyond that get negative x. Example: w=590 gives
        /// passo=10, so three samples land at x=570, 580, 590. With alt=104 a value of 100 maps to
        /// y=2 and 0 maps to y=102, leaving 2 px at top and bottom.
        /// </summary>
        private static PointCollection Pontos(System.Collections.Generic.List<double> hist, double w, double alt)
        {
            var p = new PointCollection();
            double passo = w / 59.0;
            for (int i = 0; i < hist.Count; i++)
            {
                double x = w - (hist.Count - 1 - i) * passo;
                double y = alt - (Math.Max(0, Math.Min(100, hist[i])) / 100.0) * (alt - 4) - 2;
                p.Add(new Point(x, y));
            }
            p.Freeze();
            return p;
        }

        private void LigarSemanal()
        {
            // The initial state is set before the handlers are attached, so loading the screen
            // does not write the setting back. SemanalChk_Click asks for the licence before
            // switching it on.
            ChkSemanal.IsChecked = ManutencaoSemanal.Ligado();
            SemanalTexto.Text = ManutencaoSemanal.Resumo();
            ChkSemanal.Checked += SemanalChk_Click; ChkSemanal.Unchecked += SemanalChk_Click;
        }
        /// <summary>
        /// The checkboxes are filled from cfgJogo before any handler is attached, so loading them
        /// here does not trigger a save.
        /// </summary>
        private void LigarConfigJogo()
        {
            ChkJogoPlano.IsChecked = cfgJogo.Plano;
            ChkJogoNotif.IsChecked = cfgJogo.Notificacoes;
            ChkJogoUpdate.IsChecked = cfgJogo.Update;
            ChkJogoFechar.IsChecked = cfgJogo.Fechar;
            ChkJogoMemoria.IsChecked = cfgJogo.Memoria;
            ChkJogoAntiTravada.IsChecked = cfgJogo.AntiTravada;
            // The auto checkbox reflects and controls JogoVigia, not cfgJogo, so it has its own
            // handler.
            ChkJogoAuto.IsChecked = JogoVigia.Ligado();

            RoutedEventHandler hAuto = (s, e) => { JogoVigia.Ligar(ChkJogoAuto.IsChecked == true); };
            ChkJogoAuto.Checked += hAuto; ChkJogoAuto.Unchecked += hAuto;

            // Any change rereads all six boxes and saves the whole config, so the boxes and
            // cfgJogo stay in step.
            RoutedEventHandler h = (s, e) =>
            {
                cfgJogo.Plano = ChkJogoPlano.IsChecked == true;
                cfgJogo.Notificacoes = ChkJogoNotif.IsChecked == true;
                cfgJogo.Update = ChkJogoUpdate.IsChecked == true;
                cfgJogo.Fechar = ChkJogoFechar.IsChecked == true;
                cfgJogo.Memoria = ChkJogoMemoria.IsChecked == true;
                cfgJogo.AntiTravada = ChkJogoAntiTravada.IsChecked == true;
                ModoJogo.SalvarConfig(cfgJogo);
            };
            foreach (var c in new[] { ChkJogoPlano, ChkJogoNotif, ChkJogoUpdate, ChkJogoFechar, ChkJogoMemoria, ChkJogoAntiTravada })
            {
                c.Checked += h; c.Unchecked += h;
            }
        }
        /// <summary>
        /// Syncs cfgJogo.Apps with the ticked apps by executable file name; if two listed apps
        /// share a name, the later one in the list decides. The config is saved once after the
        /// loop.
        /// </summary>
        private void SalvarSelecaoApps()
        {
            foreach (var vm in listaApps)
            {
                string nome = Path.GetFileName(vm.App.Exe);
                if (vm.Marcado) cfgJogo.Apps.Add(nome);
                else cfgJogo.Apps.Remove(nome);
            }
            ModoJogo.SalvarConfig(cfgJogo);
        }

        private void AtualizarResumoApps()
        {
            if (listaApps == null) return;
            // The RAM figure sums only the ticked apps, formatted through Maquina.Bytes.
            var marcados = listaApps.Where(v => v.Marcado).ToList();
            ResumoApps.Text = listaApps.Count + " abertos  ·  " + marcados.Count + " marcados para fechar (" + Maquina.Bytes(marcados.Sum(v => v.App.Ram)) + ")";
        }

        private void AtualizarModoJogoUi()
        {
            // Read once so the button Tag ("ativo" or "desligado"), labels and colour all reflect
            // the same state.
            bool ativo = ModoJogo.Ativo();
            BtModoJogo.Tag = ativo ? "ativo" : "desligado";
            ModoJogoBotaoTexto.Text = ativo ? "DESATIVAR" : "ATIVAR";
            ModoJogoTitulo.Text = ativo ? "Ativo" : "Desligado";
            ModoJogoTitulo.Foreground = ativo ? Cores.Ciano : Brushes.White;
            ModoJogoTexto.Text = ativo
                ? "Ligado desde as " + ModoJogo.AtivoDesde().ToString("HH:mm") + ". Quando terminar de jogar, desative para voltar tudo como estava e reabrir o que foi fechado."
                : "Clique antes de abrir o jogo. Desativar volta tudo como estava e reabre os programas que foram fechados.";
        }

        private void AtualizarResumoInicio()
        {
            // Returns quietly while the startup list has not been built yet.
            if (listaInicio == null) return;
            int ligados = listaInicio.Count(v => v.Ativo);
            ResumoInicio.Text = ligados + " ligados e " + (listaInicio.Count - ligados) + " desligados, de " + listaInicio.Count + " programas";
        }

        // ---------- trabalho em segundo plano com barra de progresso ----------

        private void MostrarCarregando(string titulo)
        {
            // The start time and title are reset here, and any step text, percentage, count and
            // log lines left from the previous run are cleared.
            carregandoDesde = DateTime.Now;
            CarregandoTitulo.Text = titulo;
            CarregandoPasso.Text = "preparando...";
            CarregandoPct.Text = "";
            CarregandoContagem.Text = "";
            CarregandoLog.Text = "";
            ultimasLinhas.Clear();
            // Passing null removes a running width animation; otherwise the animated value would
            // override the Width = 0 below.
            CarregandoBarra.BeginAnimation(FrameworkElement.WidthProperty, null);
            CarregandoBarra.Width = 0;
            Carregando.Visibility = Visibility.Visible;
            AtualizarDesfoque();
            Carregando.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(180)));
        }

        /// <summary>
        /// Can be called from any thread because the work goes through Ui.
        /// </summary>
        private void Passo(string texto, int atual, int total)
        {
            Ui(() =>
            {
                CarregandoPasso.Text = texto;
                // Example: atual 2 of total 5 gives 0.4, so the bar grows to 224 of 560 px and
                // shows "40%" and "etapa 3 de 5". A total of 0 counts as complete, and values over
                // total are clamped to 100%.
                double pct = total == 0 ? 1 : Math.Min(1.0, (double)atual / total);
                CarregandoBarra.BeginAnimation(FrameworkElement.WidthProperty,
                    new DoubleAnimation(560 * pct, TimeSpan.FromMilliseconds(350)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
                CarregandoPct.Text = Math.Round(pct * 100) + "%";
                // The count shows "concluído" once atual reaches total.
                CarregandoContagem.Text = atual >= total ? "concluído" : "etapa " + (atual + 1) + " de " + total;
            });
        }

        /// <summary>Mostra um aviso com pergunta e devolve true/false conforme o botão que o usuário tocar.</summary>
        private Task<bool> Perguntar(string titulo, string texto, string sim, string nao, bool alerta = false)
        {
            // The returned task completes only when a button is clicked, so callers can await the
            // answer without blocking the UI thread.
            var tcs = new TaskCompletionSource<bool>();
            // Se a pergunta se refere ao terminal (teste de arquivos), abre o terminal junto para o usuário acompanhar.
            if (texto.IndexOf("terminal", StringComparison.OrdinalIgnoreCase) >= 0) MostrarTerminal(true);
            DialogoTitulo.Text = titulo;
            DialogoTexto.Text = texto;
            DialogoSim.Content = sim;
            DialogoNao.Content = nao;
            // A null nao hides the second button, which is how Avisar shows a single-button
            // notice.
            DialogoNao.Visibility = nao == null ? Visibility.Collapsed : Visibility.Visible;
            DialogoIcone.Text = alerta ? "\uE7BA" : "\uE946";
            DialogoIcone.Foreground = alerta ? Cores.Amarelo : Cores.Ciano;

            // The handlers are declared before they are assigned so fechar can unsubscribe them.
            // Otherwise each dialog would leave its handlers attached, and a later click would
            // also complete older tasks.
            RoutedEventHandler hSim = null, hNao = null;
            Action<bool> fechar = r =>
            {
                DialogoSim.Click -= hSim; DialogoNao.Click -= hNao;
                Dialogo.Visibility = Visibility.Hidden;
                AtualizarDesfoque();
                // TrySetResult makes any second completion a no-op instead of throwing.
                tcs.TrySetResult(r);
            };
            hSim = (s, e) => fechar(true);
            hNao = (s, e) => fechar(false);
            DialogoSim.Click += hSim; DialogoNao.Click += hNao;
            Dialogo.Visibility = Visibility.Visible;
            AtualizarDesfoque();
            Dialogo.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(180)));
            return tcs.Task;
        }

        private Task Avisar(string titulo, string texto, bool alerta = false)
        {
            // Only the OK button is visible, so the underlying result is always true.
            return Perguntar(titulo, texto, "OK", null, alerta);
        }

        private void Log(string texto)
        {
            Ui(() =>
            {
                // A line starting with a space is a continuation: it gets blank padding instead of
                // a timestamp and does not replace the TerminalUltima text.
                bool principal = !texto.StartsWith(" ");
                if (principal) E<TextBlock>("TerminalUltima").Text = DateTime.Now.ToString("HH:mm") + "  " + texto.Trim();
                Terminal.AppendText((principal ? DateTime.Now.ToString("HH:mm:ss") + "  " : "          ") + texto + "\n");
                // Past 300,000 characters the terminal keeps only the last 200,000, so trimming
                // happens in occasional jumps rather than on every append.
                if (Terminal.Text.Length > 300000) Terminal.Text = Terminal.Text.Substring(Terminal.Text.Length - 200000);
                Terminal.ScrollToEnd();
                // While the loading overlay is open, its log mirrors the last four trimmed lines.
                if (Carregando.Visibility == Visibility.Visible)
                {
                    ultimasLinhas.Add(texto.Trim());
                    if (ultimasLinhas.Count > 4) ultimasLinhas.RemoveAt(0);
                    CarregandoLog.Text = string.Join("\n", ultimasLinhas);
                }
            });
        }

        /// <summary>Executa a ação na thread da tela.</summary>
        private void Ui(Action a)
        {
            // On the dispatcher thread the action runs immediately. From any other thread it is
            // queued without waiting, so it runs later than the call returns.
            if (Janela.Dispatcher.CheckAccess()) a();
            else Janela.Dispatcher.BeginInvoke(a);
        }

        private void Capturar(string nome)
        {
            // UpdateLayout brings ActualWidth and ActualHeight up to date before they are used as
            // the image size; the casts below drop any fractional pixels.
            var fe = (FrameworkElement)Janela.Content;
            fe.UpdateLayout();
            int w = (int)fe.ActualWidth, h = (int)fe.ActualHeight;
            var dv = new System.Windows.Media.DrawingVisual();
            using (var dc = dv.RenderOpen())
            {
                // The window background is painted first because a VisualBrush of the content
                // alone does not include it.
                dc.DrawRectangle(Janela.Background, null, new Rect(0, 0, w, h));
                dc.DrawRectangle(new VisualBrush(fe), null, new Rect(0, 0, w, h));
            }
            var bmp = new System.Windows.Media.Imaging.RenderTargetBitmap(w, h, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
            bmp.Render(dv);
            var enc = new System.Windows.Media.Imaging.PngBitmapEncoder();
            enc.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bmp));
            // File.Create overwrites any existing capture with the same name in pastaCapturas.
            using (var st = System.IO.File.Create(System.IO.Path.Combine(pastaCapturas, nome + ".png"))) enc.Save(st);
        }
        /// <summary>Le as linhas chave=valor com os dados do codigo QR.</summary>
        public static InfoQr LerQr(string texto)
        {
            var r = new InfoQr();
            // Null or empty text gives null rather than an empty InfoQr.
            if (string.IsNullOrEmpty(texto)) return null;
            foreach (var linha in texto.Split('\n'))
            {
                int i = linha.IndexOf('=');
                // Lines with no '=' or starting with '=' are skipped. Only the first '=' splits,
                // so values may themselves contain '='.
                if (i <= 0) continue;
                string chave = linha.Substring(0, i).Trim();
                // Trim also drops a trailing '\r' from "\r\n" text. Example:
                // "codigo=AB12\r\nexpira=123" yields Codigo "AB12" and Expira 123.
                string valor = linha.Substring(i + 1).Trim();
                // Unknown keys are ignored, a repeated key overwrites the earlier one, and
                // unparseable numbers leave Criado or Expira unset.
                if (chave == "url") r.Url = valor;
                else if (chave == "navegador") r.Navegador = valor;
                else if (chave == "codigo") r.Codigo = valor;
                else if (chave == "erro") r.Erro = valor;
                else if (chave == "criado" && long.TryParse(valor, out long c)) r.Criado = c;
                else if (chave == "expira" && long.TryParse(valor, out long x)) r.Expira = x;
            }
            return r;
        }

        private static ImageSource ImagemQr(QrCodigo q)
        {
            using (var bmp = TesteQr.Imagem(q, 8))
            using (var ms = new MemoryStream())
            {
                // Passa pela memoria e pede o carregamento na hora, para a imagem nao depender do stream depois.
                bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                ms.Position = 0;
                var img = new System.Windows.Media.Imaging.BitmapImage();
                img.BeginInit();
                img.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                img.StreamSource = ms;
                img.EndInit();
                // Freezing makes the image read-only and usable from other threads.
                img.Freeze();
                return img;
            }
        }

        private void PedirQr()
        {
            // The request time in UTC ticks marks a pending request. The current code and the last
            // phone status are cleared so the tab does not show stale data.
            qrPedidoEm = DateTime.UtcNow.Ticks;
            qrAtual = null;
            ultimaSituacaoCelular = null;
            // In test mode a sample code valid for five minutes is built locally instead of asking
            // the tray process.
            if (modoTeste)
            {
                qrAtual = new InfoQr
                {
                    Url = "https://conexao.example/app/#p=0123456789abcdef0123456789abcdef&c=AB12CD34&n=PC-DE-EXEMPLO",
                    Codigo = "AB12CD34",
                    Criado = qrPedidoEm,
                    Expira = DateTime.UtcNow.AddMinutes(5).Ticks
                };
            }
            else
            {
                PedirABandeja("Local\\CydaZoCelularConectar");
            }
            // Rebuilt in both branches so the tab reflects the new request at once.
            MontarAbaCelular();
        }
        private void CancelarQr()
        {
            // A zero qrPedidoEm means no request is pending.
            qrPedidoEm = 0; qrAtual = null; ultimaSituacaoCelular = null;
            MontarAbaCelular();
        }
        /// <summary>Mostra a aba Celular e ja gera o codigo.</summary>
        private void AbrirCelularComQr()
        {
            // The tab is shown before the request so MontarAbaCelular updates the visible page.
            Mostrar("Celular");
            PedirQr();
        }
    }
}
