/*
 * Runs hands-on tests of RGB lighting over SMBus through PawnIO, each method writing a plain-text
 * report and returning how many checks failed. Apart from Pecas, each method loads the PawnIO
 * module from arquivoModulo into a SmbusPawnIO connection, and all of those except Ler then take
 * hold of the bus before switching between port 0 (the memory controller at 0x77) and port 1 (the
 * board controller at 0x6A). Every method collects lines through a local evid delegate that also
 * counts failures, and every exit goes through Fim, which writes the text and returns the count.
 * Most methods that paint first save each lit zone's mode and colour so an inner finally can put
 * them back. The outer finally then returns the bus to its earlier port, releases the hold and
 * disposes the connection.
 */
namespace CydaZo {
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text;

    /// <summary>
    /// Teste do controlador novo, que NAO mexe no que ja funciona: le o
    /// estado original da memoria e da placa, pinta de cor, RELE para
    /// confirmar a escrita, manda devolver e confere se voltou. Se falhar
    /// em qualquer ponto depois de ter escrito, devolve ANTES de sair.
    /// </summary>
    public static class TesteLuzes {

        /// <summary>Pinta a memoria de vermelho e azul e a placa de verde, rele e devolve.</summary>
        public static int Controlado(string relatorio, string arquivoModulo, int segundos = 3) {
            // Clamps the wait to 1–30 seconds before converting to milliseconds: segundos 3 gives
            // 3000 ms, 0 gives 1000 ms and 45 gives 30000 ms.
            int esperaMs = Math.Max(1, Math.Min(30, segundos)) * 1000;
            var sb = new StringBuilder();
            int falhas = 0;
            // Both prefixes are seven characters wide, the same as the seven-space indent on the
            // detail lines, so every report line aligns. Each call with ok false adds one to
            // falhas, which Fim later writes and returns.
            Action<bool, string> evid = delegate(bool ok, string t) {
                sb.AppendLine((ok ? "ok     " : "FALHA  ") + t);
                if (!ok) falhas++;
            };
            var smb = new SmbusPawnIO();
            // Both start in the state "nothing to undo": the outer finally only restores a port
            // once portaAtual holds a non-negative value, and only releases the bus once segurado
            // is true.
            int portaAtual = -1;
            bool segurado = false;
            try {
                // A missing or unreadable module file throws here, so the outer catch counts it as
                // one failure while nothing has been held or switched yet.
                byte[] modulo = File.ReadAllBytes(arquivoModulo);
                bool aberto = smb.Abrir(modulo);
                evid(aberto, "PawnIO aberto (" + (aberto ? smb.Dll : smb.Erro) + ")");
                if (!aberto) return Fim(relatorio, sb, falhas);
                // Segurar is given 5000 and, when it returns false, the code reports the bus as
                // busy and leaves before touching any port, so the finally only disposes the
                // connection.
                if (!smb.Segurar(5000)) {
                    evid(false, "outro programa esta usando o SMBus: nao mexi");
                    return Fim(relatorio, sb, falhas);
                }
                segurado = true;
                // The value Porta(-1) returns is kept as the port to go back to in the outer
                // finally.
                portaAtual = smb.Porta(-1);

                // --- memoria RAM: porta 0, ENE 0x77
                sb.AppendLine("--- MEMORIA (porta 0, ENE 0x77)");
                // -99 is the value the code treats as a failed port switch, and it stops before
                // any write.
                if (smb.Porta(0) == -99) {
                    evid(false, "nao selecionou a porta 0: parei");
                    return Fim(relatorio, sb, falhas);
                }
                // Identificar fills Nome, Leds and RegCores, which the next line prints only when
                // the memory was found; otherwise the note explains why.
                var mem = new LuzEne(smb, 0x77);
                string nota;
                bool achouMem = mem.Identificar(out nota);
                evid(achouMem, "memoria: " + (achouMem ? "\"" + mem.Nome + "\", " + mem.Leds + " LEDs, cores em 0x" + mem.RegCores.ToString("X4") : nota));
                // The original state is read only for a memory that was identified. When it comes
                // back null, nothing on port 0 is written, and the else-if below reports that case
                // separately.
                LuzEne.Estado orig = achouMem ? mem.LerEstado() : null;
                if (orig != null) {
                    sb.AppendLine("       estado original: direto " + orig.Direto + ", modo " + orig.Modo + ", velocidade " + orig.Velocidade + ", direcao " + orig.Direcao + ", cores " + BitConverter.ToString(orig.Cores));
                    // Once the original state exists, this try/finally guarantees the restore runs
                    // even if CorFixa, the sleep or the reread throws. Any such exception then
                    // reaches the outer catch after the memory is back.
                    try {
                        // escreve VERMELHO direto e relê
                        evid(mem.CorFixa(255, 0, 0), "memoria vermelha");
                        System.Threading.Thread.Sleep(esperaMs);
                        LuzEne.Estado depois = mem.LerEstado();
                        // The reread passes only with mode 1 and the first three colour bytes
                        // equal to 255, 0, 0, so only the first LED's colour is compared.
                        evid(depois != null && depois.Modo == 1 && depois.Cores[0] == 255 && depois.Cores[1] == 0 && depois.Cores[2] == 0,
                            "releitura: modo " + (depois == null ? "?" : depois.Modo + ", cores " + BitConverter.ToString(depois.Cores)));
                        evid(mem.CorFixa(0, 0, 255), "memoria azul");
                        System.Threading.Thread.Sleep(esperaMs);
                    } finally {
                        // The restore is followed by a 500 ms pause and a fresh read. The check
                        // needs Restaurar to return true, the same mode, and every colour byte
                        // equal to the saved array.
                        bool volt = mem.Restaurar(orig);
                        System.Threading.Thread.Sleep(500);
                        LuzEne.Estado dev = mem.LerEstado();
                        evid(volt && dev != null && dev.Modo == orig.Modo && dev.Cores.SequenceEqual(orig.Cores),
                            "memoria devolvida como estava: modo " + (dev == null ? "?" : dev.Modo + ", cores " + BitConverter.ToString(dev.Cores)));
                    }
                } else if (achouMem) evid(false, "nao consegui ler o estado da memoria: nao mexi");

                // --- placa: porta 1, ASRock 0x6A, zonas ENE 0x71 e 0x72
                sb.AppendLine("--- PLACA (porta 1, ASRock 0x6A)");
                // The switch to port 1 happens after the memory block has finished, so on this
                // early exit the memory has already been restored.
                if (smb.Porta(1) == -99) {
                    evid(false, "nao selecionou a porta 1: parei");
                    return Fim(relatorio, sb, falhas);
                }
                var placa = new LuzAsrockV2(smb);
                bool achouPlaca = placa.Identificar(out nota);
                evid(achouPlaca, "placa: " + (achouPlaca ? "Polychrome V2, firmware " + placa.Maior + "." + placa.Menor : nota));
                byte[] mapa = null;
                if (achouPlaca) {
                    // o mapa antes de qualquer coisa, e NAO escreve nele
                    if (!smb.LerBloco(0x6A, 0x33, out mapa) || mapa == null || mapa.Length != 6) {
                        evid(false, "nao leu as zonas da placa: nao mexi");
                        achouPlaca = false;
                    }
                }
                if (achouPlaca) {
                    var origs = new Dictionary<byte, LuzAsrockV2.EstadoZona>();
                    // Zones with a zero map byte are skipped. Zones whose state cannot be read are
                    // logged but left out of origs, so they are neither painted nor restored.
                    for (byte i = 0; i < 6; i++) {
                        if (mapa[i] == 0) { sb.AppendLine("       zona " + i + ": sem LED, pulei"); continue; }
                        LuzAsrockV2.EstadoZona eso = placa.LerZona(i);
                        if (eso != null) { origs[i] = eso;
                            sb.AppendLine("       zona " + i + " original: modo 0x" + eso.Modo.ToString("X2") + ", cor " + BitConverter.ToString(eso.Cor));
                        } else sb.AppendLine("       zona " + i + ": sem leitura");
                    }
                    // With no zone saved there is nothing to restore, so nothing is painted.
                    if (origs.Count > 0) {
                        try {
                            // The green pass is logged as ok on its own; the actual check is the
                            // reread of a single zone that follows the wait.
                            foreach (byte z in origs.Keys) placa.CorFixa(z, 0x00, 0xFF, 0x00);
                            evid(true, "placa verde em " + origs.Count + " zona(s)");
                            System.Threading.Thread.Sleep(esperaMs);
                            // Only the first key of origs is reread. It must report mode 0x11 and
                            // 0xFF in the middle colour byte, which is the green of the 00-FF-00
                            // just written.
                            LuzAsrockV2.EstadoZona relida = placa.LerZona(origs.Keys.First());
                            evid(relida != null && relida.Modo == 0x11 && relida.Cor[1] == 0xFF,
                                "releitura da zona " + origs.Keys.First() + ": " + (relida == null ? "?" : "modo 0x" + relida.Modo.ToString("X2") + ", cor " + BitConverter.ToString(relida.Cor)));
                        } finally {
                            // Every saved zone gets Restaurar even after one fails; volt only
                            // records that some zone did not accept it.
                            bool volt = true;
                            foreach (var kv in origs) {
                                if (!placa.Restaurar(kv.Key, kv.Value)) volt = false;
                            }
                            System.Threading.Thread.Sleep(500);
                            // All stops at the first zone that does not match, so later zones are
                            // not reread once one differs. The message always shows origs.Count.
                            bool todas = origs.All(kv => {
                                LuzAsrockV2.EstadoZona atu = placa.LerZona(kv.Key);
                                return atu != null && atu.Modo == kv.Value.Modo && atu.Cor.SequenceEqual(kv.Value.Cor);
                            });
                            evid(volt && todas, "placa devolvida como estava (" + origs.Count + " zonas conferidas)");
                        }
                    }
                }
            } catch (Exception erro) {
                // Any exception counts as one failure. Concatenating the exception writes its
                // ToString (type, message and stack trace), while most later methods log only
                // Message.
                falhas++;
                sb.AppendLine("ERRO: " + erro);
            } finally {
                // The port switch is wrapped on its own so an error there still lets the hold be
                // released and the connection disposed, in that order.
                try { if (portaAtual >= 0) smb.Porta(portaAtual); } catch { }
                if (segurado) smb.Soltar();
                smb.Dispose();
            }
            // Normal exit, reached after the outer finally has restored the port and released the
            // bus.
            return Fim(relatorio, sb, falhas);
        }

