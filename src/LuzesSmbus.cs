/*
 * Drives RGB lighting on ENE memory modules and an ASRock board over SMBus through a PawnIO
 * controller module. Abrir must succeed first: it picks the controller and whether it has
 * switchable ports. Every chip access then goes through NaPorta, which takes the bus lock, selects
 * the port and puts the old one back. Procurar builds the device list that the read, check, apply
 * and restore methods take. LerEstado writes a text snapshot that Devolver parses back, so both
 * must keep the same format.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CydaZo
{
    // Luzes RGB: memorias ENE e placas-mae ASRock no barramento SMBus, falando
    // direto pelo PawnIO.
    public class LuzesSmbus : IDriverLuzes, IDisposable
    {
        /// <summary>
        /// Null until Abrir succeeds and again after Dispose; while null, NaPorta returns each
        /// caller's fallback without touching hardware.
        /// </summary>
        private SmbusPawnIO smb;
        /// <summary>
        /// True only when the PIIX4 module opened; only then does NaPorta switch ports and does
        /// Procurar scan ports 0 and 1.
        /// </summary>
        private bool comPortas;
        /// <summary>
        /// Holds the most recent failure from Abrir; when every module fails, it is the last
        /// module's error.
        /// </summary>
        public string Erro { get; private set; }
        public string Controladora = "";

        public LuzesSmbus()
        {
            Erro = "";
        }

        /// <summary>
        /// Copies an embedded resource into a byte array, or returns null when no resource has that
        /// name.
        /// </summary>
        private static byte[] Recurso(string nome)
        {
            using (var s = typeof(LuzesSmbus).Assembly.GetManifestResourceStream(nome))
            {
                if (s == null) return null;
                var ms = new System.IO.MemoryStream();
                s.CopyTo(ms);
                return ms.ToArray();
            }
        }

        // PIIX4 primeiro, depois I801.
        public bool Abrir()
        {
            // A module missing from the assembly is recorded in Erro and skipped rather than
            // ending the search.
            string[] mods = { "SmbusPIIX4.bin", "SmbusI801.bin" };
            foreach (var mod in mods)
            {
                byte[] modulo = Recurso(mod);
                if (modulo == null) { Erro = "modulo " + mod + " nao embutido"; continue; }
                var abrindo = new SmbusPawnIO();
                // The first module that opens is kept; a failed one is disposed before the next is
                // tried.
                if (abrindo.Abrir(modulo)) { smb = abrindo; comPortas = mod == "SmbusPIIX4.bin";
                    Controladora = comPortas ? "PIIX4" : "I801"; return true; }
                Erro = abrindo.Erro; abrindo.Dispose();
                // falha de parada, e achismo seguir testando.
                if (Erro == "precisa de administrador" || Erro.StartsWith("PawnIO nao instalado")) return false;
            }
            return false;
        }

        // Serializa entre a janela (que le/aplica) e o robo (que restaura) e, se a
        // controladora tiver portas, troca de porta e troca de volta, sempre, mesmo na
        // excecao.
        private T NaPorta<T>(int porta, Func<T> servico, T falha)
        {
            // When Segurar fails, this returns before the try block, so Soltar is not called for a
            // lock that was never taken.
            if (smb == null || !smb.Segurar(3000)) return falha;
            int antes = -1;
            try
            {
                if (comPortas && porta >= 0)
                {
                    antes = smb.Porta(porta);
                    if (antes == -99) return falha;       // interno dela caiu: nao mexe no resto
                }
                return servico();
            }
            // Quem chama este metodo vai gravar algo, entao o aviso nao pode se perder aqui.
            catch (InvalidOperationException) { throw; }
            catch { return falha; }
            finally
            {
                // The old port is put back only when it was actually read (0 or more) and differs
                // from the one used; a failure there is swallowed so Soltar still runs.
                if (antes >= 0 && antes != porta) { try { smb.Porta(antes); } catch { } }
                smb.Soltar();
            }
        }

        // Todo aparelho e todo LED do computador.
        public List<AparelhoLuz> Procurar(List<string> avisos)
        {
            var achados = new List<AparelhoLuz>();
            // Com portas, procura nas portas 0 e 1; sem elas, so no barramento unico.
            int[] portas = comPortas ? new[] { 0, 1 } : new[] { -1 };
            foreach (int porta in portas)
            {
                // Each address is probed in its own NaPorta call, so the lock is released between
                // probes.
                for (int end = 0x70; end <= 0x77; end++)
                {
                    int e = end;
                    var a = NaPorta(porta, () =>
                    {
                        byte gabarito;
                        if (!smb.LerByte(e, 0x00, out gabarito)) return (AparelhoLuz)null;
                        // Presence test: registers 0xA0 to 0xAF must read back 0 to 15 in order,
                        // so 0xA3 must return 3; any failed read or mismatch means no memory here.
                        for (int i = 0xA0; i < 0xB0; i++)
                        {
                            byte b;
                            if (!smb.LerByte(e, i, out b) || b != (i - 0xA0)) return (AparelhoLuz)null;
                        }
                        var chip = new LuzEne(smb, e);
                        string motivo;
                        if (!chip.Identificar(out motivo)) { avisos.Add("memória em 0x" + e.ToString("X2") + ": " + motivo); return (AparelhoLuz)null; }
                        // For example, port 0 and address 0x72 give "ene-p0-72"; without ports it
                        // becomes "ene-p-1-72".
                        string idp = "ene-p" + porta + "-" + e.ToString("X2");
                        // A memoria e um aparelho so, com uma peca que sempre tem luz.
                        var mem = new AparelhoLuz { Id = idp,
                            Nome = "memória RGB (" + chip.Nome + ", " + chip.Leds + " LEDs)",
                            Porta = porta, Chip = chip };
                        mem.Pecas.Add(new PecaLuz { Id = idp + "#0", Nome = "Memória RGB",
                            Zona = 0, Leds = chip.Leds, LedsDoChip = chip.Leds, SempreTemLuz = true });
                        return mem;
                    }, null);
                    if (a != null) achados.Add(a);
                }
                // A placa-mae, na mesma porta: o gabarito do chip e lido em 0x6A.
                var mae = NaPorta(porta, () =>
                {
                    byte[] gabarito;
                    // The board is only considered when a block read of register 0 at address 0x6A
                    // returns exactly 2 bytes.
                    if (!smb.LerBloco(0x6A, 0x00, out gabarito) || gabarito == null || gabarito.Length != 2) return (AparelhoLuz)null;
                    var chip = new LuzAsrockV2(smb);
                    string motivo;
                    if (!chip.Identificar(out motivo)) { avisos.Add("placa ASRock: " + motivo); return (AparelhoLuz)null; }
                    byte[] qtd;
                    if (!smb.LerBloco(0x6A, 0x33, out qtd) || qtd == null || qtd.Length != 6)
                    { avisos.Add("placa ASRock: nao leu as zonas"); return (AparelhoLuz)null; }
                    // Register 0x33 gives one LED count for each of six zones; zones with a count
                    // of 0 are dropped. For counts {0,12,0,0,0,30}, zones 1 and 5 are kept and
                    // zone 5 is addressable because 30 > 1.
                    var presentes = Enumerable.Range(0, 6).Where(z => qtd[z] > 0).Select(z => (byte)z).ToArray();
                    if (presentes.Length == 0) return (AparelhoLuz)null;
                    string ida = "asrock-p" + porta;
                    var ap = new AparelhoLuz { Id = ida,
                        Nome = "placa-mãe ASRock (Polychrome " + chip.Maior + "." + chip.Menor + ")",
                        Porta = porta, Chip = chip, Zonas = presentes, SoModoDoChip = true };
                    foreach (byte z in presentes)
                        ap.Pecas.Add(new PecaLuz { Id = ida + "#" + z, Nome = PecaLuz.NomeDaZona(z),
                            Zona = z, Leds = qtd[z], LedsDoChip = qtd[z],
                            // A zona 5 e enderecavel quando tem mais de um LED.
                            Enderecavel = z == 5 && qtd[z] > 1 });
                    return ap;
                }, null);
                if (mae != null) achados.Add(mae);
            }
            return achados;
        }

        // O que esta de fato no chip.
        public string LerEstado(AparelhoLuz a)
        {
            // Snapshot format for memory: decimal Direto, Modo, Velocidade and Direcao, then the
            // color bytes as hex, all separated by commas.
            return NaPorta(a.Porta, () =>
            {
                // Memoria: o estado inteiro cabe numa linha.
                var mem = a.Chip as LuzEne;
                if (mem != null)
                {
                    var m = mem.LerEstado();
                    return m == null ? null : m.Direto + "," + m.Modo + "," + m.Velocidade
                        + "," + m.Direcao + "," + Hex(m.Cores);
                }
                // For the board, each zone gives "zone:modeHex:colorHex" with ":speedHex" only
                // when the speed is 0 or more, and zones are joined with ';', as in
                // "1:11:FF0000;5:14:00FF00:02". If any zone fails to read, the whole snapshot is
                // null.
                var chip = (LuzAsrockV2)a.Chip;
                var partes = new List<string>();
                foreach (byte z in a.Zonas)
                {
                    var estadoZona = chip.LerZona(z);
                    if (estadoZona == null) return (string)null;
                    partes.Add(z + ":" + estadoZona.Modo.ToString("X2") + ":" + Hex(estadoZona.Cor)
                        + (estadoZona.Velocidade >= 0 ? ":" + estadoZona.Velocidade.ToString("X2") : ""));
                }
                return string.Join(";", partes);
            }, null);
        }

        // Numero do modo na memoria, a partir do nome do modo.
        private static byte ModoEne(string modo)
        {
            // Throws ArgumentException for any other name; EneTem and Confere rely on that throw.
            switch (modo)
            {
                case "Desligada": return 0;
                case "Fixa": return 1;
                case "Respirar": return 2;
                case "Piscar": return 3;
                case "Ciclo": return 4;
                case "ArcoIris": return 5;
                case "Varredura": return 9;
                case "Agua": return 7;
                // Nao existe onda de verdade na memoria: entra como arco-iris, que e o
                // mais perto.
                case "Onda": return 5;
                default: throw new ArgumentException("modo de luz desconhecido: " + modo);
            }
        }

        // Se a memoria sabe tocar o modo.
        private static bool EneTem(string modo)
        {
            // False only for names ModoEne does not list; every listed mode counts as supported,
            // including "Onda".
            try { ModoEne(modo); return true; } catch (ArgumentException) { return false; }
        }

        // Nivel de velocidade para o valor do registro de velocidade da memoria (32802).
        private static byte VelocidadeEne(int nivel)
        {
            // Level 0 or less gives 4, 2 or more gives 0, and level 1 gives 2.
            return nivel <= 0 ? (byte)4 : nivel >= 2 ? (byte)0 : (byte)2;
        }

        /// <summary>
        /// Board mode codes for the same mode names; "Fixa" gives 0x11, which PintarFaixas writes
        /// directly.
        /// </summary>
        private static byte ModoAsrock(string modo)
        {
            switch (modo)
            {
                case "Desligada": return 0x10;
                case "Fixa": return 0x11;
                case "Respirar": return 0x12;
                case "Piscar": return 0x13;
                case "Ciclo": return 0x14;
                case "ArcoIris": return 0x1E;
                case "Varredura": return 0x1B;
                case "Agua": return 0x1D;
                case "Onda": return 0x17;
                default: throw new ArgumentException("modo de luz desconhecido: " + modo);
            }
        }

        public bool Confere(AparelhoLuz a, EfeitoLuz ef)
        {
            return NaPorta(a.Porta, () =>
            {
                var mem = a.Chip as LuzEne;
                if (mem != null)
                {
                    // Efeito que a memoria nao toca nunca confere.
                    if (!EneTem(ef.Modo)) return false;
                    byte direto, modo, velocidade; int i;
                    byte[] corMem = ef.CorDe(a.Id + "#0");
                    // 0x8020 holds the value read as direto and 0x8021 holds the mode; both must
                    // read for a match.
                    if (!mem.Ler(0x8020, out direto) || !mem.Ler(0x8021, out modo)) return false;
                    if (modo != ModoEne(ef.Modo)) return false;
                    // For off, a matching mode is enough; direto, speed and colors are not
                    // checked.
                    if (ef.Modo == "Desligada") return true;
                    if (direto != 0) return false;
                    // Speed is compared only for animated effects, using the same level mapping
                    // Aplicar writes.
                    if (ef.Animado && (!mem.Ler(0x8022, out velocidade) || velocidade != VelocidadeEne(ef.Velocidade))) return false;
                    if (ef.UsaCor)
                        for (i = 0; i < mem.Leds; i++)
                        {
                            byte vr, vg, vb;
                            // Each LED's three bytes are stored as red, blue, green, so the second
                            // register is compared with the blue byte.
                            if (!mem.Ler((ushort)(mem.RegCores + i * 3), out vr)
                                || !mem.Ler((ushort)(mem.RegCores + i * 3 + 1), out vb)
                                || !mem.Ler((ushort)(mem.RegCores + i * 3 + 2), out vg)) return false;
                            // Every LED must match the single color set for part "#0".
                            if (vr != corMem[0] || vb != corMem[2] || vg != corMem[1]) return false;
                        }
                    return true;
                }
                var chip = (LuzAsrockV2)a.Chip;
                byte alvo = ModoAsrock(ef.Modo);
                byte vel = LuzAsrockV2.Velocidade(alvo, ef.Velocidade);
                foreach (byte z in a.Zonas)
                {
                    byte modo;
                    if (!chip.LerModo(z, out modo) || modo != alvo) return false;
                    if (ef.UsaCor)
                    {
                        // Confere o que o chip DISSE, nao o que foi escrito.
                        var alvoCor = ef.CorDe(a.Id + "#" + z);
                        // Only the first LED of the zone, found through Primeiro, is compared with
                        // the zone's color.
                        var corLida = chip.CorLidaDaFaixa(chip.Primeiro(z));
                        if (corLida == null || corLida[0] != alvoCor[0] || corLida[1] != alvoCor[1] || corLida[2] != alvoCor[2]) return false;
                    }
                    // A negative read speed is treated as unknown and does not fail the check.
                    if (LuzAsrockV2.Animado(alvo)) { int velocidadeLida = chip.LerVelocidade(alvo); if (velocidadeLida >= 0 && velocidadeLida != vel) return false; }
                }
                return true;
            }, false);
        }

        // Cor fixa em todas as zonas + modo.
        public bool Aplicar(AparelhoLuz a, EfeitoLuz ef)
        {
            return NaPorta(a.Porta, () =>
            {
                var mem = a.Chip as LuzEne;
                if (mem != null)
                {
                    // Memoria: desliga, cor fixa ou efeito do proprio chip.
                    if (!EneTem(ef.Modo)) return false;
                    byte[] cor = ef.CorDe(a.Id + "#0");
                    // Effects that do not use color pass null to Efeito; "Fixa" takes the color
                    // even when UsaCor is false.
                    byte[] usa = ef.UsaCor ? cor : null;
                    if (ef.Modo == "Desligada") return mem.Desligar();
                    if (ef.Modo == "Fixa") return mem.CorFixa(cor[0], cor[1], cor[2]);
                    return mem.Efeito(ModoEne(ef.Modo), VelocidadeEne(ef.Velocidade), usa);
                }
                var chip = (LuzAsrockV2)a.Chip;
                byte alvo = ModoAsrock(ef.Modo);
                byte vel = LuzAsrockV2.Velocidade(alvo, ef.Velocidade);
                // Esquecer is called before ModoGeral; a failed mode or speed write stops at once
                // with false.
                chip.Esquecer();
                if (!chip.ModoGeral(alvo)) return false;
                // A velocidade vem uma vez so, para todas as zonas.
                if (LuzAsrockV2.Animado(alvo) && !chip.GravarVelocidade(alvo, vel)) return false;
                bool tudo = true;
                if (ef.UsaCor)
                    foreach (byte z in a.Zonas)
                    {
                        // Cada zona leva a sua cor.
                        var c = ef.CorDe(a.Id + "#" + z);
                        // A failed zone does not stop the loop; later zones are still painted and
                        // the result becomes false.
                        if (!chip.CorFixa(z, c[0], c[1], c[2], false)) tudo = false;
                    }
                return tudo;
            }, false);
        }

        // Cada faixa recebe a sua cor no mesmo ciclo.
        public bool PintarFaixas(AparelhoLuz a, List<FaixaCor> faixas)
        {
            // An empty or null list counts as success and does not take the bus lock.
            if (faixas == null || faixas.Count == 0) return true;
            return NaPorta(a.Porta, () =>
            {
                var mem = a.Chip as LuzEne;
                if (mem != null)
                {
                    // A memoria nao tem faixa: monta o mapa de todos os LEDs dela e
                    // escreve de uma vez.
                    var mapa = new byte[mem.Leds * 3];
                    foreach (var f in faixas)
                        for (int led = f.Primeiro; led < f.Primeiro + f.Quantos && led < mem.Leds; led++)
                            if (led >= 0) { mapa[led * 3] = f.R; mapa[led * 3 + 1] = f.B; mapa[led * 3 + 2] = f.G; }
                    // The writes run in this order and stop at the first failure; mode 1 is the
                    // value ModoEne gives "Fixa".
                    return mem.Escrever(0x8020, 0) && mem.EscreverBloco(mem.RegCores, mapa)
                        && mem.Escrever(0x8021, 1) && mem.Escrever(0x80A0, 1);
                }
                var chip = (LuzAsrockV2)a.Chip;
                if (!chip.ModoGeral(0x11)) return false;
                bool tudo = true;
                foreach (var f in faixas)
                    if (!chip.CorDaFaixa(f.Primeiro, f.Quantos, f.R, f.G, f.B)) tudo = false;
                return tudo;
            }, false);
        }

        // O que o chip diz de um LED da placa.
        public byte[] LerCorDaPlaca(AparelhoLuz a, int led)
        {
            // Returns null at once for memory devices, without taking the lock.
            var chip = a.Chip as LuzAsrockV2; if (chip == null) return null;
            return NaPorta(a.Porta, () => chip.CorLidaDaFaixa(led), (byte[])null);
        }

        public bool ProtegerConfiguracao(AparelhoLuz a)
        {
            var chip = a.Chip as LuzAsrockV2;
            if (chip == null) return true;
            // Memory needs nothing here and reports true; the board's fallback is also true, so a
            // lock timeout or a swallowed exception also reports true.
            return NaPorta(a.Porta, () => chip.GuardarMapa(), true);
        }

        public bool Devolver(AparelhoLuz a, string estado)
        {
            return NaPorta(a.Porta, () =>
            {
                var mem = a.Chip as LuzEne;
                if (mem != null)
                {
                    // modo, velocidade, direcao na memoria, e as cores como vieram.
                    var p = estado.Split(','); if (p.Length != 5) return false;
                    var m = new LuzEne.Estado { Direto = byte.Parse(p[0]), Modo = byte.Parse(p[1]),
                        Velocidade = byte.Parse(p[2]), Direcao = byte.Parse(p[3]), Cores = DeHex(p[4]) };
                    // The color bytes must be exactly three for each LED, so a snapshot from a
                    // module with a different LED count is refused.
                    if (m.Cores == null || m.Cores.Length != mem.Leds * 3) return false;
                    return mem.Restaurar(m);
                }
                var chip = (LuzAsrockV2)a.Chip;
                bool tudo = true;
                foreach (var parte in estado.Split(';'))
                {
                    var f = parte.Split(':');
                    // zona, modo e cor sao obrigatorios; a velocidade e opcional.
                    if (f.Length != 3 && f.Length != 4) return false;
                    byte z = byte.Parse(f[0]);
                    var cor = DeHex(f[2]);
                    if (!a.Zonas.Contains(z) || cor == null || cor.Length != 3) return false;
                    // a velocidade entra quando veio.
                    var estadoZona = new LuzAsrockV2.EstadoZona { Modo = Convert.ToByte(f[1], 16), Cor = cor, Velocidade = f.Length == 4 ? Convert.ToByte(f[3], 16) : -1 };
                    // A failed zone restore still lets the following zones run.
                    if (!chip.Restaurar(z, estadoZona)) tudo = false;
                }
                return tudo;
            }, false);
        }

        /// <summary>
        /// Upper-case hex with no separators, so {0xFF, 0x00, 0xA0} becomes "FF00A0".
        /// </summary>
        public static string Hex(byte[] b) { return BitConverter.ToString(b).Replace("-", ""); }
        public static byte[] DeHex(string s)
        {
            // An odd length or any non-hex pair gives null, which the callers treat as a bad
            // color.
            if (s == null || s.Length % 2 != 0) return null;
            try { return Enumerable.Range(0, s.Length / 2).Select(i => Convert.ToByte(s.Substring(i * 2, 2), 16)).ToArray(); }
            catch { return null; }
        }

        /// <summary>
        /// Can be called more than once; after the first call every method returns its fallback.
        /// </summary>
        public void Dispose() { if (smb != null) { smb.Dispose(); smb = null; } }
    }
}
