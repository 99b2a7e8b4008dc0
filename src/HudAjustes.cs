/*
 * Builds and runs a borderless, always-on-top settings window with a left-hand menu and one
 * visible page per section: HUD, fans, RGB lights when a lights source is given, general options
 * and support. Every option is drawn by small helpers such as Opcao, Marcar, Deslizar and the
 * colour dots, and each helper writes straight into the shared config objects and adds a repaint
 * action to the sincronizar list. A user change goes through Mudou, MudouVentoinha or MudouLuzes,
 * which apply the config and then run Sincronizar, so every control repaints from the config
 * instead of tracking its own state. One-second DispatcherTimers, started on Loaded and stopped on
 * Closed, refresh the fan and light status lines. The light timer rebuilds the whole light page
 * whenever the key from ChaveLuzes changes. The light page also holds a closure-driven wizard that
 * finds and counts LEDs part by part before saving the answers to the light controller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace CydaZo;

// HudAjustes.cs: a tela de ajustes do Mago Booster.
// Tema escuro com acento ciano: cantinhos redondos e texto claro.
public class HudAjustes
{
    /// <summary>
    /// Aviso sobre luzes que só obedecem ao controle remoto. Aparece na seção
    /// das luzes, quando elas são encontradas e quando nenhuma é achada.
    /// </summary>
    public const string AvisoControleRemoto =
        "Ventoinha ou fita com controle remoto não é ligada no PC: a caixinha dela "
        + "pega energia direto da fonte e só obedece ao controle. Nenhum programa "
        + "consegue mudar a cor dela.";

    /// <summary>
    /// The window is created in the constructor and never replaced, so Aberta, the Esc handler and
    /// every Loaded/Closed timer hook refer to this one instance.
    /// </summary>
    public readonly Window Janela;
    /// <summary>
    /// Set once in the constructor to the ✕ button in the header row, so outside code can reach the
    /// element that closes the window.
    /// </summary>
    public FrameworkElement BotaoFechar;
    /// <summary>
    /// HUD settings object that the HUD-page controls change in place; the aplicar callback is run
    /// after every such change through Mudou.
    /// </summary>
    private readonly HudConfig cfg;
    /// <summary>
    /// Callback run first in Mudou, after a HUD setting has been written to cfg and before the
    /// controls are repainted.
    /// </summary>
    private readonly System.Action aplicar;
    /// <summary>
    /// Returns the FPS reader state that AtualizarAviso turns into text: "admin" and "ok" have
    /// their own messages, any other non-empty text is shown as an error, and an empty result means
    /// measuring has not started yet.
    /// </summary>
    private readonly System.Func<string> estadoFps;
    /// <summary>
    /// Notice line on the General page written from two places: the autostart checkbox puts the
    /// result of Ligar or Desligar here, and AtualizarAviso later replaces it with the FPS status
    /// whenever Mudou runs.
    /// </summary>
    private readonly TextBlock aviso;

    // Ventoinha
    private readonly ControleVentoinha ventoinha;
    /// <summary>
    /// Status line returned by MontarVentoinha for the graphics card fan; it stays null when that
    /// fan cannot be controlled or the key is not active, and TextoVentoinha then returns null.
    /// </summary>
    private TextBlock ventEstado;
    /// <summary>
    /// Estado da ventoinha do processador (na placa-mãe). Só existe quando ela
    /// é mostrada na tela.
    /// </summary>
    private TextBlock ventEstadoCpu;
    /// <summary>
    /// Processor fan controller; when both it and situacaoCpu are null, the fan page shows no
    /// processor block.
    /// </summary>
    private readonly ControleVentoinha ventoinhaCpu;
    /// <summary>
    /// Returns a raw status word for the processor fan, which TextoSituacaoCpu turns into a
    /// sentence when the controller is missing.
    /// </summary>
    private readonly System.Func<string> situacaoCpu;

    // Luzes RGB
    private readonly LuzesNaTela luzesTela;
    /// <summary>
    /// Container for the whole light page; MontarLuzes clears it and fills it again whenever the
    /// light state key changes.
    /// </summary>
    private StackPanel luzPainel;
    /// <summary>
    /// Key from ChaveLuzes saved at the last rebuild; the one-second light timer compares a fresh
    /// key with it to decide between a full rebuild and a status refresh.
    /// </summary>
    private string luzMontada;
    /// <summary>
    /// Light status line; MontarLuzes sets it to null at the start of every rebuild and only
    /// recreates it in the "ok" branch, so AtualizarLuzes does nothing on the other pages.
    /// </summary>
    private TextBlock luzEstado;
    /// <summary>
    /// One-second timer that polls the light state while the window is loaded; it is only created
    /// when a lights source was passed to the constructor.
    /// </summary>
    private DispatcherTimer luzRelogio;
    /// <summary>
    /// Tells whether the paid key is active; the constructor replaces null with a function that
    /// always returns true, so fan and light controls are unlocked when no check is given.
    /// </summary>
    private readonly System.Func<bool> pago;
    /// <summary>
    /// Optional key-activation action; Bloqueio only shows its "Ativar chave" button when this is
    /// not null.
    /// </summary>
    private readonly System.Action ativar;
    /// <summary>
    /// Checked right before a fan or light change is applied; when it returns false the change is
    /// left in the config but not sent and nothing is repainted.
    /// </summary>
    private readonly System.Func<bool> conferirAgora;
    /// <summary>
    /// Repaint actions added by every option helper and by several pages; Sincronizar runs them in
    /// the order they were added, so all controls reflect the current config after any change.
    /// </summary>
    private readonly List<System.Action> sincronizar = new List<System.Action>();

    // cores das luzes: código e nome
    internal static readonly string[,] CoresLuz = {
        { "#FF0000", "Vermelho" }, { "#FF6A00", "Laranja" }, { "#FFD000", "Amarelo" }, { "#00FF3C", "Verde" },
        { "#00E5FF", "Ciano" }, { "#0040FF", "Azul" }, { "#9B30FF", "Roxo" }, { "#FF2EB8", "Rosa" }, { "#FFFFFF", "Branco" }
    };

    /// <summary>
    /// Font fallback list for the window: the second family is used when the first is not
    /// installed.
    /// </summary>
    private static readonly FontFamily Familia = new FontFamily("Bahnschrift, Segoe UI");

    /// <summary>
    /// Labels for the 3×3 position grid in row order, indexed 0 to 8 like HudConfig.Posicoes; entry
    /// 4 is empty and is only read for cells whose position code is not empty.
    /// </summary>
    private static readonly string[] NomesPosicao = { "Topo esq.", "Topo centro", "Topo dir.", "Meio esq.", "", "Meio dir.", "Base esq.", "Base centro", "Base dir." };
    /// <summary>
    /// Names shown for HudConfig.Layouts by index; the layout loop runs up to
    /// HudConfig.Layouts.Length, so this array needs at least that many entries.
    /// </summary>
    private static readonly string[] NomesLayout = { "Horizontal", "Vertical", "Uma linha", "Empilhado" };

    // cores dos números do HUD
    private static readonly string[,] ListaCores = {
        { "#22D3EE", "Ciano" }, { "#25D366", "Verde" }, { "#FFFFFF", "Branco" }, { "#FBBF24", "Amarelo" },
        { "#FF8A00", "Laranja" }, { "#F43F5E", "Vermelho" }, { "#A78BFA", "Roxo" }
    };

    /// <summary>
    /// Left column that NovaSecao fills with one clickable item per section, in creation order.
    /// </summary>
    private StackPanel menu;
    /// <summary>
    /// Right-hand scroll area; its content is the pilha grid that holds all section pages, and
    /// MostrarSecao scrolls it to the top on every page change.
    /// </summary>
    private ScrollViewer rolagem;

    /// <summary>
    /// Wording for the graphics card fan; Titulo is set, so MontarVentoinha adds its own section
    /// header.
    /// </summary>
    private static readonly TextosVentoinha TextosGpu = new TextosVentoinha
    {
        Titulo = "VENTOINHA DA PLACA DE VÍDEO",
        SemControle = "Controle de ventoinha disponível para placas NVIDIA.",
        BloqueioExplica = "Com a chave ativa, você escolhe a velocidade. Sem chave, ela fica no automático, do jeito que o driver decide.",
        Auto = "Automático (o driver decide)",
        NotaAuto = "O driver da placa escolhe a velocidade sozinho, como vem de fábrica.",
        Decide = "O driver decide a velocidade.",
        Termo = "placa",
        Quente = "Placa quente"
    };

    /// <summary>
    /// Wording for the processor fan; Titulo is null because the constructor adds this header
    /// itself with a larger top margin.
    /// </summary>
    private static readonly TextosVentoinha TextosCpu = new TextosVentoinha
    {
        Titulo = null,
        SemControle = "Não deu para controlar a ventoinha do processador.",
        BloqueioExplica = "Com a chave ativa, você escolhe a velocidade do cooler. Sem chave, ele fica no automático, do jeito que a placa-mãe decide.",
        Auto = "Automático (placa-mãe)",
        NotaAuto = "A placa-mãe escolhe a velocidade sozinha, como vem de fábrica.",
        Decide = "A placa-mãe decide a velocidade.",
        Termo = "processador",
        Quente = "Processador quente"
    };

    /// <summary>
    /// One parsed slider template per thread, built on first use by ModeloBarraDeCor and then
    /// shared by every colour and tone slider made on that thread.
    /// </summary>
    [ThreadStatic]
    private static ControlTemplate modeloBarraDeCor;

    /// <summary>
    /// Maps a section id such as "hud" or "luzes" to its page; MostrarSecao looks ids up here and
    /// ignores any id it does not find.
    /// </summary>
    private readonly Dictionary<string, StackPanel> secoes = new Dictionary<string, StackPanel>();
    /// <summary>
    /// Repaint actions for the menu items only, kept apart from sincronizar and run by MostrarSecao
    /// so the highlight follows the open page.
    /// </summary>
    private readonly List<System.Action> pintarMenu = new List<System.Action>();
    /// <summary>
    /// All section pages sit in the same cell of this grid; only one is Visible at a time, the rest
    /// are Collapsed.
    /// </summary>
    private readonly Grid pilha = new Grid();

    /// <summary>
    /// True while the window is shown; it reads IsVisible, so it becomes false after Close or Hide.
    /// </summary>
    public bool Aberta { get { return Janela.IsVisible; } }
    /// <summary>
    /// Id of the visible page; it is null until the first NovaSecao call, which opens the first
    /// page created.
    /// </summary>
    public string SecaoAberta { get; private set; }

    /// <summary>
    /// Creates a hidden page, registers it under its id and adds a menu item for it. It must run
    /// after menu and rolagem exist, which the constructor sets up before the first call. Only the
    /// first page created becomes visible.
    /// </summary>
    private StackPanel NovaSecao(string id, string nome, string icone)
    {
        var s = new StackPanel { Visibility = Visibility.Collapsed };
        secoes[id] = s;
        pilha.Children.Add(s);
        // The pages grid is put into the scroll area only once; later calls find it already there
        // and skip the assignment.
        if (!ReferenceEquals(rolagem.Content, pilha)) rolagem.Content = pilha;

        // Item do menu: ícone, nome e uma barrinha ciano na esquerda quando aberta.
        var item = new Grid { Height = 40, Margin = new Thickness(0, 1, 0, 1), Background = Brushes.Transparent, Cursor = System.Windows.Input.Cursors.Hand };
        // Highlight behind the menu item, a cyan-to-transparent gradient that starts fully
        // transparent.
        var fundo = new Border { CornerRadius = new CornerRadius(10), Opacity = 0, Background = new LinearGradientBrush(Color.FromArgb(0x33, 0x22, 0xD3, 0xEE), Color.FromArgb(0x00, 0xA8, 0x55, 0xF7), 0) };
        // Thin glowing bar on the left edge, shown only for the open page.
        var barra = new Border { Width = 3, CornerRadius = new CornerRadius(2), HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 10, 0, 10), Background = B("#22D3EE"), Opacity = 0, Effect = new System.Windows.Media.Effects.DropShadowEffect { Color = (Color)ColorConverter.ConvertFromString("#22D3EE"), BlurRadius = 14, ShadowDepth = 0 } };
        var linha = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(16, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        var ic = new TextBlock { Text = icone, FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"), FontSize = 16, Width = 30, VerticalAlignment = VerticalAlignment.Center };
        var tx = new TextBlock { Text = nome, FontSize = 14, VerticalAlignment = VerticalAlignment.Center };
        linha.Children.Add(ic); linha.Children.Add(tx);
        item.Children.Add(fundo); item.Children.Add(barra); item.Children.Add(linha);

        // Repaints this item: the open page gets full background, cyan icon and semibold white
        // text; a hovered item that is not open gets 0.45 background and lighter text; otherwise
        // the background is hidden.
        System.Action pintar = delegate
        {
            bool ativo = SecaoAberta == id;
            fundo.Opacity = ativo ? 1 : (item.IsMouseOver ? 0.45 : 0);
            barra.Opacity = ativo ? 1 : 0;
            ic.Foreground = ativo ? B("#22D3EE") : B("#8B93A7");
            tx.Foreground = ativo ? Brushes.White : (item.IsMouseOver ? B("#E8ECF6") : B("#8B93A7"));
            tx.FontWeight = ativo ? FontWeights.SemiBold : FontWeights.Normal;
        };
        pintarMenu.Add(pintar);
        // Hover enter and leave only repaint this item, since hover affects no other item.
        item.MouseEnter += delegate { pintar(); };
        item.MouseLeave += delegate { pintar(); };
        // The page switches on mouse button release, and MostrarSecao repaints every menu item.
        item.MouseLeftButtonUp += delegate { MostrarSecao(id); };
        // Gives screen readers a name for the item, because it is a Grid with no text of its own.
        System.Windows.Automation.AutomationProperties.SetName(item, "Seção " + nome);
        menu.Children.Add(item);

        // Only the first call finds SecaoAberta null, so the HUD page, created first in the
        // constructor, is the one open when the window appears.
        if (SecaoAberta == null) MostrarSecao(id);
        return s;
    }

    /// <summary>Troca a pagina e leva a rolagem para o topo.</summary>
    public void MostrarSecao(string id)
    {
        StackPanel s;
        // An unknown id leaves everything unchanged; for example, the support panel's "contar"
        // action asks for "luzes", which does not exist when the constructor got no lights source.
        if (!secoes.TryGetValue(id, out s)) return;
        SecaoAberta = id;
        // Shows the chosen page and collapses all others, so the shared grid only measures the
        // visible page.
        foreach (var kv in secoes) kv.Value.Visibility = kv.Key == id ? Visibility.Visible : Visibility.Collapsed;
        // A new page always starts at the top instead of keeping the previous page's scroll
        // offset.
        rolagem.ScrollToTop();
        foreach (var p in pintarMenu) p();
    }

    /// <summary>A seção aberta agora.</summary>
    public FrameworkElement ConteudoParaFoto { get { return secoes[SecaoAberta]; } }

    /// <summary>Cor a partir do código hex, como no restante do HUD.</summary>
    private static SolidColorBrush B(string hex)
    {
        // Converts a hex text into a brush with a new BrushConverter each call; eight-digit codes
        // carry alpha first, so "#5522D3EE" is a partly transparent cyan.
        return (SolidColorBrush)new System.Windows.Media.BrushConverter().ConvertFromString(hex);
    }

    /// <summary>
    /// Every parameter after estadoFps is optional: without a fan controller the fan page shows a
    /// reason instead of controls, without a lights source no light page is made, and without pago
    /// or conferirAgora everything counts as unlocked.
    /// </summary>
    public HudAjustes(HudConfig cfg, System.Action aplicar, System.Func<string> estadoFps, ControleVentoinha ventoinha = null, LuzesNaTela luzes = null, System.Func<bool> pago = null, System.Action ativar = null, System.Func<bool> conferirAgora = null, ControleVentoinha ventoinhaCpu = null, System.Func<string> situacaoCpu = null)
    {
        this.ventoinhaCpu = ventoinhaCpu;
        this.situacaoCpu = situacaoCpu;
        // Fallback chain: an explicit conferirAgora wins, otherwise the paid check is reused, and
        // with neither given every change is allowed.
        this.conferirAgora = conferirAgora ?? pago ?? (() => true);
        luzesTela = luzes;
        this.pago = pago ?? (() => true);
        this.ativar = ativar;
        this.cfg = cfg;
        this.aplicar = aplicar;
        this.estadoFps = estadoFps;
        this.ventoinha = ventoinha;

        Janela = new Window
        {
            Title = "Ajustes do HUD",
            Width = 860,
            Height = Math.Min(780, SystemParameters.WorkArea.Height - 60),
            WindowStyle = WindowStyle.None,
            AllowsTransparency = true,
            Background = Brushes.Transparent,
            Topmost = true,
            ResizeMode = ResizeMode.NoResize,
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
            FontFamily = Familia,
            Foreground = Brushes.White
        };
        // The icon is read from an embedded resource; any failure, including a missing resource
        // stream, is caught and the window keeps its default icon.
        try
        {
            using (var ico = typeof(HudAjustes).Assembly.GetManifestResourceStream("icone.ico"))
                Janela.Icon = BitmapFrame.Create(ico, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
        }
        catch { }
        FadeRolagem.Ligar(Janela);
        // Esc closes the window from anywhere in it, matching the hint text in the header.
        Janela.KeyDown += (o, e) => { if (e.Key == Key.Escape) Janela.Close(); };

        // Outer rounded frame; its 14-pixel margin leaves room inside the transparent window for
        // the drop shadow to show.
        var moldura = new Border { Background = B("#F50B1120"), BorderBrush = B("#5522D3EE"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(16), Padding = new Thickness(26, 18, 26, 22), Margin = new Thickness(14), Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 24, ShadowDepth = 0, Opacity = 0.6, Color = Colors.Black } };
        var raiz = new Grid();
        // Row 0 holds the header with titles and the ✕ button, and row 1 holds the menu and page
        // area.
        raiz.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        raiz.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        var corpo = new Grid { Margin = new Thickness(0, 14, 0, 0) };
        // The menu column is fixed at 176 pixels and the pages take the rest of the width.
        corpo.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(176) });
        corpo.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Grid.SetRow(corpo, 1);
        raiz.Children.Add(corpo);
        menu = new StackPanel { Margin = new Thickness(0, 0, 18, 0) };
        corpo.Children.Add(menu);
        rolagem = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Padding = new Thickness(0, 0, 10, 0) };
        Grid.SetColumn(rolagem, 1);
        corpo.Children.Add(rolagem);
        moldura.Child = raiz;
        Janela.Content = moldura;

        // HUD
        var secao = NovaSecao("hud", "HUD", "\uE7F4");
        var topo = new Grid { Background = Brushes.Transparent };
        topo.ColumnDefinitions.Add(new ColumnDefinition());
        topo.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var titulos = new StackPanel();
        titulos.Children.Add(new TextBlock { Text = "HUD DO MAGO BOOSTER", FontSize = 20, FontWeight = FontWeights.Bold });
        titulos.Children.Add(new TextBlock { Text = "Alt+M abre e fecha esta tela   ·   Alt+H mostra ou esconde o HUD   ·   Esc fecha", FontSize = 12.5, Foreground = B("#8B93A7"), Margin = new Thickness(0, 2, 0, 0) });
        topo.Children.Add(titulos);
        // The close button reuses Opcao only for its look: its active test is always false and its
        // click action is empty.
        var fechar = Opcao("✕", () => false, delegate { });
        fechar.Width = 38;
        fechar.ToolTip = "Fechar (Esc ou Alt+M)";
        // Closing happens on button down with Handled set, so the event does not bubble up to the
        // header's drag handler below.
        fechar.MouseLeftButtonDown += (o, e) => { e.Handled = true; Janela.Close(); };
        AutomationProperties.SetName(fechar, "Fechar");
        BotaoFechar = fechar;
        Grid.SetColumn(fechar, 1);
        topo.Children.Add(fechar);
        // Pressing anywhere else in the header drags the frameless window.
        topo.MouseLeftButtonDown += delegate
        {
            // DragMove throws when the left button is no longer pressed; that exception is
            // swallowed.
            try { Janela.DragMove(); } catch { }
        };
        raiz.Children.Add(topo);

        // Width 0 lets the row size itself, and Marcar then caps the label at 560 pixels.
        secao.Children.Add(Marcar("Mostrar o HUD na tela", () => cfg.Visivel, v => { cfg.Visivel = v; Mudou(); }, 0));
        secao.Children.Add(Secao("O QUE APARECE"));
        var itens = new WrapPanel();
        foreach (HudItem h in HudConfig.Catalogo)
        {
            HudItem item = h;
            // Each checkbox captures its own catalog item, so the click adds or removes the right
            // id.
            itens.Children.Add(Marcar(item.Nome, () => cfg.Itens.Contains(item.Id), v =>
            {
                // Checking adds the id only if it is missing, so repeated clicks never leave
                // duplicates in cfg.Itens.
                if (v && !cfg.Itens.Contains(item.Id)) cfg.Itens.Add(item.Id);
                if (!v) cfg.Itens.Remove(item.Id);
                Mudou();
            }, 206));
        }
        secao.Children.Add(itens);

        var lado = new Grid();
        lado.ColumnDefinitions.Add(new ColumnDefinition());
        lado.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(24) });
        lado.ColumnDefinitions.Add(new ColumnDefinition());
        var posicao = new StackPanel();
        posicao.Children.Add(Secao("POSIÇÃO NA TELA"));
        var grade = new UniformGrid { Columns = 3, Rows = 3 };
        // Nine cells fill the 3×3 grid in row order; a cell whose position code is empty gets a
        // grey placeholder labelled "tela" that cannot be clicked.
        for (int p = 0; p < 9; p++)
        {
            // The code is copied into a variable declared inside the loop because the for variable
            // p is one variable shared by all iterations; a closure capturing p would see 9 after
            // the loop ends.
            string cod = HudConfig.Posicoes[p];
            if (cod == "")
            {
                grade.Children.Add(new Border
                {
                    Margin = new Thickness(3),
                    CornerRadius = new CornerRadius(8),
                    Background = B("#08FFFFFF"),
                    Child = new TextBlock { Text = "tela", FontSize = 11, Foreground = B("#4B5873"), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
                });
            }
            else
            {
                grade.Children.Add(Opcao(NomesPosicao[p], () => cfg.Posicao == cod, delegate { cfg.Posicao = cod; Mudou(); }));
            }
        }
        posicao.Children.Add(grade);
        lado.Children.Add(posicao);
        var layout = new StackPanel();
        layout.Children.Add(Secao("LAYOUT"));
        var layouts = new UniformGrid { Columns = 2 };
        // Same per-iteration copy as the position grid, so each layout button stores its own code.
        for (int w = 0; w < HudConfig.Layouts.Length; w++)
        {
            string cod = HudConfig.Layouts[w];
            layouts.Children.Add(Opcao(NomesLayout[w], () => cfg.Layout == cod, delegate { cfg.Layout = cod; Mudou(); }));
        }
        layout.Children.Add(layouts);
        Grid.SetColumn(layout, 2);
        lado.Children.Add(layout);
        secao.Children.Add(lado);

        secao.Children.Add(Secao("TAMANHO DA FONTE"));
        // Font size slider from 10 to 32 pixels in steps of 1, written straight into cfg.Fonte.
        secao.Children.Add(Deslizar(10, 32, 1, () => cfg.Fonte, v => { cfg.Fonte = v; Mudou(); }, v => v.ToString("0") + " px"));
        secao.Children.Add(Secao("COR DOS NÚMEROS"));
        var cores = new WrapPanel();
        for (int y = 0; y < ListaCores.GetLength(0); y++) cores.Children.Add(CorBola(ListaCores[y, 0], ListaCores[y, 1]));
        secao.Children.Add(cores);
        secao.Children.Add(Secao("FUNDO ATRÁS DOS NÚMEROS"));
        // cfg.Fundo is kept as a 0 to 1 fraction while the slider shows 0 to 90 percent in steps
        // of 5; 0.35 appears as 35, and moving the slider to 50 stores 0.5.
        secao.Children.Add(Deslizar(0, 90, 5, () => Math.Round(cfg.Fundo * 100), v => { cfg.Fundo = v / 100; Mudou(); }, v => v.ToString("0") + "%"));

        // Ventoinha
        secao = NovaSecao("ventoinha", "Ventoinha", "\uE9CA");
        // The graphics card fan status line is saved so the fan timer and TextoVentoinha can read
        // it; it is null when the fan is not controllable or locked.
        ventEstado = MontarVentoinha(secao, ventoinha, TextosGpu, null);
        // The processor block is added when either its controller or its status source exists, so
        // a missing controller can still explain why through situacaoCpu.
        if (ventoinhaCpu != null || situacaoCpu != null)
        {
            var tituloCpu = Secao("VENTOINHA DO PROCESSADOR (PLACA-MÃE)");
            tituloCpu.Margin = new Thickness(0, 26, 0, 8);
            secao.Children.Add(tituloCpu);
            ventEstadoCpu = MontarVentoinha(secao, ventoinhaCpu, TextosCpu, situacaoCpu);
        }

        // Luzes RGB
        if (luzes != null)
        {
            secao = NovaSecao("luzes", "Luzes RGB", "\uE790");
            secao.Children.Add(Secao("LUZES RGB DA MEMÓRIA E DA PLACA-MÃE"));
            luzPainel = new StackPanel();
            secao.Children.Add(luzPainel);
            MontarLuzes();
            // Every second, a changed light key rebuilds the page through MontarLuzes and skips
            // the status refresh; otherwise only the status line is updated.
            luzRelogio = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            luzRelogio.Tick += delegate
            {
                if (ChaveLuzes() != luzMontada)
                {
                    MontarLuzes();
                    return;
                }
                AtualizarLuzes();
            };
            // The timer runs only while the window is loaded and stops when it closes, so a closed
            // window stops polling the lights.
            Janela.Loaded += delegate { luzRelogio.Start(); };
            Janela.Closed += delegate { luzRelogio.Stop(); };
        }

        // Geral
        secao = NovaSecao("geral", "Geral", "\uE713");
        secao.Children.Add(Secao("PING PARA"));
        var ping = new TextBox { Text = cfg.PingHost, Width = 220, HorizontalAlignment = HorizontalAlignment.Left, Background = B("#14FFFFFF"), Foreground = Brushes.White, BorderBrush = B("#33FFFFFF"), CaretBrush = B("#22D3EE"), Padding = new Thickness(8, 5, 8, 5), FontSize = 14 };
        // Saves the ping host only when the trimmed text has 1 to 99 characters, no inner space
        // and differs from the current value; surrounding spaces are dropped, and text that fails
        // the test is left in the box without being stored.
        System.Action gravarPing = delegate
        {
            string host = ping.Text.Trim();
            if (host.Length > 0 && host.Length < 100 && !host.Contains(" ") && host != cfg.PingHost)
            {
                cfg.PingHost = host;
                Mudou();
            }
        };
        // The host is checked both when the box loses focus and when Enter is pressed.
        ping.LostFocus += delegate { gravarPing(); };
        ping.KeyDown += (o, e) => { if (e.Key == Key.Return) gravarPing(); };
        var linhaPing = new StackPanel { Orientation = Orientation.Horizontal };
        linhaPing.Children.Add(ping);
        linhaPing.Children.Add(new TextBlock { Text = "servidor que o ping mede (ex.: 1.1.1.1 ou o do seu jogo)", Foreground = B("#8B93A7"), FontSize = 12.5, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0) });
        secao.Children.Add(linhaPing);
        secao.Children.Add(Secao("INICIAR COM O WINDOWS"));
        // Created before the autostart checkbox because that checkbox's click handler and
        // AtualizarAviso both write to it.
        aviso = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 13, Margin = new Thickness(0, 16, 0, 0) };
        // InicioAutomatico.Ligado is passed as a method group, so the checkbox reads the real
        // autostart state each time it repaints.
        secao.Children.Add(Marcar("Abrir o Mago Booster perto do relógio quando o Windows ligar", InicioAutomatico.Ligado, v =>
        {
            // Records that the user has made a choice before switching autostart on or off.
            InicioAutomatico.MarcarDecidido();
            // The text returned by Ligar or Desligar is shown to the user as the result.
            aviso.Text = v ? InicioAutomatico.Ligar() : InicioAutomatico.Desligar();
            aviso.Foreground = B("#C0C6D4");
            // Sincronizar repaints the checkbox from InicioAutomatico.Ligado; Mudou is not used
            // here because this option is not part of the HUD config.
            Sincronizar();
        }, 0));
        secao.Children.Add(aviso);
        // Fills the notice with the FPS state once when the window is built.
        AtualizarAviso();

        // Suporte
        secao = NovaSecao("suporte", "Suporte", "");
        secao.Children.Add(Secao("PRECISA DE AJUDA?"));
        secao.Children.Add(PainelSuporte());
    }

    /// <summary>
    /// Builds the support page: an automatic check of the PC at the top, three numbered steps, a
    /// green button that writes the report to disk and copies it, and follow-up buttons shown only
    /// after a report was saved.
    /// </summary>
    private FrameworkElement PainelSuporte()
    {
        var painel = new StackPanel();
        Licenciamento.Estado licenca = null;
        // A failing license lookup leaves licenca null, which is then passed as is to ComQuemFalar
        // to pick whom to contact.
        try { licenca = Licenciamento.Atual(); } catch { }
        string quem = RelatorioSuporte.ComQuemFalar(licenca);

        var diag = new StackPanel { Margin = new Thickness(0, 0, 0, 14) };
        painel.Children.Add(diag);

        // Declared as null first so the delegate can call itself, from the "Conferir de novo"
        // button and from the four-second timer after an action.
        System.Action conferir = null;
        // Async delegate: it shows a "checking" line, runs the collection and diagnosis on a pool
        // thread, and then, back on the UI thread after await, replaces the content of diag with
        // the findings.
        conferir = async delegate
        {
            diag.Children.Clear();
            diag.Children.Add(Nota("Conferindo o seu PC...", "#8B93A7", 12.5));
            LuzesNaTela tela = luzesTela;
            List<DiagnosticoSuporte.Achado> achados;
            try
            {
                // The background task reads the local copy tela, while the UI thread stays free
                // during collection.
                achados = await Task.Run(() => DiagnosticoSuporte.Diagnosticar(DiagnosticoSuporte.Coletar(tela)));
            }
            catch
            {
                // A diagnosis that throws gives an empty list, so the panel shows the same green
                // result as when nothing was found.
                achados = new List<DiagnosticoSuporte.Achado>();
            }
            diag.Children.Clear();
            if (achados.Count == 0)
            {
                var ok = new Border { CornerRadius = new CornerRadius(12), Padding = new Thickness(16, 12, 16, 12), Background = B("#1434D399"), BorderBrush = B("#5534D399"), BorderThickness = new Thickness(1) };
                var okTextos = new StackPanel();
                okTextos.Children.Add(new TextBlock { Text = "✓ Não achamos nenhum problema nas luzes", FontSize = 14.5, FontWeight = FontWeights.SemiBold, Foreground = B("#34D399") });
                okTextos.Children.Add(new TextBlock { Text = "Se ainda precisar de ajuda, mande o relatório para o suporte aqui embaixo.", FontSize = 12.5, Foreground = B("#C0C6D4"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) });
                ok.Child = okTextos;
                diag.Children.Add(ok);
            }
            else
            {
                // Counts one finding with the singular wording and more with the count in the
                // text, for example "3 COISAS".
                diag.Children.Add(new TextBlock { Text = achados.Count == 1 ? "O MAGO ACHOU 1 COISA PARA ARRUMAR" : "O MAGO ACHOU " + achados.Count + " COISAS PARA ARRUMAR", FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = B("#FBBF24"), Margin = new Thickness(0, 0, 0, 8) });
                foreach (DiagnosticoSuporte.Achado achado in achados)
                {
                    var cartao = new Border { CornerRadius = new CornerRadius(12), Padding = new Thickness(16, 12, 16, 12), Margin = new Thickness(0, 0, 0, 8), Background = B("#14FBBF24"), BorderBrush = B("#55FBBF24"), BorderThickness = new Thickness(1) };
                    var textos = new StackPanel();
                    textos.Children.Add(new TextBlock { Text = "⚠ " + achado.Titulo, FontSize = 14.5, FontWeight = FontWeights.SemiBold, Foreground = Brushes.White, TextWrapping = TextWrapping.Wrap });
                    textos.Children.Add(new TextBlock { Text = achado.Detalhe, FontSize = 13, Foreground = B("#C0C6D4"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) });
                    // A finding with an empty button text gets no action button.
                    if (achado.Botao.Length > 0)
                    {
                        // The action buttons use a constant true active test, so they are always
                        // drawn in the highlighted style.
                        var acao = (Border)Opcao(achado.Botao, () => true, delegate
                        {
                            // "instalar" and "fechar-conflito" call the lights source only when
                            // that handler exists; a missing handler skips the call but still
                            // schedules the recheck.
                            if (achado.Acao == "instalar" && luzesTela != null && luzesTela.Instalar != null)
                                luzesTela.Instalar();
                            else if (achado.Acao == "fechar-conflito" && luzesTela != null && luzesTela.FecharConflito != null)
                                luzesTela.FecharConflito();
                            else if (achado.Acao == "contar")
                            {
                                // "contar" only opens the light page and returns before the
                                // recheck timer is set up.
                                MostrarSecao("luzes");
                                return;
                            }
                            // One-shot timer: it stops itself on the first tick and then runs the
                            // check again, four seconds after the action.
                            var depoisDe = new DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };
                            depoisDe.Tick += delegate
                            {
                                depoisDe.Stop();
                                conferir();
                            };
                            depoisDe.Start();
                        });
                        acao.HorizontalAlignment = HorizontalAlignment.Left;
                        acao.Padding = new Thickness(16, 8, 16, 8);
                        acao.Margin = new Thickness(0, 10, 0, 0);
                        textos.Children.Add(acao);
                    }
                    cartao.Child = textos;
                    diag.Children.Add(cartao);
                }
            }
            // The recheck button is rebuilt at the end of every run, after the findings.
            var deNovo = (Border)Opcao("Conferir de novo", () => false, delegate { conferir(); });
            deNovo.HorizontalAlignment = HorizontalAlignment.Left;
            deNovo.Padding = new Thickness(14, 6, 14, 6);
            diag.Children.Add(deNovo);
        };
        // The check runs again whenever the panel becomes visible, so each visit to the support
        // page starts a fresh diagnosis.
        painel.IsVisibleChanged += (o, e) => { if ((bool)e.NewValue) conferir(); };

        var fundoPassos = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(1, 1) };
        fundoPassos.GradientStops.Add(new GradientStop(B("#2622D3EE").Color, 0));
        fundoPassos.GradientStops.Add(new GradientStop(B("#268B5CF6").Color, 1));
        var caixaPassos = new Border { CornerRadius = new CornerRadius(14), Padding = new Thickness(20, 18, 20, 18), Background = fundoPassos, BorderBrush = B("#4422D3EE"), BorderThickness = new Thickness(1) };
        var passos = new StackPanel();
        passos.Children.Add(new TextBlock { Text = "Mande tudo para o suporte em 3 passos", FontSize = 17, FontWeight = FontWeights.SemiBold, Foreground = Brushes.White, Margin = new Thickness(0, 0, 0, 12) });
        string[] textosPassos =
        {
            "Aperte o botão verde aqui embaixo. O Mago junta num arquivo só tudo o que o suporte precisa ver.",
            "Abra o WhatsApp " + (quem == "o suporte" ? "do suporte" : "de " + quem) + " pelo botão que aparece.",
            "Na conversa, aperte Ctrl+V e envie. O arquivo já vai estar copiado."
        };
        // Each step gets a round badge with its number h + 1 in a 38-pixel column beside the
        // wrapping text.
        for (int h = 0; h < textosPassos.Length; h++)
        {
            var linha = new Grid { Margin = new Thickness(0, 0, 0, 10) };
            linha.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(38) });
            linha.ColumnDefinitions.Add(new ColumnDefinition());
            var numero = new Border
            {
                Width = 26,
                Height = 26,
                CornerRadius = new CornerRadius(13),
                Background = B("#22D3EE"),
                VerticalAlignment = VerticalAlignment.Top,
                Child = new TextBlock { Text = (h + 1).ToString(), FontWeight = FontWeights.Bold, Foreground = B("#0B1120"), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
            };
            var texto = new TextBlock { Text = textosPassos[h], FontSize = 13.5, Foreground = B("#E7EAF1"), TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(texto, 1);
            linha.Children.Add(numero);
            linha.Children.Add(texto);
            passos.Children.Add(linha);
        }
        caixaPassos.Child = passos;
        painel.Children.Add(caixaPassos);

        var verde = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(1, 0) };
        verde.GradientStops.Add(new GradientStop(B("#22C55E").Color, 0));
        verde.GradientStops.Add(new GradientStop(B("#16A34A").Color, 1));
        var gerar = new Border
        {
            CornerRadius = new CornerRadius(12),
            Background = verde,
            Height = 50,
            Margin = new Thickness(0, 16, 0, 0),
            Cursor = System.Windows.Input.Cursors.Hand,
            Child = new TextBlock { Text = "Gerar relatório para o suporte", FontSize = 15, FontWeight = FontWeights.SemiBold, Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
        };
        AutomationProperties.SetName(gerar, "Gerar relatório para o suporte");
        painel.Children.Add(gerar);
        var status = new TextBlock { FontSize = 13.5, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 0), Visibility = Visibility.Collapsed };
        painel.Children.Add(status);
        var depois = new UniformGrid { Columns = 2, Margin = new Thickness(0, 8, 0, 0), Visibility = Visibility.Collapsed };
        // The chat button reads the license again at click time instead of using the value read
        // when the page was built.
        var whats = Opcao("Falar com " + quem + " no WhatsApp", () => true, delegate
        {
            Licenciamento.Estado estado = null;
            try { estado = Licenciamento.Atual(); } catch { }
            RelatorioSuporte.AbrirLink(RelatorioSuporte.LinkWhats(estado));
        });
        AutomationProperties.SetName(whats, "Abrir o WhatsApp do suporte");
        // Path of the last saved report; it is null until the green button succeeds, and "Mostrar
        // o arquivo" does nothing while it is null.
        string ultimo = null;
        var mostrar = Opcao("Mostrar o arquivo", () => false, delegate
        {
            if (ultimo != null) RelatorioSuporte.MostrarArquivo(ultimo);
        });
        depois.Children.Add(whats);
        depois.Children.Add(mostrar);
        painel.Children.Add(depois);
        // Gathers the light situation and controller when a lights source exists, and otherwise
        // passes an empty text and null, then asks RelatorioSuporte to write the report.
        gerar.MouseLeftButtonUp += delegate
        {
            string sit = luzesTela != null && luzesTela.Situacao != null ? luzesTela.Situacao() : "";
            ControleLuzes controle = luzesTela != null && luzesTela.Controle != null ? luzesTela.Controle() : null;
            ultimo = RelatorioSuporte.Gerar(sit, controle);
            status.Visibility = Visibility.Visible;
            // A null path means the report could not be written: an amber message is shown and the
            // follow-up buttons stay hidden.
            if (ultimo == null)
            {
                status.Text = "Não consegui gravar o arquivo na Área de Trabalho. Feche e abra o Mago Booster e tente de novo.";
                status.Foreground = B("#FBBF24");
                return;
            }
            // The message changes with the copy result: when the copy worked it tells the user to
            // paste, otherwise it names the file to send.
            bool copiado = RelatorioSuporte.Copiar(ultimo);
            status.Text = "✓ Pronto! O relatório está na sua Área de Trabalho" + (copiado ? " e já está copiado. No WhatsApp, é só apertar Ctrl+V." : ". Mande o arquivo \"Mago Booster - relatorio para o suporte\" no WhatsApp.");
            status.Foreground = B("#34D399");
            depois.Visibility = Visibility.Visible;
        };
        painel.Children.Add(Nota("O arquivo tem só informações do PC e do Mago Booster: peças, luzes, versão e o registro do OpenRGB. Nada de senha, arquivo ou conversa sua.", "#8B93A7", 12));
        return painel;
    }

    /// <summary>
    /// Order for every HUD change: apply the config, repaint all controls from it, then refresh the
    /// FPS notice, which depends on cfg.QuerFps.
    /// </summary>
    private void Mudou()
    {
        aplicar();
        Sincronizar();
        AtualizarAviso();
    }

    /// <summary>
    /// Adds the controls for one fan to panel p and returns its status line, or null when nothing
    /// can be controlled. It has three outcomes: a text explaining why control is not possible, the
    /// lock box when no key is active, or the full set of mode, speed and curve controls.
    /// </summary>
    private TextBlock MontarVentoinha(StackPanel p, ControleVentoinha vent, TextosVentoinha tx, System.Func<string> situacao)
    {
        if (tx.Titulo != null) p.Children.Add(Secao(tx.Titulo));
        if (vent == null || !vent.Disponivel)
        {
            // Picks the reason: an unavailable controller shows its own Estado; with no
            // controller, situacao goes through TextoSituacaoCpu; with neither, the fixed
            // tx.SemControle text is used, which is what the graphics fan shows when no controller
            // was given.
            string motivo = vent != null ? "Não deu para controlar a ventoinha: " + vent.Estado : situacao != null ? TextoSituacaoCpu(situacao()) : tx.SemControle;
            p.Children.Add(new TextBlock { Text = motivo, Foreground = B("#8B93A7"), FontSize = 13, TextWrapping = TextWrapping.Wrap });
            return null;
        }
        if (!pago())
        {
            p.Children.Add(Bloqueio("O controle da ventoinha", tx.BloqueioExplica));
            return null;
        }

        // Declared null before the delegates so they capture the variable; it is assigned a real
        // TextBlock before the first call to atualizar at the end of this method.
        TextBlock estado = null;
        System.Action atualizar = delegate { AtualizarVentoinha(vent, estado, tx); };
        System.Action mudou = delegate { MudouVentoinha(vent, atualizar); };
        VentoinhaConfig vc = vent.Config;

        var modos = new UniformGrid { Columns = 3 };
        // The automatic button counts as selected whenever vc.Manual is false, not only when Modo
        // is the text "Auto".
        modos.Children.Add(Opcao(tx.Auto, () => !vc.Manual, delegate { vc.Modo = "Auto"; mudou(); }));
        modos.Children.Add(Opcao("Velocidade fixa", () => vc.Modo == "Fixa", delegate { vc.Modo = "Fixa"; mudou(); }));
        modos.Children.Add(Opcao("Seguir a temperatura", () => vc.Modo == "Curva", delegate { vc.Modo = "Curva"; mudou(); }));
        p.Children.Add(modos);

        var blocoFixa = new StackPanel { Margin = new Thickness(0, 10, 0, 0) };
        var blocoCurva = new StackPanel { Margin = new Thickness(0, 10, 0, 0) };
        var notaAuto = Nota(tx.NotaAuto, "#8B93A7", 12.5);
        notaAuto.Margin = new Thickness(0, 10, 0, 0);
        // Shows only the block for the current mode, and the automatic note only when not manual;
        // it is registered in sincronizar so mode changes made anywhere switch the blocks.
        System.Action mostrarBlocos = delegate
        {
            blocoFixa.Visibility = vc.Modo == "Fixa" ? Visibility.Visible : Visibility.Collapsed;
            blocoCurva.Visibility = vc.Modo == "Curva" ? Visibility.Visible : Visibility.Collapsed;
            notaAuto.Visibility = vc.Manual ? Visibility.Collapsed : Visibility.Visible;
        };
        sincronizar.Add(mostrarBlocos);
        p.Children.Add(notaAuto);
        p.Children.Add(blocoFixa);
        p.Children.Add(blocoCurva);

        blocoFixa.Children.Add(Nota("VELOCIDADE", "#8B93A7", 11.5));
        // Speed slider from ControleVentoinha.Minimo to 100 in steps of 5; moving it also switches
        // the mode to Fixa.
        blocoFixa.Children.Add(Deslizar(ControleVentoinha.Minimo, 100, 5, () => vc.Nivel, v => { vc.Nivel = (int)v; vc.Modo = "Fixa"; mudou(); }, v => v.ToString("0") + "%"));

        blocoCurva.Children.Add(Nota("MODELOS PRONTOS, OU AJUSTE OS 4 PONTOS (grau e velocidade)", "#8B93A7", 11.5));
        var modelos = new UniformGrid { Columns = VentoinhaConfig.Modelos.Length };
        foreach (string m in VentoinhaConfig.Modelos)
        {
            string modelo = m;
            // A ready-made model counts as selected when the mode is Curva and the curve's
            // CurvaTexto equals that of a new config holding the model curve, so the check
            // compares the curves through their text form.
            modelos.Children.Add(Opcao(modelo,
                () => vc.Modo == "Curva" && vc.CurvaTexto == new VentoinhaConfig { Curva = VentoinhaConfig.CurvaModelo(modelo) }.CurvaTexto,
                delegate
                {
                    vc.Curva = VentoinhaConfig.CurvaModelo(modelo);
                    vc.Modo = "Curva";
                    mudou();
                }));
        }
        blocoCurva.Children.Add(modelos);
        // Four curve points, each with a temperature slider and a speed slider on one row.
        for (int i = 0; i < 4; i++)
        {
            // The point index is copied per iteration because the for variable i is shared by all
            // the closures below.
            int k = i;
            var linha = new Grid { Margin = new Thickness(0, 2, 0, 2) };
            linha.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            linha.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            linha.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var rotulo = new TextBlock { Text = "Ponto " + (k + 1), Foreground = B("#C0C6D4"), FontSize = 12.5, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0), MinWidth = 52 };
            // Temperature slider from 30 to 85 °C; it keeps the point's current speed and changes
            // only the degree. DeslizarVivo makes it follow curve changes made by MudarPonto or by
            // the model buttons.
            var grau = DeslizarVivo(30, 85, 1, () => vc.Curva[k].Grau, v => MudarPonto(vc, k, (int)v, vc.Curva[k].Nivel, mudou), v => v.ToString("0") + " °C", "Ponto " + (k + 1) + " grau");
            // Speed slider for the same point, from ControleVentoinha.Minimo to 100 in steps of 5,
            // keeping the point's degree.
            var nivel = DeslizarVivo(ControleVentoinha.Minimo, 100, 5, () => vc.Curva[k].Nivel, v => MudarPonto(vc, k, vc.Curva[k].Grau, (int)v, mudou), v => v.ToString("0") + "%", "Ponto " + (k + 1) + " velocidade");
            Grid.SetColumn(grau, 1);
            Grid.SetColumn(nivel, 2);
            linha.Children.Add(rotulo);
            linha.Children.Add(grau);
            linha.Children.Add(nivel);
            blocoCurva.Children.Add(linha);
        }
        // Sets the initial block visibility from the current mode before the page is first shown.
        mostrarBlocos();

        estado = new TextBlock { FontSize = 13.5, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 6, 0, 0), TextWrapping = TextWrapping.Wrap };
        p.Children.Add(estado);
        p.Children.Add(new TextBlock { Text = "Acima de 80 °C ela vai para 100% até esfriar, em qualquer modo. Ao fechar o Mago Booster, volta para o automático.", Foreground = B("#8B93A7"), FontSize = 12.5, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) });
        // Fills the status line right away, so it does not stay empty until the first timer tick.
        atualizar();
        // Each fan page has its own one-second timer that refreshes its status line while the
        // window is loaded.
        var relogio = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        relogio.Tick += delegate { atualizar(); };
        Janela.Loaded += delegate { relogio.Start(); };
        Janela.Closed += delegate { relogio.Stop(); };
        return estado;
    }

    public void Sincronizar()
    {
        // Runs every repaint action in the order it was added; each one reads the config again, so
        // it can run at any time.
        foreach (var s in sincronizar) s();
    }

    /// <summary>
    /// Applies a fan change after the conferirAgora check, then repaints every control and the fan
    /// status. When the controller is a motherboard fan that has not been tested yet, the apply
    /// call runs on a thread-pool thread with exceptions swallowed, so the UI thread does not wait
    /// for it.
    /// </summary>
    private void MudouVentoinha(ControleVentoinha vent, System.Action atualizar)
    {
        if (!conferirAgora()) return;
        var placa = vent.Driver as VentoinhaPlacaMae;
        if (placa != null && !placa.Testado)
        {
            System.Threading.ThreadPool.QueueUserWorkItem(_ =>
            {
                try { vent.Mudou(); } catch { }
            });
            // The repaint and status update run right away without waiting for the background
            // call; the status timer shows the "testing" message while the driver reports
            // Testando.
            Sincronizar();
            atualizar();
            return;
        }
        vent.Mudou();
        Sincronizar();
        atualizar();
    }

    /// <summary>
    /// Replaces point k on a copy of the curve, so vc.Curva is not changed in place, and stores
    /// whatever VentoinhaConfig.Arrumar returns. It also forces the Curva mode before applying.
    /// </summary>
    private void MudarPonto(VentoinhaConfig vc, int k, int grau, int nivel, System.Action mudou)
    {
        List<PontoCurva> pontos = vc.Curva.Select(x => new PontoCurva { Grau = x.Grau, Nivel = x.Nivel }).ToList();
        pontos[k] = new PontoCurva { Grau = grau, Nivel = nivel };
        // The curve shown afterwards is the one Arrumar returns, so after the sincronizar pass a
        // slider can show a value other than the one the user dragged to.
        vc.Curva = VentoinhaConfig.Arrumar(pontos);
        vc.Modo = "Curva";
        mudou();
    }

    /// <summary>
    /// Current text of the graphics fan status line, or null when that line was never created.
    /// </summary>
    public string TextoVentoinha { get { return ventEstado != null ? ventEstado.Text : null; } }

    /// <summary>
    /// Current text of the processor fan status line, or null when the processor block shows no
    /// controls.
    /// </summary>
    public string TextoVentoinhaCpu { get { return ventEstadoCpu != null ? ventEstadoCpu.Text : null; } }

    /// <summary>
    /// Turns the processor fan status word into a sentence. Null is treated as empty, the tests run
    /// in order and the first match wins. For example, "precisa de administrador" contains
    /// "administrador" and gives the administrator message, and text that matches nothing is shown
    /// after a generic prefix.
    /// </summary>
    public static string TextoSituacaoCpu(string s)
    {
        s = s ?? "";
        if (s == "" || s == "procurando")
            return "Procurando a ventoinha do processador na placa-mãe. Feche e abra esta tela em alguns segundos.";
        if (s.Contains("administrador"))
            return "Para controlar a ventoinha do processador, abra o Mago Booster como administrador.";
        if (s.Contains("PawnIO"))
            return "Para controlar a ventoinha do processador, instale o driver das luzes (na parte Luzes RGB). É o mesmo driver.";
        if (s.Contains("ainda não compatível") || s.Contains("não encontrado"))
            return "A ventoinha do processador ainda não é compatível com o chip da sua placa-mãe. Por enquanto ela fica no automático da placa.";
        if (s.Contains("nenhuma ventoinha"))
            return "Nenhuma ventoinha com leitura de rotação nos conectores da placa-mãe. Confira se o cabo do cooler tem o fio de rotação (3 ou 4 pinos).";
        return "Não deu para controlar a ventoinha do processador: " + s;
    }

    private void AtualizarVentoinha(ControleVentoinha vent, TextBlock estado, TextosVentoinha tx)
    {
        // Does nothing until the status line exists and when there is no controller.
        if (estado == null || vent == null) return;
        VentoinhaItem ultima = vent.Ultima;
        // Builds the reading: with Rpm 1200, Manual true, Nivel 60, Temp 55 and Termo "placa" it
        // gives "1200 rpm · 60% · placa a 55 °C". A negative temperature is left out, and
        // "lendo..." is shown until a first sample exists.
        string leitura = ultima == null
            ? "lendo..."
            : ultima.Rpm + " rpm" + (ultima.Manual ? " · " + ultima.Nivel + "%" : "") + (vent.Temp >= 0 ? " · " + tx.Termo + " a " + vent.Temp + " °C" : "");
        string situacao = vent.Estado;
        var placa = vent.Driver as VentoinhaPlacaMae;
        // A motherboard test in progress takes priority and replaces the whole line without the
        // reading.
        if (placa != null && placa.Testando)
        {
            estado.Text = "Testando a sua placa-mãe (uns 10 segundos): a ventoinha vai acelerar e desacelerar uma vez.";
            estado.Foreground = B("#22D3EE");
            return;
        }
        // Substring test, so any status that contains this phrase gets the amber "did not obey"
        // message.
        if (situacao.Contains("não obedeceu"))
        {
            estado.Text = leitura + "   A placa-mãe não obedeceu ao teste: a ventoinha fica no automático da placa, sem risco.";
            estado.Foreground = B("#FBBF24");
            return;
        }
        if (situacao == "precisa de administrador")
        {
            estado.Text = leitura + "   Para mudar a ventoinha, abra o Mago Booster como administrador.";
            estado.Foreground = B("#FBBF24");
            return;
        }
        if (situacao == "seguranca")
        {
            estado.Text = leitura + "   " + tx.Quente + ": ventoinha em 100% até esfriar.";
            estado.Foreground = B("#F43F5E");
            return;
        }
        if (situacao == "fixa")
        {
            estado.Text = leitura + "   Velocidade fixa ligada.";
            estado.Foreground = B("#25D366");
            return;
        }
        if (situacao == "curva")
        {
            estado.Text = leitura + "   Seguindo a temperatura: agora em " + vent.AlvoAtual + "%.";
            estado.Foreground = B("#25D366");
            return;
        }
        // An empty status is treated like automatic mode and shows the driver or motherboard
        // wording from tx.Decide.
        if (situacao == "automatico" || situacao == "")
        {
            estado.Text = leitura + "   " + tx.Decide;
            estado.Foreground = B("#C0C6D4");
            return;
        }
        // Any other status is shown as is after the reading, in amber.
        estado.Text = leitura + "   " + situacao;
        estado.Foreground = B("#FBBF24");
    }

    /// <summary>
    /// Wrapping text block with 4 pixels above and below, used for most notes; the default size is
    /// 13.
    /// </summary>
    private static TextBlock Nota(string texto, string cor, double tamanho = 13)
    {
        return new TextBlock { Text = texto, Foreground = B(cor), FontSize = tamanho, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 4) };
    }

    /// <summary>
    /// Sums up what decides the light page layout: whether the key is active, the situation,
    /// whether LEDs still need counting, the number of devices and the chip-mode flag. For example,
    /// paid, "ok", counted, 3 devices and no chip modes give "ok|3|False". Any change makes the
    /// timer rebuild the page. It needs luzesTela, so it is only called when the light page exists.
    /// </summary>
    private string ChaveLuzes()
    {
        ControleLuzes c = luzesTela.Controle();
        return (pago() ? "" : "bloqueado|")
            + (luzesTela.Situacao() ?? "")
            + (c != null && FaltaContar(c) ? "|falta-contar" : "")
            + "|" + (c != null ? c.Aparelhos.Count : 0)
            + "|" + (c != null && c.UsaModosDoChip);
    }

    /// <summary>
    /// Maps the stored light mode to the button code that should look selected. With chip modes,
    /// "PontoQueCorre" and "ArcoIris" show as "ArcoIrisCasado" and "Respirar" as "PulsoCasado";
    /// without chip modes the stored mode is returned unchanged.
    /// </summary>
    internal static string ModoLuzesSelecionado(ControleLuzes c)
    {
        string modo = c.Config.Modo;
        if (!c.UsaModosDoChip) return modo;
        if (modo == "PontoQueCorre" || modo == "ArcoIris") return "ArcoIrisCasado";
        if (modo == "Respirar") return "PulsoCasado";
        return modo;
    }

    /// <summary>
    /// Tells whether the LEDs still have to be counted; both the animation lock and ChaveLuzes use
    /// it.
    /// </summary>
    public static bool FaltaContar(ControleLuzes c)
    {
        return c.FaltaContar;
    }

    /// <summary>
    /// Amber box explaining that a feature needs the paid version; its button runs ativar and then
    /// closes this window.
    /// </summary>
    private FrameworkElement Bloqueio(string oQue, string explicacao)
    {
        var caixa = new Border { Background = B("#14FBBF24"), BorderBrush = B("#55FBBF24"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10), Padding = new Thickness(16, 12, 16, 14), Margin = new Thickness(0, 4, 0, 4) };
        var textos = new StackPanel();
        textos.Children.Add(Nota("🔒  " + oQue + " faz parte da versão paga do Mago Booster.", "#FBBF24", 14));
        textos.Children.Add(Nota(explicacao, "#C0C6D4", 12.5));
        if (ativar != null)
        {
            var botao = (Border)Opcao("Ativar chave", () => false, delegate
            {
                ativar();
                Janela.Close();
            });
            botao.HorizontalAlignment = HorizontalAlignment.Left;
            botao.Padding = new Thickness(18, 9, 18, 9);
            botao.Margin = new Thickness(0, 10, 0, 0);
            AutomationProperties.SetName(botao, "Ativar chave");
            textos.Children.Add(botao);
        }
        caixa.Child = textos;
        return caixa;
    }

    /// <summary>
    /// Rebuilds the light page from scratch. It saves the current key first, so the timer does not
    /// rebuild again right away, and clears luzEstado, which only the "ok" branch creates again. A
    /// missing key shows only the lock box and report button. Otherwise the situation text picks
    /// one branch, and the report button is added at the end in every case.
    /// </summary>
    private void MontarLuzes()
    {
        string sit = luzesTela.Situacao() ?? "";
        luzMontada = ChaveLuzes();
        luzPainel.Children.Clear();
        luzEstado = null;
        if (!pago())
        {
            luzPainel.Children.Add(Bloqueio("O controle das luzes RGB", "Com a chave ativa, você escolhe a cor e as animações. Sem chave, as luzes ficam como vieram de fábrica."));
            BotaoRelatorio(sit);
            return;
        }
        ControleLuzes c = luzesTela.Controle();
        // Full controls are shown only when the situation is "ok" and a controller exists; "ok"
        // without a controller falls through to "Carregando...".
        if (sit == "ok" && c != null)
        {
            bool doChip = c.UsaModosDoChip;
            luzPainel.Children.Add(Nota("Encontrado: " + c.Encontrados + ".", "#C0C6D4", 13));
            luzPainel.Children.Add(PainelVarredura(c));
            luzPainel.Children.Add(Nota(AvisoControleRemoto, "#8B93A7", 12));

            // Adds a basic mode button that is selected when Config.Modo equals its code exactly,
            // with no chip-mode mapping.
            System.Action<UniformGrid, string, string> modo = (grade, nome, cod) =>
                grade.Children.Add(Opcao(nome, () => c.Config.Modo == cod, delegate { c.Config.Modo = cod; MudouLuzes(c); }));
            var basicos = new UniformGrid { Columns = 3 };
            modo(basicos, "Como veio", "Original");
            modo(basicos, "Cor fixa", "Fixa");
            modo(basicos, "Desligadas", "Desligada");
            luzPainel.Children.Add(basicos);

            // The desk peripheral switch only appears when at least one device is a peripheral,
            // and the note lists their names.
            List<AparelhoLuz> perifericos = c.Aparelhos.Where(a => a.EhPeriferico).ToList();
            if (perifericos.Count > 0)
            {
                var gradePerifericos = new UniformGrid { Columns = 1 };
                gradePerifericos.Children.Add(Opcao("Desligar periféricos da mesa", () => c.Config.PerifericosDesligados, delegate
                {
                    c.Config.PerifericosDesligados = !c.Config.PerifericosDesligados;
                    MudouLuzes(c);
                }));
                luzPainel.Children.Add(gradePerifericos);
                luzPainel.Children.Add(Nota("Apaga só " + string.Join(", ", perifericos.Select(a => a.Nome).ToArray()) + ". O que está dentro do gabinete continua como está.", "#8B93A7", 12));
            }

            luzPainel.Children.Add(Nota(doChip ? "ANIMAÇÕES DISPONÍVEIS NESTE PC" : "ANIMAÇÕES (as peças combinam entre si)", "#8B93A7", 11.5));
            if (doChip)
                luzPainel.Children.Add(Nota("Neste PC, as luzes usam os efeitos próprios das peças. Paletas, velocidade fina e ponto LED por LED não estão disponíveis. Peças sem o efeito escolhido ficam em cor fixa.", "#C0C6D4", 12.5));

            // While LEDs are still uncounted, the animation buttons are replaced by a locked note
            // that points to the wizard at the top of the page.
            if (FaltaContar(c))
            {
                var travado = Nota("🔒 Para liberar as animações, conte os LEDs das suas ventoinhas e fitas: aperte \"Achar minhas luzes\" lá em cima. Leva uns 30 segundos, e é uma vez só.", "#FBBF24", 13);
                AutomationProperties.SetName(travado, "Animações travadas até contar os LEDs");
                luzPainel.Children.Add(travado);
            }
            else
            {
                bool temGpu = luzesTela.Temperatura != null;
                bool temCpu = luzesTela.TemperaturaCpu != null;
                // One column per button: 6 effects without chip modes, 5 with them (no "Ponto que
                // corre"), plus one per available thermometer; without chip modes and with only a
                // graphics card temperature that makes 7.
                var meus = new UniformGrid { Columns = (doChip ? 5 : 6) + (temGpu ? 1 : 0) + (temCpu ? 1 : 0) };
                // Effect buttons compare with ModoLuzesSelecionado, so a stored mode that chip
                // modes show under another code still highlights the matching button.
                System.Action<string, string, FrameworkElement> efeito = (nome, cod, icone) =>
                    meus.Children.Add(OpcaoIcone(nome, icone, () => ModoLuzesSelecionado(c) == cod, delegate { c.Config.Modo = cod; MudouLuzes(c); }));
                if (!doChip) efeito("Ponto que corre", "PontoQueCorre", IconePontoQueCorre());
                efeito("Arco-íris", "ArcoIrisCasado", IconeArcoIris());
                efeito("Pulso", "PulsoCasado", IconePulso());
                efeito("Varredura", "Varredura", IconeVarredura());
                efeito("Água", "Agua", IconeAgua());
                efeito("Onda", "Onda", IconeOnda());
                if (temGpu) efeito("Temperatura da placa de vídeo", "TemperaturaCasada", IconeTemperatura("GPU"));
                if (temCpu) efeito("Temperatura do processador", "TemperaturaCpuCasada", IconeTemperatura("CPU"));
                luzPainel.Children.Add(meus);
                // The temperature legend is only added when at least one temperature source
                // exists.
                if (temGpu || temCpu) luzPainel.Children.Add(LegendaDoCalor(c));
                if (temCpu)
                {
                    var agua = new UniformGrid { Columns = 1 };
                    agua.Children.Add(Opcao("Processador com water cooler (cores mudam mais cedo)", () => c.Config.EscalaCpuAgua, delegate
                    {
                        c.Config.EscalaCpuAgua = !c.Config.EscalaCpuAgua;
                        MudouLuzes(c);
                    }));
                    luzPainel.Children.Add(agua);
                }
                if (doChip && (temGpu || temCpu))
                    luzPainel.Children.Add(Nota("Na luz de temperatura, a placa-mãe e o que está ligado nela mudam só entre as 4 cores da escala, no máximo uma vez a cada 2 minutos, para não gastar o chip de luz dela. A memória mostra a temperatura grau a grau.", "#5B6478", 11.5));
                if (!temGpu)
                    luzPainel.Children.Add(Nota(temCpu ? "O termômetro da placa de vídeo não aparece: o Windows não entrega a temperatura desta placa." : "A luz de temperatura não aparece: o Windows não entrega a temperatura desta placa de vídeo.", "#5B6478", 11.5));
                // Palettes and the fine speed controls only appear without chip modes.
                if (!doChip)
                {
                    luzPainel.Children.Add(Nota("PALETA DO ARCO-ÍRIS (clique numa para ligar o Arco-íris com essas cores)", "#8B93A7", 11.5));
                    var paletas = new UniformGrid { Columns = 3, Margin = new Thickness(0, 2, 0, 0) };
                    foreach (Paletas.Paleta paleta in Paletas.Todas) paletas.Children.Add(LuzPaleta(c, paleta));
                    luzPainel.Children.Add(paletas);
                    MontarVelocidadeFina(c);
                }
            }

            luzPainel.Children.Add(Nota(doChip
                ? "COR DE TODAS AS PEÇAS (clique numa bolinha ou arraste na barra; vale para Cor fixa, Pulso, Varredura e Água nas peças compatíveis; apaga as cores de cada peça)"
                : "COR DE TODAS AS PEÇAS (clique numa bolinha ou arraste na barra; vale para Cor fixa, Ponto que corre, Pulso, Varredura, Água e Onda; apaga as cores de cada peça)", "#8B93A7", 11.5));
            var bolas = new WrapPanel { Margin = new Thickness(0, 4, 0, 0) };
            // One dot per row of CoresLuz, nine in all.
            for (int u = 0; u < CoresLuz.GetLength(0); u++) bolas.Children.Add(LuzBola(c, CoresLuz[u, 0], CoresLuz[u, 1]));
            luzPainel.Children.Add(bolas);
            luzPainel.Children.Add(BarraDeCor(c));
            MontarPecas(c);
            // The status line is created here and filled at once, so the page does not start with
            // an empty status.
            luzEstado = new TextBlock { FontSize = 13.5, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 8, 0, 0), TextWrapping = TextWrapping.Wrap };
            luzPainel.Children.Add(luzEstado);
            AtualizarLuzes();
            luzPainel.Children.Add(Nota("\"Como veio\" devolve as luzes ao estado guardado antes da primeira mudança feita pelo Mago Booster.", "#8B93A7", 12.5));
            luzPainel.Children.Add(Nota("Usa o driver PawnIO (namazso.eu), módulos SMBus sob licença LGPL-2.1 e o OpenRGB (openrgb.org, GPL-2.0), baixado do site oficial e usado como programa separado.", "#5B6478", 11.5));
        }
        else if (sit.StartsWith("conflito: "))
        {
            // Drops the ten characters of "conflito: " to get the name of the other program, so
            // "conflito: X" gives "X".
            string quem = sit.Substring(10);
            luzPainel.Children.Add(Nota("⚠ O " + quem + " está aberto e mandando nas luzes. Para não travar a placa, o Mago Booster não mexe nas luzes enquanto ele estiver aberto.", "#FBBF24", 13));
            var fechar = (Border)Opcao("Fechar e usar o Mago", () => false, delegate
            {
                // The close request is only made when the lights source has that handler, but the
                // "closing" note is added either way.
                if (luzesTela.FecharConflito != null) luzesTela.FecharConflito();
                luzPainel.Children.Add(Nota("Fechando o " + quem + "... as luzes voltam em alguns segundos.", "#8B93A7", 12.5));
            });
            fechar.HorizontalAlignment = HorizontalAlignment.Left;
            fechar.Padding = new Thickness(18, 9, 18, 9);
            luzPainel.Children.Add(fechar);
            luzPainel.Children.Add(Nota("Prefere o app do fabricante? É só deixar ele aberto: o Mago não briga com ele.", "#8B93A7", 12));
        }
        else if (sit == "admin")
        {
            luzPainel.Children.Add(Nota("Para mudar as luzes, o Mago Booster precisa estar como administrador: clique com o botão direito no ícone perto do relógio e use \"Reabrir como administrador\".", "#FBBF24", 13));
        }
        else if (sit == "sem-pawnio" || sit.StartsWith("falhou: "))
        {
            // Drops the eight characters of "falhou: " so only the failure reason is shown.
            if (sit.StartsWith("falhou: "))
                luzPainel.Children.Add(Nota("Não deu para instalar o driver das luzes: " + sit.Substring(8) + ".", "#FBBF24", 13));
            luzPainel.Children.Add(Nota("Para mexer nas luzes da memória e da placa-mãe, o Windows precisa do PawnIO, o driver oficial e gratuito usado também pelo OpenRGB. O Mago Booster baixa do site oficial, confere se é o arquivo certo e instala. Não precisa baixar nada por fora.", "#C0C6D4", 13));
            var instalar = (Border)Opcao("Instalar o driver das luzes", () => false, delegate { luzesTela.Instalar(); });
            instalar.HorizontalAlignment = HorizontalAlignment.Left;
            instalar.Padding = new Thickness(18, 9, 18, 9);
            luzPainel.Children.Add(instalar);
        }
        else if (sit == "procurando")
        {
            luzPainel.Children.Add(Nota("Procurando as luzes do PC (placa-mãe, memória, placa de vídeo, ventoinhas e fitas). Na primeira vez o Mago Booster baixa o OpenRGB oficial, e pode levar até um minuto.", "#C0C6D4", 13));
        }
        else if (sit == "instalando")
        {
            luzPainel.Children.Add(Nota("Baixando o PawnIO do site oficial, conferindo e instalando. Leva alguns segundos.", "#C0C6D4", 13));
        }
        else if (sit.StartsWith("nenhuma: "))
        {
            // Drops the nine characters of "nenhuma: " and shows the rest in brackets.
            luzPainel.Children.Add(Nota("Não achei luz compatível neste PC (" + sit.Substring(9) + "). Gere o relatório abaixo e mande para o suporte: com ele dá para ver o que o PC tem.", "#FBBF24", 13));
        }
        else if (sit != "ok" || c == null)
        {
            luzPainel.Children.Add(Nota("Carregando...", "#8B93A7", 13));
        }
        if (sit.StartsWith("nenhuma: "))
            luzPainel.Children.Add(Nota(AvisoControleRemoto, "#8B93A7", 12));
        BotaoRelatorio(sit);
    }

    /// <summary>
    /// Adds the light report button and its hidden result line to the light page.
    /// </summary>
    private void BotaoRelatorio(string sit)
    {
        var aviso = Nota("", "#34D399", 12.5);
        aviso.Visibility = Visibility.Collapsed;
        var botao = (Border)Opcao("Gerar relatório das luzes", () => false, delegate
        {
            // Reads the situation at click time and falls back to the one from when the page was
            // built only if the current one is null.
            string arquivo = RelatorioLuzes.Gerar(luzesTela.Situacao() ?? sit, luzesTela.Controle(), luzesTela.AbrirPastaDoRelatorio);
            // Only the file name is shown; a null result gives the failure message.
            aviso.Text = arquivo != null
                ? "Relatório salvo na Área de Trabalho: \"" + System.IO.Path.GetFileName(arquivo) + "\". Mande esse arquivo para o suporte."
                : "Não consegui salvar o relatório.";
            AutomationProperties.SetName(aviso, aviso.Text);
            aviso.Visibility = Visibility.Visible;
        });
        botao.HorizontalAlignment = HorizontalAlignment.Left;
        botao.Padding = new Thickness(18, 9, 18, 9);
        botao.Margin = new Thickness(0, 12, 0, 0);
        luzPainel.Children.Add(botao);
        luzPainel.Children.Add(aviso);
    }

    /// <summary>
    /// Adds the animation speed slider, which goes from 1 to 100 in whole steps, and the point size
    /// buttons.
    /// </summary>
    private void MontarVelocidadeFina(ControleLuzes c)
    {
        luzPainel.Children.Add(new TextBlock { FontSize = 11.5, Foreground = B("#8B93A7"), Margin = new Thickness(0, 10, 0, 2), Text = "VELOCIDADE DA ANIMAÇÃO" });
        var linha = new Grid();
        linha.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        linha.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(150) });
        var barra = new Slider { Minimum = 1, Maximum = 100, Value = c.Config.VelocidadeFina, IsSnapToTickEnabled = true, TickFrequency = 1, VerticalAlignment = VerticalAlignment.Center };
        AutomationProperties.SetName(barra, "Velocidade da animação");
        var texto = new TextBlock { FontSize = 12.5, Foreground = B("#C0C6D4"), VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Right, TextAlignment = TextAlignment.Right };
        System.Action mostrar = delegate
        {
            // Point effects show LEDs per second and other effects show seconds per loop; both
            // come from MotorAnimacao using the slider value.
            texto.Text = EfeitosProprios.EPonto(c.Config.Modo)
                ? MotorAnimacao.PassosPorSegundo((int)barra.Value).ToString("0") + " LEDs por segundo"
                : "uma volta a cada " + MotorAnimacao.SegundosDaVolta((int)barra.Value).ToString("0.0") + " s";
        };
        mostrar();
        barra.ValueChanged += delegate
        {
            mostrar();
            // The speed is always saved, but it is only applied now when ENosso is true for the
            // current mode.
            c.Config.VelocidadeFina = (int)barra.Value;
            if (EfeitosProprios.ENosso(c.Config.Modo)) MudouLuzes(c);
        };
        Grid.SetColumn(barra, 0);
        Grid.SetColumn(texto, 1);
        linha.Children.Add(barra);
        linha.Children.Add(texto);
        luzPainel.Children.Add(linha);
        sincronizar.Add(delegate
        {
            // The slider is only moved when it differs from the config, so a repaint pass that
            // changes nothing does not raise ValueChanged.
            if ((int)barra.Value != c.Config.VelocidadeFina) barra.Value = c.Config.VelocidadeFina;
            mostrar();
        });

        var tamanhos = new UniformGrid { Columns = 4, Margin = new Thickness(0, 6, 0, 0) };
        string[] nomes = { "Pontinho", "Ponto", "Risco", "Risco longo" };
        // Lit LED count for each size option, in the same order as the names; the same number
        // draws the icon and is stored in TamanhoDoPonto.
        int[] acesos = { 1, 2, 4, 7 };
        for (int h = 0; h < 4; h++)
        {
            int v = acesos[h];
            tamanhos.Children.Add(OpcaoIcone(nomes[h], IconeTamanho(v), () => c.Config.TamanhoDoPonto == v, delegate
            {
                c.Config.TamanhoDoPonto = v;
                MudouLuzes(c);
            }));
        }
        luzPainel.Children.Add(Nota("TAMANHO DO PONTO (vale para o Ponto que corre)", "#8B93A7", 11.5));
        luzPainel.Children.Add(tamanhos);
    }

    /// <summary>
    /// Lists the parts with light, each with a blink button and its own colour dots, plus one note
    /// naming the connectors without anything attached.
    /// </summary>
    private void MontarPecas(ControleLuzes c)
    {
        List<PecaLuz> comLuz = c.Pecas().Where(p => p.Leds > 0 || p.Inteira).ToList();
        List<PecaLuz> semLuz = c.Pecas().Where(p => p.Leds <= 0 && !p.Inteira).ToList();
        // Nothing is shown when there is at most one lit part and no empty connector, for example
        // a single lit part alone.
        if (comLuz.Count <= 1 && semLuz.Count == 0) return;
        luzPainel.Children.Add(Nota(c.UsaModosDoChip
            ? "SUAS PEÇAS (cada uma pode ter a cor dela na Cor fixa; nos outros efeitos, depende da peça)"
            : "SUAS PEÇAS (cada uma pode ter a cor dela; vale na Cor fixa, no Ponto, no Pulso, na Varredura, na Água e na Onda, o Arco-íris usa as cores dele)", "#8B93A7", 11.5));
        luzPainel.Children.Add(Nota("Não sabe qual é qual? Aperte Piscar e olhe o gabinete.", "#5B6478", 11.5));
        foreach (PecaLuz item in comLuz)
        {
            PecaLuz peca = item;
            var linha = new Grid { Margin = new Thickness(0, 6, 0, 0) };
            linha.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            linha.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var textos = new StackPanel();
            textos.Children.Add(new TextBlock { Text = peca.Nome, FontSize = 13.5, FontWeight = FontWeights.SemiBold, Foreground = B("#E7EAF1") });
            textos.Children.Add(new TextBlock { Text = TextoDosLeds(c, peca), FontSize = 11.5, Foreground = B("#5B6478") });
            Grid.SetColumn(textos, 0);
            linha.Children.Add(textos);
            // The blink button asks the controller to flash just this part, so the user can see
            // which part a row belongs to.
            var piscar = (Border)Opcao("Piscar", () => false, delegate { c.PiscarPeca(peca.Id, 3); });
            piscar.Padding = new Thickness(14, 6, 14, 6);
            piscar.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(piscar, 1);
            linha.Children.Add(piscar);
            luzPainel.Children.Add(linha);
            var bolas = new WrapPanel { Margin = new Thickness(0, 4, 0, 6) };
            // The first dot, marked "=", makes the part follow the general colour; the nine colour
            // dots follow it.
            bolas.Children.Add(BolaDaPeca(c, peca, null, "Seguir a cor geral"));
            for (int i = 0; i < CoresLuz.GetLength(0); i++) bolas.Children.Add(BolaDaPeca(c, peca, CoresLuz[i, 0], CoresLuz[i, 1]));
            luzPainel.Children.Add(bolas);
        }
        if (semLuz.Count > 0)
            luzPainel.Children.Add(Nota("Sem nada ligado (ficam fora das animações): " + string.Join(", ", semLuz.Select(v => v.Nome).ToArray()) + ".", "#5B6478", 11.5));
    }

    /// <summary>
    /// Text under a part's name: whole parts light as one piece, addressable parts without a saved
    /// count ask for the wizard, and others show their LED count with "LED" for 1 and "LEDs" for
    /// more.
    /// </summary>
    private static string TextoDosLeds(ControleLuzes c, PecaLuz peca)
    {
        if (peca.Inteira) return "acende toda junta (as animações passam por ela como um pedaço só)";
        if (peca.Enderecavel && !c.Config.LedsDaPeca.ContainsKey(peca.Id)) return "LEDs ainda não contados: faça a varredura lá em cima";
        return peca.Leds + (peca.Leds == 1 ? " LED" : " LEDs");
    }

    /// <summary>
    /// Builds the LED-finding wizard as a set of closures sharing one box. The flow goes inicio →
    /// comecar → perguntar for each part; a blinking addressable part goes on through duasCores →
    /// contar → conferir; proximo moves to the next part, and resumo saves. Answers are stored per
    /// part id: 0 means nothing lit, -1 lights as one piece, -2 blinked but is not addressable, and
    /// a positive number is the LED count.
    /// </summary>
    private FrameworkElement PainelVarredura(ControleLuzes c)
    {
        // A wizard left running by an earlier build of the light page is cancelled before the new
        // box starts at its first screen.
        if (c.EmAssistente) c.CancelarAssistente();
        var caixa = new Border { CornerRadius = new CornerRadius(12), Padding = new Thickness(14, 12, 14, 12), Margin = new Thickness(0, 6, 0, 10), BorderThickness = new Thickness(1) };
        var conteudo = new StackPanel();
        var titulo = new TextBlock { FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = B("#22D3EE"), Margin = new Thickness(0, 0, 0, 2) };
        var peca = new TextBlock { FontSize = 15, FontWeight = FontWeights.SemiBold, Foreground = Brushes.White, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) };
        var texto = new TextBlock { FontSize = 14, Foreground = B("#E7EAF1"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10), LineHeight = 20 };
        var desenho = new ContentControl { Margin = new Thickness(0, 0, 0, 12), HorizontalAlignment = HorizontalAlignment.Left };
        var botoes = new WrapPanel();
        conteudo.Children.Add(titulo);
        conteudo.Children.Add(peca);
        conteudo.Children.Add(texto);
        conteudo.Children.Add(desenho);
        conteudo.Children.Add(botoes);
        caixa.Child = conteudo;

        // Durante a varredura, esconde o resto do painel para a pessoa focar na pergunta.
        var escondidos = new List<UIElement>();
        // While the wizard runs, every other visible child of the box's parent panel is collapsed
        // and remembered; passing false makes them visible again. Children that were already
        // hidden are neither remembered nor shown again.
        System.Action<bool> focar = sozinha =>
        {
            var pai = caixa.Parent as Panel;
            // Before the box is placed in a panel there is nothing to hide.
            if (pai == null) return;
            if (sozinha)
            {
                foreach (UIElement filho in pai.Children)
                {
                    if (filho != caixa && filho.Visibility == Visibility.Visible)
                    {
                        filho.Visibility = Visibility.Collapsed;
                        escondidos.Add(filho);
                    }
                }
            }
            else
            {
                foreach (UIElement filho in escondidos) filho.Visibility = Visibility.Visible;
                escondidos.Clear();
            }
        };

        // Parts the controller wants asked about, taken once when the box is built; indice walks
        // through this list.
        List<PecaLuz> perguntas = c.PecasParaPerguntar();
        var respostas = new Dictionary<string, int>();
        int indice = 0;
        int n = 0;
        // All screens are declared null first so they can call each other before each one is
        // assigned below.
        System.Action inicio = null, perguntar = null, proximo = null, duasCores = null, contar = null, conferir = null, resumo = null;

        // Adds a wizard button; "principal" is a constant, so the main choice is always drawn
        // highlighted.
        System.Action<string, System.Action, bool> botao = (nome, fazer, principal) =>
        {
            var b = (Border)Opcao(nome, () => principal, fazer);
            b.Padding = new Thickness(16, 8, 16, 8);
            botoes.Children.Add(b);
        };
        // Resets the box for a new screen: clears the buttons, hides the part name, clears the
        // drawing and goes back to cyan colours. It does not reset the title colour, which is why
        // "Refazer a varredura" sets it back itself.
        System.Action<string, string> tela = (t1, t2) =>
        {
            botoes.Children.Clear();
            titulo.Text = t1;
            peca.Text = "";
            peca.Visibility = Visibility.Collapsed;
            texto.Text = t2;
            desenho.Content = null;
            caixa.Background = B("#1422D3EE");
            caixa.BorderBrush = B("#5522D3EE");
        };
        System.Action<string> qualPeca = nome =>
        {
            peca.Text = nome;
            peca.Visibility = Visibility.Visible;
        };
        // Stops the controller's wizard, shows the hidden page again and returns to the start
        // screen.
        System.Action cancelar = delegate
        {
            c.CancelarAssistente();
            focar(false);
            inicio();
        };
        // Starts a run with no answers. When there is nothing to ask, or the controller refuses to
        // start, it goes straight to the summary, which then lists every part as found.
        System.Action comecar = delegate
        {
            respostas.Clear();
            indice = 0;
            focar(true);
            if (perguntas.Count == 0 || !c.ComecarAssistente())
            {
                resumo();
                return;
            }
            perguntar();
        };

        // First screen: before the first scan it offers "Achar minhas luzes"; afterwards it shows
        // in grey how many parts lit and how many connectors stayed empty, with a button to scan
        // again.
        inicio = delegate
        {
            tela("", "");
            if (!c.Config.VarreduraFeita)
            {
                titulo.Text = "ACHAR MINHAS LUZES";
                texto.Text = "O Mago acende as luzes do seu PC, uma parte de cada vez, e você responde o que viu.\nLeva uns 30 segundos e é uma vez só. É isso que libera as animações.";
                botao("Achar minhas luzes", comecar, true);
                return;
            }
            caixa.Background = B("#0DFFFFFF");
            caixa.BorderBrush = B("#22FFFFFF");
            titulo.Text = "SUAS LUZES";
            titulo.Foreground = B("#8B93A7");
            // A part counts as lit when it has LEDs or lights as one piece, the same split
            // MontarPecas uses.
            int acesas = c.Pecas().Count(p => p.Leds > 0 || p.Inteira);
            int vazias = c.Pecas().Count(p => p.Leds <= 0 && !p.Inteira);
            texto.Text = acesas + (acesas == 1 ? " peça com luz encontrada." : " peças com luz encontradas.")
                + (vazias > 0 ? " " + (vazias == 1 ? "1 conector ficou sem luz" : vazias + " conectores ficaram sem luz") + ": se você tem fita ou ventoinha ligada neles, refaça a varredura com o gabinete aberto." : "")
                + " Ligou ou tirou alguma fita ou ventoinha? Faça a varredura de novo.";
            botao("Refazer a varredura", delegate
            {
                titulo.Foreground = B("#22D3EE");
                comecar();
            }, false);
        };

        perguntar = delegate
        {
            PecaLuz p = perguntas[indice];
            // The controller blinks this part white until an answer is given.
            c.PiscarAteResponder(p.Id);
            tela("PASSO 1 · PEÇA " + (indice + 1) + " DE " + perguntas.Count,
                "Olhe dentro do PC.\nAlguma luz está piscando em BRANCO agora?" + (p.Enderecavel ? "\nFita ou ventoinha de 4 pinos (12V) não pisca sozinha: ela acende junto com a placa-mãe." : ""));
            qualPeca(p.Nome);
            desenho.Content = Fileira("#FFFFFF", "#FFFFFF", "#FFFFFF", "#FFFFFF", "#FFFFFF", "#FFFFFF");
            botao("Sim, está piscando", delegate
            {
                // Only addressable parts go on to the two-colour test; the others are saved as -2
                // and the wizard moves on.
                if (p.Enderecavel)
                {
                    duasCores();
                    return;
                }
                respostas[p.Id] = -2;
                proximo();
            }, true);
            botao("Não, nada pisca", delegate
            {
                respostas[p.Id] = 0;
                proximo();
            }, false);
            botao("Cancelar", cancelar, false);
        };

        // Moves to the next part, or to the summary after the last one.
        proximo = delegate
        {
            indice++;
            if (indice < perguntas.Count)
            {
                perguntar();
                return;
            }
            resumo();
        };

        // Lights the part in two colours; "one colour only" saves -1, meaning the part lights as
        // one piece.
        duasCores = delegate
        {
            PecaLuz p = perguntas[indice];
            c.MostrarDuasCores(p.Id);
            tela("PASSO 2 · PEÇA " + (indice + 1) + " DE " + perguntas.Count, "Essa mesma luz agora ficou assim, com VERDE e VERMELHO um do lado do outro?");
            qualPeca(p.Nome);
            desenho.Content = Fileira("#22E36B", "#FF3B3B", "#22E36B", "#FF3B3B", "#22E36B", "#FF3B3B");
            botao("Sim, vermelho e verde", contar, true);
            botao("Não, ficou uma cor só", delegate
            {
                respostas[p.Id] = -1;
                proximo();
            }, false);
            botao("Cancelar", cancelar, false);
        };

        // Counts LEDs with a new BuscaDeLeds for each part, bounded by LedsDoChip. Each answer to
        // "is there a red LED" goes to TemVermelho and then asks again, until Pronto gives the
        // result in n; that many LEDs are then lit so the user can check.
        contar = delegate
        {
            PecaLuz p = perguntas[indice];
            var busca = new BuscaDeLeds(p.LedsDoChip);
            System.Action metade = null;
            metade = delegate
            {
                if (busca.Pronto)
                {
                    n = busca.Resultado;
                    c.MostrarContagem(p.Id, n);
                    conferir();
                    return;
                }
                c.MostrarVerdeVermelho(p.Id, busca.Pergunta);
                int faltam = busca.Faltam;
                // When Faltam is 1 the title says this is the last question.
                tela("PASSO 3 · CONTANDO OS LEDs" + (faltam == 1 ? " · ÚLTIMA PERGUNTA" : ""), "Olhe todas as luzes dessa peça.\nTem algum LED VERMELHO aceso?");
                qualPeca(p.Nome);
                desenho.Content = Fileira("#22E36B", "#22E36B", "#22E36B", "#22E36B", "#FF3B3B", "#FF3B3B");
                botao("Sim, tem vermelho", delegate
                {
                    busca.TemVermelho(true);
                    metade();
                }, true);
                botao("Não, está toda verde", delegate
                {
                    busca.TemVermelho(false);
                    metade();
                }, false);
                botao("Cancelar", cancelar, false);
            };
            metade();
        };

        // Shows the count n; − and + change it within 0 to LedsDoChip and relight that many LEDs,
        // and "Está certo" saves it. Saving 0 makes the summary list the part as empty.
        conferir = delegate
        {
            PecaLuz p = perguntas[indice];
            tela("PASSO 4 · CONFERIR", "Achamos " + n + (n == 1 ? " LED" : " LEDs") + ", e eles estão acesos agora.\nTodos os LEDs dessa peça acenderam?\nSe ficou algum apagado, aperte +. Se não, aperte Está certo.");
            qualPeca(p.Nome);
            desenho.Content = new TextBlock { Text = n.ToString(), FontSize = 30, FontWeight = FontWeights.Bold, Foreground = B("#22E36B") };
            botao("−", delegate
            {
                n = Math.Max(0, n - 1);
                c.MostrarContagem(p.Id, n);
                conferir();
            }, false);
            botao("+", delegate
            {
                n = Math.Min(p.LedsDoChip, n + 1);
                c.MostrarContagem(p.Id, n);
                conferir();
            }, false);
            botao("Está certo", delegate
            {
                respostas[p.Id] = n;
                proximo();
            }, true);
            botao("Cancelar", cancelar, false);
        };

        // Sorts every controller part for the summary: parts marked SempreTemLuz or never asked
        // count as found, 0 means empty, -1 adds "acende toda junta", a positive count adds the
        // number, and -2 shows the plain name.
        resumo = delegate
        {
            var achadas = new List<string>();
            var vazias = new List<string>();
            foreach (PecaLuz item in c.Pecas())
            {
                int r;
                if (item.SempreTemLuz || !respostas.TryGetValue(item.Id, out r)) achadas.Add(item.Nome);
                else if (r == 0) vazias.Add(item.Nome);
                else if (r == -1) achadas.Add(item.Nome + " (acende toda junta)");
                else if (r > 0) achadas.Add(item.Nome + " (" + r + " LEDs)");
                else achadas.Add(item.Nome);
            }
            tela("PRONTO!",
                (achadas.Count > 0 ? string.Join("\n", achadas.Select(x => "✓  " + x).ToArray()) : "Nenhuma luz encontrada.")
                + (vazias.Count > 0 ? "\n\nSem nada ligado: " + string.Join(", ", vazias.ToArray()) + "." : "")
                + "\n\nAperte Salvar para ligar as luzes e liberar as animações.");
            botao("Salvar e ligar as luzes", delegate
            {
                // Gives all answers to the controller, shows the page again and rebuilds it, which
                // replaces this wizard with a new box.
                c.ConcluirAssistente(respostas);
                focar(false);
                MontarLuzes();
            }, true);
            botao("Refazer", comecar, false);
            botao("Cancelar", cancelar, false);
        };

        // Closing the window during a run cancels the controller's wizard.
        Janela.Closed += delegate
        {
            if (c.EmAssistente) c.CancelarAssistente();
        };
        inicio();
        return caixa;
    }

    /// <summary>
    /// Row of glowing dots in the given colours, used as a picture of what the LEDs should look
    /// like.
    /// </summary>
    private static FrameworkElement Fileira(params string[] cores)
    {
        var linha = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (string cor in cores)
            linha.Children.Add(new Ellipse { Width = 18, Height = 18, Margin = new Thickness(0, 0, 8, 0), Fill = B(cor), Effect = new System.Windows.Media.Effects.DropShadowEffect { Color = B(cor).Color, BlurRadius = 10, ShadowDepth = 0, Opacity = 0.9 } });
        return linha;
    }

    /// <summary>
    /// Colour dot for one part. A null hex means "follow the general colour" and is marked while
    /// the part has no colour of its own; a colour dot is marked when the part's colour equals its
    /// hex, ignoring case.
    /// </summary>
    private FrameworkElement BolaDaPeca(ControleLuzes c, PecaLuz peca, string hex, string nome)
    {
        var bola = new Border { Width = 24, Height = 24, CornerRadius = new CornerRadius(12), Background = hex == null ? B("#22283A") : B(hex), Margin = new Thickness(0, 0, 8, 0), Cursor = System.Windows.Input.Cursors.Hand, BorderThickness = new Thickness(2.5), ToolTip = hex == null ? "Seguir a cor geral" : nome + " só nesta peça" };
        if (hex == null)
            bola.Child = new TextBlock { Text = "=", FontSize = 12, Foreground = B("#8B93A7"), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        System.Action pintar = delegate
        {
            bool temCor = c.Config.CorDaPeca.ContainsKey(peca.Id);
            bool marcada = hex == null ? !temCor : temCor && string.Equals(c.Config.CorDe(peca.Id), hex, StringComparison.OrdinalIgnoreCase);
            bola.BorderBrush = marcada ? Brushes.White : B("#33000000");
        };
        sincronizar.Add(pintar);
        pintar();
        bola.MouseLeftButtonUp += delegate
        {
            c.Config.DefinirCorDaPeca(peca.Id, hex);
            // Choosing a part colour while the effect does not use colours switches the mode to
            // Fixa, so the choice can be seen.
            if (hex != null && !EfeitoLuz.UsaCorNo(ModoLuzesSelecionado(c))) c.Config.Modo = "Fixa";
            MudouLuzes(c);
        };
        AutomationProperties.SetName(bola, (hex == null ? "Cor geral" : "Cor " + nome) + " para " + peca.Nome);
        return bola;
    }

    /// <summary>
    /// Same order as Mudou for lights: the conferirAgora check, apply on the controller, repaint
    /// all controls, then refresh the status line.
    /// </summary>
    private void MudouLuzes(ControleLuzes c)
    {
        if (!conferirAgora()) return;
        c.Mudou();
        Sincronizar();
        AtualizarLuzes();
    }

    /// <summary>
    /// Current text of the light status line, or null on pages without one.
    /// </summary>
    public string TextoLuzes { get { return luzEstado != null ? luzEstado.Text : null; } }

    private void AtualizarLuzes()
    {
        // Returns at once when there is no lights source, no controller, or the current page has
        // no status line.
        ControleLuzes c = luzesTela == null ? null : luzesTela.Controle();
        if (luzEstado == null || c == null) return;
        string estado = c.Estado;
        // Chip-mode states are mapped back to the plain effect names so they get the same message;
        // the chip "PontoQueCorre" state reads as the rainbow, matching ModoLuzesSelecionado.
        if (estado == "efeito PontoQueCorre (no modo do chip)" || estado == "efeito ArcoIrisCasado (no modo do chip)") estado = "efeito ArcoIrisCasado";
        else if (estado == "efeito PulsoCasado (no modo do chip)") estado = "efeito PulsoCasado";
        else if (estado == "efeito TemperaturaCasada (no modo do chip)") estado = "efeito TemperaturaCasada";
        else if (estado == "efeito TemperaturaCpuCasada (no modo do chip)") estado = "efeito TemperaturaCpuCasada";
        else if (estado == "efeito Varredura (no modo do chip)") estado = "efeito Varredura";
        else if (estado == "efeito Agua (no modo do chip)") estado = "efeito Agua";
        else if (estado == "efeito Onda (no modo do chip)") estado = "efeito Onda";

        string avisoEfeito = c.AvisoDoEfeito;
        // A warning from the current effect is shown in amber instead of any other status.
        if (!string.IsNullOrEmpty(avisoEfeito))
        {
            luzEstado.Text = avisoEfeito;
            luzEstado.Foreground = B("#FBBF24");
            return;
        }
        if (estado == "efeito PontoQueCorre")
        {
            luzEstado.Text = "Ponto que corre ligado.";
            luzEstado.Foreground = B("#25D366");
            return;
        }
        if (estado == "efeito ArcoIrisCasado")
        {
            luzEstado.Text = "Arco-íris ligado.";
            luzEstado.Foreground = B("#25D366");
            return;
        }
        if (estado == "efeito PulsoCasado")
        {
            luzEstado.Text = "Pulso ligado.";
            luzEstado.Foreground = B("#25D366");
            return;
        }
        if (estado == "efeito Varredura")
        {
            luzEstado.Text = "Varredura ligada.";
            luzEstado.Foreground = B("#25D366");
            return;
        }
        if (estado == "efeito Agua")
        {
            luzEstado.Text = "Água ligada.";
            luzEstado.Foreground = B("#25D366");
            return;
        }
        if (estado == "efeito Onda")
        {
            luzEstado.Text = "Onda ligada.";
            luzEstado.Foreground = B("#25D366");
            return;
        }
        if (estado == "efeito TemperaturaCasada")
        {
            luzEstado.Text = "Luz de temperatura da placa de vídeo ligada.";
            luzEstado.Foreground = B("#25D366");
            return;
        }
        if (estado == "efeito TemperaturaCpuCasada")
        {
            luzEstado.Text = "Luz de temperatura do processador ligada.";
            luzEstado.Foreground = B("#25D366");
            return;
        }
        // "varredura" only gets the neutral searching message while the wizard runs; otherwise it
        // falls through to the raw amber text.
        if (estado == "varredura" && c.EmAssistente)
        {
            luzEstado.Text = "Achando as suas luzes...";
            luzEstado.Foreground = B("#C0C6D4");
            return;
        }
        if (estado == "aplicando")
        {
            luzEstado.Text = "Aplicando...";
            luzEstado.Foreground = B("#C0C6D4");
            return;
        }
        if (estado == "cor fixa")
        {
            luzEstado.Text = "Cor fixa ligada.";
            luzEstado.Foreground = B("#25D366");
            return;
        }
        if (estado == "desligadas")
        {
            luzEstado.Text = "Luzes desligadas.";
            luzEstado.Foreground = B("#25D366");
            return;
        }
        if (estado == "como veio")
        {
            luzEstado.Text = "Luzes como vieram.";
            luzEstado.Foreground = B("#C0C6D4");
            return;
        }
        if (estado == "respirar")
        {
            luzEstado.Text = "Animação Respirar ligada.";
            luzEstado.Foreground = B("#25D366");
            return;
        }
        if (estado == "piscar")
        {
            luzEstado.Text = "Animação Piscar ligada.";
            luzEstado.Foreground = B("#25D366");
            return;
        }
        if (estado == "ciclo")
        {
            luzEstado.Text = "Animação Ciclo de cores ligada.";
            luzEstado.Foreground = B("#25D366");
            return;
        }
        if (estado == "arcoiris")
        {
            luzEstado.Text = "Animação Arco-íris ligada.";
            luzEstado.Foreground = B("#25D366");
            return;
        }
        // A state that matches none of the checks is shown as is, in amber.
        luzEstado.Text = estado;
        luzEstado.Foreground = B("#FBBF24");
    }

    private static ControlTemplate ModeloBarraDeCor
    {
        // Parses the template on first use on each thread and keeps it in the ThreadStatic field.
        get { return modeloBarraDeCor ?? (modeloBarraDeCor = CriarModeloBarraDeCor()); }
    }

    /// <summary>
    /// Slider template made from XAML: a 16-pixel rounded track painted with the slider's
    /// Background, invisible repeat buttons so a click on the track pages the value, and a round
    /// white-edged thumb filled with the slider's Tag, so Tag must hold a Brush. The track is named
    /// PART_Track because Slider looks for that name, and its 11-pixel side margins are half the
    /// 22-pixel thumb, so the gradient ends line up with the thumb centre at the minimum and
    /// maximum.
    /// </summary>
    private static ControlTemplate CriarModeloBarraDeCor()
    {
        return (ControlTemplate)System.Windows.Markup.XamlReader.Parse(
            "<ControlTemplate TargetType='Slider' xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'>"
            + "<Grid Height='30' Background='Transparent'>"
            + "<Border Height='16' CornerRadius='8' Margin='11,0' VerticalAlignment='Center' Background='{TemplateBinding Background}'/>"
            + "<Track Name='PART_Track'>"
            + "<Track.DecreaseRepeatButton><RepeatButton Command='Slider.DecreaseLarge' Opacity='0' Focusable='False'/></Track.DecreaseRepeatButton>"
            + "<Track.IncreaseRepeatButton><RepeatButton Command='Slider.IncreaseLarge' Opacity='0' Focusable='False'/></Track.IncreaseRepeatButton>"
            + "<Track.Thumb><Thumb Width='22' Height='22' Cursor='Hand'><Thumb.Template><ControlTemplate TargetType='Thumb'>"
            + "<Ellipse Fill='{Binding Tag, RelativeSource={RelativeSource AncestorType=Slider}}' Stroke='White' StrokeThickness='3'/>"
            + "</ControlTemplate></Thumb.Template></Thumb></Track.Thumb>"
            + "</Track></Grid></ControlTemplate>");
    }

    /// <summary>
    /// Hue in degrees from 0 to under 360. Invalid hex gives 0, and greys, where the channels
    /// differ by less than 1, give 0. For "#FF8000", red is the maximum, (128 − 0) / 255 × 60 ≈
    /// 30.1. For "#FF0080" the result is −30.1, because C# % keeps the sign, and 360 is then added
    /// to give 329.9.
    /// </summary>
    public static double MatizDe(string hex)
    {
        byte r, g, b;
        if (!LuzesConfig.Rgb(hex, out r, out g, out b)) return 0;
        double max = Math.Max(r, Math.Max(g, b));
        double min = Math.Min(r, Math.Min(g, b));
        double d = max - min;
        if (d < 1) return 0;
        double h = max == r ? (g - b) / d % 6 : max == g ? (b - r) / d + 2 : (r - g) / d + 4;
        h *= 60;
        return h < 0 ? h + 360 : h;
    }

    public static string CorDaMatiz(double graus)
    {
        // Full tone, so the colour comes out at the full strength of the hue.
        return CorDaMatiz(graus, 100);
    }

    public static string CorDaMatiz(double graus, double tom)
    {
        // Hue is turned into a 0 to 1 fraction and tone is clamped to 0 to 100 before becoming a
        // fraction. The three bytes come back from EfeitosProprios.DoMatiz and are written as
        // "#RRGGBB" in upper-case hex.
        byte[] rgb = EfeitosProprios.DoMatiz(graus / 360, Math.Max(0, Math.Min(100, tom)) / 100, 1);
        return "#" + rgb[0].ToString("X2") + rgb[1].ToString("X2") + rgb[2].ToString("X2");
    }

    /// <summary>
    /// Tone as a percentage, (max − min) / max × 100. "#FF8000" gives 100, "#FF8080" about 49.8,
    /// black 0, and invalid hex 100.
    /// </summary>
    public static double TomDe(string hex)
    {
        byte r, g, b;
        if (!LuzesConfig.Rgb(hex, out r, out g, out b)) return 100;
        double max = Math.Max(r, Math.Max(g, b));
        double min = Math.Min(r, Math.Min(g, b));
        return max < 1 ? 0 : (max - min) / max * 100;
    }

    /// <summary>
    /// Colour or tone slider starting at 0 with the shared template; IsMoveToPointEnabled makes a
    /// click jump the thumb to the clicked point.
    /// </summary>
    private Slider NovaBarra(string nome, double maximo, Brush fundo, string dica)
    {
        var barra = new Slider { Minimum = 0, Maximum = maximo, Template = ModeloBarraDeCor, Background = fundo, IsMoveToPointEnabled = true, ToolTip = dica };
        AutomationProperties.SetName(barra, nome);
        return barra;
    }

    /// <summary>
    /// Builds the COR and TOM sliders for the general light colour. ler loads them from the config;
    /// a user change writes the colour at once and applies it after a 120 ms debounce.
    /// </summary>
    private FrameworkElement BarraDeCor(ControleLuzes c)
    {
        var arcoIris = new LinearGradientBrush { StartPoint = new Point(0, 0.5), EndPoint = new Point(1, 0.5) };
        // Seven stops at 0, 60, …, 360 degrees; the last one wraps to 0 (360 % 360), so the bar
        // starts and ends on the same red.
        for (int b = 0; b <= 6; b++)
            arcoIris.GradientStops.Add(new GradientStop(B(CorDaMatiz(b * 60 % 360)).Color, b / 6.0));
        var claroForte = new LinearGradientBrush { StartPoint = new Point(0, 0.5), EndPoint = new Point(1, 0.5) };
        claroForte.GradientStops.Add(new GradientStop(Colors.White, 0));
        // End stop of the tone bar; pintarBarras changes it to the current pure hue, so the bar
        // runs from white to that hue.
        var ponta = new GradientStop(Colors.Red, 1);
        claroForte.GradientStops.Add(ponta);
        var barra = NovaBarra("Barra de cor", 359, arcoIris, "Arraste para escolher a sua cor");
        var tom = NovaBarra("Barra de tom", 100, claroForte, "Arraste para deixar a cor mais clara ou mais forte");
        var grade = new Grid { Margin = new Thickness(0, 10, 0, 0) };
        grade.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(46) });
        grade.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grade.RowDefinitions.Add(new RowDefinition());
        grade.RowDefinitions.Add(new RowDefinition());
        System.Action<string, Slider, int> linha = (rotulo, sl, r) =>
        {
            var texto = new TextBlock { Text = rotulo, FontSize = 11.5, Foreground = B("#8B93A7"), VerticalAlignment = VerticalAlignment.Center };
            Grid.SetRow(texto, r);
            Grid.SetRow(sl, r);
            Grid.SetColumn(sl, 1);
            sl.Margin = new Thickness(0, 2, 0, 2);
            grade.Children.Add(texto);
            grade.Children.Add(sl);
        };
        linha("COR", barra, 0);
        linha("TOM", tom, 1);

        // Set while ler moves the sliders in code, so the ValueChanged handler ignores those moves
        // and does not write them back.
        bool sincronizando = false;
        double matiz = MatizDe(c.Config.Cor);
        System.Action pintarBarras = delegate
        {
            // Paints both thumbs: the colour thumb with the pure hue and the tone thumb with the
            // final colour.
            string cor = CorDaMatiz(barra.Value, tom.Value);
            barra.Tag = B(CorDaMatiz(barra.Value));
            tom.Tag = B(cor);
            ponta.Color = B(CorDaMatiz(barra.Value)).Color;
        };
        System.Action ler = delegate
        {
            sincronizando = true;
            double t = TomDe(c.Config.Cor);
            // Cor quase branca não tem matiz: guarda a última para a barra não pular.
            if (t > 2) matiz = MatizDe(c.Config.Cor);
            // The sliders are only moved when the colour they would produce differs from the saved
            // one, so rounding does not move a thumb the user just placed.
            if (!string.Equals(CorDaMatiz(barra.Value, tom.Value), c.Config.Cor, StringComparison.OrdinalIgnoreCase))
            {
                barra.Value = matiz;
                tom.Value = t;
            }
            pintarBarras();
            sincronizando = false;
        };
        // Debounce timer: a drag starts it once, and when it fires it stops itself and applies, so
        // the lights get at most one change about every 120 ms while the config already holds the
        // newest colour.
        var aplicarCor = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(120) };
        aplicarCor.Tick += delegate
        {
            aplicarCor.Stop();
            MudouLuzes(c);
        };
        RoutedPropertyChangedEventHandler<double> mudou = delegate
        {
            if (sincronizando) return;
            // The hue is remembered even when only the tone moved, so a later near-white colour
            // still shows the last hue.
            matiz = barra.Value;
            string cor = CorDaMatiz(barra.Value, tom.Value);
            pintarBarras();
            c.Config.Cor = cor;
            // A general colour clears every part's own colour, and an effect that does not use
            // colours switches to Fixa.
            c.Config.CorDaPeca.Clear();
            if (!EfeitoLuz.UsaCorNo(ModoLuzesSelecionado(c))) c.Config.Modo = "Fixa";
            if (!aplicarCor.IsEnabled) aplicarCor.Start();
        };
        barra.ValueChanged += mudou;
        tom.ValueChanged += mudou;
        sincronizar.Add(ler);
        ler();
        return grade;
    }

    /// <summary>
    /// Palette card: clicking it selects the palette and switches to the rainbow, and it shows as
    /// selected only when both match.
    /// </summary>
    private FrameworkElement LuzPaleta(ControleLuzes c, Paletas.Paleta p)
    {
        var faixa = new LinearGradientBrush { StartPoint = new Point(0, 0.5), EndPoint = new Point(1, 0.5) };
        // One stop more than there are colours, the last one repeating the first, so the sample
        // ends where it starts; three colours give stops at 0, 1/3, 2/3 and 1.
        for (int b = 0; b <= p.Cores.Length; b++)
            faixa.GradientStops.Add(new GradientStop(B(p.Cores[b % p.Cores.Length]).Color, (double)b / p.Cores.Length));
        var amostra = new Border { Height = 20, CornerRadius = new CornerRadius(10), Background = faixa };
        var nome = new TextBlock { Text = p.Nome, FontSize = 11.5, Foreground = B("#C0C6D4"), Margin = new Thickness(2, 4, 0, 0) };
        var conteudo = new StackPanel();
        conteudo.Children.Add(amostra);
        conteudo.Children.Add(nome);
        var caixa = new Border { Child = conteudo, Padding = new Thickness(6), Margin = new Thickness(0, 0, 8, 8), CornerRadius = new CornerRadius(12), BorderThickness = new Thickness(2), Cursor = System.Windows.Input.Cursors.Hand, ToolTip = p.Nome };
        System.Action pintar = delegate
        {
            bool marcada = c.Config.Modo == "ArcoIrisCasado" && c.Config.Paleta == p.Codigo;
            caixa.BorderBrush = marcada ? Brushes.White : B("#22FFFFFF");
            caixa.Background = marcada ? B("#1AFFFFFF") : Brushes.Transparent;
        };
        sincronizar.Add(pintar);
        pintar();
        caixa.MouseLeftButtonUp += delegate
        {
            c.Config.Paleta = p.Codigo;
            c.Config.Modo = "ArcoIrisCasado";
            MudouLuzes(c);
        };
        AutomationProperties.SetName(caixa, "Paleta " + p.Nome);
        return caixa;
    }

    private FrameworkElement LuzBola(ControleLuzes c, string hex, string nome)
    {
        var bola = new Border { Width = 30, Height = 30, CornerRadius = new CornerRadius(15), Background = B(hex), Margin = new Thickness(0, 0, 10, 0), Cursor = System.Windows.Input.Cursors.Hand, BorderThickness = new Thickness(3), ToolTip = nome };
        System.Action pintar = delegate
        {
            // A general colour dot is only marked when the current effect uses a colour and the
            // saved colour equals its hex, ignoring case.
            bola.BorderBrush = EfeitoLuz.UsaCorNo(ModoLuzesSelecionado(c)) && string.Equals(c.Config.Cor, hex, StringComparison.OrdinalIgnoreCase) ? Brushes.White : B("#33000000");
        };
        sincronizar.Add(pintar);
        pintar();
        bola.MouseLeftButtonUp += delegate
        {
            // Choosing a dot sets the general colour, clears every part's own colour, and switches
            // to Fixa if the effect ignores colours.
            c.Config.Cor = hex;
            c.Config.CorDaPeca.Clear();
            if (!EfeitoLuz.UsaCorNo(ModoLuzesSelecionado(c))) c.Config.Modo = "Fixa";
            MudouLuzes(c);
        };
        AutomationProperties.SetName(bola, "Luz " + nome);
        return bola;
    }

    /// <summary>
    /// Chooses the General notice, checked in this order: FPS not selected, needs administrator,
    /// working, any other non-empty text shown as an error, or empty meaning measuring starts when
    /// the HUD appears.
    /// </summary>
    private void AtualizarAviso()
    {
        // A missing state source is treated as empty, which gives the "starts when the HUD
        // appears" text.
        string fps = estadoFps == null ? "" : estadoFps();
        if (!cfg.QuerFps)
        {
            aviso.Text = "Marque FPS em O QUE APARECE para medir os quadros do jogo.";
            aviso.Foreground = B("#8B93A7");
            return;
        }
        if (fps == "admin")
        {
            aviso.Text = "O FPS precisa do Mago Booster como administrador. No ícone perto do relógio, use \"Reabrir como administrador\".";
            aviso.Foreground = B("#FBBF24");
            return;
        }
        if (fps == "ok")
        {
            aviso.Text = "FPS medido pelos eventos do próprio Windows (DirectX 9 a 12), sem mexer no jogo.";
            aviso.Foreground = B("#25D366");
            return;
        }
        if (fps.Length > 0)
        {
            aviso.Text = "O FPS não abriu (" + fps + "). Feche e abra o Mago Booster de novo.";
            aviso.Foreground = B("#FBBF24");
            return;
        }
        aviso.Text = "O FPS começa a medir quando o HUD aparecer na tela.";
        aviso.Foreground = B("#8B93A7");
    }

    /// <summary>
    /// Cyan semibold header used at the top of each group of options.
    /// </summary>
    private static TextBlock Secao(string t)
    {
        return new TextBlock { Text = t, FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = B("#22D3EE"), Margin = new Thickness(0, 18, 0, 8) };
    }

    /// <summary>
    /// Custom checkbox: ligado is read on every repaint and a click calls mudar with the opposite
    /// value. With a width set, the label gets that width minus 30 pixels (the 18-pixel box plus
    /// its 10-pixel margin), so 206 gives 176; without one, the label is capped at 560.
    /// </summary>
    private FrameworkElement Marcar(string texto, System.Func<bool> ligado, System.Action<bool> mudar, double largura)
    {
        var check = new TextBlock { Text = "✓", FontSize = 13, FontWeight = FontWeights.Bold, Foreground = B("#0B1120"), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, -2, 0, 0) };
        var caixa = new Border { Width = 18, Height = 18, CornerRadius = new CornerRadius(5), BorderThickness = new Thickness(1.5), Margin = new Thickness(0, 0, 10, 0), Child = check };
        var linha = new StackPanel { Orientation = Orientation.Horizontal, Background = Brushes.Transparent, Cursor = System.Windows.Input.Cursors.Hand, Margin = new Thickness(0, 5, 0, 5) };
        if (largura > 0) linha.Width = largura;
        linha.Children.Add(caixa);
        linha.Children.Add(new TextBlock { Text = texto, FontSize = 14, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap, MaxWidth = largura > 0 ? largura - 30 : 560 });
        System.Action pintar = delegate
        {
            bool marcado = ligado();
            caixa.Background = marcado ? B("#22D3EE") : Brushes.Transparent;
            caixa.BorderBrush = marcado ? B("#22D3EE") : B("#55FFFFFF");
            check.Visibility = marcado ? Visibility.Visible : Visibility.Hidden;
        };
        sincronizar.Add(pintar);
        pintar();
        linha.MouseLeftButtonUp += delegate
        {
            mudar(!ligado());
            // Repaints itself right after mudar, even when mudar does not run Sincronizar.
            pintar();
        };
        AutomationProperties.SetName(linha, texto);
        return linha;
    }

    /// <summary>
    /// Same selectable style as Opcao, but showing an icon scaled into a 24-pixel-high Viewbox,
    /// with the name as tooltip and accessible name.
    /// </summary>
    private FrameworkElement OpcaoIcone(string nome, FrameworkElement icone, System.Func<bool> ativa, System.Action escolher)
    {
        var caixa = new Viewbox { Height = 24, Child = icone, HorizontalAlignment = HorizontalAlignment.Center };
        var b = new Border { Margin = new Thickness(3), Padding = new Thickness(6, 8, 6, 8), CornerRadius = new CornerRadius(8), BorderThickness = new Thickness(1), Child = caixa, Cursor = System.Windows.Input.Cursors.Hand, ToolTip = nome };
        System.Action pintar = delegate
        {
            bool marcada = ativa();
            b.Background = marcada ? B("#2A22D3EE") : B("#0DFFFFFF");
            b.BorderBrush = marcada ? B("#22D3EE") : B("#22FFFFFF");
            caixa.Opacity = marcada ? 1 : 0.7;
        };
        sincronizar.Add(pintar);
        pintar();
        b.MouseLeftButtonUp += delegate { escolher(); };
        AutomationProperties.SetName(b, nome);
        return b;
    }

    /// <summary>
    /// Dot centred on (x, y): with x 42 and diameter 12 the left edge is at 36. A glow of 0 or less
    /// draws it without a shadow.
    /// </summary>
    private static Ellipse Bolinha(double x, double y, double d, string cor, double brilho = 0)
    {
        var bolinha = new Ellipse { Width = d, Height = d, Fill = B(cor) };
        if (brilho > 0)
            bolinha.Effect = new System.Windows.Media.Effects.DropShadowEffect { Color = B(cor).Color, BlurRadius = brilho, ShadowDepth = 0, Opacity = 1 };
        Canvas.SetLeft(bolinha, x - d / 2);
        Canvas.SetTop(bolinha, y - d / 2);
        return bolinha;
    }

    private static FrameworkElement IconePontoQueCorre()
    {
        var tela = new Canvas { Width = 72, Height = 24 };
        // Seven dim dots 9 pixels apart from x 6 to 60, with a brighter trail and a glowing head
        // drawn over them.
        for (int b = 0; b < 7; b++) tela.Children.Add(Bolinha(6 + b * 9, 12, 6, "#4B5570"));
        tela.Children.Add(Bolinha(24, 12, 7, "#6622D3EE"));
        tela.Children.Add(Bolinha(33, 12, 8, "#AA22D3EE"));
        tela.Children.Add(Bolinha(42, 12, 12, "#22D3EE", 12));
        tela.Children.Add(new Polyline
        {
            Points = new PointCollection { new Point(60, 6), new Point(67, 12), new Point(60, 18) },
            Stroke = B("#22D3EE"),
            StrokeThickness = 2.5,
            StrokeLineJoin = PenLineJoin.Round,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round
        });
        return tela;
    }

    private static FrameworkElement IconeArcoIris()
    {
        var tela = new Canvas { Width = 48, Height = 26 };
        string[] cores = { "#FF3B3B", "#FFD000", "#22E36B", "#2F7BFF" };
        for (int c = 0; c < cores.Length; c++)
        {
            // Four arcs around (24, 25) with radii 22, 17.5, 13 and 8.5; each goes from the left
            // point to the right point as a half circle.
            double raio = 22 - c * 4.5;
            var figura = new PathFigure { StartPoint = new Point(24 - raio, 25) };
            figura.Segments.Add(new ArcSegment(new Point(24 + raio, 25), new Size(raio, raio), 0, false, SweepDirection.Clockwise, true));
            var geometria = new PathGeometry();
            geometria.Figures.Add(figura);
            tela.Children.Add(new Path { Data = geometria, Stroke = B(cores[c]), StrokeThickness = 3.6, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round });
        }
        return tela;
    }

    private static FrameworkElement IconePulso()
    {
        var tela = new Canvas { Width = 64, Height = 26 };
        tela.Children.Add(new Polyline
        {
            Points = new PointCollection { new Point(2, 14), new Point(18, 14), new Point(23, 8), new Point(28, 14), new Point(32, 14), new Point(37, 2), new Point(42, 24), new Point(47, 14), new Point(62, 14) },
            Stroke = B("#FF3D8B"),
            StrokeThickness = 2.8,
            StrokeLineJoin = PenLineJoin.Round,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            Effect = new System.Windows.Media.Effects.DropShadowEffect { Color = B("#FF3D8B").Color, BlurRadius = 8, ShadowDepth = 0, Opacity = 0.9 }
        });
        return tela;
    }

    private static FrameworkElement IconeVarredura()
    {
        var tela = new Canvas { Width = 64, Height = 26 };
        for (int b = 0; b < 8; b++)
        {
            // Of the eight dots placed every 6.2 pixels, only positions 3 and 4 are lit, with
            // arrows at both ends.
            bool aceso = b >= 3 && b <= 4;
            var led = new Ellipse { Width = 6, Height = 6, Fill = B(aceso ? "#00E5FF" : "#2A3142") };
            if (aceso) led.Effect = new System.Windows.Media.Effects.DropShadowEffect { Color = B("#00E5FF").Color, BlurRadius = 8, ShadowDepth = 0, Opacity = 0.9 };
            Canvas.SetLeft(led, 9 + b * 6.2);
            Canvas.SetTop(led, 10);
            tela.Children.Add(led);
        }
        Point[][] setas =
        {
            new[] { new Point(6, 9), new Point(2, 13), new Point(6, 17) },
            new[] { new Point(58, 9), new Point(62, 13), new Point(58, 17) }
        };
        foreach (Point[] seta in setas)
            tela.Children.Add(new Polyline { Points = new PointCollection(seta), Stroke = B("#C0C6D4"), StrokeThickness = 2, StrokeLineJoin = PenLineJoin.Round, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round });
        return tela;
    }

    private static FrameworkElement IconeAgua()
    {
        var tela = new Canvas { Width = 48, Height = 26 };
        tela.Children.Add(new Path
        {
            Data = Geometry.Parse("M 24,1 C 24,1 15,12 15,17 A 9,9 0 0 0 33,17 C 33,12 24,1 24,1 Z"),
            Fill = B("#2F9BFF"),
            Effect = new System.Windows.Media.Effects.DropShadowEffect { Color = B("#2F9BFF").Color, BlurRadius = 8, ShadowDepth = 0, Opacity = 0.9 }
        });
        tela.Children.Add(new Path { Data = Geometry.Parse("M 20,15 Q 20,19 23,21"), Stroke = B("#CFE8FF"), StrokeThickness = 1.6, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round });
        return tela;
    }

    private static FrameworkElement IconeOnda()
    {
        var tela = new Canvas { Width = 64, Height = 26 };
        var pontos = new PointCollection();
        // 31 points from x 2 to 62; the angle runs over 4π, so the line draws two full sine waves
        // of height 8 around y 13.
        for (int c = 0; c <= 30; c++)
            pontos.Add(new Point(2 + c * 2, 13 - 8 * Math.Sin(c / 30.0 * 4 * Math.PI)));
        var cores = new LinearGradientBrush { StartPoint = new Point(0, 0.5), EndPoint = new Point(1, 0.5) };
        cores.GradientStops.Add(new GradientStop(B("#FF3B3B").Color, 0));
        cores.GradientStops.Add(new GradientStop(B("#FFD000").Color, 0.35));
        cores.GradientStops.Add(new GradientStop(B("#22E36B").Color, 0.65));
        cores.GradientStops.Add(new GradientStop(B("#2F7BFF").Color, 1));
        tela.Children.Add(new Polyline { Points = pontos, Stroke = cores, StrokeThickness = 2.8, StrokeLineJoin = PenLineJoin.Round, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round });
        return tela;
    }

    /// <summary>
    /// Thermometer icon with a gradient tube, a red bulb and the given short label to its right.
    /// </summary>
    private static FrameworkElement IconeTemperatura(string deQuem)
    {
        var tela = new Canvas { Width = 48, Height = 26 };
        var escala = new LinearGradientBrush { StartPoint = new Point(0.5, 1), EndPoint = new Point(0.5, 0) };
        escala.GradientStops.Add(new GradientStop(B("#FF1E1E").Color, 0));
        escala.GradientStops.Add(new GradientStop(B("#FF9A00").Color, 0.45));
        escala.GradientStops.Add(new GradientStop(B("#2F6BFF").Color, 1));
        var tubo = new Border { Width = 9, Height = 19, CornerRadius = new CornerRadius(4.5), Background = escala, BorderBrush = B("#C0C6D4"), BorderThickness = new Thickness(1.2) };
        Canvas.SetLeft(tubo, 11.5);
        Canvas.SetTop(tubo, 0);
        tela.Children.Add(tubo);
        var bulbo = new Ellipse { Width = 13, Height = 13, Fill = B("#FF1E1E"), Stroke = B("#C0C6D4"), StrokeThickness = 1.2, Effect = new System.Windows.Media.Effects.DropShadowEffect { Color = B("#FF1E1E").Color, BlurRadius = 8, ShadowDepth = 0, Opacity = 0.9 } };
        Canvas.SetLeft(bulbo, 9.5);
        Canvas.SetTop(bulbo, 13);
        tela.Children.Add(bulbo);
        var rotulo = new TextBlock { Text = deQuem, FontSize = 10, FontWeight = FontWeights.Bold, Foreground = B("#C0C6D4") };
        Canvas.SetLeft(rotulo, 25);
        Canvas.SetTop(rotulo, 7);
        tela.Children.Add(rotulo);
        return tela;
    }

    /// <summary>
    /// Temperature legend: a gradient bar, labelled degree marks and a title with the current
    /// readings, refreshed every two seconds and on every Sincronizar pass.
    /// </summary>
    private FrameworkElement LegendaDoCalor(ControleLuzes c)
    {
        var painel = new StackPanel { Margin = new Thickness(3, 6, 3, 4) };
        var titulo = new TextBlock { FontSize = 11.5, Foreground = B("#8B93A7") };
        AutomationProperties.SetName(titulo, "Temperatura agora");
        painel.Children.Add(titulo);
        var faixa = new LinearGradientBrush { StartPoint = new Point(0, 0.5), EndPoint = new Point(1, 0.5) };
        double[] graus = EfeitosProprios.GrausDaEscala;
        for (int f = 0; f < graus.Length; f++)
            faixa.GradientStops.Add(new GradientStop(B(EfeitosProprios.CoresDaEscala[f]).Color, (graus[f] - graus[0]) / (graus[graus.Length - 1] - graus[0])));
        painel.Children.Add(new Border { Height = 10, CornerRadius = new CornerRadius(5), Background = faixa, Margin = new Thickness(0, 5, 0, 3) });
        var marcas = new Grid();
        var textos = new List<TextBlock>();
        for (int h = 0; h < graus.Length; h++)
        {
            marcas.ColumnDefinitions.Add(new ColumnDefinition());
            var marca = new TextBlock
            {
                Text = graus[h].ToString("0") + " °C",
                FontSize = 11,
                Foreground = B("#8B93A7"),
                HorizontalAlignment = h == 0 ? HorizontalAlignment.Left : h == graus.Length - 1 ? HorizontalAlignment.Right : HorizontalAlignment.Center
            };
            Grid.SetColumn(marca, h);
            marcas.Children.Add(marca);
            textos.Add(marca);
        }
        painel.Children.Add(marcas);
        System.Func<System.Func<int>, string, string> leitura = (fonte, nome) =>
        {
            // A missing source leaves its reading out of the title; a reading that throws or is
            // negative shows "lendo …" instead.
            if (fonte == null) return null;
            int lido = -1;
            try { lido = fonte(); } catch { }
            if (lido < 0) return "lendo " + nome + "...";
            return nome + " agora: " + lido + " °C";
        };
        System.Action mostrar = delegate
        {
            var partes = new List<string>();
            string gpu = leitura(luzesTela.Temperatura, "placa de vídeo");
            string cpu = leitura(luzesTela.TemperaturaCpu, "processador");
            if (gpu != null) partes.Add(gpu);
            if (cpu != null) partes.Add(cpu);
            titulo.Text = "LUZ DE TEMPERATURA · " + string.Join(" · ", partes) + (EfeitosProprios.EhCalor(c.Config.Modo) ? "" : " · clique num termômetro para ligar");
            // The marks show the processor scale when the processor temperature mode is selected,
            // using the water cooler variant when it is set, and the default scale otherwise.
            double[] escala = c.Config.Modo == "TemperaturaCpuCasada" ? EfeitosProprios.EscalaCpu(c.Config.EscalaCpuAgua) : EfeitosProprios.GrausDaEscala;
            for (int v = 0; v < textos.Count; v++) textos[v].Text = escala[v].ToString("0") + " °C";
        };
        mostrar();
        // This timer starts at once rather than on Loaded, and it is stopped when the window
        // closes.
        var relogio = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        relogio.Tick += delegate { mostrar(); };
        relogio.Start();
        Janela.Closed += delegate { relogio.Stop(); };
        sincronizar.Add(mostrar);
        return painel;
    }

    private static FrameworkElement IconeTamanho(int acesos)
    {
        var tela = new Canvas { Width = 76, Height = 16 };
        // Eight dots 9.1 pixels apart; the first acesos ones are larger and glow, so 4 lights half
        // the row.
        for (int b = 0; b < 8; b++)
            tela.Children.Add(b < acesos ? Bolinha(6 + b * 9.1, 8, 7, "#22D3EE", 6) : Bolinha(6 + b * 9.1, 8, 5, "#3A4256"));
        return tela;
    }

    /// <summary>
    /// Generic selectable button: ativa decides the highlight each time it repaints, and the
    /// repaint is added to sincronizar so the highlight follows config changes made elsewhere.
    /// </summary>
    private FrameworkElement Opcao(string texto, System.Func<bool> ativa, System.Action escolher)
    {
        var tb = new TextBlock { Text = texto, FontSize = 13, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        var b = new Border { Margin = new Thickness(3), Padding = new Thickness(6, 9, 6, 9), CornerRadius = new CornerRadius(8), BorderThickness = new Thickness(1), Child = tb, Cursor = System.Windows.Input.Cursors.Hand };
        System.Action pintar = delegate
        {
            bool marcada = ativa();
            b.Background = marcada ? B("#2A22D3EE") : B("#0DFFFFFF");
            b.BorderBrush = marcada ? B("#22D3EE") : B("#22FFFFFF");
            tb.Foreground = marcada ? Brushes.White : B("#C0C6D4");
            tb.FontWeight = marcada ? FontWeights.SemiBold : FontWeights.Normal;
        };
        sincronizar.Add(pintar);
        pintar();
        b.MouseLeftButtonUp += delegate { escolher(); };
        AutomationProperties.SetName(b, texto);
        return b;
    }

    /// <summary>
    /// Slider with a value label. The value is set before the handler is attached, so building it
    /// never calls mudar. Later moves call mudar only when the value differs from the current
    /// setting by more than 0.01, so a slider moved to the value already saved does not write it
    /// back.
    /// </summary>
    private static FrameworkElement Deslizar(double min, double max, double passo, System.Func<double> valor, System.Action<double> mudar, System.Func<double, string> formato)
    {
        var grade = new Grid();
        grade.ColumnDefinitions.Add(new ColumnDefinition());
        grade.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(64) });
        var s = new Slider { Minimum = min, Maximum = max, TickFrequency = passo, IsSnapToTickEnabled = true, Value = valor(), VerticalAlignment = VerticalAlignment.Center };
        var t = new TextBlock { Text = formato(valor()), FontSize = 14, FontWeight = FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
        s.ValueChanged += delegate
        {
            t.Text = formato(s.Value);
            if (Math.Abs(s.Value - valor()) > 0.01) mudar(s.Value);
        };
        Grid.SetColumn(t, 1);
        grade.Children.Add(s);
        grade.Children.Add(t);
        return grade;
    }

    /// <summary>
    /// Deslizar plus a repaint action that moves the slider back to the setting when they differ.
    /// It depends on Deslizar adding the slider first and the label second.
    /// </summary>
    private FrameworkElement DeslizarVivo(double min, double max, double passo, System.Func<double> valor, System.Action<double> mudar, System.Func<double, string> formato, string nome)
    {
        var grade = (Grid)Deslizar(min, max, passo, valor, mudar, formato);
        var s = (Slider)grade.Children[0];
        var t = (TextBlock)grade.Children[1];
        AutomationProperties.SetName(s, nome);
        sincronizar.Add(delegate
        {
            if (Math.Abs(s.Value - valor()) > 0.01)
            {
                // Setting the value raises ValueChanged, but the value now matches the setting, so
                // mudar is not called again.
                s.Value = valor();
                t.Text = formato(valor());
            }
        });
        return grade;
    }

    /// <summary>
    /// HUD number colour dot, marked when cfg.Cor equals its hex ignoring case; clicking stores the
    /// hex and runs Mudou.
    /// </summary>
    private FrameworkElement CorBola(string hex, string nome)
    {
        var bola = new Border { Width = 30, Height = 30, CornerRadius = new CornerRadius(15), Background = B(hex), Margin = new Thickness(0, 0, 10, 0), Cursor = System.Windows.Input.Cursors.Hand, BorderThickness = new Thickness(3), ToolTip = nome };
        System.Action pintar = delegate
        {
            bola.BorderBrush = string.Equals(cfg.Cor, hex, StringComparison.OrdinalIgnoreCase) ? Brushes.White : B("#33000000");
        };
        sincronizar.Add(pintar);
        pintar();
        bola.MouseLeftButtonUp += delegate
        {
            cfg.Cor = hex;
            Mudou();
        };
        AutomationProperties.SetName(bola, "Cor " + nome);
        return bola;
    }

    /// <summary>
    /// Wording for one fan page; a null Titulo means MontarVentoinha adds no header.
    /// </summary>
    private class TextosVentoinha
    {
        public string Titulo;
        public string SemControle;
        public string BloqueioExplica;
        public string Auto;
        public string NotaAuto;
        public string Decide;
        public string Termo;
        public string Quente;
    }
}
