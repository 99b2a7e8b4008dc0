using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Cache;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace CydaZo {
  // Como o Mago Booster troca a si mesmo: lê o aviso publicado no site, que vem ASSINADO, confere a
  // assinatura antes de acreditar em qualquer coisa, e o arquivo baixado precisa bater o tamanho e o
  // SHA-256 publicados. As versões baixadas ficam na pasta de dados, em "atualizacao".
  public static class AutoAtualizacao {
    // Identifica ESTE produto no aviso do site
    public const string Produto = "mago-booster-atualizacao";

    // O aviso de atualização fixo do Mago Booster
    public const string UrlPadrao = "https://updates.example/atualizacao/versao.json";
    /// <summary>
    /// N and E are the RSA public modulus and exponent used to check the notice signature, so
    /// changing them means the published notices must be signed with the matching private key.
    /// </summary>
    const string N = "9EeK_eJQzz8aOrYGO_Cz32Q2cWXMbApux3dsejW91aL0RmtTU9oPNL_KVjVpN97NM26a0Kds-ukHGBJwxl0OtS1UGnVcaNPThQFuiFUIKcZ0zcvrMvcLCO2_cDwkj3mRHvZ4HlQDs0hDGnFk_f9Gd2oUHW9auYWCkC_nZDGdxXRe9YkQ4AmAFG9SqCvKWbINN5HY51fZFElXg84pC1WUBu0HBgvD_iXDCgDBrhyLatRVtX2SdOPZlGe_xdtU-bFQyPsND8kIjLTzGnUxeoYLGWoIpWchUEZfrXUvkTRpDI-r6zttzS_h8VEQ4S-nyc-g0MpWuRs2oq8WUkMgG2rSAQ";
    const string E = "AQAB";
    /// <summary>
    /// The published size must be between 1 byte and this limit, so a notice can never make the
    /// download run past 60 MB (62914560 bytes).
    /// </summary>
    const long TamanhoMaximo = 62914560; // 60 MB

    // opcional, pra teste de máquina de verdade: MAGO_ATUALIZACAO_URL manda consultar outro
    // aviso que não é o do site. Tirando isso, é sempre o de cima.
    public static string Url() {
      string url = Environment.GetEnvironmentVariable("MAGO_ATUALIZACAO_URL");
      return string.IsNullOrEmpty(url) ? UrlPadrao : url;
    }

    static readonly object trava = new object();

    public static int VersaoAtual {
      get {
        int simulada;
        // Setting MAGO_TESTE_VERSAO to a number overrides the built-in version, which changes both
        // which notice counts as newer and which cached copies are kept.
        if (int.TryParse(Environment.GetEnvironmentVariable("MAGO_TESTE_VERSAO"), out simulada)) return simulada;
        return VersaoApp.Numero;
      }
    }
    public static string Pasta { get { return Path.Combine(Sistema.PastaDados, "atualizacao"); } }

    // Interpreta o aviso sem rede: o teste manda um aviso já montado e assinado e confere o que sai
    public static Novidade Interpretar(string aviso, int versaoAtual, out string motivo) {
      motivo = null;
      string b64 = Texto(aviso, "dados_b64");
      string assinatura = Texto(aviso, "assinatura");
      if (b64 == null || assinatura == null) { motivo = "aviso sem dados ou sem assinatura"; return null; }
      string dados;
      // The decoder is strict and throws on invalid UTF-8, so malformed bytes become "dados
      // ilegiveis" and are never read as fields.
      try { dados = new UTF8Encoding(false, true).GetString(Convert.FromBase64String(b64)); }
      catch { motivo = "dados ilegiveis"; return null; }
      // The signature is checked over the decoded text before any field is read, so nothing
      // unsigned can affect the version, link or hash.
      if (!Assinatura.Confere(dados, assinatura, N, E)) { motivo = "assinatura nao confere"; return null; }
      if (Texto(dados, "produto") != Produto) { motivo = "aviso de outro produto"; return null; }

      Novidade n = new Novidade();
      // Values above int.MaxValue are clamped rather than wrapped, so an oversized version cannot
      // become negative or small.
      n.Versao = (int)Math.Min(int.MaxValue, Inteiro(dados, "versao"));
      n.Tamanho = Inteiro(dados, "tamanho");
      n.Url = Texto(dados, "url");
      n.Sha256 = (Texto(dados, "sha256") ?? "").ToLowerInvariant();
      n.Notas = (Texto(dados, "notas") ?? "").Trim();
      n.Rotulo = (Texto(dados, "rotulo") ?? "").Trim();
      // sem inventar nada no que vai aparecer na tela — uma tag esquisita vira nada, não "versão X"
      if (!Regex.IsMatch(n.Rotulo, @"^(\d{1,4}(\.\d{1,3})?)?$")) n.Rotulo = "";
      if (n.Versao <= 0) { motivo = "versao invalida"; return null; }
      if (!UrlAceita(n.Url)) { motivo = "endereco do arquivo invalido"; return null; }
      if (!Regex.IsMatch(n.Sha256, @"^[0-9a-f]{64}$")) { motivo = "sha256 invalido"; return null; }
      if (n.Tamanho <= 0 || n.Tamanho > TamanhoMaximo) { motivo = "tamanho invalido"; return null; }
      // The version comparison comes last, so an older notice is rejected for being old only after
      // it has passed every format check.
      if (n.Versao <= versaoAtual) { motivo = "ja esta na versao mais nova"; return null; }
      return n;
    }

    // o endereço do arquivo para baixar tem que ser HTTPS (HTTP só vale para a própria máquina)
    static bool UrlAceita(string url) {
      if (string.IsNullOrEmpty(url)) return false;
      Uri u;
      if (!Uri.TryCreate(url, UriKind.Absolute, out u)) return false;
      if (u.Scheme == Uri.UriSchemeHttps) return true;
      return u.Scheme == Uri.UriSchemeHttp && (u.Host == "127.0.0.1" || u.Host == "localhost");
    }

    // Consulta o site: devolve a novidade válida, ou null (motivo diz por quê — nada além de
    // silêncio vale lá dentro: sem rede, site fora do ar e aviso adulterado acontecem todo dia)
    public static Novidade Procurar(out string motivo) {
      string aviso;
      try {
        string u = Url();
        // The tick query string makes each request URL unique, which gets past caches in between.
        // The 64 KB limit applies only to the notice.
        aviso = Baixar(u + (u.Contains("?") ? "&" : "?") + "t=" + DateTime.UtcNow.Ticks, 64 * 1024);
      } catch (Exception e) { motivo = "sem resposta do site: " + e.Message; return null; }
      return Interpretar(aviso, VersaoAtual, out motivo);
    }

    // GET simples com limite de tamanho (10 segundos)
    static string Baixar(string url, int limite) {
      // This assignment is process-wide and forces TLS 1.2 for every later request, not just this
      // one.
      ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
      HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
      req.Timeout = 10000; req.ReadWriteTimeout = 10000; req.UserAgent = "CydaZo/" + VersaoApp.Numero;
      req.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
      using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
      using (Stream s = resp.GetResponseStream())
      using (MemoryStream mem = new MemoryStream()) {
        byte[] b = new byte[8192]; int n;
        while ((n = s.Read(b, 0, b.Length)) > 0) {
          mem.Write(b, 0, n);
          // The limit is checked after each chunk, so the buffer can go past it by up to 8 KB
          // before the throw.
          if (mem.Length > limite) throw new InvalidDataException("aviso grande demais");
        }
        return Encoding.UTF8.GetString(mem.ToArray());
      }
    }

    // Um arquivo por versão no disco. Durante o download vai para um arquivo temporário; só vira o
    // nome certo depois de conferir SHA-256 e tamanho.
    public static string ArquivoDa(int versao) { return Path.Combine(Pasta, "CydaZoer-" + versao + ".exe"); }

    // Baixa (se precisar) e confere. progresso recebe o percentual de vez em quando (pode ser null)
    public static string BaixarExe(Novidade n, Action<int> progresso) {
      // The lock only serializes downloads within this process. Other processes are kept apart by
      // the PID in the temp file name.
      lock (trava) {
        Directory.CreateDirectory(Pasta);
        string arquivo = ArquivoDa(n.Versao);
        if (Confere(arquivo, n)) return arquivo; // já está baixado e confere
        string temporario = arquivo + "." + Process.GetCurrentProcess().Id + ".baixando";
        try {
          ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
          HttpWebRequest req = (HttpWebRequest)WebRequest.Create(n.Url);
          req.Timeout = 20000; req.ReadWriteTimeout = 30000; req.UserAgent = "CydaZo/" + VersaoApp.Numero;
          req.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
          byte[] hash;
          long baixados = 0;
          using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
          using (Stream s = resp.GetResponseStream())
          using (FileStream f = new FileStream(temporario, FileMode.Create, FileAccess.Write, FileShare.None))
          using (SHA256 sha = SHA256.Create()) {
            // An early rejection happens only when the server gives a length. When the length is
            // missing (-1), the loop's byte count does the check.
            if (resp.ContentLength > 0 && resp.ContentLength != n.Tamanho)
              throw new InvalidDataException("o site mandou um arquivo de tamanho diferente do publicado");
            byte[] b = new byte[65536]; int lidos;
            int ultimo = -1;
            while ((lidos = s.Read(b, 0, b.Length)) > 0) {
              baixados += lidos;
              if (baixados > n.Tamanho) throw new InvalidDataException("o arquivo passou do tamanho publicado");
              sha.TransformBlock(b, 0, lidos, null, 0);
              f.Write(b, 0, lidos);
              // This cannot divide by zero because Interpretar rejects a size of 0 or less. For
              // example, 31457280 of 62914560 bytes gives 50.
              int pct = (int)(baixados * 100 / n.Tamanho);
              // The callback runs only when the percentage changes, and any exception it throws is
              // swallowed so the UI cannot break the download; only a cancel stops it.
              if (pct != ultimo && progresso != null) { ultimo = pct; try { progresso(pct); } catch (OperationCanceledException) { throw; } catch { } }
            }
            sha.TransformFinalBlock(new byte[0], 0, 0);
            hash = sha.Hash;
          }
          if (baixados != n.Tamanho) throw new InvalidDataException("download incompleto (" + baixados + " de " + n.Tamanho + " bytes)");
          if (Hex(hash) != n.Sha256) throw new InvalidDataException("o arquivo baixado nao bate com o publicado");
          // Another process may have finished the same version while this one was downloading, so
          // its valid copy is kept.
          if (Confere(arquivo, n)) return arquivo; // outro processo chegou primeiro e foi mais rápido
          try {
            if (File.Exists(arquivo)) File.Delete(arquivo);
            File.Move(temporario, arquivo);
          } catch {
            // If deleting or moving fails, for example because another process moved its file in
            // first, the error is ignored only when the final file still verifies.
            if (!Confere(arquivo, n)) throw;
          }
          // The file is re-hashed after the move, so the returned path has always matched the size
          // and SHA-256 at least once.
          if (!Confere(arquivo, n)) throw new InvalidDataException("o arquivo mudou depois de baixar");
          return arquivo;
        } finally {
          // The temp file is removed on success as well as on failure. After a successful move it
          // no longer exists.
          try { if (File.Exists(temporario)) File.Delete(temporario); } catch { }
        }
      }
    }

    public static bool Confere(string arquivo, Novidade n) {
      try {
        // The length is checked first so that a wrong-size file is rejected without hashing it.
        // Any I/O error means "does not match".
        if (!File.Exists(arquivo) || new FileInfo(arquivo).Length != n.Tamanho) return false;
        using (FileStream f = new FileStream(arquivo, FileMode.Open, FileAccess.Read, FileShare.Read))
        using (SHA256 sha = SHA256.Create())
          return Hex(sha.ComputeHash(f)) == n.Sha256;
      } catch { return false; }
    }

    // Abre a versão baixada, passando o id deste processo para ela esperar esta aqui sair
    public static bool Abrir(string exe, Novidade n, string argumentosExtras) {
      // The file is verified again right before launch because it may have changed on disk since
      // it was downloaded.
      if (!Confere(exe, n)) return false; // nunca abre um arquivo que não bate com o publicado
      try {
        // The new process receives this PID and waits on it in EsperarVersaoAntiga.
        string args = ("--depois-de-atualizar " + Process.GetCurrentProcess().Id + " " + (argumentosExtras ?? "")).Trim();
        Process.Start(new ProcessStartInfo(exe, args) { UseShellExecute = false });
        Sistema.Historico("Mago Booster: atualizando da versao " + VersaoApp.Numero + " para a " + n.Versao);
        return true;
      } catch { return false; }
    }

    // O processo novo chama isto antes de pôr o programa aberto: espera a versão antiga sair
    // (no máximo ~20 s) — nunca dois programas ao mesmo tempo
    public static void EsperarVersaoAntiga(string pid) {
      int id;
      if (!int.TryParse(pid, out id)) return;
      // The wait times out after 20 s without killing the old process, so both may run for a short
      // time.
      try { Process.GetProcessById(id).WaitForExit(20000); } catch { /* já saiu ou nunca existiu */ }
    }

    // apaga os arquivos da pasta de atualização, menos o exe desta execução e os CydaZoer-N.exe
    // de versão mais nova que a atual
    public static void LimparAntigos() {
      try {
        if (!Directory.Exists(Pasta)) return;
        string exeAtual = Path.GetFullPath(Programa.Exe);
        foreach (string f in Directory.GetFiles(Pasta)) {
          if (string.Equals(Path.GetFullPath(f), exeAtual, StringComparison.OrdinalIgnoreCase)) continue;
          Match m = Regex.Match(Path.GetFileName(f), @"^CydaZoer-(\d+)\.exe$");
          int v;
          // Names that do not match, or versions at or below the current one, are deleted. Newer
          // downloads are kept so they can be launched later.
          if (!m.Success || !int.TryParse(m.Groups[1].Value, out v) || v <= VersaoAtual) {
            try { File.Delete(f); } catch { /* ainda está em uso, deixa estar */ }
          }
        }
      } catch { /* limpeza não pode travar o programa */ }
    }

    // a versão que PrepararInstaladorAsync baixou e conferiu (só o aviso dela diz o tamanho e o SHA-256)
    static Novidade preparada;

    // Baixa e confere a versão nova fora da tela; avanco recebe o percentual e fim é chamado no final
    public static Task PrepararInstaladorAsync(Novidade n, Action<int> avanco, Action fim) {
      return Task.Run(() => {
        try { BaixarExe(n, avanco); preparada = n; }
        finally { if (fim != null) try { fim(); } catch { } }
      });
    }

    // Abre a versão já baixada (conferida de novo por Abrir); sem ela, não fecha nada
    public static void AplicarBaixada(int versao) {
      Novidade n = preparada;
      if (n == null || n.Versao != versao || !Abrir(ArquivoDa(versao), n, null))
        throw new InvalidOperationException("a versao " + versao + " nao esta baixada e conferida");
    }

    static string Hex(byte[] b) { return BitConverter.ToString(b).Replace("-", "").ToLowerInvariant(); }

    // Leitura de campo escalar de um JSON simples
    static string Texto(string json, string nome) {
      if (json == null) return null;
      // This reads only the first quoted string value for the name and does not look at nesting,
      // so a field with the same name earlier in the text wins.
      Match m = Regex.Match(json, "\"" + Regex.Escape(nome) + "\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\"");
      if (!m.Success) return null;
      // A "\/" escape is converted by hand before Regex.Unescape, and an escape that cannot be
      // parsed counts as a missing field.
      try { return Regex.Unescape(m.Groups[1].Value.Replace("\\/", "/")); } catch { return null; }
    }
    static long Inteiro(string json, string nome) {
      if (json == null) return 0;
      // At most 18 digits fit in a long without overflowing. Longer numbers fail \b and return 0,
      // which counts as invalid.
      Match m = Regex.Match(json, "\"" + Regex.Escape(nome) + "\"\\s*:\\s*(\\d{1,18})\\b");
      long v;
      return m.Success && long.TryParse(m.Groups[1].Value, out v) ? v : 0;
    }
  }
}
