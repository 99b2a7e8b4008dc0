/*
 * Entry point: Main reads the command line and either runs one of many command-line test or
 * maintenance modes, or opens the graphical window. Each mode writes its result to a report file
 * and returns an exit code. Flags are checked in a fixed order against args[0], so only the first
 * matching branch runs. When no mode matches, Main may hand over to a newer installed copy, or
 * wake an instance already running through named events or a panel request, before it builds the
 * Tela window under a WPF Application. Most test methods below collect 'ok' or 'FALHA' lines in a
 * StringBuilder and return the failure count as the exit code; the ones that change the registry,
 * files, settings or installed programs try to put them back afterwards, mostly in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using Microsoft.Win32;

namespace CydaZo
{
    /// <summary>
    /// Holds only static members: Main, the elevation restart used by the window, three single-line
    /// command operations and the test routines that the flags dispatch to.
    /// </summary>
    public static class Programa
    {
        /// <summary>
        /// Read again from the running process on every access, so it is the full path of the
        /// executable actually running; AbrirComoAdmin relaunches this path and TesteAnalisador
        /// puts its scratch folder beside it.
        /// </summary>
        public static string Exe => Process.GetCurrentProcess().MainModule.FileName;

        /// <summary>
        /// WPF needs the thread that creates the Application and its windows to be a
        /// single-threaded apartment, and Main is that thread.
        /// </summary>
        [STAThread]
        public static int Main(string[] args)
        {
            // Runs before any flag is looked at, so the array HerdarTeste returns is what every
            // branch below sees.
            args = Instalacao.HerdarTeste(args);

            // Foi aberto depois de uma atualizacao: espera a versao antiga antes de seguir em frente.
            if (args.Length >= 2 && args[0] == "--depois-de-atualizar")
            {
                AutoAtualizacao.EsperarVersaoAntiga(args[1]);
                // The flag and its argument are dropped so that what follows is dispatched as if
                // the program had been started without them, e.g. '--depois-de-atualizar X
                // --limpar' goes on as '--limpar'.
                args = args.Skip(2).ToArray();
            }

            // Teste dos recursos liberados pela licenca.
            if (args.Length >= 2 && args[0] == "--teste-pagos")
                return TesteRecursosPagos.Rodar(args[1]);

            // From here on each branch matches args[0] exactly and needs a minimum argument count;
            // a known flag with too few arguments does not match and, if nothing later matches,
            // the normal window opens instead.
            if (args.Length >= 1 && args[0] == "--avisos")
                return Avisos.RodarVigia();
            if (args.Length >= 2 && args[0] == "--teste-avisos")
                return TesteAvisos.Rodar(args[1], args.Length >= 3 ? args[2] : "todos");
            if (args.Length >= 2 && args[0] == "--teste-aviso-mago")
                return AvisoMago.Testar(args[1], args.Length >= 3 && args[2] == "demo");
            if (args.Length >= 2 && args[0] == "--teste-manutencao")
                return TesteManutencaoSemanal.Rodar(args[1], args.Length >= 3 ? args[2] : "todos");
            if (args.Length >= 2 && args[0] == "--teste-historico")
                return TesteHistoricoMigrado.Rodar(args[1], args.Length >=3 ? args[2] : "todos");
            if (args.Length >= 2 && args[0] == "--teste-ponte")
                return TestePonte.Rodar(args[1], args.Length >=3 ? args[2] : "todos");
            if (args.Length >= 2 && args[0] == "--teste-mapa-registro")
                return TesteMapaRegistro.Rodar(args[1], args.Length >=3 ? args[2] : "todos");

            // The '-op' operations append one line to the report and return 0 whatever happened,
            // unlike the test routines, which return their failure count.
            if (args.Length >= 3 && args[0] == "--atualizacao-op")
                return AtualizacaoOp(args[1], args[2], args.Skip(3).ToArray());

            // Dry run: every adjustment is applied and reverted in simulation and the real state
            // is compared before and after.
            if ((args.Length >= 2) && args[0] == "--teste-simulacao") return TesteSimulacao(args[1]);

            // The third argument is a comma-separated list of adjustment ids, e.g. 'a,b' applies
            // and reverts a and then b for real.
            if (args.Length >= 3 && args[0] == "--teste-real")
                return TesteReal(args[1], args[2].Split(','));

            if (args.Length >= 2 && args[0] == "--teste-inicializacao")
                return TesteInicializacao(args[1], args.Length >= 3 ? args[2] : null);

            if (args.Length >= 2 && args[0] == "--teste-modojogo")
                return TesteModoJogo(args[1], args.Length >= 3 ? args[2] : null);

            if ((args.Length >= 2) && args[0] == "--teste-tela-luzes")
                return TesteTelaLuzes.Rodar(args[1]);

            if (args.Length >= 2 && args[0] == "--teste-gpu-windows")
                return TesteGpuWindows.Rodar(args[1]);

            if (args.Length >= 2 && args[0] == "--listar-ajustes")
            {
                // One line per adjustment in the form 'categoria | nome | risco | estado'; an
                // exception while reading the state is caught per adjustment and shown as 'erro'
                // plus its message, so one bad item does not stop the listing.
                var linhas = Catalogo.Todos().Select(x =>
                {
                    string estado;
                    try { estado = x.LerEstado().ToString(); }
                    catch (Exception ex) { estado = "erro " + ex.Message; }
                    return x.Categoria + " | " + x.Nome + " | " + x.Risco + " | " + estado;
                });
                // The Select is lazy, so the states are read while WriteAllLines walks the
                // sequence.
                File.WriteAllLines(args[1], linhas);
                return 0;
            }
            if (args.Length >= 2 && args[0] == "--instalar-drivers")
                return TesteInstalarDrivers.Rodar(args[1]);

            if (args.Length >= 5 && args[0] == "--montar-script-teste")
            {
                // Three entries in the 'REG|path|name' form: one with an 'A|' value, one DWord
                // holding 7, and one string kept as Base64 of its UTF-8 bytes so that the quotes
                // and accents in the text reach the script intact.
                var itens = new[] {
                    new KeyValuePair<string, string>(@"REG|HKCU\Software\CydaZoTesteScript|Novo", "A|"),
                    new KeyValuePair<string, string>(@"REG|HKCU\Software\CydaZoTesteScript|Numero", "V|DWord|7"),
                    new KeyValuePair<string, string>(@"REG|HKCU\Software\CydaZoTesteScript|Texto", "V|String|" + Convert.ToBase64String(Encoding.UTF8.GetBytes("olá 'mundo'"))) };
                // args[3] is parsed with RoundtripKind so a time with 'Z' or an offset keeps its
                // kind before it is turned into UTC; the script is written with a UTF-8 byte order
                // mark.
                File.WriteAllText(args[1], TarefaDoTeste.MontarScript(args[2], DateTime.Parse(args[3], null, DateTimeStyles.RoundtripKind).ToUniversalTime(), args[4], "C:\r\nao\\existe\\CydaZo.exe", itens, null, null), new UTF8Encoding(true));
                return 0;
            }
            // Undoes the changes recorded by the test task named in args[1] and returns that
            // result as the exit code.
            if ((args.Length >= 2) && args[0] == "--desfazer-teste")
                return TarefaDoTeste.DesfazerPelaTarefa(args[1]);
            if ((args.Length >= 2) && args[0] == "--preparar-teste-gratis")
                return PrepararTesteGratis.Rodar(args[1]);
            if (args.Length >= 2 && args[0] == "--teste-gratis")
                return TesteTesteGratis.Rodar(args[1]);
            if (args.Length >= 3 && args[0] == "--teste-aviso")
                return TesteAvisoDesfazer.Rodar(args[1], args[2]);

            if ((args.Length >= 2) && args[0] == "--teste-internet")
                return TesteInternet.Rodar(args[1]);

            if ((args.Length >= 2) && args[0] == "--teste-energia")
                return TesteEnergia.Rodar(args[1]);

            if ((args.Length >= 2) && args[0] == "--teste-janela")
                return TesteJanela.Rodar(args[1]);

            if ((args.Length >= 2) && args[0] == "--teste-drivers")
                return TesteDrivers.Rodar(args[1]);

            // The third argument is optional and passed as null when absent.
            if (args.Length >= 2 && args[0] == "--teste-temp-cpu")
                return TempCpu.Testar(args[1], args.Length >= 3 ? args[2] : null);

            if (args.Length >= 2 && args[0] == "--teste-monitor")
                return TesteMonitor(args[1], args.Length >= 3 ? args[2] : null);

            if (args.Length >= 2 && args[0] == "--teste-disco")
                return TesteDisco(args[1]);

            if (args.Length >= 2 && args[0] == "--teste-atualizacao")
                return TesteAtualizacao(args[1], args.Length >= 3 && args[2] == "real");

            if (args.Length >= 2 && args[0] == "--teste-desinstalar")
                return TesteDesinstalar(args[1], args.Length >= 3 ? args[2] : null);

            if (args.Length >= 2 && args[0] == "--teste-analisador")
                return TesteAnalisador(args[1], args.Length >= 3 && args[2] == "completo");

            if (args.Length >= 3 && args[0] == "--teste-relatorio")
                return TesteRelatorio(args[1], args[2]);

            // Needs, in order, the report path, the licence server URL, a free key, a key bound to
            // another PC and a blocked key.
            if (args.Length >= 6 && args[0] == "--teste-licenca")
                return TesteLicenca(args[1], args[2], args[3], args[4], args[5]);
            // Both operations are defined at the end of this class; for --jogo-op a missing fourth
            // argument becomes an empty process list.
            if (args.Length >= 4 && args[0] == "--licenca-op")
                return LicencaOp(args[1], args[2], args[3]);
            if (args.Length >= 3 && args[0] == "--jogo-op")
                return JogoOp(args[1], args[2], args.Length >= 4 ? args[3] : "");

            // The tray mode receives the whole argument array, flag included.
            if (args.Length >= 1 && args[0] == "--bandeja") return Bandeja.Rodar(args);

            if ((args.Length >= 2) && args[0] == "--teste-hud")
                return TesteHud.Rodar(args[1], args.Length >= 3 ? args[2] : null);

            // The frame count goes through int.Parse, so a non-numeric value throws before the
            // test starts.
            if ((args.Length >= 3) && args[0] == "--teste-fps")
                return TesteHud.Fps(args[1], int.Parse(args[2]));

            if ((args.Length >= 2) && args[0] == "--teste-fps-antes-depois")
                return TesteTesteFps.Rodar(args[1], args.Length >= 3 && args[2] == "pesado");

            if ((args.Length >= 3) && args[0] == "--teste-fps-jogo")
                return TesteTesteFps.Jogo(args[1], args[2]);

            if ((args.Length >= 3) && args[0] == "--custo-aviso")
                return TesteTesteFps.CustoAviso(args[1], int.Parse(args[2]));

            if ((args.Length >= 2) && args[0] == "--teste-grupo")
                return TesteGrupo.Rodar(args[1]);

            if ((args.Length >= 3) && args[0] == "--teste-renovar-pix")
                return TesteRenovarPix.Rodar(args[1], args[2]);

            if (args.Length >= 2 && args[0] == "--teste-fps-real")
                return TesteTesteFps.Real(args[1]);

            if (args.Length >= 2 && args[0] == "--foto-aviso-fps")
                return TesteTesteFps.FotoAviso(args[1]);

            if ((args.Length >= 2) && args[0] == "--janela-fps")
                return TesteHud.JanelaAnimada(int.Parse(args[1]));

            if ((args.Length >= 2) && args[0] == "--ventoinha")
                return TesteVentoinha.Rodar(args[1], args.Length >= 3 && args[2] == "controlado");

            if ((args.Length >= 2) && args[0] == "--teste-controle-ventoinha")
                return TesteControleVentoinha.Rodar(args[1], args.Length >= 3 && args[2] == "real");

            if ((args.Length >= 2) && args[0] == "--foto-ajustes-ventoinha")
                return TesteControleVentoinha.FotoAjustes(args[1]);

            if ((args.Length >= 2) && args[0] == "--ventoinha-placa-ler")
                return TesteVentoinhaPlacaMae.Ler(args[1]);

            if ((args.Length >= 2) && args[0] == "--teste-ventoinha-placa")
                return TesteVentoinhaPlacaMae.Rodar(args[1]);

            if ((args.Length >= 2) && args[0] == "--teste-vigia-cooler")
                return TesteVigiaCooler.Rodar(args[1]);

            if ((args.Length >= 2) && args[0] == "--ventoinha-placa-real")
                return TesteVentoinhaPlacaMae.Real(args[1]);

            if ((args.Length >= 3) && args[0] == "--ventoinha-placa-pesado")
                return TesteVentoinhaPlacaMae.Pesado(args[1], args[2]);

            if ((args.Length >= 3) && args[0] == "--luzes-ler")
                return TesteLuzes.Ler(args[1], args[2]);

            // Optional numeric arguments here and below fall back to fixed defaults when left out,
            // e.g. 3 for --luzes-teste and 20 for --luzes-mapa.
            if ((args.Length >= 3) && args[0] == "--luzes-teste")
                return TesteLuzes.Controlado(args[1], args[2], args.Length >= 4 ? int.Parse(args[3]) : 3);

            if ((args.Length >= 3) && args[0] == "--luzes-mapa")
                return TesteLuzes.Mapa(args[1], args[2], args.Length >= 4 ? int.Parse(args[3]) : 20);

            if ((args.Length >= 4) && args[0] == "--luzes-cor")
                return TesteLuzes.CorEmTudo(args[1], args[2], args[3]);

            if ((args.Length >= 3) && args[0] == "--luzes-pecas")
                return TesteLuzes.Pecas(args[1], args[2], args.Length >= 4 ? int.Parse(args[3]) : 20);

            if ((args.Length >= 3) && args[0] == "--luzes-velocidade")
                return TesteLuzes.Velocidade(args[1], args[2]);

            if ((args.Length >= 3) && args[0] == "--luzes-zonas")
                return TesteLuzes.Zonas(args[1], args[2], args.Length >= 4 ? args[3] : null);

            if ((args.Length >= 3) && args[0] == "--luzes-investigar")
                return TesteLuzes.Investigar(args[1], args[2]);

            if ((args.Length >= 3) && args[0] == "--luzes-apagar")
                return TesteLuzes.TesteApagar(args[1], args[2]);

            if ((args.Length >= 3) && args[0] == "--luzes-regua")
                return TesteLuzes.Regua(args[1], args[2], args.Length >= 4 ? int.Parse(args[3]) : 30);

            if ((args.Length >= 3) && args[0] == "--luzes-fita")
                return TesteLuzes.Fita(args[1], args[2], args.Length >= 4 ? int.Parse(args[3]) : 8);

            if ((args.Length >= 4) && args[0] == "--luzes-piscar")
                return TesteLuzes.Piscar(args[1], args[2], int.Parse(args[3]), args.Length >= 5 ? int.Parse(args[4]) : 15);

            if ((args.Length >= 4) && args[0] == "--luzes-modos-chip")
                return TesteLuzes.ModosDoChip(args[1], args[2], args[3], args.Length >= 5 ? int.Parse(args[4]) : 15, args.Length >= 6 ? args[5] : "8300FF");

            if ((args.Length >= 3) && args[0] == "--luzes-identificar")
                return TesteLuzes.Identificar(args[1], args[2]);

            if ((args.Length >= 3) && args[0] == "--luzes-passear")
                return TesteLuzes.Passear(args[1], args[2], args.Length >= 4 ? int.Parse(args[3]) : 7);

            if ((args.Length >= 2) && args[0] == "--teste-efeitos")
                return TesteEfeitos.Rodar(args[1]);

            if ((args.Length >= 2) && args[0] == "--teste-animacoes")
                return TesteAnimacoes.Rodar(args[1]);

            if ((args.Length >= 2) && args[0] == "--teste-openrgb")
                return TesteOpenRgb.Rodar(args[1]);

            if ((args.Length >= 2) && args[0] == "--teste-bancada")
                return TesteBancada.Rodar(args[1]);

            if ((args.Length >= 2) && args[0] == "--teste-qr")
                return TesteQr.Rodar(args[1]);

            if (args.Length >= 2 && args[0] == "--teste-dlss5")
                return TesteDlss5.Rodar(args[1], args.Length >= 3 ? args[2] : "leve");

            if ((args.Length >= 2) && args[0] == "--teste-barra-thread")
                return TesteTelaLuzes.OutraThread(args[1]);
            if ((args.Length >= 2) && args[0] == "--teste-conflito-luzes")
                return TesteConflitoLuzes.Rodar(args[1]);

            if ((args.Length >= 2) && args[0] == "--teste-suporte")
                return TesteSuporte.Rodar(args[1]);

            if ((args.Length >= 2) && args[0] == "--teste-checkup")
                return TesteCheckup.Rodar(args[1]);
            if ((args.Length >= 2) && args[0] == "--relatorio-luzes")
            {
                // The report is built with a fixed source label and no second argument, then
                // written as UTF-8 with a byte order mark.
                File.WriteAllText(args[1], RelatorioLuzes.Montar("(linha de comando)", null), new UTF8Encoding(true));
                return 0;
            }

            if ((args.Length >= 2) && args[0] == "--openrgb-ler")
                return TesteOpenRgb.Ler(args[1], args.Length >= 3 ? int.Parse(args[2]) : OpenRgbCliente.PortaPadrao,
                    args.Length >= 4 && args[3] == "todos");

            // The two optional numbers default to 20 and 50.
            if ((args.Length >= 4) && args[0] == "--efeito-real")
                return EfeitoReal.Rodar(args[1], args[2], args[3],
                    args.Length >= 5 ? int.Parse(args[4]) : 20, args.Length >= 6 ? int.Parse(args[5]) : 50);

            // The three optional numbers default to 10, 45 and 2.
            if ((args.Length >= 3) && args[0] == "--ponto-diagnostico")
                return EfeitoReal.Diagnostico(args[1], args[2],
                    args.Length >= 4 ? int.Parse(args[3]) : 10,
                    args.Length >= 5 ? int.Parse(args[4]) : 45,
                    args.Length >= 6 ? int.Parse(args[5]) : 2);

            if (args.Length >= 1 && args[0] == "--registrar-inicio")
                return Instalacao.RegistrarInicio();

            if (args.Length >= 2 && args[0] == "--teste-instalacao")
                return TesteInstalacao.Rodar(args[1]);

            if (args.Length >= 2 && args[0] == "--teste-inicio-admin")
                return TesteInicioAdmin.Rodar(args[1]);

            if (args.Length >= 2 && args[0] == "--teste-luzes")
                return TesteControleLuzes.Rodar(args[1], args.Length >= 3 && args[2] == "real");

            if (args.Length >= 2 && args[0] == "--teste-limpeza-rapida")
                return LimpezaRapida.Testar(args[1]);

            if (args.Length >= 2 && args[0] == "--teste-navegadores")
                return LimpezaRapida.TestarNavegadores(args[1]);

            if (args.Length >= 2 && args[0] == "--teste-diagnostico")
                return Diagnostico.Testar(args[1], args.Length >= 3 && args[2] == "real");

            if (args.Length >= 1 && args[0] == "--janela-teste")
                return Diagnostico.JanelaTeste();

            if (args.Length >= 2 && args[0] == "--teste-remocao-forcada")
                return Desinstalador.TestarForcada(args[1]);

            if (args.Length >= 2 && args[0] == "--sobras")
            {
                // Lists leftovers with both filters null and writes the text form of the list.
                File.WriteAllText(args[1], Sobras.Texto(Sobras.Listar(null, null)), new UTF8Encoding(true));
                return 0;
            }
            if (args.Length >= 2 && args[0] == "--teste-quarentena")
                return Quarentena.Testar(args[1]);

            if (args.Length >= 2 && args[0] == "--teste-quarentena-celular")
                return Quarentena.TestarCelular(args[1]);

            if (args.Length >= 2 && args[0] == "--teste-vigia")
                return TesteVigia.Rodar(args[1]);

            if (args.Length >= 2 && args[0] == "--teste-sobras")
                return Sobras.Testar(args[1], args.Length >= 3 && args[2] == "real");

            if (args.Length >= 2 && args[0] == "--teste-antivirus")
                return Antivirus.Testar(args[1], args.Length >= 3 && args[2] == "real");

            // 'real' and 'travar' both run for real; only 'travar' also sets the third argument.
            if (args.Length >= 2 && args[0] == "--teste-limpeza-completa")
                return LimpezaRapida.TestarCompleta(args[1], args.Length >= 3 && (args[2] == "real" || args[2] == "travar"), args.Length >= 3 && args[2] == "travar");

            if (args.Length >= 2 && args[0] == "--teste-icone-limpeza")
                return IconeCarregando.Testar(args[1]);

            if (args.Length >= 2 && args[0] == "--teste-faixa-de-jogo")
                return FaixaDeJogo.Testar(args[1]);

            if (args.Length >= 2 && args[0] == "--teste-canto")
                return CantoDaTela.Testar(args[1]);

            if (args.Length >= 2 && args[0] == "--teste-status")
                return StatusMago.Testar(args[1]);

            if (args.Length >= 2 && args[0] == "--teste-antitravada")
                return AntiTravada.Testar(args[1], args.Length >= 3 ? args[2] : null);

            if (args.Length >= 2 && args[0] == "--foto-ajustes-luzes")
                return TesteControleLuzes.Foto(args[1]);

            if (args.Length >= 2 && args[0] == "--foto-luzes-chip")
                return TesteControleLuzes.FotoChip(args[1]);

            // Screenshot mode is recognised only when --capturas is the first argument; it also
            // suppresses the install handling below.
            string capturas = (args.Length >= 2 && args[0] == "--capturas") ? args[1] : null;

            // Install handling is skipped for screenshot runs, for the off-screen window and when
            // MAGO_SEM_BANDEJA is exactly '1'.
            if (capturas == null && !args.Contains("--fora-da-tela") && Environment.GetEnvironmentVariable("MAGO_SEM_BANDEJA") != "1")
            {
                // Se a copia instalada e mais nova, abre ela no lugar desta.
                if (!Instalacao.Teste && !Instalacao.RodandoDaCopia && File.Exists(Instalacao.CaminhoFixo) &&
                    Instalacao.CopiaInstaladaEhMaisNova(AutoAtualizacao.VersaoAtual, Instalacao.VersaoInstalada()))
                {
                    // On success this process exits with 0 and the installed copy takes over; if
                    // starting it throws, the error is swallowed and this copy goes on to
                    // PrepararAoAbrir and opens itself.
                    try
                    {
                        Process.Start(new ProcessStartInfo(Instalacao.CaminhoFixo) { UseShellExecute = false });
                        return 0;
                    }
                    catch { }
                }
                // Reached for a normal start whether or not a handover was tried, as long as it
                // did not succeed.
                Instalacao.PrepararAoAbrir();
            }

            // Created before the activation checks below; the window is shown by Run at the end,
            // and because of OnMainWindowClose closing it ends the program.
            var app = new Application { ShutdownMode = ShutdownMode.OnMainWindowClose };

            // Pedido da janelinha: ativa o programa ja aberto em vez de abrir um segundo.
            if (args.Contains("--ativar"))
            {
                try
                {
                    // If a running instance created this named event, setting it wakes that
                    // instance and this process exits; when the event does not exist or opening it
                    // throws, a new window opens with the ativar flag set.
                    if (EventWaitHandle.TryOpenExisting(Bandeja.NomeAtivar, out var e))
                    {
                        e.Set(); e.Dispose();
                        return 0;
                    }
                }
                catch { }
            }
            // Pedido da janelinha: avisa o programa ja aberto para mostrar a parte do celular.
            if (args.Contains("--celular"))
            {
                try
                {
                    // Same handoff for the phone section, through a separate event in the local
                    // session namespace; without a listener the new window opens with the celular
                    // flag instead.
                    if (EventWaitHandle.TryOpenExisting("Local\\CydaZoPainelCelular", out var e))
                    {
                        e.Set(); e.Dispose();
                        return 0;
                    }
                }
                catch { }
            }
            // Pedido de uma parte especifica: se o painel ja esta aberto, ele mesmo vai para la; senao abre ja nela.
            string pedido = new[] { "renovar", "atualizar", "limpar", "drivers", "monitor" }.
                FirstOrDefault(x => args.Contains("--" + x));
            // Only the first name, in the array order, that appears as '--name' is used, so
            // '--limpar --renovar' gives 'renovar'.
            if (pedido != null)
            {
                // If the open panel takes the request this process ends; otherwise the request
                // goes into the static PedidoAoAbrir before the Tela is constructed, so the new
                // window can start on that section.
                if (Tela.PedirAoPainelAberto(pedido))
                    return 0;
                Tela.PedidoAoAbrir = pedido;
            }
            // The three flags are read straight from the arguments, anywhere in the array, not
            // only at position 0.
            var tela = new Tela(capturas, args.Contains("--fora-da-tela"), args.Contains("--ativar"), args.Contains("--celular"));
            // Blocks until the main window closes, then Main returns 0.
            app.Run(tela.Janela);
            return 0;
        }

        // Reabre o programa como administrador e fecha este.
        public static void AbrirComoAdmin()
        {
            // The runas verb asks Windows for elevation and only works with UseShellExecute set to
            // true.
            var ps = new ProcessStartInfo(Exe) { UseShellExecute = true, Verb = "runas" };
            try
            {
                // If the elevation prompt is refused Process.Start throws, the catch swallows it
                // and this instance keeps running; Shutdown is reached only after the elevated
                // copy has started.
                Process.Start(ps);
                Application.Current.Shutdown();
            }
            catch { }
        }

        /// <summary>
        /// Runs one update step for scripts and appends 'acao linha' to the report; the action is
        /// procurar, baixar or anything else, which downloads and then opens.
        /// </summary>
        static int AtualizacaoOp(string relatorio, string acao, string[] extras)
        {
            string motivo, linha;
            // The search runs first for every action, so baixar and the open action use the
            // version it finds.
            Novidade nova = AutoAtualizacao.Procurar(out motivo);
            // When nothing was found the version is written as 0 and the name is omitted, e.g.
            // 'procurar VERSAO=0 MOTIVO=...'.
            if (acao == "procurar")
                linha = "VERSAO=" + (nova == null ? 0 : nova.Versao) + " MOTIVO=" + (motivo ?? "") + (nova == null ? "" : " NOME=" + nova.Nome);
            else if (nova == null)
                linha = "ERRO=nada para baixar: " + motivo;
            else
            {
                string arquivo = null;
                string erro = "";
                // A download exception is kept as text; arquivo then stays null, which also makes
                // the open step report 'nao' without calling Abrir.
                try { arquivo = AutoAtualizacao.BaixarExe(nova, null); }
                catch (Exception ex) { erro = ex.Message; }
                // Any action other than procurar and baixar opens the downloaded file, passing the
                // extra arguments joined by spaces.
                if (acao == "baixar")
                    linha = "ARQUIVO=" + (arquivo ?? "") + " ERRO=" + erro;
                else
                    linha = "ABRIU=" + (arquivo != null && AutoAtualizacao.Abrir(arquivo, nova, string.Join(" ", extras)) ? "sim" : "nao") + " ERRO=" + erro;
            }
            // Appended, not overwritten, so several operations run one after another gather in the
            // same report.
            File.AppendAllText(relatorio, acao + " " + linha + "\n", Encoding.UTF8);
            return 0;
        }

        /// <summary>
        /// Runs one game-watcher operation and appends one line to the report; processos holds a
        /// comma list whose meaning depends on the action.
        /// </summary>
        static int JogoOp(string relatorio, string acao, string processos)
        {
            // Split on commas, trimmed, with empty entries removed, e.g. ' a.exe, ,b.exe' becomes
            // a.exe and b.exe.
            string[] nomes = processos.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(p => p.Trim()).ToArray();
            string linha;
            if (acao == "qual")
                linha = "JOGO=" + (JogoVigia.JogoAberto(nomes, JogoVigia.LerConfig()) ?? "");
            else if (acao == "ligar")
            {
                // The state is read back after switching, so the line shows the resulting state
                // rather than the requested one.
                JogoVigia.Ligar(true);
                linha = "LIGADO=" + (JogoVigia.Ligado() ? "sim" : "nao");
            }
            else if (acao == "desligar")
            {
                JogoVigia.Ligar(false);
                linha = "LIGADO=" + (JogoVigia.Ligado() ? "sim" : "nao");
            }
            else if (acao == "nomes")
            {
                // The raw text is split again without trimming, as 'nome:pid' pairs; a pair
                // without ':' gets pid 0 and a non-numeric pid makes int.Parse throw, e.g.
                // 'java.exe:2,x.exe' gives (java.exe, 2) and (x.exe, 0).
                var pares = processos.Split(',').Select(x =>
                {
                    string[] f = x.Split(':');
                    return new KeyValuePair<string, int>(f[0], f.Length > 1 ? int.Parse(f[1]) : 0);
                });
                // The second argument is a fixed predicate that is true only for pid 2.
                linha = "NOMES=" + string.Join(",", JogoVigia.NomesDosProcessos(pares, pid => pid == 2));
            }
            else if (acao == "wmi")
                linha = "MINECRAFT=" + (JogoVigia.JavaEhMinecraft(int.Parse(processos)) ? "sim" : "nao");
            else if (acao == "java")
                linha = "MINECRAFT=" + (JogoVigia.ComandoEhMinecraft(processos) ? "sim" : "nao");
            else if (acao == "estado")
                linha = "LIGADO=" + (JogoVigia.Ligado() ? "sim" : "nao") + "|MARCA=" + (JogoVigia.LigadoPorMim() ?? "") + "|MODOJOGO=" + (ModoJogo.Ativo() ? "ativo" : "desligado");
            else
            {
                // Any other action runs one watcher cycle driven by environment variables: with
                // the key and simulated by default, unless MAGO_TESTE_JOGO_SEM_CHAVE or
                // MAGO_TESTE_JOGO_REAL is '1'.
                bool comChave = Environment.GetEnvironmentVariable("MAGO_TESTE_JOGO_SEM_CHAVE") != "1";
                bool simulado = Environment.GetEnvironmentVariable("MAGO_TESTE_JOGO_REAL") != "1";
                long agora, ligou;
                // The clock hooks are replaced only when the variable parses as a long, which is
                // read as DateTime ticks; otherwise they are left as they were.
                if (long.TryParse(Environment.GetEnvironmentVariable("MAGO_TESTE_AGORA"), out agora))
                    JogoVigia.Agora = () => new DateTime(agora);
                if (long.TryParse(Environment.GetEnvironmentVariable("MAGO_TESTE_LIGOU"), out ligou))
                    JogoVigia.LigouOPc = () => new DateTime(ligou);
                // The full-screen and foreground hooks are replaced in this branch on every run,
                // returning false unless their variable is '1'.
                bool telaCheia = Environment.GetEnvironmentVariable("MAGO_TESTE_TELA_CHEIA") == "1";
                JogoVigia.AlgoEmTelaCheia = () => telaCheia;
                bool frenteJogo = Environment.GetEnvironmentVariable("MAGO_TESTE_FRENTE") == "1";
                JogoVigia.FrenteParecidaComJogo = () => frenteJogo;
                string recado = JogoVigia.UmaVolta(comChave, simulado, nomes);
                // A null message is written as empty, and MARCA shows what LigadoPorMim reports
                // after the cycle.
                linha = "RECADO=" + (recado ?? "") + "|MARCA=" + (JogoVigia.LigadoPorMim() ?? "");
            }
            File.AppendAllText(relatorio, linha + "\n", Encoding.UTF8);
            return 0;
        }

        /// <summary>
        /// Runs one licence operation and appends one line to the report.
        /// </summary>
        static int LicencaOp(string relatorio, string acao, string chave)
        {
            Licenciamento.Estado estado;
            // ativar and verificar send the key; any other action, renovar included, reads the
            // stored state and ignores chave.
            if (acao == "ativar")
                estado = Licenciamento.Ativar(chave);
            else if (acao == "verificar")
                estado = Licenciamento.Verificar(chave);
            else
                estado = Licenciamento.Atual();

            if (acao == "renovar")
            {
                // renovar writes a pipe-separated line with seller, renewal contact, whether
                // renewal is needed and the renewal link, and returns before the generic line.
                File.AppendAllText(relatorio, "VENDEDOR=" + estado.VendedorNome + "|WHATS=" + Licenciamento.WhatsDaRenovacao(estado) + "|PRECISA=" + (Licenciamento.PrecisaRenovar(estado) ? "sim" : "nao") + "|LINK=" + Licenciamento.LinkRenovar(estado) + "\n", Encoding.UTF8);
                return 0;
            }
            // Generic line with the licence type, whether paid features are allowed and the days
            // left.
            File.AppendAllText(relatorio, "TIPO=" + estado.Tipo + " PODEPAGAR=" + (estado.PodePagar ? "sim" : "nao") + " DIAS=" + estado.DiasRestantes + "\n", Encoding.UTF8);
            return 0;
        }

        /// <summary>
        /// End-to-end licence test against a server URL, using three keys with known outcomes; the
        /// URL and licence files are put back at the end.
        /// </summary>
        static int TesteLicenca(string relatorio, string url, string chaveLivre, string chaveOutroPc, string chaveBloqueada)
        {
            var sb = new StringBuilder();
            int falhas = 0;
            // Writes a line starting with 'ok' or 'FALHA' and counts failures; the total becomes
            // the exit code.
            Action<bool, string> ok = (cond, texto) => { sb.AppendLine((cond ? "ok     " : "FALHA  ") + texto); if (!cond) falhas++; };
            string arqUrl = Path.Combine(Sistema.PastaDados, "api-url.txt");
            string arqLicenca = Path.Combine(Sistema.PastaDados, "licenca.txt");
            // The original files are read first so the finally block can restore them; a file that
            // did not exist is remembered as null and removed again at the end.
            string urlAntes = File.Exists(arqUrl) ? File.ReadAllText(arqUrl) : null;
            string licencaAntes = File.Exists(arqLicenca) ? File.ReadAllText(arqLicenca) : null;
            try
            {
                try
                {
                    Directory.CreateDirectory(Sistema.PastaDados);
                    // Points licensing at the test server and deletes any stored licence, so the
                    // run starts from the no-key state.
                    File.WriteAllText(arqUrl, url);
                    Licenciamento.Apagar();

                    string pc1 = ImpressaoPC.Gerar();
                    string pc2 = ImpressaoPC.Gerar();
                    // Two calls must give the same fingerprint, starting with 'PC-' and longer
                    // than ten characters.
                    ok(pc1 == pc2 && pc1.StartsWith("PC-") && pc1.Length > 10, "impressão do PC estável e única: " + pc1);
                    ok(Licenciamento.Atual().Tipo == EstadoLicenca.SemChave, "sem arquivo = sem chave");

                    var ativada = Licenciamento.Ativar(chaveLivre);
                    ok(ativada.Tipo == EstadoLicenca.Ativa && ativada.PodePagar, "ativar chave livre = Ativa, pode pagar (" + ativada.Tipo + ")");
                    ok(File.Exists(arqLicenca), "gravou a licença assinada");

                    var reaberta = Licenciamento.Atual();
                    // Reading again, with no network call, must still give Ativa with more than 25
                    // days left.
                    ok(reaberta.Tipo == EstadoLicenca.Ativa && reaberta.PodePagar && reaberta.DiasRestantes > 25, "reabrir (offline) = Ativa, " + reaberta.DiasRestantes + " dias");

                    string texto = File.ReadAllText(arqLicenca);
                    string assinatura = Regex.Match(texto, "assinatura=(.*)").Groups[1].Value;
                    // Flips the first character of the stored signature between 'A' and 'B' so the
                    // file no longer matches it; the licence must then read as no key.
                    File.WriteAllText(arqLicenca, texto.Replace("assinatura=" + assinatura, "assinatura=" + (assinatura[0] == 'A' ? 'B' : 'A') + assinatura.Substring(1)));
                    ok(Licenciamento.Atual().Tipo == EstadoLicenca.SemChave, "licença adulterada é recusada (vira sem chave)");

                    // Reactivation writes a valid signed file again before the offline case.
                    Licenciamento.Ativar(chaveLivre);
                    ok(Licenciamento.Atual().PodePagar, "reativou e voltou a poder pagar");

                    string velha = File.ReadAllText(arqLicenca);
                    // Moves confirmadoEm back to ten days ago (UtcNow minus 10 days, as ticks);
                    // the expected result is SemInternet with paid use locked, and a new online
                    // Verificar must unlock it.
                    velha = Regex.Replace(velha, @"confirmadoEm=\d+", "confirmadoEm=" + DateTime.UtcNow.AddDays(-10).Ticks);
                    File.WriteAllText(arqLicenca, velha);
                    var offline = Licenciamento.Atual();
                    ok(offline.Tipo == EstadoLicenca.SemInternet && !offline.PodePagar, "offline há 10 dias tranca o pago (" + offline.Tipo + ")");
                    ok(Licenciamento.Verificar(chaveLivre).PodePagar, "reconfirmar online destrava");

                    ok(Licenciamento.Verificar(chaveOutroPc).Tipo == EstadoLicenca.PcDiferente, "chave de outro PC é recusada");
                    ok(Licenciamento.Verificar(chaveBloqueada).Tipo == EstadoLicenca.Bloqueada, "chave bloqueada é recusada");
                    ok(Licenciamento.Verificar("MAGO-XXXX-XXXX-XXXX").Tipo == EstadoLicenca.ChaveInvalida, "chave inexistente é recusada");

                    // The URL is switched to local port 59999, where the test expects no server,
                    // then back to the real one so the second Ativar refreshes the confirmation,
                    // then to the port again; Verificar must not report ChaveInvalida and the
                    // stored licence must still allow paid use.
                    File.WriteAllText(arqUrl, "http://127.0.0.1:59999/api/mago");
                    Licenciamento.Ativar(chaveLivre);
                    File.WriteAllText(arqUrl, url);
                    Licenciamento.Ativar(chaveLivre);
                    File.WriteAllText(arqUrl, "http://127.0.0.1:59999/api/mago");
                    var foraDoAr = Licenciamento.Verificar(chaveLivre);
                    ok(foraDoAr.Tipo != EstadoLicenca.ChaveInvalida, "servidor fora do ar não invalida a chave (" + foraDoAr.Tipo + ")");
                    ok(Licenciamento.Atual().PodePagar, "com servidor fora, a chave boa ainda vale (folga offline)");
                }
                catch (Exception e) { falhas++; sb.AppendLine("ERRO: " + e); }
            }
            finally
            {
                // Runs even when a check threw, since the inner catch only records the error; the
                // original URL is written back or the file removed.
                if (urlAntes != null) File.WriteAllText(arqUrl, urlAntes);
                else { try { File.Delete(arqUrl); } catch { } }
                if (licencaAntes != null) File.WriteAllText(arqLicenca, licencaAntes);
                else Licenciamento.Apagar();
            }
            sb.AppendLine("falhas: " + falhas);
            File.WriteAllText(relatorio, sb.ToString(), Encoding.UTF8);
            return falhas;
        }

        /// <summary>
        /// Checks the PC snapshot against Windows, the saving of a service record, the turning of
        /// the history log into sentences and the generated HTML report.
        /// </summary>
        static int TesteRelatorio(string relatorio, string pastaExemplo)
        {
            var sb = new StringBuilder();
            int falhas = 0;
            Action<bool, string> ok = (cond, texto) => { sb.AppendLine((cond ? "ok     " : "FALHA  ") + texto); if (!cond) falhas++; };
            try
            {
                var etapas = new List<string>();
                // The progress callback receives each stage title; the snapshot must pass through
                // exactly eight stages.
                FotoPC antes = Relatorio.Fotografar((t, i, n) => etapas.Add(t));
                ok(etapas.Count == 8, "foto passou pelas 8 etapas");
                foreach (DiscoFoto disco in antes.Discos)
                {
                    var drive = new DriveInfo(disco.Letra);
                    // Free space may move while the test runs, so it is compared as a fraction of
                    // the disk size with 0.2% allowed, e.g. 1 GB on a 500 GB disk; Math.Max avoids
                    // dividing by zero.
                    double diferenca = (double)Math.Abs(drive.AvailableFreeSpace - disco.Livre) / Math.Max(1L, drive.TotalSize);
                    ok(drive.TotalSize == disco.Total && diferenca < 0.002, "disco " + disco.Letra + ": " + Maquina.Bytes(disco.Livre) + " livres (Windows agora: " + Maquina.Bytes(drive.AvailableFreeSpace) + ")");
                }
                var inicio = Inicializacao.Listar();
                // The stored counts must equal a fresh Inicializacao.Listar, both for enabled
                // items and for the total.
                ok(antes.InicioLigados == inicio.Count(x => x.Ativo) && antes.InicioTotal == inicio.Count, "inicialização: " + antes.InicioLigados + " ligados de " + antes.InicioTotal);
                ok(antes.Programas == Desinstalador.Listar().Count, "programas instalados: " + antes.Programas);
                ok(antes.AjustesTotal > 20 && antes.AjustesAplicados <= antes.AjustesTotal, "otimizações: " + antes.AjustesAplicados + " de " + antes.AjustesTotal + " (" + antes.AjustesSegurosFaltando + " seguras faltando)");
                // Passes with one health line per disk or with at least one line.
                ok(antes.SaudeDiscos.Count == antes.Discos.Count || antes.SaudeDiscos.Count > 0, "saúde dos discos: " + string.Join("; ", antes.SaudeDiscos));

                int dumps = 0;
                // Counts .dmp files in the Windows Minidump folder directly; a missing or
                // unreadable folder leaves 0.
                try { dumps = Directory.GetFiles(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Minidump"), "*.dmp").Length; } catch { }
                ok(antes.Minidumps == dumps, "telas azuis guardadas: " + antes.Minidumps);
                ok(antes.Paginacao.Length > 0, "paginação: " + antes.Paginacao + (antes.PaginacaoPequena ? " (pequena)" : ""));
                sb.AppendLine("info   lixo medido: " + Maquina.Bytes(antes.Lixo) + " | RAM em uso " + antes.RamUsoPct + "%");

                // A client name with <, > and &, quotes, and notes with accents and a line break,
                // exercise both the serializer round trip and the HTML escaping checked further
                // down.
                var atendimento = new Atendimento { Cliente = "Loja <Teste> & Cia \"Mago\"", Telefone = "(13) 99999-0000", Observacoes = "linha 1\nlinha 2 com ç e ã", Antes = antes };
                Atendimento lido = Relatorio.Ler(Relatorio.Serializar(atendimento));
                ok(lido.Cliente == atendimento.Cliente && lido.Observacoes == atendimento.Observacoes && lido.Antes.Lixo == antes.Lixo
                    && lido.Antes.Discos.Count == antes.Discos.Count && lido.Antes.Discos[0].Livre == antes.Discos[0].Livre
                    && lido.Antes.Quando == antes.Quando && lido.Antes.SaudeDiscos.Count == antes.SaudeDiscos.Count && lido.Antes.Paginacao == antes.Paginacao,
                    "atendimento salvo e lido de volta igual (inclusive símbolos, acentos e quebra de linha)");

                var comeco = new DateTime(2026, 9, 14, 10, 0, 0);
                // Lines before comeco, lines after the end passed below and lines tagged
                // [simulacao] must produce no sentence; each remaining action gives one sentence.
                string[] historico = {
                    "2026-09-14 09:59:59  APLICAR 1 ajustes",
                    "2026-09-14 09:59:59  > Antes do atendimento",
                    "2026-09-14 09:59:59    resultado: Aplicado",
                    "2026-09-14 10:00:05  [simulacao] APLICAR 1 ajustes (simulação)",
                    "2026-09-14 10:00:05  [simulacao] > Simulado nao conta",
                    "2026-09-14 10:01:00  Criando ponto de restauração \"Mago Booster\"...",
                    "2026-09-14 10:01:10    ponto de restauração criado.",
                    "2026-09-14 10:01:10  APLICAR 2 ajustes",
                    "2026-09-14 10:01:10  > Desligar animações e efeitos visuais",
                    "2026-09-14 10:01:10    reg: HKCU\\Control Panel\\Desktop \\ MinAnimate = 0",
                    "2026-09-14 10:01:10    resultado: Aplicado",
                    "2026-09-14 10:01:11  > Notícias e Clima",
                    "2026-09-14 10:01:11    resultado: Removido",
                    "2026-09-14 10:02:00  LIMPEZA",
                    "2026-09-14 10:02:00  > Temporários do usuário",
                    "2026-09-14 10:02:05  Liberado: 1,2 GB",
                    "2026-09-14 10:03:00  > Desinstalar Programa Chato",
                    "2026-09-14 10:03:00    desinstalador: C:\\x\\unins.exe",
                    "2026-09-14 10:03:30    saiu do registro do Windows: desinstalado",
                    "2026-09-14 10:04:00  > Steam",
                    "2026-09-14 10:04:00    inicialização: Steam = desligado  (HKCU\\Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\StartupApproved\\Run \\ Steam)",
                    "2026-09-14 10:05:00  ATUALIZAR 1 programas",
                    "2026-09-14 10:05:00  > 7-Zip",
                    "2026-09-14 10:05:40    atualizado",
                    "2026-09-14 10:06:00  Verificando arquivos do sistema (SFC). Leva de 5 a 20 minutos.",
                    "2026-09-14 10:15:00    terminou sem erro.",
                    "2026-09-14 10:16:00  > Otimizar PC601 NVMe",
                    "2026-09-14 10:16:00    defrag C: /O /V",
                    "2026-09-14 10:16:20    terminou sem erro",
                    "2026-09-14 10:17:00  DNS: Cloudflare",
                    "2026-09-14 10:30:00  APLICAR 1 ajustes",
                    "2026-09-14 10:30:00  > Depois do atendimento",
                    "2026-09-14 10:30:00    resultado: Aplicado" };
                // The end is twenty minutes after comeco, so the first APLICAR block (a second
                // before comeco) and the last one (after the end) fall outside.
                List<string> frases = Relatorio.InterpretarHistorico(historico, comeco, new DateTime(2026, 9, 14, 10, 20, 0));
                string[] esperadas = {
                    "Ponto de restauração do Windows criado antes das mudanças",
                    "Otimização aplicada: Desligar animações e efeitos visuais",
                    "Aplicativo de fábrica removido: Notícias e Clima",
                    "Limpeza de arquivos temporários e caches: 1,2 GB liberados",
                    "Programa desinstalado: Programa Chato",
                    "Tirado da inicialização do Windows: Steam",
                    "Programa atualizado: 7-Zip",
                    "Verificação dos arquivos do sistema (SFC) concluída",
                    "Otimização da unidade C: (TRIM ou desfragmentação)",
                    "DNS da internet alterado para Cloudflare" };
                // SequenceEqual also checks order, so the sentences must come out in log order.
                ok(frases.SequenceEqual(esperadas), "histórico virou frases certas, sem simulação e sem o que ficou fora do horário:\n         " + string.Join("\n         ", frases));

                FotoPC depois = Relatorio.Fotografar(null);
                // The after snapshot is changed by hand: at least one minidump, two fewer startup
                // items and a third of the junk, so the report has differences and a blue-screen
                // recommendation to show.
                depois.Minidumps = Math.Max(1, depois.Minidumps);
                depois.InicioLigados = atendimento.Antes.InicioLigados - 2;
                depois.Lixo = atendimento.Antes.Lixo / 3;
                // Returns the path of the HTML file written into pastaExemplo; the file stays
                // there after the test.
                string arquivo = Relatorio.GerarHtml(atendimento, depois, frases, pastaExemplo);
                string html = File.ReadAllText(arquivo, Encoding.UTF8);
                ok(File.Exists(arquivo) && html.StartsWith("<!doctype html>") && html.EndsWith("</html>"), "relatório gerado: " + arquivo);
                // The client name must appear only in escaped form.
                ok(html.Contains("Loja &lt;Teste&gt; &amp; Cia &quot;Mago&quot;") && !html.Contains("Loja <Teste>"), "nome do cliente com símbolos saiu protegido no HTML");
                ok(esperadas.All(frase => html.Contains(Relatorio.Html(frase))), "todas as ações aparecem no relatório");
                // A literal ç must be present and no &#231; entity.
                ok(html.Contains("Verificação dos arquivos do sistema") && !html.Contains("&#231;"), "acentos ficam legíveis no arquivo (sem &#231;)");
                ok(html.Contains("ANTES E DEPOIS") && html.Contains("RECOMENDAÇÕES") && html.Contains("tela azul"), "tem antes e depois e recomendação de tela azul");
                // Neither an em dash nor an en dash may appear anywhere in the HTML.
                ok(html.IndexOf('—') < 0 && html.IndexOf('–') < 0, "sem travessão no relatório");
                // The line break in the notes must turn into <br>, with the accents kept.
                ok(html.Contains("linha 1<br>linha 2 com ç e ã"), "observações com quebra de linha e acentos");
                sb.AppendLine("ARQUIVO=" + arquivo);
            }
            catch (Exception e) { falhas++; sb.AppendLine("ERRO: " + e); }
            sb.AppendLine("falhas: " + falhas);
            File.WriteAllText(relatorio, sb.ToString(), Encoding.UTF8);
            return falhas;
        }

        /// <summary>
        /// Checks the disk-usage analyser on a small built tree with a junction, compares it with a
        /// plain recursive sum over a real folder and, with completo, scans the whole C: drive.
        /// </summary>
        static int TesteAnalisador(string relatorio, bool completo)
        {
            var sb = new StringBuilder();
            int falhas = 0;
            Action<bool, string> ok = (cond, texto) => { sb.AppendLine((cond ? "ok     " : "FALHA  ") + texto); if (!cond) falhas++; };
            // Scratch tree beside the executable; anything left from an earlier run is removed
            // first, junction before the tree.
            string baseTeste = Path.Combine(Path.GetDirectoryName(Exe), "analisador-teste");
            string juncao = Path.Combine(baseTeste, "J");
            try
            {
                try
                {
                    // The junction is removed with a non-recursive delete before the recursive
                    // delete of its parent.
                    if (Directory.Exists(juncao)) Directory.Delete(juncao);
                    if (Directory.Exists(baseTeste)) Directory.Delete(baseTeste, true);
                    Directory.CreateDirectory(Path.Combine(baseTeste, @"A\B"));
                    Directory.CreateDirectory(Path.Combine(baseTeste, "C"));
                    // Files are zero-filled; only their size matters.
                    Action<string, int> criar = (rel, bytes) => File.WriteAllBytes(Path.Combine(baseTeste, rel), new byte[bytes]);
                    criar(@"A\um-mega.bin", 1048576);
                    criar(@"A\B\tres-megas.bin", 3145728);
                    criar(@"C\dois-megas.bin", 2097152);
                    for (int i = 0; i < 10; i++)
                        criar(@"C\pequeno" + i + ".txt", 1024);

                    // Armadilha: uma junction que aponta para A nao pode ser somada de novo.
                    string saida;
                    // mklink /J through cmd creates a directory junction J that points at A; the
                    // analyser must not count it.
                    Sistema.Rodar("cmd.exe", "/c mklink /J \"" + juncao + "\" \"" + Path.Combine(baseTeste, "A") + "\"", out saida, null, null);
                    ok(Directory.Exists(Path.Combine(juncao, "B")), "junction de armadilha criada (J aponta para A, 4 MB)");

                    ResultadoAnalise r = Analisador.Analisar(baseTeste, null);
                    // 1048576 + 3145728 + 2097152 + 10 × 1024 = 6301696 bytes; counting through J
                    // would add A's 4194304 bytes again.
                    long esperado = 6301696;
                    ok(r.Raiz.Tamanho == esperado, "total exato: " + r.Raiz.Tamanho + " bytes (esperado " + esperado + "; se contasse a junction seriam 4 MB a mais)");
                    NoPasta pastaA = r.Raiz.Filhas.FirstOrDefault(x => x.Nome == "A");
                    // A holds 1048576 + 3145728 = 4194304 bytes in 2 files, B's file included.
                    ok(pastaA != null && pastaA.Tamanho == 4194304 && pastaA.Arquivos == 2, "pasta A soma a subpasta B: " + (pastaA == null ? "nao achou" : pastaA.Tamanho + " bytes, " + pastaA.Arquivos + " arquivos"));
                    ok(r.Raiz.Filhas.Count == 2 && !r.Raiz.Filhas.Any(x => x.Nome == "J"), "junction nao entra como pasta: " + string.Join(", ", r.Raiz.Filhas.Select(x => x.Nome)));
                    // A with 4 MB must come before C with 2 MB plus 10 KB.
                    ok(r.Raiz.Filhas.Count > 0 && r.Raiz.Filhas[0].Nome == "A", "pastas em ordem de tamanho: " + string.Join(", ", r.Raiz.Filhas.Select(x => x.Nome + "=" + x.Tamanho)));
                    // 3 large files plus 10 small ones make 13, with the 3 MB file in B first.
                    ok(r.Arquivos == 13 && r.Maiores.Count == 13 && r.Maiores[0].Caminho.EndsWith(@"B\tres-megas.bin"), "13 arquivos, maior primeiro: " + (r.Maiores.Count > 0 ? r.Maiores[0].Caminho : "-"));

                    // Paths inside Windows, the page file, Program Files, the user profile root
                    // and a drive root must all be refused.
                    ok(!Analisador.PodeApagar(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe"))
                        && !Analisador.PodeApagar(@"C:\pagefile.sys")
                        && !Analisador.PodeApagar(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"Exemplo\programa.exe"))
                        && !Analisador.PodeApagar(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile))
                        && !Analisador.PodeApagar(@"C:\"),
                        "lixeira protege Windows, paginação, Program Files, raiz do usuário e raiz do disco");
                    // The same folders are refused on other drives, while an ordinary folder on D:
                    // is allowed.
                    ok(!Analisador.PodeApagar(@"D:\Program Files (x86)\Steam\bin\cef\cef.win64\libcef.dll")
                        && !Analisador.PodeApagar(@"E:\Program Files\Jogo\jogo.exe")
                        && !Analisador.PodeApagar(@"D:\ProgramData\algo.dat")
                        && !Analisador.PodeApagar(@"E:\Windows\System32\x.dll")
                        && Analisador.PodeApagar(@"D:\APPS .EXE\GitHubDesktopSetup-x64.exe"),
                        "em outros discos também protege Program Files, ProgramData e Windows (caso real: Steam no D:), mas deixa pasta comum");

                    string arquivo = Path.Combine(baseTeste, @"C\dois-megas.bin");
                    ok(Analisador.PodeApagar(arquivo), "arquivo comum pode ir para a lixeira");
                    // With Simulacao set the call only reports, so the file must still be there
                    // afterwards.
                    Analisador.MandarParaLixeira(arquivo, new Contexto { Simulacao = true, SemHistorico = true, Saida = l => { } });
                    ok(File.Exists(arquivo), "simulação não apaga");
                    // The real call must return true and the file must be gone.
                    bool foi = Analisador.MandarParaLixeira(arquivo, new Contexto { SemHistorico = true, Saida = l => sb.AppendLine("      " + l) });
                    ok(foi && !File.Exists(arquivo), "arquivo foi para a lixeira");

                    // Confere o total de uma pasta real contra uma soma simples pelo .NET.
                    string x86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
                    // Declared null first so the lambda can call itself; each level has its own
                    // try blocks, so an unreadable file or folder adds 0 instead of stopping the
                    // sum, and reparse points are skipped.
                    Func<string, long> somar = null;
                    somar = dir =>
                    {
                        long total = 0;
                        try
                        {
                            var info = new DirectoryInfo(dir);
                            try
                            {
                                foreach (FileInfo f in info.EnumerateFiles())
                                {
                                    try { total += f.Length; } catch { }
                                }
                            }
                            catch { }
                            try
                            {
                                foreach (DirectoryInfo sub in info.EnumerateDirectories())
                                    if ((sub.Attributes & FileAttributes.ReparsePoint) == 0)
                                        total += somar(sub.FullName);
                            }
                            catch { }
                        }
                        catch { }
                        return total;
                    };
                    long pelaNet = somar(x86);
                    ResultadoAnalise rx = Analisador.Analisar(x86, null);
                    // The relative difference must stay under 0.5%; a .NET total of 0 sets it to 1
                    // so the check fails.
                    double diferenca = pelaNet == 0 ? 1 : (double)Math.Abs(rx.Raiz.Tamanho - pelaNet) / pelaNet;
                    ok(diferenca < 0.005, x86 + ": " + Maquina.Bytes(rx.Raiz.Tamanho) + " pelo Analisador e " + Maquina.Bytes(pelaNet) + " pelo .NET (diferença " + (diferenca * 100).ToString("0.000") + "%, " + rx.Tempo.TotalMilliseconds.ToString("0") + " ms)");

                    if (completo)
                    {
                        Process proc = Process.GetCurrentProcess();
                        ResultadoAnalise tudo = Analisador.Analisar(@"C:\", null);
                        // Process caches its values, so Refresh is needed before PeakWorkingSet64
                        // reflects the scan.
                        proc.Refresh();
                        var drive = new DriveInfo("C");
                        long usado = drive.TotalSize - drive.AvailableFreeSpace;
                        sb.AppendLine("info   C: inteiro: " + tudo.Pastas.ToString("N0") + " pastas, " + tudo.Arquivos.ToString("N0") + " arquivos, " + Maquina.Bytes(tudo.Raiz.Tamanho) + " contados de " + Maquina.Bytes(usado) + " usados (" + (tudo.Raiz.Tamanho * 100.0 / usado).ToString("0") + "%), " + tudo.SemAcesso + " pastas sem acesso, " + tudo.Tempo.TotalSeconds.ToString("0.0") + " s, pico de memória " + Maquina.Bytes(proc.PeakWorkingSet64));
                        // 734003200 bytes is 700 × 1048576, i.e. 700 MB of peak working set.
                        ok(proc.PeakWorkingSet64 < 734003200, "varrer o C: inteiro usa pouca memória: pico " + Maquina.Bytes(proc.PeakWorkingSet64));
                        // The counted total may exceed the used space by at most 5%.
                        ok(tudo.Raiz.Tamanho > 0 && tudo.Raiz.Tamanho <= usado * 1.05, "total do C: não passa do espaço usado");
                        // The list must be full at QuantosMaiores entries, with the first at least
                        // as large as the last.
                        ok(tudo.Maiores.Count == Analisador.QuantosMaiores && tudo.Maiores[0].Tamanho >= tudo.Maiores[Analisador.QuantosMaiores - 1].Tamanho, "guardou os 60 maiores em ordem; o maior: " + tudo.Maiores[0].Caminho + " " + Maquina.Bytes(tudo.Maiores[0].Tamanho));
                    }
                }
                catch (Exception e) { falhas++; sb.AppendLine("ERRO: " + e); }
            }
            finally
            {
                // Cleanup repeats the start order, each step on its own so one failure does not
                // skip the other, and then reports whether the folder is still there.
                try { if (Directory.Exists(juncao)) Directory.Delete(juncao); } catch { }
                try { if (Directory.Exists(baseTeste)) Directory.Delete(baseTeste, true); } catch { }
                sb.AppendLine((Directory.Exists(baseTeste) ? "FALHA  " : "ok     ") + "pasta de teste apagada no fim");
            }
            sb.AppendLine("falhas: " + falhas);
            File.WriteAllText(relatorio, sb.ToString(), Encoding.UTF8);
            return falhas;
        }

        /// <summary>
        /// Checks the installed-program list against the registry, the uninstall command parsing
        /// and, with a fake uninstaller, a real uninstall plus leftover removal.
        /// </summary>
        static int TesteDesinstalar(string relatorio, string desinstaladorFalso)
        {
            var sb = new StringBuilder();
            int falhas = 0;
            Action<bool, string> ok = (cond, texto) => { sb.AppendLine((cond ? "ok     " : "FALHA  ") + texto); if (!cond) falhas++; };
            try
            {
                var lista = Desinstalador.Listar();
                ok(lista.Count > 10, "programas listados: " + lista.Count);
                foreach (ProgramaInstalado protegido in lista.Where(x => x.Protegido))
                    sb.AppendLine("  protegido: " + protegido.Nome + " (" + protegido.Motivo + ")");

                // Leitura independente do registro, para comparar com a lista do app.
                const string cmd = "[Console]::OutputEncoding = [Text.Encoding]::UTF8; 'HKLM:\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall','HKLM:\\SOFTWARE\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall','HKCU:\\Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall' | ForEach-Object { Get-ChildItem $_ -ErrorAction SilentlyContinue } | ForEach-Object { Get-ItemProperty $_.PSPath } | Where-Object { $_.DisplayName -and $_.UninstallString -and $_.SystemComponent -ne 1 -and -not $_.ParentKeyName -and @('Update','Hotfix','Security Update') -notcontains $_.ReleaseType } | ForEach-Object { ([string]$_.DisplayName).Trim() + '|' + ([string]$_.DisplayVersion).Trim() } | Sort-Object -Unique";
                string saida;
                // The PowerShell command reads the three uninstall keys directly with the same
                // kind of filter (a name and an uninstall command, not a system component, no
                // parent key, not an update) and prints each 'name|version' once; its output is
                // set to UTF-8 so accented names compare equal.
                Sistema.Rodar("powershell.exe", "-NoProfile -NonInteractive -Command \"" + cmd.Replace("\"", "\\\"") + "\"", out saida, null, Encoding.UTF8);
                // Only lines holding '|' count; both sides are case-insensitive sets of
                // 'nome|versao', and a difference in either direction is a failure.
                var doRegistro = new HashSet<string>(saida.Split('\n').Select(l => l.Trim()).Where(l => l.Contains("|")), StringComparer.OrdinalIgnoreCase);
                var doApp = new HashSet<string>(lista.Select(x => x.Nome + "|" + x.Versao), StringComparer.OrdinalIgnoreCase);
                var faltou = doRegistro.Except(doApp).ToList();
                var aMais = doApp.Except(doRegistro).ToList();
                ok(faltou.Count == 0 && aMais.Count == 0, "lista igual a leitura independente do registro (" + doRegistro.Count + ")"
                    + (faltou.Count > 0 ? " | faltou no app: " + string.Join("; ", faltou) : "")
                    + (aMais.Count > 0 ? " | a mais no app: " + string.Join("; ", aMais) : ""));

                var sim = new List<string>();
                // First throws when every program is protected; the outer catch then records it as
                // an error.
                ProgramaInstalado primeiro = lista.First(x => !x.Protegido);
                Desinstalador.Desinstalar(primeiro, new Contexto { Simulacao = true, SemHistorico = true, Saida = l => sim.Add(l) }, null);
                // In simulation exactly one line, naming the uninstaller, must be produced.
                ok(sim.Count == 1 && sim[0].Contains("desinstalador:"), "simulacao so mostra o desinstalador: " + (sim.Count > 0 ? sim[0].Trim() : ""));

                string exe, argumentos;
                // An MSI entry registered with /I must become msiexec.exe /x with the product
                // code, so uninstalling does not start an install or repair.
                Desinstalador.Separar(new ProgramaInstalado { ComandoDesinstalar = "MsiExec.exe /I{12345678-1234-1234-1234-1234567890AB}", Msi = true }, out exe, out argumentos);
                ok(exe == "msiexec.exe" && argumentos == "/x {12345678-1234-1234-1234-1234567890AB}", "MSI vira desinstalacao (/x), nunca reinstalacao: " + exe + " " + argumentos);
                // A quoted path with spaces must be split from the arguments that follow it.
                Desinstalador.Separar(new ProgramaInstalado { ComandoDesinstalar = "\"C:\\Program Files\\Exemplo\\uninst.exe\" /S --x" }, out exe, out argumentos);
                ok(exe == @"C:\Program Files\Exemplo\uninst.exe" && argumentos == "/S --x", "comando com aspas separado certo: [" + exe + "] [" + argumentos + "]");

                if (desinstaladorFalso != null)
                {
                    // The leftover folder sits beside the fake uninstaller and holds one text
                    // file, so there is something to find after uninstalling.
                    string pasta = Path.Combine(Path.GetDirectoryName(desinstaladorFalso), "Mago Booster Programa de Teste");
                    const string chaveTeste = @"HKCU\Software\Microsoft\Windows\CurrentVersion\Uninstall\CydaZoProgramaTeste";
                    try
                    {
                        Directory.CreateDirectory(pasta);
                        File.WriteAllText(Path.Combine(pasta, "arquivo-que-sobra.txt"), "resto de teste do Mago Booster");
                        // The uninstall entry is written under the current user with a quoted
                        // uninstall command and the folder as install location.
                        using (RegistryKey k = Reg.Abrir(chaveTeste, true, true))
                        {
                            k.SetValue("DisplayName", "Mago Booster Programa de Teste");
                            k.SetValue("DisplayVersion", "1.0");
                            k.SetValue("Publisher", "Mago Booster (teste)");
                            k.SetValue("InstallLocation", pasta);
                            k.SetValue("UninstallString", "\"" + desinstaladorFalso + "\"");
                            k.SetValue("EstimatedSize", 12, RegistryValueKind.DWord);
                        }

                        // The entry must show up as a user program, not protected, with the folder
                        // as its location.
                        ProgramaInstalado teste = Desinstalador.Listar().FirstOrDefault(x => x.Nome == "Mago Booster Programa de Teste");
                        ok(teste != null && teste.DoUsuario && !teste.Protegido && teste.Local == pasta, "programa de teste aparece na lista");
                        if (teste != null)
                        {
                            var log = new List<string>();
                            var ctx = new Contexto { SemHistorico = true, Saida = l => log.Add(l) };
                            // Runs the fake uninstaller for real; success means the entry left the
                            // registry.
                            bool saiu = Desinstalador.Desinstalar(teste, ctx, () => false);
                            ok(saiu, "desinstalador falso rodou e o programa saiu do registro");
                            ok(!Desinstalador.Listar().Any(x => x.Nome == "Mago Booster Programa de Teste"), "nao aparece mais na lista");
                            // Exactly one leftover is expected: the folder created above.
                            var restos = Desinstalador.Restos(teste);
                            ok(restos.Count == 1 && restos[0].Item1 == pasta, "achou a pasta que sobrou: " + string.Join("; ", restos.Select(r => r.Item1)));
                            Desinstalador.RemoverRestos(restos, ctx, true);
                            ok(!Directory.Exists(pasta), "pasta que sobrou foi para a lixeira");
                            foreach (string linha in log)
                                sb.AppendLine("      " + linha);
                        }

                        var logSumiu = new List<string>();
                        // A folder that does not exist, given a size of 3000000 bytes, must
                        // produce the 'já tinha sido apagada' message and no 'não deu' error.
                        var jaSumiu = new List<Tuple<string, long>> { Tuple.Create(pasta + "-que-ja-sumiu", 3000000L) };
                        Desinstalador.RemoverRestos(jaSumiu, new Contexto { SemHistorico = true, Saida = l => logSumiu.Add(l) }, true);
                        ok(logSumiu.Any(l => l.Contains("já tinha sido apagada")) && !logSumiu.Any(l => l.Contains("não deu")),
                            "sobra que sumiu no meio avisa 'já tinha sido apagada', sem erro: " + string.Join(" | ", logSumiu.Select(l => l.Trim())));

                        // A program whose location is the Windows folder must get no leftover
                        // suggestions.
                        var doSistema = Desinstalador.Restos(new ProgramaInstalado { Nome = "Windows", Local = Environment.GetFolderPath(Environment.SpecialFolder.Windows) });
                        ok(doSistema.Count == 0, "nunca sugere apagar pasta de sistema");
                    }
                    finally
                    {
                        // DeleteSubKeyTree with false does not throw when the key is already gone,
                        // and k is checked for null in case the parent key cannot be opened.
                        using (RegistryKey k = Reg.Abrir(@"HKCU\Software\Microsoft\Windows\CurrentVersion\Uninstall", true, false))
                        {
                            if (k != null) k.DeleteSubKeyTree("CydaZoProgramaTeste", false);
                        }
                        if (Directory.Exists(pasta)) Directory.Delete(pasta, true);
                        ok(!Reg.ChaveExiste(chaveTeste) && !Directory.Exists(pasta), "registro e pasta de teste limpos no fim");
                    }
                }
            }
            catch (Exception e) { falhas++; sb.AppendLine("ERRO: " + e); }
            sb.AppendLine("falhas: " + falhas);
            File.WriteAllText(relatorio, sb.ToString(), Encoding.UTF8);
            return falhas;
        }

        /// <summary>
        /// Checks parsing of the winget update table, the simulated upgrade commands and, with
        /// real, a full install, update and uninstall of the jq package.
        /// </summary>
        static int TesteAtualizacao(string relatorio, bool real)
        {
            var sb = new StringBuilder();
            int falhas = 0;
            Action<bool, string> ok = (cond, texto) => { sb.AppendLine((cond ? "ok     " : "FALHA  ") + texto); if (!cond) falhas++; };
            try
            {
                // The sample table must give four packages; the footer line does not count.
                var amostra = Atualizador.Interpretar(Atualizador.AmostraDeTeste());
                ok(amostra.Count == 4, "tabela de exemplo: " + amostra.Count + " pacotes lidos (esperado 4, o rodape nao conta)");
                if (amostra.Count == 4)
                {
                    // The first row must be read as an unknown installed version with its
                    // available one.
                    ok(amostra[0].Id == "Blizzard.BattleNet" && amostra[0].VersaoDesconhecida && amostra[0].Disponivel == "1.19.3.3219", "versao desconhecida reconhecida: " + amostra[0].Id + " " + amostra[0].Versao);
                    ok(amostra[1].Nome == "Notepad++ (64-bit x64)" && amostra[1].Id == "Notepad++.Notepad++" && amostra[1].Versao == "8.6.9" && amostra[1].Disponivel == "8.7.1", "nome com espaco e parenteses: '" + amostra[1].Nome + "' " + amostra[1].Versao + " -> " + amostra[1].Disponivel);
                    // The third row must be protected with its stated reason.
                    ok(amostra[2].Protegido && amostra[2].Motivo == "impressora LanteRix", "LanteRix protegido: " + amostra[2].Motivo);
                    ok(!amostra[3].Protegido && !amostra[3].VersaoDesconhecida && amostra[3].Origem == "winget", "pacote comum: " + amostra[3].Id + " " + amostra[3].Versao + " -> " + amostra[3].Disponivel);
                }

                string tabela;
                // Listar also returns the raw table through tabela, used below for an independent
                // row count.
                var pacotes = Atualizador.Listar(out tabela);
                sb.AppendLine("--- neste PC agora:");
                foreach (PacoteAtualizacao p in pacotes)
                    sb.AppendLine("  " + p.Nome + " | " + p.Id + " | " + p.Versao + " -> " + p.Disponivel + " | desconhecida=" + p.VersaoDesconhecida + " | protegido=" + p.Motivo);
                // No ID may be empty or end with '…', the mark winget uses when it cuts a column
                // short.
                ok(pacotes.All(x => x.Id.Length > 0 && !x.Id.EndsWith("…")), "todos os IDs lidos inteiros");
                // Rows that end with 'winget' in the source column are counted by regex and must
                // match the parsed package count.
                int linhasWinget = tabela.Replace("\r\n", "\n").Split('\n').Count(l => Regex.IsMatch(l, @"\swinget\s*$"));
                ok(linhasWinget == pacotes.Count, "mesma quantidade de linhas da tabela do winget: " + linhasWinget);

                var linhasSim = new List<string>();
                Atualizador.Atualizar(new PacoteAtualizacao { Id = "Exemplo.Programa" }, new Contexto { Simulacao = true, SemHistorico = true, Saida = l => linhasSim.Add(l) });
                // In simulation only the upgrade command is printed, with --exact and --silent.
                ok(linhasSim.Count == 1 && linhasSim[0].Contains("upgrade --id \"Exemplo.Programa\" --exact --silent"), "simulacao so mostra o comando");

                var linhasDesc = new List<string>();
                Atualizador.Atualizar(new PacoteAtualizacao { Id = "Blizzard.BattleNet", VersaoDesconhecida = true }, new Contexto { Simulacao = true, SemHistorico = true, Saida = l => linhasDesc.Add(l) });
                // --include-unknown is added only when the installed version is unknown.
                ok(linhasDesc.Count == 1 && linhasDesc[0].Contains("--exact --include-unknown --silent"), "versao desconhecida atualiza com --include-unknown: " + (linhasDesc.Count > 0 ? linhasDesc[0].Trim() : ""));
                ok(!linhasSim[0].Contains("--include-unknown"), "versao conhecida nao leva --include-unknown");

                if (real)
                {
                    string saida;
                    // If jq is already installed the real test is skipped and counted as a
                    // failure, so an existing copy is left alone.
                    Sistema.Rodar("winget.exe", "list --id jqlang.jq --exact --accept-source-agreements --disable-interactivity", out saida, null, Encoding.UTF8);
                    if (saida.Contains("jqlang.jq"))
                        ok(false, "o jq ja estava instalado antes do teste: teste real cancelado para nao mexer nele");
                    else
                    {
                        // The user PATH is saved to compare after the uninstall.
                        string pathAntes = Environment.GetEnvironmentVariable("Path", EnvironmentVariableTarget.User);
                        try
                        {
                            // An older version is pinned so that an update is available to test.
                            int codigo = Sistema.Rodar("winget.exe", "install --id jqlang.jq --exact --version 1.7.1 --silent --accept-source-agreements --accept-package-agreements --disable-interactivity", out saida, null, Encoding.UTF8);
                            ok(codigo == 0, "instalou o jq 1.7.1 para o teste (codigo " + codigo + ")");
                            PacoteAtualizacao jq = Atualizador.Listar(out tabela).FirstOrDefault(x => x.Id == "jqlang.jq");
                            // The list must show 1.7.1 with an available version starting with
                            // 1.8.
                            ok(jq != null && jq.Versao == "1.7.1" && jq.Disponivel.StartsWith("1.8"), "a lista mostra o jq para atualizar: " + (jq == null ? "nao apareceu" : jq.Versao + " -> " + jq.Disponivel));
                            if (jq != null)
                            {
                                var log = new List<string>();
                                bool atualizou = Atualizador.Atualizar(jq, new Contexto { SemHistorico = true, Saida = l => log.Add(l) });
                                foreach (string linha in log)
                                    sb.AppendLine("      " + linha);
                                ok(atualizou, "winget atualizou o jq");
                                PacoteAtualizacao depois = Atualizador.Listar(out tabela).FirstOrDefault(x => x.Id == "jqlang.jq");
                                // After the update the package must be gone from the update list.
                                ok(depois == null, "o jq saiu da lista de atualizacoes");
                                Sistema.Rodar("winget.exe", "list --id jqlang.jq --exact --accept-source-agreements --disable-interactivity", out saida, null, Encoding.UTF8);
                                ok(saida.Contains(jq.Disponivel), "winget list confirma a versao nova instalada (" + jq.Disponivel + ")");
                            }
                        }
                        finally
                        {
                            // Uninstalls whether or not the steps above passed, then confirms
                            // removal; a changed PATH is only reported as info, not as a failure.
                            int codigoFim = Sistema.Rodar("winget.exe", "uninstall --id jqlang.jq --exact --silent --accept-source-agreements --disable-interactivity", out saida, null, Encoding.UTF8);
                            Sistema.Rodar("winget.exe", "list --id jqlang.jq --exact --accept-source-agreements --disable-interactivity", out saida, null, Encoding.UTF8);
                            ok(!saida.Contains("jqlang.jq"), "jq desinstalado no fim (codigo " + codigoFim + ")");
                            string pathDepois = Environment.GetEnvironmentVariable("Path", EnvironmentVariableTarget.User);
                            sb.AppendLine((pathAntes == pathDepois ? "ok     " : "info   ") + "PATH do usuario " + (pathAntes == pathDepois ? "igual ao de antes" : "mudou: antes=" + pathAntes + " depois=" + pathDepois));
                        }
                    }
                }
            }
            catch (Exception e) { falhas++; sb.AppendLine("ERRO: " + e); }
            sb.AppendLine("falhas: " + falhas);
            File.WriteAllText(relatorio, sb.ToString(), Encoding.UTF8);
            return falhas;
        }

        /// <summary>
        /// Compares the disk-health list with PowerShell's storage cmdlets, checks the reliability
        /// counters when running as administrator and checks the wear rule and the simulated
        /// optimiser command.
        /// </summary>
        static int TesteDisco(string relatorio)
        {
            var sb = new StringBuilder();
            int falhas = 0;
            Action<bool, string> ok = (cond, texto) => { sb.AppendLine((cond ? "ok     " : "FALHA  ") + texto); if (!cond) falhas++; };
            bool admin = Sistema.EhAdmin();
            sb.AppendLine("administrador: " + admin);
            try
            {
                var discos = SaudeDisco.Listar();
                foreach (DiscoSaude disco in discos)
                    sb.AppendLine("  disco " + disco.Numero + " | " + disco.Nome + " | " + disco.Midia + " " + disco.Barramento + " | " + disco.Saude + " | " + disco.Tamanho
                        + " | temp " + disco.Temperatura + "/" + disco.TemperaturaMax + " | desgaste " + disco.Desgaste + " | horas " + disco.HorasLigado
                        + " | erros " + disco.ErrosLeitura + "/" + disco.ErrosEscrita + " | leu contadores " + disco.LeuConfiabilidade
                        + " | unidades " + string.Join(" ", disco.Volumes.Select(v => v.Letra + "=" + Maquina.Bytes(v.Livre) + "/" + Maquina.Bytes(v.Total))));
                ok(discos.Count > 0, "discos encontrados: " + discos.Count);

                int codigo;
                // One 'id|name|media|bus|health|size' line per physical disk, sorted by numeric
                // DeviceId.
                string fisicos = Sistema.PowerShell("Get-PhysicalDisk | Sort-Object { [int]$_.DeviceId } | ForEach-Object { [string]$_.DeviceId + '|' + $_.FriendlyName + '|' + $_.MediaType + '|' + $_.BusType + '|' + $_.HealthStatus + '|' + $_.Size }", out codigo);
                var doWindows = fisicos.Split('\n').Select(l => l.Trim()).Where(l => l.Contains("|")).Select(l => l.Split('|')).ToList();
                ok(doWindows.Count == discos.Count, "mesma quantidade que o Get-PhysicalDisk: " + doWindows.Count);
                foreach (string[] w in doWindows)
                {
                    DiscoSaude disco = discos.FirstOrDefault(x => x.Numero.ToString() == w[0]);
                    if (disco == null) { ok(false, "disco " + w[0] + " do Windows nao apareceu no app"); continue; }
                    // Windows values are mapped to the app's labels, e.g. 'HDD' gives 'HD' and any
                    // unlisted media gives 'desconhecido'; 'Healthy' gives 'Saudável'.
                    string midia = w[2] == "SSD" ? "SSD" : w[2] == "HDD" ? "HD" : w[2] == "SCM" ? "SCM" : "desconhecido";
                    string saude = w[4] == "Healthy" ? "Saudável" : w[4] == "Warning" ? "Atenção" : w[4] == "Unhealthy" ? "Com defeito" : "Desconhecida";
                    ok(disco.Nome == w[1].Trim(), "disco " + w[0] + " nome: " + disco.Nome);
                    ok(disco.Midia == midia, "disco " + w[0] + " tipo: " + disco.Midia + " (Windows: " + w[2] + ")");
                    // The bus must match ignoring case, or the app may report 'outro'.
                    ok(string.Equals(disco.Barramento, w[3], StringComparison.OrdinalIgnoreCase) || disco.Barramento == "outro", "disco " + w[0] + " barramento: " + disco.Barramento + " (Windows: " + w[3] + ")");
                    ok(disco.Saude == saude, "disco " + w[0] + " saude: " + disco.Saude + " (Windows: " + w[4] + ")");
                    ok(disco.Tamanho.ToString() == w[5].Trim(), "disco " + w[0] + " tamanho igual");
                }

                // Only partitions with a single drive letter; both sides become 'disk|X:' lines,
                // sorted and compared in full.
                string particoes = Sistema.PowerShell("Get-Partition | Where-Object { [string]$_.DriveLetter -match '^[A-Za-z]$' } | ForEach-Object { [string]$_.DiskNumber + '|' + $_.DriveLetter + ':' }", out codigo);
                var unidadesWindows = particoes.Split('\n').Select(l => l.Trim()).Where(l => l.Contains("|")).OrderBy(l => l).ToList();
                var unidadesApp = discos.SelectMany(x => x.Volumes.Select(v => x.Numero + "|" + v.Letra)).OrderBy(l => l).ToList();
                ok(unidadesWindows.SequenceEqual(unidadesApp), "unidades por disco iguais ao Get-Partition: " + string.Join(" ", unidadesApp));

                if (admin)
                {
                    // With administrator rights at least one disk must have its reliability
                    // counters read.
                    ok(discos.Any(x => x.LeuConfiabilidade), "com administrador leu os contadores de pelo menos um disco");
                    string contadores = Sistema.PowerShell("Get-PhysicalDisk | Sort-Object { [int]$_.DeviceId } | ForEach-Object { $r = $_ | Get-StorageReliabilityCounter; [string]$_.DeviceId + '|' + $r.Temperature + '|' + $r.Wear + '|' + $r.PowerOnHours }", out codigo);
                    foreach (string[] w in contadores.Split('\n').Select(l => l.Trim()).Where(l => l.Contains("|")).Select(l => l.Split('|')))
                    {
                        DiscoSaude disco = discos.FirstOrDefault(x => x.Numero.ToString() == w[0]);
                        if (disco == null) continue;
                        double temp;
                        // Temperature is compared only when Windows gives a positive value, with 3
                        // degrees allowed.
                        if (double.TryParse(w[1], out temp) && temp > 0)
                            ok(disco.Temperatura.HasValue && Math.Abs(disco.Temperatura.Value - temp) <= 3, "disco " + w[0] + " temperatura " + disco.Temperatura + " (Windows: " + temp + ")");
                        if (disco.Midia == "SSD" && w[2].Length > 0)
                        {
                            // The Windows wear value goes through the same DesgasteConfiavel rule
                            // before comparing, for SSDs only.
                            double? desgaste = SaudeDisco.DesgasteConfiavel(disco.Barramento, double.Parse(w[2]));
                            ok(Nullable.Equals(disco.Desgaste, desgaste), "disco " + w[0] + " desgaste " + (disco.Desgaste.HasValue ? disco.Desgaste.Value + "%" : "não informa") + " (Windows: " + w[2] + ", " + disco.Barramento + ")");
                        }
                        double horas;
                        // Power-on hours are compared only when positive, with 1 hour allowed.
                        if (double.TryParse(w[3], out horas) && horas > 0)
                            ok(disco.HorasLigado.HasValue && Math.Abs(disco.HorasLigado.Value - horas) <= 1, "disco " + w[0] + " horas ligado " + disco.HorasLigado + " (Windows: " + horas + ")");
                    }

                    var linhas = new List<string>();
                    // Runs the optimiser on C: with the second argument true, which the check
                    // message describes as analysis only (defrag /A); more than three lines and a
                    // success line are expected.
                    SaudeDisco.Otimizar("C:", true, new Contexto { SemHistorico = true, Saida = l => linhas.Add(l) });
                    foreach (string linha in linhas)
                        sb.AppendLine("      " + linha);
                    ok(linhas.Count > 3 && linhas.Any(l => l.Contains("terminou sem erro")), "otimizador analisou C: sem mudar nada (defrag /A)");
                }
                else
                    ok(discos.All(x => !x.LeuConfiabilidade && !x.Temperatura.HasValue), "sem administrador nao mostra temperatura inventada");

                // A wear of 0 on SATA means not reported (null), while 0 on NVMe is a real value
                // and null stays null.
                ok(!SaudeDisco.DesgasteConfiavel("SATA", 0).HasValue
                    && SaudeDisco.DesgasteConfiavel("SATA", 12) == 12
                    && SaudeDisco.DesgasteConfiavel("NVMe", 0) == 0
                    && !SaudeDisco.DesgasteConfiavel("NVMe", null).HasValue,
                    "regra do desgaste: 0 em SATA vira 'não informa', em NVMe vale");

                var linhasSim = new List<string>();
                SaudeDisco.Otimizar("C:", false, new Contexto { Simulacao = true, SemHistorico = true, Saida = l => linhasSim.Add(l) });
                // With false and Simulacao set only the 'defrag C: /O' command is printed.
                ok(linhasSim.Count == 1 && linhasSim[0].Contains("defrag C: /O"), "simulacao do Otimizar so mostra o comando: " + string.Join(" ", linhasSim).Trim());
            }
            catch (Exception e) { falhas++; sb.AppendLine("ERRO: " + e); }
            sb.AppendLine("falhas: " + falhas);
            File.WriteAllText(relatorio, sb.ToString(), Encoding.UTF8);
            return falhas;
        }

        /// <summary>
        /// Samples the live monitor six times and compares it with Windows and the GPU tool; with
        /// queimador it starts a CPU load program and checks that usage rises and falls.
        /// </summary>
        static int TesteMonitor(string relatorio, string queimador)
        {
            var sb = new StringBuilder();
            int falhas = 0;
            Action<bool, string> ok = (cond, texto) => { sb.AppendLine((cond ? "ok     " : "FALHA  ") + texto); if (!cond) falhas++; };
            CultureInfo ci = CultureInfo.InvariantCulture;
            var sensores = new Sensores();
            // Takes n samples one second apart, logs each and returns their mean; n = 3 takes
            // about three seconds.
            Func<int, double> mediaCpu = n =>
            {
                double soma = 0;
                for (int i = 0; i < n; i++)
                {
                    Thread.Sleep(1000);
                    Amostra amostra = sensores.Amostrar();
                    soma += amostra.Cpu;
                    sb.AppendLine("    cpu " + amostra.Cpu.ToString("0.0") + "%");
                }
                return soma / n;
            };
            try
            {
                try
                {
                    Thread.Sleep(1500);
                    var amostras = new List<Amostra>();
                    // Six samples one second apart after the initial pause.
                    for (int i = 0; i < 6; i++)
                    {
                        Amostra a = sensores.Amostrar();
                        amostras.Add(a);
                        sb.AppendLine("  cpu " + a.Cpu.ToString("0.0") + "% | nucleos " + (a.Nucleos == null ? "-" : string.Join(" ", a.Nucleos.Select(x => x.ToString("0"))))
                            + " | ram " + a.RamPct.ToString("0") + "% | gpu " + a.GpuPct + "% " + a.GpuTemp + "C " + a.GpuVramUsada + "/" + a.GpuVramTotal + "MB " + a.GpuWatts + "W fan " + a.GpuFan
                            + " | rede " + Maquina.Bytes((long)a.RedeDown) + "/s " + Maquina.Bytes((long)a.RedeUp) + "/s | discos " + (a.Discos == null ? 0 : a.Discos.Count)
                            + " | top " + (a.TopCpu == null || a.TopCpu.Count == 0 ? "-" : a.TopCpu[0].Nome + " " + a.TopCpu[0].Cpu.ToString("0.0") + "%"));
                        Thread.Sleep(1000);
                    }
                    Amostra ultima = amostras.Last();
                    ok(amostras.All(x => x.Cpu >= 0 && x.Cpu <= 100), "CPU sempre entre 0 e 100");
                    // One value per logical processor is expected.
                    ok(ultima.Nucleos != null && ultima.Nucleos.Length == Environment.ProcessorCount, "nucleos lidos: " + (ultima.Nucleos != null ? ultima.Nucleos.Length.ToString() : "nenhum") + " de " + Environment.ProcessorCount);
                    var mem = Maquina.Memoria();
                    // RAM use must be within 3 points of the load reported by Maquina.Memoria.
                    ok(Math.Abs(ultima.RamPct - mem.dwMemoryLoad) <= 3, "RAM " + ultima.RamPct.ToString("0") + "% bate com o Windows (" + mem.dwMemoryLoad + "%)");
                    ok(ultima.Processos > 20, "processos contados: " + ultima.Processos);
                    ok(amostras.Any(x => x.Discos != null && x.Discos.Count > 0), "discos lidos");
                    ok(amostras.Any(x => x.TopCpu != null && x.TopCpu.Count > 0), "programas que mais usam listados");
                    // The first sample is left out of this check.
                    ok(amostras.Skip(1).Any(x => x.Ligado > TimeSpan.Zero), "tempo ligado: " + ultima.Ligado);

                    if (Sensores.TemNvidiaSmi)
                    {
                        ok(ultima.GpuPct.HasValue && ultima.GpuTemp.HasValue, "placa de video lida: " + ultima.GpuNome + " " + ultima.GpuPct + "% " + ultima.GpuTemp + " C");
                        string smi;
                        Sistema.Rodar(Sensores.CaminhoNvidiaSmi, "--query-gpu=temperature.gpu,memory.total --format=csv,noheader,nounits", out smi, null, null);
                        // Only the first line of the CSV output is used, parsed with the invariant
                        // culture; temperature may differ by 5 degrees and total VRAM by less than
                        // 1 MB.
                        string[] campos = smi.Trim().Split('\n')[0].Split(',');
                        double temp = double.Parse(campos[0].Trim(), ci);
                        double vram = double.Parse(campos[1].Trim(), ci);
                        ok(ultima.GpuTemp.HasValue && Math.Abs(ultima.GpuTemp.Value - temp) <= 5, "temperatura bate com o nvidia-smi direto (" + temp + " C)");
                        ok(ultima.GpuVramTotal.HasValue && Math.Abs(ultima.GpuVramTotal.Value - vram) < 1, "VRAM total bate (" + vram + " MB)");
                    }
                    else
                        sb.AppendLine("info   sem nvidia-smi: placa de video nao lida");

                    if (queimador != null)
                    {
                        double antes = mediaCpu(3);
                        // Half the logical processors, at least one, e.g. 8 gives 4 threads; the
                        // mean must rise at least 20 points, and after the kill fall at least 20
                        // below the loaded mean.
                        int threads = Math.Max(1, Environment.ProcessorCount / 2);
                        Process proc = Process.Start(new ProcessStartInfo(queimador, threads.ToString()) { UseShellExecute = false, CreateNoWindow = true });
                        try
                        {
                            Thread.Sleep(1500);
                            double durante = mediaCpu(4);
                            ok(durante >= antes + 20, "CPU subiu com o queimador (" + threads + " threads): " + antes.ToString("0") + "% para " + durante.ToString("0") + "%");
                            proc.Kill();
                            proc.WaitForExit(3000);
                            Thread.Sleep(1500);
                            double depois = mediaCpu(3);
                            ok(depois <= durante - 20, "CPU desceu quando o queimador parou: " + depois.ToString("0") + "%");
                        }
                        finally
                        {
                            // Kills the load program if a failed check or exception left it
                            // running.
                            try { if (!proc.HasExited) proc.Kill(); } catch { }
                        }
                    }
                }
                catch (Exception e) { falhas++; sb.AppendLine("ERRO: " + e); }
            }
            finally
            {
                // The GPU process is taken before Dispose, then given 3 seconds to exit, which
                // checks that disposing the sensors ends it.
                Process gpu = sensores.ProcessoGpu;
                sensores.Dispose();
                if (gpu != null)
                {
                    bool saiu = gpu.WaitForExit(3000);
                    sb.AppendLine((saiu ? "ok     " : "FALHA  ") + "nvidia-smi encerrado ao fechar o monitor");
                    if (!saiu) falhas++;
                }
            }
            sb.AppendLine("falhas: " + falhas);
            File.WriteAllText(relatorio, sb.ToString(), Encoding.UTF8);
            return falhas;
        }

        /// <summary>
        /// Lists open apps, runs game mode activation and deactivation in simulation and, with a
        /// test executable, for real, checking that the app closes and reopens and that
        /// notifications and the power plan come back.
        /// </summary>
        static int TesteModoJogo(string relatorio, string exeTeste)
        {
            var sb = new StringBuilder();
            int falhas = 0;
            // Progress lines show step number and total, e.g. '[2/5] texto'.
            Action<string, int, int> progresso = (t, a, b) => sb.AppendLine("   [" + a + "/" + b + "] " + t);

            var apps = ModoJogo.ListarApps();
            foreach (AppAberto app in apps)
                sb.AppendLine((app.Protegido ? "PROTEGIDO(" + app.Motivo + ") " : app.Sugerido ? "SUGERIDO " : "") + "| " + app.Nome + " | " + Path.GetFileName(app.Exe) + " | " + Maquina.Bytes(app.Ram) + " | pids=" + app.Pids.Count + " | janela=" + app.TemJanela + " | reabre=" + app.Reabrivel);
            sb.AppendLine("total: " + apps.Count);

            // The simulated config closes every suggested app, identified by file name.
            var config = new ConfigModoJogo();
            foreach (AppAberto app in apps.Where(x => x.Sugerido))
                config.Apps.Add(Path.GetFileName(app.Exe));

            var sim = new Contexto { Simulacao = true, SemHistorico = true, Saida = l => sb.AppendLine("      " + l) };
            bool ativoAntes = ModoJogo.Ativo();
            sb.AppendLine("--- simulacao ativar");
            ModoJogo.Ativar(config, apps, sim, progresso);
            // A simulation must leave the stored active flag as it was.
            if (ModoJogo.Ativo() != ativoAntes) { falhas++; sb.AppendLine("FALHA: a simulacao mudou o estado"); }
            sb.AppendLine("--- simulacao desativar");
            ModoJogo.Desativar(sim, progresso);
            if (ModoJogo.Ativo() != ativoAntes) { falhas++; sb.AppendLine("FALHA: a simulacao mudou o estado"); }

            if (exeTeste != null)
            {
                // When game mode is already active the real test is counted as a failure and
                // skipped, leaving that state untouched.
                if (ativoAntes)
                {
                    falhas++;
                    sb.AppendLine("o Modo Jogo dele esta ativo de verdade: teste real cancelado");
                }
                else
                {
                    const string chaveAvisos = @"HKCU\Software\Microsoft\Windows\CurrentVersion\PushNotifications";
                    string nomeProcesso = Path.GetFileNameWithoutExtension(exeTeste);
                    // The test executable is started and given 1.5 seconds before the notification
                    // value and the active power plan are recorded.
                    Process proc = Process.Start(new ProcessStartInfo(exeTeste) { UseShellExecute = false, CreateNoWindow = true });
                    Thread.Sleep(1500);
                    string avisosAntes = Reg.Fotografar(chaveAvisos, "ToastEnabled");
                    string planoAntes = PlanoEnergiaPasso.Ativo();
                    var ctx = new Contexto { SemHistorico = true, Saida = l => sb.AppendLine("      " + l) };
                    try
                    {
                        try
                        {
                            var abertos = ModoJogo.ListarApps();
                            if (!abertos.Any(x => x.Exe.Equals(exeTeste, StringComparison.OrdinalIgnoreCase)))
                            {
                                falhas++;
                                sb.AppendLine("FALHA: o exe de teste nao apareceu na lista");
                            }
                            // Only the power plan, notifications and closing apps are turned on
                            // for the real run.
                            var real = new ConfigModoJogo { Plano = true, Notificacoes = true, Update = false, Fechar = true, Memoria = false };
                            real.Apps.Add(Path.GetFileName(exeTeste));

                            sb.AppendLine("--- ATIVAR DE VERDADE");
                            ModoJogo.Ativar(real, abertos, ctx, progresso);
                            // Activation must have closed the test process, set ToastEnabled to 0
                            // and stored the active state.
                            bool fechou = proc.HasExited;
                            sb.AppendLine("exe de teste fechado? " + fechou);
                            if (!fechou) falhas++;
                            object toast = Reg.Ler(chaveAvisos, "ToastEnabled");
                            bool silenciou = toast != null && Convert.ToInt32(toast) == 0;
                            sb.AppendLine("notificacoes silenciadas? " + silenciou);
                            if (!silenciou) falhas++;
                            sb.AppendLine("estado gravado? " + ModoJogo.Ativo());
                            if (!ModoJogo.Ativo()) falhas++;

                            sb.AppendLine("--- DESATIVAR DE VERDADE");
                            ModoJogo.Desativar(ctx, progresso);
                            Thread.Sleep(1500);
                            // Deactivation must reopen the app, found by process name, and bring
                            // notifications, plan and state back to how they were.
                            Process[] reabertos = Process.GetProcessesByName(nomeProcesso);
                            sb.AppendLine("exe de teste reaberto? " + (reabertos.Length > 0));
                            if (reabertos.Length == 0) falhas++;
                            string avisosDepois = Reg.Fotografar(chaveAvisos, "ToastEnabled");
                            sb.AppendLine("notificacoes: " + (avisosAntes == avisosDepois ? "IGUAL ao de antes" : "DIFERENTE " + avisosAntes + " virou " + avisosDepois));
                            if (avisosAntes != avisosDepois) falhas++;
                            string planoDepois = PlanoEnergiaPasso.Ativo();
                            sb.AppendLine("plano: " + (planoAntes == planoDepois ? "IGUAL ao de antes" : "DIFERENTE"));
                            if (planoAntes != planoDepois) falhas++;
                            sb.AppendLine("estado apagado? " + !ModoJogo.Ativo());
                            if (ModoJogo.Ativo()) falhas++;
                        }
                        catch (Exception e) { falhas++; sb.AppendLine("ERRO: " + e); }
                    }
                    finally
                    {
                        // If the notification value still differs, it is restored from the
                        // in-memory snapshot.
                        if (Reg.Fotografar(chaveAvisos, "ToastEnabled") != avisosAntes)
                        {
                            Reg.Restaurar(chaveAvisos, "ToastEnabled", avisosAntes, ctx);
                            sb.AppendLine("notificacoes devolvidas pela foto em memoria");
                        }
                        // The original plan is reactivated with powercfg when it differs.
                        if (planoAntes != null && PlanoEnergiaPasso.Ativo() != planoAntes)
                            Sistema.Rodar("powercfg.exe", "/setactive " + planoAntes);
                        // The stored state is dropped and every process with the test name is
                        // killed, whatever happened above.
                        ModoJogo.EsquecerEstado();
                        foreach (Process resto in Process.GetProcessesByName(nomeProcesso))
                        {
                            try { resto.Kill(); } catch { }
                        }
                    }
                }
            }
            sb.AppendLine("falhas: " + falhas);
            File.WriteAllText(relatorio, sb.ToString(), Encoding.UTF8);
            return falhas;
        }

        /// <summary>
        /// Lists startup items and, with alvo, switches that item and back, checking that its
        /// approval value in the registry ends as it started.
        /// </summary>
        static int TesteInicializacao(string relatorio, string alvo)
        {
            var sb = new StringBuilder();
            int falhas = 0;
            var itens = Inicializacao.Listar();
            foreach (ItemInicio item in itens)
                sb.AppendLine((item.Ativo ? "LIGADO    " : "DESLIGADO ") + "| " + item.Origem + " | " + item.Nome + " | exe=" + item.Exe + " | existe=" + item.ArquivoExiste + " | " + item.Fabricante);
            sb.AppendLine("total: " + itens.Count);

            if (alvo != null)
            {
                // Only an item named alvo that does not need administrator rights is used.
                ItemInicio it = itens.FirstOrDefault(x => x.Nome == alvo && !x.PrecisaAdmin);
                if (it == null)
                {
                    falhas++;
                    sb.AppendLine("alvo nao encontrado entre os itens do usuario: " + alvo);
                }
                else
                {
                    // Backup entries are keyed as 'REG|key|value name', matching the key and value
                    // that record whether the item is approved.
                    string chaveBackup = "REG|" + it.ChaveAprovado + "|" + it.NomeAprovado;
                    bool tinhaBackup = Backup.Tem(chaveBackup);
                    string foto = Reg.Fotografar(it.ChaveAprovado, it.NomeAprovado);
                    bool ativoAntes = it.Ativo;
                    var ctx = new Contexto { SemHistorico = true, Saida = l => sb.AppendLine("   " + l) };
                    // First throws if the item is no longer listed, which the catch records as an
                    // error.
                    Func<ItemInicio> reler = () => Inicializacao.Listar().First(x => x.Nome == it.Nome && x.Origem == it.Origem);
                    bool devolvido = false;
                    try
                    {
                        try
                        {
                            // Checked before the switch is touched.
                            Backup.VerificarGravacao();
                            Inicializacao.Definir(it, !ativoAntes, ctx);
                            bool agora = reler().Ativo;
                            sb.AppendLine("depois de alternar: ativo=" + agora + (agora == ativoAntes ? "  FALHA: nao mudou" : "  ok"));
                            if (agora == ativoAntes) falhas++;

                            // If an entry for this value already existed, restoring it would bring
                            // back that older value, so the switch is set back instead; only
                            // without a prior entry is Backup.Restaurar used.
                            if (tinhaBackup)
                            {
                                sb.AppendLine("ja havia anotacao dele para este item: volto pelo interruptor");
                                Inicializacao.Definir(it, ativoAntes, ctx);
                            }
                            else
                                Backup.Restaurar(chaveBackup, ctx);
                            devolvido = true;

                            string fotoDepois = Reg.Fotografar(it.ChaveAprovado, it.NomeAprovado);
                            bool ativoFim = reler().Ativo;
                            sb.AppendLine("registro: " + (foto == fotoDepois ? "IGUAL ao de antes" : "DIFERENTE: " + foto + " virou " + fotoDepois));
                            // The registry must match the snapshot only when there was no prior
                            // backup entry.
                            if (!tinhaBackup && foto != fotoDepois) falhas++;
                            sb.AppendLine("ativo no fim=" + ativoFim + (ativoFim == ativoAntes ? "  ok" : "  FALHA"));
                            if (ativoFim != ativoAntes) falhas++;
                        }
                        catch (Exception e) { falhas++; sb.AppendLine("ERRO: " + e.Message); }
                    }
                    finally
                    {
                        // If the item was not switched back, the value is written from the
                        // in-memory snapshot.
                        if (!devolvido)
                        {
                            try
                            {
                                Reg.Restaurar(it.ChaveAprovado, it.NomeAprovado, foto, ctx);
                                sb.AppendLine("devolvido pela foto em memoria: " + (Reg.Fotografar(it.ChaveAprovado, it.NomeAprovado) == foto ? "IGUAL ao de antes" : "DIFERENTE"));
                            }
                            catch (Exception e) { falhas++; sb.AppendLine("NAO CONSEGUI DEVOLVER: " + e.Message); }
                        }
                    }
                }
            }
            sb.AppendLine("falhas: " + falhas);
            File.WriteAllText(relatorio, sb.ToString(), Encoding.UTF8);
            return falhas;
        }

        /// <summary>
        /// Dry run over the whole catalogue and the cleanup items: nothing may change the real
        /// state, and only errors count as failures.
        /// </summary>
        static int TesteSimulacao(string relatorio)
        {
            var sb = new StringBuilder();
            int falhas = 0;
            // Every step of every adjustment gets this simulation context, and its output goes
            // into the report indented.
            var ctx = new Contexto { Simulacao = true, SemHistorico = true, Saida = l => sb.AppendLine("      " + l) };
            sb.AppendLine("Mago Booster: teste em simulacao  " + DateTime.Now);
            sb.AppendLine("Admin: " + Sistema.EhAdmin());
            sb.AppendLine("Maquina: " + Maquina.Windows() + " | " + Maquina.Processador() + " | " + string.Join(", ", Maquina.Placas()));
            sb.AppendLine();

            var ajustes = Catalogo.Todos();
            foreach (Ajuste ajuste in ajustes)
            {
                try
                {
                    Estado antes = ajuste.LerEstado();
                    sb.AppendLine("[" + ajuste.Categoria + "] " + ajuste.Nome + "  => " + antes + "  (" + ajuste.Passos.Count + " passos)");
                    sb.AppendLine("    aplicar:");
                    // Apply and revert both walk the steps in the same order; the state must then
                    // equal the one read before.
                    foreach (IPasso passo in ajuste.Passos) passo.Aplicar(ctx);
                    sb.AppendLine("    reverter:");
                    foreach (IPasso passo in ajuste.Passos) passo.Reverter(ctx);
                    if (ajuste.LerEstado() != antes)
                    {
                        falhas++;
                        sb.AppendLine("    FALHA: a simulacao mudou o estado real!");
                    }
                }
                catch (Exception e) { falhas++; sb.AppendLine("    ERRO: " + e); }
            }

            sb.AppendLine();
            sb.AppendLine("Limpeza (so medir):");
            // Cleanup items are only measured, not run; an exception counts as a failure.
            foreach (ItemLimpeza item in Ferramentas.ItensDeLimpeza())
            {
                try { sb.AppendLine("  " + item.Nome + ": " + Maquina.Bytes(item.Medir())); }
                catch (Exception e) { falhas++; sb.AppendLine("  ERRO em " + item.Nome + ": " + e.Message); }
            }
            try { sb.AppendLine("DNS atual: " + Ferramentas.DnsAtual()); }
            catch (Exception e) { falhas++; sb.AppendLine("ERRO DNS: " + e.Message); }

            sb.AppendLine();
            sb.AppendLine("Ajustes: " + ajustes.Count + " | falhas: " + falhas);
            File.WriteAllText(relatorio, sb.ToString(), Encoding.UTF8);
            return falhas;
        }

        /// <summary>
        /// Applies and reverts the listed adjustments for real and checks that the state and every
        /// registry value end as they started.
        /// </summary>
        static int TesteReal(string relatorio, string[] ids)
        {
            var sb = new StringBuilder();
            int falhas = 0;
            var ctx = new Contexto { Simulacao = false, SemHistorico = true, Saida = l => sb.AppendLine("      " + l) };
            sb.AppendLine("Mago Booster: teste real  " + DateTime.Now + "  admin=" + Sistema.EhAdmin());

            foreach (string id in ids)
            {
                Ajuste ajuste = Catalogo.Todos().FirstOrDefault(x => x.Id == id);
                if (ajuste == null)
                {
                    falhas++;
                    sb.AppendLine("nao achei o ajuste " + id);
                    continue;
                }
                // Only RegPasso steps are snapshotted as 'caminho|nome|valor'; other steps are
                // checked only through LerEstado.
                var regs = ajuste.Passos.OfType<RegPasso>().ToList();
                var fotoAntes = regs.Select(r => r.Caminho + "|" + r.Nome + "|" + Reg.Fotografar(r.Caminho, r.Nome)).ToList();
                Estado antes = ajuste.LerEstado();
                sb.AppendLine(ajuste.Nome + ": antes = " + antes);
                try
                {
                    foreach (IPasso passo in ajuste.Passos) passo.Aplicar(ctx);
                    Estado aplicado = ajuste.LerEstado();
                    sb.AppendLine("  depois de aplicar = " + aplicado);
                    // After applying, the state must be exactly Aplicado.
                    if (aplicado != Estado.Aplicado)
                    {
                        falhas++;
                        sb.AppendLine("  FALHA: nao ficou aplicado");
                    }
                    // Reverting walks the steps in the same order as applying.
                    foreach (IPasso passo in ajuste.Passos) passo.Reverter(ctx);
                    var fotoDepois = regs.Select(r => r.Caminho + "|" + r.Nome + "|" + Reg.Fotografar(r.Caminho, r.Nome)).ToList();
                    Estado revertido = ajuste.LerEstado();
                    sb.AppendLine("  depois de reverter = " + revertido);
                    // Snapshots are compared by position, one line per registry step, and each
                    // difference is a failure.
                    for (int i = 0; i < fotoAntes.Count; i++)
                    {
                        bool igual = fotoAntes[i] == fotoDepois[i];
                        sb.AppendLine("    " + (igual ? "igual  " : "DIFERENTE ") + fotoAntes[i] + (igual ? "" : "  virou  " + fotoDepois[i]));
                        if (!igual) falhas++;
                    }
                    // The final state must equal the one read before applying.
                    if (revertido != antes)
                    {
                        falhas++;
                        sb.AppendLine("  FALHA: estado final diferente do inicial");
                    }
                }
                catch (Exception e) { falhas++; sb.AppendLine("  ERRO: " + e); }
            }
            sb.AppendLine("falhas: " + falhas);
            File.WriteAllText(relatorio, sb.ToString(), Encoding.UTF8);
            return falhas;
        }
    }
}
