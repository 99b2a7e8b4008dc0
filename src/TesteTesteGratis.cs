/*
 * Runs the whole test suite for automatic undo and returns its failure count. It returns 1 before
 * any check if the data-folder variable is unset or the change history is not empty. It points the
 * license API file at an address nothing answers on, then runs quick rule checks: PrecisaDesfazer
 * for trial and paid keys, grace and pause, plus field reading, request-body building and
 * processor-name cleanup. It then undoes 3 and 200 real registry changes and finishes with
 * ExtremoPaga. ok increments the failure count on false, and L rewrites the whole report file
 * after every line, so the file on disk always matches the log up to the last check that ran.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Linq;
using System.Windows;
using Microsoft.Win32;

namespace CydaZo
{
    // Teste do desfazer automático: teste grátis vencido e chave paga vencida.
    public static partial class TesteTesteGratis
    {
        /// <summary>
        /// Hive-prefixed form of the scratch key for RegPasso; LerReg, ZerarReg and the direct
        /// checks open the same key through Registry.CurrentUser.
        /// </summary>
        const string Raiz = @"HKCU\Software\CydaZoTesteGratis";

        public static int Rodar(string rel)
        {
            var log = new StringBuilder();
            int falhas = 0;
            // Rewriting the whole report after each line means that if the process dies, every
            // line logged up to that point is still in the file.
            Action<string> L = t => { log.AppendLine(t); File.WriteAllText(rel, log.ToString()); };
            Action<bool, string> ok = (cond, t) => { if (!cond) falhas++; L((cond ? "ok     " : "FALHA  ") + t); };

            // pasta de mentira: nunca toca os dados reais do usuario
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("MAGO_PASTA_DADOS")))
            { L("PAREI: rode com MAGO_PASTA_DADOS separado"); return 1; }

            // Desfazer acts on every recorded change (the later checks expect an empty history
            // after it), so a history that is not empty would get undone together with the test
            // changes.
            Backup.Recarregar();
            if (Backup.Chaves().Count > 0)
            { L("PAREI: o histórico de mudanças da pasta de teste não está vazio (" + Backup.Chaves().Count + "): não é isolado, não desfaço nada"); return 1; }

            // um endereco que não existe: a conferência sai pelo "sem internet"
            File.WriteAllText(Path.Combine(Sistema.PastaDados, "api-url.txt"), "http://127.0.0.1:9/api/mago");
            // Set for this process only; nothing outside it sees the change.
            Environment.SetEnvironmentVariable("MAGO_NOME_INICIO", "Mago Booster TESTE DESFAZER");

            L("--- LEVE: a regra");
            // Trial state with no dates, enough for the trial rule, which ignores expiry and
            // visto.
            var vencida = new Licenciamento.Estado { Teste = true, Tipo = EstadoLicenca.Vencida, Chave = "MAGO-TSTE" };
            ok(TesteGratis.PrecisaDesfazer(vencida, 5, false), "teste vencido com mudanças: desfaz");

            DateTime agoraT = DateTime.UtcNow;
            string arqVisto = Path.Combine(Sistema.PastaDados, "cortesia-paga.txt");
            // Deletes the visto file, writes a visto vistoHa days ago if given, and returns a paid
            // state that expired diasVencida days ago. For example, (Vencida, 1.01, 1.01) was seen
            // just over a day ago, so the one-day grace has ended.
            Func<EstadoLicenca, double, double?, Licenciamento.Estado> paga = (tipo, diasVencida, vistoHa) =>
            {
                try { File.Delete(arqVisto); } catch { }
                if (vistoHa.HasValue) TesteGratis.GravarVisto("MAGO-PAGA", agoraT.AddDays(-vistoHa.Value));
                return new Licenciamento.Estado { Teste = false, Tipo = tipo, Chave = "MAGO-PAGA",
                                                  ExpiraEm = agoraT.AddDays(-diasVencida), Agora = agoraT };
            };
            // a cortesia contada da 1ª vez que ESTE PC viu a conta vencida; enquanto
            // o Mago nunca viu, a contagem está parada
            ok(!TesteGratis.PrecisaDesfazer(paga(EstadoLicenca.Vencida, 0.2, 0.2), 5, false), "chave PAGA vencida há 5 horas: cortesia, não desfaz");
            ok(!TesteGratis.PrecisaDesfazer(paga(EstadoLicenca.Vencida, 0.99, 0.99), 5, false), "chave PAGA vencida há quase 1 dia: ainda cortesia");
            ok(TesteGratis.PrecisaDesfazer(paga(EstadoLicenca.Vencida, 1.01, 1.01), 5, false), "chave PAGA vencida há mais de 1 dia: desfaz");
            // With no visto at all, not even an expiry 30 days old starts the count.
            ok(!TesteGratis.PrecisaDesfazer(paga(EstadoLicenca.Vencida, 30, null), 5, false), "vencida há 30 dias mas o Mago nunca viu: cortesia (não desfaz sem ter avisado)");
            ok(!TesteGratis.PrecisaDesfazer(paga(EstadoLicenca.Vencida, 30, 0.5), 5, false), "vencida há 30 dias, vista há 12 horas: a cortesia conta de quando viu");
            ok(TesteGratis.PrecisaDesfazer(paga(EstadoLicenca.Vencida, 30, 1.01), 5, false), "vencida há 30 dias, vista há mais de 1 dia: desfaz");
            // a data do FUTURO no arquivo não desfaz, e o AnotarVencida conserta
            ok(!TesteGratis.PrecisaDesfazer(paga(EstadoLicenca.Vencida, 5, -3), 5, false), "arquivo da cortesia com data do FUTURO: não desfaz (e AnotarVencida conserta)");
            ok(!TesteGratis.PrecisaDesfazer(paga(EstadoLicenca.SemInternet, 30, 30), 5, false), "chave PAGA sem internet: NUNCA desfaz, mesmo com a data velha");
            ok(!TesteGratis.PrecisaDesfazer(paga(EstadoLicenca.Ativa, 0, null), 5, false), "chave PAGA ativa: não desfaz");
            ok(!TesteGratis.PrecisaDesfazer(paga(EstadoLicenca.Bloqueada, 30, 30), 5, false), "chave PAGA bloqueada: não entra nesta regra");
            ok(!TesteGratis.PrecisaDesfazer(paga(EstadoLicenca.Vencida, 5, 5), 0, false), "chave PAGA vencida sem mudança anotada: nada a fazer");
            ok(!TesteGratis.PrecisaDesfazer(paga(EstadoLicenca.Vencida, 5, 5), 5, true), "chave PAGA já desfeita: não repete");
            // No ExpiraEm and no Agora: a paid key without dates never undoes.
            ok(!TesteGratis.PrecisaDesfazer(new Licenciamento.Estado { Teste = false, Tipo = EstadoLicenca.Vencida, Chave = "MAGO-PAGA" }, 5, false), "chave PAGA vencida sem data: não desfaz");
            // o “visto” guarda a chave — de outra conta, nada vale
            paga(EstadoLicenca.Vencida, 30, 30);
            // The visto written just above belongs to MAGO-PAGA, so a key expired 30 days ago with
            // a different name still has no visto.
            ok(!TesteGratis.PrecisaDesfazer(new Licenciamento.Estado { Teste = false, Tipo = EstadoLicenca.Vencida, Chave = "MAGO-OUTRA", ExpiraEm = agoraT.AddDays(-30), Agora = agoraT }, 5, false), "o 'visto' de uma chave não vale para outra");
            try { File.Delete(arqVisto); } catch { }
            ok(!TesteGratis.PrecisaDesfazer(new Licenciamento.Estado { Teste = true, Tipo = EstadoLicenca.Teste }, 5, false), "teste ainda valendo: não desfaz");
            ok(!TesteGratis.PrecisaDesfazer(vencida, 0, false), "teste vencido sem mudança anotada: nada a fazer");
            ok(!TesteGratis.PrecisaDesfazer(vencida, 5, true), "já desfeito uma vez: não repete");
            ok(!TesteGratis.PrecisaDesfazer(null, 5, false), "sem licença: nada");

            // pausa do dono: a data no futuro trava o desfazer
            Func<double, Licenciamento.Estado> pausada = (horas) =>
            {
                // Expired and seen 5 days ago, so only the pause decides the answer.
                var est = paga(EstadoLicenca.Vencida, 5, 5);
                // 0 leaves the pause unset; a positive number of hours puts the pause end in the
                // future, a negative one in the past.
                est.ReversaoPausadaAte = horas != 0 ? (DateTime?)(agoraT.AddHours(horas)) : null;
                return est;
            };
            ok(!TesteGratis.PrecisaDesfazer(pausada(24), 5, false), "pausa do dono valendo (24 h): chave paga vencida NÃO desfaz");
            ok(!TesteGratis.PrecisaDesfazer(pausada(0.01), 5, false), "pausa quase no fim ainda vale");
            ok(TesteGratis.PrecisaDesfazer(pausada(-0.01), 5, false), "pausa que acabou há segundos: volta a desfazer");
            ok(TesteGratis.PrecisaDesfazer(pausada(-48), 5, false), "pausa que acabou há 2 dias: desfaz (a pausa nunca fica eterna)");
            ok(TesteGratis.PrecisaDesfazer(pausada(0), 5, false), "sem pausa (campo ausente): desfaz como sempre");
            ok(TesteGratis.PagaDeveDesfazer(pausada(0)) && !TesteGratis.PagaDeveDesfazer(pausada(24)) && !TesteGratis.PagaDeveDesfazer(null), "PagaDeveDesfazer concorda com a regra");
            // Trial states undo even with a pause 24 hours ahead.
            ok(TesteGratis.PrecisaDesfazer(new Licenciamento.Estado { Teste = true, Tipo = EstadoLicenca.Vencida, Chave = "MAGO-TSTE", ReversaoPausadaAte = agoraT.AddHours(24), Agora = agoraT }, 5, false), "a pausa NÃO vale para o teste grátis: desfaz ao acabar");
            var nadaAindaConsultado = paga(EstadoLicenca.Vencida, 0.2, 0.2);
            nadaAindaConsultado.ReversaoPausadaAte = agoraT.AddHours(24);
            // Inside the grace, the pause changes nothing, and ReversaoPausada must report it as
            // active.
            ok(!TesteGratis.PrecisaDesfazer(nadaAindaConsultado, 5, false) && nadaAindaConsultado.ReversaoPausada, "pausa com a cortesia ainda correndo: continua sem desfazer");
            var pausaAdiantada = pausada(24);
            // Agora moved 30 hours past the clock while the pause ends at 24, so the pause is
            // judged against the state's Agora and no longer holds.
            pausaAdiantada.Agora = agoraT.AddHours(30);
            ok(TesteGratis.PrecisaDesfazer(pausaAdiantada, 5, false), "passou a hora da pausa pela hora do servidor: desfaz");
            // The impressao value contains a quoted copy of the pause field name, so a reader that
            // searched the raw text would pick up the wrong value; Campo must return the top-level
            // field.
            var respostaMaliciosa = "{\"v\":1,\"resultado\":\"vencida\",\"impressao\":\"x\\\"reversao_pausada_ate\\\":\\\"2099-01-01T00:00:00Z\",\"temas\":false,\"reversao_pausada_ate\":\"2026-10-10T12:00:00.000Z\"}";
            ok(Licenciamento.Campo(respostaMaliciosa, "reversao_pausada_ate") == "2026-10-10T12:00:00.000Z", "leitura do campo: o texto malicioso dentro de 'impressao' não vira pausa");
            // An empty field reads as an empty string, and a missing one as null.
            ok(Licenciamento.Campo("{\"reversao_pausada_ate\":\"\"}", "reversao_pausada_ate") == "" && Licenciamento.Campo("{\"v\":1}", "reversao_pausada_ate") == null, "campo vazio ou ausente: sem pausa");
            // o corpo das chamadas leva o número da versão, com o nome do PC escapado
            string scorpo = Licenciamento.CorpoDaChamada("verificar", "MAGO-AAAA-BBBB", "PC-123", "MEU\"PC", 69);
            // The exact expected body: the PC name's quote is escaped as \", and versao comes last
            // as a bare number.
            ok(scorpo == "{\"acao\":\"verificar\",\"chave\":\"MAGO-AAAA-BBBB\",\"impressao\":\"PC-123\",\"apelido\":\"MEU\\\"PC\",\"versao\":69}", "o corpo leva \"versao\":69 no fim, com o nome do PC escapado: " + scorpo);
            ok(Licenciamento.Campo(scorpo, "chave") == "MAGO-AAAA-BBBB" && Licenciamento.Campo(scorpo, "impressao") == "PC-123" && Licenciamento.Campo(scorpo, "acao") == "verificar", "os campos de sempre continuam legíveis pelo servidor antigo");
            // Versions of 0 or below leave the versao field out.
            ok(!Licenciamento.CorpoDaChamada("verificar", "C", "P", "A", 0).Contains("versao") && !Licenciamento.CorpoDaChamada("verificar", "C", "P", "A", -3).Contains("versao"), "versão impossível (0, negativa) nem vai no corpo");
            // 1234 must appear with no thousands separator, whatever the current culture.
            ok(Licenciamento.CorpoDaChamada("ativar", "C", "P", "A", 1234).EndsWith(",\"versao\":1234}"), "versão de 4 dígitos sai inteira, sem separador de milhar");
            // o nome do processador entra depois da versão. E nome limpo: sem aspas,
            // barra nem controle, e no máximo 80 letras.
            var sCpu = "Intel(R) Core(TM) i3-3110M CPU @ 2.40GHz";
            // The cpu field comes after versao, with the name unchanged because it has nothing to
            // clean.
            string scorpoCpu = Licenciamento.CorpoDaChamada("verificar", "MAGO-AAAA-BBBB", "PC-123", "PC", 69, sCpu);
            ok(scorpoCpu == "{\"acao\":\"verificar\",\"chave\":\"MAGO-AAAA-BBBB\",\"impressao\":\"PC-123\",\"apelido\":\"PC\",\"versao\":69,\"cpu\":\"" + sCpu + "\"}", "o corpo leva \"cpu\" depois da versão: " + scorpoCpu);
            // Empty or whitespace-only processor names add no cpu field.
            ok(Licenciamento.CorpoDaChamada("verificar", "C", "P", "A", 69, null) == Licenciamento.CorpoDaChamada("verificar", "C", "P", "A", 69, null)
               && !Licenciamento.CorpoDaChamada("verificar", "C", "P", "A", 69, "").Contains("cpu") && !Licenciamento.CorpoDaChamada("verificar", "C", "P", "A", 69, "  \t ").Contains("cpu"),
               "sem nome de processador (nulo, vazio ou só espaço) o corpo é igual ao de antes, sem \"cpu\"");
            ok(Licenciamento.CorpoDaChamada("verificar", "C", "P", "A", 0, sCpu).EndsWith(",\"cpu\":\"" + sCpu + "\"}") && !Licenciamento.CorpoDaChamada("verificar", "C", "P", "A", 0, sCpu).Contains("versao"),
               "versão impossível não impede o processador de ir");
            ok(Licenciamento.Campo(scorpoCpu, "chave") == "MAGO-AAAA-BBBB" && Licenciamento.Campo(scorpoCpu, "impressao") == "PC-123" && Licenciamento.Campo(scorpoCpu, "acao") == "verificar",
               "os campos de sempre continuam legíveis com o processador no fim");
            // A name that tries to close the string and inject a second chave field, with a quote,
            // a backslash, a tag and CR, LF, tab and bell characters.
            string scpuMalicioso = Licenciamento.CorpoDaChamada("verificar", "MAGO-AAAA-BBBB", "PC-123", "PC", 69, "X\",\"chave\":\"MAGO-FALSA\\\"<b>\r\n\t\u0007Core");
            ok(Licenciamento.Campo(scpuMalicioso, "chave") == "MAGO-AAAA-BBBB" && !scpuMalicioso.Contains("MAGO-FALSA\"") && !scpuMalicioso.Contains("\n")
               && !scpuMalicioso.Contains("<") && scpuMalicioso.EndsWith("}"),
               "nome malicioso: aspas, barra, tag e controle saem; a chave não é forjada: " + scpuMalicioso);
            ok(Licenciamento.LimparProcessador("  Intel(R)   Core(TM)\ti7   ") == "Intel(R) Core(TM) i7", "espaços e tabulações viram um espaço só");
            // 500 characters are cut to 80; null and a name made only of removed characters both
            // become empty.
            ok(Licenciamento.LimparProcessador(new string('A', 500)).Length == 80 && Licenciamento.LimparProcessador(null) == "" && Licenciamento.LimparProcessador("\"\\<>") == "",
               "no máximo 80 letras; nulo e só-lixo viram vazio");
            // 3000 nomes sorteados: nenhum sai do limite nem quebra o corpo
            var rndCpu = new Random(1510);
            int foraDoLimite = 0, corpoQuebrado = 0, chaveForjada = 0;
            // Pool of the characters the cleanup must remove or collapse: quote, space, CR, LF,
            // tab, bell, backslash and slash.
            string lixo = "\" \n \r \t \u0007 \\ /";
            for (int rodada = 0; rodada < 3000; rodada++)
            {
                var sb = new StringBuilder();
                // Random names of 0 to 159 characters, often longer than the 80-character limit.
                int tamanho = rndCpu.Next(0, 160);
                for (int k = 0; k < tamanho; k++) sb.Append(lixo[rndCpu.Next(lixo.Length)]);
                string s = Licenciamento.LimparProcessador(sb.ToString());
                // A cleaned name must be at most 80 characters, already trimmed, free of quotes,
                // backslashes, angle brackets and control characters, and without double spaces.
                if (s.Length > 80 || s != s.Trim() || s.IndexOfAny(new char[] { '"', '\\', '<', '>', '\r', '\n', '\t', '\u0007' }) >= 0 || s.Contains("  "))
                    foraDoLimite++;
                string corpo = Licenciamento.CorpoDaChamada("verificar", "MAGO-AAAA-BBBB", "PC-123", "PC", 69, sb.ToString());
                // The body must keep its opening fields and closing brace, contain an even number
                // of quotes and no raw control characters.
                if (!corpo.StartsWith("{\"acao\":\"verificar\",\"chave\":\"MAGO-AAAA-BBBB\"") || !corpo.EndsWith("}") || corpo.Count(ch => ch == '"') % 2 != 0 ||
                    corpo.IndexOfAny(new char[] { '\r', '\n', '\t', '\u0007' }) >= 0)
                    corpoQuebrado++;
                if (Licenciamento.Campo(corpo, "chave") != "MAGO-AAAA-BBBB" || Licenciamento.Campo(corpo, "impressao") != "PC-123")
                    chaveForjada++;
            }
            ok(foraDoLimite == 0 && corpoQuebrado == 0 && chaveForjada == 0,
               "3000 nomes sorteados: nenhum passa de 80 letras ou sai sujo (" + foraDoLimite + "), nenhum quebra o corpo (" + corpoQuebrado + "), nenhum forja a chave (" + chaveForjada + ")");
            // Reads this machine's real processor name twice; the second read must return the same
            // cleaned text.
            string scpuReal = Licenciamento.ProcessadorDoPC();
            ok(scpuReal.Length > 0 && scpuReal.Length <= 80 && !scpuReal.Contains("\"") && Licenciamento.ProcessadorDoPC() == scpuReal,
               "neste PC o processador vem do registro (" + scpuReal + "), limpo e igual na segunda leitura");
            // a leitura da pausa: hora UTC, e nada que não seja uma data exata
            var pausaLida = Licenciamento.PausaDaReversao(respostaMaliciosa);
            // The text carries a trailing Z, so the result must have Kind Utc and the exact
            // instant written, unaffected by the PC's time zone.
            ok(pausaLida.HasValue && pausaLida.Value == new DateTime(2026, 10, 10, 12, 0, 0, DateTimeKind.Utc) && pausaLida.Value.Kind == DateTimeKind.Utc,
               "a pausa lida é 10/10/2026 12:00 UTC (a mesma hora em qualquer fuso do PC)");
            // Empty, missing, a null argument, text that is not a date, and a JSON null all give
            // no pause.
            ok(!Licenciamento.PausaDaReversao("{\"reversao_pausada_ate\":\"\"}").HasValue && !Licenciamento.PausaDaReversao("{\"v\":1}").HasValue && !Licenciamento.PausaDaReversao(null).HasValue
               && !Licenciamento.PausaDaReversao("{\"reversao_pausada_ate\":\"amanhã talvez\"}").HasValue && !Licenciamento.PausaDaReversao("{\"reversao_pausada_ate\":null}").HasValue,
               "vazio, ausente, null, texto sem data e lixo: sem pausa");
            // reconferir no servidor antes de desfazer: a pausa que vem de lá trava
            Func<string, Licenciamento.Estado> reconferirAntes = TesteGratis.Reconferir;
            try
            {
                // Makes Reconferir return the given state for any key, then asks whether MAGO-PAGA
                // should still be undone; the visto comes from the pausada helper.
                Func<Licenciamento.Estado, bool> comResposta = (est) =>
                {
                    TesteGratis.Reconferir = (ch) => est;
                    return TesteGratis.PagaContinuaVencida("MAGO-PAGA");
                };
                ok(comResposta(pausada(0)), "reconferiu no servidor: vencida e sem pausa: desfaz");
                ok(!comResposta(pausada(24)), "reconferiu no servidor: veio PAUSADA: NÃO desfaz");
                ok(comResposta(pausada(-1)), "reconferiu: a pausa já tinha acabado: desfaz");
                ok(comResposta(pausada(0)), "servidor fora (cache sem pausa): desfaz como sempre");
            }
            finally { TesteGratis.Reconferir = reconferirAntes; try { File.Delete(arqVisto); } catch { } }

            L("--- MEDIO: 3 mudanças de verdade numa chave de teste do registro");
            // Removes any leftover scratch key without throwing if it is missing, then creates it
            // with JaExistia = 7 as the value from before.
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\CydaZoTesteGratis", false);
            using (var x = Registry.CurrentUser.CreateSubKey(@"Software\CydaZoTesteGratis")) x.SetValue("JaExistia", 7, RegistryValueKind.DWord);

            var ctx = new Contexto { SemHistorico = true, Saida = (s) => L("  " + s) };
            // One change to an existing value and two new values, so the undo has to restore one
            // value and delete two.
            RegPasso.Dword(Raiz, "JaExistia", 1).Aplicar(ctx);
            RegPasso.Dword(Raiz, "Novo1", 1).Aplicar(ctx);
            RegPasso.Dword(Raiz, "Novo2", 0).Aplicar(ctx);
            Backup.Recarregar();
            ok(Backup.Chaves().Count(x => x.Contains("CydaZoTesteGratis")) == 3, "3 mudanças anotadas com o valor de antes");

            // Desfazer returns the number of changes undone, 3 here.
            int n = TesteGratis.Desfazer("MAGO-TSTE", "mago");
            object depois, novo1, novo2;
            using (var x = Registry.CurrentUser.OpenSubKey(@"Software\CydaZoTesteGratis"))
            {
                depois = x.GetValue("JaExistia"); novo1 = x.GetValue("Novo1"); novo2 = x.GetValue("Novo2");
            }
            ok(n == 3 && Convert.ToInt32(depois) == 7 && novo1 == null && novo2 == null, "desfez as 3: o que existia voltou para 7 e o que o Mago criou sumiu");

            Backup.Recarregar();
            ok(Backup.Chaves().Count == 0, "nada mais anotado depois de desfazer");
            // The marker is stored per key, so another key stays unmarked.
            ok(TesteGratis.JaDesfeito("MAGO-TSTE") && !TesteGratis.JaDesfeito("OUTRA-CHAVE"), "marca de 'já desfeito' vale só para aquela chave");
            // Asking again with the real history count and the marker gives no undo.
            ok(!TesteGratis.PrecisaDesfazer(vencida, Backup.Chaves().Count, TesteGratis.JaDesfeito("MAGO-TSTE")), "conferindo de novo: não desfaz outra vez");

            // sem administrador não tenta: espera abrir elevado
            if (!Sistema.EhAdmin()) ok(!TesteGratis.ConferirEDesfazer(vencida), "sem administrador não tenta (espera abrir como admin)");

            // só a renovação da própria chave paga apaga a marca
            ok(TesteGratis.JaDesfeito("MAGO-TSTE"), "marca do teste existe antes");
            // Trial renewal: the marker must stay.
            TesteGratis.LimparMarcaSeRenovou(new Licenciamento.Estado { Teste = true, Tipo = EstadoLicenca.Ativa, Chave = "MAGO-TSTE" });
            ok(TesteGratis.JaDesfeito("MAGO-TSTE"), "marca de TESTE nunca é apagada por renovação");
            TesteGratis.LimparMarcaSeRenovou(new Licenciamento.Estado { Teste = false, Tipo = EstadoLicenca.Vencida, Chave = "MAGO-TSTE" });
            ok(TesteGratis.JaDesfeito("MAGO-TSTE"), "paga ainda vencida: a marca fica");
            TesteGratis.LimparMarcaSeRenovou(new Licenciamento.Estado { Teste = false, Tipo = EstadoLicenca.Ativa, Chave = "OUTRA-CHAVE" });
            ok(TesteGratis.JaDesfeito("MAGO-TSTE"), "renovou OUTRA chave: a marca desta fica");
            // Only a paid Ativa state for the same key removes the marker.
            TesteGratis.LimparMarcaSeRenovou(new Licenciamento.Estado { Teste = false, Tipo = EstadoLicenca.Ativa, Chave = "MAGO-TSTE" });
            ok(!TesteGratis.JaDesfeito("MAGO-TSTE"), "paga renovada: a marca some");

            L("--- PESADO: 200 mudanças");
            // Makes sure no marker file is left over before the heavy run.
            File.Delete(Path.Combine(Sistema.PastaDados, "teste-desfeito.txt"));
            // 200 new values, V0 to V199, holding 1 to 200, all recorded for undo.
            for (int i = 0; i < 200; i++) RegPasso.Dword(Raiz, "V" + i, (uint)(i + 1)).Aplicar(ctx);
            Backup.Recarregar();
            var rel2 = System.Diagnostics.Stopwatch.StartNew();
            int n2 = TesteGratis.Desfazer("MAGO-TSTE2", "mago");
            int restantes;
            using (var x = Registry.CurrentUser.OpenSubKey(@"Software\CydaZoTesteGratis"))
                restantes = x == null ? 0 : x.GetValueNames().Count(v => v.StartsWith("V"));
            ok(n2 == 200 && restantes == 0, "200 mudanças desfeitas em " + rel2.ElapsedMilliseconds + " ms, nenhuma sobrou");

            Registry.CurrentUser.DeleteSubKeyTree(@"Software\CydaZoTesteGratis", false);

            L("--- EXTREMO: chave paga (visto, servidor, aleatório, concorrência, arquivos estragados, ciclos, 1500 mudanças)");
            // An exception in the extreme section becomes one failure, and the cleanup below still
            // runs.
            try { ExtremoPaga(L, ok); }
            catch (Exception ex) { ok(false, "EXCEÇÃO no extremo: " + ex); }

            try { Registry.CurrentUser.DeleteSubKeyTree(@"Software\CydaZoTesteGratis", false); } catch { }
            // Removes the API address file written at the start, so the data folder does not keep
            // pointing at an address nothing answers on.
            try { File.Delete(Path.Combine(Sistema.PastaDados, "api-url.txt")); } catch { }
            L("RESULTADO: " + falhas + " falhas");
            // 0 means every check passed; a setup refusal returned 1 earlier.
            return falhas;
        }

        /// <summary>
        /// Returns null when the scratch key or the value is missing, so the checks can use == null
        /// for "removed".
        /// </summary>
        static object LerReg(string nome)
        {
            using (var x = Registry.CurrentUser.OpenSubKey(@"Software\CydaZoTesteGratis"))
                return x == null ? null : x.GetValue(nome);
        }

        // recria a chave de teste só com o valor "Base"
        static void ZerarReg(int baseValor)
        {
            // Deletes the whole key first, so values from earlier sections cannot survive the
            // reset.
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\CydaZoTesteGratis", false);
            using (var x = Registry.CurrentUser.CreateSubKey(@"Software\CydaZoTesteGratis"))
                x.SetValue("Base", baseValor, RegistryValueKind.DWord);
        }

        // espera até a condição ser verdadeira ou passar `ms` milissegundos
        static bool Espera(Func<bool> cond, int ms)
        {
            // The deadline uses UTC, so local clock or time-zone changes do not move it.
            DateTime ate = DateTime.UtcNow.AddMilliseconds(ms);
            while (DateTime.UtcNow < ate)
            {
                if (cond()) return true;
                Thread.Sleep(50);
            }
            // One last check after the deadline, so a condition that became true during the final
            // sleep still counts.
            return cond();
        }
    }
}
