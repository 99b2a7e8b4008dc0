using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.Windows.Forms;

namespace CydaZo {
 /// <summary>
 /// Uma leitura do sistema: CPU, RAM, GPU, rede, discos e processos.
 ///
 /// A GPU vem do nvidia-smi quando ele existe; sem ele, dos contadores de GPU do Windows.
 /// </summary>
 public class Amostra {
  public double Cpu;
  public double[] Nucleos;          // null se o Windows nao devolveu os tempos por nucleo
  public double RamPct;
  public ulong RamUsada;
  public ulong RamTotal;
  public string GpuNome;
  public double? GpuPct;
  public double? GpuTemp;
  public double? GpuVramUsada;
  public double? GpuVramTotal;
  public double? GpuWatts;
  public double? GpuFan;
  public double RedeDown;           // bytes por segundo
  public double RedeUp;
  public List<DiscoAmostra> Discos;
  public List<ProcAmostra> TopCpu;
  public int Processos;
  public TimeSpan Ligado;
 }

 public class DiscoAmostra {
  public string Nome;
  public double Ocupado;
  public double Leitura;
  public double Escrita;
 }

 public class ProcAmostra {
  public string Nome;
  public double Cpu;   // % de CPU no periodo
  public long Ram;
 }

 /// <summary>
 /// Coleta as amostras. Discos e processos sao lidos em ciclos alternados; em modo
 /// leve nenhum dos dois e lido.
 /// </summary>
 public class Sensores : IDisposable {
  /// <summary>
  /// FILETIME counters in 100 ns units; the kernel time includes the idle time, so kernel plus user
  /// is the total.
  /// </summary>
  [DllImport("kernel32.dll")] static extern bool GetSystemTimes(out long idle, out long kernel, out long user);
  [DllImport("ntdll.dll")] static extern int NtQuerySystemInformation(int classe, IntPtr buffer, int tamanho, out int retorno);
  [DllImport("kernel32.dll")] static extern ulong GetTickCount64();

  /// <summary>Caminho do nvidia-smi se a pessoa tiver uma NVIDIA, null se não (AMD, Intel).</summary>
  public static string CaminhoNvidiaSmi {
   get {
    string system32 = Path.Combine(Environment.SystemDirectory, "nvidia-smi.exe");
    if (File.Exists(system32)) {
     return system32;
    }
    string programa = @"C:\Program Files\NVIDIA Corporation\NVSMI\nvidia-smi.exe";
    return File.Exists(programa) ? programa : null;
   }
  }

  public static bool TemNvidiaSmi {
   get { return CaminhoNvidiaSmi != null; }
  }

  long idleAnt, kernAnt, userAnt;
  long[] nucIdleAnt, nucTotAnt;
  long redeRxAnt, redeTxAnt;
  DateTime redeQuando;
  DateTime procQuando;
  readonly Dictionary<int, TimeSpan> procAnt = new Dictionary<int, TimeSpan>();
  List<DiscoAmostra> discosCache;
  List<ProcAmostra> topCache;
  int processosCache;
  int ciclo;
  /// <summary>
  /// Volatile because nvidia-smi output arrives on a thread-pool thread while the sampling reads
  /// the last line.
  /// </summary>
  volatile string linhaGpu;
  Process gpu;
  GpuWindows gpuWin;     // leitura pelos contadores do Windows, sem subprocesso
  bool encerrado;
  readonly bool leve;

  /// <summary>Processo do nvidia-smi, se estiver rodando.</summary>
  public Process ProcessoGpu {
   get { return gpu; }
  }

  public Sensores() : this(false) {
  }

  /// <summary>
  /// Modo leve: nao le discos nem processos.
  /// </summary>
  public Sensores(bool leve) {
   this.leve = leve;
   long i, k, u;
   GetSystemTimes(out i, out k, out u);
   idleAnt = i;
   kernAnt = k;
   userAnt = u;
   // This first read only sets the baselines, so the first Amostrar already has a real interval to
   // compare.
   LerNucleos();
   LerRede();
   if (!leve) {
    LerProcessos();
   }
   IniciarGpu();
  }

