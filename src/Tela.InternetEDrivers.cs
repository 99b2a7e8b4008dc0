/*
 * Runs the game-internet check and the Windows Update driver search and install for the Tela
 * window. The internet test reads the current connection on a background task, pings every target
 * in InternetJogos.Alvos in parallel, times each DNS option, and redraws through MontarInternet as
 * results come in. Drivers are looked up and installed inside Trabalhar, with results passed back
 * through captured locals, then bound to the list as DriverVM rows. Installing ends by searching
 * again, so the list reflects what is still pending.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Threading.Tasks;
using System.Security.Principal;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace CydaZo
{
    public partial class Tela
    {
        async System.Threading.Tasks.Task FazerTestarInternet()
        {
            // Skips the call while a test is already running or another job holds ocupado; the
            // finally block clears the flag again and re-enables the button on the early return
            // and on any exception.
            if (testandoInternet || ocupado) return;
            testandoInternet = true;
            Button botao = E<Button>("BtTestarInternet"); botao.IsEnabled = false;
            TextBlock resumo = E<TextBlock>("InternetResumo");
            try
            {
                InternetJogos.Conexao con = null;
                var medidas = new List<MedidaRede>();
                List<InternetJogos.OpcaoDns> opcoes = null;
                resumo.Text = "Lendo a conexão...";
                MontarInternet(null, null, null);

                con = await Task.Run(() => InternetJogos.ConexaoAtual());
                if (con == null) { resumo.Text = "Sem internet: nenhuma conexão com saída encontrada."; MontarInternet(null, null, null); return; }
                MontarInternet(con, medidas, null);

                // ping dos alvos em paralelo
                var tarefas = InternetJogos.Alvos.Select(a => Task.Run(() => InternetJogos.Medir(a, 20, 150, null))).ToList();
                resumo.Text = "Medindo o ping até os servidores...";
                // Awaits the tasks in Alvos order, so measurements are appended in that order even
                // if a later target answers first, and the view is redrawn after each one.
                foreach (var t in tarefas) { medidas.Add(await t); MontarInternet(con, medidas, null); }

                // DNS de cada um
                resumo.Text = "Medindo os DNS...";
                opcoes = InternetJogos.OpcoesDns(con);
                var lista = opcoes;
                // Parallel.ForEach runs inside Task.Run so the UI thread is not blocked; its
                // results are not collected here, and MontarInternet receives the same opcoes
                // objects.
                await Task.Run(() => Parallel.ForEach(lista, o => InternetJogos.MedirDns(o)));

                // Cleared here, ahead of the final MontarInternet call, not only in finally.
                testandoInternet = false;
                MontarInternet(con, medidas, opcoes);
                List<MedidaRede> jogo = medidas.Where(m => !m.Alvo.Longe).ToList();
                // The grade is the worst severity among targets not marked Longe: severities 0 and
                // 2 give 2, "Dá para jogar...". With no such target it is 4, which falls through
                // to the problem message.
                int nota = jogo.Count == 0 ? 4 : jogo.Max(m => InternetJogos.Gravidade(m.Media, m.Perda));
                resumo.Text = (nota == 0 ? "Sua internet está ótima para jogar."
                             : nota == 1 ? "Sua internet está boa para jogar."
                             : nota == 2 ? "Dá para jogar, mas tem o que melhorar (veja abaixo)."
                             : "Tem problema na sua internet para jogos (veja abaixo).") + "  Testado às " + DateTime.Now.ToString("HH:mm") + ".";
                // A negative Media is logged as "sem resposta" instead of a time and loss.
                Log("Internet para jogos: " + string.Join(" | ", medidas.Select(m => m.Alvo.Nome + " " + (m.Media < 0 ? "sem resposta" : m.Media.ToString("0") + " ms, perda " + m.Perda.ToString("0") + "%"))));
            }
            finally { testandoInternet = false; botao.IsEnabled = true; }
        }

        async System.Threading.Tasks.Task FazerDns(InternetJogos.OpcaoDns o)
        {
            if (!await ExigirLicenca()) return;
            // Without admin rights it asks for them and stops, so the DNS is not changed in this
            // call.
            if (!admin) { await PedirAdmin(); return; }
            await Trabalhar("TROCANDO O DNS", c => Ferramentas.DefinirDns(o.Ips, o.Nome, c), null, 800);
            // Re-runs the internet test so the new DNS shows up in the results.
            await FazerTestarInternet();
        }

        // ---------------- Drivers (Windows Update) ----------------
        async System.Threading.Tasks.Task ProcurarDrivers()
        {
            if (ocupado) return;
            TextBlock resumo = null;
            List<DriverOferta> ofertas = null;
            List<Drivers.VideoDriver> videos = null;
            string erro = null;
            // The delegate runs inside Trabalhar; ofertas, videos and erro are captured locals
            // read after the await.
            await Trabalhar("PROCURANDO DRIVERS", delegate(Contexto c)
            {
                Passo("Consultando o Windows Update (leva uns 10 segundos)", 0, 2);
                try { ofertas = Drivers.Procurar(c.Log); }
                catch (Exception e) { erro = e.Message; c.Log("Windows Update: " + e.Message); }
                Passo("Conferindo o driver de vídeo", 1, 2);
                // A failure here leaves videos null with no log entry.
                try { videos = Drivers.Videos(); } catch { }
                Passo("Concluído", 2, 2);
            }, null, 600);
            driversCarregados = true;
            MostrarVideoDriver(videos);
            resumo = E<TextBlock>("DriversResumo");
            // A null ofertas means the Windows Update lookup threw; its message is appended and
            // the list is cleared.
            if (ofertas == null) { resumo.Text = "não consegui falar com o Windows Update" + (erro != null ? " (" + erro + ")" : "") + ". Confira a internet e procure de novo."; ListaDrivers().ItemsSource = null; return; }
            listaDrivers = ofertas.Select(o => new DriverVM(o)).ToList();
            // Ticking or unticking a row recomputes the summary through ResumoDrivers.
            foreach (DriverVM v in listaDrivers) v.MarcadoMudou = new Action(ResumoDrivers);
            ListaDrivers().ItemsSource = listaDrivers;
            E<FrameworkElement>("DriversVazio").Visibility = listaDrivers.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            E<TextBlock>("DriversVazioTexto").Text = "O Windows Update não tem driver mais novo para os aparelhos deste PC. Procurado às " + DateTime.Now.ToString("HH:mm") + ".";
            ResumoDrivers();
        }

        async System.Threading.Tasks.Task InstalarDrivers()
        {
            if (ocupado) return;
            // The selection is copied before the background work, so later clicks on checkboxes do
            // not change what gets installed.
            var sel = listaDrivers.Where(d => d.Marcado).ToList();
            if (sel.Count == 0) return;
            Drivers.ResultadoInstalacao res = null;
            string erro = null;
            await Trabalhar("INSTALANDO DRIVERS", delegate(Contexto c)
            {
                c.Log("DRIVERS: instalar " + sel.Count + " pelo Windows Update");
                // If CriarPonto returns false, nothing is installed and "cancelado" is shown in
                // the popup.
                if (!CriarPonto(c, 2)) { erro = "cancelado"; return; }
                Passo("Baixando e instalando " + sel.Count + " driver(s)", 1, 2);
                try { res = Drivers.Instalar(sel.Select(v => v.Oferta).ToList(), c.Log); }
                catch (Exception e) { erro = e.Message; c.Log("  ERRO: " + e.Message); }
                Passo("Concluído", 1, 1);
            }, null, 800);
            if (erro != null) Popup("Não deu para instalar", erro, ("OK", null, "", null));
            else if (res != null) Popup("Drivers instalados", "Instalei " + res.Ok + " driver(es)." + (res.Erros.Count > 0 ? "\nFicaram de fora: " + string.Join(", ", res.Erros) + (res.Reiniciar ? " — vai ser preciso reiniciar o PC." : "") : ""), ("OK", null, "", null));
            await ProcurarDrivers();
        }
    }
}
