/*
 * Measures the frame rate of the game in front, turns on game mode, measures again and, if the
 * result improved, saves a before-and-after image. Alternar starts Medir, or cancels it through
 * the shared cancelar source while the medindo flag is set. Medir opens an FpsMedidor and finds
 * the drawing process. It records the "before" through Gravar and calls Otimizar, then waits
 * SegundosAssentar and records the "after". It hands both to Concluir. If game mode was already
 * on, DesfazerParaMedirAntes and RefazerDepoisDoAntes swap the power plan around the "before",
 * sharing planoDoModoJogo. Outcomes go to the Ultimo* fields and to the on-screen notice.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;

namespace CydaZo
{
    // O teste de FPS antes e depois do Alt+B: mede o jogo da frente, liga o Modo Jogo, mede de
    // novo e, se melhorou de verdade, faz a imagem para postar. O recado aparece na tela, por
    // cima do jogo, sem tirar o foco.
    public class TesteFpsFluxo
    {
        /// <summary>
        /// Green is used for an improvement, cyan for a measurement without comparison, and yellow
        /// for every warning, cancellation and "no change".
        /// </summary>
        public static readonly Color Verde = Color.FromRgb(34, 197, 94);
        public static readonly Color Ciano = Color.FromRgb(34, 211, 238);
        public static readonly Color Amarelo = Color.FromRgb(250, 204, 21);

        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr h, out uint pid);

        public readonly AvisoNaTela Aviso;
        /// <summary>
        /// Gravar runs one tick per second for this many ticks, plus one more second, so the
        /// default recording takes about 21 seconds.
        /// </summary>
        public int Segundos = 20;
        /// <summary>
        /// This is the pause after game mode is turned on, before the "after" recording starts.
        /// </summary>
        public int SegundosAssentar = 5;
        // Mede este processo em vez do que esta na frente (so os testes usam).
        public int PidDeTeste;
        public bool CopiarImagem = true;
        // Liga o Modo Jogo para o processo medido (o nome, sem .exe).
        public Func<string, Task> Otimizar;
        // Com o Modo Jogo ja ligado: volta o plano de energia de antes so durante o ANTES.
        public Func<Task> DesfazerParaMedirAntes;
        /// <summary>
        /// This reapplies the plan saved in planoDoModoJogo.
        /// </summary>
        public Func<Task> RefazerDepoisDoAntes;

        public MedidaFps UltimoAntes;
        public MedidaFps UltimoDepois;
        /// <summary>
        /// This holds a short code for how the last run ended, such as "sem-jogo", "cancelado" or
        /// "depois-imagem", which callers can check.
        /// </summary>
        public string UltimoResultado = "";
        public string UltimaImagem;

        /// <summary>
        /// This receives the message and the image path, and is called only when the image path was
        /// set.
        /// </summary>
        private readonly Action<string, string> avisarImagem;
        /// <summary>
        /// A null delegate counts as paid (see Medir).
        /// </summary>
        private readonly Func<bool> pago;
        /// <summary>
        /// This is volatile because Alternar reads it while Medir may be running its continuations.
        /// </summary>
        private volatile bool medindo;
        private CancellationTokenSource cancelar;
        /// <summary>
        /// This is written by the default DesfazerParaMedirAntes and read by the default
        /// RefazerDepoisDoAntes.
        /// </summary>
        private string planoDoModoJogo;

        public TesteFpsFluxo(Action<string, string> avisarImagem, Func<bool> pago)
        {
            this.avisarImagem = avisarImagem;
            this.pago = pago;
            Aviso = new AvisoNaTela();
            Otimizar = processo => Task.Run(() =>
            {
                // Ja ligado: religar gravaria o estado ja mudado por cima do de antes.
                if (ModoJogo.Ativo()) return;
                // This turns game mode on with its saved settings and app list, a fresh context
                // and an empty progress callback.
                ModoJogo.Ativar(ModoJogo.LerConfig(), ModoJogo.ListarApps(), new Contexto(), (t, n, total) => { });
                // O vigia desliga sozinho quando este jogo fechar.
                JogoVigia.MarcarLigadoPorMim(processo + ".exe");
            });
            // The default saves the current plan and then activates the plan that ModoJogo
            // recorded from before, if there is one, through powercfg.
            DesfazerParaMedirAntes = () => Task.Run(() =>
            {
                planoDoModoJogo = PlanoEnergiaPasso.Ativo();
                string antes = ModoJogo.PlanoAntes();
                if (antes != null) Sistema.Rodar("powercfg.exe", "/setactive " + antes, out string saida, null, null);
            });
            RefazerDepoisDoAntes = () => Task.Run(() =>
            {
                // Without a saved plan, nothing is reapplied.
                if (planoDoModoJogo != null) Sistema.Rodar("powercfg.exe", "/setactive " + planoDoModoJogo, out string saida, null, null);
            });
        }

        // Alt+B: comeca o teste ou, no meio dele, cancela.
        public void Alternar()
        {
            if (medindo)
            {
                // The field is copied to a local so that the null check and Cancel act on the same
                // source.
                CancellationTokenSource c = cancelar;
                if (c != null) c.Cancel();
                return;
            }
            // The task is not awaited, because Medir catches its own exceptions and shows them on
            // screen.
            Task t = Medir();
        }

        public async Task Medir()
        {
            if (medindo) return;
            medindo = true;
            cancelar = new CancellationTokenSource();
            CancellationToken token = cancelar.Token;
            bool desfez = false;
            // Earlier results are cleared so a run that stops early does not leave the previous
            // numbers behind.
            UltimoAntes = UltimoDepois = null;
            try
            {
                using (var medidor = new FpsMedidor(FpsMedidor.NomeSessaoTeste))
                {
                    if (!medidor.Iniciar())
                    {
                        UltimoResultado = "sem-medidor";
                        // An Erro of "admin" gets its own message; any other error is shown with
                        // its text.
                        Aviso.Mostrar(medidor.Erro == "admin" ? "PRECISA DE ADMINISTRADOR" : "NAO DEU PARA MEDIR",
                            medidor.Erro == "admin" ? "Abra o Mago Booster como administrador para medir o FPS." : "O Windows nao abriu a medida de FPS (" + medidor.Erro + ").", Amarelo, 8);
                        return;
                    }
                    Aviso.Medindo("PROCURANDO O JOGO", "Fique no jogo.", 0, "");
                    // Um segundo e meio de quadros para saber quem esta desenhando.
                    await Task.Delay(1500, token);
                    int pid = PidDeTeste != 0 ? PidDeTeste : PidDaFrente();
                    int quadros;
                    // The run is rejected when there is no foreground process, when the process is
                    // this program, or when the process drew no frames in the last second.
                    if (pid == 0 || pid == Process.GetCurrentProcess().Id || !medidor.QuadrosNoUltimoSegundo().TryGetValue(pid, out quadros) || quadros == 0)
                    {
                        UltimoResultado = "sem-jogo";
                        Aviso.Mostrar("NENHUM JOGO NA TELA", "Entre no jogo e aperte Alt+B lá dentro, jogando.", Amarelo, 6);
                        return;
                    }
                    string processo;
                    using (Process p = Process.GetProcessById(pid)) processo = p.ProcessName;
                    string jogo = JogoVigia.NomeBonito(processo + ".exe");
                    bool comModoJogo = pago == null || pago();

                    // The "before" must be measured without game mode, so the old plan is
                    // restored; desfez records that the game-mode plan still has to come back.
                    if (comModoJogo && ModoJogo.Ativo())
                    {
                        await DesfazerParaMedirAntes();
                        desfez = true;
                    }
                    MedidaFps antes = await Gravar(medidor, pid, "MEDINDO O ANTES", jogo, processo, token);
                    if (desfez)
                    {
                        // The flag is cleared before awaiting, so finally does not reapply the
                        // plan a second time.
                        desfez = false;
                        await RefazerDepoisDoAntes();
                    }
                    // A cancel that arrives after the recording has ended is still honored here,
                    // after the plan has been restored.
                    token.ThrowIfCancellationRequested();
                    UltimoAntes = antes;
                    if (antes == null)
                    {
                        UltimoResultado = "sem-quadros";
                        Aviso.Mostrar("O JOGO PAROU DE DESENHAR", "Fique no jogo durante a medida e aperte Alt+B de novo.", Amarelo, 8);
                        return;
                    }
                    // Without the paid plan, only the current FPS and 1% low are shown, and game
                    // mode is never turned on.
                    if (!comModoJogo)
                    {
                        UltimoResultado = "so-medida";
                        Aviso.Resultado(Numero(antes.Fps), "SEU FPS AGORA", jogo + "  ·  1% low " + Numero(antes.Low1) + "\nO antes e depois com o Modo Jogo faz parte do plano pago. Para ativar: abra o Mago Booster, Ativar chave.", Ciano, 12);
                        return;
                    }
                    // Cena mudando no ANTES: nao liga nada, pede para ficar parado.
                    if (!antes.Estavel)
                    {
                        Instavel(false);
                        return;
                    }
                    Aviso.Resultado(Numero(antes.Fps), "ANTES MEDIDO", jogo + "  ·  1% low " + Numero(antes.Low1) + "\nLigando o Modo Jogo. Fique no mesmo lugar.", Verde, 0);
                    await Otimizar(processo);
                    // This delay honors the token too, so Alt+B also cancels during the settling
                    // pause.
                    await Task.Delay(SegundosAssentar * 1000, token);
                    MedidaFps depois = await Gravar(medidor, pid, "MEDINDO COM O MODO JOGO", jogo, processo, token);
                    UltimoDepois = depois;
                    if (depois == null)
                    {
                        UltimoResultado = "sem-quadros";
                        Aviso.Mostrar("O JOGO PAROU DE DESENHAR", "Fique no jogo durante a medida e aperte Alt+B de novo.", Amarelo, 8);
                        return;
                    }
                    Concluir(antes, depois);
                }
            }
            catch (OperationCanceledException)
            {
                UltimoResultado = "cancelado";
                Aviso.Mostrar("TESTE CANCELADO", "Aperte Alt+B de novo quando quiser.", Amarelo, 4);
            }
            catch (Exception e)
            {
                UltimoResultado = "erro";
                Aviso.Mostrar("O TESTE DEU ERRO", e.Message, Amarelo, 8);
            }
            finally
            {
                // Cancelado no meio do ANTES: o plano do Modo Jogo volta.
                if (desfez)
                {
                    // Errors are swallowed so that medindo is still reset and a new run can start.
                    try { await RefazerDepoisDoAntes(); } catch { }
                }
                medindo = false;
            }
        }

        // Grava os quadros do processo por Segundos, com a contagem na tela.
        private async Task<MedidaFps> Gravar(FpsMedidor medidor, int pid, string titulo, string jogo, string processo, CancellationToken token)
        {
            // PararGravacao sits in finally, so recording stops even when a delay is cancelled.
            medidor.ComecarGravacao(pid);
            long[] q;
            long porSegundo;
            try
            {
                for (int s = 0; s < Segundos; s++)
                {
                    double fps, ms, low;
                    string agora = medidor.Ler(pid, out fps, out ms, out low) ? Numero(fps) + " FPS agora" : "medindo";
                    // Progress is s divided by Segundos: with 20 seconds and s = 5, the bar shows
                    // 0.25 and "15 s restantes".
                    Aviso.Medindo(titulo, jogo + "  ·  " + agora + "\nJogue normalmente. Alt+B cancela.", (double)s / Segundos, (Segundos - s) + " s restantes");
                    await Task.Delay(1000, token);
                }
                Aviso.Medindo(titulo, jogo, 1, "");
                // O Windows entrega os eventos em lotes: espera o ultimo chegar.
                await Task.Delay(1000, token);
            }
            finally
            {
                q = medidor.PararGravacao(out porSegundo);
            }
            // A null result means no usable frames, which Medir reports as "sem-quadros".
            MedidaFps m = CalculoFps.Calcular(q, porSegundo);
            if (m != null)
            {
                m.Jogo = jogo;
                m.Processo = processo;
            }
            return m;
        }

        // Com as duas medidas na mao: diz se melhorou e, se sim, faz a imagem.
        public void Concluir(MedidaFps antes, MedidaFps depois)
        {
            UltimoAntes = antes;
            UltimoDepois = depois;
            // In Medir an unstable "before" stops the run before game mode starts, so here a
            // stable "before" with an unstable "after" means game mode is already on.
            if (!antes.Estavel || !depois.Estavel)
            {
                Instavel(antes.Estavel);
                return;
            }
            CalculoFps.Comparacao cmp = CalculoFps.Comparar(antes, depois);
            int hz = TesteHud.Frequencia();
            // A positive limit means the FPS is capped; when it equals the screen refresh rate,
            // the message points to VSync or the game's own limit.
            int limite = CalculoFps.Limite(depois.Fps, hz, depois.Variacao);
            string preso = limite > 0
                ? "\nO FPS está preso em " + limite + (limite == hz ? " (a taxa da tela: VSync ou limite do jogo)" : " (o limite de FPS do jogo)") + "."
                : "";
            if (!cmp.Melhorou)
            {
                UltimoResultado = "depois-igual";
                Aviso.Resultado(Numero(depois.Fps), "FICOU IGUAL  ·  ANTES " + Numero(antes.Fps),
                    "O seu PC já rodava este jogo no limite dele." + preso + "\nO Modo Jogo desliga sozinho quando você fechar o jogo.", Amarelo, 15);
                return;
            }
            // When the comparison was decided by the 1% low, the gain shown is the low's gain
            // rather than the average FPS gain.
            string ganho = cmp.PeloLow ? CalculoFps.Porcento(cmp.GanhoLow) + " NO 1% LOW" : CalculoFps.Porcento(cmp.GanhoFps);
            string arq = null;
            try
            {
                var img = ImagemAntesDepois.Desenhar(antes, depois, cmp, Maquina.Processador(), string.Join(" + ", Maquina.Placas()));
                Directory.CreateDirectory(ImagemAntesDepois.Pasta);
                // The file name has the time to the second, so runs at different seconds do not
                // overwrite each other.
                arq = Path.Combine(ImagemAntesDepois.Pasta, "antes-e-depois-" + DateTime.Now.ToString("yyyy-MM-dd-HHmmss") + ".png");
                ImagemAntesDepois.Salvar(img, arq);
                UltimaImagem = arq;
                // If copying to the clipboard fails, the exception is swallowed after arq and
                // UltimaImagem were already set.
                if (CopiarImagem) Clipboard.SetImage(img);
            }
            catch { }
            UltimoResultado = "depois-imagem";
            Aviso.Resultado(Numero(depois.Fps), "DEPOIS  ·  " + ganho + "  ·  ANTES " + Numero(antes.Fps),
                arq == null ? "Não consegui salvar a imagem." + preso
                    : "Imagem pronta na pasta Imagens\\Mago Booster" + (CopiarImagem ? " e copiada: é só colar no WhatsApp ou no Instagram." : ".") + preso,
                Verde, 15);
            // The external notice is sent only when arq was set.
            if (arq != null && avisarImagem != null) avisarImagem("Antes e depois: " + ganho + " em " + depois.Jogo + ". Clique para ver a imagem.", arq);
        }

        private void Instavel(bool modoJogoLigado)
        {
            UltimoResultado = "instavel";
            // When game mode was left on, the text adds that it turns off by itself when the game
            // closes.
            Aviso.Mostrar("O FPS VARIOU MUITO", "A cena mudou durante a medida. Fique parado num lugar do jogo e aperte Alt+B de novo."
                + (modoJogoLigado ? "\nO Modo Jogo ficou ligado: ele desliga sozinho quando você fechar o jogo." : ""), Amarelo, 15);
        }

        private static int PidDaFrente()
        {
            uint pid;
            // A zero pid is possible here, and Medir rejects it.
            GetWindowThreadProcessId(GetForegroundWindow(), out pid);
            return (int)pid;
        }

        private static string Numero(double v)
        {
            // The value is rounded to a whole number with .NET's default to-even rounding: 143.6
            // gives "144" and 144.5 gives "144".
            return Math.Round(v).ToString("0");
        }
    }
}
