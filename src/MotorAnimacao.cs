/*
 * Runs a light effect on a background thread and paints each frame onto a list of light devices
 * through a driver. Ligar starts the thread on Rodar. Rodar paces frames by the speed or the
 * target rate, then either steps a moving dot (AndarPonto, DesenharPonto) or paints every segment
 * (DesenharQuadro), and it stretches the interval when board writes pile up. Every paint goes
 * through Pintar, which counts failures in a row per device and stops touching a device once it
 * reaches FalhasParaDesistir. Desligar stops the loop, blanks the dot and calls
 * ProtegerConfiguracao for each device.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace CydaZo
{
    /// <summary>Liga/desliga o efeito das luzes numa linha de fundo e desenha
    /// cada quadro nas peças.</summary>
    public class MotorAnimacao : IDisposable
    {
        private readonly IDriverLuzes drv;
        private readonly List<AparelhoLuz> aparelhos;
        /// <summary>
        /// The running loop thread, or null. Rodar exits as soon as this no longer refers to
        /// itself, so clearing it in Desligar ends an old loop even if a new one is started right
        /// after.
        /// </summary>
        private Thread linha;
        /// <summary>
        /// Volatile so the loop thread sees a stop requested from another thread.
        /// </summary>
        private volatile bool parar;
        private readonly object trava = new object();

        public string Efeito = "ArcoIrisCasado";
        public byte[] CorBase = new byte[] { 0x00, 0xE5, 0xFF };
        public int Pedacos = 12;
        public int Velocidade = 50;
        public Dictionary<string, int> AjusteDaPeca = new Dictionary<string, int>();
        public int QuadrosPorSegundoAlvo = 30;
        /// <summary>Quantos LEDs acesos no Ponto. De 1 a 10.</summary>
        public int TamanhoDoPonto = 2;
        public string Paleta = "arco-iris";
        /// <summary>
        /// Both readers return -1 for "no reading". CorDoCalor ignores negative values and keeps
        /// the smoothed value it already has.
        /// </summary>
        public Func<int> Temperatura = () => -1;
        public Func<int> TemperaturaCpu = () => -1;
        /// <summary>
        /// Smoothed temperature; -1 means nothing has been read yet for the current source.
        /// </summary>
        private double tempSuave = -1;
        public int Quadros;
        public double QuadrosPorSegundo { get; private set; }
        public string Aviso = "";
        public Dictionary<string, byte[]> CorDaPeca;

        private readonly Dictionary<AparelhoLuz, int> falhasSeguidas = new Dictionary<AparelhoLuz, int>();
        private readonly HashSet<AparelhoLuz> desistidos = new HashSet<AparelhoLuz>();
        public const int FalhasParaDesistir = 5;
        /// <summary>
        /// Board write budget per second, shared by every instance. Rodar uses it to delay the next
        /// frame after heavy writing.
        /// </summary>
        public static int EscritasPorSegundoNaPlaca = 60;
        public bool EscalaCpuAgua;
        /// <summary>
        /// Remembers which source was smoothed last, so switching between the case and the CPU
        /// resets tempSuave.
        /// </summary>
        private bool calorDoCpu;

        public MotorAnimacao(IDriverLuzes driver, List<AparelhoLuz> pecas)
        {
            drv = driver;
            aparelhos = pecas;
        }
        /// <summary>
        /// A per-piece colour is used only when it exists and has exactly 3 bytes; otherwise
        /// CorBase.
        /// </summary>
        private byte[] CorPara(string idDaPeca)
        { byte[] c; var m = CorDaPeca; if (m != null && idDaPeca != null && m.TryGetValue(idDaPeca, out c) && c != null && c.Length == 3) return c; return CorBase; }

        public static double PassosPorSegundo(int velocidade)
        {
            var v = Math.Max(1, Math.Min(100, velocidade));
            // Grows exponentially from 2 steps/s at speed 1 to 60 at speed 100. At speed 50 it
            // gives about 2·30^0.495 ≈ 10.8.
            return 2.0 * Math.Pow(30.0, (v - 1) / 99.0);
        }

        /// <summary>Segundos para a cor dar a volta inteira na velocidade dada.</summary>
        public static double SegundosDaVolta(int velocidade)
        {
            var v = Math.Max(1, Math.Min(100, velocidade));
            // Shrinks from 20 s at speed 1 to 20·0.0025 = 0.05 s at speed 100; values outside
            // 1..100 are clamped first.
            return 20.0 * Math.Pow(0.40 / 160.0, (v - 1) / 99.0);
        }

        public void Ligar()
        {
            lock (trava)
            {
                // Already running: starting again does nothing.
                if (linha != null) return;
                parar = false;
                linha = new Thread(Rodar) { IsBackground = true, Name = "Efeito das luzes" };
                linha.Start();
            }
        }

        /// <summary>Esta corrida está cuidando do mesmo conjunto de luzes que o
        /// chamador quer animar?</summary>
        public bool TrabalhaCom(List<AparelhoLuz> outros)
        {
            // Matches only when the counts are equal and every given device is in this list.
            return outros != null && outros.Count == aparelhos.Count
                && outros.All(o => aparelhos.Contains(o));
        }

        public void Desligar()
        {
            Thread antiga;
            lock (trava) { parar = true; antiga = linha; linha = null; }
            // Waits at most 3 s for the loop. The cleanup below runs even if the loop has not
            // finished, and any error in it is swallowed.
            if (antiga != null) antiga.Join(3000);
            try { LimparPonto(); } catch { }
            try { foreach (var l in aparelhos) drv.ProtegerConfiguracao(l); } catch { }
        }

        public byte[] CorDoCalor(double volta)
        {
            // The CPU heat effect reads TemperaturaCpu with its own scale and alert level; every
            // other heat effect reads Temperatura with alert at 80.
            var cpu = Efeito == "TemperaturaCpuCasada";
            var leitura = cpu ? TemperaturaCpu : Temperatura;
            var escala = cpu ? EfeitosProprios.EscalaCpu(EscalaCpuAgua) : EfeitosProprios.GrausDaEscala;
            if (cpu != calorDoCpu) { calorDoCpu = cpu; tempSuave = -1; }
            var lida = -1;
            try { lida = leitura == null ? -1 : leitura(); } catch { }
            // Moves 8% toward each new reading; smoothed 40 and reading 50 give 40.8. The first
            // reading is taken as is.
            if (lida >= 0) tempSuave = tempSuave < 0 ? lida : tempSuave + (lida - tempSuave) * 0.08;
            // With no reading yet, shows the temperature 5 above the bottom of the scale.
            var atual = tempSuave < 0 ? escala[0] + 5 : tempSuave;
            var cor = EfeitosProprios.CorDaTemperatura(atual, escala);
            if (atual >= (cpu ? EfeitosProprios.AlertaCpu(EscalaCpuAgua) : 80))
            {
                // At or above the alert level the colour pulses between 35% and 100% brightness,
                // three times per turn of volta.
                var pisca = 0.35 + 0.65 * (0.5 + 0.5 * Math.Cos(volta * 2 * Math.PI * 3));
                cor = new[] { (byte)(cor[0] * pisca), (byte)(cor[1] * pisca), (byte)(cor[2] * pisca) };
            }
            return cor;
        }

        private bool Pintar(AparelhoLuz a, List<FaixaCor> faixas)
        {
            // A device that has been given up on is never written again until a new instance is
            // made.
            if (desistidos.Contains(a)) return false;
            var ok = drv.PintarFaixas(a, faixas);
            int f; falhasSeguidas.TryGetValue(a, out f);
            // Any success resets the count, so only FalhasParaDesistir failures in a row give up
            // on the device.
            f = ok ? 0 : f + 1;
            falhasSeguidas[a] = f;
            if (f >= FalhasParaDesistir)
            {
                desistidos.Add(a);
                Aviso = a.Nome + " parou de responder. Parei de mexer nela para não piorar: desligue o PC, tire da tomada por 30 segundos e ligue de novo.";
            }
            return ok;
        }

        public long EscritasNaPlaca()
        {
            long n = 0;
            foreach (var l in aparelhos)
            {
                var g = l.Chip as LuzAsrockV2;
                // Only LuzAsrockV2 chips count writes; other devices add nothing.
                if (g != null) n += g.Escritas;
            }
            return n;
        }

        /// <summary>Anda 1 LED e acende o ponto. A cada chamada = 1 quadro.</summary>
        public void AndarPonto()
        {
            if (fila == null || fila.Count == 0) return;
            passo = (passo + 1) % fila.Count;
            // The +0.5 centres the position inside LED passo. With 20 LEDs and passo 3 this gives
            // 0.175, and DesenharPonto turns it back into head 3.
            DesenharPonto((passo + 0.5) / fila.Count);
        }

        /// <summary>
        /// Indices in fila that are lit now, so the next frame only changes what differs.
        /// </summary>
        private readonly List<int> acesos = new List<int>();

        /// <summary>Acende o ponto, do tamanho pedido, com a cauda mais fraca. Apaga só
        /// os LEDs que saíram e manda uma escrita por aparelho.</summary>
        public void DesenharPonto(double volta)
        {
            if (fila == null || fila.Count == 0) return;
            var tam = Math.Max(1, Math.Min(10, TamanhoDoPonto));
            var head = (int)(volta * fila.Count) % fila.Count;
            var querAceso = new List<int>();
            // The head plus the tail behind it, wrapping at the start: head 0, size 3 and 20 LEDs
            // give 0, 19, 18.
            for (var i = 0; i < tam; i++) querAceso.Add(((head - i) % fila.Count + fila.Count) % fila.Count);
            var apagar = acesos.Where(i => !querAceso.Contains(i)).ToList();
            var acender = querAceso.Where(i => !acesos.Contains(i)).ToList();
            // Nothing moved: no write is sent.
            if (apagar.Count == 0 && acender.Count == 0) return;
            var porAparelho = new Dictionary<AparelhoLuz, List<FaixaCor>>();
            Action<int, byte[]> marcar = (indice, cor) =>
            {
                var led = fila[indice];
                List<FaixaCor> lista;
                if (!porAparelho.TryGetValue(led.Aparelho, out lista)) porAparelho[led.Aparelho] = lista = new List<FaixaCor>();
                lista.Add(new FaixaCor { Primeiro = led.Indice, Quantos = led.Quantos, R = cor[0], G = cor[1], B = cor[2] });
            };
            foreach (var i in apagar) marcar(i, new byte[3]);
            for (var j = 0; j < querAceso.Count; j++)
            {
                // With size 1 only newly lit LEDs are sent. With a tail every lit LED is
                // repainted, because each one's brightness shifts as it moves back.
                if (!(acender.Contains(querAceso[j]) || tam != 1)) continue;
                // Brightness falls by 75% across the tail; size 4 gives 1.0, 0.81, 0.63, 0.44.
                var br = tam == 1 ? 1.0 : 1.0 - (j / (double)tam) * 0.75;
                var b = CorPara(fila[querAceso[j]].IdDaPeca);
                marcar(querAceso[j], new[] { (byte)(b[0] * br), (byte)(b[1] * br), (byte)(b[2] * br) });
            }
            foreach (var grupo in porAparelho) Pintar(grupo.Key, grupo.Value);
            // Recorded after painting, whether or not the writes succeeded.
            acesos.Clear(); acesos.AddRange(querAceso);
        }

        public void LimparPonto()
        {
            // Blanks only the LEDs that acesos says are lit, in one write per device.
            if (fila == null || acesos.Count == 0) return;
            var porAparelho = new Dictionary<AparelhoLuz, List<FaixaCor>>();
            foreach (var i in acesos)
            {
                var led = fila[i];
                List<FaixaCor> lista;
                if (!porAparelho.TryGetValue(led.Aparelho, out lista)) porAparelho[led.Aparelho] = lista = new List<FaixaCor>();
                lista.Add(new FaixaCor { Primeiro = led.Indice, Quantos = led.Quantos, R = 0, G = 0, B = 0 });
            }
            foreach (var grupo in porAparelho) Pintar(grupo.Key, grupo.Value);
            acesos.Clear();
        }

        private void Rodar()
        {
            // Segments and the LED queue are built once per run, so later changes to Pedacos take
            // effect only after Desligar and Ligar.
            var segmentos = EfeitosProprios.Dividir(aparelhos, Pedacos);
            fila = EfeitosProprios.EmFila(aparelhos);
            var tempo = Stopwatch.StartNew();
            var ultimoMarco = 0L; var proximo = 0L; var contados = 0;
            var eu = Thread.CurrentThread;
            while (!parar && ReferenceEquals(eu, Volatile.Read(ref linha)))
            {
                try
                {
                    // Dot effects run one frame per step, so their rate follows the speed. Other
                    // effects use the target rate clamped to 1..60.
                    var quadrosPorSeg = EfeitosProprios.EPonto(Efeito) ? Math.Max(1, (int)Math.Round(PassosPorSegundo(Velocidade))) : Math.Max(1, Math.Min(60, QuadrosPorSegundoAlvo));
                    var espera = (int)(1000.0 / quadrosPorSeg);
                    var agora = tempo.ElapsedMilliseconds;
                    if (agora < proximo)
                    {
                        // Sleeps at most one frame interval and checks again, so stop requests and
                        // setting changes are picked up quickly.
                        var falta = (int)Math.Min(espera, proximo - agora);
                        if (falta > 0) Thread.Sleep(falta);
                        continue;
                    }
                    proximo = agora + espera;
                    var volta = (tempo.Elapsed.TotalSeconds / SegundosDaVolta(Velocidade)) % 1.0;
                    var antes = EscritasNaPlaca();
                    if (EfeitosProprios.EPonto(Efeito)) AndarPonto(); else DesenharQuadro(segmentos, volta);
                    var gastou = EscritasNaPlaca() - antes;
                    // 30 writes with a budget of 60/s push the next frame at least 500 ms out.
                    if (gastou > 0) proximo = Math.Max(proximo, agora + gastou * 1000L / Math.Max(1, EscritasPorSegundoNaPlaca));
                    Quadros++; contados++;
                    // About once a second the rate is measured and each LuzAsrockV2 chip is told
                    // to Esquecer.
                    if (tempo.ElapsedMilliseconds - ultimoMarco >= 1000)
                    {
                        QuadrosPorSegundo = contados * 1000.0 / (tempo.ElapsedMilliseconds - ultimoMarco);
                        ultimoMarco = tempo.ElapsedMilliseconds; contados = 0;
                        foreach (var l in aparelhos)
                        {
                            var chip = l.Chip as LuzAsrockV2;
                            if (chip != null) chip.Esquecer();
                        }
                    }
                }
                catch { Thread.Sleep(200); }
            }
        }

        /// <summary>Um quadro do efeito: cada peça no segmento dela, cor em função
        /// da posição da peça. Nos efeitos de calor, todas recebem a mesma cor.</summary>
        public void DesenharQuadro(List<Segmento> segmentos, double volta)
        {
            // Heat effects compute one colour per frame, which every segment shares.
            var casado = EfeitosProprios.EhCalor(Efeito)
                ? CorDoCalor(volta)
                : null;
            foreach (var l in aparelhos)
            {
                var faixas = new List<FaixaCor>();
                foreach (var s in segmentos)
                {
                    if (s.Aparelho != l) continue;
                    var ajuste = 0.0;
                    int ap;
                    // Adjustments are in hundredths of a turn: 25 shifts the piece's position by
                    // 0.25.
                    if (s.IdDaPeca != null && AjusteDaPeca.TryGetValue(s.IdDaPeca, out ap)) ajuste = ap / 100.0;
                    var cor = casado ?? EfeitosProprios.Cor(Efeito, s.Posicao + ajuste, volta, CorPara(s.IdDaPeca), Paleta);
                    faixas.Add(new FaixaCor { Primeiro = s.Primeiro, Quantos = s.Quantos, R = cor[0], G = cor[1], B = cor[2] });
                }
                // Devices with no segments get no write.
                if (faixas.Count > 0) Pintar(l, faixas);
            }
        }

        public void Dispose() => Desligar();
        /// <summary>
        /// Filled by Rodar; null until the first run, and the dot methods return early until then.
        /// </summary>
        private List<LedVirtual> fila;
        private int passo;
    }
}
