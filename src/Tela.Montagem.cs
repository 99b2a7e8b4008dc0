/*
 * Builds the main window from a XAML resource embedded in the assembly, stores its named elements
 * in fields, and wires up the title bar, the side menu and the tools panel. The constructor runs
 * in a fixed order: it loads the window, fetches elements, builds the adjustment and cleanup view
 * models, runs the Montar* builders, and then sets the window's size and position. Sizing is split
 * three ways: Ajustar computes a clamped, centred box without touching the window, AjustarParaTela
 * applies that box to a Window, and CaberNaTela supplies the screen's work area. In capture or
 * off-screen mode the window is parked outside the visible area and can take its size from an
 * environment variable. Everything that needs the visual tree waits for the Loaded event, which is
 * handled by an EventosJanela instance.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Shell;
using Microsoft.Win32;
using MessageBox = System.Windows.MessageBox;

namespace CydaZo
{
    public partial class Tela
    {
        /// <summary>
        /// A non-null pastaCapturas selects capture mode. foraDaTela on its own also opens the
        /// window off screen, but it keeps the request listeners that capture mode turns off. The
        /// two abrir* flags are only stored here.
        /// </summary>
        public Tela(string pastaCapturas, bool foraDaTela = false, bool abrirAtivacao = false, bool abrirCelular = false)
        {
            this.pastaCapturas = pastaCapturas;            // null em uso normal
            abrirAtivacaoAoIniciar = abrirAtivacao;
            abrirCelularAoIniciar = abrirCelular;
            // Rights are read once, here. MontarBarraDeTitulo colours the status pill and shows or
            // hides BtAdmin from this value, so this line must run before that call.
            admin = Sistema.EhAdmin();

            // Carrega o desenho a partir dos .xaml embutidos no exe.
            var recurso = Assembly.GetExecutingAssembly().GetManifestResourceStream("Janela.xaml");
            // The using block closes the resource stream after XamlReader.Load has read it. Unlike
            // the icon below, no failure here is caught, so a missing or invalid window resource
            // makes the constructor throw.
            using (recurso)
                Janela = (Window)System.Windows.Markup.XamlReader.Load(recurso);
            FadeRolagem.Ligar(Janela);
            // A missing or unreadable icon resource raises an exception that is swallowed, so the
            // window still opens with the default icon.
            try
            {
                var iconeRecurso = Assembly.GetExecutingAssembly().GetManifestResourceStream("icone.ico");
                using (iconeRecurso)
                    Janela.Icon = BitmapFrame.Create(iconeRecurso, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            }
            catch { }

            // Every element must be fetched before the Montar* calls further down. They use
            // Moldura, BtMaximizar, Pilula, Navegacao and PainelFerramentas directly.
            Titulo = E<TextBlock>("Titulo");
            Subtitulo = E<TextBlock>("Subtitulo");
            ResumoCategoria = E<TextBlock>("ResumoCategoria");
            Contador = E<TextBlock>("Contador");
            TotalLimpeza = E<TextBlock>("TotalLimpeza");
            HistoricoResumo = E<TextBlock>("HistoricoResumo");
            NavStatus = E<TextBlock>("NavStatus");
            HeroTitulo = E<TextBlock>("HeroTitulo");
            HeroTexto = E<TextBlock>("HeroTexto");
            GaugeNumero = E<TextBlock>("GaugeNumero");
            StatAjustes = E<TextBlock>("StatAjustes");
            StatAjustesSub = E<TextBlock>("StatAjustesSub");
            StatLixo = E<TextBlock>("StatLixo");
            StatLixoSub = E<TextBlock>("StatLixoSub");
            StatMemoria = E<TextBlock>("StatMemoria");
            StatMemoriaSub = E<TextBlock>("StatMemoriaSub");
            CarregandoTitulo = E<TextBlock>("CarregandoTitulo");
            CarregandoPasso = E<TextBlock>("CarregandoPasso");
            CarregandoPct = E<TextBlock>("CarregandoPct");
            CarregandoContagem = E<TextBlock>("CarregandoContagem");
            CarregandoLog = E<TextBlock>("CarregandoLog");
            CarregandoMarca = E<TextBlock>("CarregandoMarca");
            DialogoTitulo = E<TextBlock>("DialogoTitulo");
            DialogoTexto = E<TextBlock>("DialogoTexto");
            DialogoIcone = E<TextBlock>("DialogoIcone");
            PilulaTexto = E<TextBlock>("PilulaTexto");

            PgInicio = E<FrameworkElement>("PgInicio");
            PgAjustes = E<FrameworkElement>("PgAjustes");
            PgLimpeza = E<FrameworkElement>("PgLimpeza");
            PgFerramentas = E<FrameworkElement>("PgFerramentas");
            PgHistorico = E<FrameworkElement>("PgHistorico");
            Paginas = E<Grid>("Paginas");
            Carregando = E<Grid>("Carregando");
            Dialogo = E<Grid>("Dialogo");

            ListaAjustes = E<ItemsControl>("ListaAjustes");
            ListaLimpeza = E<ItemsControl>("ListaLimpeza");
            ListaHistorico = E<ItemsControl>("ListaHistorico");
            Navegacao = E<StackPanel>("Navegacao");
            InfoSistema = E<StackPanel>("InfoSistema");
            PainelFerramentas = E<StackPanel>("PainelFerramentas");

            CarregandoBarra = E<Border>("CarregandoBarra");
            NavBarra = E<Border>("NavBarra");
            StatMemoriaBarra = E<Border>("StatMemoriaBarra");
            Pilula = E<Border>("Pilula");
            Moldura = E<Border>("Moldura");
            GaugeArco = E<Path>("GaugeArco");
            GaugeBrilho = E<Path>("GaugeBrilho");
            PilulaPonto = E<Ellipse>("PilulaPonto");

            ChkSimulacao = E<CheckBox>("ChkSimulacao");
            ChkPonto = E<CheckBox>("ChkPonto");
            BtAplicar = E<Button>("BtAplicar");
            BtReverter = E<Button>("BtReverter");
            DialogoSim = E<Button>("DialogoSim");
            DialogoNao = E<Button>("DialogoNao");
            BtTerminal = E<Button>("BtTerminal");
            BtOtimizar = E<Button>("BtOtimizar");
            BtAdmin = E<Button>("BtAdmin");
            BtMaximizar = E<Button>("BtMaximizar");
            Terminal = E<TextBox>("Terminal");
            PaginasDesloca = E<TranslateTransform>("PaginasDesloca");

            PgInicializacao = E<FrameworkElement>("PgInicializacao");
            ListaInicio = E<ItemsControl>("ListaInicio");
            ResumoInicio = E<TextBlock>("ResumoInicio");
            PgModoJogo = E<FrameworkElement>("PgModoJogo");
            ListaApps = E<ItemsControl>("ListaApps");
            ResumoApps = E<TextBlock>("ResumoApps");
            ModoJogoTitulo = E<TextBlock>("ModoJogoTitulo");
            ModoJogoTexto = E<TextBlock>("ModoJogoTexto");
            ModoJogoBotaoTexto = E<TextBlock>("ModoJogoBotaoTexto");
            BtModoJogo = E<Button>("BtModoJogo");
            ChkJogoPlano = E<CheckBox>("ChkJogoPlano");
            ChkJogoNotif = E<CheckBox>("ChkJogoNotif");
            ChkJogoUpdate = E<CheckBox>("ChkJogoUpdate");
            ChkJogoFechar = E<CheckBox>("ChkJogoFechar");
            ChkJogoMemoria = E<CheckBox>("ChkJogoMemoria");
            ChkJogoAntiTravada = E<CheckBox>("ChkJogoAntiTravada");
            ChkJogoAuto = E<CheckBox>("ChkJogoAuto");
            ChkSemanal = E<CheckBox>("ChkSemanal");
            SemanalTexto = E<TextBlock>("SemanalTexto");
            AcoesAjustes = E<FrameworkElement>("AcoesAjustes");
            PgMonitor = E<FrameworkElement>("PgMonitor");
            MonCpuPct = E<TextBlock>("MonCpuPct");
            MonCpuTitulo = E<TextBlock>("MonCpuTitulo");
            MonCpuSub = E<TextBlock>("MonCpuSub");
            MonRamPct = E<TextBlock>("MonRamPct");
            MonRamTitulo = E<TextBlock>("MonRamTitulo");
            MonRamSub = E<TextBlock>("MonRamSub");
            MonGpuPct = E<TextBlock>("MonGpuPct");
            MonGpuTitulo = E<TextBlock>("MonGpuTitulo");
            MonGpuSub = E<TextBlock>("MonGpuSub");
            MonDiscoPct = E<TextBlock>("MonDiscoPct");
            MonDiscoTitulo = E<TextBlock>("MonDiscoTitulo");
            MonDiscoSub = E<TextBlock>("MonDiscoSub");
            MonRedeDown = E<TextBlock>("MonRedeDown");
            MonRedeUp = E<TextBlock>("MonRedeUp");
            MonProcessos = E<TextBlock>("MonProcessos");
            MonCpuArco = E<Path>("MonCpuArco");
            MonRamArco = E<Path>("MonRamArco");
            MonGpuArco = E<Path>("MonGpuArco");
            MonDiscoArco = E<Path>("MonDiscoArco");
            MonLinhaCpu = E<Polyline>("MonLinhaCpu");
            MonLinhaGpu = E<Polyline>("MonLinhaGpu");
            MonLinhaRam = E<Polyline>("MonLinhaRam");
            MonGrafico = E<Grid>("MonGrafico");
            MonNucleos = E<Grid>("MonNucleos");
            MonDiscos = E<StackPanel>("MonDiscos");
            MonTop = E<StackPanel>("MonTop");
            PgDisco = E<FrameworkElement>("PgDisco");
            DiscoResumo = E<TextBlock>("DiscoResumo");
            DiscoAvisoAdmin = E<TextBlock>("DiscoAvisoAdmin");
            PainelDiscos = E<StackPanel>("PainelDiscos");
            PgAtualizar = E<FrameworkElement>("PgAtualizar");
            AtualVazio = E<FrameworkElement>("AtualVazio");
            ListaAtualizacoes = E<ItemsControl>("ListaAtualizacoes");
            AtualResumo = E<TextBlock>("AtualResumo");
            AtualVazioTexto = E<TextBlock>("AtualVazioTexto");
            PgDesinstalar = E<FrameworkElement>("PgDesinstalar");
            ListaProgramas = E<ItemsControl>("ListaProgramas");
            ProgramasResumo = E<TextBlock>("ProgramasResumo");
            BuscaDica = E<TextBlock>("BuscaDica");
            BuscaProgramas = E<TextBox>("BuscaProgramas");
            PgAnalisador = E<FrameworkElement>("PgAnalisador");
            AnalisadorDiscos = E<WrapPanel>("AnalisadorDiscos");
            AnalisadorResumo = E<TextBlock>("AnalisadorResumo");
            AnalisadorCaminho = E<TextBlock>("AnalisadorCaminho");
            AnalisadorPastaTotal = E<TextBlock>("AnalisadorPastaTotal");
            RotuloMaiores = E<TextBlock>("RotuloMaiores");
            ListaPastas = E<ItemsControl>("ListaPastas");
            ListaMaiores = E<ItemsControl>("ListaMaiores");
            BtVoltarPasta = E<Button>("BtVoltarPasta");
            BtAbrirPastaAtual = E<Button>("BtAbrirPastaAtual");
            PgRelatorio = E<FrameworkElement>("PgRelatorio");
            RelStatus = E<TextBlock>("RelStatus");
            RelStatusTexto = E<TextBlock>("RelStatusTexto");
            RelAntes = E<TextBlock>("RelAntes");
            RelUltimo = E<TextBlock>("RelUltimo");
            RelCliente = E<TextBox>("RelCliente");
            RelTelefone = E<TextBox>("RelTelefone");
            RelObs = E<TextBox>("RelObs");
            RelLista = E<ItemsControl>("RelLista");
            BtIniciarAtendimento = E<Button>("BtIniciarAtendimento");
            BtFinalizarAtendimento = E<Button>("BtFinalizarAtendimento");
            BtCancelarAtendimento = E<Button>("BtCancelarAtendimento");
            LicencaTela = E<Grid>("LicencaTela");
            LicMsgBox = E<Border>("LicMsgBox");
            LicTitulo = E<TextBlock>("LicTitulo");
            LicTexto = E<TextBlock>("LicTexto");
            LicMsg = E<TextBlock>("LicMsg");
            LicRodape = E<TextBlock>("LicRodape");
            LicComprarTexto = E<TextBlock>("LicComprarTexto");
            LicCampo = E<TextBox>("LicCampo");
            BtLicenca = E<Button>("BtLicenca");
            BtAtualizar = E<Button>("BtAtualizar");
            // The version label is filled once, from VersaoApp.Nome with a "v" prefix.
            E<TextBlock>("TxtVersao").Text = "v" + VersaoApp.Nome;
            LicAtivar = E<Button>("LicAtivar");
            LicFechar = E<Button>("LicFechar");
            LicComprar = E<Button>("LicComprar");
            LicRemover = E<Button>("LicRemover");

            // Tudo que fica atrás de uma caixa de diálogo desfoca.
            Conteudo = E<Grid>("Conteudo");
            Conteudo.Effect = desfoque;

            // The same test is used again for off-screen placement below. modoTeste is true when
            // there is a capture folder, when foraDaTela is set, or both.
            modoTeste = pastaCapturas != null || foraDaTela;
            LigarConfigJogo();
            LigarSemanal();
            // Each catalogue entry gets one AjusteVM. AtualizarContador is attached as the
            // MarcadoMudou callback, so checking or unchecking any adjustment refreshes the
            // counter.
            ajustes = Catalogo.Todos().Select(a => new AjusteVM(a)).ToList();
            foreach (var a in ajustes) a.MarcadoMudou = AtualizarContador;
            // The recycle-bin item is unchecked on the raw item before it is wrapped, so its
            // LimpezaVM starts unchecked. Every other item keeps the check state that
            // ItensDeLimpeza gave it.
            limpeza = Ferramentas.ItensDeLimpeza().Select(i =>
            {
                // A lixeira nasce desmarcada.
                if (i.Nome == "Lixeira") i.Marcado = false;
                return new LimpezaVM(i);
            }).ToList();
            // Other property notifications on a cleanup row are ignored. Only a change to
            // "Marcado" recomputes the cleanup total.
            foreach (var linha in limpeza) linha.PropertyChanged +=
                (s, e) => { if (e.PropertyName == "Marcado") AtualizarTotalLimpeza(); };
            ListaLimpeza.ItemsSource = limpeza;
            // These builders rely on the fields assigned above. LigarBotoes runs after the
            // toolbar, the menu and the tools panel have been created.
            MontarBarraDeTitulo();
            MontarNavegacao();
            MontarFerramentas();
            LigarBotoes();
            // The callbacks only fire when something changes, so this one direct call shows the
            // counter for the initial check states.
            AtualizarContador();

            if (pastaCapturas != null || foraDaTela)
            {
                // Abre fora da área visível, sem foco e sem botão na barra de tarefas.
                Janela.WindowStartupLocation = WindowStartupLocation.Manual;
                // A Left of -32000 puts the window far beyond the left edge of the screen. Top is
                // reset to 0 so the vertical position is known.
                Janela.Left = -32000;
                Janela.Top = 0;
                Janela.ShowActivated = false;
                Janela.ShowInTaskbar = false;

                // Tamanho de captura, no formato LARGURAxALTURA.
                var medida = (Environment.GetEnvironmentVariable("MAGO_CAPTURA_TAMANHO") ?? "").Split('x');
                if (medida.Length == 2
                    && double.TryParse(medida[0], out var w) && double.TryParse(medida[1], out var h))
                {
                    Janela.Width = w;
                    Janela.Height = h;
                }
            }
            else
            {
                // Only a normal start is fitted to the screen. Capture runs keep their forced
                // position and size.
                CaberNaTela();
            }

            // The listeners are skipped only when there is a capture folder. A window opened with
            // just foraDaTela still answers activation, phone and notice requests.
            if (pastaCapturas == null)
            {
                OuvirPedidoDeAtivacao();
                OuvirPedidoDoCelular();
                OuvirPedidoDeAviso();
            }

            // Initialisation waits for Loaded so that the visual tree exists first. The splash
            // screen is closed only after Inicializar finishes; with a capture folder the capture
            // tour runs next (EventosJanela.Carregou).
            var eventos = new EventosJanela { tela = this, pastaCapturas = pastaCapturas };
            // The handler object keeps this Tela and the capture folder, so Loaded and Closing can
            // reach them later.
            Janela.Loaded += eventos.Carregou;
            Janela.Closing += eventos.Fechando;
        }

        /// <summary>
        /// Calcula o tamanho e a posição da janela dentro da área útil da tela, sem mexer na janela.
        /// </summary>
        /// <remarks>
        /// Com a área útil vazia, devolve Esquerda e Topo como NaN.
        /// </remarks>
        internal static Caixa Ajustar(double largura, double altura, double minLargura,
            double minAltura, System.Windows.Rect util)
        {
            // Ajustar works on a Caixa copy of the inputs and returns the result; it never touches
            // a window.
            var c = new Caixa { Largura = largura, Altura = altura, MinLargura = minLargura, MinAltura = minAltura };

            if (util.Width <= 0 || util.Height <= 0)
            {
                c.Esquerda = double.NaN;
                c.Topo = double.NaN;
                return c;
            }

            // Folga de 24 px, sem descer de 600x400.
            var larguraMax = Math.Max(600, util.Width - 24);
            var alturaMax = Math.Max(400, util.Height - 24);

            // Minimums are capped before sizes are raised to them, so the later raise can never
            // push a size past the maximum. Example: a 1366x728 work area, a requested 1400x900
            // and minimums of 1000x700 give maximums of 1342x704. The minimums stay as they are,
            // and the size becomes 1342x704.
            if (c.MinLargura > larguraMax) c.MinLargura = larguraMax;
            if (c.MinAltura > alturaMax) c.MinAltura = alturaMax;
            if (c.Largura > larguraMax) c.Largura = larguraMax;
            if (c.Altura > alturaMax) c.Altura = alturaMax;
            if (c.Largura < c.MinLargura) c.Largura = c.MinLargura;
            if (c.Altura < c.MinAltura) c.Altura = c.MinAltura;

            // The box is centred, but never starts above or to the left of the work area. In the
            // example above, Esquerda = (1366-1342)/2 = 12 and Topo = 12. On a 500x300 area the
            // width floor of 600 gives (500-600)/2 = -50, which is clamped to 0, so the window
            // stays pinned to the left edge and runs off the right side.
            c.Esquerda = Math.Max(util.Left, util.Left + (util.Width - c.Largura) / 2);
            c.Topo = Math.Max(util.Top, util.Top + (util.Height - c.Altura) / 2);
            return c;
        }

        /// <summary>Aplica na janela o tamanho e a posição calculados por Ajustar.</summary>
        internal static void AjustarParaTela(Window j, System.Windows.Rect util)
        {
            // The window's current size and minimums are the starting point, so a size set in XAML
            // is kept whenever it already fits.
            var c = Ajustar(j.Width, j.Height, j.MinWidth, j.MinHeight, util);
            // A NaN Topo means the work area had no size. The window is then left exactly as it
            // was.
            if (double.IsNaN(c.Topo)) return;

            j.MinWidth = c.MinLargura;
            j.MinHeight = c.MinAltura;
            j.Width = c.Largura;
            j.Height = c.Altura;

            // Posição explícita, centralizada na área útil.
            j.WindowStartupLocation = WindowStartupLocation.Manual;
            // Setting WindowStartupLocation to Manual makes WPF honour these coordinates instead
            // of placing the window itself.
            j.Left = c.Esquerda;
            j.Top = c.Topo;
        }

        void CaberNaTela()
        {
            // Any failure while reading the work area or resizing is swallowed, which leaves the
            // window at its XAML size and default position.
            try
            {
                // WorkArea já desconta a barra de tarefas.
                var util = SystemParameters.WorkArea;

                // MAGO_TELA_TESTE simula outro tamanho de tela, no formato LARGURAxALTURA.
                var teste = (System.Environment.GetEnvironmentVariable("MAGO_TELA_TESTE") ?? "").Split('x');
                // A test value such as "1024x600" keeps the real work area's origin and replaces
                // only its width and height. Zero, negative or unparseable values are ignored.
                if (teste.Length == 2
                    && double.TryParse(teste[0], out var testeLargura)
                    && double.TryParse(teste[1], out var testeAltura)
                    && testeLargura > 0 && testeAltura > 0)
                    util = new System.Windows.Rect(util.Left, util.Top, testeLargura, testeAltura);

                // The window is sized here, from the constructor, before it is shown.
                AjustarParaTela(Janela, util);
            }
            catch { }
        }

        /// <summary>
        /// Wires the minimise, maximise and close buttons, and sets up the rights pill and the
        /// button that relaunches with elevation.
        /// </summary>
        void MontarBarraDeTitulo()
        {
            E<Button>("BtMinimizar").Click += (s, e) => Janela.WindowState = WindowState.Minimized;
            // Each click toggles between Maximized and Normal. A minimised window therefore goes
            // to Maximized.
            BtMaximizar.Click += (s, e) => Janela.WindowState = Janela.WindowState == WindowState.Maximized
                ? WindowState.Normal : WindowState.Maximized;
            E<Button>("BtFechar").Click += (s, e) => Janela.Close();

            // Maximizada, a janela passa um pouco da tela; a margem compensa.
            Janela.StateChanged += (s, e) =>
            {
                // StateChanged runs on every state change, so the margin and the glyph are
                // recomputed from the current state each time rather than flipped back and forth.
                var max = Janela.WindowState == WindowState.Maximized;
                Moldura.Margin = new Thickness(max ? 7 : 0);
                BtMaximizar.Content = max ? "\uE923" : "\uE922"; // restaurar : maximizar
            };

            // One colour is chosen once and shared by the dot, the text and the border: green with
            // administrator rights, yellow without. The background uses the matching light tone.
            var cor = admin ? Cores.Verde : Cores.Amarelo;
            PilulaPonto.Fill = cor;
            PilulaTexto.Text = admin ? "ADMINISTRADOR" : "MODO LEITURA";
            PilulaTexto.Foreground = cor;
            Pilula.BorderBrush = cor;
            Pilula.Background = admin ? Cores.VerdeFundo : Cores.AmareloFundo;

            // The elevate button is hidden when the app already has administrator rights. Its
            // click handler is attached either way.
            BtAdmin.Visibility = admin ? Visibility.Collapsed : Visibility.Visible;
            BtAdmin.Click += (s, e) => Programa.AbrirComoAdmin();
        }

        /// <summary>
        /// Turns Menu into the side navigation. Entries whose second element is empty become
        /// section labels; all other entries become selectable menu options.
        /// </summary>
        void MontarNavegacao()
        {
            var estiloBotao = (Style)Janela.FindResource("NavBotao");
            var estiloRotulo = (Style)Janela.FindResource("Rotulo");

            // Each Menu entry is read as a string pair: element 0 is the shown text and element 1
            // is stored in the option's Tag.
            foreach (var item in Menu)
            {
                // A section label gets no top margin when it is the first child, and 18 when it
                // follows other items, which separates the sections.
                if (item[1] == "")
                {
                    Navegacao.Children.Add(new TextBlock
                    {
                        Text = item[0], Style = estiloRotulo, Opacity = .5,
                        Margin = new Thickness(30, Navegacao.Children.Count == 0 ? 0 : 18, 0, 6),
                    });
                    continue;
                }

                var nome = item[0];
                // All options share the GroupName "menu", so checking one unchecks the one checked
                // before.
                var opcao = new RadioButton { Content = nome, Tag = item[1], Style = estiloBotao, GroupName = "menu" };
                if (nome == "Avançado") opcao.Foreground = Cores.Pincel("#FCA5A5");   // vermelho claro
                // nome is declared inside the loop, so each handler captures its own entry's text.
                // Pages are selected by this shown text.
                opcao.Checked += (s, e) => Mostrar(nome);
                Navegacao.Children.Add(opcao);
                // nav is keyed by the shown text. Two entries with the same text would leave only
                // the later RadioButton in the dictionary.
                nav[nome] = opcao;
            }
        }

        // ------------------------------------------------------------- ferramentas

        void MontarFerramentas()
        {
            // Fills PainelFerramentas with labelled groups of tool buttons. A titulo call followed
            // by a novoGrupo call starts each section, and Ferramenta adds buttons to the group
            // that is current at that moment.
            var rotulo = (Style)Janela.FindResource("Rotulo");

            // A section title gets a top margin of 0 when it is the panel's first child, and 14
            // otherwise.
            Action<string> titulo = t => PainelFerramentas.Children.Add(new TextBlock
            {
                Text = t, Style = rotulo, Margin = new Thickness(2, PainelFerramentas.Children.Count == 0 ? 0 : 14, 0, 10),
            });

            WrapPanel grupo = null;
            // grupo is captured by the lambdas, so each call swaps the target group. Buttons added
            // after a call land in the new WrapPanel, which sits below the title added just before
            // it.
            Action novoGrupo = () =>
            {
                grupo = new WrapPanel();
                PainelFerramentas.Children.Add(grupo);
            };

            // A group must exist before its first grupo.Children.Add, because grupo starts out
            // null.
            titulo("SEGURANÇA");
            novoGrupo();

            // Each tool passes a lambda that receives a value c from Ferramenta and forwards it to
            // the matching Ferramentas method.
            grupo.Children.Add(Ferramenta("\uE81C", "Ponto de restauração",
                "Cria um ponto para voltar o Windows se algo der errado.", true,
                c => Ferramentas.PontoDeRestauracao(c)));

            grupo.Children.Add(Ferramenta("\uE74E", "Backup do registro",
                "Exporta o registro inteiro para a pasta Documentos.", true,
                c => Ferramentas.BackupDoRegistro(c)));

            // This tool passes a null action and wires its own Click: the scan checks the licence
            // and admin rights first, then runs under the loading overlay.
            var procurar = Ferramenta("\uEA18", "Procurar vírus",
                "O antivírus do Windows atualiza a lista e varre o PC. De 5 a 15 minutos.", true, null);
            // Because the action is null, this Click handler is the only thing that starts the
            // scan.
            procurar.Click += ProcurarVirusClique;
            grupo.Children.Add(procurar);

            titulo("MEMÓRIA E SISTEMA");
            novoGrupo();

            grupo.Children.Add(Ferramenta("\uE950", "Limpar memória RAM", "Libera a memória em espera, o mesmo efeito do ISLC.", true,
                c => Ferramentas.LimparMemoria(c)));

            grupo.Children.Add(Ferramenta("\uE72C", "Reiniciar o Explorer", "Faz os ajustes visuais valerem sem sair da conta.", false,
                c => Ferramentas.ReiniciarExplorer(c)));

            var driver = Ferramenta("\uE896", "Driver da placa de vídeo", "Abre o site oficial do fabricante da sua placa.", false, null);
            // Clicking hands the address returned by SiteDoDriver to Process.Start, which opens it
            // outside the app.
            driver.Click += (s, e) => System.Diagnostics.Process.Start(Ferramentas.SiteDoDriver());
            grupo.Children.Add(driver);

            titulo("REPARO DO WINDOWS");
            novoGrupo();

            // The three repair tools share Ferramentas.Reparar and differ only in the mode string
            // they pass: "sfc", "dism" or "limpeza".
            grupo.Children.Add(Ferramenta("\uE90F", "Verificar arquivos (SFC)", "Procura e conserta arquivos do Windows. De 5 a 20 minutos.", true, c => Ferramentas.Reparar(c, "sfc")));
            grupo.Children.Add(Ferramenta("\uE90F", "Reparar imagem (DISM)", "Baixa da Microsoft o que estiver corrompido. Até 20 minutos.", true, c => Ferramentas.Reparar(c, "dism")));
            grupo.Children.Add(Ferramenta("\uE74D", "Limpar componentes antigos", "Apaga versões antigas de atualizações do Windows.", true, c => Ferramentas.Reparar(c, "limpeza")));

            titulo("DNS");
            novoGrupo();

            // Each DNS choice passes its server list, and releDns so the current DNS is read again
            // after it.
            grupo.Children.Add(Ferramenta("\uE774", "Cloudflare", "1.1.1.1 e 1.0.0.1, o mais rápido na maioria das redes.", true,
                c => Ferramentas.DefinirDns(new[] { "1.1.1.1", "1.0.0.1" }, "Cloudflare", c), releDns: true));
            grupo.Children.Add(Ferramenta("\uE774", "Google", "8.8.8.8 e 8.8.4.4.", true,
                c => Ferramentas.DefinirDns(new[] { "8.8.8.8", "8.8.4.4" }, "Google", c), releDns: true));
            // A null server list together with the name "automático" is how the automatic choice
            // is told apart from the fixed server pairs above.
            grupo.Children.Add(Ferramenta("\uE774", "Automático", "Volta a usar o DNS que o roteador entrega.", true,
                c => Ferramentas.DefinirDns(null, "automático", c), releDns: true));

            // The DNS label is stored in a field so that it can be updated later. Until then it
            // shows the placeholder "lendo...".
            lblDns = new TextBlock
            {
                Text = "DNS atual: lendo...", Foreground = Cores.Cinza, FontSize = 12.5,
                Margin = new Thickness(2, 0, 0, 10),
            };
            // The label is added straight to the panel, not to the DNS WrapPanel, so it sits on
            // its own line below the three DNS buttons.
            PainelFerramentas.Children.Add(lblDns);
        }
    }
}
