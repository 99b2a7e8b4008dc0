using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;

namespace CydaZo {
    // Mede os quadros que cada processo apresenta a partir dos eventos ETW do DXGI
    // (Direct3D 10/11/12) e do D3D9, numa sessão em tempo real, sem injetar nada no jogo.
    public class FpsMedidor : IDisposable
    {
        public const string NomeSessao = "CydaZoFps";
        public const string NomeSessaoTeste = "CydaZoFpsTeste";
        private const ulong PalavraAnalitica = 0x8000000000000000UL;
        private const ulong LeitorInvalido = 0xFFFFFFFFFFFFFFFFUL;
        // Carimbos acima disto são do relógio comum (unidades de 100ns), não do QPC.
        private const long HorarioDeRelogioComum = 100000000000000000L;
        private static readonly Guid Dxgi = new Guid("CA11C036-0102-4A2D-A6AD-F03CFED5D3C9");
        private static readonly Guid D3d9 = new Guid("783ACA0A-790E-4D7F-8451-AA850511C6B9");

        private readonly string nome;
        private ulong sessao;
        private ulong leitor = LeitorInvalido;
        private IntPtr arquivo = IntPtr.Zero;
        private IntPtr nomePtr = IntPtr.Zero;
        private AoEvento callback;
        private Thread linha;
        /// <summary>
        /// This starts at 1 so divisions by it cannot hit zero before Iniciar runs.
        /// </summary>
        private long freqRelogio = 1;   // QueryPerformanceFrequency: o que os nossos QPC andam
        private long freqEvento;        // unidade do carimbo dos eventos, definida no 1o evento
        private long dxgi1, dxgi2, d3d1, d3d2;
        public long Eventos;
        private bool parado;
        private readonly object trava = new object();
        // Carimbos dos quadros por PID.
        private readonly Dictionary<int, List<long>> presents = new Dictionary<int, List<long>>();
        private readonly Dictionary<int, long> chegada = new Dictionary<int, long>();
        // Gravação do quadro a quadro de um único PID.
        private int gravandoPid;
        private List<long> gravados;

        public string Erro = "";

        public FpsMedidor() : this(NomeSessao) { }

        public FpsMedidor(string nomeSessao) { nome = nomeSessao; }

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate void AoEvento(IntPtr registro);

        public bool Iniciar()
        {
            // The struct offsets written below are the x64 layouts.
            if (IntPtr.Size != 8) { Erro = "32bits"; return false; }
            if (!Sistema.EhAdmin()) { Erro = "admin"; return false; }
            QueryPerformanceFrequency(out freqRelogio);

            byte[] b1 = Dxgi.ToByteArray();
            // The GUIDs are split into two longs once, so the callback compares them without
            // allocating.
            dxgi1 = BitConverter.ToInt64(b1, 0);
            dxgi2 = BitConverter.ToInt64(b1, 8);
            byte[] b2 = D3d9.ToByteArray();
            d3d1 = BitConverter.ToInt64(b2, 0);
            d3d2 = BitConverter.ToInt64(b2, 8);

            // A leftover session with the same name would make StartTrace fail, so it is stopped
            // first.
            PararSessao(nome);
            IntPtr props = Propriedades();
            try
            {
                int ret = StartTraceW(out sessao, nome, props);
                if (ret != 0) { Erro = "StartTrace " + ret; return false; }
            }
            finally { Marshal.FreeHGlobal(props); }

            // DXGI e D3D9 numa sessão só: o cálculo não liga de qual API saiu o quadro.
            Guid gd = Dxgi;
            int eDxgi = EnableTraceEx2(sessao, ref gd, 1, 4, PalavraAnalitica, 0UL, 0, IntPtr.Zero);
            Guid g9 = D3d9;
            int eD3d = EnableTraceEx2(sessao, ref g9, 1, 4, PalavraAnalitica, 0UL, 0, IntPtr.Zero);
            // This only fails when both providers fail, since frames from one API are enough.
            if (eDxgi != 0 && eD3d != 0) { Erro = "EnableTrace " + eDxgi; PararSessao(nome); return false; }

            // EVENT_TRACE_LOGFILE (448 bytes, x64): LoggerName, Mode=0x10000100, Callback.
            arquivo = Marshal.AllocHGlobal(448);
            for (int i = 0; i < 448; i++) Marshal.WriteByte(arquivo, i, 0);
            nomePtr = Marshal.StringToHGlobalUni(nome);
            Marshal.WriteIntPtr(arquivo, 8, nomePtr);
            // The mode combines real-time reading with event-record delivery, so the callback
            // receives an EVENT_RECORD and the offsets read in AoChegar refer to that layout.
            Marshal.WriteInt32(arquivo, 28, unchecked((int)0x10000100));
            // The delegate is kept in a field so the collector cannot reclaim it while native code
            // still holds its function pointer.
            callback = AoChegar;
            Marshal.WriteIntPtr(arquivo, 424, Marshal.GetFunctionPointerForDelegate(callback));

            leitor = OpenTraceW(arquivo);
            if (leitor == LeitorInvalido) { Erro = "OpenTrace " + Marshal.GetLastWin32Error(); PararSessao(nome); Liberar(); return false; }

            ulong h = leitor;
            // The handle is copied into a local so the thread uses the value opened here.
            linha = new Thread(() => { ProcessTrace(new[] { h }, 1, IntPtr.Zero, IntPtr.Zero); }) { IsBackground = true, Name = "FPS" };
            linha.Start();
            return true;
        }

