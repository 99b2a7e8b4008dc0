/*
 * Drives the HUD test suite: Rodar guards the data folder, starts a WPF Application, runs Executar
 * on its dispatcher, writes the ok/FALHA report and returns the number of failures. Executar moves
 * through three stages, each written as a header into the report. The first covers settings
 * round-trips and text formatting without a window. The second uses a live HudJanela to check
 * window styles, placement, layouts, alerts and the settings window. The third covers rapid
 * show/hide cycling and a 20 s processor-cost measurement. Frequencia reads the monitor refresh
 * rate for the frame-rate test, and Foto saves PNG snapshots when a folder is given.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using System.Linq;

namespace CydaZo
{
    public static partial class TesteHud
    {
        /// <summary>
        /// These user32 calls fill or take the RECT and POINT structs declared below, whose
        /// sequential int fields match the Win32 layouts.
        /// </summary>
        [DllImport("user32.dll")] static extern bool GetWindowRect(IntPtr h, out RECT r);
        [DllImport("user32.dll")] static extern IntPtr WindowFromPoint(POINT p);
        [DllImport("user32.dll")] static extern IntPtr GetAncestor(IntPtr h, uint f);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern bool EnumDisplaySettingsW(string tela, int modo, IntPtr devmode);

        /// <summary>Lê a frequência do monitor (Hz) pela API do Windows.
        /// Usado pelo teste para comparar o FPS medido com a taxa real da tela.</summary>
        public static int Frequencia()
        {
            // The DEVMODEW buffer is zeroed first, and only dmSize is set so the API knows how
            // large a structure it may fill.
            IntPtr mem = Marshal.AllocHGlobal(220);          // DEVMODEW
            try
            {
                for (int i = 0; i < 220; i++) Marshal.WriteByte(mem, i, 0);
                Marshal.WriteInt16(mem, 68, 220);            // dmSize
                // -1 requests the current settings, and a null device name selects the display of
                // the calling thread; any failure yields 0, which the frame-rate test treats as
                // unknown.
                if (!EnumDisplaySettingsW(null, -1, mem)) return 0;
                return Marshal.ReadInt32(mem, 184);          // dmDisplayFrequency
            }
            catch { return 0; }
            finally { Marshal.FreeHGlobal(mem); }
        }

        public static int Rodar(string relatorio, string fotos)
        { var sb = new System.Text.StringBuilder(); int falhas = 0; Action<bool,string> ok = (c,t)=>{ sb.AppendLine((c?"ok     ":"FALHA  ")+t); if(!c) falhas++; };
            // Executar deletes and rewrites HudConfig.Arquivo, and the suite refuses to run when
            // PastaDados resolves to %LocalAppData%\CydaZo; the comparison drops a trailing
            // backslash and ignores case.
            var apdir = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "CydaZo");
            if (string.Equals(System.IO.Path.GetFullPath(Sistema.PastaDados).TrimEnd('\\'), apdir, StringComparison.OrdinalIgnoreCase))
            { System.IO.File.WriteAllText(relatorio, "ABORTADO: rode com MAGO_PASTA_DADOS apontando para uma pasta de teste\n", System.Text.Encoding.UTF8); return 1; }
            // fotos may be null, in which case Foto skips every snapshot.
            if (fotos != null) System.IO.Directory.CreateDirectory(fotos);
            var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
            // Executar is awaited inside a dispatcher-queued lambda so its awaits resume on the UI
            // thread; any exception counts as one failure and Shutdown still ends Run.
            app.Dispatcher.BeginInvoke(new Action(async () =>
            {
                try { await Executar(ok, sb, fotos); } catch (Exception e) { falhas++; sb.AppendLine("ERRO: " + e); }
                app.Shutdown();
            }));
            app.Run();
            sb.AppendLine("falhas: " + falhas);
            System.IO.File.WriteAllText(relatorio, sb.ToString(), System.Text.Encoding.UTF8);
            return falhas;
        }

        static async Task Executar(Action<bool, string> ok, System.Text.StringBuilder sb, string fotos)
        {
            sb.AppendLine("--- LEVE: configuracao, textos e medidor sem administrador");
            // Deleting the file first must make Carregar fall back to defaults; a missing file is
            // not an error here.
            try { System.IO.File.Delete(HudConfig.Arquivo); } catch { }
            var cfg = HudConfig.Carregar();
            ok(cfg.Layout == "Horizontal" && cfg.Itens.Contains("fps") && cfg.Fonte == 15, "sem arquivo = padrao");
            // Every field gets a non-default value so the read-back check catches any field that
            // is lost.
            var gravada = new HudConfig { Visivel = false, Posicao = "InfDir", Layout = "Empilhado", Fonte = 21, Cor = "#25D366", Fundo = 0.3, PingHost = "8.8.4.4", Itens = new List<string> { "cpu", "ram", "hora" } };
            gravada.Salvar();
            var lida = HudConfig.Carregar();
            ok(lida.Visivel == false && lida.Posicao == "InfDir" && lida.Layout == "Empilhado" && lida.Fonte == 21 && lida.Cor == "#25D366" && Math.Abs(lida.Fundo - 0.3) < 0.001 && lida.PingHost == "8.8.4.4" && string.Join(",", lida.Itens) == "cpu,ram,hora", "gravar e ler de volta igual");
            // Each line carries a bad value: the expected result keeps defaults for unparsable or
            // unknown entries, clamps fundo 5 to 0.9 and reduces fps,naoexiste,cpu,fps to fps,cpu.
            File.WriteAllLines(HudConfig.Arquivo, new[] { "fonte=abc", "cor=vermelho", "posicao=Lua", "layout=Circulo", "fundo=5", "itens=fps,naoexiste,cpu,fps" }, System.Text.Encoding.UTF8);
            var errado = HudConfig.Carregar();
            ok(errado.Fonte == 15 && errado.Cor == "#22D3EE" && errado.Posicao == "SupEsq" && errado.Layout == "Horizontal" && errado.Fundo == 0.9 && string.Join(",", errado.Itens) == "fps,cpu", "arquivo estragado nao quebra (valor ruim ignorado, fundo limitado a 90%, item inexistente e repetido fora): itens=" + string.Join(",", errado.Itens));
            var am = new Amostra { Cpu = 23.4, RamPct = 61.6, GpuPct = 97, GpuTemp = 71, GpuVramUsada = 6246, GpuWatts = 118.6, GpuFan = 44, RedeDown = 1500000, RedeUp = 60000 };
            var d = new HudDados { Amostra = am, Fps = 143.7, QuadroMs = 6.96, Low1 = 101.2, PingMs = 18 };
            Func<string, string> txt = id => HudJanela.Texto(id, d);
            // Expected strings use comma decimals and rounding: 143.7 shows as 144, 6.96 as 7,0 ms
            // and 101.2 as 101.
            ok(txt("fps") == "144" && txt("quadro") == "7,0 ms" && txt("low1") == "101", "FPS, quadro e 1% low: " + txt("fps") + " / " + txt("quadro") + " / " + txt("low1"));
            // The expected 6,1 GB matches 6246 / 1024 = 6.10, and 118.6 rounds to 119 W.
            ok(txt("cpu") == "23%" && txt("ram") == "62%" && txt("gpu") == "97%" && txt("gputemp") == "71°C" && txt("vram") == "6,1 GB" && txt("gpuw") == "119 W" && txt("fan") == "44%" && txt("ping") == "18 ms", "sensores: " + txt("cpu") + " " + txt("ram") + " " + txt("gpu") + " " + txt("gputemp") + " " + txt("vram") + " " + txt("gpuw") + " " + txt("fan") + " " + txt("ping"));
            // The expected text matches 1,500,000 × 8 / 10⁶ = 12 down and 60,000 × 8 / 10⁶ = 0.48
            // up, shown as 0,5.
            ok(txt("rede") == "↓12 ↑0,5 Mb", "rede: " + txt("rede"));
            // Temperatura da CPU.
            var dTemp = new HudDados { CpuTemp = 64 };
            var dPedeAdmin = new HudDados { CpuTempPedeAdmin = true };
            ok(HudJanela.Texto("cputemp", dTemp) == "64°C" && HudJanela.Texto("cputemp", dPedeAdmin) == "ADM" && HudJanela.Texto("cputemp", new HudDados()) == "--",
                "temperatura do processador: " + HudJanela.Texto("cputemp", dTemp) + " / " + HudJanela.Texto("cputemp", dPedeAdmin) + " / " + HudJanela.Texto("cputemp", new HudDados()));
            ok(HudConfig.Catalogo.Any(i => i.Id == "cputemp") && new HudConfig().Itens.Contains("cputemp"), "item CPU TEMP no catálogo e ligado no padrão");
            ok(HudJanela.Texto("ping", new HudDados { PingMs = -1 }) == "falhou" && HudJanela.Texto("ping", new HudDados()) == "--", "ping sem resposta e sem leitura");
            ok(HudJanela.Texto("fps", new HudDados { FpsEstado = "admin" }) == "ADM" && HudJanela.Texto("gpu", new HudDados { Amostra = new Amostra() }) == "--", "sem administrador o FPS mostra ADM; sem leitura da placa mostra --");
            var medidor = new FpsMedidor();
            var abriu = medidor.Iniciar();
            // As administrator the meter must open; otherwise it must refuse with Erro equal to
            // "admin".
            ok(Sistema.EhAdmin() ? abriu : (!abriu && medidor.Erro == "admin"), "medidor de FPS " + (abriu ? "abriu" : "recusou: " + medidor.Erro) + " (admin=" + Sistema.EhAdmin() + ")");
            medidor.Dispose();

            sb.AppendLine("--- MEDIO: janela do HUD na tela");
            cfg = new HudConfig { Itens = new List<string> { "fps", "cpu", "gpu", "gputemp", "ram", "ping", "hora" } };
            var hud = new HudJanela(cfg);
            hud.Mostrar();
            await Task.Delay(4000);
            ok(hud.Visivel && hud.Janela.Topmost, "HUD visivel e sempre por cima");
            var est = hud.EstiloEstendido;
            // These are the Win32 extended style flags WS_EX_TRANSPARENT, WS_EX_TOOLWINDOW,
            // WS_EX_NOACTIVATE and WS_EX_LAYERED.
            ok((est & 0x20) != 0 && (est & 0x80) != 0 && (est & 0x08000000) != 0 && (est & 0x00080000) != 0,
                "nao pega clique, nao rouba foco, fora da barra de tarefas (estilo 0x" + est.ToString("X") + ")");
            // a janela esta transparente a clique: o ponto de teste acha a de baixo, sem depender de ela estar na frente
            GetWindowRect(hud.Handle, out RECT hr);
            var meio = new POINT { X = (hr.L + hr.R) / 2, Y = (hr.T + hr.B) / 2 };
            var janelaNoPonto = WindowFromPoint(meio);
            // GetAncestor with 2 (GA_ROOT) also rules out a child window of the HUD being the one
            // hit.
            ok(janelaNoPonto != hud.Handle && GetAncestor(janelaNoPonto, 2) != hud.Handle, "clique no meio do HUD cai na janela de baixo");
            // valores vindos da medicao (CPU e RAM reais; o PC em teste pode nao ter NVIDIA)
            ok(hud.TextoNaTela("cpu").EndsWith("%") && hud.TextoNaTela("ram").EndsWith("%") && hud.TextoNaTela("hora").Contains(":"),
                "valores chegando: CPU " + hud.TextoNaTela("cpu") + ", RAM " + hud.TextoNaTela("ram") + ", hora " + hud.TextoNaTela("hora"));
            // GPU values are checked only where nvidia-smi is available.
            if (Sensores.TemNvidiaSmi) ok(hud.TextoNaTela("gpu").EndsWith("%") && hud.TextoNaTela("gputemp").EndsWith("°C"), "placa de video: " + hud.TextoNaTela("gpu") + " " + hud.TextoNaTela("gputemp"));
            ok(Sistema.EhAdmin() || hud.TextoNaTela("fps") == "ADM", "FPS sem administrador: " + hud.TextoNaTela("fps"));
            ok(hud.TextoNaTela("ping").EndsWith("ms") || hud.TextoNaTela("ping") == "falhou", "ping: " + hud.TextoNaTela("ping"));
            Foto(hud.Janela, fotos, "hud-horizontal");

            // As posicoes medidas: a janela nao pode sair da tela nem parar fora do lugar
            double sw = SystemParameters.PrimaryScreenWidth, sh = SystemParameters.PrimaryScreenHeight;
            // The empty entry of Posicoes is skipped; each position is applied and given 150 ms
            // before the bounds are read.
            foreach (var pos in HudConfig.Posicoes.Where(x => x != ""))
            {
                cfg.Posicao = pos; hud.Aplicar(cfg);
                await Task.Delay(150);
                double x = hud.Janela.Left, y = hud.Janela.Top, w = hud.Janela.ActualWidth, h = hud.Janela.ActualHeight;
                // Half a pixel of overshoot past the right and bottom edges is tolerated for
                // rounding.
                bool cabe = x >= 0 && y >= 0 && x + w <= sw + 0.5 && y + h <= sh + 0.5;
                // Esq/Dir and Sup/Inf pin that edge 14 px from the screen edge, and anything else
                // must be centred on that axis, within 1 px; for InfDir on a 1920×1080 screen with
                // a 300×40 HUD, x must be 1606 and y 1026.
                bool cola = (pos.EndsWith("Esq") ? Math.Abs(x - 14) < 1 : pos.EndsWith("Dir") ? Math.Abs(x + w + 14 - sw) < 1 : Math.Abs(x + w / 2 - sw / 2) < 1)
                         && (pos.StartsWith("Sup") ? Math.Abs(y - 14) < 1 : pos.StartsWith("Inf") ? Math.Abs(y + h + 14 - sh) < 1 : Math.Abs(y + h / 2 - sh / 2) < 1);
                ok(cabe && cola, "posicao " + pos + ": x=" + x + " y=" + y + " (" + Math.Round(w) + "x" + Math.Round(h) + ")");
            }
            cfg.Posicao = "SupEsq";
            foreach (var lay in HudConfig.Layouts)
            {
                cfg.Layout = lay; hud.Aplicar(cfg);
                await Task.Delay(1300);
                // TextoNaTela may return null, so it is replaced by an empty string before
                // Contains.
                string tela0 = hud.TextoNaTela("cpu") ?? "";
                ok(hud.Janela.ActualWidth > 20 && hud.Janela.ActualHeight > 10 && tela0.Contains("%"), "layout " + lay + ": " + Math.Round(hud.Janela.ActualWidth) + "x" + Math.Round(hud.Janela.ActualHeight));
                Foto(hud.Janela, fotos, "hud-" + lay.ToLowerInvariant());
            }

            // Alerta: so aparece quando o Mago avisa, e o HUD cresce (embaixo) para caber a faixa
            var avisoAntigo = HudJanela.Alerta;
            try
            {
                foreach (var lay in HudConfig.Layouts)
                {
                    cfg.Layout = lay; cfg.Posicao = "InfDir"; hud.Aplicar(cfg);

                    // The test never calls Alerta itself, so the band can appear only if the HUD
                    // reads the delegate on its own; 1.3 s is allowed after each switch.
                    HudJanela.Alerta = () => null;
                    await Task.Delay(1300);
                    double alturaSemAviso = hud.Janela.ActualHeight;

                    HudJanela.Alerta = () => "COOLER PARADO";
                    await Task.Delay(1300);
                    double alturaComAviso = hud.Janela.ActualHeight, topoComAviso = hud.Janela.Top, alturaDaFaixa = hud.Janela.ActualHeight;
                    // alturaDaFaixa is the whole window height, so naTela checks that the window
                    // still fits and that its bottom sits 14 px above the screen bottom.
                    bool naTela = topoComAviso >= 0 && topoComAviso + alturaDaFaixa <= sh + 0.5 && Math.Abs(topoComAviso + alturaDaFaixa + 14 - sh) < 1;
                    ok(hud.AlertaNaTela == "COOLER PARADO" && alturaComAviso > alturaSemAviso && naTela, "alerta no layout " + lay + ": faixa aparece, o HUD cresce (" + Math.Round(alturaSemAviso) + " -> " + Math.Round(alturaComAviso) + ") e continua no canto de baixo");
                    if (lay == "Horizontal") Foto(hud.Janela, fotos, "hud-alerta-cooler");

                    HudJanela.Alerta = () => null;
                    await Task.Delay(1300);
                    ok(hud.AlertaNaTela == null && Math.Abs(hud.Janela.ActualHeight - alturaSemAviso) < 1, "alerta no layout " + lay + ": some e o HUD volta ao tamanho");
                }
                // Um alerta que sempre quebra nao pode derrubar o HUD
                HudJanela.Alerta = () => { throw new InvalidOperationException("quebrou"); };
                await Task.Delay(1300);
                ok(hud.AlertaNaTela == null && (hud.TextoNaTela("cpu") ?? "").Length > 0, "alerta que dá erro não derruba o HUD");
            }
            finally { HudJanela.Alerta = avisoAntigo; cfg.Layout = "Horizontal"; cfg.Posicao = "SupEsq"; hud.Aplicar(cfg); }

            // Fonte grande e cor leve (o jeito de fazer aparecer na gravacao sem pesar)
            cfg.Layout = "Horizontal"; cfg.Fonte = 26; cfg.Cor = "#F43F5E"; cfg.Fundo = 0; hud.Aplicar(cfg);
            await Task.Delay(1200);
            Foto(hud.Janela, fotos, "hud-fonte26-vermelho-sem-fundo");
            double largoGrande = hud.Janela.ActualWidth;
            // The width at font 26 is kept so that switching to font 12 can be shown to shrink the
            // window.
            cfg.Fonte = 12; hud.Aplicar(cfg);
            await Task.Delay(300);
            ok(hud.Janela.ActualWidth < largoGrande, "fonte menor deixa o HUD menor (" + Math.Round(largoGrande) + " > " + Math.Round(hud.Janela.ActualWidth) + ")");
            // An empty item list must still leave a window wider than 20 px.
            cfg.Itens = new List<string>(); hud.Aplicar(cfg);
            await Task.Delay(300);
            ok(hud.Janela.ActualWidth > 20, "sem itens mostra o aviso em vez de sumir");
            Foto(hud.Janela, fotos, "hud-vazio");
            cfg.Itens = new List<string> { "cpu", "gpu" };
            cfg.Fonte = 15; cfg.Cor = "#22D3EE"; cfg.Fundo = 0.45; hud.Aplicar(cfg);

            // Liga e desliga: esconder fecha a janela e o leitor da placa
            await Task.Delay(3000);
            // After 3 s showing cpu and gpu, the GPU reader must have opened where nvidia-smi
            // exists, and Esconder must then close it along with the window.
            bool viuPlaca = hud.LeitorGpuAberto;
            hud.Esconder();
            await Task.Delay(700);
            ok(!hud.Visivel && !hud.LeitorGpuAberto && (!Sensores.TemNvidiaSmi || viuPlaca), "esconder fecha a janela e o leitor da placa (antes aberto=" + viuPlaca + ")");

            // Tela de ajustes (o "+" do HUD)
            var aj = new HudAjustes(cfg, () => hud.Aplicar(cfg), () => hud.EstadoFps);
            // At x = -20000 and without activation, the window stays off screen and out of focus
            // while it lays out and is photographed.
            aj.Janela.WindowStartupLocation = WindowStartupLocation.Manual; aj.Janela.Left = -20000;
            aj.Janela.ShowActivated = false; aj.Janela.ShowInTaskbar = false; aj.Janela.Show();
            await Task.Delay(700);
            ok(aj.Janela.ActualHeight > 400, "tela de ajustes montou (" + Math.Round(aj.Janela.ActualHeight) + " px de altura)");
            Foto(aj.Janela, fotos, "ajustes");
            // o X fecha a tela
            var clique = new System.Windows.Input.MouseButtonEventArgs(System.Windows.Input.Mouse.PrimaryDevice, 0, System.Windows.Input.MouseButton.Left) { RoutedEvent = System.Windows.Controls.Control.MouseLeftButtonDownEvent };
            aj.BotaoFechar.RaiseEvent(clique);
            await Task.Delay(300);
            ok(clique.Handled && !aj.Aberta, "X fecha a tela de ajustes (clique tratado antes do arrastar do cabecalho)");
            // A window left open is closed here so no stray settings window remains for later
            // steps.
            if (aj.Aberta) aj.Janela.Close();
            // E o Esc tambem fecha
            var aj2 = new HudAjustes(cfg, () => hud.Aplicar(cfg), () => hud.EstadoFps);
            aj2.Janela.WindowStartupLocation = WindowStartupLocation.Manual; aj2.Janela.Left = -20000;
            aj2.Janela.ShowActivated = false; aj2.Janela.ShowInTaskbar = false; aj2.Janela.Show();
            await Task.Delay(500);
            // The key event needs the window's PresentationSource and is raised on the window
            // itself.
            var esc = new System.Windows.Input.KeyEventArgs(System.Windows.Input.Keyboard.PrimaryDevice, System.Windows.PresentationSource.FromVisual(aj2.Janela), 0, System.Windows.Input.Key.Escape) { RoutedEvent = System.Windows.Input.Keyboard.KeyDownEvent };
            aj2.Janela.RaiseEvent(esc);
            await Task.Delay(300);
            ok(!aj2.Aberta, "Esc fecha a tela de ajustes");
            if (aj2.Aberta) aj2.Janela.Close();

            sb.AppendLine("--- PESADO: liga e desliga, troca tudo, custo no processador");
            // nvidia-smi processes are counted before the stress loop so that later counts can be
            // compared against this baseline.
            int nvAntes = Process.GetProcessesByName("nvidia-smi").Length;
            cfg.Itens = HudConfig.Catalogo.Select(i => i.Id).ToList();
            // The fixed seed makes the 40–99 ms delays repeat from run to run.
            var rng = new Random(7);
            var poses = HudConfig.Posicoes.Where(x => x != "").ToArray();
            for (int i = 0; i < 30; i++)
            {
                // Indexing by i % 4 and i % 8 expects at least four layouts and eight positions;
                // Fonte cycles from 10 to 32.
                cfg.Layout = HudConfig.Layouts[i % 4]; cfg.Posicao = poses[i % 8]; cfg.Fonte = 10 + i % 23;
                hud.Aplicar(cfg);
                // Even steps show and odd steps hide, so step 29 leaves the HUD hidden.
                if (i % 2 == 0) hud.Mostrar(); else hud.Esconder();
                await Task.Delay(40 + rng.Next(60));
            }
            hud.Esconder();
            await Task.Delay(1500);
            int nvDepois = Process.GetProcessesByName("nvidia-smi").Length;
            ok(nvDepois <= nvAntes, "30 vezes liga e desliga trocando layout, posicao e fonte: nvidia-smi antes " + nvAntes + ", depois " + nvDepois);

            // Custo no processador com todos os itens ligados
            cfg.Layout = "Horizontal"; cfg.Posicao = "SupEsq"; cfg.Fonte = 15;
            hud.Aplicar(cfg); hud.Mostrar();
            // Three seconds pass with every item showing before the processor-time sample starts.
            await Task.Delay(3000);
            var self = Process.GetCurrentProcess(); self.Refresh();
            var cpu1 = self.TotalProcessorTime; var t1 = DateTime.UtcNow;
            await Task.Delay(20000);
            self.Refresh();
            double cpu2 = (self.TotalProcessorTime - cpu1).TotalSeconds, seg = (DateTime.UtcNow - t1).TotalSeconds;
            // Process CPU time over wall time, divided by core count: 0.8 s used in 20 s on 8
            // cores gives 0.5%, under the 1.5% limit.
            double pct = cpu2 / seg / Environment.ProcessorCount * 100;
            ok(pct < 1.5, "custo do HUD com todos os itens ligados por 20 s: " + pct.ToString("0.00") + "% do processador (fora o nvidia-smi)");
            Foto(hud.Janela, fotos, "hud-tudo");

            // Dispose must leave no more nvidia-smi processes than existed before the stress loop.
            hud.Dispose();
            await Task.Delay(1000);
            ok(Process.GetProcessesByName("nvidia-smi").Length <= nvAntes, "fechar o HUD nao deixa nvidia-smi para tras");
        }

        /// <summary>
        /// A process that has exited or can't be opened falls back to its id as text.
        /// </summary>
        static string NomeProcesso(int pid)
        { try { using var p = Process.GetProcessById(pid); return p.ProcessName; } catch { return pid.ToString(); } }


        /// <summary>Foto do conteudo da janela sobre um fundo cinza, com margem de 20 px</summary>
        static void Foto(Window j, string pasta, string nome)
        {
            // Without a folder no snapshot is taken; any rendering or file error is swallowed.
            if (pasta == null) return;
            try
            {
                var visual = (FrameworkElement)j.Content;
                visual.UpdateLayout();
                // The bitmap is the content size rounded up plus 20 px on each side: a 301.2 × 40
                // HUD gives 342 × 80.
                int w = (int)Math.Ceiling(visual.ActualWidth) + 40, h = (int)Math.Ceiling(visual.ActualHeight) + 40;
                var dv = new DrawingVisual();
                using (var dc = dv.RenderOpen())
                {
                    dc.DrawRectangle(new SolidColorBrush(Color.FromRgb(58, 64, 74)), null, new Rect(0, 0, w, h));
                    // The content is painted through a VisualBrush at offset (20, 20) over the
                    // grey fill drawn just before it.
                    dc.DrawRectangle(new VisualBrush(visual), null, new Rect(20, 20, visual.ActualWidth, visual.ActualHeight));
                }
                // At 96 DPI one bitmap pixel equals one device-independent unit, so w and h map
                // directly.
                var bmp = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
                bmp.Render(dv);
                var enc = new PngBitmapEncoder();
                enc.Frames.Add(BitmapFrame.Create(bmp));
                using var fs = File.Create(Path.Combine(pasta, nome + ".png"));
                enc.Save(fs);
            }
            catch { }
        }

        /// <summary>
        /// Field order L, T, R, B matches the Win32 RECT order of left, top, right, bottom.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)] struct RECT { public int L, T, R, B; }
        [StructLayout(LayoutKind.Sequential)] struct POINT { public int X, Y; }
    }
}
