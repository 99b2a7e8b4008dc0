/*
 * Checks power saving without changing anything: for "rede" and then "usb" it reads each device's
 * flag through RedeEnergiaPasso.Ler, runs Aplicar and Reverter under a simulation context and
 * checks that Aplicado() reports the same state as before. It then does the same for the active
 * power plan through PlanoEnergiaPasso. Finally it reloads Backup and compares its key count with
 * the starting count. Every check line goes into one buffer, which is written as UTF-8 to rel, and
 * the number of failed checks is returned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace CydaZo
{
    /// <summary>
    /// Prova da energia sem mexer em nada: lê a economia de energia das placas de rede e das
    /// portas USB e o plano ativo, e confere que a simulação não muda nem anota nada.
    /// </summary>
    public static class TesteEnergia
    {
        public static int Rodar(string rel)
        {
            var sb = new StringBuilder(); int falhas = 0;
            // Each check adds one line marked "ok" or "FALHA", and a false condition also raises
            // the failure count.
            Action<bool, string> ok = (c, t) => { if (!c) falhas++; sb.AppendLine((c ? "ok     " : "FALHA  ") + t); };
            // With Simulacao and SemHistorico set, the steps should neither change the system nor
            // record history; their messages are indented under the check they belong to.
            var sim = new Contexto { Simulacao = true, SemHistorico = true, Saida = l => sb.AppendLine("      " + l) };
            sb.AppendLine("Mago Booster: teste de energia  " + DateTime.Now + "  admin=" + Sistema.EhAdmin());

            // The history is reloaded here and again after the steps, so both key counts come from
            // a fresh load.
            Backup.Recarregar();
            int anotadas = Backup.Chaves().Count;
            foreach (string quais in new[] { "rede", "usb" })
            {
                Dictionary<string, bool> lidos = null;
                // If reading throws, lidos stays null; the next check records that as a failure
                // and the loop moves on to the next kind.
                try { lidos = RedeEnergiaPasso.Ler(quais); } catch (Exception e) { sb.AppendLine("erro: " + e.Message); }
                ok(lidos != null, quais + ": economia de energia lida (" + (lidos == null ? "nada" : lidos.Count + " aparelhos, " + lidos.Count(x => x.Value) + " que o Windows pode desligar") + ")");
                if (lidos == null) continue;
                foreach (var kv in lidos) sb.AppendLine("  " + kv.Key + " = " + (kv.Value ? "pode desligar" : "sem economia"));
                var passo = new RedeEnergiaPasso(quais);
                // A null state is valid here: after apply and revert it only matches if it is null
                // again.
                bool? antes = passo.Aplicado();
                passo.Aplicar(sim);
                passo.Reverter(sim);
                ok(passo.Aplicado() == antes, quais + ": a simulação não mudou o estado (" + antes + ")");
            }

            string plano = PlanoEnergiaPasso.Ativo();
            ok(plano != null, "plano de energia ativo lido (" + (plano ?? "nada") + ")");
            if (plano != null)
            {
                var passo = new PlanoEnergiaPasso();
                passo.Aplicar(sim);
                passo.Reverter(sim);
                // The string comparison is by value, so a plan read again with the same text
                // passes.
                ok(PlanoEnergiaPasso.Ativo() == plano, "a simulação não trocou o plano");
            }
            Backup.Recarregar();
            ok(Backup.Chaves().Count == anotadas, "a simulação não anotou nada no histórico");

            sb.AppendLine("falhas: " + falhas);
            File.WriteAllText(rel, sb.ToString(), Encoding.UTF8);
            return falhas;
        }
    }
}