        // EVENT_TRACE_PROPERTIES (1144 bytes, x64), com o nome do logger no offset 120.
        private static IntPtr Propriedades()
        {
            IntPtr p = Marshal.AllocHGlobal(1144);
            for (int i = 0; i < 1144; i++) Marshal.WriteByte(p, i, 0);
            Marshal.WriteInt32(p, 0, 1144);       // Wnode.BufferSize
            Marshal.WriteInt32(p, 40, 1);         // Wnode.ClientContext (QPC)
            Marshal.WriteInt32(p, 44, 0x20000);   // Wnode.Flags = WNODE_FLAG_TRACED_GUID
            Marshal.WriteInt32(p, 48, 64);        // BufferSize (KB)
            Marshal.WriteInt32(p, 64, 0x100);     // LogFileMode = EVENT_TRACE_REAL_TIME_MODE
            Marshal.WriteInt32(p, 68, 1);         // FlushTimer
            Marshal.WriteInt32(p, 116, 120);      // LoggerNameOffset
            return p;
        }

        // Derruba uma sessão que tenha ficado aberta.
        public static void PararSessao() { PararSessao(NomeSessao); }

        public static void PararSessao(string nomeSessao)
        {
            IntPtr p = Propriedades();
            // Code 1 stops the session. A failure, such as no session existing, is ignored.
            try { ControlTraceW(0, nomeSessao, p, 1); } finally { Marshal.FreeHGlobal(p); }
        }

        private static long Agora() { QueryPerformanceCounter(out long v); return v; }

        // Guarda o carimbo de cada quadro apresentado e a hora em que chegou.
        private void AoChegar(IntPtr registro)
        {
            // No exception may escape into the native callback, so each event is handled on its
            // own.
            try
            {
                long id1 = Marshal.ReadInt64(registro, 24);
                long id2 = Marshal.ReadInt64(registro, 32);
                int opcode = Marshal.ReadInt16(registro, 40) & 0xFFFF;
                bool dxgi = id1 == dxgi1 && id2 == dxgi2 && (opcode == 42 || opcode == 55);
                bool d3d = id1 == d3d1 && id2 == d3d2 && opcode == 1;
                if (!dxgi && !d3d) return;
                int pid = Marshal.ReadInt32(registro, 12);
                long qpc = Marshal.ReadInt64(registro, 16);
                // The clock is read before taking the lock to keep the locked part short.
                long agora = Agora();   // fora da trava
                Interlocked.Increment(ref Eventos);
                lock (trava)
                {
                    // The first event fixes the time unit for the whole session. Stamps above the
                    // threshold are taken as 100ns units (10,000,000 per second), anything else as
                    // QPC ticks.
                    if (freqEvento == 0) freqEvento = qpc > HorarioDeRelogioComum ? 10000000 : freqRelogio;
                    List<long> l;
                    if (!presents.TryGetValue(pid, out l)) { l = new List<long>(1 << 10); presents[pid] = l; }
                    l.Add(qpc);
                    chegada[pid] = agora;
                    // Recording stops adding samples at 2,000,000 to bound memory.
                    if (pid == gravandoPid && gravados != null && gravados.Count < 2000000) gravados.Add(qpc);
                    // A cada 128 quadros descarta o que saiu da janela de 5s, mantendo no máximo 6000 amostras.
                    if ((l.Count & 127) == 0)
                    {
                        long inicio = l[l.Count - 1] - 5 * freqEvento;
                        int i = 0;
                        while (i < l.Count && l[i] < inicio) i++;
                        // Even inside the 5s window only the newest 6000 are kept. For example,
                        // 8000 in the window leaves the last 6000.
                        if (l.Count - i > 6000) i = l.Count - 6000;
                        if (i > 0) l.RemoveRange(0, i);
                    }
                }
            }
            catch { }
        }