  public Amostra Amostrar() {
   var a = new Amostra();

   ciclo++;
   long idle, kern, user;
   GetSystemTimes(out idle, out kern, out user);
   // Example: 300 idle ticks out of 1000 total give 100 × (1 − 0.3) = 70%.
   long di = idle - idleAnt, dt = (kern - kernAnt) + (user - userAnt);
   a.Cpu = dt <= 0 ? 0 : Limitar(100.0 * (1.0 - (double)di / dt));
   idleAnt = idle; kernAnt = kern; userAnt = user;
   a.Nucleos = LerNucleos();

   var ram = Maquina.Memoria();
   a.RamTotal = ram.ullTotalPhys;
   a.RamUsada = ram.ullTotalPhys - ram.ullAvailPhys;
   a.RamPct = ram.ullTotalPhys == 0 ? 0 : 100.0 * a.RamUsada / ram.ullTotalPhys;

   LerGpu(a);
   LerRede(a);

   if (leve) {
    a.Discos = new List<DiscoAmostra>();
    a.TopCpu = new List<ProcAmostra>();
    a.Ligado = TimeSpan.FromMilliseconds(GetTickCount64());
    return a;
   }

   // Disks are read on odd cycles and processes on even cycles, so each one is refreshed every
   // other sample and cached in between.
   if (ciclo % 2 == 1 || discosCache == null) {
    discosCache = LerDiscos();
   }
   if (ciclo % 2 == 0 || topCache == null) {
    LerProcessos();
   }
   a.Discos = discosCache;
   a.TopCpu = topCache;
   a.Processos = processosCache;
   a.Ligado = TimeSpan.FromMilliseconds(GetTickCount64());
   return a;
  }

  static double Limitar(double v) {
   return v < 0 ? 0 : (v > 100 ? 100 : v);
  }

  /// <summary>
  /// Um valor por processador logico. Cada registro tem 48 bytes, comecando por
  /// idle, kernel e user; o kernel ja inclui o idle.
  /// </summary>
  double[] LerNucleos() {
   int n = Environment.ProcessorCount;
   // The buffer holds 48 bytes per logical processor. The read fails above 64 processors, where
   // ProcessorCount covers only one group.
   IntPtr buf = Marshal.AllocHGlobal(48 * n);
   try {
    int retorno;
    if (NtQuerySystemInformation(8, buf, 48 * n, out retorno) != 0) {
     return null;
    }
    bool primeira = nucIdleAnt == null;
    if (primeira) {
     nucIdleAnt = new long[n];
     nucTotAnt = new long[n];
    }
    var r = new double[n];
    for (int i = 0; i < n; i++) {
     long idle = Marshal.ReadInt64(buf, i * 48);
     long total = Marshal.ReadInt64(buf, i * 48 + 8) + Marshal.ReadInt64(buf, i * 48 + 16);
     long di = idle - nucIdleAnt[i], dt = total - nucTotAnt[i];
     // The first call has no baseline, so every core reports 0.
     r[i] = (primeira || dt <= 0) ? 0 : Limitar(100.0 * (1.0 - (double)di / dt));
     nucIdleAnt[i] = idle;
     nucTotAnt[i] = total;
    }
    return r;
   } finally {
    Marshal.FreeHGlobal(buf);
   }
  }

  /// <summary>
  /// Variável de ambiente pra testar o caminho do Windows numa maquina que ja tem nvidia-smi.
  /// </summary>
  public static bool ForcarWindows {
   get { return Environment.GetEnvironmentVariable("MAGO_GPU_WINDOWS") == "1"; }
  }

