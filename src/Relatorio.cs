/*
 * Measures the computer at the start and end of a service visit, keeps the start measurement on
 * disk, and turns the difference into a self-contained HTML report. Fotografar builds a FotoPC
 * snapshot, and Serializar and Ler store and restore it with the client data in a key=value text
 * file. That file lets the visit survive closing the window. SalvarEIndexar takes a second
 * snapshot, reads the history log for actions between the two timestamps, and passes everything to
 * GerarHtml. FinalizarAtendimento deletes the stored visit only after the HTML file has been
 * written.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace CydaZo
{
    /// <summary>
    /// Medição de antes e depois para o relatório de atendimento.
    ///
    /// A ideia do produto é resolver o problema do técnico que faz o serviço, envia a
    /// fatura e o cliente não enxerga o valor: ele precisa mostrar antes e depois. Por
    /// isso cada item aqui vira um número que se olha no início e se olha no fim, e a
    /// diferença vai para um arquivo HTML que o técnico imprime ou manda pelo WhatsApp.
    ///
    /// O dado é colhido pelo próprio Windows (Maquina), sem programa externo: espaço nos
    /// discos, lixo em pastas temporárias, programas na inicialização. A janela mostra de
    /// qual item está cuidando via o passo informado no evento.
    /// </summary>
    public static class Relatorio
    {
        // O atendimento em curso fica guardado no computador. Assim a janela pode fechar
        // e o técnico continuar bem depois.
        static string ArqAtendimento
        {
            // The file sits in Sistema.PastaDados, and SalvarAtendimento creates that folder
            // before writing, so reading code must allow for it not existing yet.
            get { return Path.Combine(Sistema.PastaDados, "atendimento-atual.txt"); }
        }

        /// <summary>Onde os relatórios ficam, na pasta Documentos do Windows.</summary>
        public static string PastaRelatorios
        {
            // The folder is not created here; GerarHtml creates it before writing, and
            // RelatoriosGerados treats a missing folder as an empty list.
            get { return Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "CydaZo"), "Relatórios"); }
        }

        // Os dez relatórios mais recentes da pasta, do mais novo para o mais velho.
        public static List<string> RelatoriosGerados()
        {
            // Any file system error, such as denied access, gives an empty list instead of an
            // exception.
            try
            {
                if (!Directory.Exists(PastaRelatorios)) return new List<string>();
                // Only .html files count, ordered by last write time, so a report rewritten later
                // moves to the top.
                return new DirectoryInfo(PastaRelatorios).GetFiles("*.html")
                    .OrderByDescending(f => f.LastWriteTime)
                    .Take(10).Select(f => f.FullName).ToList();
            }
            catch { return new List<string>(); }
        }

        // ---------------------------------------------------------- A medição

        /// <summary>
        /// Mede o computador de verdade. É o "antes" de um atendimento e também a base
        /// do "depois". Os itens pesados (medir discos, contar arquivos de lixo, abrir o
        /// painel de inicialização) são os que demoram, e por isso avisam quando começam.
        /// </summary>
        public static FotoPC Fotografar(Action<string, int, int> passo)
        {
            // Every field filled below is a plain value, so the snapshot can be serialized and
            // compared later without touching the machine again.
            var f = new FotoPC();
            f.Quando = DateTime.Now;
            // The total is fixed at 7, and the step index runs from 0 to 7, so the last call
            // reports completion. A null callback is allowed, which is how SalvarEIndexar measures
            // without progress.
            Action<string, int> avancar = (t, i) => { if (passo != null) passo(t, i, 7); };

            avancar("Lendo o computador", 0);
            f.Windows = Maquina.Windows();
            f.Processador = Maquina.Processador();
            f.Placa = string.Join(", ", Maquina.Placas());
            f.Tipo = Maquina.EhNotebook() ? "Notebook" : "PC de mesa";
            var m = Maquina.Memoria();
            // RamTotal must be set here, before LerPaginacao runs at the end, because the
            // small-page-file check compares against it.
            f.RamTotal = (long)m.ullTotalPhys;
            f.RamUsoPct = (int)m.dwMemoryLoad;
            // Only fixed drives that report ready are measured, so removable drives and empty
            // readers do not enter the before and after comparison.
            foreach (var d in DriveInfo.GetDrives().Where(x => x.DriveType == DriveType.Fixed && x.IsReady))
                f.Discos.Add(new DiscoFoto
                {
                    Letra = d.Name.TrimEnd('\\'),
                    Total = d.TotalSize,
                    Livre = d.AvailableFreeSpace,
                });

            avancar("Programas que abrem com o Windows", 1);
            {
                // Both numbers come from a single listing, so the enabled count can never exceed
                // the total.
                var ini = Inicializacao.Listar();
                f.InicioTotal = ini.Count;
                f.InicioLigados = ini.Count(i => i.Ativo);
            }

            avancar("Programas instalados", 2);
            f.Programas = Desinstalador.Listar().Count;

            avancar("Otimizações do Windows", 3);
            // A fresh snapshot always passes esquecer as true, so the two Esquecer calls run
            // before any setting state is read.
            ContarAjustes(f, esquecer: true);

            avancar("Medindo arquivos temporários e caches", 4);
            // Items marked SoManual are left out. An item whose Medir throws counts as 0 bytes
            // instead of aborting the whole snapshot.
            f.Lixo = Ferramentas.ItensDeLimpeza().Where(i => !i.SoManual)
                               .Sum(i => { try { return i.Medir(); } catch { return 0L; } });

            avancar("Saúde dos discos", 5);
            // A failure here leaves SaudeDiscos empty or partly filled. The report then just shows
            // fewer disk rows.
            try
            {
                // Each entry is stored as "name|health". Recomendacoes and GerarHtml split on "|"
                // and require exactly two parts, so a name containing "|" is dropped there.
                foreach (var s in SaudeDisco.Listar())
                    f.SaudeDiscos.Add(s.Nome + "|" + s.Saude);
            }
            catch { }

            avancar("Telas azuis e arquivo de paginação", 6);
            try
            {
                // A missing Minidump folder or denied access throws and leaves Minidumps at its
                // default.
                f.Minidumps = Directory.GetFiles(
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Minidump"), "*.dmp").Length;
            }
            catch { }
            LerPaginacao(f);

            avancar("Concluído", 7);
            return f;
        }

        /// <summary>
        /// Conta os ajustes: no total, quantos estão aplicados e quantos seguros ainda faltam.
        /// </summary>
        public static void ContarAjustes(FotoPC f, bool esquecer = true)
        {
            // The Esquecer calls must come before the loop so that LerEstado below runs after
            // them.
            if (esquecer)
            {
                AppxPasso.Esquecer();
                BcdPasso.Esquecer();
            }

            // Only these three categories feed the "safe but missing" count, while the total and
            // applied counts cover every category except the two excluded in the filter.
            var categoriasContadas = new[] { "Visual", "Privacidade", "Desempenho" };
            foreach (var x in Catalogo.Todos().Where(x => x.Categoria != "Remover apps" && x.Categoria != "Jogos"))
            {
                Estado e;
                // A setting whose state read throws is skipped entirely, so it is counted neither
                // in the total nor as missing.
                try { e = x.LerEstado(); } catch { continue; }
                // Unavailable settings are also left out of the total. The report's "X of Y"
                // therefore only counts settings that apply to this machine.
                if (e == Estado.Indisponivel) continue;
                // The counters are incremented, not reset, so this expects a FotoPC whose counts
                // start at zero.
                f.AjustesTotal++;
                if (e == Estado.Aplicado) f.AjustesAplicados++;
                else if (x.Risco == Risco.Seguro && categoriasContadas.Contains(x.Categoria)) f.AjustesSegurosFaltando++;
            }
        }

        /// <summary>
        /// Sets a readable page file description and a flag saying whether a fixed page file is
        /// under half the RAM.
        /// </summary>
        public static void LerPaginacao(FotoPC f)
        {
            try
            {
                // Defaults to automatic, so a query that returns no rows reports the
                // Windows-managed case.
                bool automatica = true;
                using (var q = new System.Management.ManagementObjectSearcher("SELECT AutomaticManagedPagefile FROM Win32_ComputerSystem"))
                    foreach (System.Management.ManagementObject o in q.Get())
                        automatica = Convert.ToBoolean(o["AutomaticManagedPagefile"]);
                // When Windows manages the page file automatically, the size settings below are
                // not read and PaginacaoPequena stays false.
                if (automatica) { f.Paginacao = "gerenciada pelo Windows"; return; }
                long tamanho = 0;
                bool gerida = false;
                using (var q = new System.Management.ManagementObjectSearcher("SELECT MaximumSize FROM Win32_PageFileSetting"))
                    foreach (System.Management.ManagementObject o in q.Get())
                    {
                        // MaximumSize is in megabytes, and 0 means that page file is sized by the
                        // system.
                        long mb = Convert.ToInt64(o["MaximumSize"]);
                        // Example: files of 2048 MB and 0 MB give tamanho 2048 and gerida true.
                        // Because tamanho is not zero, the result is still reported as fixed.
                        if (mb == 0) gerida = true; else tamanho += mb;
                    }
                // Only when every file is system-sized (none with a size) is it described as
                // Windows-managed.
                if (gerida && tamanho == 0) { f.Paginacao = "gerenciada pelo Windows"; return; }
                f.Paginacao = "fixa em " + Maquina.Bytes(tamanho * 1024 * 1024);
                // Example: a 4096 MB fixed file on a machine with 16 GiB RAM gives 4 GiB < 8 GiB,
                // so the flag is set. It relies on RamTotal already being filled.
                f.PaginacaoPequena = tamanho * 1024 * 1024 < f.RamTotal / 2;
            }
            catch { f.Paginacao = "não consegui ler"; }
        }

        // ---------------------------------------------------------- O atendimento

        public static Atendimento AtendimentoAtual()
        {
            // Returns null when there is no stored visit and also when reading or parsing throws,
            // so callers cannot tell the two apart.
            try
            {
                return File.Exists(ArqAtendimento) ? Ler(File.ReadAllText(ArqAtendimento, Encoding.UTF8)) : null;
            }
            catch { return null; }
        }

        public static void SalvarAtendimento(Atendimento a)
        {
            Directory.CreateDirectory(Sistema.PastaDados);
            // Overwrites any earlier visit, so only one visit in progress exists at a time.
            File.WriteAllText(ArqAtendimento, Serializar(a), Encoding.UTF8);
        }

        public static void EncerrarAtendimento()
        {
            // Errors are swallowed; a file that cannot be deleted will be offered again by
            // AtendimentoAtual.
            try { File.Delete(ArqAtendimento); } catch { }
        }

        // Gera o relatório do atendimento e fecha ele; sem arquivo, o atendimento continua aberto.
        public static string FinalizarAtendimento(Atendimento a)
        {
            // Passing null for the context means nothing is logged; the exception below is the
            // only failure signal.
            string arq = SalvarEIndexar(a, null);
            // Throwing here skips EncerrarAtendimento, so the stored visit survives and the
            // technician can retry.
            if (arq == null) throw new IOException("o relatório não foi gravado em " + PastaRelatorios);
            EncerrarAtendimento();
            return arq;
        }

        // Mede o "depois", junta o que o histórico registrou desde o "antes" e grava o HTML na
        // pasta dos relatórios (é dela que sai a lista dos relatórios gerados). Null quando falha.
        public static string SalvarEIndexar(Atendimento a, Contexto c)
        {
            try
            {
                // The visit is saved before measuring, so client data and observations persist
                // even if the later steps fail.
                SalvarAtendimento(a);
                // The "after" snapshot is always measured now. Its timestamp is the upper bound of
                // the history window and the report's end time.
                FotoPC depois = Fotografar(null);
                // The window starts at the stored "before" time, so actions done while the window
                // was closed are still included.
                List<string> acoes = AcoesDoHistorico(a.Antes.Quando, depois.Quando);
                string arq = GerarHtml(a, depois, acoes, PastaRelatorios);
                if (c != null) c.Log("Relatório gerado: " + arq);
                return arq;
            }
            catch (Exception e)
            {
                // Any failure, including in GerarHtml, is reduced to a log line and a null result.
                if (c != null) c.Log("Relatório não gerado: " + e.Message);
                return null;
            }
        }

        // Texto vai escapado, para que "=", "|" e quebras de linha não confundam a leitura.
        static string Codificar(object v) { return Uri.EscapeDataString(Convert.ToString(v, CultureInfo.InvariantCulture) ?? ""); }

        /// <summary>
        /// Produces one key=value line per field, joined by "\n"; only the "before" snapshot and
        /// the client data are stored.
        /// </summary>
        public static string Serializar(Atendimento a)
        {
            // Only the fields read back by Ler are written, so a field added to one must be added
            // to the other.
            var f = a.Antes;
            var linhas = new List<string>
            {
                "cliente=" + Codificar(a.Cliente),
                "telefone=" + Codificar(a.Telefone),
                "obs=" + Codificar(a.Observacoes),
                "quando=" + f.Quando.Ticks,
                "windows=" + Codificar(f.Windows),
                "processador=" + Codificar(f.Processador),
                "placa=" + Codificar(f.Placa),
                "tipo=" + Codificar(f.Tipo),
                "paginacao=" + Codificar(f.Paginacao),
                "paginacaoPequena=" + (f.PaginacaoPequena ? 1 : 0),
                "ramTotal=" + f.RamTotal,
                "ramUso=" + f.RamUsoPct,
                "lixo=" + f.Lixo,
                "inicioLigados=" + f.InicioLigados,
                "inicioTotal=" + f.InicioTotal,
                "programas=" + f.Programas,
                "ajustesAplicados=" + f.AjustesAplicados,
                "ajustesTotal=" + f.AjustesTotal,
                "ajustesFaltando=" + f.AjustesSegurosFaltando,
                "minidumps=" + f.Minidumps,
            };
            foreach (var d in f.Discos)
                linhas.Add("disco=" + Codificar(d.Letra) + "|" + d.Total + "|" + d.Livre);
            foreach (var s in f.SaudeDiscos)
                linhas.Add("saude=" + Codificar(s));
            return string.Join("\n", linhas);
        }

        /// <summary>
        /// Rebuilds a visit from Serializar output. Unknown keys are ignored and missing keys keep
        /// their defaults, so an older or partial file still loads.
        /// </summary>
        public static Atendimento Ler(string texto)
        {
            var a = new Atendimento { Antes = new FotoPC() };
            var f = a.Antes;
            // Removing "\r" first lets files with Windows line endings be split on "\n" alone.
            foreach (var linha in texto.Replace("\r", "").Split('\n'))
            {
                int i = linha.IndexOf('=');
                // Lines with no "=" or with an empty key are skipped.
                if (i <= 0) continue;
                // Only the first "=" splits key from value, which is safe because values were
                // escaped. A BOM at the start of the file is stripped from the first key.
                string chave = linha.Substring(0, i).TrimStart('\uFEFF');
                string v = linha.Substring(i + 1);
                Func<string> txt = () => Uri.UnescapeDataString(v);
                // A value that does not parse becomes 0 rather than failing the whole load.
                Func<long> num = () => { long n; return long.TryParse(v, out n) ? n : 0L; };
                switch (chave)
                {
                    case "cliente": a.Cliente = txt(); break;
                    case "telefone": a.Telefone = txt(); break;
                    case "obs": a.Observacoes = txt(); break;
                    // A bad "quando" value therefore yields tick 0, the minimum DateTime.
                    case "quando": f.Quando = new DateTime(num()); break;
                    case "windows": f.Windows = txt(); break;
                    case "processador": f.Processador = txt(); break;
                    case "placa": f.Placa = txt(); break;
                    case "tipo": f.Tipo = txt(); break;
                    case "paginacao": f.Paginacao = txt(); break;
                    // Anything other than the exact text "1" reads as false.
                    case "paginacaoPequena": f.PaginacaoPequena = v == "1"; break;
                    case "ramTotal": f.RamTotal = num(); break;
                    case "ramUso": f.RamUsoPct = (int)num(); break;
                    case "lixo": f.Lixo = num(); break;
                    case "inicioLigados": f.InicioLigados = (int)num(); break;
                    case "inicioTotal": f.InicioTotal = (int)num(); break;
                    case "programas": f.Programas = (int)num(); break;
                    case "ajustesAplicados": f.AjustesAplicados = (int)num(); break;
                    case "ajustesTotal": f.AjustesTotal = (int)num(); break;
                    case "ajustesFaltando": f.AjustesSegurosFaltando = (int)num(); break;
                    case "minidumps": f.Minidumps = (int)num(); break;
                    case "disco":
                        {
                            // Nome, tamanho total e espaço livre em bytes, separados por "|".
                            var p = v.Split('|');
                            long total, livre;
                            // A disk line without exactly three parts or with non-numeric sizes is
                            // dropped, not added with zeros.
                            if (p.Length == 3 && long.TryParse(p[1], out total) && long.TryParse(p[2], out livre))
                                f.Discos.Add(new DiscoFoto { Letra = Uri.UnescapeDataString(p[0]), Total = total, Livre = livre });
                            break;
                        }
                    // Health entries stay escaped on disk and are unescaped back to the
                    // "name|health" form built in Fotografar.
                    case "saude": f.SaudeDiscos.Add(txt()); break;
                }
            }
            return a;
        }

        // ---------------------------------------------------------- O que foi feito

        /// <summary>Ações registradas pelo Mago Booster dentro do período, em linhas curtas.</summary>
        public static List<string> AcoesDoHistorico(DateTime de, DateTime ate)
        {
            // Sistema.TrazerHistoricoAntigo runs before the log's existence is checked.
            Sistema.TrazerHistoricoAntigo();
            string arq = Path.Combine(Sistema.PastaDados, "historico.log");
            // No log file means an empty action list, which the report shows as a "nothing
            // recorded" paragraph.
            if (!File.Exists(arq)) return new List<string>();
            return InterpretarHistorico(File.ReadAllLines(arq, Encoding.UTF8), de, ate);
        }

        /// <summary>
        /// Transforma as linhas brutas do historico.log em frases para o cliente.
        ///
        /// Separado do ler o arquivo para poder ser testado com um exemplo colado no teste.
        /// A marca de início de arquivo (BOM) é tirada da linha antes de ler a data, e as
        /// linhas de simulação são ignoradas, porque nada mudou de verdade nelas.
        /// </summary>
        public static List<string> InterpretarHistorico(IEnumerable<string> linhas, DateTime de, DateTime ate)
        {
            // Walks the log as a small state machine: contexto and ferramenta carry over from
            // earlier lines to later ones, so line order matters.
            var acoes = new List<string>();
            string contexto = "";
            string ferramenta = null;
            foreach (string l in linhas)
            {
                // Only the BOM is stripped here, before the length and date checks.
                string x = l.TrimStart('\uFEFF');
                // A line must hold the 19-character timestamp, two separator characters and at
                // least one message character.
                if (x.Length < 22) continue;
                DateTime quando;
                // The separator characters are never checked, only skipped. Lines whose first 19
                // characters are not an exact timestamp are ignored.
                if (!DateTime.TryParseExact(x.Substring(0, 19), "yyyy-MM-dd HH:mm:ss",
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out quando)) continue;
                // Both bounds are inclusive, so an entry logged in the same second as either
                // snapshot is kept.
                if (quando < de || quando > ate) continue;
                // The simulation marker must start right at position 21, since it is tested before
                // trimming.
                string resto = x.Substring(21);
                if (resto.StartsWith("[simulacao]")) continue;
                // The trimmed message is what every pattern below compares against, so leading or
                // trailing spaces in the log do not matter.
                string msg = resto.Trim();

                // A etapa em curso, para poder contar o resultado. O estado vale a partir
                // de onde a etapa aparece até a próxima; os prefixos mais longos vêm antes
                // dos mais curtos que os contêm.
                if (msg.StartsWith("APLICAR ")) contexto = "aplicar";
                else if (msg.StartsWith("REVERTER ")) contexto = "reverter";
                else if (msg == "LIMPEZA") contexto = "limpeza";
                else if (msg.StartsWith("ATUALIZAR ")) contexto = "atualizar";
                else if (msg.StartsWith("MODO JOGO")) contexto = "modojogo";
                else if (msg.StartsWith("DESFAZER TUDO")) { contexto = "desfazer"; acoes.Add("Mudanças anteriores do Mago Booster desfeitas"); }
                else if (msg.StartsWith("Verificando arquivos do sistema")) contexto = "sfc";
                else if (msg.StartsWith("Reparando a imagem do Windows")) contexto = "dism";
                else if (msg.StartsWith("Limpando versões antigas")) contexto = "componentes";
                else if (msg.StartsWith("> Desinstalar ")) { contexto = "desinstalar"; ferramenta = msg.Substring(14); }
                else if (msg.StartsWith("> Otimizar ")) { contexto = "otimizar"; ferramenta = null; }
                else if (msg.StartsWith("> ")) ferramenta = msg.Substring(2);
                else if (msg.StartsWith("resultado: ") && ferramenta != null)
                {
                    // Ao aplicar contam só "Aplicado" e "Removido"; ao reverter, qualquer resultado.
                    if (contexto == "aplicar" && msg == "resultado: Aplicado")
                        acoes.Add("Otimização aplicada: " + ferramenta);
                    else if (contexto == "aplicar" && msg == "resultado: Removido")
                        acoes.Add("Aplicativo de fábrica removido: " + ferramenta);
                    else if (contexto == "reverter")
                        acoes.Add("Otimização desfeita: " + ferramenta);
                }
                else if (msg.StartsWith("Liberado: "))
                    acoes.Add("Limpeza de arquivos temporários e caches: " + msg.Substring(10) + " liberados");
                else if (msg.Contains("saiu do registro do Windows: desinstalado") && contexto == "desinstalar" && ferramenta != null)
                    acoes.Add("Programa desinstalado: " + ferramenta);
                else if (msg == "atualizado" && contexto == "atualizar" && ferramenta != null)
                    acoes.Add("Programa atualizado: " + ferramenta);
                else
                {
                    // The pattern needs two spaces and an opening parenthesis after the state.
                    // Example: "inicialização: Foo = desligado  (x)" yields "Tirado da
                    // inicialização do Windows: Foo".
                    Match inicio = Regex.Match(msg, @"^inicialização: (.+) = (ligado|desligado)  \(");
                    if (inicio.Success)
                        acoes.Add((inicio.Groups[2].Value == "desligado" ? "Tirado da inicialização do Windows: " : "Colocado na inicialização do Windows: ") + inicio.Groups[1].Value);
                    else if (msg == "ponto de restauração criado.")
                        acoes.Add("Ponto de restauração do Windows criado antes das mudanças");
                    else
                    {
                        // A unidade vem na linha do comando e o "terminou sem erro" só fica
                        // lá embaixo, então o nome tem que ser guardado quando o comando passa.
                        Match defrag = Regex.Match(msg, @"^defrag ([A-Za-z]:) /O");
                        // The drive letter is kept in ferramenta until the "terminou sem erro"
                        // line arrives. "> Otimizar " cleared it earlier, so a stale name is not
                        // used.
                        if (defrag.Success) ferramenta = defrag.Groups[1].Value;
                        else if (msg == "terminou sem erro" && contexto == "otimizar" && ferramenta != null)
                            acoes.Add("Otimização da unidade " + ferramenta + " (TRIM ou desfragmentação)");
                        else if (msg == "terminou sem erro.")
                        {
                            // This variant ends in a period and is credited by the current
                            // context; an unknown context adds nothing.
                            if (contexto == "sfc") acoes.Add("Verificação dos arquivos do sistema (SFC) concluída");
                            else if (contexto == "dism") acoes.Add("Reparo da imagem do Windows (DISM) concluído");
                            else if (contexto == "componentes") acoes.Add("Limpeza de versões antigas de componentes do Windows");
                        }
                        else if (msg.StartsWith("DNS: "))
                            acoes.Add("DNS da internet alterado para " + msg.Substring(5));
                        else if (msg.StartsWith("Backup do registro em "))
                            acoes.Add("Backup do registro do Windows");
                    }
                }
            }
            // Distinct keeps the first occurrence of each sentence in order, so repeating the same
            // action inside the window is listed once.
            return acoes.Distinct().ToList();
        }

        // ---------------------------------------------------------- Texto

        public static string Html(string s)
        {
            // Null and empty both give an empty string, which lets callers pass optional fields
            // directly.
            if (string.IsNullOrEmpty(s)) return "";
            // "&" is replaced first so the entities added by the later replacements are not
            // escaped a second time.
            return s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("'", "&#39;");
        }

        /// <summary>
        /// Short alias used throughout the HTML builders below.
        /// </summary>
        static string H(string s) { return Html(s); }

        // ---------------------------------------------------------- Diagnóstico

        /// <summary>
        /// Avisos para dar no atendimento, a partir do estado do computador depois:
        /// discos cheios ou com problema, telas azuis, paginação pequena, muitos programas
        /// na inicialização e otimizações seguras que faltam.
        /// </summary>
        public static List<string> Recomendacoes(FotoPC f)
        {
            // Works only from the snapshot passed in, and GerarHtml passes the "after" one, so
            // advice reflects the state at the end.
            var r = new List<string>();
            // Disks with total 0 are skipped to avoid division by zero. Example: 40 GB free of 500
            // GB is 8%, under the 10% limit, so it is reported as "8%".
            foreach (var d in f.Discos)
                if (d.Total > 0 && (double)d.Livre / d.Total < 0.10)
                    r.Add("O disco " + d.Letra + " está com só " + Maquina.Bytes(d.Livre) + " livres (" + (d.Livre * 100.0 / d.Total).ToString("0") + "%). Vale liberar espaço.");

            foreach (var s in f.SaudeDiscos)
            {
                var p = s.Split('|');
                // Any health text other than exactly "Saudável" produces a warning, and malformed
                // entries are skipped.
                if (p.Length == 2 && p[1] != "Saudável")
                    r.Add("O disco " + p[0] + " informa estado \"" + p[1] + "\". Faça backup dos arquivos importantes.");
            }
            if (f.Minidumps > 0)
                r.Add("O Windows guardou " + f.Minidumps + (f.Minidumps == 1 ? " registro de tela azul" : " registros de tela azul") + ". Vale investigar a causa.");
            if (f.PaginacaoPequena)
                r.Add("O arquivo de paginação está " + f.Paginacao + ", pequeno para " + Maquina.Bytes(f.RamTotal) + " de memória. Deixar o Windows gerenciar evita falta de memória.");
            // Up to eight enabled startup programs produce no advice; nine or more do.
            if (f.InicioLigados > 8)
                r.Add("Ainda abrem " + f.InicioLigados + " programas junto com o Windows. Menos programas na inicialização deixam o computador ligar mais rápido.");
            if (f.AjustesSegurosFaltando > 0)
                r.Add("Ainda há " + f.AjustesSegurosFaltando + (f.AjustesSegurosFaltando == 1 ? " otimização segura não aplicada." : " otimizações seguras não aplicadas."));
            return r;
        }

        // ---------------------------------------------------------- O relatório

        /// <summary>
        /// Monta o HTML do atendimento. É um arquivo só, com o estilo dentro, para poder
        /// mandar por e-mail ou WhatsApp e abrir em qualquer computador sem instalar nada.
        /// </summary>
        public static string GerarHtml(Atendimento at, FotoPC depois, List<string> acoes, string pasta)
        {
            // Expects at.Cliente, at.Telefone and at.Observacoes to be non-null strings, since
            // they are trimmed and passed to Regex below.
            var antes = at.Antes;
            var sb = new StringBuilder();
            // The duration spans the two snapshot times, so time spent with the window closed is
            // counted.
            var dur = depois.Quando - antes.Quando;

            // O resumo grande: o que mais chama a atenção e mais vende o serviço.
            long espacoLivre = 0;
            // Only drives present in both snapshots are compared by letter. A drive added or
            // removed in between contributes nothing.
            foreach (var d in depois.Discos)
            {
                var x = antes.Discos.FirstOrDefault(a => a.Letra == d.Letra);
                // Example: C: goes from 10 GB to 25 GB free and D: from 50 GB to 48 GB, giving 13
                // GB. This net total can be negative, which the card shows as "0 B".
                if (x != null) espacoLivre += d.Livre - x.Livre;
            }
            // The freed amount is clamped at zero, so the card never shows a negative cleanup when
            // temporary files grew.
            long liberado = Math.Max(0, antes.Lixo - depois.Lixo);

            // All CSS is inline in the head, so the single file renders the same when opened
            // anywhere.
            sb.Append("<!doctype html><html lang=\"pt-BR\"><head><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">");
            sb.Append("<title>Relatório de otimização · " + H(at.Cliente) + "</title><style>");
            sb.Append("*{box-sizing:border-box}body{margin:0;font-family:'Segoe UI',Arial,sans-serif;background:#eef1f8;color:#131a2b;line-height:1.45}");
            sb.Append(".pagina{max-width:920px;margin:28px auto;background:#fff;border-radius:18px;overflow:hidden;box-shadow:0 10px 40px rgba(20,30,60,.12)}");
            sb.Append(".topo{background:linear-gradient(120deg,#6d28d9,#7c3aed 45%,#06b6d4);color:#fff;padding:30px 38px}");
            sb.Append(".marca{font-weight:700;letter-spacing:.14em;font-size:12px;opacity:.9}.topo h1{margin:6px 0 14px;font-size:30px}");
            sb.Append(".dados{display:flex;flex-wrap:wrap;gap:8px 28px;font-size:14px;opacity:.95}.dados b{font-weight:600}");
            sb.Append("section{padding:26px 38px;border-bottom:1px solid #edf0f6}h2{font-size:13px;letter-spacing:.12em;color:#6d28d9;margin:0 0 14px}");
            sb.Append(".cartoes{display:grid;grid-template-columns:repeat(3,1fr);gap:14px}.cartao{background:#f6f7fc;border-radius:14px;padding:16px 18px}");
            sb.Append(".cartao .n{font-size:26px;font-weight:700;color:#0f172a}.cartao .r{font-size:13px;color:#5b6479}");
            sb.Append("table{width:100%;border-collapse:collapse;font-size:14px}th{text-align:left;color:#5b6479;font-weight:600;font-size:12px;padding:8px 10px;border-bottom:2px solid #e4e8f1}");
            sb.Append("td{padding:10px;border-bottom:1px solid #eef1f7}td.v{white-space:nowrap}.melhor{color:#047857;font-weight:600}.pior{color:#b91c1c;font-weight:600}.igual{color:#6b7280}");
            sb.Append("ul{margin:0;padding-left:20px}li{margin:5px 0}.nada{color:#6b7280}.aviso li{color:#92400e}.ok{color:#047857}");
            sb.Append(".rodape{padding:18px 38px 26px;font-size:12px;color:#6b7280}");
            sb.Append("@media(max-width:640px){.cartoes{grid-template-columns:1fr}section,.topo,.rodape{padding-left:18px;padding-right:18px}.pagina{margin:0;border-radius:0}}");
            sb.Append("@media print{body{background:#fff}.pagina{box-shadow:none;margin:0;max-width:none}}</style></head><body><div class=\"pagina\">");

            // ---- Topo
            sb.Append("<div class=\"topo\"><div class=\"marca\">MAGO BOOSTER</div><h1>Relatório de otimização</h1><div class=\"dados\">");
            sb.Append("<span><b>Cliente:</b> " + H(at.Cliente) + "</span>");
            // The phone span is omitted when the phone is blank or only spaces.
            if (at.Telefone.Trim().Length > 0) sb.Append("<span><b>Telefone:</b> " + H(at.Telefone) + "</span>");
            sb.Append("<span><b>Data:</b> " + depois.Quando.ToString("dd/MM/yyyy") + "</span>");
            // Only hours and minutes are shown, while Duracao gives the rounded length.
            sb.Append("<span><b>Atendimento:</b> " + antes.Quando.ToString("HH:mm") + " às " + depois.Quando.ToString("HH:mm") + " (" + Duracao(dur) + ")</span>");
            sb.Append("</div></div>");

            // ---- Resumo
            sb.Append("<section><h2>DESTAQUES</h2><div class=\"cartoes\">");
            // A positive gain gets a "+" sign. Zero or a loss both display "0 B" on the card, even
            // though the table row shows the signed difference.
            sb.Append(Cartao(espacoLivre > 0 ? "+" + Maquina.Bytes(espacoLivre) : "0 B", "de espaço livre a mais nos discos"));
            sb.Append(Cartao(Maquina.Bytes(liberado), "de arquivos temporários e caches removidos"));
            sb.Append(Cartao(antes.InicioLigados + " → " + depois.InicioLigados, "programas abrindo junto com o Windows"));
            sb.Append("</div></section>");

            // ---- Antes e depois
            sb.Append("<section><h2>ANTES E DEPOIS</h2><table><tr><th>Item</th><th>Antes</th><th>Depois</th><th>Resultado</th></tr>");
            foreach (var d in depois.Discos)
            {
                var x = antes.Discos.FirstOrDefault(a => a.Letra == d.Letra);
                if (x != null)
                    Linha(sb, "Espaço livre no disco " + d.Letra, Maquina.Bytes(x.Livre), Maquina.Bytes(d.Livre), d.Livre - x.Livre, true, true);
            }
            // The difference is after minus before, and a decrease counts as improvement here,
            // unlike the card's clamped figure.
            Linha(sb, "Arquivos temporários e caches", Maquina.Bytes(antes.Lixo), Maquina.Bytes(depois.Lixo), depois.Lixo - antes.Lixo, false, true);
            Linha(sb, "Programas abrindo com o Windows", antes.InicioLigados.ToString(), depois.InicioLigados.ToString(), depois.InicioLigados - antes.InicioLigados, false, false);
            // The difference compares only applied counts; a change in the total between snapshots
            // is shown in the text but not scored.
            Linha(sb, "Otimizações do Windows aplicadas", antes.AjustesAplicados + " de " + antes.AjustesTotal, depois.AjustesAplicados + " de " + depois.AjustesTotal, depois.AjustesAplicados - antes.AjustesAplicados, true, false);
            Linha(sb, "Programas instalados", antes.Programas.ToString(), depois.Programas.ToString(), depois.Programas - antes.Programas, false, false);
            // Memory use is always styled as neutral because it depends on what is open at each
            // moment.
            sb.Append("<tr><td>Memória em uso no momento</td><td class=\"v\">" + antes.RamUsoPct + "%</td><td class=\"v\">" + depois.RamUsoPct + "%</td><td class=\"igual\">varia com o que está aberto</td></tr>");
            sb.Append("</table></section>");

            // ---- O que foi feito
            sb.Append("<section><h2>O QUE FOI FEITO</h2>");
            // An empty list shows a fixed paragraph instead of an empty bullet list.
            if (acoes.Count == 0)
                sb.Append("<p class=\"nada\">Nenhuma ação registrada pelo Mago Booster durante o atendimento.</p>");
            else
            {
                sb.Append("<ul>");
                foreach (string a in acoes) sb.Append("<li>" + H(a) + "</li>");
                sb.Append("</ul>");
            }
            if (at.Observacoes.Trim().Length > 0)
                sb.Append("<p><b>Observações:</b> " + H(at.Observacoes).Replace("\n", "<br>") + "</p>");
            sb.Append("</section>");

            // ---- Máquina
            sb.Append("<section><h2>COMPUTADOR</h2><table>");
            sb.Append("<tr><td>Sistema</td><td>" + H(depois.Windows) + "</td></tr>");
            sb.Append("<tr><td>Processador</td><td>" + H(depois.Processador) + "</td></tr>");
            sb.Append("<tr><td>Memória</td><td>" + Maquina.Bytes(depois.RamTotal) + "  ·  " + H(depois.Tipo) + "</td></tr>");
            sb.Append("<tr><td>Placa de vídeo</td><td>" + H(depois.Placa) + "</td></tr>");
            foreach (var s in depois.SaudeDiscos)
            {
                var p = s.Split('|');
                if (p.Length == 2)
                    sb.Append("<tr><td>Disco " + H(p[0]) + "</td><td class=\"" + (p[1] == "Saudável" ? "ok" : "pior") + "\">" + H(p[1]) + "</td></tr>");
            }
            sb.Append("<tr><td>Arquivo de paginação</td><td>" + H(depois.Paginacao) + "</td></tr>");
            sb.Append("</table></section>");

            // ---- Recomendações
            var avisos = Recomendacoes(depois);
            sb.Append("<section><h2>RECOMENDAÇÕES</h2>");
            if (avisos.Count == 0)
                sb.Append("<p class=\"ok\">Nenhum ponto de atenção encontrado no fim do atendimento.</p>");
            else
            {
                sb.Append("<ul class=\"aviso\">");
                foreach (string a in avisos) sb.Append("<li>" + H(a) + "</li>");
                sb.Append("</ul>");
            }
            sb.Append("</section>");

            // The footer reuses the "after" time, so it matches the file name's timestamp.
            sb.Append("<div class=\"rodape\">Relatório gerado pelo Mago Booster em " + depois.Quando.ToString("dd/MM/yyyy") + " às " + depois.Quando.ToString("HH:mm") + ". Os números foram medidos neste computador no início e no fim do atendimento.</div>");
            sb.Append("</div></body></html>");

            Directory.CreateDirectory(pasta);
            // Characters invalid in file names are replaced with "_" before trimming. Example:
            // client "A/B" measured at 14:05 yields "Relatório A_B" plus the date and "14h05". Two
            // reports for the same client in the same minute share a name, and the later one
            // overwrites the earlier.
            string nome = "Relatório " + Regex.Replace(at.Cliente, "[" + Regex.Escape(new string(Path.GetInvalidFileNameChars())) + "]", "_").Trim() + " " + depois.Quando.ToString("yyyy-MM-dd HH'h'mm") + ".html";
            string arq = Path.Combine(pasta, nome);
            // The UTF-8 encoding is created with a byte order mark, so viewers that guess the
            // encoding still read the accented text correctly.
            File.WriteAllText(arq, sb.ToString(), new UTF8Encoding(true));
            return arq;
        }

        static string Cartao(string numero, string rotulo)
        {
            // Both texts are HTML-escaped, so callers pass plain text such as "+1 GB".
            return "<div class=\"cartao\"><div class=\"n\">" + H(numero) + "</div><div class=\"r\">" + H(rotulo) + "</div></div>";
        }

        /// <summary>
        /// Appends one table row. subirEMelhor says whether a positive difference is an
        /// improvement, and emBytes chooses byte formatting for the change column.
        /// </summary>
        static void Linha(StringBuilder sb, string item, string antes, string depois, long diferenca, bool subirEMelhor, bool emBytes)
        {
            string classe, mudanca;
            if (diferenca == 0) { classe = "igual"; mudanca = "sem mudança"; }
            else
            {
                // Example: startup programs go from 12 to 9, so diferenca is -3 and subirEMelhor
                // is false. Then (false == false) is true, giving class "melhor" and text "-3".
                bool melhor = (diferenca > 0) == subirEMelhor;
                classe = melhor ? "melhor" : "pior";
                // The sign is written explicitly and the magnitude comes from the absolute value,
                // so byte formatting never receives a negative number.
                mudanca = (diferenca > 0 ? "+" : "-") + (emBytes ? Maquina.Bytes(Math.Abs(diferenca)) : Math.Abs(diferenca).ToString());
            }
            sb.Append("<tr><td>" + H(item) + "</td><td class=\"v\">" + H(antes) + "</td><td class=\"v\">" + H(depois) + "</td><td class=\"" + classe + "\">" + H(mudanca) + "</td></tr>");
        }

        static string Duracao(TimeSpan t)
        {
            // Example: 90 minutes gives "1 h 30 min", 20 seconds rounds to 0 and is raised to "1
            // min", and 59.6 minutes rounds to "60 min" because it is still under one hour.
            return t.TotalHours >= 1 ? (int)t.TotalHours + " h " + t.Minutes + " min" : Math.Max(1, (int)Math.Round(t.TotalMinutes)) + " min";
        }
    }
}
