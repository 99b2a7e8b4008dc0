/*
 * Builds a list of leftovers from uninstalled programs and removes nothing. It reports uninstall
 * entries whose uninstaller or install folder is gone from a ready drive. It also reports
 * top-level folders under Program Files, ProgramData and the user's AppData that no remaining
 * program, service, Run value, environment variable or running process claims. Listar first splits
 * the uninstall entries into ghosts and live ones, gathers the live ones' names and folders as
 * owners, then sizes each surviving candidate folder with Andar to pick a confidence level. Texto
 * turns the list into fixed-width report lines. Testar creates throwaway per-user registry
 * entries, folders and a process variable, runs Listar over them, checks each expected outcome and
 * deletes what it created.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace CydaZo
{
    // Aba "Sobras": o que programa desinstalado deixou na máquina.
    //   1) entrada de desinstalação cujo desinstalador sumiu do disco                 (alta)
    //   2) entrada de desinstalação cuja pasta de instalação sumiu                     (alta, ou média se ainda há ícone)
    //   3) pasta em ProgramFiles/AppData/ProgramData que nenhum programa instalado reclama
    // Nada é apagado aqui: só se monta a lista.
    public static class Sobras
    {
        /// <summary>
        /// Accumulator filled by Andar for one candidate folder: total bytes, file count, whether
        /// any .exe/.dll/.sys was seen, and the newest last-write time. Ultima starts at MinValue
        /// so Listar can tell that no file date was ever read.
        /// </summary>
        private class Resumo { public long Bytes; public bool TemBinario; public int Arquivos; public DateTime Ultima = DateTime.MinValue; }

        // Pastas que NUNCA entram na lista: do sistema, de drivers, navegadores, ferramentas e
        // as que começam com nomes de fornecedores ou ferramentas do próprio usuário.
        static readonly string[] Exatos = { "Microsoft", "Common Files", "WindowsApps", "ModifiableWindowsApps", "Packages", "Package Cache",
            "Temp", "Programs", "Application Data", "dotnet", "Reference Assemblies", "MSBuild", "WindowsPowerShell", "Internet Explorer",
            "UNP", "ssh", "SystemApps", "USOShared", "USOPrivate", "Comms", "ConnectedDevicesPlatform", "D3DSCache", "PeerDistRepub",
            "Packages", "Intel", "AMD", "Advanced Micro Devices", "Realtek", "Google", "BraveSoftware", "Mozilla", "Opera Software",
            "Vivaldi", "Git", "nodejs", "npm", "npm-cache", "pip", "Cerebro" };
        /// <summary>
        /// Matched with StartsWith ignoring case, so "Windows Defender" or any name beginning with
        /// "NVIDIA" is excluded without listing every variant; Exatos, by contrast, needs the whole
        /// name to match.
        /// </summary>
        static readonly string[] Prefixos = { "Windows", "NVIDIA", "regid.", "Microsoft", "CydaZo", "Mago", "Claude", "Anthropic",
            "LanteRix", "Codex", "OpenAI" };

        /// <summary>
        /// Each row is an exact lowercase folder name followed by the text Explicar returns for it.
        /// Matching is whole-name after lowercasing, so "Code" matches the "code" row but "Code
        /// Insiders" falls through to the generic rules.
        /// </summary>
        static readonly string[][] Conhecidas =
        {
            new[] { "didi-updater", "Atualizador do DiDi (aplicativo de corrida). Se você não usa mais o DiDi, provavelmente é resto." },
            new[] { "xcloud-desktop-applications-updater", "Atualizador de um aplicativo de jogos em nuvem (xCloud). Se você não usa mais, provavelmente é resto." },
            new[] { "ene", "Controle da iluminação RGB (placa-mãe ou memória). O sistema pode estar usando: deixe." },
            new[] { "crossdevice", "Recurso do Windows que liga o celular ao PC. Deixe." },
            new[] { "trae", "Configurações e dados do editor de código Trae." },
            new[] { "code", "Configurações e extensões do Visual Studio Code." },
            new[] { "99store", "Dados de um aplicativo chamado 99Store." },
            new[] { "eldenring", "Saves e configurações do Elden Ring. Apagar pode fazer você perder o progresso do jogo." },
            new[] { "node-gyp", "Cache de compilação do Node.js. Pode ser recriado sozinho." },
            new[] { "pioneergame", "Dados de um jogo (Pioneer)." },
            new[] { "fontconfig", "Cache de fontes de algum programa. Pode ser recriado sozinho." },
            new[] { "easyanticheat_eos", "Anti-cheat de jogos online. Volta sozinho ao abrir o jogo." },
            new[] { "packer", "Ferramenta de empacotamento de programas (Packer)." },
            new[] { "teeworlds", "Configurações e dados do jogo Teeworlds." },
            new[] { "chainedtogether", "Saves e configurações do jogo Chained Together." },
            new[] { "pyramid", "Dados de um programa chamado Pyramid." }
        };

        /// <summary>
        /// Listar calls this on each candidate folder's bare name before any other check, and
        /// Testar uses it to assert the protection lists. Comparisons ignore case in both lists.
        /// </summary>
        public static bool EhExcluida(string nomePasta)
        {
            // A null or blank name counts as excluded, so an empty result from Path.GetFileName
            // can never become a candidate.
            if (string.IsNullOrWhiteSpace(nomePasta)) return true;
            if (Exatos.Any(e => e.Equals(nomePasta, StringComparison.OrdinalIgnoreCase))) return true;
            return Prefixos.Any(p => nomePasta.StartsWith(p, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Lowercases and keeps only a-z and 0-9: "Foo-Bar 2" becomes "foobar2", and null becomes
        /// "". Letters outside a-z, accented ones included, are dropped too. All name matching in
        /// Listar happens only in this form.
        /// </summary>
        internal static string Norm(string s) { return Regex.Replace((s ?? "").ToLowerInvariant(), @"[^a-z0-9]", ""); }

        internal static string SemVersao(string nome)
        {
            // Strips a trailing version made of whitespace, an optional "v", a number with at
            // least one dotted part, and everything after it. "Tool v2.3.1 (x64)" becomes "Tool",
            // but "Tool 2" is left alone because it has no dot.
            return Regex.Replace(nome ?? "", @"\s+v?\d+(\.\d+)+.*$", "").Trim();
        }

        /// <summary>
        /// True only when the path has a drive-letter root and that drive reports IsReady. Relative
        /// paths give an empty root, and any exception also yields false. MotivoFantasma relies on
        /// this so entries on absent drives are never called ghosts.
        /// </summary>
        static bool DiscoPronto(string caminho)
        {
            try
            {
                string raiz = Path.GetPathRoot(caminho);
                // Network share roots are treated as not ready, so entries living on a share are
                // never judged missing.
                if (string.IsNullOrEmpty(raiz) || raiz.StartsWith(@"\\")) return false;
                return new DriveInfo(raiz).IsReady;
            }
            catch { return false; }
        }

        // caminho está dentro de pasta?
        static bool Dentro(string caminho, string pasta)
        {
            // True when caminho is pasta itself or lies below it, ignoring case and trailing
            // backslashes. pasta gets a trailing backslash before the prefix test, so "C:\App"
            // does not claim "C:\Apple\x". Either argument empty gives false.
            if (string.IsNullOrEmpty(caminho) || string.IsNullOrEmpty(pasta)) return false;
            string baseP = pasta.TrimEnd('\\') + "\\";
            string c = caminho.TrimEnd('\\');
            // The equality test covers the folder itself, which the StartsWith test against baseP
            // misses because baseP ends in a backslash.
            if (c.Equals(pasta.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)) return true;
            return caminho.StartsWith(baseP, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The order is fixed. Known names from Conhecidas win first, then any name containing
        /// "update", then location-based text chosen by the first of Roaming, Local or ProgramData
        /// found in the path. A folder under AppData\Roaming whose name is in Conhecidas therefore
        /// gets its specific text.
        /// </summary>
        public static string Explicar(string nome, string caminho)
        {
            var n = (nome ?? "").ToLowerInvariant();
            foreach (var c in Conhecidas) if (n == c[0]) return c[1];
            if (n.Contains("updater") || n.Contains("update")) return "Parece um atualizador de programa. Se o programa saiu do PC, provavelmente é resto.";
            // Forward slashes become backslashes so the backslash-delimited location markers below
            // still match.
            var cam = (caminho ?? "").Replace('/', '\\');
            if (cam.IndexOf(@"\AppData\Roaming\", StringComparison.OrdinalIgnoreCase) >= 0) return "Dados de um programa (configurações ou saves do seu usuário).";
            if (cam.IndexOf(@"\AppData\Local\", StringComparison.OrdinalIgnoreCase) >= 0) return "Dados ou cache de um programa do seu usuário.";
            if (cam.IndexOf(@"\ProgramData\", StringComparison.OrdinalIgnoreCase) >= 0) return "Dados compartilhados de um programa.";
            return "Pasta de um programa.";
        }

        // devolve o motivo detalhado se a entrada é fantasma; null se parece válida
        static string MotivoFantasma(ProgramaInstalado p, out string confianca)
        {
            // Leaves confianca null whenever the entry looks valid. Desinstalador.Separar splits
            // the entry's uninstall command into the executable and the rest. The uninstaller test
            // runs before the install-folder test, and the first one that fires decides the reason
            // and the confidence.
            confianca = null;
            string exe, resto;
            Desinstalador.Separar(p, out exe, out resto);

            // msiexec é desinstalador válido mesmo sem o produto
            bool ehMsi = string.Equals(exe, "msiexec.exe", StringComparison.OrdinalIgnoreCase);
            bool exeSumiu = !ehMsi && Path.IsPathRooted(exe) && DiscoPronto(exe) && !File.Exists(exe);
            if (exeSumiu)
            {
                confianca = "alta";
                return "O Windows ainda lista esse programa, mas o arquivo que o desinstalaria sumiu (" + exe + ").";
            }
            // An empty Local skips this test, so an entry that declares no install folder can only
            // be a ghost through a missing uninstaller.
            if (p.Local.Length > 0 && Path.IsPathRooted(p.Local) && DiscoPronto(p.Local) && !Directory.Exists(p.Local))
            {
                // se ainda há ícone, pode haver algo do programa em outro lugar
                bool temIcone = Desinstalador.CaminhoDoIcone(p) != null;
                // A non-null CaminhoDoIcone result lowers the confidence to media; without an icon
                // the missing folder alone gives alta.
                confianca = temIcone ? "media" : "alta";
                return "O Windows ainda lista esse programa, mas a pasta onde ele estava instalado sumiu (" + p.Local + ").";
            }
            return null;
        }

        /// <summary>
        /// Walks the tree recursively, adding into r. Descent stops below depth 12 and once more
        /// than 200000 files have been counted, so very large trees give partial totals. Errors on
        /// one file or one folder are swallowed, so unreadable parts simply add nothing.
        /// </summary>
        static void Andar(string pasta, Resumo r, int nivel)
        {
            // The file cap is checked only on entering a folder, so one folder with many files can
            // push the count past 200000 before the walk stops.
            if (r.Arquivos > 200000 || nivel > 12) return;
            try
            {
                var di = new DirectoryInfo(pasta);
                foreach (var f in di.GetFiles())
                    try { r.Arquivos++; r.Bytes += f.Length; if (f.LastWriteTime > r.Ultima) r.Ultima = f.LastWriteTime;
                          // A single .exe, .dll or .sys anywhere in the tree sets TemBinario,
                          // which decides media versus baixa in Listar.
                          string ex = f.Extension.ToLowerInvariant(); if (ex == ".exe" || ex == ".dll" || ex == ".sys") r.TemBinario = true; } catch { }
                foreach (var d in di.GetDirectories())
                    if ((d.Attributes & FileAttributes.ReparsePoint) == 0) Andar(d.FullName, r, nivel + 1);
            }
            catch { }
        }

        /// <summary>
        /// Collects the folder of each running process's main executable, deduplicated ignoring
        /// case. Processes whose MainModule cannot be read throw and are skipped. Every Process
        /// object is disposed in the finally block, whether or not it was read.
        /// </summary>
        static List<string> PastasEmUso()
        {
            var l = new List<string>();
            foreach (var p in Process.GetProcesses())
                try { string ex = p.MainModule.FileName; string d = Path.GetDirectoryName(ex); if (!string.IsNullOrEmpty(d)) l.Add(d); } catch { }
                finally { p.Dispose(); }
            return l.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        // pastas que qualquer coisa aponta: serviços (ImagePath), Run de login e variáveis de
        // ambiente (ANDROID_HOME, SDK, ADB...). Uma pasta ligada a algo vivo nunca vira lixo.
        static List<string> CaminhosAtivos()
        {
            // Gathers folders referenced by service ImagePath values, by the three Run keys, and
            // by environment variables. Listar adds them to the owners, so any candidate folder
            // containing one of these paths is skipped.
            var r = new List<string>();
            // pega expands variables and uses Inicializacao.ExtrairExe to extract the executable
            // from a command line, keeping only its directory when the path is rooted. Any failure
            // drops just that one command.
            Action<string> pega = cmd =>
            {
                try
                {
                    string exe = Inicializacao.ExtrairExe(Environment.ExpandEnvironmentVariables(cmd ?? ""));
                    if (!string.IsNullOrEmpty(exe) && Path.IsPathRooted(exe))
                    { string d = Path.GetDirectoryName(exe); if (!string.IsNullOrEmpty(d)) r.Add(d); }
                }
                catch { }
            };
            try
            {
                using (var servicos = Reg.Abrir(@"HKLM\SYSTEM\CurrentControlSet\Services", false, false))
                    if (servicos != null) foreach (var s in servicos.GetSubKeyNames())
                        try { using (var k = servicos.OpenSubKey(s)) if (k != null) pega(k.GetValue("ImagePath") as string); } catch { }
            }
            catch { }
            foreach (var ch in new[] { @"HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Run",
                                       @"HKLM\SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Run",
                                       @"HKCU\Software\Microsoft\Windows\CurrentVersion\Run" })
                try { using (var k = Reg.Abrir(ch, false, false)) if (k != null) foreach (var n in k.GetValueNames()) pega(k.GetValue(n) as string); } catch { }
            // The Process target is included, so a variable set only in this process, as Testar
            // does, still marks its folder as owned.
            foreach (var alvo in new[] { EnvironmentVariableTarget.User, EnvironmentVariableTarget.Machine, EnvironmentVariableTarget.Process })
                try
                {
                    foreach (System.Collections.DictionaryEntry v in Environment.GetEnvironmentVariables(alvo))
                    {
                        // Each value is split on ';' so PATH-like lists contribute every entry.
                        // Unlike commands, each entry is kept as given, not reduced to its parent
                        // folder.
                        string[] itens = (v.Value as string ?? "").Split(';');
                        foreach (var item in itens)
                            try
                            {
                                string caminho = Environment.ExpandEnvironmentVariables(item.Trim().Trim('"'));
                                // Entries of three characters or fewer, such as "C:\", are
                                // dropped, along with non-rooted values such as plain words or
                                // numbers.
                                if (caminho.Length > 3 && System.IO.Path.IsPathRooted(caminho)) r.Add(caminho);
                            }
                            catch { }
                    }
                }
                catch { }
            return r.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        // Varre e decide o que é sobra de verdade.
        //  - pastasEmUso: onde há processo rodando; null = pega os processos de agora.
        //  - removidos: programas que acabaram de ser desinstalados; os nomes deles ligam as
        //    pastas que ficaram para trás.
        public static List<Sobra> Listar(IEnumerable<string> pastasEmUso = null, IEnumerable<ProgramaInstalado> removidos = null)
        {
            // Steps run in order: classify uninstall entries, collect owners from the live ones,
            // then scan the roots. The result is sorted by confidence, then by size.
            var lista = new List<Sobra>();
            var progs = Desinstalador.Listar();

            // 1) entradas fantasmas; o nome de quem saiu fica guardado para reconhecer as pastas dele
            var vivos = new List<ProgramaInstalado>();
            // Each pair is a normalized name plus the display name to show. A folder whose
            // normalized name matches a key here is tied to that departed program.
            var saidos = new List<Tuple<string, string>>();   // nome normalizado -> nome do programa
            foreach (var p in progs)
            {
                string motivo, conf;
                motivo = MotivoFantasma(p, out conf);
                if (motivo == null) { vivos.Add(p); continue; }
                // A ghost contributes its name, its version-stripped name and its publisher. Any
                // form shorter than four characters after Norm is discarded, which keeps the
                // substring matching below from firing on tiny fragments.
                foreach (var nome in new[] { p.Nome, SemVersao(p.Nome), p.Editor })
                {
                    var n = Norm(nome);
                    if (n.Length >= 4) saidos.Add(Tuple.Create(n, p.Nome));
                }
                // For entries, Caminho holds the registry key path rather than a folder, and Bytes
                // stays 0. PedeAdmin is set for machine-wide keys when the process is not running
                // elevated.
                lista.Add(new Sobra
                {
                    Tipo = "entrada", Caminho = p.Chave, Nome = p.Nome, Bytes = 0,
                    Confianca = conf, Motivo = motivo,
                    Descricao = "O Windows lista este programa, mas ele já não está mais no PC.",
                    PedeAdmin = p.Chave.StartsWith("HKLM", StringComparison.OrdinalIgnoreCase) && !Sistema.EhAdmin()
                });
            }
            // Programs the caller just removed add their name and version-stripped name, but not
            // their publisher, unlike ghost entries.
            if (removidos != null)
                foreach (var p in removidos)
                    foreach (var nome in new[] { p.Nome, SemVersao(p.Nome) })
                    {
                        var n = Norm(nome);
                        if (n.Length >= 4) saidos.Add(Tuple.Create(n, p.Nome));
                    }

            // 2) donos válidos: pastas e nomes (programa e editora, Norm = só minúsculas e
            // dígitos) de tudo que CONTINUA instalado
            var donos = new List<string>();
            var nomes = new List<string>();
            foreach (var p in vivos)
            {
                // Live programs contribute four name forms, including the publisher with any
                // version stripped. They later protect any folder whose normalized name matches or
                // overlaps one of them.
                foreach (var nome in new[] { p.Nome, SemVersao(p.Nome), p.Editor, SemVersao(p.Editor) })
                { var n = Norm(nome); if (n.Length >= 4) nomes.Add(n); }
                // The owner folders are the install location, the uninstaller's directory and the
                // icon's directory. A failure here, such as an invalid path, loses only that
                // program's folders; its names are already recorded.
                try
                {
                    if (p.Local.Length > 0) donos.Add(p.Local);
                    string exe, resto; Desinstalador.Separar(p, out exe, out resto);
                    string d = Path.IsPathRooted(exe ?? "") ? Path.GetDirectoryName(exe) : null;
                    if (!string.IsNullOrEmpty(d)) donos.Add(d);
                    string ic = Desinstalador.CaminhoDoIcone(p);
                    if (ic != null) { string di = Path.GetDirectoryName(ic); if (!string.IsNullOrEmpty(di)) donos.Add(di); }
                }
                catch { }
            }
            nomes = nomes.Distinct().ToList();
            donos.AddRange(CaminhosAtivos());
            // A caller-supplied list replaces the live process scan entirely. Testar uses this to
            // pretend a process runs in one specific folder.
            var usoAgora = (pastasEmUso ?? PastasEmUso()).ToList();

            // 3) raízes varridas; o bool diz se o motivo mostra há quantos dias a pasta está parada
            var raizes = new List<Tuple<string, bool>>();
            // Skips folders that are empty or missing and adds each path only once, since two
            // special folders can resolve to the same path. The bool only changes the wording of
            // the reason text.
            Action<Environment.SpecialFolder, bool> addRaiz = (sf, pesada) =>
            {
                var p = Environment.GetFolderPath(sf);
                if (!string.IsNullOrEmpty(p) && Directory.Exists(p) && !raizes.Any(x => string.Equals(x.Item1, p, StringComparison.OrdinalIgnoreCase)))
                    raizes.Add(Tuple.Create(p, pesada));
            };
            addRaiz(Environment.SpecialFolder.ProgramFiles, true);
            addRaiz(Environment.SpecialFolder.ProgramFilesX86, true);
            addRaiz(Environment.SpecialFolder.CommonApplicationData, true);
            addRaiz(Environment.SpecialFolder.LocalApplicationData, false);
            addRaiz(Environment.SpecialFolder.ApplicationData, false);
            var winDir = Environment.GetFolderPath(Environment.SpecialFolder.Windows);

            foreach (var raiz in raizes)
            {
                string[] subs;
                // A root that cannot be listed is skipped as a whole; the other roots are still
                // scanned.
                try { subs = Directory.GetDirectories(raiz.Item1); } catch { continue; }
                foreach (var dir in subs)
                {
                    try
                    {
                        string nome = Path.GetFileName(dir);
                        if (EhExcluida(nome)) continue;
                        // A candidate that is itself a junction or symbolic link is never listed.
                        if ((File.GetAttributes(dir) & FileAttributes.ReparsePoint) != 0) continue;
                        if (Dentro(dir, winDir)) continue;
                        // After this point the folder is skipped, in order, when a live owner
                        // folder lies inside it, when its normalized name matches a live name, or
                        // when a process folder lies inside it. Names of four or more characters
                        // also match when either contains the other: "Foo Tools" ("footools") is
                        // claimed by a live "Foo Tools Pro" ("footoolspro"). A three-letter name
                        // like "foo" must match exactly.
                        string nomeNorm = Norm(nome);
                        if (nomeNorm.Length < 2) continue;
                        // há programa VIVO dentro: é dele, nunca toca
                        if (donos.Any(c => Dentro(c, dir))) continue;
                        // nome bate com programa vivo ("Git SCM" vs programa Git): é dele
                        if (nomes.Any(n => n == nomeNorm || (nomeNorm.Length >= 4 && (n.Contains(nomeNorm) || nomeNorm.Contains(n))))) continue;
                        // processo rodando AGORA dentro da pasta: em uso, não toca
                        if (usoAgora.Any(u => Dentro(u, dir))) continue;

                        // The tree is walked only after all the cheap name and path checks pass,
                        // because walking is the costly step.
                        var r = new Resumo();
                        Andar(dir, r, 0);
                        // 50L * 1024 = 51200 bytes; smaller folders are never listed.
                        if (r.Bytes < 50L * 1024) continue;   // migalha

                        // With no file date read, the folder is treated as 9999 days old.
                        double dias = r.Ultima == DateTime.MinValue ? 9999 : (DateTime.Now - r.Ultima).TotalDays;
                        // Uses the same equal-or-contains rule as the live-name check, and the
                        // first departed program that matches wins. For example,
                        // "ZzTesteFantasma140307 Pro Dados" normalizes to a string containing
                        // "zztestefantasma140307pro".
                        var ligado = saidos.FirstOrDefault(f => f.Item1 == nomeNorm || (nomeNorm.Length >= 4 && (f.Item1.Contains(nomeNorm) || nomeNorm.Contains(f.Item1))));
                        // Unlinked folders touched within 30 days are dropped; linked ones are
                        // kept regardless of age.
                        if (ligado == null && dias < 30) continue;   // mexida há menos de 30 dias: pode ser de programa instalado que não declara

                        string conf, motivo;
                        // Confidence ladder: linked to a departed program gives alta, otherwise
                        // any binary gives media, otherwise baixa. An unlinked folder can
                        // therefore never reach alta.
                        if (ligado != null) { conf = "alta"; motivo = "Resto do programa \"" + ligado.Item2 + "\", que o Windows já nem lista mais."; }
                        else if (r.TemBinario) { conf = "media"; motivo = "Pasta com programa dentro, mas o Windows não lista nenhum programa dono dela" + (raiz.Item2 ? " (parada há " + (int)dias + " dias)" : "") + ". Pode ser resto de algo que saiu do PC, ou um programa que você usa e que não consta na lista."; }
                        else { conf = "baixa"; motivo = "Pasta só com dados (configuração, cache ou save). Nunca é lixo comprovado: confira antes de mandar para a quarentena."; }

                        lista.Add(new Sobra
                        {
                            Tipo = "pasta", Caminho = dir, Nome = nome, Bytes = r.Bytes,
                            Confianca = conf, Motivo = motivo, Descricao = Explicar(nome, dir),
                            Programa = ligado != null ? ligado.Item2 : null
                        });
                    }
                    catch { }
                }
            }

            // Sorts alta, then media, then everything else, and within each group largest first.
            return lista.OrderBy(s => s.Confianca == "alta" ? 0 : (s.Confianca == "media" ? 1 : 2)).ThenByDescending(s => s.Bytes).ToList();
        }

        // -------- relatório em texto (aba Sobras e teste) ----------

        public static string Texto(List<Sobra> lista)
        {
            // One line per item. Confidence is left-aligned in 5 columns, type in 7, and the size
            // from Maquina.Bytes is right-aligned in 10, followed by path and reason.
            var sb = new StringBuilder();
            foreach (var s in lista)
                sb.AppendLine(string.Format("[{0,-5}] {1,-7} {2,10}  {3}  ->  {4}{5}",
                    s.Confianca, s.Tipo, Maquina.Bytes(s.Bytes), s.Caminho, s.Motivo,
                    s.PedeAdmin ? "  (pede administrador)" : ""));
            return sb.ToString();
        }

        // -------- teste isolado ----------
        // Cria entradas e pastas de teste do usuário atual, roda o rastreador de verdade e
        // confere caso a caso. Com real, também lê o PC inteiro (só leitura). Grava o relatório
        // e devolve 0 se tudo passou, 1 se algo falhou.
        public static int Testar(string relatorio, bool real)
        {
            var sb = new StringBuilder();
            int falhas = 0;
            // Records each check as an ok or FALHA line and counts failures; the count decides the
            // return value.
            Action<bool, string> confere = (passou, t) => { sb.AppendLine((passou ? "ok     " : "FALHA  ") + t); if (!passou) falhas++; };

            string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string progData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            // The suffix is the run's time of day, e.g. 140307 for a start at 14:03:07, so
            // leftovers from an earlier run do not collide with this run's names.
            string dataHora = DateTime.Now.ToString("HHmmss");   // nome único: rodada antiga não atrapalha
            // Entries go under the current user's hive, so creating them needs no elevation.
            string baseCh = @"HKCU\Software\Microsoft\Windows\CurrentVersion\Uninstall\";
            string chFantasma = "MagoTesteSobrasFantasma" + dataHora;      // desinstalador aponta pro nada
            string chVivo = "MagoTesteSobrasVivo" + dataHora;              // pasta existe: programa vivo
            string chDisco = "MagoTesteSobrasDisco" + dataHora;            // diz ser de um disco que não está aqui
            string pastaViva = Path.Combine(localAppData, "MagoTesteSobrasPastaViva" + dataHora);
            string pastaOrfaExe = Path.Combine(localAppData, "ZzTesteOrfaExe" + dataHora);
            string pastaOrfaDados = Path.Combine(localAppData, "ZzTesteOrfaDados" + dataHora);
            string pastaOrfaUso = Path.Combine(localAppData, "ZzTesteOrfaUso" + dataHora);
            string pastaOrfaAlta = Path.Combine(progData, "ZzTesteOrfaAlta" + dataHora);
            string pastaDeEntrada = Path.Combine(localAppData, "ZzTesteFantasma" + dataHora + " Pro Dados");
            string pastaRecente = Path.Combine(localAppData, "ZzTesteRecente" + dataHora);
            // pasta que pertence a um programa por uma variável de ambiente (tipo ANDROID_HOME)
            string pastaComVariavel = Path.Combine(localAppData, "ZzTesteComVariavel" + dataHora);
            string nomeVariavel = "MAGO_TESTE_SOBRAS_" + dataHora;
            // pasta de instalação da entrada fantasma: nunca é criada
            string pastaDesinst = Path.Combine(localAppData, "ZzTesteFantasmaGone" + dataHora);
            string letra = null;
            // The first free letter from Z down to Q becomes the absent drive. If all ten are
            // taken, letra stays null and that case is skipped.
            var usadas = DriveInfo.GetDrives().Select(d => d.Name.Substring(0, 1).ToUpperInvariant()).ToList();
            foreach (char c in "ZYXWVUTSRQ") if (!usadas.Contains(c.ToString())) { letra = c.ToString(); break; }

            var criadasPastas = new List<string>();
            var criadasChaves = new List<string>();
            // Writes DisplayName, UninstallString and an optional InstallLocation, and records the
            // key so the finally block can delete it.
            Action<string, string, string, string> criaEntrada = (nome, display, desinst, loc) =>
            {
                using (var k = Reg.Abrir(baseCh + nome, true, true))
                {
                    k.SetValue("DisplayName", display);
                    k.SetValue("UninstallString", desinst);
                    if (loc != null) k.SetValue("InstallLocation", loc);
                }
                criadasChaves.Add(baseCh + nome);
            };
            // Writes a zero-filled file of kb KB and backdates it diasAtras days. At 100 KB it
            // clears the 51200-byte floor, so only age, ownership or links decide each case.
            Action<string, string, int, int> criaPasta = (dir, arquivo, kb, diasAtras) =>
            {
                Directory.CreateDirectory(dir); criadasPastas.Add(dir);
                string arq = Path.Combine(dir, arquivo);
                File.WriteAllBytes(arq, new byte[kb * 1024]);
                File.SetLastWriteTime(arq, DateTime.Now.AddDays(-diasAtras));
            };
            try
            {
                // The uninstaller path is on a ready drive but its folder is never created, so
                // MotivoFantasma reports it gone with alta. The display name normalizes to the
                // start of pastaDeEntrada's normalized name, which links that folder to this
                // entry.
                criaEntrada(chFantasma, "ZzTesteFantasma" + dataHora + " Pro", "\"" + Path.Combine(localAppData, "ZzNaoExiste" + dataHora, "unins.exe") + "\"", pastaDesinst);
                criaPasta(pastaViva, "app.exe", 100, 5);
                File.WriteAllBytes(Path.Combine(pastaViva, "unins.exe"), new byte[1024]);
                // InstallLocation points at an existing folder holding the uninstaller, so the
                // entry stays live and pastaViva becomes an owner folder.
                criaEntrada(chVivo, chVivo, "\"" + Path.Combine(pastaViva, "unins.exe") + "\"", pastaViva);
                if (letra != null) criaEntrada(chDisco, chDisco, "\"" + letra + ":\\x\\unins.exe\"", letra + @":\" + chDisco);
                criaPasta(pastaDeEntrada, "dados.bin", 100, 90);                  // só dados, sem desinstalador
                criaPasta(pastaRecente, "novo.exe", 100, 3);                      // binário mas parada há 3 dias: não toca
                criaPasta(pastaComVariavel, "velho.exe", 100, 90);                // pasta de programa parado há 90 dias...
                // The "bin" subfolder is never created. CaminhosAtivos keeps the path because it
                // is rooted, and Dentro finds it inside pastaComVariavel, so the folder counts as
                // owned.
                Environment.SetEnvironmentVariable(nomeVariavel, Path.Combine(pastaComVariavel, "bin"));   // ...mas dona por variável de ambiente
                criaPasta(pastaOrfaExe, "velho.exe", 100, 90);                    // pasta de programa que sumiu do registro
                criaPasta(pastaOrfaDados, "dados.json", 100, 90);                 // só dados
                criaPasta(pastaOrfaUso, "ocupado.exe", 100, 90);                  // velha E órfã, mas com processo rodando dentro
                bool criouAlta = true;
                // Creating a folder in ProgramData can fail without elevation; that case is then
                // reported as skipped.
                try { criaPasta(pastaOrfaAlta, "velho.exe", 100, 90); } catch { criouAlta = false; }   // ProgramData

                // listar UMA vez: com as pastas criadas e o processo simulado, o resto é leitura
                var lista = Listar(new[] { pastaOrfaUso });
                sb.AppendLine("--- lista do teste ---");
                sb.Append(Texto(lista.Where(s => s.Caminho.IndexOf("MagoTesteSobras", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    s.Caminho.IndexOf("ZzTeste", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    s.Nome.IndexOf("ZzTeste", StringComparison.OrdinalIgnoreCase) >= 0).ToList()));

                // Returns the first item whose Caminho contains the fragment. Entries carry their
                // registry key path, so key names find them too.
                Func<string, Sobra> ache = parte => lista.FirstOrDefault(s => s.Caminho.IndexOf(parte, StringComparison.OrdinalIgnoreCase) >= 0);
                var fant = ache(chFantasma);
                confere(fant != null && fant.Tipo == "entrada" && fant.Confianca == "alta" && fant.Marcada, "entrada fantasma (desinstalador e pasta sumiram) aparece com confiança alta");
                confere(ache(chVivo) == null, "programa vivo (pasta existe) NÃO aparece como fantasma");
                if (letra != null) confere(ache(chDisco) == null, "entrada em disco que não está aqui (" + letra + ":) NÃO é chamada de fantasma");
                confere(ache("MagoTesteSobrasPastaViva") == null, "pasta que pertence a programa vivo NÃO entra na lista de pastas sem dono");
                var orfa = ache("ZzTesteOrfaExe");
                confere(orfa != null && orfa.Tipo == "pasta" && orfa.Confianca == "media", "pasta sem dono com .exe em AppData aparece, confiança média (nunca pré-marcada)");
                confere(orfa != null && !orfa.Marcada, "confiança média não vem marcada");
                var deEntrada = ache("ZzTesteFantasma" + dataHora + " Pro Dados");
                confere(deEntrada != null && deEntrada.Tipo == "pasta" && deEntrada.Confianca == "alta" && !deEntrada.Marcada,
                    "pasta ligada a programa que já saiu: confiança alta, mas pasta continua NUNCA marcada");
                confere(ache("ZzTesteRecente") == null, "pasta mexida há 3 dias NÃO entra (está em uso)");
                confere(ache("ZzTesteComVariavel") == null, "pasta que uma variável de ambiente aponta (tipo ANDROID_HOME) tem dono e NÃO entra");
                var soDados = ache("ZzTesteOrfaDados");
                confere(soDados != null && soDados.Confianca == "baixa", "pasta só com dados aparece com confiança baixa");
                confere(ache("ZzTesteOrfaUso") == null, "pasta com processo rodando dentro NUNCA entra");
                // pasta velha com .exe em ProgramData, sem ligação a programa que saiu: teto é média
                if (criouAlta)
                {
                    var porRegra = ache("ZzTesteOrfaAlta");
                    confere(porRegra != null && porRegra.Confianca == "media" && !porRegra.Marcada,
                        "pasta velha com .exe em ProgramData mas SEM ligação com programa que saiu: teto é média (nunca alta, nunca marcada)");
                }
                else sb.AppendLine("pulado  ProgramData sem permissão de criar pasta (ok em conta comum)");
                // Checks that no listed folder is a drive root or lies under the Windows folder.
                confere(lista.All(s => s.Tipo != "pasta" || (s.Caminho.Length > 3 &&
                    !s.Caminho.StartsWith(Environment.GetFolderPath(Environment.SpecialFolder.Windows), StringComparison.OrdinalIgnoreCase))),
                    "nenhuma pasta é raiz de disco nem fica dentro do Windows");
                // Entries are exempt because their Caminho is a registry path, not a folder name.
                confere(lista.All(s => !EhExcluida(Path.GetFileName(s.Caminho.TrimEnd('\\'))) || s.Tipo == "entrada"), "nenhuma pasta da lista de nunca-mexer (Microsoft, Windows*, drivers, navegadores...)");
                confere(EhExcluida("Microsoft") && EhExcluida("Windows Defender") && EhExcluida("NVIDIA Corporation") && EhExcluida("BraveSoftware") && EhExcluida("CydaZo") && EhExcluida("Packages"), "lista de proteção cobre Microsoft, Windows*, NVIDIA*, Brave, Mago, Packages");
                confere(!EhExcluida("Activision") && !EhExcluida("Call of Duty"), "jogos e editoras não estão protegidos por engano (senão o caso do senhor nunca apareceria)");
                // Confirms that Listar deleted none of the folders or keys the test created.
                confere(criadasPastas.All(Directory.Exists) && criadasChaves.All(Reg.ChaveExiste), "SÓ LEITURA: depois de listar, todas as pastas e chaves continuam lá");

                // The real scan is read-only. It compares two consecutive scans by count and
                // rechecks existence, process use and the size floor for every item.
                if (real)
                {
                    sb.AppendLine("--- PC de verdade (só leitura) ---");
                    var t0 = DateTime.Now;
                    var reais = Listar(null);
                    sb.AppendLine("levou " + (int)(DateTime.Now - t0).TotalSeconds + " s, " + reais.Count + " itens");
                    sb.Append(Texto(reais));
                    // estabilidade: duas leituras seguidas precisam dar a mesma quantidade
                    var outra = Listar(null);
                    confere(outra.Count == reais.Count, "duas leituras seguidas dão a mesma quantidade (" + reais.Count + ")");
                    // e nada que a lista mostra pode ter sumido do disco
                    confere(reais.All(s => s.Tipo == "entrada" ? Reg.ChaveExiste(s.Caminho) : Directory.Exists(s.Caminho)), "tudo que a lista mostra existe de fato");
                    var emUso = PastasEmUso();
                    confere(reais.All(s => s.Tipo == "entrada" || !emUso.Any(u => Dentro(u, s.Caminho))), "nenhuma pasta da lista tem processo rodando dentro");
                    confere(reais.All(s => s.Tipo == "entrada" || s.Bytes >= 50L * 1024), "nenhuma migalha menor que 50 KB");
                }
            }
            catch (Exception ex) { confere(false, "exceção no teste: " + ex); }
            finally
            {
                // Setting the process variable to null removes it.
                Environment.SetEnvironmentVariable(nomeVariavel, null);   // nunca sobra variável de teste
                // Only folders whose name contains "Teste" are deleted, even from the recorded
                // list.
                foreach (var d in criadasPastas)
                    try { if (Directory.Exists(d) && Path.GetFileName(d).IndexOf("Teste", StringComparison.OrdinalIgnoreCase) >= 0) Directory.Delete(d, true); } catch { }
                foreach (var c in criadasChaves)
                    try
                    {
                        // só remove o que o próprio teste criou
                        if (c.IndexOf("MagoTesteSobras", StringComparison.OrdinalIgnoreCase) < 0) continue;
                        string sub;
                        // Reg.Raiz yields the parent key and the subkey name. DeleteSubKeyTree
                        // with false does not throw if the key is already gone.
                        using (var pai = Reg.Raiz(c, out sub)) pai.DeleteSubKeyTree(sub, false);
                    }
                    catch { }
                // The cleanup result is itself a check, so leftovers from the test count as a
                // failure.
                confere(criadasPastas.All(d => !Directory.Exists(d)) && criadasChaves.All(c => !Reg.ChaveExiste(c)), "limpeza: o teste não deixou nada para trás");
            }

            sb.AppendLine();
            sb.AppendLine(falhas == 0 ? "TUDO CERTO" : falhas + " FALHA(S)");
            // The report is written as UTF-8 with a byte-order mark. The return is 0 when no check
            // failed and 1 otherwise.
            File.WriteAllText(relatorio, sb.ToString(), new UTF8Encoding(true));
            return falhas == 0 ? 0 : 1;
        }
    }
}
