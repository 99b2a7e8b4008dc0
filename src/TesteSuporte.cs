/*
 * Runs a self-test of the support tab and report in a hidden WPF window, then writes a pass/fail
 * list to the file named by relatorio and returns 0 when every check passed or 1 otherwise. Rodar
 * points RelatorioSuporte's static folders and link opener at a temporary folder and a recorder,
 * and queues every check on the dispatcher so the windows can be shown and awaited. Finally it
 * restores those statics and the clipboard. The checks run in sequence: log lookup and chat link,
 * clicks in the tab, diagnostic rules, diagnostic shown in the tab, then load tests.
 */
using System;
using System.Linq;
using System.Text;
using System.Windows;

namespace CydaZo
{
    public static class TesteSuporte
    {
        public static int Rodar(string relatorio)
        {
            int falhas = 0, total = 0;
            var sb = new System.Text.StringBuilder();
            // Each call counts one check, writes one line prefixed "ok" or "FALHA", and counts the
            // failures that decide the exit code.
            Action<bool, string> ok = (c, t) => { total++; sb.AppendLine((c ? "ok     " : "FALHA  ") + t); if (!c) falhas++; };

            // A GUID in "N" format (32 hex digits, no hyphens) gives each run its own folder, so
            // leftovers from an earlier run cannot pass a check.
            string pasta = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "mago-suporte-" + Guid.NewGuid().ToString("N"));
            string logs = System.IO.Path.Combine(pasta, "logs");
            string mesa = System.IO.Path.Combine(pasta, "mesa");
            System.IO.Directory.CreateDirectory(logs);
            System.IO.Directory.CreateDirectory(mesa);

            // These statics are shared with the code under test; the old values are kept here and
            // put back in the finally block, even after an exception.
            string pastaAntes = RelatorioSuporte.Pasta;
            string logsAntes = RelatorioSuporte.PastaRegistrosOpenRgb;
            var abrirAntes = RelatorioSuporte.AbrirLink;
            RelatorioSuporte.Pasta = mesa;
            RelatorioSuporte.PastaRegistrosOpenRgb = logs;
            string linkAberto = null;
            RelatorioSuporte.AbrirLink = l => { linkAberto = l; return true; };
            System.Windows.IDataObject areaAntes = null;

