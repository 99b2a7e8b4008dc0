using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace CydaZo
{
    public partial class Tela
    {
        // ============================================================ NAVEGAÇÃO

        // A página de cada item do menu. As sete categorias de ajustes dividem a PgAjustes.
        FrameworkElement PaginaDe(string nome)
        {
            switch (nome)
            {
                case "Início": return PgInicio;
                case "Modo Jogo": return PgModoJogo;
                case "Internet para jogos": return E<FrameworkElement>("PgInternet");
                case "Monitor": return PgMonitor;
                case "Limpeza": return PgLimpeza;
                case "Inicialização": return PgInicializacao;
                case "Celular": return E<FrameworkElement>("PgCelular");
                case "Desinstalar programas": return PgDesinstalar;
                case "Sobras de programas": return E<FrameworkElement>("PgSobras");
                case "Atualizar programas": return PgAtualizar;
                case "Atualizar drivers": return E<FrameworkElement>("PgDrivers");
                case "Saúde do disco": return PgDisco;
                case "Analisador de disco": return PgAnalisador;
                case "Relatório para cliente": return PgRelatorio;
                case "Ferramentas": return PgFerramentas;
                case "Histórico": return PgHistorico;
                default: return PgAjustes;
            }
        }

        /// <summary>
        /// Abre a página do menu com esse nome. Chamado pelo clique no menu e pelo código
        /// (pedidos de fora, capturas, causas do PC lento).
        /// </summary>
        void Mostrar(string nome)
        {
            // Vindo do código, marca o item do menu: o Checked dele chama Mostrar de novo.
            RadioButton opcao;
            if (nav.TryGetValue(nome, out opcao) && opcao.IsChecked != true) { opcao.IsChecked = true; return; }

            string[] item = Menu.FirstOrDefault(m => m[0] == nome);
            Titulo.Text = nome;
            Subtitulo.Text = item != null ? item[2] : "";

            FrameworkElement pagina = PaginaDe(nome);
            foreach (FrameworkElement p in Paginas.Children.OfType<FrameworkElement>())
                p.Visibility = p == pagina ? Visibility.Visible : Visibility.Collapsed;
            PaginasDesloca.BeginAnimation(TranslateTransform.YProperty,
                new DoubleAnimation(14, 0, TimeSpan.FromMilliseconds(200)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });

            // O monitor e o celular só trabalham com a página aberta.
            if (nome != "Monitor") monitorLigado = false;
            if (nome != "Celular") FecharAbaCelular();

            bool ehAjuste = pagina == PgAjustes;
            categoriaAtual = ehAjuste ? nome : null;
            ResumoCategoria.Visibility = ehAjuste ? Visibility.Visible : Visibility.Collapsed;
            AcoesAjustes.Visibility = ehAjuste ? Visibility.Visible : Visibility.Collapsed;
            if (ehAjuste)
            {
                ListaAjustes.ItemsSource = DaCategoria();
                AtualizarResumoCategoria();
                return;
            }

            // Cada página lê o que mostra na primeira vez que abre.
            switch (nome)
            {
                case "Modo Jogo": AtualizarModoJogoUi(); _ = CarregarApps(); break;
                case "Internet para jogos": if (!internetMontada) MontarInternet(null, null, null); break;
                case "Monitor": LigarMonitor(); break;
                case "Inicialização": if (listaInicio.Count == 0) _ = CarregarInicio(); break;
                case "Celular": AbrirAbaCelular(); break;
                case "Desinstalar programas": if (!programasCarregados) _ = CarregarProgramas(); break;
                case "Sobras de programas": if (!sobrasCarregadas) _ = CarregarSobras(); break;
                case "Atualizar programas": if (!atualCarregado) _ = CarregarAtualizacoes(); break;
                case "Atualizar drivers": if (!driversCarregados) _ = ProcurarDrivers(); break;
                case "Saúde do disco": if (!discosCarregados) _ = DiscosPuxar(); break;
                case "Analisador de disco": MontarDiscosAnalisador(); break;
                case "Relatório para cliente": AtualizarRelatorioUi(true); break;
                case "Ferramentas": _ = LerDns(); break;
                case "Histórico": AtualizarHistorico(); break;
            }
        }

        // Os ajustes da categoria aberta no menu.
        List<AjusteVM> DaCategoria()
        {
            return ajustes.Where(a => a.Ajuste.Categoria == categoriaAtual).ToList();
        }

        // Um ajuste só, pelo mesmo caminho dos marcados (com a releitura que confere).
        void AplicarAjuste(AjusteVM a, Contexto c, Resultado res)
        {
            RodarAjustes(c, new List<AjusteVM> { a }, true, 0, 1, res);
        }

        void MostrarTerminal(bool mostrar)
        {
            Terminal.Visibility = mostrar ? Visibility.Visible : Visibility.Collapsed;
        }

        // Aviso com um botão: o texto dele e o que ele faz depois de fechar.
        async Task Popup(string titulo, string texto, (string Texto, Action Acao, string Dica, Style Estilo) botao)
        {
            await Perguntar(titulo, texto, botao.Texto, null, false);
            botao.Acao?.Invoke();
        }

        static void Escrever(string caminho, string texto)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(caminho));
            File.WriteAllText(caminho, texto);
        }

        // ============================================================ FERRAMENTAS

        /// <summary>
        /// Um cartão-botão da aba Ferramentas. Com ação, o clique confere a chave e o
        /// administrador e roda a ação na barra de progresso; sem ação, quem chama liga o
        /// clique. releDns marca as que mudam o DNS: depois delas o DNS atual é lido de novo.
        /// </summary>
        Button Ferramenta(string icone, string titulo, string texto, bool precisaAdmin, Action<Contexto> acao, bool releDns = false)
        {
            var conteudo = new StackPanel();
            conteudo.Children.Add(new TextBlock { Text = icone, FontFamily = (FontFamily)Janela.FindResource("Icones"), FontSize = 22, Foreground = Cores.Ciano });
            conteudo.Children.Add(new TextBlock { Text = titulo, FontSize = 14, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 8, 0, 0), TextWrapping = TextWrapping.Wrap });
            conteudo.Children.Add(new TextBlock { Text = texto, FontSize = 12, Foreground = Cores.Cinza, Margin = new Thickness(0, 4, 0, 0), TextWrapping = TextWrapping.Wrap });
            var bt = new Button
            {
                Content = conteudo, Width = 250, Margin = new Thickness(0, 0, 10, 10),
                HorizontalContentAlignment = HorizontalAlignment.Left, Style = (Style)Janela.FindResource("BotaoVidro")
            };
            System.Windows.Automation.AutomationProperties.SetName(bt, titulo);
            if (acao != null)
                bt.Click += new AcaoBotao { tela = this, titulo = titulo, precisaAdmin = precisaAdmin, acao = acao, dns = releDns }.Clicar;
            return bt;
        }

        // ============================================================ BOTÕES

        /// <summary>Liga os botões do layout às ações da janela (o XAML não tem eventos).</summary>
        void LigarBotoes()
        {
            // Ajustes: aplicar e desfazer os marcados; o Boost aplica o recomendado.
            BtAplicar.Click += (s, e) => Executar();
            BtReverter.Click += (s, e) => reverterMarcados();   // Executar(false): reverte os marcados
            BtOtimizar.Click += (s, e) => otimizacaoRecomendada();
            BtTerminal.Click += (s, e) => MostrarTerminal(Terminal.Visibility != Visibility.Visible);

            // Licença e atualização do aplicativo
            BtLicenca.Click += (s, e) => AbrirAtivacao(null);
            LicAtivar.Click += LicAtivar_Click;
            LicCampo.KeyDown += LicCampo_KeyDown;
            LicFechar.Click += (s, e) => FecharAtivacao();
            LicComprar.Click += (s, e) => RenovarAgora();
            LicRemover.Click += RemoverChaveClique;
            BtAtualizar.Click += async (s, e) => await Atualizar(true);
            E<Button>("FaixaAtualizarBotao").Click += async (s, e) => await Atualizar(false);

            // Limpeza, histórico
            E<Button>("BtLimpar").Click += (s, e) => _ = RodarLimpeza();
            E<Button>("BtMedirLimpeza").Click += MedirLimpezaClique;
            E<Button>("BtDesfazerTudo").Click += (s, e) => AoDesfazerTudo();

            // Modo Jogo, inicialização
            BtModoJogo.Click += AlternarModoJogo;
            ListaInicio.MouseDoubleClick += RecarregarInicioClique;

            // Internet, drivers, programas
            E<Button>("BtTestarInternet").Click += (s, e) => AoTestarInternet();
            E<Button>("BtProcurarDrivers").Click += (s, e) => AoCarregarDrivers();
            E<Button>("BtInstalarDrivers").Click += (s, e) => AoInstalarDrivers();
            E<Button>("BtAtualizarProgramas").Click += (s, e) => AoAtualizarMarcados();
            BuscaProgramas.TextChanged += (s, e) =>
            {
                BuscaDica.Visibility = BuscaProgramas.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
                FiltrarProgramas();
            };

            // Sobras e quarentena
            E<Button>("BtSobrasAplicar").Click += QuarentenarMarcados;
            E<Button>("BtSobrasAviso").Click += (s, e) => { VigiaDesinstalacao.Ligar(!VigiaDesinstalacao.Ligado()); AtualizarChaveSobrasAviso(); };
            E<Button>("BtSobrasDados").Click += (s, e) => { sobrasMostrarDados = !sobrasMostrarDados; MostrarListaSobras(); };

            // Analisador de disco
            E<Button>("BtAnalisar").Click += AnalisarDiscoClique;
            BtVoltarPasta.Click += (s, e) => { if (pastaAtual != null && pastaAtual.Mae != null) MostrarPasta(pastaAtual.Mae); };
            BtAbrirPastaAtual.Click += (s, e) => { if (pastaAtual != null) AbrirNoExplorador(pastaAtual.Caminho, false); };

            // Relatório para cliente
            BtIniciarAtendimento.Click += (s, e) => iniciarAtendimento();
            BtFinalizarAtendimento.Click += (s, e) => finalizarAtendimento();
            BtCancelarAtendimento.Click += (s, e) => AoCancelarAtendimento();
        }
    }
}
