/*
 * Reads the processor temperature through the PawnIO native library and keeps the latest value for
 * other threads, and also records startup timestamps. SensorCpu starts one background thread that
 * builds a TempCpu and calls Abrir until it succeeds, retrying every 30 seconds. Once open, the
 * thread calls Ler every 2 seconds and publishes whole degrees, or -1, through volatile fields.
 * TempCpu loads the library, opens a handle, loads an embedded module chosen by CPU vendor and
 * converts raw AMD SMN or Intel MSR values to degrees, and Testar exercises that whole path and
 * SensorCpu while writing a log. TemposLuzes collects elapsed-time lines only after Comecar has
 * run; Marcar, Salvar and ParaRelatorio depend on that.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Microsoft.Win32;

namespace CydaZo
{
	public partial class Tela
	{
		/// <summary>
		/// Groups a size, a minimum size and a position as six doubles; being a struct, assigning
		/// it copies all six fields.
		/// </summary>
		internal struct Caixa
		{
			public double Largura;

			public double Altura;

			public double MinLargura;

			public double MinAltura;

			public double Esquerda;

			public double Topo;
		}
	}

	// Leitura contínua da temperatura do processador (MSR/SMN via PawnIO)
	// usada pelo HUD e pelas luzes.
	public static class SensorCpu
	{
		/// <summary>
		/// Last published reading in whole degrees, where -1 means no valid reading yet or the last
		/// read failed; volatile because the sensor thread writes it while other threads read it.
		/// </summary>
		private static volatile int graus = -1;

		/// <summary>
		/// Error text from the last failed open or read; it is cleared only when an open succeeds.
		/// </summary>
		private static volatile string erro = "";

		/// <summary>
		/// Once set this is never cleared, so a later Ligar returns without starting another
		/// thread.
		/// </summary>
		private static Thread linha;

		public static int Graus
		{
			get { return graus; }
		}

		public static string Erro
		{
			get { return erro; }
		}

		public static bool Suportado
		{
			get
			{
				// Returns an empty string when the registry value is missing or unreadable, so
				// both checks fail and the property is false.
				string nomeDoProcessador = TempCpu.NomeDoProcessador();
				return nomeDoProcessador.IndexOf("AMD", StringComparison.OrdinalIgnoreCase) >= 0 || nomeDoProcessador.IndexOf("Intel", StringComparison.OrdinalIgnoreCase) >= 0;
			}
		}

		public static void Ligar()
		{
			if (linha != null || !SensorCpu.Suportado)
			{
				return;
			}
			linha = new Thread(delegate()
			{
				TempCpu tempCpu = null;
				// MinValue makes the first pass try to open immediately.
				DateTime proximaTentativa = DateTime.MinValue;
				while (true)
				{
					try
					{
						// A reader is only created while none exists; after a successful open the
						// same reader is kept for the life of the thread.
						if (tempCpu == null && DateTime.Now >= proximaTentativa)
						{
							TempCpu nova = new TempCpu();
							if (nova.Abrir())
							{
								tempCpu = nova;
								SensorCpu.erro = "";
							}
							else
							{
								SensorCpu.erro = nova.Erro;
								nova.Dispose();
								// The failed reader is disposed and the next attempt waits at
								// least 30 seconds, with no readings published meanwhile.
								proximaTentativa = DateTime.Now.AddSeconds(30.0);
							}
						}
						if (tempCpu != null)
						{
							double leitura = tempCpu.Ler();
							// NaN from Ler becomes -1; otherwise the value is rounded, e.g. 47.6
							// gives 48.
							SensorCpu.graus = double.IsNaN(leitura) ? -1 : (int)Math.Round(leitura);
						}
					}
					catch (Exception ex)
					{
						// tempCpu is left as it was, so the next pass reads again from the same
						// reader.
						SensorCpu.erro = ex.Message;
						SensorCpu.graus = -1;
					}
					// The 2-second period applies after errors too, which keeps a failing loop
					// from spinning.
					Thread.Sleep(2000);
				}
			})
			{
				// A background thread lets the process exit even though the loop never ends.
				IsBackground = true,
				Name = "Temperatura do processador"
			};
			linha.Start();
		}
	}

    /// <summary>
    /// Owns one PawnIO handle: Abrir must succeed before Ler returns numbers, and Dispose closes
    /// the handle. The trava lock serialises Ler and Dispose, so the handle is never closed in the
    /// middle of a read.
    /// </summary>
    public class TempCpu : IDisposable
    {
        // Registro SMN da temperatura na AMD.
        private const uint SmnTemperatura = 0x00059800;
        // Intel: TjMax no MSR alvo (bits 23:16), depois a leitura do pacote ou do núcleo.
        private const uint MsrAlvo = 0x1A2;
        private const uint MsrPacote = 0x1B1;
        private const uint MsrNucleo = 0x19C;

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr LoadLibraryW(string caminho);

        [DllImport("kernel32.dll", CharSet = CharSet.Ansi)]
        private static extern IntPtr GetProcAddress(IntPtr modulo, string nome);

        /// <summary>
        /// Every native call reports failure with a negative return value, and the methods below
        /// treat it that way.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int FnAbrir(out IntPtr h);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int FnCarregar(IntPtr h, byte[] blob, UIntPtr tamanho);
        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        private delegate int FnExecutar(IntPtr h, string nome, ulong[] entrada, UIntPtr nEntrada, [Out] ulong[] saida, UIntPtr nSaida, out UIntPtr escritos);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int FnFechar(IntPtr h);

        private FnExecutar executar;
        private FnFechar fechar;
        /// <summary>
        /// Zero means closed; Ler and Fechar both test it before using the handle.
        /// </summary>
        private IntPtr h = IntPtr.Zero;
        private bool amd;
        private double deslocamento;
        /// <summary>
        /// Intel default, kept when the target MSR cannot be read or its field lies outside
        /// 60..125.
        /// </summary>
        private int tjMax = 100;
        private readonly object trava = new object();
        public string Erro = "";
        public string Nome = "";
        public string Metodo = "";

        // Nome da CPU pelo registro, sem depender de WMI.
        public static string NomeDoProcessador()
        {
            try
            {
                using (RegistryKey chave = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0"))
                {
                    string s = chave == null ? null : chave.GetValue("ProcessorNameString") as string;
                    return (s ?? "").Trim();
                }
            }
            catch
            {
                return "";
            }
        }

        // Folga do Tctl: Ryzen 1600X, 1700X e 1800X usam 20 °C, 2700X usa
        // 10 °C, Threadripper 19xx/29xx usa 27 °C e os demais 0 °C.
        public static double DeslocamentoTctl(string nome)
        {
            // Matching is a case-sensitive substring test, so "AMD Ryzen 7 1700X Eight-Core"
            // returns 20 and "AMD Ryzen 5 2600" falls through to 0.
            foreach (string s in new[] { "1600X", "1700X", "1800X" })
            {
                if (nome.Contains(s))
                {
                    return 20.0;
                }
            }
            if (nome.Contains("2700X"))
            {
                return 10.0;
            }
            if (nome.Contains("Threadripper 19") || nome.Contains("Threadripper 29"))
            {
                return 27.0;
            }
            return 0.0;
        }

        // Bits 31:21 em passos de 0,125 °C, bit 19 desloca -49, menos o
        // deslocamento do Tctl.
        public static double GrausAmd(uint cru, double desloc)
        {
            // Example: 0x28800000 shifted right by 21 is 324, the mask keeps 11 bits, and 324 ×
            // 0.125 = 40.5; with bit 19 also set (0x28880000) the result is -8.5.
            double g = ((cru >> 21) & 0x7FF) * 0.125;
            if ((cru & 0x80000u) != 0)
            {
                g -= 49.0;
            }
            return g - desloc;
        }

        public bool Abrir()
        {
            try
            {
                Nome = NomeDoProcessador();
                // The vendor is chosen by substring, the same test Suportado uses, and picks both
                // the module and the conversion in Ler.
                amd = Nome.IndexOf("AMD", StringComparison.OrdinalIgnoreCase) >= 0;
                bool intel = Nome.IndexOf("Intel", StringComparison.OrdinalIgnoreCase) >= 0;
                if (!amd && !intel)
                {
                    Erro = "processador desconhecido (" + Nome + ")";
                    return false;
                }

                // Each precondition is checked before any native library is loaded, and each
                // failure leaves a specific message in Erro.
                if (!Sistema.EhAdmin())
                {
                    Erro = "precisa de administrador";
                    return false;
                }
                string dll = SmbusPawnIO.AcharDll();
                if (dll == null)
                {
                    Erro = "PawnIO nao instalado";
                    return false;
                }
                byte[] blob = Recurso(amd ? "AMDFamily17.bin" : "IntelMSR.bin");
                if (blob == null)
                {
                    Erro = "modulo nao embutido";
                    return false;
                }

                IntPtr modulo = LoadLibraryW(dll);
                if (modulo == IntPtr.Zero)
                {
                    Erro = "nao carregou " + dll;
                    return false;
                }
                IntPtr pAbrir = GetProcAddress(modulo, "pawnio_open");
                IntPtr pCarregar = GetProcAddress(modulo, "pawnio_load");
                IntPtr pExecutar = GetProcAddress(modulo, "pawnio_execute");
                IntPtr pFechar = GetProcAddress(modulo, "pawnio_close");
                // pawnio_close is optional; without it, Fechar only forgets the handle.
                if (pAbrir == IntPtr.Zero || pCarregar == IntPtr.Zero || pExecutar == IntPtr.Zero)
                {
                    Erro = "PawnIOLib sem as funcoes esperadas";
                    return false;
                }
                executar = (FnExecutar)Marshal.GetDelegateForFunctionPointer(pExecutar, typeof(FnExecutar));
                if (pFechar != IntPtr.Zero)
                {
                    fechar = (FnFechar)Marshal.GetDelegateForFunctionPointer(pFechar, typeof(FnFechar));
                }

                // The handle arrives through the out parameter; on a negative status it is reset
                // to zero so Ler keeps returning NaN.
                int res = ((FnAbrir)Marshal.GetDelegateForFunctionPointer(pAbrir, typeof(FnAbrir)))(out h);
                if (res < 0)
                {
                    Erro = "pawnio_open 0x" + res.ToString("X8");
                    h = IntPtr.Zero;
                    return false;
                }
                // The module bytes are passed with their length; if loading fails, the open handle
                // is closed before returning.
                res = ((FnCarregar)Marshal.GetDelegateForFunctionPointer(pCarregar, typeof(FnCarregar)))(h, blob, new UIntPtr((uint)blob.Length));
                if (res < 0)
                {
                    Erro = "processador sem suporte (pawnio_load 0x" + res.ToString("X8") + ")";
                    Fechar();
                    return false;
                }

                if (amd)
                {
                    deslocamento = DeslocamentoTctl(Nome);
                    Metodo = "AMD SMN 0x59800" + (deslocamento > 0 ? " (Tctl -" + deslocamento + ")" : "");
                }
                else
                {
                    ulong cru;
                    if (LerMsr(MsrAlvo, out cru))
                    {
                        // TjMax sits in bits 23:16, e.g. a raw value of 0x00640000 gives 100.
                        int t = (int)((cru >> 16) & 0xFF);
                        if (t >= 60 && t <= 125)
                        {
                            tjMax = t;
                        }
                    }
                    Metodo = "Intel MSR 0x1B1, TjMax " + tjMax;
                }

                // A trial read checks the whole path. On NaN, Ler has already set Erro, which is
                // kept behind the prefix, and the handle is closed.
                double teste = Ler();
                if (double.IsNaN(teste))
                {
                    Erro = "leitura invalida: " + Erro;
                    Fechar();
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                // Any unexpected exception is reported as type and message rather than thrown to
                // the caller.
                Erro = ex.GetType().Name + ": " + ex.Message;
                return false;
            }
        }

        // Os módulos do PawnIO vêm embutidos no executável (recursos).
        private static byte[] Recurso(string nome)
        {
            // The name must match the manifest resource name exactly; null tells Abrir the module
            // is absent.
            using (Stream s = typeof(TempCpu).Assembly.GetManifestResourceStream(nome))
            {
                if (s == null)
                {
                    return null;
                }
                MemoryStream m = new MemoryStream();
                s.CopyTo(m);
                return m.ToArray();
            }
        }

        private bool Executar(string nome, ulong entrada, out ulong saida)
        {
            // Exactly one value goes in and one comes out. The count written is ignored, and saida
            // takes s[0] even on failure, which stays 0 if the native side wrote nothing.
            ulong[] s = new ulong[1];
            UIntPtr esc;
            int res = executar(h, nome, new ulong[] { entrada }, new UIntPtr(1), s, new UIntPtr(1), out esc);
            saida = s[0];
            return res >= 0;
        }

        private bool LerMsr(uint msr, out ulong valor)
        {
            return Executar("ioctl_read_msr", msr, out valor);
        }

        // Graus do processador. NaN se não leu ou fora da faixa.
        public double Ler()
        {
            lock (trava)
            {
                if (h == IntPtr.Zero)
                {
                    return double.NaN;
                }
                try
                {
                    double g;
                    if (amd)
                    {
                        ulong cru;
                        if (!Executar("ioctl_read_smn", SmnTemperatura, out cru))
                        {
                            Erro = "ioctl_read_smn falhou";
                            return double.NaN;
                        }
                        g = GrausAmd((uint)cru, deslocamento);
                    }
                    else
                    {
                        ulong cru;
                        // The package MSR is read first, and the core MSR is tried only if that
                        // read fails.
                        if (!LerMsr(MsrPacote, out cru) && !LerMsr(MsrNucleo, out cru))
                        {
                            Erro = "ioctl_read_msr falhou";
                            return double.NaN;
                        }
                        // Bits 22:16 hold how far below TjMax the reading is; with TjMax 100 and a
                        // field of 40 the result is 60 degrees.
                        g = tjMax - ((int)((cru >> 16) & 0x7F));
                    }
                    // Values outside 5..115 become NaN, and the rejected value is recorded in
                    // Erro.
                    if (g < 5 || g > 115)
                    {
                        Erro = "fora da faixa (" + g + ")";
                        return double.NaN;
                    }
                    return g;
                }
                catch (Exception ex)
                {
                    Erro = ex.Message;
                    return double.NaN;
                }
            }
        }

        private void Fechar()
        {
            if (h != IntPtr.Zero)
            {
                // Close errors are swallowed and the handle is zeroed either way, so a second call
                // does nothing.
                try { if (fechar != null) fechar(h); } catch { }
                h = IntPtr.Zero;
            }
        }

        public void Dispose()
        {
            lock (trava)
            {
                Fechar();
            }
        }

        // Lê 10 vezes parado, queima os processadores e lê de novo.
        public static int Testar(string rel, string queimador)
        {
            // Each log line rewrites the whole report file, so a partial report survives if the
            // test stops midway.
            StringBuilder log = new StringBuilder();
            Action<string> L = delegate(string s)
            {
                log.AppendLine(DateTime.Now.ToString("HH:mm:ss") + " " + s);
                File.WriteAllText(rel, log.ToString());
            };
            int falhas = 0;
            Action<bool, string> chk = delegate(bool c, string t)
            {
                if (!c)
                {
                    falhas++;
                }
                L((c ? "ok     " : "FALHA  ") + t);
            };

            // These checks need no hardware and run before any reader is opened.
            chk(Math.Abs(GrausAmd(0x28800000, 0) - 40.5) < 0.01, "conta do Tctl: cru 0x28800000 = 40,5 graus");
            chk(Math.Abs(GrausAmd(0x28880000, 0) - -8.5) < 0.01, "bit 19 desloca -49");
            chk((DeslocamentoTctl("AMD Ryzen 7 2700X Eight-Core Processor") == 10) && (DeslocamentoTctl("AMD Ryzen 5 2600 Six-Core Processor") == 0), "tabela de folga do Tctl");

            using (TempCpu t = new TempCpu())
            {
                bool abriu = t.Abrir();
                L("processador: " + t.Nome + " | metodo: " + t.Metodo + " | erro: " + t.Erro);
                chk(abriu, "abriu a leitura");
                if (!abriu)
                {
                    // Returns the failure count so far and skips every hardware check.
                    return falhas;
                }

                List<double> parado = new List<double>();
                for (int i = 0; i < 10; i++)
                {
                    parado.Add(t.Ler());
                    Thread.Sleep(500);
                }
                L("parado: " + string.Join(" ", parado));
                double media = 0;
                foreach (double g in parado)
                {
                    media += g;
                }
                media /= parado.Count;
                // Fails if any sample is NaN or if the mean of the ten lies outside 15..75.
                chk(!parado.Exists(delegate(double v) { return double.IsNaN(v); }) && media > 15 && media < 75, "parado entre 15 e 75 graus (" + media.ToString("0.0") + ")");

                Stopwatch relogio = Stopwatch.StartNew();
                // 2000 reads within 5 seconds means under 2.5 ms per read.
                for (int i = 0; i < 2000; i++)
                {
                    t.Ler();
                }
                L("2000 leituras em " + relogio.ElapsedMilliseconds + " ms");
                chk(relogio.ElapsedMilliseconds < 5000, "leitura rapida");

                if (queimador != null && File.Exists(queimador))
                {
                    // The burner receives the logical processor count as its argument and runs
                    // without a window for about 40 half-second samples before it is killed.
                    Process q = Process.Start(new ProcessStartInfo(queimador, Environment.ProcessorCount.ToString()) { CreateNoWindow = true, UseShellExecute = false });
                    double max = 0;
                    List<double> queimado = new List<double>();
                    for (int i = 0; i < 40; i++)
                    {
                        Thread.Sleep(500);
                        double g = t.Ler();
                        queimado.Add(g);
                        // max starts at 0, and NaN samples never compare greater, so failed reads
                        // are ignored here.
                        if (g > max)
                        {
                            max = g;
                        }
                    }
                    try { q.Kill(); } catch { }
                    L("100%: " + string.Join(" ", queimado));
                    chk(max >= media + 5, "com o processador a 100% subiu pelo menos 5 graus (max " + max.ToString("0.0") + ")");

                    List<double> resfriando = new List<double>();
                    for (int i = 0; i < 30; i++)
                    {
                        Thread.Sleep(500);
                        resfriando.Add(t.Ler());
                    }
                    L("solto: " + string.Join(" ", resfriando));
                    // Only the last of the 30 cooling samples is compared against the peak.
                    chk(resfriando[resfriando.Count - 1] < max - 3, "depois de soltar voltou a descer");
                }
            }

            // A fonte que o HUD e as luzes usam tem que dar a temperatura.
            SensorCpu.Ligar();
            // The test reader was disposed when the using block ended, before SensorCpu opens its
            // own.
            List<int> sensor = new List<int>();
            for (int i = 0; i < 12; i++)
            {
                Thread.Sleep(500);
                sensor.Add(SensorCpu.Graus);
            }
            L("SensorCpu: " + string.Join(" ", sensor) + " | erro: " + SensorCpu.Erro);
            // A -1 from SensorCpu fails this check, as does any reading of 100 or more.
            chk(sensor[sensor.Count - 1] > 15 && sensor[sensor.Count - 1] < 100, "leitor continuo do HUD e das luzes entrega a temperatura");

            L("RESULTADO: " + falhas + " falhas");
            return falhas;
        }
    }

	// Marcas de tempo da inicialização, gravadas em arquivo e incluídas no relatório.
	public static class TemposLuzes
	{
		/// <summary>
		/// One lock guards both the list and the stopwatch for every member.
		/// </summary>
		private static readonly object trava = new object();

		private static readonly List<string> linhas = new List<string>();

		private static readonly Stopwatch relogio = new Stopwatch();

		public static string Arquivo
		{
			get { return Path.Combine(Sistema.PastaDados, "luzes-tempos.txt"); }
		}

		public static void Comecar()
		{
			lock (trava)
			{
				linhas.Clear();
				// Restart zeroes the clock and starts it, setting the reference point for Marcar.
				relogio.Restart();
				string text = "?";
				try
				{
					text = (DateTime.Now - Process.GetCurrentProcess().StartTime).TotalSeconds.ToString("0.0") + " s";
				}
				catch
				{
				}
				// The uint cast keeps the uptime positive after TickCount wraps to negative
				// values.
				linhas.Add("Começou em " + DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss") + " | PC ligado há " + (((uint)Environment.TickCount / 1000u)) + " s | Mago Booster aberto há " + text);
			}
		}

		public static void Marcar(string etapa)
		{
			lock (trava)
			{
				// Sem Comecar não há ponto zero para a marca.
				if (!relogio.IsRunning)
				{
					return;
				}
				// At 200 lines the cap is reached, and further marks are dropped without notice.
				if (linhas.Count >= 200)
				{
					// Limite para a lista não crescer sem fim.
					return;
				}
				// Example: at 1234 ms this gives "+" followed by "1.2" padded to six characters,
				// formatted with the current culture.
				linhas.Add("+" + (relogio.ElapsedMilliseconds / 1000.0).ToString("0.0").PadLeft(6) + " s  " + etapa);
			}
		}

		public static void Salvar()
		{
			// The text is copied under the lock first; every file error is ignored, so saving
			// never throws.
			string tempos = Texto();
			try
			{
				Directory.CreateDirectory(Path.GetDirectoryName(Arquivo));
			}
			catch
			{
			}
			try
			{
				// The UTF8Encoding(true) argument writes a byte order mark at the start of the
				// file.
				File.WriteAllText(Arquivo, tempos, new UTF8Encoding(true));
			}
			catch
			{
			}
		}

		public static string Texto()
		{
			lock (trava)
			{
				return string.Join(Environment.NewLine, linhas.ToArray());
			}
		}

		public static string ParaRelatorio()
		{
			string text = Texto();
			// If nothing was recorded in memory, the previously saved file is returned instead,
			// trimmed, or an empty string if it cannot be read.
			if (text.Length > 0)
			{
				return text;
			}
			try
			{
				if (File.Exists(Arquivo))
				{
					return File.ReadAllText(Arquivo).Trim();
				}
			}
			catch
			{
			}
			return "";
		}
	}
}
