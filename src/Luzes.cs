/*
 * Drives RGB lighting chips over SMBus through the PawnIO library. SmbusPawnIO loads that library
 * at run time, opens a handle, loads a caller-supplied module, and routes each SMBus transfer
 * through an address allow-list and a named global mutex. LuzEne and LuzAsrockV2 build
 * register-level commands on top of it, and each needs a successful Identificar before writing,
 * because that call fills the LED counts, color register or zone sizes that later writes depend
 * on. AparelhoLuz, PecaLuz and EfeitoLuz only hold data describing devices, their lit parts and
 * the chosen effect.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.IO;
using System.Threading;
using System.Linq;

namespace CydaZo
{
    // acesso SMBus pelo PawnIO.
    public class SmbusPawnIO : IDisposable
    {
        /// <summary>
        /// The library path is known only after AcharDll searches, so the DLL is loaded and its
        /// exports resolved by hand rather than through a static import.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError=true, CharSet=CharSet.Unicode)]
        private static extern IntPtr LoadLibraryW(string caminho);
        [DllImport("kernel32.dll", CharSet=CharSet.Ansi)]
        private static extern IntPtr GetProcAddress(IntPtr modulo, string nome);
        /// <summary>
        /// Dispose falls back to this only when the library does not export pawnio_close.
        /// </summary>
        [DllImport("kernel32.dll")] private static extern bool CloseHandle(IntPtr h);

        /// <summary>
        /// These delegates mirror the library exports, and every result is read as an int where a
        /// negative value means failure.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int FnAbrir(out IntPtr h);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int FnCarregar(IntPtr h, byte[] blob, UIntPtr tamanho);
        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet=CharSet.Ansi)]
        private delegate int FnExecutar(IntPtr h, string nome, ulong[] entrada, UIntPtr nEntrada, [Out] ulong[] saida, UIntPtr nSaida, out UIntPtr escritos);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int FnFechar(IntPtr h);

        /// <summary>
        /// executar and h are set only by a successful Abrir, so Abrir must succeed before any
        /// other call on this class.
        /// </summary>
        private FnExecutar executar;
        private FnFechar fechar;
        private IntPtr h = IntPtr.Zero;
        /// <summary>
        /// A name in the Global namespace is shared across sessions, so every process opening the
        /// same name takes turns on the bus.
        /// </summary>
        private Mutex trava;
        private const string TravaGlobal = @"Global\Access_SMBUS.HTP.Method";
        /// <summary>
        /// Holds the reason for the first step that failed in Abrir.
        /// </summary>
        public string Erro = "";
        public string Dll = "";

        /// <summary>
        /// Tries two fixed paths first and then searches recursively under the PawnIO folder in
        /// Program Files; errors during that search are swallowed, so the method returns null.
        /// </summary>
        public static string AcharDll()
        {
            var cand = new List<string> {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),"PawnIO","PawnIOLib.dll"),
                @"C:\Program Files\PawnIO\PawnIOLib.dll" };
            foreach (var c in cand) if (File.Exists(c)) return c;
            try
            {
                string p = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),"PawnIO");
                if (Directory.Exists(p))
                {
                    var f = Directory.GetFiles(p,"PawnIOLib.dll",SearchOption.AllDirectories).FirstOrDefault();
                    if (f != null) return f;
                }
            } catch { }
            return null;
        }

        /// <summary>
        /// Steps run in order: admin check, find the DLL, load it, resolve the exports, open a
        /// handle, load the module, create the mutex. The first failure sets Erro and returns
        /// false, and any exception also ends in Erro.
        /// </summary>
        public bool Abrir(byte[] modulo)
        {
            try
            {
                if (!Sistema.EhAdmin()) { Erro = "precisa de administrador"; return false; }
                Dll = AcharDll();
                if (Dll == null) { Erro = "PawnIO nao instalado (PawnIOLib.dll nao encontrada)"; return false; }
                IntPtr h0 = LoadLibraryW(Dll);
                if (h0 == IntPtr.Zero) { Erro = "nao carregou " + Dll + " (" + Marshal.GetLastWin32Error() + ")"; return false; }
                IntPtr pAbrir = GetProcAddress(h0, "pawnio_open");
                IntPtr pCarregar = GetProcAddress(h0, "pawnio_load");
                IntPtr pExecutar = GetProcAddress(h0, "pawnio_execute");
                IntPtr pFechar = GetProcAddress(h0, "pawnio_close");
                // pawnio_close is optional here; without it Dispose uses CloseHandle.
                if (pAbrir == IntPtr.Zero || pCarregar == IntPtr.Zero || pExecutar == IntPtr.Zero) { Erro = "PawnIOLib sem as funcoes esperadas"; return false; }
                executar = (FnExecutar)Marshal.GetDelegateForFunctionPointer(pExecutar, typeof(FnExecutar));
                if (pFechar != IntPtr.Zero) fechar = (FnFechar)Marshal.GetDelegateForFunctionPointer(pFechar, typeof(FnFechar));
                var fa = (FnAbrir)Marshal.GetDelegateForFunctionPointer(pAbrir, typeof(FnAbrir));
                var fc = (FnCarregar)Marshal.GetDelegateForFunctionPointer(pCarregar, typeof(FnCarregar));
                int r = fa(out h);
                // Clearing h keeps Dispose from closing a handle that was never opened.
                if (r < 0) { Erro = "pawnio_open 0x" + r.ToString("X8"); h = IntPtr.Zero; return false; }
                // If loading fails after a successful open, h stays set, so Dispose still closes
                // it.
                r = fc(h, modulo, (UIntPtr)modulo.Length);
                // One specific failure code gets the explanatory text shown in the message.
                if (r < 0) { Erro = "pawnio_load 0x" + r.ToString("X8") + (r==unchecked((int)0x80070032) ? " (placa sem controladora PIIX4)" : ""); return false; }
                // The mutex is created but not owned; Transferir and Segurar take it later.
                trava = new Mutex(false, TravaGlobal);
                return true;
            }
            catch (Exception ex) { Erro = ex.GetType().Name + ": " + ex.Message; return false; }
        }

        /// <summary>
        /// The written count is dropped, so callers size saida themselves and read fixed positions
        /// from it.
        /// </summary>
        private int Executar(string nome, ulong[] entrada, ulong[] saida)
        {
            UIntPtr esc;
            return executar(h, nome, entrada, (UIntPtr)entrada.Length, saida, (UIntPtr)saida.Length, out esc);
        }

        public bool Identidade(out string tipo, out ulong baseIo, out ulong ids)
        {
            var s = new ulong[3];
            // Goes through Executar directly, so it neither waits on the mutex nor checks the
            // address list.
            int r = Executar("ioctl_identity", new ulong[0], s);
            var b = BitConverter.GetBytes(s[0]);
            // The eight bytes of the first word are read as ASCII with trailing NULs trimmed. The
            // outputs are filled even when r is negative, so callers check the return value first.
            tipo = System.Text.Encoding.ASCII.GetString(b).TrimEnd('\0'); baseIo = s[1]; ids = s[2];
            return r >= 0;
        }

        public int Porta(int nova)
        {
            var o = new ulong[1];
            int r = Executar("ioctl_piix4_port_sel", new[] { (ulong)nova }, o);
            // A driver failure maps to -99; otherwise the word the driver returns is passed
            // through.
            return r < 0 ? -99 : (int)o[0];
        }

        /// <summary>
        /// Conferir rejects any address outside this list, so only LuzAsrockV2.End and 0x70 to 0x77
        /// ever reach the bus.
        /// </summary>
        public static readonly byte[] Permitidos = { 0x6A, 0x70, 0x71, 0x72, 0x73, 0x74, 0x75, 0x76, 0x77 };

        private static void Conferir(int endereco)
        {
            // Throws instead of returning false, so a refused address reaches callers as an
            // exception rather than a failed write.
            if (Array.IndexOf(Permitidos, (byte)endereco) < 0)
                throw new InvalidOperationException("endereco SMBus 0x" + endereco.ToString("X2") + " bloqueado pelo Mago Booster");
        }

        private int Transferir(int endereco, bool leitura, int comando, int tipo, ulong[] dados, ulong[] saida)
        {
            Conferir(endereco);
            // Input layout: address, read flag as 1 or 0, command, transfer type, then any data
            // words.
            var e = new List<ulong>{(ulong)endereco, (ulong)(leitura?1:0), (ulong)comando, (ulong)tipo};
            if (dados != null) e.AddRange(dados);
            bool segurando = false;
            try
            {
                // outro processo pode estar conversando com o chip no mesmo momento. Espera, no maximo 3 segundos.
                segurando = trava.WaitOne(3000);
                // On timeout the bus is not touched, and the negative code makes every caller's r
                // >= 0 check fail.
                if (!segurando) return unchecked((int)0x800705B4);
                return Executar("ioctl_smbus_xfer", e.ToArray(), saida);
            }
            finally { if (segurando) trava.ReleaseMutex(); }
        }

        /// <summary>
        /// Lets a caller hold the mutex across several transfers. A .NET Mutex can be re-entered by
        /// its owning thread, so the WaitOne inside Transferir still succeeds on that thread, and
        /// Soltar must then run on that same thread.
        /// </summary>
        public bool Segurar(int ms)
        {
            return trava != null && trava.WaitOne(ms);
        }
        public void Soltar()
        {
            // ReleaseMutex throws when the mutex is not held; that exception is swallowed.
            try { trava.ReleaseMutex(); } catch { }
        }

        public bool LerByte(int endereco, int comando, out byte valor)
        {
            var s = new ulong[1];
            int r = Transferir(endereco, true, comando, 0x02, null, s);
            // valor is set even on failure, so it counts only when the method returns true.
            valor = (byte)s[0];
            return r >= 0;
        }

        // I2C_SMBUS_BLOCK_DATA: le a contagem e os bytes.
        public bool LerBloco(int endereco, int comando, out byte[] dados)
        {
            // Five words give 40 bytes, enough for the count byte plus up to 32 data bytes.
            var s = new ulong[5];
            int r = Transferir(endereco, true, comando, 0x05, null, s);
            dados = null;
            if (r < 0) return false;
            // Byte order follows BitConverter. Byte 0 is the count, capped at 32. For example, a
            // count byte of 2 yields dados holding bytes 1 and 2.
            var bytes = s.SelectMany(BitConverter.GetBytes).ToArray();
            int n = Math.Min(32, (int)bytes[0]);
            dados = bytes.Skip(1).Take(n).ToArray();
            return true;
        }

        public bool EscreverByte(int endereco, int comando, byte valor)
        {
            return Transferir(endereco, false, comando, 0x02, new ulong[]{valor}, new ulong[1]) >= 0;
        }

        public bool EscreverWord(int endereco, int comando, int valor)
        {
            // Only the low 16 bits are sent; for example, 0x12345 goes out as 0x2345.
            return Transferir(endereco, false, comando, 0x03, new ulong[]{(ulong)(valor & 0xFFFF)}, new ulong[1]) >= 0;
        }

        // I2C_SMBUS_BLOCK_DATA. Ate 32 bytes.
        public bool EscreverBloco(int endereco, int comando, byte[] dados)
        {
            if (dados == null || dados.Length == 0 || dados.Length > 32)
                throw new ArgumentException("bloco SMBus precisa de 1 a 32 bytes");
            // The count goes in byte 0 and the data follows; the rest stays zero and is packed
            // into five words. For example, three bytes R,G,B give 03 R G B 00 00 00 00 in the
            // first word.
            var b = new byte[40];
            b[0] = (byte)dados.Length;
            Array.Copy(dados, 0, b, 1, dados.Length);
            var l = new ulong[5];
            for (int i = 0; i < 5; i++) l[i] = BitConverter.ToUInt64(b, i*8);
            return Transferir(endereco, false, comando, 0x05, l, new ulong[1]) >= 0;
        }

        public void Dispose()
        {
            // pawnio_close is preferred, and any exception is swallowed.
            try { if (h != IntPtr.Zero) { if (fechar!=null) fechar(h); else CloseHandle(h); } } catch { }
            h = IntPtr.Zero;
            // Because h and trava are reset, a second Dispose does nothing.
            if (trava != null) { trava.Dispose(); trava = null; }
        }
    }

    /// <summary>
    /// Talks to a chip whose 16-bit registers are reached indirectly: a register address is set
    /// first, then a byte or block is moved. Identificar must succeed first, because Leds and
    /// RegCores stay 0 until it does.
    /// </summary>
    public class LuzEne
    {
        public readonly int Endereco;
        public int Leds;
        public string Nome = "";
        private readonly SmbusPawnIO smb;
        public LuzEne(SmbusPawnIO smb, int endereco) { this.smb = smb; Endereco = endereco; }

        public bool Ler(int reg, out byte valor)
        {
            valor = 0;
            // The register address goes to command 0x00 with its bytes swapped, so 0x8021 is sent
            // as 0x2180; the value is then read from command 0x81. Each half takes the mutex
            // separately, so a caller can hold Segurar to keep the pair together.
            return smb.EscreverWord(Endereco, 0x00, ((reg&0xFF)<<8)|((reg>>8)&0xFF)) && smb.LerByte(Endereco, 0x81, out valor);
        }
        public bool Escrever(int reg, byte valor)
        {
            // RegAplicar accepts only AplicarVal; any other value throws before the bus is
            // touched.
            if (reg == RegAplicar && valor != AplicarVal) throw new InvalidOperationException("so e permitido aplicar (0x01) no 0x80A0; gravar no pente nao");
            return smb.EscreverWord(Endereco, 0x00, ((reg&0xFF)<<8)|((reg>>8)&0xFF)) && smb.EscreverByte(Endereco, 0x01, valor);
        }
        public bool EscreverBloco(int reg, byte[] dados)
        {
            // A block write starts at the selected register and goes through command 0x03.
            return smb.EscreverWord(Endereco, 0x00, ((reg&0xFF)<<8)|((reg>>8)&0xFF)) && smb.EscreverBloco(Endereco, 0x03, dados);
        }

        public const int RegNome = 0x1000;
        public const int RegTabela = 0x1C00;
        public const int RegDireto = 0x8020;
        public const int RegModo = 0x8021;
        public const int RegVelocidade = 0x8022;
        public const int RegDirecao = 0x8023;
        public const int RegAplicar = 0x80A0;
        public const byte AplicarVal = 0x01;
        public const int ModoDesligado = 0;
        public const int ModoEstatico = 1;

        /// <summary>
        /// Which list holds the name decides RegCores: 0x8160 for VersoesV2, 0x8010 for VersoesV1.
        /// </summary>
        private static readonly string[] VersoesV2 = { "AUDA0-E6K5-0101","AUMA0-E6K5-0104","AUMA0-E6K5-0105","AUMA0-E6K5-0106","AUMA0-E6K5-0107","AUMA0-E6K5-1110","AUMA0-E6K5-1111" };
        private static readonly string[] VersoesV1 = { "LED-0116","DIMM_LED-0102","DIMM_LED-0103","AUMA0-E8K4-0101" };

        public int RegCores;

        public bool Identificar(out string erro)
        {
            erro = "";
            var chars = new byte[16];
            // The name is read one byte at a time from 16 consecutive registers, then trimmed of
            // NULs and spaces.
            for (int i=0;i<16;i++) if (!Ler(RegNome+i, out chars[i])) { erro = "nao leu o nome"; return false; }
            Nome = System.Text.Encoding.ASCII.GetString(chars).TrimEnd('\0',' ');
            if (VersoesV2.Contains(Nome)) RegCores = 0x8160;
            else if (VersoesV1.Contains(Nome)) RegCores = 0x8010;
            else { erro = "versao desconhecida \"" + Nome + "\": nao escrevo nada"; return false; }
            // Names ending in 0107 or 1110 keep the LED count at table offset 3 and all others at
            // offset 2; for example, AUMA0-E6K5-0107 reads 0x1C03.
            int ledReg = (Nome.EndsWith("0107") || Nome.EndsWith("1110")) ? 0x03 : 0x02;
            if (!Ler(RegTabela + ledReg, out byte total)) { erro = "nao leu a tabela de LEDs"; return false; }
            Leds = total;
            // The 1 to 10 limit keeps Leds*3 within the 32-byte block limit: 10 LEDs need 30
            // bytes.
            if (Leds < 1 || Leds > 10) { erro = "quantidade de LEDs estranha (" + Leds + "): nao escrevo nada"; return false; }
            return true;
        }

        public class Estado { public byte Direto, Modo, Velocidade, Direcao; public byte[] Cores; }
        /// <summary>
        /// Takes a snapshot for Restaurar and returns null if any read fails.
        /// </summary>
        public Estado LerEstado()
        {
            var e = new Estado();
            e.Cores = new byte[Leds*3];
            if (!Ler(RegDireto, out e.Direto) || !Ler(RegModo, out e.Modo) || !Ler(RegVelocidade, out e.Velocidade) || !Ler(RegDirecao, out e.Direcao)) return null;
            for (int i=0;i<e.Cores.Length;i++) if (!Ler(RegCores+i, out e.Cores[i])) return null;
            return e;
        }

        public bool CorFixa(byte r, byte g, byte b)
        {
            var cores = new byte[Leds*3];
            // Bytes are stored as R, B, G per LED; for example, (255, 0, 10) becomes FF 0A 00.
            for (int i=0;i<Leds;i++) { cores[i*3+0]=r; cores[i*3+1]=b; cores[i*3+2]=g; }
            // The steps short-circuit on the first failure, and writes that already succeeded stay
            // on the chip.
            return Escrever(RegDireto, 0) && EscreverBloco(RegCores, cores) && Escrever(RegModo, ModoEstatico) && Escrever(RegAplicar, AplicarVal);
        }
        public bool Desligar() { return Escrever(RegDireto, 0) && Escrever(RegModo, ModoDesligado) && Escrever(RegAplicar, AplicarVal); }

        public bool Efeito(byte modo, byte velocidade, byte[] rgb)
        {
            if (!Escrever(RegDireto, 0)) return false;
            // rgb uses the same R, B, G layout as CorFixa. When rgb is null, the stored colors are
            // left alone.
            if (rgb!=null) { var c=new byte[Leds*3]; for(int i=0;i<Leds;i++){c[i*3]=rgb[0];c[i*3+1]=rgb[2];c[i*3+2]=rgb[1];} if(!EscreverBloco(RegCores,c)) return false; }
            // Direction is always written as 0.
            return Escrever(RegModo, modo) && Escrever(RegVelocidade, velocidade) && Escrever(RegDirecao, 0) && Escrever(RegAplicar, AplicarVal);
        }

        /// <summary>
        /// The snapshot must come from LerEstado on this chip so that Cores holds Leds*3 bytes.
        /// Direto is written last, just before the apply.
        /// </summary>
        public bool Restaurar(Estado e) { return EscreverBloco(RegCores, e.Cores) && Escrever(RegModo, e.Modo) && Escrever(RegVelocidade, e.Velocidade) && Escrever(RegDirecao, e.Direcao) && Escrever(RegDireto, e.Direto) && Escrever(RegAplicar, AplicarVal); }
    }

    // Polychrome V2: responde em 0x6A, firmware 3.x. Cada zona e uma faixa de LEDs seguidos.
    public class LuzAsrockV2
    {
        public const int End = 0x6A;
        public const int RegVersao = 0x00;
        public const int RegModo = 0x30;
        public const int RegZona = 0x31;
        public const int RegQuantos = 0x32;
        public const int RegTamanhos = 0x33;
        public const int RegCor = 0x34;
        public const byte ModoDesligado = 0x10;
        public const byte ModoEstatico = 0x11;
        /// <summary>
        /// The minimum number of seconds between two log entries about the zone map.
        /// </summary>
        public const int EsperaAnotarMapaSeg = 60;

        private readonly SmbusPawnIO smb;
        public byte Maior, Menor;
        /// <summary>
        /// Escritas counts every Bloco call, failed ones included; MapaMudou counts detected map
        /// changes.
        /// </summary>
        public long Escritas;
        public int MapaMudou;
        public byte[] Tam;   // LEDs de cada zona, lidos do 0x33
        /// <summary>
        /// -1 means unknown. A cached value lets ModoGeral and CorDaFaixa skip a write that would
        /// repeat it.
        /// </summary>
        private int modoEscrito = -1;
        private int quantosEscrito = -1;
        /// <summary>
        /// Replaceable clock and logger used only by AnotarMapa.
        /// </summary>
        public Func<DateTime> AgoraDoMapa = () => DateTime.UtcNow;
        public Action<string> AnotadorDoMapa = Sistema.Historico;
        private DateTime ultimaAnotacaoMapa = DateTime.MinValue;

        public LuzAsrockV2(SmbusPawnIO smb) { this.smb = smb; }

        // o que ja foi escrito deixa de valer: a proxima escrita vai de novo ao chip.
        public void Esquecer() { modoEscrito = -1; quantosEscrito = -1; }

        /// <summary>
        /// Every write goes through here. A success caches the first byte for mode or count, and a
        /// failure resets the cache so the next write is retried.
        /// </summary>
        private bool Bloco(int reg, byte[] dados)
        {
            Escritas++;
            bool ok = smb.EscreverBloco(End, reg, dados);
            if (reg == RegModo) modoEscrito = ok ? dados[0] : -1;
            if (reg == RegQuantos) quantosEscrito = ok ? dados[0] : -1;
            return ok;
        }

        public byte[] Tamanhos()
        {
            byte[] t;
            // Exactly six bytes are accepted, one per zone, matching the six names in NomeDaZona.
            if (!smb.LerBloco(End, RegTamanhos, out t) || t == null || t.Length != 6) return null;
            return t;
        }

        /// <summary>
        /// Adds up the sizes of the zones before zona; for example, {1,1,0,0,0,30} with zona 5
        /// gives 2.
        /// </summary>
        public static int PrimeiroLed(byte[] tamanhos, int zona)
        {
            int n = 0;
            for (int i = 0; i < zona && i < tamanhos.Length; i++) n += tamanhos[i];
            return n;
        }

        public bool CorDaFaixa(int primeiro, int quantos, byte r, byte g, byte b)
        {
            // Values are limited to one byte because each is sent as a single byte.
            if (primeiro < 0 || primeiro > 255 || quantos < 1 || quantos > 255) return false;
            int total = TotalDeLeds();
            if (total > 0)
            {
                if (primeiro >= total) return false;
                // With a total of 32, primeiro 2 and quantos 40, quantos becomes 30. When Tam is
                // unknown the total is 0 and no clamp applies.
                if (primeiro + quantos > total) quantos = total - primeiro;
            }
            // The start LED goes to RegZona, the count is written only if it differs from the
            // cache, and the color is sent as R, G, B.
            return Bloco(RegZona, new[]{(byte)primeiro})
                && (quantosEscrito == quantos || Bloco(RegQuantos, new[]{(byte)quantos}))
                && Bloco(RegCor, new[]{r, g, b});
        }

        // se a placa trocou o mapa de zonas sozinha, devolve o que foi lido na identificacao.
        public bool GuardarMapa()
        {
            // With no saved map or a failed read, the method reports success and changes nothing.
            if (Tam == null) return true;
            var lido = Tamanhos();
            if (lido == null) return true;
            if (lido.SequenceEqual(Tam)) return true;
            MapaMudou++;
            // Writes the sizes read at identification back to the chip and reports whether that
            // worked.
            bool devolveu = Bloco(RegTamanhos, Tam);
            AnotarMapa(lido, devolveu);
            return devolveu;
        }

        private void AnotarMapa(byte[] lido, bool devolveu)
        {
            DateTime agora = AgoraDoMapa();
            // The first change is always logged because the last time starts at MinValue; after
            // that, at most one entry per interval.
            if ((agora - ultimaAnotacaoMapa).TotalSeconds < EsperaAnotarMapaSeg) return;
            ultimaAnotacaoMapa = agora;
            // Exceptions from the logger are swallowed so that logging cannot fail the restore.
            try { AnotadorDoMapa(TextoMapaMudou(Tam, lido, devolveu, MapaMudou, Escritas)); } catch { }
        }

        public static string TextoMapaMudou(byte[] esperado, byte[] lido, bool devolveu, int vez, long escritas)
        {
            // BitConverter.ToString prints bytes as hex joined by dashes, such as
            // 01-01-00-00-00-1E.
            return "Luzes: o mapa de zonas da placa mudou sozinho (estava " + BitConverter.ToString(lido) + ", devia ser " + BitConverter.ToString(esperado)
                + ") e " + (devolveu ? "foi devolvido" : "NÃO consegui devolver") + ". Vez " + vez + " desde que o Mago abriu, " + escritas + " escritas na placa até aqui.";
        }

        public byte[] CorLidaDaFaixa(int primeiro)
        {
            if (primeiro < 0 || primeiro > 255) return null;
            // The count is set to 1 before the start LED is chosen, and the cache then holds 1.
            if (!Bloco(RegQuantos, new byte[]{1})) return null;
            if (!Bloco(RegZona, new[]{(byte)primeiro})) return null;
            byte[] c;
            if (!smb.LerBloco(End, RegCor, out c) || c == null || c.Length < 3) return null;
            return new[]{c[0], c[1], c[2]};
        }

        public bool ModoGeral(byte modo)
        {
            return modoEscrito == modo || Bloco(RegModo, new[]{modo});
        }

        // a velocidade de cada modo animado mora no registrador com o numero do modo.
        public bool GravarVelocidade(byte modo, byte velocidade)
        {
            // The speed register number equals the mode number, so mode 0x13 keeps its speed in
            // register 0x13.
            return Animado(modo) && Bloco(modo, new[]{velocidade});
        }

        public int Primeiro(int zona)
        {
            // Without Tam, the zone number itself is used as the LED index.
            return Tam != null ? PrimeiroLed(Tam, zona) : zona;
        }

        public int Quantos(int zona)
        {
            // A zone size of 0 becomes 1, because CorDaFaixa refuses a count below 1.
            if (Tam != null && zona >= 0 && zona < Tam.Length) return Math.Max(1, (int)Tam[zona]);
            return 1;
        }

        public int TotalDeLeds()
        {
            if (Tam == null) return 0;
            int n = 0;
            foreach (byte t in Tam) n += t;
            return n;
        }

        public bool Identificar(out string erro)
        {
            erro = "";
            byte[] v;
            if (!smb.LerBloco(End, RegVersao, out v) || v == null || v.Length != 2) { erro = "nao respondeu"; return false; }
            Maior = v[0]; Menor = v[1];
            // Only major version 3 is accepted; anything else stops before any write.
            if (Maior != 3) { erro = "firmware " + Maior + "." + Menor + " nao e Polychrome V2: nao escrevo nada"; return false; }
            Tam = Tamanhos();
            if (Tam == null) { erro = "nao li o tamanho das zonas (0x33): nao escrevo nada"; return false; }
            return true;
        }

        public class EstadoZona { public byte Modo; public byte[] Cor; public int Velocidade = -1; }

        public EstadoZona LerZona(byte zona)
        {
            // A zone is selected by pointing RegZona at its first LED.
            if (!Bloco(RegZona, new[]{(byte)Primeiro(zona)})) return null;
            byte[] m;
            if (!smb.LerBloco(End, RegModo, out m) || m == null || m.Length < 1) return null;
            byte[] c;
            if (!smb.LerBloco(End, RegCor, out c) || c == null || c.Length < 3) return null;
            // A mode outside 0x10 to 0x1F returns null even though the color was already read.
            if (m[0] < 0x10 || m[0] > 0x1F) return null;
            return new EstadoZona { Modo = m[0], Cor = c.Take(3).ToArray(), Velocidade = LerVelocidade(m[0]) };
        }

        public bool LerModo(byte zona, out byte modo)
        {
            modo = 0;
            byte[] m;
            if (!Bloco(RegZona, new[]{(byte)Primeiro(zona)}) || !smb.LerBloco(End, RegModo, out m) || m == null || m.Length < 1) return false;
            modo = m[0];
            return true;
        }

        public int LerVelocidade(byte modo)
        {
            byte[] v;
            // Returns -1 for off or static modes and for a failed read.
            if (!Animado(modo) || !smb.LerBloco(End, modo, out v) || v == null || v.Length < 1) return -1;
            return v[0];
        }

        /// <summary>
        /// Every mode other than off and static counts as animated, unknown ones included.
        /// </summary>
        public static bool Animado(byte modo) { return modo != ModoDesligado && modo != ModoEstatico; }

        // nivel 0 = lenta, 1 = media, 2 = rapida. Modo sem velocidade conhecida: 0.
        public static byte Velocidade(byte modo, int nivel)
        {
            int lenta, media, rapida;
            switch (modo)
            {
                case 0x12: lenta = 10; media = 6; rapida = 2; break;
                case 0x13: lenta = 160; media = 77; rapida = 5; break;
                case 0x14: lenta = 160; media = 80; rapida = 10; break;
                case 0x1E: lenta = 18; media = 8; rapida = 2; break;
                case 0x1B: lenta = 20; media = 10; rapida = 4; break;
                case 0x1D: lenta = 20; media = 10; rapida = 4; break;
                case 0x17: lenta = 6; media = 2; rapida = 1; break;
                default: return 0;
            }
            // Level 0 averages slow and medium, level 2 averages medium and fast, and level 1 uses
            // medium. For 0x13: level 0 gives (160+77)/2 = 118, and level 2 gives (77+5)/2 = 41.
            return (byte)(nivel <= 0 ? (lenta + media) / 2 : nivel >= 2 ? (media + rapida) / 2 : media);
        }

        public bool Efeito(byte zona, byte modo, byte velocidade, byte[] rgb)
        {
            // Writes the mode even when the cache already holds it.
            if (!Bloco(RegModo, new[]{modo})) return false;
            if (Animado(modo) && !Bloco(modo, new[]{velocidade})) return false;
            // false keeps the mode just written instead of switching back to static.
            if (rgb != null && !CorFixa(zona, rgb[0], rgb[1], rgb[2], false)) return false;
            return true;
        }

        public bool CorFixa(byte zona, byte r, byte g, byte b) { return CorFixa(zona, r, g, b, true); }

        public bool CorFixa(byte zona, byte r, byte g, byte b, bool poeEmEstatico)
        {
            if (poeEmEstatico && !Bloco(RegModo, new[]{ModoEstatico})) return false;
            return CorDaFaixa(Primeiro(zona), Quantos(zona), r, g, b);
        }

        /// <summary>
        /// Goes through Bloco, so the mode cache becomes ModoDesligado.
        /// </summary>
        public bool Desligar(byte zona) { return Bloco(RegModo, new[]{ModoDesligado}); }

        public bool Restaurar(byte zona, EstadoZona e)
        {
            // A snapshot outside the mode range or without exactly three color bytes is refused
            // before any write.
            if (e.Modo < 0x10 || e.Modo > 0x1F || e.Cor == null || e.Cor.Length != 3) return false;
            if (!CorDaFaixa(Primeiro(zona), Quantos(zona), e.Cor[0], e.Cor[1], e.Cor[2])) return false;
            if (!Bloco(RegModo, new[]{e.Modo})) return false;
            // The speed is written only when the snapshot has one and the mode is animated.
            if (e.Velocidade >= 0 && Animado(e.Modo)) return Bloco(e.Modo, new[]{(byte)e.Velocidade});
            return true;
        }
    }

    /// <summary>
    /// Plain description of one lit device. Porta stays -1 until set.
    /// </summary>
    public class AparelhoLuz
    {
        public string Id;
        public string Nome;
        public object Chip;          // LuzEne ou LuzAsrockV2
        public bool SoModoDoChip;
        public bool EhPeriferico;
        public int Porta = -1;
        public byte[] Zonas = new byte[0];   // as zonas em que mora: pode ser mais de uma
        public List<PecaLuz> Pecas = new List<PecaLuz>();
    }
    public class PecaLuz
    {
        public string Id;
        public string Nome;
        public byte Zona;
        public int LedsDoChip;
        public int Leds = 1;
        public bool Enderecavel;
        public bool Inteira;
        public bool SempreTemLuz;
        public int Inicio;
        public bool SoUmaCor;

        /// <summary>
        /// Zones 0 to 5 have fixed names; any other zone gets a generic numbered name.
        /// </summary>
        public static string NomeDaZona(byte z)
        {
            switch (z)
            {
                case 0: return "Conector RGB 1";
                case 1: return "Conector RGB 2";
                case 2: return "Luzes da placa (PCH)";
                case 3: return "Luzes do áudio";
                case 4: return "Tampa das entradas de trás";
                case 5: return "Conector ARGB (fitas e ventoinhas)";
                default: return "Zona " + z;
            }
        }
    }

    public class EfeitoLuz
    {
        public string Modo = "Fixa";
        public int Velocidade = 1;
        public byte R, G, B;
        // cor por id da peça, 3 bytes. Ausente: cai em R/G/B.
        public Dictionary<string, byte[]> CorPorPeca;
        public bool UsaCor { get { return UsaCorNo(Modo); } }
        /// <summary>
        /// The three built-in names always use color; other modes use it if they are chip-only or
        /// own effects that take a color.
        /// </summary>
        public static bool UsaCorNo(string modo)
        {
            return modo == "Fixa" || modo=="Respirar" || modo == "Piscar" || EfeitosProprios.SoDoChipDaPlaca(modo)
                || (EfeitosProprios.ENosso(modo) && EfeitosProprios.UsaCor(modo));
        }
        /// <summary>
        /// Every mode except Fixa and Desligada counts as animated.
        /// </summary>
        public bool Animado { get { return Modo != "Fixa" && Modo != "Desligada"; } }
        public byte[] CorDe(string idDaPeca)
        {
            byte[] c;
            // A part's own color is used only when it is exactly 3 bytes; otherwise a new R,G,B
            // array is returned.
            if (CorPorPeca != null && idDaPeca != null && CorPorPeca.TryGetValue(idDaPeca, out c) && c != null && c.Length == 3) return c;
            return new byte[]{R,G,B};
        }
    }
}
