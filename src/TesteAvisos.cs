using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace CydaZo
{
    // Prova dos avisos do dono, no PC de verdade: os textos por estagio do plano e da renovacao
    // automatica, a cortesia de 1 dia com o plano pausado, 1 aviso por dia, jogo aberto,
    // atualizacao sem internet, tarefa agendada criada sem administrador (com o nome trocado para
    // nao estragar a do Mago de verdade). A regra que decide quando mostra esta em Avisos.
    // Niveis: leve, medio, pesado, saude, todos ou demo.
    public static class TesteAvisos
    {
        /// <summary>
        /// One gibibyte in bytes (1024^3). Sizes below are written as N * GB, so 5L * GB is
        /// 5368709120 bytes.
        /// </summary>
        const long GB = 1073741824L;
        /// <summary>
        /// Shared report and counters: Rodar resets all three at the start of each run, so running
        /// two levels at the same time would mix their results.
        /// </summary>
        static StringBuilder rel;
        static int ok, falhas;

        static void Conferir(bool c, string t)
        {
            // Every check is counted exactly once, so ok + falhas always equals the number of
            // lines written to the report.
            if (c) ok++; else falhas++;
            rel.AppendLine((c ? "  OK    " : "  FALHA ") + t);
        }

        static Licenciamento.Estado Plano(EstadoLicenca tipo, int diasAteVencer, bool teste = false)
        {
            // Agora is the reference clock in UTC, separate from the local "agora" that the checks
            // pass to Decidir, so the two clocks can be set apart on purpose.
            DateTime agora = DateTime.UtcNow;
            // The due moment is local 20:00 on the target day, converted to UTC. With
            // diasAteVencer = 3 and today being the 10th, it falls on the 13th at 20:00 local, so
            // the day count is the same no matter what hour the test runs.
            DateTime venc = DateTime.Now.Date.AddDays(diasAteVencer).AddHours(20).ToUniversalTime();
            return new Licenciamento.Estado { Tipo = tipo, Chave = "MAGO-TESTE-0001", ExpiraEm = venc, Teste = teste, Agora = agora };
        }
        /// <summary>
        /// Notas has two lines so the checks can show that only the first line, "Som do PC pelo
        /// celular.", reaches the notice text.
        /// </summary>
        static Novidade Nova(int versao) { return new Novidade { Versao = versao, Notas = "Som do PC pelo celular.\nOutra coisa.", Url = "https://x", Sha256 = "x" }; }
        /// <summary>
        /// "nada" stands for an empty list, and several titles are joined with " + ", so one string
        /// comparison checks both the order and the count.
        /// </summary>
        static string Titulos(List<Avisos.Aviso> l) { return l.Count == 0 ? "nada" : string.Join(" + ", l.Select(a => a.Titulo)); }

        public static int Rodar(string relatorio, string nivel)
        {
            rel = new StringBuilder(); ok = falhas = 0;
            // Sem a pasta de teste o programa gravaria na pasta de dados de verdade do PC: recusa.
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("MAGO_PASTA_DADOS")))
            {
                File.WriteAllText(relatorio, "Recusado: rode com MAGO_PASTA_DADOS apontando para uma pasta de teste.");
                // Exit code 2 means "refused", 1 means some check failed and 0 means everything
                // passed. The refusal happens before any level touches files.
                return 2;
            }
            try
            {
                // Demo writes no pass/fail lines and always returns 0, even though it writes and
                // deletes the undo mark in the data folder.
                if (nivel == "demo") { Demo(); File.WriteAllText(relatorio, "demo mostrada"); return 0; }
                if (nivel == "leve" || nivel == "todos") Leve();
                if (nivel == "medio" || nivel == "todos") Medio();
                if (nivel == "pesado" || nivel == "todos") Pesado();
                if (nivel == "saude" || nivel == "todos") SaudeDoPc();
            }
            catch (Exception e) { falhas++; rel.AppendLine("  FALHA exceção: " + e); }
            rel.AppendLine("RESULTADO: " + ok + " ok, " + falhas + " falha(s)");
            // The report is written as UTF-8 because the result texts contain accents and the
            // degree sign.
            File.WriteAllText(relatorio, rel.ToString(), Encoding.UTF8);
            return falhas == 0 ? 0 : 1;
        }

        // --- leve: so a logica -----------------------------------------------------------------
        static void Leve()
        {
            rel.AppendLine("[LEVE] quando cada aviso aparece");
            DateTime agora = DateTime.Now;
            // The due-date checks pass no update, no notes (Nada) and no health data, so only the
            // plan notice can show up.
            Func<Licenciamento.Estado, string> t = e => Titulos(Avisos.Decidir(e, null, Nada, agora, null));

            // Plano: 5 dias, nada; a partir de 3, avisa o que acontece se nao renovar,
            // dali cresce ate vencido.
            Conferir(t(Plano(EstadoLicenca.Ativa, 5)) == "nada", "plano com 5 dias: nada");
            Conferir(t(Plano(EstadoLicenca.Ativa, 3)) == "Seu plano vence em 3 dias", "plano com 3 dias: " + t(Plano(EstadoLicenca.Ativa, 3)));
            Conferir(t(Plano(EstadoLicenca.Ativa, 1)) == "Seu plano vence amanhã", "plano vence amanhã");
            Conferir(t(Plano(EstadoLicenca.Ativa, 0)) == "Seu plano vence hoje", "plano vence hoje");
            Conferir(t(Plano(EstadoLicenca.Vencida, -2)) == "Seu plano venceu", "plano vencido há 2 dias: venceu");
            // Vencido ha 10 dias: sem o Mago nunca ter visto, ainda mostra "venceu" (nao some
            // sem avisar ninguem). Depois de ter visto e passado a cortesia, ai para.
            Licenciamento.Estado vl10 = Plano(EstadoLicenca.Vencida, -10);
            // This check must run before GravarVisto below: the "seen" note on its own is what
            // turns "venceu" into "nada".
            Conferir(t(vl10) == "Seu plano venceu", "vencido há 10 dias e o Mago nunca viu: ainda avisa (a cortesia é de 1 dia a partir de quando viu)");
            // The note records that the key was seen expired one hour after it expired, ten days
            // ago, so the one-day grace is long over.
            TesteGratis.GravarVisto(vl10.Chave, vl10.ExpiraEm.Value.AddHours(1));
            Conferir(t(vl10) == "nada", "vencido há 10 dias, cortesia já vivida: para de avisar");
            // Deletes the "seen" note so the next checks start as "never seen".
            try { File.Delete(Path.Combine(Sistema.PastaDados, "cortesia-paga.txt")); } catch { }
            // Unlike t, this returns the body text of the first notice, which is where the grace
            // and undo texts differ.
            Func<Licenciamento.Estado, string> c = e => { var l = Avisos.Decidir(e, null, Nada, agora, null); return l.Count == 0 ? "nada" : l[0].Texto; };
            Conferir(c(Plano(EstadoLicenca.Ativa, 3)).StartsWith(
                "Quando vencer, o Mago desfaz as otimizações e seu PC volta a ficar lento como estava antes."),
                "1º momento (vence em 3 dias): conta o que acontece se não renovar");
            // 2º momento: vencida e vista agora ha menos de 1 dia = cortesia de 1 dia, o Mago
            // ainda nem desfez nada.
            DateTime vencHoje1min = DateTime.Now.Date.AddMinutes(-1).ToUniversalTime();
            var vh = new Licenciamento.Estado { Tipo = EstadoLicenca.Vencida, Chave = "MAGO-TESTE-0001", ExpiraEm = vencHoje1min, Teste = false, Agora = DateTime.UtcNow };
            Conferir(c(vh).StartsWith("Você tem 1 dia de cortesia: renove hoje e nada muda no seu PC."),
                "2º momento (vencida há menos de 1 dia): cortesia");
            // As checagens seguintes armam e desarmam as mesmas anotacoes: um helper evita repetir
            // o par de arquivos em cada uma.
            string arqVisto = Path.Combine(Sistema.PastaDados, "cortesia-paga.txt");
            string arqMarca = Path.Combine(Sistema.PastaDados, "teste-desfeito.txt");
            // Each Delete has its own try, so a failure on the first file never skips the second.
            Action limpar = () => { try { File.Delete(arqVisto); } catch { } try { File.Delete(arqMarca); } catch { } };
            limpar();
            // Mesmo assim, se o Mago nunca viu o vencimento: ainda e cortesia.
            Conferir(c(Plano(EstadoLicenca.Vencida, -2)).StartsWith("Você tem 1 dia de cortesia"),
                "vencida há 2 dias mas o Mago nunca viu: ainda é cortesia (quem estava vencido antes da versão também é avisado)");
            // Passou a cortesia e ainda nao desfez, sem a marca: nao diz que desfez.
            Licenciamento.Estado vl = Plano(EstadoLicenca.Vencida, -2);
            // With the expiry seen and the grace over but no undo mark written, the text must not
            // claim that anything was undone.
            TesteGratis.GravarVisto(vl.Chave, vl.ExpiraEm.Value.AddHours(1));
            Conferir(c(vl) == "As funções pagas pararam. Renove para voltar.",
                "passou a cortesia e ainda não desfez (sem marca): não diz que desfez");
            // Com a marca gravada = desfeito de verdade.
            TesteGratis.GravarMarca("MAGO-TESTE-0001", DateTime.Now.ToString("s"), 7, "mago", true);
            Conferir(c(Plano(EstadoLicenca.Vencida, -2)).StartsWith("O plano venceu e o Mago desfez as otimizações"),
                "3º momento (desfeito de verdade, com a marca): diz que desfez");
            // Com a reversao automatica pausada, o plano so vence e nao desfez: vale o texto
            // "as funcoes pagas pararam", nao a cortesia nem o "desfeito".
            limpar();
            // Same expiry as vh, so the only thing that changes the result is ReversaoPausadaAte
            // being 24 hours in the future.
            var vlPausada = new Licenciamento.Estado { Tipo = EstadoLicenca.Vencida, Chave = "MAGO-TESTE-0001", ExpiraEm = vencHoje1min, Teste = false, Agora = DateTime.UtcNow, ReversaoPausadaAte = DateTime.UtcNow.AddHours(24) };
            Conferir(c(vlPausada) == "As funções pagas pararam. Renove para voltar.",
                "cortesia com a reversão PAUSADA: não diz que amanhã o Mago desfaz tudo");
            // Pausa expirada: volta o comportamento normal da cortesia.
            vlPausada.ReversaoPausadaAte = DateTime.UtcNow.AddHours(-1);
            Conferir(c(vlPausada).StartsWith("Você tem 1 dia de cortesia"), "pausa que já acabou: volta o aviso normal da cortesia");
            Conferir(c(Plano(EstadoLicenca.Ativa, 3)).StartsWith("Quando vencer, o Mago desfaz"),
                "1º momento continua igual (a pausa é emergência, não muda a regra)");
            limpar();
            // Teste grátis vencido continua com o texto antigo, sem cortesia nem promessa.
            Conferir(c(Plano(EstadoLicenca.Vencida, -2, true)) == "As funções pagas pararam. Renove para voltar.",
                "teste grátis vencido: texto antigo, sem cortesia");
            // Venceu agora ha pouco, ainda no dia do vencimento: mostra vencido e ja avisa a cortesia.
            var vl1m = new Licenciamento.Estado { Tipo = EstadoLicenca.Vencida, Chave = "MAGO-TESTE-0001", ExpiraEm = DateTime.UtcNow.AddMinutes(-2), Teste = false, Agora = DateTime.UtcNow };
            // On the same day it expires, the title already says expired and the body is already
            // the grace text.
            Conferir(Titulos(Avisos.Decidir(vl1m, null, Nada, agora, null)) == "Seu plano venceu" && c(vl1m).StartsWith("Você tem 1 dia de cortesia"),
                "venceu agora há pouco (dia do vencimento): já avisa a cortesia");
            // Vencida ha 30 dias e NUNCA vista pelo Mago: avisa a cortesia.
            var vl30 = new Licenciamento.Estado { Tipo = EstadoLicenca.Vencida, Chave = "MAGO-TESTE-0001", ExpiraEm = DateTime.UtcNow.AddDays(-30), Teste = false, Agora = DateTime.UtcNow };
            Conferir(c(vl30).StartsWith("Você tem 1 dia de cortesia"), "vencida há 30 dias e nunca vista: avisa a cortesia (não some sem ter avisado)");
            // E quando a gente JA viu esse vencimento ha mais de 1 dia (cortesia acabou), ai some sim.
            TesteGratis.GravarVisto(vl30.Chave, DateTime.UtcNow.AddDays(-2));
            Conferir(c(vl30) == "nada", "vencida há 30 dias, vista há 2 dias, já passou a cortesia: o aviso de plano para");
            // Separar tambem anota a 1a vez que viu o vencimento.
            limpar();
            // Separar must write the "seen" note by itself. limpar() ran just before, so nothing
            // was noted yet.
            Avisos.Separar(vl30, null, DateTime.Now, null);
            var anotado = TesteGratis.VistoVencida(vl30.Chave);
            // Accepts a difference of up to 5 seconds, because the note is written from vl30.Agora
            // and stored as text.
            Conferir(anotado.HasValue && Math.Abs((anotado.Value - vl30.Agora).TotalSeconds) < 5,
                "Separar anotou a 1ª vez que viu a chave vencida");
            vl30.Agora = vl30.Agora.AddHours(3);
            Avisos.Separar(vl30, null, DateTime.Now, null);
            // The first sighting is never moved later, otherwise a repeated check would keep
            // restarting the grace.
            Conferir(TesteGratis.VistoVencida(vl30.Chave).Value == anotado.Value, "ver de novo 3 horas depois não muda a anotação");
            // Separar also noted the day in avisos.txt. Deleting it keeps that note from hiding
            // the plan notice in the next checks.
            try { File.Delete(Path.Combine(Sistema.PastaDados, "avisos.txt")); } catch { }
            limpar();
            // Teste gratis: a outra palavra.
            Conferir(t(Plano(EstadoLicenca.Teste, 1, true)) == "Seu teste grátis acaba amanhã", "teste grátis acaba amanhã");
            Conferir(t(Plano(EstadoLicenca.Teste, 0, true)) == "Seu teste grátis acaba hoje", "teste grátis acaba hoje");
            Conferir(t(Plano(EstadoLicenca.Teste, 3, true)) == "nada", "teste com 3 dias: nada");
            Conferir(t(Plano(EstadoLicenca.Vencida, -1, true)) == "Seu teste grátis acabou", "teste acabou ontem");
            // An empty Estado, with no key and no expiry, gives no notice at all.
            Conferir(t(new Licenciamento.Estado()) == "nada", "sem chave: nada");
            // Atualizacao: a primeira linha das novidades.
            var n = Avisos.Decidir(null, Nova(AutoAtualizacao.VersaoAtual + 1), Nada, agora, null);
            Conferir(n.Count == 1 && n[0].Titulo == "Nova versão do Mago Booster: v" + (AutoAtualizacao.VersaoAtual + 1)
                     && n[0].Texto == "Som do PC pelo celular." && n[0].Pedido == "atualizar",
                "versão nova: avisa com a primeira linha das novidades (" + Titulos(n) + ")");
            // The same version as the one running counts as nothing new.
            Conferir(Avisos.Decidir(null, Nova(AutoAtualizacao.VersaoAtual), Nada, agora, null).Count == 0, "mesma versão: nada");
            // Os dois juntos: um aviso de cada vez, cada um com o botao so dele.
            var dois = Avisos.Decidir(Plano(EstadoLicenca.Ativa, 1), Nova(AutoAtualizacao.VersaoAtual + 1), Nada, agora, null);
            Conferir(dois.Count == 2 && dois[0].Botao == "Renovar" && dois[0].Pedido == "renovar"
                     && dois[1].Botao == "Atualizar", "plano e atualização juntos: 2 avisos, cada um com o seu botão");
            // The update notice stays on screen until acted on. The plan notice closes by itself.
            Conferir(!dois[0].Fixo && dois[1].Fixo, "só o da atualização fica fixo; o do plano some sozinho");
            // Relogio do PC adiantado nao inventa aviso: vale a hora do servidor.
            var vlLonge = Plano(EstadoLicenca.Ativa, 5);
            // The local clock is moved 5 days ahead, but the plan's Agora still comes from the
            // real UTC time, so no due-date notice may appear.
            Conferir(Titulos(Avisos.Decidir(vlLonge, null, Nada, agora.AddDays(5), null)) == "nada",
                "relógio do PC adiantado não inventa aviso (vale a hora do servidor)");
        }

        // --- medio: as duas contas do dia e o vigia rodando de verdade -------------------------
        static void Medio()
        {
            rel.AppendLine("[MEDIO] um por dia, jogo aberto, tarefa agendada e pedido ao painel");
            string arq = Path.Combine(Sistema.PastaDados, "avisos.txt");
            try { File.Delete(arq); } catch { }
            // Noon keeps meioDia + 3 hours on the same calendar day.
            DateTime meioDia = DateTime.Now.Date.AddHours(12);
            var plano = Plano(EstadoLicenca.Ativa, 2);
            var nova = Nova(AutoAtualizacao.VersaoAtual + 1);
            // As duas contas sao separadas: o plano e a atualizacao tem cada um a sua anotacao do dia.
            Conferir(Avisos.Separar(plano, nova, meioDia, null).Count == 2, "primeira conferida do dia: 2 avisos");
            // Separar writes to avisos.txt, unlike Decidir, so this second call in the same day
            // finds the note and returns nothing.
            Conferir(Avisos.Separar(plano, nova, meioDia.AddHours(3), null).Count == 0, "3 horas depois, no mesmo dia: nada repetido");
            Conferir(Avisos.Separar(plano, null, meioDia.AddDays(1), null).Count == 1, "no dia seguinte: o do plano volta");
            Conferir(Avisos.Separar(null, nova, meioDia.AddDays(1), null).Count == 1, "a atualização tem a sua própria conta (não some por causa do plano)");
            try { File.Delete(arq); } catch { }

            // O jogo aberto: o vigia sai sem avisar.
            Func<bool> velha = Avisos.JogandoAgora;
            // The hook is swapped for a fake "game open" and put back right after. If RodarVigia
            // threw an exception, the fake would stay in place for the rest of the run.
            Avisos.JogandoAgora = () => true;
            Avisos.RodarVigia();
            Avisos.JogandoAgora = velha;
            // The watcher must exit before it notes anything, otherwise the notice would be lost
            // for the whole day.
            Conferir(!File.Exists(arq), "jogo aberto: o vigia sai sem avisar e sem anotar (avisa na próxima)");
            try { File.Delete(arq); } catch { }

            // O vigia e a bandeja dividem a mesma conta: o aviso da atualizacao nao dobra.
            Avisos.Separar(null, nova, meioDia, null);
            Conferir(Avisos.Separar(null, nova, meioDia, null).Count == 0,
                "vigia e bandeja dividem a anotação: não dobra o aviso da atualização");
            // Fixo de ontem ainda na tela: a atualizacao nao dobra, mas o do plano aparece normal.
            var mtxFixoOntem = new Mutex(true, @"Local\CydaZoAvisoFixo");
            try
            {
                var l = Avisos.Separar(plano, nova, meioDia.AddDays(1), null);
                Conferir(l.Count == 1 && l[0].Tipo == "plano",
                    "fixo de ontem na tela: não dobra a atualização, o do plano vem normal (" + Titulos(l) + ")");
                mtxFixoOntem.ReleaseMutex();
            }
            finally { if (mtxFixoOntem != null) mtxFixoOntem.Dispose(); }
            // Once the mutex is released the update notice can show again, because the day before
            // only the plan notice was noted.
            Conferir(Avisos.Separar(null, nova, meioDia.AddDays(1), null).Count == 1,
                "fixo fechado: a atualização volta a avisar no mesmo dia");

            // A tarefa: criada em nome de teste para nao mexer na do Mago.
            string nome = "CydaZo avisos TESTE " + Guid.NewGuid().ToString("N").Substring(0, 6);
            Environment.SetEnvironmentVariable("MAGO_NOME_AVISOS", nome);
            try
            {
                string exe = Programa.Exe;
                string erroTarefa = Avisos.CriarTarefa(exe);
                string xml, sem;
                // The XML is read only to look at the task definition. The Conferir below relies
                // on Avisos.TemTarefa to confirm the task exists.
                Sistema.Rodar("schtasks.exe", "/query /tn \"" + nome + "\" /xml", out xml, null, null);
                Conferir(erroTarefa == null && Avisos.TemTarefa(), "tarefa criada sem administrador (" + (erroTarefa ?? "ok") + ")");
                // O detalhe que importa: NAO pode levar HighestAvailable, roda no logon e a cada 3 horas.
                Conferir(!xml.Contains("HighestAvailable") && xml.Contains("PT3H") && xml.Contains("--avisos")
                         && xml.Contains("LogonTrigger") && xml.Contains(exe),
                         "tarefa: no logon, a cada 3 horas, sem administrador, rodando --avisos");
                // Abrir o painel de novo nao pode quebrar a tarefa, e se o exe mudar de lugar a tarefa
                // tem de voltar a apontar para onde ele esta.
                Sistema.Rodar("schtasks.exe", "/query /tn \"" + nome + "\" /xml", out xml, null, null);
                Avisos.GarantirTarefa(exe);
                Conferir(Avisos.TemTarefa(), "abrir o painel de novo não quebra a tarefa");
                // A different exe path must make GarantirTarefa rebuild the task and not keep the
                // old path.
                Avisos.GarantirTarefa(@"C:\outro\lugar\CydaZo.exe");
                Sistema.Rodar("schtasks.exe", "/query /tn \"" + nome + "\" /xml", out sem, null, null);
                Conferir(sem.Contains(@"C:\outro\lugar\CydaZo.exe"), "exe mudou de lugar: a tarefa é refeita apontando para o novo");
            }
            finally
            {
                string sem;
                // The finally block always removes the test task and clears the name variable,
                // even if a check above threw an exception.
                Sistema.Rodar("schtasks.exe", "/delete /tn \"" + nome + "\" /f", out sem, null, null);
                Conferir(!Avisos.TemTarefa(), "tarefa de teste apagada");
                Environment.SetEnvironmentVariable("MAGO_NOME_AVISOS", null);
            }

            // O botao: sem o painel aberto nao pergunta nada (abre o Mago); com ele aberto, manda
            // o pedido.
            Conferir(!Tela.PedirAoPainelAberto("renovar") || PainelDeVerdadeAberto(),
                "sem painel aberto: o botão abre o Mago");
            // Simula o painel escutar e confere que o pedido chega (fecha o evento no fim).
            var painelFalso = new EventWaitHandle(false, EventResetMode.AutoReset, @"Local\CydaZoPedidoAviso");
            try
            {
                bool mandou = Tela.PedirAoPainelAberto("atualizar");
                string lido = "";
                // A missing or locked request file leaves lido empty, and the check fails instead
                // of throwing.
                try { lido = File.ReadAllText(Path.Combine(Sistema.PastaDados, "pedido-aviso.txt")).Trim(); } catch { }
                // Waits at most 1 second for the signal, so the test never hangs when no Set
                // arrives.
                Conferir(mandou && painelFalso.WaitOne(1000) && lido == "atualizar", "com o painel aberto: ele recebe o pedido (" + lido + ")");
            }
            finally { if (painelFalso != null) painelFalso.Dispose(); }
        }

        static bool PainelDeVerdadeAberto()
        {
            EventWaitHandle e;
            // TryOpenExisting only looks for the event and never creates it. It may return a
            // handle that must be disposed.
            bool aberto = EventWaitHandle.TryOpenExisting(@"Local\CydaZoPedidoAviso", out e);
            if (e != null) e.Dispose();
            return aberto;
        }

        // --- pesado: 20 conferidas ao mesmo tempo, anotacao estragada, virada do dia -----------
        static void Pesado()
        {
            rel.AppendLine("[PESADO] anotação estragada, 20 conferidas ao mesmo tempo, virada do dia");
            string arq = Path.Combine(Sistema.PastaDados, "avisos.txt");
            var nova = Nova(AutoAtualizacao.VersaoAtual + 1);
            // Anotacao estragada: vale como vazia e e reescrita certa.
            File.WriteAllBytes(arq, new byte[] { 0, 255, 13, 61, 61, 10, 200, 1, 2 });
            Conferir(Avisos.Separar(null, nova, DateTime.Now, null).Count == 1, "arquivo de anotação estragado: vale como vazio e avisa");
            // The second call finding the note proves that the file was rewritten in a valid
            // format.
            Conferir(Avisos.Separar(null, nova, DateTime.Now, null).Count == 0 && Avisos.LerAnotado().ContainsKey("atualizacao"),
                "e depois é reescrito certo");
            try { File.Delete(arq); } catch { }

            // Quase ao mesmo tempo (vigia na tarefa e bandeja na sessao): so uma das conferidas
            // pode mostrar. Roda em paralelo de verdade e conta quantas vezes o aviso saiu.
            int mostraram = 0;
            DateTime hoje = DateTime.Now;
            // 20 real threads share the same time and the same file. Exactly one of them may get
            // the notice, so the file note must work as a lock across calls.
            var pool = Enumerable.Range(0, 20).Select(i => new Thread(() =>
            {
                if (Avisos.Separar(null, nova, hoje, null).Count > 0) Interlocked.Increment(ref mostraram);
            })).ToList();
            pool.ForEach(x => x.Start());
            pool.ForEach(x => x.Join());
            Conferir(mostraram == 1, "20 conferidas ao mesmo tempo (vigia e bandeja): só 1 mostra (" + mostraram + ")");
            try { File.Delete(arq); } catch { }

            // Virada do dia: 23:59 e 00:01 sao dias diferentes, entao a atualizacao aparece de novo.
            DateTime tarde = DateTime.Now.Date.AddHours(23).AddMinutes(59);
            Avisos.Separar(null, nova, tarde, null);
            Conferir(Avisos.Separar(null, nova, tarde.AddMinutes(2), null).Count == 1,
                "23:59 avisou; 00:01 já é outro dia e avisa de novo");
            try { File.Delete(arq); } catch { }

            // Sem internet: a checagem de novidades falha quieta e o vigia sai sem mostrar nada.
            string velha = Environment.GetEnvironmentVariable("MAGO_ATUALIZACAO_URL");
            // Port 1 on loopback normally refuses the connection, which fakes having no internet.
            // The old value is put back, even if it was null.
            Environment.SetEnvironmentVariable("MAGO_ATUALIZACAO_URL", "http://127.0.0.1:1/versao.json");
            DateTime antes = DateTime.UtcNow;
            int codigo = Avisos.RodarVigia();
            double quanto = (DateTime.UtcNow - antes).TotalSeconds;
            Environment.SetEnvironmentVariable("MAGO_ATUALIZACAO_URL", velha);
            // 15 seconds is the limit for "fails quietly": a longer hang would mean a network wait
            // with no timeout.
            Conferir(codigo == 0 && quanto < 15, "sem internet: o vigia sai sozinho sem erro (" + quanto.ToString("0.0") + " s)");
        }

        /// <summary>
        /// Shared empty notes dictionary. Nothing in this file adds to it.
        /// </summary>
        static readonly Dictionary<string, string> Nada = new Dictionary<string, string>();

        /// <summary>
        /// Builds a Saude and fills in only the fields a check needs. Everything else keeps its
        /// default.
        /// </summary>
        static Avisos.Saude S(Action<Avisos.Saude> f) { var x = new Avisos.Saude(); f(x); return x; }

        // --- saude: decisao, semana, jogo e medida real no PC -----------------------------------
        static void SaudeDoPc()
        {
            rel.AppendLine("[SAUDE] leve: cada aviso; medio: 1 por semana e o pico do jogo; pesado: medida real e rajada");
            // Noon, so adding or subtracting days never changes the date by accident.
            DateTime agora = DateTime.Now.Date.AddHours(12);
            Func<Avisos.Saude, string> cada = x =>
            {
                var a = Avisos.AvisoDeSaude(x, Nada, agora); return a == null ? "nada" : a.Titulo + " [" + a.Botao + "/" + a.Pedido + "]";
            };
            // Disco: C: a 5 de 237 (2% livres) avisa; com 30% livre nao.
            Conferir(cada(S(x => x.Discos.Add(Tuple.Create("C:", 5L * GB, 237L * GB)))) == "Disco C: quase cheio [Limpar/limpar]",
                "leve: disco C: com 5 de 237 GB: " + cada(S(x => x.Discos.Add(Tuple.Create("C:", 5L * GB, 237L * GB)))));
            Conferir(cada(S(x => x.Discos.Add(Tuple.Create("C:", 70L * GB, 237L * GB)))) == "nada", "leve: disco com 30% livre: nada");
            // Lixo: um numero so (temporarias + lixeira); 6 GB avisa, 2 GB nao.
            Conferir(cada(S(x => x.Lixo = 6L * GB)).Contains("de lixo no PC [Limpar/limpar]"),
                "leve: 6 GB de lixo: " + cada(S(x => x.Lixo = 6L * GB)));
            Conferir(cada(S(x => x.Lixo = 2L * GB)) == "nada", "leve: 2 GB de lixo: nada");
            // Driver de video: 500 dias (16 meses) avisa, 100 nao.
            Conferir(cada(S(x => { x.VideoDias = 500; x.VideoNome = "NVIDIA GeForce GTX 1660 SUPER"; }))
                     == "Driver de vídeo com 16 meses [Ver drivers/drivers]",
                "leve: driver de 500 dias: " + cada(S(x => x.VideoDias = 500)));
            Conferir(cada(S(x => x.VideoDias = 100)) == "nada", "leve: driver de 100 dias: nada");
            // Calor na partida recente: placa a 88 e processador a 93 avisam; 80 e normal em jogo.
            Conferir(cada(S(x => { x.CalorPartida = 1; x.CalorGpu = 88; x.CalorCpu = 70; x.CalorJogo = "FiveM"; }))
                     == "Sua placa de vídeo chegou a 88 °C [Ver temperatura/monitor]", "leve: placa a 88 °C no jogo");
            Conferir(cada(S(x => { x.CalorPartida = 1; x.CalorGpu = 70; x.CalorCpu = 93; }))
                     == "Seu processador chegou a 93 °C [Ver temperatura/monitor]", "leve: processador a 93 °C no jogo");
            Conferir(cada(S(x => { x.CalorPartida = 1; x.CalorGpu = 80; x.CalorCpu = 80; })) == "nada",
                "leve: 80 °C é normal em jogo: nada");
            // Os quatro ao mesmo tempo: so um aviso de saude por rodada, o do calor primeiro.
            var tudo = S(x => { x.CalorPartida = 1; x.CalorGpu = 90; x.Discos.Add(Tuple.Create("C:", 1L * GB, 100L * GB)); x.Lixo = 9L * GB; x.VideoDias = 900; });
            Conferir(cada(tudo).StartsWith("Sua placa de vídeo"), "leve: tudo ruim ao mesmo tempo: só 1 aviso de saúde, o do calor primeiro");
            // Entra somado com o resto: plano vencendo + versao nova + lixo = 3 avisos.
            var junto = Avisos.Decidir(Plano(EstadoLicenca.Ativa, 1), Nova(AutoAtualizacao.VersaoAtual + 1), Nada, agora,
                                       S(x => x.Lixo = 7L * GB));
            // The health notice always comes after the plan and update notices, at position 2.
            Conferir(junto.Count == 3 && junto[2].Tipo == "lixo", "leve: plano + atualização + saúde = 3 avisos (" + Titulos(junto) + ")");

            // Cada aviso de saude espera uma semana: avisado ha 3 dias espera; ha 8, avisa de novo.
            var anot = new Dictionary<string, string> { { "disco", agora.AddDays(-3).ToString("yyyy-MM-dd") + "|C:" } };
            var emC = S(x => x.Discos.Add(Tuple.Create("C:", 5L * GB, 237L * GB)));
            Conferir(Avisos.AvisoDeSaude(emC, anot, agora) == null, "médio: disco avisado há 3 dias: espera");
            anot["disco"] = agora.AddDays(-8).ToString("yyyy-MM-dd") + "|C:";
            Conferir(Avisos.AvisoDeSaude(emC, anot, agora) != null, "médio: há 8 dias: avisa de novo");
            anot["disco"] = agora.AddDays(-3).ToString("yyyy-MM-dd") + "|C:";
            var dois = S(x => { x.Discos.Add(Tuple.Create("C:", 5L * GB, 237L * GB)); x.Lixo = 6L * GB; });
            var ouDisco = Avisos.AvisoDeSaude(dois, anot, agora);
            // Each health type has its own week. A disk that is still waiting does not block the
            // next type.
            Conferir(ouDisco != null && ouDisco.Tipo == "lixo", "médio: disco esperando a semana não segura o aviso do lixo");
            // O calor conta por partida, nao por dia: a mesma partida nunca avisa duas vezes.
            var quente = S(x => { x.CalorPartida = 777; x.CalorGpu = 90; });
            // The heat note stores the match id (777) and not a day, so even 20 days later the
            // same match is not shown again.
            var ja = new Dictionary<string, string> { { "calor", agora.AddDays(-20).ToString("yyyy-MM-dd") + "|777" } };
            Conferir(Avisos.AvisoDeSaude(quente, ja, agora) == null, "médio: a mesma partida quente nunca avisa duas vezes");
            // O lixo pela anotacao de verdade: avisa, dois dias depois nao, sete depois sim.
            string avisos = Path.Combine(Sistema.PastaDados, "avisos.txt");
            try { File.Delete(avisos); } catch { }
            var comLixo = S(x => x.Lixo = 8L * GB);
            Conferir(Avisos.Separar(null, null, agora, comLixo).Count == 1
                     && Avisos.Separar(null, null, agora.AddDays(2), comLixo).Count == 0
                     && Avisos.Separar(null, null, agora.AddDays(7), comLixo).Count == 1,
                "médio: pela anotação de verdade: avisa, 2 dias depois não, 7 dias depois sim");

            // O que o vigia guarda de um jogo e o que o aviso le de volta.
            string ult = Path.Combine(Sistema.PastaDados, "ultima-partida.txt");
            string calor = Path.Combine(Sistema.PastaDados, "calor-partida.txt");
            try { File.Delete(calor); } catch { }
            long saida = DateTime.Now.AddMinutes(-30).Ticks;
            // ultima-partida.txt holds "game|start ticks|end ticks". An empty end means the game
            // is still open.
            File.WriteAllText(ult, "FiveM|" + saida + "|");
            // O registro so anda em alta; uma leitura absurda (o sensor devolvendo bobagem) nao
            // pode mascarar um pico de verdade.
            CalorDaPartida.Medir(70, 60); CalorDaPartida.Medir(88, 65); CalorDaPartida.Medir(80, 95);
            // 200 is a nonsense reading and must not become the peak. With these readings the GPU
            // peak stays 88 and the CPU peak 95.
            CalorDaPartida.Medir(200, -1);
            var durantePartida = new Avisos.Saude(); CalorDaPartida.Ler(durantePartida);
            Conferir(durantePartida.CalorPartida == 0, "médio: com o jogo ainda aberto, o vigia não avisa");
            // Now the end is filled in: the match is over and can be shown.
            File.WriteAllText(ult, "FiveM|" + saida + "|" + DateTime.Now.Ticks);
            CalorDaPartida.Medir(99, 99);   // esfriou depois de fechar: o registrado manda
            var cal = new Avisos.Saude(); CalorDaPartida.Ler(cal);
            Conferir(cal.CalorPartida == saida && cal.CalorGpu == 88 && cal.CalorCpu == 95 && cal.CalorJogo == "FiveM",
                "médio: pico da partida guardado (placa 88, processador 95; leitura absurda de 200 ignorada): "
                + cal.CalorGpu + "/" + cal.CalorCpu);
            // Partida velha nao conta.
            File.WriteAllText(ult, "FiveM|" + DateTime.Now.AddDays(-5).Ticks + "|" + DateTime.Now.AddDays(-4).Ticks);
            var velha = new Avisos.Saude(); CalorDaPartida.Ler(velha);
            Conferir(velha.CalorPartida == 0, "médio: partida de 4 dias atrás não avisa mais");
            try { File.Delete(ult); File.Delete(calor); } catch { }

            // O medidor inteiro num PC de verdade: mostra os discos e os numeros, e e rapido.
            DateTime antes = DateTime.UtcNow;
            var real = Avisos.MedirSaude(Nada, DateTime.Now);
            double quanto = (DateTime.UtcNow - antes).TotalSeconds;
            // Each disk is (name, free bytes, total bytes). A total above zero proves the real
            // reading worked.
            Conferir(real.Discos.Count > 0 && real.Discos.All(d => d.Item3 > 0),
                "pesado: leu " + real.Discos.Count + " disco(s): " + string.Join(", ", real.Discos.Select(d => d.Item1 + " " + Maquina.Bytes(d.Item2) + " livres de " + Maquina.Bytes(d.Item3))));
            // -1 means "not measured". The lixo value goes through Math.Max(0, ...) only so it can
            // be printed.
            Conferir(real.Lixo >= 0 && real.VideoDias >= -1,
                "pesado: mediu o lixo (" + Maquina.Bytes(Math.Max(0, real.Lixo)) + ") e o driver de vídeo (" + real.VideoNome + ", " + real.VideoDias + " dias)");
            Conferir(quanto < 30, "pesado: a medida inteira levou " + quanto.ToString("0.0") + " s (limite 30)");
            // Segunda volta, ja avisado na semana: nao mede o lixo nem o driver de novo.
            var anot2 = new Dictionary<string, string> { { "lixo", DateTime.Now.ToString("yyyy-MM-dd") + "|1" }, { "driver", DateTime.Now.ToString("yyyy-MM-dd") + "|1" } };
            DateTime antes2 = DateTime.UtcNow;
            var real2 = Avisos.MedirSaude(anot2, DateTime.Now);
            Conferir(real2.Lixo == -1 && real2.VideoDias == -1 && (DateTime.UtcNow - antes2).TotalSeconds < 3,
                "pesado: já avisou na semana, nem mede o lixo e o driver (rápido)");
            try { File.Delete(avisos); } catch { }
            // 30 conferidas de saude seguidas, uma por dia, esperando 10: um por semana de cada
            // tipo, sem chover a cada rodada. Disco fica de fora aqui: nao tem como segurar o
            // espaco em disco para testar.
            int total = 0;
            // Only one health notice is allowed per call, and each type once every 7 days. Across
            // 30 days that alternates into 10 notices.
            for (int d = 0; d < 30; d++)
                total += Avisos.Separar(null, null, agora.AddDays(d),
                    S(x => { x.Lixo = 8L * GB; x.VideoDias = 800; })).Count;
            Conferir(total == 10, "pesado: 30 dias seguidos com lixo e driver velho: 10 avisos (1 por conferida, cada tipo 1 vez por semana): " + total);
            try { File.Delete(avisos); } catch { }
        }

        // Mostra os avisos de cada momento do plano na tela, para ver os textos sem abrir o painel.
        static void Demo()
        {
            DateTime agora = DateTime.Now;
            var lista = Avisos.Decidir(Plano(EstadoLicenca.Ativa, 3), null, Nada, agora, null);
            lista.AddRange(Avisos.Decidir(new Licenciamento.Estado { Tipo = EstadoLicenca.Vencida, Chave = "MAGO-TESTE-0001",
                          ExpiraEm = DateTime.Now.Date.AddMinutes(-1).ToUniversalTime(), Agora = DateTime.UtcNow }, null, Nada, agora, null));
            // O aviso do caminho "desfeito" so aparece com a marca gravada: forja aqui para o demo.
            TesteGratis.GravarMarca("MAGO-TESTE-0001", agora.ToString("s"), 7, "mago", true);
            lista.AddRange(Avisos.Decidir(Plano(EstadoLicenca.Vencida, -2), null, Nada, agora, null));
            // Apaga a marca forjada antes de mostrar.
            try { File.Delete(Path.Combine(Sistema.PastaDados, "teste-desfeito.txt")); } catch { }
            // The notices are shown and the call waits on them. The empty callback means any
            // button click is ignored.
            Avisos.MostrarEsperar(lista, p => { });
        }
    }
}
