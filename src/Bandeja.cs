/*
 * Runs the tray process that keeps the HUD, the GPU and CPU fan controllers, the lights, the
 * global hotkeys, the tray menu and the phone bridge alive in the background. Rodar is the entry
 * point: it may wait for an earlier process, hand over to the installed copy, take a named mutex
 * so only one tray runs per session, write its pid and elevation to a state file, and then start
 * worker threads before entering the WPF message loop. Static fields such as pagoAtivo,
 * temasAtivo, luzes, ventoinha and ponte are shared; the HUD, the settings window and the phone
 * controller receive delegates that read these fields when called, so they see current values.
 * travaLuzes serializes replacing or reconfiguring the light controller, and travaChave serializes
 * plan changes. Other processes reach the tray through named events and small text files in the
 * data folder, and EstaRodando and GarantirRodando let them check for it or start it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using Forms = System.Windows.Forms;

namespace CydaZo
{
    /// <summary>O Mago em segundo plano, do lado do ícone do relógio. Abre sozinho
    /// com o Windows (ver InicioAutomatico) e deixa atalhos para o que a pessoa usa
    /// sem precisar abrir o app: ajustes do HUD, o teste de FPS e o HUD em si.
    /// Só cabe UMA dentro do Windows.</summary>
    public static class Bandeja
    {
        /// <summary>
        /// Settings loaded once in Rodar; the same object is handed to the HUD, the settings window
        /// and the phone controller, and AplicarConfig saves it and reapplies it to the HUD.
        /// </summary>
        private static HudConfig cfg;
        /// <summary>
        /// Created in Rodar before any menu item, hotkey or phone delegate can touch it, so later
        /// code uses it without a null check.
        /// </summary>
        private static HudJanela hud;
        /// <summary>
        /// Null until the settings window is first opened; a closed window stays referenced, so
        /// callers also check Aberta before reusing it.
        /// </summary>
        private static HudAjustes ajustes;
        /// <summary>
        /// Receives AvisarImagem and a delegate that reads pagoAtivo, so a test started after a
        /// plan change sees the new plan.
        /// </summary>
        private static TesteFpsFluxo testeFps;
        /// <summary>
        /// Path opened in Explorer when the current balloon is clicked; Avisar clears it, so it
        /// only ever belongs to the latest balloon.
        /// </summary>
        private static string imagemDoAviso;
        /// <summary>
        /// GPU fan controller; stays null when it fails to start, and then every temperature reader
        /// here falls back to SensorGpu.Graus.
        /// </summary>
        private static ControleVentoinha ventoinha;
        /// <summary>
        /// Volatile because a worker thread in IniciarVentoinhaCpu assigns it while the UI thread,
        /// the plan checker and the phone controller read it.
        /// </summary>
        private static volatile ControleVentoinha ventoinhaCpu;
        /// <summary>
        /// Text shown in the settings window and sent to the phone; it becomes empty once the CPU
        /// fan controller has started.
        /// </summary>
        private static volatile string situacaoVentCpu = "procurando";
        /// <summary>
        /// Created only after the CPU fan controller starts; it feeds vigiaCooler every 2 seconds,
        /// and Encerrar disposes it.
        /// </summary>
        private static System.Threading.Timer vigiaCoolerTimer;
        /// <summary>
        /// Keeps the stopped-fan state between timer ticks; the HUD alert and the phone read its
        /// AlgumParado and Parados values.
        /// </summary>
        private static readonly VigiaCooler vigiaCooler = new VigiaCooler();

        /// <summary>
        /// Samples GPU and CPU temperatures every 5 seconds for CalorDaPartida; the field holds the
        /// timer so it stays referenced.
        /// </summary>
        private static System.Threading.Timer calorTimer;
        /// <summary>
        /// Replaced or cleared only while travaLuzes is held, by the startup thread, the conflict
        /// guard and the plan check; readers copy it into a local variable first.
        /// </summary>
        private static ControleLuzes luzes;
        /// <summary>
        /// Short status code such as "admin", "procurando", "ok", "instalando" or a "conflito: " or
        /// "nenhuma: " prefix followed by detail; ConflitoLuzes.Decidir and the screens read it.
        /// </summary>
        private static string situacaoLuzes = "";
        private static readonly object travaLuzes = new object();
        private static Forms.NotifyIcon icone;
        private static HwndSource atalhos;
        /// <summary>
        /// Public text such as "Alt+M ok, Alt+H ocupado, ..." written once by LigarAtalhos.
        /// </summary>
        public static string EstadoAtalhos = "";
        /// <summary>
        /// Ensures the conflict-watching thread is started only once, however often IniciarLuzes
        /// runs again.
        /// </summary>
        private static bool guardaLigada;

        /// <summary>
        /// Volatile because the plan check updates it from a worker thread while the phone bridge
        /// reads it.
        /// </summary>
        private static volatile bool temasAtivo;
        /// <summary>
        /// Set in LigarConferenciaDaChave; worker threads use it to post work to the UI thread and
        /// do nothing while it is null.
        /// </summary>
        private static System.Windows.Application appBandeja;
        private static System.Windows.Forms.ToolStripMenuItem itemAtualizar;
        private static Novidade novidade;
        /// <summary>
        /// True only while the latest balloon is an update notice, so clicking that balloon starts
        /// the install.
        /// </summary>
        private static bool avisoDeAtualizacao;
        /// <summary>
        /// Blocks a second install while the download thread is still running.
        /// </summary>
        private static bool atualizando;

        // A ponte com o celular
        private static Ponte ponte;

        // O celular que entra no PC pelo QR.
        private static ControleCelular celular;

        /// <summary>
        /// Rewrites the phone state file every 2 seconds; the field holds the timer so it stays
        /// referenced.
        /// </summary>
        private static System.Threading.Timer gravarCelular;
        /// <summary>
        /// Last text written to the state file, so an unchanged state is not written again.
        /// </summary>
        private static string ultimoEstadoCelular;
        /// <summary>
        /// UTC ticks of the last pairing, written to the state file as "pareado"; zero until a
        /// phone pairs.
        /// </summary>
        private static long ultimoPareamento;

        /// <summary>
        /// Hotkey ids passed to RegisterHotKey; Windows sends them back in wParam, and Gancho uses
        /// them to pick the action.
        /// </summary>
        public const int AtalhoAjustes = 1, AtalhoMostrar = 2, AtalhoTesteFps = 3, AtalhoLimpeza = 4;
        /// <summary>
        /// RegisterHotKey modifier flags: Alt, plus the no-repeat flag so holding the key fires
        /// only once.
        /// </summary>
        private const uint ModAlt = 1, ModSemRepetir = 0x4000;

        [DllImport("user32.dll")] private static extern bool RegisterHotKey(IntPtr h, int id, uint mods, uint vk);
        [DllImport("user32.dll")] private static extern bool UnregisterHotKey(IntPtr h, int id);

        /// Testar sem fechar o programa normal: MAGO_TESTE_SUFIXO troca o nome de
        /// tudo que é do app, então as duas bandejas convivem no mesmo PC.
        private static string Sufixo
        {
            // With the variable unset the suffix is empty, so every name below has its plain form.
            get { return Environment.GetEnvironmentVariable("MAGO_TESTE_SUFIXO") ?? ""; }
        }

        public static string NomeMutex
        {
            // The "Local\" prefix scopes the mutex to the current logon session.
            get { return "Local\\CydaZoBandeja" + Sufixo; }
        }

        public static string NomeSair
        {
            get { return "Local\\CydaZoBandejaSair" + Sufixo; }
        }

        public static string NomeAtivar
        {
            get { return "Local\\CydaZoAbrirAtivacao" + Sufixo; }
        }

        public static string TituloAtalhos
        {
            get { return "CydaZoAtalhos" + Sufixo; }
        }

        // Guarda o número do processo E o modo de elevação.
        //
        //   12345|admin     a bandeja roda com privilégio de administrador
        //   12345|normal    a bandeja roda sem privilégio
        private static string ArquivoEstado
        {
            // Read by GarantirRodando to learn the pid and elevation of the running tray.
            get { return Path.Combine(Sistema.PastaDados, "bandeja.txt"); }
        }

        /// <summary>
        /// Returns 0 on every path, whether this process became the tray or handed over or gave up.
        /// </summary>
        public static int Rodar(string[] args)
        {
            // "--esperar <pid>" makes this process wait up to 8 seconds for that pid to exit; for
            // example, "--bandeja --esperar 4321" waits on process 4321, which is the tray being
            // replaced.
            int posEsperar = Array.IndexOf(args, "--esperar");
            if (posEsperar >= 0 && posEsperar + 1 < args.Length)
            {
                int pid;
                if (int.TryParse(args[posEsperar + 1], out pid))
                {
                    // A pid that no longer exists throws, which is swallowed so startup goes on at
                    // once.
                    try { Process.GetProcessById(pid).WaitForExit(8000); } catch { }
                }
            }

            // Se a cópia instalada é mais nova, a bandeja passa a rodar por ela.
            if (!Instalacao.Teste && !Instalacao.RodandoDaCopia && File.Exists(Instalacao.CaminhoFixo)
                && Instalacao.CopiaInstaladaEhMaisNova(AutoAtualizacao.VersaoAtual, Instalacao.VersaoInstalada()))
            {
                // Starts the installed copy with this pid so it waits for this process, then
                // returns; if the start throws, this process keeps running as the tray.
                try
                {
                    Process.Start(new ProcessStartInfo(Instalacao.CaminhoFixo, "--bandeja --esperar " + Process.GetCurrentProcess().Id) { UseShellExecute = false });
                    return 0;
                }
                catch { }
            }

            // The installed copy records its own version, which is what the newer-copy check above
            // compares against.
            if (!Instalacao.Teste && Instalacao.RodandoDaCopia)
            {
                Instalacao.AnotarVersaoInstalada(AutoAtualizacao.VersaoAtual);
            }

            // A null result from Copiar is the case that relaunches from the fixed path, using the
            // same handover as above.
            if (!Instalacao.Teste && !Instalacao.RodandoDaCopia && Instalacao.Copiar(Programa.Exe, Instalacao.CaminhoFixo) == null)
            {
                try
                {
                    Process.Start(new ProcessStartInfo(Instalacao.CaminhoFixo, "--bandeja --esperar " + Process.GetCurrentProcess().Id) { UseShellExecute = false });
                    return 0;
                }
                catch { }
            }

            // Holds the owned mutex for the whole life of the tray; GC.KeepAlive at the end keeps
            // it referenced.
            Mutex aqui = null;
            // With --esperar the loop retries for 10 seconds, at 250 ms per try about 40 tries,
            // giving the old tray time to exit; without it the limit is already past, so a single
            // failed try ends the process.
            DateTime limite = DateTime.UtcNow.AddSeconds(posEsperar >= 0 ? 10 : 0);
            while (true)
            {
                try
                {
                    bool posso;
                    // Created already owned and with SegurancaMutex, so elevated and normal runs
                    // of the same user open the same object; posso is false when another process
                    // created it first.
                    Mutex m = new Mutex(true, NomeMutex, out posso, SegurancaMutex());
                    if (posso) { aqui = m; break; }
                    m.Dispose();
                }
                catch (UnauthorizedAccessException) { }
                // The check sits after the try, so both a held mutex and an access error count as
                // a failed attempt.
                if (DateTime.UtcNow >= limite) return 0;
                Thread.Sleep(250);
            }

            try
            {
                Directory.CreateDirectory(Sistema.PastaDados);
                // Format "pid|admin" or "pid|normal"; a write failure is ignored, and
                // GarantirRodando then falls back to its defaults.
                File.WriteAllText(ArquivoEstado, Process.GetCurrentProcess().Id + "|" + (Sistema.EhAdmin() ? "admin" : "normal"));
            }
            catch { }

            System.Windows.Application app = new System.Windows.Application();
            // The tray has no main window, so the app only stops on an explicit Shutdown: the Sair
            // item, the exit event, an update, or reopening as administrator.
            app.ShutdownMode = ShutdownMode.OnExplicitShutdown;

            cfg = HudConfig.Carregar();
            hud = new HudJanela(cfg);

            // O canto SupDir também guarda a janela de aviso: ela não pode tapar a
            // temperatura, nem a temperatura tapar o aviso. Com o HUD invisível devolve
            // nulo, e ninguém reserva espaço por uma área ocupada que não existe mais.
            CantoDaTela.AreaDoHud = delegate
            {
                // The HUD's rectangle is returned only when it is visible and in the top-right
                // corner, which is the only corner the notice window shares with it.
                if (hud == null || !hud.Visivel || hud.Config.Posicao != "SupDir") return null;
                return new Rect(hud.Janela.Left, hud.Janela.Top, hud.Janela.ActualWidth, hud.Janela.ActualHeight);
            };
            testeFps = new TesteFpsFluxo(AvisarImagem, () => pagoAtivo);

            // Antes de montar a ventoinha, porque o controle usa o plano da chave
            // e precisa de pagoAtivo já certo.
            pagoAtivo = Licenciamento.PodePagar();
            // A failing license read leaves temasAtivo false, its default.
            try { temasAtivo = Licenciamento.TemTemas(Licenciamento.Atual()); } catch { }

            // Built after pagoAtivo is set, because the controller receives the paid or free fan
            // settings chosen from it.
            ventoinha = CriarVentoinha();
            // O sensor começa junto com a ventoinha: como administrador, ele lê a
            // temperatura do processador.
            SensorCpu.Ligar();
            // Needs a running SensorCpu, because the CPU fan thread waits for its first reading.
            IniciarVentoinhaCpu();
            // Without a GPU fan controller the GPU temperature comes from SensorGpu, so that
            // sensor is started only in that case.
            if (ventoinha == null) SensorGpu.Ligar();
            calorTimer = new System.Threading.Timer(delegate
            {
                // Copies ventoinha first so the null and Temp checks and the read use the same
                // instance; a negative Temp means no reading yet.
                var v = ventoinha; CalorDaPartida.Medir(v != null && v.Temp >= 0 ? v.Temp : SensorGpu.Graus, SensorCpu.Graus);
            }, null, 5000, 5000);
            IniciarLuzes();
            // The icon is built before the hotkeys, because LigarAtalhos may call Avisar, which
            // shows a balloon on this icon.
            MontarIcone();
            LigarAtalhos();
            OuvirPedidoDeSaida(app);
            // Also sets appBandeja, which the cooler watcher, the plan check and the uninstall
            // cleanup need in order to reach the UI thread.
            LigarConferenciaDaChave(app);
            LigarProcuraDeAtualizacao(app);

            // O "Modo Jogo" passou a se vigiar: liga ao abrir um jogo e avisa ao
            // ligar e ao desligar.
            JogoVigia.Vigiar(() => pagoAtivo, delegate(string recado)
            {
                // JogoVigia calls back from its own thread, so the work is posted to the
                // dispatcher; a dispatcher that is already shutting down throws, and that is
                // ignored.
                try
                {
                    app.Dispatcher.BeginInvoke((Action)delegate
                    {
                        // A faixa de "Modo Jogo ligado" espera 3 segundos para a tela do
                        // jogo se firmar; se a faixa falhar, o recado vira balão.
                        string[] separado;
                        try
                        {
                            separado = JogoVigia.ParaFaixa(recado);
                            // ParaFaixa splits the message into title and text; only the "Modo
                            // Jogo ligado" banner waits 3000 ms, and any other title waits 0.
                            int atraso = separado[0] == "Modo Jogo ligado" ? 3000 : 0;
                            // A zero delay becomes 1 ms, so every banner goes through the same
                            // one-shot timer path.
                            DispatcherTimer espera = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(Math.Max(1, atraso)) };
                            espera.Tick += delegate
                            {
                                espera.Stop();
                                try { FaixaDeJogo.Mostrar(separado[0], separado[1]); } catch { Avisar(recado); }
                            };
                            espera.Start();
                        }
                        catch { Avisar(recado); }
                    });
                }
                catch { }
            }, 8);
            // AntiTravada reads pagoAtivo through the delegate each time, so it follows plan
            // changes.
            AntiTravada.Vigiar(() => pagoAtivo);

            // Só a copia definitiva agenda a rotina. Os executaveis de teste rodam com outro
            // sufixo, e a manutenção da pessoa é uma só.
            if (Sufixo == "")
            {
                // Maintenance messages arrive on a worker thread and are shown as a balloon on the
                // UI thread.
                ManutencaoSemanal.Vigiar(() => pagoAtivo, delegate(string recado)
                {
                    try { app.Dispatcher.BeginInvoke((Action)delegate { Avisar(recado); }); } catch { }
                });
            }

            if (Sufixo == "")
            {
                // The uninstall watcher passes the program that left, and the notice built for it
                // keeps that same object for its Limpar button.
                VigiaDesinstalacao.Vigiar(() => pagoAtivo, delegate(ProgramaQueSaiu q)
                {
                    try { app.Dispatcher.BeginInvoke((Action)delegate { AvisarSobraDeDesinstalacao(q); }); } catch { }
                });
            }

            // Runs after LigarConferenciaDaChave, so the AjustarPonte call inside it already sees
            // the plan read at startup.
            LigarCelular(app);

            // Autostart changes touch task scheduling and can be slow, so they run off the UI
            // thread.
            new Thread(delegate()
            {
                // Na primeira vez, liga sozinho e avisa. Já decidido em outro momento, não
                // religa nem avisa: a pessoa desligou de propósito e merece respeito.
                bool testando = !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("MAGO_NOME_INICIO"));
                // LigarNaPrimeiraVez returns true only when it switched autostart on in this run,
                // which is what triggers the one-time balloon.
                bool ligouAgora = !testando && InicioAutomatico.LigarNaPrimeiraVez(InicioAutomatico.MarcaDecidido);
                // Instalação antiga pode guardar um caminho velho na tarefa. Confere
                // toda vez, porque a pessoa pode reinstalar de outro lugar.
                if (!testando) InicioAutomatico.CorrigirCaminho();
                // Runs even in test mode, after the path correction.
                InicioAutomatico.PromoverParaAdmin();
                if (ligouAgora)
                {
                    app.Dispatcher.BeginInvoke((Action)delegate
                    {
                        Avisar("O Mago Booster vai abrir junto com o Windows, com seus ajustes. Para desligar: Alt+M, Iniciar com o Windows.");
                    });
                }
            }) { IsBackground = true, Name = "Inicio com o Windows" }.Start();

            // The HUD only appears at startup if it was left visible.
            if (cfg.Visivel) hud.Mostrar();

            // Encerrar runs on Exit so that fans, lights, the bridge and the icon are released
            // however Shutdown was reached.
            app.Exit += delegate { Encerrar(); };
            app.Run();
            // Keeps the mutex object reachable until the loop ends; otherwise it could be
            // collected earlier and its name would become free while this tray still runs.
            GC.KeepAlive(aqui);
            return 0;
        }

        /// <summary>
        /// Builds the tray icon and its context menu; each item calls into the other methods of
        /// this class, and the icon is shown only once it is fully built.
        /// </summary>
        private static void MontarIcone()
        {
            icone = new Forms.NotifyIcon { Text = "Mago Booster" };

            try
            {
                // The icon comes from an embedded resource; if it is missing or unreadable, the
                // generic application icon is used.
                System.IO.Stream s = typeof(Bandeja).Assembly.GetManifestResourceStream("icone.ico");
                using (s) { icone.Icon = new System.Drawing.Icon(s); }
            }
            catch { icone.Icon = System.Drawing.SystemIcons.Application; }

            Forms.ContextMenuStrip menu = new Forms.ContextMenuStrip();

            Forms.ToolStripMenuItem abrir = new Forms.ToolStripMenuItem("Abrir o Mago Booster");
            abrir.Font = new System.Drawing.Font(abrir.Font, System.Drawing.FontStyle.Bold);
            abrir.Click += delegate { AbrirApp(); };

            Forms.ToolStripMenuItem grupo = new Forms.ToolStripMenuItem("Entrar no grupo do WhatsApp");
            // When no browser opens, the link is shown in the balloon so it can still be typed by
            // hand.
            grupo.Click += delegate { if (!Grupo.Abrir()) Avisar("Não consegui abrir o navegador. Link do grupo: " + Grupo.Link); };

            Forms.ToolStripMenuItem mostrar = new Forms.ToolStripMenuItem("Mostrar HUD na tela");
            mostrar.ShortcutKeyDisplayString = "Alt+H";
            mostrar.Click += delegate { AlternarHud(); };

            Forms.ToolStripMenuItem ajustar = new Forms.ToolStripMenuItem("Ajustes do HUD");
            ajustar.ShortcutKeyDisplayString = "Alt+M";
            ajustar.Click += delegate { AbrirAjustes(); };

            Forms.ToolStripMenuItem teste = new Forms.ToolStripMenuItem("Teste de FPS antes e depois");
            teste.ShortcutKeyDisplayString = "Alt+B";
            teste.Click += delegate { ExplicarTesteFps(); };

            Forms.ToolStripMenuItem celularItem = new Forms.ToolStripMenuItem("Conectar celular");
            celularItem.Click += delegate { ConectarCelular(); };

            // Só aparece com algum celular conectado: remove todos de uma vez.
            Forms.ToolStripMenuItem removerCelulares = new Forms.ToolStripMenuItem("Desconectar o celular");
            removerCelulares.Click += delegate { RemoverCelulares(); };

            Forms.ToolStripMenuItem limpar = new Forms.ToolStripMenuItem("Limpeza rápida");
            limpar.ShortcutKeyDisplayString = "Alt+L";
            limpar.Click += delegate { LimpezaRapidaAgora(); };

            Forms.ToolStripMenuItem inicio = new Forms.ToolStripMenuItem("Iniciar com o Windows");
            inicio.Click += delegate
            {
                // Marks the choice as made before toggling, so LigarNaPrimeiraVez at a later start
                // does not switch autostart back on.
                InicioAutomatico.MarcarDecidido();
                // Ligar and Desligar return the message that is shown, so the balloon reports the
                // actual result.
                Avisar(InicioAutomatico.Ligado() ? InicioAutomatico.Desligar() : InicioAutomatico.Ligar());
            };

            Forms.ToolStripMenuItem jogoAuto = new Forms.ToolStripMenuItem("Modo Jogo automático (liga ao abrir um jogo)");
            jogoAuto.Click += delegate
            {
                // Each toggle reads the saved state, flips it and shows the matching message; the
                // check mark is refreshed only when the menu next opens.
                bool ligar = !JogoVigia.Ligado();
                JogoVigia.Ligar(ligar);
                Avisar(ligar
                    ? "Modo Jogo automático ligado. Quando você abrir um jogo, eu preparo o PC sozinho."
                    : "Modo Jogo automático desligado. Você continua ligando o Modo Jogo na mão, quando quiser.");
            };

            Forms.ToolStripMenuItem semanal = new Forms.ToolStripMenuItem("Manutenção semanal (limpeza e SSD sozinhos)");
            semanal.Click += delegate
            {
                bool ligar = !ManutencaoSemanal.Ligado();
                ManutencaoSemanal.Ligar(ligar);
                Avisar(ligar
                    ? "Manutenção semanal ligada. Uma vez por semana eu limpo o lixo e otimizo o SSD sozinho, sem atrapalhar jogo."
                    : "Manutenção semanal desligada. A limpeza rápida continua no Alt+L, quando você quiser.");
            };

            Forms.ToolStripMenuItem sobrasAviso = new Forms.ToolStripMenuItem("Avisar sobras ao desinstalar um programa");
            sobrasAviso.Click += delegate
            {
                bool ligar = !VigiaDesinstalacao.Ligado();
                VigiaDesinstalacao.Ligar(ligar);
                Avisar(ligar
                    ? "Aviso de sobras ligado. Quando você desinstalar um programa e ficar pasta dele no PC, eu pergunto se quer limpar."
                    : "Aviso de sobras desligado. A tela Sobras de programas continua no Mago, quando você quiser.");
            };

            Forms.ToolStripMenuItem admin = new Forms.ToolStripMenuItem("Reabrir como administrador (FPS, ventoinha e luzes)");
            admin.Click += delegate { ReabrirComoAdmin(); };

            // Hidden until LigarProcuraDeAtualizacao finds a new version and makes it visible with
            // the version name.
            itemAtualizar = new Forms.ToolStripMenuItem("Instalar atualização") { Visible = false };
            itemAtualizar.Font = new System.Drawing.Font(itemAtualizar.Font, System.Drawing.FontStyle.Bold);
            itemAtualizar.Click += delegate { InstalarAtualizacao(); };

            Forms.ToolStripMenuItem sair = new Forms.ToolStripMenuItem("Sair");
            // Shutdown raises Exit, which runs Encerrar.
            sair.Click += delegate { System.Windows.Application.Current.Shutdown(); };

            // The update item is put first so that, once visible, it is at the top of the menu.
            menu.Items.AddRange(new Forms.ToolStripItem[] { itemAtualizar, abrir, grupo, new Forms.ToolStripSeparator(), limpar, mostrar, ajustar, teste, jogoAuto, semanal, sobrasAviso, celularItem, removerCelulares, inicio, admin, new Forms.ToolStripSeparator(), sair });
            // The states can also change through hotkeys, the phone or other processes, so the
            // checks and labels are read again each time the menu opens.
            menu.Opening += delegate
            {
                mostrar.Checked = hud.Visivel;
                jogoAuto.Checked = JogoVigia.Ligado();
                semanal.Checked = ManutencaoSemanal.Ligado();
                sobrasAviso.Checked = VigiaDesinstalacao.Ligado();
                inicio.Checked = InicioAutomatico.Ligado();
                // The reopen-as-administrator item shows only when this process is not elevated.
                admin.Visible = !Sistema.EhAdmin();
                Ponte p = ponte;
                // Copies ponte once so the count and the name below come from the same bridge.
                int qtd = p == null ? 0 : p.Celulares.Count;
                // Example: with one phone named "Galaxy", the item reads "Trocar o celular
                // conectado (Galaxy)"; index 0 is read only when the count is above zero.
                celularItem.Text = qtd == 0 ? "Conectar celular" : "Trocar o celular conectado (" + p.Celulares[0].Nome + ")";
                removerCelulares.Visible = qtd > 0;
            };
            icone.ContextMenuStrip = menu;

            // The update notice takes precedence over the image path; Avisar resets both, so a
            // click acts only on the latest balloon.
            icone.BalloonTipClicked += delegate { if (avisoDeAtualizacao) InstalarAtualizacao(); else if (imagemDoAviso != null) MostrarImagem(imagemDoAviso); };
            // Only the left button opens the app; the right button already opens the menu.
            icone.MouseDoubleClick += delegate(object s, Forms.MouseEventArgs e) { if (e.Button == Forms.MouseButtons.Left) AbrirApp(); };

            // Made visible last, after the menu and handlers are attached.
            icone.Visible = true;
        }

        private static void LigarAtalhos()
        {
            // ParentWindow -3 is the Win32 message-only parent, so the window has no size or style
            // and is never shown; it exists only to receive hotkey messages.
            HwndSourceParameters p = new HwndSourceParameters(TituloAtalhos) { Width = 0, Height = 0, WindowStyle = 0, ParentWindow = new IntPtr(-3) };
            atalhos = new HwndSource(p);
            atalhos.AddHook(Gancho);
            // RegisterHotKey returns false when another program already owns the combination; the
            // results feed EstadoAtalhos and the warning below.
            bool m = RegisterHotKey(atalhos.Handle, AtalhoAjustes, ModAlt | ModSemRepetir, (uint)Forms.Keys.M);
            bool h = RegisterHotKey(atalhos.Handle, AtalhoMostrar, ModAlt | ModSemRepetir, (uint)Forms.Keys.H);
            bool b = RegisterHotKey(atalhos.Handle, AtalhoTesteFps, ModAlt | ModSemRepetir, (uint)Forms.Keys.B);
            bool l = RegisterHotKey(atalhos.Handle, AtalhoLimpeza, ModAlt | ModSemRepetir, (uint)Forms.Keys.L);

            EstadoAtalhos = (m ? "Alt+M ok" : "Alt+M ocupado") + ", " + (h ? "Alt+H ok" : "Alt+H ocupado") + ", " + (b ? "Alt+B ok" : "Alt+B ocupado") + ", " + (l ? "Alt+L ok" : "Alt+L ocupado");

            // Only Alt+M and Alt+H produce a balloon; if both are taken, the message names Alt+M.
            if (!m || !h)
            {
                string qual = !m ? "Alt+M" : "Alt+H";
                Avisar("Outro programa já usa " + qual + ". Os ajustes do HUD continuam no ícone perto do relógio.");
            }
        }

        /// <summary>
        /// Hook on the hidden window; 0x0312 is WM_HOTKEY, and wParam carries the id given to
        /// RegisterHotKey.
        /// </summary>
        private static IntPtr Gancho(IntPtr h, int msg, IntPtr w, IntPtr l, ref bool tratado)
        {
            if (msg != 0x0312) return IntPtr.Zero;
            int id = w.ToInt32();
            if (id == AtalhoAjustes) AlternarAjustes();
            else if (id == AtalhoMostrar) AlternarHud();
            else if (id == AtalhoTesteFps) testeFps.Alternar();
            else if (id == AtalhoLimpeza) LimpezaRapidaAgora();
            // Marks the hotkey message as handled; any other message returns before this and goes
            // on to default processing.
            tratado = true;
            return IntPtr.Zero;
        }

        /// <summary>
        /// Without explicit rules, an elevated tray and a normal one could fail to open each
        /// other's mutex; these rules give the current user Modify and Synchronize, and
        /// administrators and the system full control.
        /// </summary>
        private static System.Security.AccessControl.MutexSecurity SegurancaMutex()
        {
            // A conta atual, os administradores e o sistema enxergam o mesmo mutex,
            // com ou sem elevação.
            System.Security.AccessControl.MutexSecurity s = new System.Security.AccessControl.MutexSecurity();
            s.AddAccessRule(new System.Security.AccessControl.MutexAccessRule(
                System.Security.Principal.WindowsIdentity.GetCurrent().User,
                System.Security.AccessControl.MutexRights.Modify | System.Security.AccessControl.MutexRights.Synchronize,
                System.Security.AccessControl.AccessControlType.Allow));
            s.AddAccessRule(new System.Security.AccessControl.MutexAccessRule(
                new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.BuiltinAdministratorsSid, null),
                System.Security.AccessControl.MutexRights.FullControl,
                System.Security.AccessControl.AccessControlType.Allow));
            s.AddAccessRule(new System.Security.AccessControl.MutexAccessRule(
                new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.LocalSystemSid, null),
                System.Security.AccessControl.MutexRights.FullControl,
                System.Security.AccessControl.AccessControlType.Allow));
            return s;
        }

        /// <summary>
        /// Same three rules as SegurancaMutex, for the named events used for exit and phone
        /// requests.
        /// </summary>
        private static System.Security.AccessControl.EventWaitHandleSecurity SegurancaEvento()
        {
            System.Security.AccessControl.EventWaitHandleSecurity s = new System.Security.AccessControl.EventWaitHandleSecurity();
            s.AddAccessRule(new System.Security.AccessControl.EventWaitHandleAccessRule(
                System.Security.Principal.WindowsIdentity.GetCurrent().User,
                System.Security.AccessControl.EventWaitHandleRights.Modify | System.Security.AccessControl.EventWaitHandleRights.Synchronize,
                System.Security.AccessControl.AccessControlType.Allow));
            s.AddAccessRule(new System.Security.AccessControl.EventWaitHandleAccessRule(
                new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.BuiltinAdministratorsSid, null),
                System.Security.AccessControl.EventWaitHandleRights.FullControl,
                System.Security.AccessControl.AccessControlType.Allow));
            s.AddAccessRule(new System.Security.AccessControl.EventWaitHandleAccessRule(
                new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.LocalSystemSid, null),
                System.Security.AccessControl.EventWaitHandleRights.FullControl,
                System.Security.AccessControl.AccessControlType.Allow));
            return s;
        }

        /// <summary>
        /// Listens once on the named exit event that GarantirRodando sets, then shuts the app down
        /// on the UI thread.
        /// </summary>
        private static void OuvirPedidoDeSaida(System.Windows.Application app)
        {
            System.Threading.EventWaitHandle ev;
            try
            {
                bool criado;
                // Auto-reset, so a single Set wakes only this waiter and the event then resets; if
                // creation fails, the tray simply cannot be stopped this way.
                ev = new System.Threading.EventWaitHandle(false, System.Threading.EventResetMode.AutoReset, NomeSair, out criado, SegurancaEvento());
            }
            catch
            {
                // Some a opção de encerrar pelo pedido de fora, mas a bandeja
                // continua funcionando. Não derruba o programa por causa disso.
                return;
            }

            // Background thread, so a wait that never ends does not keep the process alive after
            // Shutdown.
            Thread t = new Thread(delegate()
            {
                ev.WaitOne();
                try { app.Dispatcher.BeginInvoke((Action)delegate { app.Shutdown(); }); }
                catch { }
            }) { IsBackground = true, Name = "Saida da bandeja" };
            t.Start();
        }

        /// <summary>
        /// Returns a started GPU fan controller or null; null sends every GPU temperature reader to
        /// SensorGpu.
        /// </summary>
        private static ControleVentoinha CriarVentoinha()
        {
            try
            {
                // The free or paid fan settings are chosen from pagoAtivo, so Rodar sets pagoAtivo
                // before calling this.
                ControleVentoinha c = new ControleVentoinha(new VentoinhaNvidia(), RecursosPagos.Ventoinha(pagoAtivo, VentoinhaConfig.ArquivoPadrao), VentoinhaConfig.ArquivoPadrao, VentoinhaConfig.MarcaPadrao);
                // Sem placa NVIDIA: pode ser AMD ou sem placa de vídeo dedicada.
                if (!c.Iniciar(2000)) return null;
                // Disposing on an unhandled exception and on process exit gives the controller a
                // chance to release the fan, even when Encerrar never runs.
                AppDomain.CurrentDomain.UnhandledException += delegate { try { c.Dispose(); } catch { } };
                AppDomain.CurrentDomain.ProcessExit += delegate { try { c.Dispose(); } catch { } };
                return c;
            }
            catch { return null; }
        }

        /// <summary>
        /// The CPU fan needs elevation and the driver checked below; when either is missing, the
        /// reason is stored and no thread starts.
        /// </summary>
        private static void IniciarVentoinhaCpu()
        {
            if (!Sistema.EhAdmin()) { situacaoVentCpu = "precisa de administrador"; return; }
            if (!PawnIOInstalador.Instalado) { situacaoVentCpu = "PawnIO nao instalado"; return; }
            new Thread(delegate()
            {
                try
                {
                    // Espera o sensor do processador dar a primeira leitura (até 10 segundos).
                    for (int i = 0; i < 40 && SensorCpu.Graus < 0; i++) Thread.Sleep(250);

                    // The board device is kept in d because its Erro text is more specific than
                    // the controller state when start fails.
                    VentoinhaPlacaMae d = new VentoinhaPlacaMae();
                    ControleVentoinha c = new ControleVentoinha(d, RecursosPagos.Ventoinha(pagoAtivo, VentoinhaConfig.ArquivoCpu), VentoinhaConfig.ArquivoCpu, VentoinhaConfig.MarcaCpu);
                    if (!c.Iniciar(2000))
                    {
                        // A non-empty device error is preferred; otherwise the controller's Estado
                        // explains the failure.
                        situacaoVentCpu = d.Erro != "" ? d.Erro : c.Estado;
                        return;
                    }
                    AppDomain.CurrentDomain.UnhandledException += delegate { try { c.Dispose(); } catch { } };
                    AppDomain.CurrentDomain.ProcessExit += delegate { try { c.Dispose(); } catch { } };
                    // Published only after a successful start, so readers never see a half-started
                    // controller.
                    ventoinhaCpu = c;
                    situacaoVentCpu = "";

                    // The HUD shows "COOLER PARADO" while any channel is stopped, and no alert
                    // text otherwise.
                    HudJanela.Alerta = delegate { return vigiaCooler.AlgumParado ? "COOLER PARADO" : null; };
                    // The first check runs 6 seconds after start and then every 2 seconds.
                    vigiaCoolerTimer = new System.Threading.Timer(delegate { VigiarCooler(d); }, null, 6000, 2000);

                    // Applies the plan to this new controller, since it may start after the plan
                    // check has already run.
                    RecursosPagos.Aplicar(pagoAtivo, c, VentoinhaConfig.ArquivoCpu, null, null);
                }
                catch (Exception e) { situacaoVentCpu = e.Message; }
            }) { IsBackground = true, Name = "Ventoinha do processador" }.Start();
        }

        /// <summary>Se a placa parar de falar com um cooler, a temperatura sobe até o
        /// processador diminuir o próprio ritmo pra não queimar, e ninguém descobre até
        /// o jogo travar.</summary>
        private static void VigiarCooler(VentoinhaPlacaMae d)
        {
            // Called by the timer on a pool thread; every failure is swallowed so that one bad
            // tick does not stop later ones.
            try
            {
                // While the device is testing, it drives the PWM outputs itself, so readings would
                // be misleading and the tick is skipped.
                if (d.Testando) return; // o teste mesmo trabalha o pwm
                // Passo receives a snapshot of the channels plus lookups for each channel's RPM
                // and output, and returns only the changes since the last tick.
                foreach (VigiaCooler.Evento ev in vigiaCooler.Passo(
                    System.Linq.Enumerable.ToList(d.Canais),
                    c => d.RpmCanal[c], c => d.SaidaCanal[c], System.DateTime.Now))
                {
                    string titulo = VigiaCooler.Titulo(ev), texto = VigiaCooler.Texto(ev, SensorCpu.Graus);
                    // Every event except "voltou" counts as serious, which turns on the phone flag
                    // and the notice button.
                    bool grave = ev.Tipo != "voltou";
                    // Vai para o histórico, para o celular conectado e para o aviso da bandeja.
                    Sistema.Historico("Cooler: " + titulo + " | " + texto);
                    ControleCelular ce = celular;
                    // Copies the phone controller first; a failure to send does not stop the
                    // balloon or the history entry.
                    if (ce != null) try
                    {
                        ce.Evento(new Dictionary<string, object> { { "t", "evento" }, { "tipo", "alerta" }, { "titulo", titulo }, { "texto", texto }, { "grave", grave } });
                    }
                    catch { }
                    if (appBandeja != null) appBandeja.Dispatcher.BeginInvoke((Action)delegate
                    {
                        // Only serious events get a "Ver temperatura" button, which asks for the
                        // monitor screen.
                        try { AvisoMago.Mostrar(titulo, texto, grave ? "Ver temperatura" : null, delegate { Avisos.Pedir("monitor"); }, false); }
                        catch { }
                    });
                }
            }
            catch { }
        }

        /// <summary>
        /// Starts the light controller on a worker thread; the guard and the driver installer can
        /// call it again, so each check below runs again every time.
        /// </summary>
        private static void IniciarLuzes()
        {
            // Without elevation or the driver, only a status code is stored, and the screens read
            // it to explain what is missing.
            if (!Sistema.EhAdmin()) { situacaoLuzes = "admin"; return; }
            if (!PawnIOInstalador.Instalado) { situacaoLuzes = "sem-pawnio"; return; }

            // Sempre a primeira coisa, antes de procurador ou instalador: se o
            // OpenRGB já está aberto, não deixar nada que mexa no SMBus rodar por
            // cima dele.
            IniciarGuarda();
            List<string> conflito;
            // A failed lookup counts as no conflict.
            try { conflito = ConflitoLuzes.Abertos(); } catch { conflito = new List<string>(); }
            if (conflito.Count > 0)
            {
                situacaoLuzes = "conflito: " + string.Join(", ", conflito.ToArray());
                return;
            }

            situacaoLuzes = "procurando";
            // Installing the helper and starting the controller can take up to 30 seconds, so this
            // runs off the UI thread.
            new Thread(delegate()
            {
                bool seguro = false;
                try
                {
                    // Monitor.Enter with a ref flag lets the finally release the lock only if it
                    // was actually taken.
                    System.Threading.Monitor.Enter(travaLuzes, ref seguro);
                    try
                    {
                        TemposLuzes.Comecar();
                        OpenRgbInstalador.Instalar();
                        TemposLuzes.Marcar("OpenRGB conferido/instalado");
                        // SMBus primeiro: chega em segundos. O OpenRGB vem junto, no que faltar.
                        ControleLuzes c = new ControleLuzes(new LuzesJuntas(new LuzesSmbus(), new LuzesOpenRgb()), RecursosPagos.Luzes(pagoAtivo, LuzesConfig.ArquivoPadrao), LuzesConfig.ArquivoPadrao, LuzesConfig.OriginalPadrao);
                        // The controller reads the GPU temperature from the fan controller when it
                        // has a reading, and otherwise from SensorGpu.
                        c.Temperatura = delegate { var v = ventoinha; return v != null && v.Temp >= 0 ? v.Temp : SensorGpu.Graus; };
                        c.TemperaturaCpu = delegate { return SensorCpu.Graus; };
                        // A start that fails within 30 seconds disposes the controller, so luzes
                        // is only ever set to a running one.
                        if (c.Iniciar(30000)) { luzes = c; situacaoLuzes = "ok"; }
                        else { situacaoLuzes = "nenhuma: " + c.Estado; c.Dispose(); }
                        TemposLuzes.Marcar("fim: " + situacaoLuzes);
                    }
                    catch (Exception e) { situacaoLuzes = "nenhuma: " + e.Message; TemposLuzes.Marcar("erro: " + e.Message); }
                    // Timings are saved whether start succeeded or threw.
                    TemposLuzes.Salvar();
                }
                finally { if (seguro) System.Threading.Monitor.Exit(travaLuzes); }

                // O OpenRGB pode achar aparelhos depois do tempo de partida. Por 90
                // segundos, reprocura só quando ele anuncia aparelho novo.
                ControleLuzes atual = luzes;
                // Nothing to watch when start failed.
                if (atual == null) return;
                DateTime fim = DateTime.UtcNow.AddSeconds(90);
                // The loop also ends once luzes stops being this instance, for example after the
                // guard released it or a new start replaced it.
                while (DateTime.UtcNow < fim && luzes == atual)
                {
                    Thread.Sleep(2000);
                    // The extra search runs only when the controller reports a new device, holding
                    // the same lock the guard uses, so it cannot run while the controller is being
                    // released.
                    if (luzes == atual && atual.TemAparelhoNovo())
                    {
                        int ganhos; bool seguroRepro = false;
                        try { Monitor.Enter(travaLuzes, ref seguroRepro); ganhos = atual.Reprocurar(); }
                        finally { if (seguroRepro) Monitor.Exit(travaLuzes); }
                        TemposLuzes.Marcar("OpenRGB achou aparelho depois: +" + ganhos + ", agora "
                            + atual.Aparelhos.Count + ": " + string.Join(", ", atual.Aparelhos.Select(a => a.Nome).ToArray()));
                        TemposLuzes.Salvar();
                    }
                }
            }) { IsBackground = true, Name = "Luzes" }.Start();
        }

        /// <summary>Fica olhando se um programa de luzes concorrente abriu depois que a gente ligou.
        /// Quando abre, solta as luzes para não brigar pela porta do SMBus.
        /// Se alguém fechar depois, liga de novo sozinho.</summary>
        private static void IniciarGuarda()
        {
            // Starts the conflict watcher once; later calls to IniciarLuzes return here at once.
            if (guardaLigada) return;
            guardaLigada = true;

            new Thread(delegate()
            {
                while (true)
                {
                    // Checks every 3 seconds for as long as the process lives.
                    Thread.Sleep(3000);
                    List<string> abertos;
                    // A failed lookup skips only this round.
                    try { abertos = ConflitoLuzes.Abertos(); }
                    catch { continue; }

                    string motivo = "conflito: " + string.Join(", ", abertos.ToArray());
                    // Decidir takes the number of open conflicting programs and the current status
                    // and answers Parar, Religar or nothing.
                    ConflitoLuzes.Acao acao = ConflitoLuzes.Decidir(abertos.Count, situacaoLuzes);
                    if (acao == ConflitoLuzes.Acao.Parar)
                    {
                        bool seguro = false;
                        try
                        {
                            // The controller is released under travaLuzes so that no reprocessing
                            // or plan change can run on it during Dispose.
                            Monitor.Enter(travaLuzes, ref seguro);
                            ControleLuzes velho = luzes;
                            luzes = null;
                            if (velho != null) { try { velho.Dispose(); } catch { } }
                            situacaoLuzes = motivo;
                        }
                        finally { if (seguro) Monitor.Exit(travaLuzes); }
                        Sistema.Historico("Luzes: soltei as luzes porque abriu " + string.Join(", ", abertos.ToArray()));
                    }
                    else if (acao == ConflitoLuzes.Acao.Religar)
                    {
                        // IniciarLuzes repeats the elevation, driver and conflict checks and
                        // starts a new controller thread.
                        IniciarLuzes();
                    }
                    else if (abertos.Count > 0 && (situacaoLuzes ?? "").StartsWith("conflito: "))
                    {
                        situacaoLuzes = motivo;
                    }
                }
            }) { IsBackground = true, Name = "Guarda das luzes" }.Start();
        }

        /// <summary>Instala o PawnIO em segundo plano e, se deu certo, liga as luzes.</summary>
        private static void InstalarPawnIO()
        {
            // A second request while an install is running is ignored.
            if (situacaoLuzes == "instalando") return;

            situacaoLuzes = "instalando";
            new Thread(delegate()
            {
                // A null result means the driver installed, and the lights start right away;
                // otherwise the error text goes into the status.
                string erro = PawnIOInstalador.Instalar();
                if (erro == null) { IniciarLuzes(); return; }

                situacaoLuzes = "falhou: " + erro;
            }) { IsBackground = true, Name = "Instalar PawnIO" }.Start();
        }

        /// <summary>
        /// Toggles the HUD, saves the new visibility, and refreshes an open settings window so its
        /// controls match.
        /// </summary>
        private static void AlternarHud()
        {
            if (hud.Visivel) hud.Esconder(); else hud.Mostrar();
            cfg.Visivel = hud.Visivel;
            cfg.Salvar();
            if (ajustes != null && ajustes.Aberta) ajustes.Sincronizar();
        }

        /// <summary>
        /// Alt+M closes the settings window when it is open and opens it otherwise.
        /// </summary>
        private static void AlternarAjustes()
        {
            if (ajustes != null && ajustes.Aberta) { ajustes.Janela.Close(); return; }
            AbrirAjustes();
        }

        /// <summary>
        /// Builds the settings window only when none is open; otherwise it just brings the existing
        /// one to the front.
        /// </summary>
        private static void AbrirAjustes()
        {
            if (ajustes == null || !ajustes.Aberta)
            {
                // Reads the plan locally, without the server, so the window opens at once with the
                // current plan.
                ConferirChaveAgora(false);
                HudConfig c = cfg;
                System.Action aplicar = AplicarConfig;
                Func<string> fps = delegate { return hud.EstadoFps; };
                ControleVentoinha v = ventoinha;
                LuzesNaTela lu = new LuzesNaTela
                {
                    Situacao = delegate { return situacaoLuzes; },
                    Controle = delegate { return luzes; },
                    Instalar = InstalarPawnIO,
                    Temperatura = ventoinha == null && !GpuWindows.TemTemperatura ? (Func<int>)null : delegate { var t = ventoinha; return t != null && t.Temp >= 0 ? t.Temp : SensorGpu.Graus; },
                    TemperaturaCpu = SensorCpu.Suportado ? (Func<int>)delegate { return SensorCpu.Graus; } : null,
                    FecharConflito = delegate { ThreadPool.QueueUserWorkItem(delegate { try { ConflitoLuzes.Fechar(); } catch { } }); }
                };
                Func<bool> pagoAgora = delegate { return pagoAtivo; };
                // The lights, fan and plan are passed as delegates or current values, and the last
                // delegate reads situacaoVentCpu each time it runs.
                ajustes = new HudAjustes(c, aplicar, fps, v, lu, pagoAgora, AbrirAtivacaoNoApp, delegate { return ConferirChaveAgora(false); }, ventoinhaCpu, delegate { return situacaoVentCpu; });
                ajustes.Janela.Show();
            }
            // Runs in both cases, so a hidden window comes to the front.
            ajustes.Janela.Activate();
        }

        /// <summary>Aplica o que mudou na janela de ajustes ao HUD e salva no disco.</summary>
        private static void AplicarConfig()
        {
            // Saves first, so the settings are on disk even if applying them to the HUD fails.
            cfg.Salvar();
            hud.Aplicar(cfg);
            // Shows or hides the HUD only when its state differs from the setting.
            if (cfg.Visivel && !hud.Visivel) hud.Mostrar();
            if (!cfg.Visivel && hud.Visivel) hud.Esconder();
        }

        private static void AbrirAtivacaoNoApp()
        {
            // Starts the main app with "--ativar" so it opens on the activation screen.
            try { Process.Start(new ProcessStartInfo(Programa.Exe, "--ativar") { UseShellExecute = false }); }
            catch { }
        }

        /// <summary>
        /// Starts as true and is replaced in Rodar before the fan controllers are built; volatile
        /// because the plan thread writes it while many delegates read it.
        /// </summary>
        private static volatile bool pagoAtivo = true;
        private static readonly object travaChave = new object();

        /// <summary>Revê o plano na hora e ajusta o que mexe no hardware. A conexão com
        /// o servidor pode demorar: mantê-la fora desta trava é o que impede a bandeja de
        /// travar quando o roteador ou o Supabase está lento.</summary>
        private static bool ConferirChaveAgora(bool online)
        {
            // With online true, the license is confirmed with the server when needed; otherwise
            // the stored state is read.
            bool novo;
            Licenciamento.Estado estado;
            try
            {
                estado = online ? Licenciamento.ReconfirmarSePreciso() : Licenciamento.Atual();
                novo = estado.PodePagar;
            }
            catch
            {
                // Sem rede: fica como estava. Nada é desligado por falta de conexão.
                return pagoAtivo;
            }
            try
            {
                // The free trial check may undo what it granted; its messages are shown as a
                // balloon on the UI thread.
                TesteGratis.ConferirEDesfazer(estado, delegate(string msg)
                {
                    try
                    {
                        if (appBandeja != null) appBandeja.Dispatcher.BeginInvoke((Action)delegate { Avisar(msg); });
                    }
                    catch { }
                });
            }
            catch { }
            // Themes are compared outside travaChave; a change only restarts or stops the bridge.
            bool temas = Licenciamento.TemTemas(estado);
            if (temas != temasAtivo)
            {
                temasAtivo = temas;
                AjustarPonte();
            }

            bool seguro = false;
            try
            {
                Monitor.Enter(travaChave, ref seguro);
                // When the plan is unchanged, it returns before touching any hardware.
                if (novo == pagoAtivo) return novo;
                // Whether the person had customized fans or lights is read before the switch, so
                // the warning below appears only if something was actually reverted.
                bool usava = RecursosPagos.UsavaAlgo(VentoinhaConfig.ArquivoPadrao, LuzesConfig.ArquivoPadrao) || VentoinhaConfig.Carregar(VentoinhaConfig.ArquivoCpu).Manual;
                pagoAtivo = novo;
                AjustarPonte();
                // The GPU fan, the CPU fan and then the lights get the new plan; a null controller
                // is passed as it is.
                RecursosPagos.Aplicar(novo, ventoinha, VentoinhaConfig.ArquivoPadrao, null, null);
                RecursosPagos.Aplicar(novo, ventoinhaCpu, VentoinhaConfig.ArquivoCpu, null, null);
                bool seguroLuzes = false;
                // travaLuzes is taken inside travaChave; elsewhere travaLuzes is taken on its own,
                // so the two locks are only ever nested in this order.
                try { Monitor.Enter(travaLuzes, ref seguroLuzes); RecursosPagos.Aplicar(novo, null, null, luzes, LuzesConfig.ArquivoPadrao); }
                finally { if (seguroLuzes) Monitor.Exit(travaLuzes); }
                Sistema.Historico("Bandeja: chave " + (novo ? "ativa, ventoinha e luzes liberadas" : "inativa, ventoinha no automatico e luzes como vieram"));
                try
                {
                    if (appBandeja != null) appBandeja.Dispatcher.BeginInvoke((Action)delegate
                    {
                        // An open settings window is closed and rebuilt so that its controls
                        // reflect the new plan.
                        if (ajustes != null && ajustes.Aberta) { ajustes.Janela.Close(); AbrirAjustes(); }
                        if (!novo)
                        {
                            if (usava) Avisar("Sua chave não está ativa: a ventoinha voltou ao automático e as luzes ao normal. Suas escolhas voltam quando ativar.");
                        }
                    });
                }
                catch { }
            }
            finally { if (seguro) Monitor.Exit(travaChave); }
            // The new plan value, also returned to the settings window that asked for the check.
            return novo;
        }

        /// <summary>
        /// Checks the plan every seg seconds on a background thread; MAGO_TESTE_CHAVE_SEG can
        /// shorten the interval, and a missing or invalid value gives 10.
        /// </summary>
        private static void LigarConferenciaDaChave(System.Windows.Application app)
        {
            appBandeja = app;
            int seg;
            if (!int.TryParse(Environment.GetEnvironmentVariable("MAGO_TESTE_CHAVE_SEG"), out seg) || seg < 1)
            {
                seg = 10;
            }

            new Thread(delegate()
            {
                int rodadas = 1;
                while (true)
                {
                    Thread.Sleep(seg * 1000);
                    // Every 180th round goes to the server; with the default 10 seconds that is
                    // rounds 180, 360 and so on, once every 30 minutes.
                    ConferirChaveAgora(rodadas % 180 == 0);
                    rodadas++;
                }
            }) { IsBackground = true, Name = "Conferir chave" }.Start();
        }

        /// <summary>
        /// In test mode, update checks run only when MAGO_TESTE_ATUALIZACAO is "1".
        /// </summary>
        private static void LigarProcuraDeAtualizacao(System.Windows.Application app)
        {
            if (Instalacao.Teste && Environment.GetEnvironmentVariable("MAGO_TESTE_ATUALIZACAO") != "1") return;

            int primeiro;
            // The first check waits 120 seconds unless the test variable gives a positive number.
            if (!int.TryParse(Environment.GetEnvironmentVariable("MAGO_TESTE_ATUALIZACAO_SEG"), out primeiro) || primeiro < 1)
                primeiro = 120;

            new Thread(delegate()
            {
                Thread.Sleep(primeiro * 1000);
                AutoAtualizacao.LimparAntigos();
                int avisada = 0;
                while (true)
                {
                    string erro;
                    Novidade n = AutoAtualizacao.Procurar(out erro);
                    // avisada holds the last announced version number, so the same version is
                    // announced only once, while a newer one announces again.
                    if (n != null && n.Versao != avisada)
                    {
                        avisada = n.Versao;
                        try
                        {
                            app.Dispatcher.BeginInvoke((Action)delegate
                            {
                                novidade = n;
                                itemAtualizar.Text = "Instalar atualização (versão " + n.Nome + ")";
                                itemAtualizar.Visible = true;
                                avisoDeAtualizacao = true;
                                try { Avisos.AtualizacaoPelaBandeja(n); } catch { }
                            });
                        }
                        catch { }
                    }
                    // Checks again every 6 hours.
                    Thread.Sleep(TimeSpan.FromHours(6));
                }
            }) { IsBackground = true, Name = "Procurar atualizacao" }.Start();
        }

        /// <summary>
        /// Downloads and opens the update on a worker thread; on success the tray shuts down, and
        /// on failure the menu item is restored and a balloon explains why.
        /// </summary>
        private static void InstalarAtualizacao()
        {
            Novidade n = novidade;
            if (n == null || atualizando) return;

            // A running task blocks the install, and the item stays enabled so it can be clicked
            // again later.
            if (TrabalhoEmAndamento.Algum())
            {
                Avisar("O Mago Booster está fazendo uma tarefa agora. Quando ela acabar, clique em Instalar atualização de novo.");
                return;
            }

            // The item is disabled before the thread starts, so a second click has no effect
            // during the download.
            atualizando = true;
            itemAtualizar.Text = "Baixando a atualização...";
            itemAtualizar.Enabled = false;
            System.Windows.Application app = System.Windows.Application.Current;

            new Thread(delegate()
            {
                string temp = null, erro = null;
                try { temp = AutoAtualizacao.BaixarExe(n, null); }
                catch (Exception e) { erro = e.Message; }
                // The downloaded file is opened only if the download returned a path.
                bool abriu = temp != null && AutoAtualizacao.Abrir(temp, n, null);
                try
                {
                    app.Dispatcher.BeginInvoke((Action)delegate
                    {
                        // Shutting down lets the opened installer replace this executable.
                        if (abriu) { app.Shutdown(); return; }
                        atualizando = false;
                        itemAtualizar.Enabled = true;
                        itemAtualizar.Text = "Instalar atualização (versão " + n.Nome + ")";
                        Avisar("Não deu para atualizar agora: " + (erro ?? "o arquivo novo não abriu") + ". Tente de novo pelo ícone.");
                    });
                }
                catch { }
            }) { IsBackground = true, Name = "Instalar atualizacao" }.Start();
        }

        private static void AbrirApp()
        {
            try { Process.Start(new ProcessStartInfo(Programa.Exe) { UseShellExecute = false }); }
            catch { }
        }

        /// <summary>
        /// Starts the installed copy with the "runas" verb, which needs UseShellExecute, and passes
        /// this pid so the new tray waits for this one; if the elevation prompt is refused, Start
        /// throws and this tray keeps running.
        /// </summary>
        private static void ReabrirComoAdmin()
        {
            // Reabre a cópia que já está instalada.
            try
            {
                Process.Start(new ProcessStartInfo(Instalacao.ExeFixo, "--bandeja --esperar " + Process.GetCurrentProcess().Id) { UseShellExecute = true, Verb = "runas" });
                System.Windows.Application.Current.Shutdown();
            }
            catch { }
        }

        private static void ExplicarTesteFps()
        {
            Avisar("Entre no jogo, fique parado num lugar e aperte Alt+B. Eu meço o FPS, ligo o Modo Jogo e meço de novo: uns 45 segundos, sem sair do jogo.");
        }

        /// <summary>
        /// Avisar clears imagemDoAviso, so the path is set after the balloon, never before.
        /// </summary>
        private static void AvisarImagem(string texto, string caminho) { Avisar(texto); imagemDoAviso = caminho; }

        private static void MostrarImagem(string caminho)
        {
            // "/select," opens the folder with the file highlighted; the path is quoted because it
            // may contain spaces.
            try { Process.Start("explorer.exe", "/select," + "\"" + caminho + "\""); }
            catch { }
        }

        /// <summary>Tira o lixo recuperável da máquina, pelo atalho Alt+L ou pelo ícone.</summary>
        private static void LimpezaRapidaAgora()
        {
            // Na versão gratuita o atalho explica que o recurso é pago, em vez de
            // não fazer nada.
            if (!pagoAtivo)
            {
                // The free plan gets an explanation here instead of a silent hotkey.
                Avisar("A limpeza rápida faz parte da versão paga. Para ativar: Abrir o Mago Booster, Ativar chave.");
                return;
            }

            // The application is captured on the UI thread, since the worker thread needs it to
            // post the result back.
            System.Windows.Application app = System.Windows.Application.Current;
            // Mostra um ícone girando enquanto a varredura de pastas não termina.
            IconeCarregando girando = null;
            // A spinner that fails to open becomes null, and the result then goes straight to the
            // balloon.
            try { girando = new IconeCarregando(); girando.Mostrar(); } catch { girando = null; }
            new Thread(delegate()
            {
                string recado;
                // Any error becomes the message shown, so the spinner always gets closed.
                try { recado = LimpezaRapida.Recado(LimpezaRapida.Rodar(new Contexto())); }
                catch (Exception e) { recado = "A limpeza rápida não terminou: " + e.Message; }
                // O aviso aparece quando o ícone girando termina de fechar.
                try
                {
                    app.Dispatcher.BeginInvoke((Action)delegate
                    {
                        // The balloon waits for the spinner's close callback so the two are not on
                        // screen together.
                        if (girando != null)
                            girando.Fechar(delegate { Avisar(recado); });
                        else Avisar(recado);
                    });
                }
                catch { }
            }) { IsBackground = true, Name = "Limpeza rapida" }.Start();
        }

        // O celular entra no PC pelo QR das Configurações do app (ver ControleCelular).
        public static string PaginaConectar
        {
            // MAGO_PAGINA_CONECTAR replaces the default connection page.
            get { return Environment.GetEnvironmentVariable("MAGO_PAGINA_CONECTAR") ?? "https://painel-celular.example/app/conectar.html"; }
        }

        /// <summary>
        /// Builds the phone controller and its bridge; the delegates read the shared fields each
        /// time they run, so the phone sees current hardware and plan.
        /// </summary>
        private static void LigarCelular(System.Windows.Application app)
        {
            // A cópia de teste não conversa com o servidor, salvo se
            // alguém apontar para um servidor de propósito.
            if (Sufixo != "" && string.IsNullOrEmpty(Environment.GetEnvironmentVariable("MAGO_PONTE_URL"))) return;

            // Tela hands the controller the UI dispatcher, which it needs for work that must run
            // on the UI thread.
            celular = new ControleCelular
            {
                Pago = () => pagoAtivo,
                Temas = () => temasAtivo,
                PacoteTodos = () => { try { return Licenciamento.Atual().Temas; } catch { return false; } },
                TemasComprados = () => { try { return Licenciamento.Atual().TemasComprados; } catch { return new List<string>(); } },
                Luzes = () => luzes,
                SituacaoLuzes = () => situacaoLuzes,
                Ventoinha = () => ventoinha,
                VentoinhaCpu = () => ventoinhaCpu,
                CoolerParado = () => vigiaCooler.Parados,
                SituacaoVentCpu = () => situacaoVentCpu,
                TemTempGpu = () => ventoinha != null || GpuWindows.TemTemperatura,
                TemTempCpu = () => SensorCpu.Suportado,
                TempGpu = () => { var v = ventoinha; return v != null && v.Temp >= 0 ? v.Temp : SensorGpu.Graus; },
                TempCpu = () => SensorCpu.Graus,
                HudVisivel = () => hud.Visivel,
                Fps = () => { HudDados d = hud.Ultimo; return hud.Visivel && d != null ? d.Fps : null; },
                MostrarHud = delegate(bool v) { if (hud.Visivel != v) AlternarHud(); },
                Limpar = delegate { return LimpezaRapida.Recado(LimpezaRapida.Rodar(new Contexto())); },
                HudCfg = () => cfg,
                AplicarHud = delegate { AplicarConfig(); if (ajustes != null && ajustes.Aberta) ajustes.Sincronizar(); },
                Tela = app.Dispatcher
            };

            // The bridge gets the controller's command executor and its state, so requests from
            // the server reach the hardware through the controller.
            ponte = new Ponte(Ponte.ArquivoPadrao, celular.Executar, celular.Estado);
            // Reads ponte each time, so events sent before it exists or after it is cleared are
            // dropped.
            celular.Evento = delegate(Dictionary<string, object> e) { Ponte p = ponte; if (p != null) p.Enviar(e); };

            ponte.AoParear = delegate(string nome)
            {
                // The ticks go into the state file, and the app reads them as "pareado".
                ultimoPareamento = DateTime.UtcNow.Ticks;
                try
                {
                    app.Dispatcher.BeginInvoke((Action)delegate
                    {
                        Avisar("Celular conectado: " + nome + ". Agora ele controla o Mago Booster.");
                    });
                }
                catch { }
            };

            // Starts or stops the bridge according to the plan read at startup.
            AjustarPonte();

            // O app abre e pede o QR por aqui: o estado vai para um arquivo que
            // ele lê, e o pedido volta por um evento nomeado, sem servidor local.
            OuvirPedidosDoPainel(app);
        }

        /// <summary>
        /// The bridge runs while either the paid plan or themes are active; otherwise it stops,
        /// notifying the server on a pool thread only when a connection is open.
        /// </summary>
        private static void AjustarPonte()
        {
            Ponte p = ponte;
            if (p == null) return;

            if (pagoAtivo || temasAtivo)
            {
                p.Iniciar();
                return;
            }

            // Só chama o servidor se houver uma conexão para encerrar com aviso.
            if (p.Conectado)
                ThreadPool.QueueUserWorkItem(delegate
                {
                    // The reason "plano-vencido" is sent with the stop notice.
                    try { p.PararComAviso("plano-vencido"); }
                    catch { }
                });
            else p.Parar();
        }

        /// <summary>
        /// Read by the app to show the phone status.
        /// </summary>
        public static string ArquivoCelular
        {
            get { return Path.Combine(Sistema.PastaDados, "celular-estado.txt"); }
        }

        /// <summary>
        /// Builds one key per line; for example, a paid plan, a connected server and an online
        /// phone named "Moto" give "pago=1", "servidor=1", "celular=Moto", "online=1" and
        /// "pareado=0". Newlines in the name become spaces so that every key stays on its own line.
        /// </summary>
        public static string EstadoCelularTexto(bool pago, bool servidor, Ponte.Celular cel, long pareadoEm = 0)
        {
            return "pago=" + (pago ? "1" : "0")
                   + "\nservidor=" + (servidor ? "1" : "0")
                   + "\ncelular=" + (cel == null ? "" : (cel.Nome ?? "").Replace("\n", " "))
                   + "\nonline=" + (cel != null && cel.Online ? "1" : "0")
                   + "\npareado=" + pareadoEm;
        }

        /// <summary>
        /// Only the first phone is reported; the file is rewritten only when the text changes.
        /// </summary>
        private static void GravarEstadoCelular()
        {
            try
            {
                Ponte p = ponte;
                Ponte.Celular cel = p == null ? null : System.Linq.Enumerable.FirstOrDefault(p.Celulares);
                string novo = EstadoCelularTexto(pagoAtivo, p != null && p.Conectado, cel, ultimoPareamento);
                // ultimoEstadoCelular is updated only after a successful write, so a failed write
                // is tried again on the next tick.
                if (novo == ultimoEstadoCelular) return;
                Directory.CreateDirectory(Sistema.PastaDados);
                File.WriteAllText(ArquivoCelular, novo);
                ultimoEstadoCelular = novo;
            }
            catch { }
        }

        /// <summary>
        /// Written by GerarQrParaPainel and read by the app to draw the QR or show an error.
        /// </summary>
        public static string ArquivoQr
        {
            get { return Path.Combine(Sistema.PastaDados, "celular-qr.txt"); }
        }

        /// <summary>
        /// Both requests are handled on the UI thread, where the menu and the balloons live.
        /// </summary>
        private static void OuvirPedidosDoPainel(System.Windows.Application app)
        {
            // Cada pedido é um evento próprio; o estado é gravado a cada 2 segundos.
            OuvirSinal(SinalConectarCelular, delegate { app.Dispatcher.BeginInvoke((Action)GerarQrParaPainel); });
            OuvirSinal(SinalDesconectarCelular, delegate { app.Dispatcher.BeginInvoke((Action)RemoverCelulares); });

            // The first write happens at once, then every 2 seconds.
            gravarCelular = new System.Threading.Timer(delegate { GravarEstadoCelular(); }, null, 0, 2000);
        }

        /// <summary>Eventos nomeados entre o Mago e a bandeja. Cada pedido é um
        /// sinal próprio, para a bandeja não ter que adivinhar pelo conteúdo.</summary>
        public const string SinalConectarCelular = @"Local\CydaZoCelularConectar";

        public const string SinalDesconectarCelular = @"Local\CydaZoCelularDesconectar";

        public const string NomePainelCelular = @"Local\CydaZoPainelCelular";

        /// <summary>
        /// Waits forever on an auto-reset named event, running acao once per Set; exceptions from
        /// acao are swallowed so the loop keeps going, and if the event cannot be created there is
        /// simply no listener.
        /// </summary>
        public static void OuvirSinal(string nome, Action acao)
        {
            EventWaitHandle ev;
            try
            {
                bool criado;
                ev = new EventWaitHandle(false, EventResetMode.AutoReset, nome, out criado, SegurancaEvento());
            }
            catch { return; }

            new Thread(delegate()
            {
                while (true)
                {
                    ev.WaitOne();
                    try { acao(); }
                    catch { }
                }
            }) { IsBackground = true, Name = "Pedido do painel" }.Start();
        }

        /// <summary>
        /// Starts the app with "--celular" so it opens on the phone page.
        /// </summary>
        private static void ConectarCelular()
        {
            // Abre o Mago na página do celular.
            try { Process.Start(new ProcessStartInfo(Programa.Exe, "--celular") { UseShellExecute = false }); }
            catch { }
        }

        /// <summary>Link que o celular lê do QR, com o pedido do computador no fim.</summary>
        public static string EnderecoDoApp(string pagina, string pc, string codigo, string nome)
        {
            // Keeps only the scheme, host and port of pagina, adds "/app/" and the original query,
            // and puts the pairing data in the fragment; for example, a name "Meu PC" becomes
            // "n=Meu%20PC", and a null name becomes an empty value.
            Uri uri = new Uri(pagina);
            string origem = uri.GetLeftPart(UriPartial.Authority) + "/app/";
            return origem + uri.Query + "#p=" + pc + "&c=" + codigo + "&n=" + Uri.EscapeDataString(nome ?? "");
        }

        /// <summary>
        /// Writes a "criado=" line with UTC ticks and then either "erro=" or the url, navegador,
        /// codigo and expira keys; the app reads this file after raising the connect event.
        /// </summary>
        private static void GerarQrParaPainel()
        {
            Action<string> gravar = delegate(string t)
            {
                try
                {
                    Directory.CreateDirectory(Sistema.PastaDados);
                    File.WriteAllText(ArquivoQr, "criado=" + DateTime.UtcNow.Ticks + "\n" + t);
                }
                catch { }
            };

            // The free plan gets an error line instead of a code.
            if (!pagoAtivo)
            {
                gravar("erro=O controle pelo celular faz parte da versão paga. Ative a chave para usar.");
                return;
            }

            // Confere o servidor ANTES de pedir o código: um código sem ninguém atrás
            // deixaria o celular parado esperando.
            Ponte p = ponte;
            // Only a connected bridge can hand out a code.
            if (p == null || !p.Conectado)
            {
                gravar("erro=Não consegui falar com o servidor do Mago. Confira a internet e tente de novo em alguns segundos.");
                return;
            }

            string nome = Environment.MachineName;
            // The callback writes the file when the code arrives; a false return means the request
            // was not made, and the error line is written instead.
            bool pediu = p.PedirCodigo(delegate(string codigo, DateTime expira)
            {
                gravar("url=" + EnderecoDoApp(PaginaConectar, p.PcId, codigo, nome)
                     + "\nnavegador=" + PaginaConectar + "#pc=" + p.PcId + "&c=" + codigo + "&n=" + Uri.EscapeDataString(nome)
                     + "\ncodigo=" + codigo + "\nexpira=" + expira.Ticks);
            });
            if (!pediu)
            {
                gravar("erro=Não consegui pedir o código agora. Tente de novo em alguns segundos.");
            }
        }

        /// <summary>Remove todos os aparelhos conectados ao computador.</summary>
        private static void RemoverCelulares()
        {
            // Does nothing before the bridge exists; the list is copied first so that removing
            // phones does not change the collection being looped over.
            Ponte p = ponte;
            if (p == null) return;
            List<Ponte.Celular> antes = System.Linq.Enumerable.ToList(p.Celulares);
            foreach (Ponte.Celular x in antes) p.Remover(x.Dev);
            // The count is logged even when it is zero, and the balloon then says no phone was
            // connected.
            Sistema.Historico("Celular: " + antes.Count + " celular(es) desconectado(s) pelo menu do ícone");
            Avisar(antes.Count == 0
                ? "Nenhum celular conectado."
                : "Pronto: celular desconectado. Para usar de novo, é preciso conectar outra vez.");
        }

        /// <summary>A vigília detectou um programa desinstalado com sobras: mostra o
        /// aviso com o botão Limpar amarrado ao mesmo ProgramaQueSaiu.</summary>
        private static void AvisarSobraDeDesinstalacao(ProgramaQueSaiu q)
        {
            // Any failure to build the notice is swallowed, so the watcher's callback never
            // throws.
            try
            {
                string titulo = VigiaDesinstalacao.Titulo(q), texto = VigiaDesinstalacao.Texto(q);
                Action limpar = delegate { LimparSobraDeDesinstalacao(q); };
                AvisoMago.Mostrar(titulo, texto, "Limpar", limpar, true);
            }
            catch { }
        }

        /// <summary>
        /// Cleans on a worker thread and reports on the UI thread; nothing moved counts as failure
        /// and shows the first error, and success offers an undo for the ids moved to quarantine.
        /// </summary>
        private static void LimparSobraDeDesinstalacao(ProgramaQueSaiu q)
        {
            System.Windows.Application app = appBandeja;
            if (app == null) return;
            new Thread(delegate()
            {
                ResultadoLimpeza r = null;
                try { r = VigiaDesinstalacao.Limpar(q, new Contexto()); }
                catch { }
                try
                {
                    app.Dispatcher.BeginInvoke((Action)delegate
                    {
                        if (r == null || r.Movidas == 0)
                        {
                            string por = r != null && r.Falhas.Count > 0 ? r.Falhas[0] : "tente pela tela Sobras de programas";
                            AvisoMago.Mostrar("Não consegui limpar",
                                "Nada foi mexido. " + por, null, null, false);
                            return;
                        }
                        // The ids are captured here so the Desfazer button restores exactly this
                        // cleanup.
                        List<string> ids = r.Ids;
                        AvisoMago.Mostrar("Pronto: " + Maquina.Bytes(r.Bytes) + " na quarentena",
                            "Fica " + Quarentena.Dias + " dias e dá para restaurar. Se algo parar de funcionar, é só desfazer."
                            + (r.Falhas.Count > 0 ? " (" + r.Falhas.Count + " pasta não saiu)" : ""),
                            "Desfazer", delegate { DesfazerSobraDeDesinstalacao(ids); }, false);
                    });
                }
                catch { }
            }) { IsBackground = true, Name = "Limpar sobras de desinstalacao" }.Start();
        }

        /// <summary>
        /// Restores the given ids on a worker thread; a count above zero means at least one folder
        /// came back.
        /// </summary>
        private static void DesfazerSobraDeDesinstalacao(List<string> ids)
        {
            System.Windows.Application app = appBandeja;
            if (app == null) return;
            new Thread(delegate()
            {
                int n = 0;
                try { n = VigiaDesinstalacao.Desfazer(ids, new Contexto()); }
                catch { }
                try
                {
                    app.Dispatcher.BeginInvoke((Action)delegate
                    {
                        AvisoMago.Mostrar(n > 0 ? "Pronto, voltou" : "Não consegui desfazer",
                            n > 0 ? "A pasta voltou para o lugar de antes."
                                  : "Abra o Mago, tela Sobras de programas, e use o botão Restaurar.",
                            null, null, false);
                    });
                }
                catch { }
            }) { IsBackground = true, Name = "Desfazer sobras de desinstalacao" }.Start();
        }

        /// <summary>
        /// Every balloon resets both click flags, so a click acts only on what the latest balloon
        /// offered; it asks Windows to show the balloon for 5 seconds.
        /// </summary>
        private static void Avisar(string texto)
        {
            avisoDeAtualizacao = false;
            imagemDoAviso = null;
            try { icone.ShowBalloonTip(5000, "Mago Booster", texto, Forms.ToolTipIcon.Info); }
            catch { }
        }

        /// <summary>
        /// Each release has its own try, so one failure does not skip the rest; the hardware
        /// controllers come first so they can restore fans and lights.
        /// </summary>
        private static void Encerrar()
        {
            try { if (ventoinha != null) ventoinha.Dispose(); } catch { }
            try { if (vigiaCoolerTimer != null) vigiaCoolerTimer.Dispose(); } catch { }
            try { if (ventoinhaCpu != null) ventoinhaCpu.Dispose(); } catch { }
            try { if (luzes != null) luzes.Dispose(); } catch { }
            try { if (ponte != null) ponte.Dispose(); } catch { }
            try { if (celular != null) celular.Dispose(); } catch { }
            try { if (atalhos != null) { UnregisterHotKey(atalhos.Handle, AtalhoAjustes); UnregisterHotKey(atalhos.Handle, AtalhoMostrar); } } catch { }
            try { hud.Dispose(); } catch { }
            try { icone.Visible = false; icone.Dispose(); } catch { }
        }

        /// <summary>O instalador do Windows usa isto para avisar se ela já está rodando.</summary>
        public static bool EstaRodando()
        {
            // Returns true when the mutex exists; an access error means it exists but under rules
            // this process cannot open, so that also counts as running.
            try
            {
                Mutex m;
                if (Mutex.TryOpenExisting(NomeMutex, out m))
                {
                    m.Dispose();
                    return true;
                }
                return false;
            }
            catch (UnauthorizedAccessException) { return true; }
            catch { return false; }
        }

        /// <summary>Abre a bandeja se ela não estiver rodando. Se a que roda é comum e
        /// este processo é administrador, pede para ela sair e abre outra no lugar.</summary>
        public static void GarantirRodando()
        {
            // pid and eraAdmin come from the state file; if the file is missing or malformed, they
            // stay 0 and false.
            int pid = 0;
            bool eraAdmin = false;
            try
            {
                string[] dados = File.ReadAllText(ArquivoEstado).Split('|');
                pid = int.Parse(dados[0]);
                eraAdmin = dados.Length > 1 && dados[1] == "admin";
            }
            catch { }

            bool existe = false;
            try
            {
                Mutex m;
                if (Mutex.TryOpenExisting(NomeMutex, out m))
                {
                    m.Dispose();
                    existe = true;
                }
            }
            catch (UnauthorizedAccessException) { existe = true; eraAdmin = true; }

            // With no tray running, it starts one without waiting.
            if (!existe)
            {
                IniciarBandeja("");
                return;
            }

            // A de administrador ganha da comum.
            if (!Sistema.EhAdmin() || eraAdmin) return;

            // Reached only when this process is elevated and the running tray is not: it asks the
            // old tray to exit, then starts a new one that waits for the old pid and retries the
            // mutex for 10 seconds.
            try
            {
                EventWaitHandle ev;
                if (EventWaitHandle.TryOpenExisting(NomeSair, out ev))
                {
                    ev.Set();
                    ev.Dispose();
                }
                IniciarBandeja("--esperar " + pid);
            }
            catch { }
        }

        /// <summary>
        /// Trim removes the trailing space when extra is empty, so the arguments become just
        /// "--bandeja".
        /// </summary>
        private static void IniciarBandeja(string extra)
        {
            try { Process.Start(new ProcessStartInfo(Instalacao.ExeFixo, ("--bandeja " + extra).Trim()) { UseShellExecute = false }); }
            catch { }
        }
    }
}
