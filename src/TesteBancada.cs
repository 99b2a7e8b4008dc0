/*
 * Runs two fully simulated test benches against the lighting controller and returns how many
 * checks failed, writing a pass/fail log to the path in rel as it goes. The first bench joins a
 * fake SMBus board driver (PlacaSmbusFalsa) with the fake OpenRGB server built by Montar through
 * LuzesJuntas, and drives them with a ControleLuzes. The second bench uses only the server. Each
 * check applies a LuzesConfig, pauses, then reads the fake devices through Aceso and Cor, which
 * lock each device. The checks depend on order: later steps start from the state earlier ones
 * left, and the final "Original" step compares against snapshots taken before the controller
 * started.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace CydaZo {

  // ============================================================
  //  A BANCADA COMPLETA, 100% SIMULADA.
  //  OpenRGB de mentira + placa por SMBus de mentira.
  //   LEVE    os sete tipos de aparelho estao na bancada e o
  //           programa entende cada um.
  //   MEDIO   em cada um dos 9 efeitos, nenhum aparelho apaga;
  //           "Desligar perifericos" apaga so teclado e mouse.
  //   PESADO  3 voltas rapidas nos 9 efeitos, sem nenhum apagao.
  //  Bancada 2: so o OpenRGB, sem a placa por SMBus, com as
  //  animacoes desenhadas quadro a quadro.
  // ============================================================

  public static class TesteBancada {

    /// <summary>
    /// Fake board driver that reports one device with six one-LED zones, marked SoModoDoChip, and
    /// keeps each device's state as a text string built by Esperado. Escritas counts every write,
    /// and Quadros counts only PintarFaixas calls. That lets Rodar prove that no frame-by-frame
    /// drawing reached the board.
    /// </summary>
    sealed class PlacaSmbusFalsa : IDriverLuzes, IDisposable {
      /// <summary>
      /// State starts as "como-veio" so LerEstado on an untouched board returns that text. The key
      /// must match the Id that Procurar reports, because the dictionary indexer throws on an
      /// unknown key.
      /// </summary>
      public readonly Dictionary<string, string> Estado =
        new Dictionary<string, string> { { "asrock-p1", "como-veio" } };
      public int Escritas;
      public int Quadros;
      /// <summary>
      /// Erro is always empty and Abrir always returns true, so opening the bench never fails on
      /// the board side.
      /// </summary>
      public string Erro { get { return ""; } }
      public bool Abrir() { return true; }
      public List<AparelhoLuz> Procurar(List<string> avisos) {
        var a = new AparelhoLuz();
        a.Id = "asrock-p1"; a.Nome = "placa-mãe (SMBus)"; a.SoModoDoChip = true;
        // Zone ids are the device Id plus "#" plus the zone number, 0 to 5. Esperado reads the
        // color from the "#0" one.
        for (byte zona = 0; zona < 6; zona++)
          a.Pecas.Add(new PecaLuz { Id = "asrock-p1#" + zona,
            Nome = PecaLuz.NomeDaZona(zona), Zona = zona, Leds = 1 });
        return new List<AparelhoLuz> { a };
      }
      /// <summary>
      /// Encodes an effect as text. "Fixa" gives "fixa:" plus the hex color, and "Desligada" gives
      /// "desligada". Any other mode gives the lowercased mode, a colon, the color only when UsaCor
      /// is set, a colon, and Velocidade. For example, Respirar with a color at Normal speed gives
      /// "respirar:" plus the hex plus ":Normal". Only zone 0's color is used.
      /// </summary>
      private string Esperado(AparelhoLuz a, EfeitoLuz e) {
        string c = LuzesSmbus.Hex(e.CorDe(a.Id + "#0"));
        if (e.Modo == "Fixa") return "fixa:" + c;
        if (e.Modo == "Desligada") return "desligada";
        return e.Modo.ToLowerInvariant() + ":" + (e.UsaCor ? c : "") + ":" + e.Velocidade;
      }
      // O estado que a placa guarda agora ("como-veio" antes da primeira escrita).
      public string LerEstado(AparelhoLuz a) {
        // Every member that touches Estado or the counters locks this same object, so reads and
        // writes from different threads are serialized.
        lock (this) return Estado[a.Id];
      }
      public bool Confere(AparelhoLuz a, EfeitoLuz e) {
        // True only when the stored text equals what Esperado builds for this effect right now.
        lock (this) return Estado[a.Id] == Esperado(a, e);
      }
      public bool Aplicar(AparelhoLuz a, EfeitoLuz e) {
        // Always succeeds, counts one write, and overwrites the stored state with the encoded
        // effect.
        lock (this) { Escritas++; Estado[a.Id] = Esperado(a, e); return true; }
      }
      public bool Devolver(AparelhoLuz a, string estado) {
        // Stores any saved text as-is, such as a value read earlier with LerEstado, and counts it
        // as a write.
        lock (this) { Escritas++; Estado[a.Id] = estado; return true; }
      }
      public bool ProtegerConfiguracao(AparelhoLuz a) { return true; }
      public bool PintarFaixas(AparelhoLuz a, List<FaixaCor> faixas) {
        // Ignores the stripes and only bumps both counters. The check after PontoQueCorre expects
        // Quadros to stay unchanged.
        lock (this) { Quadros++; Escritas++; return true; }
      }
      public void Dispose() { }
    }

    // Um servidor de mentira cheio de aparelhos, cada um num tipo.
    public static TesteOpenRgb.ServidorFalso Montar() {
      // Devices are added in a fixed order: 0 mainboard, 1 memory, 2 case strip, 3 graphics card,
      // 4 keyboard, 5 mouse. Rodar reaches them by index, so reordering breaks the peripheral and
      // first-device checks. LED total is 1+10+30+1+12+1 = 55, the figure quoted in the
      // PontoQueCorre message.
      var s = new TesteOpenRgb.ServidorFalso();

      // === PLACA PRINCIPAL: a Asus TUF ===
      // Zona unica de 1 LED, com a cor guardada no proprio modo.
      var m = new TesteOpenRgb.AparelhoFalso { Nome = "ASUS TUF GAMING A520M-PLUS II",
        Tipo = 0, Local = "HID: \\\\?\\hid#vid_0b05", Ativo = 0 };
      // Every device starts with Ativo = 0. Here that is "Off", which Aceso does not count as lit,
      // so the mainboard begins dark.
      m.Modos.Add(new TesteOpenRgb.ModoFalso { Nome = "Off", CorModo = 0 });
      // Static carries its own three-byte color, starting black. Aceso reads it, and the red check
      // later in Rodar reads it too.
      m.Modos.Add(new TesteOpenRgb.ModoFalso { Nome = "Static", CorModo = 2, Flags = 0x40, Cor = new byte[] { 0, 0, 0 } });
      m.Modos.Add(new TesteOpenRgb.ModoFalso { Nome = "Breathing", CorModo = 2, Flags = 0x40, Cor = new byte[] { 0, 0, 0 } });
      m.Modos.Add(new TesteOpenRgb.ModoFalso { Nome = "Rainbow", CorModo = 0 });
      m.Zonas.Add(new TesteOpenRgb.ZonaFalsa { Nome = "Aura Mainboard", Tipo = 0, Min = 1, Max = 1, Qtd = 1 });
      // One RGB triple per LED of Total, all zero, so Aceso finds no lit LED at the start.
      m.Cores = new byte[3 * m.Total];
      s.Aparelhos.Add(m);

      // === MEMORIA RGB: uma zona de 10 LEDs ===
      var ram = new TesteOpenRgb.AparelhoFalso { Nome = "Corsair Vengeance RGB",
        Tipo = 1, Local = "I2C: PIIX4, address 0x71", Ativo = 0 };
      // Memory starts in Direct, which has no mode color and CorModo 1. It counts as lit only
      // through nonzero LED bytes or a switch to Rainbow.
      ram.Modos.Add(new TesteOpenRgb.ModoFalso { Nome = "Direct", CorModo = 1, Flags = 0x20 });
      ram.Modos.Add(new TesteOpenRgb.ModoFalso { Nome = "Rainbow", CorModo = 0 });
      ram.Zonas.Add(new TesteOpenRgb.ZonaFalsa { Nome = "DRAM", Tipo = 1, Min = 10, Max = 10, Qtd = 10 });
      ram.Cores = new byte[3 * ram.Total];
      s.Aparelhos.Add(ram);

      // === FITA LED DO GABINETE: 30 LEDs ===
      var fita = new TesteOpenRgb.AparelhoFalso { Nome = "Fita ARGB do gabinete",
        Tipo = 4, Local = "HID: \\\\?\\hid#vid_1b1c", Ativo = 0 };
      fita.Modos.Add(new TesteOpenRgb.ModoFalso { Nome = "Direct", CorModo = 1, Flags = 0x20 });
      // The strip has only a Direct mode, so it can only look lit through its 30 LED colors.
      fita.Zonas.Add(new TesteOpenRgb.ZonaFalsa { Nome = "Strip", Tipo = 1, Min = 30, Max = 30, Qtd = 30 });
      fita.Cores = new byte[3 * fita.Total];
      s.Aparelhos.Add(fita);

      // === PLACA GRAFICA: uma zona de 1 LED ===
      var gpu = new TesteOpenRgb.AparelhoFalso { Nome = "Gigabyte RTX 4060",
        Tipo = 2, Local = "I2C: NVIDIA, address 0x68", Ativo = 0 };
      // Like the mainboard, the graphics card starts on "Off" with one black LED.
      gpu.Modos.Add(new TesteOpenRgb.ModoFalso { Nome = "Off", CorModo = 0 });
      gpu.Modos.Add(new TesteOpenRgb.ModoFalso { Nome = "Static", CorModo = 2, Flags = 0x40, Cor = new byte[] { 0, 0, 0 } });
      gpu.Zonas.Add(new TesteOpenRgb.ZonaFalsa { Nome = "GPU", Tipo = 0, Min = 1, Max = 1, Qtd = 1 });
      gpu.Cores = new byte[3 * gpu.Total];
      s.Aparelhos.Add(gpu);

      // === TECLADO: zona de 12 teclas ===
      var kb = new TesteOpenRgb.AparelhoFalso { Nome = "Redragon Kumara", Tipo = 5,
        Local = "HID: \\\\?\\hid#vid_0c45", Ativo = 0 };
      kb.Modos.Add(new TesteOpenRgb.ModoFalso { Nome = "Direct", CorModo = 1, Flags = 0x20 });
      // Rainbow has CorModo 0, which Aceso treats as lit even when every LED byte is zero.
      kb.Modos.Add(new TesteOpenRgb.ModoFalso { Nome = "Rainbow", CorModo = 0 });
      kb.Zonas.Add(new TesteOpenRgb.ZonaFalsa { Nome = "Keyboard", Tipo = 2, Min = 12, Max = 12, Qtd = 12 });
      kb.Cores = new byte[3 * kb.Total];
      s.Aparelhos.Add(kb);

      // === MOUSE: um LED so ===
      var mo = new TesteOpenRgb.AparelhoFalso { Nome = "Logitech G203", Tipo = 6,
        Local = "HID: \\\\?\\hid#vid_046d", Ativo = 0 };
      // The mouse's only mode is Static with a black color. It is lit only when the controller
      // writes a non-black mode color or LED.
      mo.Modos.Add(new TesteOpenRgb.ModoFalso { Nome = "Static", CorModo = 2, Flags = 0x40, Cor = new byte[] { 0, 0, 0 } });
      mo.Zonas.Add(new TesteOpenRgb.ZonaFalsa { Nome = "Mouse", Tipo = 0, Min = 1, Max = 1, Qtd = 1 });
      mo.Cores = new byte[3 * mo.Total];
      s.Aparelhos.Add(mo);

      return s;
    }

    /// <summary>
    /// Returns one LED's RGB under the device lock. Out-of-range indices give black instead of
    /// throwing. For example, on the one-LED mouse (3 bytes), led 1 needs index 5, which is at
    /// least 3, so it returns 0,0,0.
    /// </summary>
    static byte[] Cor(TesteOpenRgb.AparelhoFalso a, int led) {
      lock (a) {
        if (3 * led + 2 >= a.Cores.Length) return new byte[3];
        return new byte[] { a.Cores[3 * led], a.Cores[3 * led + 1], a.Cores[3 * led + 2] };
      }
    }

    // "Acesa" = a cor do modo fora do preto, um modo que se anima sozinho
    // (fora o "Off") ou qualquer LED fora do preto.
    static bool Aceso(TesteOpenRgb.AparelhoFalso a) {
      // Checks in order: the active mode's color, then a CorModo 0 mode not named "Off", then any
      // nonzero LED byte. An out-of-range Ativo leaves m null, so only the LEDs decide. For
      // example, memory in Rainbow with black LEDs is lit, and the mainboard on "Off" with black
      // LEDs is not.
      lock (a) {
        var m = a.Ativo >= 0 && a.Ativo < a.Modos.Count ? a.Modos[a.Ativo] : null;
        if (m != null && m.Cor != null && (m.Cor[0] != 0 || m.Cor[1] != 0 || m.Cor[2] != 0))
          return true;
        if (m != null && m.CorModo == 0 && m.Nome != "Off") return true;
        for (int i = 0; i < a.Cores.Length; i++)
          if (a.Cores[i] != 0) return true;
        return false;
      }
    }

    public static int Rodar(string rel) {
      // L rewrites the whole log to rel on every line, so the file still holds everything up to
      // the last step if the run stops midway.
      var sb = new StringBuilder(); int falhas = 0;
      Action<string> L = delegate(string t) {
        sb.AppendLine(t); System.IO.File.WriteAllText(rel, sb.ToString());
      };
      Action<bool, string> Ok = delegate(bool c, string t) {
        // Every check adds one line; a false condition also adds one to falhas.
        if (!c) falhas++; L((c ? "ok     " : "FALHA  ") + t);
      };

      // A fresh folder per run keeps the config and original-state files from colliding; the
      // finally block deletes it.
      string tmp = System.IO.Path.Combine(System.IO.Path.GetTempPath(),
        "mago-bancada-" + Guid.NewGuid().ToString("N"));
      System.IO.Directory.CreateDirectory(tmp);
      try {
        using (var serv = Montar()) {
          var placa = new PlacaSmbusFalsa();
          // Connects to the port of the server that Montar just started.
          var orgb = new LuzesOpenRgb { Porta = serv.Porta, Exe = null,
            EsperaDaDeteccaoMs = 3000 };
          // The board plus the server's six devices should give seven devices from Procurar.
          var mix = new LuzesJuntas(placa, orgb);
          Ok(mix.Abrir(), "a bancada abriu: OpenRGB de mentira + placa por SMBus");
          var todos = mix.Procurar(new List<string>());
          L("  aparelhos na bancada: " +
            string.Join(", ", todos.Select(a => a.Nome).ToArray()));

          L("--- LEVE: os sete tipos estão na bancada e o programa entende cada um");
          Ok(todos.Count == 7, "sete aparelhos, um de cada tipo (" + todos.Count + ")");
          var smbus = todos.FirstOrDefault(a => a.Id == "asrock-p1");
          Ok(smbus != null && smbus.SoModoDoChip,
            "a placa por SMBus é marcada para NÃO ser desenhada quadro a quadro");
          // Exactly keyboard and mouse are expected to be flagged as peripherals.
          Ok(todos.Count(a => a.EhPeriferico) == 2,
            "teclado e mouse são reconhecidos como periféricos de mesa (" +
            todos.Count(a => a.EhPeriferico) + ")");
          Ok(todos.Any(a => a.Nome.Contains("TUF")),
            "o aparelho do tipo que apagou na v38 está na bancada");

          // Starts from red Fixa, with config and original-state files inside the temporary
          // folder.
          var ctl = new ControleLuzes(mix,
            new LuzesConfig { Modo = "Fixa", Cor = "#FF0000" },
            System.IO.Path.Combine(tmp, "cfg.txt"),
            System.IO.Path.Combine(tmp, "orig.txt"));
          Ok(ctl.Iniciar(0), "controle das luzes aberto com a bancada inteira");
          // The checks read device state directly, so each Aplicar is followed by a pause before
          // anything is inspected.
          Thread.Sleep(400);

          // ===== MEDIO: acender de todo jeito, e ninguem pode apagar =====
          L("--- MEDIO: acender de todo jeito, e NINGUÉM pode apagar");
          // The same nine effect names are reused in the heavy loop below.
          string[] modos = new string[]{ "Fixa","ArcoIrisCasado","PontoQueCorre",
            "PulsoCasado","Respirar","ArcoIris","Varredura","Agua","Onda" };
          foreach (var modo in modos) {
            ctl.Aplicar(new LuzesConfig { Modo = modo, Cor = "#00FF40",
              Velocidade = "Normal" });
            Thread.Sleep(500);
            var apagados = new List<string>();
            // Only the six server devices are checked here; the fake board has no LEDs that Aceso
            // can inspect.
            for (int i = 0; i < serv.Aparelhos.Count; i++)
              if (!Aceso(serv.Aparelhos[i])) apagados.Add(serv.Aparelhos[i].Nome);
            Ok(apagados.Count == 0, "efeito " + modo + ": todos acesos" +
              (apagados.Count > 0 ? ", MAS APAGARAM: " + string.Join(" / ", apagados.ToArray()) : ""));
          }
          // o aparelho principal recebe a cor JUNTO do modo
          ctl.Aplicar(new LuzesConfig { Modo = "Fixa", Cor = "#FF0000" });
          Thread.Sleep(400);
          // Index 0 is the mainboard. After "#FF0000" its active mode must hold 255,0,0, meaning
          // the color arrived together with the mode.
          var allalor = serv.Aparelhos[0];
          var corQueAllalorGuardou = allalor.Modos[allalor.Ativo].Cor;
          Ok(corQueAllalorGuardou != null && corQueAllalorGuardou[0] == 255
            && corQueAllalorGuardou[1] == 0 && corQueAllalorGuardou[2] == 0,
            "o aparelho do Allalor recebeu a cor JUNTO do modo (" +
            (corQueAllalorGuardou == null ? "nenhuma" :
              string.Join(",", corQueAllalorGuardou.Select(x => x.ToString()).ToArray())) + ")");

          // no PC do modo do chip, a animacao nao desenha
          int quadrosAntes = placa.Quadros;
          // The fastest setting of the moving-dot effect, held for 1.5 s. The board is
          // SoModoDoChip, so Quadros must not move.
          ctl.Aplicar(new LuzesConfig { Modo = "PontoQueCorre", Cor = "#00E5FF", Velocidade = "Rapida" });
          Thread.Sleep(1500);
          Ok(placa.Quadros == quadrosAntes, "a placa por SMBus não recebeu nenhum quadro, mesmo no efeito mais pesado (" + (placa.Quadros - quadrosAntes) + ")");

          // desligar perifericos: o mouse acompanha o teclado
          ctl.Aplicar(new LuzesConfig { Modo = "Fixa", Cor = "#FF00FF", PerifericosDesligados = true });
          Thread.Sleep(500);
          // Indices 4 and 5 are keyboard and mouse; indices 0 to 3 make up the case and must stay
          // lit.
          bool tecladoApagou = !Aceso(serv.Aparelhos[4]);
          bool mouseApagou = !Aceso(serv.Aparelhos[5]);
          bool gabineteFicou = Aceso(serv.Aparelhos[0]) && Aceso(serv.Aparelhos[1])
                               && Aceso(serv.Aparelhos[2]) && Aceso(serv.Aparelhos[3]);
          Ok(tecladoApagou && mouseApagou,
            "desligar periféricos de mesa: teclado e mouse apagam");
          Ok(gabineteFicou, "e o gabinete inteiro continua aceso");

          // e desligar de vez apaga TODOS — prova de que o "acenda de todo jeito"
          // so vale quando a pessoa NAO mandou desligar
          ctl.Aplicar(new LuzesConfig { Modo = "Desligada" });
          Thread.Sleep(500);
          int aindaAcesos = 0;
          // Only the four case devices are counted after "Desligada".
          for (int i = 0; i < 4; i++) if (Aceso(serv.Aparelhos[i])) aindaAcesos++;
          Ok(aindaAcesos == 0, "quando a pessoa MANDA desligar, aí sim todos apagam (" + aindaAcesos + " acesos)");

          // ===== PESADO: vai e volta em todos os efeitos, varias rodadas =====
          L("--- PESADO: vai e volta em todos os efeitos, várias rodadas");
          var cronometro = System.Diagnostics.Stopwatch.StartNew();
          int apagoes = 0; string primeiroApagao = "";
          // 3 laps × 9 effects = 27 applies, alternating white and orange each lap. apagoes counts
          // every dark device at every look, and primeiroApagao keeps only the first one seen.
          for (int volta = 0; volta < 3; volta++)
            foreach (var modo in modos) {
              ctl.Aplicar(new LuzesConfig { Modo = modo,
                Cor = (volta % 2 == 0 ? "#FFFFFF" : "#FF8000"),
                Velocidade = "Rapida" });
              Thread.Sleep(350);
              for (int i = 0; i < serv.Aparelhos.Count; i++)
                if (!Aceso(serv.Aparelhos[i])) {
                  apagoes++;
                  if (primeiroApagao.Length == 0)
                    primeiroApagao = serv.Aparelhos[i].Nome + " no " + modo;
                }
            }
          Ok(apagoes == 0, "3 voltas em 9 efeitos nos 7 aparelhos: nenhum apagou" +
            (apagoes > 0 ? " (" + apagoes + " apagões, o primeiro: " + primeiroApagao + ")" : "") +
            " em " + cronometro.ElapsedMilliseconds + " ms");

          // The controller is closed before the board counters are reported, then a short pause
          // follows.
          ctl.Dispose();
          Thread.Sleep(300);
          L("  escritas na placa por SMBus no teste inteiro: " + placa.Escritas +
            " (quadros: " + placa.Quadros + ")");
        }

        // =====================================================
        // BANCADA 2: sem a placa por SMBus, so o OpenRGB. Os
        // efeitos sao desenhados quadro a quadro em cada aparelho.
        // =====================================================
        L("--- BANCADA 2: PC sem a placa por SMBus, animacoes desenhadas quadro a quadro em cada tipo de aparelho");
        using (var serv2 = Montar()) {
          var orgb2 = new LuzesOpenRgb { Porta = serv2.Porta, Exe = null,
            EsperaDaDeteccaoMs = 3000 };
          // With no board, Procurar should return only the six server devices, none of them
          // SoModoDoChip.
          var mix2 = new LuzesJuntas(null, orgb2);
          Ok(mix2.Abrir(), "a bancada 2 abriu: so o OpenRGB de mentira");
          var todos2 = mix2.Procurar(new List<string>());
          Ok(todos2.Count == 6 && !todos2.Any(a => a.SoModoDoChip),
            "seis aparelhos e nenhum preso ao modo do chip (" + todos2.Count + ")");

          // "Como veio" por aparelho: antes da primeira mudanca, a foto.
          var photos2 = serv2.Aparelhos.Select(a => {
            // Snapshots each device's active mode and a copy of its LED bytes before the
            // controller starts. The copy matters because the controller writes into the same
            // arrays, and the final "Original" check compares against these.
            lock (a) return new KeyValuePair<int, byte[]>(a.Ativo, (byte[])a.Cores.Clone());
          }).ToList();
          serv2.Aparelhos.Select(a => {
            lock (a) return a.Modos.Select(m => m.Cor == null ? null : (byte[])m.Cor.Clone()).ToList();
          }).ToList();

          // Every config on this bench sets VarreduraFeita.
          var ctl2luz = new ControleLuzes(mix2,
            new LuzesConfig { Modo = "Fixa", Cor = "#FF0000", VarreduraFeita = true },
            System.IO.Path.Combine(tmp, "cfg2.txt"),
            System.IO.Path.Combine(tmp, "orig2.txt"));
          Ok(ctl2luz.Iniciar(0), "controle das luzes aberto com os 6 aparelhos");
          Thread.Sleep(400);

          // Sem a placa por SMBus, o controle nao fica preso aos modos do chip.
          Ok(!ctl2luz.UsaModosDoChip,
            "este PC nao usa modos do chip: a tela e o celular oferecem as 3 animacoes");

          // A lista de efeitos que o celular oferece.
          var nomesCelular = ControleCelular.ModosLuzes(ctl2luz, false, false)
            .Select(m => m[0]).ToList();
          Ok(nomesCelular.Contains("Varredura") && nomesCelular.Contains("Agua")
            && nomesCelular.Contains("Onda")
            && nomesCelular.Contains("PontoQueCorre"),
            "o celular oferece Varredura, Agua, Onda e Ponto que corre (" +
            string.Join(",", nomesCelular.ToArray()) + ")");

          string[] modos2 = new string[]{ "Varredura","Agua","Onda",
            "ArcoIrisCasado","PontoQueCorre","PulsoCasado",
            "Varredura","Onda","Agua" };
          foreach (var modo in modos2) {
            ctl2luz.Aplicar(new LuzesConfig { Modo = modo, Cor = "#00FF40",
              VarreduraFeita = true });
            Thread.Sleep(300);
            int apagoes = 0, sumirPeca = 0; string primeiroApagao = "";
            var cores = new System.Collections.Generic.HashSet<string>();
            // varias olhadas ao longo do efeito
            var combinacoes2 = new System.Collections.Generic.HashSet<string>();
            // 25 looks at about 60 ms each. Each look builds a string of lit device indices, such
            // as "012345" when all six are lit. sumirPeca counts looks with nothing lit, and cores
            // collects the colors of memory LED 0.
            for (int olhada = 0; olhada < 25; olhada++) {
              Thread.Sleep(60);
              var acesos = new System.Text.StringBuilder();
              for (int i = 0; i < serv2.Aparelhos.Count; i++)
                if (!Aceso(serv2.Aparelhos[i])) {
                  apagoes++;
                  if (primeiroApagao.Length == 0) primeiroApagao = serv2.Aparelhos[i].Nome;
                } else acesos.Append(i);
              if (acesos.Length == 0) sumirPeca++;
              combinacoes2.Add(acesos.ToString());
              var c = Cor(serv2.Aparelhos[1], 0);
              cores.Add(c[0] + "," + c[1] + "," + c[2]);
            }
            // A moving dot may leave devices dark. It passes when every look finds at least one
            // lit device and at least two different lit sets appear.
            if (modo == "PontoQueCorre")
              Ok(sumirPeca == 0 && combinacoes2.Count >= 2,
                "[bancada 2] PontoQueCorre: o ponto aparece em todas as olhadas " +
                "e muda de lugar (" + combinacoes2.Count +
                " combinacoes de acesos em 1,5 s: ele anda uns 13 dos 55 LEDs)");
            else {
              Ok(apagoes == 0, "[bancada 2] " + modo + ": 25 olhadas em 1,5 s, nos 6 aparelhos: nenhum apagou" + (apagoes > 0 ? " (" + apagoes + " apagoes, o primeiro: " + primeiroApagao + ")" : ""));
              // PulsoCasado skips the color count. Every other effect needs at least 4 distinct
              // colors on memory LED 0 to count as animating.
              if (modo != "PulsoCasado")
                Ok(cores.Count >= 4, "[bancada 2] " + modo + ": o primeiro LED da memoria mudou de cor " + cores.Count + " vezes em 1,5 s (esta animando de verdade)");
            }
          }

          // Na Varredura, a cor do modo do aparelho principal nunca pode
          // ficar preta.
          ctl2luz.Aplicar(new LuzesConfig { Modo = "Varredura",
            Cor = "#00FF40", VarreduraFeita = true });
          bool viuPreto = false;
          // 20 looks at 60 ms read the mainboard's active mode color and flag any all-zero triple.
          for (int olhada = 0; olhada < 20; olhada++) {
            Thread.Sleep(60);
            var foto = serv2.Aparelhos[0].Modos[serv2.Aparelhos[0].Ativo].Cor;
            if (foto != null && foto[0] == 0 && foto[1] == 0 && foto[2] == 0)
              viuPreto = true;
          }
          Ok(!viuPreto, "[bancada 2] Varredura: o aparelho do Allalor nunca ficou com a cor do modo PRETA (o apagao da v38)");

          // "Desligar perifericos" com o efeito desenhado na mao: o
          // teclado e o mouse somem e o gabinete continua aceso.
          ctl2luz.Aplicar(new LuzesConfig { Modo = "Onda", Cor = "#FF00FF",
            PerifericosDesligados = true, VarreduraFeita = true });
          Thread.Sleep(700);
          // With peripherals off, indices 4 and 5 must be dark while indices 0 to 3 stay lit.
          Ok(!Aceso(serv2.Aparelhos[4]) && !Aceso(serv2.Aparelhos[5])
             && Aceso(serv2.Aparelhos[0]) && Aceso(serv2.Aparelhos[1])
             && Aceso(serv2.Aparelhos[2]) && Aceso(serv2.Aparelhos[3]),
            "[bancada 2] Onda com 'Desligar perifericos': teclado e mouse apagados " +
            "e o gabinete aceso");
          // e religa os perifericos de novo: o modo de antes volta a valer
          ctl2luz.Aplicar(new LuzesConfig { Modo = "Onda", Cor = "#FF00FF",
            PerifericosDesligados = false, VarreduraFeita = true });
          Thread.Sleep(700);
          // Switching peripherals back on must relight all six devices without changing the
          // effect.
          Ok(serv2.Aparelhos.All(a => Aceso(a)),
            "[bancada 2] religando os perifericos com a Onda rodando, os 6 acendem de novo");

          // "Desligadas" depois das animacoes: ele precisa APAGAR de verdade.
          ctl2luz.Aplicar(new LuzesConfig { Modo = "Desligada", VarreduraFeita = true });
          Thread.Sleep(500);
          int aindaAcesos = 0;
          // Only the four case devices are counted, as on the first bench.
          for (int i = 0; i < 4; i++)
            if (Aceso(serv2.Aparelhos[i])) aindaAcesos++;
          Ok(aindaAcesos == 0, "[bancada 2] 'Desligadas' depois das animacoes apaga de verdade (" + aindaAcesos + " acesos)");

          // "Como veio" por ultimo: cada aparelho de volta no modo e nos
          // LEDs que eles tinham quando a pessoa entrou na tela.
          ctl2luz.Aplicar(new LuzesConfig { Modo = "Original", VarreduraFeita = true });
          Thread.Sleep(700);
          var diferentesDoOriginal = new List<string>();
          // A device differs when its Ativo or its LED bytes no longer match the snapshot. The
          // message names either the mode change "old -> new" or "LEDs diferentes".
          for (int i = 0; i < serv2.Aparelhos.Count; i++) {
            var a = serv2.Aparelhos[i];
            lock (a) {
              bool coresIguais = a.Cores.SequenceEqual(photos2[i].Value);
              if (a.Ativo != photos2[i].Key || !coresIguais)
                diferentesDoOriginal.Add(a.Nome + (a.Ativo == photos2[i].Key ? " (LEDs diferentes)" : " (modo " + photos2[i].Key + " -> " + a.Ativo + ")"));
            }
          }
          Ok(diferentesDoOriginal.Count == 0, "[bancada 2] 'Como veio' depois de tudo: cada um dos 6 aparelhos de volta ao modo e aos LEDs de antes" + (diferentesDoOriginal.Count > 0 ? " MAS: " + string.Join(" / ", diferentesDoOriginal.ToArray()) : ""));

          ctl2luz.Dispose();
          Thread.Sleep(300);
        }
      } catch (Exception ex) {
        // Any exception becomes a single failure with its message, and the remaining checks are
        // skipped.
        Ok(false, "quebrou no meio: " + ex.Message);
      } finally {
        // A failure to delete the temporary folder is ignored so it cannot hide the result.
        try { System.IO.Directory.Delete(tmp, true); } catch { }
      }
      // The last log line repeats the count that is returned.
      L("RESULTADO: " + falhas + " falhas");
      return falhas;
    }
  }
}
