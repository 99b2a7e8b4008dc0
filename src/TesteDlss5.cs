using System;
using System.Linq;

namespace CydaZo {
  using Marca = PerfisNvidia.Marca;

  public static class TesteDlss5 {
    // Perfil do jogo usado no teste.
    private const string JogoDeTeste = "Cyberpunk 2077";

    // O que o driver diz de cada perfil seu (assinatura, valor gravado de fábrica, valor
    // da linha de cima, valor da escolhida), em ordem estável para comparar antes/depois.
    private static string Foto() {
      string como;
      IntPtr s = PerfisNvidia.Abrir(out como);
      if (s == IntPtr.Zero) return "ERRO " + como;
      try {
        System.Collections.Generic.List<string> linhas = PerfisNvidia.Levantar(s)
          .Select(m => m.Perfil + "|" + m.Id.ToString("X8") + "|" + m.Gravada + "|" + m.Predefinida
                       + "|" + m.Valor)
          .ToList();
        // O estado do DLSS 5 no perfil do jogo, quando o perfil existe.
        IntPtr jogo = PerfisNvidia.Achar(s, JogoDeTeste);
        if (jogo != IntPtr.Zero) linhas.Add("jogo|" + ValorNoJogo(s, jogo));
        // Ordinal sort makes two snapshots of the same driver state produce the same string,
        // whatever order the profiles are enumerated in.
        linhas.Sort(StringComparer.Ordinal);
        return string.Join("\n", linhas);
      } finally { PerfisNvidia.Fechar(s); }
    }

    // Lê o valor do DLSS 5 gravado no perfil do jogo, ou "desligado" quando não há nenhum.
    private static string ValorNoJogo(IntPtr s, IntPtr jogo) {
      Marca m = PerfisNvidia.Levantar(s)
        .FirstOrDefault(x => x.Perfil == JogoDeTeste && x.Id == PerfisNvidia.Nr);
      if (m != null) return "ligado:" + m.Valor;
      return "desligado";
    }

    // Quantas anotações do driver o backup guarda.
    private static int ChavesDrs() {
      Backup.Recarregar();
      return Backup.Chaves().Count(k => k.StartsWith("DRS|"));
    }

    // leve: confere a leitura, as placas reconhecidas e que a simulação não muda o driver
    // nem anota nada.
    // real: o que passou no leve, e mais grava de verdade e desfaz.
    // pesado: o real, e mais liga o DLSS 5 no Cyberpunk 2077, confere que o Mago desliga e
    // desfaz, e repete isso 20 vezes.
    // desfazer: só desfaz e grava o que sobrou.
    // Volta: o número de falhas.
    public static int Rodar(string relatorio, string nivel) {
      // Without this variable there is no data folder for the backup, so the report records one
      // failure and stops.
      if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("MAGO_PASTA_DADOS"))) {
        System.IO.File.WriteAllText(relatorio, "FALTA MAGO_PASTA_DADOS\nfalhas: 1\n",
          System.Text.Encoding.UTF8);
        return 1;
      }
      System.Text.StringBuilder sb = new System.Text.StringBuilder();
      int falhas = 0, total = 0;
      // Every check increments total, and only the false ones count as failures.
      Action<bool, string> conf = (c, t) => { total++; sb.AppendLine((c ? "ok     " : "FALHA  ") + t); if (!c) falhas++; };

      // O que o Mago escreveu no log (avisos do ajuste), para comprovar o registro.
      System.Text.StringBuilder log = new System.Text.StringBuilder();
      Contexto simul = new Contexto { Simulacao = true, SemHistorico = true, Saida = l => log.AppendLine(l) };
      Contexto real = new Contexto { SemHistorico = true, Saida = l => log.AppendLine(l) };
      Dlss5Passo passo = new Dlss5Passo();
      // O que o driver dizia antes de a gente entrar, para deixar do jeito que estava.
      string antes = null;

      if (nivel == "desfazer") {
        passo.Reverter(real);
        // O número de anotações que sobraram é a nota do teste.
        System.IO.File.WriteAllText(relatorio,
          log + "sobraram " + ChavesDrs() + " anotações\nfoto:\n" + Foto() + "\n",
          System.Text.Encoding.UTF8);
        // In desfazer mode the number of leftover DRS entries is the failure count, so zero means
        // everything was undone.
        return ChavesDrs();
      }

