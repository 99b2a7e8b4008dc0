/*
 * Reads and writes NVIDIA driver profile settings through NVAPI. Each native function is fetched
 * by numeric ID via nvapi_QueryInterface and called through a Cdecl delegate. Abrir returns a
 * session handle that the caller must pass to Fechar. Levantar collects the two DLSS 5 keys as
 * Marca records, and Gravar, Apagar and DeFabrica each change one key in one profile. Callers
 * commit those changes with Salvar. Restaurar opens and closes its own session to replay a backup
 * snapshot. All data passes through unmanaged buffers laid out by the size and offset constants.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace CydaZo
{
    // Os perfis do driver da NVIDIA (DRS) pela NVAPI: abrir a sessao, levantar as
    // chaves do DLSS 5 em cada perfil, gravar e voltar ao que estava.
    public static class PerfisNvidia
    {
        /// <summary>
        /// Same IDs as in the Dlss5Passo.cs header: 0x10E41E04 and 0x10E41E05.
        /// </summary>
        public const uint Nr = 283385348u;
        public const uint NrSl = 283385349u;
        public const string PerfilBase = "*base*";

        /// <summary>
        /// Iteration order for reading and name-checking: Nr first, then NrSl.
        /// </summary>
        public static readonly uint[] Chaves = { Nr, NrSl };

        // tamanhos e deslocamentos das estruturas de configuracao e de perfil
        const int TamConfig = 12320;
        /// <summary>
        /// The structure size goes in the low word of the version stamp and 1 in the high word,
        /// e.g. 12320 | 65536 = 77856. TamTexto is 4096 bytes of UTF-16, i.e. 2048 characters.
        /// </summary>
        const int TamPerfil = 4116;
        const int TamTexto = 4096;
        const int OfId = 4100;
        const int OfLocal = 4108;
        const int OfPredef = 4112;
        const int OfValor = 8220;
        const int VersaoConfig = TamConfig | (1 << 16);
        const int VersaoPerfil = TamPerfil | (1 << 16);

        /// <summary>
        /// State of one key in one profile as read by Ler. Gravada is set when the int at OfLocal
        /// reads 0, and Predefinida when the int at OfPredef is nonzero.
        /// </summary>
        public class Marca
        {
            public string Perfil;
            public uint Id;
            public bool Gravada;
            public bool Predefinida;
            public uint Valor;

            /// <summary>
            /// Backup key of the form "DRS|profile|ID". For the base profile and Nr it is
            /// "DRS|*base*|10E41E04". A '|' in a profile name is stored as '¦' so the key keeps
            /// exactly three parts, and Restaurar swaps it back.
            /// </summary>
            public string Chave
            {
                get { return "DRS|" + Perfil.Replace('|', '¦') + "|" + Id.ToString("X8"); }
            }
        }

        /// <summary>
        /// The signatures must match the native functions exactly, since the returned pointers are
        /// called through them.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate int FnAchar(IntPtr sessao, IntPtr nome, out IntPtr perfil);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate int FnBase(IntPtr sessao, out IntPtr perfil);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate int FnBuffer(IntPtr sessao, IntPtr perfil, IntPtr buffer);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate int FnCriar(out IntPtr sessao);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate int FnEnumPerfis(IntPtr sessao, uint indice, out IntPtr perfil);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate int FnId(IntPtr sessao, IntPtr perfil, uint id);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate int FnLer(IntPtr sessao, IntPtr perfil, uint id, IntPtr buffer);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate int FnNomeId(uint id, IntPtr nome);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate int FnSemArg();
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate int FnSessao(IntPtr sessao);

        /// <summary>
        /// Returns the address of the native function for a numeric ID, or zero when the driver
        /// does not provide it.
        /// </summary>
        [DllImport("nvapi64.dll", EntryPoint = "nvapi_QueryInterface", CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr QueryInterface(uint id);

        /// <summary>
        /// Looks the function up on every call and returns null when QueryInterface gives zero.
        /// </summary>
        static T Fn<T>(uint id) where T : class
        {
            IntPtr p = QueryInterface(id);
            if (p == IntPtr.Zero) return null;
            return Marshal.GetDelegateForFunctionPointer(p, typeof(T)) as T;
        }

        /// <summary>
        /// The steps are: 64-bit check, initialize, confirm the driver knows both keys, create a
        /// session, load settings. Any failure returns IntPtr.Zero with a readable reason in erro.
        /// A successful handle must later go to Fechar.
        /// </summary>
        public static IntPtr Abrir(out string erro)
        {
            erro = null;
            try
            {
                // Only a 64-bit process can load nvapi64.dll.
                if (IntPtr.Size != 8) { erro = "32 bits"; return IntPtr.Zero; }
                var iniciar = Fn<FnSemArg>(22079528u);
                if (iniciar == null) { erro = "driver sem NVAPI"; return IntPtr.Zero; }
                int r = iniciar();
                if (r != 0) { erro = "NvAPI_Initialize " + r; return IntPtr.Zero; }
                // Runs before any session is created, so a driver without the keys is rejected
                // with an update hint and nothing is left to close.
                if (!DriverConhece()) { erro = "driver sem DLSS 5 (atualize o driver da NVIDIA)"; return IntPtr.Zero; }
                IntPtr s;
                r = Fn<FnCriar>(110417198u)(out s);
                if (r != 0) { erro = "DRS_CreateSession " + r; return IntPtr.Zero; }
                r = Fn<FnSessao>(928890219u)(s);
                if (r != 0)
                {
                    // The session already exists here, so it is closed before reporting the load
                    // failure.
                    Fechar(s);
                    erro = "DRS_LoadSettings " + r;
                    return IntPtr.Zero;
                }
                return s;
            }
            catch (DllNotFoundException)
            {
                erro = "sem nvapi64.dll (placa não é NVIDIA)";
                return IntPtr.Zero;
            }
            catch (Exception ex)
            {
                erro = ex.GetType().Name + ": " + ex.Message;
                return IntPtr.Zero;
            }
        }

        /// <summary>
        /// Ignores a zero handle and swallows errors, so it can sit in finally blocks after partial
        /// failures.
        /// </summary>
        public static void Fechar(IntPtr s)
        {
            try
            {
                if (s != IntPtr.Zero) Fn<FnSessao>(3671707640u)(s);
            }
            catch { }
        }

        /// <summary>
        /// Returns the native status, with 0 meaning success. Callers run it after their writes and
        /// treat -137 as needing administrator rights.
        /// </summary>
        public static int Salvar(IntPtr s)
        {
            return Fn<FnSessao>(4240211476u)(s);
        }

        // O driver so conhece o DLSS 5 se souber dar nome as duas chaves.
        static bool DriverConhece()
        {
            var nomeDe = Fn<FnNomeId>(3592207982u);
            if (nomeDe == null) return false;
            IntPtr buf = Marshal.AllocHGlobal(TamTexto);
            try
            {
                foreach (uint id in Chaves)
                {
                    // Zeroing before each ID keeps the name left from the first key from making
                    // the second key look named.
                    Zerar(buf, TamTexto);
                    if (nomeDe(id, buf) != 0 || string.IsNullOrEmpty(Marshal.PtrToStringUni(buf))) return false;
                }
                return true;
            }
            finally { Marshal.FreeHGlobal(buf); }
        }

        /// <summary>
        /// Writes four bytes at a time. Every size used here (12320, 4116, 4096) is a multiple of
        /// 4.
        /// </summary>
        static void Zerar(IntPtr p, int tam)
        {
            for (int i = 0; i < tam; i += 4) Marshal.WriteInt32(p, i, 0);
        }

        public static IntPtr Base(IntPtr s)
        {
            IntPtr perfil;
            if (Fn<FnBase>(3666110112u)(s, out perfil) != 0) return IntPtr.Zero;
            return perfil;
        }

        /// <summary>
        /// The name is copied as UTF-16 into a zeroed buffer and capped at 4094 bytes, so the last
        /// two bytes always stay a zero terminator. "Jogo" uses 8 bytes. Returns zero when the
        /// profile is not found.
        /// </summary>
        public static IntPtr Achar(IntPtr s, string perfil)
        {
            if (perfil == PerfilBase) return Base(s);
            IntPtr nome = Marshal.AllocHGlobal(TamTexto);
            try
            {
                Zerar(nome, TamTexto);
                byte[] bytes = Encoding.Unicode.GetBytes(perfil);
                Marshal.Copy(bytes, 0, nome, Math.Min(bytes.Length, TamTexto - 2));
                IntPtr achado;
                return Fn<FnAchar>(2118818315u)(s, nome, out achado) == 0 ? achado : IntPtr.Zero;
            }
            finally { Marshal.FreeHGlobal(nome); }
        }

        /// <summary>
        /// The buffer is cleared and version-stamped before each read. If the native read fails,
        /// the Marca comes back with Gravada and Predefinida false and Valor 0.
        /// </summary>
        static Marca Ler(IntPtr s, IntPtr perfil, string nomePerfil, uint id, FnLer ler, IntPtr buf)
        {
            Zerar(buf, TamConfig);
            Marshal.WriteInt32(buf, 0, VersaoConfig);
            var m = new Marca { Perfil = nomePerfil, Id = id };
            if (ler(s, perfil, id, buf) != 0) return m;
            m.Gravada = Marshal.ReadInt32(buf, OfLocal) == 0;
            m.Predefinida = Marshal.ReadInt32(buf, OfPredef) != 0;
            // The cast keeps the raw bit pattern, so negative ints become large uint values.
            m.Valor = (uint)Marshal.ReadInt32(buf, OfValor);
            return m;
        }

        // O perfil base sempre entra; dos outros perfis so entra o que tem valor
        // proprio gravado e diferente de 0.
        public static List<Marca> Levantar(IntPtr s)
        {
            // The base profile always contributes both keys. Another profile contributes a key
            // only when it is stored there with a nonzero value. For example, a game with Nr=1 and
            // NrSl=0 adds one entry.
            var marcas = new List<Marca>();
            var ler = Fn<FnLer>(1941930808u);
            var proximo = Fn<FnEnumPerfis>(3157728992u);
            var info = Fn<FnBuffer>(1640853462u);
            IntPtr buf = Marshal.AllocHGlobal(TamConfig);
            IntPtr bufPerfil = Marshal.AllocHGlobal(TamPerfil);
            try
            {
                // The base handle is also used to skip the base profile during enumeration, so its
                // keys are not counted twice.
                IntPtr basePerfil = Base(s);
                foreach (uint id in Chaves) marcas.Add(Ler(s, basePerfil, PerfilBase, id, ler, buf));

                IntPtr perfil;
                // Enumeration stops at the first nonzero status, whether that marks the end of the
                // list or an error.
                for (uint i = 0; proximo(s, i, out perfil) == 0; i++)
                {
                    if (perfil == basePerfil) continue;
                    string nome = null;
                    foreach (uint id in Chaves)
                    {
                        var m = Ler(s, perfil, "", id, ler, buf);
                        if (!m.Gravada || m.Valor == 0) continue;
                        // The profile name is fetched at most once per profile, and only after a
                        // key qualifies.
                        if (nome == null)
                        {
                            Zerar(bufPerfil, TamPerfil);
                            Marshal.WriteInt32(bufPerfil, 0, VersaoPerfil);
                            // The name starts after the 4-byte version stamp. A failed lookup
                            // gives "", and the check below drops that profile's entries.
                            nome = info(s, perfil, bufPerfil) == 0
                                ? Marshal.PtrToStringUni(new IntPtr(bufPerfil.ToInt64() + 4))
                                : "";
                        }
                        if (nome.Length != 0)
                        {
                            m.Perfil = nome;
                            marcas.Add(m);
                        }
                    }
                }
            }
            finally
            {
                Marshal.FreeHGlobal(buf);
                Marshal.FreeHGlobal(bufPerfil);
            }
            return marcas;
        }

        /// <summary>
        /// Only the version, ID and value are filled in; every other field stays zero. Returns the
        /// native status without saving.
        /// </summary>
        public static int Gravar(IntPtr s, IntPtr perfil, uint id, uint valor)
        {
            IntPtr buf = Marshal.AllocHGlobal(TamConfig);
            try
            {
                Zerar(buf, TamConfig);
                Marshal.WriteInt32(buf, 0, VersaoConfig);
                // The uint-to-int casts keep the bit pattern, so values above int.MaxValue are
                // written unchanged.
                Marshal.WriteInt32(buf, OfId, (int)id);
                Marshal.WriteInt32(buf, OfValor, (int)valor);
                return Fn<FnBuffer>(1467863554u)(s, perfil, buf);
            }
            finally { Marshal.FreeHGlobal(buf); }
        }

        /// <summary>
        /// Apagar and DeFabrica share a delegate type but use different function IDs. Restaurar
        /// uses them for the "ausente" and "pre" snapshots.
        /// </summary>
        public static int Apagar(IntPtr s, IntPtr perfil, uint id)
        {
            return Fn<FnId>(3835847522u)(s, perfil, id);
        }

        public static int DeFabrica(IntPtr s, IntPtr perfil, uint id)
        {
            return Fn<FnId>(1408251934u)(s, perfil, id);
        }

        // Volta uma chave ao que a foto do backup diz: "ausente" apaga, "pre" volta ao
        // valor de fabrica e "u32:N" grava N.
        public static void Restaurar(string perfil, string idHex, string foto, Contexto c)
        {
            // Reverses the '¦' substitution made by Marca.Chave.
            perfil = perfil.Replace('¦', '|');
            // The ID is parsed as hex, so "10E41E05" gives 283385349.
            uint id = Convert.ToUInt32(idHex, 16);
            string onde = perfil == PerfilBase ? "todos os jogos" : perfil;
            c.Log("  volta: NVIDIA " + idHex + " em " + onde + " para " + foto);
            // Simulation only logs; no session is opened.
            if (c.Simulacao) return;

            string erro;
            IntPtr s = Abrir(out erro);
            if (s == IntPtr.Zero)
            {
                c.Log("  aviso: não deu para abrir os perfis da NVIDIA: " + erro);
                return;
            }
            try
            {
                // The profile may have been deleted since the backup, and then there is nothing to
                // restore.
                IntPtr p = Achar(s, perfil);
                if (p == IntPtr.Zero)
                {
                    c.Log("  o perfil " + onde + " não existe mais, nada a voltar");
                    return;
                }
                // For "u32:7", Substring(4) skips the four-character prefix and 7 is written.
                int r = foto == "ausente" ? Apagar(s, p, id)
                    : foto == "pre" ? DeFabrica(s, p, id)
                    : Gravar(s, p, id, Convert.ToUInt32(foto.Substring(4)));
                // A result of -160 is let through like 0, so the save below still runs.
                if (r != 0 && r != -160)
                {
                    c.Log("  aviso: a NVIDIA recusou voltar (" + r + ")");
                    return;
                }
                // Saves only after the single change was accepted, so a refused change never
                // triggers a save.
                r = Salvar(s);
                if (r != 0)
                    c.Log("  aviso: a NVIDIA recusou salvar (" + r + (r == -137 ? ", precisa de administrador" : "") + ")");
            }
            finally { Fechar(s); }
        }
    }
}
