/*
 * Runs WPF tests that open the real settings screen on its lights section against a fake lights
 * device, and returns the number of failed checks. After each check the whole report file is
 * rewritten. OutraThread and Rodar both refuse to run without a separate data folder. Each creates
 * an Application with explicit shutdown, queues an async test body on its dispatcher and pumps
 * messages until that body calls Shutdown. Then each appends a totals line. Montar builds a
 * controller over a fresh LuzFalsa whose files sit in a per-case subfolder, Abrir wraps it in a
 * HudAjustes screen, and Tem checks whether a named element can be found in that window.
 */
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;

namespace CydaZo
{
    // Primeiro teste com a janela de verdade aberta (WPF e STA). Monta a tela com
    // o aparelho falso de TesteControleLuzes e olha, pelo visual, quem aparece:
    // um PC limitado tem que esconder o ponto, as paletas, o tamanho e a
    // velocidade fina e mostrar os controles que continuam funcionando; um PC
    // completo tem que mostrar tudo como sempre foi.
    public static class TesteTelaLuzes
    {
        /// <summary>
        /// Checks that the screen still opens when HudAjustes.CoresLuz is first read on a
        /// background thread, while another thread keeps reading it, and when two separate STA
        /// threads open it at once. Returns the failure count, or 1 when the folder guard aborts.
        /// </summary>
        public static int OutraThread(string relatorio)
        {
            var pastaTeste = System.Environment.GetEnvironmentVariable("MAGO_PASTA_DADOS");
            var pastaReal = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "CydaZo");
            // Refuses to run unless MAGO_PASTA_DADOS names a folder other than the app's own
            // LocalApplicationData\CydaZo. This keeps the config and original-state files these
            // tests write away from real user data. The trailing backslash is trimmed so that
            // "...\CydaZo\" still counts as the real folder.
            if (string.IsNullOrWhiteSpace(pastaTeste) || System.IO.Path.GetFullPath(pastaTeste).TrimEnd('\\').Equals(pastaReal, System.StringComparison.OrdinalIgnoreCase))
            {
                System.IO.File.WriteAllText(relatorio, "ABORTADO: exige MAGO_PASTA_DADOS separado do aplicativo real.", System.Text.Encoding.UTF8);
                return 1;
            }
            // A GUID-named subfolder keeps repeated runs from sharing config files, and each
            // abrirEFechar call adds its own subfolder below it.
            var pasta = System.IO.Path.Combine(pastaTeste, "thread-" + System.Guid.NewGuid().ToString("N"));
            var log = new StringBuilder();
            int falhas = 0, testes = 0;
            // Records one check. Counters and log are updated under a lock on log because the
            // PESADO stage calls this from two worker threads as well as the dispatcher. The
            // report is rewritten each time, so results so far stay on disk even if a later step
            // hangs.
            System.Action<bool, string> ok = (passou, nome) =>
                    {
                        lock (log)
                        {
                            testes++;
                            if (!passou) falhas++;
                            log.AppendLine((passou ? "ok     " : "FALHA  ") + nome);
                            System.IO.File.WriteAllText(relatorio, log.ToString(), System.Text.Encoding.UTF8);
                        }
                    };
            // Returns an empty string on success, "barras ausentes" when either bar is missing, or
            // an exception's type and message. Builds a complete-board controller in mode "Fixa",
            // opens the screen with both sensors (mask 3) and closes the window in finally before
            // the using block disposes the controller.
            System.Func<string, string> abrirEFechar = sub =>
            {
                TesteControleLuzes.LuzFalsa falso;
                using (var c = Montar(System.IO.Path.Combine(pasta, sub), false, "Fixa", out falso))
                {
                    try
                    {
                        var tela = Abrir(c, 3);
                        try
                        {
                            return Tem(tela, "Barra de cor") && Tem(tela, "Barra de tom") ? "" : "barras ausentes";
                        }
                        finally
                        {
                            tela.Janela.Close();
                        }
                    }
                    catch (System.Exception e)
                    {
                        return e.GetType().Name + ": " + e.Message;
                    }
                }
            };
            log.AppendLine("LEVE: a ponte do celular toca a classe primeiro, numa thread de fundo, e depois o Alt+M abre");
            // roda em thread de fundo do mesmo jeito que a ponte do celular
            // toca as luzes antes de a pessoa apertar Alt+M
            var quantasCores = Task.Run(() => HudAjustes.CoresLuz.GetLength(0)).Result;
            // Passes whenever the table has at least one row.
            ok(quantasCores > 0, "ponte leu as cores na thread dela: " + quantasCores);
            // With OnExplicitShutdown, closing a test window does not end the message loop; only
            // the app.Shutdown in finally does.
            var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
            // BeginInvoke queues the async body, so it starts once app.Run begins pumping. Each
            // await hands control back to that loop, so windows can render between steps.
            app.Dispatcher.BeginInvoke(new System.Action(async () =>
            {
                try
                {
                    string erro = abrirEFechar("leve");
                    ok(erro == "", "tela de ajustes abre depois da ponte " + erro);
                    log.AppendLine("MEDIO: 20 aberturas seguidas com a ponte lendo as luzes ao mesmo tempo");
                    var parar = false;
                    // The reader loops over CoresLuz with 1 ms sleeps until the captured parar
                    // flag turns true. Its sum n being above zero proves it actually read at least
                    // once during the openings.
                    var leitura = Task.Run(() => { int n = 0; while (!parar) { n += HudAjustes.CoresLuz.GetLength(0); System.Threading.Thread.Sleep(1); } return n; });
                    int aberturas = 0;
                    for (int i = 0; i < 20; i++)
                    {
                        if (abrirEFechar("medio-" + i) == "") aberturas++;
                        // The 10 ms pause lets the dispatcher process pending work between one
                        // opening and the next.
                        await Task.Delay(10);
                    }
                    parar = true;
                    // leitura.Result waits for the reader to notice parar and return its total.
                    ok(aberturas == 20 && leitura.Result > 0, "20 de 20 aberturas sem erro: " + aberturas);
                    log.AppendLine("PESADO: duas threads de janela diferentes abrindo a tela ao mesmo tempo, 5 vezes cada");
                    var resultados = new string[2];
                    var threads = new System.Threading.Thread[2];
                    for (int t = 0; t < 2; t++)
                    {
                        int k = t;
                        // k copies t so each lambda keeps its own index. The loop stops at the
                        // first error and stores either "" or that error in resultados[k].
                        threads[k] = new System.Threading.Thread(() =>
                        {
                            string e = "";
                            for (int i = 0; i < 5 && e == ""; i++) e = abrirEFechar("pesado-" + k + "-" + i);
                            resultados[k] = e;
                            // Shuts down the dispatcher that this worker thread's windows created,
                            // once its openings are done.
                            System.Windows.Threading.Dispatcher.CurrentDispatcher.InvokeShutdown();
                        });
                        // WPF windows need an STA thread, so the apartment state is set before
                        // Start.
                        threads[k].SetApartmentState(System.Threading.ApartmentState.STA);
                        threads[k].Start();
                    }
                    // Each Join runs inside Task.Run and is awaited, so the main dispatcher keeps
                    // pumping messages instead of blocking while the workers finish.
                    foreach (var esta in threads) await Task.Run(() => esta.Join());
                    ok(resultados[0] == "" && resultados[1] == "", "as duas threads abriram sem erro " + resultados[0] + " " + resultados[1]);
                    // One last opening on the main thread after both workers have ended.
                    erro = abrirEFechar("depois");
                    ok(erro == "", "a thread principal continua abrindo depois das outras " + erro);
                }
                catch (System.Exception e)
                {
                    // Takes the same lock as ok so the counters stay consistent; the exception
                    // counts as one extra failure.
                    lock (log)
                    {
                        falhas++;
                        log.AppendLine("ERRO: " + e);
                    }
                }
                finally
                {
                    // Closes any window still open, for example after an exception, before
                    // shutting down. ToArray takes a snapshot because closing a window changes
                    // app.Windows.
                    foreach (var window in System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Cast<System.Windows.Window>(app.Windows)))
                        window.Close();
                    app.Shutdown();
                }
            }));
            // Blocks until the queued body calls Shutdown; after that the counters are final.
            app.Run();
            log.AppendLine("testes: " + testes + "; falhas: " + falhas);
            System.IO.File.WriteAllText(relatorio, log.ToString(), System.Text.Encoding.UTF8);
            return falhas;
        }

        /// <summary>
        /// A control counts as shown when TesteControleLuzes.Achar returns something for that name
        /// in the screen's window.
        /// </summary>
        private static bool Tem(HudAjustes tela, string nome)
        {
            return TesteControleLuzes.Achar(tela.Janela, nome) != null;
        }

        // a tela nova aberta de verdade
        private static HudAjustes Abrir(ControleLuzes c, int sensores, System.Func<bool> pago = null)
        {
            // sensores is a bit mask: bit 1 supplies a GPU temperature of 65 and bit 2 a CPU
            // temperature of 70. For example, 3 gives both, 2 gives only the CPU and 0 leaves both
            // null.
            var luzes = new LuzesNaTela { Situacao = () => "ok", Controle = () => c,
                Instalar = () => { }, AbrirPastaDoRelatorio = false,
                Temperatura = (sensores & 1) != 0 ? (System.Func<int>)(() => 65) : null,
                TemperaturaCpu = (sensores & 2) != 0 ? (System.Func<int>)(() => 70) : null };
            // The pago callback is passed through unchanged (null by default). UpdateLayout forces
            // a layout pass so the checks that follow see the section that was just selected.
            var tela = new HudAjustes(new HudConfig(), () => { }, () => "ok", null, luzes, pago, null, null, null, null);
            TesteControleLuzes.Mostrar(tela);
            tela.MostrarSecao("luzes");
            tela.Janela.UpdateLayout();
            return tela;
        }

        /// <summary>
        /// soChip sets SoModoDoChipNaPlaca on the fake. The config starts with the scan marked
        /// done, colour "#00FF3C" and palette "fogo", and its config and original-state files go in
        /// the given folder. EsperaEntreGravacoesMs is 0, so writes are not spaced out. The caller
        /// owns the controller and disposes it.
        /// </summary>
        private static ControleLuzes Montar(string pasta, bool soChip, string modo, out TesteControleLuzes.LuzFalsa falso)
        {
            System.IO.Directory.CreateDirectory(pasta);
            falso = new TesteControleLuzes.LuzFalsa { SoModoDoChipNaPlaca = soChip };
            var cfg = new LuzesConfig { Modo = modo, VarreduraFeita = true, Cor = "#00FF3C", Paleta = "fogo" };
            var c = new ControleLuzes(falso, cfg, System.IO.Path.Combine(pasta, "config.txt"), System.IO.Path.Combine(pasta, "original.txt"))
            {
                Temperatura = () => 65, TemperaturaCpu = () => 70, EsperaEntreGravacoesMs = 0
            };
            c.Iniciar(0);
            return c;
        }

        /// <summary>
        /// Same folder guard and report handling as OutraThread, but ok takes no lock because every
        /// check runs on the dispatcher thread. Screenshots go in a "fotos" folder next to the
        /// report.
        /// </summary>
        public static int Rodar(string relatorio)
        {
            var pastaTeste = System.Environment.GetEnvironmentVariable("MAGO_PASTA_DADOS");
            var pastaReal = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "CydaZo");
            if (string.IsNullOrWhiteSpace(pastaTeste) || System.IO.Path.GetFullPath(pastaTeste).TrimEnd('\\').Equals(pastaReal, System.StringComparison.OrdinalIgnoreCase))
            {
                System.IO.File.WriteAllText(relatorio, "ABORTADO: exige MAGO_PASTA_DADOS separado do aplicativo real.", System.Text.Encoding.UTF8);
                return 1;
            }
            var pasta = System.IO.Path.Combine(pastaTeste, "tela-" + System.Guid.NewGuid().ToString("N"));
            System.IO.Directory.CreateDirectory(pasta);
            var fotos = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(relatorio)), "fotos");
            System.IO.Directory.CreateDirectory(fotos);
            var log = new StringBuilder();
            int falhas = 0, testes = 0;
            System.Action<bool, string> ok = (passou, nome) =>
                    {
                        testes++;
                        if (!passou) falhas++;
                        log.AppendLine((passou ? "ok     " : "FALHA  ") + nome);
                        System.IO.File.WriteAllText(relatorio, log.ToString(), System.Text.Encoding.UTF8);
                    };
            var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
            app.Dispatcher.BeginInvoke(new System.Action(async () =>
            {
                // An exception ends the remaining checks, is logged, and counts as one failure.
                try { await Executar(pasta, fotos, log, ok); }
                catch (System.Exception e) { falhas++; log.AppendLine("ERRO: " + e); }
                finally
                {
                    foreach (var window in System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Cast<System.Windows.Window>(app.Windows)))
                        window.Close();
                    app.Shutdown();
                }
            }));
            app.Run();
            log.AppendLine("testes: " + testes + "; falhas: " + falhas);
            System.IO.File.WriteAllText(relatorio, log.ToString(), System.Text.Encoding.UTF8);
            return falhas;
        }

        /// <summary>
        /// Runs three stages in order: a limited board, a complete board, then a 32-case matrix of
        /// screen visibility.
        /// </summary>
        private static async Task Executar(string pasta, string fotos, StringBuilder log, System.Action<bool, string> ok)
        {
            log.AppendLine("LEVE: a mesma regra do motor decide a tela, sem mudar preferencias");
            TesteControleLuzes.LuzFalsa falsoLimitado;
            // The saved mode is "PontoQueCorre", which the limited board's screen does not offer.
            using (var c = Montar(System.IO.Path.Combine(pasta, "limitado"), true, "PontoQueCorre", out falsoLimitado))
            {
                var arquivo = System.IO.Path.Combine(pasta, "limitado", "config.txt");
                // Saves the config and snapshots its text and the fake's Pedidos before the screen
                // opens, so the check further down can show that opening changed neither.
                c.Config.Salvar(arquivo);
                var salvo = System.IO.File.ReadAllText(arquivo);
                var pedidos = falsoLimitado.Pedidos;
                var tela = Abrir(c, 3);
                try
                {
                    ok(c.UsaModosDoChip, "placa limitada reconhecida, mesmo com memoria compativel");
                    ok(!Tem(tela, "Ponto que corre") && !Tem(tela, "Velocidade da animação") && !Tem(tela, "Pontinho")
                        && Paletas.Todas.All(p => !Tem(tela, "Paleta " + p.Nome)),
                        "PC limitado: ponto, todas as paletas, velocidade fina e tamanho ausentes");
                    ok(Tem(tela, "Arco-íris") && Tem(tela, "Pulso") && Tem(tela, "Cor fixa") && Tem(tela, "Como veio") && Tem(tela, "Desligadas"),
                        "PC limitado: controles que continuam funcionando presentes");
                    // The old dot mode is reported as rainbow in the status text.
                    ok(tela.TextoLuzes == "Arco-íris ligado.", "ponto antigo aparece como arco-iris: " + tela.TextoLuzes);
                    var botao = TesteControleLuzes.Achar(tela.Janela, "Arco-íris") as System.Windows.Controls.Border;
                    // Selection is judged by the Arco-íris Border's brush colour matching the
                    // brush parsed from "#22D3EE".
                    ok(botao != null && ((System.Windows.Media.SolidColorBrush)botao.BorderBrush).Color
                        == ((System.Windows.Media.SolidColorBrush)new System.Windows.Media.BrushConverter().ConvertFromString("#22D3EE")).Color,
                        "o botao Arco-iris aparece selecionado para o ponto antigo");
                    ok(c.Config.Modo == "PontoQueCorre" && falsoLimitado.Pedidos == pedidos && System.IO.File.ReadAllText(arquivo) == salvo,
                        "abrir a tela nao altera a escolha salva nem escreve nas pecas");

                    log.AppendLine("MEDIO: cliques na tela e conferencias nas luzes de mentira");
                    TesteControleLuzes.Clicar(tela, "Luz Verde");
                    // After each click the test waits about 1.1 s before reading the fake's Est
                    // state or the controller's config.
                    await Task.Delay(1100);
                    // Trace: clicking green moves the mode from PontoQueCorre to Fixa, and the
                    // expected "fixa:00FF3C" matches the "#00FF3C" colour set in Montar.
                    ok(c.Config.Modo == "Fixa" && falsoLimitado.Est["placa"] == "fixa:00FF3C", "cor escolhida no ponto antigo agora funciona: " + falsoLimitado.Est["placa"]);
                    TesteControleLuzes.Clicar(tela, "Pulso");
                    await Task.Delay(1100);
                    ok(c.Config.Modo == "PulsoCasado" && falsoLimitado.Est["placa"].StartsWith("respirar:") && tela.TextoLuzes == "Pulso ligado.",
                        "clicar Pulso aciona o respirar da peca: " + falsoLimitado.Est["placa"] + " / " + tela.TextoLuzes);
                    TesteControleLuzes.Clicar(tela, "Arco-íris");
                    await Task.Delay(1100);
                    ok(falsoLimitado.Est["placa"].StartsWith("arcoiris:") && tela.TextoLuzes == "Arco-íris ligado.", "clicar Arco-iris produz arco-iris: " + falsoLimitado.Est["placa"]);
                    // Writes a picture of the limited screen to fotos.
                    TesteControleLuzes.Desenhar(tela, System.IO.Path.Combine(fotos, "pc-limitado.png"));
                    ok(Tem(tela, "Temperatura da placa de vídeo") && Tem(tela, "Temperatura do processador"),
                        "PC limitado: os termometros aparecem (a placa muda so em 4 faixas, com folga e cota propria)");
                    ok(Tem(tela, "Varredura") && Tem(tela, "Água") && Tem(tela, "Onda"), "PC limitado: as 3 animacoes do chip aparecem");
                    TesteControleLuzes.Clicar(tela, "Desligadas");
                    await Task.Delay(1100);
                    ok(falsoLimitado.Est.Values.All(v => v == "desligada"), "Desligadas apaga as duas pecas");
                    TesteControleLuzes.Clicar(tela, "Como veio");
                    await Task.Delay(1100);
                    // Expected values are the ones the fake reports for each piece's original
                    // state.
                    ok(falsoLimitado.Est["placa"] == "vermelho-fabrica" && falsoLimitado.Est["mem"] == "arco-iris", "Como veio restaura o estado original das duas pecas");
                    // Across every click above, the limited board must receive no animation frames
                    // at all.
                    ok(falsoLimitado.Quadros == 0, "nenhum clique enviou quadros de animacao a placa limitada");
                }
                finally
                {
                    tela.Janela.Close();
                }
            }

            TesteControleLuzes.LuzFalsa falsoCompleto;
            // Same setup, but the board is complete and the starting mode is "Original".
            using (var c = Montar(System.IO.Path.Combine(pasta, "completo"), false, "Original", out falsoCompleto))
            {
                var tela = Abrir(c, 3);
                try
                {
                    ok(!c.UsaModosDoChip && Tem(tela, "Ponto que corre") && Tem(tela, "Velocidade da animação") && Tem(tela, "Pontinho")
                        && Paletas.Todas.All(p => Tem(tela, "Paleta " + p.Nome)),
                        "PC completo conserva todos os controles");
                    // Trace: "Ponto que corre" selects the mode, "Risco longo" sets TamanhoDoPonto
                    // to 7, and the slider is set directly to 73. After 1.1 s, frames must have
                    // been sent.
                    TesteControleLuzes.Clicar(tela, "Ponto que corre");
                    await Task.Delay(200);
                    TesteControleLuzes.Clicar(tela, "Risco longo");
                    var velocidade = TesteControleLuzes.Achar(tela.Janela, "Velocidade da animação") as System.Windows.Controls.Slider;
                    velocidade.Value = 73d;
                    await Task.Delay(1100);
                    ok(c.Config.Modo == "PontoQueCorre" && c.Config.TamanhoDoPonto == 7 && c.Config.VelocidadeFina == 73 && falsoCompleto.Quadros > 0
                        && tela.TextoLuzes == "Ponto que corre ligado.", "ponto, tamanho e velocidade alteram o motor completo");
                    // Picking a palette switches the mode to ArcoIrisCasado and stores its id
                    // "oceano".
                    TesteControleLuzes.Clicar(tela, "Paleta Oceano");
                    await Task.Delay(1100);
                    ok(c.Config.Modo == "ArcoIrisCasado" && c.Config.Paleta == "oceano" && tela.TextoLuzes == "Arco-íris ligado.", "paleta continua funcionando no PC completo");
                    ok(Tem(tela, "Varredura") && Tem(tela, "Água") && Tem(tela, "Onda"), "PC completo: as 3 animacoes novas aparecem");

                    // Each row holds the button name, the expected Modo and the expected status
                    // text; note the button "Água" maps to Modo "Agua".
                    var animacoes = new[]
                    {
                        new[] { "Varredura", "Varredura", "Varredura ligada." },
                        new[] { "Água", "Agua", "Água ligada." },
                        new[] { "Onda", "Onda", "Onda ligada." }
                    };
                    foreach (var animacao in animacoes)
                    {
                        // After a 1.5 s wait, more than 3 new frames must have arrived, and both
                        // "placa" and "mem" must show a "quadro:" state.
                        int antes = falsoCompleto.Quadros;
                        TesteControleLuzes.Clicar(tela, animacao[0]);
                        await Task.Delay(1500);
                        ok(c.Config.Modo == animacao[1] && falsoCompleto.Quadros > antes + 3 && falsoCompleto.Est["placa"].StartsWith("quadro:")
                            && falsoCompleto.Est["mem"].StartsWith("quadro:") && tela.TextoLuzes == animacao[2],
                            "PC completo: clicar " + animacao[0] + " desenha quadro a quadro nas duas pecas (" + (falsoCompleto.Quadros - antes) + " quadros; " + tela.TextoLuzes + ")");
                    }

                    // Moving the slider to 91 while Onda runs must update VelocidadeFina without
                    // changing the mode.
                    var velocidadeOnda = TesteControleLuzes.Achar(tela.Janela, "Velocidade da animação") as System.Windows.Controls.Slider;
                    velocidadeOnda.Value = 91d;
                    await Task.Delay(1100);
                    ok(c.Config.VelocidadeFina == 91 && c.Config.Modo == "Onda", "PC completo: mexer na velocidade com a Onda ligada vale na hora e nao troca de efeito");
                    TesteControleLuzes.Desenhar(tela, System.IO.Path.Combine(fotos, "pc-completo.png"));
                    TesteControleLuzes.Clicar(tela, "Como veio");
                    await Task.Delay(200);
                    // Flips the "placa" device to chip-only without changing how many pieces there
                    // are, then waits 1.2 s for the screen to hide the complete-board controls.
                    // Turning it back must restore them.
                    c.Aparelhos.First(a => a.Id == "placa").SoModoDoChip = true;
                    await Task.Delay(1200);
                    ok(!Tem(tela, "Ponto que corre") && !Tem(tela, "Paleta Oceano"), "mudanca de capacidade com mesma quantidade de pecas atualiza a tela");
                    c.Aparelhos.First(a => a.Id == "placa").SoModoDoChip = false;
                    await Task.Delay(1200);
                    ok(Tem(tela, "Ponto que corre") && Tem(tela, "Paleta Oceano"), "controles completos voltam quando as pecas sao compativeis");
                }
                finally
                {
                    tela.Janela.Close();
                }
            }

            // Nested loops cover 2 × 4 × 2 × 2 = 32 cases.
            log.AppendLine("PESADO: 32 combinacoes de placa, sensores, chave e varredura");
            int caso = 0;
            for (int limitado = 0; limitado < 2; limitado++)
                for (int sensores = 0; sensores < 4; sensores++)
                    for (int chave = 0; chave < 2; chave++)
                        for (int contado = 0; contado < 2; contado++)
                        {
                            TesteControleLuzes.LuzFalsa falsoCaso;
                            // caso++ is a post-increment, so the folders are caso-0 to caso-31
                            // while the report uses the incremented value. The first case writes
                            // to caso-0 and is reported as "combinacao 1".
                            using (var c = Montar(System.IO.Path.Combine(pasta, "caso-" + caso++), limitado == 1, "Original", out falsoCaso))
                            {
                                // Overrides the VarreduraFeita = true that Montar set, so half the
                                // cases have no completed scan.
                                c.Config.VarreduraFeita = contado == 1;
                                c.Pecas().First(p => p.Id == "placa#0").Enderecavel = true;
                                bool liberado = chave == 1;
                                // The pago callback returns liberado, which comes from the chave
                                // bit.
                                var tela = Abrir(c, sensores, () => liberado);
                                try
                                {
                                    // Expected rules: Cor fixa needs only the key; the basic
                                    // controls need the key and a done scan; the complete ones
                                    // also need a non-limited board; each thermometer additionally
                                    // needs its sensor bit. Example: limitado=0, sensores=2,
                                    // chave=1, contado=1 shows everything except the GPU
                                    // thermometer.
                                    bool basico = liberado && contado == 1;
                                    bool completo = basico && limitado == 0;
                                    ok(Tem(tela, "Ponto que corre") == completo && Tem(tela, "Velocidade da animação") == completo
                                        && Tem(tela, "Risco longo") == completo && Tem(tela, "Paleta Fogo") == completo
                                        && Tem(tela, "Pulso") == basico && Tem(tela, "Arco-íris") == basico
                                        && Tem(tela, "Temperatura da placa de vídeo") == (basico && (sensores & 1) != 0)
                                        && Tem(tela, "Temperatura do processador") == (basico && (sensores & 2) != 0)
                                        && Tem(tela, "Varredura") == basico && Tem(tela, "Água") == basico && Tem(tela, "Onda") == basico
                                        && Tem(tela, "Cor fixa") == liberado,
                                        "combinacao " + caso + ": limitado=" + limitado + ", sensores=" + sensores + ", chave=" + chave + ", contado=" + contado);
                                }
                                finally
                                {
                                    tela.Janela.Close();
                                }
                            }
                            // A 10 ms pause between cases lets the dispatcher catch up.
                            await Task.Delay(10);
                        }
        }
    }
}