      try {
        sb.AppendLine("Mago Booster: teste do DLSS 5 (" + nivel + ")  " + DateTime.Now
          + "  admin=" + Sistema.EhAdmin());

        // Tem as duas chaves de verdade, e o driver aceitaria as duas.
        string como;
        IntPtr s = PerfisNvidia.Abrir(out como);
        conf(s != IntPtr.Zero, "abre os perfis da NVIDIA e o driver conhece as duas chaves do DLSS 5"
          + (como != null ? " (" + como + ")" : ""));
        if (s == IntPtr.Zero) throw new Exception("sem NVIDIA");
        var cronometro = System.Diagnostics.Stopwatch.StartNew();
        System.Collections.Generic.List<Marca> perfis = PerfisNvidia.Levantar(s);
        cronometro.Stop();
        // The handle is closed before Foto, which opens its own.
        PerfisNvidia.Fechar(s);
        conf(perfis.Count(m => m.Perfil == PerfisNvidia.PerfilBase) == 2, "lê as duas chaves no perfil base");
        conf(cronometro.ElapsedMilliseconds < 5000, "varre todos os perfis em " + cronometro.ElapsedMilliseconds + " ms");

        // This snapshot is the reference for the dry run, the real revert and the final cleanup.
        // It is taken after the reading checks and before anything is applied.
        antes = Foto();
        sb.AppendLine("foto de antes:\n" + antes.Replace("\n", "\n  "));

        sb.AppendLine("--- LEVE");
        // Placas que são RTX 40 ou 50 e placas que não são.
        string[] com = { "NVIDIA GeForce RTX 5090", "NVIDIA GeForce RTX 5070 Ti",
          "NVIDIA GeForce RTX 4060 Laptop GPU", "NVIDIA GeForce RTX 4090" };
        string[] sem = { "NVIDIA GeForce GTX 1660 SUPER", "NVIDIA GeForce RTX 3080",
          "NVIDIA GeForce RTX 2060", "AMD Radeon RX 7900 XTX",
          "Intel(R) UHD Graphics 630", "NVIDIA RTX A4000", "", null };
        conf(com.All(Dlss5Passo.PlacaComDlss5) && !sem.Any(Dlss5Passo.PlacaComDlss5),
          "reconhece as RTX 40 e 50 e recusa GTX, RTX 20/30, AMD e Intel");
        // Nestas máquinas: ou a GPU local tem o DLSS 5 ou o estado não é lido.
        var nomes = Maquina.Placas();
        // The cached card result is cleared so PlacaTem reads the real machine again and not an
        // earlier answer.
        Dlss5Passo.EsquecerPlaca();
        bool local = Dlss5Passo.PlacaTem();
        conf(local || passo.Aplicado() == null, "nesta máquina (" + string.Join(", ", nomes)
          + ") o ajuste fica " + (local ? "disponível" : "Indisponível"));

        // This runs only when the local card lacks DLSS 5. Applying for real must then leave only
        // the warning in the log.
        if (!local) {
          // Sem a placa, aplicar de verdade só avisa e não grava nada.
          log.Clear();
          passo.Aplicar(real);
          conf(Foto() == antes && ChavesDrs() == 0
            && log.ToString().Contains("placa sem DLSS 5"),
            "sem RTX 40/50, aplicar de verdade não grava nada no driver");
        }

        // Finge uma RTX 50 na máquina.
        Dlss5Passo.Placas = () => new[] { "NVIDIA GeForce RTX 5070" };
        // After the Placas function is swapped for the fake RTX 5070, the cache must be cleared or
        // the real card's result would still be used.
        Dlss5Passo.EsquecerPlaca();
        conf(!Catalogo.Todos().Any(a => a.Id == "g.nvidia.dlss5"),
          "o ajuste do DLSS 5 não aparece mais no painel nem no app");
        // O estado é lido do driver mesmo com o ajuste fora do catálogo.
        bool? lido = passo.Aplicado();
        conf(lido != null, "o estado é lido (" + lido + ")");
        // The read state is cleared so the next Aplicado call goes back to the driver.
        Dlss5Passo.Esquecer();

        passo.Aplicar(simul);
        passo.Reverter(simul);
        conf(Foto() == antes && ChavesDrs() == 0, "a simulação não muda nada no driver nem anota nada");

        // Um nome de perfil com barra não pode quebrar a anotação em mais partes.
        var comBarra = new Marca { Perfil = "Jogo | Edição",
          Id = PerfisNvidia.Nr };
        // The pipe in the profile name becomes ¦, so splitting the key on '|' always gives three
        // parts: prefix, profile, id. The id 283385348 formats with X8 as 10E41E04.
        conf(comBarra.Chave == "DRS|Jogo ¦ Edição|10E41E04"
          && comBarra.Chave.Split('|').Length == 3,
          "perfil com barra no nome vira uma anotação de 3 partes");

        // real e pesado gravam de verdade no driver e desfazem.
        if (nivel == "real" || nivel == "pesado") {
          sb.AppendLine("--- MÉDIO (grava de verdade)");
          log.Clear();
          passo.Aplicar(real);
          // Without clearing, Aplicado could return the state read before the write.
          Dlss5Passo.Esquecer();
          conf(passo.Aplicado() == true, "depois de aplicar, o DLSS 5 fica desligado em todos os jogos");
          s = PerfisNvidia.Abrir(out como);
          System.Collections.Generic.List<Marca> marcas = PerfisNvidia.Levantar(s).Where(m => m.Perfil == PerfisNvidia.PerfilBase).ToList();
          PerfisNvidia.Fechar(s);
          conf(marcas.All(m => m.Gravada && m.Valor == 0u), "as duas chaves ficam gravadas com 0 no perfil base");
          int gravado = ChavesDrs();
          // At least two entries are expected, one for each key in the base profile.
          conf(gravado >= 2, gravado + " anotações com o valor de antes");
          passo.Aplicar(real);
          // A second apply must not overwrite the entries that hold the values from before the
          // first apply.
          conf(ChavesDrs() == gravado, "aplicar de novo não mexe nas anotações");
          passo.Reverter(real);
          conf(Foto() == antes, "desfazer volta o driver exatamente como estava");
          conf(ChavesDrs() == 0, "desfazer apaga as anotações");
          sb.AppendLine("registro:\n  " + log.ToString().Trim().Replace(Environment.NewLine, "\n  "));
        }

        if (nivel == "pesado") {
          sb.AppendLine("--- PESADO (Cyberpunk 2077 com o DLSS 5 ligado, como o NVIDIA App faria)");
          // Liga o DLSS 5 no perfil do jogo, e o Mago tem que desligar e desfazer ali também.
          s = PerfisNvidia.Abrir(out como);
          IntPtr jogo = PerfisNvidia.Achar(s, JogoDeTeste);
          conf(jogo != IntPtr.Zero, "acha o perfil do Cyberpunk 2077");
          // 0 is treated as success for both the write and the save.
          conf(PerfisNvidia.Gravar(s, jogo, PerfisNvidia.Nr, 1u) == 0
            && PerfisNvidia.Salvar(s) == 0, "liga o DLSS 5 no jogo");
          PerfisNvidia.Fechar(s);
          // This snapshot has the game turned on and becomes the target for every revert from here
          // on.
          string comJogo = Foto();
          Dlss5Passo.Esquecer();
          conf(passo.Aplicado() == false, "o Mago percebe que um jogo está com o DLSS 5 ligado");
          passo.Aplicar(real);
          s = PerfisNvidia.Abrir(out como);
          conf(ValorNoJogo(s, PerfisNvidia.Achar(s, JogoDeTeste)) == "desligado",
            "aplicar desliga no jogo");
          PerfisNvidia.Fechar(s);
          Backup.Recarregar();
          // The game's backup entry keeps the earlier value 1 in the form "u32:1".
          conf(Backup.Pegar("DRS|Cyberpunk 2077|10E41E04") == "u32:1",
            "a anotação do jogo guarda o valor 1 de antes");
          passo.Reverter(real);
          conf(Foto() == comJogo, "desfazer religa no jogo e volta o base");
          // Each round applies, checks, reverts and compares with comJogo. A round counts only if
          // all three hold, so one bad round out of 20 fails the check.
          int ok = 0;
          for (int i = 0; i < 20; i++) {
            passo.Aplicar(real);
            Dlss5Passo.Esquecer();
            bool solto = passo.Aplicado() == true;
            passo.Reverter(real);
            if (solto && Foto() == comJogo && ChavesDrs() == 0) ok++;
          }
          conf(ok == 20, "20 voltas de desligar e desfazer, todas certas (" + ok + ")");
        }
      } catch (Exception e) {
        conf(false, "erro: " + e.Message);
      } finally {
        // Every level except leve may have written to the driver, so any DRS entry still left in
        // the backup, for example after an exception halfway through, is reverted here before the
        // report is written.
        if (nivel != "leve" && ChavesDrs() > 0) passo.Reverter(real);
        // No pesado, tira do jogo o valor que o teste gravou, se antes não havia nenhum.
        if (nivel == "pesado") {
          string comoFim;
          IntPtr sessao = PerfisNvidia.Abrir(out comoFim);
          if (sessao != IntPtr.Zero) {
            IntPtr j = PerfisNvidia.Achar(sessao, JogoDeTeste);
            // The game value is deleted only when the before snapshot showed no DLSS 5 value in
            // the game profile. If the game already had a value, it is left for the revert to
            // restore.
            if (j != IntPtr.Zero && antes != null && antes.Contains("jogo|desligado")) {
              PerfisNvidia.Apagar(sessao, j, PerfisNvidia.Nr); PerfisNvidia.Salvar(sessao);
            }
            PerfisNvidia.Fechar(sessao);
          }
          // antes stays null when the exception came before the first snapshot, and then there is
          // no state to compare against.
          if (antes != null) conf(Foto() == antes, "limpeza: o driver terminou igual ao começo");
        }
      }

      sb.AppendLine("falhas: " + falhas + " de " + total);
      System.IO.File.WriteAllText(relatorio, sb.ToString(), System.Text.Encoding.UTF8);
      return falhas;
    }
  }
}
