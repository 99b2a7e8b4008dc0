/*
 * Walks the window through each page in a fixed order and calls Capturar with a named image at
 * each stop, writing the images under pastaCapturas. Each step picks a page with Mostrar, waits a
 * fixed delay or polls until ocupado is false and that page's loaded flag is set, then captures.
 * Some pages are staged before capture: sample disks, sample update data, a filter text, dialogs
 * that are dismissed by raising click events. Setting MAGO_TESTE_ATUALIZACAO to "1" runs only the
 * update-dialog sequence, and both paths end by closing Janela.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls.Primitives;

namespace CydaZo
{
    public partial class Tela
    {
        // =============================================================
        // Tour de capturas: passa por cada página e grava uma imagem.
        // =============================================================

        internal async Task CapturarTelas()
        {
            // CreateDirectory does nothing if the folder already exists, so repeated runs write
            // into the same folder.
            Directory.CreateDirectory(pastaCapturas);
            await Task.Delay(500);

            // Only the exact string "1" selects the update-only path; any other value or an unset
            // variable runs the full tour.
            if (Environment.GetEnvironmentVariable("MAGO_TESTE_ATUALIZACAO") == "1")
            {
                await ProcurarAtualizacao();
                await Task.Delay(400);
                Capturar("30-atualizar-pilula");
                // With no pending update, no dialog is shown and the window closes after the
                // single pill capture.
                if (novidade != null)
                {
                    // The question is kept as a task and not awaited, so the dialog stays open
                    // while it is captured; the click on DialogoNao below answers it, and only
                    // then is the task awaited.
                    Task<bool> pergunta = Perguntar("Nova atualização", TextoDaAtualizacao(novidade), "ATUALIZAR AGORA", "Depois", false);
                    await Task.Delay(500);
                    Capturar("31-atualizar-pergunta");
                    DialogoNao.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                    await pergunta;
                    // The progress text is written straight into the button for the image, with no
                    // download running.
                    BtAtualizar.Content = "BAIXANDO · 42%";
                    await Task.Delay(400);
                    Capturar("32-atualizar-baixando");
                }
                // The early return keeps the full tour from running after the update-only
                // sequence.
                Janela.Close();
                return;
            }

            Capturar("01-inicio");
            AbrirAtivacao(null);
            await Task.Delay(600);
            Capturar("01b-chave");
            FecharAtivacao();
            await Task.Delay(300);

            // Fills the loading overlay with a sample step (3 of 8) and log lines so two frames of
            // it can be captured before it is hidden.
            MostrarCarregando("OTIMIZANDO SISTEMA");
            Passo("Desligar animações e efeitos visuais", 3, 8);
            Log("> Desligar animações e efeitos visuais");
            Log("  reg: HKCU\\Control Panel\\Desktop \\ UserPreferencesMask = 90 12 03 80 10 00 00 00");
            await Task.Delay(700);
            Capturar("02-carregando-a");
            await Task.Delay(450);
            Capturar("02-carregando-b");
            await EsconderCarregando(0);

            Mostrar("Limpeza");
            await Task.Delay(500);
            Capturar("03-limpeza");

            Mostrar("Desempenho");
            await Task.Delay(300);
            // Checks only the current category's tweaks that are Seguro and neither Aplicado nor
            // Indisponivel; the loop below clears every mark so later pages start unmarked.
            foreach (AjusteVM a in DaCategoria())
                a.Marcado = a.Ajuste.Risco == Risco.Seguro && a.Estado != Estado.Aplicado && a.Estado != Estado.Indisponivel;
            await Task.Delay(400);
            Capturar("04-desempenho-marcado");
            foreach (AjusteVM b in ajustes)
                b.Marcado = false;

            Mostrar("Placa de vídeo");
            await Task.Delay(500);
            Capturar("04b-placa-de-video");

            Mostrar("Avançado");
            await Task.Delay(500);
            Capturar("05-avancado");

            Mostrar("Ferramentas");
            await Task.Delay(2500);
            Capturar("06-ferramentas");

            Mostrar("Histórico");
            await Task.Delay(500);
            Capturar("07-historico");
            await Task.Delay(300);

            Mostrar("Inicialização");
            await Task.Delay(300);
            // Polls every 100 ms with no upper bound, so the tour waits as long as the startup
            // list takes to load.
            while (ocupado || listaInicio == null)
                await Task.Delay(100);
            await Task.Delay(500);
            Capturar("10-inicializacao");

            Mostrar("Modo Jogo");
            await Task.Delay(300);
            while (ocupado || listaApps == null)
                await Task.Delay(100);
            await Task.Delay(500);
            Capturar("11-modojogo");
            // These lines only change the button tag, texts and title colour for the image;
            // AtualizarModoJogoUi is called after the internet page.
            BtModoJogo.Tag = "ativo";
            ModoJogoBotaoTexto.Text = "DESATIVAR";
            ModoJogoTitulo.Text = "Ativo";
            ModoJogoTitulo.Foreground = Cores.Ciano;
            await Task.Delay(400);
            Capturar("12-modojogo-ativo-aparencia");

            Mostrar("Internet para jogos");
            await Task.Delay(400);
            Capturar("11b-internet");
            await FazerTestarInternet();
            await Task.Delay(400);
            Capturar("11c-internet-testado");
            AtualizarModoJogoUi();

            Mostrar("Monitor");
            await Task.Delay(7000);
            Capturar("13-monitor");

            Mostrar("Saúde do disco");
            await Task.Delay(300);
            while (ocupado || !discosCarregados)
                await Task.Delay(100);
            await Task.Delay(600);
            Capturar("14-saude-disco");

            // Discos de exemplo, com dados de confiabilidade como os de um admin.
            DiscoSaude nvme = new DiscoSaude
            {
                Numero = 2,
                Nome = "PC601 NVMe SK hynix 256GB",
                Midia = "SSD",
                Barramento = "NVMe",
                Saude = "Saudável",
                Tamanho = 256060514304L,
                Firmware = "EXEMPLO",
                LeuConfiabilidade = true,
                Temperatura = 39d,
                TemperaturaMax = 86d,
                Desgaste = 3d,
                ErrosLeitura = 0d,
                ErrosEscrita = 0d
            };
            nvme.Volumes.Add(new VolumeDisco
            {
                Letra = "C:",
                Rotulo = "",
                Formato = "NTFS",
                Livre = 84800000000L,
                Total = 254900000000L
            });
            DiscoSaude sata = new DiscoSaude
            {
                Numero = 1,
                Nome = "KINGSTON SA400S37240G",
                Midia = "SSD",
                Barramento = "SATA",
                Saude = "Atenção",
                Tamanho = 240057409536L,
                Firmware = "EXEMPLO",
                LeuConfiabilidade = true,
                Temperatura = 58d,
                HorasLigado = 12174d,
                ErrosLeitura = 2d,
                ErrosEscrita = 0d
            };
            sata.Volumes.Add(new VolumeDisco
            {
                Letra = "D:",
                Rotulo = "TRABALHO",
                Formato = "NTFS",
                Livre = 235600000000L,
                Total = 240000000000L
            });
            // Replaces the real disk cards with the samples, indexed 0 and 1, for the capture
            // marked EXEMPLO.
            PainelDiscos.Children.Clear();
            PainelDiscos.Children.Add(CartaoDisco(nvme, 0));
            PainelDiscos.Children.Add(CartaoDisco(sata, 1));
            await Task.Delay(500);
            Capturar("15-saude-disco-EXEMPLO-com-admin");

            Mostrar("Atualizar programas");
            await Task.Delay(300);
            while (ocupado || !atualCarregado)
                await Task.Delay(100);
            await Task.Delay(500);
            Capturar("16-atualizar");

            Mostrar("Atualizar drivers");
            // Unlike the other waits this one is bounded: 120 tries of 500 ms, about 60 seconds,
            // after which the capture is taken anyway.
            for (int tentativa = 0; tentativa < 120 && (!driversCarregados || ocupado); tentativa++)
                await Task.Delay(500);
            await Task.Delay(400);
            Capturar("16b-drivers");
            // Replaces the loaded driver/update list with the parsed built-in sample before the
            // EXEMPLO capture.
            MostrarAtualizacoes(Atualizador.Interpretar(Atualizador.AmostraDeTeste()));
            await Task.Delay(500);
            Capturar("17-atualizar-EXEMPLO");

            Mostrar("Desinstalar programas");
            await Task.Delay(300);
            while (ocupado || !programasCarregados)
                await Task.Delay(100);
            await Task.Delay(2500);
            Capturar("18-desinstalar");
            // Typing the filter shows the search result; clearing it afterwards restores the full
            // list.
            BuscaProgramas.Text = "nvidia";
            await Task.Delay(600);
            Capturar("19-desinstalar-busca");
            BuscaProgramas.Text = "";

            Mostrar("Sobras de programas");
            await Task.Delay(300);
            while (ocupado || !sobrasCarregadas)
                await Task.Delay(100);
            await Task.Delay(1500);
            Capturar("19b-sobras");

            Mostrar("Analisador de disco");
            await Task.Delay(300);
            // Picks "D:" when any ready drive name starts with D, case-insensitive; for example, a
            // D:\ optical drive with no disc is not ready, so "C:" is used.
            discoEscolhido = DriveInfo.GetDrives().Any(d => d.Name.StartsWith("D", StringComparison.OrdinalIgnoreCase) && d.IsReady) ? "D:" : "C:";
            PintarDiscos();
            await AnalisarDisco();
            await Task.Delay(500);
            Capturar("20-analisador");
            // The folder view is captured only when the analysis produced a root with at least one
            // child, and it opens the first child.
            if (analise != null && analise.Raiz.Filhas.Count > 0)
            {
                MostrarPasta(analise.Raiz.Filhas[0]);
                await Task.Delay(500);
                Capturar("21-analisador-pasta");
            }

            Mostrar("Relatório para cliente");
            await Task.Delay(500);
            Capturar("22-relatorio");

            Mostrar("Celular");
            await Task.Delay(700);
            Capturar("22b-celular");
            // The QR request is cancelled right after its capture.
            PedirQr();
            await Task.Delay(700);
            Capturar("22c-celular-qr");
            CancelarQr();

            Mostrar("Início");
            await Task.Delay(200);
            AbrirAtivacao("Esta ação muda o computador e precisa de uma chave. Ative para usar, ou continue no modo grátis.");
            await Task.Delay(500);
            Capturar("23-licenca");
            // The remove-key confirmation exists only when the remove button is visible, that is,
            // when a key is present.
            if (LicRemover.Visibility == Visibility.Visible)
            {
                Perguntar("Remover a chave deste PC?", "O Mago Booster volta ao modo grátis neste computador.", "REMOVER", "Cancelar", true);
                await Task.Delay(400);
                Capturar("24-licenca-remover-confirmar");
                DialogoNao.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            }
            FecharAtivacao();
            Mostrar("Início");
            await Task.Delay(300);
            Mostrar("Início");
            await Task.Delay(300);

            // The returned task is discarded; the dialog is captured and then closed through
            // DialogoNao.
            Perguntar("Ajustes arriscados", "Você marcou:\n\n•  Desligar Windows Update\n\nCada um tem efeito colateral descrito no cartão. Continuar?", "APLICAR MESMO ASSIM", "Cancelar", true);
            await Task.Delay(400);
            Capturar("08-aviso");
            DialogoNao.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));

            // First throws if no tweak has this Id, which would stop the tour before the last
            // capture.
            AjusteVM nvidia = ajustes.First(x => x.Ajuste.Id == "g.nvidia.telemetria");
            Resultado res = new Resultado();
            // SemHistorico is on and output goes to Log; AplicarAjuste runs on a pool thread
            // through Task.Run, and the result is shown back on the UI thread after the await.
            Contexto ctx = new Contexto
            {
                Simulacao = false,
                SemHistorico = true,
                Saida = Log
            };
            await Task.Run(() => AplicarAjuste(nvidia, ctx, res));
            MostrarResultado(res, false, true);
            await Task.Delay(400);
            Capturar("09-resultado-indisponivel");
            // Clicking DialogoSim dismisses the result dialog before the window is closed.
            DialogoSim.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            Janela.Close();
        }
    }
}
