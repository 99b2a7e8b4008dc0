/*
 * Shows a small always-on-top window with the chosen readings and refreshes it once a second while
 * it is visible. The constructor builds the frame, the red alert strip and the window, then calls
 * Montar, which creates one value TextBlock per known item id in the `valores` dictionary. Mostrar
 * shows the window, starts the readers through Ligar and starts the timer. Each tick runs
 * Atualizar, which builds a HudDados snapshot that Preencher writes into those TextBlocks.
 * Esconder stops the timer and disposes the readers. Aplicar swaps the configuration and rebuilds
 * the layout in place.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;

namespace CydaZo
{
    // O HUD por cima do jogo: FPS, sensores, ping e hora, num canto da tela. Nao pega clique,
    // nao rouba o foco e nao aparece na barra de tarefas. Escondido, nao le nada.
    public class HudJanela : IDisposable
    {
        // Recado que o Mago quer mostrar numa faixa embaixo do HUD (ex.: "COOLER PARADO"), ou null.
        public static Func<string> Alerta;

        /// <summary>
        /// Used only by EstiloEstendido; index -20 is GWL_EXSTYLE, the extended window style bits.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "GetWindowLong")]
        private static extern int GetWindowLong(IntPtr h, int i);
        /// <summary>
        /// This and GetWindowThreadProcessId let LerFps find the process that owns the window in
        /// front.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr h, out uint pid);

        /// <summary>
        /// Numbers in the HUD use a comma as the decimal separator, so 3.5 is shown as "3,5".
        /// </summary>
        static readonly CultureInfo Br = new CultureInfo("pt-BR");
        /// <summary>
        /// Distance from the screen edge in WPF device-independent units, used by Posicionar.
        /// </summary>
        const double Margem = 14;

        public readonly Window Janela;
        public HudConfig Config;
        /// <summary>
        /// Set only by a tick that finishes while the window is visible; Aplicar uses it to refill
        /// the new layout at once instead of showing "--" until the next tick.
        /// </summary>
        public HudDados Ultimo;
        /// <summary>
        /// "" when FPS is not wanted, "ok" once the meter works, otherwise the meter's error text
        /// from a failed start.
        /// </summary>
        public string EstadoFps = "";

        private readonly Border moldura;
        private readonly Border faixa;
        private readonly TextBlock faixaTexto;
        private readonly DispatcherTimer relogio;
        private readonly Dictionary<string, TextBlock> valores = new Dictionary<string, TextBlock>();
        private Sensores sensores;
        private FpsMedidor medidor;
        /// <summary>
        /// -2 means no ping yet (shown as "--"), -1 means the last ping failed ("falhou"), and 0 or
        /// more is the round trip in ms.
        /// </summary>
        private int pingMs = -2;
        /// <summary>
        /// MinValue makes the first tick that wants a ping send it right away.
        /// </summary>
        private DateTime ultimoPing = DateTime.MinValue;
        /// <summary>
        /// Reentrancy guard: the async tick can still be awaiting a sample or a ping when the next
        /// second fires, and that tick is then skipped.
        /// </summary>
        private bool lendo;

        public HudJanela(HudConfig cfg)
        {
            Config = cfg;
            faixaTexto = new TextBlock { Foreground = Brushes.White, FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Center };
            faixa = new Border { Background = new SolidColorBrush(Color.FromRgb(220, 38, 38)), Padding = new Thickness(8, 3, 8, 3), Margin = new Thickness(0, 6, 0, 0), CornerRadius = new CornerRadius(4), Child = faixaTexto, Visibility = Visibility.Collapsed };
            moldura = new Border { CornerRadius = new CornerRadius(8), Padding = new Thickness(10, 6, 10, 6) };
            Janela = AvisoNaTela.JanelaPorCima("Mago Booster HUD", moldura);
            // The position for the right, bottom and center corners depends on the real size, so
            // any size change moves the window again.
            Janela.SizeChanged += (s, a) => Posicionar();
            CantoDaTela.ManterPorCima(Janela);
            relogio = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            relogio.Tick += async (s, a) => await Atualizar();
            // Montar fills `valores` before the first tick, so Preencher always has targets.
            Montar();
        }

        public bool Visivel { get { return Janela.IsVisible; } }
        public IntPtr Handle { get { return new WindowInteropHelper(Janela).Handle; } }
        public int EstiloEstendido { get { return GetWindowLong(Handle, -20); } }
        /// <summary>
        /// Copies the field first because Desligar can set it to null; HasExited can throw for a
        /// process that cannot be queried, which reads as closed.
        /// </summary>
        public bool LeitorGpuAberto
        {
            get
            {
                Sensores s = sensores;
                try { return s != null && s.ProcessoGpu != null && !s.ProcessoGpu.HasExited; } catch { return false; }
            }
        }

        public string AlertaNaTela { get { return faixa.Visibility == Visibility.Visible ? faixaTexto.Text : null; } }

        // O que esta escrito no HUD para um item, ou null se ele nao esta no HUD.
        public string TextoNaTela(string id)
        {
            TextBlock t;
            return valores.TryGetValue(id, out t) ? t.Text : null;
        }

        /// <summary>
        /// The layout is rebuilt even when hidden, but readers are started and data refilled only
        /// when visible, so a hidden HUD still reads nothing. UpdateLayout makes ActualWidth and
        /// ActualHeight match the new content before Posicionar uses them.
        /// </summary>
        public void Aplicar(HudConfig cfg)
        {
            Config = cfg;
            Montar();
            if (Visivel)
            {
                Ligar();
                Preencher(Ultimo ?? new HudDados());
            }
            Janela.UpdateLayout();
            Posicionar();
        }

        /// <summary>
        /// Show comes before UpdateLayout and Posicionar because Posicionar does nothing while the
        /// size is still zero.
        /// </summary>
        public void Mostrar()
        {
            Janela.Show();
            Ligar();
            relogio.Start();
            Janela.UpdateLayout();
            Posicionar();
        }

        /// <summary>
        /// The timer stops first so that no new tick starts while the readers are being disposed.
        /// </summary>
        public void Esconder()
        {
            relogio.Stop();
            Janela.Hide();
            Desligar();
        }

        public void Dispose()
        {
            Esconder();
            Janela.Close();
        }

        // Liga so os leitores que os itens escolhidos pedem.
        private void Ligar()
        {
            // Can be called repeatedly: it creates only missing readers that the config wants and
            // disposes those it no longer wants. If Sensores fails to start, the field stays null
            // and the sensor items show "--". A failed FPS meter is disposed, and a new start is
            // tried on the next Mostrar or Aplicar.
            if (Config.QuerSensores && sensores == null)
            {
                try { sensores = new Sensores(true); } catch { sensores = null; }
            }
            if (!Config.QuerSensores && sensores != null) { sensores.Dispose(); sensores = null; }
            if (Config.QuerFps && medidor == null)
            {
                var m = new FpsMedidor();
                if (m.Iniciar()) { medidor = m; EstadoFps = "ok"; }
                else { EstadoFps = m.Erro; m.Dispose(); }
            }
            if (!Config.QuerFps && medidor != null) { medidor.Dispose(); medidor = null; EstadoFps = ""; }
            if (Config.Itens.Contains("cputemp")) SensorCpu.Ligar();
        }

        private void Desligar()
        {
            if (sensores != null) { try { sensores.Dispose(); } catch { } sensores = null; }
            if (medidor != null) { try { medidor.Dispose(); } catch { } medidor = null; }
        }

        private async Task Atualizar()
        {
            // See `lendo`: one reading at a time.
            if (lendo) return;
            lendo = true;
            try
            {
                // Local copies keep this tick on one config and one set of readers even if Aplicar
                // or Esconder replaces the fields during an await.
                HudConfig cfg = Config;
                Sensores s = sensores;
                FpsMedidor m = medidor;
                // FpsEstado carries EstadoFps only when FPS is wanted but there is no meter. Texto
                // turns the state "admin" into "ADM".
                var d = new HudDados { FpsEstado = m == null && cfg.QuerFps ? EstadoFps : "" };
                // Sampling runs on the thread pool. The await resumes on the UI thread, so the
                // TextBlocks can be written afterwards.
                if (s != null) d.Amostra = await Task.Run(() => s.Amostrar());
                if (m != null) LerFps(m, d);
                if (cfg.Itens.Contains("cputemp"))
                {
                    d.CpuTemp = SensorCpu.Graus;
                    // A negative reading without admin rights is shown as "ADM" rather than "--".
                    d.CpuTempPedeAdmin = d.CpuTemp < 0 && !Sistema.EhAdmin();
                }
                // Pingar throttles itself, so pingMs often keeps the value from an earlier tick.
                if (cfg.Itens.Contains("ping")) await Pingar(cfg.PingHost);
                d.PingMs = pingMs;
                // If the HUD was hidden during an await, the snapshot is dropped and Ultimo keeps
                // the last one shown.
                if (!Visivel) return;
                Ultimo = d;
                Preencher(d);
            }
            catch { }
            finally { lendo = false; }
        }

        // FPS do programa da frente ou, se ele nao desenha, do que mais desenha.
        private void LerFps(FpsMedidor m, HudDados d)
        {
            // Tries the foreground window's process first. If it has no frames, it uses the
            // process with the most frames other than this one; 0 means none was found.
            uint pid;
            GetWindowThreadProcessId(GetForegroundWindow(), out pid);
            double fps, ms, low;
            bool leu = m.Ler((int)pid, out fps, out ms, out low);
            if (!leu)
            {
                int outro = m.PidMaisAtivo(new[] { Process.GetCurrentProcess().Id });
                leu = outro != 0 && m.Ler(outro, out fps, out ms, out low);
            }
            // Reaching here means the meter is running, even when no game is drawing, which shows
            // as "sem jogo".
            EstadoFps = "ok";
            d.FpsEstado = leu ? "ok" : "sem jogo";
            if (leu) { d.Fps = fps; d.QuadroMs = ms; d.Low1 = low; }
        }

        /// <summary>
        /// The timestamp is set before sending, so a slow or failing host is tried at most every 2
        /// seconds. The timeout is 1000 ms, and a non-success status or an exception such as a bad
        /// host name both give -1.
        /// </summary>
        private async Task Pingar(string host)
        {
            // Um ping a cada 2 segundos basta.
            if (DateTime.UtcNow - ultimoPing < TimeSpan.FromSeconds(2)) return;
            ultimoPing = DateTime.UtcNow;
            try
            {
                using (var p = new Ping())
                {
                    PingReply r = await p.SendPingAsync(host, 1000);
                    pingMs = r.Status == IPStatus.Success ? (int)r.RoundtripTime : -1;
                }
            }
            catch { pingMs = -1; }
        }

        /// <summary>
        /// Alerta is a static callback. If it throws, there is no alert, and a null or empty text
        /// collapses the strip.
        /// </summary>
        private void Preencher(HudDados d)
        {
            foreach (var kv in valores) kv.Value.Text = Texto(kv.Key, d);
            string alerta;
            try { alerta = Alerta == null ? null : Alerta(); } catch { alerta = null; }
            faixaTexto.Text = alerta ?? "";
            faixa.Visibility = string.IsNullOrEmpty(alerta) ? Visibility.Collapsed : Visibility.Visible;
        }

        // Monta os itens no formato escolhido.
        private void Montar()
        {
            // Clearing `valores` drops the TextBlocks of the old layout. An unparsable color falls
            // back to cyan, and Fundo is clamped to 0..1 and used as the alpha of black, so 0.5
            // becomes 128.
            HudConfig c = Config;
            valores.Clear();
            Color cor;
            try { cor = (Color)ColorConverter.ConvertFromString(c.Cor); } catch { cor = Color.FromRgb(34, 211, 238); }
            moldura.Background = new SolidColorBrush(Color.FromArgb((byte)Math.Round(Math.Max(0, Math.Min(1, c.Fundo)) * 255), 0, 0, 0));
            var rotuloCor = new SolidColorBrush(cor);
            double fonte = c.Fonte;

            // "Vertical" and "Empilhado" stack the cells top to bottom; "Linha", "Horizontal" and
            // any other value put them side by side.
            Panel itens = c.Layout == "Vertical" || c.Layout == "Empilhado" ? new StackPanel() : new StackPanel { Orientation = Orientation.Horizontal };
            foreach (string id in c.Itens)
            {
                // Ids that are not in the catalog are skipped, so `valores` can have fewer entries
                // than Itens.
                HudItem item = HudConfig.Catalogo.FirstOrDefault(h => h.Id == id);
                if (item == null) continue;
                var rotulo = new TextBlock { Text = item.Rotulo, Foreground = rotuloCor, FontWeight = FontWeights.Bold, FontSize = fonte * 0.65, VerticalAlignment = VerticalAlignment.Center };
                var valor = new TextBlock { Text = "--", Foreground = Brushes.White, FontWeight = FontWeights.Bold, FontSize = fonte, VerticalAlignment = VerticalAlignment.Center };
                valores[id] = valor;
                FrameworkElement celula;
                if (c.Layout == "Vertical")
                {
                    var g = new Grid { Margin = new Thickness(0, 1, 0, 1) };
                    // A fixed label column keeps the values aligned, for example 100 units wide
                    // with font size 20.
                    g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(fonte * 5) });
                    g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                    Grid.SetColumn(valor, 1);
                    g.Children.Add(rotulo);
                    g.Children.Add(valor);
                    celula = g;
                }
                else if (c.Layout == "Linha")
                {
                    rotulo.Margin = new Thickness(0, 0, fonte * 0.3, 0);
                    var l = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, fonte * 0.8, 0) };
                    l.Children.Add(rotulo);
                    l.Children.Add(valor);
                    celula = l;
                }
                else
                {
                    // Horizontal e Empilhado: o rotulo em cima do valor.
                    var l = new StackPanel { Margin = c.Layout == "Horizontal" ? new Thickness(0, 0, fonte, 0) : new Thickness(0, 2, 0, 2) };
                    l.Children.Add(rotulo);
                    l.Children.Add(valor);
                    celula = l;
                }
                itens.Children.Add(celula);
            }
            // Sem itens o HUD mostra um aviso em vez de sumir (uma janela de tamanho zero nao se acha mais).
            if (valores.Count == 0)
                itens.Children.Add(new TextBlock { Text = "HUD sem itens: Alt+M escolhe", Foreground = rotuloCor, FontSize = fonte * 0.8 });

            var tudo = new StackPanel();
            tudo.Children.Add(itens);
            // The same strip is reused on every rebuild. A WPF element can have only one parent,
            // so it must leave the old panel before joining the new one.
            var antiga = faixa.Parent as Panel;
            if (antiga != null) antiga.Children.Remove(faixa);
            faixaTexto.FontSize = fonte * 0.8;
            tudo.Children.Add(faixa);
            moldura.Child = tudo;
        }

        // Cola no canto escolhido, a 14 px da borda da tela.
        private void Posicionar()
        {
            // Does nothing before the window has been measured. It always uses the primary screen.
            double w = Janela.ActualWidth, h = Janela.ActualHeight;
            if (w <= 0 || h <= 0) return;
            double sw = SystemParameters.PrimaryScreenWidth, sh = SystemParameters.PrimaryScreenHeight;
            // An "Esq" or "Dir" suffix chooses left or right, and a "Sup" or "Inf" prefix chooses
            // top or bottom; anything else centers on that axis. On a 1920x1080 screen, "InfDir"
            // with a 300x80 window gives Left 1606 and Top 986.
            string p = Config.Posicao ?? "SupEsq";
            Janela.Left = p.EndsWith("Esq") ? Margem : p.EndsWith("Dir") ? sw - w - Margem : (sw - w) / 2;
            Janela.Top = p.StartsWith("Sup") ? Margem : p.StartsWith("Inf") ? sh - h - Margem : (sh - h) / 2;
            // O aviso do Alt+B desvia do HUD no canto de cima.
            CantoDaTela.Arrumar();
        }

        // O texto de um item do HUD com os dados de uma leitura.
        public static string Texto(string id, HudDados d)
        {
            // Static and independent of the window: it maps one item id and one snapshot to text,
            // and any missing value gives "--".
            Amostra s = d.Amostra;
            switch (id)
            {
                case "fps":
                    if (d.FpsEstado == "admin") return "ADM";
                    return d.Fps.HasValue ? Math.Round(d.Fps.Value).ToString("0", Br) : "--";
                case "quadro": return d.QuadroMs.HasValue ? d.QuadroMs.Value.ToString("0.0", Br) + " ms" : "--";
                case "low1": return d.Low1.HasValue ? Math.Round(d.Low1.Value).ToString("0", Br) : "--";
                case "cpu": return s == null ? "--" : Math.Round(s.Cpu).ToString("0", Br) + "%";
                case "ram": return s == null ? "--" : Math.Round(s.RamPct).ToString("0", Br) + "%";
                case "gpu": return s == null || !s.GpuPct.HasValue ? "--" : Math.Round(s.GpuPct.Value).ToString("0", Br) + "%";
                case "gputemp": return s == null || !s.GpuTemp.HasValue ? "--" : Math.Round(s.GpuTemp.Value).ToString("0", Br) + "°C";
                case "cputemp":
                    if (d.CpuTempPedeAdmin) return "ADM";
                    return d.CpuTemp >= 0 ? d.CpuTemp + "°C" : "--";
                // Divides by 1024 with one decimal, so 3584 shows as "3,5 GB".
                case "vram": return s == null || !s.GpuVramUsada.HasValue ? "--" : (s.GpuVramUsada.Value / 1024).ToString("0.0", Br) + " GB";
                case "gpuw": return s == null || !s.GpuWatts.HasValue ? "--" : Math.Round(s.GpuWatts.Value).ToString("0", Br) + " W";
                case "fan": return s == null || !s.GpuFan.HasValue ? "--" : Math.Round(s.GpuFan.Value).ToString("0", Br) + "%";
                case "ping":
                    if (d.PingMs == -1) return "falhou";
                    return d.PingMs >= 0 ? d.PingMs + " ms" : "--";
                case "rede": return s == null ? "--" : "↓" + Mb(s.RedeDown) + " ↑" + Mb(s.RedeUp) + " Mb";
                case "hora": return DateTime.Now.ToString("HH:mm", Br);
            }
            // An unknown id also gives "--".
            return "--";
        }

        // Bytes por segundo em megabits: sem casa decimal a partir de 10.
        static string Mb(double bytes)
        {
            // Multiplies by 8 and divides by one million: 1 500 000 bytes/s shows "12" and 250 000
            // bytes/s shows "2,0".
            double v = bytes * 8 / 1000000;
            return v.ToString(v >= 10 ? "0" : "0.0", Br);
        }
    }
}
