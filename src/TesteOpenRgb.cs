/*
 * Runs a self-check of the lighting drivers against an in-process TCP server that speaks OpenRGB's
 * framing: the "ORGB" magic, a device index, a command and a body length. The server keeps mode,
 * zone and color state for each device, and the checks read that state back. Rodar goes through
 * several stages in turn: pure helpers first, then discovery, painting and restore, peripherals,
 * boards limited to their chip's own modes, a server shutdown, the startup timeline and devices
 * that arrive late. It writes one ok or FALHA line per check and returns 1 if any check fails. Ler
 * instead connects to a real server on a given port and dumps what discovery found. Painting gets
 * no reply and is applied on the server's per-client thread, so checks sleep first and then read
 * colors under the same per-device lock the server holds while writing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace CydaZo
{
    public static class TesteOpenRgb
    {
        /// <summary>
        /// Builds a three-device server. The board has three zones: a fixed 3-LED zone, a fixed
        /// 1-LED header and a resizable connector (0 to 120, currently 0). Its active mode is 1
        /// (Static). The video card has one LED, a colored Static mode and starts in mode 2
        /// (Rainbow). The memory has 5 LEDs at I2C address 0x71. The restore check relies on these
        /// starting modes.
        /// </summary>
        public static ServidorFalso MontarPcAsus()
        {
            var sv = new ServidorFalso();
            var placa = new AparelhoFalso { Nome = "ASUS ROG STRIX B550-F GAMING", Tipo = 0, Local = "HID: \\\\?\\hid#vid_0b05", Ativo = 1 };
            placa.Modos.Add(new ModoFalso { Nome = "Direct", CorModo = 1, Flags = 32 });
            placa.Modos.Add(new ModoFalso { Nome = "Static", CorModo = 1, Flags = 32 });
            placa.Modos.Add(new ModoFalso { Nome = "Rainbow", CorModo = 0 });
            placa.Zonas.Add(new ZonaFalsa { Nome = "Aura Mainboard", Tipo = 1, Min = 3, Max = 3, Qtd = 3 });
            placa.Zonas.Add(new ZonaFalsa { Nome = "RGB Header", Tipo = 0, Min = 1, Max = 1, Qtd = 1 });
            placa.Zonas.Add(new ZonaFalsa { Nome = "Aura Addressable 1", Tipo = 1, Min = 0, Max = 120, Qtd = 0 });
            // Total here is 3 + 1 + 0 = 4 LEDs, so 12 bytes, all set to 7. The "Original" check
            // later looks for 7,7,7 on LED 0 to prove the saved colors came back. The other two
            // devices keep an empty Cores array, which Serializar resizes to zeros on their first
            // data request.
            placa.Cores = new byte[3 * placa.Total];
            for (int i = 0; i < placa.Cores.Length; i++) placa.Cores[i] = 7;
            sv.Aparelhos.Add(placa);

            var video = new AparelhoFalso { Nome = "MSI GeForce RTX 3060", Tipo = 2, Local = "I2C: NVIDIA, address 0x68", Ativo = 2 };
            video.Modos.Add(new ModoFalso { Nome = "Off", CorModo = 0 });
            // The Static mode carries its own color array, starting at 1,2,3. A mode update from
            // the client overwrites it, and that is where the red for this card is later expected.
            video.Modos.Add(new ModoFalso { Nome = "Static", CorModo = 2, Flags = 64, Cor = new byte[] { 1, 2, 3 } });
            video.Modos.Add(new ModoFalso { Nome = "Rainbow", CorModo = 0 });
            video.Zonas.Add(new ZonaFalsa { Nome = "GPU", Tipo = 0, Min = 1, Max = 1, Qtd = 1 });
            sv.Aparelhos.Add(video);

            // The location ends in 0x71, the same address encoded in the id ene-p1-71 that
            // ProprioFalso reports. The combined driver is expected to leave this device to the
            // own driver, so the OpenRGB side never sends it anything.
            var memoria = new AparelhoFalso { Nome = "ENE DRAM", Tipo = 1, Local = "I2C: PIIX4, address 0x71", Ativo = 0 };
            memoria.Modos.Add(new ModoFalso { Nome = "Direct", CorModo = 1, Flags = 32 });
            memoria.Zonas.Add(new ZonaFalsa { Nome = "DRAM", Tipo = 1, Min = 5, Max = 5, Qtd = 5 });
            sv.Aparelhos.Add(memoria);
            return sv;
        }

        /// <summary>
        /// Copies the three bytes of one LED at offset 3*led while holding the device lock. The
        /// server thread holds that same lock while painting, so the triple is never read
        /// half-written. For example, LED 34 reads bytes 102 to 104.
        /// </summary>
        static byte[] Cor(AparelhoFalso a, int led)
        {
            lock (a) return new byte[] { a.Cores[3 * led], a.Cores[3 * led + 1], a.Cores[3 * led + 2] };
        }

        /// <summary>
        /// Writes the whole report to the path in relatorio and returns 1 when at least one check
        /// failed, or 0 otherwise. The temporary folder is removed in the finally block even when a
        /// stage throws.
        /// </summary>
        public static int Rodar(string relatorio)
        {
            var sb = new StringBuilder();
            int falhas = 0;
            // Each check becomes one report line with a fixed-width status prefix, and failures
            // are counted. Because only this line reaches the report, the descriptions embed the
            // observed values so a failure can be read without a debugger.
            Action<bool, string> checar = (c, t) =>
            {
                sb.AppendLine((c ? "ok     " : "FALHA  ") + t);
                if (!c) falhas++;
            };
            var verde = new byte[] { 0, 255, 0 };
            var vermelha = new byte[] { 255, 0, 0 };
            var preta = new byte[] { 0, 0, 0 };
            // Uses a unique folder per run. It holds the extracted installer files and the config
            // and original-state files of each ControleLuzes, so separate runs and separate stages
            // never share saved state.
            string pasta = Path.Combine(Path.GetTempPath(), "mago-orgb-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(pasta);
            try
            {
                // Any exception ends the remaining stages at once. It is counted as a single
                // failure, with the full exception text added to the report.
                try
                {
                    sb.AppendLine("--- LEVE: nomes, modo de pintar e o chip que o driver proprio ja controla");
                    var nomesZonas = new[] { "Aura Addressable 1", "RGB Header", "12V RGB Header 2", "5V ARGB Header", "Aura Mainboard" };
                    // The connector names are expected to be translated even when numbered ("Aura
                    // Addressable 1" keeps its 1) or prefixed by a voltage. Both voltage-prefixed
                    // headers map to plain connector names.
                    checar(LuzesOpenRgb.NomeDaZona("Aura Addressable 1") == "Conector ARGB 1 (fitas e ventoinhas)"
                        && LuzesOpenRgb.NomeDaZona("RGB Header") == "Conector RGB"
                        && LuzesOpenRgb.NomeDaZona("12V RGB Header 2") == "Conector RGB 2"
                        && LuzesOpenRgb.NomeDaZona("5V ARGB Header") == "Conector ARGB (fitas e ventoinhas)"
                        && LuzesOpenRgb.NomeDaZona("Aura Mainboard") == "Luzes da placa",
                        "nomes que o cliente entende: " + string.Join(" / ", nomesZonas.Select(z => LuzesOpenRgb.NomeDaZona(z)).ToArray()));
                    // The scan should only ask about zones that may be empty: a header-named zone,
                    // or a zone whose size can change (Min 0, Max 200). A fixed 5..5 memory zone
                    // must never be asked about.
                    checar(!LuzesOpenRgb.PodeEstarVazia(new OrgbZona { Nome = "DRAM", Min = 5, Max = 5 })
                        && LuzesOpenRgb.PodeEstarVazia(new OrgbZona { Nome = "RGB Header", Min = 1, Max = 1 })
                        && LuzesOpenRgb.PodeEstarVazia(new OrgbZona { Nome = "JRAINBOW", Min = 0, Max = 200 }),
                        "a varredura pergunta só conector (header ou tamanho ajustável), nunca a memória");
                    // The check expects the chip addresses derived from the two owned ids to claim
                    // 0x6A and 0x71, and not to claim 0x72 or a location with no I2C address.
                    var enderecos = LuzesJuntas.Enderecos(new AparelhoLuz[] { new AparelhoLuz { Id = "asrock-p1" }, new AparelhoLuz { Id = "ene-p1-71" } });
                    checar(LuzesJuntas.MesmoChip(new OrgbAparelho { Local = "I2C: PIIX4, address 0x6A" }, enderecos)
                        && LuzesJuntas.MesmoChip(new OrgbAparelho { Local = "I2C: PIIX4, address 0x71" }, enderecos)
                        && !LuzesJuntas.MesmoChip(new OrgbAparelho { Local = "I2C: PIIX4, address 0x72" }, enderecos)
                        && !LuzesJuntas.MesmoChip(new OrgbAparelho { Local = "HID: xyz" }, enderecos),
                        "o mesmo chip nunca fica com os dois: ASRock 0x6A e memória 0x71 ficam com o driver próprio");
                    // This device has no LED-by-LED mode, only Off and a Static mode that carries
                    // one color. Its raw bytes hold the current color at positions 3 to 5, so the
                    // check can see which bytes change.
                    var semLedALed = new OrgbAparelho();
                    semLedALed.Modos.Add(new OrgbModo { Nome = "Off" });
                    semLedALed.Modos.Add(new OrgbModo { Nome = "Static", CorModo = 2, QtdCores = 1, Bruto = new byte[] { 9, 9, 9, 1, 2, 3, 0 } });
                    var escolhido = LuzesOpenRgb.EscolherModo(semLedALed);
                    // ModoComCor must return a copy. In the copy, bytes 3 to 5 become 200,100,50
                    // and byte 0 stays 9, while the mode's own Bruto[3] must still be 1
                    // afterwards.
                    var comCor = OpenRgbCliente.ModoComCor(escolhido, 200, 100, 50);
                    checar(escolhido.Nome == "Static" && comCor[3] == 200 && comCor[4] == 100 && comCor[5] == 50 && comCor[0] == 9 && escolhido.Bruto[3] == 1,
                        "aparelho sem LED a LED usa a cor do modo Static, e o original não é estragado");
                    checar(LuzesOpenRgb.NomeDaZona("PCH") == "Luzes da placa (PCH)" && LuzesOpenRgb.NomeDaZona("IO Cover") == "Tampa das entradas de trás" && LuzesOpenRgb.NomeDaZona("Audio") == "Luzes do áudio",
                        "nomes da placa traduzidos: PCH, IO Cover e Audio");
                    // Two zero-filled arrays of different lengths are passed in, and the check
                    // expects the installer to refuse both.
                    checar(!OpenRgbInstalador.Conferir(new byte[100]) && !OpenRgbInstalador.Conferir(new byte[22012179]),
                        "instalador recusa arquivo que não é o OpenRGB oficial (tamanho ou impressão digital)");
                    // Builds an in-memory zip with two entries inside the expected top folder, one
                    // entry that climbs out with "..", and one in a different folder. The archive
                    // is disposed before ToArray so its central directory is written into the
                    // stream, and leaveOpen keeps the MemoryStream usable.
                    var zip = new MemoryStream();
                    using (var arquivo = new ZipArchive(zip, ZipArchiveMode.Create, true))
                    {
                        foreach (var nome in new[] { "OpenRGB Windows 64-bit/OpenRGB.exe", "OpenRGB Windows 64-bit/platforms/qwindows.dll", "OpenRGB Windows 64-bit/../fugiu.exe", "outra pasta/virus.exe" })
                            using (var escritor = new StreamWriter(arquivo.CreateEntry(nome).Open())) escritor.Write("x");
                    }
                    string destino = Path.Combine(pasta, "OpenRGB");
                    // Extrair is expected to report 2 written files and to keep the platforms
                    // subfolder. The ".." entry would have landed in pasta, one level above
                    // destino, so its absence there is what the check looks for.
                    int extraidos = OpenRgbInstalador.Extrair(zip.ToArray(), destino);
                    checar(extraidos == 2 && File.Exists(Path.Combine(destino, "OpenRGB.exe")) && File.Exists(Path.Combine(destino, "platforms", "qwindows.dll"))
                        && !File.Exists(Path.Combine(pasta, "fugiu.exe")) && !File.Exists(Path.Combine(destino, "virus.exe")),
                        "descompacta só a pasta do OpenRGB (" + extraidos + " arquivos) e barra caminho que tenta sair dela");

                    sb.AppendLine("--- MEDIO: achar, pintar, devolver como veio");
                    // Drives the full path: the combined driver discovers devices, ControleLuzes
                    // paints, the LED-count scan runs, and "Original" restores the state saved at
                    // start.
                    using (var sv = MontarPcAsus())
                    {
                        var orgb = new LuzesOpenRgb { Porta = sv.Porta, Exe = null, EsperaDaDeteccaoMs = 3000 };
                        var juntas = new LuzesJuntas(new ProprioFalso(), orgb);
                        checar(juntas.Abrir(), "abriu o próprio e o OpenRGB juntos");
                        // An empty warning list is passed in. Only two ids should carry the orgb
                        // prefix, because the memory at 0x71 is claimed by ProprioFalso.
                        var achados = juntas.Procurar(new List<string>());
                        var asus = achados.FirstOrDefault(a => a.Nome.Contains("ASUS"));
                        var video = achados.FirstOrDefault(a => a.Nome.Contains("RTX"));
                        checar(asus != null && video != null && achados.Count(a => a.Id.StartsWith("orgb")) == 2,
                            "achou a placa ASUS e a placa de vídeo pelo OpenRGB e deixou a memória ENE com o próprio (" + string.Join(", ", achados.Select(a => a.Nome).ToArray()) + ")");
                        // Pieces are looked up by their translated names, so these lookups also
                        // depend on NomeDaZona.
                        var argb = asus == null ? null : asus.Pecas.FirstOrDefault(p => p.Nome.StartsWith("Conector ARGB"));
                        var rgb = asus == null ? null : asus.Pecas.FirstOrDefault(p => p.Nome == "Conector RGB");
                        // Inicio is 4 because 3 board LEDs and 1 header LED come before this zone.
                        // LedsDoChip is 120 because the zone had Qtd 0 and Max 120, and the server
                        // log "tamanho 2=120" shows the driver resized zone index 2 to its
                        // maximum.
                        checar(argb != null && argb.LedsDoChip == 120 && argb.Inicio == 4 && argb.Enderecavel && !argb.SempreTemLuz && sv.Aparelhos[0].Pedidos.Contains("tamanho 2=120"),
                            "conector ARGB sem tamanho abriu no máximo (120), começa no LED 4 e entra na varredura");
                        // Pecas[0] is the board's own fixed lights. The check expects those to
                        // count as always lit, while the one-LED header must be asked about.
                        checar(rgb != null && !rgb.SempreTemLuz && !rgb.Enderecavel && asus.Pecas[0].SempreTemLuz,
                            "conector RGB entra na varredura; a luz da própria placa não");
                        checar(video != null && video.Pecas.Count == 1 && video.Pecas[0].SoUmaCor && video.Pecas[0].SempreTemLuz && video.Pecas[0].Nome == "Placa de vídeo",
                            "placa de vídeo: uma peça, uma cor só, sempre tem luz");
                        // A second, independent client is opened on the same server and must
                        // produce the same device id, because colors saved per piece are keyed by
                        // that id. The empty string fallback only keeps the check from throwing
                        // when nothing was found.
                        string id1 = asus == null ? "" : asus.Id;
                        var outra = new LuzesOpenRgb { Porta = sv.Porta, Exe = null, EsperaDaDeteccaoMs = 3000 };
                        outra.Abrir();
                        var deNovo = outra.Procurar(new List<string>());
                        checar(deNovo.Any(a => a.Id == id1), "o id do aparelho é o mesmo abrindo de novo (a cor de cada peça fica guardada)");
                        outra.Dispose();

                        // Starts with a fixed red color. The config and original-state files go to
                        // the run's temporary folder.
                        var controle = new ControleLuzes(juntas, new LuzesConfig { Modo = "Fixa", Cor = "#FF0000" }, Path.Combine(pasta, "cfg.txt"), Path.Combine(pasta, "orig.txt"));
                        checar(controle.Iniciar(0), "controle das luzes aberto com os dois drivers");
                        // Paint commands are not answered, so 200 ms gives the server thread time
                        // to apply them before the colors are read.
                        Thread.Sleep(200);
                        var placa = sv.Aparelhos[0];
                        // After the resize the board has 4 + 120 = 124 LEDs, so 123 is the last
                        // one. Ativo 0 is the index of the board's Direct mode.
                        checar(Cor(placa, 0).SequenceEqual(vermelha) && Cor(placa, 123).SequenceEqual(vermelha) && placa.Ativo == 0,
                            "cor fixa vermelha na placa ASUS inteira, no modo LED a LED (Direct)");
                        // The video card has no Direct mode, so red can only arrive through its
                        // Static mode (index 1), whose color array the mode update overwrites.
                        checar(sv.Aparelhos[1].Ativo == 1 && sv.Aparelhos[1].Modos[1].Cor.SequenceEqual(vermelha),
                            "placa de vídeo vermelha pela cor do modo Static");
                        // An empty request log proves no command ever addressed device index 2.
                        checar(sv.Aparelhos[2].Pedidos.Count == 0, "a memória ENE do OpenRGB nunca recebeu pedido (é do driver próprio)");
                        var perguntar = controle.PecasParaPerguntar();
                        // StartsWith(video.Id) rejects any piece whose id is built from the card's
                        // id, not just one exact id.
                        checar(perguntar.Any(p => p.Id == argb.Id) && perguntar.Any(p => p.Id == rgb.Id) && !perguntar.Any(p => p.Id.StartsWith(video.Id)),
                            "a varredura pergunta o conector RGB e o ARGB da ASUS, e não a placa de vídeo");
                        controle.ComecarAssistente();
                        // Lights 30 LEDs of the connector green. Since the connector starts at LED
                        // 4, LEDs 4 to 33 turn green and 34 to 123 red, while LED 0 of the board's
                        // own lights must be black because everything else is switched off.
                        controle.MostrarVerdeVermelho(argb.Id, 30);
                        Thread.Sleep(controle.EsperaEntrePassos + 400);
                        checar(Cor(placa, 4).SequenceEqual(verde) && Cor(placa, 33).SequenceEqual(verde) && Cor(placa, 34).SequenceEqual(vermelha)
                            && Cor(placa, 123).SequenceEqual(vermelha) && Cor(placa, 0).SequenceEqual(preta),
                            "verde e vermelho por metades no ARGB da ASUS, e o resto do PC apagado");
                        // Answers the scan: 44 LEDs on the connector and 0 on the header. The
                        // header's count of 0 takes it out of use.
                        controle.ConcluirAssistente(new Dictionary<string, int> { { argb.Id, 44 }, { rgb.Id, 0 } });
                        var pecaArgb = controle.Pecas().First(p => p.Id == argb.Id);
                        var pecaRgb = controle.Pecas().First(p => p.Id == rgb.Id);
                        checar(pecaArgb.Leds == 44 && pecaRgb.Leds == 0, "a varredura grava 44 LEDs no ARGB e tira o conector RGB vazio");
                        // "Original" must restore what was saved at start: the board goes back to
                        // mode 1 with its 7,7,7 colors and the card back to mode 2, as set in
                        // MontarPcAsus.
                        controle.Aplicar(new LuzesConfig { Modo = "Original" });
                        Thread.Sleep(200);
                        checar(placa.Ativo == 1 && Cor(placa, 0).SequenceEqual(new byte[] { 7, 7, 7 }) && sv.Aparelhos[1].Ativo == 2,
                            "\"Como veio\": a ASUS volta ao modo Static com as cores de antes e a placa de vídeo ao Rainbow");
                        controle.Dispose();
                    }

                    // Tests a device whose every mode carries a color, which starts black (three
                    // zero bytes). The pulse effect must use the device's own Breathing mode and
                    // send the chosen color, rather than leave the stored black.
                    sb.AppendLine("--- COR DO MODO: o aparelho não pode apagar ao receber o efeito");
                    using (var sv = new ServidorFalso())
                    {
                        var ap = new AparelhoFalso { Nome = "Placa com cor do modo", Tipo = 0, Local = "I2C: PIIX4, address 0x4E", Ativo = 0 };
                        ap.Modos.Add(new ModoFalso { Nome = "Static", CorModo = 2, Flags = 64, Cor = new byte[3] });
                        ap.Modos.Add(new ModoFalso { Nome = "Breathing", CorModo = 2, Flags = 64, Cor = new byte[3] });
                        ap.Zonas.Add(new ZonaFalsa { Nome = "Placa", Tipo = 0, Min = 1, Max = 1, Qtd = 1 });
                        ap.Cores = new byte[3 * ap.Total];
                        sv.Aparelhos.Add(ap);
                        var orgb = new LuzesOpenRgb { Porta = sv.Porta, Exe = null, EsperaDaDeteccaoMs = 3000 };
                        var controle = new ControleLuzes(orgb, new LuzesConfig(), Path.Combine(pasta, "cfg5.txt"), Path.Combine(pasta, "orig5.txt"));
                        checar(controle.Iniciar(0), "controle aberto com um aparelho que só aceita a cor do modo");
                        controle.Aplicar(new LuzesConfig { Modo = "PulsoCasado", Cor = "#FF0000" });
                        Thread.Sleep(300);
                        var respiro = ap.Modos[1];
                        int ativo;
                        byte[] levou;
                        // Takes a snapshot under the device lock. Clone keeps later mode updates
                        // from changing the bytes being checked.
                        lock (ap)
                        {
                            ativo = ap.Ativo;
                            levou = (byte[])respiro.Cor.Clone();
                        }
                        // Logs every request the server received, to help diagnose a failure.
                        lock (ap) sb.AppendLine("       o que o driver mandou: " + string.Join(" | ", ap.Pedidos.ToArray()));
                        checar(ativo == 1, "foi para o Breathing do próprio aparelho (modo " + ativo + ")");
                        checar(levou[0] == 255 && levou[1] == 0 && levou[2] == 0, "e levou a cor escolhida, não preto: " + levou[0] + "," + levou[1] + "," + levou[2]);
                        controle.Aplicar(new LuzesConfig { Modo = "Original" });
                        controle.Dispose();
                    }

                    // Three devices are painted directly. The checks expect the two later ones to
                    // be flagged as desk peripherals that can be switched off apart from the case
                    // strip.
                    sb.AppendLine("--- PERIFÉRICOS: apaga a mesa e deixa o gabinete aceso");
                    using (var sv = new ServidorFalso())
                    {
                        var fita = new AparelhoFalso { Nome = "Fita do gabinete", Tipo = 4, Local = "HID: \\?\\hid#vid_1111", Ativo = 0 };
                        fita.Modos.Add(new ModoFalso { Nome = "Direct", CorModo = 1, Flags = 32 });
                        fita.Zonas.Add(new ZonaFalsa { Nome = "Fita", Tipo = 1, Min = 10, Max = 10, Qtd = 10 });
                        fita.Cores = new byte[3 * fita.Total];
                        sv.Aparelhos.Add(fita);
                        var teclado = new AparelhoFalso { Nome = "Corsair K70", Tipo = 5, Local = "HID: \\?\\hid#vid_1b1c", Ativo = 0 };
                        teclado.Modos.Add(new ModoFalso { Nome = "Direct", CorModo = 1, Flags = 32 });
                        teclado.Zonas.Add(new ZonaFalsa { Nome = "Teclas", Tipo = 1, Min = 8, Max = 8, Qtd = 8 });
                        teclado.Cores = new byte[3 * teclado.Total];
                        sv.Aparelhos.Add(teclado);
                        var mouse = new AparelhoFalso { Nome = "Logitech G502", Tipo = 6, Local = "HID: \\?\\hid#vid_046d", Ativo = 0 };
                        mouse.Modos.Add(new ModoFalso { Nome = "Direct", CorModo = 1, Flags = 32 });
                        mouse.Zonas.Add(new ZonaFalsa { Nome = "Logo", Tipo = 1, Min = 2, Max = 2, Qtd = 2 });
                        mouse.Cores = new byte[3 * mouse.Total];
                        sv.Aparelhos.Add(mouse);
                        var orgb = new LuzesOpenRgb { Porta = sv.Porta, Exe = null, EsperaDaDeteccaoMs = 3000 };
                        var controle = new ControleLuzes(orgb, new LuzesConfig { Modo = "Fixa", Cor = "#FF0000" }, Path.Combine(pasta, "cfg4.txt"), Path.Combine(pasta, "orig4.txt"));
                        checar(controle.Iniciar(0), "controle aberto com fita, teclado e mouse");
                        // Aparelhos keeps the server's order, so the indexes here match the fita,
                        // teclado and mouse variables.
                        checar(controle.Aparelhos.Count == 3 && !controle.Aparelhos[0].EhPeriferico && controle.Aparelhos[1].EhPeriferico && controle.Aparelhos[2].EhPeriferico,
                            "teclado e mouse são de mesa; a fita do gabinete não");
                        Func<AparelhoFalso, bool> todoVermelho = x =>
                        {
                            lock (x) return Enumerable.Range(0, x.Total).All(i => x.Cores[3 * i] == 255 && x.Cores[3 * i + 1] == 0);
                        };
                        Func<AparelhoFalso, bool> todoApagado = x =>
                        {
                            lock (x) return Enumerable.Range(0, x.Total).All(i => x.Cores[3 * i] == 0 && x.Cores[3 * i + 1] == 0 && x.Cores[3 * i + 2] == 0);
                        };
                        // The paints get no reply: the fake server applies them on its own thread, so each check waits for them as the animation check does.
                        Thread.Sleep(300);
                        checar(todoVermelho(fita) && todoVermelho(teclado) && todoVermelho(mouse), "cor vermelha nos três");
                        // With PerifericosDesligados set, the same red must stay on the strip
                        // while the keyboard and mouse go to all zeros.
                        controle.Aplicar(new LuzesConfig { Modo = "Fixa", Cor = "#FF0000", PerifericosDesligados = true });
                        Thread.Sleep(300);
                        checar(todoVermelho(fita), "com os periféricos desligados, a FITA continua vermelha");
                        checar(todoApagado(teclado) && todoApagado(mouse), "e o teclado e o mouse apagaram");
                        // Pinturas counts paint commands across all devices. Five Ciclo calls
                        // under an unchanged fixed color must add none.
                        int antes = sv.Pinturas;
                        for (int n = 0; n < 5; n++) controle.Ciclo();
                        checar(sv.Pinturas == antes, "5 ciclos depois: nenhuma escrita nova (" + (sv.Pinturas - antes) + ")");
                        // Runs an animation in green. After 900 ms the desk devices must still be
                        // black and at least one strip LED must show green.
                        controle.Aplicar(new LuzesConfig { Modo = "PontoQueCorre", Cor = "#00FF00", VelocidadeFina = 80, PerifericosDesligados = true });
                        Thread.Sleep(900);
                        checar(todoApagado(teclado) && todoApagado(mouse), "na animação também: mesa apagada");
                        lock (fita) checar(Enumerable.Range(0, fita.Total).Any(i => fita.Cores[3 * i + 1] > 0), "e a fita animando");
                        controle.Aplicar(new LuzesConfig { Modo = "Fixa", Cor = "#FF0000" });
                        Thread.Sleep(300);
                        checar(todoVermelho(teclado) && todoVermelho(mouse), "desmarcando, a mesa volta a acender");
                        controle.Aplicar(new LuzesConfig { Modo = "Original" });
                        controle.Dispose();
                    }

                    // Uses a board located on I2C at 0x6A. The check expects such a board to be
                    // limited to its chip's own modes, so a frame-by-frame animation must run as
                    // the chip's Rainbow instead of a stream of paints.
                    sb.AppendLine("--- PLACA-MÃE PELO SMBus: ninguém desenha quadro a quadro");
                    using (var sv = new ServidorFalso())
                    {
                        var placa = new AparelhoFalso { Nome = "ASRock B450M Steel Legend", Tipo = 0, Local = "I2C: PIIX4, address 0x6A", Ativo = 1 };
                        placa.Modos.Add(new ModoFalso { Nome = "Direct", CorModo = 1, Flags = 32 });
                        placa.Modos.Add(new ModoFalso { Nome = "Static", CorModo = 1, Flags = 32 });
                        placa.Modos.Add(new ModoFalso { Nome = "Rainbow", CorModo = 0 });
                        placa.Zonas.Add(new ZonaFalsa { Nome = "RGB LED", Tipo = 1, Min = 12, Max = 12, Qtd = 12 });
                        placa.Cores = new byte[3 * placa.Total];
                        sv.Aparelhos.Add(placa);
                        var fita = new AparelhoFalso { Nome = "Fita do gabinete", Tipo = 4, Local = "HID: \\?\\hid#vid_1234", Ativo = 0 };
                        fita.Modos.Add(new ModoFalso { Nome = "Direct", CorModo = 1, Flags = 32 });
                        fita.Zonas.Add(new ZonaFalsa { Nome = "Fita", Tipo = 1, Min = 20, Max = 20, Qtd = 20 });
                        fita.Cores = new byte[3 * fita.Total];
                        sv.Aparelhos.Add(fita);
                        var orgb = new LuzesOpenRgb { Porta = sv.Porta, Exe = null, EsperaDaDeteccaoMs = 3000 };
                        var controle = new ControleLuzes(orgb, new LuzesConfig { Modo = "PontoQueCorre", Cor = "#00FF00", VelocidadeFina = 100 }, Path.Combine(pasta, "cfg3.txt"), Path.Combine(pasta, "orig3.txt"));
                        checar(controle.Iniciar(0), "controle aberto num PC com placa-mãe pelo SMBus");
                        // SoModoDoChip is expected only for the I2C-located board, not for the HID
                        // strip.
                        checar(controle.Aparelhos.Count == 2 && controle.Aparelhos[0].SoModoDoChip && !controle.Aparelhos[1].SoModoDoChip,
                            "a placa pelo I2C está travada; a fita pelo USB não");
                        // Waits 800 ms for startup writes to finish, then measures a 1.5 s window
                        // in which no paint command may arrive.
                        Thread.Sleep(800);
                        int antes = sv.Pinturas;
                        Thread.Sleep(1500);
                        checar(sv.Pinturas == antes, "ninguém foi pintado quadro a quadro em 1,5 s (" + (sv.Pinturas - antes) + " pinturas)");
                        // The Rainbow index is taken from the board's own list (2). The strip has
                        // only Direct, at index 0, so either value is accepted for it.
                        int rainbow = placa.Modos.FindIndex(m => m.Nome == "Rainbow");
                        checar(placa.Ativo == rainbow, "a placa-mãe ficou no Rainbow DELA (modo " + placa.Ativo + ", Rainbow é o " + rainbow + ")");
                        checar(fita.Ativo == rainbow || fita.Ativo == 0, "e a fita acompanhou no que ela tem (modo " + fita.Ativo + ")");
                        controle.Aplicar(new LuzesConfig { Modo = "Original" });
                        controle.Dispose();
                    }

                    sb.AppendLine("--- PESADO: animação rodando, avisos no meio e o OpenRGB fechando");
                    using (var sv = MontarPcAsus())
                    {
                        var orgb = new LuzesOpenRgb { Porta = sv.Porta, Exe = null, EsperaDaDeteccaoMs = 3000 };
                        var controle = new ControleLuzes(orgb, new LuzesConfig { Modo = "PontoQueCorre", Cor = "#00FF00", VelocidadeFina = 100 }, Path.Combine(pasta, "cfg2.txt"), Path.Combine(pasta, "orig2.txt"));
                        checar(controle.Iniciar(0), "controle aberto só com o OpenRGB (PC sem ASRock nem ENE)");
                        // After a 600 ms warm-up, counts paints over 2 s. Twenty or more frames
                        // means at least 10 per second reached the server.
                        Thread.Sleep(600);
                        int antes = sv.Pinturas;
                        Thread.Sleep(2000);
                        int quadros = sv.Pinturas - antes;
                        checar(quadros >= 20, "o ponto que corre mandou " + quadros + " quadros em 2 s para o OpenRGB");
                        var pa = sv.Aparelhos[0];
                        int acesos;
                        // A green byte of 255 marks a lit LED. The running dot must light strictly
                        // more than zero LEDs and fewer than Total.
                        lock (pa) acesos = Enumerable.Range(0, pa.Total).Count(i => pa.Cores[3 * i + 1] == 255);
                        checar(acesos >= 1 && acesos < pa.Total, "o ponto está aceso em parte da placa (" + acesos + " de " + pa.Total + " LEDs), não na placa inteira");
                        // Stops the server mid-animation, which closes the listener and every
                        // client socket. The using block disposes it again, and Dispose swallows
                        // the errors from the second Stop and Close.
                        sv.Dispose();
                        Thread.Sleep(800);
                        bool vivo = true;
                        try
                        {
                            // After the server is gone, applying a new color must not throw. Any
                            // exception clears vivo.
                            controle.Aplicar(new LuzesConfig { Modo = "Fixa", Cor = "#0000FF" });
                        }
                        catch
                        {
                            vivo = false;
                        }
                        checar(vivo, "o OpenRGB fechou no meio e o Mago Booster não caiu");
                        controle.Dispose();
                    }

                    // Port 1 and a missing executable: Abrir must return false and put the exact
                    // reason in Erro.
                    var semOrgb = new LuzesOpenRgb { Porta = 1, Exe = Path.Combine(pasta, "nao-existe.exe"), EsperaDaDeteccaoMs = 1000 };
                    checar(!semOrgb.Abrir() && semOrgb.Erro == "OpenRGB não instalado", "sem o OpenRGB instalado: não abre e diz o motivo (" + semOrgb.Erro + ")");
                    // The combined driver gets an EspelhoDeLeds with an empty map. It must still
                    // open and return two devices when the OpenRGB side failed.
                    var sozinho = new LuzesJuntas(new EspelhoDeLeds(new Dictionary<string, byte[]>()), semOrgb);
                    checar(sozinho.Abrir() && sozinho.Procurar(new List<string>()).Count == 2, "sem o OpenRGB o driver próprio continua funcionando sozinho");

                    sb.AppendLine("--- TEMPOS: linha do tempo que vai no relatório");
                    using (var sv = MontarPcAsus())
                    {
                        // Comecar resets the timeline. Every later mark is written as an offset in
                        // seconds from this point.
                        TemposLuzes.Comecar();
                        var orgb = new LuzesOpenRgb { Porta = sv.Porta, Exe = null, EsperaDaDeteccaoMs = 3000 };
                        var juntas = new LuzesJuntas(new ProprioFalso(), orgb);
                        juntas.Abrir();
                        juntas.Procurar(new List<string>());
                        string linha = TemposLuzes.Texto();
                        checar(linha.StartsWith("Começou em ") && linha.Contains("PC ligado há ") && linha.Contains("Mago Booster aberto há "),
                            "linha do tempo começa com a hora, o tempo de PC ligado e de app aberto");
                        checar(linha.Contains("OpenRGB já estava aberto e respondeu") && linha.Contains("OpenRGB parou de achar coisa nova: 3 aparelho(s)"),
                            "anota o OpenRGB respondendo e quando parou de achar aparelhos");
                        checar(linha.Contains("driver próprio achou") && linha.Contains("OpenRGB entregou 2 aparelho(s)") && linha.Contains("ASUS ROG STRIX"),
                            "anota quantos aparelhos cada driver entregou, com o nome");
                        // Collects every "+ N s" offset. The comma is swapped for a dot so both
                        // decimal separators parse under InvariantCulture; for example "+ 1,25 s"
                        // becomes 1.25.
                        var marcas = Regex.Matches(linha, "\\+\\s*([\\d,\\.]+) s").Cast<Match>()
                            .Select(m => double.Parse(m.Groups[1].Value.Replace(',', '.'), CultureInfo.InvariantCulture)).ToList();
                        // Needs at least four marks, and each must be no smaller than the one
                        // before it.
                        bool crescendo = marcas.Count >= 4;
                        for (int n = 1; n < marcas.Count; n++)
                            if (marcas[n] < marcas[n - 1]) crescendo = false;
                        checar(crescendo, "tempos sempre crescendo (" + marcas.Count + " marcas)");
                    }

                    using (var sv = MontarPcAsus())
                    {
                        // Removes the video card before opening. A background thread puts it back
                        // after 2 s, locking the list the same way the other additions in this
                        // test do.
                        var atrasado = sv.Aparelhos[1];
                        sv.Aparelhos.RemoveAt(1);
                        TemposLuzes.Comecar();
                        new Thread(() =>
                        {
                            Thread.Sleep(2000);
                            lock (sv.Aparelhos) sv.Aparelhos.Add(atrasado);
                        }) { IsBackground = true }.Start();
                        // The 8 s detection wait leaves room for the late device. The first count
                        // of 2 must be marked under 1 s, and the count of 3 between 2 and 3.5 s.
                        var orgb = new LuzesOpenRgb { Porta = sv.Porta, Exe = null, EsperaDaDeteccaoMs = 8000 };
                        orgb.Abrir();
                        string texto = TemposLuzes.Texto();
                        var com2 = Regex.Match(texto, "\\+\\s*([\\d,\\.]+) s  OpenRGB está com 2 ");
                        var com3 = Regex.Match(texto, "\\+\\s*([\\d,\\.]+) s  OpenRGB está com 3 ");
                        // A missing mark becomes -1, which fails the range check instead of
                        // throwing.
                        double t2 = com2.Success ? double.Parse(com2.Groups[1].Value.Replace(',', '.'), CultureInfo.InvariantCulture) : -1;
                        double t3 = com3.Success ? double.Parse(com3.Groups[1].Value.Replace(',', '.'), CultureInfo.InvariantCulture) : -1;
                        checar(t2 >= 0 && t2 < 1 && t3 >= 2 && t3 < 3.5,
                            "aparelho que chega atrasado: 2 na hora (" + t2 + " s), o 3º depois de uns 2 s (" + t3 + " s)");
                    }

                    // Records only an OpenRGB failure. With port 1 and no executable, the timeline
                    // must show the failure with its reason.
                    TemposLuzes.Comecar();
                    var naoAbre = new LuzesOpenRgb { Porta = 1, Exe = Path.Combine(pasta, "nao-existe.exe"), EsperaDaDeteccaoMs = 500 };
                    var soProprio = new LuzesJuntas(new EspelhoDeLeds(new Dictionary<string, byte[]>()), naoAbre);
                    soProprio.Abrir();
                    checar(TemposLuzes.Texto().Contains("OpenRGB: não abriu (OpenRGB não instalado)"), "OpenRGB que não abre aparece na linha do tempo com o motivo");
                    // The timeline is saved only when MAGO_PASTA_DADOS is set, so the file lands
                    // in a chosen data folder. Without it the check is recorded as a deliberate
                    // failure.
                    if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("MAGO_PASTA_DADOS")))
                    {
                        TemposLuzes.Salvar();
                        string gravado = File.Exists(TemposLuzes.Arquivo) ? File.ReadAllText(TemposLuzes.Arquivo).Trim() : "";
                        string memoria = TemposLuzes.Texto().Trim();
                        // On a mismatch, both texts go into the report on one line each, with
                        // newlines shown as " / ", so they can be compared.
                        if (gravado != memoria)
                        {
                            sb.AppendLine("       arquivo (" + gravado.Length + " letras): " + gravado.Replace(Environment.NewLine, " / "));
                            sb.AppendLine("       memoria (" + memoria.Length + " letras): " + memoria.Replace(Environment.NewLine, " / "));
                        }
                        checar(gravado.Length > 0 && gravado == memoria, "grava a linha do tempo em luzes-tempos.txt");
                        // The lights report built from the saved data must carry the timeline
                        // section and the OpenRGB failure line.
                        string textoRelatorio = RelatorioLuzes.Montar("teste", null);
                        checar(textoRelatorio.Contains("== Quanto tempo as luzes levaram para ligar (última vez) ==") && textoRelatorio.Contains("OpenRGB: não abriu"),
                            "o relatório das luzes traz a linha do tempo");
                    }
                    else
                    {
                        checar(false, "rodar com MAGO_PASTA_DADOS (senão gravaria na pasta do senhor)");
                    }

                    // Four threads with 500 marks each make 2,000 concurrent Marcar calls. The
                    // text must survive that and come out at exactly 200 lines.
                    TemposLuzes.Comecar();
                    var threads = Enumerable.Range(0, 4).Select(t => new Thread(() =>
                    {
                        for (int n = 0; n < 500; n++) TemposLuzes.Marcar("thread " + t + " marca " + n);
                    })).ToList();
                    threads.ForEach(x => x.Start());
                    threads.ForEach(x => x.Join());
                    int linhas = TemposLuzes.Texto().Split('\n').Length;
                    checar(linhas == 200, "2.000 marcas de 4 threads juntas: não quebra e para em 200 linhas (" + linhas + ")");

                    // Devices the server adds after start must be noticed through TemAparelhoNovo,
                    // added by Reprocurar, and painted without disturbing the devices already
                    // running.
                    sb.AppendLine("--- ATRASADO: aparelho que chega depois da procura entra e acende");
                    using (var sv = MontarPcAsus())
                    {
                        var atrasado = sv.Aparelhos[1];
                        sv.Aparelhos.RemoveAt(1);
                        var orgb = new LuzesOpenRgb { Porta = sv.Porta, Exe = null, EsperaDaDeteccaoMs = 3000 };
                        var controle = new ControleLuzes(new LuzesJuntas(new ProprioFalso(), orgb), new LuzesConfig { Modo = "Fixa", Cor = "#00FF00" },
                            Path.Combine(pasta, "cfg-atrasado.txt"), Path.Combine(pasta, "orig-atrasado.txt"));
                        // Right after start, with only two of three devices present,
                        // TemAparelhoNovo must be false.
                        checar(controle.Iniciar(0) && !controle.Aparelhos.Any(a => a.Nome.Contains("RTX")) && !controle.TemAparelhoNovo(),
                            "começa acendendo o que achou (" + controle.Aparelhos.Count + "), sem a placa atrasada e sem alarme falso");
                        // Putting the card back raises the server's count from 2 to 3, which the
                        // control must notice.
                        lock (sv.Aparelhos) sv.Aparelhos.Add(atrasado);
                        checar(controle.TemAparelhoNovo(), "percebe quando o OpenRGB acha um aparelho a mais");
                        int antes;
                        lock (atrasado) antes = atrasado.Pedidos.Count;
                        // Reprocurar must return 1. The loop then polls the card's request log up
                        // to 20 times at 50 ms, about 1 s, until a new request shows the color was
                        // sent.
                        int novos = controle.Reprocurar();
                        int depois = 0;
                        for (int n = 0; n < 20; n++)
                        {
                            lock (atrasado) depois = atrasado.Pedidos.Count;
                            if (depois > antes) break;
                            Thread.Sleep(50);
                        }
                        checar(novos == 1 && controle.Aparelhos.Any(a => a.Nome.Contains("RTX")) && depois > antes && controle.Aparelhos.Any(a => a.Nome.Contains("ASUS")),
                            "a placa atrasada entra, recebe a cor e a ASUS continua (+" + novos + ", pedidos " + antes + " -> " + depois + ": "
                            + string.Join(", ", controle.Aparelhos.Select(a => a.Nome).ToArray()) + ")");
                        checar(!controle.TemAparelhoNovo(), "depois de acrescentar, não fica procurando à toa");
                        // Starts a pulse animation. Each strip below is added, given 300 ms, and
                        // picked up only if TemAparelhoNovo reports it.
                        controle.Aplicar(new LuzesConfig { Modo = "PulsoCasado", Cor = "#FF0000", VelocidadeFina = 100 });
                        var fitas = new List<AparelhoFalso>();
                        int acrescentadas = 0;
                        for (int n = 0; n < 5; n++)
                        {
                            var fita = new AparelhoFalso { Nome = "Fita " + n, Tipo = 4, Local = "USB: fita " + n, Ativo = 0 };
                            fita.Modos.Add(new ModoFalso { Nome = "Direct", CorModo = 1, Flags = 32 });
                            fita.Zonas.Add(new ZonaFalsa { Nome = "Fita", Tipo = 1, Min = 10, Max = 10, Qtd = 10 });
                            // 30 bytes is 3 per LED for the 10-LED zone.
                            fita.Cores = new byte[30];
                            fitas.Add(fita);
                            lock (sv.Aparelhos) sv.Aparelhos.Add(fita);
                            Thread.Sleep(300);
                            if (controle.TemAparelhoNovo()) acrescentadas += controle.Reprocurar();
                        }
                        // Gives the animation 1.2 s to send each new strip at least one paint. The
                        // "pintar" prefix is the server's log entry for a paint command.
                        Thread.Sleep(1200);
                        int pintadas = fitas.Count(f =>
                        {
                            lock (f) return f.Pedidos.Any(p => p.StartsWith("pintar"));
                        });
                        checar(acrescentadas == 5 && controle.Aparelhos.Count(a => a.Nome.Contains("Fita")) == 5 && pintadas == 5,
                            "5 fitas chegando uma por uma com o pulso ligado: " + acrescentadas + " acrescentadas, " + pintadas + " pintadas pelo motor");
                        // Dropping the last strip lowers the count. A device that disappears must
                        // not be reported as new.
                        lock (sv.Aparelhos) sv.Aparelhos.RemoveAt(sv.Aparelhos.Count - 1);
                        checar(!controle.TemAparelhoNovo(), "aparelho que some do OpenRGB não dispara procura");
                        controle.Dispose();
                    }
                }
                catch (Exception ex)
                {
                    falhas++;
                    sb.AppendLine("ERRO: " + ex);
                }
            }
            finally
            {
                // Errors while deleting the folder are ignored, so the report is still written and
                // the exit code returned.
                try { Directory.Delete(pasta, true); } catch { }
            }
            sb.AppendLine("falhas: " + falhas);
            File.WriteAllText(relatorio, sb.ToString(), Encoding.UTF8);
            return falhas != 0 ? 1 : 0;
        }

        /// <summary>
        /// Connects to a server on the given port and writes its devices and pieces to the report
        /// file. It returns 1 if it could not connect and 0 otherwise.
        /// </summary>
        public static int Ler(string relatorio, int porta, bool todos = false)
        {
            var sb = new StringBuilder();
            var orgb = new LuzesOpenRgb { Porta = porta, Exe = null, EsperaDaDeteccaoMs = 5000 };
            if (!orgb.Abrir())
            {
                sb.AppendLine("não conectou: " + orgb.Erro);
                File.WriteAllText(relatorio, sb.ToString(), Encoding.UTF8);
                return 1;
            }
            var meus = new HashSet<string>(new[] { "0x6A", "0x70", "0x71", "0x72", "0x73", "0x74", "0x75", "0x76", "0x77" }, StringComparer.OrdinalIgnoreCase);
            var ignorados = new List<string>();
            // The filter both decides whether to skip a device and records each skipped one with
            // its location for the report.
            orgb.Ignorar = o =>
            {
                bool ignora = !todos && LuzesJuntas.MesmoChip(o, meus);
                if (ignora) ignorados.Add(o.Nome + " (" + o.Local + ")");
                return ignora;
            };
            var avisos = new List<string>();
            var achados = orgb.Procurar(avisos);
            sb.AppendLine("ficam com o driver próprio: " + string.Join(", ", ignorados.ToArray()));
            foreach (var ap in achados)
            {
                sb.AppendLine(ap.Id + " | " + ap.Nome);
                foreach (var p in ap.Pecas)
                    sb.AppendLine("   " + p.Id + " | " + p.Nome + " | LEDs " + p.LedsDoChip + " a partir do " + p.Inicio
                        + (p.Enderecavel ? " | ARGB" : "")
                        + (p.SempreTemLuz ? " | sempre tem luz" : " | a varredura pergunta")
                        + (p.SoUmaCor ? " | uma cor só" : ""));
            }
            foreach (var aviso in avisos) sb.AppendLine("aviso: " + aviso);
            orgb.Dispose();
            File.WriteAllText(relatorio, sb.ToString(), Encoding.UTF8);
            return 0;
        }

        /// <summary>
        /// A null Cor means the mode sends no color list. A three-byte array is sent as one color
        /// and is overwritten by mode updates.
        /// </summary>
        public class ModoFalso
        {
            public string Nome;
            public uint CorModo;
            public uint Flags;
            public byte[] Cor;
        }

        /// <summary>
        /// Min and Max bound the zone's size. Qtd is the current size, which a resize command
        /// replaces.
        /// </summary>
        public class ZonaFalsa
        {
            public string Nome;
            public int Tipo;
            public uint Min, Max, Qtd;
        }

        /// <summary>
        /// Ativo is the active mode index. Cores holds 3 bytes per LED in zone order. Pedidos logs
        /// each command that changed the device. The server changes these fields only while holding
        /// a lock on the device object.
        /// </summary>
        public class AparelhoFalso
        {
            public string Nome, Local;
            public int Tipo;
            public int Ativo;
            public List<ModoFalso> Modos = new List<ModoFalso>();
            public List<ZonaFalsa> Zonas = new List<ZonaFalsa>();
            public byte[] Cores = new byte[0];
            public List<string> Pedidos = new List<string>();
            /// <summary>
            /// Sums the current zone sizes, for example 3 + 1 + 120 = 124 after the connector is
            /// resized.
            /// </summary>
            public int Total { get { return (int)(Zonas.Sum(z => (long)z.Qtd)); } }
        }

        // Servidor do OpenRGB pelo jeito dele: "ORGB", qual aparelho, o que pedir e quantos bytes vêm depois.
        public class ServidorFalso : IDisposable
        {
            readonly TcpListener ouvinte;
            /// <summary>
            /// Connections are kept so Dispose can close them and end their reading threads.
            /// </summary>
            readonly List<TcpClient> clientes = new List<TcpClient>();
            public readonly List<AparelhoFalso> Aparelhos = new List<AparelhoFalso>();
            /// <summary>
            /// When true, a count request is preceded by an unsolicited empty packet with command
            /// 100, so clients must cope with an extra packet before the answer.
            /// </summary>
            public bool AvisarMudanca = true;
            public int Porta;
            volatile bool fim;
            /// <summary>
            /// Counts paint commands on every device. The checks compare it before and after a
            /// wait.
            /// </summary>
            public int Pinturas;

            public ServidorFalso()
            {
                // Port 0 lets the system pick a free loopback port, which is read back after Start
                // into Porta for clients to use.
                ouvinte = new TcpListener(IPAddress.Loopback, 0);
                ouvinte.Start();
                Porta = ((IPEndPoint)ouvinte.LocalEndpoint).Port;
                new Thread(Aceitar) { IsBackground = true }.Start();
            }

            /// <summary>
            /// Stop makes the blocking accept throw, which ends this loop.
            /// </summary>
            void Aceitar()
            {
                while (!fim)
                {
                    TcpClient c;
                    try { c = ouvinte.AcceptTcpClient(); } catch { break; }
                    lock (clientes) clientes.Add(c);
                    new Thread(() => Atender(c)) { IsBackground = true }.Start();
                }
            }

            /// <summary>
            /// A single Read can return fewer bytes than asked, so it loops until n bytes arrive. A
            /// zero read means the peer closed, and the exception ends that client's loop.
            /// </summary>
            static byte[] Ler(NetworkStream s, int n)
            {
                var b = new byte[n];
                int t = 0;
                while (t < n)
                {
                    int r = s.Read(b, t, n - t);
                    if (r <= 0) throw new IOException();
                    t += r;
                }
                return b;
            }

            /// <summary>
            /// Builds the 16-byte header (magic, device, command, body length in BitConverter's
            /// machine order) plus the body, then writes the whole packet in one call under a lock
            /// on the stream.
            /// </summary>
            static void Mandar(NetworkStream s, uint dev, uint id, byte[] d)
            {
                var ms = new MemoryStream();
                ms.Write(Encoding.ASCII.GetBytes("ORGB"), 0, 4);
                ms.Write(BitConverter.GetBytes(dev), 0, 4);
                ms.Write(BitConverter.GetBytes(id), 0, 4);
                ms.Write(BitConverter.GetBytes((uint)d.Length), 0, 4);
                ms.Write(d, 0, d.Length);
                var b = ms.ToArray();
                lock (s) s.Write(b, 0, b.Length);
            }

            void Atender(TcpClient c)
            {
                try
                {
                    var s = c.GetStream();
                    while (!fim)
                    {
                        // Bytes 0 to 3 hold the magic. Device index sits at 4, command at 8 and
                        // body length at 12.
                        var h = Ler(s, 16);
                        uint dev = BitConverter.ToUInt32(h, 4), id = BitConverter.ToUInt32(h, 8);
                        uint n = BitConverter.ToUInt32(h, 12);
                        var dados = Ler(s, (int)n);
                        // An index past the list gives null. The count and version commands don't
                        // use a device.
                        var a = dev < (uint)Aparelhos.Count ? Aparelhos[(int)dev] : null;
                        switch (id)
                        {
                            // Answers with the number of devices as a 4-byte value, read from the
                            // list at this moment, so devices added later show up on the next
                            // count.
                            case 0:
                                if (AvisarMudanca) Mandar(s, 0, 100, new byte[0]);
                                Mandar(s, 0, 0, BitConverter.GetBytes((uint)Aparelhos.Count));
                                break;
                            case 1:
                                // The first 4 body bytes are passed to Serializar. The lock keeps
                                // the serialized device consistent with any concurrent change.
                                lock (a) Mandar(s, dev, 1, Serializar(a, (int)BitConverter.ToUInt32(dados, 0)));
                                break;
                            case 40:
                                // Answers command 40 with the 4-byte value 5.
                                Mandar(s, 0, 40, BitConverter.GetBytes(5u));
                                break;
                            case 1000:
                                lock (a)
                                {
                                    // Resizes one zone and rebuilds Cores, copying the old bytes
                                    // and filling new LEDs with 7. For example, resizing zone 2 of
                                    // the board from 0 to 120 grows it from 12 to 372 bytes,
                                    // keeping the first 12.
                                    int zona = BitConverter.ToInt32(dados, 0), novo = BitConverter.ToInt32(dados, 4);
                                    a.Zonas[zona].Qtd = (uint)novo;
                                    var antigo = a.Cores;
                                    a.Cores = Enumerable.Repeat((byte)7, 3 * a.Total).ToArray();
                                    Array.Copy(antigo, a.Cores, Math.Min(antigo.Length, a.Cores.Length));
                                    a.Pedidos.Add("tamanho " + zona + "=" + novo);
                                }
                                break;
                            case 1050:
                                lock (a)
                                {
                                    // Reads the LED count as 2 bytes at offset 4. Colors start at
                                    // offset 6, four bytes each with the fourth ignored, so 2 LEDs
                                    // read bytes 6 to 8 and 10 to 12. Colors beyond the device's
                                    // LEDs are dropped.
                                    int na = BitConverter.ToUInt16(dados, 4);
                                    for (int i = 0; i < na && 3 * i + 2 < a.Cores.Length; i++)
                                    { a.Cores[3 * i] = dados[6 + 4 * i]; a.Cores[3 * i + 1] = dados[7 + 4 * i]; a.Cores[3 * i + 2] = dados[8 + 4 * i]; }
                                    a.Pedidos.Add("pintar " + na);
                                    Pinturas++;
                                }
                                break;
                            case 1100:
                                // Sets the active mode to the index of the mode named Direct,
                                // which is -1 when the device has no such mode.
                                lock (a) { a.Ativo = a.Modos.FindIndex(m => m.Nome == "Direct"); a.Pedidos.Add("direct"); }
                                break;
                            case 1101:
                                lock (a)
                                {
                                    // The mode index sits at offset 4. The last 4 body bytes are
                                    // the color, and their first 3 are copied only when the mode
                                    // has a color array. The log records the mode name and any
                                    // color.
                                    int i = BitConverter.ToInt32(dados, 4);
                                    a.Ativo = i;
                                    var m = a.Modos[i];
                                    if (m.Cor != null) Array.Copy(dados, dados.Length - 4, m.Cor, 0, 3);
                                    a.Pedidos.Add("modo " + m.Nome + (m.Cor != null ? " " + m.Cor[0] + "," + m.Cor[1] + "," + m.Cor[2] : ""));
                                }
                                break;
                        }
                    }
                }
                catch { }
            }

            /// <summary>
            /// Writes a 2-byte length and then the UTF-8 bytes plus a null terminator. The length
            /// counts the terminator, so "Fita" is written as 5 followed by 5 bytes.
            /// </summary>
            static void Txt(MemoryStream ms, string t)
            {
                var b = Encoding.UTF8.GetBytes(t + "\0");
                ms.Write(BitConverter.GetBytes((ushort)b.Length), 0, 2);
                ms.Write(b, 0, b.Length);
            }
            static void U32(MemoryStream ms, uint v) { ms.Write(BitConverter.GetBytes(v), 0, 4); }
            static void U16(MemoryStream ms, int v) { ms.Write(BitConverter.GetBytes((ushort)v), 0, 2); }

            /// <summary>
            /// Writes the device as one body: a length placeholder, type, six strings (name,
            /// vendor, description, version, an empty string and location), the modes with the
            /// active index, the zones, one named entry per LED, and finally one color per LED.
            /// </summary>
            static byte[] Serializar(AparelhoFalso a, int versao)
            {
                var ms = new MemoryStream();
                U32(ms, 0);
                ms.Write(BitConverter.GetBytes(a.Tipo), 0, 4);
                Txt(ms, a.Nome); Txt(ms, "Fabricante"); Txt(ms, "descricao"); Txt(ms, "1.0"); Txt(ms, ""); Txt(ms, a.Local);
                U16(ms, a.Modos.Count);
                ms.Write(BitConverter.GetBytes(a.Ativo), 0, 4);
                foreach (var m in a.Modos)
                {
                    Txt(ms, m.Nome);
                    // Fixed numeric mode fields. The two values after the five before 100 are 1
                    // only when the mode has a color, and they match the single color written
                    // after CorModo.
                    U32(ms, 1); U32(ms, m.Flags); U32(ms, 0); U32(ms, 0); U32(ms, 0); U32(ms, 100);
                    U32(ms, m.Cor == null ? 0u : 1u); U32(ms, m.Cor == null ? 0u : 1u);
                    U32(ms, 0); U32(ms, 100); U32(ms, 0);
                    U32(ms, m.CorModo);
                    if (m.Cor != null) { U16(ms, 1); ms.Write(new byte[] { m.Cor[0], m.Cor[1], m.Cor[2], 0 }, 0, 4); }
                    else U16(ms, 0);
                }
                U16(ms, a.Zonas.Count);
                foreach (var z in a.Zonas)
                {
                    Txt(ms, z.Nome);
                    ms.Write(BitConverter.GetBytes(z.Tipo), 0, 4);
                    U32(ms, z.Min); U32(ms, z.Max); U32(ms, z.Qtd);
                    // The zone's last 2-byte field is always written as 0.
                    U16(ms, 0);
                }
                U16(ms, a.Total);
                // LEDs are named "LED 0", "LED 1" and so on, each followed by its index as a
                // 4-byte value.
                for (int i = 0; i < a.Total; i++) { Txt(ms, "LED " + i); U32(ms, (uint)i); }
                U16(ms, a.Total);
                // Resizes Cores to zeros when its length doesn't match the current zone sizes.
                // This is how devices built without colors get them.
                if (a.Cores.Length != 3 * a.Total) a.Cores = new byte[3 * a.Total];
                for (int i = 0; i < a.Total; i++) ms.Write(new byte[] { a.Cores[3 * i], a.Cores[3 * i + 1], a.Cores[3 * i + 2], 0 }, 0, 4);
                var bytes = ms.ToArray();
                // Patches the first four bytes with the body's total length, which includes those
                // four bytes.
                BitConverter.GetBytes((uint)bytes.Length).CopyTo(bytes, 0);
                return bytes;
            }

            /// <summary>
            /// Sets fim, stops the listener and closes every client. The blocked accept and reads
            /// then fail and their threads end.
            /// </summary>
            public void Dispose()
            {
                fim = true;
                try { ouvinte.Stop(); } catch { }
                lock (clientes) foreach (var c in clientes) { try { c.Close(); } catch { } }
            }
        }

        /// <summary>
        /// A driver that reports one fixed memory device and accepts every command, used as the
        /// own-driver half of LuzesJuntas.
        /// </summary>
        class ProprioFalso : IDriverLuzes, IDisposable
        {
            public string Erro { get { return ""; } }

            public bool Abrir() { return true; }

            public List<AparelhoLuz> Procurar(List<string> avisos)
            {
                // The id ene-p1-71 is what LuzesJuntas.Enderecos turns into address 0x71, and
                // SempreTemLuz keeps the piece out of the LED-count scan.
                var ap = new AparelhoLuz { Id = "ene-p1-71", Nome = "memória RGB" };
                ap.Pecas.Add(new PecaLuz { Id = "ene-p1-71#0", Nome = "Memória RGB", Leds = 5, LedsDoChip = 5, SempreTemLuz = true });
                return new List<AparelhoLuz> { ap };
            }

            public string LerEstado(AparelhoLuz a) { return "proprio"; }
            /// <summary>
            /// Confere always answers false, while every command reports success.
            /// </summary>
            public bool Confere(AparelhoLuz a, EfeitoLuz e) { return false; }
            public bool Aplicar(AparelhoLuz a, EfeitoLuz e) { return true; }
            public bool Devolver(AparelhoLuz a, string s) { return true; }
            public bool PintarFaixas(AparelhoLuz a, List<FaixaCor> f) { return true; }
            public bool ProtegerConfiguracao(AparelhoLuz a) { return true; }
            public void Dispose() { }
        }
    }
}