  void IniciarGpu() {
   string caminho = ForcarWindows ? null : CaminhoNvidiaSmi;
   if (caminho == null) {
    try {
     // Sem nvidia-smi: tenta os contadores de GPU do Windows.
     var g = new GpuWindows();
     if (g.Abrir()) {
      gpuWin = g;
     } else {
      g.Dispose();           // maquina sem GPU ou sem contador
     }
    } catch {
     // falha aqui: fica sem GPU
    }
    return;
   }
   try {
    // uma linha por segundo, o processo fica rodando ate o Dispose
    var info = new ProcessStartInfo(caminho, "--query-gpu=name,utilization.gpu,temperature.gpu,memory.used,memory.total,power.draw,fan.speed --format=csv,noheader,nounits -lms 1000") {
     UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true
    };
    gpu = new Process { StartInfo = info };
    gpu.OutputDataReceived += (s, e) => {
     // ignora linhas em branco
     if (!string.IsNullOrWhiteSpace(e.Data)) {
      linhaGpu = e.Data;
     }
    };
    gpu.ErrorDataReceived += (s, e) => {
     // stderr descartado
    };
    gpu.Start();
    gpu.BeginOutputReadLine();
    // stderr is read and discarded so that a full pipe cannot block nvidia-smi.
    gpu.BeginErrorReadLine();
   } catch {
    gpu = null;
   }
  }

  /// <summary>
  /// Le a GPU pelos contadores do Windows ou pela ultima linha CSV do nvidia-smi.
  /// </summary>
  void LerGpu(Amostra a) {
   var w = gpuWin;       // uma copia so
   if (w != null) {
    try {
     var l = w.Ler();
     a.GpuNome = w.Nome;
     a.GpuPct = l.Uso;
     a.GpuTemp = l.Temp;
     a.GpuVramUsada = l.VramMb;
     a.GpuVramTotal = l.VramTotalMb;
    } catch {
     // leitura falhou, fica sem GPU nesta amostra
    }
    return;
   }
   string s = linhaGpu;
   if (s == null) {
    return;
   }
   string[] v = s.Split(',').Select(x => x.Trim()).ToArray();
   // Fewer than 7 fields means a partial or unexpected line, which is skipped. Fields such as
   // "[N/A]" become null through Numero.
   if (v.Length < 7) {
    return;
   }
   a.GpuNome = v[0];
   a.GpuPct = Numero(v[1]);
   a.GpuTemp = Numero(v[2]);
   a.GpuVramUsada = Numero(v[3]);
   a.GpuVramTotal = Numero(v[4]);
   a.GpuWatts = Numero(v[5]);
   a.GpuFan = Numero(v[6]);
  }

  static double? Numero(string s) {
   double d;
   // nvidia-smi prints numbers with a dot, so the invariant culture is used whatever the system
   // locale.
   if (!double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out d)) {
    return null;
   }
   return d;
  }

  void LerRede(Amostra a = null) {
   long rx = 0, tx = 0;
   try {
    foreach (NetworkInterface n in NetworkInterface.GetAllNetworkInterfaces()) {
     if (n.OperationalStatus != OperationalStatus.Up) {
      continue;
     }
     if (n.NetworkInterfaceType == NetworkInterfaceType.Loopback || n.NetworkInterfaceType == NetworkInterfaceType.Tunnel) {
      continue;
     }
     IPInterfaceStatistics st = n.GetIPStatistics();
     rx += st.BytesReceived;
     tx += st.BytesSent;
    }
   } catch {
   }
   DateTime agora = DateTime.UtcNow;
   if (a != null) {
    double seg = (agora - redeQuando).TotalSeconds;
    // If the counters drop, for example when an adapter goes down, that sample keeps 0 rather than
    // showing a negative rate.
    if (seg > 0 && rx >= redeRxAnt && tx >= redeTxAnt) {
     a.RedeDown = (rx - redeRxAnt) / seg;
     a.RedeUp = (tx - redeTxAnt) / seg;
    }
   }
   redeRxAnt = rx;
   redeTxAnt = tx;
   // The baseline moves even when no rate was computed, so the next sample measures only its own
   // interval.
   redeQuando = agora;
  }

