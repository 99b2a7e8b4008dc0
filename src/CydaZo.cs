/*
 * Shows a short on-top notice in the top-right corner of the work area, and reads facts about the
 * machine without changing them. FaixaDeJogo builds the notice window from parsed XAML and text.
 * Once the window has a handle it is made click-through and non-activating. Mostrar keeps at most
 * one live notice in a static field and runs a single opacity animation that fades it in, holds it
 * and fades it out over 4000 ms, then closes it. Testar drives that flow on its own dispatcher and
 * writes a pass/fail report. Maquina wraps registry, WMI, kernel32 and DriveInfo reads and turns
 * failures into fallback values, and ItemLimpeza is a plain record for one cleanup entry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using System.Windows.Media.Animation;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Linq;

namespace CydaZo {
    /// <summary>
    /// Faixinha de aviso do Modo Jogo: some sozinha, entra e sai em fade, e
    /// parece um holograma azul e roxo giratório em vez de um quadrado.
    /// Canto de cima à direita, nunca fica em cima do que o jogador usa.
    /// </summary>
    public class FaixaDeJogo
    {

        /// <summary>
        /// Sizes are in device-independent pixels: the window and the border both use Largura by
        /// Altura, and Margem is the gap from the top and right edges of the work area.
        /// </summary>
        public const int Largura = 380, Altura = 76, Margem = 24;
        /// <summary>
        /// Timeline for Mostrar: fully visible at EntradaMs (350), fade-out starts at TotalMs -
        /// SaidaMs (3550), closed at TotalMs (4000).
        /// </summary>
        public const int TotalMs = 4000, EntradaMs = 350, SaidaMs = 450;

        public readonly Window Janela;
        /// <summary>
        /// Set only by the Closed handler, so it turns true after the window has actually closed,
        /// whatever closed it.
        /// </summary>
        public bool Fechou { get; private set; }

        /// <summary>
        /// The most recent notice. Mostrar uses it to close the previous one, so at most one stays
        /// open through Mostrar.
        /// </summary>
        static FaixaDeJogo atual;

        /// <summary>
        /// The XAML storyboards start on each element's Loaded event, so the rings only begin
        /// spinning once the window is shown.
        /// </summary>
        public FaixaDeJogo(string titulo, string texto)
        {
            // partículas azuis e neon girando em volta; texto opaco na frente
            var holograma = (FrameworkElement)XamlReader.Parse(
                "<Grid xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' Width='180' Height='180'>" +

                // anel de pontinhos ciano que gira pra um lado
                "<Ellipse Stroke='#1022D3EE' StrokeThickness='1'/>" +
                "<Ellipse Stroke='#22D3EE' StrokeThickness='4' StrokeDashArray='16 40' StrokeDashCap='Round' RenderTransformOrigin='0.5,0.5' Margin='4'>" +
                  "<Ellipse.RenderTransform><RotateTransform/></Ellipse.RenderTransform>" +
                  "<Ellipse.Effect><DropShadowEffect Color='#22D3EE' BlurRadius='18' ShadowDepth='0'/></Ellipse.Effect>" +
                  "<Ellipse.Triggers><EventTrigger RoutedEvent='Loaded'><BeginStoryboard><Storyboard RepeatBehavior='Forever'>" +
                    "<DoubleAnimation Storyboard.TargetProperty='(UIElement.RenderTransform).(RotateTransform.Angle)' From='0' To='360' Duration='0:0:1.6'/>" +
                  "</Storyboard></BeginStoryboard></EventTrigger></Ellipse.Triggers>" +
                "</Ellipse>" +

                // anel neon roxo que gira pro outro lado
                "<Ellipse Stroke='#A855F7' StrokeThickness='3' StrokeDashArray='8 22' StrokeDashCap='Round' RenderTransformOrigin='0.5,0.5' Margin='28'>" +
                  "<Ellipse.RenderTransform><RotateTransform/></Ellipse.RenderTransform>" +
                  "<Ellipse.Effect><DropShadowEffect Color='#A855F7' BlurRadius='16' ShadowDepth='0'/></Ellipse.Effect>" +
                  "<Ellipse.Triggers><EventTrigger RoutedEvent='Loaded'><BeginStoryboard><Storyboard RepeatBehavior='Forever'>" +
                    "<DoubleAnimation Storyboard.TargetProperty='(UIElement.RenderTransform).(RotateTransform.Angle)' From='360' To='0' Duration='0:0:2.4'/>" +
                  "</Storyboard></BeginStoryboard></EventTrigger></Ellipse.Triggers>" +
                "</Ellipse>" +

                // logo Fluent do app no miolo, brilhando
                "<TextBlock Text='&#xE945;' FontFamily='Segoe Fluent Icons, Segoe MDL2 Assets' FontSize='46' Foreground='White' HorizontalAlignment='Center' VerticalAlignment='Center'>" +
                  "<TextBlock.Effect><DropShadowEffect Color='#22D3EE' BlurRadius='24' ShadowDepth='0'/></TextBlock.Effect>" +
                  "<TextBlock.Triggers><EventTrigger RoutedEvent='Loaded'><BeginStoryboard><Storyboard RepeatBehavior='Forever' AutoReverse='True'>" +
                    "<DoubleAnimation Storyboard.TargetProperty='Opacity' From='1' To='0.35' Duration='0:0:0.8'/>" +
                  "</Storyboard></BeginStoryboard></EventTrigger></TextBlock.Triggers>" +
                "</TextBlock>" +
                "</Grid>");

            var textos = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 16, 0) };
            textos.Children.Add(new TextBlock
            {
                Text = "MAGO BOOSTER", FontFamily = new FontFamily("Bahnschrift, Segoe UI"), FontSize = 11,
                FontWeight = FontWeights.SemiBold, Foreground = new SolidColorBrush(Color.FromRgb(0x22, 0xD3, 0xEE))
            });
            textos.Children.Add(new TextBlock
            {
                Text = titulo, FontFamily = new FontFamily("Bahnschrift, Segoe UI"), FontSize = 16,
                FontWeight = FontWeights.SemiBold, Foreground = Brushes.White, TextTrimming = TextTrimming.CharacterEllipsis,
                Margin = new Thickness(0, 1, 0, 0)
            });
            // A null or empty second line is left out, so the title row sits alone, centred
            // vertically.
            if (!string.IsNullOrEmpty(texto))
                textos.Children.Add(new TextBlock
                {
                    Text = texto, FontSize = 12, Foreground = new SolidColorBrush(Color.FromRgb(0xC0, 0xC6, 0xD4)),
                    TextTrimming = TextTrimming.CharacterEllipsis
                });

            var linha = new Grid();
            linha.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(60) });
            linha.ColumnDefinitions.Add(new ColumnDefinition());
            // The 180x180 grid is scaled uniformly into the 60 px column minus margins: about 50
            // px wide by 58 px tall, so the scale is about 50/180 ≈ 0.28.
            var vitrine = new Viewbox { Child = holograma, Margin = new Thickness(10, 8, 0,  8) };
            linha.Children.Add(vitrine);
            Grid.SetColumn(textos, 1);
            linha.Children.Add(textos);

            var quadro = new Border
            {
                Width = Largura, Height = Altura, CornerRadius = new CornerRadius(10),
                Background = new SolidColorBrush(Color.FromArgb(235, 0x04, 0x06, 0x0B)),
                BorderBrush = new SolidColorBrush(Color.FromArgb(85, 0x22, 0xD3, 0xEE)),
                BorderThickness = new Thickness(1),
                Child = linha
            };

            // The work area leaves out the taskbar. With a right edge of 1920 the notice lands at
            // Left 1920 - 380 - 24 = 1516 and Top 24.
            var area = SystemParameters.WorkArea;
            // Opacity starts at 0 so Show does not flash the window at full strength before the
            // fade animation takes over.
            Janela = new Window
            {
                Title = "Mago Booster aviso", WindowStyle = WindowStyle.None, AllowsTransparency = true,
                Background = Brushes.Transparent, Topmost = true, ShowInTaskbar = false, ShowActivated = false,
                ResizeMode = ResizeMode.NoResize, Width = Largura, Height = Altura, Content = quadro, Opacity = 0,
                Left = area.Right - Largura - Margem, Top = area.Top + Margem
            };

            // nunca rouba o foco nem clique: o jogo continua na frente
            Janela.SourceInitialized += (s, e) =>
            {
                // The native handle only exists from SourceInitialized on, which is why the style
                // change waits for this event and is not done in the constructor.
                var h = new WindowInteropHelper(Janela).Handle;
                // GWL_EXSTYLE; WS_EX_TRANSPARENT | WS_EX_LAYERED | WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE
                SetWindowLong(h, -20, GetWindowLong(h, -20) | 0x20 | 0x80000 | 0x80 | 0x08000000);
            };
            // Fechou and the CantoDaTela.Sair call run however the window closes, whether from the
            // animation, from a newer Mostrar or otherwise.
            Janela.Closed += (s, e) => { Fechou = true; CantoDaTela.Sair(Janela); };
            CantoDaTela.ManterPorCima(Janela);
        }

        /// <summary>
        /// Replaces any open notice, shows the new one and starts its 4 s life, then returns it so
        /// callers can watch Fechou or Janela.
        /// </summary>
        public static FaixaDeJogo Mostrar(string titulo, string texto)
        {
            // Close errors are swallowed so a notice that can't be closed never blocks the new
            // one.
            if (atual != null && !atual.Fechou)
                try { atual.Janela.Close(); } catch { }

            var aviso = new FaixaDeJogo(titulo, texto);
            atual = aviso;
            aviso.Janela.Show();
            // Show comes before the animation so the window exists and gets its handle. The notice
            // is still invisible at that point because Opacity is 0.
            CantoDaTela.Entrar(aviso.Janela, 0);

            // Four keyframes: 0→1 linearly over 0–350 ms, held at 1 until 3550 ms, then 1→0 until
            // 4000 ms.
            var anim = new DoubleAnimationUsingKeyFrames();
            anim.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.Zero)));
            anim.KeyFrames.Add(new LinearDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(EntradaMs))));
            anim.KeyFrames.Add(new LinearDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(TotalMs - SaidaMs))));
            anim.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(TotalMs))));
            // Closes this particular notice, not atual. If a newer Mostrar already closed it, the
            // second Close is caught and ignored.
            anim.Completed += (s, ev) => { try { aviso.Janela.Close(); } catch { } };
            aviso.Janela.BeginAnimation(UIElement.OpacityProperty, anim);
            return aviso;
        }

        #region Prova (escondida)

        [DllImport("user32.dll")] static extern int GetWindowLong(IntPtr h, int i);
        [DllImport("user32.dll")] static extern int SetWindowLong(IntPtr h, int i, int v);
        [DllImport("user32.dll")] static extern IntPtr GetForegroundWindow();

        /// <summary>
        /// Reads the live extended style (index -20, as in the SourceInitialized handler) so the
        /// test can check that the flags were applied.
        /// </summary>
        public int EstiloEstendido
        {
            get { return GetWindowLong(new WindowInteropHelper(Janela).Handle, -20); }
        }

        /// <summary>
        /// Runs three timed scenarios on a fresh Application, writes each result line plus the
        /// failure count to the report file in UTF-8, and returns that count (0 when all pass).
        /// </summary>
        public static int Testar(string relatorio)
        {
            var sb = new StringBuilder();
            int falhas = 0;
            Action<bool, string> ok = (passou, t) => { sb.AppendLine((passou ? "ok     " : "FALHA  ") + t); if (!passou) falhas++; };
            // OnExplicitShutdown keeps Run going while notices close. Only the finally block's
            // Shutdown ends it.
            var app = new System.Windows.Application { ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown };

            // Queued before Run, so the steps begin once the dispatcher loop starts, and each
            // await resumes on that same UI thread.
            app.Dispatcher.BeginInvoke(new Action(async () =>
            {
                try
                {
                    // 1. o de sempre: aparece em fade na direita de cima, por cima de tudo, e não mexe no foco
                    sb.AppendLine("--- LEVE: onde e como aparece");
                    var janelaDaFrente = GetForegroundWindow();
                    var aviso = Mostrar("Modo Jogo ligado", "FiveM · bom jogo!");
                    await Task.Delay(120);
                    // At 120 ms the 0–350 ms ramp should be partway, for example about 0.34.
                    ok(aviso.Janela.Opacity > 0 && aviso.Janela.Opacity < 1, "entra em fade (opacidade " + aviso.Janela.Opacity.ToString("0.00") + " aos 120 ms)");
                    await Task.Delay(800);
                    var area = SystemParameters.WorkArea;
                    ok(aviso.Janela.Opacity > 0.99, "depois da entrada fica inteira");
                    ok(aviso.Janela.Left + Largura <= area.Right && aviso.Janela.Top >= area.Top && aviso.Janela.Top < area.Top + 100 && aviso.Janela.Topmost,
                        "canto de cima, a direita, por cima de tudo (" + aviso.Janela.Left + ", " + aviso.Janela.Top + ")");
                    int estilo = aviso.EstiloEstendido;
                    ok((estilo & 0x08000000) != 0 && (estilo & 0x20) != 0 && GetForegroundWindow() == janelaDaFrente, "nao pega foco nem clique: a janela da frente continua a mesma");

                    // 2. ela some sozinha: em fade, e nunca do nada
                    sb.AppendLine("--- MEDIO: sai em fade e some sozinha em 4 s");
                    // 120 + 800 + 2830 ≈ 3750 ms after Mostrar, inside the 3550–4000 ms fade-out,
                    // so the notice should be open and below 1.
                    await Task.Delay(2830);
                    ok(!aviso.Fechou && aviso.Janela.Opacity < 1, "saindo em fade (opacidade " + aviso.Janela.Opacity.ToString("0.00") + ")");
                    // About 4500 ms in total, past the 4000 ms end, so Completed should have
                    // closed it.
                    await Task.Delay(750);
                    ok(aviso.Fechou, "fechou sozinha no fim dos 4 s");

                    // 3. várias em seguida, só a mais nova fica, e some
                    sb.AppendLine("--- PESADO: 20 jogos abrindo em seguida");
                    FaixaDeJogo ultima = null;
                    // Each call closes the one before, so only the notice from the last pass
                    // should remain.
                    for (int i = 0; i < 20; i++)
                    {
                        ultima = Mostrar("Modo Jogo ligado", "jogo " + i);
                        await Task.Delay(30);
                    }
                    await Task.Delay(200);
                    // About 230 ms after the last Mostrar, so that notice is still within its 4 s
                    // and should be the only window.
                    ok(app.Windows.Count == 1 && !ultima.Fechou, "so a ultima fica na tela (" + app.Windows.Count + " janela)");
                    // About 4530 ms after the last Mostrar, past its 4000 ms, so no windows should
                    // be left.
                    await Task.Delay(4300);
                    ok(app.Windows.Count == 0, "e ela tambem some sozinha");
                }
                catch (Exception e) { falhas++; sb.AppendLine("ERRO: " + e); }
                finally { app.Shutdown(); }
            }));

            app.Run();
            sb.AppendLine("falhas: " + falhas);
            File.WriteAllText(relatorio, sb.ToString(), Encoding.UTF8);
            return falhas;
        }

        #endregion
    }

    #region Sistema: o que o Windows está rodando e o que não precisa (read-only)

    public static class Maquina
    {
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public class MemStatus
        {
            /// <summary>
            /// Must hold the struct size before the call, which is why it is set in the field
            /// initializer. The type is a class so the [In, Out] parameter passes it by reference.
            /// </summary>
            public uint dwLength = (uint)Marshal.SizeOf(typeof(MemStatus));
            public uint dwMemoryLoad;
            public ulong ullTotalPhys, ullAvailPhys, ullTotalPageFile, ullAvailPageFile;
            public ulong ullTotalVirtual, ullAvailVirtual, ullAvailExtendedVirtual;
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        static extern bool GlobalMemoryStatusEx([In, Out] MemStatus m);

        /// <summary>
        /// Builds a string such as "&lt;ProductName&gt; &lt;DisplayVersion&gt; (build N)". Missing
        /// values fall back to "Windows", an empty version and build 0.
        /// </summary>
        public static string Windows()
        {
            string nome = (Reg.Ler(@"HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "ProductName") ?? "Windows").ToString();
            int build;
            // A missing or non-numeric value leaves build at 0, so the Windows 11 rename below
            // doesn't happen.
            int.TryParse((Reg.Ler(@"HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "CurrentBuild") ?? "0").ToString(), out build);
            // o ProductName do Win 11 ainda sai "Windows 10"; conserta pelo build
            if (build >= 22000) nome = nome.Replace("Windows 10", "Windows 11");
            return nome + " " + (Reg.Ler(@"HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "DisplayVersion") ?? "") + " (build " + build + ")";
        }

        public static string Processador()
        {
            object v = Reg.Ler(@"HKLM\HARDWARE\DESCRIPTION\System\CentralProcessor\0", "ProcessorNameString");
            return v != null ? v.ToString().Trim() : "desconhecido";
        }

        /// <summary>
        /// Runs a WMI query each time. A null Name becomes an empty string, and any failure returns
        /// the names gathered so far, possibly none.
        /// </summary>
        public static List<string> Placas()
        {
            var lista = new List<string>();
            try
            {
                using (var s = new ManagementObjectSearcher("SELECT Name FROM Win32_VideoController"))
                    foreach (ManagementObject g in s.Get()) lista.Add(Convert.ToString(g["Name"]));
            }
            catch { }
            return lista;
        }

        /// <summary>
        /// Case-insensitive substring match over a fresh WMI query. An empty marca matches as soon
        /// as any card is listed.
        /// </summary>
        public static bool TemPlaca(string marca)
        {
            return Placas().Any(p => p.IndexOf(marca, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>
        /// Returns full registry paths of the class subkeys whose ProviderName contains any of the
        /// given names. With no names, or if the key can't be opened, the list is empty.
        /// </summary>
        public static List<string> ChavesDaPlaca(params string[] fabricantes)
        {
            var lista = new List<string>();
            try
            {
                using (var k = Reg.Abrir(@"HKLM\SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}", false, false))
                {
                    if (k == null) return lista;
                    foreach (string sub in k.GetSubKeyNames())
                    {
                        // Keeps only four-character subkey names such as 0000, which skips other
                        // entries under the class key.
                        if (sub.Length != 4) continue;
                        // Convert.ToString turns a missing value into an empty string, so the
                        // IndexOf below never meets null.
                        string prov = Convert.ToString(Reg.Ler(@"HKLM\SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}\" + sub, "ProviderName"));
                        if (fabricantes.Any(f => prov.IndexOf(f, StringComparison.OrdinalIgnoreCase) >= 0))
                            lista.Add(@"HKLM\SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}\" + sub);
                    }
                }
            }
            catch { }
            return lista;
        }

        /// <summary>
        /// Fills a new MemStatus in place through kernel32 and returns it. The call's bool result
        /// is not looked at.
        /// </summary>
        public static MemStatus Memoria()
        {
            var m = new MemStatus();
            GlobalMemoryStatusEx(m);
            return m;
        }

        /// <summary>
        /// Any Win32_Battery instance counts as a notebook. A failed WMI query counts as no
        /// battery.
        /// </summary>
        public static bool EhNotebook()
        {
            try
            {
                using (var s = new ManagementObjectSearcher("SELECT Name FROM Win32_Battery"))
                    return s.Get().Count > 0;
            }
            catch { return false; }
        }

        /// <summary>
        /// Picks the largest unit the value reaches, in base 1024. For example 5242880 becomes "5
        /// MB" and 3221225472 becomes "3.0 GB", with the decimal mark following the current
        /// culture.
        /// </summary>
        public static string Bytes(long b)
        {
            if (b >= 1024L * 1024 * 1024) return (b / 1073741824.0).ToString("0.0") + " GB";
            if (b >= 1024L * 1024) return (b / 1048576.0).ToString("0") + " MB";
            if (b >= 1024L) return (b / 1024.0).ToString("0") + " KB";
            return b + " B";
        }

        /// <summary>Espaço livre da unidade ("C" ou "C:") em bytes; 0 quando não deu para ler.</summary>
        public static long EspacoLivre(string letra)
        {
            // "C", "C:" and "C:\" all become "C:\". An invalid or unready drive gives 0 through
            // the catch.
            try { return new DriveInfo(letra.TrimEnd(':', '\\') + ":\\").AvailableFreeSpace; } catch { return 0; }
        }

        /// <summary>Junta mais um parágrafo ao texto (linha em branco entre os dois).</summary>
        public static string Anexar(string texto, string mais)
        {
            // A null or empty texto returns mais unchanged, so no blank line leads the text.
            return string.IsNullOrEmpty(texto) ? mais : texto + "\n\n" + mais;
        }
    }

    #endregion

    #region Limpeza: o que pesa, quanto, e o que pode ser desmarcado

    /// <summary>
    /// Holds data only, with no behavior. Medir and Limpar are null until assigned, and invoking
    /// them while still null throws.
    /// </summary>
    public class ItemLimpeza
    {
        public string Nome, Explicacao;
        /// <summary>
        /// Starts true, so a new item is checked unless something clears it.
        /// </summary>
        public bool Marcado = true;
        public bool SoManual;
        public Func<long> Medir;
        public Func<Contexto, long> Limpar;
    }

    #endregion
}
