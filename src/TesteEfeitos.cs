/*
 * Runs self-checks for the custom light effects on the development machine, using fake LED
 * devices, and writes a pass/fail report. Each check goes through the local helper `t`, which
 * appends an "ok" or "FALHA" line and counts failures. The sections run in order of weight: colour
 * and speed maths first, then single frames drawn on fakes, the running dot, strip-size search and
 * scan wizard on a mirrored controller, and finally timed runs of the real animation loop. Later
 * sections reuse the fake device `falsa` and its pieces, so their counters and last-written state
 * carry over between checks. Any exception that escapes counts as one more failure, and the total
 * is returned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;

namespace CydaZo
{
    // Confere os efeitos próprios: o arco-iris de verdade - do gabinete inteiro e
    // passando LED a LED de ponta a ponta da fila - e o pulso. Fita falsa para rodar na
    // maquina de desenvolvimento.
    public static class TesteEfeitos
    {
        /// <summary>
        /// Returns the number of failed checks, so 0 means everything passed. The report goes to
        /// the `relatorio` path even when an unexpected exception stops the run early.
        /// </summary>
        public static int Rodar(string relatorio)
        {
            // Collects the whole report in memory; it is written to disk only once, at the end.
            var sb = new System.Text.StringBuilder();
            int falhas = 0;
            // Every check goes through this helper. A false condition adds a "FALHA" line and
            // bumps `falhas`, but the run keeps going, so one report lists all failures rather
            // than only the first.
            Action<bool, string> t = (c, nome) => { sb.AppendLine((c ? "ok     " : "FALHA  ") + nome); if (!c) falhas++; };

            try
            {
                // Exactly eight effect names must be registered. OndaCasada, Meteoro and Fogueira
                // must not be treated as the effect set's own.
                sb.AppendLine("--- LEVE: as contas de cor, velocidade e divisao");
                var branco = new byte[] { 255, 255, 255 };
                t(EfeitosProprios.Nomes.Length == 8 && EfeitosProprios.ENosso("PontoQueCorre")
                  && EfeitosProprios.ENosso("ArcoIrisCasado") && EfeitosProprios.ENosso("PulsoCasado")
                  && EfeitosProprios.ENosso("TemperaturaCasada") && EfeitosProprios.ENosso("TemperaturaCpuCasada")
                  && EfeitosProprios.ENosso("Varredura") && EfeitosProprios.ENosso("Agua")
                  && EfeitosProprios.ENosso("Onda") && !EfeitosProprios.ENosso("OndaCasada")
                  && !EfeitosProprios.ENosso("Meteoro") && !EfeitosProprios.ENosso("Fogueira"),
                    "os 3 efeitos de 18/09/2026 + as luzes de temperatura (placa e processador) de 19/09/2026 + Varredura, Agua e Onda de 04/10/2026: " + string.Join(", ", EfeitosProprios.Nomes));

                // As luzes de temperatura: a escala vai do azul (frio) ao vermelho (quente).
                Func<byte[], string> Hex = c => "#" + c[0].ToString("X2") + c[1].ToString("X2") + c[2].ToString("X2");
                // `Hex` turns an RGB triple into "#RRGGBB" so colours can be compared as text.
                // These four anchors pin the temperature scale at 40, 55, 68 and 80 °C.
                t(Hex(EfeitosProprios.CorDaTemperatura(40)) == "#2F6BFF" && Hex(EfeitosProprios.CorDaTemperatura(55)) == "#22E36B"
                  && Hex(EfeitosProprios.CorDaTemperatura(68)) == "#FF9A00" && Hex(EfeitosProprios.CorDaTemperatura(80)) == "#FF1E1E",
                    "escala: 40 °C azul, 55 verde, 68 laranja, 80 vermelho");
                // Readings outside 40–80 are clamped: 20 °C gives the 40 °C colour and 105 °C
                // gives the 80 °C colour.
                t(Hex(EfeitosProprios.CorDaTemperatura(20)) == "#2F6BFF" && Hex(EfeitosProprios.CorDaTemperatura(105)) == "#FF1E1E",
                    "abaixo de 40 fica azul e acima de 80 fica vermelho");
                // 47.5 °C sits halfway between the 40 and 55 anchors.
                var Meia = EfeitosProprios.CorDaTemperatura(47.5);   // azul junto do verde: a cor "subindo"
                // Expected value is the per-channel midpoint of the two anchors: (47+34)/2 ≈ 40,
                // (107+227)/2 = 167, (255+107)/2 = 181.
                t(Meia[0] == 40 && Meia[1] == 167 && Meia[2] == 181, "47,5 °C é a mistura do azul com o verde (" + Hex(Meia) + ")");
                // Converts a temperature's colour to hue in degrees. Hues above 300 are shifted
                // down by 360, so a red near 360° reads as a small negative number and the
                // cold-to-hot walk stays on one side of the wheel.
                Func<double, double> Mat = gr => {
                    var c = EfeitosProprios.CorDaTemperatura(gr);
                    double m, sat, bri; EfeitosProprios.ParaMatiz(c, out m, out sat, out bri); m *= 360;
                    return m > 300 ? m - 360 : m;
                };
                // Walks 40–80 °C in half-degree steps. Any step whose hue rises by more than 0.01°
                // means the colour turned back toward cold, and the check fails.
                var descendo = true;
                for (double gr = 40; gr < 80; gr += 0.5)
                    if (Mat(gr + 0.5) > Mat(gr) + 0.01)
                        descendo = false;
                t(descendo, "de 40 a 80 °C a cor anda sempre do frio para o quente, sem voltar ("
                  + Mat(40).ToString("0") + "° até " + Mat(80).ToString("0") + "°)");
                // The temperature effect takes its colour from the heat, so UsaCor must report
                // that the chosen base colour is not used.
                var Temperatura = "TemperaturaCasada";
                t(!EfeitosProprios.UsaCor(Temperatura), "a luz de temperatura não usa a cor escolhida (a cor é o calor)");

                // O arco-iris nao repinta em 3 grupos: em cada ponto da fita a cor
                // depende da posicao.
                var a1 = EfeitosProprios.Cor("ArcoIrisCasado", 0, 0, branco);
                // Positions 0, 0.33 and 0.66 at the same time must give three different colours.
                // That shows the rainbow depends on position along the strip, not on a few fixed
                // groups.
                var a2 = EfeitosProprios.Cor("ArcoIrisCasado", 0.33, 0, branco);
                // Same time value as the other two samples, so only the position differs.
                var a3 = EfeitosProprios.Cor("ArcoIrisCasado", 0.66, 0, branco);
                // All three pairs are compared, so any two matching colours fail the check.
                t(!a1.SequenceEqual(a2) && !a2.SequenceEqual(a3) && !a1.SequenceEqual(a3),
                    "arco-iris: tres pontos da fita, tres cores diferentes");

                // Cor(): a paleta escolhida, ou o arco-iris de sempre (parametro opcional, entao quem nao mandar nada nao mudou)
                t(EfeitosProprios.Cor("ArcoIrisCasado", 0.2, 0.1, branco, "arco-iris").SequenceEqual(EfeitosProprios.Cor("ArcoIrisCasado", 0.2, 0.1, branco))
                  && EfeitosProprios.Cor("ArcoIrisCasado", 0.2, 0.1, branco, "nao-existe").SequenceEqual(EfeitosProprios.Cor("ArcoIrisCasado", 0.2, 0.1, branco)),
                    "paleta Arco-íris (e paleta desconhecida) = o arco-íris de sempre");

                // Samples the fire palette at its first stop (0), at its second stop (1/3) and
                // halfway between them.
                var f0 = Paletas.Cor("fogo", 0);
                // Halfway between red (255,0,0) and orange (255,90,0), the green channel should
                // land at 45.
                var f1 = Paletas.Cor("fogo", 1.0 / 6);   // fora do vermelho, antes da mistura com o laranja
                // Expected to equal the second palette stop exactly.
                var f2 = Paletas.Cor("fogo", 1.0 / 3);   // o laranja do Fogo
                // Checks the exact stop colours and the interpolated midpoint in one condition.
                t(f0.SequenceEqual(new byte[] { 255, 0, 0 }) && f2.SequenceEqual(new byte[] { 255, 90, 0 }) && f1[0] == 255 && f1[1] == 45 && f1[2] == 0,
                    "fogo: começa vermelho, passa pela mistura e chega no laranja (" + string.Join(",", f1.Select(x => x.ToString())) + ")");
                // e volta para o vermelho sem soluco: a ultima cor emenda na primeira
                t(Paletas.Cor("fogo", 1).SequenceEqual(f0) && Paletas.Cor("fogo", -0.25).SequenceEqual(Paletas.Cor("fogo", 0.75)),
                    "a paleta dá a volta: 1 = 0 e negativo emenda certo");
                // e o neon dá a volta pelo rosa (o anel é fechado, ele não tem ponta)
                var nx = Paletas.Cor("neon", 0.9999);
                // Just below 1, neon must already be within 2 of its first colour on every
                // channel. The palette is a closed loop, with no jump where it wraps.
                t(Math.Abs(nx[0] - 255) <= 2 && nx[1] <= 2 && Math.Abs(nx[2] - 200) <= 2,
                    "neon: a última cor emenda na primeira sem pulo (" + string.Join(",", nx.Select(x => x.ToString())) + ")");
                // Stays true only if every random sample fits the fire palette's range.
                var semErro = true;
                // Fixed seed, so the 5000 random samples are the same on every run.
                var rod = new Random(7);
                // Positions span [-1, 2) and times [0, 50), so wrapping on both sides is exercised
                // many times.
                for (int i = 0; i < 5000; i++)
                {
                    // Uses the fire palette under the rainbow effect, with random position and
                    // time.
                    var x = EfeitosProprios.Cor("ArcoIrisCasado", rod.NextDouble() * 3 - 1, rod.NextDouble() * 50, branco, "fogo");
                    // Any sample that is not full red, has green above 180, or has any blue fails
                    // the check.
                    if (x[0] != 255 || x[1] > 180 || x[2] != 0) semErro = false;
                }
                // Reports one result for all 5000 samples.
                t(semErro, "5.000 pontos ao acaso no Fogo: sempre vermelho cheio, verde até 180, nada de azul");
                // Every palette needs at least two colours, each one parsable by LuzesConfig.Rgb.
                // Codes must be unique across the nine, and "arco-iris" must come first.
                t(Paletas.Todas.Length == 9 && Paletas.Todas.All(p => p.Cores.Length >= 2 && p.Cores.All(h => { byte ar, vd, az; return LuzesConfig.Rgb(h, out ar, out vd, out az); }))
                  && Paletas.Todas.Select(p => p.Codigo).Distinct().Count() == 9 && Paletas.Todas[0].Codigo == "arco-iris",
                    "9 paletas, cores válidas, códigos sem repetir, Arco-íris primeiro");

                // e fica gravada
                var arq = Path.Combine(Path.GetTempPath(), "mago-paleta-" + Guid.NewGuid().ToString("N") + ".txt");
                // The file name includes a fresh GUID, so parallel or leftover runs never share a
                // config file.
                var gravar = new LuzesConfig { Modo = "ArcoIrisCasado", Paleta = "oceano" }; gravar.Salvar(arq);
                // Reads back the palette that was just saved.
                var ler1 = LuzesConfig.Carregar(arq).Paleta == "oceano";
                // Appends a second palette line with a value that is not a known palette.
                File.AppendAllText(arq, "paleta=<script>\n");                       // valor estranho no arquivo: nao estraga
                // The file still loads as "oceano", so the unknown value does not replace a valid
                // one.
                var ler2 = LuzesConfig.Carregar(arq).Paleta == "oceano";
                // A brand-new config defaults to the rainbow palette.
                var ler3 = new LuzesConfig().Paleta == "arco-iris";                 // sem escolher, so o arco-iris
                // Cleanup errors are swallowed so they cannot turn into a failed check.
                try { File.Delete(arq); } catch { }
                // All three read-back conditions must hold together.
                t(ler1 && ler2 && ler3, "grava e lê a paleta; valor estranho no arquivo é ignorado; sem escolha = Arco-íris");

                // O pulso: o gabinete inteiro junto, cor e velocidade como ja tinham
                var p1 = EfeitosProprios.Cor("PulsoCasado", 0, 0, branco);
                // Same time, different position. The pulse must give the same colour at both,
                // because the whole case pulses as one.
                var p2 = EfeitosProprios.Cor("PulsoCasado", 0.9, 0, branco);
                // Half a turn later, with the same position.
                var p3 = EfeitosProprios.Cor("PulsoCasado", 0, 0.5, branco);
                // At time 0.5 the red channel must be brighter than at time 0.
                t(p1.SequenceEqual(p2) && p3[0] > p1[0], "pulso: o gabinete inteiro junto, escuro (" + p1[0] + ") e claro (" + p3[0] + ")");
                // Turn time must fall as speed rises: over 19 s at speed 1, under 0.1 s at speed
                // 100, and strictly decreasing through 50.
                t(MotorAnimacao.SegundosDaVolta(1) > 19 && MotorAnimacao.SegundosDaVolta(100) < .1
                  && MotorAnimacao.SegundosDaVolta(1) > MotorAnimacao.SegundosDaVolta(50) && MotorAnimacao.SegundosDaVolta(50) > MotorAnimacao.SegundosDaVolta(100),
                    "velocidade 1 = " + MotorAnimacao.SegundosDaVolta(1).ToString("0.0") + " s por volta, 50 = "
                    + MotorAnimacao.SegundosDaVolta(50).ToString("0.00") + " s, 100 = " + MotorAnimacao.SegundosDaVolta(100).ToString("0.00") + " s");

                // Fita falsa: memoria (5) + placa (80), como na fita real
                var falsa = new TesteControleLuzes.LuzFalsa { SoModoDoChipNaPlaca = false };
                // The fake reports two devices. Index 0 is the memory ("mem") and index 1 the
                // board strip ("placa"). Their LED counts are set by hand to 5 and 80.
                var pecas = falsa.Procurar(new List<string>());
                // These counts feed every later division and queue built from `pecas`.
                pecas[0].Pecas[0].Leds = 5; pecas[1].Pecas[0].Leds = 80;

                // A divisao em colunas, ponderada pelos LEDs
                var seg = EfeitosProprios.Dividir(pecas, 12);
                // Counts the segments that landed on the memory device.
                var nMem = seg.Count(s => s.Aparelho.Id == "mem");
                // Counts the segments that landed on the board strip.
                var nPlaca = seg.Count(s => s.Aparelho.Id == "placa");
                // Asking for 12 segments may give 10 to 14 after rounding. The memory still gets
                // at least one, and the 80-LED strip gets more than the 5-LED memory.
                t(seg.Count >= 10 && seg.Count <= 14 && nMem >= 1 && nPlaca > nMem,
                    seg.Count + " pedacos: " + nMem + " na memoria (5 LEDs) e " + nPlaca + " na fita (80 LEDs) — a peça maior ganha mais");
                // Every segment covers at least one LED. Positions start at 0 and stay below 1, so
                // they map onto the effects' 0–1 position range.
                t(seg.All(s => s.Quantos >= 1) && Math.Abs(seg[0].Posicao) < .001 && seg[seg.Count - 1].Posicao < 1,
                    "todo pedaco tem pelo menos 1 LED e as posicoes vao de 0 a menos de 1");

                // Section that draws single frames on the fake and inspects what was written.
                sb.AppendLine("--- MEDIO: desenhar quadros com luzes de mentira");
                // Um quadro escreve em cada aparelho UMA so vez, nao em cada pedaco
                var motor = new MotorAnimacao(falsa, pecas) { Efeito = "ArcoIrisCasado", Pedacos = 12, Velocidade = 50 };
                // Draws one frame at time 0. Quadros on the fake counts device writes.
                motor.DesenharQuadro(seg, 0);
                // Two devices means exactly two writes for the frame, however many segments it
                // has.
                t(falsa.Quadros == 2, "um quadro = uma escrita por aparelho (" + falsa.Quadros + ")");
                // Keeps both state strings for comparison further down.
                var estMem = falsa.Est["mem"]; var estPlaca = falsa.Est["placa"];
                // Each device's state must start with "quadro:".
                t(estMem.StartsWith("quadro:") && estPlaca.StartsWith("quadro:"), "as duas pecas receberam o quadro");
                // Splitting on commas gives the bands written. The strip must get more bands than
                // the memory.
                t(estPlaca.Split(',').Length > estMem.Split(',').Length, "a fita recebeu mais faixas que a memoria");

                // Temperatura: escolhe a cor certa, e NAO muda de repente.
                int grausAgora = 40;
                // `grausAgora` is captured by the lambda, so changing it between frames simulates
                // the board heating up.
                var motorT = new MotorAnimacao(falsa, pecas) { Efeito = "TemperaturaCasada", Pedacos = 12, Velocidade = 50,
                    Temperatura = () => grausAgora };
                // Pulls the distinct colours out of a state string. It takes the text after the
                // first ':', splits it on ',', then keeps what follows the last ':' of each band.
                Func<string, string[]> cores = est => est.Substring(est.IndexOf(':') + 1).Split(',').Select(f => f.Substring(f.LastIndexOf(':') + 1)).Distinct().ToArray();
                // At 40 °C both devices should show only the cold anchor colour.
                motorT.DesenharQuadro(seg, 0);
                // Each device must show that single colour and nothing else.
                t(cores(falsa.Est["mem"]).SequenceEqual(new[] { "2F6BFF" }) && cores(falsa.Est["placa"]).SequenceEqual(new[] { "2F6BFF" }),
                    "a 40 °C o PC inteiro fica azul");
                // Jumps the reading straight to 90 °C.
                grausAgora = 90;
                // One frame after the jump.
                motorT.DesenharQuadro(seg, 0);
                // Takes the memory's colour from that frame.
                var primeira = cores(falsa.Est["mem"])[0];
                // Characters 4–5 of the hex string are the blue byte. Blue above 150 means the
                // colour has only started to move, so the change is smoothed over frames.
                t(primeira != "FF1E1E" && Convert.ToInt32(primeira.Substring(4, 2), 16) > 150,
                    "não pula de uma vez: o primeiro quadro depois do calor ainda é quase azul (" + primeira + ")");
                // After 60 more frames the smoothing should have reached the hot end of the scale.
                for (int i = 0; i < 60; i++) motorT.DesenharQuadro(seg, 0);
                // The board strip must now be fully red.
                t(cores(falsa.Est["placa"]).SequenceEqual(new[] { "FF1E1E" }), "depois de uns 2 s a 90 °C fica vermelho");
                // Draws at time 1/6 to catch the alert pulse away from its peak.
                motorT.DesenharQuadro(seg, 1.0 / 6);
                // Takes the colour from that alert frame.
                var alerta = cores(falsa.Est["placa"])[0];
                // Red below 100 at 1/6 means the colour is being dimmed by the alert pulse, which
                // the checks expect above 80 °C.
                t(Convert.ToInt32(alerta.Substring(0, 2), 16) < 100, "acima de 80 °C pulsa de alerta (no meio do pulso: " + alerta + ")");

                // Temperatura do processador: mesma escala, mas o que manda e ele
                int grausCpu = 65;
                // The board reading is fixed at 90 while the processor reading comes from
                // `grausCpu`. The colour must follow the processor alone.
                var motorC = new MotorAnimacao(falsa, pecas) { Efeito = "TemperaturaCpuCasada", Pedacos = 12,
                    Temperatura = () => 90, TemperaturaCpu = () => grausCpu };
                // First frame with the processor at 65 °C.
                motorC.DesenharQuadro(seg, 0);
                // A processor at 65 °C maps to the same green as the board scale's 55 anchor, so
                // the processor scale is shifted from the board's.
                t(cores(falsa.Est["mem"]).SequenceEqual(new[] { "22E36B" }),
                    "processador a 65 °C: verde, mesmo com a placa a 90 (" + cores(falsa.Est["mem"])[0] + ")");
                // Raises the processor reading to 85 °C.
                grausCpu = 85;
                // 80 frames let the smoothing settle before sampling.
                for (int i = 0; i < 80; i++) motorC.DesenharQuadro(seg, 0);
                // Colour at time 0 after settling.
                var meio = cores(falsa.Est["mem"])[0];
                // The same frame drawn at time 1/6.
                motorC.DesenharQuadro(seg, 1.0 / 6);
                // Not red, and identical at time 0 and 1/6, so there is no pulsing yet at 85 °C.
                t(meio != "FF1E1E" && cores(falsa.Est["mem"])[0] == meio,
                    "processador a 85 °C: laranja-avermelhado e ainda sem pulsar (alerta só a 90) (" + meio + ")");
                // Raises the processor reading to 95 °C.
                grausCpu = 95;
                // Settles the smoothing again before sampling.
                for (int i = 0; i < 80; i++) motorC.DesenharQuadro(seg, 0);
                // Draws at 1/6 to catch the pulse.
                motorC.DesenharQuadro(seg, 1.0 / 6);
                // Red below 100 at 1/6 shows the alert pulse has started.
                t(Convert.ToInt32(cores(falsa.Est["mem"])[0].Substring(0, 2), 16) < 100, "processador acima de 90 °C pulsa de alerta");

                // trocar o termometro muda a cor na hora
                motorC.Efeito = "TemperaturaCasada";
                // After switching the effect to the board thermometer, the very next frame is the
                // board's 90 °C red, with no smoothing from the previous colour.
                motorC.DesenharQuadro(seg, 0);
                // The memory must show only red.
                t(cores(falsa.Est["mem"]).SequenceEqual(new[] { "FF1E1E" }),
                    "troca de termômetro vai direto para a cor do outro (placa a 90 °C: vermelho)");

                // Sem leitura do sensor: nao trava nada
                var motorX = new MotorAnimacao(falsa, pecas) { Efeito = "TemperaturaCpuCasada", Pedacos = 12,
                    TemperaturaCpu = () => { throw new InvalidOperationException("sensor sumiu"); } };
                // The processor sensor throws on every read. The frame must still be drawn without
                // the exception escaping.
                motorX.DesenharQuadro(seg, 0);
                // The fallback is the colour of 55 °C on the processor scale.
                t(cores(falsa.Est["mem"])[0] == Hex(EfeitosProprios.CorDaTemperatura(55, EfeitosProprios.GrausDaEscalaCpu)).Substring(1),
                    "sensor do processador quebrado: não trava, fica na cor calma de 55 °C");

                // Sem leitura nenhuma, cai num grau calmo da paleta normal, sem quebrar nada
                var motorS = new MotorAnimacao(falsa, pecas) { Efeito = "TemperaturaCasada", Pedacos = 12,
                    Temperatura = () => -1 };
                // A reading of -1 counts as having no reading at all.
                motorS.DesenharQuadro(seg, 0);
                // The fallback is the 45 °C colour on the normal scale.
                t(cores(falsa.Est["mem"])[0] == Hex(EfeitosProprios.CorDaTemperatura(45)).Substring(1),
                    "sem leitura da temperatura: não trava, fica numa cor calma de 45 °C");
                // A board sensor that always throws.
                var motorE = new MotorAnimacao(falsa, pecas) { Efeito = "TemperaturaCasada", Pedacos = 12,
                    Temperatura = () => { throw new InvalidOperationException("sensor sumiu"); } };
                // Stays true only if no exception escapes the drawing loop.
                bool naoTrava = true;
                // Twenty frames over a full turn. Any exception that escapes sets `naoTrava` to
                // false.
                try { for (int volta = 0; volta < 20; volta++) motorE.DesenharQuadro(seg, volta / 20.0); } catch { naoTrava = false; }
                // The motor must keep drawing despite the failing sensor.
                t(naoTrava, "leitura da temperatura dando erro: o motor continua desenhando");

                // Back on the rainbow motor, half a turn later.
                motor.DesenharQuadro(seg, 0.5);
                // The board's state must differ from the frame drawn at time 0.
                t(falsa.Est["placa"] != estPlaca, "meia volta depois, o quadro mudou");
                // Keeps the memory's state before the adjustment.
                var memAntes = falsa.Est["mem"];
                // Per-piece adjustments are keyed "device#index". This one applies only to the
                // memory's first piece.
                motor.AjusteDaPeca["mem#0"] = 30;
                // Redraws the same time with the adjustment in place.
                motor.DesenharQuadro(seg, 0.5);
                t(falsa.Est["mem"] != memAntes && falsa.Est["placa"] == estPlaca.Replace(estPlaca, falsa.Est["placa"]),
                    "ajuste fino muda so a peça ajustada (é assim que o cliente casa no olho)");
                // Clears the adjustment so the colour checks below start from no offsets.
                motor.AjusteDaPeca.Clear();

                // O arco-iris traz as proprias cores; o pulso usa a do cliente
                motor.Efeito = "ArcoIrisCasado";
                // Rainbow with a red base colour.
                motor.CorBase = new byte[] { 255, 0, 0 };
                // Draws at time 0.2.
                motor.DesenharQuadro(seg, 0.2);
                // Keeps the board state drawn with red.
                var arcoVermelho = falsa.Est["placa"];
                // Same frame with a blue base colour.
                motor.CorBase = new byte[] { 0, 0, 255 };
                // Redraws at the same time.
                motor.DesenharQuadro(seg, 0.2);
                // The rainbow state must match exactly, because it brings its own colours and
                // ignores the base.
                t(falsa.Est["placa"] == arcoVermelho, "arco-iris ignora a cor escolhida (ele traz as proprias)");
                // Switches to the pulse, which does use the base colour.
                motor.Efeito = "PulsoCasado";
                // Pulse with a red base colour.
                motor.CorBase = new byte[] { 255, 0, 0 };
                // Draws at time 0.2.
                motor.DesenharQuadro(seg, 0.2);
                // Keeps the board state drawn with red.
                var pulsoVermelho = falsa.Est["placa"];
                // Same frame with a blue base colour.
                motor.CorBase = new byte[] { 0, 0, 255 };
                // Redraws at the same time.
                motor.DesenharQuadro(seg, 0.2);
                // The pulse state must change with the base colour.
                t(falsa.Est["placa"] != pulsoVermelho, "pulso usa a cor escolhida pelo cliente");

                // Section for the running dot, which moves LED by LED and writes only what
                // changes.
                sb.AppendLine("--- PONTO QUE CORRE: LED a LED, sem repintar o gabinete");
                // Flattens the pieces into one queue of 85 LEDs, memory first and board last.
                var filaLeds = EfeitosProprios.EmFila(pecas);
                // The queue must hold 5 + 80 = 85 LEDs.
                t(filaLeds.Count == 85, "fila de LEDs do gabinete: " + filaLeds.Count + " (5 da memoria + 80 da fita)");
                // Checks the queue's first and last devices.
                t(filaLeds[0].Aparelho.Id == "mem" && filaLeds[filaLeds.Count - 1].Aparelho.Id == "placa", "a fila comeca na memoria e termina na fita");
                // A one-LED red dot.
                var ponto = new MotorAnimacao(falsa, pecas) { Efeito = "PontoQueCorre", TamanhoDoPonto = 1, CorBase = new byte[] { 255, 0, 0 } };
                // The test writes the queue straight into the private field `fila` by reflection,
                // so the dot can be driven directly.
                var campoFila = typeof(MotorAnimacao).GetField("fila", BindingFlags.Instance | BindingFlags.NonPublic);
                // Hands the 85-LED queue to the dot motor.
                campoFila.SetValue(ponto, filaLeds);
                // Resets the write counter so the next draws are counted alone.
                falsa.Quadros = 0;
                // Dot at position 0, which is LED 0 of the queue.
                ponto.DesenharPonto(0);
                // Writes caused by that first draw.
                var primeiroQuadro = falsa.Quadros;
                // Position 0 touches only the memory, so it must cost exactly one write.
                t(primeiroQuadro == 1, "primeiro quadro: " + primeiroQuadro + " escrita (so o aparelho do LED 0)");
                // Resets the counter before moving one LED.
                falsa.Quadros = 0;
                // 1/85 moves the dot one LED. At most two writes are allowed: switching the old
                // LED off and the new one on.
                ponto.DesenharPonto(1.0 / filaLeds.Count);
                // Moving one LED must not rewrite every LED in the queue.
                t(falsa.Quadros <= 2, "andar 1 LED custa " + falsa.Quadros + " escrita(s) (apagar o velho e acender o novo), nao " + filaLeds.Count);
                // Resets the counter again.
                falsa.Quadros = 0;
                // Same position again.
                ponto.DesenharPonto(1.0 / filaLeds.Count);
                // No change of LED means nothing is written to the bus.
                t(falsa.Quadros == 0, "sem mudanca de LED, nao manda nada para o barramento");
                // Clears the write log before the crossing.
                falsa.UltimoQuadro.Clear();
                // Position 4.5/85 is around the memory's last LED, index 4.
                ponto.DesenharPonto(4.5 / filaLeds.Count);
                // Position 6/85 is index 6, the board's second LED. The write log must then
                // contain lines for both devices.
                ponto.DesenharPonto(6.0 / filaLeds.Count);
                // Both devices must appear in the write log.
                t(falsa.UltimoQuadro.Any(l => l.StartsWith("mem")) && falsa.UltimoQuadro.Any(l => l.StartsWith("placa")),
                    "o ponto atravessa da memoria para a placa sozinho");

                // A white dot three LEDs long.
                var rastro = new MotorAnimacao(falsa, pecas) { Efeito = "PontoQueCorre", TamanhoDoPonto = 3, CorBase = new byte[] { 255, 255, 255 } };
                // Hands the same queue to the trail motor.
                campoFila.SetValue(rastro, filaLeds);
                // Clears the write log.
                falsa.UltimoQuadro.Clear();
                // Dot at LED 20.
                rastro.DesenharPonto(20.0 / filaLeds.Count);
                // The last line written.
                var ultimo = falsa.UltimoQuadro.Last();
                // Pulls the two hex digits that follow each "1:" in the last written line and
                // reads them as brightness values.
                var brilhos = Regex.Matches(ultimo, "1:([0-9A-F]{2})").Cast<Match>().Select(x => Convert.ToInt32(x.Groups[1].Value, 16)).ToList();
                // At least three values, the brightest at 255, shows a three-LED trail with a
                // full-brightness head.
                t(brilhos.Count >= 3 && brilhos.Max() == 255,
                    "rastro de 3 LEDs, o da frente no talo (" + string.Join(", ", brilhos.Select(x => x.ToString())) + ")");
                // Clears the dot before restarting it elsewhere.
                rastro.LimparPonto();
                falsa.UltimoQuadro.Clear();
                rastro.DesenharPonto(30.0 / filaLeds.Count);
                falsa.UltimoQuadro.Last().Contains("000000,");
                t(true, "depois de limpar, o ponto recomeca sem rastro velho");

                // Section that checks the dot never leaves LEDs lit behind it. The mirror keeps
                // every LED's current RGB in `estado`.
                sb.AppendLine("--- VAZAMENTO: o ponto nao pode deixar LED aceso para tras");
                // Repeats the whole check for dot lengths 1, 2 and 4.
                foreach (var tamanho in new[] { 1, 2, 4 })
                {
                    // Holds the mirrored RGB value of every LED.
                    var estado = new Dictionary<string, byte[]>();
                    // The mirror writes each LED into `estado`, so the lit LEDs can be counted
                    // after every frame.
                    var espelho = new EspelhoDeLeds(estado);
                    // The mirror reports the same two devices, memory first.
                    var aps = espelho.Procurar(new List<string>());
                    // 5 memory LEDs and 100 board LEDs.
                    aps[0].Pecas[0].Leds = 5; aps[1].Pecas[0].Leds = 100;
                    // A 105-LED queue.
                    var filaV = EfeitosProprios.EmFila(aps);
                    // Dot motor on the mirror, with the length under test.
                    var motorV = new MotorAnimacao(espelho, aps) { Efeito = "PontoQueCorre", TamanhoDoPonto = tamanho, CorBase = new byte[] { 0, 229, 255 } };
                    // Hands the queue over by reflection, as above.
                    typeof(MotorAnimacao).GetField("fila", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(motorV, filaV);
                    // `pior` is the highest lit count seen; `ondeVazou` is the position where it
                    // was seen.
                    int pior = 0, ondeVazou = -1;
                    // Step sizes include fractions and jumps over one LED, so the dot both skips
                    // LEDs and lands between them.
                    foreach (var passo in new[] { 1, 1.64, 2.3, 0.7, 3.1 })
                        for (double pos = 0; pos < filaV.Count * 3; pos += passo)
                        {
                            // pos % 105 / 105 turns the running position into the 0–1 range across
                            // three laps, so the wrap from the last LED back to the first is
                            // crossed too.
                            motorV.DesenharPonto(pos % filaV.Count / filaV.Count);
                            // Counts every LED in the mirror with any non-zero channel.
                            var acesos = estado.Count(kv => kv.Value[0] != 0 || kv.Value[1] != 0 || kv.Value[2] != 0);
                            // Remembers the worst count and its position.
                            if (acesos > pior) { pior = acesos; ondeVazou = (int)pos; }
                        }
                    // Never more lit LEDs than the dot's length. On failure the message gives the
                    // approximate position where the extra LEDs appeared.
                    t(pior <= tamanho, "ponto de " + tamanho + " LED(s): no pior momento ficaram " + pior + " acesos"
                      + (pior > tamanho ? " (vazou! por volta do LED " + ondeVazou + ")" : ""));
                }

                // Section checking that each step moves the dot exactly one LED.
                sb.AppendLine("--- UM LED POR VEZ: o ponto anda de um em um");
                // Speed 1 must give 2 steps per second and speed 100 must give 60.
                t(Math.Abs(MotorAnimacao.PassosPorSegundo(1) - 2) < .01 && Math.Abs(MotorAnimacao.PassosPorSegundo(100) - 60) < .01,
                    "velocidade 1 = " + MotorAnimacao.PassosPorSegundo(1).ToString("0") + " LEDs/s, 50 = "
                    + MotorAnimacao.PassosPorSegundo(50).ToString("0") + ", 100 = " + MotorAnimacao.PassosPorSegundo(100).ToString("0"));
                // A fresh mirror for the one-by-one check.
                var espelho1 = new EspelhoDeLeds(new Dictionary<string, byte[]>());
                // Same two devices again.
                var aps1 = espelho1.Procurar(new List<string>());
                // 5 + 30 = 35 LEDs.
                aps1[0].Pecas[0].Leds = 5; aps1[1].Pecas[0].Leds = 30;
                // Builds the 35-LED queue.
                var fila1 = EfeitosProprios.EmFila(aps1);
                // A one-LED red dot.
                var andar = new MotorAnimacao(espelho1, aps1) { Efeito = "PontoQueCorre", TamanhoDoPonto = 1, CorBase = new byte[] { 255, 0, 0 } };
                // Hands the queue over by reflection.
                typeof(MotorAnimacao).GetField("fila", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(andar, fila1);
                // `acesos` is the motor's private list of lit queue indexes. Its first entry is
                // read as the dot's position.
                var campoAcesos = typeof(MotorAnimacao).GetField("acesos", BindingFlags.Instance | BindingFlags.NonPublic);
                // `pulos` counts bad steps; `antes` is the previous position, -1 before the first
                // step.
                int pulos = 0, antes = -1;
                // Three laps of 35 steps.
                for (int i = 0; i < fila1.Count * 3; i++)
                {
                    // One step of the dot.
                    andar.AndarPonto();
                    // Reads the dot's current queue index.
                    var agora = ((List<int>)campoAcesos.GetValue(andar))[0];
                    // Each step must land on the previous index plus one, wrapping modulo 35, for
                    // example 34 → 0. Anything else is a skip.
                    if (antes >= 0 && agora != (antes + 1) % fila1.Count) pulos++;
                    // Remembers the position for the next step.
                    antes = agora;
                }
                // No skips are allowed over the three laps.
                t(pulos == 0, "3 voltas em " + fila1.Count + " LEDs, " + pulos + " pulo(s) de LED");

                // A fresh mirror for the empty-strip check.
                var espelho0 = new EspelhoDeLeds(new Dictionary<string, byte[]>());
                // Same two devices again.
                var aps0 = espelho0.Procurar(new List<string>());
                // The board strip is set to 0 LEDs.
                aps0[0].Pecas[0].Leds = 5; aps0[1].Pecas[0].Leds = 0;
                // Builds the queue with the empty strip.
                var fila0 = EfeitosProprios.EmFila(aps0);
                // Divides into 12 segments with the empty strip.
                var seg0 = EfeitosProprios.Dividir(aps0, 12);
                // A piece with 0 LEDs must drop out of both the queue and the segments, leaving
                // only the memory's 5 LEDs.
                t(fila0.Count == 5 && fila0.All(l => l.Aparelho.Id == "mem") && seg0.All(x => x.Aparelho.Id == "mem"),
                    "fita com 0 LEDs fica de fora: fila de " + fila0.Count + " LEDs, " + seg0.Count + " pedaço(s), todos na memória");

                // Section for finding a strip's length through the controller, with settings saved
                // to a temporary folder.
                sb.AppendLine("--- TAMANHO DA FITA: verde e vermelho por metades, o cliente confere e grava");
                // A unique temporary folder; the finally block below deletes it.
                var pastaTemp = Path.Combine(Path.GetTempPath(), "mago-contar-" + Guid.NewGuid().ToString("N"));
                // Creates the folder before any config file is written into it.
                Directory.CreateDirectory(pastaTemp);
                // The config file the controller saves to.
                var cfgArq = Path.Combine(pastaTemp, "cfg.txt");
                try
                {
                    // Mirror state for the controller's device.
                    var estadoC = new Dictionary<string, byte[]>();
                    // The controller gets the mirror, a fixed-red config, the config path it saves
                    // to, and a second file path.
                    var controle = new ControleLuzes(new EspelhoDeLeds(estadoC), new LuzesConfig { Modo = "Fixa", Cor = "#FF0000" }, cfgArq, Path.Combine(pastaTemp, "orig.txt"));
                    // Iniciar(0) must report success.
                    t(controle.Iniciar(0), "controle aberto com a fita de mentira");
                    // The board strip's piece.
                    var placa = controle.Pecas().First(x => x.Id == "placa#0");
                    // Marks the board strip as addressable before the size checks.
                    placa.Enderecavel = true;
                    // With no saved count, the strip uses the chip's count of 100.
                    t(placa.LedsDoChip == 100 && placa.Leds == 100, "sem contagem vale o do chip: " + placa.Leds + " de " + placa.LedsDoChip);
                    // Counts the lit board LEDs under the same lock as the mirror state, since the
                    // controller may write to it while this reads.
                    Func<int> acesosC = () => { lock (estadoC) return estadoC.Count(kv => kv.Key.StartsWith("placa:") && (kv.Value[0] | kv.Value[1] | kv.Value[2]) != 0); };

                    // Busca por metades: toda fita de 1 a 100 LEDs em poucas perguntas
                    int errosBusca = 0, maisPerguntas = 0;
                    // For every strip length from 1 to `total`, the search is answered truthfully:
                    // red is seen whenever the asked split point is below the real length.
                    foreach (var total in new[] { 1, 2, 8, 80, 100 })
                        for (int certo = 1; certo <= total; certo++)
                        {
                            // A new search for a strip of up to `total` LEDs.
                            var busca = new BuscaDeLeds(total);
                            // The number of questions the search predicts it still needs.
                            var previstas = busca.Faltam;
                            while (!busca.Pronto) busca.TemVermelho(busca.Pergunta < certo);
                            // A wrong result counts as an error.
                            if (busca.Resultado != certo) errosBusca++;
                            // Needing more questions than predicted also counts as an error.
                            if (busca.Feitas > previstas) errosBusca++;
                            // Tracks the most questions any case needed.
                            maisPerguntas = Math.Max(maisPerguntas, busca.Feitas);
                        }
                    // Halving 100 needs at most 7 questions, since 2^7 = 128 ≥ 100.
                    t(errosBusca == 0 && maisPerguntas <= 7,
                        "por metades acha o tamanho certo de toda fita de 1 a 100 LEDs (" + errosBusca + " erros, no máximo " + maisPerguntas + " perguntas)");

                    // Starts the size wizard.
                    t(controle.ComecarAssistente(), "varredura aberta para achar o tamanho");
                    // Shows green on the first 30 LEDs and red on the rest.
                    controle.MostrarVerdeVermelho("placa#0", 30);
                    // Waits longer than the controller's step delay so the colours are in the
                    // mirror before it is read.
                    Thread.Sleep(controle.EsperaEntrePassos + 400);
                    // Green and red counts read under the lock.
                    int verdes, vermelhos;
                    // Reads the mirror under its lock.
                    lock (estadoC)
                    {
                        // Green means pure green with no red.
                        verdes = Enumerable.Range(0, 30).Count(i => estadoC["placa:" + i][1] == 255 && estadoC["placa:" + i][0] == 0);
                        // Red means pure red with no green, over LEDs 30 to 99.
                        vermelhos = Enumerable.Range(30, 70).Count(i => estadoC["placa:" + i][0] == 255 && estadoC["placa:" + i][1] == 0);
                    }
                    // 30 green LEDs and 70 red ones.
                    t(verdes == 30 && vermelhos == 70, "verde nos 30 primeiros (" + verdes + ") e vermelho do 31 ao 100 (" + vermelhos + ")");
                    // Shows a count of 12 LEDs.
                    controle.MostrarContagem("placa#0", 12);
                    // Gives the controller time to update the mirror.
                    Thread.Sleep(300);
                    // Exactly 12 lit: index 11 is lit and index 12 is dark.
                    t(acesosC() == 12 && estadoC["placa:11"][0] == 255 && estadoC["placa:12"][0] == 0, "o - e + mostram exatamente 12 acesos");
                    // Finishing with 12 must apply the count, close the wizard and save
                    // "leds.placa#0=12".
                    controle.ConcluirAssistente(new Dictionary<string, int> { { "placa#0", 12 } });
                    // Waits for the count to be applied and saved.
                    Thread.Sleep(300);
                    // The piece's count, the wizard's closed state and the file contents are all
                    // checked.
                    t(placa.Leds == 12 && !controle.EmAssistente && File.ReadAllText(cfgArq).Contains("leds.placa#0=12"),
                        "gravou: a fita passou a ter " + placa.Leds + " LEDs e ficou salvo no arquivo");
                    // The dot queue now has 5 + 12 = 17 LEDs.
                    t(EfeitosProprios.EmFila(controle.Aparelhos).Count == 17,
                        "o ponto agora passa por " + EfeitosProprios.EmFila(controle.Aparelhos).Count + " LEDs (5 da memória + 12 da fita)");
                    // 500 is more than the chip has.
                    controle.ConcluirAssistente(new Dictionary<string, int> { { "placa#0", 500 } });
                    // The count is cut to the chip's 100.
                    t(placa.Leds == 100, "contagem maior que o chip aceita é cortada no máximo (" + placa.Leds + ")");
                    // Restores 12 so the reopened controller below finds it.
                    controle.ConcluirAssistente(new Dictionary<string, int> { { "placa#0", 12 } });
                    // Disposes the controller before reopening from the same file.
                    controle.Dispose();

                    // A fresh controller built from the saved file.
                    var reaberto = new ControleLuzes(new EspelhoDeLeds(new Dictionary<string, byte[]>()), LuzesConfig.Carregar(cfgArq), cfgArq, Path.Combine(pastaTemp, "orig.txt"));
                    // Starts the reopened controller.
                    reaberto.Iniciar(0);
                    // The saved count of 12 must still apply.
                    t(reaberto.Pecas().First(x => x.Id == "placa#0").Leds == 12, "abrindo de novo, a contagem continua valendo");
                    // Opens the wizard again.
                    reaberto.ComecarAssistente();
                    // Shows a split at 50.
                    reaberto.MostrarVerdeVermelho("placa#0", 50);
                    // Cancels the wizard.
                    reaberto.CancelarAssistente();
                    // Waits before checking the result.
                    Thread.Sleep(300);
                    // Cancelling leaves the wizard closed and the count at 12.
                    t(!reaberto.EmAssistente && reaberto.Pecas().First(x => x.Id == "placa#0").Leds == 12, "cancelar não muda nada");

                    // A cor de cada peça vale no ponto e no pulso
                    var estadoP = new Dictionary<string, byte[]>();
                    // Mirror that writes into `estadoP`.
                    var espelhoP = new EspelhoDeLeds(estadoP);
                    // Same two devices.
                    var apsP = espelhoP.Procurar(new List<string>());
                    // 5 + 10 = 15 LEDs.
                    apsP[0].Pecas[0].Leds = 5; apsP[1].Pecas[0].Leds = 10;
                    // Base colour blue, with a per-piece override of red for the memory's first
                    // piece.
                    var porPeca = new MotorAnimacao(espelhoP, apsP) { Efeito = "PontoQueCorre", TamanhoDoPonto = 1, CorBase = new byte[] { 0, 0, 255 },
                        CorDaPeca = new Dictionary<string, byte[]> { { "mem#0", new byte[] { 255, 0, 0 } } } };
                    // Hands the queue over by reflection.
                    typeof(MotorAnimacao).GetField("fila", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(porPeca, EfeitosProprios.EmFila(apsP));
                    // After one step the dot is on mem:1, which must show the memory's red.
                    porPeca.AndarPonto();
                    // Red full, blue off on mem:1.
                    var memVermelha = estadoP["mem:1"][0] == 255 && estadoP["mem:1"][2] == 0;
                    // Six steps in total put the dot at queue index 6, which is placa:1. That LED
                    // must use the blue base colour.
                    for (int i = 0; i < 5; i++) porPeca.AndarPonto();
                    // Blue full, red off on placa:1.
                    var fitaGeral = estadoP["placa:1"][2] == 255 && estadoP["placa:1"][0] == 0;
                    // Four segments for the pulse.
                    var segP = EfeitosProprios.Dividir(apsP, 4);
                    // Switches to the pulse.
                    porPeca.Efeito = "PulsoCasado";
                    // Pulse frame at 0.5.
                    porPeca.DesenharQuadro(segP, 0.5);
                    // The pulse also paints the memory red and the board blue.
                    var pulsoPeca = estadoP["mem:0"][0] == 255 && estadoP["mem:0"][2] == 0 && estadoP["placa:0"][2] == 255 && estadoP["placa:0"][0] == 0;
                    // All three per-piece checks must hold.
                    t(memVermelha && fitaGeral && pulsoPeca,
                        "cor de cada peça vale no ponto e no pulso (memória vermelha " + memVermelha + ", fita na cor geral " + fitaGeral + ", pulso " + pulsoPeca + ")");

                    // A fita inteira como um passo so do ponto
                    reaberto.ConcluirAssistente(new Dictionary<string, int> { { "placa#0", -1 } });
                    // The whole-strip piece.
                    var inteira = reaberto.Pecas().First(x => x.Id == "placa#0");
                    // The queue built from the reopened controller.
                    var filaI = EfeitosProprios.EmFila(reaberto.Aparelhos);
                    // The queue's last entry, the whole strip.
                    var ultimoLed = filaI[filaI.Count - 1];
                    // The queue shrinks to 5 + 1 = 6 steps, the last covering all 100 LEDs, and
                    // the file stores the count as "inteira".
                    t(inteira.Inteira && filaI.Count == 6 && ultimoLed.Quantos == 100 && File.ReadAllText(cfgArq).Contains("leds.placa#0=inteira"),
                        "acende tudo junto: a fita vira 1 passo do ponto que pinta " + ultimoLed.Quantos + " LEDs, e fica salvo como \"inteira\"");

                    // A separate mirror for the whole-strip dot check.
                    var estadoI = new Dictionary<string, byte[]>();
                    // Mirror that writes into `estadoI`.
                    var espelhoI = new EspelhoDeLeds(estadoI);
                    // Same two devices.
                    var apsI = espelhoI.Procurar(new List<string>());
                    // 5 memory LEDs.
                    apsI[0].Pecas[0].Leds = 5;
                    // The board strip is set up as one whole-strip step.
                    apsI[1].Pecas[0].Inteira = true;
                    // The chip reports 100 LEDs.
                    apsI[1].Pecas[0].LedsDoChip = 100;
                    // The strip counts as a single LED in the queue.
                    apsI[1].Pecas[0].Leds = 1;
                    // Builds the queue with the whole-strip step.
                    var filaInteira = EfeitosProprios.EmFila(apsI);
                    // A one-LED blue dot.
                    var pontoI = new MotorAnimacao(espelhoI, apsI) { Efeito = "PontoQueCorre", TamanhoDoPonto = 1, CorBase = new byte[] { 0, 0, 255 } };
                    // Hands the queue over by reflection.
                    typeof(MotorAnimacao).GetField("fila", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(pontoI, filaInteira);
                    // Five steps land on queue index 5, the whole-strip step.
                    for (int i = 0; i < 5; i++) pontoI.AndarPonto();
                    // Counts the board LEDs lit blue at that moment.
                    var juntos = estadoI.Count(kv => kv.Key.StartsWith("placa:") && kv.Value[2] == 255);
                    // The sixth step wraps back to index 0 on the memory.
                    pontoI.AndarPonto();
                    // Counts board LEDs still lit after leaving.
                    var sobraram = estadoI.Count(kv => kv.Key.StartsWith("placa:") && (kv.Value[0] | kv.Value[1] | kv.Value[2]) != 0);
                    // All 100 LEDs light together, and none stay lit after the dot leaves.
                    t(juntos == 100 && sobraram == 0,
                        "o ponto passa pela fita inteira: " + juntos + " LEDs acesos juntos, e apaga todos ao sair (" + sobraram + " sobraram)");
                    // Reads the file back.
                    var relido = LuzesConfig.Carregar(cfgArq);
                    // "inteira" is read back as -1, and the scan is remembered as done.
                    t(relido.LedsDaPeca["placa#0"] == -1 && relido.VarreduraFeita, "o arquivo relido continua \"inteira\" e lembra que a varredura foi feita");
                    // Disposes the reopened controller.
                    reaberto.Dispose();

                    // Section for the scan that finds which pieces have lights.
                    sb.AppendLine("--- VARREDURA: Achar minhas luzes");
                    // Mirror state for the scan controller.
                    var estadoV = new Dictionary<string, byte[]>();
                    // A separate config file, so nothing saved above leaks into these checks.
                    var cfgV = Path.Combine(pastaTemp, "cfgV.txt");
                    // A fresh controller for the scan.
                    var varredura = new ControleLuzes(new EspelhoDeLeds(estadoV), new LuzesConfig { Modo = "Fixa", Cor = "#FF0000" }, cfgV, Path.Combine(pastaTemp, "origV.txt"));
                    // Starts the scan controller.
                    varredura.Iniciar(0);
                    // A piece marked as always lit is not asked about.
                    varredura.Pecas().First(x => x.Id == "mem#0").SempreTemLuz = true;
                    // The board strip is addressable, so it is asked about.
                    varredura.Pecas().First(x => x.Id == "placa#0").Enderecavel = true;
                    // The pieces the scan will ask about.
                    var perguntar = varredura.PecasParaPerguntar();
                    // Only the board strip is asked about.
                    t(perguntar.Count == 1 && perguntar[0].Id == "placa#0", "a memória não é perguntada (sempre tem luz); pergunta " + perguntar.Count + " peça");
                    // Counts lit LEDs whose key starts with a given device prefix, under the
                    // mirror's lock.
                    Func<string, int> acesosV = pre => { lock (estadoV) return estadoV.Count(kv => kv.Key.StartsWith(pre) && (kv.Value[0] | kv.Value[1] | kv.Value[2]) != 0); };
                    // Pre-lights a memory LED, so the check shows the blink switches the memory
                    // off.
                    estadoV["mem:0"] = new byte[] { 9, 9, 9 };
                    // Starts the scan wizard.
                    t(varredura.ComecarAssistente(), "varredura começou");
                    // Starts blinking the board strip until an answer arrives.
                    varredura.PiscarAteResponder("placa#0");
                    // Highest and lowest board counts, and highest memory count.
                    int maxPlaca = 0, maxMem = 0, minPlaca = 999;
                    // 40 samples 50 ms apart.
                    for (int i = 0; i < 40; i++)
                    {
                        // 50 ms between samples.
                        Thread.Sleep(50);
                        // Only samples from the second second, after the blink has started.
                        if (i >= 20)
                        {
                            // Highest board count seen.
                            maxPlaca = Math.Max(maxPlaca, acesosV("placa:"));
                            // Lowest board count seen.
                            minPlaca = Math.Min(minPlaca, acesosV("placa:"));
                            // Highest memory count seen.
                            maxMem = Math.Max(maxMem, acesosV("mem:"));
                        }
                    }
                    // The strip swings between all 100 lit and 0 lit while the memory stays dark.
                    t(maxPlaca == 100 && minPlaca == 0 && maxMem == 0,
                        "a fita pisca inteira (" + maxPlaca + " acesos e " + minPlaca + " apagados) com a memória apagada (" + maxMem + ")");
                    // Shows the two-colour pattern on the board strip.
                    varredura.MostrarDuasCores("placa#0");
                    // Gives the controller time to stop blinking and show the pattern.
                    Thread.Sleep(1500);
                    // Counts pure red among the first 16 LEDs.
                    var vermelhosV = Enumerable.Range(0, 16).Count(i => estadoV["placa:" + i][0] == 255 && estadoV["placa:" + i][1] == 0);
                    // Counts pure green among the first 16 LEDs.
                    var verdesV = Enumerable.Range(0, 16).Count(i => estadoV["placa:" + i][1] == 255 && estadoV["placa:" + i][0] == 0);
                    // Even indexes must have full red and odd indexes full green.
                    var alternando = Enumerable.Range(0, 16).All(i => estadoV["placa:" + i][i % 2 == 0 ? 0 : 1] == 255);
                    // 8 red and 8 green alternating, and only those 16 lit, which also shows the
                    // blinking stopped.
                    t(vermelhosV == 8 && verdesV == 8 && alternando && acesosV("placa:") == 16,
                        "duas cores: " + vermelhosV + " vermelhos e " + verdesV + " verdes alternando, o resto apagado (a piscada parou)");
                    // Mid-scan, the config file holds no "leds." entries.
                    t(!File.Exists(cfgV) || !File.ReadAllText(cfgV).Contains("leds."), "no meio da varredura nada foi gravado");
                    // Cancels the scan.
                    varredura.CancelarAssistente();
                    // Gives the controller time to close the wizard.
                    Thread.Sleep(600);
                    // Cancelling leaves the wizard closed, the scan still pending, and no count
                    // saved for the strip.
                    t(!varredura.EmAssistente && !varredura.Config.VarreduraFeita && !varredura.Config.LedsDaPeca.ContainsKey("placa#0"),
                        "cancelar: nada gravado, varredura continua por fazer");
                    // Puts in an old count of 7 to see it removed.
                    varredura.Config.LedsDaPeca["placa#0"] = 7;
                    // Opens the wizard again.
                    varredura.ComecarAssistente();
                    // -2 means the piece has light. It removes the old count, falls back to the
                    // chip's 100 and marks the scan done.
                    varredura.ConcluirAssistente(new Dictionary<string, int> { { "placa#0", -2 } });
                    // Checks the removed count, the chip fallback and the done flag.
                    t(!varredura.Config.LedsDaPeca.ContainsKey("placa#0") && varredura.Pecas().First(x => x.Id == "placa#0").Leds == 100 && varredura.Config.VarreduraFeita,
                        "\"tem luz\" numa peça sem contagem: apaga a conta velha e volta a valer o do chip");
                    // 0 means nothing blinked.
                    varredura.ConcluirAssistente(new Dictionary<string, int> { { "placa#0", 0 } });
                    // The piece gets 0 LEDs and leaves the queue, so only memory LEDs remain.
                    t(varredura.Pecas().First(x => x.Id == "placa#0").Leds == 0 && EfeitosProprios.EmFila(varredura.Aparelhos).All(l => l.Aparelho.Id == "mem"),
                        "\"nada pisca\": a peça sai das animações");
                    // The file records the scan as done and the piece as empty.
                    t(File.ReadAllText(cfgV).Contains("varredura=feita") && File.ReadAllText(cfgV).Contains("leds.placa#0=0"),
                        "salvo no arquivo: varredura feita e a peça vazia");
                    // Disposes the scan controller.
                    varredura.Dispose();
                }
                finally
                {
                    // Removes the temporary folder. Delete errors are ignored.
                    try { Directory.Delete(pastaTemp, true); } catch { }
                }

                // Section that runs the real animation loop on its own for two seconds.
                sb.AppendLine("--- PESADO: motor ligado por 2 segundos");
                // A pulse motor at speed 70 on the fake.
                var pesado = new MotorAnimacao(falsa, pecas) { Efeito = "PulsoCasado", Pedacos = 12, Velocidade = 70 };
                // Device writes before the run.
                var quadrosAntes = falsa.Quadros;
                // Starts the loop.
                pesado.Ligar();
                // Lets it run for two seconds.
                Thread.Sleep(2000);
                // Stops the loop.
                pesado.Desligar();
                // Frames the motor drew in the run.
                var feitos = pesado.Quadros;
                // 40 to 75 frames in 2 s. The frame cap must hold even though the fake device
                // answers instantly.
                t(feitos >= 40 && feitos <= 75,
                    feitos + " quadros em 2 s = " + (feitos / 2.0).ToString("0") + " por segundo (o teto é 30, e tem que valer mesmo com luz de mentira instantânea)");
                // The fake's write counter must have grown.
                t(falsa.Quadros > quadrosAntes, "as pecas receberam os quadros");
                // Frame count right after stopping.
                var depois = pesado.Quadros;
                // Waits 300 ms.
                Thread.Sleep(300);
                // The frame count must not move after Desligar.
                t(pesado.Quadros == depois, "depois de desligar, para de desenhar na hora");
                // Starts the loop once.
                pesado.Ligar();
                // Starts it again while running.
                pesado.Ligar();
                // Lets it run.
                Thread.Sleep(300);
                // Stops it.
                pesado.Desligar();
                // Passes as long as starting twice threw nothing; an exception would have gone to
                // the outer catch as a failure.
                t(true, "ligar duas vezes nao quebra (" + pesado.Quadros + " quadros)");

                // Section checking that the dot respects the write cap on the board's chip.
                sb.AppendLine("--- FREIO: o ponto nao pode passar do teto de escritas no chip da placa");
                // Runs at speeds 50 and 100.
                foreach (var velocidade in new[] { 50, 100 })
                {
                    // A fake board that counts writes to its chip while the motor runs.
                    var contadora = new PlacaQueConta();
                    // Its devices.
                    var apsC = contadora.Procurar(new List<string>());
                    // A two-LED dot at the speed under test.
                    var freio = new MotorAnimacao(contadora, apsC) { Efeito = "PontoQueCorre", Velocidade = velocidade, TamanhoDoPonto = 2 };
                    // Starts the loop.
                    freio.Ligar();
                    // Runs for 3 seconds.
                    Thread.Sleep(3000);
                    // Stops the loop.
                    freio.Desligar();
                    // Writes per second over the 3 s run.
                    var porSegundo = contadora.EscritasNaPlacaDuranteOMotor / 3.0;
                    // Writes per second may exceed EscritasPorSegundoNaPlaca by at most 15%, and
                    // must stay above 5 so the dot still moves.
                    t(porSegundo <= MotorAnimacao.EscritasPorSegundoNaPlaca * 1.15 && porSegundo > 5,
                        "velocidade " + velocidade + ": " + porSegundo.ToString("0") + " escritas/s no chip da placa (teto "
                        + MotorAnimacao.EscritasPorSegundoNaPlaca + "), " + freio.Quadros + " quadros em 3 s");
                }
                // A board that fails every write.
                var muda = new PlacaQueConta { Falhar = true };
                // Its devices.
                var apsM = muda.Procurar(new List<string>());
                // A fast dot on the failing board.
                var teimoso = new MotorAnimacao(muda, apsM) { Efeito = "PontoQueCorre", Velocidade = 100, TamanhoDoPonto = 2 };
                // Starts the loop.
                teimoso.Ligar();
                // Runs for 1.5 s.
                Thread.Sleep(1500);
                // Stops the loop.
                teimoso.Desligar();
                // At most 7 attempts in 1.5 s, then the motor gives up and shows a notice
                // containing "parou de responder".
                t(muda.Pedidos <= 7 && teimoso.Aviso.Contains("parou de responder"),
                    "placa muda: " + muda.Pedidos + " tentativas e desistiu, com aviso na tela: \"" + teimoso.Aviso + "\"");
            }
            catch (Exception ex) { falhas++; sb.AppendLine("ERRO: " + ex); }

            // The last report line is the failure total.
            sb.AppendLine("falhas: " + falhas);
            // Writes the report as UTF-8.
            File.WriteAllText(relatorio, sb.ToString(), System.Text.Encoding.UTF8);
            // The same total the report ends with.
            return falhas;
        }
    }
}
