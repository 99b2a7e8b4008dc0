/*
 * Runs the main window's startup and keeps its tweak counters current. Inicializar walks a loading
 * overlay through three numbered steps, running the hardware read and temp-file measurement on
 * worker threads and refreshing tweak states, then decides which license, group, update and
 * pending-request actions to start. ExecutarPedido brings the window forward and routes a request
 * name to a page or action. The async void wrappers and AoResolverProtecao let awaited tasks be
 * attached to events.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace CydaZo
{
    public partial class Tela
    {
        async Task Inicializar()
        {
            nav["Início"].IsChecked = true;
            CarregandoMarca.Visibility = Visibility.Visible;
            MostrarCarregando("INICIALIZANDO");
            Log("Mago Booster iniciado. " + (admin ? "Rodando como administrador." : "Modo leitura: dá para olhar e simular; para aplicar, abra como administrador."));
            Passo("Lendo o hardware", 0, 3);
            var hardware = await Task.Run(() => LerHardwareAgora());
            MostrarHardware(hardware);
            Passo("Verificando " + ajustes.Count + " ajustes do Windows", 1, 3);
            await AtualizarEstados();
            Passo("Medindo arquivos temporários", 2, 3);
            await Task.Run(() => MedirLimpezaAgora());
            await AtualizarProtecao();
            Passo("Pronto", 3, 3);
            await EsconderCarregando(1600);
            CarregandoMarca.Visibility = Visibility.Collapsed;
            AtualizarPilulaLicenca();
            if (!modoTeste || Environment.GetEnvironmentVariable("MAGO_TESTE_LICENCA") == "1") LigarConferenciaDaLicenca();
            if (abrirCelularAoIniciar) AbrirCelularComQr();
            // When activation opens here, the daily renewal reminder is skipped for this start.
            if (abrirAtivacaoAoIniciar && !Licenciamento.PodePagar()) AbrirAtivacao("A ventoinha e as luzes RGB fazem parte da versão paga. Cole sua chave para liberar.");
            else if (!modoTeste || Environment.GetEnvironmentVariable("MAGO_TESTE_LICENCA") == "1") AvisarRenovacaoUmaVezPorDia();
            if (!modoTeste || Environment.GetEnvironmentVariable("MAGO_TESTE_GRUPO") == "1")
            {
                var estado = Licenciamento.Atual();
                // The invite runs only when the activation dialog was not requested,
                // Licenciamento.PodePagar() is true, the current state needs no renewal and
                // Grupo.JaConvidou is false.
                if (!abrirAtivacaoAoIniciar && Licenciamento.PodePagar() && !Licenciamento.PrecisaRenovar(estado) && !Grupo.JaConvidou) ConvidarParaOGrupo();
            }
            if (!modoTeste || Environment.GetEnvironmentVariable("MAGO_TESTE_ATUALIZACAO") == "1") LigarProcuraDeAtualizacao();
            ConferirCheckup();
            MontarLento(null, null);
            // The property is cleared before the request runs so a later read finds nothing to
            // repeat; the returned task is not awaited.
            if (PedidoAoAbrir != null) { var pedido = PedidoAoAbrir; PedidoAoAbrir = null; ExecutarPedido(pedido); }
        }

        async Task ExecutarPedido(string pedido)
        {
            if (Janela.WindowState == WindowState.Minimized) Janela.WindowState = WindowState.Normal;
            // Setting Topmost to true and then false raises the window above others without
            // pinning it there.
            Janela.Show(); Janela.Activate(); Janela.Topmost = true; Janela.Topmost = false;
            if (pedido == "renovar") RenovarAgora();
            else if (pedido == "limpar") Mostrar("Limpeza");
            else if (pedido == "drivers") Mostrar("Atualizar drivers");
            else if (pedido == "monitor") Mostrar("Monitor");
            else if (pedido == "atualizar") { if (novidade == null) await ProcurarAtualizacao(); if (novidade != null) await InstalarAtualizacao(); else await Avisar("Atualização", "Você já está com a versão mais nova do Mago Booster."); }
        }

        async Task AtualizarEstados()
        {
            var lista = ajustes.ToList();
            var estados = await Task.Run(() =>
            {
                AppxPasso.Esquecer();
                BcdPasso.Esquecer();
                return lista.Select(vm => vm.Ajuste.LerEstado()).ToList();
            });
            // The read states are written back after the await, outside the Task.Run block.
            for (var i = 0; i < lista.Count; i++) lista[i].Estado = estados[i];
            // Apps-removal and games tweaks and unavailable ones are left out of the count.
            // Example: 10 countable with 4 applied gives fraction 0.4, text "4 / 10" and a bar
            // width of 76.
            var contaveis = ajustes.Where(vm => vm.Ajuste.Categoria != "Remover apps" && vm.Ajuste.Categoria != "Jogos" && vm.Estado != Estado.Indisponivel).ToList();
            var aplicados = contaveis.Count(vm => vm.Estado == Estado.Aplicado);
            var faltando = SegurosFaltando().Count;
            // With nothing countable, the fraction is 0 instead of dividing by zero.
            var fracao = contaveis.Count == 0 ? 0 : (double)aplicados / contaveis.Count;
            AnimarGauge(fracao);
            StatAjustes.Text = aplicados + " / " + contaveis.Count;
            StatAjustesSub.Text = faltando == 0 ? "todos os ajustes seguros já estão aplicados" : faltando + (faltando == 1 ? " ajuste seguro ainda disponível" : " ajustes seguros ainda disponíveis");
            HeroTitulo.Text = faltando == 0 ? "Sistema otimizado" : "Seu PC pode render mais";
            AtualizarTextoHero();
            NavStatus.Text = aplicados + " de " + contaveis.Count + " ajustes ativos";
            NavBarra.Width = 190 * fracao;
            AtualizarResumoCategoria();
        }

        async void AoCancelarAtendimento()
        {
            await CancelarAtendimento();
        }

        async void AoAtualizarMarcados()
        {
            await AtualizarAgora();
        }

        async void AoCarregarDrivers()
        {
            await ProcurarDrivers();
        }

        async void AoTestarInternet()
        {
            await FazerTestarInternet();
        }

        async void AoInstalarDrivers()
        {
            await DriversPuxar();
        }

        async void AoDesfazerTudo()
        {
            await DesfazerTudo();
        }

        RoutedEventHandler AoResolverProtecao(string acao)
        {
            // Each call returns a separate handler that holds its own acao.
            return async (s, e) => await ResolverProtecao(acao);
        }
    }
}
