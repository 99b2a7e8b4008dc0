/*
 * Reads GPU temperature, fan speed, engine utilization and dedicated memory use on Windows by
 * combining D3DKMT adapter queries from gdi32 with PDH performance counters. Listar opens every
 * adapter and fills one Placa each, and Escolher picks the adapter to measure. Abrir keeps that
 * adapter's handle, closes the rest, builds its LUID text and opens a PDH query with two wildcard
 * counters. Ler polls that state under a lock: temperature comes from the adapter query on every
 * call, while usage and VRAM come from PDH instances filtered by the LUID. Dispose releases the
 * state under the same lock, and the static probes and Relatorio open and close adapters on their
 * own.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace CydaZo
{
    /// <summary>
    /// Le temperatura e uso da placa pelo que o Windows mede, o mesmo dado do Gerenciador de Tarefas.
    /// </summary>
    public class GpuWindows : IDisposable
    {
        /// <summary>
        /// Each D3DKMT call returns a status code, and every call site treats any nonzero value as
        /// failure.
        /// </summary>
        [DllImport("gdi32.dll")] static extern int D3DKMTEnumAdapters2(ref ENUM2 e);
        [DllImport("gdi32.dll")] static extern int D3DKMTQueryAdapterInfo(ref QUERY q);
        [DllImport("gdi32.dll")] static extern int D3DKMTCloseAdapter(ref CLOSE c);

        /// <summary>
        /// PDH calls return zero on success; PdhMaisDados is the status Valores expects from a
        /// sizing call made with no buffer.
        /// </summary>
        [DllImport("pdh.dll", CharSet = CharSet.Unicode)] static extern int PdhOpenQuery(string fonte, IntPtr usuario, out IntPtr q);
        [DllImport("pdh.dll", CharSet = CharSet.Unicode)] static extern int PdhAddEnglishCounter(IntPtr q, string caminho, IntPtr usuario, out IntPtr c);
        [DllImport("pdh.dll")] static extern int PdhCollectQueryData(IntPtr q);
        [DllImport("pdh.dll", CharSet = CharSet.Unicode)] static extern int PdhGetFormattedCounterArray(IntPtr c, uint formato, ref uint tamanho, out uint quantos, IntPtr buffer);
        [DllImport("pdh.dll")] static extern int PdhCloseQuery(IntPtr q);

        /// <summary>
        /// Abrir formats High and Low as eight hex digits each, so the result matches the LUID text
        /// inside PDH GPU instance names.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct LUID
        {
            public uint Low;
            public int High;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct ADAPTERINFO
        {
            public uint hAdapter;
            public LUID Luid;
            public uint NumSources;
            public int Present;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct ENUM2
        {
            public uint NumAdapters;
            public IntPtr pAdapters;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 8)]
        private struct QUERY
        {
            public uint hAdapter;
            public int Type;
            public IntPtr pData;
            public uint Size;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 8)]
        private struct CLOSE
        {
            public uint hAdapter;
        }

        /// <summary>
        /// Receives the QaiPerf query. Temperatura is in tenths of a degree, so a raw 453 becomes
        /// 45.3 °C.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 8)]
        private struct PERF
        {
            public uint Indice;
            public ulong MemFreq;
            public ulong MemFreqMax;
            public ulong MemFreqOC;
            public ulong MemBanda;
            public ulong PcieBanda;
            public uint FanRpm;
            public uint Power;
            public uint Temperatura;   // decimos de grau
            public byte Override;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 8)]
        private struct SEGMENTOS
        {
            public ulong Dedicada;
            public ulong SistemaDedicada;
            public ulong Compartilhada;
        }

        /// <summary>
        /// Type codes for QUERY.Type, each paired with the buffer the driver fills: QaiRegistro
        /// with NomeDo's raw buffer, QaiSegmentos with SEGMENTOS and QaiPerf with PERF.
        /// </summary>
        private const int QaiRegistro = 8;
        private const int QaiSegmentos = 3;
        private const int QaiPerf = 62;

        /// <summary>
        /// Combined, these ask PDH for doubles without capping them at 100, so UsoDosMotores does
        /// its own clamping.
        /// </summary>
        private const uint FmtDouble = 0x200;
        private const uint FmtSemLimite = 0x1000;
        private const int PdhMaisDados = unchecked((int)0x800007D2);

        /// <summary>O que o Windows mede de cada placa.</summary>
        public class Placa
        {
            /// <summary>
            /// Handle opened by enumeration. It stays open until Fechar is called, so every caller
            /// of Listar closes the handles it does not keep.
            /// </summary>
            public uint Adapter;
            internal LUID Luid;
            public string Nome = "";
            public bool Perf;
            public double Temp;
            public uint FanRpm;
            public ulong Dedicada;
        }

        /// <summary>
        /// Set by Abrir and cleared by Dispose. A zero counter handle means that counter could not
        /// be added, and Ler skips it.
        /// </summary>
        private uint hAdapter;
        private IntPtr consulta;
        private IntPtr cUso;
        private IntPtr cMem;
        private string luid = "";
        /// <summary>
        /// The first successful collection inside Ler clears this flag without reporting Uso or
        /// VramMb.
        /// </summary>
        private bool primeira = true;
        private readonly object trava = new object();

        public string Nome = "";
        public string Erro = "";
        public double? VramTotalMb;

        /// <summary>
        /// Uses a two-call pattern: the first call with no buffer only reports the adapter count,
        /// then the buffer is sized to count times the entry size and the call repeats. If the
        /// second call fails, the list comes back empty.
        /// </summary>
        private static List<Placa> Listar()
        {
            var placas = new List<Placa>();
            var e = new ENUM2();
            if (D3DKMTEnumAdapters2(ref e) != 0 || e.NumAdapters == 0) return placas;
            int tam = Marshal.SizeOf(typeof(ADAPTERINFO));
            e.pAdapters = Marshal.AllocHGlobal(tam * (int)e.NumAdapters);
            try
            {
                if (D3DKMTEnumAdapters2(ref e) != 0) return placas;
                for (int i = 0; i < e.NumAdapters; i++)
                {
                    // ADAPTERINFO packs to 20 bytes, so entry 2 starts 40 bytes into the buffer.
                    var ad = (ADAPTERINFO)Marshal.PtrToStructure(new IntPtr(e.pAdapters.ToInt64() + i * tam), typeof(ADAPTERINFO));
                    var p = new Placa { Adapter = ad.hAdapter, Luid = ad.Luid, Nome = NomeDo(ad.hAdapter) };
                    PERF perf;
                    p.Perf = LerPerf(ad.hAdapter, out perf);
                    // Temp and FanRpm keep their zero defaults when the perf query fails.
                    if (p.Perf) { p.Temp = perf.Temperatura / 10.0; p.FanRpm = perf.FanRpm; }
                    SEGMENTOS seg;
                    if (Consultar(ad.hAdapter, QaiSegmentos, out seg)) p.Dedicada = seg.Dedicada;
                    placas.Add(p);
                }
            }
            finally { Marshal.FreeHGlobal(e.pAdapters); }
            return placas;
        }

        /// <summary>
        /// Copies a default T into the buffer first, so the driver starts from a zeroed struct. On
        /// any nonzero status it returns false, and valor stays default.
        /// </summary>
        private static bool Consultar<T>(uint h, int tipo, out T valor) where T : struct
        {
            valor = new T();
            int tam = Marshal.SizeOf(typeof(T));
            IntPtr ptr = Marshal.AllocHGlobal(tam);
            try
            {
                Marshal.StructureToPtr(valor, ptr, false);
                var q = new QUERY { hAdapter = h, Type = tipo, pData = ptr, Size = (uint)tam };
                if (D3DKMTQueryAdapterInfo(ref q) != 0) return false;
                valor = (T)Marshal.PtrToStructure(ptr, typeof(T));
                return true;
            }
            finally { Marshal.FreeHGlobal(ptr); }
        }

        /// <summary>Temperatura e rotacao do cooler no tempo da leitura.</summary>
        private static bool LerPerf(uint h, out PERF perf)
        {
            return Consultar(h, QaiPerf, out perf);
        }

        private static string NomeDo(uint h)
        {
            // The 0x820-byte buffer is zeroed first. The name is read as at most 260 UTF-16 chars,
            // cut at the first NUL and trimmed, and it is empty if the query fails.
            IntPtr ptr = Marshal.AllocHGlobal(0x820);
            try
            {
                for (int i = 0; i < 0x820; i++) Marshal.WriteByte(ptr, i, 0);
                var q = new QUERY { hAdapter = h, Type = QaiRegistro, pData = ptr, Size = 0x820 };
                if (D3DKMTQueryAdapterInfo(ref q) != 0) return "";
                return (Marshal.PtrToStringUni(ptr, 260) ?? "").Split('\0')[0].Trim();
            }
            finally { Marshal.FreeHGlobal(ptr); }
        }

        /// <summary>
        /// Qual placa usar. Com mais de uma, a integrada nunca pode ganhar, pelo nome ou porque nao responde.
        /// </summary>
        public static Placa Escolher(List<Placa> placas)
        {
            // Keeps only adapters that answered the perf query and whose name lacks "Microsoft".
            // It ranks first by CheckupJogos.Dedicada of the name, then by dedicated memory, so
            // between two equal-ranked cards with 8 GB and 2 GB the 8 GB one wins. It returns null
            // for an empty or fully filtered list.
            return placas.Where(p => p.Perf && p.Nome.IndexOf("Microsoft", StringComparison.OrdinalIgnoreCase) < 0)
                         .OrderByDescending(p => CheckupJogos.Dedicada(p.Nome))
                         .ThenByDescending(p => p.Dedicada)
                         .FirstOrDefault();
        }

        public bool Abrir()
        {
            try
            {
                var placas = Listar();
                var eleita = Escolher(placas);
                // Every handle except the chosen one is closed; when nothing was chosen, all of
                // them are.
                foreach (var p in placas) if (eleita == null || p.Adapter != eleita.Adapter) Fechar(p.Adapter);

                if (eleita == null)
                {
                    Erro = "o Windows não mede nenhuma placa de vídeo (" + placas.Count + " adaptadores)";
                    return false;
                }
                hAdapter = eleita.Adapter;
                Nome = eleita.Nome;
                // Bytes to MiB: 8589934592 bytes gives 8192.
                if (eleita.Dedicada > 0) VramTotalMb = eleita.Dedicada / 1048576.0;
                // High is cast to uint so a negative high part still prints as eight hex digits;
                // High 0 and Low 0x1A2B give "luid_0x00000000_0x00001A2B".
                luid = string.Format("luid_0x{0:X8}_0x{1:X8}", (uint)eleita.Luid.High, eleita.Luid.Low);

                if (PdhOpenQuery(null, IntPtr.Zero, out consulta) == 0)
                {
                    // A failure to add a counter is not fatal: its handle is zeroed and Ler simply
                    // skips that value.
                    if (PdhAddEnglishCounter(consulta, @"\GPU Engine(*)\Utilization Percentage", IntPtr.Zero, out cUso) != 0) cUso = IntPtr.Zero;
                    if (PdhAddEnglishCounter(consulta, @"\GPU Adapter Memory(*)\Dedicated Usage", IntPtr.Zero, out cMem) != 0) cMem = IntPtr.Zero;
                    PdhCollectQueryData(consulta);   // a primeira volta so planta o ponto de partida
                }
                return true;
            }
            catch (Exception ex) { Erro = ex.GetType().Name + ": " + ex.Message; return false; }
        }

        private static void Fechar(uint h)
        {
            // Exceptions are swallowed so that closing never interrupts Abrir, Dispose, the probe
            // or Relatorio.
            try { var c = new CLOSE { hAdapter = h }; D3DKMTCloseAdapter(ref c); } catch { }
        }

        /// <summary>Todas as instancias de um contador: pares de (nome, valor).</summary>
        private static List<KeyValuePair<string, double>> Valores(IntPtr contador)
        {
            var lista = new List<KeyValuePair<string, double>>();
            // The first call passes size zero and must get PdhMaisDados with a nonzero size back;
            // any other outcome returns an empty list.
            if (contador == IntPtr.Zero) return lista;
            uint tam = 0; uint quantos;
            if (PdhGetFormattedCounterArray(contador, FmtDouble | FmtSemLimite, ref tam, out quantos, IntPtr.Zero) != PdhMaisDados || tam == 0) return lista;
            IntPtr buf = Marshal.AllocHGlobal((int)tam);
            try
            {
                if (PdhGetFormattedCounterArray(contador, FmtDouble | FmtSemLimite, ref tam, out quantos, buf) != 0) return lista;
                // PDH_FMT_COUNTERVALUE_ITEM_W is a name pointer, then a status, then the double
                // value aligned to 8 bytes. On 64-bit: pointer 8, status at 8, value at 16, item
                // 24 bytes. On 32-bit: pointer 4, padding to 8, status at 8, value at 16, item
                // 24 bytes as well.
                int passo = 24;
                int deslocValor = 16;
                for (int i = 0; i < quantos; i++)
                {
                    IntPtr item = new IntPtr(buf.ToInt64() + i * passo);
                    // Each item starts with a pointer to the instance name, read here as a UTF-16
                    // string.
                    string nome = Marshal.PtrToStringUni(Marshal.ReadIntPtr(item)) ?? "";
                    uint status = (uint)Marshal.ReadInt32(item, 8);
                    if (status == 0 || status == 1)   // valido ou novo
                        lista.Add(new KeyValuePair<string, double>(nome, BitConverter.Int64BitsToDouble(Marshal.ReadInt64(item, deslocValor))));
                }
            }
            finally { Marshal.FreeHGlobal(buf); }
            return lista;
        }

        /// <summary>
        /// O uso de uma placa e a carga do motor mais ocupado dela, o mesmo numero do Gerenciador de Tarefas. Cada motor carrega o
        /// numero do adaptador, e a soma dos motores passa de 100% com as threads trabalhando por fora.
        /// </summary>
        public static double UsoDosMotores(IEnumerable<KeyValuePair<string, double>> instancias, string luid)
        {
            var motores = new Dictionary<string, double>();
            foreach (var kv in instancias)
            {
                if (kv.Key.IndexOf(luid, StringComparison.OrdinalIgnoreCase) < 0) continue;
                var m = Regex.Match(kv.Key, @"phys_(\d+)_eng_(\d+)");
                if (!m.Success) continue;
                string chave = m.Value;
                double acumulado;
                motores.TryGetValue(chave, out acumulado);
                motores[chave] = acumulado + kv.Value;
            }
            if (motores.Count == 0) return 0;
            return Math.Max(0, Math.Min(100, motores.Values.Max()));
        }

        public class Leitura
        {
            public double? Temp;
            public double? Uso;
            public double? VramMb;
            public double? VramTotalMb;
            public uint FanRpm;
        }

        public Leitura Ler()
        {
            lock (trava)
            {
                // A field left null means it could not be measured this round.
                var r = new Leitura { VramTotalMb = VramTotalMb };

                PERF perf;
                if (LerPerf(hAdapter, out perf))
                {
                    double temp = perf.Temperatura / 10.0;
                    // Readings outside the 5 to 125 °C window are dropped, leaving Temp null.
                    if (temp > 5 && temp < 125) r.Temp = temp;
                    r.FanRpm = perf.FanRpm;
                }

                if (consulta != IntPtr.Zero && PdhCollectQueryData(consulta) == 0)
                {
                    if (!primeira)
                    {
                        if (cUso != IntPtr.Zero) r.Uso = UsoDosMotores(Valores(cUso), luid);
                        if (cMem != IntPtr.Zero)
                        {
                            // Sums Dedicated Usage bytes over the instances matching the LUID and
                            // converts them to MiB; a zero sum leaves VramMb null.
                            double soma = Valores(cMem).Where(kv => kv.Key.IndexOf(luid, StringComparison.OrdinalIgnoreCase) >= 0).Sum(kv => kv.Value);
                            if (soma > 0) r.VramMb = soma / 1048576.0;
                        }
                    }
                    primeira = false;
                }
                return r;
            }
        }

        public void Dispose()
        {
            // Takes the same lock as Ler, so the query and handle are not released in the middle
            // of a reading.
            lock (trava)
            {
                if (consulta != IntPtr.Zero) { PdhCloseQuery(consulta); consulta = IntPtr.Zero; }
                if (hAdapter != 0) { Fechar(hAdapter); hAdapter = 0; }
            }
        }

        /// <summary>
        /// -1 means not probed yet, 0 means no and 1 means yes. Conferir fills both values once and
        /// then returns early.
        /// </summary>
        static int disponivel = -1, comTemperatura = -1;

        private static void Conferir()
        {
            if (disponivel >= 0) return;
            try
            {
                var placas = Listar();
                var p = Escolher(placas);
                disponivel = p != null ? 1 : 0;
                // TemperaturaValida gets false for a null adapter, so comTemperatura is 0 whenever
                // no adapter qualifies.
                comTemperatura = TemperaturaValida(p) ? 1 : 0;
                // The probe keeps no handle: every adapter, including the chosen one, is closed.
                foreach (var x in placas) Fechar(x.Adapter);
            }
            catch { disponivel = 0; comTemperatura = 0; }
        }

        /// <summary>Se a placa que vai ser medida entrega temperatura. Uma placa sem sensor e a GPU virando N/D sem motivo.</summary>
        public static bool TemperaturaValida(Placa p)
        {
            // Uses the same 5 to 125 °C window that Ler applies to live readings.
            return p != null && p.Perf && p.Temp > 5 && p.Temp < 125;
        }

        public static bool Disponivel { get { Conferir(); return disponivel == 1; } }
        public static bool TemTemperatura { get { Conferir(); return comTemperatura == 1; } }

        /// <summary>O que o Windows mede de cada placa, linha por linha. Vai no relatorio de diagnostico.</summary>
        public static string Relatorio()
        {
            var sb = new StringBuilder();
            try
            {
                var placas = Listar();
                var eleita = Escolher(placas);
                foreach (var p in placas)
                {
                    // The chosen adapter is marked with "* ". A temperature of zero prints as not
                    // delivered by the driver, and memory is shown in whole MiB.
                    sb.AppendLine((eleita != null && p.Adapter == eleita.Adapter ? "* " : "  ")
                        + (p.Nome == "" ? "(sem nome)" : p.Nome)
                        + " | medida pelo Windows: " + (p.Perf ? "sim" : "não")
                        + (p.Perf ? " | temperatura: " + (p.Temp > 0 ? p.Temp.ToString("0.0") + " °C" : "o driver não entrega") + " | ventoinha: " + p.FanRpm + " rpm" : "")
                        + " | memória: " + p.Dedicada / 1048576 + " MB");
                    // Each handle is closed right after its line, since Relatorio keeps none open.
                    Fechar(p.Adapter);
                }
                if (placas.Count == 0) sb.AppendLine("nenhum adaptador");
            }
            catch (Exception ex) { sb.AppendLine("erro: " + ex.Message); }
            // This line is appended even after an error, so the report always ends with it.
            sb.AppendLine("nvidia-smi: " + (Sensores.TemNvidiaSmi ? "sim" : "não"));
            return sb.ToString();
        }
    }
}