  static List<DiscoAmostra> LerDiscos() {
   var lista = new List<DiscoAmostra>();
   try {
    using (var busca = new ManagementObjectSearcher("SELECT Name, PercentIdleTime, DiskReadBytesPersec, DiskWriteBytesPersec FROM Win32_PerfFormattedData_PerfDisk_PhysicalDisk")) {
     foreach (ManagementObject m in busca.Get()) {
      string nome = Convert.ToString(m["Name"]);
      // The _Total instance is skipped so that it does not appear as a separate disk.
      if (nome == "_Total") {
       continue;   // soma de todos os discos
      }
      lista.Add(new DiscoAmostra {
       Nome = nome,
       Ocupado = Limitar(100.0 - Convert.ToDouble(m["PercentIdleTime"])),
       Leitura = Convert.ToDouble(m["DiskReadBytesPersec"]),
       Escrita = Convert.ToDouble(m["DiskWriteBytesPersec"])
      });
     }
    }
   } catch {
   }
   return lista;
  }

  void LerProcessos() {
   DateTime agora = DateTime.UtcNow;
   // On the first call procQuando is DateTime.MinValue and procAnt is empty, so no CPU is counted;
   // only the baseline is stored.
   double seg = (agora - procQuando).TotalSeconds;

   var atual = new Dictionary<int, TimeSpan>();
   var somados = new Dictionary<string, ProcAmostra>(StringComparer.OrdinalIgnoreCase);  // mesmo nome somado, sem diferenca de maiusculas
   Process[] procs = Process.GetProcesses();
   processosCache = procs.Length;
   foreach (Process p in procs) {
    try {
     string nome = p.ProcessName;
     if (nome == "Idle" || nome == "System") {
      continue;
     }

     ProcAmostra dono;
     if (!somados.TryGetValue(nome, out dono)) {
      dono = new ProcAmostra { Nome = nome };
      somados[nome] = dono;
     }
     dono.Ram += p.WorkingSet64;

     TimeSpan tempo = p.TotalProcessorTime;
     atual[p.Id] = tempo;
     TimeSpan antes;
     // PID reaproveitado por outro processo da delta negativo: nao conta CPU neste ciclo
     if (seg > 0 && procAnt.TryGetValue(p.Id, out antes) && tempo >= antes) {
      // Example: 0.5 s of CPU over 2 s on 4 processors gives 0.5 / 2 / 4 × 100 = 6.25%, which is a
      // share of the whole machine.
      dono.Cpu += (tempo - antes).TotalSeconds / seg / Environment.ProcessorCount * 100.0;
     }
    } catch {
     // processo que fechou bem entre o GetProcesses e aqui, ou nao deixou olhar pra ele
    } finally {
     p.Dispose();       // solta o handle de cada processo
    }
   }
   // Only the PIDs seen in this pass are kept, so the baseline never holds processes that have
   // exited.
   procAnt.Clear();
   foreach (var kv in atual) {
    procAnt[kv.Key] = kv.Value;
   }
   procQuando = agora;

   // The top 6 are ordered by CPU, with memory breaking ties, which matters on the first pass when
   // every CPU value is 0.
   topCache = somados.Values.OrderByDescending(x => x.Cpu).ThenByDescending(x => x.Ram).Take(6).ToList();
  }

  public void Dispose() {
   if (encerrado) {
    return;
   }
   encerrado = true;
   try {
    // Kill is needed because nvidia-smi runs with -lms and never exits by itself.
    if (gpu != null && !gpu.HasExited) {
     gpu.Kill();
    }
   } catch {
    // processo ja encerrado
   }
   try {
    if (gpuWin != null) {
     gpuWin.Dispose();
    }
   } catch {
   }
  }

 }
}