        // FPS no último segundo, intervalo médio entre quadros em ms e Low1% dos últimos 5s.
        public bool Ler(int pid, out double fps, out double quadroMs, out double low1)
        {
            fps = quadroMs = low1 = 0;
            long[] carimbos;
            long freq, c;
            lock (trava)
            {
                List<long> l;
                if (!presents.TryGetValue(pid, out l) || l.Count < 3 || !chegada.TryGetValue(pid, out c)) return false;
                carimbos = l.ToArray();
                freq = freqEvento;
            }
            // This returns false when the process has shown no frame for over 3s, or when the unit
            // is still unknown.
            if (Agora() - c > 3 * freqRelogio || freq <= 0) return false;
            long ultimo = carimbos[carimbos.Length - 1];
            // Janela de 1s contada a partir do último quadro.
            long inicio = ultimo - freq;
            int n = 0;
            long primeiro = ultimo;
            // This counts stamps strictly newer than one second before the last one.
            for (int i = carimbos.Length - 1; i >= 0 && carimbos[i] > inicio; i--) { n++; primeiro = carimbos[i]; }
            if (n < 2 || ultimo == primeiro) return false;
            // The rate comes from n stamps spanning n-1 intervals. For example, 61 frames over
            // exactly 1s gives 60 fps.
            fps = (n - 1) * (double)freq / (ultimo - primeiro);
            quadroMs = 1000.0 / fps;
            // Low1%: pior 1% dos intervalos na janela de 5s.
            long inicioCincoSegundos = ultimo - 5 * freq;
            var deltas = new List<double>(carimbos.Length);
            for (int i = 1; i < carimbos.Length; i++)
                if (carimbos[i - 1] >= inicioCincoSegundos) deltas.Add((carimbos[i] - carimbos[i - 1]) * 1000.0 / freq);
            if (deltas.Count == 0) { low1 = fps; return true; }
            deltas.Sort();
            // This picks the 99th-percentile interval. With 500 intervals, idx is 495.
            int idx = Math.Min(deltas.Count - 1, (int)Math.Floor(deltas.Count * 0.99));
            // The 0.001 floor avoids dividing by zero for equal stamps, and the result is never
            // above fps.
            low1 = Math.Min(fps, 1000.0 / Math.Max(0.001, deltas[idx]));
            return true;
        }

        // Processo com mais quadros no último segundo, fora os que o chamador mandar ignorar.
        public int PidMaisAtivo(ICollection<int> ignorar)
        {
            long agora = Agora();
            int melhor = 0, n = 0;
            lock (trava)
            {
                foreach (var kv in presents)
                {
                    if (ignorar != null && ignorar.Contains(kv.Key)) continue;
                    long c;
                    // Processes with no frame in the last 2s are skipped.
                    if (!chegada.TryGetValue(kv.Key, out c) || agora - c > 2 * freqRelogio) continue;
                    int q = QuadrosNoSegundo(kv.Value);
                    if (q > n) { n = q; melhor = kv.Key; }
                }
            }
            return melhor;
        }

