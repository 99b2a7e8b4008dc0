using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace CydaZo
{
    /// <summary>
    /// Testes feitos nas luzes de verdade: aplica um efeito pelo mesmo caminho do controle, confere
    /// que ele fica gravado no chip sem ninguem desenhando quadro a quadro, e devolve as luzes como
    /// vieram. O resultado vai para um relatorio de texto.
    /// </summary>
    public static class EfeitoReal
    {
        /// <summary>
        /// Returns the number of failed checks, and that number is also written as the last report
        /// line. Every exit path, including the early ones, goes through Fim.
        /// </summary>
        public static int Rodar(string relatorio, string arquivoModulo, string efeito, int segundos, int velocidade)
        {
            var sb = new StringBuilder();
            int falhas = 0;
            // The closure captures falhas, so checks made inside the finally block also add to the
            // count that Fim returns.
            Action<bool, string> ok = delegate(bool c, string t)
            {
                sb.AppendLine((c ? "ok     " : "FALHA  ") + t);
                if (!c) falhas++;
            };

            // A new GUID-named folder per run keeps this test's config and original-state files
            // apart from any other run. The finally block deletes it.
            string pasta = Path.Combine(Path.GetTempPath(), "mago-efeito-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(pasta);
            // Le e escreve pelo I2C da placa
            var drv = new LuzesSmbus();
            ControleLuzes luzes = null;
            MotorAnimacao motor = null;
            try
            {
                // An unknown effect name is reported as one failure, along with every known name,
                // and the hardware is never touched.
                if (!EfeitosProprios.ENosso(efeito))
                {
                    ok(false, "efeito desconhecido: " + efeito + " (tenho: " + string.Join(", ", EfeitosProprios.Nomes) + ")");
                    return Fim(relatorio, sb, falhas);
                }
                luzes = new ControleLuzes(drv, new LuzesConfig { Modo = "Fixa", Cor = "#00E5FF" },
                    Path.Combine(pasta, "cfg.txt"), Path.Combine(pasta, "orig.txt"));
                // Se o sensor nao da' leitura, o teste anda com um valor simulado pra nao travar,
                // e diz isso no relatorio.
                bool gpuDeVerdade = SensorGpu.Graus >= 0;
                // The CPU counts as real only when it is supported and its reading is not
                // negative. The GPU counts as real when its reading is zero or more.
                bool cpuDeVerdade = SensorCpu.Suportado && !(SensorCpu.Graus < 0);
                // The lambdas read the sensor again on every call when it is real. Otherwise they
                // return a fixed 70 for the GPU and 85 for the CPU.
                luzes.Temperatura = () => gpuDeVerdade ? SensorGpu.Graus : 70;
                luzes.TemperaturaCpu = () => cpuDeVerdade ? SensorCpu.Graus : 85;
                // Iniciar(0) returning false ends the run with a single failure, and Estado
                // explains why.
                if (!luzes.Iniciar(0)) { ok(false, "nao achei luzes: " + luzes.Estado); return Fim(relatorio, sb, falhas); }
                ok(true, "achei: " + luzes.Encontrados);
                if (EfeitosProprios.EhCalor(efeito))
                    sb.AppendLine("       calor usado: placa de video " + luzes.Temperatura() + " °C" + (gpuDeVerdade ? " (sensor de verdade)" : " (SIMULADO: o sensor so sobe dentro da bandeja)") + ", processador " + luzes.TemperaturaCpu() + " °C" + (cpuDeVerdade ? " (sensor de verdade)" : " (SIMULADO)"));
                foreach (var a in luzes.Avisos) sb.AppendLine("       aviso: " + a);
                // Splits the devices into those the engine can draw frame by frame and those that
                // only take a mode stored in their chip.
                var quadroAQuadro   = luzes.Aparelhos.Where(a => !a.SoModoDoChip).ToList();
                var soChip = luzes.Aparelhos.Where(a => a.SoModoDoChip).ToList();
                foreach (var a in soChip) sb.AppendLine("       " + a.Nome + ": grava uma vez o modo \"" + EfeitosProprios.ModoDoChipPara(efeito) + "\" do proprio chip (nao entra no quadro a quadro)");
                var segs = EfeitosProprios.Dividir(quadroAQuadro, 12);
                // This passes when there is nothing to draw frame by frame, or when Dividir
                // produced at least one segment.
                ok(quadroAQuadro.Count == 0 || segs.Count > 0, segs.Count + " pedaco(s) no quadro a quadro: " + string.Join(", ", segs.Select(s => s.Aparelho.Id + "[" + s.Primeiro + "+" + s.Quantos + "]").ToArray()));
                sb.AppendLine("       efeito: " + EfeitosProprios.Titulo(efeito));
                sb.AppendLine("       velocidade " + velocidade + " = uma volta a cada " + MotorAnimacao.SegundosDaVolta(velocidade).ToString("0.00") + " s");
                sb.AppendLine("       >>> OLHE O GABINETE (" + segundos + " s) <<<");

                // Le o quanto as chamadas escreveram
                int antes = luzes.Chamadas;
                // The Chamadas counter before and after Aplicar measures the writes that applying
                // caused. It must be at most one per device: with 3 devices, 3 writes pass and 4
                // fail.
                luzes.Aplicar(new LuzesConfig { Modo = efeito, Cor = "#00E5FF", VelocidadeFina = velocidade });
                int prim = luzes.Chamadas - antes;
                ok(prim <= luzes.Aparelhos.Count, "gravou o modo do chip em " + prim + " escrita(s) (uma por peca, " + luzes.Aparelhos.Count + " peca(s))");
                sb.AppendLine("       estado agora: " + luzes.Estado);
                // Clamps the viewing time to 3–120 s: 0 becomes 3 s and 300 becomes 120 s.
                Thread.Sleep(Math.Max(3, Math.Min(120, segundos)) * 1000);

                double quadrosPorSegundo = luzes.QuadrosPorSegundo;
                // Requires exactly zero frames per second, because any frame drawing means the
                // effect is not living in the chip alone.
                ok(quadrosPorSegundo == 0, "ninguem desenhando quadro a quadro: a escolha esta gravada no chip (" + quadrosPorSegundo.ToString("0.0") + " quadros/s)");
                var rep = new List<int>();
                // For each of four cycles, spaced 5 s apart, the device states are snapshotted
                // before Ciclo runs. If Ciclo wrote anything, the before and after state of every
                // device is printed.
                for (int i = 0; i < 4; i++)
                {
                    Thread.Sleep(5000);
                    // ToDictionary throws on duplicate device Ids, and the catch below records
                    // that as an ERRO line plus one failure.
                    var foto = luzes.Aparelhos.ToDictionary(a => a.Id, a => drv.LerEstado(a));
                    int r0 = luzes.Chamadas; luzes.Ciclo(); rep.Add(luzes.Chamadas - r0);
                    if (luzes.Chamadas > r0)
                        foreach (var a in luzes.Aparelhos)
                            sb.AppendLine("       ciclo " + (i + 1) + " reescreveu · " + a.Id + " · antes: " + foto[a.Id] + " · depois: " + drv.LerEstado(a));
                }
                // Heat effects are exempt from the all-zero-writes rule. For every other effect,
                // any write in any cycle is a failure.
                ok(rep.Sum() == 0 || EfeitosProprios.EhCalor(efeito), "4 ciclos espacados de 5 s: escritas em cada um = " + string.Join(",", rep.Select(n => n.ToString()).ToArray()) + " (tem que ser tudo zero)");
            }
            catch (Exception e) { falhas++; sb.AppendLine("ERRO: " + e.Message); }
            finally
            {
                try { if (motor != null) motor.Dispose(); } catch { }
                // Restoring must leave Estado equal to "como veio". Each cleanup step has its own
                // try, so a failing restore still lets the temp folder be deleted.
                try { if (luzes != null) { luzes.Aplicar(new LuzesConfig { Modo = "Original" }); ok(luzes.Estado == "como veio", "devolvido: " + luzes.Estado); luzes.Dispose(); } }
                catch (Exception e) { falhas++; sb.AppendLine("ERRO ao devolver: " + e.Message); }
                // A failed folder delete is ignored and not counted.
                try { Directory.Delete(pasta, true); } catch { }
            }
            return Fim(relatorio, sb, falhas);
        }

        /// <summary>
        /// Roda o ponto que corre pelo motor, para o motor e le de volta as cores da placa: tem que
        /// haver no maximo o tamanho do ponto aceso, e nada aceso depois de limpar o ponto.
        /// </summary>
        public static int Diagnostico(string relatorio, string arquivoModulo, int segundos, int velocidade, int tamanho)
        {
            var sb = new StringBuilder();
            int falhas = 0;
            Action<bool, string> ok = delegate(bool c, string t)
            {
                sb.AppendLine((c ? "ok     " : "FALHA  ") + t);
                if (!c) falhas++;
            };

            string pasta = Path.Combine(Path.GetTempPath(), "mago-diag-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(pasta);
            var drv = new LuzesSmbus();
            ControleLuzes luzes = null;
            MotorAnimacao motor = null;
            try
            {
                // Starts from black, so any LED that is lit afterwards comes from the engine.
                luzes = new ControleLuzes(drv, new LuzesConfig { Modo = "Fixa", Cor = "#000000" },
                    Path.Combine(pasta, "cfg.txt"), Path.Combine(pasta, "orig.txt"));
                if (!luzes.Iniciar(0)) { ok(false, "nao achei luzes: " + luzes.Estado); return Fim(relatorio, sb, falhas); }
                // Takes the first device of each chip type. Either one may be null, and then its
                // reading is skipped.
                var placa = luzes.Aparelhos.FirstOrDefault(a => a.Chip is LuzAsrockV2);
                var memoria = luzes.Aparelhos.FirstOrDefault(a => a.Chip is LuzEne);
                var fila = EfeitosProprios.EmFila(luzes.Aparelhos);
                ok(true, "fila com " + fila.Count + " LEDs");
                // The engine receives only the frame-by-frame devices. Its effect, speed, dot size
                // and colour are set before Ligar starts it.
                var novo = new MotorAnimacao(drv, luzes.Aparelhos.Where(a => !a.SoModoDoChip).ToList());
                novo.Efeito = "PontoQueCorre";
                novo.Velocidade = velocidade;
                novo.TamanhoDoPonto = tamanho;
                novo.CorBase = new byte[] { 0, 229, 255 };
                motor = novo;
                motor.Ligar();
                // The run time is clamped to 3–60 s.
                Thread.Sleep(Math.Max(3, Math.Min(60, segundos)) * 1000);

                // Para o motor sem apagar o que ele deixou aceso
                FieldInfo parar = typeof(MotorAnimacao).GetField("parar", BindingFlags.Instance | BindingFlags.NonPublic);
                // Setting the private "parar" flag stops the engine without Dispose, so the LEDs
                // it lit stay lit for reading. If the field is not found, GetField returns null
                // and SetValue throws, which ends up as an ERRO line.
                parar.SetValue(motor, true);
                // Waits half a second after raising the flag before reading the counters and the
                // LEDs.
                Thread.Sleep(500);
                ok(true, motor.Quadros + " quadros, " + motor.QuadrosPorSegundo.ToString("0.0") + " por segundo");

                FieldInfo campoAcesos = typeof(MotorAnimacao).GetField("acesos", BindingFlags.Instance | BindingFlags.NonPublic);
                // Reads the engine's private list of lit positions, which is only printed for
                // comparison with the hardware.
                var acesos = (List<int>)campoAcesos.GetValue(motor);
                sb.AppendLine("       o motor acha aceso: " + (acesos.Count == 0 ? "nenhum" : string.Join(", ", acesos.Select(x => x.ToString()).ToArray())));

                var acesasAgora = new List<string>();
                if (placa != null)
                {
                    var chip = (LuzAsrockV2)placa.Chip;
                    int total = chip.TotalDeLeds();
                    // Walks every board LED and keeps only the ones with a non-null, non-black
                    // colour.
                    for (int led = 0; led < total; led++)
                    {
                        byte[] cor = LerCor(drv, placa, chip, led);
                        if (cor != null && (cor[0] != 0 || cor[1] != 0 || cor[2] != 0))
                            acesasAgora.Add("placa LED " + led + "=" + BitConverter.ToString(cor));
                    }
                }
                if (memoria != null)
                    sb.AppendLine("       memoria agora: " + drv.LerEstado(memoria));
                // Passes when at most the dot size is lit: with tamanho 3, four lit LEDs fail. The
                // report lists only the first 15.
                ok(acesasAgora.Count <= tamanho, acesasAgora.Count + " LED(s) acesos de verdade na placa (o ponto tem " + tamanho + "): " + string.Join(" | ", acesasAgora.Take(15).ToArray()));

                // After LimparPonto and a 300 ms wait, the board must show no lit LED at all.
                motor.LimparPonto();
                Thread.Sleep(300);
                var sobrando = new List<string>();
                if (placa != null)
                {
                    var chip = (LuzAsrockV2)placa.Chip;
                    for (int led = 0; led < chip.TotalDeLeds(); led++)
                    {
                        byte[] cor = LerCor(drv, placa, chip, led);
                        if (cor != null && (cor[0] != 0 || cor[1] != 0 || cor[2] != 0))
                            sobrando.Add(led + "=" + BitConverter.ToString(cor));
                    }
                }
                ok(sobrando.Count == 0, sobrando.Count == 0 ? "depois de limpar, nada ficou aceso" : "DEPOIS DE LIMPAR ainda acesos: " + string.Join(" | ", sobrando.Take(15).ToArray()));
            }
            catch (Exception e) { falhas++; sb.AppendLine("ERRO: " + e.Message); }
            finally
            {
                try { if (motor != null) motor.Dispose(); } catch { }
                // Unlike Rodar, restore errors here are swallowed and not counted as failures.
                try { if (luzes != null) { luzes.Aplicar(new LuzesConfig { Modo = "Original" }); luzes.Dispose(); } } catch { }
                try { Directory.Delete(pasta, true); } catch { }
            }
            return Fim(relatorio, sb, falhas);
        }

        static byte[] LerCor(LuzesSmbus drv, AparelhoLuz a, LuzAsrockV2 chip, int led)
        {
            // Paints an empty band list on the device right before reading the colour of one LED.
            drv.PintarFaixas(a, new List<FaixaCor>());
            return drv.LerCorDaPlaca(a, led);
        }

        static int Fim(string relatorio, StringBuilder sb, int falhas)
        {
            sb.AppendLine("falhas: " + falhas);
            // Overwrites the report file as UTF-8 text.
            File.WriteAllText(relatorio, sb.ToString(), Encoding.UTF8);
            return falhas;
        }
    }

    /// <summary>
    /// Driver de mentira que guarda as cores pintadas num dicionario ("aparelho:led" → RGB).
    /// </summary>
    public class EspelhoDeLeds : IDriverLuzes, IDisposable
    {
        /// <summary>
        /// The dictionary belongs to the caller and is shared with it. Each paint locks on it.
        /// </summary>
        readonly Dictionary<string, byte[]> estado;

        public EspelhoDeLeds(Dictionary<string, byte[]> onde)
        {
            estado = onde;
        }

        public string Erro { get { return ""; } }

        public bool Abrir() { return true; }

        /// <summary>
        /// Always reports the same two devices: "mem" with 5 LEDs and "placa" with 100. The
        /// warnings list is left untouched.
        /// </summary>
        public List<AparelhoLuz> Procurar(List<string> avisos)
        {
            var mem = new AparelhoLuz { Id = "mem", Nome = "memória espelho" };
            mem.Pecas.Add(new PecaLuz { Id = "mem#0", Nome = "Memória", Zona = 0, Leds = 5 });
            var placa = new AparelhoLuz { Id = "placa", Nome = "placa espelho" };
            placa.Pecas.Add(new PecaLuz { Id = "placa#0", Nome = "Fita", Zona = 0, Leds = 100 });
            return new List<AparelhoLuz> { mem, placa };
        }

        public string LerEstado(AparelhoLuz a) { return "espelho"; }

        public bool Confere(AparelhoLuz a, EfeitoLuz e) { return false; }

        public bool Aplicar(AparelhoLuz a, EfeitoLuz e) { return true; }

        public bool Devolver(AparelhoLuz a, string s) { return true; }

        public bool ProtegerConfiguracao(AparelhoLuz a) { return true; }

        public bool PintarFaixas(AparelhoLuz a, List<FaixaCor> faixas)
        {
            lock (estado)
            {
                // Painting "mem" first resets its five LEDs to black, then the bands overwrite
                // them. A red band at Primeiro 1 with Quantos 2 leaves mem:1 and mem:2 red and
                // mem:0, 3 and 4 black. The "placa" LEDs keep their earlier colours.
                if (a.Id == "mem")
                    for (int i = 0; i < 5; i++)
                        estado["mem:" + i] = new byte[3];
                foreach (var f in faixas)
                    for (int led = f.Primeiro; led < f.Primeiro + f.Quantos; led++)
                        estado[a.Id + ":" + led] = new byte[] { f.R, f.G, f.B };
            }
            return true;
        }

        public void Dispose() { }
    }

    /// <summary>
    /// Driver de mentira com uma placa-mãe de 100 LEDs que so' conta as escritas pedidas.
    /// </summary>
    public class PlacaQueConta : IDriverLuzes, IDisposable
    {
        /// <summary>
        /// When true, PintarFaixas still counts the request but returns false and records no
        /// writes.
        /// </summary>
        public bool Falhar;
        public int Pedidos;
        public long EscritasNaPlacaDuranteOMotor;

        public string Erro { get { return ""; } }

        public bool Abrir() { return true; }

        public List<AparelhoLuz> Procurar(List<string> avisos)
        {
            // The single board carries a LuzAsrockV2 chip so that PintarFaixas can add to its
            // Escritas.
            var placa = new AparelhoLuz { Id = "placa", Nome = "Placa-mãe", Chip = new LuzAsrockV2(null) };
            placa.Pecas.Add(new PecaLuz { Id = "placa#0", Nome = "Fita", Zona = 0, Leds = 100 });
            return new List<AparelhoLuz> { placa };
        }

        public string LerEstado(AparelhoLuz a) { return "x"; }

        public bool Confere(AparelhoLuz a, EfeitoLuz e) { return false; }

        public bool Aplicar(AparelhoLuz a, EfeitoLuz e) { return true; }

        public bool Devolver(AparelhoLuz a, string s) { return true; }

        public bool ProtegerConfiguracao(AparelhoLuz a) { return true; }

        public bool PintarFaixas(AparelhoLuz a, List<FaixaCor> faixas)
        {
            // Pedidos counts every call, including failing ones.
            Pedidos++;
            if (Falhar) return false;
            // Counts one write plus two per band: 3 bands add 7 to both the chip's Escritas and
            // the running total.
            int escritas = 1 + 2 * faixas.Count;
            ((LuzAsrockV2)a.Chip).Escritas += escritas;
            EscritasNaPlacaDuranteOMotor += escritas;
            return true;
        }

        public void Dispose() { }
    }
}
