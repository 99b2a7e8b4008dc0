using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace CydaZo
{
    public static class TesteGratis
    {
        /// <summary>
        /// Days of grace after a paid key's expiry is first seen; PassouCortesiaPaga compares
        /// elapsed whole days against this value.
        /// </summary>
        public const int DiasCortesiaPaga = 1;

        /// <summary>
        /// 1 while a reversal thread is running and 0 otherwise, set with Interlocked so two rounds
        /// never undo at once.
        /// </summary>
        private static int rodando;

        private static string Marca
        {
            get { return Path.Combine(Sistema.PastaDados, "teste-desfeito.txt"); }
        }

        // Bate com a chave gravada na marca "chave|AAAA-MM-DDTHH:MM:SS|..." (quando foi desfeito).
        public static bool JaDesfeito(string chave)
        {
            try
            {
                // Only the first field is compared, so a mark left by another key is treated as
                // "not undone" for this one; any read or format error also yields false.
                return File.Exists(Marca) && File.ReadAllText(Marca).Split('|')[0].Trim() == chave;
            }
            catch { return false; }
        }

        // O teste acabou: venceu, ou não dá pra conferir por estar sem internet.
        public static bool Encerrado(Licenciamento.Estado e)
        {
            // SemInternet counts as ended, so a trial that cannot be checked online is reverted
            // like an expired one.
            return e.Tipo == EstadoLicenca.Vencida || e.Tipo == EstadoLicenca.SemInternet;
        }

        // Chave paga vencida: passado o tempo de cortesia sem ser paga, o PC volta a ser
        // como era. O carimbo é "chave|ticks" em UTC, da primeira vez que o vencimento foi
        // visto. Fica grudado na chave e no prazo que o servidor contou: paga uma chave nova
        // ou renova e ele some. Que o relógio do PC volte não aproveita: não conta um visto
        // que esteja no futuro.
        private static string ArquivoCortesia
        {
            get { return Path.Combine(Sistema.PastaDados, "cortesia-paga.txt"); }
        }

        // o "visto" que vale PRA essa chave no computador, em UTC (ou null)
        public static DateTime? VistoVencida(string chave)
        {
            try
            {
                if (!File.Exists(ArquivoCortesia)) { return null; }
                // The stored text is "key|ticks"; a file with fewer fields, another key (compared
                // ignoring case) or non-numeric ticks all give null.
                string[] partes = File.ReadAllText(ArquivoCortesia).Trim().Split('|');
                if (partes.Length < 2 ||
                    !string.Equals(partes[0].Trim(), chave, StringComparison.OrdinalIgnoreCase))
                {
                    return null;
                }
                long ticks;
                if (!long.TryParse(partes[1].Trim(), out ticks)) { return null; }
                // Ticks were written from a UTC DateTime, so they are read back with
                // DateTimeKind.Utc.
                return new DateTime(ticks, DateTimeKind.Utc);
            }
            catch { return null; }
        }

        // grava o visto da chave, em ticks UTC
        internal static void GravarVisto(string chave, DateTime utc)
        {
            try
            {
                Directory.CreateDirectory(Sistema.PastaDados);
                // Overwrites any earlier sighting, so only one key is tracked at a time.
                File.WriteAllText(ArquivoCortesia, chave + "|" + utc.Ticks);
            }
            catch { }
        }

        // o visto só vale se não está no futuro nem é anterior ao prazo que o servidor
        // informou, com tolerância de um minuto nos dois lados: prazo que mudou depois
        // do visto zera a contagem.
        private static DateTime? VistoValido(Licenciamento.Estado e)
        {
            DateTime? visto = VistoVencida(e.Chave);
            if (visto == null) { return null; }

            // horário do futuro no arquivo (relógio voltou) não conta
            if (visto.Value > e.Agora.AddMinutes(1)) { return null; }

            // A sighting older than the current expiry minus one minute belongs to an earlier
            // term, so a renewal that moved ExpiraEm restarts the grace count.
            if (e.ExpiraEm != null && visto.Value < e.ExpiraEm.Value.AddMinutes(-1))
            {
                // visto de antes do prazo atual (o prazo mudou): não conta
                return null;
            }
            return visto;
        }

        public static void AnotarVencida(Licenciamento.Estado e)
        {
            try
            {
                // Only paid keys that the server reports as expired are recorded; trials and empty
                // keys never write the file.
                if (e == null || e.Teste || e.Tipo != EstadoLicenca.Vencida ||
                    string.IsNullOrEmpty(e.Chave))
                {
                    return;
                }

                // Keeping an existing valid sighting preserves the original start of the grace
                // period instead of pushing it forward each round.
                if (VistoValido(e) != null) { return; }      // já visto e contado, não mexe

                GravarVisto(e.Chave, e.Agora);
            }
            catch { }
        }

        // Chave paga: passado um dia desde o vencimento ou desde quando ele foi visto (o que
        // chegar depois), começa a desfazer. Chave nova ou renovação limpa o visto e a contagem zera.
        public static bool PassouCortesiaPaga(Licenciamento.Estado e)
        {
            if (e == null || e.ExpiraEm == null) { return false; }
            DateTime? visto = VistoValido(e);
            if (visto == null) { return false; }
            // Grace counts from whichever is later. Example: expiry on day 1 at 08:00 and a
            // sighting on day 3 at 09:00 means reversal from day 4 at 09:00 onward.
            DateTime de = visto.Value > e.ExpiraEm.Value ? visto.Value : e.ExpiraEm.Value;
            return (e.Agora - de).TotalDays >= TesteGratis.DiasCortesiaPaga;
        }

        // Chave renovada (paga e ativa): tira a marca de "teste já desfeito", caso fosse
        // dessa chave, e o visto do vencimento.
        public static void LimparMarcaSeRenovou(Licenciamento.Estado e)
        {
            // Runs only for a paid, active key; a trial or expired state leaves both files alone.
            if (e == null || e.Teste || e.Tipo != EstadoLicenca.Ativa) { return; }
            try
            {
                if (JaDesfeito(e.Chave))
                {
                    // The mark is removed only when it names this key, so a mark left by a
                    // different key stays in place.
                    File.Delete(Marca);
                }
            }
            catch { }
            try
            {
                // VistoVencida returns non-null only for this key, so a sighting for another key
                // is kept.
                if (VistoVencida(e.Chave) != null) { File.Delete(ArquivoCortesia); }
            }
            catch { }
        }

        // Conferência forçada com o servidor, pra rodar antes de desfazer:
        // chave paga só desfaz se o servidor confirmar de novo que venceu.
        internal static Func<string, Licenciamento.Estado> Reconferir =
            new Func<string, Licenciamento.Estado>(c => Licenciamento.Verificar(c));

        /// <summary>
        /// Returns true only when a fresh server check still shows the paid key expired, past grace
        /// and not paused; any exception means "do not undo".
        /// </summary>
        internal static bool PagaContinuaVencida(string chave)
        {
            try
            {
                Licenciamento.Estado e = Reconferir(chave);
                if (e == null) { return false; }
                // The fresh state is recorded and cleaned before deciding, so a renewal paid since
                // the last round clears the sighting and stops the reversal.
                AnotarVencida(e);
                LimparMarcaSeRenovou(e);   // pagou antes de desfazer: nem chega a desfazer
                // The pause message is logged only when the reversal would otherwise have gone
                // ahead; ReversaoPausadaAte is read only in this case.
                if (e.Tipo == EstadoLicenca.Vencida && !e.Teste &&
                    PassouCortesiaPaga(e) && e.ReversaoPausada)
                {
                    // o servidor pausou a reversão dessa chave: nada é desfeito
                    Sistema.Historico("Reversão da chave paga PAUSADA pelo servidor até " +
                        e.ReversaoPausadaAte.Value.ToLocalTime().ToString("dd/MM/yyyy HH:mm") +
                        ": nada foi desfeito");
                    return false;
                }
                return !e.Teste && PagaDeveDesfazer(e);
            }
            catch { return false; }
        }

        // A chave PAGA vencida também desfaz a otimização, mas com carência: um dia depois
        // de visto o vencimento, pra uma renovação que demorou não desfazer o que uma chave
        // válida ativou; e só se o servidor não pausou a reversão.
        public static bool PagaDeveDesfazer(Licenciamento.Estado e)
        {
            // A paused reversal blocks undoing even after the grace period has passed.
            return e != null && e.Tipo == EstadoLicenca.Vencida &&
                PassouCortesiaPaga(e) &&   // um dia depois de vista a hora do vencimento
                !e.ReversaoPausada;        // o servidor manda nesse recado
        }

        // Decisão pura de desfazer: dá pra testar sem precisar do Windows.
        public static bool PrecisaDesfazer(Licenciamento.Estado e, int mudancasAnotadas, bool jaDesfeito)
        {
            // Nothing to undo with no recorded changes or with a mark already present for this
            // key, whatever the licence state.
            if (e == null || mudancasAnotadas <= 0 || jaDesfeito) { return false; }
            // Trials use the plain expired-or-offline rule; paid keys need the grace period and no
            // pause.
            if (e.Teste) { return Encerrado(e); }
            return PagaDeveDesfazer(e);
        }

        // Chamado pelo acompanhamento a cada rodada. Quando o teste (ou a chave paga) vence,
        // volta o que o Mago tinha mudado e anotado no backup, sem depender de clicar em nada.
        // Devolve true se começou a desfazer (aí quem chamou pode avisar).
        public static bool ConferirEDesfazer(Licenciamento.Estado e, Action<string> avisar = null)
        {
            if (e == null) { return false; }
            // Retries a pending panel notice on every round, before any early return below.
            ReenviarSePendente();
            // Keeps the scheduled task current so the reversal also happens while the program is
            // closed.
            TarefaDoTeste.Manter(e);   // tarefa do Windows pro dia de desfazer o teste
            LimparMarcaSeRenovou(e);   // renovou: tira marca antiga, se houver
            AnotarVencida(e);          // paga e vencida: registra quando foi vista
            // Cheap checks come first; the backup reload and the admin test only run when a
            // reversal is due.
            if (e.Teste ? !Encerrado(e) : !PagaDeveDesfazer(e)) { return false; }
            // Restoring HKLM values and services needs elevation, so a non-admin session just
            // waits for a later round or the task.
            if (!Sistema.EhAdmin()) { return false; }            // sem admin, não desfaz

            // confere primeiro se tem o que desfazer
            Backup.Recarregar();
            if (!PrecisaDesfazer(e, Backup.Chaves().Count, JaDesfeito(e.Chave))) { return false; }

            // If another reversal already holds the flag this round returns false without starting
            // a thread.
            if (Interlocked.CompareExchange(ref rodando, 1, 0) != 0) { return false; }

            // Key and trial flag are copied to locals so the thread does not hold on to the state
            // object.
            string chave = e.Chave;
            bool teste = e.Teste;
            new Thread(delegate()
            {
                try
                {
                    // a mesma reconferência do Mago: com a chave renovada não desfaz nada
                    if (!teste && !PagaContinuaVencida(chave)) { return; }
                    int n = Desfazer(chave);
                    // já desfez pelo Mago: a tarefa do Windows deixa de valer
                    TarefaDoTeste.Cancelar();
                    if (n > 0 && avisar != null)
                    {
                        avisar(teste
                            ? "Seu teste grátis de 1 dia acabou: o Mago Booster desfez as " + n + " otimizações do teste. Para otimizar de novo, é só ativar uma chave."
                            : "O plano venceu e o Mago desfez as " + n + " otimizações, seu PC voltou ao estado de antes. Renove a chave e tudo volta a funcionar rápido na hora.");
                    }
                }
                finally
                {
                    // Cleared in finally so a failure inside the thread never leaves further
                    // reversals blocked.
                    Interlocked.Exchange(ref rodando, 0);
                }
            })
            { IsBackground = true, Name = "Desfazer o teste" }.Start();
            return true;
        }

        // Volta todas as otimizações que o Mago anotou, sem abrir janela nem perguntar nada.
        // Devolve quantas otimizações voltaram.
        public static int Desfazer(string chave, string via = "mago")
        {
            // Entries are processed one by one; a failing entry is logged and skipped, and only
            // successes are counted.
            List<string> chavesAntes = Backup.Chaves();
            Sistema.Historico("Teste grátis vencido (" + chave + "): desfazendo " + chavesAntes.Count +
                " mudanças do teste");
            Contexto c = new Contexto();
            int desfeitas = 0;
            foreach (string k in chavesAntes)
            {
                try { Backup.Restaurar(k, c); desfeitas++; }
                catch (Exception ex) { Sistema.Historico("  erro ao desfazer " + k + ": " + ex.Message); }
            }
            // Failure to broadcast the change does not stop the mark from being written.
            try { Sistema.AvisarMudanca(); } catch { }

            // anota que desfez antes de avisar o painel
            string quando = DateTime.Now.ToString("s");
            // The mark is written as not yet sent before the network call, so a crash or offline
            // panel leaves it pending for ReenviarSePendente.
            GravarMarca(chave, quando, desfeitas, via, false);

            // avisa o painel; se não der, a marca fica pendente e ReenviarSePendente tenta de novo
            if (Licenciamento.AvisarDesfeito(chave, desfeitas, via)) { GravarMarca(chave, quando, desfeitas, via, true); }

            Sistema.Historico("Teste grátis vencido: " + desfeitas + " de " + chavesAntes.Count +
                " mudanças desfeitas");
            return desfeitas;
        }

        // Marca o que já foi desfeito: a chave, o momento e a quantidade, e em 4º a via
        // ("mago" ou "tarefa") e se já avisou o painel. A tarefa do Windows grava este mesmo
        // arquivo quando ela que desfaz, pra o próximo Mago aberto saber e avisar o painel.
        // Quem não lê o 4º campo trata como mago.
        internal static void GravarMarca(string chave, string quando, int n, string via, bool enviado)
        {
            try
            {
                Directory.CreateDirectory(Sistema.PastaDados);
                // Format "key|when|n|via[|enviado]"; any via other than "tarefa" is stored as
                // "mago".
                File.WriteAllText(Marca, chave + "|" + quando + "|" + n + "|" +
                    (via == "tarefa" ? "tarefa" : "mago") + (enviado ? "|enviado" : ""));
            }
            catch { }
        }

        // Reenvia ao painel um desfazer que ainda não foi avisado: no máximo um envio por
        // vez e uma tentativa a cada 5 minutos.
        private static int reenviando;
        internal static int ultimoReenvio;
        public static void ReenviarSePendente()
        {
            try
            {
                if (!File.Exists(Marca)) { return; }
                string[] p = File.ReadAllText(Marca).Split('|');
                // Marks with fewer than three fields are ignored rather than resent.
                if (p.Length < 3) { return; }
                if (p.Length >= 5 && p[4].Trim() == "enviado") { return; }          // ja avisado
                // Environment.TickCount is in milliseconds, so 300000 is five minutes; a zero
                // last-send time means no attempt has been made yet.
                if (ultimoReenvio != 0 && Environment.TickCount - ultimoReenvio < 300000) { return; }
                // Only one resend runs at a time; the second flag is separate from the reversal
                // flag.
                if (Interlocked.CompareExchange(ref reenviando, 1, 0) != 0) { return; }
                ultimoReenvio = Environment.TickCount;

                string chave = p[0].Trim(), quando = p[1].Trim();
                string via = p.Length >= 4 && p[3].Trim() == "tarefa" ? "tarefa" : "mago";
                int n;
                if (!int.TryParse(p[2].Trim(), out n)) { n = 0; }
                // Keys shorter than four characters are not sent, and the flag is released here
                // because no thread will clear it.
                if (chave.Length < 4) { Interlocked.Exchange(ref reenviando, 0); return; }

                new Thread(delegate()
                {
                    try
                    {
                        // On success the mark is rewritten with the same time and count plus
                        // "enviado", which ends further resends.
                        if (Licenciamento.AvisarDesfeito(chave, n, via)) { GravarMarca(chave, quando, n, via, true); }
                    }
                    catch { }
                    finally { Interlocked.Exchange(ref reenviando, 0); }
                })
                { IsBackground = true, Name = "Avisar o desfazer" }.Start();
            }
            catch { }
        }
    }
}
