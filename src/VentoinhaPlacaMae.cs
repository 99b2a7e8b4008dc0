/*
 * Finds a supported Super I/O chip on one of two configuration ports, reads its hardware-monitor
 * base address, then reads and writes fan registers through the port I/O of an embedded PawnIO
 * module. Chip access is wrapped in a machine-wide named mutex, and register access after opening
 * is also wrapped in an in-process lock. Abrir must succeed first: it fills Canais with the
 * connectors that report a speed and loads any earlier test verdicts from disk. The first manual
 * Mudar saves each connector's factory mode and command to a file and runs Autoteste once
 * (minimum, maximum, back to automatic); later manual calls set only the approved connectors.
 * Mudar with manual false writes the saved values back and deletes the file once all of them are
 * confirmed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace CydaZo
{
    // A ventoinha do processador pelos conectores da placa-mae: o chip Nuvoton (NCT67xx) do
    // Super I/O, lido e escrito pelas portas do PawnIO. Guarda o modo de fabrica num arquivo
    // ANTES de mexer, testa cada conector uma vez e so controla os que obedeceram.
    public class VentoinhaPlacaMae : IDriverVentoinha
    {
        // Chips conhecidos: id, revisao (com a mascara), nome, conectores, saida nova, destravar.
        static readonly ChipNuvoton[] Chips =
        {
            new ChipNuvoton { Id = 0xC5, Rev = 0x60, Mascara = 0xF0, Nome = "NCT6779D", Conectores = 5 },
            new ChipNuvoton { Id = 0xC8, Rev = 0x00, Mascara = 0xF0, Nome = "NCT6791D", Conectores = 6, DestravarIo = true },
            new ChipNuvoton { Id = 0xD1, Rev = 0x20, Mascara = 0xF0, Nome = "NCT6793D", Conectores = 6, DestravarIo = true },
            new ChipNuvoton { Id = 0xD4, Rev = 0x2A, Mascara = 0xFF, Nome = "NCT6796DR", Conectores = 7, SaidaNova = true, DestravarIo = true },
            new ChipNuvoton { Id = 0xD4, Rev = 0x28, Mascara = 0xF8, Nome = "NCT6798D", Conectores = 7, SaidaNova = true, DestravarIo = true },
            new ChipNuvoton { Id = 0xD4, Rev = 0x20, Mascara = 0xF0, Nome = "NCT6796D", Conectores = 6, DestravarIo = true },
            new ChipNuvoton { Id = 0xD8, Rev = 0x00, Mascara = 0xF0, Nome = "NCT6799D", Conectores = 7, SaidaNova = true, DestravarIo = true },
        };

        // Registros do monitor de hardware (banco no byte alto), um por conector.
        static readonly int[] RegRpm = { 0x4C0, 0x4C2, 0x4C4, 0x4C6, 0x4C8, 0x4CA, 0x4CE };
        /// <summary>
        /// Each register table is indexed by connector from 0 and is read only up to
        /// chip.Conectores; the mode and command registers are the ones written, and the output
        /// register is only read back.
        /// </summary>
        static readonly int[] RegModo = { 0x102, 0x202, 0x302, 0x802, 0x902, 0xA02, 0xB02 };
        static readonly int[] RegComando = { 0x109, 0x209, 0x309, 0x809, 0x909, 0xA09, 0xB09 };
        /// <summary>
        /// Chips with SaidaNova read the connector output from RegSaidaNova instead of this table.
        /// </summary>
        static readonly int[] RegSaida = { 0x001, 0x003, 0x011, 0x013, 0x015, 0xA09, 0xB09 };
        static readonly int[] RegSaidaNova = { 0x001, 0x003, 0x011, 0x013, 0x015, 0x017, 0x029 };
        /// <summary>
        /// Configuration ports probed in this order; the loop stops at the first one that answers
        /// with a known chip.
        /// </summary>
        static readonly int[] PortasSio = { 0x2E, 0x4E };
        /// <summary>
        /// Logical device selected through register 0x07 before the monitor base address is read
        /// from registers 0x60 and 0x61.
        /// </summary>
        const int LdnMonitor = 0x0B;
        /// <summary>
        /// Named mutex held around chip access, so another process that opens a mutex of the same
        /// name waits for this one; the Global\ prefix makes it visible across Windows sessions.
        /// </summary>
        const string TravaIsa = @"Global\Access_ISABUS.HTP.Method";
        // O minimo do Mago e o maximo no teste automatico.
        const int NivelMinimo = ControleVentoinha.Minimo, NivelMaximo = 100;
        // Diferenca de rotacao entre o minimo e o maximo para contar como obedecer.
        const int DiferencaMinima = 300;
        /// <summary>
        /// Settle time after each of the two level changes in Autoteste, so one test run blocks for
        /// at least 10 seconds.
        /// </summary>
        const int EsperaTesteMs = 5000;

        /// <summary>
        /// Path of the saved factory modes and commands; the test verdict file (ArquivoTeste) lives
        /// in the same folder.
        /// </summary>
        readonly string arquivoOriginal;
        readonly Func<int> temperatura;
        /// <summary>
        /// In-process lock taken by NoChip, so the several port writes of one register access from
        /// different threads never interleave.
        /// </summary>
        readonly object trava = new object();
        /// <summary>
        /// Stays null until AbrirUmaVez finds a known chip with a usable monitor address; NoChip
        /// refuses to run while it is null.
        /// </summary>
        ChipNuvoton chip;
        /// <summary>
        /// Opened once and reused by later attempts, even when an attempt fails further on.
        /// </summary>
        PortasPawnIO io;
        /// <summary>
        /// I/O port base of the hardware monitor: LerReg and EscreverReg use base+5 for the address
        /// and base+6 for the data.
        /// </summary>
        int baseMonitor;
        /// <summary>
        /// nome first holds the first unrecognized chip id for the error text, then the known chip
        /// name after a successful probe; LerTeste and Testar use it to tag the test file.
        /// </summary>
        string nome = "", erro = "";

        public string Nome { get { return nome; } }
        public string Erro { get { return erro; } }
        public int Conectores { get { return chip == null ? 0 : chip.Conectores; } }
        // Conectores com rotacao lida na abertura (a partir de 0).
        public List<int> Canais = new List<int>();
        /// <summary>
        /// After Abrir, the number of the attempt that succeeded or that broke off the retries.
        /// </summary>
        public int Tentativas;
        /// <summary>
        /// Volatile because Testar sets and clears it on the calling thread while other threads may
        /// read it during the long test.
        /// </summary>
        public volatile bool Testando;
        /// <summary>
        /// True only after a test file whose chip line matches nome has been read; the first manual
        /// Mudar runs Testar while it is false.
        /// </summary>
        public bool Testado;
        /// <summary>
        /// Connectors, from 0, whose saved verdict starts with "ok"; Ler and manual Mudar use only
        /// these.
        /// </summary>
        public List<int> Aprovados = new List<int>();
        public string ResumoTeste = "";

        public VentoinhaPlacaMae() : this(Path.Combine(Sistema.PastaDados, "ventoinha-cpu-original.txt"), () => SensorCpu.Graus) { }

        public VentoinhaPlacaMae(string arquivoOriginal, Func<int> temperatura)
        {
            this.arquivoOriginal = arquivoOriginal;
            this.temperatura = temperatura;
        }

        /// <summary>
        /// The test verdicts sit next to the factory file, so both share the folder that
        /// GuardarOriginal creates.
        /// </summary>
        string ArquivoTeste { get { return Path.Combine(Path.GetDirectoryName(arquivoOriginal), "ventoinha-cpu-teste.txt"); } }

        public bool TemOriginalGuardado { get { return File.Exists(arquivoOriginal); } }

        public static ChipNuvoton AcharChip(int id, int rev)
        {
            // FirstOrDefault takes the first match, so the narrower masks must come before the
            // broad ones: for id 0xD4 and rev 0x2B, 0xFF gives 0x2B (no), 0xF8 gives 0x28 and
            // picks NCT6798D, while rev 0x2A would also match NCT6796D through 0xF0 if that entry
            // came first.
            return Chips.FirstOrDefault(c => c.Id == id && (rev & c.Mascara) == c.Rev);
        }

        public bool Abrir()
        {
            erro = "";
            // O PawnIO pode estar ocupado por outro programa: tenta de novo algumas vezes.
            for (Tentativas = 1; Tentativas <= 3; Tentativas++)
            {
                // A success returns at once, leaving Tentativas at that attempt's number.
                if (AbrirUmaVez()) return true;
                // Errors that a retry cannot change end the loop. They are matched by substrings
                // of the messages set in AbrirUmaVez and PortasPawnIO.Abrir, so rewording a
                // message there changes this decision: "PawnIO nao instalado" stops the loop,
                // while a failed pawnio_open, written in lowercase, is retried.
                if (erro.Contains("administrador") || erro.Contains("PawnIO") || erro.Contains("compatível") || erro.Contains("nenhuma ventoinha")) break;
                // Short pause before the next attempt, for the case where another program holds
                // the port mutex.
                Thread.Sleep(200);
            }
            return false;
        }

        bool AbrirUmaVez()
        {
            try
            {
                // PortasPawnIO is created only on the first attempt; a failure here leaves io
                // null, so the next attempt tries again.
                if (io == null)
                {
                    var p = new PortasPawnIO();
                    if (!p.Abrir()) { erro = p.Erro; return false; }
                    io = p;
                }
                // A new Mutex object each time, but the same named kernel object; it is released
                // in the finally below even when the probe throws.
                using (var isa = new Mutex(false, TravaIsa))
                {
                    if (!Segurar(isa)) { erro = "porta do chip ocupada por outro programa"; return false; }
                    try
                    {
                        // Cleared first, so a probe that finds nothing leaves no chip from an
                        // earlier attempt.
                        chip = null;
                        foreach (int porta in PortasSio)
                        {
                            Entrar(porta);
                            // Chip id and revision come from Super I/O registers 0x20 and 0x21,
                            // read in extended mode.
                            int id = LerSio(porta, 0x20), rev = LerSio(porta, 0x21);
                            var k = AcharChip(id, rev);
                            if (k != null)
                            {
                                // Logical device selection must come before the unlock and
                                // base-address reads, which apply to the selected device.
                                EscreverSio(porta, 0x07, LdnMonitor);
                                // Os chips novos trancam o endereco do monitor: destrava antes de ler.
                                if (k.DestravarIo)
                                {
                                    int v = LerSio(porta, 0x28);
                                    // Clears bit 0x10 only when it is set, leaving the other bits
                                    // of register 0x28 as they were.
                                    if ((v & 0x10) != 0) EscreverSio(porta, 0x28, v & ~0x10);
                                }
                                // High byte from 0x60, low byte from 0x61: 0x02 and 0x90 give base
                                // 0x290.
                                baseMonitor = (LerSio(porta, 0x60) << 8) | LerSio(porta, 0x61);
                                chip = k;
                            }
                            // Leaves extended mode on every probed port, matched or not, before
                            // the break below.
                            Sair(porta);
                            if (chip != null) break;
                            // An id of 0xFF or 0x00 counts as no chip on that port; only the first
                            // unknown id is kept for the error message.
                            if (id != 0xFF && id != 0x00 && nome == "") nome = "chip 0x" + id.ToString("X2") + rev.ToString("X2");
                        }
                        if (chip == null) { erro = "chip da placa-mãe ainda não compatível (" + (nome == "" ? "não encontrado" : nome) + ")"; return false; }
                        // A base of 0 or 0xFFFF is refused, and chip is cleared so later register
                        // access through NoChip throws instead of using it.
                        if (baseMonitor == 0 || baseMonitor == 0xFFFF) { erro = "monitor do chip sem endereço"; chip = null; return false; }
                        nome = chip.Nome;
                    }
                    finally { isa.ReleaseMutex(); }
                }
                // RpmCanal takes the mutex again on its own, after the probe has released it.
                int[] rpm = RpmCanal;
                // Connectors reading 0 rpm are left out of Canais, so they are never saved, tested
                // or controlled.
                Canais = Enumerable.Range(0, chip.Conectores).Where(c => rpm[c] > 0).ToList();
                if (Canais.Count == 0) { erro = "nenhuma ventoinha com rotação nos conectores"; return false; }
                // Loads verdicts only now that nome holds the chip name they are checked against.
                LerTeste();
                erro = "";
                return true;
            }
            catch (Exception ex) { erro = ex.GetType().Name + ": " + ex.Message; return false; }
        }

        /// <summary>
        /// Waits up to 2 s. In .NET an abandoned mutex still passes ownership to the waiter, so it
        /// counts as acquired, and the caller must release it in both cases.
        /// </summary>
        static bool Segurar(Mutex m)
        {
            try { return m.WaitOne(2000); }
            catch (AbandonedMutexException) { return true; }
        }

        // Modo extendido do Super I/O: 0x87 duas vezes para entrar, 0xAA para sair.
        void Entrar(int porta) { io.Escrever(porta, 0x87); io.Escrever(porta, 0x87); }
        void Sair(int porta) { io.Escrever(porta, 0xAA); }
        /// <summary>
        /// Super I/O access writes the register index to the port and then reads or writes the data
        /// at port+1.
        /// </summary>
        int LerSio(int porta, int reg) { io.Escrever(porta, reg); return io.Ler(porta + 1); }
        void EscreverSio(int porta, int reg, int v) { io.Escrever(porta, reg); io.Escrever(porta + 1, v); }

        // Registro do monitor: o banco vai no 0x4E, o endereco na porta base+5 e o dado na base+6.
        int LerReg(int reg)
        {
            // Four port operations per read, so it must run inside NoChip; register 0x4C0 becomes
            // bank 0x04 and index 0xC0.
            io.Escrever(baseMonitor + 5, 0x4E);
            io.Escrever(baseMonitor + 6, reg >> 8);
            io.Escrever(baseMonitor + 5, reg & 0xFF);
            return io.Ler(baseMonitor + 6);
        }

        void EscreverReg(int reg, int v)
        {
            // Same sequence as LerReg, with the data masked to one byte: 300 is written as 0x2C.
            // Also only inside NoChip.
            io.Escrever(baseMonitor + 5, 0x4E);
            io.Escrever(baseMonitor + 6, reg >> 8);
            io.Escrever(baseMonitor + 5, reg & 0xFF);
            io.Escrever(baseMonitor + 6, v & 0xFF);
        }

        T NoChip<T>(Func<T> f)
        {
            // Throws before any port access if Abrir never succeeded, and the callers' catch
            // blocks turn that into an error text.
            if (chip == null || io == null) throw new InvalidOperationException("chip nao aberto");
            // The in-process lock comes before the named mutex, so threads here queue on the lock
            // and only one at a time waits on the mutex.
            lock (trava)
            {
                using (var isa = new Mutex(false, TravaIsa))
                {
                    if (!Segurar(isa)) throw new IOException("porta do chip ocupada por outro programa");
                    try { return f(); }
                    finally { isa.ReleaseMutex(); }
                }
            }
        }

        // Rotacao de cada conector agora.
        public int[] RpmCanal
        {
            // Each speed is two registers, high byte first: 0x03 and 0x84 give 900 rpm. All
            // connectors are read under one NoChip call.
            get { return NoChip(() => Enumerable.Range(0, chip.Conectores).Select(c => (LerReg(RegRpm[c]) << 8) | LerReg(RegRpm[c] + 1)).ToArray()); }
        }

        // Quanto a placa manda para cada conector agora (%).
        public int[] SaidaCanal
        {
            // The raw 0–255 value becomes a percentage: 255 gives 100 and 128 gives 50.
            get { return NoChip(() => Enumerable.Range(0, chip.Conectores).Select(c => (int)Math.Round(LerReg((chip.SaidaNova ? RegSaidaNova : RegSaida)[c]) / 2.55)).ToArray()); }
        }

        // Modo, comando e saida (0 a 255) de um conector, como estao no chip.
        public int[] Cru(int c)
        {
            // Returns mode, command and output in that order; GuardarOriginal keeps only the first
            // two.
            return NoChip(() => new[] { LerReg(RegModo[c]), LerReg(RegComando[c]), LerReg((chip.SaidaNova ? RegSaidaNova : RegSaida)[c]) });
        }

        // Modo manual e o nibble alto do registro de modo em zero.
        bool EmManual(int c) { return (LerReg(RegModo[c]) & 0xF0) == 0; }

        /// <summary>
        /// The level is clamped to 0–100 and scaled to a byte: 40 gives 102, 150 gives 255, -5
        /// gives 0.
        /// </summary>
        bool PorNivel(int c, int nivel)
        {
            int v = (int)Math.Round(Math.Max(0, Math.Min(100, nivel)) * 2.55);
            return NoChip(() =>
            {
                // Keeps the low nibble and clears the high one, which is what EmManual checks:
                // mode 0x35 becomes 0x05.
                EscreverReg(RegModo[c], LerReg(RegModo[c]) & 0x0F);
                EscreverReg(RegComando[c], v);
                // Success needs both manual mode and the command reading back exactly as written.
                return EmManual(c) && LerReg(RegComando[c]) == v;
            });
        }

        // Devolve o modo e o comando de fabrica de um conector, do arquivo guardado (lido uma vez por quem chama).
        bool Devolver(Dictionary<int, int[]> orig, int c)
        {
            int[] b;
            // A connector with no line in the saved file is reported as not returned.
            if (!orig.TryGetValue(c, out b)) return false;
            return NoChip(() =>
            {
                // The command is written first and the mode last; only the mode is read back to
                // confirm.
                EscreverReg(RegComando[c], b[1]);
                EscreverReg(RegModo[c], b[0]);
                return LerReg(RegModo[c]) == b[0];
            });
        }

        Dictionary<int, int[]> LerOriginal()
        {
            var r = new Dictionary<int, int[]>();
            // With no saved file the result is an empty dictionary, so callers restore nothing.
            if (!File.Exists(arquivoOriginal)) return r;
            foreach (string linha in File.ReadAllLines(arquivoOriginal))
            {
                // conector=modo,comando
                string[] p = linha.Split('=', ',');
                int c, m, k;
                // A line "2=5,128" gives r[2] = {5, 128}; a line with any other shape or a
                // non-number is skipped.
                if (p.Length == 3 && int.TryParse(p[0], out c) && int.TryParse(p[1], out m) && int.TryParse(p[2], out k)) r[c] = new[] { m, k };
            }
            return r;
        }

        void GuardarOriginal()
        {
            // Keeps the first snapshot: once the file exists, the chip's current (possibly manual)
            // state never overwrites it until Mudar deletes the file.
            if (TemOriginalGuardado) return;
            Directory.CreateDirectory(Path.GetDirectoryName(arquivoOriginal));
            // One line per connector in Canais, as "connector=mode,command".
            File.WriteAllLines(arquivoOriginal, Canais.Select(c => { var b = Cru(c); return c + "=" + b[0] + "," + b[1]; }).ToArray());
        }

        void LerTeste()
        {
            // Reset before reading, so a missing or mismatched file leaves the connectors untested
            // and none approved.
            Testado = false;
            Aprovados = new List<int>();
            ResumoTeste = "";
            if (!File.Exists(ArquivoTeste)) return;
            string[] linhas = File.ReadAllLines(ArquivoTeste);
            // O teste vale para o mesmo chip.
            if (linhas.Length == 0 || linhas[0] != "chip=" + nome) return;
            var resumo = new List<string>();
            foreach (string linha in linhas.Skip(1))
            {
                int sep = linha.IndexOf('='), c;
                // Lines without a number before "=" are skipped.
                if (sep <= 0 || !int.TryParse(linha.Substring(0, sep), out c)) continue;
                string veredito = linha.Substring(sep + 1);
                if (veredito.StartsWith("ok")) Aprovados.Add(c);
                // The summary numbers connectors from 1, as the user sees them.
                resumo.Add("conector " + (c + 1) + ": " + veredito);
            }
            ResumoTeste = string.Join(" | ", resumo.ToArray());
            Testado = true;
        }

        void Testar()
        {
            Testando = true;
            try
            {
                // The saved factory values are read once and shared by every Devolver in this run.
                var orig = LerOriginal();
                // The rpm delegate reads all connectors and picks one, so each call costs a full
                // RpmCanal read.
                var r = Autoteste(Canais, PorNivel, c => Devolver(orig, c), c => RpmCanal[c], ms => Thread.Sleep(ms));
                // The file is the chip line followed by "connector=verdict" lines sorted by
                // connector, the format LerTeste reads back.
                File.WriteAllLines(ArquivoTeste, new[] { "chip=" + nome }.Concat(r.OrderBy(kv => kv.Key).Select(kv => kv.Key + "=" + kv.Value)).ToArray());
                // Aprovados, o resumo e Testado saem do arquivo recém-gravado, como ao abrir.
                LerTeste();
            }
            finally { Testando = false; }
        }

        // O teste automatico: todos os conectores juntos no minimo do Mago, depois no maximo, e
        // cada um devolvido ao automatico uma vez so. Aprova quem mudou a rotacao sem parar.
        public static Dictionary<int, string> Autoteste(List<int> canais, Func<int, int, bool> mudar, Func<int, bool> devolver, Func<int, int> rpm, Action<int> esperar)
        {
            // r gets a verdict per connector as soon as one fails; baixo and alto hold speeds only
            // for connectors not yet in r.
            var r = new Dictionary<int, string>();
            var baixo = new Dictionary<int, int>();
            var alto = new Dictionary<int, int>();
            try
            {
                foreach (int c in canais)
                    if (!mudar(c, NivelMinimo)) r[c] = "o chip não aceitou a velocidade";
                // Waits once for all connectors together, not once per connector.
                esperar(EsperaTesteMs);
                // Only connectors that accepted the minimum are measured.
                foreach (int c in canais) if (!r.ContainsKey(c)) baixo[c] = rpm(c);
                foreach (int c in canais)
                    if (!r.ContainsKey(c) && !mudar(c, NivelMaximo)) r[c] = "o chip não aceitou a velocidade";
                esperar(EsperaTesteMs);
                // Without an exception, every connector not in r now has both a low and a high
                // reading.
                foreach (int c in canais) if (!r.ContainsKey(c)) alto[c] = rpm(c);
            }
            catch (Exception ex)
            {
                // Uma leitura que cai no meio reprova todos: nada foi medido direito.
                foreach (int c in canais) r[c] = "erro no teste: " + ex.Message;
            }
            // Every connector is handed back to automatic in this loop, even those already failed.
            foreach (int c in canais)
            {
                bool voltou;
                // A throwing devolver counts as not returned instead of ending the loop.
                try { voltou = devolver(c); } catch { voltou = false; }
                // The return call comes before this check, so failed connectors are still
                // restored.
                if (r.ContainsKey(c)) continue;
                // Verdicts in order: a stop at minimum, then too little change, then no return.
                // For example, 600 and 1500 rpm give "ok (600 a 1500 rpm)", while 800 and 950
                // differ by only 150 and fail.
                if (baixo[c] <= 0) r[c] = "a ventoinha parou na velocidade mínima";
                else if (alto[c] - baixo[c] < DiferencaMinima) r[c] = "a rotação não mudou (" + baixo[c] + " a " + alto[c] + " rpm)";
                else if (!voltou) r[c] = "não voltou ao automático da placa";
                else r[c] = "ok (" + baixo[c] + " a " + alto[c] + " rpm)";
            }
            return r;
        }

        // Uma ventoinha so: a do processador, pelo primeiro conector aprovado (ou o primeiro lido).
        public List<VentoinhaItem> Ler(out int codStatus, out int codControle)
        {
            var l = new List<VentoinhaItem>();
            codStatus = codControle = 0;
            try
            {
                // Before any test the first connector with a speed is shown. If Abrir never
                // succeeded, Canais is empty and this index throws, which the catch turns into
                // codStatus -1 and an empty list.
                int c = Aprovados.Count > 0 ? Aprovados[0] : Canais[0];
                NoChip(() =>
                {
                    l.Add(new VentoinhaItem
                    {
                        Id = 0,
                        Rpm = (uint)((LerReg(RegRpm[c]) << 8) | LerReg(RegRpm[c] + 1)),
                        Nivel = (uint)Math.Round(LerReg((chip.SaidaNova ? RegSaidaNova : RegSaida)[c]) / 2.55),
                        Min = (uint)NivelMinimo,
                        Max = NivelMaximo,
                        Manual = EmManual(c)
                    });
                    // The result is discarded; NoChip only needs a return type.
                    return 0;
                });
            }
            catch (Exception ex) { codStatus = -1; erro = ex.Message; }
            return l;
        }

        public bool Mudar(uint id, bool manual, int nivel, out string como)
        {
            try
            {
                if (!manual)
                {
                    // No saved file means nothing was switched to manual, so this reports success
                    // without touching the chip.
                    if (!TemOriginalGuardado) { como = "já no automático da placa"; return true; }
                    var orig = LerOriginal();
                    bool todos = orig.Keys.All(c => Devolver(orig, c));
                    // The file is deleted only when every restore is confirmed, so a later call
                    // can retry from the same values.
                    if (todos) File.Delete(arquivoOriginal);
                    como = todos ? "automático da placa devolvido (" + orig.Count + " conectores)" : "não consegui devolver o automático";
                    return todos;
                }
                // O estado de fabrica vai para o disco antes de qualquer escrita no chip.
                GuardarOriginal();
                // The test runs in this call and blocks for at least two settle periods before any
                // level is set.
                if (!Testado) Testar();
                if (Aprovados.Count == 0) { como = "a placa-mãe não obedeceu ao teste"; return false; }
                // Clamped to the range used by the test: 150 becomes 100, and values below
                // NivelMinimo are raised to it.
                int alvo = Math.Max(NivelMinimo, Math.Min(NivelMaximo, nivel));
                bool ok = Aprovados.All(c => PorNivel(c, alvo));
                // With approved connectors {0, 2} and a target of 60, the text is "conectores 1, 3
                // a 60%", prefixed "falhou: " on failure.
                como = (ok ? "" : "falhou: ") + "conectores " + string.Join(", ", Aprovados.Select(c => (c + 1).ToString()).ToArray()) + " a " + alvo + "%";
                return ok;
            }
            catch (Exception ex) { como = ex.Message; erro = ex.Message; return false; }
        }

        public int Temperatura()
        {
            // -1 stands for no reading, both when no function was given and when it throws.
            try { return temperatura == null ? -1 : temperatura(); } catch { return -1; }
        }

        // As portas de E/S pelo modulo LPC do PawnIO.
        class PortasPawnIO
        {
            /// <summary>
            /// The PawnIO library is loaded from the path found at run time, so its functions are
            /// bound through GetProcAddress rather than static imports.
            /// </summary>
            [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
            static extern IntPtr LoadLibraryW(string caminho);
            [DllImport("kernel32.dll", CharSet = CharSet.Ansi)]
            static extern IntPtr GetProcAddress(IntPtr modulo, string nome);

            /// <summary>
            /// Native signatures: results are status codes where a negative value means failure,
            /// and sizes are passed as UIntPtr.
            /// </summary>
            [UnmanagedFunctionPointer(CallingConvention.StdCall)]
            delegate int FnAbrir(out IntPtr h);
            [UnmanagedFunctionPointer(CallingConvention.StdCall)]
            delegate int FnCarregar(IntPtr h, byte[] blob, UIntPtr tamanho);
            [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
            delegate int FnExecutar(IntPtr h, string nome, ulong[] entrada, UIntPtr nEntrada, [Out] ulong[] saida, UIntPtr nSaida, out UIntPtr escritos);

            FnExecutar executar;
            /// <summary>
            /// Handle from pawnio_open; Ler and Escrever pass it on every call.
            /// </summary>
            IntPtr h = IntPtr.Zero;
            public string Erro = "";

            public bool Abrir()
            {
                // Administrator rights are checked before anything is loaded; Abrir's retry loop
                // stops on this message.
                if (!Sistema.EhAdmin()) { Erro = "precisa de administrador"; return false; }
                string dll = SmbusPawnIO.AcharDll();
                if (dll == null) { Erro = "PawnIO nao instalado"; return false; }
                byte[] blob;
                // The port module is an embedded resource, loaded into the driver through
                // pawnio_load after the handle is opened.
                using (Stream s = typeof(VentoinhaPlacaMae).Assembly.GetManifestResourceStream("LpcIO.bin"))
                {
                    if (s == null) { Erro = "modulo LpcIO.bin nao embutido"; return false; }
                    var m = new MemoryStream();
                    s.CopyTo(m);
                    blob = m.ToArray();
                }
                IntPtr modulo = LoadLibraryW(dll);
                if (modulo == IntPtr.Zero) { Erro = "nao carregou " + dll; return false; }
                IntPtr pAbrir = GetProcAddress(modulo, "pawnio_open"), pCarregar = GetProcAddress(modulo, "pawnio_load"), pExecutar = GetProcAddress(modulo, "pawnio_execute");
                if (pAbrir == IntPtr.Zero || pCarregar == IntPtr.Zero || pExecutar == IntPtr.Zero) { Erro = "PawnIOLib sem as funcoes esperadas"; return false; }
                // executar is bound before the open call; Ler and Escrever use it only after Abrir
                // returned true.
                executar = (FnExecutar)Marshal.GetDelegateForFunctionPointer(pExecutar, typeof(FnExecutar));
                int r = ((FnAbrir)Marshal.GetDelegateForFunctionPointer(pAbrir, typeof(FnAbrir)))(out h);
                // On a failed open the handle is reset to zero.
                if (r < 0) { Erro = "pawnio_open 0x" + r.ToString("X8"); h = IntPtr.Zero; return false; }
                r = ((FnCarregar)Marshal.GetDelegateForFunctionPointer(pCarregar, typeof(FnCarregar)))(h, blob, new UIntPtr((uint)blob.Length));
                if (r < 0) { Erro = "pawnio_load 0x" + r.ToString("X8"); return false; }
                return true;
            }

            public int Ler(int porta)
            {
                var s = new ulong[1];
                UIntPtr esc;
                // One input (the port) and one output slot; only the low byte of the result is
                // kept. A failure throws IOException, which the callers' catch blocks report.
                if (executar(h, "ioctl_pio_inb", new[] { (ulong)porta }, new UIntPtr(1), s, new UIntPtr(1), out esc) < 0) throw new IOException("leitura da porta 0x" + porta.ToString("X") + " falhou");
                return (int)(s[0] & 0xFF);
            }

            public void Escrever(int porta, int valor)
            {
                UIntPtr esc;
                // Two inputs (port and value masked to a byte) and no output; a failure throws
                // IOException like Ler.
                if (executar(h, "ioctl_pio_outb", new[] { (ulong)porta, (ulong)(valor & 0xFF) }, new UIntPtr(2), new ulong[0], UIntPtr.Zero, out esc) < 0) throw new IOException("escrita na porta 0x" + porta.ToString("X") + " falhou");
            }
        }
    }
}
