using System;
using System.Threading;

namespace CydaZo {
  // Enquanto um trabalho do Mago Booster roda, a versão nova que aparecer espera isso terminar antes
  // de se pôr no lugar.
  //
  // A marca é um evento nomeado no escopo da sessão de usuário (Local\...). Ninguém precisa esperar
  // em fila — só saber se alguém ainda está trabalhando.
  public static class TrabalhoEmAndamento {
    static readonly object trava = new object();
    static int abertos;
    static EventWaitHandle marca;

    /// <summary>
    /// MAGO_TESTE_SUFIXO lets tests use their own event so they do not clash with a real running
    /// session.
    /// </summary>
    static string Nome {
      get { return "Local\\CydaZoTrabalhando" + (Environment.GetEnvironmentVariable("MAGO_TESTE_SUFIXO") ?? ""); }
    }

    // cada Entrar tem de ter o Sair do mesmo código (finally) — senão a marca fica ligada para
    // sempre e o Mago Booster nunca mais se atualiza sozinho, mesmo sem ter ninguém trabalhando
    public static void Entrar() {
      lock (trava) {
        // Only the first Entrar creates the handle. Nested or concurrent calls just increase the
        // count, and the named event lives as long as any handle to it is open.
        if (abertos++ == 0) {
          try { marca = new EventWaitHandle(false, EventResetMode.ManualReset, Nome); }
          /* se não der para criar a marca, fica tudo como era: o Mago Booster não deixa de
             funcionar por causa da marca */
          catch { marca = null; }
        }
      }
    }

    public static void Sair() {
      lock (trava) {
        // A Sair with no matching Entrar is ignored, so the count can never go below zero.
        if (abertos == 0) return;
        if (--abertos == 0 && marca != null) { marca.Dispose(); marca = null; }
      }
    }

    /// <summary>
    /// This only tests whether the named event exists, in this process or any other in the same
    /// session. Its signaled state is never used.
    /// </summary>
    public static bool Algum() {
      try {
        EventWaitHandle existente;
        if (EventWaitHandle.TryOpenExisting(Nome, out existente)) { existente.Dispose(); return true; }
        return false;
      }
      // "acesso negado" quer dizer que o evento existe, sim
      catch (UnauthorizedAccessException) { return true; }
      catch { return false; }
    }

    /// <summary>
    /// It polls every 2 s and returns false on timeout. A zero or negative limit gives true only
    /// when no work is currently running.
    /// </summary>
    public static bool Esperar(TimeSpan limite) {
      if (!Algum()) return true;
      Sistema.Historico("Mago Booster: versão nova esperando o trabalho em andamento terminar para trocar");
      DateTime fim = DateTime.UtcNow + limite;
      while (DateTime.UtcNow < fim) {
        Thread.Sleep(2000);
        if (!Algum()) { Sistema.Historico("Mago Booster: o trabalho terminou, seguindo com a troca de versão"); return true; }
      }
      return false;
    }
  }
}
