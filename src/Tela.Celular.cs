/*
 * Drives the phone tab of the main window. It reads the tray's key=value status file into a
 * SituacaoCelular and rebuilds the tab's cards only when a summary key of that status changes. A
 * one-second DispatcherTimer started by AbrirAbaCelular calls MontarAbaCelular, which first
 * advances the QR flow through AcompanharQr. A request stamp in qrPedidoEm waits for a QR file
 * created at or after it, and then for a pairing newer than it. Other processes reach this window
 * through a session-local named event, and this window reaches the tray by opening the tray's
 * named events in PedirABandeja. The tail holds small one-line helpers for the adjustment and
 * cleanup lists.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Windows.Automation;
using System.Windows.Markup;
using Microsoft.Win32;

namespace CydaZo
{
    public partial class Tela
    {
        // ----- celular -----
        // Sobe a janela e abre o QR code quando o evento do Windows é sinalizado.
        void OuvirPedidoDoCelular()
        {
            // Declared outside the try so the listener thread can capture the handle once creation
            // has succeeded.
            EventWaitHandle ev;
            try
            {
                // The ACL gives the current Windows user the rights to wait on the event
                // (Synchronize) and to signal it (Modify).
                var seguranca = new System.Security.AccessControl.EventWaitHandleSecurity();
                seguranca.AddAccessRule(new System.Security.AccessControl.EventWaitHandleAccessRule(
                    System.Security.Principal.WindowsIdentity.GetCurrent().User,
                    System.Security.AccessControl.EventWaitHandleRights.Synchronize | System.Security.AccessControl.EventWaitHandleRights.Modify,
                    System.Security.AccessControl.AccessControlType.Allow));
                bool criado;
                // AutoReset clears the event as soon as one waiter wakes, so each Set opens the
                // window once. The Local\ prefix keeps the name inside the current session. If the
                // event already exists it is opened instead of created; criado is not used either
                // way. Any exception here returns before a listener thread is started.
                ev = new EventWaitHandle(false, EventResetMode.AutoReset, "Local\\CydaZoPainelCelular", out criado, seguranca);
            }
            catch { return; }
            // The thread spends its life blocked in WaitOne. Because it is a background thread, it
            // does not keep the process alive after the UI exits.
            new System.Threading.Thread(delegate()
            {
                while (ev.WaitOne())
                {
                    try
                    {
                        // WaitOne runs off the UI thread, so the window work is queued to the
                        // dispatcher with BeginInvoke, which does not wait. The surrounding catch
                        // swallows any exception from queuing so the loop keeps listening.
                        Janela.Dispatcher.BeginInvoke(new Action(delegate
                        {
                            // Only a minimized window is set back to Normal; a maximized window
                            // keeps its state.
                            if (Janela.WindowState == WindowState.Minimized) Janela.WindowState = WindowState.Normal;
                            Janela.Show(); Janela.Activate();
                            // Activate sozinho às vezes não traz para a frente (regra do Windows).
                            Janela.Topmost = true; Janela.Topmost = false;
                            // Runs on the UI thread, after the window has been brought forward.
                            AbrirCelularComQr();
                        }));
                    }
                    catch { }
                }
            }) { IsBackground = true, Name = "Pedido do celular" }.Start();
        }

        // O QR code só conta depois que a bandeja carimbou o de ESTE pedido.
        void AcompanharQr(SituacaoCelular sit)
        {
            // qrPedidoEm holds the UTC tick count of the pending QR request, and zero means no
            // request. With no request, neither the pairing nor the QR file is checked.
            if (qrPedidoEm == 0) return;
            // A pairing stamp newer than the request means this QR was used. The request and the
            // held QR are cleared, so the next rebuild drops the QR card. Example: with the
            // request at tick 1000, pareado=1200 counts as connected, while pareado=900 is an
            // older pairing and is ignored.
            if (sit.Pareado > qrPedidoEm)
            {
                Log("Celular: conectado pelo QR code (" + sit.Celular + ")");
                qrPedidoEm = 0; qrAtual = null;
                return;
            }
            // The file is polled only while nothing is held, neither a QR nor an error. In test
            // mode it is never read here.
            if (qrAtual == null && !modoTeste)
            {
                InfoQr lido = null;
                // A read or parse exception leaves lido null, and the next tick polls again.
                try { lido = LerQr(File.ReadAllText(Bandeja.ArquivoQr)); } catch { }
                // Criado must not predate the request, so a QR file left over from an earlier
                // request is ignored.
                if (lido != null && lido.Criado >= qrPedidoEm) { qrAtual = lido; return; }
                // Se o relógio não responde em 20s, desiste para não ficar parado.
                if (DateTime.UtcNow.Ticks - qrPedidoEm > TimeSpan.FromSeconds(20).Ticks)
                    qrAtual = new InfoQr { Erro = "O Mago perto do relógio não respondeu. Confira se ele está aberto e tente de novo.", Criado = qrPedidoEm };
            }
        }

        /// <summary>
        /// An error entry never counts as expired, so the error card stays until the user retries
        /// or cancels. Expira is compared on the same UTC tick clock as qrPedidoEm.
        /// </summary>
        bool QrVencido { get { return qrAtual != null && qrAtual.Erro.Length == 0 && DateTime.UtcNow.Ticks >= qrAtual.Expira; } }
        // Roda todo segundo: desconta o tempo que falta.
        void AtualizarTempoQr()
        {
            // Nothing to count without the live card's timer text, without a QR, or on an error.
            if (tempoQr == null || qrAtual == null || qrAtual.Erro.Length > 0) return;
            // Math.Max clamps a past deadline to zero. Example: 90 seconds left gives
            // (int)TotalMinutes = 1 and Seconds = 30, so the text reads "1:30". Past the deadline
            // it reads "0:00" until the rebuild switches to the expired card.
            TimeSpan falta = TimeSpan.FromTicks(Math.Max(0, qrAtual.Expira - DateTime.UtcNow.Ticks));
            tempoQr.Text = "Vale por " + (int)falta.TotalMinutes + ":" + falta.Seconds.ToString("00") + ". Depois, gere outro.";
        }

        /// <summary>
        /// Picks one of three cards from qrAtual: waiting when it is null, error when Erro is
        /// non-empty, otherwise the QR itself, live or expired.
        /// </summary>
        UIElement CartaoQr()
        {
            FontFamily tecnica = (FontFamily)Janela.FindResource("Tecnica");
            WrapPanel botoes = new WrapPanel { Margin = new Thickness(0, 16, 0, 0) };
            StackPanel pilha = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            pilha.Children.Add(new TextBlock { Text = "CONECTAR CELULAR", Style = (Style)Janela.FindResource("Rotulo") });
            // Reset first so AtualizarTempoQr never writes into a text block from a discarded
            // card. Only the live branch below assigns it again.
            tempoQr = null;

            if (qrAtual == null)
            {
                pilha.Children.Add(TextoCelular("Gerando o QR code...", 18, Brushes.White, true, 4));
                pilha.Children.Add(TextoCelular("Leva um instante.", 13, Cores.Cinza, false, 4));
                botoes.Children.Add(BotaoCelular("CANCELAR", false, "CelularQrCancelar", CancelarQr));
                pilha.Children.Add(botoes);
                return CartaoCelular(pilha, Cores.Pincel("#4422D3EE"));
            }

            if (qrAtual.Erro.Length > 0)
            {
                pilha.Children.Add(TextoCelular("Não deu para gerar o QR code", 18, Brushes.White, true, 4));
                pilha.Children.Add(TextoCelular(qrAtual.Erro, 13, Cores.Amarelo, false, 4));
                botoes.Children.Add(BotaoCelular("TENTAR DE NOVO", true, "CelularQrDeNovo", PedirQr));
                botoes.Children.Add(BotaoCelular("CANCELAR", false, "CelularQrCancelar", CancelarQr));
                pilha.Children.Add(botoes);
                return CartaoCelular(pilha, Cores.Amarelo);
            }

            // Read once so the whole card agrees on expiry even if the deadline passes while it is
            // being built.
            bool vencido = QrVencido;
            QrCodigo qr = null;
            // If generation throws, qr stays null and the white frame is drawn empty rather than
            // failing the whole card.
            try { qr = QrCodigo.Gerar(qrAtual.Url, -1); } catch { }

            Grid linha = new Grid();
            linha.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            linha.ColumnDefinitions.Add(new ColumnDefinition());

            // The expired QR is still drawn, but at 0.15 opacity.
            Border fundoQr = new Border
            {
                Background = Brushes.White, CornerRadius = new CornerRadius(14), Padding = new Thickness(6),
                Width = 236, Height = 236, VerticalAlignment = VerticalAlignment.Top,
                Opacity = vencido ? 0.15 : 1
            };
            if (qr != null)
            {
                Image img = new Image { Source = ImagemQr(qr), Stretch = Stretch.Uniform };
                // Nearest-neighbour scaling keeps the module edges hard when Uniform stretch
                // enlarges the bitmap. Smoothing would blur them.
                RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.NearestNeighbor);
                AutomationProperties.SetAutomationId(img, "CelularQr");
                fundoQr.Child = img;
            }
            linha.Children.Add(fundoQr);

            StackPanel direita = new StackPanel { Margin = new Thickness(24, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            direita.Children.Add(new TextBlock { Text = "CONECTAR CELULAR", Style = (Style)Janela.FindResource("Rotulo") });
            direita.Children.Add(TextoCelular(vencido ? "O QR code venceu" : "Aponte a câmera do celular", 20, Brushes.White, true, 4));
            direita.Children.Add(TextoCelular(vencido ? "Por segurança, cada QR vale 5 minutos e uma vez só." : "O app do Mago abre no celular. Toque em Instalar para ter o ícone na tela.", 13, Cores.Cinza, false, 6));

            // The short code appears only when it is exactly eight characters, split 4+4 (for
            // example "ABCD1234" becomes "ABCD 1234"). Any other length hides both the code and
            // the countdown.
            if (!vencido && qrAtual.Codigo.Length == 8)
            {
                TextBlock cod = new TextBlock
                {
                    Text = qrAtual.Codigo.Substring(0, 4) + " " + qrAtual.Codigo.Substring(4),
                    FontFamily = tecnica, FontSize = 26, FontWeight = FontWeights.SemiBold,
                    Foreground = Cores.Ciano, Margin = new Thickness(0, 14, 0, 0)
                };
                AutomationProperties.SetAutomationId(cod, "CelularQrCodigo");
                direita.Children.Add(cod);
                tempoQr = TextoCelular("", 12.5, Cores.Cinza, false, 2);
                AutomationProperties.SetAutomationId(tempoQr, "CelularQrTempo");
                direita.Children.Add(tempoQr);
                // Fills the countdown right away instead of leaving it blank until the next timer
                // tick.
                AtualizarTempoQr();
            }

            // Once the QR has expired, this becomes the primary (neon) button.
            botoes.Children.Add(BotaoCelular("GERAR OUTRO", vencido, "CelularQrOutro", PedirQr));
            if (!vencido && qrAtual.Navegador.Length > 0)
            {
                // Copied into a local so the click opens this card's address even if qrAtual
                // changes later.
                string dest = qrAtual.Navegador;
                botoes.Children.Add(BotaoCelular("ABRIR NO NAVEGADOR", false, "CelularQrNavegador", delegate
                {
                    if (modoTeste) { Log("Abriria " + dest); return; }
                    // Failures while starting the address are ignored.
                    try { Process.Start(dest); } catch { }
                }));
            }
            botoes.Children.Add(BotaoCelular("CANCELAR", false, "CelularQrCancelar", CancelarQr));
            direita.Children.Add(botoes);
            Grid.SetColumn(direita, 1);
            linha.Children.Add(direita);

            // A live QR gets a cyan border. The expired card passes null and so keeps the Painel
            // style's border.
            return CartaoCelular(linha, vencido ? null : Cores.Pincel("#6622D3EE"));
        }

        // O texto do arquivo da bandeja vira o que a tela mostra. Ficha pura: o
        // ciclo (não marcar "celular conectado" sem a bandeja estar lá) mora aqui.
        public static SituacaoCelular LerSituacaoCelular(string texto, bool bandejaRodando)
        {
            // Bandeja is set before anything else. When the tray is not running, every other field
            // keeps its default even if an old file remains, so a leftover file cannot show a
            // phone as connected.
            SituacaoCelular s = new SituacaoCelular { Bandeja = bandejaRodando };
            if (!bandejaRodando || string.IsNullOrEmpty(texto)) return s;
            // One key=value pair per line. Lines with no '=' or starting with '=' are skipped,
            // unknown keys are ignored, and a repeated key overwrites the earlier one. Trim drops
            // the '\r' of CRLF files. Only "1" counts as true, so "pago=yes" gives false. A
            // non-numeric pareado leaves the previous value.
            foreach (string linha in texto.Split('\n'))
            {
                int i = linha.IndexOf('=');
                if (i <= 0) continue;
                string chave = linha.Substring(0, i).Trim(), val = linha.Substring(i + 1).Trim();
                if (chave == "pago") s.Pago = val == "1";
                else if (chave == "servidor") s.Servidor = val == "1";
                else if (chave == "celular") s.Celular = val;
                else if (chave == "online") s.Online = val == "1";
                else if (chave == "pareado") { long p; if (long.TryParse(val, out p)) s.Pareado = p; }
            }
            return s;
        }

        SituacaoCelular SituacaoAgora()
        {
            string texto = null;
            // A missing or locked file becomes null, which LerSituacaoCelular treats as an empty
            // status.
            try { texto = File.ReadAllText(Bandeja.ArquivoCelular); } catch { }
            return LerSituacaoCelular(texto, Bandeja.EstaRodando());
        }

        void AbrirAbaCelular()
        {
            // Clearing the cached key forces a full rebuild on open, even if the status has not
            // changed since the tab was last shown.
            ultimaSituacaoCelular = null;
            MontarAbaCelular();
            // The timer is created and its Tick handler attached only once. Later opens just
            // restart it, so handlers do not pile up.
            if (relogioCelular == null)
            {
                relogioCelular = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
                relogioCelular.Tick += delegate { MontarAbaCelular(); };
            }
            relogioCelular.Start();
        }
        /// <summary>
        /// Stopping only pauses the timer; it and its handler are kept for the next open.
        /// </summary>
        void FecharAbaCelular() { if (relogioCelular != null) relogioCelular.Stop(); }

        void PedirABandeja(string sinal)
        {
            // In test mode nothing is signalled; the request is only logged.
            if (modoTeste) { Log("Pediria à bandeja: " + sinal); return; }
            EventWaitHandle ev;
            // Opening by name succeeds only while the tray holds the event. Dispose closes just
            // this process's handle, after Set has been delivered.
            if (EventWaitHandle.TryOpenExisting(sinal, out ev))
            {
                ev.Set(); ev.Dispose();
                return;
            }
            // Bandeja fechada: sobe na hora e o pedido vai assim que ela estiver
            // escutando.
            Bandeja.GarantirRodando();
            // One retry, four seconds later. If the event still does not exist then, nothing more
            // is done.
            DispatcherTimer tentar = new DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };
            tentar.Tick += delegate
            {
                // Stopped first so the retry runs a single time.
                tentar.Stop();
                EventWaitHandle ev2;
                if (EventWaitHandle.TryOpenExisting(sinal, out ev2)) { ev2.Set(); ev2.Dispose(); }
            };
            tentar.Start();
        }

        // Os cartões de cada assunto.
        Border CartaoCelular(UIElement conteudo, Brush borda)
        {
            Border b = new Border
            {
                Style = (Style)Janela.FindResource("Painel"),
                Padding = new Thickness(22, 18, 22, 18),
                Margin = new Thickness(0, 0, 0, 12),
                Child = conteudo
            };
            // A null brush leaves the border from the Painel style.
            if (borda != null) b.BorderBrush = borda;
            return b;
        }

        /// <summary>
        /// acima is the top margin. Every block wraps, so long status text grows downward instead
        /// of being clipped.
        /// </summary>
        TextBlock TextoCelular(string t, double tamanho, Brush cor, bool forte = false, double acima = 0)
        {
            return new TextBlock
            {
                Text = t, FontSize = tamanho, Foreground = cor,
                FontWeight = forte ? FontWeights.SemiBold : FontWeights.Normal,
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, acima, 0, 0)
            };
        }

        // O botão de cada ação do celular. Cada um carrega o identificador de
        // automação dele.
        Button BotaoCelular(string texto, bool principal, string automacao, Action acao)
        {
            // principal chooses the BotaoNeon style over BotaoVidro.
            Button b = new Button
            {
                Content = texto, Style = (Style)Janela.FindResource(principal ? "BotaoNeon" : "BotaoVidro"),
                Margin = new Thickness(0, 0, 10, 0), Padding = new Thickness(20, 0, 20, 0)
            };
            AutomationProperties.SetAutomationId(b, automacao);
            // The handler wraps acao, so any Action can serve as a click.
            b.Click += delegate { acao(); };
            return b;
        }

        void MontarAbaCelular()
        {
            StackPanel painel;
            // If the panel lookup throws, the tab is left as it is.
            try { painel = E<StackPanel>("PainelCelular"); }
            catch { return; }

            SituacaoCelular sit = SituacaoAgora();
            // AcompanharQr runs before the key is built so that QR changes made on this tick are
            // part of it.
            AcompanharQr(sit);
            // Os segundos contam, então só monta a tela de novo quando o conteúdo muda.
            string chave = string.Join("|", new string[]
            {
                sit.Bandeja.ToString(), sit.Pago.ToString(), sit.Servidor.ToString(), sit.Celular, sit.Online.ToString(),
                Licenciamento.PodePagar().ToString(), qrPedidoEm.ToString(),
                qrAtual == null ? "" : qrAtual.Criado.ToString() + qrAtual.Erro, QrVencido.ToString()
            });
            // When the key matches, only the countdown text is updated. Example: a live QR with
            // 3:10 left keeps the same key every second. When it expires, QrVencido flips, the key
            // changes, and the cards are rebuilt.
            if (chave == ultimaSituacaoCelular) { AtualizarTempoQr(); return; }
            ultimaSituacaoCelular = chave;

            painel.Children.Clear();
            Style rotulo = (Style)Janela.FindResource("Rotulo");
            FontFamily tecnica = (FontFamily)Janela.FindResource("Tecnica");
            FontFamily icones = (FontFamily)Janela.FindResource("Icones");

            WrapPanel botoes = new WrapPanel { Margin = new Thickness(0, 16, 0, 0) };
            bool com = Licenciamento.PodePagar();
            string nomeCelular;
            Brush corStatus;
            string oQueEIsso;

            // The checks run in priority order: license, tray, key check, server, phone present,
            // connected. The first failing condition picks the text, so a closed tray with the
            // server down shows the tray message.
            if (!com)
            {
                nomeCelular = "Faz parte da versão paga";
                corStatus = Cores.Amarelo;
                oQueEIsso = "Com a chave ativa, o celular liga o Modo Jogo, otimiza, limpa, troca as luzes e desliga o PC de qualquer lugar.";
                botoes.Children.Add(BotaoCelular("ATIVAR CHAVE", true, "CelularAtivar", delegate
                {
                    AbrirAtivacao("O controle pelo celular faz parte da versão paga. Ative a chave para usar.");
                }));
            }
            else if (!sit.Bandeja)
            {
                nomeCelular = "O Mago perto do relógio está fechado";
                corStatus = Cores.Amarelo;
                oQueEIsso = "É ele que conversa com o celular. Abra de novo para o celular voltar a funcionar.";
                botoes.Children.Add(BotaoCelular("ABRIR PERTO DO RELÓGIO", true, "CelularAbrirBandeja", delegate
                {
                    if (!modoTeste) Bandeja.GarantirRodando();
                    // Clearing the key makes the next tick rebuild even if the tray's status file
                    // has not changed yet.
                    ultimaSituacaoCelular = null;
                }));
            }
            else if (!sit.Pago)
            {
                nomeCelular = "Conferindo a chave...";
                corStatus = Cores.Cinza;
                oQueEIsso = "O Mago perto do relógio ainda está conferindo a chave. Leva alguns segundos.";
            }
            else if (!sit.Servidor)
            {
                nomeCelular = "Sem conexão com o servidor do Mago";
                corStatus = Cores.Amarelo;
                oQueEIsso = "Confira a internet deste PC. O Mago tenta de novo sozinho, e o celular volta assim que conectar.";
            }
            else if (!sit.TemCelular)
            {
                nomeCelular = "Nenhum celular conectado";
                corStatus = Cores.Cinza;
                oQueEIsso = "Conecte o seu celular e controle este PC de qualquer lugar, pelo Wi-Fi ou pelos dados móveis.";
                // The connect button appears only when no QR request is pending; while one is
                // pending, the QR card's own buttons take over.
                if (qrPedidoEm == 0) botoes.Children.Add(BotaoCelular("CONECTAR CELULAR", true, "CelularConectar", PedirQr));
            }
            else
            {
                nomeCelular = sit.Celular;
                corStatus = Cores.Verde;
                oQueEIsso = sit.Online ? "Conectado, com o app aberto agora." : "Conectado. O app está fechado no celular neste momento.";
                if (qrPedidoEm == 0) botoes.Children.Add(BotaoCelular("TROCAR CELULAR", false, "CelularTrocar", PedirQr));
                botoes.Children.Add(BotaoCelular("DESCONECTAR", false, "CelularDesconectar", delegate
                {
                    // sit is the status from this build. If the app was online then, an
                    // "encerrar=" line with the current UTC ticks is written before the tray is
                    // asked to disconnect. A write failure still lets the request go out.
                    if (sit.Online) try { Escrever(CofreLigacao.Caminho, "encerrar=" + DateTime.UtcNow.Ticks + "\n"); } catch { }
                    PedirABandeja(Bandeja.SinalDesconectarCelular);
                    ultimaSituacaoCelular = null;
                }));
            }

            Grid cartao = new Grid();
            cartao.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            cartao.ColumnDefinitions.Add(new ColumnDefinition());
            Border icone = new Border
            {
                Width = 58, Height = 58, CornerRadius = new CornerRadius(16),
                Background = Cores.Pincel("#1422D3EE"), BorderBrush = Cores.Pincel("#3322D3EE"), BorderThickness = new Thickness(1),
                VerticalAlignment = VerticalAlignment.Top,
                Child = new TextBlock { Text = "\uE8EA", FontFamily = icones, FontSize = 26, Foreground = corStatus,
                                        HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
            };
            StackPanel lado = new StackPanel { Margin = new Thickness(18, 0, 0, 0) };
            lado.Children.Add(new TextBlock { Text = "CELULAR", Style = rotulo });
            TextBlock nome = TextoCelular(nomeCelular, 20, Brushes.White, true, 4);
            nome.FontFamily = tecnica;
            AutomationProperties.SetAutomationId(nome, "CelularSituacao");
            lado.Children.Add(nome);
            // For a connected phone the explanation is gray. Every other status tints it with its
            // own color.
            lado.Children.Add(TextoCelular(oQueEIsso, 13, corStatus == Cores.Verde ? Cores.Cinza : corStatus, false, 4));
            // The button row is added only when at least one button was created.
            if (botoes.Children.Count > 0) lado.Children.Add(botoes);
            Grid.SetColumn(lado, 1);
            cartao.Children.Add(icone);
            cartao.Children.Add(lado);
            // Only a connected phone gets the green border.
            painel.Children.Add(CartaoCelular(cartao, corStatus == Cores.Verde ? Cores.Pincel("#5534D399") : null));

            // The QR card is added only with a pending request and a license that allows payment.
            if (qrPedidoEm != 0) { if (com) painel.Children.Add(CartaoQr()); }

            StackPanel como = new StackPanel();
            como.Children.Add(new TextBlock { Text = "COMO CONECTAR", Style = rotulo, Margin = new Thickness(0, 0, 0, 8) });
            string[] passos = { "Clique em Conectar celular. O QR code aparece aqui mesmo.",
                                "Aponte a câmera do celular para o QR code. O app do Mago abre no celular.",
                                "Toque em Instalar (no Android, também pelos 3 pontinhos do Chrome; no iPhone, Compartilhar e Adicionar à Tela de Início).",
                                "Pronto: o app abre pelo ícone e funciona de qualquer lugar. Um celular por PC; conectar outro troca o atual." };
            // Step numbers come from the index, 1 to 4.
            for (int i = 0; i < passos.Length; i++)
            {
                Grid linha = new Grid { Margin = new Thickness(0, 6, 0, 0) };
                linha.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(30) });
                linha.ColumnDefinitions.Add(new ColumnDefinition());
                linha.Children.Add(new TextBlock { Text = (i + 1).ToString(), FontFamily = tecnica, FontSize = 15, FontWeight = FontWeights.SemiBold, Foreground = Cores.Ciano });
                TextBlock passo = TextoCelular(passos[i], 13, Cores.Texto);
                Grid.SetColumn(passo, 1); linha.Children.Add(passo);
                como.Children.Add(linha);
            }
            painel.Children.Add(CartaoCelular(como, null));

            StackPanel faz = new StackPanel();
            faz.Children.Add(new TextBlock { Text = "O QUE DÁ PARA FAZER PELO CELULAR", Style = rotulo, Margin = new Thickness(0, 0, 0, 8) });
            string[] oque = { "Modo Jogo, Otimizar agora, as otimizações uma a uma e Desfazer tudo",
                              "Limpeza rápida e completa", "Inicialização, atualizar programas e drivers, saúde do disco, internet para jogos e check-up",
                              "Monitor completo, luzes RGB (cor de cada peça), ventoinha e curva, HUD na tela",
                              "Desinstalar programas (a janela do desinstalador abre aqui no PC)",
                              "Travar, suspender, reiniciar e desligar o PC, com contagem e botão Cancelar aqui na tela" };
            // Each capability becomes a bulleted line with a 5-pixel gap above it.
            foreach (string item in oque) faz.Children.Add(TextoCelular("•  " + item, 13, Cores.Texto, false, 5));
            faz.Children.Add(TextoCelular("Se a chave vencer, o celular é desconectado na hora e avisa o motivo. Renovou, ele volta sozinho, sem conectar de novo.", 12.5, Cores.Cinza, false, 10));
            painel.Children.Add(CartaoCelular(faz, null));

            // A atividade do celular fica no painel.
            List<Tuple<string, string>> acoes = UltimasAcoesDoCelular(8);
            // Each entry pairs a short date and time with the action text; the cap of eight comes
            // from the call above.
            StackPanel ult = new StackPanel();
            ult.Children.Add(new TextBlock { Text = "ÚLTIMAS AÇÕES PELO CELULAR", Style = rotulo, Margin = new Thickness(0, 0, 0, 8) });
            // With no matching history lines, a placeholder is shown instead of an empty card.
            if (acoes.Count == 0)
                ult.Children.Add(TextoCelular("Nada ainda. O que o celular fizer neste PC aparece aqui.", 13, Cores.Cinza));
            foreach (Tuple<string, string> a in acoes)
            {
                Grid linha = new Grid { Margin = new Thickness(0, 4, 0, 0) };
                linha.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(120) });
                linha.ColumnDefinitions.Add(new ColumnDefinition());
                linha.Children.Add(new TextBlock { Text = a.Item1, FontSize = 12, Foreground = Cores.Apagado, FontFamily = (FontFamily)Janela.FindResource("Tecnica") });
                TextBlock texto = TextoCelular(a.Item2, 12.5, Cores.Texto);
                Grid.SetColumn(texto, 1);
                linha.Children.Add(texto);
                ult.Children.Add(linha);
            }
            painel.Children.Add(CartaoCelular(ult, null));
        }

        // Últimas ações do celular, lidas do histórico, da mais nova para a mais
        // antiga. Vale qualquer linha que fale do celular.
        public static List<Tuple<string, string>> UltimasAcoesDoCelular(int quantas, string arquivo = null)
        {
            // Any exception returns whatever was collected so far, possibly an empty list.
            List<Tuple<string, string>> r = new List<Tuple<string, string>>();
            try
            {
                // Only the default path triggers Sistema.TrazerHistoricoAntigo; passing a file
                // skips that step.
                if (arquivo == null) Sistema.TrazerHistoricoAntigo();
                string caminho = arquivo ?? Path.Combine(Sistema.PastaDados, "historico.log");
                if (!File.Exists(caminho)) return r;
                string[] linhas = File.ReadAllLines(caminho);
                // Walks from the last line backward and stops once quantas entries are found, so
                // the newest come first.
                for (int i = linhas.Length - 1; i >= 0 && r.Count < quantas; i--)
                {
                    // The line must start with a "yyyy-MM-dd HH:mm:ss" stamp followed by
                    // whitespace and text that contains "celular" in any case. Group 5 is that
                    // text, and groups 3, 2 and 4 later form "dd/MM HH:mm".
                    System.Text.RegularExpressions.Match m = System.Text.RegularExpressions.Regex.Match(linhas[i], @"^(\d{4})-(\d{2})-(\d{2}) (\d{2}:\d{2}):\d{2}\s+(.*celular.*)$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                    // Text starting with "[simulacao]" is skipped. Unlike the match itself, this
                    // prefix check is case-sensitive.
                    if (!m.Success || m.Groups[5].Value.StartsWith("[simulacao]")) continue;
                    string texto = m.Groups[5].Value.Trim();
                    // Text over 110 characters is cut to 109, trimmed, and given an ellipsis, so
                    // it never exceeds 110.
                    if (texto.Length > 110) texto = texto.Substring(0, 109).TrimEnd() + "…";
                    r.Add(Tuple.Create(m.Groups[3].Value + "/" + m.Groups[2].Value + " " + m.Groups[4].Value, texto));
                }
            }
            catch { }
            return r;
        }

        static AjusteVM ParaAjusteVM(Ajuste a) { return new AjusteVM(a); }

        /// <summary>
        /// Setting Marcado on the item itself means the Lixeira entry starts unchecked wherever
        /// that item is used afterward.
        /// </summary>
        static LimpezaVM ParaLimpezaVM(ItemLimpeza i)
        {
            if (i.Nome == "Lixeira") i.Marcado = false;
            return new LimpezaVM(i);
        }
        /// <summary>
        /// Only a change to Marcado recomputes the cleanup total; every other property change is
        /// ignored.
        /// </summary>
        void AoMudarItemLimpeza(object s, System.ComponentModel.PropertyChangedEventArgs e) { if (e.PropertyName == "Marcado") AtualizarTotalLimpeza(); }
        /// <summary>
        /// These wrappers ignore their Contexto argument and simply call MedirLimpeza.
        /// </summary>
        void MedirLimpezaDepoisDe(Contexto c) { MedirLimpeza(); }
        Hardware LerHardwareAgora() { return LerHardware(); }
        void MedirLimpezaAgora() { MedirLimpeza(); }
        static bool LimpezaMarcada(LimpezaVM l) { return l.Marcado; }
        void RemedirLimpeza(Contexto c) { MedirLimpeza(); }
        static bool AjusteMarcado(AjusteVM a) { return a.Marcado; }
        /// <summary>
        /// True only for Risco.Arriscado; every other risk level returns false.
        /// </summary>
        static bool AjusteArriscado(AjusteVM a) { return a.Ajuste.Risco == Risco.Arriscado; }
        static string ItemDeAjuste(AjusteVM a) { return "•  " + a.Nome; }
        static void NadaAFazer(Contexto c) { }
        /// <summary>
        /// Keeps items whose SoManual flag is off.
        /// </summary>
        static bool LimpezaNaoSoManual(LimpezaVM l) { return !l.Item.SoManual; }

        /// <summary>
        /// Produces the same bulleted text as ItemDeAjuste.
        /// </summary>
        static string LinhaDeAjuste(AjusteVM vm) { return "•  " + vm.Nome; }
        void AtualizarMedidaLimpeza(Contexto c) { MedirLimpeza(); }
    }
}
