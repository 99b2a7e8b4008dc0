/*
 * Holds the state of the main window: read-only references to named elements of the WPF layout,
 * the view-model lists that feed its item lists, and boolean fields that record progress and
 * options for each area. E<T> resolves a layout element by name through Janela and throws when the
 * name cannot be resolved to the requested type, so Janela must already hold the loaded layout
 * before any lookup. The game-mode configuration is the only field here filled by a method call at
 * construction; the other initializers create empty lists, a dictionary or fixed defaults.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace CydaZo
{
    public partial class Tela
    {
        /// <summary>
        /// The Local\ prefix puts a named Windows kernel object in the current logon session's
        /// namespace, so a process in another session that uses the same name gets a separate
        /// object.
        /// </summary>
        const string NomePedidoAviso = @"Local\CydaZoPedidoAviso";

        /// <summary>
        /// Every E&lt;T&gt; lookup calls FindName on this window, so it must be non-null before E
        /// runs or the lookup fails with a NullReferenceException.
        /// </summary>
        public readonly Window Janela;
        private readonly string pastaCapturas;
        private readonly bool admin;
        private readonly List<AjusteVM> ajustes = new List<AjusteVM>();
        private readonly List<LimpezaVM> limpeza = new List<LimpezaVM>();
        /// <summary>
        /// Maps a string key to a navigation RadioButton; keys must be unique, since Dictionary
        /// rejects a duplicate key on Add.
        /// </summary>
        private readonly Dictionary<string, RadioButton> nav = new Dictionary<string, RadioButton>();
        private readonly List<string> ultimasLinhas = new List<string>();
        /// <summary>
        /// Starts at "inicio" before any navigation has changed it.
        /// </summary>
        private string categoriaAtual = "inicio";
        private bool ocupado;
        private DateTime carregandoDesde;

        // Elementos do cabeçalho, da navegação e do rodapé
        private readonly TextBlock Titulo, Subtitulo, ResumoCategoria, Contador, TotalLimpeza, HistoricoResumo, NavStatus, HeroTitulo, HeroTexto,
            GaugeNumero, StatAjustes, StatAjustesSub, StatLixo, StatLixoSub, StatMemoria, StatMemoriaSub,
            CarregandoTitulo, CarregandoPasso, CarregandoPct, CarregandoContagem, CarregandoLog, CarregandoMarca,
            DialogoTitulo, DialogoTexto, DialogoIcone, PilulaTexto;
        private readonly FrameworkElement PgInicio, PgAjustes, PgLimpeza, PgFerramentas, PgHistorico;
        private readonly Grid Paginas, Carregando, Dialogo;
        private readonly ItemsControl ListaAjustes, ListaLimpeza, ListaHistorico;
        private readonly StackPanel Navegacao, InfoSistema, PainelFerramentas;
        private readonly Border CarregandoBarra, NavBarra, StatMemoriaBarra, Pilula, Moldura;
        private readonly System.Windows.Shapes.Path GaugeArco, GaugeBrilho;
        private readonly System.Windows.Shapes.Ellipse PilulaPonto;
        private readonly CheckBox ChkSimulacao, ChkPonto;
        private readonly Button BtAplicar, BtReverter, DialogoSim, DialogoNao, BtTerminal, BtOtimizar, BtAdmin, BtMaximizar;
        private readonly TextBox Terminal;
        private readonly TranslateTransform PaginasDesloca;
        private TextBlock lblDns;
        private double gaugeAtual;

        // Licenciamento — tela de ativação
        private readonly Grid LicencaTela;
        private readonly Border LicMsgBox;
        private readonly TextBlock LicTitulo, LicTexto, LicMsg, LicRodape, LicComprarTexto;
        private readonly TextBox LicCampo;
        private readonly Button BtAtualizar, BtLicenca, LicAtivar, LicFechar, LicComprar, LicRemover;
        private EstadoLicenca licAtual;

        // Conteudo regular escondido por tras do desfoque enquanto a tela de ativacao esta
        // aberta.
        private readonly Grid Conteudo;
        /// <summary>
        /// Created with Radius 0, which leaves the content sharp; only a radius above zero gives a
        /// visible blur, so the same effect object can stay attached and just have its radius
        /// changed.
        /// </summary>
        private readonly System.Windows.Media.Effects.BlurEffect desfoque = new System.Windows.Media.Effects.BlurEffect { Radius = 0 };

        // Inicialização
        private readonly FrameworkElement PgInicializacao;

        private readonly ItemsControl ListaInicio;
        private readonly TextBlock ResumoInicio;
        private List<InicioVM> listaInicio = new List<InicioVM>();

        // Modo Jogo
        private readonly FrameworkElement PgModoJogo;

        private readonly ItemsControl ListaApps;
        private readonly TextBlock ResumoApps;
        private readonly TextBlock ModoJogoTitulo, ModoJogoTexto, ModoJogoBotaoTexto;
        private readonly Button BtModoJogo;
        private readonly FrameworkElement AcoesAjustes;
        private readonly CheckBox ChkJogoPlano, ChkJogoNotif, ChkJogoUpdate, ChkJogoFechar, ChkJogoMemoria, ChkJogoAntiTravada, ChkJogoAuto, ChkSemanal;
        private readonly TextBlock SemanalTexto;
        /// <summary>
        /// Set while code unticks ChkSemanal, so its handler does not take the change as a click.
        /// </summary>
        private bool mexendo;
        /// <summary>
        /// Filled by a field initializer, so ModoJogo.LerConfig() runs once for each Tela instance,
        /// before the constructor body; because the field is readonly, the reference cannot be
        /// swapped for a different configuration object afterwards.
        /// </summary>
        private readonly ConfigModoJogo cfgJogo = ModoJogo.LerConfig();
        private List<AppVM> listaApps = new List<AppVM>();

        // Monitor do PC
        private readonly FrameworkElement PgMonitor;

        private readonly TextBlock MonCpuPct, MonCpuTitulo, MonCpuSub;
        private readonly TextBlock MonRamPct, MonRamTitulo, MonRamSub;
        private readonly TextBlock MonGpuPct, MonGpuTitulo, MonGpuSub;
        private readonly TextBlock MonDiscoPct, MonDiscoTitulo, MonDiscoSub;
        private readonly TextBlock MonRedeDown, MonRedeUp, MonProcessos;
        private readonly System.Windows.Shapes.Path MonCpuArco, MonRamArco, MonGpuArco, MonDiscoArco;
        private readonly System.Windows.Shapes.Polyline MonLinhaCpu, MonLinhaGpu, MonLinhaRam;
        private readonly Grid MonGrafico, MonNucleos;
        private readonly StackPanel MonDiscos, MonTop;
        /// <summary>
        /// Declares three separate histories in one statement; each has its own List instance, so
        /// values added to one never appear in the others.
        /// </summary>
        private readonly List<double> histCpu = new List<double>(), histGpu = new List<double>(), histRam = new List<double>();
        private List<Border> barrasNucleos = new List<Border>();
        /// <summary>
        /// Each disk row keeps its two TextBlocks and two Borders together as one Tuple, read back
        /// as Item1 to Item4 in the declared order (TextBlock, TextBlock, Border, Border).
        /// </summary>
        private List<Tuple<TextBlock, TextBlock, Border, Border>> linhasDisco = new List<Tuple<TextBlock, TextBlock, Border, Border>>();
        private List<TextBlock[]> linhasTop = new List<TextBlock[]>();
        private Sensores sensores;
        private bool monitorLigado;
        private int monitorColunas;
        private int geracaoMonitor;
        private string cpuNome = "";

        // Disco
        private readonly FrameworkElement PgDisco;
        private readonly TextBlock DiscoResumo, DiscoAvisoAdmin;
        private readonly StackPanel PainelDiscos;
        private bool discosCarregados;

        // Inicialização em modo compacto
        private bool inicioCompacto;
        private bool inicioAjustado;

        // Atualizador de drivers
        private readonly FrameworkElement PgAtualizar, AtualVazio;
        private readonly ItemsControl ListaAtualizacoes;
        private readonly TextBlock AtualResumo, AtualVazioTexto;
        private List<AtualVM> listaAtual = new List<AtualVM>();
        private bool atualCarregado;

        // Drivers
        private List<DriverVM> listaDrivers = new List<DriverVM>();
        private bool internetMontada;
        private bool testandoInternet;
        private bool driversCarregados;

        // Desinstalar programas
        private readonly FrameworkElement PgDesinstalar;
        private readonly ItemsControl ListaProgramas;
        private readonly TextBlock ProgramasResumo, BuscaDica;
        private readonly TextBox BuscaProgramas;
        private List<DesinstVM> todosProgramas = new List<DesinstVM>();
        private string ordemProgramas = "nome";
        private bool programasCarregados;

        // Pastas deixadas por programas já removidos
        private bool sobrasCarregadas;
        private List<SobraVM> sobrasVm = new List<SobraVM>();
        private List<ItemQuarentena> sobrasQuarentena = new List<ItemQuarentena>();
        private bool sobrasMostrarDados;

        // Analisador de Disco
        private readonly FrameworkElement PgAnalisador;
        private readonly WrapPanel AnalisadorDiscos;
        private readonly TextBlock AnalisadorResumo, AnalisadorCaminho, AnalisadorPastaTotal, RotuloMaiores;
        private readonly ItemsControl ListaPastas, ListaMaiores;
        private readonly Button BtVoltarPasta, BtAbrirPastaAtual;
        private string discoEscolhido;
        private ResultadoAnalise analise;
        private NoPasta pastaAtual;

        // Relatório do serviço
        private readonly FrameworkElement PgRelatorio;
        private readonly TextBlock RelStatus, RelStatusTexto, RelAntes, RelUltimo;
        private readonly TextBox RelCliente, RelTelefone, RelObs;
        private readonly Button BtIniciarAtendimento, BtFinalizarAtendimento, BtCancelarAtendimento;
        private readonly ItemsControl RelLista;

        private readonly bool modoTeste; // marca uma versão de teste no título, sem abrir nenhuma tela

        // pedido para abrir o aplicativo numa página, feito antes da janela existir
        public static string PedidoAoAbrir;
        /// <summary>
        /// Readonly, so whatever value it has once construction finishes stays for the life of the
        /// instance.
        /// </summary>
        private readonly bool abrirAtivacaoAoIniciar;

        // Memória (pentes) lida do hardware
        private StackPanel pentesHw;
        private List<CheckupJogos.Memoria> pentesLidos;

        private bool atualizandoProtecao;

        // Novidades e atualização do aplicativo
        private Novidade novidade;
        private bool atualizando;
        private bool faixaDispensada;

        // Conferência periódica da licença
        private bool conferenciaLigada;
        private bool conferindoLicenca;
        private DateTime ultimaConferencia;

        /// <summary>
        /// These four fields are public and writable, so code outside Tela can read or change them
        /// at any time without going through a method.
        /// </summary>
        public int CheckupAchados;
        public string CheckupLimite;
        public int GrupoAberto;
        public JanelaPix UltimaJanelaPix;

        // Celular
        private System.Windows.Threading.DispatcherTimer relogioCelular;
        private string ultimaSituacaoCelular;
        private readonly bool abrirCelularAoIniciar;
        private InfoQr qrAtual;
        private long qrPedidoEm;
        private TextBlock tempoQr;

        /// <summary>
        /// Generic lookup for named elements: FindName searches Janela's name scope and the as-cast
        /// converts the result, which is why T is constrained to reference types. For example,
        /// E&lt;TextBlock&gt;("Titulo") returns the TextBlock named Titulo in the layout.
        /// </summary>
        private T E<T>(string nome) where T : class
        {
            T item = Janela.FindName(nome) as T;
            // The as-cast gives null both when no element has that name and when the element is
            // not a T, so both cases end here; if the element named Dialogo in the layout were a
            // Grid, E<TextBlock>("Dialogo") would throw with "Dialogo" in the message.
            if (item == null) throw new Exception("Elemento nao encontrado no layout: " + nome);
            return item;
        }
    }
}
