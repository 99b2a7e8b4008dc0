/*
 * Runs the uninstall and leftover-cleanup actions of the window: the async actions return at once
 * while the shared ocupado flag is set, and most check the license and admin rights and ask for
 * confirmation before running their work inside Trabalhar and reporting with Avisar.
 * DesinstalarAsync runs the program's own uninstaller, can fall back to forced removal, and offers
 * to send leftover folders to the recycle bin. CarregarSobras fills the shared sobrasVm and
 * sobrasQuarentena fields that MoverSobras, AcaoQuarentena and RenderizarQuarentena read.
 * MoverSobras and AcaoQuarentena end by calling CarregarSobras again so both lists match the new
 * state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using System.Web.Script.Serialization;
using Microsoft.Win32;
using MessageBox = System.Windows.MessageBox;
using WFOpenFileDialog = System.Windows.Forms.OpenFileDialog;
using WFFolderBrowserDialog = System.Windows.Forms.FolderBrowserDialog;
using ComboBox = System.Windows.Controls.ComboBox;
using ListBox = System.Windows.Controls.ListBox;
using Binding = System.Windows.Data.Binding;

namespace CydaZo
{
    public partial class Tela
    {
        /// <summary>Desinstala um programa de verdade: acha o desinstalador dele,
        /// abre esse desinstalador na cara e, no fim, procura o que sobrou.</summary>
        async Task DesinstalarAsync(DesinstVM vm)
        {
            // A busy window or a protected program ends the call silently, with no dialog.
            if (ocupado || vm.Programa.Protegido) return;
            if (!await ExigirLicenca()) return;

            bool simulacao = ChkSimulacao.IsChecked == true;
            // Admin rights are needed only for a real run on a program that is not installed per
            // user, so simulation never asks. After PedirAdmin the method returns, so the
            // uninstall does not go ahead in this call.
            if (!simulacao && !admin && !vm.Programa.DoUsuario)
            {
                await PedirAdmin();
                return;
            }

            bool ok = await Perguntar("Desinstalar " + vm.Programa.Nome,
                "Vou abrir o desinstalador do próprio programa. Siga as janelas dele até o fim.\n\n" +
                "Depois o Mago Booster confere se ele saiu mesmo e procura pastas que ficaram para trás." +
                (simulacao ? "\n\nModo simulação: nada será desinstalado." : ""),
                "DESINSTALAR", "Cancelar");
            if (!ok) return;

            // Free space on C before and after: the final notice tells what the uninstall freed.
            long livreAntes = Maquina.EspacoLivre("C");
            // These are set inside the work callback and read only after Trabalhar has finished.
            var saiu = false;
            List<Tuple<string, long>> restos = null;
            bool termino = await Trabalhar("DESINSTALANDO " + vm.Programa.Nome.ToUpperInvariant(), c =>
            {
                var resultado = Desinstalador.Desinstalar(vm.Programa, c);
                saiu = resultado.Sucesso;
                restos = resultado.Restos;
            }, null, 800);
            // If Trabalhar reports that the work did not finish, the method ends with no notice
            // and no list reload.
            if (!termino) return;

            // Simulation is checked before saiu, so a simulated run, which removes nothing, never
            // offers forced removal.
            if (simulacao)
            {
                await Avisar("Simulação concluída", "Nada foi desinstalado. O terminal mostra o desinstalador que seria aberto.");
                return;
            }

            if (!saiu)
            {
                var forcar = await Perguntar("Continua instalado",
                    vm.Programa.Nome + " ainda aparece no Windows. Se o desinstalador pediu para reiniciar, confira depois de reiniciar.\n\n" +
                    "Se o desinstalador dele travou ou deu erro, o Mago pode forçar a remoção: fecha o programa, manda as pastas e os atalhos dele para a lixeira e tira ele da lista do Windows (guardando uma cópia do registro em Documentos).",
                    "FORÇAR REMOÇÃO", "Deixar");
                if (!forcar)
                {
                    // The list is reloaded so it shows whatever state the uninstaller left behind.
                    await CarregarProgramas();
                    return;
                }
                bool forcou = false;
                await Trabalhar("FORÇANDO REMOÇÃO",
                    c => forcou = Desinstalador.Forcar(vm.Programa, c).Sucesso, null, 800);
                // The third argument is true only when forcing failed, the same pattern the other
                // Avisar calls use.
                await Avisar(forcou ? "Removido" : "Não terminou",
                    forcou ? vm.Programa.Nome + " saiu da lista do Windows. As pastas e os atalhos dele foram para a lixeira: dá para recuperar de lá."
                        : "Não consegui tirar " + vm.Programa.Nome + " por completo. O terminal mostra o que ficou.",
                    !forcou);
                await CarregarProgramas();
                return;
            }

            var aviso = vm.Programa.Nome + " foi desinstalado e conferido.";
            // Leftovers are kept only if the folder still exists now, so the dialog never lists
            // paths that are already gone.
            if (restos != null) restos = restos.Where(r => Directory.Exists(r.Item1)).ToList();

            if (restos != null && restos.Count > 0)
            {
                string lista = string.Join("\n", restos.Select(r => "•  " + r.Item1 + "  (" + Maquina.Bytes(r.Item2) + ")"));
                bool limpa = await Perguntar("Sobraram pastas",
                    "O programa saiu, mas estas pastas ficaram:\n\n" + lista + "\n\nMandar para a lixeira? Dá para recuperar de lá.",
                    "MANDAR PARA A LIXEIRA", "Deixar", false);
                if (limpa)
                {
                    // The extra line about the recycle bin is added to the notice only when
                    // Trabalhar reports that the cleanup finished.
                    if (await Trabalhar("LIMPANDO O QUE SOBROU", c =>
                        Desinstalador.EnviarParaLixeira(restos.Select(r => r.Item1).ToList(), c), null, 600))
                        aviso += "\n\nAs pastas que sobraram foram para a lixeira.";
                }
            }
            // The gain is mentioned only above 2097152 bytes (2 MiB). For example, 1,500,000 bytes
            // freed gives no mention. A negative difference, where free space dropped in the
            // meantime, also gives no mention.
            long ganho = Maquina.EspacoLivre("C") - livreAntes;
            await Avisar("Desinstalado", aviso + (ganho > 2097152 ? "\n\nLiberou " + Maquina.Bytes(ganho) + " agora." : ""));
            await CarregarProgramas();
        }

        /// <summary>Lê quarentena, sobras e achados para abrir o terminal já cheio.</summary>
        async Task CarregarSobras()
        {
            if (ocupado) return;
            List<Sobra> achadas = null;
            List<ItemQuarentena> itens = null;
            await Trabalhar("PROCURANDO SOBRAS DE PROGRAMAS", c =>
            {
                // Progress goes 0 of 2, then 1 of 2, then 2 of 2 when done.
                Passo("Apagando da quarentena o que passou de " + Quarentena.Dias + " dias", 0, 2);
                Quarentena.LimparVencidas(c);
                Passo("Procurando rastros de programas que já saíram (só leitura)", 1, 2);
                achadas = Sobras.Listar();
                itens = Quarentena.Itens();
                Passo("Concluído", 2, 2);
            }, null, 500);
            // The flag is set even when the work stopped early. In that case achadas stays null,
            // the method returns, and the previous lists and screen remain as they were.
            sobrasCarregadas = true;
            if (achadas == null) return;
            sobrasVm = achadas.Select(s => NovaSobraVM(s)).ToList();
            sobrasQuarentena = itens;
            AtualizarChaveSobrasAviso();
            RenderizarQuarentena();
            MostrarListaSobras();
        }

        void RenderizarQuarentena()
        {
            // New view models are built on every call from sobrasQuarentena, which must already be
            // assigned. CarregarSobras sets it just before calling this method. An empty list
            // shows the empty placeholder instead.
            E<ItemsControl>("ListaQuarentena").ItemsSource = sobrasQuarentena.Select(q => NovaQuarentenaVM(q)).ToList();
            E<FrameworkElement>("QuarentenaVazia").Visibility = sobrasQuarentena.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>Manda as sobras marcadas para a quarentena (nada é apagado de vez).</summary>
        async Task MoverSobras()
        {
            // sobrasVm stays null until CarregarSobras has completed a load, so this method does
            // nothing before that.
            if (ocupado || sobrasVm == null) return;
            var marcadas = sobrasVm.Where(s => s.Marcado).Select(s => s.Item).ToList();
            if (marcadas.Count == 0)
            {
                await Avisar("Nada marcado", "Marque pelo menos um item da lista.");
                return;
            }
            if (!await ExigirLicenca()) return;
            // Shortcuts ("Atalho") can be moved without elevation. A single item of any other type
            // makes the whole batch require admin.
            if (marcadas.Any(s => s.Tipo != "Atalho") && !admin) { await PedirAdmin(); return; }

            string lista = string.Join("\n", marcadas.Select(s => "•  " + s.Nome + "  —  " + s.Caminho));
            bool ok = await Perguntar("Mandar para a quarentena",
                lista + "\n\nNada é apagado de vez: fica " + Quarentena.Dias + " dias na quarentena e dá para restaurar aqui mesmo. " +
                "Confira se são mesmo de programas que você não usa mais.",
                "MANDAR PARA A QUARENTENA", "Cancelar");
            if (!ok) return;

            var resultado = new List<string>();
            int certos = 0;
            await Trabalhar("MANDANDO PARA A QUARENTENA", c =>
            {
                int i = 0;
                foreach (var s in marcadas)
                {
                    Passo(s.Nome, i++, marcadas.Count);
                    // Only items of type "pasta" are checked for room with QuarentenaSobras.Cabe
                    // first. A folder that does not fit is recorded as a failure without calling
                    // Mover, and all other types go straight to Quarentena.Mover.
                    var r = s.Tipo != "pasta" || QuarentenaSobras.Cabe(s) ? Quarentena.Mover(s, c) : ResultadoQ.Falha("não coube: falta de espaço na quarentena");
                    if (r.Ok) certos++;
                    // Each item adds one result line, with a check mark or a cross plus the
                    // failure message, so the final notice lists them in selection order.
                    resultado.Add((r.Ok ? "✓  " : "✗  ") + s.Nome + (r.Ok ? "" : ": " + r.Mensagem));
                }
                Passo("Concluído", marcadas.Count, marcadas.Count);
            }, null, 600);
            // For example, with 3 marked and 2 moved, the title is "Terminou com avisos", the
            // error flag is true, and the retention hint still appears because certos is above
            // zero.
            await Avisar(certos == marcadas.Count ? "Na quarentena" : "Terminou com avisos",
                string.Join("\n", resultado) + (certos > 0
                    ? "\n\nFicam " + Quarentena.Dias + " dias aqui embaixo, em NA QUARENTENA. Se algo fizer falta, é só restaurar."
                    : ""),
                certos != marcadas.Count);
            await CarregarSobras();
        }

        /// <summary>Restaura (e conserta o desinstalador, se for o caso) ou tira as
        /// entradas da lista do Windows que a quarentena ainda guarda.</summary>
        async Task AcaoQuarentena(QuarentenaVM vm, string acao)
        {
            if (ocupado) return;
            bool restaurar = acao == "restaurar";
            // quem appears only in the restore confirmation text. The permanent-removal text does
            // not use it.
            string quem = vm.Item.Tipo == "Atalho" ? "o atalho"
                        : (vm.Item.Tipo == "Programa instalado" || vm.Item.Tipo == "Desinstalador") ? "a entrada do programa na lista do Windows"
                        : "a pasta " + vm.Item.Nome;
            // The license is required only for permanent removal. Restoring never checks it.
            if (!restaurar && !await ExigirLicenca()) return;
            // Permanent removal always needs admin. Restoring needs it only for types starting
            // with "Item do Windows" or for "Desinstalador".
            bool mexeAdmin = !restaurar || vm.Item.Tipo.StartsWith("Item do Windows") || vm.Item.Tipo == "Desinstalador";
            if (mexeAdmin && !admin) { await PedirAdmin(); return; }

            bool ok = await Perguntar(restaurar ? "Restaurar " + vm.Item.Nome : "Tirar de vez " + vm.Item.Nome,
                restaurar ? "Volta " + quem + " do lugar em que estava."
                          : "Remove mesmo a cópia que está na quarentena. Depois disso não dá mais para restaurar.",
                restaurar ? "RESTAURAR" : "TIRAR DE VEZ", "Cancelar");
            if (!ok) return;

            // r stays null if the work stops before assigning it, and the notice then reports that
            // the operation stopped midway.
            ResultadoQ r = null;
            await Trabalhar(restaurar ? "RESTAURANDO" : "TIRANDO DEFINITIVO", c =>
            {
                if (restaurar) { r = Quarentena.Restaurar(vm.Item.Id, c); return; }
                // Deletes the item's quarantine folder recursively. In simulation nothing is
                // deleted, but a successful result is still built.
                if (!c.Simulacao) Directory.Delete(vm.Item.Pasta, true);
                r = new ResultadoQ { Ok = true, Id = vm.Item.Id, Mensagem = c.Simulacao ? "simulação: nada foi mexido" : vm.Item.Nome + " saiu da quarentena de vez" };
            });
            await Avisar(r == null ? "Parou" : (r.Ok ? (restaurar ? "Restaurado" : "Apagado") : "Não deu"),
                r == null ? "A operação parou no meio." : r.Mensagem, r != null && !r.Ok);
            // Reloading refreshes both the leftovers list and the quarantine list after the
            // change.
            await CarregarSobras();
        }
    }
}
