/*
 * Handles the licence actions, the one-time PC warning shown before optimizing, and the "why is my
 * PC slow" scan with its per-cause fixes. Licence checks share two fields: conferindoLicenca
 * blocks overlapping runs and ultimaConferencia throttles repeats. The scan fills causas or erro
 * inside a Trabalhar delegate and hands them to MontarLento. ResolverCausa sends each cause to a
 * screen or an action, and after closing a program it runs the scan again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace CydaZo
{
    public partial class Tela
    {
        /// <summary>
        /// Returns early if a check is already running. Without forcar, it also returns within 15
        /// seconds of the last successful check; for example, a call 10 seconds after one does
        /// nothing.
        /// </summary>
        public async Task ConferirLicenca(bool forcar)
        {
            if (conferindoLicenca)
                return;
            if (!forcar && (DateTime.UtcNow - ultimaConferencia).TotalSeconds < 15)
                return;

            // The flag is set before the first await, so a second call made while this one waits
            // returns at once. The finally clears it even if the work throws.
            conferindoLicenca = true;
            try
            {
                try
                {
                    await Task.Run(() => Licenciamento.ReconfirmarSePreciso());
                    // The timestamp only moves on success, so after a failure the next call
                    // retries right away instead of waiting 15 seconds.
                    ultimaConferencia = DateTime.UtcNow;
                    AtualizarPilulaLicenca();
                    if (LicencaTela.Visibility == Visibility.Visible)
                        PreencherAtivacao();
                }
                catch
                {
                }
            }
            finally
            {
                conferindoLicenca = false;
            }
        }

        public async Task RemoverChave()
        {
            var estado = Licenciamento.Atual();
            // With no key stored there is nothing to remove, so no question is shown.
            if (estado.Chave.Length == 0)
                return;

            bool ok = await Perguntar("Remover a chave deste PC?",
                "O Mago Booster volta ao modo grátis neste computador.\n\nA chave " + estado.Chave + " não é apagada: dá para colar de novo depois, aqui mesmo.",
                "REMOVER", "Cancelar", true);
            if (!ok)
                return;

            // The activation panel and licence pill are refreshed whether or not the delete
            // worked. Only the message and the cleared field depend on the result.
            bool apagou = Licenciamento.Apagar();
            PreencherAtivacao();
            AtualizarPilulaLicenca();
            if (apagou)
            {
                LicCampo.Text = "";
                MensagemLicenca("Chave removida. O Mago Booster está no modo grátis.", Cores.Amarelo);
                Log("Licença: chave removida deste PC pelo usuário");
            }
            else
            {
                MensagemLicenca("Não consegui remover o arquivo da licença. Feche outras janelas do Mago Booster e tente de novo.", Cores.Vermelho);
            }
        }

        /// <summary>
        /// The warnings are the optional limite finding first, then findings of the three listed
        /// Tipo values. A key made from their titles joined by "|" decides whether this exact set
        /// was already shown.
        /// </summary>
        private async void AvisarAntesDeOtimizar(List<CheckupJogos.Achado> achados, CheckupJogos.Achado limite)
        {
            var avisos = new List<CheckupJogos.Achado>();
            if (limite != null)
                avisos.Add(limite);
            avisos.AddRange(achados.Where(a => a.Tipo == "memoria-acima" || a.Tipo == "cabo" || a.Tipo == "memoria"));
            if (avisos.Count == 0)
                return;

            string chave = string.Join("|", avisos.Select(a => a.Titulo).ToArray());
            try
            {
                // A read failure, such as a missing file, falls through, so the warning is shown.
                if (File.ReadAllText(ArqAvisoPc).Trim() == chave)
                    return;
            }
            catch
            {
            }

            string texto = string.Join("\n\n", avisos.Select(a => a.Titulo + "\n" + a.Detalhe).ToArray());
            await Avisar("Antes de otimizar, veja o seu PC", texto, true);

            try
            {
                Directory.CreateDirectory(Sistema.PastaDados);
                // The key is saved only after the warning is shown. If the write fails, it is
                // ignored and the same warning can appear again next time.
                File.WriteAllText(ArqAvisoPc, chave);
            }
            catch
            {
            }
        }

        private async void BtnLento_Click(object sender, RoutedEventArgs e)
        {
            await DescobrirLento();
        }

        public async Task DescobrirLento()
        {
            // Does nothing while another job holds ocupado.
            if (ocupado)
                return;

            // Both are set inside the delegate and read after Trabalhar finishes. On an exception
            // causas stays null, erro carries the message, and MontarLento receives both.
            List<Causa> causas = null;
            string erro = null;

            await Trabalhar("PROCURANDO O QUE DEIXA O PC LENTO", delegate (Contexto ctx)
            {
                try
                {
                    var entrada = CydaZo.Diagnostico.Coletar((t, n, total) => Passo(t, n, total));
                    causas = CydaZo.Diagnostico.Decidir(entrada);
                    ctx.Log("POR QUE MEU PC ESTÁ LENTO: " + CydaZo.Diagnostico.Resumo(causas));
                    foreach (var c in causas)
                    {
                        // Peso 0 is logged as grave and 1 as atenção; any other value is logged as
                        // dica.
                        ctx.Log("  " + (c.Peso == 0 ? "grave: " : c.Peso == 1 ? "atenção: " : "dica: ") + c.Titulo);
                    }
                }
                catch (Exception e)
                {
                    erro = "Não consegui olhar o PC agora (" + e.Message + ").";
                    ctx.Log("  ERRO: " + e.Message);
                }
            }, null, 800);

            MontarLento(causas, erro);
        }

        public async Task ResolverCausa(Causa c)
        {
            // Most actions only open the matching screen; "otimizar", "paginacao-auto" and
            // "fechar" do work. Unknown values fall to default.
            switch (c.Acao)
            {
                case "limpeza":
                    Mostrar("Limpeza");
                    break;

                case "inicio":
                    Mostrar("Inicialização");
                    break;

                case "monitor":
                    Mostrar("Monitor");
                    break;

                case "drivers":
                    Mostrar("Atualizar drivers");
                    break;

                case "discos":
                    Mostrar("Saúde do disco");
                    break;

                case "otimizar":
                    await OtimizacaoRecomendada();
                    break;

                case "ferramentas":
                    Mostrar("Ferramentas");
                    break;

                case "paginacao-auto":
                    // Without admin rights it asks for them and stops, unless simulation is
                    // checked, which lets the change proceed.
                    if (!admin && ChkSimulacao.IsChecked != true)
                    {
                        await PedirAdmin();
                        break;
                    }
                    bool ok = await Perguntar("Memória virtual", "O Windows passa a cuidar sozinho do tamanho da memória virtual, a mesma opção de Sistema > Avançado > Memória virtual. Vale depois de reiniciar o PC.","DEIXAR O WINDOWS GERENCIAR", "Cancelar", false);
                    if (!ok)
                        break;
                    var foi = false;
                    await Trabalhar("AJUSTANDO A MEMÓRIA VIRTUAL", delegate (Contexto ctx)
                    {
                        foi = Diagnostico.PaginacaoParaAutomatica(ctx);
                    }, null, 800);
                    // The last argument is true only on failure.
                    await Avisar(foi ? "Pronto" : "Não deu",
                        foi
                        ? "Reinicie o PC para valer."
                        : "Não consegui mudar. O terminal mostra o motivo.",
                        !foi);
                    break;

                case "fechar":
                    bool fechar = await Perguntar("Fechar " + Diagnostico.Amigavel(c.Alvo) + "?", "O Mago pede para ele fechar, como o X da janela. Se tiver algo sem salvar, ele mesmo pergunta antes.", "FECHAR", "Cancelar", false);
                    if (!fechar)
                        break;
                    // Fechar returns how many instances are still open; any count above zero
                    // triggers the reminder to check for an unsaved-changes prompt.
                    int restam = 0;
                    await Trabalhar("FECHANDO " + Diagnostico.Amigavel(c.Alvo).ToUpperInvariant(), delegate (Contexto ctx)
                    {
                        restam = Diagnostico.Fechar(c.Alvo, ctx);
                    }, null, 800);
                    if (restam > 0)
                    {
                        await Avisar("Ainda aberto", Diagnostico.Amigavel(c.Alvo) + " não fechou de todo. Ele pode estar perguntando se quer salvar: olhe a janela dele.", true);
                    }
                    // The scan runs again so the list reflects what actually closed.
                    await DescobrirLento();
                    break;

                default:
                    // Ação não reconhecida: nada a fazer, sai em silêncio
                    break;

            }
        }
    }
}