            // OnExplicitShutdown keeps app.Run alive when the test windows close; only
            // app.Shutdown in the finally block ends it. WPF allows one Application per AppDomain
            // and needs an STA thread.
            var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
            // The queued delegate starts only once app.Run pumps the dispatcher, and each await
            // resumes on that thread, which the window and clipboard calls need.
            app.Dispatcher.BeginInvoke(new Action(async () =>
            {
                try
                {
                    // The clipboard is saved because the report step leaves a file list on it; any
                    // failure to read it is ignored and then nothing is restored.
                    try { areaAntes = System.Windows.Clipboard.GetDataObject(); } catch { }

                    sb.AppendLine("--- LEVE: registro do OpenRGB e WhatsApp certo");
                    // At this point the log folder is still empty, so this checks the no-log
                    // message.
                    ok(RelatorioSuporte.UltimoRegistroOpenRgb().StartsWith("sem registro"), "PC sem OpenRGB: diz que não tem registro");
                    for (int i = 1; i <= 3; i++)
                    {
                        string arq = System.IO.Path.Combine(logs, "OpenRGB_2026091" + i + "_120000.log");
                        System.IO.File.WriteAllText(arq, "registro " + i + "\nRegistering RGB controller ASUS TUF " + i + "\n");
                        System.IO.File.SetLastWriteTime(arq, DateTime.Now.AddMinutes(i == 2 ? 10 : -i));
                    }
                    string ultimo = RelatorioSuporte.UltimoRegistroOpenRgb();
                    ok(ultimo.Contains("registro 2") && ultimo.Contains("ASUS TUF 2") && !ultimo.Contains("registro 1") && !ultimo.Contains("registro 3"),
                        "pega o registro mais novo pela data, não pelo nome");

                    sb.AppendLine("--- LEVE: Modo Jogo no relatório (20/10/2026)");
                    // This block reads history from the folder named by the variable, and its
                    // checks expect entries that a prepared test folder must hold; without the
                    // variable the block is skipped and not counted.
                    if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("MAGO_PASTA_DADOS")))
                        sb.AppendLine("pulado: rode com MAGO_PASTA_DADOS apontando para uma pasta de teste (nao le os dados de quem roda)");
                    else
                    {
                        // The process list holds one name that is in the game list and one that is
                        // not, so the section must name only the game.
                        string mj = RelatorioSuporte.ModoJogoParaRelatorio(new[] { "explorer.exe", "gta5.exe" }, DateTime.Now);
                        ok(mj.StartsWith("== Modo Jogo ==") && mj.Contains("Modo Jogo agora: desligado") && mj.Contains("jogo da lista aberto agora: gta5.exe"),
                            "seção do Modo Jogo: estado e o jogo que o Mago enxerga");
                        ok(mj.Contains("MODO JOGO: ativar") && mj.Contains("Anti-travada: abaixei chrome.exe") && mj.Contains("Modo Jogo desligado sozinho"),
                            "traz as linhas do Modo Jogo e do Anti-travada do histórico");
                        ok(!mj.Contains("SegredoApp") && !mj.Contains("Pagamento da Maria") && !mj.Contains("Limpeza"),
                            "não leva linha pessoal nem de outros assuntos do histórico");
                        ok(mj.Contains("anti-travada sim") && mj.Contains("(2 marcados)") && mj.Contains("meujogo.exe") && mj.Contains("marca modo-jogo-jogo-sumiu.txt: existe"),
                            "opções, jogos do cliente e a marca do sumiço");
                        // A null process list must give "nenhum" rather than throw.
                        ok(RelatorioSuporte.ModoJogoParaRelatorio(null, DateTime.Now).Contains("jogo da lista aberto agora: nenhum"),
                            "lista de processos vazia não quebra");
                    }

                    // link do WhatsApp: qual número a mensagem sai
                    var semChave = new Licenciamento.Estado();
                    // Three license states: no key, a direct key, and a key with reseller name and
                    // phone.
                    var chaveDireta = new Licenciamento.Estado { Chave = "MAGO-AAAA-BBBB-CCCC" };
                    var deRevendedor = new Licenciamento.Estado { Chave = "MAGO-REVE-BBBB-CCCC", VendedorNome = "Loja Exemplo", VendedorWhats = "(11) 95555-0100" };
                    // All three cases must start with the same support number, and ComQuemFalar
                    // must name the support team even for a reseller key.
                    ok(RelatorioSuporte.LinkWhats(semChave).StartsWith("https://wa.me/5500900000000?text=") && RelatorioSuporte.ComQuemFalar(semChave) == "o suporte",
                        "sem chave: fala com o suporte do Mago");
                    // The key appears only after unescaping because the message text in the link
                    // is percent-encoded.
                    ok(RelatorioSuporte.LinkWhats(chaveDireta).StartsWith("https://wa.me/5500900000000")
                         && System.Uri.UnescapeDataString(RelatorioSuporte.LinkWhats(chaveDireta)).Contains("MAGO-AAAA-BBBB-CCCC"),
                        "chave direta: suporte do Mago, com a chave na mensagem");
                    // The reseller's phone, written as digits only, must not appear anywhere in
                    // the link.
                    ok(RelatorioSuporte.LinkWhats(deRevendedor).StartsWith("https://wa.me/5500900000000?text=") && !RelatorioSuporte.LinkWhats(deRevendedor).Contains("5511955550100")
                         && RelatorioSuporte.ComQuemFalar(deRevendedor) == "o suporte"
                         && System.Uri.UnescapeDataString(RelatorioSuporte.LinkWhats(deRevendedor)).Contains("MAGO-REVE-BBBB-CCCC"),
                        "chave de revendedor: suporte também vai para o número do senhor, com a chave na mensagem");

                    sb.AppendLine("--- MEDIO: a aba, clicando");
                    // The stub callbacks let the settings window build without real lights;
                    // LuzesNaTela reports no lights found.
                    var hud = new HudAjustes(new HudConfig(), () => { }, () => "ok", null, new LuzesNaTela { Situacao = () => "nenhuma: teste", Controle = () => null, Instalar = () => { } });
                    hud.Janela.WindowStartupLocation = WindowStartupLocation.Manual;
                    // Left = −20000 places the window off screen, and it neither takes focus nor
                    // shows in the taskbar, while still laying out and rendering.
                    hud.Janela.Left = -20000; hud.Janela.ShowActivated = false; hud.Janela.ShowInTaskbar = false;
                    hud.Janela.Show();
                    // The delay lets the window load and lay out before its tree is searched.
                    await System.Threading.Tasks.Task.Delay(600);
                    hud.MostrarSecao("suporte");
                    // UpdateLayout applies the section switch now, so IsVisible, which Texto and
                    // Achar test, is up to date.
                    hud.Janela.UpdateLayout();
                    ok(Texto(hud.Janela, "Mande tudo para o suporte em 3 passos")
                        && Texto(hud.Janela, "Na conversa, aperte Ctrl+V e envie. O arquivo já vai estar copiado.")
                        && Texto(hud.Janela, "Abra o WhatsApp do suporte pelo botão que aparece."),
                       "aba Suporte com os 3 passos (\"WhatsApp do suporte\", em bom português)");
                    // Achar skips invisible elements, so null here means the button exists hidden
                    // or not at all before a report is made.
                    ok(Achar(hud.Janela, "Abrir o WhatsApp do suporte") == null, "o botão do WhatsApp só aparece depois de gerar");
                    // ChangeExtension with null drops the extension: "saida.txt" becomes "saida",
                    // and the picture goes to "saida-suporte.png".
                    Foto(hud, System.IO.Path.ChangeExtension(relatorio, null) + "-suporte.png");

                    Clicar(hud, "Gerar relatório para o suporte");
                    // The delay gives the click's handler time to write the file and fill the
                    // clipboard before they are read.
                    await System.Threading.Tasks.Task.Delay(800);
                    string arquivo = RelatorioSuporte.Arquivo;
                    string texto = System.IO.File.Exists(arquivo) ? System.IO.File.ReadAllText(arquivo) : "";
                    // TrimStart lets the header match even if a byte-order mark is left at the
                    // front of the text.
                    ok(texto.TrimStart('\uFEFF').StartsWith("RELATÓRIO PARA O SUPORTE"), "gerou o arquivo na (pasta de teste da) Área de Trabalho");
                    ok(texto.Contains("== Modo Jogo =="), "o relatório gerado traz a seção do Modo Jogo");
                    ok(texto.Contains("RELATÓRIO DAS LUZES") && texto.Contains("== Registro do OpenRGB (o mais novo) ==") && texto.Contains("ASUS TUF 2") && texto.Contains("Versão " + VersaoApp.Nome),
                        "um arquivo só: versão, luzes e o registro do OpenRGB");
                    System.Collections.Specialized.StringCollection naArea = null;
                    // Clipboard reads can throw while another process holds it; then naArea stays
                    // null and the check fails instead of stopping the run.
                    try { naArea = System.Windows.Clipboard.GetFileDropList(); } catch { }
                    // Exactly one path is expected, and it must equal RelatorioSuporte.Arquivo.
                    ok(naArea != null && naArea.Count == 1 && naArea[0] == arquivo, "o arquivo ficou copiado (Ctrl+V no WhatsApp)");
                    ok(Texto(hud.Janela, "✓ Pronto! O relatório está na sua Área de Trabalho e já está copiado. No WhatsApp, é só apertar Ctrl+V."),
                        "recado de pronto com o Ctrl+V");
                    Clicar(hud, "Abrir o WhatsApp do suporte");
                    ok(linkAberto != null && linkAberto.StartsWith("https://wa.me/"), "botão do WhatsApp abre a conversa do suporte (" + (linkAberto ?? "nada") + ")");
                    Foto(hud, System.IO.Path.ChangeExtension(relatorio, null) + "-suporte-pronto.png");
                    hud.Janela.Close();

                    sb.AppendLine("--- DIAGNÓSTICO: as regras");
                    // Maps findings to a comma-joined list of Acao, using Tecnico where Acao is
                    // empty; no findings give "". Example: one install finding yields "instalar".
                    Func<DiagnosticoSuporte.Entrada, string> situacoes = en =>
                        string.Join(",", DiagnosticoSuporte.Diagnosticar(en).Select(x => x.Acao.Length > 0 ? x.Acao : x.Tecnico).ToArray());
                    ok(DiagnosticoSuporte.Diagnosticar(new DiagnosticoSuporte.Entrada { Situacao = "ok" }).Count == 0, "tudo certo: nenhum aviso");

                    var semAdmin = new DiagnosticoSuporte.Entrada { Admin = false, PawnIO = false, FaltaContar = true, Conflitos = new System.Collections.Generic.List<string> { "iCUE da Corsair" } };
                    var achadosAdmin = DiagnosticoSuporte.Diagnosticar(semAdmin);
                    // Without admin rights, exactly one finding comes back, even though a conflict
                    // and missing count are also set.
                    ok(achadosAdmin.Count == 1 && achadosAdmin[0].Titulo.Contains("sem administrador"), "sem administrador: um recado só (o resto nem funciona sem ele)");
                    ok(situacoes(new DiagnosticoSuporte.Entrada { PawnIO = false, Situacao = "sem-pawnio" }) == "instalar", "sem o driver: botão de instalar");
                    ok(situacoes(new DiagnosticoSuporte.Entrada { Situacao = "conflito: Aura da ASUS", Conflitos = new System.Collections.Generic.List<string> { "Aura da ASUS" }, ControleUsb = "AURA LED Controller" }) == "fechar-conflito",
                        "app da ASUS aberto: botão de fechar (e não acusa a placa, que está com o app dele)");
                    ok(situacoes(new DiagnosticoSuporte.Entrada { Situacao = "ok", FaltaContar = true }) == "contar", "busca não feita: botão de fazer a busca");
                    ok(situacoes(new DiagnosticoSuporte.Entrada { Situacao = "ok", ControleUsb = "AURA LED Controller", PlacaNoMago = false }).Contains("no USB, mas nenhuma placa-mãe"),
                        "o caso do cliente: controle ASUS no USB e a placa fora do Mago");
                    // The same USB controller with the board in the program gives no finding, so
                    // the string is empty.
                    ok(situacoes(new DiagnosticoSuporte.Entrada { Situacao = "ok", ControleUsb = "AURA LED Controller", PlacaNoMago = true }) == "",
                        "controle ASUS no USB com a placa no Mago: tudo certo");
                    ok((situacoes(new DiagnosticoSuporte.Entrada { Situacao = "nenhuma: sem luz" }).StartsWith("nenhuma")
                        && situacoes(new DiagnosticoSuporte.Entrada { Situacao = "procurando" }) == "procurando"),
                        "nenhuma luz e ainda procurando: avisos de informação");
                    string[] ids = new[] {
                        @"HID\VID_258A&PID_002A&MI_00", @"HID\VID_046D&PID_0AFE&MI_03",
                        @"USB\VID_0B05&PID_19AF\9876543210", @"HID\VID_30FA&PID_1040&MI_01" };
                    // Each ID is paired with a device name; only the ID containing "0B05" gets the
                    // controller name, the rest get a generic one.
                    var usbs = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(ids, id => new System.Collections.Generic.KeyValuePair<string, string>(id, id.Contains("0B05") ? "AURA LED Controller" : "Dispositivo HID")));
                    ok(DiagnosticoSuporte.ControleUsbDe(usbs) == "AURA LED Controller", "acha o controle ASUS no USB do cliente");
                    // Filtering that one entry out must give an empty string, not a generic device
                    // name.
                    ok(DiagnosticoSuporte.ControleUsbDe(System.Linq.Enumerable.Where(usbs, k => !k.Key.Contains("0B05"))) == "", "PC sem controle de placa no USB: nada");
                    // These two entries have generic names, so recognition here must come from the
                    // USB code alone.
                    ok(DiagnosticoSuporte.ControleUsbDe(new[] { new System.Collections.Generic.KeyValuePair<string, string>(@"USB\VID_048D&PID_5702\x", "USB Input Device") }).Contains("Gigabyte")
                        && DiagnosticoSuporte.ControleUsbDe(new[] { new System.Collections.Generic.KeyValuePair<string, string>(@"USB\VID_26CE&PID_01A2\x", "x") }).Contains("ASRock"),
                        "reconhece também Gigabyte e ASRock pelo código USB");

                    sb.AppendLine("--- DIAGNÓSTICO: na aba, clicando");
                    var coletarAntes = DiagnosticoSuporte.Coletar;
                    var falsa = new DiagnosticoSuporte.Entrada
                    {
                        Situacao = "conflito: Aura da ASUS",
                        Conflitos = new System.Collections.Generic.List<string> { "Aura da ASUS" },
                        FaltaContar = true
                    };
                    DiagnosticoSuporte.Coletar = t => falsa;
                    bool fechouApp = false;
                    var hud2 = new HudAjustes(new HudConfig(), () => { }, () => "ok", null, new LuzesNaTela
                    {
                        Situacao = () => "conflito: Aura da ASUS", Controle = () => null, Instalar = () => { },
                        FecharConflito = () => { fechouApp = true; }
                    });
                    hud2.Janela.WindowStartupLocation = WindowStartupLocation.Manual;
                    hud2.Janela.Left = -20000; hud2.Janela.ShowActivated = false; hud2.Janela.ShowInTaskbar = false;
                    hud2.Janela.Show();
                    await System.Threading.Tasks.Task.Delay(500);
                    hud2.MostrarSecao("suporte");
                    // This second wait lets the tab collect and draw the diagnostic before the
                    // text is searched.
                    await System.Threading.Tasks.Task.Delay(700);
                    hud2.Janela.UpdateLayout();
                    ok(Texto(hud2.Janela, "O MAGO ACHOU 2 COISAS PARA ARRUMAR")
                        && Texto(hud2.Janela, "⚠ O Aura da ASUS está aberto junto")
                        && Texto(hud2.Janela, "⚠ Falta contar os LEDs das ventoinhas e fitas"),
                       "a aba mostra as 2 coisas para arrumar, em frase de gente");
                    Foto(hud2, System.IO.Path.ChangeExtension(relatorio, null) + "-suporte-diagnostico.png");
                    Clicar(hud2, "Fechar e usar o Mago");
                    ok(fechouApp, "botão \"Fechar e usar o Mago\" do diagnóstico fecha o app do fabricante");
                    // Switching to a clean result before "Conferir de novo" checks that the tab
                    // collects again instead of showing the old findings.
                    falsa = new DiagnosticoSuporte.Entrada { Situacao = "ok" };
                    Clicar(hud2, "Conferir de novo");
                    await System.Threading.Tasks.Task.Delay(700);
                    ok(Texto(hud2.Janela, "✓ Não achamos nenhum problema nas luzes")
                        && !Texto(hud2.Janela, "⚠ Falta contar os LEDs das ventoinhas e fitas"), "resolvido: \"Conferir de novo\" mostra que está tudo certo");

                    // Only the missing count remains, so the tab should offer the search button
                    // clicked next.
                    falsa = new DiagnosticoSuporte.Entrada { Situacao = "ok", FaltaContar = true };
                    Clicar(hud2, "Conferir de novo");
                    await System.Threading.Tasks.Task.Delay(700);
                    Clicar(hud2, "Fazer a busca das luzes");
                    await System.Threading.Tasks.Task.Delay(300);
                    // The generate button disappearing shows the click left the support section.
                    ok(Achar(hud2.Janela, "Gerar relatório para o suporte") == null, "\"Fazer a busca das luzes\" leva para a parte das luzes");
                    hud2.Janela.Close();

                    // o relatório para o suporte começa pelo diagnóstico
                    falsa = new DiagnosticoSuporte.Entrada { Situacao = "ok", ControleUsb = "AURA LED Controller" };
                    string rel = RelatorioSuporte.Montar("ok", null);
                    int posDiagnostico = rel.IndexOf("== O que o Mago achou");
                    int posLuzes = rel.IndexOf("RELATÓRIO DAS LUZES");
                    // posDiagnostico > 0 requires some heading before the diagnostic, and it must
                    // come before the lights report.
                    ok(posDiagnostico > 0 && posDiagnostico < posLuzes && rel.Contains("⚠ O controle de luz da placa não respondeu"), "o relatório começa pelo diagnóstico, antes das 60 KB de detalhe");
                    // From here on the real collector runs against this PC.
                    DiagnosticoSuporte.Coletar = coletarAntes;

                    sb.AppendLine("--- PESADO");
                    var sw = System.Diagnostics.Stopwatch.StartNew();
                    for (int i = 0; i < 5; i++) { DiagnosticoSuporte.Diagnosticar(DiagnosticoSuporte.Coletar(new LuzesNaTela { Situacao = () => "ok", Controle = () => null })); }
                    // The average over five real collections is integer milliseconds and must stay
                    // below 2000.
                    ok(sw.ElapsedMilliseconds / 5 < 2000, "conferir o PC de verdade leva " + (sw.ElapsedMilliseconds / 5) + " ms (roda fora da tela, não trava)");

                    // Seed 3 makes the 2000 sampled inputs the same on every run, so a failure can
                    // be repeated.
                    var aleatorio = new Random(3);
                    string[] lixo = { "ok", "procurando", "nenhuma: x", "conflito: y", "admin", "sem-pawnio", "", null };
                    bool tudoCerto = true;
                    for (int i = 0; i < 2000; i++)
                    {
                        try
                        {
                            var e = new DiagnosticoSuporte.Entrada
                            {
                                Admin = aleatorio.Next(5) > 0, PawnIO = aleatorio.Next(3) > 0, Situacao = lixo[aleatorio.Next(lixo.Length)],
                                FaltaContar = aleatorio.Next(2) == 0, ControleUsb = aleatorio.Next(2) == 0 ? "" : "AURA LED Controller",
                                PlacaNoMago = aleatorio.Next(2) == 0,
                                Conflitos = aleatorio.Next(3) == 0 ? null : new System.Collections.Generic.List<string>()
                            };
                            var achados = DiagnosticoSuporte.Diagnosticar(e);
                            // Every finding must have a non-empty title and detail; an exception
                            // also marks the run as failed.
                            if (System.Linq.Enumerable.Any(achados, x => string.IsNullOrEmpty(x.Titulo) || string.IsNullOrEmpty(x.Detalhe))) tudoCerto = false;
                        }
                        catch { tudoCerto = false; }
                    }
                    ok(tudoCerto, "2.000 situações sorteadas (até lista nula): nenhum erro e todo aviso com título e explicação");

                    string aberto = System.IO.Path.Combine(logs, "OpenRGB_20260919_235959.log");
                    var grande = new System.Text.StringBuilder();
                    // About 100000 long lines make the file far larger than the part the report
                    // keeps, and the last line marks its true end.
                    for (int i = 0; i < 100000; i++) grande.AppendLine("[" + i + "][Info   ] linha comprida de registro do OpenRGB para encher o arquivo");
                    grande.AppendLine("ULTIMA LINHA: Registering RGB controller ASUS TUF GAMING");
                    System.IO.File.WriteAllText(aberto, grande.ToString());
                    // One hour ahead makes this the newest log, later than the file dated +10
                    // minutes above.
                    System.IO.File.SetLastWriteTime(aberto, DateTime.Now.AddHours(1));
                    // Holding the file open with write access while sharing read and write
                    // requires the reader to open it with sharing that allows another writer.
                    using (var mantidoAberto = new System.IO.FileStream(aberto, System.IO.FileMode.Open, System.IO.FileAccess.ReadWrite, System.IO.FileShare.ReadWrite))
                    {
                        string lido = RelatorioSuporte.UltimoRegistroOpenRgb();
                        // The result must hold the cut marker and the last line and stay under
                        // 60500 characters, proving only the tail was read.
                        ok(lido.Contains("[começo cortado]") && lido.Contains("ULTIMA LINHA") && lido.Length < 60500,
                            "registro de " + (new System.IO.FileInfo(aberto).Length / 1024 / 1024) + " MB aberto pelo OpenRGB: lê só o fim (" + (lido.Length / 1024) + " KB), com a procura dos aparelhos");
                    }
                    var swv = System.Diagnostics.Stopwatch.StartNew();
                    int certos = 0;
                    for (int i = 0; i < 30; i++)
                    {
                        // Gerar returns the path of the written file, or null, which counts as a
                        // miss.
                        string gerado = RelatorioSuporte.Gerar("ok", null);
                        if (gerado != null && System.IO.File.ReadAllText(gerado).Contains("ULTIMA LINHA")) certos++;
                    }
                    // All 30 must contain the log's last line, and the last file must be under
                    // 204800 bytes, which is 200 KB.
                    ok(certos == 30 && new System.IO.FileInfo(RelatorioSuporte.Arquivo).Length < 204800,
                        "30 relatórios seguidos: " + certos + " certos, " + (new System.IO.FileInfo(RelatorioSuporte.Arquivo).Length / 1024) + " KB cada (" + (swv.ElapsedMilliseconds / 30) + " ms)");
                }
                catch (Exception ex) { ok(false, "excecao: " + ex); }
                finally
                {
                    // Passing true keeps the restored data on the clipboard after this process
                    // exits.
                    try { if (areaAntes != null) System.Windows.Clipboard.SetDataObject(areaAntes, true); } catch { }
                    RelatorioSuporte.Pasta = pastaAntes;
                    RelatorioSuporte.PastaRegistrosOpenRgb = logsAntes;
                    RelatorioSuporte.AbrirLink = abrirAntes;
                    // Deleting can fail if a file is still open; the error is ignored so the
                    // report below is still written.
                    try { System.IO.Directory.Delete(pasta, true); } catch { }
                    sb.AppendLine("checagens: " + total);
                    sb.AppendLine("falhas: " + falhas);
                    // UTF8Encoding(true) writes a byte-order mark before the text.
                    System.IO.File.WriteAllText(relatorio, sb.ToString(), new System.Text.UTF8Encoding(true));
                    app.Shutdown();
                }
            }));
            app.Run();
            return falhas == 0 ? 0 : 1;
        }

        /// <summary>
        /// Depth-first search of the logical tree for the first visible element whose automation
        /// name equals nome exactly; returns null if none matches. Elements created only by
        /// templates are not in the logical tree.
        /// </summary>
        static UIElement Achar(DependencyObject raiz, string nome)
        {
            var el = raiz as UIElement;
            if (el != null && System.Windows.Automation.AutomationProperties.GetName(el) == nome && el.IsVisible) return el;
            // Children that are not DependencyObjects, such as plain strings, are skipped by
            // OfType.
            foreach (var filho in System.Windows.LogicalTreeHelper.GetChildren(raiz).OfType<DependencyObject>())
            {
                var achado = Achar(filho, nome);
                if (achado != null) return achado;
            }
            return null;
        }

        /// <summary>
        /// Same depth-first logical-tree walk as Achar, true on the first visible TextBlock whose
        /// Text matches exactly, with no trimming or partial match.
        /// </summary>
        static bool Texto(DependencyObject raiz, string texto)
        {
            var tb = raiz as System.Windows.Controls.TextBlock;
            if (tb != null && tb.Text == texto && tb.IsVisible) return true;
            foreach (var filho in System.Windows.LogicalTreeHelper.GetChildren(raiz).OfType<DependencyObject>()) if (Texto(filho, texto)) return true;
            return false;
        }

        /// <summary>
        /// Throws when the name is not found; the outer catch then records one failure and the
        /// remaining checks do not run.
        /// </summary>
        static void Clicar(HudAjustes aj, string nome)
        {
            var el = Achar(aj.Janela, nome);
            if (el == null) throw new Exception("nao achei \"" + nome + "\"");
            // Raises MouseLeftButtonUp straight on the element with timestamp 0, so handlers on
            // that event run without real mouse input or a preceding button-down.
            el.RaiseEvent(new System.Windows.Input.MouseButtonEventArgs(System.Windows.Input.Mouse.PrimaryDevice, 0, System.Windows.Input.MouseButton.Left) { RoutedEvent = UIElement.MouseLeftButtonUpEvent });
        }

        /// <summary>
        /// Saves the support section's content panel as a PNG with a 30-unit border on each side.
        /// </summary>
        static void Foto(HudAjustes aj, string arquivo)
        {
            aj.MostrarSecao("suporte");
            aj.Janela.UpdateLayout();
            var painel = aj.ConteudoParaFoto;
            // Example: a panel 500.2 wide rounds up to 501, plus 60 gives 561 pixels.
            int largura = (int)Math.Ceiling(painel.ActualWidth) + 60;
            int altura = (int)Math.Ceiling(painel.ActualHeight) + 60;
            var desenho = new System.Windows.Media.DrawingVisual();
            using (var dc = desenho.RenderOpen())
            {
                dc.DrawRectangle(new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x0B, 0x11, 0x20)), null,
                    new System.Windows.Rect(0, 0, largura, altura));
                // A VisualBrush paints the live panel into the drawing at offset 30, over the
                // solid background drawn first.
                dc.DrawRectangle(new System.Windows.Media.VisualBrush(painel), null,
                    new System.Windows.Rect(30, 30, painel.ActualWidth, painel.ActualHeight));
            }
            // At 96 DPI one device-independent unit is one pixel, so the sizes above map directly
            // to the bitmap.
            var bmp = new System.Windows.Media.Imaging.RenderTargetBitmap(largura, altura, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
            bmp.Render(desenho);
            var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
            encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bmp));
            using (var fs = System.IO.File.Create(arquivo)) encoder.Save(fs);
        }
    }
}