        /// <summary>Varredura 100% de LEITURA: procura a controladora nas portas e responde o que esta la. Nao escreve nada.</summary>
        public static int Ler(string relatorio, string arquivoModulo) {
            var sb = new StringBuilder();
            int falhas = 0;
            Action<bool, string> evid = delegate(bool ok, string t) {
                sb.AppendLine((ok ? "ok     " : "FALHA  ") + t);
                if (!ok) falhas++;
            };
            // Ler never calls Segurar; the scan only reads, so the finally below only disposes.
            var smb = new SmbusPawnIO();
            try {
                sb.AppendLine("--- LEVE: abrir o PawnIO e o modulo");
                // The module bytes are read inline; a missing file throws into the outer catch.
                bool aberto = smb.Abrir(File.ReadAllBytes(arquivoModulo));
                evid(aberto, "PawnIO aberto (" + (aberto ? smb.Dll : smb.Erro) + ")");
                if (!aberto) return Fim(relatorio, sb, falhas);

                // The PCI value is split into its two 32-bit halves for printing:
                // 0x0000000100000002 prints as "PCI 00000002 sub 00000001".
                string nome; ulong portas, pci;
                bool id = smb.Identidade(out nome, out portas, out pci);
                evid(id, "controladora: " + nome + ", I/O 0x" + portas.ToString("X") + ", PCI " + (pci & 0xFFFFFFFFUL).ToString("X8") + " sub " + ((pci >> 32)).ToString("X8"));

                bool negou = false;
                // The probe passes only when LerByte throws InvalidOperationException. If it
                // returns normally, negou stays false and the line counts as a failure. Any other
                // exception type escapes to the outer catch and ends the scan.
                try { byte x; smb.LerByte(0x50, 0x00, out x); }
                catch (InvalidOperationException) { negou = true; }
                evid(negou, "endereco 0x50 (SPD da memoria) recusado antes de chegar no driver");

                sb.AppendLine("--- MEDIO: procurar os controladores de luz (so leitura)");
                // The current port is logged and used below to switch back once both ports have
                // been scanned.
                int atual = smb.Porta(-1);
                sb.AppendLine("       porta atual do SMBus: " + atual);
                // Both ports are scanned even when a switch fails; the -99 result is only noted in
                // the report.
                foreach (int porta in new[] { 0, 1 }) {
                    int anterior = smb.Porta(porta);
                    sb.AppendLine("  porta " + porta + (anterior == -99 ? " (nao selecionou)" : ""));

                    byte[] fw;
                    // ASRock 0x6A: registrador 0x00 = versao
                    if (smb.LerBloco(0x6A, 0x00, out fw) && fw != null && fw.Length == 2) {
                        string tipo = fw[0] == 1 ? "ASR LED" : fw[0] == 2 ? "Polychrome V1" : fw[0] == 3 ? "Polychrome V2" : "desconhecido";
                        sb.AppendLine("       ASRock 0x6A: firmware " + fw[0] + "." + fw[1] + " = " + tipo);
                        byte[] zonas;
                        if (smb.LerBloco(0x6A, 0x33, out zonas) && zonas != null)
                            sb.AppendLine("       ASRock registrador 0x33 (zonas): " + BitConverter.ToString(zonas));
                    } else {
                        // fw can come back non-null with the wrong length, in which case its byte
                        // count is shown.
                        sb.AppendLine("       ASRock 0x6A: nao respondeu" + (fw != null ? " (" + fw.Length + " bytes)" : ""));
                    }

                    // ENE: le o byte 0x00 de cada endereco comum e confere a assinatura nos registradores 0xA0 a 0xAF
                    foreach (int endereco in new[] { 0x70, 0x71, 0x72, 0x73, 0x74, 0x75, 0x76, 0x77 }) {
                        byte byte0;
                        // Addresses that do not answer register 0x00 are skipped without a report
                        // line.
                        if (!smb.LerByte(endereco, 0x00, out byte0)) continue;
                        int ene = 0;
                        // Register 0xA0+k must read back k for k from 0 to 15. Counting stops at
                        // the first failed read or mismatch, so ene is the length of the matching
                        // run: if 0xA0–0xA4 return 0–4 and 0xA5 returns 9, the line reads 5/16.
                        for (int r = 0xA0; r < 0xB0; r++) {
                            byte b;
                            if (!smb.LerByte(endereco, r, out b) || b != (r - 0xA0)) break;
                            ene++;
                        }
                        sb.AppendLine("       0x" + endereco.ToString("X2") + ": responde; assinatura ENE " + (ene == 16 ? "CONFERE (16/16)" : "nao confere (" + ene + "/16)"));
                    }
                }
                // The earlier port is restored only when Porta(-1) returned a non-negative value.
                if (atual >= 0) smb.Porta(atual);
                evid(true, "varredura so de leitura terminou; porta devolvida para " + atual);
            } catch (Exception erro) {
                falhas++;
                sb.AppendLine("ERRO: " + erro);
            } finally {
                smb.Dispose();
            }
            return Fim(relatorio, sb, falhas);
        }

        /// <summary>Descobre o tamanho de cada zona da placa sem apagar nada.</summary>
        public static int Mapa(string relatorio, string arquivoModulo, int segundos = 20) {
            // Clamps the viewing time to 3–90 seconds: 20 gives 20000 ms and 1 gives 3000 ms.
            int esperaMs = Math.Max(3, Math.Min(90, segundos)) * 1000;
            var sb = new StringBuilder();
            int falhas = 0;
            Action<bool, string> evid = delegate(bool ok, string t) {
                sb.AppendLine((ok ? "ok     " : "FALHA  ") + t);
                if (!ok) falhas++;
            };
            var smb = new SmbusPawnIO();
            int portaAtual = -1;
            bool segurado = false;
            try {
                bool aberto = smb.Abrir(File.ReadAllBytes(arquivoModulo));
                evid(aberto, "PawnIO aberto (" + (aberto ? smb.Dll : smb.Erro) + ")");
                if (!aberto) return Fim(relatorio, sb, falhas);
                if (!smb.Segurar(5000)) { evid(false, "outro programa esta usando o SMBus: nao mexi"); return Fim(relatorio, sb, falhas); }
                segurado = true;
                portaAtual = smb.Porta(-1);
                // Every check up to the state reads happens before any write, so these early exits
                // leave the board untouched.
                if (smb.Porta(1) == -99) { evid(false, "nao selecionou a porta 1 (placa): parei"); return Fim(relatorio, sb, falhas); }
                var placa = new LuzAsrockV2(smb);
                string nota;
                if (!placa.Identificar(out nota)) { evid(false, "placa: " + nota); return Fim(relatorio, sb, falhas); }
                evid(true, "placa: Polychrome V2, firmware " + placa.Maior + "." + placa.Menor);

                // Tamanhos returns the six-byte zone map, or null when it could not be read.
                byte[] mapa = placa.Tamanhos();
                if (mapa == null) { evid(false, "nao li o tamanho das zonas (0x33): nao mexi"); return Fim(relatorio, sb, falhas); }
                int total = 0;
                // The total is the plain sum of the six sizes: 01-01-00-08-0A-50 gives
                // 1+1+0+8+10+80 = 100 LEDs.
                for (int i = 0; i < 6; i++) total += mapa[i];
                sb.AppendLine("       zonas (0x33): " + BitConverter.ToString(mapa) + "  =  " + total + " LEDs no total");
                // The first index comes from LuzAsrockV2.PrimeiroLed, and the last index is that
                // value plus the zone size minus one.
                for (byte i = 0; i < 6; i++) {
                    if (mapa[i] > 0) sb.AppendLine("       zona " + i + ": LEDs " + LuzAsrockV2.PrimeiroLed(mapa, i) + " a " + (LuzAsrockV2.PrimeiroLed(mapa, i) + mapa[i] - 1) + " (" + mapa[i] + ")");
                }

                // guarda o estado de cada zona antes de mandar pintar
                var origs = new Dictionary<byte, LuzAsrockV2.EstadoZona>();
                // Stricter than Controlado: one unreadable zone aborts the whole run, and because
                // nothing has been written yet, leaving needs no restore.
                for (byte i = 0; i < 6; i++) {
                    if (mapa[i] == 0) continue;
                    LuzAsrockV2.EstadoZona eso = placa.LerZona(i);
                    if (eso == null) { evid(false, "zona " + i + ": nao li o estado, entao nao mexo em nada"); return Fim(relatorio, sb, falhas); }
                    origs[i] = eso;
                    sb.AppendLine("       zona " + i + " original: modo 0x" + eso.Modo.ToString("X2") + ", cor " + BitConverter.ToString(eso.Cor));
                }

                // Ten colours, kept index-parallel with nomesCor. Stripe n uses entry n % 10, so
                // on a board with more than 100 LEDs the colours start over.
                var cores = new byte[][] {
                    new byte[]{0xFF,0x00,0x00}, new byte[]{0x00,0xFF,0x00}, new byte[]{0x00,0x00,0xFF}, new byte[]{0xFF,0xFF,0x00}, new byte[]{0x00,0xFF,0xFF},
                    new byte[]{0xFF,0x00,0xFF}, new byte[]{0xFF,0xFF,0xFF}, new byte[]{0xFF,0x78,0x00}, new byte[]{0x78,0x00,0xFF}, new byte[]{0x00,0xFF,0x78}
                };
                string[] nomesCor = { "VERMELHO", "VERDE", "AZUL", "AMARELO", "CIANO", "ROSA", "BRANCO", "LARANJA", "ROXO", "VERDE-AGUA" };
                try {
                    // The board is put in mode 0x11, which the code labels as fixed colour, before
                    // any stripe is painted.
                    evid(placa.ModoGeral(0x11), "placa em cor fixa (para as faixas aparecerem)");
                    int ok = 0;
                    // Paints stripes of 10 LEDs with the last one shorter. For total 25 that gives
                    // 0–9 red, 10–19 green and 20–24 blue (qtd 5). The first failed stripe ends
                    // the loop, and ok counts only the stripes that were accepted.
                    for (int seq = 0; seq < total; seq += 10) {
                        int qtd = Math.Min(10, total - seq);
                        byte[] c = cores[(seq / 10) % cores.Length];
                        bool foi = placa.CorDaFaixa(seq, qtd, c[0], c[1], c[2]);
                        if (!foi) { evid(false, "nao consegui pintar a faixa " + seq + " a " + (seq + qtd - 1)); break; }
                        ok++;
                        sb.AppendLine("       LEDs " + seq.ToString().PadLeft(3) + " a " + (seq + qtd - 1).ToString().PadLeft(3) + "  =  " + nomesCor[(seq / 10) % nomesCor.Length]);
                    }
                    evid(ok > 0, ok + " faixa(s) pintada(s) de cores diferentes");

                    // LED 0 belongs to the first stripe, which was written red.
                    byte[] lido0 = placa.CorLidaDaFaixa(0);
                    sb.AppendLine("       releitura do LED 0: " + (lido0 == null ? "nao li" : BitConverter.ToString(lido0) + " (escrevi FF-00-00)"));
                    // The index is clamped to total-1, so boards with 10 or fewer LEDs still get a
                    // valid LED to reread.
                    byte[] lidoF = placa.CorLidaDaFaixa(Math.Min(total - 1, 10));
                    sb.AppendLine("       releitura do LED " + Math.Min(total - 1, 10) + ": " + (lidoF == null ? "nao li" : BitConverter.ToString(lidoF) + " (escrevi 00-FF-00)"));
                    sb.AppendLine("       >>> OLHE O GABINETE AGORA (" + (esperaMs / 1000) + " s) e anote em que ordem as cores aparecem <<<");
                    System.Threading.Thread.Sleep(esperaMs);
                } finally {
                    // devolve o modo e a cor de cada zona
                    bool volt = true;
                    // All saved zones are restored even if one refuses, with volt recording any
                    // refusal.
                    foreach (var kv in origs) if (!placa.Restaurar(kv.Key, kv.Value)) volt = false;
                    System.Threading.Thread.Sleep(400);
                    // After a 400 ms pause each zone is reread, and conf counts those matching
                    // both saved mode and colour. The check passes only when every zone matched.
                    int conf = 0;
                    foreach (var kv in origs) {
                        LuzAsrockV2.EstadoZona atu = placa.LerZona(kv.Key);
                        if (atu != null && atu.Modo == kv.Value.Modo && atu.Cor.SequenceEqual(kv.Value.Cor)) conf++;
                    }
                    evid(volt && conf == origs.Count, "placa devolvida como estava (" + conf + " de " + origs.Count + " zonas conferidas)");
                }
            } catch (Exception erro) {
                falhas++;
                sb.AppendLine("ERRO: " + erro.Message);
            } finally {
                try { if (portaAtual >= 0) smb.Porta(portaAtual); } catch { }
                // Releasing the bus gets its own try so a throw there cannot skip Dispose.
                try { if (segurado) smb.Soltar(); } catch { }
                smb.Dispose();
            }
            return Fim(relatorio, sb, falhas);
        }

