/*
 * Runs a dry test of the gaming check-up engine and writes the results to a report file, returning
 * 1 if any check failed and 0 otherwise. The light tier tests small helpers: the speed read from a
 * memory module code, graphics adapter classification, BIOS steps and module names. The medium
 * tier builds fake machines and compares what the engine's diagnosis and limit verdict return
 * against expected values. The heavy tier reads the real machine, asks the display for the rate it
 * already has, and times five collections in a row. Every check goes through one closure that
 * counts checks and failures into a shared StringBuilder.
 */
using System;
using System.IO;
using System.Text;
using System.Linq;
using System.Diagnostics;
using System.Collections.Generic;

namespace CydaZo
{
    // Teste seco do check-up do PC (CheckupJogos.cs).
    // Le os dados DO PC (telas, placas, memoria) e aplica as REGRAS em cima de
    // entradas de mentira. Assim o motor e as telas sao checados de uma vez so.
    // Falhou em algum ponto = sai com erro (1) e o teste barra.
    public static class TesteCheckup
    {
        /// <summary>
        /// relatorio is the path of the report file, which is overwritten. The report is written
        /// after the catch, so it is produced even when a check throws. An error in the file write
        /// itself is not caught here.
        /// </summary>
        public static int Rodar(string relatorio)
        {
            StringBuilder sb = new StringBuilder();
            int falhas = 0;
            int total = 0;
            // Captures total, falhas and sb. Each call adds exactly one report line. Both prefixes
            // are seven characters wide, so the descriptions line up in the file.
            Action<bool, string> OK = delegate(bool c, string t)
            {
                total++;
                sb.AppendLine((c ? "ok     " : "FALHA  ") + t);
                if (!c) falhas++;
            };
            // Joins the Tipo of each finding, in the order the engine returns them. The tests
            // therefore check both which findings appear and their order. An empty string means
            // nothing was found.
            Func<CheckupJogos.Entrada, string> Cods = delegate(CheckupJogos.Entrada e)
            {
                return string.Join(",", CheckupJogos.Diagnosticar(e).Select(a => a.Tipo).ToArray());
            };

            // Only the checks are inside the try. An exception stops all remaining checks, but it
            // is logged as one failure, so the exit code is still 1.
            try
            {
                // ---------------- o leve: velocidade pelo codigo do pente ----------------
                sb.AppendLine("--- LEVE: velocidade da memória pelo código do pente");
                // Expected speed for each module code. A value of 0 means no speed should be read
                // from that code, and this includes the blank code. A duplicate key would make the
                // collection initializer throw, and that would be reported as the exception
                // failure.
                var codigos = new Dictionary<string, int>
                {
                    { "CMG32GX4M2E3200C16", 3200 },   // Corsair Vengeance LPX
                    { "HX424C15FB2/8", 2400 },        // Kingston Fury
                    { "AX4U300038G16", 3000 },        // ADATA XPG GAMMIX
                    { "F4-3600C18D-16GTZN", 3600 },   // G.Skill Trident Z Neo
                    { "TF10D416G3200HC16F01", 3200 }, // T-Force Delta
                    { "BL8G32C16U4B.M8FE1", 3200 },   // Crucial Ballistix
                    { "KF436C18BBK2/16", 3600 },      // Kingston Fury Beast
                    { "CMK16GX4M2B3000C15", 3000 },   // Corsair Vengeance
                    { "M378A1K43CB2-CTD", 0 },        // Samsung (sem numero no nome)
                    { "", 0 }                         // em branco
                };
                // Any mismatch is listed as "code=actual". VelocidadeDoCodigo is called a second
                // time only to show the wrong value.
                List<string> erradas = codigos.Where(kv => CheckupJogos.VelocidadeDoCodigo(kv.Key) != kv.Value).Select(kv => kv.Key + "=" + CheckupJogos.VelocidadeDoCodigo(kv.Key)).ToList();
                // The entries that failed are added after a colon only when there are any.
                OK(erradas.Count == 0, "10 códigos de pente (Corsair, Kingston, XPG, G.Skill, Team, Crucial, Samsung)" + (erradas.Count > 0 ? ": " + string.Join(", ", erradas.ToArray()) : ""));

                // Covers both directions: an integrated-style name must count as integrated and
                // not as dedicated, and a dedicated name must not count as integrated. Because the
                // sub-cases are chained with &&, the report shows only that some sub-case failed,
                // not which one.
                OK(CheckupJogos.Dedicada("NVIDIA GeForce GTX 1660 SUPER") && CheckupJogos.Dedicada("AMD Radeon RX 6600") && CheckupJogos.Dedicada("Intel(R) Arc(TM) A750 Graphics") && !CheckupJogos.Dedicada("AMD Radeon(TM) Graphics") && CheckupJogos.Integrada("AMD Radeon(TM) Graphics") && CheckupJogos.Integrada("Intel(R) UHD Graphics 630") && !CheckupJogos.Integrada("NVIDIA GeForce RTX 4060 Ti"), "sabe o que é placa de vídeo e o que é o vídeo do processador (NVIDIA, Radeon RX, Arc x Intel UHD, Radeon Graphics)");
                // The requested speed must appear inside each vendor-specific step text. An
                // unknown board vendor must fall back to a generic line with the speed plus the
                // Auto option.
                OK(CheckupJogos.PassosParaBaixar("ASRock", 2400).Contains("DRAM Frequency para 2400")
                    && CheckupJogos.PassosParaBaixar("ASUSTeK COMPUTER INC.", 3200).Contains("Memory Frequency para 3200")
                    && CheckupJogos.PassosParaBaixar("Micro-Star International Co., Ltd.", 2400).Contains("OC")
                    && CheckupJogos.PassosParaBaixar("Gigabyte Technology Co., Ltd.", 2400).Contains("System Memory Multiplier")
                    && CheckupJogos.PassosParaBaixar("Desconhecida", 2666).Contains("2666 ou em Auto"),
                    "passo a passo para BAIXAR a memória, por marca de placa");
                // The vendor is put before the code only when it is known. Both "Unknown" and a
                // missing Fabricante give just the code.
                OK((CheckupJogos.NomeDoPente(new CheckupJogos.Memoria { Fabricante = "Kingston", Codigo = "HX424C15FB2/8" }) == "Kingston HX424C15FB2/8")
                    && (CheckupJogos.NomeDoPente(new CheckupJogos.Memoria { Fabricante = "Unknown", Codigo = "ABC" }) == "ABC")
                    && (CheckupJogos.NomeDoPente(new CheckupJogos.Memoria { Codigo = "ABC" }) == "ABC"),
                    "nome do pente com a marca (e sem a marca quando o Windows não sabe)");

                // ---------------- o medio: as regras com PCs de mentira ----------------
                sb.AppendLine("--- MEDIO: as regras com PCs de mentira");
                // Every fake screen has the same device name and 1920x1080 resolution. Only the
                // adapter, the current and maximum Hz, and the primary flag change between cases.
                Func<string, int, int, bool, CheckupJogos.Tela> tela = delegate(string ad, int agora, int max, bool prin)
                {
                    return new CheckupJogos.Tela { Dispositivo = "\\\\.\\DISPLAY1", Adaptador = ad, Largura = 1920, Altura = 1080, HzAgora = agora, HzMax = max, Principal = prin };
                };

                // o PC do cliente
                CheckupJogos.Entrada pcDoCliente = new CheckupJogos.Entrada
                {
                    Telas = { tela("NVIDIA GeForce GTX 1660 SUPER", 100, 100, true) },
                    PlacasDeVideo = { "NVIDIA GeForce GTX 1660 SUPER" },
                    Memorias = { new CheckupJogos.Memoria { Codigo = "HX424C15FB2/8", Nominal = 2400, Agora = 2400 }, new CheckupJogos.Memoria { Codigo = "AX4U300038G16", Nominal = 2400, Agora = 2400 } }
                };
                // One module's code implies 3000, but both modules run at 2400 with a nominal
                // speed of 2400, and the screen is at its maximum rate. The expected result is no
                // findings, because mixed modules run at the slower speed.
                OK(Cods(pcDoCliente) == "", "o PC do senhor (100 Hz no máximo, cabo na GTX, Kingston 2400 + XPG 3000 a 2400): nada a arrumar (pentes misturados andam no mais lento)");

                // PC todo errado: cabo na placa-mae, 60 Hz, XMP desligado
                CheckupJogos.Entrada quebrado = new CheckupJogos.Entrada
                {
                    Telas = { tela("AMD Radeon(TM) Graphics", 60, 144, true) },
                    PlacasDeVideo = { "AMD Radeon(TM) Graphics", "NVIDIA GeForce RTX 4060 Ti" },
                    Memorias = { new CheckupJogos.Memoria { Codigo = "CMG32GX4M2E3200C16", Nominal = 2133, Agora = 2133 }, new CheckupJogos.Memoria { Codigo = "CMG32GX4M2E3200C16", Nominal = 2133, Agora = 2133 } },
                    MarcaDaPlaca = "ASUSTeK COMPUTER INC."
                };
                // This machine breaks three rules at once: the screen is on the integrated adapter
                // while a dedicated one exists, it runs at 60 of 144 Hz, and the modules run at
                // 2133 while their code implies 3200.
                List<CheckupJogos.Achado> achs = CheckupJogos.Diagnosticar(quebrado);
                // Besides the three codes, the expected string fixes their order: cable, then Hz,
                // then memory.
                OK(Cods(quebrado) == "cabo,hz,memoria", "PC com tudo errado: acha o cabo, os Hz e a memória (" + Cods(quebrado) + ")");
                // Reads the findings by position, which assumes the order checked just above. If
                // fewer than three findings come back, achs[2] throws, and the rest of the run
                // ends as the exception failure. The memory detail must use the BIOS wording for
                // this board vendor.
                OK(achs[0].Detalhe.Contains("RTX 4060 Ti") && achs[1].Titulo == "O monitor está a 60 Hz, mas aguenta 144 Hz" && achs[1].Botao == "Usar 144 Hz" && achs[2].Titulo == "A memória está a 2133 MHz, mas aguenta 3200 MHz" && achs[2].Detalhe.Contains("Ai Overclock Tuner"),
                    "textos certos, com a placa dele, o botão de 144 Hz e o passo a passo da BIOS da ASUS");

                // Notebook = true must stop the cable finding even though the screen is on the
                // integrated adapter and a dedicated adapter is listed.
                OK(Cods(new CheckupJogos.Entrada { Notebook = true, Telas = { tela("Intel(R) UHD Graphics", 144, 144, true) }, PlacasDeVideo = { "Intel(R) UHD Graphics", "NVIDIA GeForce RTX 3050 Laptop GPU" } }) == "",
                    "notebook com a tela no vídeo do processador: NÃO acusa (é assim de fábrica)");
                // This only requires that there is no cable finding. Other codes would not fail
                // it, although both screens are already at their maximum rate.
                OK(Cods(new CheckupJogos.Entrada { Telas = { tela("Intel(R) UHD Graphics 630", 60, 60, true), tela("NVIDIA GeForce RTX 3060", 165, 165, false) }, PlacasDeVideo = { "Intel(R) UHD Graphics 630", "NVIDIA GeForce RTX 3060" } }).Contains("cabo") == false,
                    "dois monitores, um deles na placa de vídeo: não acusa o cabo");
                // With the integrated adapter as the only one, having the screen on it is correct.
                OK(Cods(new CheckupJogos.Entrada { Telas = { tela("Intel(R) UHD Graphics 630", 60, 60, true) }, PlacasDeVideo = { "Intel(R) UHD Graphics 630" } }) == "",
                    "PC sem placa de vídeo: o cabo na placa-mãe é o certo, não acusa");
                // The second machine lists no adapters at all. Its 60 versus 65 Hz gap of 5 Hz is
                // expected to stay below the threshold for the Hz finding.
                OK(Cods(new CheckupJogos.Entrada { Telas = { tela("NVIDIA GeForce RTX 3060", 144, 144, true) }, PlacasDeVideo = { "NVIDIA GeForce RTX 3060" } }) == ""
                    && Cods(new CheckupJogos.Entrada { Telas = { tela("NVIDIA GeForce RTX 3060", 60, 65, true) } }) == "",
                    "monitor no máximo (ou só 5 Hz de diferença): não acusa");
                // An unknown code reads as 0 and must not be flagged. A module running at 3600
                // with a nominal 2133, matching its code speed, counts as already using its memory
                // profile.
                OK(Cods(new CheckupJogos.Entrada { Memorias = { new CheckupJogos.Memoria { Codigo = "M378A1K43CB2-CTD", Nominal = 2666, Agora = 2666 } } }) == ""
                    && Cods(new CheckupJogos.Entrada { Memorias = { new CheckupJogos.Memoria { Codigo = "F4-3600C18D-16GTZN", Nominal = 2133, Agora = 3600 } } }) == "",
                    "memória desconhecida ou já no XMP: não acusa");
                // Each known board vendor gets its own setting name in the BIOS steps. An unknown
                // vendor must still mention XMP.
                OK(CheckupJogos.PassosDaBios("Micro-Star International Co., Ltd.").Contains("A-XMP") && CheckupJogos.PassosDaBios("Gigabyte Technology Co., Ltd.").Contains("Extreme Memory Profile") && CheckupJogos.PassosDaBios("ASRock").Contains("DRAM Profile") && CheckupJogos.PassosDaBios("Desconhecida").Contains("XMP"),
                    "passo a passo da BIOS para MSI, Gigabyte, ASRock e marca desconhecida");

                // Kingston HX424C15FB2/8, SPD de 2400, rodando a 2667 MHz na ASRock
                sb.AppendLine("--- MEDIO: memória acima do que o pente aguenta (o PC do senhor em 25/09/2026)");
                // Builds two modules that share the same current speed (agora). One has the code
                // "DDR4 3000" and the other a code that implies 2400. The parameters set each
                // module's nominal speed separately.
                Func<int, int, int, CheckupJogos.Entrada> pcDoSenhor = delegate(int agora, int nomKing, int nomAdata)
                {
                    return new CheckupJogos.Entrada
                    {
                        Telas = { tela("NVIDIA GeForce GTX 1660 SUPER", 100, 100, true) },
                        PlacasDeVideo = { "NVIDIA GeForce GTX 1660 SUPER" },
                        MarcaDaPlaca = "ASRock",
                        Memorias = { new CheckupJogos.Memoria { Fabricante = "A-DATA Technology", Codigo = "DDR4 3000", Nominal = nomAdata, Agora = agora }, new CheckupJogos.Memoria { Fabricante = "Kingston", Codigo = "HX424C15FB2/8", Nominal = nomKing, Agora = agora } }
                    };
                };
                // At 2667 MHz with both nominal speeds at 2400, exactly one "memoria-acima"
                // finding is expected. Its title names the module whose code implies 2400, using
                // the vendor-plus-code name, and its detail holds the board's BIOS path. The
                // a24.Count == 1 test comes first, so a24[0] is never read on an empty list.
                List<CheckupJogos.Achado> a24 = CheckupJogos.Diagnosticar(pcDoSenhor(2667, 2400, 2400));
                OK(a24.Count == 1 && a24[0].Tipo == "memoria-acima" && a24[0].Titulo == "A memória está a 2667 MHz, mas o pente Kingston HX424C15FB2/8 só aguenta 2400 MHz" && a24[0].Detalhe.Contains("reiniciar sozinho") && a24[0].Detalhe.Contains("OC Tweaker"), "Kingston de 2400 a 2667 na ASRock: aviso vermelho com o pente certo e o caminho da BIOS (" + (a24.Count > 0 ? a24[0].Titulo : "nada") + ")");
                // Even when the nominal speed repeats the running speed of 2667, the limit read
                // from the code wins and the finding is still raised.
                OK(Cods(pcDoSenhor(2667, 2667, 2667)) == "memoria-acima", "mesmo com o Windows repetindo 2667 como velocidade do pente, o código manda e acusa");
                OK(Cods(pcDoSenhor(2400, 2400, 2400)) == "", "de volta a 2400: nada a arrumar");
                // Running at the code limit is allowed, and so is one MHz over it (2667 against
                // 2666). The last code is not in the light table, so this check also expects 2666
                // to be read from it.
                OK(Cods(new CheckupJogos.Entrada { Memorias = { new CheckupJogos.Memoria { Codigo = "HX424C15FB2/8", Nominal = 2400, Agora = 2400 } } }) == ""
                    && Cods(new CheckupJogos.Entrada { Memorias = { new CheckupJogos.Memoria { Codigo = "CMK16GX4M2B3000C15", Nominal = 2133, Agora = 3000 } } }) == ""
                    && Cods(new CheckupJogos.Entrada { Memorias = { new CheckupJogos.Memoria { Codigo = "HX426C16FB3/8", Nominal = 2666, Agora = 2667 } } }) == "",
                    "no limite do pente (2400 a 2400, XMP de 3000 a 3000, 2666 a 2667): não acusa");
                // A code with no readable speed gives no limit, so even 3600 MHz is not flagged.
                OK(Cods(new CheckupJogos.Entrada { Memorias = { new CheckupJogos.Memoria { Codigo = "M378A1K43CB2-CTD", Nominal = 2666, Agora = 3600 } } }) == "", "pente de código desconhecido a 3600: não acusa (não sabemos o limite dele)");
                // The code reads as 2400, but the nominal speed is 3200 and the module runs at
                // 2933. Only the "memoria" finding is expected, so a nominal speed above the code
                // speed stops the code from acting as a ceiling.
                OK(Cods(new CheckupJogos.Entrada { Memorias = { new CheckupJogos.Memoria { Codigo = "XYZ2400ABC", Nominal = 3200, Agora = 2933 } } }) == "memoria", "código lido errado (2400) mas o Windows diz que o pente é de 3200 e ele roda a 2933: não dá alarme falso (só o do XMP, que é verdade)");
                List<CheckupJogos.Achado> p = CheckupJogos.Diagnosticar(new CheckupJogos.Entrada { MarcaDaPlaca = "ASUSTeK COMPUTER INC.", Telas = { tela("NVIDIA GeForce RTX 3060", 60, 144, true) }, PlacasDeVideo = { "NVIDIA GeForce RTX 3060" }, Memorias = { new CheckupJogos.Memoria { Codigo = "KF436C18BBK2/16", Nominal = 2400, Agora = 4000 } } });
                // Running above the module limit must come before the Hz finding, although Hz came
                // before memory in the broken machine earlier.
                OK(p.Count == 2 && p[0].Tipo == "memoria-acima" && p[1].Tipo == "hz" && p[0].Detalhe.Contains("Ai Tweaker"), "Fury 3600 forçado a 4000 junto do monitor a 60 Hz: o aviso da memória vem primeiro");

                // ---------------- o aviso da entrada (o que esperar deste PC) ----------------
                sb.AppendLine("--- MEDIO: o aviso da entrada (o que esperar deste PC)");
                // Fills in only the processor and the adapter list, split on ';', then returns
                // Limite's single finding, or null when there is nothing to warn about.
                Func<string, string, CheckupJogos.Achado> Lim = delegate(string cpu, string gpus)
                {
                    return CheckupJogos.Limite(new CheckupJogos.Entrada { Processador = cpu, PlacasDeVideo = gpus.Split(';').ToList() });
                };
                CheckupJogos.Achado amigo = Lim("AMD Ryzen 7 5700G with Radeon Graphics", "AMD Radeon(TM) Graphics;NVIDIA GeForce RTX 5060 Ti");
                // A processor that holds back a stronger dedicated card gives Tipo "processador".
                // The detail must name the card and suggest frame generation.
                OK(amigo != null && amigo.Tipo == "processador" && amigo.Detalhe.Contains("RTX 5060 Ti") && amigo.Detalhe.Contains("Warzone") && amigo.Detalhe.Contains("DLSS com geração de quadros"), "o PC do amigo do senhor (5700G + RTX 5060 Ti): avisa que quem segura é o processador e manda ligar a geração de quadros");

                // Ryzen 5 2600 + GTX 1660 SUPER: placa e processador combinam
                OK(Lim("AMD Ryzen 5 2600 Six-Core Processor", "NVIDIA GeForce GTX 1660 SUPER") == null, "o PC do senhor (Ryzen 5 2600 + GTX 1660 SUPER): placa e processador combinam, NÃO enche o saco com aviso");

                CheckupJogos.Achado forte = Lim("12th Gen Intel(R) Core(TM) i5-12400F", "NVIDIA GeForce RTX 4070");
                // A strong, balanced pair gives Tipo "forte", warning that the gain from tuning
                // Windows is small.
                OK(forte != null && forte.Tipo == "forte" && forte.Detalhe.Contains("DLSS com geração de quadros"), "PC forte e equilibrado (i5-12400F + RTX 4070): avisa que o ganho no Windows é pequeno");

                CheckupJogos.Achado velho = Lim("Intel(R) Core(TM) i5-7400 CPU @ 3.00GHz", "NVIDIA GeForce RTX 3060");
                // An old processor with this card still gives "processador". The detail must
                // mention upscaling but not frame generation for this card generation.
                OK(velho != null && velho.Tipo == "processador" && velho.Detalhe.Contains("o DLSS") && !velho.Detalhe.Contains("geração de quadros"), "i5-7400 com RTX 3060: processador antigo segura, e a RTX 30 não tem geração de quadros");
                CheckupJogos.Achado semplaca = Lim("AMD Ryzen 5 5600G with Radeon Graphics", "AMD Radeon(TM) Graphics");
                // With only an integrated adapter, the Tipo is "so-integrada".
                OK(semplaca != null && semplaca.Tipo == "so-integrada" && semplaca.Detalhe.Contains("FSR"), "PC sem placa de vídeo: avisa o teto do vídeo do processador");
                // Lim runs again for each call, and the later calls are not checked for null. A
                // null result there throws and ends the run as the exception failure.
                OK(Lim("AMD Ryzen 5 5600X 6-Core Processor", "AMD Radeon RX 6600") != null && Lim("AMD Ryzen 5 5600X 6-Core Processor", "AMD Radeon RX 6600").Detalhe.Contains("o FSR") && Lim("AMD Ryzen 7 7800X3D", "AMD Radeon RX 7800 XT").Detalhe.Contains("FSR com geração de quadros"), "placa AMD: manda ligar o FSR (e a geração de quadros nas RX 7000)");
                // A weak card with a good processor, and an old machine throughout, must both
                // return null.
                OK(Lim("Intel(R) Core(TM) i7-14700K", "NVIDIA GeForce GTX 1650") == null && Lim("AMD Ryzen 3 1200 Quad-Core Processor", "NVIDIA GeForce GTX 1050 Ti") == null, "placa fraca com processador bom, e PC antigo inteiro: sem aviso (aqui a otimização rende mesmo)");
                // Worked examples of Curto: trademark marks, the generation prefix, core-count
                // suffixes and the clock part are removed. For example, "12th Gen Intel(R)
                // Core(TM) i5-12400F" becomes "Intel Core i5-12400F".
                OK(CheckupJogos.Curto("AMD Ryzen 7 5700G with Radeon Graphics") == "AMD Ryzen 7 5700G" && CheckupJogos.Curto("12th Gen Intel(R) Core(TM) i5-12400F") == "Intel Core i5-12400F" && CheckupJogos.Curto("AMD Ryzen 5 2600 Six-Core Processor") == "AMD Ryzen 5 2600" && CheckupJogos.Curto("Intel(R) Core(TM) i5-7400 CPU @ 3.00GHz") == "Intel Core i5-7400", "nome do processador do jeito que o cliente conhece");
                // Checks the strong-card threshold on both sides, with cases just below and just
                // above it for each vendor line.
                OK(!CheckupJogos.PlacaForte("Intel(R) UHD Graphics 630") && CheckupJogos.PlacaForte("NVIDIA GeForce RTX 3060") && !CheckupJogos.PlacaForte("NVIDIA GeForce RTX 2060") && CheckupJogos.PlacaForte("AMD Radeon RX 9070 XT") && !CheckupJogos.PlacaForte("AMD Radeon RX 6500 XT"),
                    "sabe o que é placa forte (RTX 30+, RX 6600+, RX 7000/9000)");

                // ---------------- o pesado: o PC de verdade ----------------
                sb.AppendLine("--- PESADO: o PC de verdade (só lendo)");
                Stopwatch sw = Stopwatch.StartNew();
                // Only the first real collection is timed. This number goes into the report line
                // below.
                CheckupJogos.Entrada real = CheckupJogos.Coletar();
                long ms = sw.ElapsedMilliseconds;
                CheckupJogos.Tela principal = real.Telas.FirstOrDefault(t => t.Principal);
                // The primary screen may be missing, so it is null-checked before its fields are
                // read. The maximum rate must be at least the current rate.
                OK(principal != null && principal.HzAgora > 0 && principal.HzMax >= principal.HzAgora && real.PlacasDeVideo.Count > 0 && real.Memorias.Count > 0, "leu o PC: " + (principal == null ? "sem tela" : principal.Largura + "x" + principal.Altura + " a " + principal.HzAgora + " Hz (máx " + principal.HzMax + ") em " + principal.Adaptador) + " | vídeo: " + string.Join(", ", real.PlacasDeVideo.ToArray()) + " | memórias: " + string.Join(", ", real.Memorias.Select(m => m.Codigo + " a " + m.Agora).ToArray()) + " | placa-mãe: " + real.MarcaDaPlaca + " | notebook: " + real.Notebook + " (" + ms + " ms)");
                // Every module read from the real machine must have a non-empty vendor. The report
                // also shows each module's limit from LimiteDoPente.
                OK(real.Memorias.All(m => m.Fabricante.Length > 0), "leu a marca de cada pente: " + string.Join(", ", real.Memorias.Select(m => CheckupJogos.NomeDoPente(m) + " (aguenta " + CheckupJogos.LimiteDoPente(m) + ")").ToArray()));
                List<CheckupJogos.Achado> reais = CheckupJogos.Diagnosticar(real);
                // This always passes. It only records what the engine found on this machine.
                OK(true, "check-up do PC de verdade: " + (reais.Count == 0 ? "nada a arrumar" : string.Join(" | ", reais.Select(a => a.Titulo).ToArray())));
                CheckupJogos.Achado lim = CheckupJogos.Limite(real);
                OK(real.Processador.Length > 0, "leu o processador de verdade (" + real.Processador.Trim() + ") | aviso da entrada: " + (lim == null ? "nenhum, o Windows é o gargalo aqui" : lim.Titulo));
                // o botao de Hz: pedir a MESMA taxa que ja esta, sem mexer
                string troca = principal == null ? "sem tela" : CheckupJogos.TrocarHz(principal, principal.HzAgora);
                // The screens are read again after the request to confirm the rate stayed the
                // same. If troca is not null, the && stops before principal is touched.
                CheckupJogos.Tela depois = CheckupJogos.LerTelas().FirstOrDefault(t => t.Principal);
                OK(troca == null && depois != null && depois.HzAgora == principal.HzAgora, "o caminho do botão de Hz funciona no Windows de verdade (pedindo a mesma taxa: " + (troca ?? "ok") + ")");
                Stopwatch sw2 = Stopwatch.StartNew();
                int ach = 0;
                // Five full collect-and-diagnose rounds. The average uses integer division, so a
                // total of 14999 ms gives 2999 and still passes.
                for (int i = 0; i < 5; i++) ach += CheckupJogos.Diagnosticar(CheckupJogos.Coletar()).Count;
                OK(sw2.ElapsedMilliseconds / 5 < 3000, "conferir 5 vezes seguidas: " + (sw2.ElapsedMilliseconds / 5) + " ms cada (roda fora da tela)");
            }
            catch (Exception e)
            {
                // The exception text, including its stack trace, goes into the report.
                OK(false, "excecao: " + e);
            }

            sb.AppendLine("checagens: " + total);
            sb.AppendLine("falhas: " + falhas);
            // new UTF8Encoding(true) writes a byte order mark, so the accented descriptions are
            // read correctly.
            File.WriteAllText(relatorio, sb.ToString(), new UTF8Encoding(true));
            // Any single failure, including a caught exception, makes the return value 1.
            return falhas == 0 ? 0 : 1;
        }
    }
}
