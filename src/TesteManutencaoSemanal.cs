/*
 * Checks the weekly maintenance end to end without a person at the keyboard. Rodar refuses to run
 * unless MAGO_PASTA_DADOS is set, saves every ManutencaoSemanal hook, runs the requested levels,
 * and then always restores the hooks and deletes the state files, even after an exception. Every
 * level writes to the shared report and counters through Conferir. Leve covers the on/off file and
 * the seven-day rule. Medio swaps every hook for counting fakes and replays each blocking
 * condition. Pesado brings the real hooks back, with cleanup only counted or simulated, then races
 * four threads and plays out 84 days.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace CydaZo
{
    /// <summary>
    /// Testa a MANUTENÇÃO SEMANAL sem ser humano.
    /// Os ganchos de teste (Agora, Pago, Jogando, NaBateria, Admin, LetrasDeSsd, Limpar,
    /// Otimizar) trocam o relógio, a chave, o jogo, a bateria, o
    /// administrador, a leitura dos discos, a limpeza e o TRIM por versões falsas
    /// DENTRO do executável que está rodando.
    ///
    /// No pesado: a chave real sem licença não deixa a manutenção acontecer,
    /// a limpeza real roda em simulação sem apagar nada, só uma de várias
    /// conferidas ao mesmo tempo limpa, e em 84 dias roda uma vez por semana.
    /// </summary>
    public static class TesteManutencaoSemanal
    {
        /// <summary>
        /// Report text and pass/fail tallies shared by every level. Rodar resets them at the start
        /// of each run, and only the calling thread ever reaches Conferir, so plain increments are
        /// enough.
        /// </summary>
        static StringBuilder rel;
        static int ok, falhas;

        // Os ganchos originais são guardados no começo e colocados de volta no fim.
        static Func<Contexto, LimpezaRapida.Resultado> limparPadrao;
        static Func<DateTime> agoraPadrao;
        static Func<bool> pagoPadrao, jogandoPadrao, bateriaPadrao, adminPadrao;
        static Func<List<string>> letrasPadrao;
        static Action<string, Contexto> otimizarPadrao;

        /// <summary>
        /// Records one check. A true condition adds to ok and a false one to falhas; the two
        /// prefixes have equal width so the report's columns line up.
        /// </summary>
        static void Conferir(bool c, string t)
        {
            if (c) ok++; else falhas++;
            rel.AppendLine((c ? "  OK    " : "  FALHA ") + t);
        }

        static string Arq(string nome) { return Path.Combine(Sistema.PastaDados, nome); }

        static void Zerar()
        {
            // Removes both the on/off file and the notes file, so afterwards the maintenance reads
            // as off and never run. Errors such as a missing or locked file are swallowed so
            // cleanup never aborts a level.
            foreach (string a in new[] { "manutencao-semanal.txt", "avisos.txt" })
                try { File.Delete(Arq(a)); } catch { }
        }

        static void Guardar()
        {
            // Must run before any fake is installed. Otherwise the copies saved here would already
            // be fakes, and Devolver would leave fakes in place after the run.
            limparPadrao = ManutencaoSemanal.Limpar;
            agoraPadrao = ManutencaoSemanal.Agora;
            pagoPadrao = ManutencaoSemanal.Pago;
            jogandoPadrao = ManutencaoSemanal.Jogando;
            bateriaPadrao = ManutencaoSemanal.NaBateria;
            adminPadrao = ManutencaoSemanal.Admin;
            letrasPadrao = ManutencaoSemanal.LetrasDeSsd;
            otimizarPadrao = ManutencaoSemanal.Otimizar;
        }

        static void Devolver()
        {
            // Puts back exactly the delegates Guardar captured. It runs in Rodar's finally and at
            // the start of Pesado, which needs the real hooks.
            ManutencaoSemanal.Limpar = limparPadrao;
            ManutencaoSemanal.Agora = agoraPadrao;
            ManutencaoSemanal.Pago = pagoPadrao;
            ManutencaoSemanal.Jogando = jogandoPadrao;
            ManutencaoSemanal.NaBateria = bateriaPadrao;
            ManutencaoSemanal.Admin = adminPadrao;
            ManutencaoSemanal.LetrasDeSsd = letrasPadrao;
            ManutencaoSemanal.Otimizar = otimizarPadrao;
        }

        // Tudo falso: relógio, chave, jogo, bateria, administrador, discos, limpeza, TRIM.
        static int limpezas;
        /// <summary>
        /// Counts cleanups that ran while TrabalhoEmAndamento.Algum() was true, which lets Medio
        /// show that the work marker is held during the cleanup itself.
        /// </summary>
        static int trabalhandoNaLimpeza;
        static List<string> trims;
        /// <summary>
        /// The fake clock. The Agora hook reads this field on every call, so reassigning it moves
        /// time for the maintenance without reinstalling the hook; any scenario that moves it sets
        /// it back to the same morning.
        /// </summary>
        static DateTime dia = new DateTime(2026, 10, 12, 10, 0, 0);   // dia fixo, 10 horas

        static void Falsos()
        {
            // Resets the counters as well as the hooks, so every scenario counts cleanups, marked
            // cleanups and TRIM letters from zero.
            limpezas = 0;
            trabalhandoNaLimpeza = 0;
            trims = new List<string>();
            ManutencaoSemanal.Agora = () => dia;
            ManutencaoSemanal.Pago = () => true;
            ManutencaoSemanal.Jogando = () => false;
            ManutencaoSemanal.NaBateria = () => false;
            ManutencaoSemanal.Admin = () => true;
            ManutencaoSemanal.LetrasDeSsd = () => new List<string> { "C:", "E:" };
            ManutencaoSemanal.Limpar = c =>
            {
                limpezas++;
                if (TrabalhoEmAndamento.Algum()) trabalhandoNaLimpeza++;
                // A fixed fake result: 5L << 20 is 5,242,880 bytes freed on disk and 1L << 20 is
                // 1,048,576 bytes of memory, reported as run with administrator rights.
                return new LimpezaRapida.Resultado { Disco = 5L << 20, Memoria = 1L << 20, Admin = true };
            };
            // TRIM falso: anota a letra e sai — não toca disco algum.
            ManutencaoSemanal.Otimizar = (letra, c) => trims.Add(letra);
        }

        static Contexto Ctx(List<string> log, bool simulacao = false)
        {
            // SemHistorico is set and the output is routed into the caller's list through Saida,
            // so the tests can search the lines a run produced; simulacao sets Contexto.Simulacao.
            return new Contexto { SemHistorico = true, Simulacao = simulacao, Saida = log.Add };
        }

        public static int Rodar(string relatorio, string nivel)
        {
            rel = new StringBuilder();
            ok = falhas = 0;
            // Refuses when MAGO_PASTA_DADOS is unset or empty, so the state files the tests delete
            // and rewrite are never those of a real install; exit code 2 marks the refusal.
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("MAGO_PASTA_DADOS")))
            {
                File.WriteAllText(relatorio, "Recusado: rode com MAGO_PASTA_DADOS apontando para uma pasta de teste.");
                return 2;
            }
            // Called before the try, so the finally can always restore the saved hooks, whichever
            // level throws.
            Guardar();
            try
            {
                if (nivel == "leve" || nivel == "todos") Leve();
                if (nivel == "medio" || nivel == "todos") Medio();
                if (nivel == "pesado" || nivel == "todos") Pesado();
            }
            catch (Exception e) { falhas++; rel.AppendLine("  FALHA exceção: " + e); }
            finally { Devolver(); Zerar(); }
            rel.AppendLine("RESULTADO: " + ok + " ok, " + falhas + " falha(s)");
            File.WriteAllText(relatorio, rel.ToString(), Encoding.UTF8);
            // Exit code 0 when every check passed, 1 when at least one failed or an exception was
            // caught.
            return falhas == 0 ? 0 : 1;
        }

        // ------------------------------------------------------------------ leve

        static void Leve()
        {
            rel.AppendLine("[LEVE] interruptor e regra dos 7 dias");
            // Falsos installs the fake clock, which the due-date checks and Avisos.Anotar calls
            // below rely on.
            Falsos(); Zerar();

            Conferir(!ManutencaoSemanal.Ligado(), "sem arquivo: desligada por padrão");
            Conferir(!ManutencaoSemanal.Devida(), "desligada nunca está devida");

            ManutencaoSemanal.Ligar(true);
            Conferir(ManutencaoSemanal.Ligado(), "ligar grava e lê de volta");
            ManutencaoSemanal.Ligar(false);
            Conferir(!ManutencaoSemanal.Ligado(), "desligar grava e lê de volta");

            // The content includes a NUL and a control character, so the file cannot be read as a
            // normal key=value line.
            File.WriteAllText(Arq("manutencao-semanal.txt"), "lixo sem sentido\n\0\x01");
            Conferir(!ManutencaoSemanal.Ligado(), "arquivo estragado vale como desligada");
            File.WriteAllText(Arq("manutencao-semanal.txt"), "ligado=1");
            Conferir(ManutencaoSemanal.Ligado(), "arquivo mínimo 'ligado=1' vale");

            ManutencaoSemanal.Ligar(true);
            // Deleting the notes file leaves only the on/off file, so "never ran" is the starting
            // state.
            ZerarAvisos();
            Conferir(ManutencaoSemanal.Devida(), "ligada e nunca rodou: devida");
            Conferir(!ManutencaoSemanal.Ultima().HasValue, "nunca rodou: sem data");

            // Each Anotar rewrites the "manutencao" entry with a new date. Traced: 0 and 6 days
            // ago are not due, while 7 and 40 days ago are due, so the expected boundary is seven
            // whole days or more.
            Avisos.Anotar("manutencao", "x", dia);
            Conferir(!ManutencaoSemanal.Devida(), "rodou hoje: não está devida");
            Conferir(ManutencaoSemanal.Ultima() == dia.Date, "a data anotada é a de hoje");
            Avisos.Anotar("manutencao", "x", dia.AddDays(-6));
            Conferir(!ManutencaoSemanal.Devida(), "rodou há 6 dias: ainda não");
            Avisos.Anotar("manutencao", "x", dia.AddDays(-7));
            Conferir(ManutencaoSemanal.Devida(), "rodou há 7 dias: devida");
            Avisos.Anotar("manutencao", "x", dia.AddDays(-40));
            Conferir(ManutencaoSemanal.Devida(), "PC ficou desligado 40 dias: roda no próximo logon");

            // The entry's date part cannot be parsed and the rest is noise; the test expects this
            // to read as no record at all, hence due with no date.
            File.WriteAllText(Arq("avisos.txt"), "manutencao=data-estragada|x\n===\nlixo");
            Conferir(ManutencaoSemanal.Devida() && !ManutencaoSemanal.Ultima().HasValue,
                "avisos.txt estragado vale como vazio: devida");

            Conferir(ManutencaoSemanal.Resumo().StartsWith("Ligada"), "o resumo diz Ligada");
            ManutencaoSemanal.Ligar(false);
            Conferir(ManutencaoSemanal.Resumo().StartsWith("Desligada"), "o resumo diz Desligada");

            ZerarAvisos();
            // A second key written before the maintenance entry proves that noting the run keeps
            // unrelated entries.
            Avisos.Anotar("lixo", "1", dia);
            Avisos.Anotar("manutencao", "x", dia);
            var anot = Avisos.LerAnotado();
            Conferir(anot.ContainsKey("lixo") && anot.ContainsKey("manutencao"),
                "anotar a manutenção não apaga os outros avisos do arquivo");
        }

        static void ZerarAvisos()
        {
            try { File.Delete(Arq("avisos.txt")); } catch { }
        }

        // ----------------------------------------------------------------- médio

        static void Medio()
        {
            rel.AppendLine("[MEDIO] cada trava, com ganchos falsos");
            var log = new List<string>();
            Falsos(); Zerar();

            // A rodada de hoje: limpeza + TRIM nos dois SSD, anotada como manutenção.
            ManutencaoSemanal.Ligar(true);
            // First run with every fake passing: the test expects one cleanup, TRIM on both fake
            // letters in order, and the day recorded.
            string msg = ManutencaoSemanal.Rodar(Ctx(log));
            Conferir(msg != null && msg.StartsWith("Manutenção semanal feita."), "rodada normal devolve o recado: " + msg);
            Conferir(limpezas == 1, "limpou uma vez");
            Conferir(string.Join(",", trims) == "C:,E:", "TRIM nos dois SSD: " + string.Join(",", trims));
            Conferir(msg != null && msg.Contains("SSD otimizado"), "o recado fala do SSD");
            Conferir(ManutencaoSemanal.Ultima() == dia.Date && !ManutencaoSemanal.Devida(), "anotou o dia e não está mais devida");
            // trabalhandoNaLimpeza == 1 means the marker was held while Limpar ran; Algum() false
            // afterwards means it was released.
            Conferir(trabalhandoNaLimpeza == 1 && !TrabalhoEmAndamento.Algum(),
                "durante a limpeza a troca de versão via trabalho em andamento; depois liberou");
            Conferir(Avisos.LerAnotado().ContainsKey("manutencao") &&
                     Avisos.LerAnotado()["manutencao"].Contains("SSD"), "o detalhe anotado conta o que foi feito");

            // Mesmo dia de novo: não repete.
            Conferir(ManutencaoSemanal.Rodar(Ctx(log)) == null && limpezas == 1, "segunda chamada no mesmo dia: não repete");
            // +6 dias: ainda não. +7: roda.
            dia = dia.AddDays(6);
            Conferir(ManutencaoSemanal.Rodar(Ctx(log)) == null && limpezas == 1, "6 dias depois: ainda não");
            dia = dia.AddDays(1);
            Conferir(ManutencaoSemanal.Rodar(Ctx(log)) != null && limpezas == 2, "7 dias depois: roda de novo");
            // The clock goes back to the starting morning so the following scenarios start from
            // the same day.
            dia = new DateTime(2026, 10, 12, 10, 0, 0);

            // Desligada: nada.
            Falsos(); Zerar();
            ManutencaoSemanal.Ligar(false);
            Conferir(ManutencaoSemanal.Rodar(Ctx(log)) == null && limpezas == 0 && trims.Count == 0, "desligada: não faz nada");

            // Sem chave paga: não faz manutenção NENHUMA e não gasta a semana.
            Falsos(); Zerar();
            ManutencaoSemanal.Ligar(true);
            // Set after Falsos so only the paid-key check fails; Devida staying true shows a
            // blocked run does not record the week.
            ManutencaoSemanal.Pago = () => false;
            Conferir(ManutencaoSemanal.Rodar(Ctx(log)) == null && limpezas == 0 && trims.Count == 0, "sem chave paga: não roda");
            Conferir(ManutencaoSemanal.Devida(), "sem chave paga: a semana não foi gasta (renovou, roda)");
            // Chave voltou: roda na próxima conferida.
            ManutencaoSemanal.Pago = () => true;
            Conferir(ManutencaoSemanal.Rodar(Ctx(log)) != null, "renovou a chave: roda na conferida seguinte");

            // Jogo aberto ou tela cheia: nada, e a semana não é gasta.
            Falsos(); Zerar();
            ManutencaoSemanal.Ligar(true);
            ManutencaoSemanal.Jogando = () => true;
            Conferir(ManutencaoSemanal.Rodar(Ctx(log)) == null && limpezas == 0 && trims.Count == 0, "jogo aberto ou tela cheia: não roda");
            Conferir(ManutencaoSemanal.Devida(), "jogando: a semana não foi gasta");
            ManutencaoSemanal.Jogando = () => false;
            Conferir(ManutencaoSemanal.Rodar(Ctx(log)) != null && limpezas == 1, "fechou o jogo: roda");

            // Bateria: não roda e não gasta a semana.
            Falsos(); Zerar();
            ManutencaoSemanal.Ligar(true);
            ManutencaoSemanal.NaBateria = () => true;
            Conferir(ManutencaoSemanal.Rodar(Ctx(log)) == null && limpezas == 0 && trims.Count == 0 && ManutencaoSemanal.Devida(),
                "notebook na bateria: não roda e não gasta a semana");

            // Sem administrador: limpeza + anotação, SEM o TRIM (ele precisa de admin).
            Falsos(); Zerar();
            ManutencaoSemanal.Ligar(true);
            ManutencaoSemanal.Admin = () => false;
            // The log is cleared so the Any search below sees only this run's lines.
            log.Clear();
            string msgNaoAdmin = ManutencaoSemanal.Rodar(Ctx(log));
            Conferir(msgNaoAdmin != null && limpezas == 1 && trims.Count == 0, "sem administrador: limpa e não manda o TRIM");
            Conferir(log.Any(l => l.Contains("sem administrador")), "sem administrador: o histórico diz por quê");
            Conferir(msgNaoAdmin != null && !msgNaoAdmin.Contains("SSD otimizado"), "sem administrador: o recado não promete SSD");

            // Todos HD: limpeza e anotação, mas SEM o TRIM.
            Falsos(); Zerar();
            ManutencaoSemanal.Ligar(true);
            ManutencaoSemanal.LetrasDeSsd = () => new List<string>();
            string msgNaoSsd = ManutencaoSemanal.Rodar(Ctx(log));
            Conferir(msgNaoSsd != null && limpezas == 1 && trims.Count == 0 && !msgNaoSsd.Contains("SSD"),
                "só HD: limpa e não mexe no disco (o Windows já desfragmenta)");

            // Limpeza rápida já rodando: adia, e nem tenta mandar o TRIM.
            Falsos(); Zerar();
            ManutencaoSemanal.Ligar(true);
            // The fake still counts the call before returning null, so the check relies on trims
            // and Devida rather than on limpezas.
            ManutencaoSemanal.Limpar = c => { limpezas++; return null; };
            Conferir(ManutencaoSemanal.Rodar(Ctx(log)) == null && trims.Count == 0 && ManutencaoSemanal.Devida(),
                "limpeza rápida já rodando: adia, sem TRIM e sem anotar");

            // Limpeza que lança exceção: faz o TRIM, avisa, anota a semana (que não
            // volte amanhã) e devolve o recado em vez de explodir.
            Falsos(); Zerar();
            ManutencaoSemanal.Ligar(true);
            // Unlike the null case, an exception is expected to be turned into a message while
            // TRIM still runs on both letters and the week is recorded.
            ManutencaoSemanal.Limpar = c => { throw new InvalidOperationException("falhou de propósito"); };
            string msgErro = ManutencaoSemanal.Rodar(Ctx(log));
            Conferir(msgErro != null && msgErro.Contains("A limpeza não terminou") && trims.Count == 2 && !ManutencaoSemanal.Devida(),
                "limpeza com erro: faz o TRIM, avisa e anota a semana");
            Conferir(!TrabalhoEmAndamento.Algum(), "limpeza com erro: a marca de trabalho foi solta");

            // TRIM falha em um disco: o outro roda.
            Falsos(); Zerar();
            ManutencaoSemanal.Ligar(true);
            // Throwing on "C:" before Add means only letters that succeed reach trims; "E:" alone
            // shows the loop goes on after a failing disk.
            ManutencaoSemanal.Otimizar = (letra, c) =>
            {
                if (letra == "C:") throw new InvalidOperationException("disco ocupado");
                trims.Add(letra);
            };
            string msgParcial = ManutencaoSemanal.Rodar(Ctx(log));
            Conferir(msgParcial != null && string.Join(",", trims) == "E:", "TRIM falha em um disco: o outro roda");

            // WMI fora do ar: não tem como saber se tem SSD — limpa mesmo assim.
            Falsos(); Zerar();
            ManutencaoSemanal.Ligar(true);
            ManutencaoSemanal.LetrasDeSsd = () => { throw new InvalidOperationException("WMI fora"); };
            Conferir(ManutencaoSemanal.Rodar(Ctx(log)) != null && limpezas == 1, "WMI fora do ar: limpa mesmo assim");

            // Simulação: percorre tudo e não anota a semana.
            Falsos(); Zerar();
            ManutencaoSemanal.Ligar(true);
            // Admin is false, yet two TRIM letters are expected: in simulation the run is expected
            // to walk the TRIM step anyway, and Devida staying true shows the week is not spent.
            ManutencaoSemanal.Admin = () => false;
            string msgSim = ManutencaoSemanal.Rodar(Ctx(log, true));
            Conferir(msgSim != null && limpezas == 1 && trims.Count == 2 && ManutencaoSemanal.Devida(),
                "simulação: percorre tudo e não gasta a semana");

            // Outra rodada em andamento (trava ocupada): não roda em cima.
            Falsos(); Zerar();
            ManutencaoSemanal.Ligar(true);
            // Handshake: segurou tells the main thread the mutex is held before Rodar is called,
            // and soltar lets the holder release it. Join makes sure it is released before the
            // second Rodar.
            var segurou = new ManualResetEvent(false);
            var soltar = new ManualResetEvent(false);
            // A dedicated thread holds the mutex, since a mutex must be released by the thread
            // that acquired it.
            var segurador = new Thread(() =>
            {
                // The test relies on this name, including the optional MAGO_TESTE_SUFIXO suffix,
                // being the lock Rodar takes.
                using (var m = new Mutex(false, "Local\\CydaZoManutencao" + (Environment.GetEnvironmentVariable("MAGO_TESTE_SUFIXO") ?? "")))
                {
                    m.WaitOne();
                    segurou.Set();
                    soltar.WaitOne();
                    m.ReleaseMutex();
                }
            }) { IsBackground = true };
            segurador.Start();
            segurou.WaitOne();
            Conferir(ManutencaoSemanal.Rodar(Ctx(log)) == null && limpezas == 0, "outra rodada em andamento (trava segurada): não roda em cima");
            soltar.Set();
            segurador.Join();
            Conferir(ManutencaoSemanal.Rodar(Ctx(log)) != null && limpezas == 1, "trava solta: roda");
            Conferir(!TrabalhoEmAndamento.Algum(), "terminou: a marca de trabalho em andamento está livre");
        }

        // ----------------------------------------------------------------- pesado

        static void Pesado()
        {
            rel.AppendLine("[PESADO] ganchos reais em simulação, chave real e threads ao mesmo tempo");
            // Restores every real hook, including the real Pago and Admin; only clock, game and
            // battery are faked, so the paid-key check below uses the real key in the test folder.
            Devolver(); Zerar();
            ManutencaoSemanal.Ligar(true);
            ManutencaoSemanal.Agora = () => dia;
            ManutencaoSemanal.Jogando = () => false;
            ManutencaoSemanal.NaBateria = () => false;
            var log = new List<string>();

            // Chave real da pasta de teste; a limpeza e o TRIM só contam as chamadas.
            int chamadasReais = 0;
            // Cleanup and TRIM are only counted here, so chamadasReais == 0 proves neither was
            // reached while the key had no license.
            ManutencaoSemanal.Limpar = c => { chamadasReais++; return new LimpezaRapida.Resultado(); };
            ManutencaoSemanal.Otimizar = (l, c) => chamadasReais++;
            ManutencaoSemanal.LetrasDeSsd = () => new List<string> { "C:" };
            // Sem chave paga não roda e não gasta a semana.
            Conferir(ManutencaoSemanal.Rodar(Ctx(log)) == null && ManutencaoSemanal.Devida() && chamadasReais == 0,
                "chave real da pasta de teste (sem licença): não roda, não chama a limpeza e não gasta a semana");

            // Real cleanup, TRIM and disk reading return; the runs below use simulation, so
            // nothing is deleted or optimized.
            ManutencaoSemanal.Limpar = limparPadrao;
            ManutencaoSemanal.Otimizar = otimizarPadrao;
            ManutencaoSemanal.LetrasDeSsd = letrasPadrao;
            List<string> ssds = null;
            string erroSsds = null;
            try { ssds = ManutencaoSemanal.LetrasDeSsd(); }
            catch (Exception e) { erroSsds = e.Message; }
            // Every letter returned must be two characters ending in a colon; the label shows
            // either the error message or the letters found.
            Conferir(erroSsds == null && ssds != null && ssds.All(l => l.Length == 2 && l[1] == ':'),
                "leitura real dos discos: " + (erroSsds ?? "SSD com letra = " + (ssds.Count == 0 ? "nenhum" : string.Join(",", ssds))));

            // Simulação real: percorre tudo, não apaga nada e não anota a semana; a pasta
            // temporária do usuário continua com o arquivo velho.
            string canario = Path.Combine(Path.GetTempPath(), "mago-semanal-canario-" + Guid.NewGuid().ToString("N") + ".tmp");
            // The canary is backdated 90 days so it looks old; finding it still there after the
            // simulated run shows nothing in the temp folder was deleted.
            File.WriteAllText(canario, "nao apague");
            File.SetLastWriteTime(canario, DateTime.Now.AddDays(-90));
            // Key and administrator are forced to pass so the simulated run walks every step.
            ManutencaoSemanal.Pago = () => true;
            ManutencaoSemanal.Admin = () => true;
            log.Clear();
            string msgSim = ManutencaoSemanal.Rodar(Ctx(log, true));
            Conferir(msgSim != null && msgSim.StartsWith("Manutenção semanal feita."), "rodada real em simulação devolve o recado: " + msgSim);
            Conferir(log.Any(l => l.Contains("LIMPEZA RÁPIDA (simulação)")), "a limpeza real rodou em simulação");
            Conferir(log.Any(l => l == "> Temporários do usuário") &&
                     !log.Any(l => l.Contains("Cache do Windows Update")),
                "a semanal limpa os temporários mas NÃO mexe no Cache do Windows Update (para o serviço)");
            Conferir(LimpezaRapida.Itens().Any(i => i.Nome == "Cache do Windows Update"),
                "o item continua na limpeza rápida de sempre (Alt+L), só fica fora da semanal");
            // Passes at once with no SSD letters. Otherwise each SSD must produce exactly one
            // logged line containing "defrag " and "/O", and no more.
            Conferir(ssds == null || ssds.Count == 0 ||
                     log.Count(l => l.Contains("defrag ") && l.Contains("/O")) == ssds.Count,
                "o TRIM real só registrou o comando, uma vez por SSD");
            Conferir(File.Exists(canario), "arquivo-canário velho na pasta temporária continua lá (simulação não apaga nada)");
            try { File.Delete(canario); } catch { }
            Conferir(ManutencaoSemanal.Devida(), "simulação não gastou a semana");

            // Quatro threads conferindo a mesma coisa ao mesmo tempo: só uma limpa.
            Falsos(); Zerar();
            ManutencaoSemanal.Ligar(true);
            // Interlocked because four threads may call this at once. The 400 ms sleep keeps the
            // first run busy while the others check, so the lock and the date are what stop them.
            ManutencaoSemanal.Limpar = c => { Interlocked.Increment(ref limpezas); Thread.Sleep(400); return new LimpezaRapida.Resultado { Admin = true }; };
            var resultados = new string[4];
            var threads = new Thread[4];
            // Start gate: every thread blocks on largada until Set, so all four call Rodar as
            // close together as possible.
            var largada = new ManualResetEvent(false);
            for (int k = 0; k < 4; k++)
            {
                // A per-iteration copy of k, so each lambda writes its own slot in resultados.
                int ki = k;
                threads[k] = new Thread(() => { largada.WaitOne(); resultados[ki] = ManutencaoSemanal.Rodar(Ctx(new List<string>())); })
                { IsBackground = true };
                threads[k].Start();
            }
            largada.Set();
            foreach (var t in threads) t.Join();
            Conferir(limpezas == 1 && resultados.Count(s => s != null) == 1,
                "quatro conferidas ao mesmo tempo: só uma limpa (limpezas=" + limpezas + ")");
            // trims comes from Falsos' fake, which lists two letters, so 2 means a single TRIM
            // pass.
            Conferir(trims.Count == 2 && !TrabalhoEmAndamento.Algum(), "e só uma mandou o TRIM; a marca de trabalho ficou livre");

            // Três conferidas por dia durante 84 dias: exatamente uma rodada por
            // semana (84 dias = 12 semanas).
            Falsos(); Zerar();
            ManutencaoSemanal.Ligar(true);
            // Starts at 9h, so three check-ins a day are expected to stay within the same date.
            var comeco = new DateTime(2026, 10, 12, 9, 0, 0);
            int rodou = 0;
            for (int d = 0; d < 84; d++)
                for (int hora = 0; hora < 3; hora++)
                {
                    // Each day gets three calls spaced by MinutosEntreConferidas; only the first
                    // call on a due day may run, and later ones that day find it already recorded.
                    dia = comeco.AddDays(d).AddMinutes(hora * ManutencaoSemanal.MinutosEntreConferidas);   // mesmo dia: repetição anula
                    if (ManutencaoSemanal.Rodar(Ctx(new List<string>())) != null) rodou++;
                }
            // Traced: runs fall on days 0, 7, 14, …, 77, which is 12 days inside 0..83, and each
            // run calls the fake cleanup once, so both counts must equal 12.
            Conferir(rodou == 12 && limpezas == 12, "84 dias com 3 conferidas por dia: exatamente 12 rodadas (" + rodou + ")");
            // The clock is reset so a later call into these levels starts from the usual morning.
            dia = new DateTime(2026, 10, 12, 10, 0, 0);
        }
    }
}
