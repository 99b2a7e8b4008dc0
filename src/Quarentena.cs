/*
 * Moves leftover folders and leftover uninstall registry entries into a dated quarantine folder
 * under local application data. It can also bring them back, or purge them once Dias days have
 * passed. Mover first rechecks the requested item against a fresh Sobras.Listar reading. It then
 * creates an id folder and writes manifesto.txt, and either relocates the folder into conteudo
 * through Levar or exports the key to chave.reg before deleting it. Itens and LerManifesto rebuild
 * the list from those manifests, which Restaurar and LimparVencidas rely on. PastaDeTeste and
 * ForcarCopia are shared static switches that Testar and TestarCelular set and clear again in
 * their finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace CydaZo
{
    // Sobras entram na Quarentena por 7 dias e só aí somem de vez.
    // O Mago guarda o que move (pasta e entrada) e nunca apaga de primeira.
    public static class Quarentena
    {
        /// <summary>
        /// Retention in days. LimparVencidas deletes an item once at least this many days have
        /// elapsed since its Data, and the log and result messages repeat the number.
        /// </summary>
        public const int Dias = 7;

        /// <summary>
        /// Teste: aponta para uma pasta temporária para não mexer na
        /// Quarentena real do senhor.
        /// </summary>
        public static string PastaDeTeste;

        /// <summary>
        /// When true, Levar skips the same-root Directory.Move branch and always takes the copy,
        /// verify, delete path. Only Testar sets it, so that a single disk can exercise the
        /// cross-disk route.
        /// </summary>
        internal static bool ForcarCopia;

        /// <summary>
        /// Accepts exactly the shape NovoId produces: eight digits, six digits and two digits
        /// joined by dashes. Because the pattern is anchored at both ends, names carrying
        /// separators or '..' never pass, and Restaurar and LimparVencidas check ids with this
        /// pattern before using them as folder names.
        /// </summary>
        static readonly Regex PadraoId = new Regex(@"^\d{8}-\d{6}-\d{2}$");

        /// <summary>
        /// Resolves the root on every call, so setting PastaDeTeste redirects Itens, NovoId, Mover,
        /// Restaurar and LimparVencidas at once.
        /// </summary>
        public static string Raiz()
        {
            // Any non-empty test folder takes precedence over the real location.
            if (!string.IsNullOrEmpty(PastaDeTeste)) return PastaDeTeste;
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "CydaZo", "Quarentena");
        }

        /// <summary>
        /// Compares only the path roots, such as drive letters, ignoring case. Paths with equal
        /// roots take the Directory.Move branch in Levar.
        /// </summary>
        static bool MesmoDisco(string a, string b)
            => string.Equals(Path.GetPathRoot(a), Path.GetPathRoot(b), StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Writes one key=value pair per line. LerManifesto splits each line at the first '=', so a
        /// value may contain '=' but no line break; that is why nome and motivo have CR and LF
        /// replaced by spaces.
        /// </summary>
        static void GravarManifesto(string pastaItem, ItemQuarentena i)
        {
            var sb = new StringBuilder();
            sb.AppendLine("id=" + i.Id);
            sb.AppendLine("tipo=" + i.Tipo);
            sb.AppendLine("origem=" + i.Origem);
            sb.AppendLine("nome=" + (i.Nome ?? "").Replace("\r", " ").Replace("\n", " "));
            sb.AppendLine("bytes=" + i.Bytes);
            // Fixed invariant pattern with no time zone. LerManifesto parses it back with the
            // identical pattern, so any other format makes the item disappear from Itens.
            sb.AppendLine("data=" + i.Data.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture));
            sb.AppendLine("confianca=" + i.Confianca);
            sb.AppendLine("motivo=" + (i.Motivo ?? "").Replace("\r", " ").Replace("\n", " "));
            // UTF-8 with a byte order mark. File.ReadAllLines with Encoding.UTF8 strips the mark,
            // so the first line still splits into a clean key.
            File.WriteAllText(Path.Combine(pastaItem, "manifesto.txt"), sb.ToString(),
                new UTF8Encoding(true));
        }

        /// <summary>
        /// Returns null for anything it cannot fully interpret: a missing file, a missing tipo,
        /// origem or data key, an unparsable date, or any exception. The folder is then simply left
        /// out of listings, and Restaurar reports it as gone.
        /// </summary>
        static ItemQuarentena LerManifesto(string pastaItem)
        {
            try
            {
                string m = Path.Combine(pastaItem, "manifesto.txt");
                if (!File.Exists(m)) return null;
                var d = new Dictionary<string, string>();
                foreach (string l in File.ReadAllLines(m, Encoding.UTF8))
                {
                    // A line with no '=', or with '=' as its first character, is ignored. A
                    // repeated key keeps the value from its last line.
                    int i = l.IndexOf('=');
                    if (i > 0) d[l.Substring(0, i)] = l.Substring(i + 1);
                }
                // The id comes from the folder name, not from the id= line. TrimEnd drops a
                // trailing backslash so that GetFileName does not return an empty string.
                string id = Path.GetFileName(pastaItem.TrimEnd('\\'));
                string tipo, origem, data;
                if (!d.TryGetValue("tipo", out tipo) || !d.TryGetValue("origem", out origem)
                    || !d.TryGetValue("data", out data)) return null;
                DateTime dt;
                if (!DateTime.TryParseExact(data, "yyyy-MM-ddTHH:mm:ss",
                        CultureInfo.InvariantCulture, DateTimeStyles.None, out dt)) return null;
                // Only tipo, origem and data are mandatory. The optional text fields default to
                // empty strings, so callers can concatenate them without null checks.
                var item = new ItemQuarentena { Id = id, Tipo = tipo, Origem = origem, Data = dt,
                    Pasta = pastaItem };
                string v;
                item.Nome = d.TryGetValue("nome", out v) ? v : "";
                item.Confianca = d.TryGetValue("confianca", out v) ? v : "";
                item.Motivo = d.TryGetValue("motivo", out v) ? v : "";
                long bytes;
                // A missing or non-numeric bytes value becomes 0 instead of rejecting the whole
                // item.
                item.Bytes = d.TryGetValue("bytes", out v) && long.TryParse(v, out bytes) ? bytes : 0L;
                return item;
            }
            catch { return null; }
        }

        /// <summary>
        /// Lists only direct subfolders whose name matches PadraoId and whose manifest parses,
        /// newest Data first. A root that does not exist yet gives an empty list rather than an
        /// error.
        /// </summary>
        public static List<ItemQuarentena> Itens()
        {
            var lista = new List<ItemQuarentena>();
            string raiz = Raiz();
            if (!Directory.Exists(raiz)) return lista;
            foreach (string d in Directory.GetDirectories(raiz))
            {
                // Folders with other names, such as a stray folder created by hand, are skipped
                // without their manifest ever being read.
                if (!PadraoId.IsMatch(Path.GetFileName(d))) continue;
                var i = LerManifesto(d);
                if (i != null) lista.Add(i);
            }
            return lista.OrderByDescending(x => x.Data).ToList();
        }

        /// <summary>
        /// Builds the id from local time to the second plus a two-digit counter, taking the first
        /// of 00 to 99 whose folder does not exist yet. Two quarantines in the same second get -00
        /// and then -01, but only because Mover creates the folder right after calling this. A
        /// hundred in one second throws IOException.
        /// </summary>
        static string NovoId()
        {
            string raiz = Raiz();
            string baseId = DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
            for (int n = 0; n < 100; n++)
            {
                string id = baseId + "-" + n.ToString("00");
                if (!Directory.Exists(Path.Combine(raiz, id))) return id;
            }
            throw new IOException("sem id livre na quarentena");
        }

        // Atalho de pasta (junção) dentro da pasta-alvo: copiar seguiria o
        // alvo e, ao apagar a origem depois, apagaria também o que é do alvo.
        // Aí a viagem é recusada antes de copiar nada (a troca dentro do
        // disco, que não copia, continua podendo).
        static bool TemReparse(string dir)
        {
            // Returns true if the folder itself, any file directly in it, or any subfolder at any
            // depth carries the reparse-point attribute. A junction subfolder returns true from
            // its own attribute before its contents are listed, so the walk never follows it. Any
            // exception while reading also counts as true, which refuses unreadable trees.
            try
            {
                var di = new DirectoryInfo(dir);
                if ((di.Attributes & FileAttributes.ReparsePoint) != 0) return true;
                foreach (var f in di.GetFiles())
                    if ((f.Attributes & FileAttributes.ReparsePoint) != 0) return true;
                foreach (var s in di.GetDirectories())
                    if (TemReparse(s.FullName)) return true;
                return false;
            }
            catch { return true; }
        }

        /// <summary>
        /// Recursive copy that passes overwrite false. An existing file at the destination
        /// therefore throws IOException, which Levar turns into a message. Levar calls this only
        /// after TemReparse has cleared the tree.
        /// </summary>
        static void Copiar(string de, string para)
        {
            Directory.CreateDirectory(para);
            foreach (string f in Directory.GetFiles(de))
                File.Copy(f, Path.Combine(para, Path.GetFileName(f)), false);
            foreach (string s in Directory.GetDirectories(de))
                Copiar(s, Path.Combine(para, Path.GetFileName(s)));
        }

        /// <summary>
        /// Counts files at every depth but not directories, so empty subfolders do not affect
        /// Levar's comparison.
        /// </summary>
        static int Contar(string dir) => Directory.GetFiles(dir, "*", SearchOption.AllDirectories).Length;

        /// <summary>
        /// Moves a folder tree and returns null on success or a user-facing message on failure;
        /// callers treat any non-null value as failure. It is used in both directions: from the
        /// original path into conteudo when quarantining, and from conteudo back to the original
        /// path when restoring.
        /// </summary>
        static string Levar(string origem, string destino, Contexto c)
        {
            try
            {
                // Mesmo disco: o Move do Windows é instantâneo e nada é copiado.
                if (!ForcarCopia && MesmoDisco(origem, destino))
                {
                    // The destination must not exist yet. That holds because Mover's conteudo
                    // folder is always new and Restaurar has already refused an occupied original
                    // path.
                    Directory.Move(origem, destino);
                    return null;
                }
                // Disco diferente: não pode virar mover. Copia, confere e
                // só apaga a origem depois de conferir que está completo.
                if (TemReparse(origem))
                    return "a pasta tem atalhos de pasta dentro (junção) e não dá para copiar com "
                         + "segurança entre discos; nada foi mexido";
                // Reached only on a different root, or when ForcarCopia is set, and only after
                // TemReparse found no junction anywhere in the tree.
                Copiar(origem, destino);
                // Verification compares Ferramentas.Tamanho of both trees and their file counts.
                // On any mismatch the copy is removed and the origin is left untouched.
                if (Ferramentas.Tamanho(destino) != Ferramentas.Tamanho(origem)
                    || Contar(destino) != Contar(origem))
                {
                    try { Directory.Delete(destino, true); } catch { }
                    return "a cópia não bateu com o original; nada foi apagado";
                }
                // The origin is deleted only after verification has passed. If that deletion
                // partly fails, the verified copy is still complete, so the failure is only logged
                // and the call still reports success.
                try { Directory.Delete(origem, true); }
                catch (Exception ex)
                {
                    c.Log("    a cópia está completa, mas não consegui apagar tudo da origem: " + ex.Message);
                }
                return null;
            }
            catch (UnauthorizedAccessException)
            {
                // Access denied at any step of the move or copy ends here, as a hint to run with
                // administrator rights.
                return "sem permissão para mexer nessa pasta; abra o Mago como administrador";
            }
            catch (IOException ex)
            {
                // Covers locked or in-use files and a destination that already exists; the
                // system's own message is included in parentheses.
                return "algum arquivo está em uso ou travado (" + ex.Message + "); nada foi perdido";
            }
            catch (Exception ex)
            {
                // Any other exception is reported with its message instead of propagating to Mover
                // or Restaurar.
                return "não deu: " + ex.Message;
            }
        }

        /// <summary>
        /// The order of steps matters. The item is revalidated against a fresh listing, the
        /// refusals are applied, and simulation mode stops here; only then are the quarantine
        /// folder and manifest created, before the original is touched. Every moved item therefore
        /// has a manifest recording where it came from.
        /// </summary>
        public static ResultadoQ Mover(Sobra s, Contexto c,
            IEnumerable<ProgramaInstalado> removidos = null)
        {
            // A null item or an empty path is rejected before anything is logged.
            if (s == null || string.IsNullOrEmpty(s.Caminho)) return ResultadoQ.Falha("item inválido");
            c.Log("> Quarentena: " + s.Nome + " (" + s.Tipo + ")" + (c.Simulacao ? " (simulação)" : ""));

            // O que chegou marcado é refeito contra a leitura atual do PC:
            // só sai o que esta leitura confirma.
            var atual = Sobras.Listar(null, removidos);
            // Matches on the same Tipo and on the exact path string, ignoring case. Everything
            // below uses the fresh item, not the caller's, so a path written differently, for
            // example with '..', finds no match and is refused.
            var fresco = atual.FirstOrDefault(x => x.Tipo == s.Tipo
                && string.Equals(x.Caminho, s.Caminho, StringComparison.OrdinalIgnoreCase));
            if (fresco == null)
            {
                c.Log("  recusado: não está mais na lista de sobras (mudou desde a leitura)");
                return ResultadoQ.Falha("não está mais na lista de sobras (mudou desde a leitura); nada foi mexido");
            }
            // Names on the never-touch list are refused even if the listing returned them. The
            // check uses the last path segment after trimming a trailing backslash.
            if (fresco.Tipo == "pasta" && Sobras.EhExcluida(Path.GetFileName(fresco.Caminho.TrimEnd('\\'))))
                return ResultadoQ.Falha("pasta protegida");
            // This comes before the simulation check, so a simulated run also reports that
            // administrator rights are needed.
            if (fresco.Tipo == "entrada" && fresco.PedeAdmin)
            {
                c.Log("  recusado: precisa de administrador");
                return ResultadoQ.Falha("essa entrada fica no registro da máquina: abra o Mago como administrador");
            }

            // Simulation succeeds after all the refusals above, but before any folder, manifest or
            // registry change.
            if (c.Simulacao)
            {
                c.Log("  iria para a quarentena");
                return new ResultadoQ { Ok = true, Mensagem = "simulação: nada foi mexido" };
            }

            // Registry paths containing a double quote are refused, because the path is placed
            // between quotes on the reg.exe command line below.
            if (fresco.Tipo != "pasta" && fresco.Caminho.IndexOf('"') >= 0)
            {
                c.Log("  recusado: o nome da chave tem aspas");
                return ResultadoQ.Falha("o nome dessa entrada tem aspas e não dá para guardar uma cópia com segurança; nada foi mexido");
            }

            // The id folder and its manifest exist before anything is moved, so Itens can see the
            // item as soon as the move completes.
            string id = NovoId();
            string raiz = Raiz();
            string pasta = Path.Combine(raiz, id);
            Directory.CreateDirectory(pasta);
            // Data records the moment of quarantine in local time. It drives DiasRestantes and
            // LimparVencidas, not the age of the original files.
            var item = new ItemQuarentena { Id = id, Tipo = fresco.Tipo, Origem = fresco.Caminho,
                Nome = fresco.Nome, Bytes = fresco.Bytes, Data = DateTime.Now,
                Confianca = fresco.Confianca, Motivo = fresco.Motivo };
            GravarManifesto(pasta, item);

            if (fresco.Tipo == "pasta")
            {
                string destino = Path.Combine(pasta, "conteudo");
                // The folder content goes into a conteudo subfolder next to manifesto.txt, which
                // keeps the two apart and lets Restaurar test for conteudo on its own.
                string err = Levar(fresco.Caminho, destino, c);
                if (err != null)
                {
                    // The id folder is deleted only if conteudo was never created. If a copy had
                    // started, the folder and its manifest stay in place.
                    if (!Directory.Exists(Path.Combine(pasta, "conteudo")))
                    {
                        try { Directory.Delete(pasta, true); } catch { }
                    }
                    c.Log("  não foi: " + err);
                    return ResultadoQ.Falha(err);
                }
                c.Log("  foi para a quarentena (" + Maquina.Bytes(fresco.Bytes) + "), fica " + Dias + " dias");
                return new ResultadoQ { Ok = true, Id = id,
                    Mensagem = fresco.Nome + " foi para a quarentena por " + Dias + " dias" };
            }

            // Entrada: o registro fantasma não pesa nada e apagar tira a
            // linha da lista do Windows. Guarda uma cópia com reg export
            // antes: a restauração recria a chave de fora a fora (mesmo
            // DisplayName, mesmo UninstallString).
            string regArquivo = Path.Combine(pasta, "chave.reg");
            string saidaReg;
            // reg export writes the whole key to chave.reg, and /y overwrites without asking. The
            // exit code and the captured output decide what happens next.
            int rc = Sistema.Rodar("reg.exe", "export \"" + fresco.Caminho + "\" \"" + regArquivo + "\" /y", out saidaReg);
            // A non-zero exit code, a missing file, or a file under 20 bytes counts as a failed
            // export. The key is then not deleted, and the id folder is removed so no half-made
            // item remains.
            if (rc != 0 || !File.Exists(regArquivo) || new FileInfo(regArquivo).Length < 20)
            {
                try { Directory.Delete(pasta, true); } catch { }
                c.Log("  não consegui guardar a chave, então não apaguei: " + (saidaReg ?? "").Trim());
                return ResultadoQ.Falha("não consegui guardar uma cópia da entrada, então não apaguei nada");
            }
            try
            {
                string sub;
                // Reg.Raiz returns a key that is disposed after use and, through sub, the subkey
                // path. With false, DeleteSubKeyTree does not throw when the subkey is already
                // gone.
                using (RegistryKey r = Reg.Raiz(fresco.Caminho, out sub))
                    r.DeleteSubKeyTree(sub, false);
            }
            catch (Exception ex)
            {
                // If the delete fails, the saved export is discarded together with its folder,
                // because the key is still in place.
                c.Log("  não consegui apagar a chave: " + ex.Message);
                try { Directory.Delete(pasta, true); } catch { }
                return ResultadoQ.Falha("não consegui tirar a entrada do registro: " + ex.Message);
            }
            // The key is checked once more after deleting. If it still exists, failure is returned
            // while the export stays in the quarantine folder.
            if (Reg.ChaveExiste(fresco.Caminho))
            {
                c.Log("  a chave continua lá");
                return ResultadoQ.Falha("a entrada continua no registro");
            }
            c.Log("  entrada tirada da lista do Windows; cópia guardada por " + Dias + " dias");
            return new ResultadoQ { Ok = true, Id = id,
                Mensagem = fresco.Nome + " saiu da lista do Windows (cópia guardada por " + Dias + " dias)" };
        }

        /// <summary>
        /// The id must match PadraoId before it is combined into a path, so values such as
        /// '..\..\Windows' or an empty string are refused. A well-formed id whose folder has no
        /// readable manifest is reported as no longer in quarantine.
        /// </summary>
        public static ResultadoQ Restaurar(string id, Contexto c)
        {
            if (string.IsNullOrEmpty(id) || !PadraoId.IsMatch(id))
                return ResultadoQ.Falha("código de quarentena inválido");
            string pasta = Path.Combine(Raiz(), id);
            var item = LerManifesto(pasta);
            if (item == null) return ResultadoQ.Falha("esse item não está mais na quarentena");
            c.Log("> Restaurar: " + item.Nome + (c.Simulacao ? " (simulação)" : ""));

            if (item.Tipo == "pasta")
            {
                string origem = Path.Combine(pasta, "conteudo");
                if (!Directory.Exists(origem))
                    return ResultadoQ.Falha("o conteúdo não está mais na quarentena");
                // Refuses if anything, folder or file, now sits at the original path. Nothing is
                // overwritten, and the quarantined copy stays for a later attempt.
                if (Directory.Exists(item.Origem) || File.Exists(item.Origem))
                    return ResultadoQ.Falha("já existe algo em " + item.Origem
                        + "; não sobrescrevo. Tire ou renomeie e restaure de novo");
                // In simulation mode all the checks above still run; only the move is skipped.
                if (c.Simulacao) return new ResultadoQ { Ok = true, Mensagem = "simulação: nada foi mexido" };
                // Recreates the parent folder if it was removed in the meantime. A failure here is
                // ignored and surfaces from Levar instead.
                try { Directory.CreateDirectory(Path.GetDirectoryName(item.Origem)); } catch { }
                string err = Levar(origem, item.Origem, c);
                if (err != null) return ResultadoQ.Falha(err);
                // The id folder, with its manifest, is deleted only after a successful Levar. If
                // this delete fails, a folder without conteudo remains, and Restaurar later
                // reports its content as missing.
                try { Directory.Delete(pasta, true); } catch { }
                c.Log("  voltou para " + item.Origem);
                return new ResultadoQ { Ok = true, Id = id, Mensagem = item.Nome + " voltou para " + item.Origem };
            }

            string regArquivo = Path.Combine(pasta, "chave.reg");
            // Entries need the file saved by Mover. Without it there is nothing to import, so the
            // call stops before checking the registry.
            if (!File.Exists(regArquivo)) return ResultadoQ.Falha("a cópia do registro não está mais na quarentena");
            // Refuses to import over a key that exists again, so a reinstalled program's entry is
            // never replaced.
            if (Reg.ChaveExiste(item.Origem))
                return ResultadoQ.Falha("a entrada já existe no registro; não sobrescrevo");
            // HKLM paths need administrator rights. This is decided from the stored path prefix,
            // and checked before simulation.
            if (item.Origem.StartsWith("HKLM", StringComparison.OrdinalIgnoreCase) && !Sistema.EhAdmin())
                return ResultadoQ.Falha("essa entrada é do registro da máquina: abra o Mago como administrador");
            if (c.Simulacao) return new ResultadoQ { Ok = true, Mensagem = "simulação: nada foi mexido" };

            string saida;
            // reg import recreates the key from the saved file. Success requires both exit code 0
            // and the key actually existing afterwards.
            int rc = Sistema.Rodar("reg.exe", "import \"" + regArquivo + "\"", out saida);
            if (rc != 0 || !Reg.ChaveExiste(item.Origem))
                return ResultadoQ.Falha("não consegui restaurar a entrada: " + (saida ?? "").Trim());
            // Removing the id folder ends the quarantine for this item; a failure here is ignored.
            try { Directory.Delete(pasta, true); } catch { }
            c.Log("  entrada de volta no registro");
            return new ResultadoQ { Ok = true, Id = id, Mensagem = item.Nome + " voltou para a lista do Windows" };
        }

        /// <summary>
        /// Apaga da quarentena o que já passou dos 7 dias. Só mexe em pasta
        /// que seja filha direta da Quarentena e tenha manifesto com o
        /// padrão de id do Mago: nada estranho é encostado.
        /// </summary>
        public static int LimparVencidas(Contexto c)
        {
            // Counts only folders actually deleted. Simulated items and failed deletes are logged
            // but not counted.
            int n = 0;
            // Expiry uses the elapsed time since Data. With Dias at 7, an item 6.9 days old stays
            // and one 7.0 days old is deleted. Itens has already filtered by PadraoId, and the
            // name check is repeated here on each item's own folder.
            var vencidos = Itens().Where(i => (DateTime.Now - i.Data).TotalDays >= Dias
                && PadraoId.IsMatch(Path.GetFileName(i.Pasta))).ToList();
            // Normalizes the root so it ends with exactly one backslash. The prefix test below
            // then cannot accept a sibling folder whose name merely starts with the same text.
            string raiz = Path.GetFullPath(Raiz()).TrimEnd('\\') + "\\";
            foreach (var i in vencidos)
            {
                // Items whose full path is not under the root are skipped without being logged.
                if (!Path.GetFullPath(i.Pasta).StartsWith(raiz, StringComparison.OrdinalIgnoreCase)) continue;
                if (c.Simulacao)
                {
                    c.Log("  (simulação) apagaria a quarentena vencida de " + i.Nome);
                    continue;
                }
                try
                {
                    // Recursive delete of the id folder: manifest plus conteudo or chave.reg.
                    Directory.Delete(i.Pasta, true);
                    n++;
                    c.Log("  quarentena vencida apagada: " + i.Nome);
                }
                catch (Exception ex)
                {
                    c.Log("  não consegui apagar a quarentena de " + i.Nome + ": " + ex.Message);
                }
            }
            return n;
        }

        /// <summary>
        /// SHA-256 of a file as hyphen-separated hexadecimal. The tests use it only to compare
        /// content before and after a trip.
        /// </summary>
        static string Hash(string arquivo)
        {
            using (var sha = System.Security.Cryptography.SHA256.Create())
            using (var fs = File.OpenRead(arquivo))
                return BitConverter.ToString(sha.ComputeHash(fs));
        }

        // Teste da Quarentena, com prova de que viagem e restauração não
        // perdem nem um byte. Não mexe em nada real: a quarentena é desviada
        // para uma pasta temporária e as entradas de registro do teste levam
        // um sufixo da hora, só existem entre criar e apagar.
        internal static void ApagarDoTeste(string pasta)
        {
            // A reparse-point subfolder is removed alone with recursive false, so the delete never
            // walks into its target. Ordinary subfolders are emptied first by the recursive call,
            // and the folder itself is deleted last.
            foreach (string s in Directory.GetDirectories(pasta))
            {
                // Atalho de pasta (junção) dentro do teste: remove só o
                // atalho, nunca atravessa a pasta-alvo.
                if ((File.GetAttributes(s) & FileAttributes.ReparsePoint) != 0)
                {
                    Directory.Delete(s, false);
                }
                else
                {
                    ApagarDoTeste(s);
                }
            }
            Directory.Delete(pasta, true);
        }

        /// <summary>
        /// Runs twelve numbered scenarios against a temporary quarantine and throwaway folders
        /// under local application data. Each check is written to the report as ok or FALHA, and
        /// the method returns 0 when no check failed and 1 otherwise. Cleanup and the check that
        /// the real quarantine is unchanged run in finally, so they happen even after an exception.
        /// </summary>
        public static int Testar(string relatorio)
        {
            var sb = new StringBuilder();
            int falhas = 0;
            // Records one report line per check and counts failures; the final summary and the
            // return code both depend on falhas.
            Action<bool, string> ok = delegate(bool passou, string t)
            {
                sb.AppendLine((passou ? "ok     " : "FALHA  ") + t);
                if (!passou) falhas++;
            };
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // The HHmmss suffix makes every test name unique for the run and is what achar
            // searches for.
            string suf = DateTime.Now.ToString("HHmmss");
            string base_ = Path.Combine(Path.GetTempPath(), "MagoQuarentenaTeste" + suf);
            const string chaveUninstall = @"HKCU\Software\Microsoft\Windows\CurrentVersion\Uninstall\";
            // Every folder and key created is added to these lists, so finally can remove them
            // even if the test stops halfway.
            var pastasDoTeste = new List<string>();
            var chavesDoTeste = new List<string>();

            // Monta uma pasta fingida, com arquivos mexidos há `dias` dias.
            Func<string, int, string> Pasta = delegate(string nome, int dias)
            {
                // Creates name plus suffix with app.exe of 102400 patterned bytes and
                // sub\dados.txt. It then backdates every file's last-write time by dias days and
                // registers the folder for cleanup.
                string d = Path.Combine(local, nome + suf);
                Directory.CreateDirectory(Path.Combine(d, "sub"));
                File.WriteAllBytes(Path.Combine(d, "app.exe"),
                    Enumerable.Range(0, 102400).Select(x => (byte)(x % 251)).ToArray());
                File.WriteAllText(Path.Combine(d, "sub", "dados.txt"),
                    "conteudo do teste " + nome, new UTF8Encoding(false));
                foreach (string f in Directory.GetFiles(d, "*", SearchOption.AllDirectories))
                    File.SetLastWriteTime(f, DateTime.Now.AddDays(-dias));
                pastasDoTeste.Add(d);
                return d;
            };
            // SemHistorico keeps the test out of the history, and every log line of Mover and
            // Restaurar goes indented into the report.
            var silencio = new Contexto { SemHistorico = true, Saida = l => sb.AppendLine("       " + l) };

            // Returns the first listed leftover whose path contains the fragment, or null. Because
            // the fragment includes the suffix, only this run's folders match.
            Func<string, Sobra> achar = delegate(string parte)
            {
                return Sobras.Listar(null, null).FirstOrDefault(x => x.Caminho.IndexOf(parte, StringComparison.OrdinalIgnoreCase) >= 0);
            };

            Process simProc = null;
            string realRaiz = Path.Combine(local, "CydaZo", "Quarentena");
            // A sorted snapshot of every entry under the real quarantine root, joined with '|'. It
            // is taken before PastaDeTeste is set and compared at the end to show the test never
            // touched that root.
            Func<string> estadoReal = delegate()
            {
                if (!Directory.Exists(realRaiz)) return "(sem pasta)";
                return string.Join("|", Directory.GetFileSystemEntries(realRaiz, "*", SearchOption.AllDirectories).OrderBy(x => x));
            };
            string realAntes = estadoReal();

            try
            {
                // From here on, every quarantine operation uses the temporary folder.
                PastaDeTeste = base_;

                // 1) Pasta que parece sobra: vai para a quarentena.
                string origem = Pasta("ZzTesteQuarA", 90);
                // Hashes are taken before the move, so they can be compared after the move and
                // after the restore.
                string hashExe = Hash(Path.Combine(origem, "app.exe"));
                string hashDado = Hash(Path.Combine(origem, "sub", "dados.txt"));
                var s = achar("ZzTesteQuarA" + suf);
                ok(s != null, "pasta de teste aparece como sobra");
                var r = Mover(s, silencio);
                ok(r.Ok && !Directory.Exists(origem), "mover: a pasta saiu do lugar de origem");
                var itens = Itens();
                // Right after a move, DiasRestantes is expected to equal Dias exactly.
                ok(itens.Count == 1 && itens[0].Tipo == "pasta" && itens[0].Origem == origem && itens[0].DiasRestantes == Dias,
                    "mover: aparece na quarentena com " + Dias + " dias restantes");
                ok(Directory.Exists(Path.Combine(base_, r.Id, "conteudo"))
                    && Hash(Path.Combine(base_, r.Id, "conteudo", "app.exe")) == hashExe,
                    "mover: o conteúdo está inteiro na quarentena (hash igual)");

                // 2) Restaurar: volta ao lugar, byte a byte.
                var q = Restaurar(r.Id, silencio);
                // Both files, including the one in the subfolder, must come back with identical
                // hashes.
                ok(q.Ok && Directory.Exists(origem) && Hash(Path.Combine(origem, "app.exe")) == hashExe
                    && Hash(Path.Combine(origem, "sub", "dados.txt")) == hashDado,
                    "restaurar: voltou ao lugar, byte a byte (hash igual)");
                ok(Itens().Count == 0, "restaurar: saiu da quarentena");

                // 3) Entrada: fantasma de teste com UninstallString morto.
                string nomeChave = "MagoTesteQuarFant" + suf;
                string chave = chaveUninstall + nomeChave;
                // Writes a fake uninstall entry under HKCU whose UninstallString and
                // InstallLocation point to paths that do not exist.
                using (RegistryKey rk = Reg.Abrir(chave, true, true))
                {
                    rk.SetValue("DisplayName", "ZzTesteQuarFant" + suf);
                    rk.SetValue("UninstallString", "\"" + Path.Combine(local, "ZzNaoExisteQuar" + suf, "unins.exe") + "\"");
                    rk.SetValue("InstallLocation", Path.Combine(local, "ZzNaoExisteQuarPasta" + suf));
                }
                chavesDoTeste.Add(chave);
                var se = achar(nomeChave);
                ok(se != null && se.Tipo == "entrada", "entrada fantasma de teste aparece");
                var re = Mover(se, silencio);
                // re.Id may be null on failure, hence the placeholder name in the path check
                // below.
                ok(re.Ok && !Reg.ChaveExiste(chave), "registro: a chave saiu da lista do Windows");
                ok(File.Exists(Path.Combine(base_, re.Id ?? "x", "chave.reg")),
                    "registro: o .reg ficou guardado");
                var qe = Restaurar(re.Id, silencio);
                ok(qe.Ok && Reg.ChaveExiste(chave)
                    && (Reg.Ler(chave, "DisplayName") as string) == "ZzTesteQuarFant" + suf,
                    "registro: restaurar trouxe a chave de volta com o mesmo DisplayName");

                // 4) Proteção antes da ação: pasta do Windows não vai.
                string prot = Path.Combine(local, "MagoZzTesteQuarProt" + suf);
                Directory.CreateDirectory(prot);
                pastasDoTeste.Add(prot);
                File.WriteAllBytes(Path.Combine(prot, "velho.exe"), new byte[102400]);
                File.SetLastWriteTime(Path.Combine(prot, "velho.exe"), DateTime.Now.AddDays(-90));
                // A hand-built Sobra that never came from the listing, so the refusal must come
                // from Mover's own checks.
                var r1 = Mover(new Sobra { Tipo = "pasta", Caminho = prot, Nome = "protegida" }, silencio);
                ok(!r1.Ok && Directory.Exists(prot) && Sobras.EhExcluida(Path.GetFileName(prot)),
                    "recusa: pasta de nome protegido (lista de nunca-mexer) não vai");

                // 5) Mexida há 2 dias: não está na lista das sobras e não vai.
                string rec = Pasta("ZzTesteQuarRecente", 2);
                // The two-day-old folder is expected to be absent from the listing, so Mover
                // refuses to move it even when asked directly.
                var r2 = Mover(new Sobra { Tipo = "pasta", Caminho = rec, Nome = "recente" }, silencio);
                ok(!r2.Ok && Directory.Exists(rec),
                    "recusa: pasta que não está na lista (mexida há 2 dias) não vai, mesmo que alguém peça");

                // 6) Caminho com "..": não bate com a lista e não vai.
                string capado = Path.Combine(rec, "..", Path.GetFileName(rec));
                // The path points to the same folder through '..', but its string differs from the
                // listed one, so the revalidation in Mover does not match it.
                var rx = Mover(new Sobra { Tipo = "pasta", Caminho = capado, Nome = "com pontos" }, silencio);
                ok(!rx.Ok && Directory.Exists(rec), "recusa: caminho escrito com '..' não vai");
                // Three refusals: a traversal string, an empty id, and a well-formed id with no
                // folder behind it.
                ok(!Restaurar("..\\..\\Windows", silencio).Ok && !Restaurar("", silencio).Ok
                    && !Restaurar("20260101-000000-00", silencio).Ok,
                    "recusa: código de quarentena inválido ou inexistente");

                // 7) Programa rodando dentro: pasta nunca vai, na hora.
                string emUso = Pasta("ZzTesteQuarUso", 90);
                string cop = Path.Combine(emUso, "ocupado.exe");
                // Copies the system ping.exe into the folder and runs it with -t, so a running
                // process holds a file there. The 800 ms sleep gives it time to start before Mover
                // is called.
                File.Copy(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "ping.exe"), cop, true);
                simProc = Process.Start(new ProcessStartInfo(cop, "-t 127.0.0.1")
                    { UseShellExecute = false, CreateNoWindow = true });
                System.Threading.Thread.Sleep(800);
                var r3 = Mover(new Sobra { Tipo = "pasta", Caminho = emUso, Nome = "em uso" }, silencio);
                ok(!r3.Ok && Directory.Exists(emUso), "recusa: pasta com programa rodando dentro NUNCA vai");
                try { simProc.Kill(); simProc.WaitForExit(3000); } catch { }

                // 8) Simulação: não mexe em nada e não cria quarentena.
                string sim = Pasta("ZzTesteQuarSim", 90);
                // A Contexto with Simulacao set and output discarded. Success is expected, with no
                // folder moved and no quarantine item created.
                var r4 = Mover(achar("ZzTesteQuarSim" + suf), new Contexto { Simulacao = true, SemHistorico = true, Saida = l => { } });
                ok(r4.Ok && Directory.Exists(sim) && Itens().Count == 0, "simulação: não mexe em nada e não cria quarentena");

                // 9) Restaurar recusa sobrescrever: a origem foi recriada.
                string dest = Pasta("ZzTesteQuarB", 90);
                var rb = Mover(achar("ZzTesteQuarB" + suf), silencio);
                // Recreates the original path after the move, so the first restore must refuse and
                // keep conteudo.
                Directory.CreateDirectory(dest);
                ok(rb.Ok && !Restaurar(rb.Id, silencio).Ok
                    && Directory.Exists(Path.Combine(base_, rb.Id, "conteudo")),
                    "restaurar: se a origem já existe, recusa e a quarentena continua intacta");
                Directory.Delete(dest, true);
                // Once the blocking folder is deleted, the same id restores normally.
                ok(Restaurar(rb.Id, silencio).Ok && File.Exists(Path.Combine(dest, "app.exe")),
                    "restaurar: com a origem livre, volta");

                // 10) Disco diferente: o caminho da viagem por Mover não cabe;
                // o Mago copia, confere byte a byte e só então apaga a origem.
                ForcarCopia = true;
                // ForcarCopia is on from here to the junction check, so the moves below take the
                // copy path even on one disk.
                string copia = Pasta("ZzTesteQuarCopia", 90);
                string hashCopia = Hash(Path.Combine(copia, "app.exe"));
                var rcop = Mover(achar("ZzTesteQuarCopia" + suf), silencio);
                ok(rcop.Ok && !Directory.Exists(copia)
                    && Hash(Path.Combine(base_, rcop.Id, "conteudo", "app.exe")) == hashCopia,
                    "disco diferente: copiou, conferiu e só então apagou a origem (hash igual)");
                ok(Restaurar(rcop.Id, silencio).Ok && Hash(Path.Combine(copia, "app.exe")) == hashCopia,
                    "disco diferente: restaurar também confere (hash igual)");

                // Atalho de pasta dentro da pasta-alvo na viagem por cópia:
                // recusa antes de copiar nada (se não, a cópia seguiria o
                // alvo e apagaria o que é do alvo).
                string viaJun = Pasta("ZzTesteQuarJuncao", 90);
                // The junction target lives outside the folder being moved and is registered for
                // cleanup separately.
                string alvoJun = Path.Combine(local, "ZzTesteQuarJuncaoAlvo" + suf);
                Directory.CreateDirectory(alvoJun);
                pastasDoTeste.Add(alvoJun);
                string saidaJun;
                // mklink /J, run through cmd, creates a junction named atalho inside the folder,
                // pointing at alvoJun.
                Sistema.Rodar("cmd.exe", "/c mklink /J \"" + Path.Combine(viaJun, "atalho") + "\" \"" + alvoJun + "\"", out saidaJun);
                var rJun = Mover(achar("ZzTesteQuarJuncao" + suf), silencio);
                // The target still existing shows that nothing was copied from it or deleted
                // through it.
                ok(!rJun.Ok && Directory.Exists(viaJun) && Directory.Exists(alvoJun),
                    "disco diferente + junção dentro: recusa e não mexe em nada");
                // Switched off again before the expiry scenario, and once more in finally.
                ForcarCopia = false;

                // 11) Vencidas: só some quem tem manifesto e passou dos 7 dias.
                Pasta("ZzTesteQuarVenc", 90);
                // Two fresh folders are quarantined; only the first will be aged artificially.
                Pasta("ZzTesteQuarNovo", 90);
                var v1 = Mover(achar("ZzTesteQuarVenc" + suf), silencio);
                var v2 = Mover(achar("ZzTesteQuarNovo" + suf), silencio);
                // A folder whose name does not match PadraoId, which LimparVencidas must ignore.
                string estranha = Path.Combine(base_, "pasta-estranha");
                Directory.CreateDirectory(estranha);
                File.WriteAllText(Path.Combine(estranha, "x.txt"), "x");
                // A folder with an id-shaped name but no manifest. LerManifesto returns null for
                // it, so it never becomes an item.
                string semMan = Path.Combine(base_, "20200101-000000-00");
                Directory.CreateDirectory(semMan);
                File.WriteAllText(Path.Combine(semMan, "x.txt"), "x");
                string manV = Path.Combine(base_, v1.Id, "manifesto.txt");
                // Rewrites only the date part of the data= line to Dias plus one days ago and
                // keeps the time, so the item becomes about 8 days old.
                File.WriteAllText(manV, File.ReadAllText(manV).Replace(
                    "data=" + DateTime.Now.ToString("yyyy-MM-dd"),
                    "data=" + DateTime.Now.AddDays(-(Dias + 1)).ToString("yyyy-MM-dd")),
                    new UTF8Encoding(true));
                // Exactly one deletion is expected; the fresh item and both stray folders must
                // survive.
                int apagadas = LimparVencidas(silencio);
                ok(apagadas == 1 && !Directory.Exists(Path.Combine(base_, v1.Id)),
                    "vencidos: só o de " + (Dias + 1) + " dias foi apagado");
                ok(Directory.Exists(Path.Combine(base_, v2.Id)), "vencidos: o novo continua na quarentena");
                ok(Directory.Exists(estranha) && Directory.Exists(semMan),
                    "vencidos: pasta estranha e pasta sem manifesto NUNCA são apagadas");
                ok(!Restaurar(v1.Id, silencio).Ok, "vencidos: o apagado não restaura (e avisa)");
                // Brings the second item back; its result is not checked.
                Restaurar(v2.Id, silencio);

                // 12) HKLM sem administrador: recusa e não mexe na chave.
                if (!Sistema.EhAdmin())
                {
                    // Only without administrator rights: picks a real HKLM entry from the listing
                    // and expects Mover to refuse it while the key stays.
                    var hk = Sobras.Listar(null, null).FirstOrDefault(x => x.Tipo == "entrada"
                        && x.Caminho.StartsWith("HKLM", StringComparison.OrdinalIgnoreCase));
                    if (hk != null)
                    {
                        var rku = Mover(hk, silencio);
                        ok(!rku.Ok && Reg.ChaveExiste(hk.Caminho),
                            "HKLM sem administrador: recusa e a chave real continua intacta (" + hk.Nome + ")");
                    }
                    else sb.AppendLine("pulado  não há entrada fantasma em HKLM neste PC");
                }
                else sb.AppendLine("pulado  teste de HKLM só roda sem administrador (para não mexer na chave real)");
            }
            catch (Exception ex)
            {
                // Any exception is recorded as one failure, with its full text, instead of
                // aborting the report.
                ok(false, "exceção no teste: " + ex);
            }
            finally
            {
                // Shared statics are reset first, so a failure in cleanup cannot leave the copy
                // path forced on.
                ForcarCopia = false;
                try { if (simProc != null && !simProc.HasExited) simProc.Kill(); } catch { }
                // Short pause after killing the process, so its file handles are released before
                // deletion.
                System.Threading.Thread.Sleep(300);
                // Deletes only registered folders whose name contains ZzTeste, through
                // ApagarDoTeste so that no junction target is crossed.
                foreach (string d in pastasDoTeste)
                    try { if (Directory.Exists(d) && Path.GetFileName(d).IndexOf("ZzTeste", StringComparison.OrdinalIgnoreCase) >= 0) ApagarDoTeste(d); } catch { }
                // Only keys whose path contains MagoTesteQuar are deleted.
                foreach (string ch in chavesDoTeste)
                    try { if (ch.IndexOf("MagoTesteQuar", StringComparison.OrdinalIgnoreCase) >= 0)
                        using (RegistryKey rk2 = Reg.Raiz(ch, out var s2)) rk2.DeleteSubKeyTree(s2, false); } catch { }
                // The temporary root is deleted only if its name carries the test marker.
                try { if (base_.IndexOf("MagoQuarentenaTeste", StringComparison.OrdinalIgnoreCase) >= 0 && Directory.Exists(base_)) Directory.Delete(base_, true); } catch { }
                // Clearing the redirection here means any later call uses the real root again.
                PastaDeTeste = null;
                // Cleanup is itself a check: every registered folder and key, and the temporary
                // root, must be gone.
                ok(pastasDoTeste.All(d => !Directory.Exists(d)) && chavesDoTeste.All(ch => !Reg.ChaveExiste(ch)) && !Directory.Exists(base_),
                    "limpeza: o teste não deixou nada para trás");
                // Compares the real root with the snapshot taken before the test started.
                ok(estadoReal() == realAntes, "a quarentena REAL do senhor ficou idêntica antes e depois do teste");
            }

            sb.AppendLine();
            sb.AppendLine(falhas == 0 ? "TUDO CERTO" : falhas + " FALHA(S)");
            File.WriteAllText(relatorio, sb.ToString(), new UTF8Encoding(true));
            // 0 when every check passed, 1 when any failed.
            return falhas == 0 ? 0 : 1;
        }

        // Teste do que o senhor mexe pelo celular, pelo lado do PC: mesma
        // pasta isca da Quarentena, desviada para temporária. Não mexe na
        // Quarentena real do senhor nem grava no histórico real dele: exige
        // MAGO_PASTA_DADOS apontando para uma pasta de teste e recusa rodar
        // se ele não estiver definido.
        public static int TestarCelular(string relatorio)
        {
            // Drives the sobras, quarentena-mover, quarentena-restaurar and sobras-avisar commands
            // of ControleCelular with the quarantine redirected to a temporary folder. Checks are
            // reported like Testar, and the method returns 0 or 1, or 2 when the data-folder guard
            // refuses to run.
            var sb = new StringBuilder();
            int falhas = 0;
            Action<bool, string> ok = delegate(bool passou, string t)
            {
                sb.AppendLine((passou ? "ok     " : "FALHA  ") + t);
                if (!passou) falhas++;
            };
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string suf = DateTime.Now.ToString("HHmmss");
            string base_ = Path.Combine(Path.GetTempPath(), "MagoQuarentenaCelularTeste" + suf);
            var pastasDoTeste = new List<string>();
            // A lighter bait folder than Testar's: a single zeroed app.exe, backdated by dias days
            // and registered for cleanup.
            Func<string, int, string> Pasta = delegate(string nome, int dias)
            {
                string d = Path.Combine(local, nome + suf);
                Directory.CreateDirectory(d);
                string exe = Path.Combine(d, "app.exe");
                File.WriteAllBytes(exe, new byte[102400]);
                File.SetLastWriteTime(exe, DateTime.Now.AddDays(-dias));
                pastasDoTeste.Add(d);
                return d;
            };

            // Mexe na pasta de dados: exige ela redirecionada (tem que ser
            // MAGO_PASTA_DADOS real, não subpasta de %LOCALAPPDATA%\CydaZo
            // — senão o teste também roda em cima do histórico de verdade).
            string pastaDados = Environment.GetEnvironmentVariable("MAGO_PASTA_DADOS");
            // The data folder must come from MAGO_PASTA_DADOS, must be the folder
            // Sistema.PastaDados actually resolves to, and must not be %LOCALAPPDATA%\CydaZo or
            // any folder inside it. Otherwise the test returns 2 without touching anything.
            if (string.IsNullOrEmpty(pastaDados)
                || !Path.GetFullPath(Sistema.PastaDados).Equals(Path.GetFullPath(pastaDados), StringComparison.OrdinalIgnoreCase)
                || Path.GetFullPath(pastaDados).StartsWith(Path.Combine(local, "CydaZo") + "\\", StringComparison.OrdinalIgnoreCase)
                || Path.GetFullPath(pastaDados).TrimEnd('\\').Equals(Path.Combine(local, "CydaZo"), StringComparison.OrdinalIgnoreCase))
            {
                // Writes only the refusal text and returns 2 before any folder is created or the
                // quarantine is redirected.
                File.WriteAllText(relatorio,
                    "Recusado: rode com MAGO_PASTA_DADOS apontando para uma pasta de teste FORA de "
                    + "%LOCALAPPDATA%\\CydaZo (o historico do senhor é de verdade)." + Environment.NewLine,
                    new UTF8Encoding(true));
                return 2;
            }
            // Declared outside try so that finally can dispose whichever controllers were created.
            ControleCelular ctrl = null;
            ControleCelular ctrlPlano = null;
            ControleCelular ctrlSim = null;
            try
            {
                PastaDeTeste = base_;
                string pastaA = Pasta("ZzTesteCelA", 90);
                string recente = Pasta("ZzTesteCelRecente", 2);
                // A paid, non-simulating, non-administrator controller used for most of the real
                // actions.
                ctrl = new ControleCelular { Pago = () => true, Simular = false, Admin = () => false };

                // sobras: o PC devolve lista, quarentena e os dias.
                var lista = ctrl.Executar("sobras", null, "teste");
                // The lista value is expected to be an object array of dictionaries; when it is
                // missing, itens stays null and the checks below fail instead of throwing.
                object[] itens = lista.Dados != null && lista.Dados.ContainsKey("lista")
                    ? lista.Dados["lista"] as object[] : null;
                ok(lista.Ok && itens != null && lista.Dados.ContainsKey("quarentena")
                    && (int)lista.Dados["dias"] == Dias,
                    "sobras: o PC devolve lista, quarentena e os dias (" + (itens == null ? 0 : itens.Length) + " rastros)");
                Dictionary<string, object> isca = itens == null
                    ? null
                    : itens.Cast<Dictionary<string, object>>().FirstOrDefault(x => ((string)x["caminho"]).EndsWith("ZzTesteCelA" + suf));
                // Folder entries must arrive with marcada false, so the phone never preselects a
                // folder.
                ok(isca != null && (string)isca["tipo"] == "pasta" && !(bool)isca["marcada"],
                    "sobras: a isca aparece e pasta NUNCA vem marcada");
                ok(itens != null && itens.Cast<Dictionary<string, object>>().All(x => (string)x["tipo"] != "pasta" || !(bool)x["marcada"]),
                    "sobras: nenhuma pasta da lista real vem marcada");
                ok(itens != null && !itens.Cast<Dictionary<string, object>>().Any(x => ((string)x["caminho"]).EndsWith("ZzTesteCelRecente" + suf)),
                    "sobras: pasta mexida há 2 dias não aparece");

                // mover: validação, depois move de verdade, depois restaura.
                var ruim = ctrl.Executar("quarentena-mover", new Dictionary<string, object>
                    { { "itens", new string[] { } } }, "teste");
                ok(!ruim.Ok, "mover: sem item marcado é recusado");
                // Three bad items in one request: one with no separator, one with an unknown type,
                // and a folder not in the listing. The whole request must fail with nothing moved.
                var tipoErrado = ctrl.Executar("quarentena-mover", new Dictionary<string, object>
                    { { "itens", new string[] { "lixo", "arquivo|" + pastaA, "pasta|" + recente } } }, "teste");
                ok(!tipoErrado.Ok && Directory.Exists(pastaA) && Directory.Exists(recente) && Itens().Count == 0,
                    "mover: item inválido, tipo desconhecido e pasta fora da lista são recusados sem mexer em nada");
                var vaiTudo = ctrl.Executar("quarentena-mover", new Dictionary<string, object>
                    { { "itens", new string[] { "pasta|" + pastaA } } }, "teste");
                ok(vaiTudo.Ok && !Directory.Exists(pastaA) && Itens().Count == 1,
                    "mover: a isca foi para a quarentena (" + vaiTudo.Texto + ")");
                var ql = ctrl.Executar("sobras", null, "teste");
                var qItens = ql.Dados["quarentena"] as object[];
                // The quarantine list is expected to report restam equal to Dias for a fresh item;
                // its id feeds the restore below.
                ok(qItens != null && qItens.Length == 1 && (int)((Dictionary<string, object>)qItens[0])["restam"] == Dias,
                    "sobras: a quarentena mostra o item com " + Dias + " dias");
                string idQ = qItens == null || qItens.Length == 0 ? "" : (string)((Dictionary<string, object>)qItens[0])["id"];
                var ruimRestauro = ctrl.Executar("quarentena-restaurar", new Dictionary<string, object>
                    { { "id", "..\\..\\Windows" } }, "teste");
                ok(!ruimRestauro.Ok, "restaurar: código inválido é recusado");
                var volta = ctrl.Executar("quarentena-restaurar", new Dictionary<string, object>
                    { { "id", idQ } }, "teste");
                ok(volta.Ok && Directory.Exists(pastaA) && File.Exists(Path.Combine(pastaA, "app.exe")) && Itens().Count == 0,
                    "restaurar: voltou ao lugar e saiu da quarentena");

                // avisar: liga, desliga e o estado volta certo nas duas saídas.
                var est = ctrl.Executar("sobras", null, "teste");
                // The warning is expected to be on when the test starts.
                ok(est.Ok && (bool)est.Dados["avisar"], "aviso de desinstalação: vem ligado por padrão");
                var agora = ctrl.Executar("sobras-avisar", new Dictionary<string, object>
                    { { "ligar", false } }, "teste");
                var depois = ctrl.Executar("sobras", null, "teste");
                ok(agora.Ok && !(bool)depois.Dados["avisar"] && !VigiaDesinstalacao.Ligado(),
                    "aviso de desinstalação: desligar pelo celular vale na hora");
                // A simulating controller must only add an Anotado entry and leave
                // VigiaDesinstalacao unchanged; it is disposed right after.
                ControleCelular ctrlSimAviso = new ControleCelular { Pago = () => true, Simular = true, Admin = () => false };
                var simLigar = ctrlSimAviso.Executar("sobras-avisar", new Dictionary<string, object>
                    { { "ligar", true } }, "teste");
                ok(simLigar.Ok && !VigiaDesinstalacao.Ligado()
                    && ctrlSimAviso.Anotado.Any(x => x.StartsWith("sobras-avisar")),
                    "aviso de desinstalação: na simulação só anota, a chave real não muda");
                try { ctrlSimAviso.Dispose(); } catch { }
                // Turns the warning back on with the real controller, restoring the expected
                // default.
                var liga = ctrl.Executar("sobras-avisar", new Dictionary<string, object>
                    { { "ligar", true } }, "teste");
                ok(liga.Ok && VigiaDesinstalacao.Ligado(),
                    "aviso de desinstalação: ligar de novo pelo celular");

                // plano vencido: não vai para a quarentena, mas pode restaurar.
                ctrlPlano = new ControleCelular { Pago = () => false, Simular = false, Admin = () => false };
                // Without payment, moving to quarantine is refused and nothing is moved.
                var planoMover = ctrlPlano.Executar("quarentena-mover", new Dictionary<string, object>
                    { { "itens", new string[] { "pasta|" + pastaA } } }, "teste");
                ok(!planoMover.Ok && Directory.Exists(pastaA) && Itens().Count == 0,
                    "plano vencido: mandar para a quarentena é recusado");
                // Quarantines the folder again with the paid controller, so there is something to
                // restore; its result is not checked.
                ctrl.Executar("quarentena-mover", new Dictionary<string, object>
                    { { "itens", new string[] { "pasta|" + pastaA } } }, "teste");
                string idSegundo = Itens().Count == 1 ? Itens()[0].Id : "";
                // Restoring stays allowed for the unpaid controller.
                var planoRestaura = ctrlPlano.Executar("quarentena-restaurar", new Dictionary<string, object>
                    { { "id", idSegundo } }, "teste");
                ok(planoRestaura.Ok && Directory.Exists(pastaA), "plano vencido: restaurar continua liberado");

                // simulação: não mexe em nada e só anota.
                ctrlSim = new ControleCelular { Pago = () => true, Simular = true, Admin = () => false };
                // Simulation must succeed, leave the folder in place and add a quarentena-mover
                // entry to Anotado.
                var simMover = ctrlSim.Executar("quarentena-mover", new Dictionary<string, object>
                    { { "itens", new string[] { "pasta|" + pastaA } } }, "teste");
                ok(simMover.Ok && Directory.Exists(pastaA) && Itens().Count == 0
                    && ctrlSim.Anotado.Any(x => x.StartsWith("quarentena-mover")),
                    "simulação: não mexe em nada e anota");
            }
            catch (Exception ex)
            {
                ok(false, "exceção no teste: " + ex);
            }
            finally
            {
                // Every controller, including any left null after an early exception, is disposed
                // in turn.
                ControleCelular[] donos = { ctrl, ctrlSim, ctrlPlano };
                foreach (ControleCelular d2 in donos)
                    try { if (d2 != null) d2.Dispose(); } catch { }
                try
                {
                    // Reads the real history file and expects it to contain no line with this
                    // run's bait name.
                    string historicoReal = Path.Combine(local, "CydaZo", "historico.log");
                    ok(!File.Exists(historicoReal) || File.ReadAllText(historicoReal, Encoding.UTF8).IndexOf("ZzTesteCelA" + suf, StringComparison.Ordinal) < 0,
                        "o histórico REAL do senhor não recebeu nenhuma linha do teste");
                }
                catch (Exception ex) { sb.AppendLine("pulado  não consegui ler o histórico real: " + ex.Message); }
                // Same guarded folder cleanup as Testar, keyed on the ZzTeste marker.
                foreach (string d in pastasDoTeste)
                    try { if (Directory.Exists(d) && Path.GetFileName(d).IndexOf("ZzTeste", StringComparison.OrdinalIgnoreCase) >= 0) ApagarDoTeste(d); } catch { }
                // The temporary root is removed only if its name carries this test's marker.
                try { if (base_.IndexOf("MagoQuarentenaCelularTeste", StringComparison.OrdinalIgnoreCase) >= 0 && Directory.Exists(base_)) Directory.Delete(base_, true); } catch { }
                PastaDeTeste = null;
                // Cleanup is checked like any other result, so leftovers count as a failure.
                ok(pastasDoTeste.All(d => !Directory.Exists(d)) && !Directory.Exists(base_),
                    "limpeza: o teste não deixou nada para trás");
            }

            sb.AppendLine();
            sb.AppendLine(falhas == 0 ? "TUDO CERTO" : falhas + " FALHA(S)");
            File.WriteAllText(relatorio, sb.ToString(), new UTF8Encoding(true));
            // 0 when every check passed, 1 when any failed; 2 is only returned by the guard above.
            return falhas == 0 ? 0 : 1;
        }
    }
}
