/*
 * Restores backed-up settings, gates paid actions behind a license check, shows the current DNS,
 * and finds, downloads and launches application updates for the window. Undo and update both
 * refuse to start while another task is running, and both ask the user to confirm through
 * Perguntar before acting. The update lookup stores what it finds in the shared novidade field,
 * which Atualizar later reads. The atualizando flag stops a second lookup or download from
 * starting. The async void wrappers let fire-and-forget callers start these async checks.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace CydaZo
{
    public partial class Tela
    {
        private async Task DesfazerTudo()
        {
            if (ocupado)
                return;

            var chaves = Backup.Chaves();
            if (chaves.Count == 0)
            {
                await Avisar("Nada para desfazer", "O Windows está como o Mago Booster encontrou.", false);
                return;
            }

            // Admin rights are needed only for a real run. Without them the method asks for
            // elevation and stops, so the user has to start the undo again.
            bool simulacao = ChkSimulacao.IsChecked == true;
            if (!simulacao && !admin)
            {
                await PedirAdmin();
                return;
            }

            bool confirmou = await Perguntar("Desfazer tudo",
                "Voltar " + chaves.Count + " mudanças para o valor que tinham antes do Mago Booster?\n\nApps removidos não voltam por aqui; reinstale pela Microsoft Store.",
                "DESFAZER TUDO", "Cancelar", true);
            if (!confirmou)
                return;

            // The key list captured above is the one passed to DesfazerChaves. History is
            // refreshed whether or not the work succeeded, and the closing notice appears only on
            // success.
            bool feito = await Trabalhar("DESFAZENDO MUDANÇAS", ctx => DesfazerChaves(ctx, chaves), DepoisDeDesfazer, 800);
            AtualizarHistorico();
            if (!feito)
                return;
            await Avisar(simulacao ? "Simulação concluída" : "Mudanças desfeitas",
                simulacao ? "Nada foi mudado." : "Reinicie o PC para tudo voltar por completo.", false);
        }

        private async Task LerDns()
        {
            string dns = await Task.Run(() => Ferramentas.DnsAtual());
            lblDns.Text = "DNS atual: " + dns;
        }

        private async Task<bool> ExigirLicenca()
        {
            // A simulation run skips licensing entirely and is always allowed.
            if (ChkSimulacao.IsChecked == true)
                return true;

            // Outside test mode, the license is re-confirmed on a worker thread before the license
            // pill is refreshed, so PodePagar reads the updated state.
            if (!modoTeste)
            {
                await Task.Run(() => Licenciamento.ReconfirmarSePreciso());
                AtualizarPilulaLicenca();
            }

            if (Licenciamento.PodePagar())
                return true;

            AbrirAtivacao("Esta ação muda o computador e precisa de uma chave. Ative para usar, ou continue no modo grátis.");
            return false;
        }

        private async void ProcurarAtualizacaoNoFundo()
        {
            await ProcurarAtualizacao();
        }

        private async Task ProcurarAtualizacao()
        {
            string motivo;
            if (atualizando)
                return;

            motivo = null;
            // The lookup runs off the UI thread. A null result means there is nothing to offer,
            // and the button and banner are left as they were.
            Novidade n = await Task.Run(() => AutoAtualizacao.Procurar(out motivo));
            if (n == null)
                return;

            novidade = n;
            BtAtualizar.Content = "ATUALIZAR · v" + n.Versao;
            BtAtualizar.Visibility = Visibility.Visible;
            E<TextBlock>("FaixaAtualizarTitulo").Text = "Nova versão do Mago Booster: v" + n.Versao;

            // The first non-empty note line is used, with bullet marks stripped. For example,
            // notes "\n- Faster scan.\nFix" give "Faster scan.", and after TrimEnd('.') plus ". "
            // the text is "Faster scan. ".
            string primeira = n.Notas.Split('\n')
                .Select(l => l.Trim().TrimStart('-', '•', '*').Trim())
                .FirstOrDefault(l => l.Length > 0);
            E<TextBlock>("FaixaAtualizarTexto").Text = (primeira != null ? primeira.TrimEnd('.') + ". " : "") + "Leva poucos segundos e sua chave continua.";

            // The toolbar button always appears, but the banner appears only if the user has not
            // dismissed it.
            if (!faixaDispensada)
                E<Border>("FaixaAtualizar").Visibility = Visibility.Visible;
        }

        private async Task Atualizar(bool perguntar)
        {
            Novidade n = novidade;
            if (n == null || atualizando)
                return;

            if (ocupado || TrabalhoEmAndamento.Algum())
            {
                await Avisar("Espere terminar", "O Mago Booster está fazendo uma tarefa agora. Quando ela acabar, clique em ATUALIZAR de novo.", false);
                return;
            }

            if (perguntar && !await Perguntar("Nova atualização", TextoDaAtualizacao(n), "ATUALIZAR AGORA", "Depois", false))
                return;

            Button faixaBotao = E<Button>("FaixaAtualizarBotao");
            // The flag is set before downloading, so repeat clicks and background lookups return
            // early while this runs.
            atualizando = true;
            BtAtualizar.IsEnabled = faixaBotao.IsEnabled = false;
            BtAtualizar.Content = faixaBotao.Content = "BAIXANDO · 0%";

            string arquivo = null;
            string erro = null;
            try
            {
                arquivo = await Task.Run(() => AutoAtualizacao.BaixarExe(n, pct =>
                {
                    // Progress reports arrive on the worker thread, so they are marshalled to the
                    // dispatcher. The atualizando check stops a late report from overwriting the
                    // labels after a failure restores them.
                    Janela.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        if (atualizando)
                            BtAtualizar.Content = faixaBotao.Content = "BAIXANDO · " + pct + "%";
                    }));
                }));
            }
            catch (Exception ex)
            {
                erro = ex.Message;
            }

            // On success the app shuts down so the new executable can take over. Test mode passes
            // an extra argument to it.
            if (arquivo != null && AutoAtualizacao.Abrir(arquivo, n, modoTeste ? "--fora-da-tela" : null))
            {
                Log("Atualização: abrindo a versão " + n.Versao);
                Application.Current.Shutdown();
                return;
            }

            // This is the failure path. A null erro means either no file came back or Abrir
            // returned false. The flag and both buttons are reset so the user can retry.
            atualizando = false;
            BtAtualizar.IsEnabled = faixaBotao.IsEnabled = true;
            BtAtualizar.Content = "ATUALIZAR · v" + n.Versao;
            faixaBotao.Content = "ATUALIZAR AGORA";
            Log("Atualização: falhou (" + (erro ?? "não abriu o arquivo novo") + ")");
            await Avisar("Não deu para atualizar", "Confira a internet e tente de novo em ATUALIZAR.\n\nDetalhe: " + (erro ?? "o arquivo novo não abriu."), true);
        }

        private async void ReconferirLicenca()
        {
            await ConferirLicencaNoFundo(true);
        }

        private async void ConferirLicenca()
        {
            await ConferirLicencaNoFundo(false);
        }
    }
}
