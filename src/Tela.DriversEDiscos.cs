/*
 * Lets the user install driver updates from Windows Update, read the health of each disk and run
 * Windows drive optimization on one disk. All three handlers return at once while `ocupado` is
 * set, so only one job starts at a time. They pass the slow work to `Trabalhar` as a lambda that
 * reports progress through `Passo` and logs through the context `c`, then read what the lambda
 * left in captured locals once the await ends. The install and optimize handlers first check the
 * license, then admin rights, then ask the user to confirm.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using Forms = System.Windows.Forms;
using Drawing = System.Drawing;

namespace CydaZo
{
    public partial class Tela
    {
        // ===== DRIVERS (Windows Update) =====
        async Task DriversPuxar()
        {
            if (ocupado) return;
            // If the list was never loaded, it is fetched first; if it is still null after that,
            // there is nothing to install from.
            if (listaDrivers == null) { await ProcurarDrivers(); if (listaDrivers == null) return; }
            List<DriverVM> sel = listaDrivers.Where(v => v.Marcado).ToList();
            if (sel.Count == 0)
            {
                // An empty list means the scan found no updates, so the message says the drivers
                // are current instead of asking the user to mark cards.
                await Avisar("Nada marcado", listaDrivers.Count == 0 ? "Os drivers estão em dia." : "Marque os drivers que quer instalar (clique no cartão).");
                return;
            }
            if (!await ExigirLicenca()) return;
            // Without admin rights the handler only asks for elevation and stops, so the user has
            // to start the install again.
            if (!admin) { await PedirAdmin(); return; }
            string texto = "Vou instalar pelo Windows Update:\n\n" + string.Join("\n", sel.Select(v => "•  " + v.Nome + "   " + v.Datas)) + "\n\nAntes eu crio um ponto de restauração do Windows. A tela pode piscar enquanto o driver troca. Alguns drivers pedem para reiniciar o PC.";
            if (!await Perguntar("Atualizar drivers", texto, "INSTALAR", "Cancelar")) return;
            Drivers.ResultadoInstalacao res = null; string erro = null;
            // The lambda reports back through captured locals: `erro` holds "cancelado" when the
            // restore point fails, or "simulacao" in simulation mode. `res` stays null if
            // `Drivers.Instalar` throws.
            if (!await Trabalhar("INSTALANDO DRIVERS", c => { if (!CriarPonto(c, 2)) { erro = "cancelado"; return; } Passo("Baixando e instalando " + sel.Count + " driver(s)", 1, 2); if (c.Simulacao) { c.Log("Simulação: nada foi instalado."); erro = "simulacao"; return; } try { res = Drivers.Instalar(sel.Select(v => v.Oferta).ToList(), c.Log); } catch (Exception e) { c.Log("  ERRO: " + e.Message); } }, null, 1800)) return;
            if (erro == "cancelado") return;
            if (erro == "simulacao") { await Avisar("Simulação concluída", "Nada foi instalado."); return; }
            // Neither sentinel is set and `res` is null here, which means the install threw and
            // its message was logged.
            if (res == null) { await Avisar("Não deu", "O Windows Update recusou a instalação. O motivo está no terminal.", true); return; }
            string m = res.Ok + " de " + sel.Count + " instalados.";
            // For example, with 3 selected, Ok = 2 and Falhas = 1, the text reads "2 de 3
            // instalados." followed by the one failed entry.
            if (res.Falhas > 0) m += "\n\nNão instalaram:\n" + string.Join("\n", res.Erros.Select(x => "•  " + x)) + "\n\nO detalhe está no terminal.";
            if (res.Reiniciar) m += "\n\nReinicie o PC para terminar.";
            // The loaded flag is cleared so ProcurarDrivers reads again. The installed drivers
            // then drop off the list before the summary is shown.
            driversCarregados = false;
            await ProcurarDrivers();
            await Avisar(res.Falhas == 0 ? "Drivers atualizados" : "Concluído com avisos", m, res.Falhas > 0);
        }

        // ===== SAUDE DO DISCO =====
        async Task DiscosPuxar()
        {
            if (ocupado) return;
            List<DiscoSaude> lidos = null;
            await Trabalhar("LENDO OS DISCOS", c =>
            {
                Passo("Consultando o Windows sobre cada disco", 0, 2);
                lidos = SaudeDisco.Listar();
                Passo("Lendo unidades e contadores de " + lidos.Count + " discos", 1, 2);
                Passo("Concluído", 2, 2);
            }, null, 600);
            // The tab is marked as loaded before `lidos` is checked, so a failed read does not
            // trigger another read on its own.
            discosCarregados = true;
            if (lidos == null) return;
            PainelDiscos.Children.Clear();
            for (int i = 0; i < lidos.Count; i++) PainelDiscos.Children.Add(CartaoDisco(lidos[i], i));
            // Any disk whose `Saude` is not exactly "Saudável" counts as a problem. With 3 disks
            // and 1 problem the summary reads "3 discos · 1 precisam de atenção" in yellow.
            int problemas = lidos.Count(d => d.Saude != "Saudável");
            DiscoResumo.Text = lidos.Count + (lidos.Count == 1 ? " disco" : " discos") + "  ·  " + (problemas == 0 ? (lidos.Count == 1 ? "saudável" : "todos saudáveis") : problemas + " precisam de atenção");
            DiscoResumo.Foreground = problemas == 0 ? Cores.Verde : Cores.Amarelo;
            bool semLer = lidos.Any(d => !d.LeuConfiabilidade);
            DiscoAvisoAdmin.Visibility = semLer ? Visibility.Visible : Visibility.Collapsed;
            // The warning appears when any disk lacks reliability data. The text depends on admin:
            // with admin the disk itself does not report the data, without admin elevation would
            // reveal it.
            DiscoAvisoAdmin.Text = admin ? "Alguns discos não informam temperatura e desgaste ao Windows (comum em pendrive, cartão e SSD mais simples)." : "Temperatura, desgaste e horas ligado só aparecem abrindo como administrador.";
        }

        async Task OtimizarDisco(DiscoSaude d)
        {
            if (ocupado) return;
            if (!await ExigirLicenca()) return;
            // Only volumes with a drive letter can be optimized, so volumes without a letter are
            // skipped.
            List<string> letras = d.Volumes.Where(v => !string.IsNullOrEmpty(v.Letra)).Select(v => v.Letra).ToList();
            if (letras.Count == 0) { await Avisar("Nada para otimizar", "Este disco não tem unidade com letra."); return; }
            bool simular = ChkSimulacao.IsChecked == true;
            // Simulation changes nothing, so it runs without admin rights.
            if (!simular && !admin) { await PedirAdmin(); return; }
            // A `Midia` of "HD" gets the defragment wording; any other value gets the TRIM
            // wording.
            string que = d.Midia == "HD" ? "desfragmentar " + string.Join(", ", letras) + ". Em HD pode demorar bastante e o PC fica mais lento enquanto isso." : "enviar o TRIM em " + string.Join(", ", letras) + " (o Windows avisa ao SSD quais espaços estão livres). Leva poucos segundos.";
            if (!await Perguntar("Otimizar " + d.Nome, "Vou " + que + "\n\nÉ o mesmo \"Otimizar unidades\" do Windows, que ele já faz sozinho uma vez por semana." + (simular ? "\n\nModo simulação: nada será mudado." : ""), "OTIMIZAR", "Cancelar")) return;
            if (!await Trabalhar("OTIMIZANDO " + d.Nome.ToUpperInvariant(), c =>
            {
                c.Log("> Otimizar " + d.Nome + (c.Simulacao ? " (simulação)" : ""));
                // Progress runs 0/n to n-1/n, one step per drive. With letters C and D the steps
                // are 0/2 and 1/2, then 2/2 on the next line.
                for (int i = 0; i < letras.Count; i++) { Passo("Unidade " + letras[i], i, letras.Count); SaudeDisco.Otimizar(letras[i], false, c); }
                Passo("Concluído", letras.Count, letras.Count);
            }, null, 800)) return;
            await Avisar(simular ? "Simulação concluída" : "Otimização concluída", simular ? "Nada foi mudado. O terminal mostra o comando que seria usado." : "Pronto. O resultado de cada unidade está no terminal.");
        }
    }
}
