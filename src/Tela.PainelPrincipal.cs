/*
 * Runs the main panel's side of the Tela class. It sends renewals either to Pix or to a link, with
 * WhatsApp as a fallback. It lets a second launch hand a request to the open panel through a named
 * event and a shared file. It reads hardware and draws it as label rows, memory-module lines and
 * disk bars. It keeps the hero, category, counter and cleanup texts current and animates the gauge
 * arc. It runs cleanup and tweaks with a re-read to confirm each result, lists the backed-up
 * changes, and shows a renewal reminder once a day. Cleanup and tweak runs report progress through
 * Passo with a base_ offset, so several phases can share one scale that goes up to total.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace CydaZo
{
    public partial class Tela
    {
        // Chave do Mago Booster: abre o Pix. Sem chave ou com chave de
        // revendedor: abre o link de renovação e, se não abrir, mostra o
        // WhatsApp de quem cobra.
        private void RenovarAgora()
        {
            // The Pix path is taken only when a key exists and it is not renewed through a
            // reseller. Every other case tries the renewal link first.
            Licenciamento.Estado le = Licenciamento.Atual();
            if (le.Chave.Length > 0 && !Licenciamento.RenovaComRevendedor(le))
            {
                AbrirPix(le.Chave);
                return;
            }
            // If the link cannot be started, Process.Start throws and the catch shows the WhatsApp
            // number as text instead. The wording changes depending on whether a key exists.
            try { Process.Start(Licenciamento.LinkRenovar(le)); }
            catch
            {
                string z = Licenciamento.WhatsDaRenovacao(le);
                Avisar("WhatsApp", "Chame no WhatsApp " + z.Substring(2) +
                    (le.Chave.Length > 0
                        ? " para renovar a chave " + le.Chave + "."
                        : " pedindo uma chave do Mago Booster."), false);
            }
        }

        /// <summary>
        /// The single hand-off file between a new launch and the running panel. WriteAllText
        /// replaces it, so a request not yet read is overwritten by the next one.
        /// </summary>
        private static string ArquivoPedido
        {
            get { return Path.Combine(Sistema.PastaDados, "pedido-aviso.txt"); }
        }

        // Devolve false quando não há ninguém para ouvir.
        public static bool PedirAoPainelAberto(string pedido)
        {
            // TryOpenExisting fails when no running panel has created the event, and that gives
            // false. Any other exception, such as a failed write, also gives false.
            try
            {
                System.Threading.EventWaitHandle ev;
                if (!System.Threading.EventWaitHandle.TryOpenExisting(
                        NomePedidoAviso, out ev))
                    return false;
                // The file is written before Set so that the listener, once woken, finds the text
                // already there. Swapping these two calls would let it read an old file or no
                // file.
                Directory.CreateDirectory(Sistema.PastaDados);
                File.WriteAllText(ArquivoPedido, pedido);
                ev.Set();
                // This only closes this process's handle. The event lives on as long as the
                // listening panel holds its own.
                ev.Dispose();
                return true;
            }
            catch { return false; }
        }

        // Um segundo lançamento que encontra o painel avisa por aqui e se
        // fecha. O sinal dá ao usuário atual o direito de sinalizar.
        private void OuvirPedidoDeAviso()
        {
            System.Threading.EventWaitHandle ev;
            try
            {
                // The access rule gives the current Windows user Modify and Synchronize. Modify is
                // what lets another process of the same user open the event and Set it.
                System.Security.AccessControl.EventWaitHandleSecurity seg = new
                    System.Security.AccessControl.EventWaitHandleSecurity();
                seg.AddAccessRule(new
                    System.Security.AccessControl.EventWaitHandleAccessRule(
                        (System.Security.Principal.IdentityReference)
                            System.Security.Principal.WindowsIdentity
                                .GetCurrent().User,
                        System.Security.AccessControl.EventWaitHandleRights
                            .Modify |
                        System.Security.AccessControl.EventWaitHandleRights
                            .Synchronize,
                        System.Security.AccessControl.AccessControlType.Allow));
                bool criado;
                // AutoReset means each Set releases a single WaitOne and then clears itself.
                // Several Sets that arrive before the loop waits again collapse into one wake-up,
                // which reads whatever the file holds at that moment.
                ev = new System.Threading.EventWaitHandle(false,
                    System.Threading
                        .EventResetMode.AutoReset, NomePedidoAviso,
                    out criado, seg);
            }
            catch
            {
                // If the event cannot be created, the panel just doesn't listen. No error is
                // shown.
                return;
            }
            // IsBackground keeps this endless waiting thread from holding the process open when
            // the window closes.
            new System.Threading.Thread(delegate()
            {
                // WaitOne has no timeout, so the thread sleeps until a launch calls Set.
                while (ev.WaitOne())
                {
                    string pedido = "";
                    try
                    {
                        // Trim drops surrounding whitespace such as a trailing newline. Deleting
                        // the file after reading stops a later wake-up from replaying the same
                        // request.
                        pedido = File.ReadAllText(ArquivoPedido).Trim();
                        File.Delete(ArquivoPedido);
                    }
                    catch { }
                    // If the read failed, pedido is still "" and fails this check. Only these five
                    // exact words are passed on, and anything else is ignored.
                    if (pedido != "renovar" && pedido != "atualizar" &&
                        pedido != "limpar" && pedido != "drivers" &&
                        pedido != "monitor")
                        continue;
                    // UI work must run on the window's dispatcher. BeginInvoke queues it without
                    // waiting, and a failure to queue is swallowed so the loop keeps listening.
                    try { Janela.Dispatcher.BeginInvoke(new Action(delegate()
                    {
                        ExecutarPedido(pedido);
                    })); } catch { }
                }
            })
            { IsBackground = true, Name = "Pedido de aviso" }.Start();
        }

        /// <summary>
        /// Takes a one-off snapshot. Disks are limited to fixed drives that report ready, each
        /// stored as (name, free bytes, total bytes). For example, "C:\" becomes "C:".
        /// </summary>
        private Hardware LerHardware()
        {
            // dwMemoryLoad is shown below as a percentage, and ullTotalPhys as the total physical
            // RAM in bytes.
            Maquina.MemStatus mem = Maquina.Memoria();
            return new Hardware
            {
                Windows = Maquina.Windows(),
                Cpu = Maquina.Processador(),
                Gpu = string.Join(", ", Maquina.Placas()),
                Tipo = Maquina.EhNotebook() ? "Notebook" : "PC de mesa",
                RamTotal = mem.ullTotalPhys,
                RamUso = mem.dwMemoryLoad,
                Discos = DriveInfo.GetDrives()
                    .Where(d => d.DriveType == DriveType.Fixed && d.IsReady)
                    .Select(d => Tuple.Create(d.Name.TrimEnd('\\'),
                        d.AvailableFreeSpace, d.TotalSize)).ToList()
            };
        }

        /// <summary>
        /// Rebuilds the whole system info column from scratch each time it is called.
        /// </summary>
        private void MostrarHardware(Hardware h)
        {
            InfoSistema.Children.Clear();
            // Helper that adds a small technical-font label above a wrapped value, used for the
            // fixed rows below.
            Action<string, string> linha = delegate(string rot, string val)
            {
                StackPanel p = new StackPanel
                    { Margin = new Thickness(0, 7, 0, 0) };
                p.Children.Add(new TextBlock
                {
                    Text = rot, FontSize = 10.5,
                    Foreground = Cores.Apagado,
                    FontFamily = (FontFamily)
                        Janela.FindResource("Tecnica")
                });
                p.Children.Add(new TextBlock
                {
                    Text = val, FontSize = 13,
                    Foreground = Cores.Texto,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 1, 0, 0)
                });
                InfoSistema.Children.Add(p);
            };
            linha("SISTEMA", h.Windows);
            linha("PROCESSADOR", h.Cpu);
            linha("PLACA DE VÍDEO", h.Gpu);
            linha("MEMÓRIA", Maquina.Bytes((long)h.RamTotal) +
                "  ·  " + h.Tipo);

            // Quantos pentes e em qual slot: sai de imediato; a velocidade
            // já rodando e o teto de cada um chegam em segundo plano
            pentesHw = new StackPanel();
            // The container is kept in pentesHw so MostrarPentes can redraw just the module lines
            // when more data arrives later.
            InfoSistema.Children.Add(pentesHw);
            MostrarPentes();

            foreach (Tuple<string, long, long> di in h.Discos)
            {
                // Fraction of the disk in use. A zero total gives 0 instead of dividing by zero.
                // For example, 25 GB free of 100 GB gives 1 − 0.25 = 0.75.
                double usado = di.Item3 == 0 ? 0 :
                    1.0 - (double)di.Item2 / di.Item3;
                Grid gd = new Grid { Margin = new Thickness(0, 9, 0, 0) };
                gd.RowDefinitions.Add(new RowDefinition());
                gd.RowDefinitions.Add(new RowDefinition
                    { Height = new GridLength(4) });
                gd.Children.Add(new TextBlock
                {
                    Text = "DISCO " + di.Item1, FontSize = 10.5,
                    Foreground = Cores.Apagado,
                    FontFamily = (FontFamily)
                        Janela.FindResource("Tecnica")
                });
                gd.Children.Add(new TextBlock
                {
                    Text = Maquina.Bytes(di.Item2) + " livres de " +
                           Maquina.Bytes(di.Item3),
                    FontSize = 11.5, Foreground = Cores.Cinza,
                    HorizontalAlignment = HorizontalAlignment.Right
                });
                Grid trilho = new Grid
                    { Margin = new Thickness(0, 5, 0, 0) };
                Grid.SetRow(trilho, 1);
                trilho.Children.Add(new Border
                {
                    CornerRadius = new CornerRadius(2),
                    Background = Cores.Pincel("#14FFFFFF")
                });
                // The bar turns red above 90% use. Otherwise it takes the GradienteNeon brush from
                // the window resources.
                Border barra = new Border
                {
                    CornerRadius = new CornerRadius(2),
                    HorizontalAlignment = HorizontalAlignment.Left,
                    Background = usado > 0.9 ? Cores.Vermelho
                        : (Brush)Janela.FindResource("GradienteNeon")
                };
                // ActualWidth is 0 until layout runs, so the width is set whenever the track
                // resizes. For example, a 200 px track at 0.75 gets a 150 px bar.
                trilho.SizeChanged += delegate
                {
                    barra.Width = trilho.ActualWidth * usado;
                };
                trilho.Children.Add(barra);
                gd.Children.Add(trilho);
                InfoSistema.Children.Add(gd);
            }

            StatMemoria.Text = h.RamUso + "%";
            StatMemoriaSub.Text = "de " +
                Maquina.Bytes((long)h.RamTotal) + " em uso agora";
            FrameworkElement pai = (FrameworkElement)StatMemoriaBarra.Parent;
            // Same idea for the RAM bar, with an immediate call in case the parent is already laid
            // out. For example, a 400 px parent at 63% gives 252 px.
            Action barraRam = delegate
            {
                StatMemoriaBarra.Width = pai.ActualWidth * h.RamUso / 100.0;
            };
            pai.SizeChanged += delegate { barraRam(); };
            barraRam();
        }

        // Uma linha por pente. Em vermelho quando ele roda acima do que
        // aguenta.
        private void MostrarPentes()
        {
            // Does nothing until MostrarHardware has created the container.
            if (pentesHw == null) return;
            pentesHw.Children.Clear();
            foreach (CheckupJogos.Memoria pn in pentesLidos)
            {
                int limite = CheckupJogos.LimiteDoPente(pn);
                // A module counts as over its limit only when the limit is known and it runs more
                // than 50 MHz above it. With a 3200 limit, 3240 stays normal and 3600 turns red.
                bool travado = limite > 0 && pn.Agora > limite + 50;
                StackPanel p = new StackPanel
                    { Margin = new Thickness(10, 5, 0, 0) };
                p.Children.Add(new TextBlock
                {
                    Text = CheckupJogos.NomeDoPente(pn), FontSize = 12.5,
                    Foreground = travado ? Cores.Vermelho : Cores.Texto,
                    TextWrapping = TextWrapping.Wrap
                });
                // Joins whichever parts are known. Both give "rodando a 3200 MHz  ·  aguenta 3600
                // MHz", only the limit gives "aguenta 3600 MHz", and neither leaves the string
                // empty, so no second line is added.
                string vel = (pn.Agora > 0 ? "rodando a " + pn.Agora + " MHz" : "")
                    + (limite > 0 ? (pn.Agora > 0 ? "  ·  " : "") +
                       "aguenta " + limite + " MHz" : "");
                if (vel.Length > 0)
                    p.Children.Add(new TextBlock
                    {
                        Text = vel, FontSize = 11.5,
                        Foreground = travado ? Cores.Vermelho : Cores.Cinza,
                        TextWrapping = TextWrapping.Wrap
                    });
                pentesHw.Children.Add(p);
            }
        }

        /// <summary>
        /// Safe tweaks in the Visual, Privacidade and Desempenho categories that are neither
        /// applied nor unavailable on this PC.
        /// </summary>
        private List<AjusteVM> SegurosFaltando()
        {
            string[] cats = { "Visual", "Privacidade", "Desempenho" };
            return ajustes.Where(vm => cats.Contains(vm.Ajuste.Categoria) &&
                vm.Ajuste.Risco == Risco.Seguro && vm.Estado != Estado.Aplicado &&
                vm.Estado != Estado.Indisponivel).ToList();
        }

        // Texto do botão no Boost: conta o que AINDA falta
        private void AtualizarTextoHero()
        {
            // With one pending tweak and no measured junk, the text becomes only "1 ajuste seguro
            // ainda não aplicado. ".
            int faltam = SegurosFaltando().Count;
            // Limpeza sem manual: é isso que o botão do Boost limpa
            long lixo = limpeza.Where(l => !l.Item.SoManual && l.Tamanho > 0)
                .Sum(l => l.Tamanho);
            HeroTexto.Text = (faltam == 0 ? "Nenhum ajuste seguro pendente. "
                : faltam + (faltam == 1 ? " ajuste seguro ainda não aplicado. "
                                        : " ajustes seguros ainda não aplicados. ")) +
                (lixo > 0 ? Maquina.Bytes(lixo) + " de arquivos temporários para limpar." : "");
        }

        // Conta dentro da categoria que está aberta
        private void AtualizarResumoCategoria()
        {
            // Without an open category there is nothing to summarize. The "Remover apps" category
            // uses "removidos" instead of "aplicados".
            if (categoriaAtual == null) return;
            List<AjusteVM> daCategoria = DaCategoria();
            int aplicados = daCategoria.Count(vm => vm.Estado == Estado.Aplicado);
            ResumoCategoria.Text = aplicados + " de " + daCategoria.Count +
                (categoriaAtual == "Remover apps" ? " removidos" : " aplicados");
        }

        private void AtualizarContador()
        {
            // The count includes marked tweaks from every category, not just the open one.
            int n = ajustes.Count(a => a.Marcado);
            Contador.Text = n == 0 ? "nenhum ajuste marcado" : n + (n == 1 ? " ajuste marcado" : " ajustes marcados");
        }

        // ANIMAÇÕES: subida do medidor com easeOutCubic.
        private void AnimarGauge(double alvo)
        {
            // Starting from the value currently shown lets a new call continue smoothly from where
            // an earlier one left off.
            double inicio = gaugeAtual;
            Stopwatch relogio = Stopwatch.StartNew();
            EventHandler quadro = null;
            // The handler refers to itself to unsubscribe, which is why quadro is declared as null
            // first and assigned afterwards.
            quadro = delegate
            {
                // t goes from 0 to 1 over 1100 ms of wall time, whatever the frame rate. The ease
                // 1 − (1 − t)³ gives 0.875 at t = 0.5, so most of the movement happens early.
                double t = Math.Min(1, relogio.ElapsedMilliseconds / 1100.0);
                double e = 1 - Math.Pow(1 - t, 3);
                gaugeAtual = inicio + (alvo - inicio) * e;
                Geometry arco = Arco(gaugeAtual);
                GaugeArco.Data = arco;
                GaugeBrilho.Data = arco;
                GaugeNumero.Text = Math.Round(gaugeAtual * 100) + "%";
                // Once it reaches the target, the handler leaves Rendering, which otherwise runs
                // it every frame.
                if (t >= 1) CompositionTarget.Rendering -= quadro;
            };
            CompositionTarget.Rendering += quadro;
        }

        // Arco aberto a partir das 12h, no sentido horário
        private static Geometry Arco(double frac)
        {
            // Gauge-sized arc: centre at (95, 95), radius 83.
            return ArcoEm(frac, 95, 83);
        }

        private static Geometry ArcoEm(double frac, double c, double r)
        {
            // Near-zero values draw nothing. Near-full values use a full ellipse, because an
            // ArcSegment whose end point equals its start point draws nothing.
            if (frac <= 0.002) return Geometry.Empty;
            if (frac >= 0.999)
                return new EllipseGeometry(new System.Windows.Point(c, c), r, r);
            // Starts at the top (c, c − r) and ends at angle ang measured clockwise. For example,
            // frac 0.25 gives ang = π/2 and an end point of (c + r, c), the 3 o'clock position.
            double ang = frac * 2 * Math.PI;
            PathFigure fig = new PathFigure
            {
                StartPoint = new System.Windows.Point(c, c - r),
                IsClosed = false
            };
            // The large-arc flag is set above half a turn so WPF takes the longer way round to the
            // end point.
            fig.Segments.Add(new ArcSegment(
                new System.Windows.Point(c + r * Math.Sin(ang), c - r * Math.Cos(ang)),
                new System.Windows.Size(r, r), 0, frac > 0.5, SweepDirection.Clockwise, true));
            return new PathGeometry { Figures = { fig } };
        }

        private void MedirLimpeza()
        {
            foreach (LimpezaVM l in limpeza)
            {
                long t;
                try
                {
                    // An item whose measurement throws is shown as 0 bytes, and the remaining
                    // items are still measured.
                    t = l.Item.Medir();
                }
                catch
                {
                    t = 0;
                }
                LimpezaVM alvo = l;
                // Each size goes to the UI through Ui as soon as it is known. The totals are
                // recomputed once, after all items.
                Ui(delegate { alvo.Tamanho = t; });
            }
            Ui(delegate
            {
                AtualizarTotalLimpeza();
                AtualizarTextoHero();
            });
        }

        private void AtualizarTotalLimpeza()
        {
            // O contador do rodapé conta só o que está marcado
            long total = limpeza.Where(l => l.Marcado && l.Tamanho > 0).Sum(l => l.Tamanho);
            // Os cards do Boost contam temporários e caches, sem os itens
            // só manuais: o mesmo critério de AtualizarTextoHero().
            long lixo = limpeza.Where(l => !l.Item.SoManual && l.Tamanho > 0)
                .Sum(l => l.Tamanho);
            TotalLimpeza.Text = Maquina.Bytes(total);
            StatLixo.Text = Maquina.Bytes(lixo);
            StatLixoSub.Text = "em temporários e caches (sem lixeira e minidumps)";
        }

        /// <summary>
        /// base_ places these steps after earlier ones on the shared progress scale. An item that
        /// throws is logged and skipped, and the loop continues. liberado adds up what each Limpar
        /// returns, and a simulation reports it as "Liberaria".
        /// </summary>
        private long RodarLimpeza(Contexto c, List<LimpezaVM> sel, int base_, int total)
        {
            long liberado = 0;
            c.Log("LIMPEZA" + (c.Simulacao ? " (simulação)" : ""));
            for (int i = 0; i < sel.Count; i++)
            {
                Passo(sel[i].Nome, base_ + i, total);
                c.Log("> " + sel[i].Nome);
                try
                {
                    liberado += sel[i].Item.Limpar(c);
                }
                catch (Exception ex)
                {
                    c.Log("  ERRO: " + ex.Message);
                }
            }
            c.Log((c.Simulacao ? "Liberaria " : "Liberado: ") + Maquina.Bytes(liberado));
            return liberado;
        }

        private bool CriarPonto(Contexto c, int total)
        {
            // Step 0 of the shared progress. When the restore point is created, the run goes on
            // without asking.
            Passo("Criando ponto de restauração", 0, total);
            if (Ferramentas.PontoDeRestauracao(c)) return true;

            // Dispatcher.Invoke runs Perguntar on the UI thread, and .Result waits on the task it
            // returns, so this thread stays blocked until the user answers.
            bool continuar = Janela.Dispatcher.Invoke(() => Perguntar("Sem ponto de restauração",
                "Não consegui criar o ponto de restauração (detalhe no terminal).\n\n" +
                "As mudanças continuam anotadas no Histórico e podem ser desfeitas por lá. Continuar sem o ponto?",
                "CONTINUAR", "Cancelar", true)).Result;
            if (!continuar)
            {
                c.Log("Cancelado.");
            }
            return continuar;
        }

        private void RodarAjustes(Contexto c, List<AjusteVM> sel, bool aplicar, int base_, int total,
            Resultado res)
        {
            // Every step of every tweak is attempted. A step that throws is logged, and the rest
            // of the same tweak still run.
            c.Log((aplicar ? "APLICAR " : "REVERTER ") + sel.Count + " ajustes" + (c.Simulacao ? " (simulação)" : ""));
            for (int i = 0; i < sel.Count; i++)
            {
                Ajuste a = sel[i].Ajuste;
                Passo(a.Nome, base_ + i, total);
                c.Log("> " + a.Nome);
                foreach (IPasso p in a.Passos)
                {
                    try
                    {
                        if (aplicar)
                        {
                            p.Aplicar(c);
                        }
                        else
                        {
                            p.Reverter(c);
                        }
                    }
                    catch (Exception ex)
                    {
                        c.Log("  ERRO: " + ex.Message);
                    }
                }
                // A releitura é a confirmação de que o Windows obedeceu.
                if (!c.Simulacao)
                {
                    // These are cleared before each re-read with LerEstado.
                    AppxPasso.Esquecer();
                    BcdPasso.Esquecer();
                    Estado depois = a.LerEstado();
                    // A tweak that reads as unavailable is listed as ignored. It is not counted as
                    // right or wrong and does not ask for a reboot.
                    if (depois == Estado.Indisponivel)
                    {
                        res.Ignorados.Add(a.Nome);
                        c.Log("  não se aplica a este PC (nada para mudar)");
                    }
                    else
                    {
                        // Applying must end in Aplicado, while reverting accepts any state other
                        // than Aplicado. A tweak that needs a reboot is listed even when its
                        // result came out wrong.
                        bool certo = aplicar ? depois == Estado.Aplicado : depois != Estado.Aplicado;
                        if (certo) res.Certos++; else res.Errados++;
                        c.Log("  resultado: " + AjusteVM.NomeEstado(depois, a) + (certo ? "" :
                            "   <<< NÃO FICOU COMO DEVIA, confira acima"));
                        if (a.PedeReinicio) res.Reiniciar.Add(a.Nome);
                    }
                }
            }
            // In a simulation nothing is re-read, so res keeps no counts and no reboot list.
            // AvisarMudanca is also skipped.
            Passo("Concluído", total, total);
            if (!c.Simulacao) Sistema.AvisarMudanca();
            if (res.Reiniciar.Count > 0)
            {
                c.Log("Reinicie o PC para valer: " + string.Join(", ", res.Reiniciar));
            }
        }

        private void AtualizarHistorico()
        {
            // Reloads first so the list matches what is currently recorded.
            Backup.Recarregar();
            List<string> todas = Backup.Chaves();
            HistoricoResumo.Text = todas.Count == 0
                ? "Nenhuma mudança anotada. O Windows está como o Mago Booster encontrou."
                : todas.Count + " mudanças anotadas com o valor de antes.";
            ListaHistorico.ItemsSource = todas.Select(delegate(string k)
            {
                // Each key holds fields separated by '|', with the type in the first field. REG
                // shows two more fields, and an unknown type shows the raw key.
                string[] p = k.Split('|');
                switch (p[0])
                {
                    case "REG":     return new HistoricoVM { Tipo = "REGISTRO", Texto = p[1] + " \\ " + p[2] };
                    case "SVC":     return new HistoricoVM { Tipo = "SERVIÇO",  Texto = p[1] };
                    case "BCD":     return new HistoricoVM { Tipo = "BOOT",     Texto = p[1] };
                    case "HIBER":   return new HistoricoVM { Tipo = "ENERGIA",  Texto = "hibernação" };
                    case "PLANO":   return new HistoricoVM { Tipo = "ENERGIA",  Texto = "plano de energia" };
                    case "DNS":     return new HistoricoVM { Tipo = "INTERNET", Texto = "DNS" };
                    // PerfilBase stands for the global profile. Other profile names have their '¦'
                    // turned back into '|', since '|' is the field separator here.
                    case "DRS":     return new HistoricoVM { Tipo = "NVIDIA",   Texto = "DLSS 5 em " +
                                        (p[1] == PerfisNvidia.PerfilBase ? "todos os jogos" : p[1].Replace('¦', '|')) };
                    default:        return new HistoricoVM { Tipo = "OUTRO",    Texto = k };
                }
            }).ToList();
        }

        // Aviso de renovação uma vez por dia para cada chave, e só se a
        // licença está de verdade perto de vencer.
        private void AvisarRenovacaoUmaVezPorDia()
        {
            try
            {
                Licenciamento.Estado le = Licenciamento.Atual();
                if (!Licenciamento.PrecisaRenovar(le)) return;
                string arq = System.IO.Path.Combine(
                    Sistema.PastaDados, "aviso-renovacao.txt");
                // The marker pairs the local date with the key. The reminder repeats on a new day
                // or for a different key, but not for the same key on the same day.
                string marca = System.DateTime.Now.ToString("yyyy-MM-dd") +
                    "|" + le.Chave;
                if (System.IO.File.Exists(arq) &&
                    System.IO.File.ReadAllText(arq).Trim() == marca) return;
                System.IO.Directory.CreateDirectory(Sistema.PastaDados);
                // The marker is written before the window opens, so a failure after this point
                // won't bring the reminder back that day.
                System.IO.File.WriteAllText(arq, marca);
                bool revend = Licenciamento.RenovaComRevendedor(le);
                // A reseller with a first name on record is named. Without a name it becomes "quem
                // te vendeu", and without a reseller "o Mago Booster".
                string quem = revend &&
                    Licenciamento.PrimeiroNome(
                        le.VendedorNome).Length > 0
                    ? Licenciamento.PrimeiroNome(le.VendedorNome)
                    : (revend ? "quem te vendeu" : "o Mago Booster");
                // An expired license gets its own text. Otherwise the remaining days are shown,
                // with "dia" only when exactly 1 is left.
                string corpo =
                    le.Tipo == EstadoLicenca.Vencida
                    ? "Sua chave venceu. Toque no botão verde " +
                      "para renovar com " + quem + "."
                    : "Sua chave vence em " + le.DiasRestantes +
                      (le.DiasRestantes == 1 ? " dia" : " dias") +
                      ". Toque no botão verde para renovar com " +
                      quem + ".";
                AbrirAtivacao(corpo);
                Log("Licença: aviso de renovação mostrado (" +
                    (revend ? "revendedor" : "Mago Booster") + ")");
            }
            catch { }
        }
    }
}
