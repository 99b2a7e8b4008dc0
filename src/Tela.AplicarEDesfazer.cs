/*
 * Runs the apply, revert, recommended-optimization and undo-all flows of the Tela window. Each
 * flow returns at once while ocupado is set, then checks simulation mode and admin rights, asks
 * the user to confirm, and hands the work to RodarAjustes, Trabalhar or DesfazerChaves. Counters
 * gathered in a Resultado drive the final message. After the work, AtualizarEstados re-reads each
 * adjustment's state so the cards match the machine. Desfazer restores every key that has a saved
 * backup, through Backup.Restaurar.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Threading;

namespace CydaZo
{
    public partial class Tela
    {
        /// <summary>
        /// aplicar true applies the checked adjustments and false reverts them; only applying needs
        /// a license.
        /// </summary>
        async Task Executar(bool aplicar)
        {
            if (ocupado) return;
            var sel = ajustes.Where(a => a.Marcado).ToList();
            if (sel.Count == 0)
            { await Avisar("Nenhum ajuste marcado", "Marque os ajustes na lista (clique no cartão) e depois clique de novo.", false); return; }
            if (aplicar && !await ExigirLicenca()) return;
            bool simular = ChkSimulacao.IsChecked == true;
            // Outside simulation, a missing admin right asks for elevation and stops here;
            // simulation runs without admin.
            if (!simular && !admin) { await PedirAdmin(); return; }

            var arriscados = sel.Where(a => a.Arriscado).Select(a => a.Titulo).ToList();
            // The risk confirmation appears only on a real apply, so reverting or simulating skips
            // it.
            if (aplicar && !simular && arriscados.Count > 0)
            {
                bool v = await Perguntar("Ajustes arriscados",
                    "Você marcou:\n\n" + string.Join("\n", arriscados) +
                    "\n\nCada um tem efeito colateral descrito no cartão. Continuar?",
                    "APLICAR MESMO ASSIM", "Cancelar", true);
                if (!v) return;
            }
            // A restore point is made only on a real apply with ChkPonto checked.
            bool ponto = aplicar && !simular && ChkPonto.IsChecked == true;

            var res = new Resultado();
            await RodarAjustes(sel, aplicar, ponto, res);
            // A cancelled run returns without clearing marks, re-checking states or showing a
            // summary.
            if (res.Cancelado) return;

            // In simulation the marks stay set, so the same selection can then be run for real.
            if (!simular)
                foreach (var a in sel) a.Marcado = false;

            await Trabalhar("CONFERINDO", ctx => { }, async () => await AtualizarEstados());
            await MostrarResultado(res, simular, aplicar);
        }

        async Task OtimizacaoRecomendada()
        {
            if (ocupado) return;
            if (!await ExigirLicenca()) return;
            bool simular = ChkSimulacao.IsChecked == true;
            if (!simular && !admin) { await PedirAdmin(); return; }
            var sel = SegurosFaltando();
            var itens = limpeza.Where(l => l.Marcado).ToList();
            string lista = sel.Count == 0 ? "(todos os ajustes seguros já estão aplicados)"
                : string.Join("\n", sel.Select(a => "• " + a.Titulo));
            bool v = await Perguntar("Otimização recomendada",
                "Vou aplicar:\n\n" + lista + "\n\ne limpar os arquivos temporários, sem mexer na lixeira." +
                (simular ? "\n\nModo simulação: nada será mudado." : ""),
                "OTIMIZAR", "Cancelar", false);
            if (!v) return;
            // The restore point is skipped when no safe adjustment is missing, even if ChkPonto is
            // checked.
            bool ponto = !simular && ChkPonto.IsChecked == true && sel.Count > 0;
            var res = new Resultado();
            long liberado = 0;
            await Trabalhar("OTIMIZANDO SISTEMA", ctx =>
            {
                // Progress counts one step per adjustment, one per cleanup item and one for the
                // point. With 3 adjustments, 4 items and a point the total is 8: the point is step
                // 0, adjustments use 1 to 3 and cleanup starts at 4.
                int total = sel.Count + itens.Count + (ponto ? 1 : 0);
                // If CriarPonto returns false, the run is marked cancelled and no adjustment or
                // cleanup runs.
                if (ponto && !CriarPonto(ctx, total)) { res.Cancelado = true; return; }
                int baseN = ponto ? 1 : 0;
                if (sel.Count > 0) RodarAjustes(ctx, sel, true, baseN, total, res);
                // Cleanup runs even with no adjustment selected; liberado holds the byte count
                // shown in both the simulation and final messages.
                liberado = RodarLimpeza(ctx, itens, baseN + sel.Count, total);
                Passo("Concluído", total, total);
            });
            if (res.Cancelado) return;
            await Trabalhar("CONFERINDO", NadaAFazer, async () => await AtualizarEstados());
            if (simular)
            {
                await Avisar("Simulação concluída", "Nada foi mudado. Liberaria cerca de " + Maquina.Bytes(liberado) +
                    ". O terminal mostra cada passo.", false);
                return;
            }
            string msg = res.Certos + " ajustes aplicados e conferidos.\n" + Maquina.Bytes(liberado) + " liberados na limpeza.";
            if (res.Errados > 0) msg += "\n\n" + res.Errados + " ajustes não ficaram como deviam. Veja no terminal.";
            if (res.Reiniciar.Count > 0) msg += "\n\nReinicie o PC para tudo valer.";
            await Avisar("Otimização concluída", msg, res.Errados > 0);
        }

        async Task MostrarResultado(Resultado r, bool simular, bool aplicar)
        {
            if (simular)
            {
                await Avisar("Simulação concluída",
                    "Nada foi mudado. O terminal embaixo mostra cada chave e comando que seriam alterados.", false);
                return;
            }
            // When nothing was applied or failed but some were skipped, only the list of
            // non-applicable adjustments is shown.
            if (r.Certos == 0 && r.Errados == 0 && r.Ignorados.Count > 0)
            {
                await Avisar("Nada para mudar", "Estes ajustes não se aplicam a este PC:\n" +
                    string.Join("\n", r.Ignorados.Select(i => "•  " + i)), false);
                return;
            }
            string txt = r.Certos + (aplicar ? " ajustes aplicados" : " ajustes revertidos") + " e conferidos.";
            if (r.Errados > 0) txt += "\n\n" + r.Errados + " não ficaram como deviam. Veja o motivo no terminal.";
            if (r.Ignorados.Count > 0) txt += "\n\nNão se aplicam a este PC (nada foi mudado):\n" + string.Join("\n", r.Ignorados.Select(i => "•  " + i));
            if (r.Reiniciar.Count > 0) txt += "\n\nReinicie o PC para valer:\n" + string.Join("\n", r.Reiniciar.Select(i => "•  " + i));
            await Avisar(r.Errados > 0 ? "Concluído com avisos" : "Tudo certo", txt, r.Errados > 0);
        }

        async void Desfazer()
        {
            if (ocupado) return;
            // A key counts as undoable when either its backup file or origem.txt in its folder
            // exists.
            var chaves = ajustes
                .Where(a => File.Exists(Backup.ArquivoDaChave(a.Chave)) || File.Exists(Guarda.PastaAjuste(a.Chave) + "\\origem.txt"))
                .Select(a => a.Chave).ToList();
            if (chaves.Count == 0)
            {
                await Avisar("Nada para desfazer", "Não há ajustes salvos para voltar ao padrão. " +
                    "Esse botão desfaz só os ajustes CydaZo; restauração de sistema é outra coisa.", false);
                return;
            }
            bool v = await Perguntar("Desfazer tudo", "Vou voltar " + chaves.Count + " ajustes ao padrão que estava neste PC. " +
                "Se você mudou o valor de algum depois de aplicar, ele é respeitado e não é voltado.", "DESFAZER TUDO", "Cancelar", false);
            if (!v) return;
            // If Trabalhar returns false, the refresh and the final notice are skipped.
            bool ok = await Trabalhar("DESFAZENDO AJUSTES", ctx => DesfazerChaves(ctx, chaves));
            if (!ok) return;
            await DepoisDeDesfazer();
            await Avisar("Pronto", "Ajustes revertidos ao estado anterior. Reinicie o PC se algum não voltar na hora.", false);
        }

        void DesfazerChaves(Contexto ctx, List<string> chaves)
        {
            ctx.Log("DESFAZER TUDO" + (ctx.Simulacao ? " (simulação)" : ""));
            for (int i = 0; i < chaves.Count; i++)
            {
                // The step label is the text after the last '|' of the key, so "a|b|c" shows as
                // "c".
                Passo(chaves[i].Split('|').Last(), i, chaves.Count);
                // Each key is restored in its own try, so one failure is logged and the loop goes
                // on with the rest.
                try { Backup.Restaurar(chaves[i], ctx); }
                catch (Exception ex) { ctx.Log("  ERRO em " + chaves[i] + ": " + ex.Message); }
            }
            // The system change notice is sent once after all keys, and not in simulation.
            if (!ctx.Simulacao) Sistema.AvisarMudanca();
        }

        async Task DepoisDeDesfazer()
        {
            // Every mark is cleared, not just those of the restored keys.
            foreach (var a in ajustes) a.Marcado = false;
            await AtualizarEstados();
        }
    }
}