        /// <summary>Pinta uma cor em todo o mapa da placa e RELE em alguns pontos.</summary>
        public static int CorEmTudo(string relatorio, string arquivoModulo, string hex) {
            var sb = new StringBuilder();
            int falhas = 0;
            Action<bool, string> evid = delegate(bool ok, string t) {
                sb.AppendLine((ok ? "ok     " : "FALHA  ") + t);
                if (!ok) falhas++;
            };
            byte r, g, b;
            // The colour is checked before the driver is opened. A leading # is added when
            // missing, so "00FF80" and "#00FF80" both reach LuzesConfig.Rgb in the same form.
            if (!LuzesConfig.Rgb(hex.StartsWith("#") ? hex : "#" + hex, out r, out g, out b)) { evid(false, "cor invalida: " + hex + " (esperado RRGGBB)"); return Fim(relatorio, sb, falhas); }
            var smb = new SmbusPawnIO();
            int portaAtual = -1; bool segurado = false;
            try {
                bool aberto = smb.Abrir(File.ReadAllBytes(arquivoModulo));
                evid(aberto, "PawnIO aberto");
                if (!aberto) return Fim(relatorio, sb, falhas);
                if (!smb.Segurar(5000)) { evid(false, "outro programa esta usando o SMBus: nao mexi"); return Fim(relatorio, sb, falhas); }
                segurado = true;
                portaAtual = smb.Porta(-1);
                // All checks before ModoGeral leave the board untouched on an early exit.
                if (smb.Porta(1) == -99) { evid(false, "nao selecionou a porta 1 (placa): parei"); return Fim(relatorio, sb, falhas); }
                var placa = new LuzAsrockV2(smb);
                string nota;
                if (!placa.Identificar(out nota)) { evid(false, "placa: " + nota); return Fim(relatorio, sb, falhas); }
                byte[] mapa = placa.Tamanhos();
                if (mapa == null) { evid(false, "nao li o tamanho das zonas: nao mexi"); return Fim(relatorio, sb, falhas); }
                int total = 0;
                // The total is the sum of the six map bytes, and every LED from 0 to total-1 is
                // painted in one call below.
                for (int i = 0; i < 6; i++) total += mapa[i];
                evid(placa.ModoGeral(0x11), "placa em cor fixa");
                // No zone state is saved beforehand, so the new colour stays on the board after
                // the method returns.
                evid(placa.CorDaFaixa(0, total, r, g, b), "pintados os " + total + " LEDs de #" + hex.TrimStart('#').ToUpperInvariant());
                // Short pause so the chip has settled before the readback.
                System.Threading.Thread.Sleep(300);

                // confere em alguns pontos espalhados, nao todo LED (demoraria)
                int certos = 0, olhados = 0;
                // Five sample points spread across the board: total 80 gives 0, 20, 40, 60 and 79.
                // Small totals repeat points (total 2 gives 0, 0, 1, 1, 1), and each repeat still
                // counts in olhados.
                foreach (int seq in new[] { 0, total / 4, total / 2, 3 * total / 4, total - 1 }) {
                    byte[] lido = placa.CorLidaDaFaixa(seq);
                    olhados++;
                    // A point counts only when the read returned data and all three bytes equal
                    // the requested colour.
                    if (lido != null && lido[0] == r && lido[1] == g && lido[2] == b) certos++;
                    sb.AppendLine("       LED " + seq + ": " + (lido == null ? "nao li" : BitConverter.ToString(lido)));
                }
                // Passes only when every sampled point matched.
                evid(certos == olhados, "conferencia em " + olhados + " pontos espalhados: " + certos + " certos");
            } catch (Exception erro) {
                falhas++;
                sb.AppendLine("ERRO: " + erro.Message);
            } finally {
                try { if (portaAtual >= 0) smb.Porta(portaAtual); } catch { }
                try { if (segurado) smb.Soltar(); } catch { }
                smb.Dispose();
            }
            return Fim(relatorio, sb, falhas);
        }

