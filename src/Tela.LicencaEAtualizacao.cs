/*
 * Drives the licence and update side of the main window, plus the slow-PC cause list, the disk
 * picker and the service report panel. Licence state flows from Licenciamento into the header
 * badge and the activation overlay. Background checks start from a timer, from window activation
 * and from opening the overlay. They repaint the badge or close the window when the state changes.
 * A three-hour timer and a startup check look for updates and hand off to InstalarAtualizacao. A
 * background thread waits on a named event and brings the window forward with the activation
 * overlay. The fields licAtual, conferenciaLigada, discoEscolhido and the desfoque blur are shared
 * between these paths.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Microsoft.Win32;
using System.Runtime.CompilerServices;

namespace CydaZo
{
    public partial class Tela
    {
        /// <summary>
        /// Paints the header badge from the current licence state. It also remembers that state so
        /// the background check can tell whether anything changed since the last paint.
        /// </summary>
        void AtualizarPilulaLicenca()
        {
            var e = Licenciamento.Atual();

            // Se o teste passou, desfaz o que foi otimizado com ele.
            if (admin && !modoTeste) TesteGratis.ConferirEDesfazer(e, m => Avisar("Mago Booster", m, false));

            // licAtual is stored here, before painting, because ConferirLicencaNoFundo compares
            // fresh results against it to skip needless repaints.
            licAtual = e.Tipo;
            string texto;
            Brush cor;
            switch (e.Tipo)
            {
                case EstadoLicenca.Ativa:
                    // With 3 days left and PrecisaRenovar true, the badge reads "VENCE · 3d" in
                    // yellow. Otherwise it reads "ATIVO · 3d" in green. The Teste case uses the
                    // same yellow text near its end, so the badge then looks the same for both.
                    if (Licenciamento.PrecisaRenovar(e))
                    { texto = "VENCE · " + e.DiasRestantes + "d"; cor = Cores.Amarelo; }
                    else
                    { texto = "ATIVO · " + e.DiasRestantes + "d"; cor = Cores.Verde; }
                    break;
                case EstadoLicenca.Teste:
                    if (Licenciamento.PrecisaRenovar(e))
                    { texto = "VENCE · " + e.DiasRestantes + "d"; cor = Cores.Amarelo; }
                    else
                    { texto = "TESTE · " + e.DiasRestantes + "d"; cor = Cores.Ciano; }
                    break;
                case EstadoLicenca.Vencida:
                    texto = "VENCIDA"; cor = Cores.Amarelo; break;
                case EstadoLicenca.Bloqueada:
                    texto = "BLOQUEADA"; cor = Cores.Vermelho; break;
                case EstadoLicenca.SemInternet:
                    texto = "RECONFIRMAR"; cor = Cores.Amarelo; break;
                // Any other state, including no key at all, falls through to the yellow ATIVAR
                // prompt.
                default:
                    texto = "ATIVAR"; cor = Cores.Amarelo; break;
            }
            BtLicenca.Content = texto;
            BtLicenca.Foreground = cor;
            // The same brush is kept in Tag as well as Foreground.
            BtLicenca.Tag = cor;
        }

        /// <summary>
        /// O MAgo procura atualização sozinho quando abre, e de novo a cada 3 h.
        /// </summary>
        void LigarProcuraDeAtualizacao()
        {
            // Cleanup of old update files runs on the thread pool. Its task is neither awaited nor
            // checked, so startup does not wait for it.
            Task.Run(() => AutoAtualizacao.LimparAntigos());
            // A DispatcherTimer ticks on the UI thread, while the actual Procurar call is pushed
            // to the thread pool. The empty catch keeps a failed periodic check from ending the
            // tick handler with an exception.
            var vez = new DispatcherTimer { Interval = TimeSpan.FromHours(3) };
            vez.Tick += async (s, e) =>
            {
                try
                {
                    var n = await Task.Run(() => AutoAtualizacao.Procurar(out _));
                    // When an update exists, InstalarAtualizacao runs with perguntar left true. It
                    // calls Procurar a second time itself and shows the notice if this version was
                    // not announced yet.
                    if (n != null) await InstalarAtualizacao();
                }
                catch { }
            };
            vez.Start();
            // The first check also runs right away at startup; the returned task is discarded.
            _ = ProcurarAtualizacao();
        }

        /// <summary>
        /// Builds the update notice. The notes section is added only when Notas is non-empty, so
        /// Notas is expected to be non-null.
        /// </summary>
        static string TextoDaAtualizacao(Novidade n)
        {
            string texto = "A versão " + n.Versao + " do Mago Booster está pronta.";
            if (n.Notas.Length > 0) texto += "\n\nNovidades:\n" + n.Notas;
            return texto + "\n\nO app fecha, atualiza e abre de novo sozinho em poucos segundos. Suas configurações e sua chave continuam.";
        }

        /// <summary>
        /// Checks for an update, optionally announces it, downloads it with a progress dialog,
        /// applies it and closes the window. With perguntar false, the "already up to date" and
        /// error messages are suppressed.
        /// </summary>
        async Task InstalarAtualizacao(bool perguntar = true)
        {
            var n = await Task.Run(() => AutoAtualizacao.Procurar(out _));
            // A null result means no newer version. Only an interactive call tells the user so.
            if (n == null) { if (perguntar) Avisar("Mago Booster", "Este já é o app mais recente. Obrigado por conferir!", false); return; }

            try
            {
                // O aviso aparece uma vez por versão nova.
                if (perguntar && !Aviso.FoiAvisado(n.Versao))
                {
                    Aviso.Avisar("Mago Booster", TextoDaAtualizacao(n));
                    Aviso.RegistrarAviso(n.Versao);
                }

                AvisoDownload.Arrancar(VersaoApp.Nome, "Baixando o Mago Booster");
                await AutoAtualizacao.PrepararInstaladorAsync(n, AvisoDownload.Avanco, AvisoDownload.Fim);
                AutoAtualizacao.AplicarBaixada(n.Versao);
                // The window closes only after AplicarBaixada returns normally. Any exception
                // skips this and leaves the app running.
                Janela.Close();
            }
            catch (Exception erro)
            {
                Check.Falha(erro, "Tela.cs:v1_5");
                // A user cancel is not treated as a failure. The flag is reset for the next
                // attempt, and the dialog is neither killed nor followed by an error message.
                if (AvisoDownload.Cancelado) { AvisoDownload.Cancelado = false; return; }
                AvisoDownload.Matar();
                if (perguntar) Avisar("Atualização", "Não consegui baixar a atualização agora. Tente de novo mais tarde.", false);
            }
        }

        /// <summary>
        /// Confere a chave a cada minuto, e também quando você volta pra janela.
        /// </summary>
        void LigarConferenciaDaLicenca()
        {
            // Set first, because ConferirLicencaNoFundo re-reads this flag after each await and
            // gives up when it is false.
            conferenciaLigada = true;
            int segundos;
            // The interval comes from MAGO_TESTE_LICENCA_SEG. A missing value, a non-number or
            // anything below 3 falls back to 60 seconds. For example "10" gives 10 s, and "2"
            // gives 60 s.
            if (!int.TryParse(Environment.GetEnvironmentVariable("MAGO_TESTE_LICENCA_SEG"), out segundos) || segundos < 3) segundos = 60;
            var vez = new DispatcherTimer { Interval = TimeSpan.FromSeconds(segundos) };
            vez.Tick += async (s, e) => await ConferirLicencaNoFundo(false);
            vez.Start();
            // Coming back to the window forces a check that skips the minimum-spacing rule, as
            // does the initial call below.
            Janela.Activated += async (s, e) => await ConferirLicencaNoFundo(true);
            _ = ConferirLicencaNoFundo(true);
        }

        async Task ConferirLicencaNoFundo(bool forcar)
        {
            // Confere sempre ao abrir e ao voltar pra janela (forcar). Nas conferências
            // periódicas respeita o intervalo mínimo entre uma e outra.
            var agora = DateTime.Now;
            // A periodic call returns early if less than Vigia.EspacoMinimo seconds have passed
            // since UltimaVez. UltimaVez is updated before the await, so another periodic tick
            // during a slow check is also throttled.
            if (!forcar && (agora - Licenciamento.Vigia.UltimaVez).TotalSeconds < Licenciamento.Vigia.EspacoMinimo) return;
            Licenciamento.Vigia.UltimaVez = agora;
            Licenciamento.Estado inicial;
            // A failed check is logged and changes nothing on screen.
            try { inicial = await Licenciamento.ConferirAsync(); }
            catch (Exception erro) { Check.Falha(erro, "Tela.cs:v1_6"); return; }
            if (!conferenciaLigada) return;
            // When PortaLivre is false and the state matches what the badge shows, there is
            // nothing to act on.
            if (!Licenciamento.Vigia.PortaLivre() && inicial.Tipo == licAtual) return;

            // Sem internet: tenta de novo antes de mexer na tela.
            Licenciamento.Estado a = inicial;
            try
            {
                // A SemInternet result is retried at most twice, 2.5 s apart, so at worst three
                // checks span about 5 s. The loop stops early once a different state arrives.
                for (int tentativa = 0; tentativa < 2 && a.Tipo == EstadoLicenca.SemInternet; tentativa++)
                {
                    await Task.Delay(2500);
                    // After each delay the flag and PortaLivre are re-read, since either may have
                    // changed while waiting.
                    if (!conferenciaLigada || !Licenciamento.Vigia.PortaLivre()) return;
                    a = await Licenciamento.ConferirAsync();
                }
            }
            catch (Exception erro) { Check.Falha(erro, "Tela.cs:v1_7"); return; }

            // No repaint when the type is the one already shown and the key from ChaveDoPc matches
            // the checked key. A new key with the same state still triggers a repaint.
            if (!conferenciaLigada || !Licenciamento.Vigia.PortaLivre() || (a.Tipo == licAtual && Licenciamento.ChaveDoPc() == a.Chave)) return;
            // Dispatcher.Invoke runs the block on the window's UI thread and waits for it to
            // finish.
            Janela.Dispatcher.Invoke(() =>
            {
                // Computed before repainting. The window closes when paid use is not allowed,
                // unless the activation overlay is open. That way a user in the middle of entering
                // a key is not thrown out.
                bool precisaFechar = !Licenciamento.PodePagar(a) && LicencaTela.Visibility != Visibility.Visible;
                AtualizarPilulaLicenca();
                if (precisaFechar) Janela.Close();
            });
        }

        /// <summary>
        /// Quando o PC do cliente fica sem a chave, a Bandeja pede a tela de ativação aqui.
        /// </summary>
        void OuvirPedidoDeAtivacao()
        {
            // Opens or creates the auto-reset event named by Bandeja.NomeAtivar. The access rule
            // grants the current user Modify and Synchronize, which are needed to signal it and
            // wait on it. If any of this throws, the method returns and no listener runs.
            EventWaitHandle ev;
            try
            {
                var user = System.Security.Principal.WindowsIdentity.GetCurrent().User;
                var seguranca = new System.Security.AccessControl.EventWaitHandleSecurity();
                seguranca.AddAccessRule(new System.Security.AccessControl.EventWaitHandleAccessRule(
                    user,
                    System.Security.AccessControl.EventWaitHandleRights.Modify |
                        System.Security.AccessControl.EventWaitHandleRights.Synchronize,
                    System.Security.AccessControl.AccessControlType.Allow));
                bool criado;
                ev = new EventWaitHandle(false, EventResetMode.AutoReset, Bandeja.NomeAtivar, out criado, seguranca);
            }
            catch
            { return; }

            // Each signal wakes WaitOne once, because the event resets itself. IsBackground lets
            // the process exit while this thread is still blocked waiting.
            var vigia = new Thread(() =>
            {
                Action trazer = null;
                while (ev.WaitOne())
                {
                    try
                    {
                        var pintor = Janela.Dispatcher;
                        // The delegate is built on the first signal and reused for later ones.
                        if (trazer == null) trazer = () =>
                        {
                            // A minimized window is restored first, otherwise Show and Activate
                            // would leave it minimized.
                            if (Janela.WindowState == WindowState.Minimized)
                                Janela.WindowState = WindowState.Normal;
                            Janela.Show();
                            Janela.Activate();
                            Janela.Topmost = true;                 // traz pra frente
                            Janela.Topmost = false;                // e solta, pra ficar no jeito
                            // Quem já pode usar a versão paga não precisa ver a ativação.
                            if (Licenciamento.PodePagar()) return;
                            AbrirAtivacao("A ventoinha e as luzes RGB fazem parte da versão paga. Cole sua chave para liberar.");
                        };
                        // BeginInvoke queues the work on the UI thread without blocking, so the
                        // listener returns to waiting immediately. The surrounding catch keeps the
                        // loop alive if queuing fails.
                        pintor.BeginInvoke(trazer);
                    }
                    catch { }
                }
            })
            { IsBackground = true, Name = "Pedido de ativacao" };
            vigia.Start();
        }

        /// <summary>
        /// Shows the activation overlay, prefilled with the stored key. A null message hides the
        /// message box instead of leaving old text visible.
        /// </summary>
        void AbrirAtivacao(string mensagemInicial)
        {
            LicCampo.Text = Licenciamento.Atual().Chave;
            PreencherAtivacao();
            if (mensagemInicial != null) MensagemLicenca(mensagemInicial, Cores.Amarelo);
            else LicMsgBox.Visibility = Visibility.Collapsed;
            // Clearing the opacity animation first is needed: a running or held animation would
            // override the local Opacity value set next.
            LicencaTela.BeginAnimation(UIElement.OpacityProperty, null);
            LicencaTela.Opacity = 1;
            LicencaTela.Visibility = Visibility.Visible;
            // Called after the visibility change because AtualizarDesfoque reads
            // LicencaTela.Visibility.
            AtualizarDesfoque();
            LicCampo.Focus();
            // With the overlay now visible, a forced check here can repaint the badge without
            // closing the window.
            if (conferenciaLigada) _ = ConferirLicencaNoFundo(true);
        }

        /// <summary>
        /// Fills the overlay's title, text, buttons and footer from the current licence state and
        /// seller data.
        /// </summary>
        void PreencherAtivacao()
        {
            var e = Licenciamento.Atual();
            // The remove button appears only when a key is stored.
            LicRemover.Visibility = e.Chave.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
            bool temVendedor = Licenciamento.RenovaComRevendedor(e);
            // With a seller, quem is the seller's first name, or "quem te vendeu" when that comes
            // back empty. Without a seller it is "o Mago Booster".
            string quem = temVendedor ? Licenciamento.PrimeiroNome(e.VendedorNome) : "";
            if (quem.Length == 0) quem = temVendedor ? "quem te vendeu" : "o Mago Booster";
            if (e.Chave.Length == 0) LicComprarTexto.Text = "Não tenho chave? Pedir no WhatsApp";
            else LicComprarTexto.Text = temVendedor ? "Renovar com " + quem + " no WhatsApp" : "Renovar pelo Pix";

            // Both Ativa and Teste count as usable. Every other state offers the free mode and
            // shows the footer.
            bool ativa = e.Tipo == EstadoLicenca.Ativa ||
                         e.Tipo == EstadoLicenca.Teste;
            LicFechar.Content = ativa ? "Fechar" : "Usar no modo grátis";
            E<TextBlock>("LicRodape").Visibility = ativa ? Visibility.Collapsed : Visibility.Visible;

            switch (e.Tipo)
            {
                case EstadoLicenca.Ativa:
                    LicTitulo.Text = Licenciamento.PrecisaRenovar(e) ? "Sua assinatura está acabando" : "Assinatura ativa";
                    // Singular "dia" is used only when DiasRestantes is exactly 1. For example, 1
                    // gives "Vence em 1 dia", and 5 gives "Vence em 5 dias".
                    LicTexto.Text = Licenciamento.PrecisaRenovar(e)
                        ? "Vence em " + e.DiasRestantes + (e.DiasRestantes == 1 ? " dia" : " dias") + ". Renove com " + quem + " para não perder as funções pagas."
                        : "Vale por mais " + e.DiasRestantes + " dias." + (temVendedor ? " Chave de " + quem + "." : "");
                    break;
                case EstadoLicenca.Teste:
                    LicTitulo.Text = "Teste ativo";
                    LicTexto.Text = "Teste grátis: mais " + e.DiasRestantes + (e.DiasRestantes == 1 ? " dia." : " dias.") +
                        " Quando o teste acabar, as otimizações voltam ao normal; com a chave, ficam." +
                        (Licenciamento.PrecisaRenovar(e) ? " Peça a sua chave com " + quem + "." : "");
                    break;
                case EstadoLicenca.Vencida:
                    // e.Teste separates an ended trial from an expired paid subscription within
                    // the same Vencida state.
                    LicTitulo.Text = e.Teste ? "Teste grátis encerrado" : "Assinatura vencida";
                    LicTexto.Text = e.Teste
                        ? "As otimizações do teste voltaram ao normal. Ative uma chave com " + quem + " e o Mago Booster otimiza de novo."
                        : "Renove com " + quem + " pelo botão verde e o Mago Booster libera sozinho.";
                    break;
                case EstadoLicenca.Bloqueada:
                    LicTitulo.Text = "Chave bloqueada";
                    LicTexto.Text = "Esta chave foi bloqueada. Fale com " + quem + ".";
                    break;
                case EstadoLicenca.SemInternet:
                    LicTitulo.Text = "Precisa reconfirmar";
                    LicTexto.Text = "Faz tempo que não conferimos a chave. Conecte à internet e clique em Ativar.";
                    break;
                default:
                    LicTitulo.Text = "Ativar o Mago Booster";
                    LicTexto.Text = "Cole a chave que você recebeu para liberar tudo.";
                    break;
            }
        }

        /// <summary>
        /// Path of aviso-pc.txt inside Sistema.PastaDados, built again on each read.
        /// </summary>
        static string ArqAvisoPc { get { return Path.Combine(Sistema.PastaDados, "aviso-pc.txt"); } }

        /// <summary>
        /// Rebuilds the slow-PC panel in one of three modes: causas null means not yet analysed,
        /// erro set shows the error, otherwise one card per cause. If LentoLista cannot be found,
        /// the method leaves quietly.
        /// </summary>
        void MontarLento(List<Causa> causas, string erro = null)
        {
            StackPanel caixa;
            try { caixa = E<StackPanel>("LentoLista"); }
            catch { return; }
            Func<string, Style> estilo = n => (Style)Janela.FindResource(n);

            // Cleared before rebuilding so repeated calls replace the cards instead of stacking
            // them.
            caixa.Children.Clear();

            // Cabeçalho com o botão de descobrir/atualizar
            var topo = new Grid();
            // The header uses three columns: icon, stretching text, and the button at its natural
            // width.
            topo.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            topo.ColumnDefinitions.Add(new ColumnDefinition());
            topo.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            topo.Children.Add(new Border
            {
                Width = 46, Height = 46, CornerRadius = new CornerRadius(13),
                Background = Cores.Pincel("#1F7C3AED"), VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock { Text = "\uE721", FontFamily = (FontFamily)Janela.FindResource("Icones"),
                    FontSize = 22, Foreground = Cores.Pincel("#A78BFA"),
                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
            });

            var textos = new StackPanel { Margin = new Thickness(16, 0, 16, 0), VerticalAlignment = VerticalAlignment.Center };
            textos.Children.Add(new TextBlock { Text = "Por que meu PC está lento?", FontFamily = (FontFamily)Janela.FindResource("Tecnica"), FontSize = 17, FontWeight = FontWeights.SemiBold });
            // The summary text prefers the error, then the introduction when nothing was analysed,
            // then Diagnostico.Resumo of the causes.
            string resumo = erro ??
                (causas == null
                    ? "O Mago olha o que está aberto, a memória, o disco e o que abre com o Windows, e mostra o motivo com o conserto. Leva uns 20 segundos."
                    : Diagnostico.Resumo(causas));
            // The colour order is: error yellow, not analysed grey, empty list green, any cause
            // with Peso 0 red, otherwise yellow.
            Brush corResumo = erro != null ? Cores.Amarelo
                          : causas == null ? Cores.Pincel("#8B93A7")
                          : causas.Count == 0 ? Cores.Verde
                          : causas.Any(c => c.Peso == 0) ? Cores.Vermelho : Cores.Amarelo;
            // The check mark is added only for an analysis that found no causes.
            var resumoTexto = new TextBlock { Text = (causas != null && causas.Count == 0 ? "✓ " : "") + resumo, Foreground = corResumo, FontSize = 12.5, Margin = new Thickness(0, 3, 0, 0), TextWrapping = TextWrapping.Wrap };
            AutomationProperties.SetAutomationId(resumoTexto, "LentoResumo");
            textos.Children.Add(resumoTexto);
            Grid.SetColumn(textos, 1);
            topo.Children.Add(textos);

            var descobrir = new Button
            {
                Content = causas == null ? "DESCOBRIR AGORA" : "Olhar de novo",
                Style = estilo(causas == null ? "BotaoNeon" : "BotaoVidro"),
                VerticalAlignment = VerticalAlignment.Center, MinWidth = 150
            };
            AutomationProperties.SetName(descobrir, "Por que meu PC está lento");
            descobrir.Click += async (s, e) => await DescobrirLento();
            Grid.SetColumn(descobrir, 2);
            topo.Children.Add(descobrir);
            caixa.Children.Add(topo);

            // In the not-yet-analysed mode only the header is shown.
            if (causas == null) return;

            foreach (var c in causas)
            {
                // Peso 0 maps to red, 1 to amber, and any other value to cyan. The "#14" and "#55"
                // prefixes add alpha to the same colour, giving a faint fill and a stronger
                // border.
                string cor = c.Peso == 0 ? "F87171" : (c.Peso == 1 ? "FBBF24" : "22D3EE");
                var caixaCausa = new Border
                {
                    CornerRadius = new CornerRadius(12), Padding = new Thickness(16, 12, 16, 12),
                    Margin = new Thickness(0, 12, 0, 0),
                    Background = Cores.Pincel("#14" + cor),
                    BorderBrush = Cores.Pincel("#55" + cor), BorderThickness = new Thickness(1)
                };
                var miolo = new StackPanel();
                // Only Peso 2 gets the info icon; every other weight shows the warning icon.
                miolo.Children.Add(new TextBlock { Text = (c.Peso == 2 ? "ℹ " : "⚠ ") + c.Titulo, FontSize = 14.5, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
                miolo.Children.Add(new TextBlock { Text = c.Texto, FontSize = 12.8, Foreground = Cores.Pincel("#C0C6D4"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) });
                // A cause gets an action button only when Botao is non-empty, so Botao must not be
                // null.
                if (c.Botao.Length > 0)
                {
                    var acao = new Button
                    {
                        Content = c.Botao,
                        Style = estilo(c.Peso == 0 ? "BotaoNeon" : "BotaoVidro"),
                        HorizontalAlignment = HorizontalAlignment.Left, MinWidth = 150,
                        Margin = new Thickness(0, 10, 0, 0)
                    };
                    AutomationProperties.SetName(acao, c.Botao);
                    // The foreach variable is fresh on each pass, so each button resolves its own
                    // cause.
                    acao.Click += async (s, e) => await ResolverCausa(c);
                    miolo.Children.Add(acao);
                }
                caixaCausa.Child = miolo;
                caixa.Children.Add(caixaCausa);
            }
        }

        /// <summary>
        /// Hides the overlay, then repaints the badge and the blur to match the now-hidden overlay.
        /// </summary>
        void FecharAtivacao()
        {
            LicencaTela.Visibility = Visibility.Collapsed;
            AtualizarPilulaLicenca();
            AtualizarDesfoque();
        }

        /// <summary>
        /// The page behind is blurred to 16 while the licence overlay, dialog or loading cover is
        /// visible, and is sharp otherwise.
        /// </summary>
        void AtualizarDesfoque()
        {
            bool coberta = LicencaTela.Visibility == Visibility.Visible || Dialogo.Visibility == Visibility.Visible || Carregando.Visibility == Visibility.Visible;
            double raio = coberta ? 16 : 0;
            // Already within 0.1 of the target, so restarting the 180 ms animation is skipped.
            if (Math.Abs(desfoque.Radius - raio) < 0.1) return;
            desfoque.BeginAnimation(BlurEffect.RadiusProperty, new DoubleAnimation(raio, TimeSpan.FromMilliseconds(180)));
        }

        void MensagemLicenca(string texto, Brush cor)
        {
            LicMsg.Text = texto;
            LicMsg.Foreground = cor;
            // The colour is matched by reference. Only the exact Cores.Verde or Cores.Vermelho
            // instances get their own backgrounds; any other brush gets the amber one.
            LicMsgBox.Background = ReferenceEquals(cor, Cores.Verde) ? Cores.VerdeFundo
                                 : ReferenceEquals(cor, Cores.Vermelho) ? Cores.VermelhoFundo : Cores.AmareloFundo;
            LicMsgBox.Visibility = Visibility.Visible;
        }

        void AbrirGrupo()
        {
            // The counter rises even in test mode, where the link is only logged and no browser
            // opens.
            GrupoAberto++;
            Log("Grupo do WhatsApp: abrindo " + Grupo.Link + (modoTeste ? " (teste: o navegador não abre)" : ""));
            if (modoTeste) return;
            // When Grupo.Abrir reports failure, the link is shown so it can be copied by hand.
            if (!Grupo.Abrir())
                Avisar("Grupo do WhatsApp", "Não consegui abrir o navegador. O link do grupo é:\n" + Grupo.Link, false);
        }

        void MontarDiscosAnalisador()
        {
            AnalisadorDiscos.Children.Clear();
            // Only fixed drives that are ready get a button. For example "C:\" becomes "C:", and
            // used space is total size minus available free space.
            foreach (DriveInfo d in DriveInfo.GetDrives().Where(x => x.DriveType == DriveType.Fixed && x.IsReady))
            {
                string letra = d.Name.TrimEnd('\\');
                var bt = new Button
                {
                    Margin = new Thickness(0, 0, 8, 0), Tag = letra,
                    Content = letra + "   " + Maquina.Bytes(d.TotalSize - d.AvailableFreeSpace) + " usados"
                };
                AutomationProperties.SetAutomationId(bt, "Disco:" + letra);
                bt.Click += (s, e) => { discoEscolhido = letra; PintarDiscos(); };
                AnalisadorDiscos.Children.Add(bt);
            }
            // Defaults to "C:" on the first build. If no such drive exists, no button is
            // highlighted.
            if (discoEscolhido == null) discoEscolhido = "C:";
            PintarDiscos();
        }

        void PintarDiscos()
        {
            // Highlights the button whose Tag equals discoEscolhido. Every child of
            // AnalisadorDiscos is cast to Button.
            foreach (Button bt in AnalisadorDiscos.Children)
            {
                bool marcado = (string)bt.Tag == discoEscolhido;
                bt.Style = (Style)Janela.FindResource(marcado ? "BotaoAlerta" : "BotaoVidro");
            }
        }

        /// <summary>
        /// Syncs the report tab with the open service session. Form fields are overwritten only
        /// when preencherCampos is true, so an ordinary refresh keeps what the user typed.
        /// </summary>
        void AtualizarRelatorioUi(bool preencherCampos = false)
        {
            Atendimento ativo = Relatorio.AtendimentoAtual();
            bool ha = ativo != null;
            if (ha && preencherCampos)
            {
                RelCliente.Text = ativo.Cliente;
                RelTelefone.Text = ativo.Telefone;
                RelObs.Text = ativo.Observacoes;
            }
            RelStatus.Text = ha ? "Atendimento em andamento" : "Nenhum atendimento aberto";
            RelStatus.Foreground = ha ? Cores.Ciano : Brushes.White;
            RelStatusTexto.Text = ha
                ? ativo.Cliente + ", começou em " + ativo.Antes.Quando.ToString("dd/MM 'às' HH:mm") +
                  ". Otimize nas outras abas e volte aqui para finalizar."
                : "Escreva o cliente e clique em Iniciar para medir o PC antes de mexer.";
            // Start is enabled only without an open session; finish and cancel only with one.
            BtIniciarAtendimento.IsEnabled = !ha;
            BtFinalizarAtendimento.IsEnabled = ha;
            BtCancelarAtendimento.IsEnabled = ha;
            RelCliente.IsEnabled = true;
            if (ha)
            {
                FotoPC f = ativo.Antes;
                string livres = string.Join("   ", f.Discos.Select(d => d.Letra + " " + Maquina.Bytes(d.Livre) + " livres"));
                RelAntes.Text =
                    "Espaço livre: " + livres +
                    "\nArquivos temporários e caches: " + Maquina.Bytes(f.Lixo) +
                    "\nProgramas abrindo com o Windows: " + f.InicioLigados + " de " + f.InicioTotal +
                    "\nOtimizações aplicadas: " + f.AjustesAplicados + " de " + f.AjustesTotal +
                    "\nProgramas instalados: " + f.Programas +
                    "\nDiscos: " + string.Join(", ", f.SaudeDiscos.Select(s => s.Replace("|", " "))) +
                    "\nTelas azuis guardadas: " + f.Minidumps +
                    "   ·   Paginação: " + f.Paginacao;
            }
            else RelAntes.Text = "Aparece aqui quando o atendimento começar.";

            // The list of generated reports is rebuilt on every refresh.
            RelLista.ItemsSource = Relatorio.RelatoriosGerados().Select(c => new RelatorioVM(c)).ToList();
        }

        /// <summary>
        /// Closes the open session through Relatorio. The form is refreshed from the session on
        /// success and on failure alike, before the error is shown or the path is logged.
        /// </summary>
        async Task FinalizarAtendimento()
        {
            Atendimento atendimento = Relatorio.AtendimentoAtual();
            if (atendimento == null) { Avisar("Relatório", "Inicie um atendimento antes de finalizar.", false); return; }
            string caminho = null;
            string erro = null;
            try { caminho = Relatorio.FinalizarAtendimento(atendimento); }
            catch (Exception e) { erro = e.Message ?? e.ToString(); }

            AtualizarRelatorioUi(preencherCampos: true);
            if (erro != null) { Avisar("Relatório", "Não consegui fechar este atendimento.\nMotivo: " + erro, false); return; }
            Log("Relatório gerado: " + caminho);
        }

    }
}
