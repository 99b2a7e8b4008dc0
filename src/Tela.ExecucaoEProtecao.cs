/*
 * Runs the cleanup, tweak and protection-status flows of the Tela window. RodarLimpeza checks the
 * selection, the license and the admin state, runs the cleanup through Trabalhar, reports the
 * bytes, then re-measures. RodarAjustes optionally creates a restore point before applying or
 * undoing tweaks. AtualizarProtecao reads the status on a worker task and rebuilds one row per
 * status line, with an optional button. A button's click calls ResolverProtecao, which runs the
 * matching action and then calls AtualizarProtecao again; the atualizandoProtecao flag drops any
 * refresh that starts while another is running.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Runtime.InteropServices;

namespace CydaZo {
public partial class Tela {

  private async System.Threading.Tasks.Task RodarLimpeza() {
    // The marked items are copied into a new list here, so the run uses this selection even after
    // awaits.
    List<LimpezaVM> sel = limpeza.Where(l => l.Marcado).ToList();
    if (sel.Count == 0) {
      await Avisar("Nada marcado", "Marque pelo menos um item da lista para limpar.", false); return;
    }
    if (!(await ExigirLicenca())) return;
    bool simulacao = ChkSimulacao.IsChecked == true;
    // The warning only appears on a real run without admin; a simulation skips it.
    if (simulacao == false && admin == false) {
      bool sim = await Perguntar("Sem administrador", "Sem administrador só dá para limpar as pastas do seu usuário. As do Windows ficam para trás.\n\nLimpar assim mesmo?", "LIMPAR ASSIM", "Cancelar", false);
      if (sim == false) return;
    }
    // The delegate writes total, and it is read only after Trabalhar returns true.
    long total = 0;
    // If Trabalhar returns false, the method stops with no summary and no re-analysis.
    if (!await Trabalhar("LIMPANDO", delegate(Contexto c) {
      total = RodarLimpeza(c, sel, 0, sel.Count);
    }, null, 800)) return;
    await Avisar(ChkSimulacao.IsChecked == true ? "Simulação concluída" : "Limpeza concluída", (ChkSimulacao.IsChecked == true ? "Liberaria " : "Liberado: ") + Maquina.Bytes(total) + ".", false);
    // Re-measures the list after the run; the result of this Trabalhar is not checked.
    await Trabalhar("ANALISANDO", delegate(Contexto c) { RemedirLimpeza(c); }, null, 800);
  }

  async System.Threading.Tasks.Task PedirAdmin() {
    if (await Perguntar("Precisa de administrador", "Para mudar o Windows o Mago Booster precisa rodar como administrador. O Windows vai perguntar se permite.", "ABRIR COMO ADMIN", "Agora não", false)) Programa.AbrirComoAdmin();
  }

  async System.Threading.Tasks.Task RodarAjustes(List<AjusteVM> sel, bool aplicar, bool ponto, Resultado res) {
    // The restore point counts as one extra step: 3 tweaks with ponto set give nponto 1 and n 4.
    int nponto = ponto ? 1 : 0;
    int n = sel.Count + nponto;
    await Trabalhar(aplicar ? "APLICANDO" : "DESFAZENDO", delegate(Contexto c) {
      // If the restore point fails, no tweak runs and the result is marked cancelled, so the
      // caller (Executar) does not refresh the states.
      if (ponto && !CriarPonto(c, n)) { res.Cancelado = true; return; }
      RodarAjustes(c, sel, aplicar, nponto, n, res);
    }, null, 800);
  }

  async System.Threading.Tasks.Task AtualizarProtecao() {
    // Guard against reentry: a second call while the first is awaiting returns at once. The
    // finally clears the flag on every exit, including the early return below.
    if (atualizandoProtecao) return;
    atualizandoProtecao = true;
    try {
      StackPanel lista;
      // If E throws because the panel is not found, the refresh ends silently.
      try { lista = E<StackPanel>("ProtecaoLista"); } catch { return; }
      // Ler runs on the thread pool; the code after the await builds the UI controls.
      StatusMago.Situacao s = await System.Threading.Tasks.Task.Run(() => StatusMago.Ler());
      System.Collections.Generic.List<StatusMago.Linha> linhas = StatusMago.Linhas(s);
      bool ok = StatusMago.TudoCerto(linhas);
      var conv = new BrushConverter();
      SolidColorBrush verde = (SolidColorBrush)conv.ConvertFromString("#25D366");
      SolidColorBrush ambar = (SolidColorBrush)conv.ConvertFromString("#FBBF24");
      E<TextBlock>("ProtecaoTitulo").Text = ok ? "Mago Booster ativo" : "Mago Booster: falta ligar uma coisa";
      E<TextBlock>("ProtecaoIcone").Text = ok ? "\uE73E" : "\uE7BA";
      E<TextBlock>("ProtecaoIcone").Foreground = ok ? verde : ambar;
      E<Border>("ProtecaoSelo").Background = (SolidColorBrush)conv.ConvertFromString(ok ? "#1F25D366" : "#1FFBBF24");
      E<Border>("ProtecaoCaixa").BorderBrush = (SolidColorBrush)conv.ConvertFromString(ok ? "#5525D366" : "#55FBBF24");
      lista.Children.Clear();
      foreach (StatusMago.Linha linha in linhas) {
        // Three columns: auto width for the icon, the remaining width for the wrapping text, and
        // auto width for the optional button.
        var fila = new Grid { Margin = new Thickness(0, 3, 0, 3) };
        fila.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        fila.ColumnDefinitions.Add(new ColumnDefinition());
        fila.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        fila.Children.Add(new TextBlock {
          Text = linha.Ok ? "\uE73E" : "\uE7BA",
          FontFamily = new System.Windows.Media.FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
          FontSize = 12, Foreground = linha.Ok ? verde : ambar,
          VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0) });
        var txt = new TextBlock {
          Text = linha.Texto, FontSize = 12.5, TextWrapping = TextWrapping.Wrap,
          VerticalAlignment = VerticalAlignment.Center,
          Foreground = linha.Ok ? (Brush)new BrushConverter().ConvertFromString("#C0C6D4") : (Brush)ambar
        };
        Grid.SetColumn(txt, 1);
        fila.Children.Add(txt);
        if (linha.Botao != null) {
          var b = new Button {
            Content = linha.Botao, Style = (Style)Janela.FindResource("BotaoAlerta"),
            Padding = new Thickness(14, 5, 14, 5), Margin = new Thickness(12, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center
          };
          // Copied into a local so each handler keeps its own row's action.
          string acao = linha.Acao;
          // The task is discarded; ResolverProtecao catches errors from the actions itself.
          b.Click += delegate(object se, RoutedEventArgs ev) { _ = ResolverProtecao(acao); };
          // Gives screen readers the button label together with the row text.
          System.Windows.Automation.AutomationProperties.SetName(b, linha.Botao + ": " + linha.Texto);
          Grid.SetColumn(b, 2);
          fila.Children.Add(b);
        }
        lista.Children.Add(fila);
      }
    } catch (Exception e) { Log("Quadro do Mago ativo: " + e.Message); }
    finally { atualizandoProtecao = false; }
  }

  async System.Threading.Tasks.Task ResolverProtecao(string acao) {
    try {
      // An unknown action runs nothing but still waits and refreshes.
      if (acao == "bandeja") {
        await System.Threading.Tasks.Task.Run(() => Bandeja.GarantirRodando());
      } else if (acao == "inicio") {
        InicioAutomatico.MarcarDecidido();
        Log(await System.Threading.Tasks.Task.Run(() => InicioAutomatico.Ligar()));
      } else if (acao == "automatico") {
        JogoVigia.Ligar(true);
      } else if (acao == "chave") {
        // The license flow returns without the delay or the panel refresh.
        await ExigirLicenca();
        return;
      }
      // The panel refresh reads the status 1500 ms after the action.
      await System.Threading.Tasks.Task.Delay(1500);
    } catch (Exception e) { Log("Não consegui ligar: " + e.Message); }
    // Reached after success or a logged exception, so the panel is rebuilt either way.
    await AtualizarProtecao();
  }

}
}
