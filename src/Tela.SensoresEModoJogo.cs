/*
 * Runs the hardware monitor loop, the weekly maintenance switch, Game Mode and the startup program
 * list for the window. LoopSensores builds the sensors object on a worker thread, then takes and
 * shows one sample a second while the monitor stays on and its generation number is unchanged.
 * CarregarApps and CarregarInicio list items inside Trabalhar with progress steps, then bind the
 * results to the lists on screen. AtivarModoJogo uses those loaded apps to either undo Game Mode
 * or confirm and apply it. The shared fields ocupado, mexendo, listaApps and sensores carry state
 * between these methods.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace CydaZo
{
    public partial class Tela
    {
        // ============== MONITOR E MANUTENÇÃO ==============

        private async Task LoopSensores(int minha)
        {
            // Declared outside the try so the finally block can dispose the sensors even when a
            // later step throws.
            Sensores s = null;
            try
            {
                // Building the sensors on the thread pool keeps the window responsive; after the
                // await the field is set back on the calling context.
                s = await Task.Run(() => new Sensores());
                sensores = s;
                await Task.Delay(1000);
                // The loop runs only while geracaoMonitor still equals the number this loop was
                // started with, so a loop started earlier with another number stops on its next
                // check.
                while (monitorLigado && minha == geracaoMonitor)
                {
                    Func<Amostra> pegar = s.Amostrar;
                    Amostra a = await Task.Run(pegar);
                    // Checked again after the sampling await, because the monitor may have been
                    // turned off while the sample was being taken; without this a stale sample
                    // would be shown.
                    if (!(monitorLigado && minha == geracaoMonitor)) break;
                    MostrarAmostra(a);
                    await Task.Delay(1000);
                }
            }
            catch (Exception ex)
            {
                // The exception is logged and not rethrown, so the loop just ends.
                Log("ERRO: o monitor parou: " + ex.Message);
            }
            finally
            {
                // Os contadores deste loop sempre são descartados; o campo só é limpo
                // se ainda aponta para eles, para não apagar o de um ligar mais novo.
                if (s != null) s.Dispose();
                if (sensores == s) sensores = null;
            }
        }

        private async void SemanalChk_Click(object sender, RoutedEventArgs e)
        {
            // While mexendo is true, the check box is being changed by code and the handler
            // ignores it.
            if (mexendo) return;
            bool ligar = ChkSemanal.IsChecked == true;
            if (ligar && !Licenciamento.PodePagar())
            {
                // mexendo wraps the programmatic uncheck so that change is not treated as a user
                // click.
                mexendo = true;
                ChkSemanal.IsChecked = false;
                mexendo = false;
                await ExigirLicenca();
                return;
            }
            // Reached when switching off, or when switching on with Licenciamento.PodePagar true.
            ManutencaoSemanal.Ligar(ligar);
            SemanalTexto.Text = ManutencaoSemanal.Resumo();
        }

        // ============== MODO JOGO ==============

        // Lista os programas abertos com seus ícones, mostrando o progresso no terminal.
        private async Task CarregarApps()
        {
            if (ocupado) return;
            List<AppVM> vms = null;
            // vms is only assigned inside the delegate; if the work does not finish, it stays null
            // and the check after the call keeps the current list.
            await Trabalhar("LENDO PROGRAMAS ABERTOS", delegate(Contexto c)
            {
                Passo("Listando os processos do seu usuário", 0, 2);
                List<AppAberto> apps = ModoJogo.ListarApps();
                Passo("Lendo ícones de " + apps.Count + " programas", 1, 2);
                vms = apps.Select(delegate(AppAberto a)
                {
                    // With a new configuration, each app starts marked from its Sugerido value.
                    // Otherwise it is marked only if its file name, for example the name part of a
                    // full exe path, is in cfgJogo.Apps.
                    AppVM vm = new AppVM(a, cfgJogo.Nova ? a.Sugerido : cfgJogo.Apps.Contains(Path.GetFileName(a.Exe)));
                    vm.Icone = InicioVM.IconeDe(a.Exe);
                    return vm;
                }).ToList();
                Passo("Concluído", 2, 2);
            }, null, 500);
            if (vms == null) return;
            listaApps = vms;
            // Hooked after the list is built, so each check change refreshes the summary.
            foreach (AppVM a in vms) a.MarcadoMudou = delegate { AtualizarResumoApps(); };
            ListaApps.ItemsSource = vms;
            // Na configuração nova, o que foi assinalado precisa ficar guardado ANTES de
            // o interruptor entrar, para nem o desligar nem o fechar da janela perderem.
            if (cfgJogo.Nova) SalvarSelecaoApps();
            AtualizarResumoApps();
        }

        private async Task AtivarModoJogo()
        {
            if (ocupado) return;
            // A license is only required to turn Game Mode on; switching it off never asks.
            if (!ModoJogo.Ativo())
            {
                if (!await ExigirLicenca()) return;
            }
            bool simulacao = ChkSimulacao.IsChecked == true;
            if (ModoJogo.Ativo())
            {
                // If the work reports failure, the screen is not refreshed and no notice is shown.
                if (!await Trabalhar("DESATIVANDO MODO JOGO", c => ModoJogo.Desativar(c, Passo), null, 1000)) return;
                AtualizarModoJogoUi();
                await Avisar(simulacao ? "Simulação concluída" : "Modo Jogo desligado",
                    simulacao ? "Nada foi mudado. O terminal mostra cada passo."
                              : "Tudo voltou como estava e os programas fechados foram reabertos.");
                await CarregarApps();   // as pendências podem ter mudado agora
                return;
            }
            // O Modo Jogo lê a lista da tela em vez de abrir a tabela uma segunda vez.
            List<AppVM> vms = listaApps;
            // If the list was never loaded it is loaded first; if it is still null afterwards,
            // activation stops.
            if (vms == null)
            {
                await CarregarApps();
                vms = listaApps;
            }
            if (vms == null) return;
            // With cfgJogo.Fechar off, no program is listed for closing, whatever is marked.
            List<AppVM> escolhidos = cfgJogo.Fechar
                ? vms.Where(a => a.Marcado).ToList()
                : new List<AppVM>();
            List<string> passos = new List<string>();
            if (cfgJogo.Plano) passos.Add("•  Plano de energia Alto desempenho");
            if (cfgJogo.Notificacoes) passos.Add("•  Silenciar notificações");
            // Steps that need administrator rights are still listed, marked as left out when admin
            // is false.
            if (cfgJogo.Update) passos.Add("•  Pausar o Windows Update" + (admin ? "" : " (precisa de administrador, fica de fora)"));
            if (cfgJogo.Memoria) passos.Add("•  Limpar o cache da memória" + (admin ? "" : " (precisa de administrador, fica de fora)"));
            if (cfgJogo.AntiTravada) passos.Add("•  Anti-travada: baixar a prioridade de quem pesar atrás do jogo");
            string t = "Vou fazer:\n" + string.Join("\n", passos);
            if (escolhidos.Count > 0)
            {
                t += "\n\nE fechar " + escolhidos.Count + " programas (" + Maquina.Bytes(escolhidos.Sum(RamDoApp)) + "):\n"
                   + string.Join("\n", escolhidos.Select(a => "•  " + a.Nome));
                // The extra warning shows only when at least one chosen program has a window.
                if (escolhidos.Any(AppTemJanela))
                    t += "\n\nOs que têm janela recebem o pedido normal de fechar: se houver algo sem salvar, eles perguntam antes.";
            }
            if (simulacao) t += "\n\nModo simulação: nada será mudado.";
            if (!await Perguntar("Ativar Modo Jogo", t, "ATIVAR", "Cancelar", false)) return;
            // ModoJogo.Ativar receives every listed app, not only the marked ones, together with
            // cfgJogo.
            List<AppAberto> apps = listaApps.Select(a => a.App).ToList();
            if (!await Trabalhar("ATIVANDO MODO JOGO", c => ModoJogo.Ativar(cfgJogo, apps, c, Passo), null, 1200)) return;
            AtualizarModoJogoUi();
            await Avisar(simulacao ? "Simulação concluída" : "Modo Jogo ativo",
                simulacao ? "Nada foi mudado. O terminal mostra cada passo."
                          : "Bom jogo. Quando terminar, volte aqui e clique em DESATIVAR para voltar tudo e reabrir o que foi fechado.");
            // Reloaded so the list shows the programs and state after activation.
            await CarregarApps();   // os programas e as pendências do novo estado
        }

        private async Task CarregarInicio()
        {
            if (ocupado) return;
            List<InicioVM> vms = null;
            await Trabalhar("LENDO A INICIALIZAÇÃO", delegate(Contexto c)
            {
                Passo("Procurando no registro e nas pastas de inicialização", 0, 2);
                List<ItemInicio> itens = Inicializacao.Listar();
                Passo("Lendo ícones e fabricantes de " + itens.Count + " programas", 1, 2);
                vms = itens.Select(delegate(ItemInicio i)
                {
                    InicioVM vm = new InicioVM(i);
                    vm.Icone = InicioVM.IconeDe(i.Exe);
                    return vm;
                }).ToList();
                Passo("Concluído", 2, 2);
            }, null, 600);
            if (vms == null) return;
            // Each item's change request is routed to SalvarInicioAsync.
            foreach (InicioVM vm in vms) vm.PedidoMudanca = SalvarInicioAsync;
            listaInicio = vms;
            ListaInicio.ItemsSource = vms;
            AtualizarResumoInicio();
        }
    }
}
