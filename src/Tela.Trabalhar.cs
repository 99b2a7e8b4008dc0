/*
 * Toggles a startup entry through a shared runner that runs work on a background thread behind a
 * loading overlay. SalvarInicioAsync checks busy state, license and admin rights, hands
 * Inicializacao.Definir to Trabalhar, then resyncs the toggle. Trabalhar uses the ocupado flag,
 * checks undo notes can be written unless simulating, and keeps the overlay up at least minimoMs.
 */
using System;
using System.Runtime.CompilerServices;
using Windows=System.Windows;
using WMedia=System.Windows.Media;
using WMA=System.Windows.Media.Animation;
using WControls=System.Windows.Controls;
using WInput=System.Windows.Input;
using WShell=System.Windows.Shell;
using Effects=System.Windows.Media.Effects;
using WindowsForms=System.Windows.Forms;
using System.Security.Cryptography;
using System.Drawing;
using System.IO.Compression;
using System.Management;
using System.Threading.Tasks;
using Microsoft.VisualBasic;

namespace CydaZo {
public partial class Tela {
  private async Task SalvarInicioAsync(InicioVM vm, bool ativo) {
    bool simulacao = ChkSimulacao.IsChecked == true;
    // Each early exit flips the toggle back, since the view already shows the requested state.
    if (ocupado) { vm.Definir(!ativo); return; }
    if (!await ExigirLicenca()) { vm.Definir(!ativo); return; }
    if (vm.Item.PrecisaAdmin && !admin && !simulacao) { vm.Definir(!ativo); await PedirAdmin(); return; }
    bool deu = false;
    // deu becomes true only if the delegate reaches its end; Trabalhar catches exceptions and
    // still returns true, so deu tells them apart.
    bool ok = await Trabalhar(ativo ? "LIGANDO NA INICIALIZAÇÃO" : "TIRANDO DA INICIALIZAÇÃO", c => {
      Passo(vm.Nome, 0, 1);
      c.Log("> " + vm.Nome);
      Inicializacao.Definir(vm.Item, ativo, c);
      Passo("Concluído", 1, 1);
      deu = true;
    }, null, 600);
    if (!ok) { vm.Definir(!ativo); return; }
    // In simulation nothing changed, so even success reverts the toggle; otherwise it follows
    // vm.Item.Ativo.
    if (!deu) { vm.Definir(!ativo); await Avisar("Não deu", "O Windows recusou a mudança em \"" + vm.Nome + "\". O motivo está no terminal.", true); }
    else if (simulacao) { vm.Definir(!ativo); }
    else { vm.Definir(vm.Item.Ativo); }
    AtualizarResumoInicio();
  }

  public async Task<bool> Trabalhar(string titulo, Action<Contexto> trabalho, Func<Task> depois = null, int minimoMs = 800) {
    if (ocupado) return false;
    Contexto c = new Contexto(Passo, Log);
    c.Simulacao = ChkSimulacao.IsChecked == true;
    c.Saida = Log;
    if (!c.Simulacao) {
      string erro = null;
      // Skipped in simulation, where nothing is modified.
      try { Backup.VerificarGravacao(); } catch (Exception e) { erro = e.Message; }
      if (erro != null) {
        Log("ERRO: não consigo gravar as anotações de desfazer: " + erro);
        await Avisar("Nada foi mudado", "Não consigo gravar as anotações que permitem desfazer, então não mexi em nada.\n\n" + erro, true);
        return false;
      }
    }
    // Set only after the check passes, so a refused write never leaves ocupado stuck.
    ocupado = true;
    TrabalhoEmAndamento.Entrar();
    MostrarCarregando(titulo);
    // Exceptions from the work or from depois are logged, not rethrown.
    try { await Task.Run(delegate { trabalho(c); }); if (depois != null) { await depois(); } }
    catch (Exception e) { Log("ERRO: " + e.Message); }
    TrabalhoEmAndamento.Sair();
    await EsconderCarregando(minimoMs);
    ocupado = false;
    return true;
  }

  // ---------------- aguardar / carregando ----------------
  private async Task EsconderCarregando(int minimoMs) {
    // The time since the overlay appeared.
    int passadosMs = (int)(DateTime.Now - carregandoDesde).TotalMilliseconds;
    // E.g. minimoMs 600 with 200 ms elapsed waits 400 ms before the 260 ms fade.
    if (passadosMs < minimoMs) { await Task.Delay(minimoMs - passadosMs); }
    WMA.DoubleAnimation sumir = new WMA.DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(260));
    TaskCompletionSource<bool> fim = new TaskCompletionSource<bool>();
    sumir.Completed += delegate { fim.TrySetResult(true); };
    Carregando.BeginAnimation(Windows.UIElement.OpacityProperty, sumir);
    await fim.Task;
    Carregando.Visibility = Windows.Visibility.Collapsed;
    AtualizarDesfoque();
  }
}
}
