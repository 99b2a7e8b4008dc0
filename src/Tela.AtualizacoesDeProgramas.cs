/*
 * Partial window logic for restoring a quarantined item and for listing and installing program
 * updates through winget. Each action returns at once if the window is busy, then runs its real
 * work through Trabalhar, which hands the delegate a Contexto for progress steps and log lines.
 * Results are captured into locals inside the delegate and shown only after Trabalhar completes.
 * Updating chains the other flows: it loads the list if none exists, asks for confirmation,
 * installs each marked package in order, then reloads the list to verify what actually changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace CydaZo
{
    // =========================================================================
    //  JANELA
    // =========================================================================
    public partial class Tela
    {
        async Task Restaura(QuarentenaVM vm)
        {
            if (ocupado) return;
            // Stays null if the delegate never assigns it, which the message below treats as a
            // failure.
            ResultadoQ r = null;
            await Trabalhar("RESTAURANDO " + vm.Nome.ToUpperInvariant(), delegate (Contexto c)
            {
                r = Quarentena.Restaurar(vm.Item.Id, c);
            }, null, 500);
            await Avisar(r != null && r.Ok ? "Restaurado" : "Não restaurou", r != null ? r.Mensagem : "Não deu para restaurar.", r == null || !r.Ok);
            // Reloads the leftovers list so the restored item's new state is shown.
            await CarregarSobras();
        }

        // Aba dos programas. Le o que esta desatualizado pelo winget.
        async Task CarregarAtualizacoes()
        {
            if (ocupado) return;
            List<PacoteAtualizacao> pacotes = null;
            string erro = null;
            await Trabalhar("PROCURANDO ATUALIZAÇÕES", delegate (Contexto c)
            {
                c.Passo("Consultando o winget (pode levar até um minuto)");
                // Any exception is kept as text rather than thrown, so it can be shown in the
                // summary instead of aborting the task.
                try { string x; pacotes = Atualizador.Listar(out x); } catch (Exception ex) { erro = ex.Message; }
                c.Passo("Concluído", 1, 1);
            }, null, 600);
            // Set before the null check, so it is true even when the query failed.
            atualCarregado = true;
            if (pacotes == null) { AtualResumo.Text = "não consegui consultar o winget" + (erro != null ? ": " + erro : ""); return; }
            MostrarAtualizacoes(pacotes);
        }

        // Atualiza o que estiver marcado.
        async Task AtualizarAgora()
        {
            if (ocupado) return;
            if (!await ExigirLicenca()) return;
            // Loads the list on demand; a second null check covers a failed query or a busy
            // window.
            if (listaAtual == null) await CarregarAtualizacoes();
            if (listaAtual == null) return;
            var sel = listaAtual.Where(delegate (AtualVM x) { return x.Marcado; }).ToList();
            if (sel.Count == 0) { await Avisar("Nada marcado", listaAtual.Count == 0 ? "Está tudo atualizado." : "Marque os programas que quer atualizar (clique no cartão).", false); return; }
            // Read before the worker runs so the confirmation text and the final message use the
            // same value.
            bool simulacao = ChkSimulacao.IsChecked == true;
            string texto = "Vou atualizar:" + "\n\n" + string.Join("\n", sel.Select(delegate (AtualVM x) { return "• " + x.Nome + ". " + x.Versoes; }))
                + "\n\nSe algum desses programas estiver aberto, feche antes."
                + (!admin && !simulacao ? "\n\nSem administrador, o Windows pode pedir permissão para alguns instaladores." : "")
                + (simulacao ? "\n\nModo simulação: nada será instalado." : "");
            var ok = await Perguntar("Atualizar programas", texto, "ATUALIZAR", "Cancelar", false);
            if (!ok) return;
            var feito = await Trabalhar("ATUALIZANDO PROGRAMAS", delegate (Contexto c)
            {
                c.Log("ATUALIZAR " + sel.Count + " programas" + (c.Simulacao ? " (simulação)" : ""));
                for (int i = 0; i < sel.Count; i++)
                {
                    c.Passo(sel[i].Nome + "  " + sel[i].Versoes, i, sel.Count);
                    c.Log("> " + sel[i].Nome);
                    // Packages run one after another; the step index lets progress show i of the
                    // total count.
                    Atualizador.Atualizar(sel[i].Pacote, c);
                }
                c.Passo("Concluído", sel.Count, sel.Count);
            }, null, 1000);
            // Stops without a summary when Trabalhar reports that the work did not complete.
            if (!feito) return;
            if (simulacao) { await Avisar("Simulação concluída", "Nada foi instalado. O terminal mostra o comando de cada programa.", false); return; }
            // Conferir de verdade: o winget pode "ter atualizado" e ainda assim
            // nao disser a versao nova, ou o instalador pode nao ter conseguido
            // fechar o programa que esta aberto. Lista de novo e conta o que
            // sobrou, em vez de apagar a tela e fingir que nao aconteceu nada.
            atualCarregado = false;
            await CarregarAtualizacoes();
            List<string> sobraram;
            // Matches by name only, so a program still listed under any version counts as not
            // updated; if the reload failed, every selected program counts as remaining.
            if (listaAtual != null) sobraram = sel.Where(delegate (AtualVM x) { return listaAtual.Any(delegate (AtualVM y) { return y.Nome == x.Nome; }); }).Select(delegate (AtualVM x) { return x.Nome + ". " + x.Versoes; }).ToList();
            else sobraram = sel.Select(delegate (AtualVM x) { return x.Nome + ". " + x.Versoes; }).ToList();
            // For example, with 3 selected and 1 still listed, this reads "2 de 3".
            string msg = (sel.Count - sobraram.Count) + " de " + sel.Count + " atualizados e conferidos.";
            if (sobraram.Count > 0) msg += "\n\nContinuam desatualizados:\n" + string.Join("\n", sobraram.Select(delegate (string n) { return "• " + n; })) + "\n\nO motivo está no terminal.";
            await Avisar(sobraram.Count == 0 ? "Programas atualizados" : "Concluído com avisos", msg, sobraram.Count > 0);
        }
    }
}
