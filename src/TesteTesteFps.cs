/*
 * Runs self-checks for an FPS measuring feature and writes each result as one "ok" or "FALHA" line
 * into a UTF-8 report that ends with the check and failure counts. Rodar runs checks on the
 * calculation, image, notice, flow and watcher on its own STA thread, plus a heavy stress block
 * when asked. Real and Jogo need administrator rights and drive the whole measure flow against a
 * live animated window or a running game. FotoAviso screenshots the on-screen notice and
 * CustoAviso measures its CPU cost. Synthetic frame timestamps come from Quadros and
 * QuadrosVariando, and the volatile queimar flag is the only static state, shared by Jogo and its
 * load threads.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace CydaZo
{
    // Provas do medidor de FPS.
    public static class TesteTesteFps
    {
        /// <summary>
        /// Read in a tight loop by the load threads that Jogo starts; volatile so each loop sees a
        /// write made on another thread and stops. Jogo sets it false at its start, inside the
        /// Otimizar hook, after the loaded round and in its finally block.
        /// </summary>
        private static volatile bool queimar;

        /// <summary>
        /// Win32 imports used only by Frente to pull a window to the foreground.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr h);
        [DllImport("user32.dll")]
        private static extern bool BringWindowToTop(IntPtr h);
        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();
        /// <summary>
        /// The pid pointer is passed as IntPtr.Zero, so only the returned thread id is used.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr h, IntPtr pid);
        [DllImport("user32.dll")]
        private static extern bool AttachThreadInput(uint a, uint b, bool ligar);
        [DllImport("kernel32.dll")]
        private static extern uint GetCurrentThreadId();

        // Falhas e total contados do lado do chamador, que sabe qual checagem passou.
        public static int Rodar(string relatorio, bool pesado)
        {
            // One report line per check; the two counters are captured by the ok lambda below and
            // read after the work ends.
            var sb = new StringBuilder();
            int falhas = 0;
            int total = 0;
            // Every check goes through this lambda: it bumps total, writes a 7-character "ok" or
            // "FALHA" prefix so the texts line up, and counts failures.
            Action<bool, string> ok = (c, t) => {
                total++;
                sb.AppendLine((c ? "ok     " : "FALHA  ") + t);
                if (!c) falhas++;
            };
            // Sem a pasta de dados de teste nada roda: o teste nao pode mexer no ANTES de quem usa o PC.
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("MAGO_PASTA_DADOS")))
            {
                // The report still ends with "falhas: 1" and the exit code is 1, so a caller
                // reading either one sees a failure even though no check ran.
                File.WriteAllText(relatorio, "FALTA MAGO_PASTA_DADOS (o teste nao pode mexer no ANTES de quem usa o PC)\nfalhas: 1\n", Encoding.UTF8);
                return 1;
            }
            // Tudo num thread proprio e STA: as imagens e o recado usam WPF.
            Exception erro = null;
            // An exception cannot cross Join, so it is stored in erro and reported after the
            // thread ends as one more failed check. The counters are touched only by this thread
            // while the caller waits in Join, so they need no lock.
            var th = new Thread(() => { try { Tudo(ok, sb, pesado); } catch (Exception e) { erro = e; } });
            // The apartment state has to be set before Start; WPF bitmaps and windows created
            // inside Tudo need STA.
            th.SetApartmentState(ApartmentState.STA);
            th.Start();
            th.Join();
            if (erro != null) ok(false, "excecao: " + erro);
            sb.AppendLine("checagens: " + total);
            sb.AppendLine("falhas: " + falhas);
            File.WriteAllText(relatorio, sb.ToString(), new UTF8Encoding(true));
            // Exit code 0 only when no check failed, including the one added for an exception.
            return falhas == 0 ? 0 : 1;
        }

        // Relogio proprio: quadros de um FPS constante, com trancos opcionais.
        static long[] Quadros(double fps, double seg, long freq, int cadaTranco = 0, double trancoMs = 0)
        {
            var lista = new List<long>();
            // Time starts at 1000 s and is multiplied by freq to get ticks, so at 10,000,000 ticks
            // per second the first stamp is 10,000,000,000.
            double t = 1000.0;
            // The bound is inclusive, giving fps·seg + 1 stamps and fps·seg intervals: 100 fps for
            // 20 s gives 2001 stamps. The cast truncates, so 100 fps for 0.2 s gives 21.
            for (int i = 0; i <= (int)(fps * seg); i++)
            {
                lista.Add((long)(t * freq));
                // When i % cadaTranco equals cadaTranco − 1 the interval is replaced by trancoMs
                // instead of 1/fps, and a cadaTranco of 0 turns this off. With 100 fps, every 50
                // and 50 ms: 49 steps of 10 ms, then one of 50 ms. Over 20 s this gives 40 stalls,
                // and the run stretches to 19.6 + 2.0 = 21.6 s.
                t += cadaTranco > 0 && i % cadaTranco == cadaTranco - 1 ? trancoMs / 1000.0 : 1.0 / fps;
            }
            return lista.ToArray();
        }

        // FPS que muda a cada segundo da medida, como uma camera andando pelo cenario.
        static long[] QuadrosVariando(Func<int, double> fpsEm, double seg, long freq, int semente)
        {
            // Semente fixa: a variacao tem que ser igual toda vez (determinismo).
            var rnd = new Random(semente);
            var lista = new List<long>();
            double t = 1000.0;
            // The loop stops on elapsed time, not on a frame count, so the number of stamps
            // depends on the fps curve and the jitter.
            while (t - 1000.0 < seg)
            {
                lista.Add((long)(t * freq));
                // fpsEm receives the whole elapsed second, truncated: every frame in the first
                // second asks for s = 0.
                double fps = fpsEm((int)(t - 1000.0));
                // Tres por cento para mais ou para menos, como um jogo de verdade.
                t += (1.0 / fps) * (1.0 + (rnd.NextDouble() - 0.5) * 0.06);
            }
            return lista.ToArray();
        }

        /// <summary>
        /// Runs the light calculation checks first, then the image, notice, flow and watcher
        /// checks, and returns before the heavy block unless pesado is set. It runs on the STA
        /// thread from Rodar and reports only through ok and sb.
        /// </summary>
        static void Tudo(Action<bool, string> ok, StringBuilder sb, bool pesado)
        {
            // The invariant culture keeps a dot as the decimal mark in the report, whatever the
            // machine's regional settings.
            var I = CultureInfo.InvariantCulture;
            sb.AppendLine("--- LEVE: contas");
            // 10,000,000 ticks per second. With all intervals equal, both the mean and the 1% low
            // should come out as 100.
            var reto = CalculoFps.Calcular(Quadros(100, 20, 10000000), 10000000);
            ok(reto != null && Math.Abs(reto.Fps - 100) < 0.5 && Math.Abs(reto.Low1 - 100) < 0.5, "100 fps constantes: " + (reto == null ? "nulo" : reto.Fps.ToString("0.00", I) + " / 1% low " + reto.Low1.ToString("0.00", I)));
            // 2001 stamps hold 2000 intervals of 10 ms, so the expected span is 20 s.
            ok(reto != null && Math.Abs(reto.Segundos - 20) < 0.1 && reto.Quadros == 2001, "20 s e 2001 quadros");
            // 100 fps com um tranco de 50 ms a cada 50 quadros: o 1% low cai para ~20.
            var tranco = CalculoFps.Calcular(Quadros(100, 20, 10000000, 50, 50), 10000000);
            // 40 stalls in 2000 intervals are 2% of the frames, so the slowest 1% are all 50 ms
            // frames, about 1000/50 = 20 fps. The 15 to 25 window leaves margin for how the low is
            // cut.
            ok(tranco != null && tranco.Low1 < 25 && tranco.Low1 > 15, "com trancos de 50 ms o 1% low cai para ~20: " + (tranco == null ? "nulo" : tranco.Low1.ToString("0.0", I)));
            // 2000 frames over the stretched 21.6 s give about 92.6 fps, below 100.
            ok(tranco != null && tranco.Fps < 100, "trancos baixam a media: " + (tranco == null ? "" : tranco.Fps.ToString("0.0", I)));
            // Quadros fora de ordem: mesmo resultado.
            var limpo = Quadros(144, 10, 10000000);
            // A fixed seed makes the shuffle the same on every run; OrderBy with a random key
            // yields a new, reordered array.
            var rnd = new Random(7);
            var bagunca = limpo.OrderBy(x => rnd.Next()).ToArray();
            var a = CalculoFps.Calcular(limpo, 10000000);
            var b = CalculoFps.Calcular(bagunca, 10000000);
            // A tolerance of 1e-9 requires the same result for both orders, so the calculation
            // must order the stamps itself.
            ok(a != null && b != null && Math.Abs(a.Fps - b.Fps) < 1e-9 && Math.Abs(a.Low1 - b.Low1) < 1e-9, "quadros fora de ordem dao o mesmo resultado");
            // If Calcular had sorted its input in place, bagunca would come back ascending and
            // match limpo in its first two slots, so this check fails in that case.
            ok(bagunca[0] != limpo[0] || bagunca[1] != limpo[1], "o original nao foi reordenado por engano (a conta usa copia)");
            // Unidade de relogio diferente (3.579.545 por segundo, o do ACPI): a conta e a mesma.
            var ac = CalculoFps.Calcular(Quadros(60, 10, 3579545), 3579545);
            // At 3,579,545 ticks per second the cast to long drops fractions of a tick, so the
            // check allows half a frame per second of error.
            ok(ac != null && Math.Abs(ac.Fps - 60) < 0.5, "outra unidade de relogio (3.579.545/s): " + (ac == null ? "nulo" : ac.Fps.ToString("0.00", I)));
            // 100 fps for 0.2 s is only 21 stamps, which the check expects to yield null.
            ok(CalculoFps.Calcular(Quadros(100, 0.2, 10000000), 10000000) == null, "menos de 30 quadros: nulo");
            // The three null cases are a null array, 40 zero stamps with no elapsed time, and a
            // tick rate of zero, any of which would otherwise divide by zero.
            ok(CalculoFps.Calcular(null, 10000000) == null && CalculoFps.Calcular(new long[40], 10000000) == null && CalculoFps.Calcular(Quadros(60, 5, 10000000), 0) == null, "vazio, tudo igual ou unidade zero: nulo");
            // Builds a measure that varies only in Fps and 1% low; game, process and 20 s stay
            // fixed.
            Func<double, double, MedidaFps> med = (f, l) => new MedidaFps { Fps = f, Low1 = l, Jogo = "Jogo", Processo = "jogo", Segundos = 20 };
            var c = CalculoFps.Comparar(med(87, 52), med(124, 78));
            // (124 − 87)/87 ≈ 42.5% rounds to 43 and (78 − 52)/52 = 50%. The FPS gain alone is
            // enough, so PeloLow must be false.
            ok(c.Melhorou && !c.PeloLow && Math.Round(c.GanhoFps) == 43 && Math.Round(c.GanhoLow) == 50, "87 -> 124: +43% de FPS, +50% no 1% low");
            c = CalculoFps.Comparar(med(100, 50), med(101, 60));
            // FPS gains 1% while the 1% low gains 20%, so the improvement must be credited to the
            // low.
            ok(c.Melhorou && c.PeloLow, "100 -> 101 com 1% low 50 -> 60: melhorou pelo 1% low");
            c = CalculoFps.Comparar(med(100, 50), med(102, 51));
            // About +2% on both numbers must count as normal variation, with no image.
            ok(!c.Melhorou, "100 -> 102 e 50 -> 51: igual (variacao normal), sem imagem");
            c = CalculoFps.Comparar(med(100, 50), med(80, 40));
            ok(!c.Melhorou && c.GanhoFps < 0, "piorou: sem imagem");
            // A null or zero ANTES must not turn a division by zero into a gain.
            ok(!CalculoFps.Comparar(null, med(1, 1)).Melhorou && !CalculoFps.Comparar(med(0, 0), med(100, 50)).Melhorou, "ANTES vazio ou zerado nao vira ganho infinito");
            // O limite do jogo: a taxa da tela prende o FPS (VSync ou FPS maximo do jogo).
            ok(CalculoFps.Limite(60.1, 60, 0) == 60 && CalculoFps.Limite(143.5, 144, 0) == 144 && CalculoFps.Limite(87, 144, 0) == 0 && CalculoFps.Limite(59.8, 100, 0) == 60 && CalculoFps.Limite(0, 60, 0) == 0, "limite de FPS (VSync e limites comuns)");
            // The same 165.1 fps on a 100 Hz screen counts as a cap only when its variation is
            // small (0.8, not 6.2).
            ok(CalculoFps.Limite(165.1, 100, 6.2) == 0 && CalculoFps.Limite(165.1, 100, 0.8) == 165, "165 fps variando 6%: nao e limite; reto (0,8%): e limite");
            // The text is rounded to a whole percent with an explicit sign, and a value that
            // rounds to zero prints as "0%" with no sign.
            ok(CalculoFps.Porcento(42.6) == "+43%" && CalculoFps.Porcento(-3.2) == "-3%" && CalculoFps.Porcento(0.2) == "0%", "texto do ganho: +43%, -3%, 0%");
            // Cena mudando de verdade (uma camera andando pelo cenario): recusada;
            // parado de verdade (144 com tremidinha): aceita.
            sb.AppendLine("--- LEVE: cena mudando (furo do Heaven)");
            // FPS climbs 3 per second, from 120 in second 0 to 177 in second 19, so the per-second
            // numbers must mark the measure as unstable.
            var andando = CalculoFps.Calcular(QuadrosVariando(s => 120.0 + 3 * s, 20, 10000000, 1), 10000000);
            ok(andando != null && !andando.Estavel, "camera andando (120 a 180 fps): medida recusada, variou " + (andando != null ? andando.Variacao.ToString("0.0", I) + "%, " + andando.MinSegundo + " a " + andando.MaxSegundo : ""));
            var parado = CalculoFps.Calcular(QuadrosVariando(s => 144.0, 20, 10000000, 2), 10000000);
            // A flat 144 with only the ±3% jitter must be accepted, with at least 19 per-second
            // samples from 20 s.
            ok(parado != null && parado.Estavel && parado.Amostras >= 19, "parado (144 fps com tremidinha): medida aceita, variou " + (parado != null ? parado.Variacao.ToString("0.0", I) + "%" : ""));
            // FPS holds each value for two seconds, alternating between 130 and 160.
            var oscilando = CalculoFps.Calcular(QuadrosVariando(s => s % 4 < 2 ? 130.0 : 160.0, 20, 10000000, 3), 10000000);
            ok(oscilando != null && !oscilando.Estavel, "FPS pulando entre 130 e 160: recusada (" + (oscilando != null ? oscilando.Variacao.ToString("0.0", I) : "") + "%)");
            var vaivem = CalculoFps.Calcular(QuadrosVariando(s => 100.0 + (s % 2 == 0 ? 6 : -6), 20, 10000000, 4), 10000000);
            var vaivem2 = CalculoFps.Calcular(QuadrosVariando(s => 104.0 + (s % 2 == 0 ? 6 : -6), 20, 10000000, 5), 10000000);
            var cmp6 = CalculoFps.Comparar(vaivem, vaivem2);
            // Because > binds tighter than ==, this compares AlemDoRuido with the boolean 4.0 >
            // 2.5·sqrt(d1²/20 + d2²/20), a noise rule over 20 samples per side. For example, if
            // both Desvio values were 6, the bound is 2.5·sqrt(3.6) ≈ 4.74, so the expected flag
            // is false.
            ok(vaivem.Estavel && vaivem2.Estavel && cmp6.GanhoFps >= 3 && cmp6.AlemDoRuido == 4.0 > 2.5 * Math.Sqrt(vaivem.Desvio * vaivem.Desvio / 20 + vaivem2.Desvio * vaivem2.Desvio / 20), "+4% com o FPS balançando 6 para cima e para baixo: a conta do ruido confere (" + cmp6.AlemDoRuido + ")");
            // Steady measures that swing only ±1 each second: 100 against 110 is a real +10% and
            // must produce an image.
            var vaivem1a = CalculoFps.Calcular(QuadrosVariando(s => 100.0 + (s % 2 == 0 ? 1 : -1), 20, 10000000, 6), 10000000);
            var vaivem1b = CalculoFps.Calcular(QuadrosVariando(s => 110.0 + (s % 2 == 0 ? 1 : -1), 20, 10000000, 7), 10000000);
            ok(CalculoFps.Comparar(vaivem1a, vaivem1b).Melhorou, "parado e +10% de verdade: gera imagem");
            // 101 against 100 is +1%, which must be treated as equal.
            var vaivem1c = CalculoFps.Calcular(QuadrosVariando(s => 101.0 + (s % 2 == 0 ? 1 : -1), 20, 10000000, 8), 10000000);
            ok(!CalculoFps.Comparar(vaivem1a, vaivem1c).Melhorou, "parado e +1%: igual");
            // An unstable ANTES must never become a gain, even against a steady DEPOIS of 200.
            ok(!CalculoFps.Comparar(andando, CalculoFps.Calcular(QuadrosVariando(s => 200.0, 20, 10000000, 9), 10000000)).Melhorou, "ANTES com a camera andando nunca vira ganho, nem com DEPOIS muito maior");

            sb.AppendLine("--- MEDIO: imagem, recado e decisao");
            // The image folder has to sit inside the data folder, so a test run never writes into
            // the user's own pictures.
            ok(ImagemAntesDepois.Pasta.StartsWith(Sistema.PastaDados, StringComparison.OrdinalIgnoreCase), "no teste a imagem vai para a pasta de teste, nunca para Imagens");
            // Each case is name, ANTES, DEPOIS and game title. The last case pushes tiny and
            // four-digit values and a title far wider than a line.
            var casos = new[]
            {
                new object[] { "normal", med(87, 52), med(124, 78), "VALORANT" },
                new object[] { "pelo-low", med(144, 61), med(145, 88), "Counter-Strike 2" },
                new object[] { "extremo", med(1.4, 0.9), med(1234.6, 999), "Um jogo com um nome enorme que nao cabe de jeito nenhum na linha da imagem 2026" },
            };
            // Read once and reused for every image drawn in this method.
            string maquina = Maquina.Processador(), placa = string.Join(" + ", Maquina.Placas());
            foreach (var caso in casos)
            {
                var antes = (MedidaFps)caso[1];
                var depois = (MedidaFps)caso[2];
                // Only DEPOIS gets the case's title.
                depois.Jogo = (string)caso[3];
                var cmp = CalculoFps.Comparar(antes, depois);
                var img = ImagemAntesDepois.Desenhar(antes, depois, cmp, maquina, placa);
                string arq = Path.Combine(ImagemAntesDepois.Pasta, "caso-" + caso[0] + ".png");
                // Creates the folder before saving, in case it does not exist yet.
                Directory.CreateDirectory(ImagemAntesDepois.Pasta);
                ImagemAntesDepois.Salvar(img, arq);
                // OnLoad decodes the whole file when the frame is created, so the later pixel
                // reads work from memory.
                var aberto = System.Windows.Media.Imaging.BitmapFrame.Create(new Uri(arq), System.Windows.Media.Imaging.BitmapCreateOptions.None, System.Windows.Media.Imaging.BitmapCacheOption.OnLoad);
                // Formato 9:16 do Instagram: 1080x1920.
                ok(aberto.PixelWidth == 1080 && aberto.PixelHeight == 1920, caso[0] + ": PNG 1080x1920 (" + new FileInfo(arq).Length / 1024 + " KB)");
                // O selo colorido tem que se destacar do fundo escuro do canto.
                var selo = Pixel(aberto, 540, 888);
                var fundo = Pixel(aberto, 20, 20);
                ok(Distancia(selo, fundo) > 120, caso[0] + ": selo colorido aparece (" + Hex(selo) + " x fundo " + Hex(fundo) + ")");
                // The 600×180 boxes starting at x = 140 cover where the big ANTES number (y 580)
                // and DEPOIS number (y 1170) are expected.
                ok(TemTextoClaro(aberto, 140, 580, 600, 180), caso[0] + ": numero grande do ANTES desenhado");
                ok(TemTextoClaro(aberto, 140, 1170, 600, 180), caso[0] + ": numero grande do DEPOIS desenhado");
                // Nada pode vazar pela margem direita.
                ok(!TemTextoClaro(aberto, 1000, 300, 70, 1500), caso[0] + ": nada vaza pela margem direita");
            }

            // The flow is built with a null first argument and a paid check that always says yes.
            var fluxo = new TesteFpsFluxo(null, () => true) { CopiarImagem = false };
            Func<double, double, string, MedidaFps> medJogo = (f, l, p) => new MedidaFps { Fps = f, Low1 = l, Jogo = "Jogo A", Processo = p, Segundos = 20 };
            // 90 → 91 on the same process: no image should be produced, and the notice shows 91.
            fluxo.Concluir(medJogo(90, 50, "jogoa"), medJogo(91, 51, "jogoa"));
            ok(fluxo.UltimoResultado == "depois-igual" && fluxo.UltimaImagem == null, "Modo Jogo nao mudou: diz que ficou igual e nao gera imagem");
            ok(fluxo.Aviso.Numero == "91" && !fluxo.Aviso.BarraVisivel && fluxo.Aviso.Texto.Contains("desliga sozinho"), "recado: 91 no meio dos aneis, sem barra, avisa que o Modo Jogo desliga sozinho");
            // Moves the same notice into its measuring state with progress 0.8, to check that the
            // bar replaces the number.
            fluxo.Aviso.Medindo("MEDINDO COM O MODO JOGO", "Jogo A", 0.8, "4 s restantes");
            ok(fluxo.Aviso.BarraVisivel && fluxo.Aviso.Numero == "", "medindo: barra aparece e o numero some (volta o raio)");
            // A plain warning with colour and 0 must show neither the bar nor a number.
            fluxo.Aviso.Mostrar("NENHUM JOGO NA TELA", "x", TesteFpsFluxo.Amarelo, 0);
            ok(!fluxo.Aviso.BarraVisivel && fluxo.Aviso.Numero == "", "aviso simples: sem barra e sem numero");
            // 90 → 120 is +33.3%, so the title must carry "+33%" and "ANTES 90", with 120 as the
            // number.
            fluxo.Concluir(medJogo(90, 50, "jogoa"), medJogo(120, 70, "jogoa"));
            ok(fluxo.UltimoResultado == "depois-imagem" && fluxo.UltimaImagem != null && File.Exists(fluxo.UltimaImagem), "melhorou: imagem gerada (" + Path.GetFileName(fluxo.UltimaImagem ?? "") + ")");
            ok(fluxo.Aviso.Titulo.Contains("+33%") && fluxo.Aviso.Titulo.Contains("ANTES 90") && fluxo.Aviso.Numero == "120", "recado mostra antes, depois e o ganho: " + fluxo.Aviso.Titulo + " / " + fluxo.Aviso.Numero);
            var subindo = CalculoFps.Calcular(QuadrosVariando(s => 150.0 + 5 * s, 20, 10000000, 11), 10000000);
            var firme = CalculoFps.Calcular(QuadrosVariando(s => 150.0, 20, 10000000, 12), 10000000);
            // Cleared first so that a null afterwards proves this call made no image.
            fluxo.UltimaImagem = null;
            // Steady ANTES, rising DEPOIS (150 + 5·s, up to 245). The refusal text must also say
            // that Modo Jogo was left on.
            fluxo.Concluir(firme, subindo);
            ok(fluxo.UltimoResultado == "instavel" && fluxo.UltimaImagem == null, "DEPOIS com a camera andando (150 a 245): recusado, sem imagem");
            ok(fluxo.Aviso.Titulo == "O FPS VARIOU MUITO" && fluxo.Aviso.Texto.Contains("parado") && fluxo.Aviso.Texto.Contains("Modo Jogo ficou ligado"), "recado pede para ficar parado e avisa do Modo Jogo: " + fluxo.Aviso.Texto.Replace("\n", " / "));
            // With the unstable side as ANTES the result is still "instavel", but without that
            // Modo Jogo remark.
            fluxo.Concluir(subindo, firme);
            ok(fluxo.UltimoResultado == "instavel" && !fluxo.Aviso.Texto.Contains("Modo Jogo ficou ligado"), "ANTES com a camera andando: recusado");
            fluxo.Aviso.Esconder();

            // O vigia desliga o Modo Jogo sozinho quando o programa que o ligou fecha.
            JogoVigia.EsquecerMarca();
            JogoVigia.MarcarLigadoPorMim("CapCut.exe");
            // While the marked executable is in the process list, a pass returns null and the mark
            // stays.
            string fora = JogoVigia.UmaVolta(true, true, new[] { "explorer.exe", "CapCut.exe" });
            ok(fora == null && JogoVigia.LigadoPorMim() == "CapCut.exe", "CapCut (fora da lista) aberto: o vigia deixa o Modo Jogo do teste ligado");
            // Once the marked executable is gone from the list, the pass returns a message naming
            // it and clears the mark.
            string fechou = JogoVigia.UmaVolta(true, true, new[] { "explorer.exe" });
            ok(fechou != null && fechou.Contains("CapCut") && JogoVigia.LigadoPorMim() == null, "CapCut fechou: o vigia desliga sozinho (" + fechou + ")");
            // Cleared again so the run leaves no mark behind.
            JogoVigia.EsquecerMarca();
            // Everything below runs only when pesado is set.
            if (!pesado)
                return;

            sb.AppendLine("--- PESADO");
            var relogio = Stopwatch.StartNew();
            var r = new Random(42);
            int erradas = 0;
            // 300 seeded runs: 20 to 500 fps, a stall every 0 to 199 frames (0 means none) of 0 to
            // 120 ms, shuffled. The 1% low must never exceed the mean (1e-9 tolerance), nothing
            // may be NaN, and fps must be positive.
            for (int n = 0; n < 300; n++)
            {
                double fps = 20 + r.NextDouble() * 480;
                long[] q = Quadros(fps, 20, 10000000, r.Next(0, 200), r.NextDouble() * 120);
                var m = CalculoFps.Calcular(q.OrderBy(x => r.Next()).ToArray(), 10000000);
                if (m == null || double.IsNaN(m.Fps) || double.IsNaN(m.Low1) || m.Low1 > m.Fps + 1e-9 || m.Fps <= 0)
                    erradas++;
            }
            ok(erradas == 0, "300 jogos aleatorios (20 a 500 fps, trancos, fora de ordem): 1% low nunca passa da media, nada NaN (" + relogio.ElapsedMilliseconds + " ms)");
            relogio.Restart();
            // 1000 fps for 600 s is 600,001 stamps, with a 30 ms stall every 97 frames; the
            // calculation has to finish within 5 s.
            var longa = CalculoFps.Calcular(Quadros(1000, 600, 10000000, 97, 30), 10000000);
            ok(longa != null && relogio.ElapsedMilliseconds < 5000, "600 mil quadros calculados em " + relogio.ElapsedMilliseconds + " ms");
            // Collecting, running finalizers and collecting again, both before and after, keeps
            // objects that are only freed by finalizers out of the private-bytes difference.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();
            long memAntes = Process.GetCurrentProcess().PrivateMemorySize64;
            relogio.Restart();
            for (int n = 0; n < 40; n++)
            {
                var ant = med(30 + n, 20 + n);
                var dep = med(60 + n * 3, 40 + n);
                dep.Jogo = "Jogo " + n;
                var imagem = ImagemAntesDepois.Desenhar(ant, dep, CalculoFps.Comparar(ant, dep), maquina, placa);
                // Always overwrites the same file, so the loop measures memory rather than disk
                // use.
                ImagemAntesDepois.Salvar(imagem, Path.Combine(ImagemAntesDepois.Pasta, "pesado.png"));
            }
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();
            long memDepois = Process.GetCurrentProcess().PrivateMemorySize64;
            // Bytes to MB: 1048576 = 1024·1024.
            double cresceu = (memDepois - memAntes) / 1048576.0;
            ok(cresceu < 60, "40 imagens seguidas: memoria cresceu " + cresceu.ToString("0.0", I) + " MB (" + relogio.ElapsedMilliseconds / 40 + " ms cada)");
            int completas = 0;
            // Each of the 200 flows closes its notice window at the end, so windows do not pile
            // up. n % 7 adds 0 to 6 fps on top of 50 (up to 12%), so either "depois" result
            // counts; any other result or an exception does not.
            for (int n = 0; n < 200; n++)
            {
                var outro = new TesteFpsFluxo(null, () => true) { CopiarImagem = false };
                outro.Concluir(med(50, 30), med(50 + n % 7, 30));
                if (outro.UltimoResultado == "depois-igual" || outro.UltimoResultado == "depois-imagem")
                    completas++;
                outro.Aviso.Janela.Close();
            }
            ok(completas == 200, "200 conclusoes seguidas sem erro");
        }

        // Como administrador: mede uma janela animada de verdade e mexe no estado do Modo Jogo.
        public static int Real(string relatorio)
        {
            var sb = new StringBuilder();
            int falhas = 0;
            int total = 0;
            Action<bool, string> ok = (c, t) => {
                total++;
                sb.AppendLine((c ? "ok     " : "FALHA  ") + t);
                if (!c) falhas++;
            };
            // This mode changes real system state, so it needs both the data-folder variable and
            // administrator rights, and otherwise writes a failing report.
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("MAGO_PASTA_DADOS")) || !Sistema.EhAdmin())
            {
                File.WriteAllText(relatorio, "PRECISA DE ADMINISTRADOR E MAGO_PASTA_DADOS\nfalhas: 1\n", Encoding.UTF8);
                return 1;
            }
            // OnExplicitShutdown keeps the dispatcher loop alive when windows close. The work is
            // queued with BeginInvoke and starts once app.Run is pumping; app.Shutdown in the
            // finally block ends Run, and only then is falhas read for the exit code.
            var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
            app.Dispatcher.BeginInvoke(new Action(async () =>
            {
                Process janela = null;
                // The state file is deleted before the run, written in step 3 so the flow finds
                // Modo Jogo already on, and deleted again afterwards.
                string estado = Path.Combine(Sistema.PastaDados, "modo-jogo-estado.txt");
                try
                {
                    try
                    {
                        string sessoes = Sessoes();
                        // A trailing newline or space matches the exact session name. A bare
                        // Contains would also match "CydaZoFpsTeste", which starts with the same
                        // text.
                        bool hudAntes = sessoes.Contains("CydaZoFps\n") || sessoes.Contains("CydaZoFps ");
                        // Records whether that session already existed, so the end of the run can
                        // check it was left as found.
                        sb.AppendLine("sessao do HUD da bandeja real aberta antes: " + hudAntes);
                        File.Delete(estado);
                        // Starts this same executable with "--janela-fps 300" as a separate
                        // process to be measured, then waits 2.5 s for its window.
                        var psi = new ProcessStartInfo(Programa.Exe, "--janela-fps 300");
                        psi.UseShellExecute = false;
                        janela = Process.Start(psi);
                        await Task.Delay(2500);
                        // The screen rate; when it comes back 0 or less, the checks that compare
                        // against it pass without testing.
                        int hz = TesteHud.Frequencia();
                        // The lambda captures pago, so changing the variable later switches the
                        // paid check for the same flow.
                        bool pago = true;
                        var passos = new List<string>();
                        var fluxo = new TesteFpsFluxo(null, () => pago)
                        {
                            Segundos = 8,
                            SegundosAssentar = 1,
                            CopiarImagem = false,
                            PidDeTeste = janela.Id
                        };
                        // All three hooks are swapped for recorders, so each step compares the
                        // exact order of calls in passos.
                        fluxo.Otimizar = p => { passos.Add("otimizar:" + p); return Task.FromResult(0); };
                        fluxo.DesfazerParaMedirAntes = () => { passos.Add("desfazer"); return Task.FromResult(0); };
                        fluxo.RefazerDepoisDoAntes = () => { passos.Add("refazer"); return Task.FromResult(0); };
                        // Stands in for the hotkey: Refresh reloads MainWindowHandle, Frente
                        // focuses the child window, then a full measure runs.
                        Func<Task> altB = async () =>
                        {
                            janela.Refresh();
                            Frente(janela.MainWindowHandle);
                            await fluxo.Medir();
                        };
                        // The child runs this same executable, so its process name is the file
                        // name without extension.
                        string proc = Path.GetFileNameWithoutExtension(Programa.Exe);

                        sb.AppendLine("--- 1) um Alt+B, com chave, Modo Jogo desligado");
                        var relogio = Stopwatch.StartNew();
                        await altB();
                        MedidaFps antes = fluxo.UltimoAntes;
                        MedidaFps depois = fluxo.UltimoDepois;
                        if (antes != null)
                            sb.AppendLine("  ANTES: " + string.Join<double>(" ", antes.PorSegundo ?? new double[0]) + " | variou " + antes.Variacao.ToString("0.0") + "%");
                        if (depois != null)
                            sb.AppendLine("  DEPOIS: " + string.Join<double>(" ", depois.PorSegundo ?? new double[0]) + " | variou " + depois.Variacao.ToString("0.0") + "%");
                        sb.AppendLine("  recado: " + fluxo.Aviso.Titulo + " | " + fluxo.Aviso.Numero + " | " + fluxo.Aviso.Texto.Replace("\n", " / "));
                        ok(antes != null && depois != null, "mediu o ANTES e o DEPOIS num Alt+B so (" + relogio.Elapsed.TotalSeconds.ToString("0") + " s)");
                        ok(string.Join(",", passos) == "otimizar:" + proc, "ligou o Modo Jogo uma vez, entre as duas medidas: " + string.Join(",", passos));
                        if (antes != null && depois != null)
                        {
                            ok(antes.Processo.Equals(proc, StringComparison.OrdinalIgnoreCase) && depois.Processo.Equals(proc, StringComparison.OrdinalIgnoreCase), "mediu a janela animada (outro processo) nas duas");
                            // Within 10% of the screen rate: at 60 Hz the measured mean must fall
                            // between 54 and 66.
                            ok(hz <= 0 || Math.Abs(antes.Fps - hz) < hz * 0.1, "FPS medido perto da taxa da tela: " + antes.Fps.ToString("0.0") + " x " + hz + " Hz");
                            ok(antes.Low1 > 0 && antes.Low1 <= antes.Fps, "1% low coerente: " + antes.Low1.ToString("0.0"));
                            // The window runs to 10.5 s to allow for one last late batch of frame
                            // events after the 8 s.
                            ok(antes.Segundos > 7 && antes.Segundos < 10.5, "gravou os 8 s (mais o ultimo lote do Windows): " + antes.Segundos.ToString("0.00"));
                        }
                        ok(fluxo.UltimoResultado == "depois-igual" && fluxo.UltimaImagem == null, "sem mudar nada de verdade: igual, sem imagem");
                        ok(hz <= 0 || fluxo.Aviso.Texto.Contains("preso em"), "avisou que o FPS esta preso na taxa da tela");

                        sb.AppendLine("--- 2) sem chave paga");
                        // With pago false, the flow must only measure, call no hook and say why;
                        // pago is set back to true right after.
                        pago = false;
                        passos.Clear();
                        await altB();
                        ok(fluxo.UltimoResultado == "so-medida" && passos.Count == 0 && fluxo.Aviso.Texto.Contains("plano pago"), "mede so o FPS, nao liga o Modo Jogo e explica: " + fluxo.Aviso.Titulo + " " + fluxo.Aviso.Numero);
                        pago = true;

                        sb.AppendLine("--- 3) Modo Jogo ja ligado (automatico ou na mao)");
                        // Writes a start time in ticks and a plan line into the state file, so the
                        // flow sees Modo Jogo as already on. Expected order: undo for ANTES, redo,
                        // then optimise.
                        File.WriteAllText(estado, "desde=" + DateTime.Now.Ticks + "\r\nplano=381b4222-f694-41f0-9685-ff5bb260df2e\r\n");
                        passos.Clear();
                        await altB();
                        ok(string.Join(",", passos) == "desfazer,refazer,otimizar:" + proc, "volta o plano so durante o ANTES, religa e otimiza: " + string.Join(",", passos));
                        passos.Clear();
                        // Started without await; 4.5 s falls inside the 8 s ANTES, where Alternar
                        // acts as a second hotkey press. The expected result is a cancel that only
                        // undoes and redoes.
                        Task medindo = fluxo.Medir();
                        await Task.Delay(4500);
                        fluxo.Alternar();
                        await medindo;
                        ok(fluxo.UltimoResultado == "cancelado" && string.Join(",", passos) == "desfazer,refazer", "Alt+B no meio do ANTES cancela e devolve o plano do Modo Jogo: " + fluxo.UltimoResultado + " " + string.Join(",", passos));
                        // Removed so the following rounds start with Modo Jogo off again.
                        File.Delete(estado);

                        sb.AppendLine("--- 4) pesado: 8 Alt+B curtos seguidos");
                        // Short 2 s measures, eight in a row. StartsWith("depois") accepts both
                        // the equal and the image results, and anything else is logged with its
                        // notice text.
                        fluxo.Segundos = 2;
                        int completos = 0;
                        for (int n = 0; n < 8; n++)
                        {
                            await altB();
                            if (fluxo.UltimoResultado.StartsWith("depois"))
                                completos++;
                            else
                                sb.AppendLine("  curto " + (n + 1) + ": " + fluxo.UltimoResultado + " | " + fluxo.Aviso.Texto.Replace("\n", " / "));
                        }
                        ok(completos == 8, "8 Alt+B seguidos: " + completos + " completos");
                        // Waits 4 s before listing sessions again, then checks that no test
                        // session remains and the other one is as it was at the start.
                        await Task.Delay(4000);
                        string sessoesDepois = Sessoes();
                        ok(!sessoesDepois.Contains("CydaZoFpsTeste"), "nenhuma sessao do teste sobrando");
                        bool hudDepois = sessoesDepois.Contains("CydaZoFps\n") || sessoesDepois.Contains("CydaZoFps ");
                        ok(hudDepois == hudAntes, "a sessao do HUD da bandeja real continua como estava: " + hudDepois);
                        fluxo.Aviso.Esconder();
                    }
                    catch (Exception e)
                    {
                        ok(false, "excecao: " + e);
                    }
                }
                finally
                {
                    try
                    {
                        // Kills the child window if it is still running. Errors here and on the
                        // delete are swallowed so the report is still written.
                        if (janela != null && !janela.HasExited)
                            janela.Kill();
                    }
                    catch { }
                    try { File.Delete(estado); } catch { }
                    sb.AppendLine("checagens: " + total);
                    sb.AppendLine("falhas: " + falhas);
                    File.WriteAllText(relatorio, sb.ToString(), new UTF8Encoding(true));
                    app.Shutdown();
                }
            }));
            app.Run();
            return falhas == 0 ? 0 : 1;
        }

        // Fotografa o recado na tela em cada um dos seus estados.
        public static int FotoAviso(string pasta)
        {
            var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
            app.Dispatcher.BeginInvoke(new Action(async () =>
            {
                // One notice is reused through all four states and captured after each.
                var aviso = new AvisoNaTela();
                foreach (string estado in new[] { "medindo", "antes", "depois", "aviso" })
                {
                    if (estado == "medindo")
                        aviso.Medindo("MEDINDO O ANTES", "VALORANT  ·  87 FPS agora\nJogue normalmente. Alt+B cancela.", 0.3, "14 s restantes");
                    if (estado == "antes")
                        aviso.Resultado("87", "ANTES MEDIDO", "VALORANT  ·  1% low 52\nAgora otimize no Mago Booster, volte a este jogo, no mesmo lugar, e aperte Alt+B de novo.", TesteFpsFluxo.Verde, 0);
                    if (estado == "depois")
                        aviso.Resultado("124", "DEPOIS  ·  +43%", "Antes 87 FPS. Imagem pronta na pasta Imagens\\Mago Booster e copiada: é só colar no WhatsApp ou no Instagram.", TesteFpsFluxo.Verde, 0);
                    if (estado == "aviso")
                        aviso.Mostrar("NENHUM JOGO NA TELA", "Entre no jogo e aperte Alt+B lá dentro, jogando.", TesteFpsFluxo.Amarelo, 0);
                    // 1.2 s lets the window lay out and settle before the screen is copied.
                    await Task.Delay(1200);
                    // Captures the window plus a 20-pixel margin on every side, taken from the
                    // screen at the window's position.
                    int x = (int)aviso.Janela.Left - 20;
                    int y = (int)aviso.Janela.Top - 20;
                    int largura = (int)aviso.Janela.ActualWidth + 40;
                    int altura = (int)aviso.Janela.ActualHeight + 40;
                    using (var foto = new System.Drawing.Bitmap(largura, altura))
                    {
                        using (var g = System.Drawing.Graphics.FromImage(foto))
                            g.CopyFromScreen(x, y, 0, 0, foto.Size);
                        foto.Save(Path.Combine(pasta, "aviso-" + estado + ".png"));
                    }
                }
                aviso.Esconder();
                app.Shutdown();
            }));
            app.Run();
            return 0;
        }

        // Traz a janela para a frente mesmo quando outro programa esta em primeiro plano.
        static void Frente(IntPtr h)
        {
            // Finds the thread that owns the current foreground window and attaches this thread's
            // input to it for the two calls, then detaches again.
            uint daFrente = GetWindowThreadProcessId(GetForegroundWindow(), IntPtr.Zero);
            uint minha = GetCurrentThreadId();
            AttachThreadInput(minha, daFrente, true);
            BringWindowToTop(h);
            SetForegroundWindow(h);
            AttachThreadInput(minha, daFrente, false);
        }

        // Como administrador, com o jogo aberto: mede o jogo de verdade, tambem com o PC pesado.
        public static int Jogo(string relatorio, string nomeProcesso)
        {
            var sb = new StringBuilder();
            int falhas = 0;
            int total = 0;
            Action<bool, string> ok = (c, t) => {
                total++;
                sb.AppendLine((c ? "ok     " : "FALHA  ") + t);
                if (!c) falhas++;
            };
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("MAGO_PASTA_DADOS")) || !Sistema.EhAdmin())
            {
                File.WriteAllText(relatorio, "PRECISA DE ADMINISTRADOR E MAGO_PASTA_DADOS\nfalhas: 1\n", Encoding.UTF8);
                return 1;
            }
            var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
            app.Dispatcher.BeginInvoke(new Action(async () =>
            {
                // Cleared at the start so load threads from an earlier run cannot stay alive in
                // this one.
                queimar = false;
                try
                {
                    try
                    {
                        // Picks the first process with that name that has a main window. Returning
                        // here still runs the finally block, so the report is written.
                        Process jogo = Process.GetProcessesByName(nomeProcesso).FirstOrDefault(p => p.MainWindowHandle != IntPtr.Zero);
                        ok(jogo != null, "jogo aberto: " + nomeProcesso);
                        if (jogo == null)
                            return;
                        var fluxo = new TesteFpsFluxo(null, () => true);
                        fluxo.CopiarImagem = false;
                        // Optimisation does nothing in round 1, so three runs in a row must not
                        // yield an image.
                        fluxo.Otimizar = p => Task.FromResult(0);
                        Func<string, Task> altB = async etapa =>
                        {
                            Frente(jogo.MainWindowHandle);
                            await Task.Delay(1500);
                            await fluxo.Medir();
                            var medidas = new[]
                            {
                                new { Nome = "antes", Medida = fluxo.UltimoAntes },
                                new { Nome = "depois", Medida = fluxo.UltimoDepois },
                            };
                            foreach (var par in medidas)
                            {
                                if (par.Medida != null)
                                    sb.AppendLine("  " + etapa + " " + par.Nome + ": " + par.Medida.Processo + " " + par.Medida.Fps.ToString("0.0") + " fps, segundo a segundo de " + par.Medida.MinSegundo + " a " + par.Medida.MaxSegundo + ", variou " + par.Medida.Variacao.ToString("0.0") + "%");
                            }
                            sb.AppendLine("  " + etapa + " => " + fluxo.UltimoResultado + " | " + fluxo.Aviso.Titulo + " | " + fluxo.Aviso.Texto.Replace("\n", " / "));
                            await Task.Delay(4000);
                        };

                        sb.AppendLine("--- Rodada 1: tres Alt+B com uma otimizacao que nao faz nada");
                        await altB("1o");
                        ok(fluxo.UltimoAntes != null && fluxo.UltimoAntes.Processo.Equals(nomeProcesso, StringComparison.OrdinalIgnoreCase), "mediu o jogo certo");
                        await altB("2o");
                        await altB("3o");
                        ok(fluxo.UltimaImagem == null, "3 Alt+B sem mudar nada: nenhuma imagem de ganho falso");

                        sb.AppendLine("--- Rodada 2: ANTES com o PC pesado (" + Environment.ProcessorCount + " nucleos a 100%); a 'otimizacao' desliga o peso");
                        // Starts one AboveNormal background load thread per logical processor,
                        // each looping on Math.Sqrt until queimar goes false.
                        queimar = true;
                        var linhas = new List<Thread>();
                        for (int n = 0; n < Environment.ProcessorCount; n++)
                        {
                            var linha = new Thread(() =>
                            {
                                double h = 1;
                                while (queimar)
                                    h = Math.Sqrt(h + 1.1);
                            }) { IsBackground = true, Priority = ThreadPriority.AboveNormal };
                            linha.Start();
                            linhas.Add(linha);
                        }
                        // The "optimisation" clears the flag and waits up to 2 s for each load
                        // thread, so DEPOIS runs on an unloaded machine. Task.Run keeps those
                        // Joins off the dispatcher thread.
                        fluxo.Otimizar = p => Task.Run(() =>
                        {
                            queimar = false;
                            foreach (Thread linha in linhas)
                                linha.Join(2000);
                        });
                        await altB("pesado");
                        // Cleared again in case the flow ended before calling Otimizar.
                        queimar = false;
                        // This round has no check; its outcome only goes into the log.
                        sb.AppendLine("  (so registro: com a camera do Heaven andando, o certo e recusar ou dar igual; imagem so se ficou estavel e o ganho passou do ruido)");
                        fluxo.Aviso.Esconder();
                    }
                    catch (Exception e)
                    {
                        ok(false, "excecao: " + e);
                    }
                }
                finally
                {
                    queimar = false;
                    sb.AppendLine("checagens: " + total);
                    sb.AppendLine("falhas: " + falhas);
                    File.WriteAllText(relatorio, sb.ToString(), new UTF8Encoding(true));
                    app.Shutdown();
                }
            }));
            app.Run();
            return falhas == 0 ? 0 : 1;
        }

        // Quanto processador o recado animado gasta enquanto mede.
        public static int CustoAviso(string relatorio, int segundos)
        {
            var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
            app.Dispatcher.BeginInvoke(new Action(async () =>
            {
                var aviso = new AvisoNaTela();
                var eu = Process.GetCurrentProcess();
                // First draw, then 2 s to settle, so the window's start-up cost stays out of the
                // baseline.
                aviso.Medindo("MEDINDO O ANTES", "Jogo  ·  100 FPS agora\nFique parado.", 0, "20 s restantes");
                await Task.Delay(2000);
                // Process caches its counters, so Refresh is needed before each read of
                // TotalProcessorTime.
                eu.Refresh();
                TimeSpan cpuAntes = eu.TotalProcessorTime;
                var relogio = Stopwatch.StartNew();
                for (int n = 0; n < segundos; n++)
                {
                    // Updated once a second, as during a real measure, with the progress going
                    // from 0 toward 1.
                    aviso.Medindo("MEDINDO O ANTES", "Jogo  ·  100 FPS agora\nFique parado.", (double)n / segundos, (segundos - n) + " s restantes");
                    await Task.Delay(1000);
                }
                eu.Refresh();
                double doProcessador = (eu.TotalProcessorTime - cpuAntes).TotalMilliseconds / relogio.Elapsed.TotalMilliseconds / Environment.ProcessorCount * 100;
                double deUmNucleo = (eu.TotalProcessorTime - cpuAntes).TotalMilliseconds / relogio.Elapsed.TotalMilliseconds * 100;
                File.WriteAllText(relatorio, "recado animado: " + doProcessador.ToString("0.00") + "% do processador inteiro (" + deUmNucleo.ToString("0.0") + "% de um nucleo)\n", Encoding.UTF8);
                aviso.Esconder();
                app.Shutdown();
            }));
            app.Run();
            return 0;
        }

        // Sessoes de rastreamento abertas no Windows.
        static string Sessoes()
        {
            string saida;
            // "logman query -ets" lists the running event trace sessions. A null output becomes an
            // empty string, and removing \r lets callers match names followed by "\n".
            Sistema.Rodar("logman.exe", "query -ets", out saida, null, null);
            return (saida ?? "").Replace("\r", "");
        }

        static Color Pixel(BitmapSource b, int x, int y)
        {
            var px = new byte[4];
            // Converting to Bgra32 fixes the byte order to B, G, R, A; one pixel is copied with a
            // stride of 4, and alpha is dropped.
            new FormatConvertedBitmap(b, PixelFormats.Bgra32, null, 0).CopyPixels(new Int32Rect(x, y, 1, 1), px, 4, 0);
            return Color.FromRgb(px[2], px[1], px[0]);
        }

        static double Distancia(Color a, Color b)
        {
            // Sum of absolute channel differences, from 0 to 765.
            return Math.Abs(a.R - b.R) + Math.Abs(a.G - b.G) + Math.Abs(a.B - b.B);
        }

        static string Hex(Color c)
        {
            return "#" + c.R.ToString("X2") + c.G.ToString("X2") + c.B.ToString("X2");
        }

        // Mais de 200 pixels claros no retangulo: tem texto desenhado ali.
        static bool TemTextoClaro(BitmapSource b, int x, int y, int w, int h)
        {
            var convertido = new FormatConvertedBitmap(b, PixelFormats.Bgra32, null, 0);
            // A Bgra32 buffer of 4 bytes per pixel, copied with a stride of w·4.
            var px = new byte[w * h * 4];
            convertido.CopyPixels(new Int32Rect(x, y, w, h), px, w * 4, 0);
            int claros = 0;
            for (int i = 0; i < px.Length; i += 4)
            {
                // B + G + R above 420 means an average over 140 per channel: white (765) counts,
                // mid grey (3·128 = 384) does not.
                if (px[i] + px[i + 1] + px[i + 2] > 420)
                    claros++;
            }
            // More than 200 such pixels count as drawn text.
            return claros > 200;
        }
    }
}