        // Quantos quadros caem no último segundo antes do carimbo mais recente.
        private int QuadrosNoSegundo(List<long> l)
        {
            if (l.Count == 0 || freqEvento <= 0) return 0;
            long inicio = l[l.Count - 1] - freqEvento;
            int n = 0;
            for (int i = l.Count - 1; i >= 0 && l[i] > inicio; i--) n++;
            return n;
        }

        public double SegundosDesdeUltimo(int pid)
        {
            long agora = Agora(), c;
            lock (trava) { if (!chegada.TryGetValue(pid, out c)) return -1; }
            return (double)(agora - c) / freqRelogio;
        }

        // De onde veio a base dos carimbos dos eventos: o relógio comum ou o contador.
        public string UnidadeDoHorario
        {
            get
            {
                // When the QPC frequency is itself 10,000,000, the two bases look the same and
                // this reports the counter.
                lock (trava) return freqEvento == 0 ? "?" : freqEvento == 10000000 && freqRelogio != 10000000 ? "relogio comum" : "contador (" + freqEvento + "/s)";
            }
        }

        public void ComecarGravacao(int pid)
        {
            // Starting again drops any frames recorded so far.
            lock (trava) { gravandoPid = pid; gravados = new List<long>(1 << 13); }
        }

        public long[] PararGravacao(out long unidadesPorSegundo)
        {
            // Stopping clears the recorded PID, so no new frames are stored until the next
            // ComecarGravacao.
            lock (trava) { unidadesPorSegundo = freqEvento; long[] q = gravados == null ? new long[0] : gravados.ToArray(); gravandoPid = 0; gravados = null; return q; }
        }

        public int QuadrosGravados { get { lock (trava) return gravados == null ? 0 : gravados.Count; } }

        // Quadros no último segundo de cada processo.
        public Dictionary<int, int> QuadrosNoUltimoSegundo()
        {
            var r = new Dictionary<int, int>();
            lock (trava) { foreach (var kv in presents) r[kv.Key] = QuadrosNoSegundo(kv.Value); }
            return r;
        }

        public void Dispose()
        {
            if (parado) return;
            parado = true;
            // If nothing was opened, there is no session to stop.
            if (arquivo == IntPtr.Zero && leitor == LeitorInvalido) return;
            // Stopping the session makes ProcessTrace return, which lets the reader thread end
            // before Join.
            PararSessao(nome);   // derruba o leitor: o ProcessTrace volta e a thread termina
            if (leitor != LeitorInvalido) { CloseTrace(leitor); leitor = LeitorInvalido; }
            // Só libera a memória se a thread de leitura terminou a tempo.
            bool encerrou = linha == null || linha.Join(3000);
            // If the reader thread did not end within 3s, the buffers stay allocated on purpose,
            // because ProcessTrace may still be reading them.
            if (encerrou) Liberar();
        }

        private void Liberar()
        {
            if (arquivo != IntPtr.Zero) { Marshal.FreeHGlobal(arquivo); arquivo = IntPtr.Zero; }
            if (nomePtr != IntPtr.Zero) { Marshal.FreeHGlobal(nomePtr); nomePtr = IntPtr.Zero; }
        }

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
        private static extern int StartTraceW(out ulong sessao, string nome, IntPtr propriedades);
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
        private static extern int ControlTraceW(ulong sessao, string nome, IntPtr propriedades, uint codigo);
        [DllImport("advapi32.dll")]
        private static extern int EnableTraceEx2(ulong sessao, ref Guid provedor, uint controle, byte nivel, ulong qualquer, ulong todas, uint espera, IntPtr parametros);
        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern ulong OpenTraceW(IntPtr arquivo);
        [DllImport("advapi32.dll")]
        private static extern int ProcessTrace(ulong[] leitores, uint quantos, IntPtr inicio, IntPtr fim);
        [DllImport("advapi32.dll")]
        private static extern int CloseTrace(ulong leitor);
        [DllImport("kernel32.dll")]
        private static extern bool QueryPerformanceCounter(out long v);
        [DllImport("kernel32.dll")]
        private static extern bool QueryPerformanceFrequency(out long v);
    }
}
