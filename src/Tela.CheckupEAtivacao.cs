/*
 * Runs the gaming check-up panel, the license key activation, the Pix renewal window and the start
 * of a customer service record. ConferirCheckup collects machine data on a worker thread and
 * diagnoses it with CheckupJogos. It then rebuilds the CheckupLista panel from scratch, so its
 * button handlers can call it again to refresh. AtivarChave checks a key through Licenciamento and
 * turns the returned state into a colored message. On success it closes activation and may show
 * the one-time group invite. IniciarAtendimento saves a new record that holds only the "before"
 * snapshot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using System.Threading.Tasks;

namespace CydaZo
{
    public partial class Tela
    {
/// <summary>
/// Declared async void so it can run straight from click handlers, including the refresh-rate
/// button below. If looking up the panel with E throws, the method returns without drawing
/// anything.
/// </summary>
public async void ConferirCheckup()
    {
        System.Windows.Controls.StackPanel lista;
        try { lista = E<System.Windows.Controls.StackPanel>("CheckupLista"); }
        catch { return; }
        Func<string, System.Windows.Style> estilo = Estilo;
        // Clears the whole panel before drawing the header bubble and texts. Each call therefore
        // replaces every card, which lets the loading header be swapped for the result header
        // later.
        Action<string, string, System.Windows.Media.Brush> cabecalho = (titulo, sub, cor) => { lista.Children.Clear(); System.Windows.Controls.Grid g = new System.Windows.Controls.Grid(); g.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = System.Windows.GridLength.Auto }); g.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition()); System.Windows.Controls.Border bolha = new System.Windows.Controls.Border { Width = 46, Height = 46, CornerRadius = new System.Windows.CornerRadius(13), Background = Cores.Pincel("#1F22D3EE"), VerticalAlignment = System.Windows.VerticalAlignment.Center, Child = new System.Windows.Controls.TextBlock { Text = "\uE9D9", FontFamily = (System.Windows.Media.FontFamily)Janela.FindResource("Icones"), FontSize = 22, Foreground = Cores.Ciano, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Center } }; System.Windows.Controls.StackPanel t = new System.Windows.Controls.StackPanel { Margin = new System.Windows.Thickness(16, 0, 0, 0), VerticalAlignment = System.Windows.VerticalAlignment.Center }; t.Children.Add(new System.Windows.Controls.TextBlock { Text = titulo, FontFamily = (System.Windows.Media.FontFamily)Janela.FindResource("Tecnica"), FontSize = 17, FontWeight = System.Windows.FontWeights.SemiBold }); t.Children.Add(new System.Windows.Controls.TextBlock { Text = sub, Foreground = cor, FontSize = 12.5, Margin = new System.Windows.Thickness(0, 3, 0, 0), TextWrapping = System.Windows.TextWrapping.Wrap }); System.Windows.Controls.Grid.SetColumn(t, 1); g.Children.Add(bolha); g.Children.Add(t); lista.Children.Add(g); };
        cabecalho("Check-up para jogos", "Conferindo o monitor, o cabo e a memória...", Cores.Pincel("#8B93A7"));
        List<CheckupJogos.Achado> achados;
        CheckupJogos.Achado limite = null;
        List<CheckupJogos.Memoria> pentes = new List<CheckupJogos.Memoria>();
        try
        {
            // Collection runs on the thread pool so the window stays responsive, and WPF resumes
            // the rest on the UI thread. If collecting, diagnosing or computing the limit throws,
            // achados becomes empty, limite stays null and pentes stays empty. The panel then
            // shows the same green header as a PC with no findings.
            CheckupJogos.Entrada entrada = await Task.Run(new Func<CheckupJogos.Entrada>(ColetarCheckup));
            achados = CheckupJogos.Diagnosticar(entrada);
            limite = CheckupJogos.Limite(entrada);
            pentes = entrada.Memorias;
        }
        catch { achados = new List<CheckupJogos.Achado>(); }
        // Keeps the count and the limit type for code outside this method. The limit type is an
        // empty string when there is no limit.
        CheckupAchados = achados.Count;
        CheckupLimite = limite == null ? "" : limite.Tipo;
        AvisarAntesDeOtimizar(achados, limite);
        // Picks the header by severity. No findings gives green. Any finding matching MemoriaAcima
        // gives red with "arrumar" wording. Otherwise it is amber with FPS wording. Example: two
        // findings, one of them memory-related, gives the red "Achamos 2 coisas para arrumar no
        // seu PC:".
        if (achados.Count == 0) { cabecalho("Check-up para jogos", "✓ Tudo certo: monitor na taxa máxima, cabo na placa de vídeo e memória na velocidade dela.", Cores.Verde); }
        else if (achados.Any(MemoriaAcima)) { cabecalho("Check-up para jogos", achados.Count == 1 ? "Achamos 1 coisa para arrumar no seu PC:" : "Achamos " + achados.Count + " coisas para arrumar no seu PC:", Cores.Vermelho); }
        else { cabecalho("Check-up para jogos", achados.Count == 1 ? "Achamos 1 coisa que está tirando FPS do seu PC:" : "Achamos " + achados.Count + " coisas que estão tirando FPS do seu PC:", Cores.Amarelo); }
        foreach (var ach in achados)
        {
            // Only findings of type "memoria-acima" get the red card tint; every other finding is
            // amber.
            bool critico = ach.Tipo == "memoria-acima";
            System.Windows.Controls.Border cartao = new System.Windows.Controls.Border { CornerRadius = new System.Windows.CornerRadius(12), Padding = new System.Windows.Thickness(16, 12, 16, 12), Margin = new System.Windows.Thickness(0, 12, 0, 0), Background = Cores.Pincel(critico ? "#14F87171" : "#14FBBF24"), BorderBrush = Cores.Pincel(critico ? "#55F87171" : "#55FBBF24"), BorderThickness = new System.Windows.Thickness(1) };
            System.Windows.Controls.StackPanel corpo = new System.Windows.Controls.StackPanel();
            corpo.Children.Add(new System.Windows.Controls.TextBlock { Text = "⚠ " + ach.Titulo, FontSize = 14.5, FontWeight = System.Windows.FontWeights.SemiBold, TextWrapping = System.Windows.TextWrapping.Wrap });
            corpo.Children.Add(new System.Windows.Controls.TextBlock { Text = ach.Detalhe, FontSize = 12.8, Foreground = Cores.Pincel("#C0C6D4"), TextWrapping = System.Windows.TextWrapping.Wrap, Margin = new System.Windows.Thickness(0, 4, 0, 0) });
            // A fix button appears only when the finding has button text and a target screen.
            if (ach.Botao.Length > 0 && ach.Tela != null)
            {
                // Starts collapsed and only takes up space once a refresh-rate change fails.
                System.Windows.Controls.TextBlock rec = new System.Windows.Controls.TextBlock { FontSize = 12.5, TextWrapping = System.Windows.TextWrapping.Wrap, Margin = new System.Windows.Thickness(0, 8, 0, 0), Visibility = System.Windows.Visibility.Collapsed };
                System.Windows.Controls.Button b = new System.Windows.Controls.Button { Content = ach.Botao, Style = estilo("BotaoNeon"), HorizontalAlignment = System.Windows.HorizontalAlignment.Left, MinWidth = 150, Margin = new System.Windows.Thickness(0, 10, 0, 0) };
                System.Windows.Automation.AutomationProperties.SetName(b, ach.Botao);
                // TrocarHz returns null on success; the change is then logged and the whole
                // check-up reruns, replacing this card. Any other return value is the failure
                // reason, shown inline with the manual settings path.
                b.Click += (s, e) => { string motivo = CheckupJogos.TrocarHz(ach.Tela, ach.Tela.HzMax); if (motivo == null) { Log("Check-up: monitor agora a " + ach.Tela.HzMax + " Hz"); ConferirCheckup(); } else { rec.Text = "Não deu para trocar: " + motivo + ". Dá para mudar em Configurações > Tela > Configurações de vídeo avançadas."; rec.Foreground = Cores.Amarelo; rec.Visibility = System.Windows.Visibility.Visible; } };
                corpo.Children.Add(b);
                corpo.Children.Add(rec);
            }
            cartao.Child = corpo;
            lista.Children.Add(cartao);
        }
        // The limit is shown as a cyan info card after the findings. It is not counted in achados,
        // so it never changes the header.
        if (limite != null)
        {
            System.Windows.Controls.Border infoB = new System.Windows.Controls.Border { CornerRadius = new System.Windows.CornerRadius(12), Padding = new System.Windows.Thickness(16, 12, 16, 12), Margin = new System.Windows.Thickness(0, 12, 0, 0), Background = Cores.Pincel("#1422D3EE"), BorderBrush = Cores.Pincel("#4422D3EE"), BorderThickness = new System.Windows.Thickness(1) };
            System.Windows.Controls.StackPanel infoC = new System.Windows.Controls.StackPanel();
            infoC.Children.Add(new System.Windows.Controls.TextBlock { Text = "ℹ " + limite.Titulo, FontSize = 14.5, FontWeight = System.Windows.FontWeights.SemiBold, TextWrapping = System.Windows.TextWrapping.Wrap });
            infoC.Children.Add(new System.Windows.Controls.TextBlock { Text = limite.Detalhe, FontSize = 12.8, Foreground = Cores.Pincel("#C0C6D4"), TextWrapping = System.Windows.TextWrapping.Wrap, Margin = new System.Windows.Thickness(0, 4, 0, 0) });
            infoB.Child = infoC;
            lista.Children.Add(infoB);
        }
        // The memory stick list is stored before MostrarPentes is called. After a failed
        // collection it is the empty list created above.
        pentesLidos = pentes;
        MostrarPentes();
        System.Windows.Controls.Button botaoDeNovo = new System.Windows.Controls.Button { Content = "Conferir de novo", Style = estilo("BotaoVidro"), HorizontalAlignment = System.Windows.HorizontalAlignment.Left, MinWidth = 150, Margin = new System.Windows.Thickness(0, 14, 0, 0) };
        System.Windows.Automation.AutomationProperties.SetName(botaoDeNovo, "Conferir o check-up de novo");
        // The retry button is added last, so it always sits at the bottom of the rebuilt panel.
        botaoDeNovo.Click += ConferirCheckupClique;
        lista.Children.Add(botaoDeNovo);
    }

public async Task ConvidarParaOGrupo()
    {
        // The invited flag is set before asking, so choosing "Agora não" also stops the invite
        // from appearing again.
        if (Grupo.JaConvidou) { return; }
        Grupo.MarcarConvidado();
        if (await Perguntar("Entre no grupo de clientes", "No grupo do WhatsApp a gente avisa das novidades do Mago Booster, passa dicas para ganhar FPS e tira dúvidas direto com você.", "ENTRAR NO GRUPO", "Agora não", false)) { AbrirGrupo(); }
    }

public async Task AbrirPix(string chave)
    {
        // The latest window is kept in UltimaJanelaPix. The license pill and activation fields
        // refresh only if the window reports a renewal when it closes.
        JanelaPix j = new JanelaPix(chave, Janela);
        UltimaJanelaPix = j;
        j.Janela.Closed += (s, e) => { if (!j.Renovou) { return; } AtualizarPilulaLicenca(); PreencherAtivacao(); Log("Licença: renovada pelo Pix"); };
        j.Janela.Show();
        // The window is shown first and the plans load afterwards, so it can appear before
        // MostrarPlanos finishes.
        await j.MostrarPlanos();
    }

public async Task AtivarChave()
    {
        string chave = LicCampo.Text.Trim();
        // Input shorter than 8 characters is rejected locally without contacting the server.
        if (chave.Length < 8) { MensagemLicenca("Cole a chave completa (MAGO-XXXX-XXXX-XXXX).", Cores.Amarelo); return; }
        // Disabled while the check runs on a worker thread, so repeated clicks can't start
        // parallel activations.
        LicAtivar.IsEnabled = false;
        MensagemLicenca("Conferindo a chave...", Cores.Ciano);
        Licenciamento.Estado estado = await Task.Run(() => Licenciamento.Ativar(chave));
        LicAtivar.IsEnabled = true;
        // The license pill is refreshed for every returned state, before the message is chosen.
        AtualizarPilulaLicenca();
        switch (estado.Tipo)
        {
// Both Ativa and Teste count as success and show the remaining days from the returned state.
case EstadoLicenca.Ativa: case EstadoLicenca.Teste:
MensagemLicenca("Tudo certo! Liberado por " + estado.DiasRestantes + " dias.", Cores.Verde);
// The short pause keeps the success message visible before the activation view closes and the
// group invite may appear.
await Task.Delay(900);
FecharAtivacao();
await ConvidarParaOGrupo();
break;
case EstadoLicenca.PcDiferente: MensagemLicenca("Esta chave já está em uso em outro computador. Peça para liberar no painel, ou use outra chave.", Cores.Vermelho); break;
case EstadoLicenca.TesteJaUsado: MensagemLicenca("Este computador já usou o dia grátis. Para liberar tudo, pegue a sua chave no botão verde aqui embaixo.", Cores.Amarelo); break;
case EstadoLicenca.Bloqueada: MensagemLicenca("Esta chave está bloqueada.", Cores.Vermelho); break;
case EstadoLicenca.Vencida: MensagemLicenca("Esta chave está vencida. Peça para renovar.", Cores.Amarelo); break;
case EstadoLicenca.SemInternet: MensagemLicenca("Não consegui falar com o servidor. Confira a internet e tente de novo.", Cores.Amarelo); break;
// Every state not listed above, including unknown ones, is reported as a key that wasn't found.
default: MensagemLicenca("Chave não encontrada. Confira se copiou certo.", Cores.Vermelho); break;
}
    }

public async Task IniciarAtendimento()
    {
        // Does nothing while another task is busy or the license check fails. A missing customer
        // name stops here with a warning before anything is measured.
        if (ocupado) { return; }
        if (!await ExigirLicenca()) { return; }
        string cliente = RelCliente.Text.Trim();
        if (cliente.Length == 0) { await Avisar("Falta o cliente", "Escreva o nome do cliente ou da loja antes de começar.", false); return; }
        FotoPC antes = null;
        // Trabalhar runs the lambda that captures the "before" snapshot. Its false result, or a
        // lambda that never set antes, ends the method without saving a record.
        if (!await Trabalhar("MEDINDO O PC ANTES", c => { antes = Relatorio.Fotografar(Passo); c.Log("Atendimento iniciado: " + cliente); }, null, 800)) { return; }
        if (antes == null) { return; }
        Atendimento at = new Atendimento();
        at.Cliente = cliente;
        at.Telefone = RelTelefone.Text.Trim();
        at.Observacoes = RelObs.Text.Trim();
        at.Antes = antes;
        // The record is saved with only the customer fields and the "before" snapshot. The report
        // UI is then refreshed with false.
        Relatorio.SalvarAtendimento(at);
        AtualizarRelatorioUi(false);
    }
    }
}
