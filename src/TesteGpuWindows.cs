/*
 * Self-tests the GPU readings through Windows in three stages and returns how many checks failed.
 * The light stage checks the pure calculations on made-up data. The medium stage opens the real
 * card, reads it several times and, where nvidia-smi exists, compares against it. The heavy stage
 * repeats open, read and close, then goes through Sensores, HudJanela.Texto and SensorGpu. A
 * failed open ends the run early.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;

namespace CydaZo
{
    // Teste da leitura da placa de vídeo pelo Windows: as contas, a placa de verdade,
    // a carga de abre-e-fecha e o caminho do Monitor/HUD.
    public static class TesteGpuWindows
    {
        // O relatório vai pra um caminho que o chamador escolhe e é regravado a cada linha,
        // então sobrevive a crash.
        public static int Rodar(string rel)
        {
            // L appends a line and rewrites the whole report with everything so far. A counts a
            // failure when its condition is false and logs the text marked ok or FALHA.
            StringBuilder log = new StringBuilder();
            int falhas = 0;
            Action<string> L = delegate(string t) { log.AppendLine(t); File.WriteAllText(rel, log.ToString()); };
            Action<bool, string> A = delegate(bool condicao, string texto) { if (!condicao) { falhas++; } L((condicao ? "ok     " : "FALHA  ") + texto); };

            // ---- leve: contas puras, rodam em qualquer lugar ----
            L("--- LEVE: contas");
            // Fake per-process engine counters. Two processes share one 3D engine, one uses a
            // video decode engine on the same card, and one runs on another card.
            List<KeyValuePair<string, double>> motores = new List<KeyValuePair<string, double>>
            {
                new KeyValuePair<string, double>("pid_10_luid_0x00000000_0x0000C171_phys_0_eng_0_engtype_3D", 30),
                new KeyValuePair<string, double>("pid_11_luid_0x00000000_0x0000C171_phys_0_eng_0_engtype_3D", 25),
                new KeyValuePair<string, double>("pid_10_luid_0x00000000_0x0000C171_phys_0_eng_3_engtype_VideoDecode", 40),
                new KeyValuePair<string, double>("pid_12_luid_0x00000000_0x0000AAAA_phys_0_eng_0_engtype_3D", 90)
            };
            // Expected result: each engine of the requested card is summed separately, giving 3D
            // 30+25=55 and decode 40. The busiest engine wins, and the 90 on the other card is
            // left out.
            A(Math.Abs(GpuWindows.UsoDosMotores(motores, "luid_0x00000000_0x0000C171") - 55) < 0.01,
                "uso = soma dos jogos no motor mais ocupado (30+25=55), sem contar outra placa (90)");
            // A third 3D process brings that engine to 135, which must come back capped at 100.
            motores.Add(new KeyValuePair<string, double>("pid_13_luid_0x00000000_0x0000C171_phys_0_eng_0_engtype_3D", 80));
            A(GpuWindows.UsoDosMotores(motores, "luid_0x00000000_0x0000C171") == 100, "passou de 100 fica em 100");
            A(GpuWindows.UsoDosMotores(new List<KeyValuePair<string, double>>(), "luid_0x00000000_0x0000C171") == 0, "sem nada rodando: 0");

            // Placas no formato que a GPU Engine do Windows dá.
            List<GpuWindows.Placa> mista = new List<GpuWindows.Placa>
            {
                new GpuWindows.Placa { Adapter = 1, Nome = "Microsoft Basic Render Driver", Perf = true, Dedicada = 0 },
                new GpuWindows.Placa { Adapter = 2, Nome = "AMD Radeon(TM) Graphics", Perf = true, Dedicada = 512 * 1048576UL },
                new GpuWindows.Placa { Adapter = 3, Nome = "AMD Radeon RX 6600", Perf = true, Dedicada = 8192UL * 1048576UL },
                new GpuWindows.Placa { Adapter = 4, Nome = "NVIDIA GeForce RTX 4090", Perf = false, Dedicada = 24576UL * 1048576UL }
            };
            // Expected pick is adapter 3. The basic render driver is excluded, and adapter 4 is
            // not measured (Perf false) despite its 24576 MB. Of the rest, the 8192 MB card beats
            // the 512 MB one.
            GpuWindows.Placa prin = GpuWindows.Escolher(mista);
            A(prin != null && prin.Adapter == 3,
                "escolhe a Radeon RX dedicada, não a integrada, nem a Microsoft, nem a que o Windows não mede (" + (prin == null ? "nada" : prin.Nome) + ")");
            A(GpuWindows.Escolher(new List<GpuWindows.Placa> { mista[0] }) == null, "só a Microsoft Basic Render: nenhuma placa");
            // Notebook sem placa dedicada: a Intel integrada é a única e tem de ser a usada.
            GpuWindows.Placa soIntel = new GpuWindows.Placa { Adapter = 5, Nome = "Intel(R) UHD Graphics 630", Perf = true,
                Temp = 0, Dedicada = 128UL * 1048576UL };
            // With only the basic render driver and the integrated card, the integrated card must
            // be picked. Its Temp of 0 must not count as valid, while 41.5 counts and a null card
            // does not.
            GpuWindows.Placa soIntelEsc = GpuWindows.Escolher(new List<GpuWindows.Placa> { mista[0], soIntel });
            A(ReferenceEquals(soIntelEsc, soIntel) && GpuWindows.TemperaturaValida(soIntelEsc) == false,
                "PC só com vídeo Intel: usa ele, mas sem temperatura (o termômetro da placa não aparece)");
            A(GpuWindows.TemperaturaValida(new GpuWindows.Placa { Perf = true, Temp = 41.5D })
                && !GpuWindows.TemperaturaValida(null),
                "temperatura de verdade vale; sem placa não vale");

            // ---- médio: o Windows de verdade, em máquina Windows ----
            L("--- MEDIO: placa de verdade pelo Windows x nvidia-smi");
            GpuWindows gw = new GpuWindows();
            try
            {
                // If no card opens, the remaining stages are skipped and the count so far is
                // returned. The finally block still disposes the reader.
                bool abriu = gw.Abrir();
                A(abriu, "abriu: " + gw.Nome + " | " + gw.Erro + " | memoria total " + (gw.VramTotalMb.HasValue ? gw.VramTotalMb.Value.ToString("0") + " MB" : "?"));
                if (!abriu)
                {
                    L("RESULTADO: " + falhas + " falhas");
                    return falhas;
                }

                // The wait gives the armed usage measure time before sampling. Only reads that
                // have a usage value go into usos, so a Count of 5 needs all five to report one.
                gw.Ler();                 // a primeira só arma o medidor de uso
                Thread.Sleep(1100);
                List<double> usos = new List<double>();
                GpuWindows.Leitura ultima = null;
                for (int i = 0; i < 5; i++)
                {
                    ultima = gw.Ler();
                    if (ultima.Uso.HasValue) { usos.Add(ultima.Uso.Value); }
                    Thread.Sleep(1000);
                }
                L("windows: temp " + ultima.Temp + " | uso " + string.Join(" ", usos.Select(u => u.ToString("0")))
                    + " | vram " + (ultima.VramMb.HasValue ? ultima.VramMb.Value.ToString("0") : "?") + " MB | ventoinha " + ultima.FanRpm + " rpm");
                // The bounds are exclusive, so 15 and 100 both fail.
                A(ultima.Temp.HasValue && ultima.Temp > 15 && ultima.Temp < 100, "temperatura entregue pelo Windows (" + ultima.Temp + ")");
                A(usos.Count() == 5 && usos.All(u => u >= 0 && u <= 100), "uso lido 5 vezes, entre 0 e 100");
                A(ultima.VramMb.HasValue && ultima.VramMb > 50, "memória usada lida");

                string smi = Sensores.CaminhoNvidiaSmi;
                if (smi != null)
                {
                    // Asks for three comma-separated numbers without units. They are parsed in
                    // invariant culture as temperature, used MB and total MB.
                    ProcessStartInfo si = new ProcessStartInfo(smi, "--query-gpu=temperature.gpu,memory.used,memory.total --format=csv,noheader,nounits")
                    { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true };
                    Process p = Process.Start(si);
                    string saida = p.StandardOutput.ReadToEnd().Trim();
                    p.WaitForExit(5000);
                    double[] smiVals = saida.Split(',').Select(x => double.Parse(x.Trim(), CultureInfo.InvariantCulture)).ToArray();
                    GpuWindows.Leitura compara = gw.Ler();
                    L("nvidia-smi: temp " + smiVals[0] + " | vram " + smiVals[1] + " de " + smiVals[2] + " MB");
                    A(compara.Temp.HasValue && Math.Abs(compara.Temp.Value - smiVals[0]) <= 4,
                        "temperatura bate com o nvidia-smi (Windows " + compara.Temp + " x " + smiVals[0] + ")");
                    // Used memory may differ by 200 MB or 20%, whichever is larger: 3000 MB allows
                    // 600, and 500 MB allows 200. Temperature allows 4 degrees and total memory
                    // 10%.
                    A(compara.VramMb.HasValue && Math.Abs(compara.VramMb.Value - smiVals[1]) <= Math.Max(200, smiVals[1] * 0.2),
                        "memória usada bate com o nvidia-smi (" + (compara.VramMb ?? 0).ToString("0") + " x " + smiVals[1] + " MB)");
                    A(gw.VramTotalMb.HasValue && Math.Abs(gw.VramTotalMb.Value - smiVals[2]) <= smiVals[2] * 0.1,
                        "memória total bate (" + (gw.VramTotalMb ?? 0).ToString("0") + " x " + smiVals[2] + " MB)");
                }
                else { L("sem nvidia-smi neste PC: sem comparação"); }
            }
            finally { gw.Dispose(); }

            string diag = GpuWindows.Relatorio();
            L("relatório do suporte:" + Environment.NewLine + diag.TrimEnd());
            A(diag.Contains("* ") && diag.Contains("temperatura:"), "relatório marca a placa escolhida e mostra a temperatura");

            // ---- pesado: carga e abre-fecha várias vezes (a mesma rota do Monitor e do HUD) ----
            L("--- PESADO: carga, abre e fecha, e o Monitor/HUD usando o caminho do Windows");
            // Counts handles before and after 200 cycles. The forced collection runs finalizers
            // first, so only handles still held are counted, and the growth must stay under 60.
            int alcas = Process.GetCurrentProcess().HandleCount;
            Stopwatch cronometro = Stopwatch.StartNew();
            for (int ciclo = 0; ciclo < 200; ciclo++)
            {
                GpuWindows trabalho = new GpuWindows();
                try { trabalho.Abrir(); trabalho.Ler(); }
                finally { trabalho.Dispose(); }
            }
            long tempo = cronometro.ElapsedMilliseconds;
            GC.Collect(); GC.WaitForPendingFinalizers();
            int alcasDepois = Process.GetCurrentProcess().HandleCount;
            // Abrir e fechar o leitor não pode deixar alça do Windows para trás.
            A(alcasDepois - alcas < 60, "200 abre-e-fecha sem vazar alça do Windows (" + alcas + " -> " + alcasDepois + ", " + tempo + " ms)");

            // 500 leituras em sequência.
            GpuWindows sequencia = new GpuWindows();
            try
            {
                sequencia.Abrir();
                cronometro.Restart();
                // 500 reads within 10 s means under 20 ms per read on average.
                for (int i = 0; i < 500; i++) { sequencia.Ler(); }
                A(cronometro.ElapsedMilliseconds < 10000, "500 leituras em " + cronometro.ElapsedMilliseconds + " ms");
            }
            finally { sequencia.Dispose(); }

            // A rota de verdade: a troca ligada, o Sensores do Monitor e do HUD leem pelo caminho do Windows.
            Environment.SetEnvironmentVariable("MAGO_GPU_WINDOWS", "1");
            Sensores sens = new Sensores(true);
            try
            {
                // Takes a first sample and waits over a second, as with Ler above, before taking
                // the sample that is checked.
                sens.Amostrar(); Thread.Sleep(1100);
                Amostra am = sens.Amostrar();
                A(am.GpuTemp.HasValue && am.GpuPct.HasValue && !string.IsNullOrEmpty(am.GpuNome) && sens.ProcessoGpu == null,
                    "Monitor e HUD sem nvidia-smi: " + am.GpuNome + " " + am.GpuPct + "% " + am.GpuTemp + " °C (sem abrir o nvidia-smi)");
                HudDados dados = new HudDados { Amostra = am };
                // The gputemp text must end in °C and the gpu text in %.
                A(HudJanela.Texto("gputemp", dados).EndsWith("°C") && HudJanela.Texto("gpu", dados).EndsWith("%"),
                    "HUD mostra " + HudJanela.Texto("gpu", dados) + " " + HudJanela.Texto("gputemp", dados));
            }
            finally { sens.Dispose(); }
            Environment.SetEnvironmentVariable("MAGO_GPU_WINDOWS", null);

            // A luz de temperatura da bandeja: uma thread de fundo lê a placa pelo Windows.
            SensorGpu.Ligar();
            // 4.5 s leaves time for the thread's first open and read and a couple of 2 s passes.
            // Graus stays at -1 without a reading, which fails the check.
            Thread.Sleep(4500);
            A(SensorGpu.Graus > 15 && SensorGpu.Graus < 100, "luz de temperatura: leitor da bandeja entrega " + SensorGpu.Graus + " °C");
            L("RESULTADO: " + falhas + " falhas");
            return falhas;
        }
    }
}
