/*
 * Runs a self-check of the app's three drawn light effects and of ControleLuzes against a fake
 * driver that records every write instead of touching hardware. Rodar runs four stages in order:
 * Leve calls the colour functions of EfeitosProprios directly, Medio and Extremo build benches of
 * simulated devices and drive a controller through mode changes, and Pesado throws random settings
 * at five benches. Banca implements IDriverLuzes: Aplicar and Devolver set a device's Modo label,
 * and PintarFaixas stores each frame in the device's Historico and Horas, which the tests read
 * under the device lock. Every check goes through the ok callback, which counts failures and
 * rewrites the report file, and the return value is the number of failed checks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace CydaZo
{
    // Teste das animacoes proprias das luzes.
    //
    // Tres efeitos desenhados pelo app (EfeitosProprios):
    //   Varredura - uma faixa nitida que anda de 0 a 1 e volta
    //   Agua      - como uma espuma: claro na crista, escuro de leve no vale, sem apagar a cor acesa
    //   Onda      - o matiz da cor escolhida anda para os dois lados, em vai e vem
    //
    // A bancada simula PCs com e sem a placa presa ao chip e com perifericos, troca de modo
    // muitas vezes e confere que o original volta exatamente como era.
    public static class TesteAnimacoes
    {
        /// <summary>
        /// The three app-drawn effect names; the effect loops in Leve, Medio and Extremo iterate
        /// this array, and the concurrency threads pick from it with r.Next(3), so that draw only
        /// covers all entries while the array holds exactly three.
        /// </summary>
        static readonly string[] Tres = { "Varredura", "Agua", "Onda" };

        // os modos que a placa presa ao chip reconhece
        static readonly string[] ModosDaPlacaDeChip = { "Varredura", "Agua",
                                           "Onda", "ArcoIris",
                                           "Respirar" };

        /// <summary>
        /// Shared counter behind every test controller's Agora: each read increments it with
        /// Interlocked, so successive reads across all controllers and threads move whole hours
        /// apart and never repeat; it only grows for the whole run.
        /// </summary>
        static long relogioDeTeste;

        // a cor ciano usada nos testes (#00E5FF)
        static byte[] CorBase = { 0x00, 0xE5, 0xFF };

        /// <summary>"Pecas" falsas que contam o que chegou em cada uma.</summary>
        public class Disp
        {
            /// <summary>
            /// Id is the key Banca.D searches by and the prefix of the device's single piece id, Id
            /// + "#0"; Novo sets Nome equal to Id.
            /// </summary>
            public string Id, Nome;
            /// <summary>
            /// SoChip makes PintarFaixas only count frames in QuadrosNoChip and lets Aplicar fall
            /// back to a fixed colour; UmaCor and Periferico are only passed on by Procurar as
            /// SoUmaCor and EhPeriferico.
            /// </summary>
            public bool SoChip, UmaCor, Periferico;
            /// <summary>
            /// The sleep happens before the lock is taken, so a slow device delays only the
            /// painting thread and not readers of its state.
            /// </summary>
            public int AtrasoMs;                                   // simula a placa lenta
            /// <summary>
            /// Cores holds 3 bytes per LED in R, G, B order and is what every write changes;
            /// CoresDeFabrica is filled once by Novo and is the reference the "back as it was"
            /// checks compare against. Devolver replaces Cores with a newly decoded array.
            /// </summary>
            public byte[] Cores, CoresDeFabrica;
            /// <summary>
            /// Quadros counts every PintarFaixas call on a normal device, failed ones included;
            /// QuadrosNoChip counts calls on SoChip boards, which the tests expect to stay at zero.
            /// </summary>
            public int Quadros, QuadrosNoChip;
            /// <summary>
            /// Incremented by Aplicar, Devolver and each PintarFaixas call on a normal device.
            /// </summary>
            public long Escritas;

            /// <summary>
            /// Overwritten by Novo with the requested count.
            /// </summary>
            public int Leds = 4;
            /// <summary>
            /// Modes the board runs by itself: Aplicar accepts any listed mode as a chip mode and
            /// only relabels the device. Only PcComChip(true) fills it.
            /// </summary>
            public HashSet<string> ModosDoChip = new HashSet<string>();
            /// <summary>
            /// With value 3, frames 1 to 3 succeed and from the 4th on PintarFaixas returns false,
            /// because Quadros is incremented before this comparison.
            /// </summary>
            public int FalharPintarAPartirDoQuadro = -1;           // -1: nunca falha

            // o que aconteceu por ultimo na peca
            public string Modo = "de-fabrica";
            /// <summary>
            /// Each entry is a clone of Cores taken after a painted frame; the list stops growing
            /// at 4000 entries so a long soak stays bounded. Tests read it through Hist, which
            /// copies the list under the lock.
            /// </summary>
            public readonly List<byte[]> Historico = new List<byte[]>();
            /// <summary>
            /// Milliseconds from the bench's Stopwatch; unlike Historico this list is not capped,
            /// so the soak can count frames per time window over its whole length.
            /// </summary>
            public readonly List<long> Horas = new List<long>();   // em que instante cada quadro entrou
        }

        /// <summary>A bancada do teste: um driver falso com as pecas simuladas.</summary>
        public class Banca : IDriverLuzes, IDisposable
        {
            /// <summary>
            /// The bench reports no error text and always opens.
            /// </summary>
            public string Erro { get { return ""; } }
            public bool Abrir() { return true; }

            /// <summary>
            /// Order matters: tests address devices by index, and Procurar reports them in this
            /// same order.
            /// </summary>
            public readonly List<Disp> Dispositivos = new List<Disp>();

            // cronometro de verdade, para saber em que instante cada quadro chegou
            readonly Stopwatch cro = Stopwatch.StartNew();

            /// <summary>
            /// Creates a device with leds LEDs, gives each LED a factory colour that varies with
            /// its index, copies it into Cores and registers it. LED 0 gets (10, 1, 200) and LED 7
            /// gets (17, 1, 193); green is 1 + i % 7, at least 1, so no factory LED is all zero and
            /// an all-black LED always means something wrote black.
            /// </summary>
            public Disp Novo(string id, int leds)
            {
                var d = new Disp { Id = id, Nome = id, Leds = leds,
                                   Cores = new byte[3 * leds], CoresDeFabrica = new byte[3 * leds] };
                for (int i = 0; i < leds; i++)
                {
                    d.CoresDeFabrica[3 * i] = (byte)(10 + i % 200);
                    d.CoresDeFabrica[3 * i + 1] = (byte)(1 + i % 7);
                    d.CoresDeFabrica[3 * i + 2] = (byte)(200 - i % 100);
                }
                // Cores starts as a separate copy, so later writes never change the factory
                // reference.
                Array.Copy(d.CoresDeFabrica, d.Cores, d.Cores.Length);
                Dispositivos.Add(d);
                return d;
            }

            /// <summary>
            /// Reports each simulated device as one AparelhoLuz with a single zone covering all its
            /// LEDs; the piece id Id + "#0" is the key tests use in CorDaPeca and LedsDaPeca. The
            /// avisos list is left as it was passed.
            /// </summary>
            public List<AparelhoLuz> Procurar(List<string> avisos)
            {
                var lista = new List<AparelhoLuz>();
                foreach (Disp d in Dispositivos)
                {
                    var p = new AparelhoLuz { Id = d.Id, Nome = d.Nome, SoModoDoChip = d.SoChip, EhPeriferico = d.Periferico };
                    p.Pecas.Add(new PecaLuz { Id = d.Id + "#0", Nome = d.Nome, Zona = 0, Leds = d.Leds,
                                              LedsDoChip = d.Leds, SempreTemLuz = true, Inicio = 0, SoUmaCor = d.UmaCor });
                    lista.Add(p);
                }
                return lista;
            }

            /// <summary>
            /// Looks the device up by id; First throws if the controller passes an id the bench
            /// does not hold.
            /// </summary>
            Disp D(AparelhoLuz a) { return Dispositivos.First(d => d.Id == a.Id); }
            /// <summary>
            /// Formats the first three bytes as six upper-case hex digits, e.g. {0x00, 0xE5, 0xFF}
            /// gives "00E5FF".
            /// </summary>
            static string H(byte[] c) { return c[0].ToString("X2") + c[1].ToString("X2") + c[2].ToString("X2"); }

            // como a bancada nomeia o modo de cada caso: cor fixa; peca apagada; modo do chip
            static string Esperado(AparelhoLuz a, EfeitoLuz e)
            {
                if (e.Modo == "Fixa")     return "fixa:" + H(e.CorDe(a.Id + "#0"));
                if (e.Modo == "Desligada") return "desligada";
                // Any other mode gets a chip label with the mode name and the piece colour, e.g.
                // "chip:Onda:00E5FF".
                return "chip:" + e.Modo + ":" + H(e.CorDe(a.Id + "#0"));
            }
            /// <summary>
            /// Writes one colour to every LED; a three-byte zero array gives the all-black look
            /// Aplicar uses for Desligada.
            /// </summary>
            static void Preencher(Disp d, byte[] c)
            {
                for (int i = 0; i < d.Leds; i++)
                { d.Cores[3 * i] = c[0]; d.Cores[3 * i + 1] = c[1]; d.Cores[3 * i + 2] = c[2]; }
            }

            /// <summary>
            /// The state string is Modo and the Base64 of Cores joined by ';'; Devolver splits
            /// exactly this format, so the two must change together.
            /// </summary>
            public string LerEstado(AparelhoLuz a)
            {
                Disp d = D(a);
                lock (d) return d.Modo + ";" + Convert.ToBase64String(d.Cores);
            }

            /// <summary>
            /// Compares only the Modo label with what Aplicar would set for this effect; the colour
            /// bytes are not compared.
            /// </summary>
            public bool Confere(AparelhoLuz a, EfeitoLuz e)
            {
                Disp d = D(a);
                lock (d) return d.Modo == Esperado(a, e);
            }

            public bool ProtegerConfiguracao(AparelhoLuz a) { return true; }
            public void Dispose() { }

            /// <summary>
            /// Restores a string made by LerEstado: part 0 becomes Modo and part 1 is decoded into
            /// a new Cores array. A string without ';' throws at p[1], and invalid Base64 throws in
            /// FromBase64String.
            /// </summary>
            public bool Devolver(AparelhoLuz a, string estado)
            {
                Disp d = D(a);
                lock (d)
                {
                    d.Escritas++;
                    string[] p = estado.Split(';');
                    d.Modo = p[0];
                    d.Cores = Convert.FromBase64String(p[1]);
                    return true;
                }
            }

            /// <summary>
            /// Sets a whole-device mode under the lock. Fixa fills the piece colour, Desligada
            /// fills black, a mode listed in ModosDoChip only relabels the device and leaves its
            /// bytes, and a SoChip board without that mode falls back to a fixed piece colour; e.g.
            /// Cor #FF8000 with Varredura on PcComChip(false) leaves the chip board as
            /// "fixa:FF8000". Every other case returns false.
            /// </summary>
            public bool Aplicar(AparelhoLuz a, EfeitoLuz e)
            {
                Disp d = D(a);
                lock (d)
                {
                    d.Escritas++;
                    // The colour is looked up by the same piece id Procurar reported.
                    byte[] c = e.CorDe(a.Id + "#0");
                    if (e.Modo == "Fixa") { Preencher(d, c); d.Modo = Esperado(a, e); return true; }
                    if (e.Modo == "Desligada") { Preencher(d, new byte[3]); d.Modo = "desligada"; return true; }
                    if (d.ModosDoChip.Contains(e.Modo)) { d.Modo = Esperado(a, e); return true; }
                    if (d.SoChip) { Preencher(d, c); d.Modo = "fixa:" + H(c); return true; }
                    return false;
                }
            }

            /// <summary>
            /// Paints one frame from bands: each band covers LEDs Primeiro to Primeiro + Quantos -
            /// 1, clipped to 0..Leds-1, so Primeiro -2 with Quantos 5 on a 4-LED device paints LEDs
            /// 0 to 2. LEDs no band covers keep their previous bytes, which the empty-pieces test
            /// relies on.
            /// </summary>
            public bool PintarFaixas(AparelhoLuz a, List<FaixaCor> faixas)
            {
                Disp d = D(a);
                if (d.AtrasoMs > 0) Thread.Sleep(d.AtrasoMs);     // placa lenta, simulada de verdade
                lock (d)
                {
                    // Returns true without painting or recording a frame; only the counter shows
                    // that a chip board was sent a frame.
                    if (d.SoChip) { d.QuadrosNoChip++; return true; }   // peca presa ao chip: so conta
                    d.Quadros++; d.Escritas++;
                    // Because the count comes first, Quadros also counts the refused attempts,
                    // which the failing-piece test reads as tries.
                    if (d.FalharPintarAPartirDoQuadro >= 0 && d.Quadros > d.FalharPintarAPartirDoQuadro) return false;
                    int i;
                    foreach (FaixaCor f in faixas)
                        for (i = Math.Max(0, f.Primeiro); i < f.Primeiro + f.Quantos && i < d.Leds; i++)
                        { d.Cores[3 * i] = f.R; d.Cores[3 * i + 1] = f.G; d.Cores[3 * i + 2] = f.B; }
                    // Marks the device as drawn frame by frame; the "Como veio" checks need
                    // Devolver to bring back "de-fabrica" afterwards.
                    d.Modo = "quadro";
                    d.Horas.Add(cro.ElapsedMilliseconds);
                    // The clone keeps stored frames unchanged by later writes into Cores.
                    if (d.Historico.Count < 4000) d.Historico.Add((byte[])d.Cores.Clone());
                    return true;
                }
            }

            /// <summary>
            /// Sums under each device's lock in turn, so the total is not one snapshot across
            /// devices; the "engine stopped" checks compare two such totals taken a few hundred ms
            /// apart.
            /// </summary>
            public int TotalQuadros { get { int t = 0; foreach (Disp d in Dispositivos) lock (d) t += d.Quadros; return t; } }
            public int TotalNoChip { get { int t = 0; foreach (Disp d in Dispositivos) lock (d) t += d.QuadrosNoChip; return t; } }
        }

        #region dispositivos da bancada

        /// <summary>
        /// Four drawable devices: mem (10 LEDs) at index 0, fita (30) at 1, a one-LED single-colour
        /// gpu at 2 and placa-usb (4) at 3; tests rely on these indexes.
        /// </summary>
        static Banca PcSemChip()
        {
            var b = new Banca();
            b.Novo("mem", 10); b.Novo("fita", 30); b.Novo("gpu", 1).UmaCor = true; b.Novo("placa-usb", 4);
            return b;
        }

        /// <summary>
        /// Index 0 is a six-LED SoChip board that knows the five ModosDaPlacaDeChip modes when
        /// chipTemOsEfeitos is true and none otherwise; mem and fita follow at indexes 1 and 2 with
        /// no chip modes, so Aplicar returns false for any effect on them.
        /// </summary>
        static Banca PcComChip(bool chipTemOsEfeitos)
        {
            var b = new Banca();
            Disp chip = b.Novo("placa-chip", 6);
            chip.SoChip = true;
            if (chipTemOsEfeitos) foreach (string m in ModosDaPlacaDeChip) chip.ModosDoChip.Add(m);
            b.Novo("mem", 10); b.Novo("fita", 30);
            return b;
        }

        /// <summary>
        /// One memory device of 5 LEDs.
        /// </summary>
        static Banca PcSoMemoria()
        {
            var b = new Banca();
            b.Novo("mem", 5);
            return b;
        }

        /// <summary>
        /// Three large devices of 300, 120 and 60 LEDs, used for the big-PC case and the soak.
        /// </summary>
        static Banca PcGrande()
        {
            var b = new Banca();
            b.Novo("a", 300); b.Novo("b", 120); b.Novo("c", 60);
            return b;
        }

        /// <summary>
        /// A single one-LED single-colour device.
        /// </summary>
        static Banca PcUmaLuz()
        {
            var b = new Banca();
            b.Novo("gpu", 1).UmaCor = true;
            return b;
        }

        /// <summary>
        /// mem at index 0, a 12-LED keyboard at 1 and a one-LED mouse at 2; the mouse is marked as
        /// peripheral through its index because Novo's return value is used for UmaCor.
        /// </summary>
        static Banca PcComMesa()
        {
            var b = new Banca();
            b.Novo("mem", 10);
            b.Novo("teclado", 12).Periferico = true;
            b.Novo("mouse", 1).UmaCor = true;
            b.Dispositivos[2].Periferico = true;
            return b;
        }
        #endregion

        #region ferramentas

        /// <summary>
        /// Builds a ControleLuzes on the bench with its config and saved-state files in a subfolder
        /// named nome under pasta, so each scenario keeps its own saved originals. The wait between
        /// writes is zero, and Iniciar(0) runs before the controller is returned, so callers only
        /// use Aplicar, Ciclo, Mudou and Dispose afterwards.
        /// </summary>
        static ControleLuzes Controle(Banca b, string pasta, string nome, LuzesConfig cfg)
        {
            string p = Path.Combine(pasta, nome);
            Directory.CreateDirectory(p);
            var c = new ControleLuzes(b, cfg,
                    Path.Combine(p, "luzes-config.txt"), Path.Combine(p, "luzes-original.txt"))
            { EsperaEntreGravacoesMs = 0, Temperatura = () => 60, TemperaturaCpu = () => 70 };
            // temperatura fixa; relogio de teste: cada leitura "passa" uma hora
            c.Agora = () => DateTime.UtcNow.AddHours(Interlocked.Increment(ref relogioDeTeste));
            c.Iniciar(0);
            return c;
        }

        /// <summary>
        /// Polls cond every 20 ms until it holds or ms milliseconds pass, then checks once more so
        /// a condition met during the last sleep still counts; returns true at the first success.
        /// </summary>
        static bool Espera(Func<bool> cond, int ms)
        {
            DateTime fim = DateTime.UtcNow.AddMilliseconds(ms);
            while (DateTime.UtcNow < fim) { if (cond()) return true; Thread.Sleep(20); }
            return cond();
        }

        /// <summary>
        /// Copies the frame list under the lock so the test can iterate while the driver keeps
        /// appending; the stored arrays are clones that PintarFaixas does not write again.
        /// </summary>
        static List<byte[]> Hist(Disp d) { lock (d) return d.Historico.ToList(); }
        /// <summary>
        /// Reads the frame counter under the device lock.
        /// </summary>
        static int Quadros(Disp d) { lock (d) return d.Quadros; }
        /// <summary>
        /// Compares content, not references; arrays of different length are unequal.
        /// </summary>
        static bool Igual(byte[] a, byte[] b) { return a.Length == b.Length && a.SequenceEqual(b); }
        /// <summary>
        /// Largest absolute difference among the first three channels, e.g. (10, 20, 30) against
        /// (12, 17, 30) gives 3.
        /// </summary>
        static int MaiorDif(byte[] a, byte[] b)
        {
            int m = 0;
            for (int i = 0; i < 3; i++) m = Math.Max(m, Math.Abs(a[i] - b[i]));
            return m;
        }
        /// <summary>
        /// Distance between two hues on a circle of length 1: 0.95 and 0.05 give 0.9, then min(0.9,
        /// 0.1) = 0.1. Math.Abs comes first, so the remainder is never negative.
        /// </summary>
        static double DistMatiz(double a, double b)
        {
            double d = Math.Abs(a - b) % 1d;
            return Math.Min(d, 1 - d);
        }
        /// <summary>
        /// Shorthand for EfeitosProprios.Cor; the tests pass position along the strip as p and the
        /// point in the animation cycle as v.
        /// </summary>
        static byte[] C(string ef, double p, double v, byte[] b) { return EfeitosProprios.Cor(ef, p, v, b); }
        #endregion

        #region ato leve

        /// <summary>
        /// Checks the pure colour functions with no bench and no timing, so a failure here points
        /// at the formulas and not at the controller. All random samples come from one seeded
        /// generator, so a failing run repeats the same inputs.
        /// </summary>
        static void Leve(Action<string> L, Action<bool, string> ok)
        {
            L("--- LEVE: a conta das cores (funcoes puras)");

            var cores = new List<byte[]>
            {
                new byte[] {   0, 229, 255 },   // o nosso ciano
                new byte[] { 255,   0,   0 },   // vermelho puro
                new byte[] { 131,   0, 255 },   // roxo
                new byte[] { 255, 255, 255 },   // branco
                new byte[] {  20,  20,  20 },   // preto quase
                new byte[] { 255, 154,   0 },   // laranja
                new byte[] {   0, 255,  60 }    // verde
            };

            // Each of the three names must pass every predicate; All stops at the first false, and
            // the message does not say which name or predicate failed.
            ok(Tres.All(m => EfeitosProprios.ENosso(m)
                             && EfeitosProprios.SoDoChipDaPlaca(m)
                             && EfeitosProprios.ModoDoChipPara(m) == m
                             && EfeitosProprios.UsaCor(m)
                             && EfeitoLuz.UsaCorNo(m)
                             && !EfeitosProprios.EhCalor(m)
                             && !EfeitosProprios.EPonto(m)
                             && LuzesConfig.Modos.Contains(m)
                             && EfeitosProprios.Titulo(m).Length > m.Length), "as 3 sao: desenhaveis, existem no chip da placa, usam a cor escolhida, nao sao calor nem ponto, e tem titulo");

            // a faixa, no centro da volta: a cor escolhida em cheio
            ok(cores.All(b => Igual(C("Varredura", 0.0, 0.0, b), b)), "Varredura: no centro da faixa a cor e exatamente a escolhida");

            // longe da faixa fica no brilho de fundo, nunca apagada
            ok(cores.All(b =>
            {
                // Position 0.5 at phase 0 is the far side from the band; each channel must equal
                // itself times 0.08 rounded, e.g. 229 gives 18 and 255 gives 20.
                byte[] f = C("Varredura", 0.5, 0.0, b);
                return f[0] == (byte)Math.Round(b[0] * 0.08)
                    && f[1] == (byte)Math.Round(b[1] * 0.08)
                    && f[2] == (byte)Math.Round(b[2] * 0.08);
            }), "Varredura: longe da faixa fica no brilho de fundo de 8%, nunca apagada");

            // ida e volta: a cor em v e em 1-v e a mesma, em qualquer ponto
            var c = new Random(20261004);
            // Each flag starts true and any single bad sample clears it. The phase is drawn in
            // 0.001..0.999 and compared with 1 - v; a difference of 1 per channel is allowed for
            // rounding.
            bool simetrica = true, nuncaPassa = true, sempreAceso = true;
            for (int i = 0; i < 4000; i++)
            {
                byte[] b = cores[c.Next(cores.Count)];
                double pos = c.NextDouble();
                double vv = 0.001 + c.NextDouble() * 0.998;
                byte[] ida = C("Varredura", pos, vv, b);
                byte[] volta = C("Varredura", pos, 1 - vv, b);
                if (MaiorDif(ida, volta) > 1) simetrica = false;
                for (int k = 0; k < 3; k++)
                {
                    // Per channel the output must stay between the 8% floor and the chosen value,
                    // e.g. a channel of 255 must stay in 20..255.
                    if (ida[k] > b[k]) nuncaPassa = false;
                    if (ida[k] < (byte)Math.Round(b[k] * 0.08)) sempreAceso = false;
                }
            }
            ok(simetrica, "Varredura: ida e volta simetricas (a cor em v e em 1-v e a mesma) em 4000 pontos");
            ok(nuncaPassa && sempreAceso, "Varredura: nenhum canal passa da cor escolhida nem cai abaixo do fundo, em 4000 pontos");

            // onde esta a cabeca: o pico do canal vermelho com a cor branca
            Func<string, double, double> cabeca = (ef, v) =>
            {
                // Samples 1000 positions with white and returns the first position where red
                // peaks; later equal values do not move it because the comparison is strict.
                double maior = -1, onde = 0;
                for (int i = 0; i < 1000; i++)
                {
                    double pos = i / 1000.0;
                    double r = C(ef, pos, v, new byte[] { 255, 255, 255 })[0];
                    if (r > maior) { maior = r; onde = pos; }
                }
                return onde;
            };
            // The expected head traces a triangle: position 2v for v up to 0.5 and 2(1 - v) after,
            // so v 0.1 gives 0.2, v 0.25 gives 0.5 and v 0.5 gives 1.0. The tolerance 0.02 is
            // twenty sample steps, which also covers 1.0 when sampling stops at 0.999.
            ok(Math.Abs(cabeca("Varredura", 0.0) - 0.0) < 0.02
                && Math.Abs(cabeca("Varredura", 0.1) - 0.2) < 0.02
                && Math.Abs(cabeca("Varredura", 0.25) - 0.5) < 0.02
                && Math.Abs(cabeca("Varredura", 0.5) - 1.0) < 0.02, "Varredura: a faixa anda de 0 a 1 (0, 0,2, 0,5, 1) e volta");

            // On the return pass v 0.75 gives 2(0.25) = 0.5 and v 0.9 gives 0.2, the same places
            // as on the way out.
            ok(Math.Abs(cabeca("Varredura", 0.75) - 0.5) < 0.02
                && Math.Abs(cabeca("Varredura", 0.9) - 0.2) < 0.02, "Varredura: na volta passa pelos mesmos lugares (0,5 e 0,2)");

            // At v 0.5 the head is at 1.0, near position 0.95, and at v 0 it is at 0, near 0.05;
            // red above 200 in both shows the band reaches each end.
            ok(C("Varredura", 0.95, 0.5, new byte[] { 255, 255, 255 })[0] > 200
                && C("Varredura", 0.05, 0.0, new byte[] { 255, 255, 255 })[0] > 200, "Varredura: a faixa chega nas duas pontas do gabinete");

            // Agua: nunca apaga o que esta aceso; a volta emenda; o preto segue preto
            bool naoApaga = true, emenda = true;
            // Positions span -3..3 to include negative and beyond-one input. A colour counts as
            // switched off only when all three output channels are 0 while the input had some lit
            // channel.
            for (int i = 0; i < 4000; i++)
            {
                byte[] b = cores[c.Next(cores.Count)];
                double pos = c.NextDouble() * 6 - 3;              // posicao negativa e grande, nunca quebra
                double v = c.NextDouble();
                byte[] f = C("Agua", pos, v, b);

                byte maiorCanal = Math.Max(b[0], Math.Max(b[1], b[2]));
                if (maiorCanal > 0 && f.Max() == 0) naoApaga = false;
                if (f.Length != 3) naoApaga = false;

                // comeca e termina igual (v=0 e v=1 sao o mesmo ponto da volta)
                if (MaiorDif(C("Agua", pos, 0.0, b), C("Agua", pos, 1.0, b)) > 1) emenda = false;
            }
            ok(naoApaga, "Agua: nunca apaga uma cor acesa (em 4000 pontos, incluindo posicoes negativas e grandes)");
            ok(emenda, "Agua: o fim da volta emenda no comeco sem tranco (volta 0 e volta 1 iguais) em 4000 pontos");

            bool pretoSegue = true, espumaEscura = true;
            // Black must give exactly 0 in every channel; for (0, 0, 30) red and green may reach
            // 15 and blue 50, so the foam may lighten a dark colour only a little.
            for (int i = 0; i < 6000; i++)
            {
                double pos = c.NextDouble() * 3, v = c.NextDouble();
                if (!C("Agua", pos, v, new byte[] { 0, 0, 0 }).All(x => x == 0)) pretoSegue = false;

                byte[] f = C("Agua", pos, v, new byte[] { 0, 0, 30 });
                if (f[0] > 15 || f[1] > 15 || f[2] > 50) espumaEscura = false;
            }
            ok(pretoSegue, "Agua: cor preta continua preta em 6000 pontos (a espuma segue o brilho da cor)");
            ok(espumaEscura, "Agua: um azul bem escuro (0,0,30) so ganha espuma escura (no maximo 15 nos canais vazios e 50 no azul), em 6000 pontos");

            // com branco vai de no minimo 30 ate 255
            byte[] brancoAgua = { 255, 255, 255 };
            // mn starts at the top and mx at the bottom of the byte range so the first sample sets
            // both; 30 of 255 is about 12%, the figure the message prints.
            int mn = 255, mx = 0;
            for (int i = 0; i < 2000; i++)
            {
                byte[] f = C("Agua", c.NextDouble(), c.NextDouble(), brancoAgua);
                mn = Math.Min(mn, f.Min()); mx = Math.Max(mx, f.Max());
            }
            ok(mn >= 30 && mx == 255, "Agua: com cor branca vai de no minimo 12% (" + mn + ") ate o topo da espuma (" + mx + ")");

            // a crista anda sempre para o mesmo lado
            Func<double, double> subida = v0 =>
            {
                // Measures how far the crest moves when the phase grows by 0.1, folded into 0..1:
                // a crest at 0.95 that moves to 0.07 gives -0.88 % 1 = -0.88, plus 1 = 0.12.
                double a = cabeca("Agua", v0), b = cabeca("Agua", v0 + 0.1);
                double dif = (b - a) % 1; if (dif < 0) dif += 1;
                return dif;
            };
            // Three starting phases; each shift must fall in 0.05..0.2, so a crest moving
            // backwards would show as a shift near 0.9 and fail.
            double d0 = subida(0.0), d1 = subida(0.3), d2 = subida(0.6);
            ok(d0 > 0.05 && d0 < 0.2 && d1 > 0.05 && d1 < 0.2 && d2 > 0.05 && d2 < 0.2,
               "Agua: a crista escorre SEMPRE para o mesmo lado (deslocamentos " + d0.ToString("0.000") + ", " + d1.ToString("0.000") + ", " + d2.ToString("0.000") + ")");

            // Onda: o matiz anda de leve, o brilho nunca apaga, e da a volta
            bool onda = true;
            // Start values lie outside any possible signed hue, so the first sample replaces both.
            double matMin = 9, matMax = -9;
            byte[] paraOnda = new byte[] { 255, 0, 0 };          // um vermelho escolhido no app
            for (int i = 0; i < 4000; i++)
            {
                double pos = c.NextDouble() * 4 - 2, v = c.NextDouble();
                byte[] f = C("Onda", pos, v, paraOnda);
                // Pure red has hue 0, so DistMatiz(s, 0) is how far the tone swings; saturation
                // must stay at least 0.95 and brightness within 0.64..1, with a tiny allowance
                // above 1 for rounding.
                double s, mm, bb; EfeitosProprios.ParaMatiz(f, out s, out mm, out bb);
                if (DistMatiz(s, 0) > 0.17) onda = false;
                if (mm < 0.95 || bb < 0.64
                    || bb > 1.0001) onda = false;                                           // brilho nunca apaga

                // Hues above 0.5 are shifted down by 1, so 0.9 becomes -0.1; the swing around red
                // is then continuous and matMax - matMin covers both directions, e.g. -0.15 to
                // 0.15 gives 0.30.
                double dif = s > 0.5 ? s - 1 : s;
                if (dif < matMin) matMin = dif;
                if (dif > matMax) matMax = dif;
            }
            ok(onda, "Onda: no vermelho, o tom fica dentro de +-0,17 do vermelho e o brilho entre 64% e 100%, em 4000 pontos");
            ok(matMax - matMin > 0.28, "Onda: o tom realmente anda para os dois lados (amplitude " + (matMax - matMin).ToString("0.000") + ")");

            // cor sem tom (cinza/branco) segue so o brilho, nao inventa cor
            bool semTom = true;
            for (int i = 0; i < 2000; i++)
            {
                byte[] f = C("Onda", c.NextDouble() * 3, c.NextDouble(), brancoAgua);
                // White must keep r = g = b in every sample and never drop below 160.
                if (f[0] != f[1] || f[1] != f[2] || f[0] < 160) semTom = false;
            }
            ok(semTom, "Onda: cor sem tom (branco) so ganha a onda de brilho (r=g=b, nunca abaixo de 160)");
            ok(C("Onda", 0.4, 0.4, new byte[] { 0, 0, 0 }).All(x => x == 0), "Onda: preto continua preto");

            // ida e volta do matiz: RGB -> matiz+saturacao+brilho -> RGB
            bool ContaInversa = true;
            // Random colours go to hue, saturation and brightness and back; every component must
            // lie in 0..1, with hue allowed to touch 1 by a hair, and each channel may differ from
            // the start by at most 2.
            for (int i = 0; i < 3000; i++)
            {
                byte[] b = new byte[] { (byte)c.Next(256), (byte)c.Next(256), (byte)c.Next(256) };
                double m, mm, bb;
                EfeitosProprios.ParaMatiz(b, out m, out mm, out bb);
                byte[] r = EfeitosProprios.DoMatiz(m, mm, bb);
                if (m < 0 || m >= 1.0000001 || mm < 0 || mm > 1 || bb < 0 || bb > 1
                    || MaiorDif(b, r) > 2) ContaInversa = false;
            }
            ok(ContaInversa, "ParaMatiz e DoMatiz sao a conta inversa uma da outra (3000 cores, erro de no maximo 2)");

            // posicoes de -10 a 10 e cores sorteadas: nunca quebra e a mesma entrada da a mesma saida
            bool semFalha = true;
            // 20000 random calls per effect; outra and outra2 repeat one fixed input to show the
            // same input gives the same output. An exception clears the flag instead of ending the
            // stage.
            foreach (string m in Tres)
            {
                for (int i = 0; i < 20000; i++)
                {
                    try
                    {
                        double pos = (c.NextDouble() * 20) - 10, v = c.NextDouble();  // posicao de -10 a +10
                        byte[] b = C(m, pos, v, new byte[] { (byte)c.Next(256), (byte)c.Next(256), (byte)c.Next(256) });
                        byte[] outra = C(m, 0.123, 0.456, new byte[] { 12, 34, 56 });
                        byte[] outra2 = C(m, 0.123, 0.456, new byte[] { 12, 34, 56 });
                        if (b.Length != 3 || !Igual(outra, outra2)) semFalha = false;
                    }
                    catch { semFalha = false; }
                }
            }
            ok(semFalha, "60000 chamadas com posicao de -10 a 10 e cores sorteadas: nenhuma excecao, sempre 3 bytes, mesma entrada = mesma saida");

            // desenho para o olho humano: uma tira de 40 LEDs por quadro
            foreach (string m in Tres)
                foreach (double pos in new double[] { 0.0, 0.125, 0.25, 0.375, 0.5, 0.625, 0.75, 0.875 })
                {
                    // Prints a 40-LED strip for eight phases of each effect into the report, not
                    // as a check: red maps to one of ten characters from ' ' to '@', e.g. red 128
                    // gives index 5, '+', and 255 gives 9, '@'.
                    var linha = new StringBuilder();
                    for (int i = 0; i < 40; i++)
                    {
                        byte[] b = C(m, i / 40.0, pos, brancoAgua);
                        linha.Append(" .:-=+*#%@"[Math.Min(9, b[0] * 10 / 256)]);
                    }
                    L("       " + m.PadRight(9) + " v=" + pos.ToString("0.000") + " |" + linha + "|");
                }
        }
        #endregion

        #region ato medio

        /// <summary>
        /// For each of the three effects runs five bench scenarios, then a sixth in which six
        /// effects run while the peripherals are switched off and on. Every scenario starts its
        /// controller in Fixa, switches to the effect, checks frames and labels, and ends with Modo
        /// "Original", checked as every device reading "de-fabrica" with its factory bytes. All
        /// waits are real time.
        /// </summary>
        static void Medio(string pasta, Action<string> L, Action<bool, string> ok)
        {
            L("--- MEDIO: 7 tipos de PC x 3 animacoes (quem anima, quem fica fixo, ninguem apaga, ninguem de chip leva quadro)");

            foreach (string efeito in Tres)
            {
                // 1) PC SEM a placa do chip: todas as pecas animam e nenhuma fica apagada
                {
                    var banca = PcSemChip();
                    var ctrl = Controle(banca, pasta, "semchip-" + efeito,
                                        new LuzesConfig { Modo = "Fixa", Cor = "#00E5FF", VarreduraFeita = true });
                    ctrl.Aplicar(new LuzesConfig { Modo = efeito, Cor = "#00E5FF", VarreduraFeita = true });
                    // Waits up to 4 s for at least 10 frames on every device, then 1.2 s more so
                    // the histories hold enough frames for the "image changes" checks.
                    ok(Espera(() => banca.Dispositivos.All(d => Quadros(d) >= 10), 4000), "[sem placa de chip] " + efeito + ": as 4 pecas (memoria, fita, placa de video de 1 LED, placa USB) recebem quadros (" + string.Join("/", banca.Dispositivos.Select(d => Quadros(d).ToString()).ToArray()) + ")");
                    Thread.Sleep(1200);

                    // nenhuma peca apagada em quadro nenhum e animacao de verdade (a imagem muda)
                    bool naoApagaNada = true, animaDeVerdade = true, ledsNaFaixa = true;
                    // Scans every stored frame; one all-black LED in any frame clears
                    // naoApagaNada.
                    foreach (Disp d in banca.Dispositivos)
                    {
                        var hist = Hist(d);
                        foreach (byte[] f in hist)
                            for (int i = 0; i < d.Leds; i++)
                                if (f[3 * i] == 0 && f[3 * i + 1] == 0 && f[3 * i + 2] == 0) naoApagaNada = false;

                        // Frames are compared by their Base64 text; devices with several LEDs need
                        // at least 5 distinct frames and a one-LED device at least 4.
                        if (d.Leds > 1 && hist.Select(x => Convert.ToBase64String(x)).Distinct().Count() < 5) animaDeVerdade = false;
                        if (d.Leds == 1 && hist.Select(x => Convert.ToBase64String(x)).Distinct().Count() < 4) animaDeVerdade = false;

                        // Only Varredura is bounded per channel by the chosen colour; for Agua and
                        // Onda ledsNaFaixa stays true and the message then states the byte range
                        // instead.
                        if (efeito == "Varredura")
                            foreach (byte[] f in hist)
                                for (int i = 0; i < d.Leds; i++)
                                    if (f[3 * i] > CorBase[0] || f[3 * i + 1] > CorBase[1] || f[3 * i + 2] > CorBase[2])
                                        ledsNaFaixa = false;
                    }
                    ok(naoApagaNada, "[sem placa de chip] " + efeito + ": em nenhum quadro de nenhuma peca existe LED apagado (cor escolhida e acesa)");
                    ok(animaDeVerdade, "[sem placa de chip] " + efeito + ": a imagem muda de verdade ao longo do tempo em todas as pecas (inclusive a de 1 LED)");
                    ok(ledsNaFaixa, efeito == "Varredura" ? "[sem placa de chip] Varredura: nenhum canal passa da cor escolhida" : "[sem placa de chip] " + efeito + ": cores dentro de 0 a 255");

                    // quadros por segundo de cada peca
                    Disp mem = banca.Dispositivos[0];
                    // Frame rate of mem over a measured window of about 2 s, e.g. 120 new frames
                    // in 2.0 s is 60 per second; the accepted range is 15..62.
                    int q1 = Quadros(mem);
                    var cro = Stopwatch.StartNew();
                    Thread.Sleep(2000);
                    int q2 = Quadros(mem);
                    double seg = cro.Elapsed.TotalSeconds, qps = (q2 - q1) / seg;
                    ok(qps >= 15 && qps <= 62, "[sem placa de chip] " + efeito + ": " + qps.ToString("0.0") + " quadros por segundo por peca (o teto e 60)");
                    // Estado must read exactly "efeito " plus the effect name, and the
                    // controller's own frame rate must be above 5.
                    ok(ctrl.Estado == "efeito " + efeito && ctrl.QuadrosPorSegundo > 5, "[sem placa de chip] " + efeito + ": a tela mostraria '" + ctrl.Estado + "' e " + ctrl.QuadrosPorSegundo.ToString("0") + " quadros/s");

                    // devolve: cada peca como era, e o motor nao escreve mais nada depois
                    ctrl.Aplicar(new LuzesConfig { Modo = "Original", VarreduraFeita = true });
                    // Total taken right after "Original"; if it grows in the next 400 ms, frames
                    // were still being sent.
                    int total = banca.TotalQuadros;
                    Thread.Sleep(400);
                    ok(banca.TotalQuadros == total && banca.Dispositivos.All(d => d.Modo == "de-fabrica" && Igual(d.Cores, d.CoresDeFabrica)), "[sem placa de chip] " + efeito + ": 'Como veio' devolve as 4 pecas EXATAMENTE como eram e o motor para (nenhum quadro depois)");
                    ctrl.Dispose();
                }

                // 2) PC COM a placa do chip: a placa vai para o modo do chip e nao recebe NENHUM quadro;
                //    memoria e fita, sem o efeito no chip, ficam em cor fixa acesa
                {
                    // Index 0 is the chip board that knows all three effects; mem and fita follow.
                    var banca = PcComChip(true);
                    var ctrl = Controle(banca, pasta, "comchip-" + efeito,
                                        new LuzesConfig { Modo = "Fixa", Cor = "#00E5FF", VarreduraFeita = true });
                    ctrl.Aplicar(new LuzesConfig { Modo = efeito, Cor = "#00E5FF", VarreduraFeita = true });
                    Thread.Sleep(900);
                    Disp chip = banca.Dispositivos[0];
                    // TotalQuadros includes mem and fita, so this also shows they were set in a
                    // fixed colour and not drawn.
                    ok(banca.TotalQuadros == 0 && banca.TotalNoChip == 0, "[com placa de chip] " + efeito + ": NENHUM quadro em NENHUMA peca (a placa presa ao chip nunca e desenhada)");
                    // The label is the one Aplicar builds for a chip mode: the effect name and the
                    // colour in hex.
                    ok(chip.Modo == "chip:" + efeito + ":00E5FF", "[com placa de chip] " + efeito + ": a placa recebeu o modo do proprio chip (" + chip.Modo + ")");
                    ok(banca.Dispositivos[1].Modo == "fixa:00E5FF" && banca.Dispositivos[2].Modo == "fixa:00E5FF", "[com placa de chip] " + efeito + ": memoria e fita, que nao tem o efeito no chip, ficam em cor fixa acesa (" + banca.Dispositivos[1].Modo + ")");
                    ok(ctrl.Estado == "efeito " + efeito + " (no modo do chip)", "[com placa de chip] " + efeito + ": a tela mostra '" + ctrl.Estado + "'");

                    ctrl.Aplicar(new LuzesConfig { Modo = "Original", VarreduraFeita = true });
                    // The chip board is restored together with mem and fita.
                    ok(banca.Dispositivos.All(d => d.Modo == "de-fabrica" && Igual(d.Cores, d.CoresDeFabrica)), "[com placa de chip] " + efeito + ": 'Como veio' devolve as 3 pecas como eram");
                    ctrl.Dispose();
                }

                // 3) PC COM o chip e SEM nenhum dos 3 efeitos: tudo fixo laranja, ninguem anima
                {
                    // Scenario 3 uses orange #FF8000, checked in the label and in the first LED's
                    // bytes, 255 and 128, on every device including the chip board's fallback
                    // fill.
                    var banca = PcComChip(false);
                    var ctrl = Controle(banca, pasta, "chipsem-" + efeito,
                                        new LuzesConfig { Modo = "Fixa", Cor = "#FF8000", VarreduraFeita = true });
                    ctrl.Aplicar(new LuzesConfig { Modo = efeito, Cor = "#FF8000", VarreduraFeita = true });
                    Thread.Sleep(600);
                    ok(banca.TotalQuadros == 0 && banca.TotalNoChip == 0 && banca.Dispositivos.All(d => d.Modo == "fixa:FF8000" && d.Cores[0] == 255 && d.Cores[1] == 128), "[chip sem o efeito] " + efeito + ": todas ficam em cor fixa laranja acesa e ninguem leva quadro (" + string.Join("/", banca.Dispositivos.Select(d => d.Modo).ToArray()) + ")");
                    ctrl.Dispose();
                }

                // 4) casos extremos de hardware: 1 LED, PC enorme, uma peca so
                var casos = new[] { new KeyValuePair<string, Func<Banca>>("so memoria", PcSoMemoria),
                                    new KeyValuePair<string, Func<Banca>>("PC grande (300+120+60 LEDs)", PcGrande),
                                    new KeyValuePair<string, Func<Banca>>("uma luz so", PcUmaLuz) };
                foreach (var kv in casos)
                {
                    Banca banca = kv.Value();
                    // Folder names use the first three characters of the case label, "so ", "PC "
                    // and "uma", plus the effect name, so each case keeps its own files.
                    var ctrl = Controle(banca, pasta, "x-" + kv.Key.Substring(0, 3) + efeito,
                                        new LuzesConfig { Modo = "Fixa", Cor = "#8300FF", VarreduraFeita = true });
                    ctrl.Aplicar(new LuzesConfig { Modo = efeito, Cor = "#8300FF", VarreduraFeita = true });
                    // At least 8 frames per device within 4 s; the result is kept and checked
                    // together with the other flags.
                    bool anima = Espera(() => banca.Dispositivos.All(d => Quadros(d) >= 8), 4000);
                    Thread.Sleep(800);
                    bool naoApaga = true, diferentes = true;
                    foreach (Disp d in banca.Dispositivos)
                    {
                        var hist = Hist(d);
                        foreach (byte[] f in hist)
                            for (int i = 0; i < d.Leds; i++)
                                if (f[3 * i] == 0 && f[3 * i + 1] == 0 && f[3 * i + 2] == 0) naoApaga = false;
                        // Every device here, the single LED included, must show at least 4
                        // distinct frames.
                        if (hist.Select(x => Convert.ToBase64String(x)).Distinct().Count() < 4) diferentes = false;
                    }
                    ok(anima && naoApaga && diferentes, "[" + kv.Key + "] " + efeito + ": todas animam, nenhuma apaga e a imagem muda (" + string.Join("/", banca.Dispositivos.Select(d => Quadros(d).ToString()).ToArray()) + " quadros)");
                    ctrl.Aplicar(new LuzesConfig { Modo = "Original", VarreduraFeita = true });
                    ok(banca.Dispositivos.All(d => d.Modo == "de-fabrica" && Igual(d.Cores, d.CoresDeFabrica)), "[" + kv.Key + "] " + efeito + ": devolve exatamente como era");
                    ctrl.Dispose();
                }

                // 5) PC com mesa (teclado e mouse): 'Desligar perifericos' apaga os dois e a memoria anima
                {
                    Banca banca = PcComMesa();
                    var ctrl = Controle(banca, pasta, "mesa-" + efeito,
                                        new LuzesConfig { Modo = "Fixa", Cor = "#00FF3C", VarreduraFeita = true });
                    // The effect and colour stay the same; only PerifericosDesligados changes, and
                    // it applies to teclado and mouse.
                    ctrl.Aplicar(new LuzesConfig { Modo = efeito, Cor = "#00FF3C", PerifericosDesligados = true, VarreduraFeita = true });
                    Thread.Sleep(900);
                    // After 0.9 s mem must have at least 8 frames while both peripherals have none
                    // and carry "desligada", the label Aplicar sets for Desligada.
                    ok(Quadros(banca.Dispositivos[0]) >= 8 && Quadros(banca.Dispositivos[1]) == 0 && Quadros(banca.Dispositivos[2]) == 0
                       && banca.Dispositivos[1].Modo == "desligada" && banca.Dispositivos[2].Modo == "desligada",
                       "[com mesa] " + efeito + ": 'Desligar perifericos' apaga teclado e mouse e a memoria anima (" + string.Join("/", banca.Dispositivos.Select(d => Quadros(d) + ":" + d.Modo).ToArray()) + ")");
                    ctrl.Aplicar(new LuzesConfig { Modo = efeito, Cor = "#00FF3C", PerifericosDesligados = false, VarreduraFeita = true });
                    // Switching them back on with the same effect must bring all three to 8 frames
                    // within 4 s.
                    ok(Espera(() => banca.Dispositivos.All(d => Quadros(d) >= 8), 4000), "[com mesa] " + efeito + ": religando os perifericos, os tres animam");
                    ctrl.Aplicar(new LuzesConfig { Modo = "Original", VarreduraFeita = true });
                    ok(banca.Dispositivos.All(d => d.Modo == "de-fabrica" && Igual(d.Cores, d.CoresDeFabrica)), "[com mesa] " + efeito + ": devolve exatamente como era");
                    ctrl.Dispose();
                }
            }

            // 6) mesa ao vivo: desligar e religar os perifericos com o efeito rodando
            foreach (string ef in new[] { "ArcoIrisCasado", "PulsoCasado", "PontoQueCorre", "Varredura", "Agua", "Onda" })
            {
                // Three more effects join the app-drawn ones here; peripherals are switched off
                // and on while the effect keeps running, without a Fixa step in between.
                Banca banca = PcComMesa();
                var ctrl = Controle(banca, pasta, "mesa-viva-" + ef,
                                    new LuzesConfig { Modo = "Fixa", Cor = "#00FF3C", VarreduraFeita = true });
                // Builds identical configs that differ only in PerifericosDesligados.
                Func<bool, LuzesConfig> cfg = desligar => new LuzesConfig { Modo = ef, Cor = "#00FF3C", PerifericosDesligados = desligar, VarreduraFeita = true };
                ctrl.Aplicar(cfg(false));
                // Peripherals need 2 frames each and mem 8 before the live switching starts,
                // within 5 s.
                bool comeca = Espera(() => Quadros(banca.Dispositivos[0]) >= 8 && Quadros(banca.Dispositivos[1]) >= 2 && Quadros(banca.Dispositivos[2]) >= 2, 5000);
                ok(comeca, "[mesa ao vivo] " + ef + ": comeca com os tres animando (" + string.Join("/", banca.Dispositivos.Select(d => Quadros(d).ToString()).ToArray()) + ")");

                ctrl.Aplicar(cfg(true));
                Thread.Sleep(700);
                // Counts are taken 0.7 s after switching off, so a frame already under way can
                // land first; any growth over the next 0.9 s means a peripheral was drawn again.
                int qTeclado = Quadros(banca.Dispositivos[1]);
                int qMouse = Quadros(banca.Dispositivos[2]);
                int qMem = Quadros(banca.Dispositivos[0]);
                Thread.Sleep(900);
                // Besides frozen counters, both peripherals must read "desligada" and hold only
                // zero bytes.
                bool apagados = Quadros(banca.Dispositivos[1]) == qTeclado && Quadros(banca.Dispositivos[2]) == qMouse
                                && banca.Dispositivos[1].Modo == "desligada" && banca.Dispositivos[2].Modo == "desligada"
                                && banca.Dispositivos[1].Cores.All(x => x == 0) && banca.Dispositivos[2].Cores.All(x => x == 0);
                ok(apagados, "[mesa ao vivo] " + ef + ": 'Desligar perifericos' com o efeito rodando apaga teclado e mouse e eles NAO voltam a acender sozinhos (quadros " + qTeclado + "/" + qMouse + " -> " + Quadros(banca.Dispositivos[1]) + "/" + Quadros(banca.Dispositivos[2]) + ")");
                // mem must gain more than 5 frames in those 0.9 s.
                ok(Quadros(banca.Dispositivos[0]) > qMem + 5, "[mesa ao vivo] " + ef + ": e a memoria continua animando (" + qMem + " -> " + Quadros(banca.Dispositivos[0]) + ")");

                ctrl.Aplicar(cfg(false));
                // Each peripheral must gain at least 2 frames beyond its frozen count within 5 s.
                bool voltam = Espera(() => Quadros(banca.Dispositivos[1]) > qTeclado + 1 && Quadros(banca.Dispositivos[2]) > qMouse + 1, 5000);
                ok(voltam, "[mesa ao vivo] " + ef + ": religando os perifericos com o efeito rodando, teclado e mouse voltam a animar (" + Quadros(banca.Dispositivos[1]) + "/" + Quadros(banca.Dispositivos[2]) + ")");

                ctrl.Aplicar(new LuzesConfig { Modo = "Original", VarreduraFeita = true });
                ok(banca.Dispositivos.All(d => d.Modo == "de-fabrica" && Igual(d.Cores, d.CoresDeFabrica)), "[mesa ao vivo] " + ef + ": devolve exatamente como era");
                ctrl.Dispose();
            }
        }
        #endregion

        #region ato pesado

        /// <summary>
        /// Five benches take 100 random changes each, 500 in all; each change draws a mode, colour,
        /// fine speed, dot size, speed class and a one-in-four chance of peripherals off. The
        /// seeded generator repeats the same sequence every run, and the process thread count is
        /// compared before and after.
        /// </summary>
        static void Pesado(string pasta, Action<string> L, Action<bool, string> ok)
        {
            L("--- PESADO: 500 trocas sorteadas entre os 15 modos, em 5 tipos de PC");
            // Thread count before the stage, compared at the end with a margin of 12.
            int threads0 = Process.GetCurrentProcess().Threads.Count;
            var rnd = new Random(77);

            var pcs = new List<KeyValuePair<string, Func<Banca>>>
            {
                new KeyValuePair<string, Func<Banca>>("sem chip", PcSemChip),
                new KeyValuePair<string, Func<Banca>>("com chip", () => PcComChip(true)),
                new KeyValuePair<string, Func<Banca>>("chip sem efeito", () => PcComChip(false)),
                new KeyValuePair<string, Func<Banca>>("com mesa", PcComMesa),
                new KeyValuePair<string, Func<Banca>>("uma luz so", PcUmaLuz)
            };

            int excecoes = 0;
            foreach (var kv in pcs)
            {
                Banca banca = kv.Value();
                var ctrl = Controle(banca, pasta, "pesado-" + kv.Key.Replace(' ', '-'),
                                    new LuzesConfig { Modo = "Fixa", Cor = "#00E5FF", VarreduraFeita = true });
                bool chipIntocado = true;

                for (int i = 0; i < 100; i++)
                {
                    try
                    {
                        // rnd.Next(0x1000000) gives 0..16777215, printed as six hex digits, e.g.
                        // 255 becomes "#0000FF".
                        var cfg = new LuzesConfig
                        {
                            Modo = LuzesConfig.Modos[rnd.Next(LuzesConfig.Modos.Length)],
                            Cor = "#" + rnd.Next(0x1000000).ToString("X6"),
                            VelocidadeFina = 1 + rnd.Next(100),
                            TamanhoDoPonto = 1 + rnd.Next(10),
                            Velocidade = LuzesConfig.Velocidades[rnd.Next(3)],
                            PerifericosDesligados = rnd.Next(4) == 0,
                            VarreduraFeita = true
                        };
                        // cor por peca num terco das trocas, em uma peca sorteada
                        if (rnd.Next(3) == 0)
                            cfg.CorDaPeca[banca.Dispositivos[rnd.Next(banca.Dispositivos.Count)].Id + "#0"] = "#" + rnd.Next(0x1000000).ToString("X6");

                        ctrl.Aplicar(cfg);
                        // One change in five also calls Ciclo directly.
                        if (rnd.Next(5) == 0) ctrl.Ciclo();
                        // A 0..24 ms pause so the next change lands at a different point of the
                        // controller's work.
                        Thread.Sleep(rnd.Next(0, 25));
                        // Checked after every change, so one frame on a chip board at any moment
                        // clears chipIntocado.
                        if (banca.TotalNoChip != 0) chipIntocado = false;
                    }
                    catch { excecoes++; }
                }

                // termina na Onda e confere o que cada PC fez com ela
                ctrl.Aplicar(new LuzesConfig { Modo = "Onda", Cor = "#FF00C8", VarreduraFeita = true });
                // Every bench ends on Onda with colour #FF00C8 before the final checks.
                Thread.Sleep(500);
                // On these benches only the chip board has SoChip, so this flag picks out the chip
                // PCs.
                bool temPlacaDeChip = banca.Dispositivos.Any(d => d.SoChip);
                ok(chipIntocado && banca.TotalNoChip == 0, "[" + kv.Key + "] 100 trocas: nenhuma peca presa ao chip recebeu um quadro sequer");
                if (!temPlacaDeChip)
                    ok(banca.Dispositivos.All(d => Quadros(d) > 0), "[" + kv.Key + "] depois das 100 trocas, terminando na Onda, todas as pecas animam (" + string.Join("/", banca.Dispositivos.Select(d => Quadros(d).ToString()).ToArray()) + ")");
                // Device 0 is the chip board: with chip modes it must read "chip:Onda", without
                // them "fixa:FF00C8", and no device may have been drawn.
                if (temPlacaDeChip)
                    ok(banca.TotalQuadros == 0 && banca.Dispositivos[0].Modo.StartsWith(kv.Key == "com chip" ? "chip:Onda" : "fixa:FF00C8"), "[" + kv.Key + "] terminando na Onda, a placa de chip " + (kv.Key == "com chip" ? "esta no modo Onda dela" : "(que nao tem a Onda) ficou em cor fixa") + " e ninguem leva quadro (" + banca.Dispositivos[0].Modo + ")");

                ctrl.Aplicar(new LuzesConfig { Modo = "Original", VarreduraFeita = true });
                // Total taken right after "Original" must stay unchanged for 300 ms, and every
                // device must be back to its factory state.
                int total = banca.TotalQuadros;
                Thread.Sleep(300);
                ok(banca.TotalQuadros == total && banca.Dispositivos.All(d => d.Modo == "de-fabrica" && Igual(d.Cores, d.CoresDeFabrica)),
                   "[" + kv.Key + "] 'Como veio' depois de tudo: cada peca exatamente como era e o motor parado");
                ctrl.Dispose();
            }
            // Exceptions from all five benches are summed into one check.
            ok(excecoes == 0, "as 500 trocas nao deixaram escapar nenhuma excecao (" + excecoes + ")");

            // so o pool de threads do proprio runtime cresce um pouco; um vazamento de verdade seria de centenas
            Thread.Sleep(500);
            // Read after a 0.5 s pause; one leftover thread per change would show as hundreds, far
            // over the margin of 12.
            int threads1 = Process.GetCurrentProcess().Threads.Count;
            ok(threads1 <= threads0 + 12, "nenhuma thread do motor ficou para tras: " + threads0 + " antes, " + threads1 + " depois (uma por troca seria 500)");
        }
        #endregion

        #region ato extremo

        /// <summary>
        /// Runs scenarios that push the controller: per-device colour, speed extremes, a device
        /// that stops responding, slow devices, reduced and empty LED counts, 12 threads changing
        /// settings at once and a 20 s soak. Each scenario uses its own folder under pasta and ends
        /// with "Original" and Dispose.
        /// </summary>
        static void Extremo(string pasta, Action<string> L, Action<bool, string> ok)
        {
            L("--- EXTREMO: concorrencia, peca que falha, peca lenta, soak, cor por peca, velocidades, pecas vazias");

            // COR DE CADA PECA: a fita com cor propria vermelha fica no vermelho em todo quadro,
            // e a memoria, sem cor propria, leva a cor geral do efeito
            foreach (string efeito in Tres)
            {
                Banca banca = PcSemChip();
                ControleLuzes ctrl = Controle(banca, pasta, "corpeca-" + efeito, new LuzesConfig { Modo = "Fixa", Cor = "#00E5FF", VarreduraFeita = true });
                var cfg = new LuzesConfig { Modo = efeito, Cor = "#00E5FF", VarreduraFeita = true };
                // Only fita gets its own colour; mem keeps the general cyan.
                cfg.CorDaPeca["fita#0"] = "#FF0000";
                ctrl.Aplicar(cfg);
                // The wait result is not checked; the colour checks below fail on their own if no
                // frames arrived.
                Espera(() => Quadros(banca.Dispositivos[1]) >= 12 && Quadros(banca.Dispositivos[0]) >= 12, 4000);
                Thread.Sleep(700);

                var fita = Hist(banca.Dispositivos[1]);     // peca com cor propria: vermelho
                var memHist = Hist(banca.Dispositivos[0]);  // peca sem cor propria: a cor geral do efeito

                // What counts as red for LED i: Varredura only scales the colour, so green and
                // blue must stay 0; Agua may lighten, so red must only be the largest channel;
                // Onda moves the hue, so it must lie within 0.18 of 0 with high saturation and
                // more than half brightness.
                Func<byte[], int, bool> ledVermelho = (f, i) =>
                {
                    var t = new byte[] { f[3 * i], f[3 * i + 1], f[3 * i + 2] };
                    if (efeito == "Varredura") return t[1] == 0 && t[2] == 0 && t[0] > 0;
                    if (efeito == "Agua") return t[0] >= t[1] && t[0] >= t[2] && t[0] > 0;
                    double m, mm, bb; EfeitosProprios.ParaMatiz(t, out m, out mm, out bb);
                    return bb > 0.5 && mm > 0.9 && DistMatiz(m, 0) <= 0.18;
                };
                // The same tests for the general cyan: red must be 0 for Varredura, the smallest
                // channel for Agua, and for Onda the hue must lie within 0.19 of 0.5.
                Func<byte[], int, bool> ledCiano = (f, i) =>
                {
                    var t = new byte[] { f[3 * i], f[3 * i + 1], f[3 * i + 2] };
                    if (efeito == "Varredura") return t[0] == 0 && t[1] > 0 && t[2] > 0;
                    if (efeito == "Agua") return t[2] >= t[0] && t[1] >= t[0] && t[2] > 0;
                    double m, mm, bb; EfeitosProprios.ParaMatiz(t, out m, out mm, out bb);
                    return bb > 0.5 && mm > 0.9 && DistMatiz(m, 0.5) <= 0.19;
                };
                // An empty history fails the check, so a device that got no frames cannot pass by
                // default.
                bool corPropria = fita.Count > 0 && fita.All(f =>
                {
                    for (int i = 0; i < banca.Dispositivos[1].Leds; i++) if (!ledVermelho(f, i)) return false;
                    return true;
                });
                bool corGeral = memHist.Count > 0 && memHist.All(f =>
                {
                    for (int i = 0; i < banca.Dispositivos[0].Leds; i++) if (!ledCiano(f, i)) return false;
                    return true;
                });
                ok(corPropria, "[cor por peca] " + efeito + ": a fita com cor propria vermelha fica no vermelho em todos os quadros (" + fita.Count + " quadros)");
                ok(corGeral, "[cor por peca] " + efeito + ": a memoria, sem cor propria, fica na cor geral ciano em todos os quadros (" + memHist.Count + " quadros)");

                ctrl.Aplicar(new LuzesConfig { Modo = "Original", VarreduraFeita = true });
                ctrl.Dispose();
            }

            // VELOCIDADE escolhida: 1 muito lento, 50 no meio e 100 muito rapido, nos 3 efeitos
            foreach (int vel in new[] { 1, 50, 100 })
                foreach (string efeito in Tres)
                {
                    // Speeds 1, 50 and 100 are each run with all three effects on a fresh bench.
                    Banca banca = PcSemChip();
                    var ctrl = Controle(banca, pasta, "vel-" + vel + efeito, new LuzesConfig { Modo = "Fixa", Cor = "#8300FF", VarreduraFeita = true });
                    ctrl.Aplicar(new LuzesConfig { Modo = efeito, Cor = "#8300FF", VelocidadeFina = vel, VarreduraFeita = true });
                    Thread.Sleep(1200);
                    Disp mem = banca.Dispositivos[0];
                    // After 1.2 s mem must have at least 8 and under 120 frames, each with 3 bytes
                    // per LED; how fast the animation moves is not measured.
                    int n = Quadros(mem);
                    bool validos = Hist(mem).All(f => f.Length == 3 * mem.Leds);
                    ok(n >= 8 && n < 120 && validos, "[velocidade " + vel + "] " + efeito + ": " + n + " quadros em 1,2 s (teto 60/s), todos validos");
                    ctrl.Aplicar(new LuzesConfig { Modo = "Original", VarreduraFeita = true });
                    ctrl.Dispose();
                }

            // PECA QUE FALHA: o motor desiste dela e nao insiste
            {
                Banca banca = PcSemChip();
                // With 3, the fita accepts three frames and refuses every later one.
                banca.Dispositivos[1].FalharPintarAPartirDoQuadro = 3;   // a fita obedece por 3 quadros e depois nunca mais
                var ctrl = Controle(banca, pasta, "falha", new LuzesConfig { Modo = "Fixa", Cor = "#00E5FF", VarreduraFeita = true });
                ctrl.Aplicar(new LuzesConfig { Modo = "Varredura", Cor = "#00E5FF", VarreduraFeita = true });
                Thread.Sleep(2500);
                // Quadros counts refused attempts too; the check allows up to 9.
                int tent = Quadros(banca.Dispositivos[1]);
                ok(tent <= 9, "[peca que falha] o motor desistiu da fita depois de " + tent + " tentativas (o limite e " + 8 + "), em vez de insistir");
                ok(Quadros(banca.Dispositivos[0]) >= 20 && Quadros(banca.Dispositivos[3]) >= 20, "[peca que falha] memoria e placa USB continuam animando (" + Quadros(banca.Dispositivos[0]) + "/" + Quadros(banca.Dispositivos[3]) + ")");
                // AvisoDoEfeito must name the device and contain "parou de responder".
                ok(ctrl.AvisoDoEfeito.Contains("fita") && ctrl.AvisoDoEfeito.Contains("parou de responder"), "[peca que falha] o cliente recebe o recado: " + ctrl.AvisoDoEfeito);
                banca.Dispositivos[1].FalharPintarAPartirDoQuadro = -1;
                ctrl.Aplicar(new LuzesConfig { Modo = "Original", VarreduraFeita = true });
                ok(banca.Dispositivos.All(d => d.Modo == "de-fabrica" && Igual(d.Cores, d.CoresDeFabrica)), "[peca que falha] 'Como veio' devolve todas, inclusive a que falhou");
                ctrl.Dispose();
            }

            // PECA LENTA: 40 ms por escrita em cada peca; voltar ao original continua rapido
            {
                Banca banca = PcSemChip();
                // Each PintarFaixas call on these devices sleeps 40 ms before taking the lock.
                foreach (Disp d in banca.Dispositivos) d.AtrasoMs = 40;
                var ctrl = Controle(banca, pasta, "lenta", new LuzesConfig { Modo = "Fixa", Cor = "#FF00C8", VarreduraFeita = true });
                ctrl.Aplicar(new LuzesConfig { Modo = "Agua", Cor = "#FF00C8", VarreduraFeita = true });
                Thread.Sleep(2000);
                // Only the switch back to "Original" is timed, after 2 s of Agua; it must finish
                // under 3.5 s.
                var cro = Stopwatch.StartNew();
                ctrl.Aplicar(new LuzesConfig { Modo = "Original", VarreduraFeita = true });
                ok(cro.ElapsedMilliseconds < 3500, "[peca lenta] 4 pecas de 40 ms por escrita: voltar ao original levou " + cro.ElapsedMilliseconds + " ms (limite 3500)");
                ok(banca.Dispositivos.All(d => d.Modo == "de-fabrica" && Igual(d.Cores, d.CoresDeFabrica)), "[peca lenta] e devolveu tudo como era");
                ctrl.Dispose();
            }

            // PECAS VAZIAS: a fita com 0 LED ligado nunca e pintada; a memoria de 10 contada com 4
            // so anima os 4 primeiros e os outros 6 ficam na cor fixa de antes
            {
                Banca banca = PcSemChip();
                var cfg = new LuzesConfig { Modo = "Fixa", Cor = "#00E5FF", VarreduraFeita = true };
                // LedsDaPeca is set in the starting config and repeated in the effect config, so
                // the reduced counts hold from the start.
                cfg.LedsDaPeca["fita#0"] = 0;      // fita sem LED ligado: nunca pintada
                cfg.LedsDaPeca["mem#0"] = 4;       // memoria de 10 so com 4
                ControleLuzes ctrl = Controle(banca, pasta, "vazias", cfg);
                var cfg2 = new LuzesConfig { Modo = "Onda", Cor = "#00E5FF", VarreduraFeita = true };
                cfg2.LedsDaPeca["fita#0"] = 0;
                cfg2.LedsDaPeca["mem#0"] = 4;
                ctrl.Aplicar(cfg2);
                Thread.Sleep(1200);
                ok(Quadros(banca.Dispositivos[1]) == 0
                   && Quadros(banca.Dispositivos[0]) >= 8, "[pecas vazias] a fita sem LED ligado nao recebe quadro e a memoria anima (" + Quadros(banca.Dispositivos[1]) + "/" + Quadros(banca.Dispositivos[0]) + ")");
                List<byte[]> histMem = Hist(banca.Dispositivos[0]);
                // LEDs 4 to 9 of mem must hold in every frame the cyan the starting Fixa wrote:
                // red 0 and green and blue equal to CorBase.
                bool metadeQuieta = histMem.Count > 0 && histMem.All(f =>
                {
                    for (int i = 4; i < 10; i++)
                        if (f[3 * i] != 0 || f[3 * i + 1] != CorBase[1] || f[3 * i + 2] != CorBase[2]) return false;
                    return true;
                });
                // Distinct values of LED 0 alone show the counted part animates.
                bool metadeAnima = histMem.Select(f => f[0] + "," + f[1] + "," + f[2]).Distinct().Count() >= 4;
                ok(metadeQuieta && metadeAnima, "[pecas vazias] a memoria contada com 4 LEDs: so os 4 primeiros animam e os outros 6 ficam como estavam (" + histMem.Count + " quadros)");
                ctrl.Aplicar(new LuzesConfig { Modo = "Original", VarreduraFeita = true });
                ctrl.Dispose();
            }

            // CONCORRENCIA: 12 threads mudando o controle o tempo inteiro, com PC comum e com o chip
            foreach (string pc in new[] { "sem chip", "com chip" })
            {
                // Twelve threads run for 8 s, each choosing one of four actions per loop: an app
                // effect with random colour and speed, any mode, Ciclo or Mudou. Operations and
                // exceptions are counted with Interlocked, and the threads are background so a
                // hung one would not keep the process alive.
                Banca banca = pc == "sem chip" ? PcSemChip() : PcComChip(true);
                ControleLuzes c = Controle(banca, pasta, "conc-" + pc.Replace(' ', '-'),
                                           new LuzesConfig { Modo = "Fixa", Cor = "#00E5FF", VarreduraFeita = true });
                int t0 = Process.GetCurrentProcess().Threads.Count;
                int exc = 0;
                long ops = 0;
                DateTime fim = DateTime.UtcNow.AddSeconds(8);
                var ts = new List<Thread>();
                for (int t = 0; t < 12; t++)
                {
                    // Copy of t so each thread's lambda sees its own seed, 1000 to 1011, and not
                    // the shared loop variable.
                    int semente = t;
                    var th = new Thread(() =>
                    {
                        var r = new Random(1000 + semente);
                        // All threads share the same deadline fim.
                        while (DateTime.UtcNow < fim)
                        {
                            try
                            {
                                int tipo = r.Next(4);
                                if (tipo == 0) c.Aplicar(new LuzesConfig { Modo = Tres[r.Next(3)],
                                                                           Cor = "#" + r.Next(0x1000000).ToString("X6"),
                                                                           VelocidadeFina = 1 + r.Next(100), VarreduraFeita = true });
                                if (tipo == 1) c.Aplicar(new LuzesConfig { Modo = LuzesConfig.Modos[r.Next(LuzesConfig.Modos.Length)],
                                                                           Cor = "#" + r.Next(0x1000000).ToString("X6"), VarreduraFeita = true });
                                if (tipo == 2) c.Ciclo();
                                if (tipo == 3) c.Mudou();
                                // Counted only when the action returned without an exception.
                                Interlocked.Increment(ref ops);
                            }
                            catch { Interlocked.Increment(ref exc); }
                            Thread.Sleep(r.Next(0, 6));
                        }
                    }) { IsBackground = true };
                    ts.Add(th);
                    th.Start();
                }
                bool tudoParou = true;
                // Up to 60 s per thread; &= keeps false once any thread misses its limit.
                foreach (Thread th in ts) tudoParou &= th.Join(60000);
                ok(tudoParou, "[concorrencia " + pc + "] 12 threads terminaram em ate 60 s (sem travar): " + ops + " operacoes");
                ok(exc == 0, "[concorrencia " + pc + "] nenhuma excecao escapou (" + exc + ")");
                ok(banca.TotalNoChip == 0, "[concorrencia " + pc + "] nenhuma peca presa ao chip recebeu quadro, mesmo com 12 threads brigando (" + banca.TotalNoChip + ")");

                // Waits before and after "Original" so work under way settles, then checks the
                // total stays unchanged for 400 ms.
                Thread.Sleep(600);
                c.Aplicar(new LuzesConfig { Modo = "Original", VarreduraFeita = true });
                Thread.Sleep(600);
                int total = banca.TotalQuadros;
                Thread.Sleep(400);
                ok(banca.TotalQuadros == total && banca.Dispositivos.All(d => d.Modo == "de-fabrica" && Igual(d.Cores, d.CoresDeFabrica)), "[concorrencia " + pc + "] depois da briga, 'Como veio' devolve tudo exatamente como era e o motor parou");
                c.Dispose();

                Thread.Sleep(500);
                // Read 0.5 s after Dispose; the margin here is 20 threads.
                int t1 = Process.GetCurrentProcess().Threads.Count;
                ok(t1 <= t0 + 20, "[concorrencia " + pc + "] sem vazamento de thread do motor: " + t0 + " antes, " + t1 + " depois (o pool de trabalho cresce um pouco; um vazamento seria de centenas)");
            }

            // SOAK (20 s, PC grande 300+120+60 LEDs): o ritmo de quadros fica estavel do comeco ao fim
            {
                Banca banca = PcGrande();
                var ctrl = Controle(banca, pasta, "soak", new LuzesConfig { Modo = "Fixa", Cor = "#00E5FF", VarreduraFeita = true });
                // Varredura at fine speed 60 on the large bench, left running for 20 s.
                ctrl.Aplicar(new LuzesConfig { Modo = "Varredura", Cor = "#00E5FF", VelocidadeFina = 60, VarreduraFeita = true });
                Thread.Sleep(20000);      // soak de verdade, em tempo real
                Disp mem = banca.Dispositivos[0];
                List<long> horas;
                // Frame times are copied under the lock, then frames per second are counted in a 5
                // s window starting 1 s after the first frame and in one ending 1 s before the
                // last, e.g. 300 frames in 5000 ms gives 60.
                lock (mem) horas = mem.Horas.ToList();
                long primeiro = horas.First(), ultimo = horas.Last();
                Func<long, long, double> qps = (de, ate) => horas.Count(h => h >= de && h < ate) / ((ate - de) / 1000.0);
                double inicio = qps(primeiro + 1000, primeiro + 6000), fim = qps(ultimo - 6000, ultimo - 1000);
                // Both rates must be at least 15 and the last within 0.7 to 1.4 times the first.
                ok(inicio >= 15 && fim >= 15 && fim / inicio > 0.7 && fim / inicio < 1.4, "[soak 20 s, PC grande] ritmo da primeira fase " + inicio.ToString("0.0") + "/s e da ultima " + fim.ToString("0.0") + "/s: estavel");
                // The 4000-entry cap on Historico must have held through the soak.
                ok(banca.TotalNoChip == 0 && banca.Dispositivos.All(d => Hist(d).Count <= 4000), "[soak 20 s, PC grande] nada preso ao chip recebeu quadro e o historico nao estourou");
                ctrl.Aplicar(new LuzesConfig { Modo = "Original", VarreduraFeita = true });
                ok(banca.Dispositivos.All(d => d.Modo == "de-fabrica" && Igual(d.Cores, d.CoresDeFabrica)), "[soak 20 s, PC grande] devolve tudo como era");
                ctrl.Dispose();
            }
        }
        #endregion

        #region rodar

        /// <summary>
        /// Runs the four stages and returns the number of failed checks, or 1 without running
        /// anything when MAGO_PASTA_DADOS is empty or unset. Work happens in a fresh temp folder
        /// that is removed at the end, even after an exception.
        /// </summary>
        public static int Rodar(string relatorio)
        {
            var sb = new StringBuilder();
            int falhas = 0, total = 0;
            // Rewrites the whole report, UTF-8 with a byte order mark, after every line, so the
            // file shows progress up to the point where a run stops.
            Action<string> L = t => { sb.AppendLine(t); File.WriteAllText(relatorio, sb.ToString(), new UTF8Encoding(true)); };
            // Each check adds to total, adds to falhas when false, and writes a line starting with
            // "ok" or "FALHA".
            Action<bool, string> ok = (c, t) => { total++; if (!c) falhas++; L((c ? "ok     " : "FALHA  ") + t); };

            string dados = Environment.GetEnvironmentVariable("MAGO_PASTA_DADOS");
            if (string.IsNullOrWhiteSpace(dados))
            {
                // The report then holds only this line and the return value is 1.
                File.WriteAllText(relatorio, "ABORTADO: exige MAGO_PASTA_DADOS separado do aplicativo real.");
                return 1;
            }

            // A GUID suffix gives each run its own folder.
            string pasta = Path.Combine(Path.GetTempPath(), "mago-animacoes-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(pasta);
            try
            {
                // An exception escaping a stage is recorded as one failed check and skips the
                // stages after it.
                Leve(L, ok);
                Medio(pasta, L, ok);
                Pesado(pasta, L, ok);
                Extremo(pasta, L, ok);
            }
            catch (Exception e) { ok(false, "EXCECAO no teste: " + e); }
            finally { try { Directory.Delete(pasta, true); } catch { } }

            // The summary line is written after cleanup, so it is always the last line of the
            // report.
            L("RESULTADO: " + (total - falhas) + "/" + total + " ok, " + falhas + " falhas");
            return falhas;
        }
        #endregion
    }
}