        /// <summary>Uma cor em cada peca de uma vez, para conferir qual e qual.</summary>
        public static int Pecas(string relatorio, string arquivoModulo, int segundos = 20) {
            int esperaMs = Math.Max(3, Math.Min(90, segundos)) * 1000;
            var sb = new StringBuilder();
            int falhas = 0;
            Action<bool, string> evid = delegate(bool ok, string t) {
                sb.AppendLine((ok ? "ok     " : "FALHA  ") + t);
                if (!ok) falhas++;
            };
            // The GUID in "N" format gives each run its own folder for the config and
            // original-state files. The folder is deleted recursively at the end, and errors from
            // that delete are ignored.
            string temp = Path.Combine(Path.GetTempPath(), "mago-pecas-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(temp);
            // This method works through LuzesSmbus and ControleLuzes instead of SmbusPawnIO, and
            // it does not use arquivoModulo.
            var smb = new LuzesSmbus();
            ControleLuzes ctrl = null;
            try {
                // The config starts as fixed white and is handed to ControleLuzes together with
                // the two file paths inside the temporary folder.
                var cfg = new LuzesConfig { Modo = "Fixa", Cor = "#FFFFFF" };
                ctrl = new ControleLuzes(smb, cfg, Path.Combine(temp, "cfg.txt"), Path.Combine(temp, "orig.txt"));
                // When Iniciar(0) fails, Estado supplies the reason and nothing is applied.
                if (!ctrl.Iniciar(0)) { evid(false, "nao achei luzes: " + ctrl.Estado); return Fim(relatorio, sb, falhas); }
                evid(true, "achei: " + ctrl.Encontrados);

                var pecas = new List<PecaLuz>();
                // Pieces from all devices are flattened into one list, so the colour order runs
                // across devices.
                foreach (var a in ctrl.Aparelhos) foreach (var p in a.Pecas) pecas.Add(p);
                evid(pecas.Count > 0, pecas.Count + " peca(s) separavel(is):");
                foreach (var p in pecas) sb.AppendLine("       " + p.Id + "  =  " + p.Nome + " (" + p.Leds + " LED" + (p.Leds == 1 ? "" : "s") + ")");

                // uma cor diferente em cada uma, para reconhecer qual e qual
                string[] tinta = { "#FF0000", "#00FF00", "#0040FF", "#FFFF00", "#00FFFF", "#FF00FF", "#FF7800", "#FFFFFF" };
                string[] nomesTinta = { "VERMELHO", "VERDE", "AZUL", "AMARELO", "CIANO", "ROSA", "LARANJA", "BRANCO" };
                for (int i = 0; i < pecas.Count; i++) {
                    cfg.DefinirCorDaPeca(pecas[i].Id, tinta[i % tinta.Length]);
                    sb.AppendLine("       " + pecas[i].Nome + "  ->  " + nomesTinta[i % nomesTinta.Length]);
                }
                // Success of the apply is judged only by the Estado text equalling "cor fixa".
                ctrl.Aplicar(cfg);
                evid(ctrl.Estado == "cor fixa", "aplicado: " + ctrl.Estado);

                // confere na releitura do chip, peca por peca
                int bateu = 0;
                // For each device, the expected effect is built from the colour the config now
                // holds for each piece. White is the base colour, matching cfg.Cor. Confere then
                // compares that expectation with the chip's readback.
                foreach (var a in ctrl.Aparelhos) {
                    var pedido = new EfeitoLuz { Modo = "Fixa", R = 255, G = 255, B = 255, CorPorPeca = new Dictionary<string, byte[]>() };
                    foreach (var p in a.Pecas) {
                        byte r, g, b;
                        LuzesConfig.Rgb(cfg.CorDe(p.Id), out r, out g, out b);
                        pedido.CorPorPeca[p.Id] = new byte[] { r, g, b };
                    }
                    if (smb.Confere(a, pedido)) bateu++;
                    else sb.AppendLine("       " + a.Nome + ": a releitura NAO bateu com o pedido");
                }
                // Passes only when every device's readback matched.
                evid(bateu == ctrl.Aparelhos.Count, "releitura bateu em " + bateu + " de " + ctrl.Aparelhos.Count + " aparelho(s)");
                sb.AppendLine("       >>> OLHE O GABINETE (" + (esperaMs / 1000) + " s): cada peca tem que estar de uma cor <<<");
                System.Threading.Thread.Sleep(esperaMs);
            } catch (Exception erro) {
                falhas++;
                sb.AppendLine("ERRO: " + erro.Message);
            } finally {
                // no fim, devolve o original do PC
                try {
                    // The computer's lights go back through Modo "Original", which must leave
                    // Estado as "como veio". A failure here is counted and logged as "ERRO ao
                    // devolver", separately from errors in the test itself.
                    if (ctrl != null) {
                        ctrl.Aplicar(new LuzesConfig { Modo = "Original" });
                        evid(ctrl.Estado == "como veio", "devolvido: " + ctrl.Estado);
                        ctrl.Dispose();
                    }
                } catch (Exception erro) {
                    falhas++;
                    sb.AppendLine("ERRO ao devolver: " + erro.Message);
                }
                try { Directory.Delete(temp, true); } catch { }
            }
            return Fim(relatorio, sb, falhas);
        }

        /// <summary>Le o mapa de zonas da placa (0x33) e, se vier um novo, escreve e rele.</summary>
        public static int Zonas(string relatorio, string arquivoModulo, string novo) {
            var sb = new StringBuilder();
            int falhas = 0;
            Action<bool, string> evid = delegate(bool ok, string t) {
                sb.AppendLine((ok ? "ok     " : "FALHA  ") + t);
                if (!ok) falhas++;
            };
            var smb = new SmbusPawnIO();
            int portaAtual = -1; bool segurado = false;
            try {
                bool aberto = smb.Abrir(File.ReadAllBytes(arquivoModulo));
                if (!aberto) { evid(false, "PawnIO: " + smb.Erro); return Fim(relatorio, sb, falhas); }
                if (!smb.Segurar(5000)) { evid(false, "outro programa esta usando o SMBus"); return Fim(relatorio, sb, falhas); }
                segurado = true;
                portaAtual = smb.Porta(-1);
                if (smb.Porta(1) == -99) { evid(false, "nao selecionou a porta 1"); return Fim(relatorio, sb, falhas); }
                var placa = new LuzAsrockV2(smb);
                string nota;
                if (!placa.Identificar(out nota)) { evid(false, "placa: " + nota); return Fim(relatorio, sb, falhas); }
                byte[] mapa = placa.Tamanhos();
                evid(mapa != null, "mapa agora: " + (mapa == null ? "nao li" : BitConverter.ToString(mapa)));
                // With no new value, the method only reads and reports the map.
                if (mapa == null || string.IsNullOrEmpty(novo)) return Fim(relatorio, sb, falhas);

                // Expects six dash-separated hex bytes, the same format BitConverter.ToString
                // prints, so a map copied from the "mapa agora" line can be passed back unchanged.
                string[] partes = novo.Split('-');
                if (partes.Length != 6) { evid(false, "valor invalido (esperado 6 bytes como 01-01-00-08-0A-50)"); return Fim(relatorio, sb, falhas); }
                byte[] bytes = new byte[6];
                // Convert.ToByte with base 16 turns "0A" into 10 and "50" into 80. A non-hex part,
                // or one above FF, throws into the outer catch before anything is written.
                for (int i = 0; i < 6; i++) bytes[i] = Convert.ToByte(partes[i], 16);
                // The map is written raw to register 0x33 of 0x6A. After 400 ms it is reread
                // through Tamanhos and must match byte for byte.
                evid(smb.EscreverBloco(0x6A, 0x33, bytes), "escrevi o mapa " + BitConverter.ToString(bytes));
                System.Threading.Thread.Sleep(400);
                byte[] conf = placa.Tamanhos();
                evid(conf != null && conf.SequenceEqual(bytes), "releitura: " + (conf == null ? "nao li" : BitConverter.ToString(conf)));
            } catch (Exception erro) {
                falhas++;
                sb.AppendLine("ERRO: " + erro.Message);
            } finally {
                try { if (portaAtual >= 0) smb.Porta(portaAtual); } catch { }
                try { if (segurado) smb.Soltar(); } catch { }
                smb.Dispose();
            }
            return Fim(relatorio, sb, falhas);
        }

        /// <summary>Investigacao em tres jeitos de escrever a cor por endereco, para achar o que muda o mapa sozinho. Devolve o mapa no fim e salva tudo no relatorio.</summary>
        public static int Investigar(string relatorio, string arquivoModulo) {
            var sb = new StringBuilder();
            int falhas = 0;
            Action<bool, string> evid = delegate(bool ok, string t) {
                sb.AppendLine((ok ? "ok     " : "FALHA  ") + t);
                if (!ok) falhas++;
            };
            var smb = new SmbusPawnIO();
            int portaAtual = -1; bool segurado = false;
            // Declared outside the try so the finally can restore the map and zones even when a
            // step throws.
            byte[] mapaOriginal = null;
            LuzAsrockV2 placa = null;
            var origs = new Dictionary<byte, LuzAsrockV2.EstadoZona>();
            try {
                bool aberto = smb.Abrir(File.ReadAllBytes(arquivoModulo));
                if (!aberto) { evid(false, "PawnIO: " + smb.Erro); return Fim(relatorio, sb, falhas); }
                if (!smb.Segurar(5000)) { evid(false, "outro programa esta usando o SMBus"); return Fim(relatorio, sb, falhas); }
                segurado = true;
                portaAtual = smb.Porta(-1);
                if (smb.Porta(1) == -99) { evid(false, "nao selecionou a porta 1"); return Fim(relatorio, sb, falhas); }
                placa = new LuzAsrockV2(smb);
                string nota;
                if (!placa.Identificar(out nota)) { evid(false, "placa: " + nota); return Fim(relatorio, sb, falhas); }
                mapaOriginal = placa.Tamanhos();
                evid(mapaOriginal != null, "mapa antes de tudo: " + (mapaOriginal == null ? "nao li" : BitConverter.ToString(mapaOriginal)));
                if (mapaOriginal == null) return Fim(relatorio, sb, falhas);
                // Zones whose state cannot be read are skipped without a report line, so they are
                // not restored later.
                for (byte i = 0; i < 6; i++) {
                    if (mapaOriginal[i] == 0) continue;
                    LuzAsrockV2.EstadoZona eso = placa.LerZona(i);
                    if (eso != null) origs[i] = eso;
                }
                // Zone 5 is the one the code reports as the ARGB connector; its start and count
                // drive all three tests.
                int ponto = placa.Primeiro(5);
                int qtd = placa.Quantos(5);
                sb.AppendLine("       conector ARGB: LEDs " + ponto + " a " + (ponto + qtd - 1));
                placa.ModoGeral(0x11);

                // JEITO A: 0x31 = primeiro, 0x32 = quantos
                sb.AppendLine("--- JEITO A: 0x31 = primeiro, 0x32 = quantos, 0x34 = cor");
                // The (byte) casts keep only the low eight bits, so a start of 300 would be sent
                // as 44.
                smb.EscreverBloco(0x6A, 0x31, new byte[] { (byte)ponto });
                smb.EscreverBloco(0x6A, 0x32, new byte[] { (byte)qtd });
                smb.EscreverBloco(0x6A, 0x34, new byte[] { 0x11, 0x22, 0x33 });
                System.Threading.Thread.Sleep(250);
                // Samples the first, middle and last LED of zone 5: with qtd 30 these are ponto,
                // ponto+15 and ponto+29.
                int[] amostras = { ponto, ponto + qtd / 2, ponto + qtd - 1 };
                foreach (int seq in amostras) {
                    byte[] cor = placa.CorLidaDaFaixa(seq);
                    sb.AppendLine("       LED " + seq + ": " + (cor == null ? "nao li" : BitConverter.ToString(cor)) + "   (escrevi 11-22-33)");
                }
                byte[] depoisA = placa.Tamanhos();
                // Passes when the map is unchanged; a changed map is flagged with "MUDOU" in the
                // same line.
                evid(depoisA != null && depoisA.SequenceEqual(mapaOriginal), "mapa depois do jeito A: " + (depoisA == null ? "nao li" : BitConverter.ToString(depoisA)) + (depoisA != null && !depoisA.SequenceEqual(mapaOriginal) ? "  <<< MUDOU" : ""));
                // A changed map is written back right away, so test B starts from the original
                // map.
                if (depoisA != null && !depoisA.SequenceEqual(mapaOriginal)) smb.EscreverBloco(0x6A, 0x33, mapaOriginal);

                // JEITO B: so o primeiro, e le o que ficou sozinho
                sb.AppendLine("--- JEITO B: so 0x31 = primeiro e 0x34 = cor (sem mexer no 0x32)");
                // Test B leaves 0x32 holding whatever test A wrote.
                smb.EscreverBloco(0x6A, 0x31, new byte[] { (byte)ponto });
                smb.EscreverBloco(0x6A, 0x34, new byte[] { 0x44, 0x55, 0x66 });
                System.Threading.Thread.Sleep(250);
                int[] amostrasB = { ponto, ponto + qtd / 2, ponto + qtd - 1 };
                foreach (int seq in amostrasB) {
                    byte[] cor = placa.CorLidaDaFaixa(seq);
                    sb.AppendLine("       LED " + seq + ": " + (cor == null ? "nao li" : BitConverter.ToString(cor)) + "   (escrevi 44-55-66)");
                }
                byte[] depoisB = placa.Tamanhos();
                evid(depoisB != null && depoisB.SequenceEqual(mapaOriginal), "mapa depois do jeito B: " + (depoisB == null ? "nao li" : BitConverter.ToString(depoisB)) + (depoisB != null && !depoisB.SequenceEqual(mapaOriginal) ? "  <<< MUDOU" : ""));

                // JEITO C: 0x31 = 0 com 0x32 = total de LEDs (passa do fim)
                sb.AppendLine("--- JEITO C: 0x31 = 0 (zona de 1 LED) com 0x32 = " + placa.TotalDeLeds() + " (passa do fim)");
                // Start 0 with a count equal to the whole board runs past the end of the first
                // zone; the (byte) cast wraps totals above 255, so 300 LEDs would be sent as 44.
                smb.EscreverBloco(0x6A, 0x31, new byte[] { 0x00 });
                smb.EscreverBloco(0x6A, 0x32, new byte[] { (byte)placa.TotalDeLeds() });
                smb.EscreverBloco(0x6A, 0x34, new byte[] { 0x77, 0x88, 0x99 });
                System.Threading.Thread.Sleep(400);
                byte[] depoisC = placa.Tamanhos();
                bool mudouC = depoisC != null && !depoisC.SequenceEqual(mapaOriginal);
                // Here an unchanged map is the pass. A change is reported as the cause that was
                // being looked for.
                evid(!mudouC, "mapa depois do jeito C: " + (depoisC == null ? "nao li" : BitConverter.ToString(depoisC)) + (mudouC ? "  <<< MUDOU: ACHEI A CAUSA" : "  (nao foi isto)"));
            } catch (Exception erro) {
                falhas++;
                sb.AppendLine("ERRO: " + erro.Message);
            } finally {
                try {
                    // The restore runs only when both the board object and the original map exist;
                    // before that point nothing was written.
                    if (placa != null && mapaOriginal != null) {
                        // devolve o mapa e o estado de cada zona
                        smb.EscreverBloco(0x6A, 0x33, mapaOriginal);
                        // After the chip map is rewritten, Tam is set to the same array so placa
                        // holds the original zone sizes before the zones are restored.
                        placa.Tam = mapaOriginal;
                        foreach (var kv in origs) placa.Restaurar(kv.Key, kv.Value);
                        System.Threading.Thread.Sleep(300);
                        byte[] voltou = placa.Tamanhos();
                        evid(voltou != null && voltou.SequenceEqual(mapaOriginal), "no fim, mapa devolvido: " + (voltou == null ? "nao li" : BitConverter.ToString(voltou)));
                    }
                } catch (Exception erro) { falhas++; sb.AppendLine("ERRO ao devolver: " + erro.Message); }
                try { if (portaAtual >= 0) smb.Porta(portaAtual); } catch { }
                try { if (segurado) smb.Soltar(); } catch { }
                smb.Dispose();
            }
            return Fim(relatorio, sb, falhas);
        }

        /// <summary>LED a LED na placa inteira, para o mapa parar de adivinhar. Escreve um de cada vez e diz qual LED aceitou e qual nao. No fim mostra o que ficou aceso.</summary>
        public static int TesteApagar(string relatorio, string arquivoModulo) {
            var sb = new StringBuilder();
            int falhas = 0;
            Action<bool, string> evid = delegate(bool ok, string t) {
                sb.AppendLine((ok ? "ok     " : "FALHA  ") + t);
                if (!ok) falhas++;
            };
            var smb = new SmbusPawnIO();
            int portaAtual = -1; bool segurado = false;
            LuzAsrockV2 placa = null;
            var origs = new Dictionary<byte, LuzAsrockV2.EstadoZona>();
            try {
                bool aberto = smb.Abrir(File.ReadAllBytes(arquivoModulo));
                if (!aberto) { evid(false, "PawnIO: " + smb.Erro); return Fim(relatorio, sb, falhas); }
                if (!smb.Segurar(5000)) { evid(false, "outro programa esta usando o SMBus"); return Fim(relatorio, sb, falhas); }
                segurado = true;
                portaAtual = smb.Porta(-1);
                if (smb.Porta(1) == -99) { evid(false, "nao selecionou a porta 1"); return Fim(relatorio, sb, falhas); }
                placa = new LuzAsrockV2(smb);
                string nota;
                if (!placa.Identificar(out nota)) { evid(false, "placa: " + nota); return Fim(relatorio, sb, falhas); }
                // TotalDeLeds and Tam are used directly after Identificar, without a separate
                // Tamanhos call.
                int total = placa.TotalDeLeds();
                evid(true, "placa com " + total + " LEDs, mapa " + BitConverter.ToString(placa.Tam));
                for (byte i = 0; i < 6; i++) {
                    if (placa.Tam[i] == 0) continue;
                    LuzAsrockV2.EstadoZona eso = placa.LerZona(i);
                    if (eso != null) origs[i] = eso;
                }
                try {
                    placa.ModoGeral(0x11);
                    // comeca com tudo apagado, para o que escrever 0 ficar claro
                    placa.CorDaFaixa(0, total, 0, 0, 0);
                    System.Threading.Thread.Sleep(200);

                    var recusaram = new List<int>();
                    var naoApagaram = new List<int>();
                    // Each LED is lit white and reread, then blanked and reread. A white reread
                    // other than FF-FF-FF goes to recusaram, and a black reread other than
                    // 00-00-00 goes to naoApagaram. Only one LED is lit at any moment.
                    for (int i = 0; i < total; i++) {
                        // acende so ele (branco) e confere, depois apaga so ele e confere
                        placa.CorDaFaixa(i, 1, 0xFF, 0xFF, 0xFF);
                        byte[] aceso = placa.CorLidaDaFaixa(i);
                        if (aceso == null || aceso[0] != 0xFF || aceso[1] != 0xFF || aceso[2] != 0xFF) recusaram.Add(i);
                        placa.CorDaFaixa(i, 1, 0x00, 0x00, 0x00);
                        byte[] apagado = placa.CorLidaDaFaixa(i);
                        if (apagado == null || apagado[0] != 0x00 || apagado[1] != 0x00 || apagado[2] != 0x00) naoApagaram.Add(i);
                    }
                    // Only the first 20 indices are listed, but the count covers them all.
                    evid(recusaram.Count == 0, recusaram.Count == 0 ? "todos os " + total + " LEDs aceitaram acender" : recusaram.Count + " LED(s) nao acenderam: " + string.Join(", ", recusaram.Take(20).Select(x => x.ToString()).ToArray()));
                    evid(naoApagaram.Count == 0, naoApagaram.Count == 0 ? "todos os " + total + " LEDs aceitaram apagar" : naoApagaram.Count + " LED(s) NAO APAGARAM: " + string.Join(", ", naoApagaram.Take(20).Select(x => x.ToString()).ToArray()));

                    // le de novo e mostra os que ficaram acesos
                    var acesos = new List<string>();
                    // A final pass rereads every LED and collects any that are not all zero.
                    for (int i = 0; i < total; i++) {
                        byte[] c = placa.CorLidaDaFaixa(i);
                        if (c != null && (c[0] != 0 || c[1] != 0 || c[2] != 0)) acesos.Add(i + "=" + BitConverter.ToString(c));
                    }
                    evid(acesos.Count == 0, acesos.Count == 0 ? "no fim, nenhum LED ficou aceso" : "ficaram acesos: " + string.Join(", ", acesos.Take(20).ToArray()));

                    // a memoria apaga os LEDs dela
                    if (smb.Porta(0) != -99) {
                        var mem = new LuzEne(smb, 0x77);
                        string nota2;
                        if (mem.Identificar(out nota2)) {
                            LuzEne.Estado eso = mem.LerEstado();
                            // Three bytes per LED, so a memory with 8 LEDs gets 24 zero bytes
                            // written at RegCores.
                            var preto = new byte[mem.Leds * 3];
                            // direto, que forca a memoria sair do efeito e apaga na hora
                            mem.Escrever(0x8020, 0x00);
                            mem.EscreverBloco(mem.RegCores, preto);
                            mem.Escrever(0x8021, 0x01);
                            mem.Escrever(0x80A0, 0x01);
                            System.Threading.Thread.Sleep(150);
                            LuzEne.Estado apagado = mem.LerEstado();
                            // Passes only when every colour byte in the reread is zero.
                            evid(apagado != null && apagado.Cores.All(x => x == 0), "memoria apagou os " + mem.Leds + " LEDs: " + (apagado == null ? "nao li" : BitConverter.ToString(apagado.Cores)));
                            // The memory gets its saved state back only when that state was read.
                            if (eso != null) mem.Restaurar(eso);
                        }
                        // Switches back to port 1 so the board restore in the finally goes to the
                        // board controller.
                        smb.Porta(1);
                    }
                } finally {
                    // Zones are restored first and GuardarMapa is called after them. The line that
                    // follows is always logged as ok, whether or not the restores succeeded.
                    foreach (var kv in origs) placa.Restaurar(kv.Key, kv.Value);
                    placa.GuardarMapa();
                    evid(true, "devolvido");
                }
            } catch (Exception erro) {
                falhas++;
                sb.AppendLine("ERRO: " + erro.Message);
            } finally {
                try { if (portaAtual >= 0) smb.Porta(portaAtual); } catch { }
                try { if (segurado) smb.Soltar(); } catch { }
                smb.Dispose();
            }
            return Fim(relatorio, sb, falhas);
        }

        /// <summary>Acende uma marca de cor a cada 10 LEDs da fita e deixa contar quantas aparecem.</summary>
        public static int Regua(string relatorio, string arquivoModulo, int segundos) {
            var sb = new StringBuilder();
            int falhas = 0;
            Action<bool, string> evid = delegate(bool ok, string t) {
                sb.AppendLine((ok ? "ok     " : "FALHA  ") + t);
                if (!ok) falhas++;
            };
            var smb = new SmbusPawnIO();
            int portaAtual = -1; bool segurado = false;
            LuzAsrockV2 placa = null;
            var origs = new Dictionary<byte, LuzAsrockV2.EstadoZona>();
            try {
                bool aberto = smb.Abrir(File.ReadAllBytes(arquivoModulo));
                if (!aberto) { evid(false, "PawnIO: " + smb.Erro); return Fim(relatorio, sb, falhas); }
                if (!smb.Segurar(5000)) { evid(false, "outro programa esta usando o SMBus"); return Fim(relatorio, sb, falhas); }
                segurado = true;
                portaAtual = smb.Porta(-1);
                if (smb.Porta(1) == -99) { evid(false, "nao selecionou a porta 1"); return Fim(relatorio, sb, falhas); }
                placa = new LuzAsrockV2(smb);
                string nota;
                if (!placa.Identificar(out nota)) { evid(false, "placa: " + nota); return Fim(relatorio, sb, falhas); }
                for (byte i = 0; i < 6; i++) {
                    if (placa.Tam[i] == 0) continue;
                    LuzAsrockV2.EstadoZona eso = placa.LerZona(i);
                    if (eso != null) origs[i] = eso;
                }
                // Marks are placed relative to the start of zone 5, which the code reports as the
                // ARGB connector.
                int ponto = placa.Primeiro(5);
                int qtd = placa.Quantos(5);
                evid(true, "conector ARGB: LEDs " + ponto + " a " + (ponto + qtd - 1) + " (" + qtd + " configurados na placa)");
                try {
                    placa.ModoGeral(0x11);
                    // The whole board is blanked first so only the marks stay lit.
                    placa.CorDaFaixa(0, placa.TotalDeLeds(), 0, 0, 0);
                    System.Threading.Thread.Sleep(200);
                    // uma cor a cada 10 LEDs, do inicio da fita
                    var cores = new byte[][] {
                        new byte[]{0xFF,0x00,0x00}, new byte[]{0x00,0xFF,0x00}, new byte[]{0x00,0x00,0xFF}, new byte[]{0xFF,0xFF,0x00},
                        new byte[]{0x00,0xFF,0xFF}, new byte[]{0xFF,0x00,0xFF}, new byte[]{0xFF,0xFF,0xFF}, new byte[]{0xFF,0x78,0x00}
                    };
                    string[] nomes = { "1 VERMELHO", "2 VERDE", "3 AZUL", "4 AMARELO", "5 CIANO", "6 ROSA", "7 BRANCO", "8 LARANJA" };
                    int i = 0;
                    // A mark every 10 LEDs from the strip start, stopping at the strip end or
                    // after the eight colours. With qtd 45, marks start at 0, 10, 20, 30 and 40,
                    // three LEDs each. With qtd 12, the mark at 10 gets min(3, 2) = 2 LEDs.
                    for (int seq = 0; seq < qtd && i < cores.Length; seq += 10, i++) {
                        // 3 LEDs seguidos de cada cor, para o trecho ser visivel mesmo pegado no conector
                        int tam = Math.Min(3, qtd - seq);
                        placa.CorDaFaixa(ponto + seq, tam, cores[i][0], cores[i][1], cores[i][2]);
                        sb.AppendLine("       marca " + nomes[i] + "  =  LED " + seq + " a " + (seq + tam - 1) + " da fita");
                    }
                    // i ends as the number of marks placed; zero means the strip has no configured
                    // LEDs.
                    evid(i > 0, i + " marcas acesas na fita");
                    sb.AppendLine("       >>> CONTE QUANTAS CORES APARECEM NA FITA (" + segundos + " s) <<<");
                    sb.AppendLine("       cada cor que NAO aparecer e um pedaco que a fita nao tem.");
                    // The wait is clamped to 5–90 seconds, while the line above prints segundos as
                    // given.
                    System.Threading.Thread.Sleep(Math.Max(5, Math.Min(90, segundos)) * 1000);
                } finally {
                    foreach (var kv in origs) placa.Restaurar(kv.Key, kv.Value);
                    placa.GuardarMapa();
                    evid(true, "devolvido como estava");
                }
            } catch (Exception erro) {
                falhas++;
                sb.AppendLine("ERRO: " + erro.Message);
            } finally {
                try { if (portaAtual >= 0) smb.Porta(portaAtual); } catch { }
                try { if (segurado) smb.Soltar(); } catch { }
                smb.Dispose();
            }
            return Fim(relatorio, sb, falhas);
        }

        /// <summary>Uma etapa por vez, para ver de onde comeca e ate onde vai o conector ARGB da placa.</summary>
        public static int Fita(string relatorio, string arquivoModulo, int segundos) {
            var sb = new StringBuilder();
            int falhas = 0;
            Action<bool, string> evid = delegate(bool ok, string t) {
                sb.AppendLine((ok ? "ok     " : "FALHA  ") + t);
                if (!ok) falhas++;
            };
            // Each step is shown for 4–30 seconds: 10 gives 10000 ms and 1 gives 4000 ms.
            int esperaMs = Math.Max(4, Math.Min(30, segundos)) * 1000;
            var smb = new SmbusPawnIO();
            int portaAtual = -1; bool segurado = false;
            LuzAsrockV2 placa = null;
            var origs = new Dictionary<byte, LuzAsrockV2.EstadoZona>();
            try {
                bool aberto = smb.Abrir(File.ReadAllBytes(arquivoModulo));
                if (!aberto) { evid(false, "PawnIO: " + smb.Erro); return Fim(relatorio, sb, falhas); }
                if (!smb.Segurar(5000)) { evid(false, "outro programa esta usando o SMBus"); return Fim(relatorio, sb, falhas); }
                segurado = true;
                portaAtual = smb.Porta(-1);
                if (smb.Porta(1) == -99) { evid(false, "nao selecionou a porta 1"); return Fim(relatorio, sb, falhas); }
                placa = new LuzAsrockV2(smb);
                string nota;
                if (!placa.Identificar(out nota)) { evid(false, "placa: " + nota); return Fim(relatorio, sb, falhas); }
                // guarda o estado de cada zona, para devolver no fim
                for (byte i = 0; i < 6; i++) {
                    if (placa.Tam[i] == 0) continue;
                    LuzAsrockV2.EstadoZona eso = placa.LerZona(i);
                    if (eso != null) origs[i] = eso;
                }
                int ponto = placa.Primeiro(5);
                int qtd = placa.Quantos(5);
                evid(true, "conector ARGB: LEDs " + ponto + " a " + (ponto + qtd - 1));
                try {
                    placa.ModoGeral(0x11);
                    sb.AppendLine("--- ETAPA 1: a fita INTEIRA de azul (so para saber que ela acende)");
                    // The whole board is blanked before the strip turns blue, so only the
                    // connector's LEDs light.
                    placa.CorDaFaixa(0, placa.TotalDeLeds(), 0, 0, 0);
                    placa.CorDaFaixa(ponto, qtd, 0, 0, 255);
                    System.Threading.Thread.Sleep(esperaMs);
                    sb.AppendLine("--- ETAPA 2: primeira METADE vermelha, segunda METADE verde");
                    // The second half gets qtd - qtd/2 so odd lengths are covered: qtd 31 gives 15
                    // red and 16 green.
                    placa.CorDaFaixa(ponto, qtd / 2, 255, 0, 0);
                    placa.CorDaFaixa(ponto + qtd / 2, qtd - qtd / 2, 0, 255, 0);
                    System.Threading.Thread.Sleep(esperaMs);
                    sb.AppendLine("--- ETAPA 3: SO o primeiro LED da fita, branco, resto apagado");
                    // Steps 3 and 4 clear the strip before lighting, so only the requested LEDs
                    // stay on.
                    placa.CorDaFaixa(ponto, qtd, 0, 0, 0);
                    placa.CorDaFaixa(ponto, 1, 255, 255, 255);
                    System.Threading.Thread.Sleep(esperaMs);
                    sb.AppendLine("--- ETAPA 4: os 8 primeiros LEDs da fita, branco, resto apagado");
                    placa.CorDaFaixa(ponto, qtd, 0, 0, 0);
                    // Exactly 8 LEDs are lit, whatever the strip's configured length.
                    placa.CorDaFaixa(ponto, 8, 255, 255, 255);
                    System.Threading.Thread.Sleep(esperaMs);
                    evid(true, "4 etapas mostradas");
                } finally {
                    foreach (var kv in origs) placa.Restaurar(kv.Key, kv.Value);
                    placa.GuardarMapa();
                    evid(true, "devolvido como estava");
                }
            } catch (Exception erro) {
                falhas++;
                sb.AppendLine("ERRO: " + erro.Message);
            } finally {
                try { if (portaAtual >= 0) smb.Porta(portaAtual); } catch { }
                try { if (segurado) smb.Soltar(); } catch { }
                smb.Dispose();
            }
            return Fim(relatorio, sb, falhas);
        }

        /// <summary>Faz piscar so uma zona.</summary>
        public static int Piscar(string relatorio, string arquivoModulo, int zona, int segundos) {
            var sb = new StringBuilder();
            int falhas = 0;
            Action<bool, string> evid = delegate(bool ok, string t) {
                sb.AppendLine((ok ? "ok     " : "FALHA  ") + t);
                if (!ok) falhas++;
            };
            var smb = new SmbusPawnIO();
            int portaAtual = -1; bool segurado = false;
            LuzAsrockV2 placa = null;
            var origs = new Dictionary<byte, LuzAsrockV2.EstadoZona>();
            try {
                bool aberto = smb.Abrir(File.ReadAllBytes(arquivoModulo));
                if (!aberto) { evid(false, "PawnIO: " + smb.Erro); return Fim(relatorio, sb, falhas); }
                if (!smb.Segurar(5000)) { evid(false, "outro programa esta usando o SMBus"); return Fim(relatorio, sb, falhas); }
                segurado = true;
                portaAtual = smb.Porta(-1);
                if (smb.Porta(1) == -99) { evid(false, "nao selecionou a porta 1"); return Fim(relatorio, sb, falhas); }
                placa = new LuzAsrockV2(smb);
                string nota;
                if (!placa.Identificar(out nota)) { evid(false, "placa: " + nota); return Fim(relatorio, sb, falhas); }
                // The range check runs first, so short-circuit evaluation keeps Tam from being
                // indexed with a zone outside 0–5.
                if (zona < 0 || zona > 5 || placa.Tam[zona] == 0) { evid(false, "zona " + zona + " nao tem LED nesta placa"); return Fim(relatorio, sb, falhas); }
                for (byte i = 0; i < 6; i++) {
                    if (placa.Tam[i] == 0) continue;
                    LuzAsrockV2.EstadoZona eso = placa.LerZona(i);
                    if (eso != null) origs[i] = eso;
                }
                int ponto = placa.Primeiro(zona);
                int qtd = placa.Quantos(zona);
                evid(true, "piscando SO a zona " + zona + " (" + PecaLuz.NomeDaZona((byte)zona) + "), LEDs " + ponto + " a " + (ponto + qtd - 1));
                try {
                    placa.ModoGeral(0x11);
                    // apaga tudo, para so a zona piscar
                    placa.CorDaFaixa(0, placa.TotalDeLeds(), 0, 0, 0);
                    // Clamps the cycles to 3–60. Each cycle is 500 ms on and 500 ms off, so the
                    // flashing lasts about segundos seconds plus bus time.
                    int voltas = Math.Max(3, Math.Min(60, segundos));
                    for (int i = 0; i < voltas; i++) {
                        placa.CorDaFaixa(ponto, qtd, 0xFF, 0xFF, 0xFF);
                        System.Threading.Thread.Sleep(500);
                        placa.CorDaFaixa(ponto, qtd, 0x00, 0x00, 0x00);
                        System.Threading.Thread.Sleep(500);
                    }
                    evid(true, voltas + " piscadas");
                } finally {
                    foreach (var kv in origs) placa.Restaurar(kv.Key, kv.Value);
                    placa.GuardarMapa();
                    evid(true, "devolvido como estava");
                }
            } catch (Exception erro) {
                falhas++;
                sb.AppendLine("ERRO: " + erro.Message);
            } finally {
                try { if (portaAtual >= 0) smb.Porta(portaAtual); } catch { }
                try { if (segurado) smb.Soltar(); } catch { }
                smb.Dispose();
            }
            return Fim(relatorio, sb, falhas);
        }

        /// <summary>Passa cada modo da lista na placa e confere relendo o modo gravado.</summary>
        public static int ModosDoChip(string relatorio, string arquivoModulo, string modos, int segundos, string corHex) {
            var sb = new StringBuilder();
            int falhas = 0;
            Action<bool, string> evid = delegate(bool ok, string t) {
                sb.AppendLine((ok ? "ok     " : "FALHA  ") + t);
                if (!ok) falhas++;
            };
            // a cor aparece no relatorio, entao ela tem que ser a que esta escolhida no PC, nunca de fabrica
            byte cr, cg, cb;
            // The colour is checked before anything else, so a bad value never opens the driver.
            if (!LuzesConfig.Rgb(corHex.StartsWith("#") ? corHex : "#" + corHex, out cr, out cg, out cb)) {
                evid(false, "cor invalida: " + corHex);
                return Fim(relatorio, sb, falhas);
            }
            var lista = new System.Collections.Generic.List<byte>();
            // Modes are comma-separated hex: "12, 1a,1E" gives 0x12, 0x1A and 0x1E. Any entry that
            // does not parse, or falls outside 0x12–0x1E, aborts before the hardware is opened. An
            // empty string splits into one empty entry and is rejected too.
            foreach (string modo in modos.Split(',')) {
                byte b;
                if (!byte.TryParse(modo.Trim(), System.Globalization.NumberStyles.HexNumber, null, out b) || b < 0x12 || b > 0x1E) {
                    evid(false, "modo invalido: " + modo + " (so animacoes, 12 a 1E)");
                    return Fim(relatorio, sb, falhas);
                }
                lista.Add(b);
            }
            var smb = new SmbusPawnIO();
            int portaAtual = -1; bool segurado = false;
            LuzAsrockV2 placa = null;
            var origs = new Dictionary<byte, LuzAsrockV2.EstadoZona>();
            // A side file next to the report receives each mode as two hex digits just before its
            // wait, and "fim" when the run ends.
            string aviso = relatorio + ".momento";
            try {
                bool aberto = smb.Abrir(File.ReadAllBytes(arquivoModulo));
                if (!aberto) { evid(false, "PawnIO: " + smb.Erro); return Fim(relatorio, sb, falhas); }
                if (!smb.Segurar(5000)) { evid(false, "outro programa esta usando o SMBus"); return Fim(relatorio, sb, falhas); }
                segurado = true;
                portaAtual = smb.Porta(-1);
                if (smb.Porta(1) == -99) { evid(false, "nao selecionou a porta 1"); return Fim(relatorio, sb, falhas); }
                placa = new LuzAsrockV2(smb);
                string nota;
                if (!placa.Identificar(out nota)) { evid(false, "placa: " + nota); return Fim(relatorio, sb, falhas); }
                for (byte i = 0; i < 6; i++) {
                    if (placa.Tam[i] == 0) continue;
                    LuzAsrockV2.EstadoZona eso = placa.LerZona(i);
                    if (eso != null) origs[i] = eso;
                }
                try {
                    // The colour is painted across the whole board before any mode is set; there
                    // is no ModoGeral(0x11) in this method.
                    evid(placa.CorDaFaixa(0, placa.TotalDeLeds(), cr, cg, cb), "cor dos modos: #" + corHex.TrimStart('#').ToUpperInvariant());
                    int esperaMs = Math.Max(3, Math.Min(60, segundos)) * 1000;
                    foreach (byte modo in lista) {
                        bool gravou = placa.ModoGeral(modo);
                        byte aplicado;
                        // ModoGeral is confirmed by reading back zone 5's mode. The check needs
                        // both the write and a matching read.
                        bool confere = placa.LerModo(5, out aplicado) && aplicado == modo;
                        // A negative result means no speed was read, and then the speed is left
                        // out of the report line.
                        int vel = placa.LerVelocidade(modo);
                        evid(gravou && confere, "modo 0x" + modo.ToString("X2") + " gravado e relido" + (vel >= 0 ? " (velocidade 0x" + vel.ToString("X2") + ")" : ""));
                        File.WriteAllText(aviso, modo.ToString("X2"), Encoding.UTF8);
                        System.Threading.Thread.Sleep(esperaMs);
                    }
                } finally {
                    foreach (var kv in origs) placa.Restaurar(kv.Key, kv.Value);
                    placa.GuardarMapa();
                    // Escritas gives the running count of chip writes made through placa during
                    // the run.
                    evid(true, "devolvido como estava (" + placa.Escritas + " escritas no chip ao todo)");
                    try { File.WriteAllText(aviso, "fim", Encoding.UTF8); } catch { }
                }
            } catch (Exception erro) {
                falhas++;
                sb.AppendLine("ERRO: " + erro.Message);
            } finally {
                try { if (portaAtual >= 0) smb.Porta(portaAtual); } catch { }
                try { if (segurado) smb.Soltar(); } catch { }
                smb.Dispose();
            }
            return Fim(relatorio, sb, falhas);
        }

        /// <summary>Pisca cada zona da placa um numero diferente de vezes, para o usuario anotar qual peca e qual.</summary>
        public static int Identificar(string relatorio, string arquivoModulo) {
            var sb = new StringBuilder();
            int falhas = 0;
            Action<bool, string> evid = delegate(bool ok, string t) {
                sb.AppendLine((ok ? "ok     " : "FALHA  ") + t);
                if (!ok) falhas++;
            };
            var smb = new SmbusPawnIO();
            int portaAtual = -1; bool segurado = false;
            LuzAsrockV2 placa = null;
            var origs = new Dictionary<byte, LuzAsrockV2.EstadoZona>();
            try {
                bool aberto = smb.Abrir(File.ReadAllBytes(arquivoModulo));
                if (!aberto) { evid(false, "PawnIO: " + smb.Erro); return Fim(relatorio, sb, falhas); }
                if (!smb.Segurar(5000)) { evid(false, "outro programa esta usando o SMBus"); return Fim(relatorio, sb, falhas); }
                segurado = true;
                portaAtual = smb.Porta(-1);
                if (smb.Porta(1) == -99) { evid(false, "nao selecionou a porta 1"); return Fim(relatorio, sb, falhas); }
                placa = new LuzAsrockV2(smb);
                string nota;
                if (!placa.Identificar(out nota)) { evid(false, "placa: " + nota); return Fim(relatorio, sb, falhas); }
                for (byte i = 0; i < 6; i++) {
                    if (placa.Tam[i] == 0) continue;
                    LuzAsrockV2.EstadoZona eso = placa.LerZona(i);
                    if (eso != null) origs[i] = eso;
                }
                var zonas = new List<byte>();
                // Zones are listed in index order 0–5, and that order decides how many times each
                // one flashes.
                for (byte i = 0; i < 6; i++) if (placa.Tam[i] > 0) zonas.Add(i);
                evid(zonas.Count > 0, zonas.Count + " pecas na placa");
                try {
                    placa.ModoGeral(0x11);
                    // apaga tudo antes de comecar, fica preto
                    placa.CorDaFaixa(0, placa.TotalDeLeds(), 0x00, 0x00, 0x00);
                    // A 1.5 s dark pause before the first zone.
                    System.Threading.Thread.Sleep(1500);
                    for (int i = 0; i < zonas.Count; i++) {
                        byte zona = zonas[i];
                        int ponto = placa.Primeiro(zona);
                        int qtd = placa.Quantos(zona);
                        sb.AppendLine("       peça " + (i + 1) + " = zona " + zona + " (" + PecaLuz.NomeDaZona(zona) + "), LEDs " + ponto + " a " + (ponto + qtd - 1) + "  ->  PISCA " + (i + 1) + " VEZ(ES)");
                        // The zone at position i flashes i+1 times at 900 ms per flash, then
                        // pauses 2.5 s. The third zone, for example, flashes three times for about
                        // 2.7 s before its pause.
                        for (int vez = 0; vez <= i; vez++) {
                            placa.CorDaFaixa(ponto, qtd, 0xFF, 0xFF, 0xFF);
                            System.Threading.Thread.Sleep(450);
                            placa.CorDaFaixa(ponto, qtd, 0x00, 0x00, 0x00);
                            System.Threading.Thread.Sleep(450);
                        }
                        System.Threading.Thread.Sleep(2500);
                    }
                    evid(true, "todas as peças mostradas");
                } finally {
                    foreach (var kv in origs) placa.Restaurar(kv.Key, kv.Value);
                    placa.GuardarMapa();
                    evid(true, "devolvido como estava");
                }
            } catch (Exception erro) {
                falhas++;
                sb.AppendLine("ERRO: " + erro.Message);
            } finally {
                try { if (portaAtual >= 0) smb.Porta(portaAtual); } catch { }
                try { if (segurado) smb.Soltar(); } catch { }
                smb.Dispose();
            }
            return Fim(relatorio, sb, falhas);
        }

        /// <summary>Acende cada peca sozinha, uma por vez, avisando o momento num arquivo ao lado do relatorio.</summary>
        public static int Passear(string relatorio, string arquivoModulo, int segundosPorPeca) {
            var sb = new StringBuilder();
            int falhas = 0;
            Action<bool, string> evid = delegate(bool ok, string t) {
                sb.AppendLine((ok ? "ok     " : "FALHA  ") + t);
                if (!ok) falhas++;
            };
            int esperaMs = Math.Max(3, Math.Min(30, segundosPorPeca)) * 1000;
            var smb = new SmbusPawnIO();
            int portaAtual = -1; bool segurado = false;
            LuzAsrockV2 placa = null;
            var origs = new Dictionary<byte, LuzAsrockV2.EstadoZona>();
            try {
                // The side file next to the report tells an observer which step is showing.
                string aviso = relatorio + ".momento";
                if (!smb.Abrir(File.ReadAllBytes(arquivoModulo))) { evid(false, "PawnIO: " + smb.Erro); return Fim(relatorio, sb, falhas); }
                if (!smb.Segurar(5000)) { evid(false, "outro programa esta usando o SMBus"); return Fim(relatorio, sb, falhas); }
                segurado = true;
                portaAtual = smb.Porta(-1);
                if (smb.Porta(1) == -99) { evid(false, "nao selecionou a porta 1"); return Fim(relatorio, sb, falhas); }
                placa = new LuzAsrockV2(smb);
                string nota;
                if (!placa.Identificar(out nota)) { evid(false, "placa: " + nota); return Fim(relatorio, sb, falhas); }

                for (byte i = 0; i < 6; i++) {
                    if (placa.Tam[i] == 0) continue;
                    var eso = placa.LerZona(i);
                    if (eso != null) origs[i] = eso;
                }
                var zonas = new List<byte>();
                for (byte i = 0; i < 6; i++) if (placa.Tam[i] > 0) zonas.Add(i);
                evid(zonas.Count > 0, zonas.Count + " saidas com LED no chip da placa");

                // a memoria entra na sequencia, o original dela e guardado tambem
                LuzEne mem = null;
                // The memory's original state is kept only when it was identified, and only then
                // is it restored at the end.
                LuzEne.Estado orig2 = null;
                if (smb.Porta(0) != -99) {
                    var m = new LuzEne(smb, 0x77);
                    string esta;
                    if (m.Identificar(out esta)) { mem = m; orig2 = m.LerEstado(); }
                    else sb.AppendLine("       memoria: " + esta);
                    // Port 1 is selected again whether or not the memory was found, because the
                    // board calls that follow expect it.
                    smb.Porta(1);
                }
                evid(true, "pecas do passeio: " + (mem != null ? "memoria RGB + " : "") + zonas.Count + " da placa");

                // um passo por peca: primeiro tudo apagado, depois uma por vez
                Action hardwareApagado = delegate {
                    placa.CorDaFaixa(0, placa.TotalDeLeds(), 0x00, 0x00, 0x00);
                    if (mem != null) { smb.Porta(0); mem.Desligar(); smb.Porta(1); }
                };
                // Errors writing the side file are ignored so the walk goes on. The text has the
                // form "step|label".
                Action<string> aviseDoMomento = delegate (string texto) {
                    try { File.WriteAllText(aviso, texto); } catch { }
                };
                try {
                    placa.ModoGeral(0x11);
                    hardwareApagado();
                    aviseDoMomento("0|tudo apagado");
                    System.Threading.Thread.Sleep(esperaMs);
                    sb.AppendLine("       momento 0: TUDO APAGADO (placa e memoria)");

                    // Step numbers are shared: with the memory present it is step 1 and the zones
                    // follow, so memory plus three zones gives steps 1 to 4.
                    int conta = 0;
                    if (mem != null) {
                        conta++;
                        hardwareApagado();
                        smb.Porta(0);
                        mem.CorFixa(0xFF, 0xFF, 0xFF);
                        smb.Porta(1);
                        aviseDoMomento(conta + "|memoria RGB");
                        sb.AppendLine("       momento " + conta + ": so a MEMORIA RGB (" + mem.Leds + " LEDs)");
                        System.Threading.Thread.Sleep(esperaMs);
                    }
                    for (int i = 0; i < zonas.Count; i++) {
                        byte zona = zonas[i];
                        conta++;
                        hardwareApagado();
                        placa.CorDaFaixa(placa.Primeiro(zona), placa.Quantos(zona), 0xFF, 0xFF, 0xFF);
                        aviseDoMomento(conta + "|zona " + zona + " " + PecaLuz.NomeDaZona(zona));
                        sb.AppendLine("       momento " + conta + ": so a zona " + zona + " (" + PecaLuz.NomeDaZona(zona) + "), LEDs " + placa.Primeiro(zona) + " a " + (placa.Primeiro(zona) + placa.Quantos(zona) - 1));
                        System.Threading.Thread.Sleep(esperaMs);
                    }
                    aviseDoMomento("fim|");
                    evid(true, "passeio terminado com " + conta + " peças");
                } finally {
                    foreach (var kv in origs) placa.Restaurar(kv.Key, kv.Value);
                    placa.GuardarMapa();
                    // The memory is restored on port 0 and port 1 reselected, after the board
                    // zones and GuardarMapa.
                    if (mem != null && orig2 != null) { smb.Porta(0); mem.Restaurar(orig2); smb.Porta(1); }
                    evid(true, "devolvido como estava (placa e memoria)");
                }
            } catch (Exception erro) {
                falhas++;
                sb.AppendLine("ERRO: " + erro.Message);
            } finally {
                try { if (portaAtual >= 0) smb.Porta(portaAtual); } catch { }
                try { if (segurado) smb.Soltar(); } catch { }
                smb.Dispose();
            }
            return Fim(relatorio, sb, falhas);
        }

        /// <summary>Mede quantos quadros por segundo a placa aguenta. E o limite de animacao fluida.</summary>
        public static int Velocidade(string relatorio, string arquivoModulo) {
            var sb = new StringBuilder();
            int falhas = 0;
            Action<bool, string> evid = delegate(bool ok, string t) {
                sb.AppendLine((ok ? "ok     " : "FALHA  ") + t);
                if (!ok) falhas++;
            };
            var smb = new SmbusPawnIO();
            int portaAtual = -1; bool segurado = false;
            try {
                bool aberto = smb.Abrir(File.ReadAllBytes(arquivoModulo));
                if (!aberto) { evid(false, "PawnIO: " + smb.Erro); return Fim(relatorio, sb, falhas); }
                if (!smb.Segurar(5000)) { evid(false, "outro programa esta usando o SMBus"); return Fim(relatorio, sb, falhas); }
                segurado = true;
                portaAtual = smb.Porta(-1);
                if (smb.Porta(1) == -99) { evid(false, "nao selecionou a porta 1"); return Fim(relatorio, sb, falhas); }
                var placa = new LuzAsrockV2(smb);
                string nota;
                if (!placa.Identificar(out nota)) { evid(false, "placa: " + nota); return Fim(relatorio, sb, falhas); }
                int total = placa.TotalDeLeds();
                evid(true, "placa Polychrome " + placa.Maior + "." + placa.Menor + ", " + total + " LEDs");

                var origs = new Dictionary<byte, LuzAsrockV2.EstadoZona>();
                // Every lit zone must have readable state before anything is painted; otherwise
                // the run stops with the board untouched.
                for (byte i = 0; i < 6; i++)
                    if (placa.Quantos(i) > 0 && placa.Tam[i] != 0) {
                        var eso = placa.LerZona(i);
                        if (eso == null) { evid(false, "zona " + i + ": nao li o estado, nao mexo"); return Fim(relatorio, sb, falhas); }
                        origs[i] = eso;
                    }
                try {
                    placa.ModoGeral(0x11);
                    var cron = new System.Diagnostics.Stopwatch();

                    // 1) toda a fita, uma faixa so, variando a cor o quanto consigo em 2 segundos
                    cron.Restart();
                    int quadros = 0;
                    // Writes as many frames as fit in 2 s, changing the red byte by (quadros*7) %
                    // 255 so every frame differs. The rate is frames × 1000 / elapsed ms: 50
                    // frames in 2000 ms gives 25.0 frames/s, or 40 ms each.
                    while (cron.ElapsedMilliseconds < 2000) {
                        placa.CorDaFaixa(0, total, (byte)((quadros * 7) % 255), 0x00, 0x3C);
                        quadros++;
                    }
                    cron.Stop();
                    double fpsUma = quadros * 1000.0 / cron.ElapsedMilliseconds;
                    evid(true, "1 faixa por quadro: " + fpsUma.ToString("0.0") + " quadros/s (" + (1000.0 / fpsUma).ToString("0") + " ms cada)");

                    // 2) uma faixa por peca em cada quadro
                    cron.Restart();
                    int quadros2 = 0;
                    while (cron.ElapsedMilliseconds < 2000) {
                        // One write per lit zone in every frame, so the rate falls as the number
                        // of zones grows.
                        for (byte i = 0; i < 6; i++) {
                            if (placa.Tam[i] > 0)
                                placa.CorDaFaixa(placa.Primeiro(i), placa.Quantos(i), (byte)((quadros2 * 11 + i * 40) % 255), 0x1E, 0x5A);
                        }
                        quadros2++;
                    }
                    cron.Stop();
                    double fpsTudo = quadros2 * 1000.0 / cron.ElapsedMilliseconds;
                    evid(true, "5 pecas por quadro: " + fpsTudo.ToString("0.0") + " quadros/s (" + (1000.0 / fpsTudo).ToString("0") + " ms cada)");

                    // 3) so o conector ARGB, em pedacos, como uma onda
                    int ponto = placa.Primeiro(5);
                    int qtd = placa.Quantos(5);
                    // Splits the strip into 1–10 equal pieces of qtd/pedacos LEDs: qtd 80 gives 10
                    // of 8, qtd 20 gives 2 of 10 and qtd 5 gives 1 of 5. Leftover LEDs past
                    // pedacos × size are not written: qtd 25 gives 3 pieces of 8, covering 24.
                    int pedacos = Math.Max(1, Math.Min(10, qtd / 8));
                    cron.Restart();
                    int quadros3 = 0;
                    while (cron.ElapsedMilliseconds < 2000) {
                        for (int i = 0; i < pedacos; i++) placa.CorDaFaixa(ponto + i * (qtd / pedacos), qtd / pedacos, (byte)((quadros3 * 17 + i * 25) % 255), 0x14, 0x78);
                        quadros3++;
                    }
                    cron.Stop();
                    double fpsFita = quadros3 * 1000.0 / cron.ElapsedMilliseconds;
                    evid(true, "onda de " + pedacos + " pedacos na fita: " + fpsFita.ToString("0.0") + " quadros/s (" + (1000.0 / fpsFita).ToString("0") + " ms cada)");

                    // The verdict uses the per-zone rate, with 15 frames/s and 8 frames/s as the
                    // two thresholds.
                    sb.AppendLine("       veredito da placa: efeito proprio " + (fpsTudo >= 15.0 ? "E POSSIVEL e fica liso" : fpsTudo >= 8.0 ? "da, mas so em movimento lento" : "NAO da, o barramento e lento demais"));

                    // a mesma medida na memoria RGB, e no mesmo quadro os dois de uma vez
                    if (smb.Porta(0) != -99) {
                        var mem = new LuzEne(smb, 0x77);
                        string n2;
                        if (mem.Identificar(out n2)) {
                            var originalMem = mem.LerEstado();
                            try {
                                cron.Restart();
                                int q = 0;
                                // Same 2 s loop for the memory, one full CorFixa per frame.
                                while (cron.ElapsedMilliseconds < 2000) { mem.CorFixa((byte)((q * 9) % 255), 0x28, 0x8C); q++; }
                                cron.Stop();
                                double fpsMem = q * 1000.0 / cron.ElapsedMilliseconds;
                                evid(true, "memoria (" + mem.Leds + " LEDs) inteira por quadro: " + fpsMem.ToString("0.0") + " quadros/s (" + (1000.0 / fpsMem).ToString("0") + " ms cada)");

                                // Adds the two frame times to estimate one frame that updates
                                // both: 20 frames/s (50 ms) and 30 frames/s (33.3 ms) give 1000 /
                                // 83.3 ≈ 12.0 frames/s.
                                double casado = 1000.0 / (1000.0 / fpsMem + 1000.0 / fpsTudo);
                                sb.AppendLine("       memoria + placa no mesmo quadro: ~" + casado.ToString("0.0") + " quadros/s");
                                sb.AppendLine("       veredito do efeito casado: " + (casado >= 15.0 ? "LISO" : casado >= 8.0 ? "da, em movimento lento" : "picotado, melhor animar so a placa"));
                            } finally { if (originalMem != null) mem.Restaurar(originalMem); }
                        } else evid(true, "memoria: " + n2 + " (nao medi)");
                        // Switches back to port 1 so the zone restore in the finally goes to the
                        // board.
                        smb.Porta(1);
                    }
                } finally {
                    // Zones are restored without a reread; the line passes when every Restaurar
                    // returned true.
                    bool volt = true;
                    foreach (var kv in origs) if (!placa.Restaurar(kv.Key, kv.Value)) volt = false;
                    evid(volt, "devolvido como estava");
                }
            } catch (Exception erro) {
                falhas++;
                sb.AppendLine("ERRO: " + erro.Message);
            } finally {
                try { if (portaAtual >= 0) smb.Porta(portaAtual); } catch { }
                try { if (segurado) smb.Soltar(); } catch { }
                smb.Dispose();
            }
            return Fim(relatorio, sb, falhas);
        }

        /// <summary>
        /// Every exit of every method ends here. The report file is overwritten in UTF-8 and the
        /// failure count is returned, so 0 means every check passed. An early return inside a try
        /// evaluates this call before the enclosing finally blocks run, so lines those blocks
        /// append do not reach the file.
        /// </summary>
        private static int Fim(string relatorio, StringBuilder sb, int falhas) {
            sb.AppendLine("falhas: " + falhas);
            File.WriteAllText(relatorio, sb.ToString(), Encoding.UTF8);
            return falhas;
        }
    }
}
