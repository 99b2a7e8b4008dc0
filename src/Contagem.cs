/*
 * Two unrelated helpers live here: a countdown before a PC power action, and the saved settings
 * for the program's own RGB lighting. ContagemEnergia counts down once per second. With a
 * dispatcher it shows a topmost window and uses a DispatcherTimer; without one it uses a
 * thread-pool timer and shows no window. When the count reaches zero, Disparar runs the supplied
 * action, and Cancelar stops the countdown instead. LuzesConfig reads and writes a UTF-8 file of
 * key=value lines, checks every value as it loads, and falls back to the general colour for any
 * part with no colour of its own.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace CydaZo
{
    /// <summary>Mostra uma janela no PC com a contagem regressiva.</summary>
    public class ContagemEnergia
    {
        public readonly string Acao;
        /// <summary>
        /// Read by the timer callback and by whatever thread calls Cancelar. Disparar and Cancelar
        /// both return early once it is false, and whichever runs first clears it.
        /// </summary>
        public volatile bool Rodando = true;

        private readonly Action executar;
        private readonly Window janela;
        private readonly TextBlock texto;
        private readonly DispatcherTimer relogio;
        private readonly System.Threading.Timer semTela;
        /// <summary>
        /// Seconds left, decremented before each check. For example, segundos = 30 fires on the
        /// 30th tick, about 30 s after start; zero or a negative value fires on the first tick.
        /// </summary>
        private int faltam;
        private readonly string quem;

        public ContagemEnergia(Dispatcher tela, string acao, string quem, int segundos, Action executar)
        {
            Acao = acao;
            this.quem = quem;
            this.executar = executar;
            faltam = segundos;

            // On this path texto and janela stay null, so Pintar must never be called; the
            // thread-pool callback below does not call it.
            if (tela == null)
            {
                // O serviço não tem tela: conta em segundo plano, sem janela.
                semTela = new System.Threading.Timer(_ =>
                    { if (!Rodando) return; if (--faltam <= 0) Disparar(); }, null, 1000, 1000);
                return;
            }

            var b = new Button
            {
                Content = "Cancelar",
                FontSize = 16,
                Padding = new Thickness(26, 8, 26, 8),
                HorizontalAlignment = HorizontalAlignment.Right,
                Cursor = System.Windows.Input.Cursors.Hand
            };
            b.Click += (s, e) => Cancelar("Cancelado no PC.");

            texto = new TextBlock
            {
                Foreground = Brushes.White,
                FontSize = 17,
                TextWrapping = TextWrapping.Wrap,
                FontFamily = new FontFamily("Bahnschrift, Segoe UI"),
                Margin = new Thickness(0, 0, 0, 14)
            };

            var pilha = new StackPanel();
            pilha.Children.Add(texto);
            pilha.Children.Add(b);

            janela = new Window
            {
                Title = "Mago Booster",
                WindowStyle = WindowStyle.None,
                ResizeMode = ResizeMode.NoResize,
                Topmost = true,
                ShowInTaskbar = true,
                SizeToContent = SizeToContent.Height,
                Width = 440,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                Background = new SolidColorBrush(Color.FromRgb(11, 16, 32)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(34, 211, 238)),
                BorderThickness = new Thickness(1.5),
                Content = new Border { Padding = new Thickness(24), Child = pilha }
            };
            // Filled in before Show so the window opens already showing the starting count.
            Pintar();
            janela.Show();
            janela.Activate();

            // Bound to the given dispatcher, so Tick runs on that thread and may touch texto and
            // janela directly.
            relogio = new DispatcherTimer(DispatcherPriority.Normal, tela)
            {
                Interval = TimeSpan.FromSeconds(1)
            };
            relogio.Tick += (s, e) =>
            {
                // No Rodando check here; Disparar does it, and a cancel stops this timer through
                // Parar on the same dispatcher.
                if (--faltam <= 0) { Disparar(); return; }
                Pintar();
            };
            relogio.Start();
        }

        private void Pintar()
        {
            // Any action other than "desligar" or "reiniciar" is worded as "suspender".
            string verbo = Acao == "desligar" ? "desligar" : Acao == "reiniciar" ? "reiniciar" : "suspender";
            // With verbo "reiniciar" and faltam 5, the second sentence reads "Reiniciar em 5
            // segundos."
            texto.Text = "O celular \"" + quem + "\" pediu para " + verbo + " o PC.\n" +
                char.ToUpper(verbo[0]) + verbo.Substring(1) + " em " + faltam + " segundos. Salve o que estiver fazendo.";
        }

        private void Disparar()
        {
            if (!Rodando) return;
            Rodando = false;
            // Timers are stopped and the window is closed before the action runs; an exception
            // from the action is swallowed.
            Parar();
            try { executar(); } catch { }
        }

        public void Cancelar(string motivo)
        {
            // Does nothing if the action already fired or the countdown was cancelled before, so
            // no second history entry is written.
            if (!Rodando) return;
            Rodando = false;
            Sistema.Historico("Energia pelo celular: " + Acao + " cancelado (" + motivo + ")");

            // Cancelar may come from another thread, and the window and its DispatcherTimer belong
            // to the dispatcher thread, so Parar is queued there. Without a window it runs
            // directly.
            if (janela != null)
                janela.Dispatcher.BeginInvoke(new Action(Parar));
            else
                Parar();
        }

        private void Parar()
        {
            // Can run inside the thread-pool timer's own callback, by way of Disparar; errors
            // while closing the window are ignored.
            if (semTela != null) semTela.Dispose();
            if (relogio != null) relogio.Stop();
            if (janela != null) try { janela.Close(); } catch { }
        }
    }

    /// <summary>O que o CydaZo guarda do seu próprio LED RGB.</summary>
    public class LuzesConfig
    {
        /// <summary>
        /// These defaults stay whenever the file is missing or a key's value fails validation.
        /// </summary>
        public string Modo = "Original";
        public string Cor = "#00E5FF";
        public string Velocidade = "Normal";

        /// <summary>A cor escolhida para cada peça, pelo id da peça.</summary>
        public System.Collections.Generic.Dictionary<string, string> CorDaPeca = new System.Collections.Generic.Dictionary<string, string>();

        /// <summary>
        /// Quantos LEDS de cada peça o CydaZo usa... ou -1 para usar a peça INTEIRA.
        /// </summary>
        public System.Collections.Generic.Dictionary<string, int> LedsDaPeca = new System.Collections.Generic.Dictionary<string, int>();

        /// <summary>
        /// Carregar only accepts 1..100 for VelocidadeFina and 1..10 for TamanhoDoPonto.
        /// </summary>
        public int VelocidadeFina = 45;
        public int TamanhoDoPonto = 2;

        public string Paleta = "arco-iris";

        /// <summary>
        /// Sentinel stored in LedsDaPeca; Salvar writes it as "inteira" and Carregar maps that word
        /// back to -1.
        /// </summary>
        public const int Inteira = -1;
        public const int UsarDoChip = -2;

        public bool VarreduraFeita;

        public bool PerifericosDesligados;

        public bool EscalaCpuAgua;

        /// <summary>A cor de uma peça específica — ou a cor geral, se essa peça não tem cor própria.</summary>
        public string CorDe(string idDaPeca)
        {
            string cor;
            // A null id or a part with no entry gets the general Cor.
            return idDaPeca != null && CorDaPeca.TryGetValue(idDaPeca, out cor) ? cor : Cor;
        }

        public void DefinirCorDaPeca(string idDaPeca, string hex)
        {
            // An empty id is ignored and a null hex removes the part's colour. An invalid hex
            // leaves any existing entry unchanged; a valid one is stored in upper case.
            if (string.IsNullOrEmpty(idDaPeca)) return;
            if (hex == null) { CorDaPeca.Remove(idDaPeca); return; }
            byte r, g, b;
            if (Rgb(hex, out r, out g, out b)) CorDaPeca[idDaPeca] = hex.ToUpperInvariant();
        }

        public static readonly string[] Modos = { "Original", "Fixa", "Desligada", "Respirar", "Piscar", "Ciclo", "ArcoIris", "PontoQueCorre", "ArcoIrisCasado", "PulsoCasado", "TemperaturaCasada", "TemperaturaCpuCasada", "Varredura", "Agua", "Onda" };
        public static readonly string[] Velocidades = { "Lenta", "Normal", "Rapida" };

        /// <summary>Índice da velocidade escolhida (Normal, se não for reconhecida).</summary>
        public int NivelVelocidade
        {
            get
            {
                // An unknown value gives 1, the "Normal" slot; "Rapida" gives 2.
                int i = Array.IndexOf(Velocidades, Velocidade);
                return i < 0 ? 1 : i;
            }
        }

        public static string ArquivoPadrao
        { get { return System.IO.Path.Combine(Sistema.PastaDados, "luzes-config.txt"); } }

        /// <summary>Arquivo com o modo original das luzes.</summary>
        public static string OriginalPadrao
        { get { return System.IO.Path.Combine(Sistema.PastaDados, "luzes-original.txt"); } }

        public static bool Rgb(string hex, out byte r, out byte g, out byte b)
        {
            r = g = b = 0;
            // Only the exact form #RRGGBB is accepted: "#00E5FF" gives 0, 229, 255. A non-hex
            // digit makes Convert throw, which returns false.
            if (hex == null || hex.Length != 7 || hex[0] != '#') return false;
            try
            {
                r = Convert.ToByte(hex.Substring(1, 2), 16);
                g = Convert.ToByte(hex.Substring(3, 2), 16);
                b = Convert.ToByte(hex.Substring(5, 2), 16);
                return true;
            }
            catch { return false; }
        }

        public static LuzesConfig Carregar(string arquivo)
        {
            var c = new LuzesConfig();
            try
            {
                // A missing file yields defaults. Any read error is swallowed by the catch, and
                // the values parsed so far are returned.
                if (!System.IO.File.Exists(arquivo)) return c;
                foreach (string linha in System.IO.File.ReadAllLines(arquivo, System.Text.Encoding.UTF8))
                {
                    // Lines with no '=' or with '=' first are skipped; splitting at the first '='
                    // lets a value contain '='.
                    int i = linha.IndexOf('=');
                    if (i <= 0) continue;
                    // Removes a byte-order mark that would otherwise stick to the first key.
                    string chave = linha.Substring(0, i).Trim().TrimStart('\uFEFF'), valor = linha.Substring(i + 1).Trim();
                    byte r, g, b;
                    int n;
                    // Each key is checked on its own. An invalid value keeps the default, and a
                    // later line for the same key overwrites an earlier one.
                    if (chave == "modo" && Array.IndexOf(Modos, valor) >= 0) c.Modo = valor;
                    if (chave == "cor" && Rgb(valor, out r, out g, out b)) c.Cor = valor.ToUpperInvariant();
                    if (chave == "velocidade" && Array.IndexOf(Velocidades, valor) >= 0) c.Velocidade = valor;
                    if (chave == "velocidade-fina" && int.TryParse(valor, out n) && n >= 1 && n <= 100) c.VelocidadeFina = n;
                    if (chave == "tamanho-do-ponto" && int.TryParse(valor, out n) && n >= 1 && n <= 10) c.TamanhoDoPonto = n;
                    if (chave == "paleta" && Paletas.Achar(valor) != null) c.Paleta = valor;
                    // "peca.cpu=#ff0000" stores CorDaPeca["cpu"] = "#FF0000"; a bare "peca." key
                    // is skipped.
                    if (chave.StartsWith("peca.") && chave.Length > 5 && Rgb(valor, out r, out g, out b))
                        c.CorDaPeca[chave.Substring(5)] = valor.ToUpperInvariant();
                    if (chave == "varredura" && valor == "feita") c.VarreduraFeita = true;
                    if (chave == "perifericos" && valor == "desligados") c.PerifericosDesligados = true;
                    if (chave == "escala-cpu" && valor == "agua") c.EscalaCpuAgua = true;
                    // "leds.x=inteira" stores -1 and whole numbers 0..255 are stored as given;
                    // anything else is ignored.
                    if (chave.StartsWith("leds.") && chave.Length > 5 && valor == "inteira") c.LedsDaPeca[chave.Substring(5)] = Inteira;
                    else if (chave.StartsWith("leds.") && chave.Length > 5 && int.TryParse(valor, out n) && n >= 0 && n <= 255) c.LedsDaPeca[chave.Substring(5)] = n;
                }
            }
            catch { }
            return c;
        }

        public void Salvar(string arquivo)
        {
            try
            {
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(arquivo));
                // Flags are written only when true, so an absent line loads as false.
                var linhas = new System.Collections.Generic.List<string>
                {
                    "modo=" + Modo,
                    "cor=" + Cor,
                    "velocidade=" + Velocidade,
                    "velocidade-fina=" + VelocidadeFina,
                    "tamanho-do-ponto=" + TamanhoDoPonto,
                    "paleta=" + Paleta
                };
                foreach (var kv in CorDaPeca) linhas.Add("peca." + kv.Key + "=" + kv.Value);
                foreach (var kv in LedsDaPeca) linhas.Add("leds." + kv.Key + "=" + (kv.Value == Inteira ? "inteira" : kv.Value.ToString()));
                if (VarreduraFeita) linhas.Add("varredura=feita");
                if (PerifericosDesligados) linhas.Add("perifericos=desligados");
                if (EscalaCpuAgua) linhas.Add("escala-cpu=agua");
                // Any failure in creating the folder or writing is swallowed, and the caller gets
                // no signal.
                System.IO.File.WriteAllLines(arquivo, linhas, System.Text.Encoding.UTF8);
            }
            catch { }
        }
    }
}
