using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32;

namespace CydaZo
{
    /// <summary>O que sobrou de uma desinstalação (ou de uma remoção forçada).</summary>
    public class ResultadoDesinstalacao
    {
        public bool Sucesso;
        // Pasta que ficou e o tamanho dela em bytes.
        public List<Tuple<string, long>> Restos = new List<Tuple<string, long>>();
    }

    /// <summary>
    /// Programas instalados (a lista de "Aplicativos" do Windows, lida do registro), o
    /// desinstalador de cada um, as pastas que sobram e a remoção forçada.
    /// </summary>
    public static class Desinstalador
    {
        // As três listas de desinstalação do Windows: máquina 64 bits, máquina 32 bits e usuário.
        static readonly string[] Raizes =
        {
            @"HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
            @"HKLM\SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall",
            @"HKCU\Software\Microsoft\Windows\CurrentVersion\Uninstall"
        };

        // Atualização do Windows ou de um programa não é programa.
        static readonly string[] TiposDeAtualizacao = { "Update", "Hotfix", "Security Update" };

        // Um segundo desinstalador (NSIS, Inno) costuma sair logo e deixar uma cópia rodando:
        // confere a lista de novo a cada 5 segundos.
        const int EsperaPorVolta = 5000;

        /// <summary>Lê as três listas do registro, em ordem de nome.</summary>
        public static List<ProgramaInstalado> Listar()
        {
            var lista = new List<ProgramaInstalado>();
            var vistos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string raiz in Raizes)
            {
                using (RegistryKey k = Reg.Abrir(raiz, false, false))
                {
                    if (k == null) continue;
                    foreach (string nome in k.GetSubKeyNames())
                    {
                        try
                        {
                            using (RegistryKey sub = k.OpenSubKey(nome))
                            {
                                ProgramaInstalado p = Ler(sub, raiz + "\\" + nome);
                                // O mesmo programa nas duas listas da máquina aparece uma vez só.
                                if (p != null && vistos.Add(p.Nome + "|" + p.Versao)) lista.Add(p);
                            }
                        }
                        catch { }
                    }
                }
            }
            return lista.OrderBy(x => x.Nome, StringComparer.CurrentCultureIgnoreCase).ToList();
        }

        static ProgramaInstalado Ler(RegistryKey k, string chave)
        {
            if (k == null) return null;
            string nome = Texto(k, "DisplayName");
            string comando = Texto(k, "UninstallString");
            // Igual à lista do Windows: sem nome ou sem desinstalador não aparece, nem componente
            // do sistema, nem atualização de outro programa.
            if (nome.Length == 0 || comando.Length == 0) return null;
            if (Convert.ToString(k.GetValue("SystemComponent")) == "1") return null;
            if (Texto(k, "ParentKeyName").Length > 0) return null;
            if (TiposDeAtualizacao.Contains(Texto(k, "ReleaseType"))) return null;

            var p = new ProgramaInstalado
            {
                Nome = nome,
                Versao = Texto(k, "DisplayVersion"),
                Editor = Texto(k, "Publisher"),
                Chave = chave,
                ComandoDesinstalar = comando,
                Local = Texto(k, "InstallLocation").Trim('"').TrimEnd('\\'),
                Icone = Texto(k, "DisplayIcon"),
                DoUsuario = chave.StartsWith("HKCU", StringComparison.OrdinalIgnoreCase)
            };
            p.Msi = Convert.ToString(k.GetValue("WindowsInstaller")) == "1" || comando.IndexOf("msiexec", StringComparison.OrdinalIgnoreCase) >= 0;
            DateTime data;
            if (DateTime.TryParseExact(Texto(k, "InstallDate"), "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out data))
                p.InstaladoEm = data;
            long kb;
            if (long.TryParse(Convert.ToString(k.GetValue("EstimatedSize")), out kb)) p.TamanhoKB = kb;
            p.Motivo = MotivoProtecao(p);
            p.Protegido = p.Motivo != null;
            return p;
        }

        static string Texto(RegistryKey k, string valor)
        {
            return (Convert.ToString(k.GetValue(valor)) ?? "").Trim();
        }

        // Os mesmos protegidos da tela de atualizações: o que o Mago e o suporte usam.
        static string MotivoProtecao(ProgramaInstalado p)
        {
            string nome = p.Nome.ToLowerInvariant();
            string editor = p.Editor.ToLowerInvariant();
            if (nome.Contains("lanterix") || editor.Contains("lanterix")) return "impressora LanteRix";
            if (nome.StartsWith("claude") || editor.Contains("anthropic")) return "Claude";
            if (nome == "git" || nome.StartsWith("git version") || nome.StartsWith("node.js")) return "usado pelo Claude";
            if (nome.Contains("windows terminal") || nome.StartsWith("powershell")) return "terminal";
            if (editor.StartsWith("nvidia")) return "driver de vídeo";
            return null;
        }

        /// <summary>
        /// Separa o comando de desinstalar em programa e argumentos. MSI sempre vira
        /// "msiexec.exe /x {produto}": um /I reinstalaria em vez de tirar.
        /// </summary>
        public static void Separar(ProgramaInstalado p, out string exe, out string argumentos)
        {
            string cmd = (p.ComandoDesinstalar ?? "").Trim();
            Match guid = Regex.Match(cmd, @"\{[0-9A-Fa-f\-]{36}\}");
            if ((p.Msi || cmd.StartsWith("msiexec", StringComparison.OrdinalIgnoreCase)) && guid.Success)
            {
                exe = "msiexec.exe";
                argumentos = "/x " + guid.Value;
                return;
            }
            if (cmd.StartsWith("\""))
            {
                int fim = cmd.IndexOf('"', 1);
                if (fim > 0)
                {
                    exe = cmd.Substring(1, fim - 1);
                    argumentos = cmd.Substring(fim + 1).Trim();
                    return;
                }
                cmd = cmd.Trim('"');
            }
            // Caminho sem aspas com espaço (C:\Program Files\X\uninst.exe /S): vai até o .exe.
            int exePos = cmd.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
            int corte = exePos >= 0 ? exePos + 4 : cmd.IndexOf(' ');
            if (corte < 0 || corte >= cmd.Length) { exe = cmd; argumentos = ""; return; }
            exe = cmd.Substring(0, corte);
            argumentos = cmd.Substring(corte).Trim();
        }

        /// <summary>
        /// Abre o desinstalador do programa e espera. Depois que ele fecha, enquanto o programa
        /// continua na lista, maisUmaVolta decide se espera mais 5 segundos (null: não espera).
        /// Verdadeiro quando o programa saiu da lista do Windows.
        /// </summary>
        public static bool Desinstalar(ProgramaInstalado p, Contexto c, Func<bool> maisUmaVolta)
        {
            string exe, argumentos;
            Separar(p, out exe, out argumentos);
            if (c.Simulacao)
            {
                c.Log("  desinstalador: " + exe + " " + argumentos + " (simulação)");
                return false;
            }
            c.Log("> Desinstalar " + p.Nome);
            c.Log("  desinstalador: " + exe + " " + argumentos);
            using (Process proc = Process.Start(new ProcessStartInfo(exe, argumentos) { UseShellExecute = true }))
                if (proc != null) proc.WaitForExit();

            bool saiu = !Reg.ChaveExiste(p.Chave);
            while (!saiu && maisUmaVolta != null && maisUmaVolta())
            {
                Thread.Sleep(EsperaPorVolta);
                saiu = !Reg.ChaveExiste(p.Chave);
            }
            c.Log(saiu ? "  " + p.Nome + " saiu do registro do Windows: desinstalado" : "  " + p.Nome + " continua na lista do Windows");
            return saiu;
        }

        /// <summary>Desinstala esperando até 2 minutos e já devolve as pastas que ficaram.</summary>
        public static ResultadoDesinstalacao Desinstalar(ProgramaInstalado p, Contexto c)
        {
            int voltas = 0;
            var r = new ResultadoDesinstalacao { Sucesso = Desinstalar(p, c, () => ++voltas < 24) };
            if (r.Sucesso || c.Simulacao) r.Restos = Restos(p);
            return r;
        }

        /// <summary>Desinstala sem terminal: o texto volta pronto para a tela.</summary>
        public static (bool ok, string msg) Desinstalar(ProgramaInstalado p)
        {
            try
            {
                ResultadoDesinstalacao r = Desinstalar(p, new Contexto { Saida = l => { } });
                return r.Sucesso ? (true, p.Nome + " foi desinstalado.")
                    : (false, p.Nome + " ainda aparece no Windows. Se o desinstalador foi cancelado ou pediu para reiniciar, confira depois.");
            }
            catch (Exception e) { return (false, "Não consegui abrir o desinstalador (" + e.Message + ")."); }
        }

        // Pastas que nunca viram resto: as do sistema, do usuário e as bases onde os programas moram.
        static List<string> PastasIntocaveis()
        {
            var l = new List<string>();
            foreach (Environment.SpecialFolder f in new[] { Environment.SpecialFolder.Windows, Environment.SpecialFolder.ProgramFiles,
                Environment.SpecialFolder.ProgramFilesX86, Environment.SpecialFolder.CommonApplicationData, Environment.SpecialFolder.ApplicationData,
                Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolder.UserProfile, Environment.SpecialFolder.Desktop,
                Environment.SpecialFolder.MyDocuments, Environment.SpecialFolder.CommonProgramFiles, Environment.SpecialFolder.CommonProgramFilesX86,
                Environment.SpecialFolder.StartMenu, Environment.SpecialFolder.CommonStartMenu })
            {
                string p = Environment.GetFolderPath(f);
                if (!string.IsNullOrEmpty(p)) l.Add(p.TrimEnd('\\', '/'));
            }
            l.Add(Path.GetTempPath().TrimEnd('\\', '/'));
            return l;
        }

        // A pasta pode ser sugerida como resto? Nunca a raiz do disco, nem uma pasta do sistema ou
        // que contenha uma, nem nada dentro do Windows.
        static bool PodeSerResto(string pasta, List<string> intocaveis)
        {
            if (string.IsNullOrWhiteSpace(pasta) || !Path.IsPathRooted(pasta)) return false;
            string c = pasta.TrimEnd('\\', '/');
            if (c.Length <= 3 || Path.GetPathRoot(pasta).TrimEnd('\\', '/') == c) return false;
            foreach (string i in intocaveis)
            {
                if (i.Equals(c, StringComparison.OrdinalIgnoreCase)) return false;
                if (i.StartsWith(c + "\\", StringComparison.OrdinalIgnoreCase) || i.StartsWith(c + "/", StringComparison.OrdinalIgnoreCase)) return false;
            }
            string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            if (windows.Length > 0 && c.StartsWith(windows.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase)) return false;
            return true;
        }

        /// <summary>
        /// Pastas que o programa deixou: a de instalação e as com o nome dele em Program Files,
        /// ProgramData e AppData. Só as que existem, com o tamanho em bytes.
        /// </summary>
        public static List<Tuple<string, long>> Restos(ProgramaInstalado p)
        {
            var intocaveis = PastasIntocaveis();
            // Nem a pasta de outro programa da lista, nem uma que guarde uma (a regra das Sobras).
            intocaveis.AddRange(Listar().Where(o => !string.IsNullOrEmpty(o.Local) && !o.Chave.Equals(p.Chave, StringComparison.OrdinalIgnoreCase))
                .Select(o => o.Local.TrimEnd('\\', '/')));
            var candidatas = new List<string>();
            if (!string.IsNullOrEmpty(p.Local)) candidatas.Add(p.Local.TrimEnd('\\', '/'));
            var nomes = new[] { p.Nome, Sobras.SemVersao(p.Nome) }.Where(n => !string.IsNullOrWhiteSpace(n)).Distinct().ToList();
            foreach (Environment.SpecialFolder f in new[] { Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86,
                Environment.SpecialFolder.CommonApplicationData, Environment.SpecialFolder.ApplicationData, Environment.SpecialFolder.LocalApplicationData })
            {
                string baseP = Environment.GetFolderPath(f);
                if (string.IsNullOrEmpty(baseP)) continue;
                // Nome de fornecedor ou do sistema (Microsoft, Common Files...) nunca vira resto por nome.
                foreach (string n in nomes)
                    if (n.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 && !Sobras.EhExcluida(n)) candidatas.Add(Path.Combine(baseP, n));
            }
            var restos = new List<Tuple<string, long>>();
            foreach (string pasta in candidatas.Distinct(StringComparer.OrdinalIgnoreCase))
                if (Directory.Exists(pasta) && PodeSerResto(pasta, intocaveis))
                    restos.Add(Tuple.Create(pasta, Tamanho(pasta)));
            return restos;
        }

        // Soma os arquivos da pasta sem seguir junction.
        static long Tamanho(string pasta)
        {
            long total = 0;
            try
            {
                var di = new DirectoryInfo(pasta);
                foreach (FileInfo f in di.EnumerateFiles()) try { total += f.Length; } catch { }
                foreach (DirectoryInfo d in di.EnumerateDirectories())
                    if ((d.Attributes & FileAttributes.ReparsePoint) == 0) total += Tamanho(d.FullName);
            }
            catch { }
            return total;
        }

        /// <summary>Manda as pastas que sobraram para a lixeira (lixeira falso: apaga de vez).</summary>
        public static void RemoverRestos(List<Tuple<string, long>> restos, Contexto c, bool lixeira)
        {
            foreach (Tuple<string, long> r in restos)
            {
                string pasta = r.Item1;
                if (!Directory.Exists(pasta))
                {
                    c.Log("  " + pasta + ": já tinha sido apagada");
                    continue;
                }
                c.Log("  " + (lixeira ? "lixeira: " : "apagar: ") + pasta + " (" + Maquina.Bytes(r.Item2) + ")" + (c.Simulacao ? " (simulação)" : ""));
                if (c.Simulacao) continue;
                try
                {
                    if (lixeira)
                        Microsoft.VisualBasic.FileIO.FileSystem.DeleteDirectory(pasta,
                            Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs,
                            Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin);
                    else
                        Directory.Delete(pasta, true);
                }
                catch (Exception e) { c.Log("  não deu: " + pasta + ": " + e.Message); }
            }
        }

        public static void EnviarParaLixeira(List<string> pastas, Contexto c)
        {
            RemoverRestos(pastas.Select(p => Tuple.Create(p, Directory.Exists(p) ? Tamanho(p) : 0L)).ToList(), c, true);
        }

        /// <summary>
        /// Remoção forçada, para quando o desinstalador travou ou sumiu: fecha o programa, manda
        /// as pastas e os atalhos dele para a lixeira e tira a entrada da lista do Windows,
        /// guardando antes uma cópia dela (.reg) em Documentos.
        /// </summary>
        public static ResultadoDesinstalacao Forcar(ProgramaInstalado p, Contexto c)
        {
            var r = new ResultadoDesinstalacao();
            c.Log("> Forçar remoção: " + p.Nome + (c.Simulacao ? " (simulação)" : ""));
            List<Tuple<string, long>> restos = Restos(p);

            // 1) fecha o que roda de dentro das pastas dele
            foreach (Process proc in Process.GetProcesses())
            {
                try
                {
                    string exe = proc.MainModule.FileName;
                    if (restos.Any(x => exe.StartsWith(x.Item1 + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)))
                    {
                        c.Log("  fechar: " + exe);
                        if (!c.Simulacao) { proc.Kill(); proc.WaitForExit(5000); }
                    }
                }
                catch { }
                finally { proc.Dispose(); }
            }

            // 2) pastas e atalhos para a lixeira
            RemoverRestos(restos, c, true);
            foreach (string atalho in Atalhos(p))
            {
                c.Log("  atalho para a lixeira: " + atalho + (c.Simulacao ? " (simulação)" : ""));
                if (c.Simulacao) continue;
                try
                {
                    Microsoft.VisualBasic.FileIO.FileSystem.DeleteFile(atalho,
                        Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs,
                        Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin);
                }
                catch (Exception e) { c.Log("  não deu: " + atalho + ": " + e.Message); }
            }

            // 3) cópia da entrada e a entrada fora da lista
            if (!c.Simulacao && Reg.ChaveExiste(p.Chave))
            {
                try
                {
                    string copia = GuardarCopia(p);
                    c.Log("  cópia do registro: " + copia);
                    int barra = p.Chave.LastIndexOf('\\');
                    using (RegistryKey mae = Reg.Abrir(p.Chave.Substring(0, barra), true, false))
                        if (mae != null) mae.DeleteSubKeyTree(p.Chave.Substring(barra + 1), false);
                }
                catch (Exception e) { c.Log("  não deu tirar da lista: " + e.Message); }
            }

            r.Restos = restos.Where(x => Directory.Exists(x.Item1)).ToList();
            r.Sucesso = !c.Simulacao && !Reg.ChaveExiste(p.Chave) && r.Restos.Count == 0;
            c.Log(r.Sucesso ? "  " + p.Nome + " saiu da lista do Windows" : "  " + p.Nome + " não saiu por completo");
            return r;
        }

        // Atalhos do menu Iniciar e da área de trabalho com o nome do programa.
        static List<string> Atalhos(ProgramaInstalado p)
        {
            var nomes = new[] { Sobras.Norm(p.Nome), Sobras.Norm(Sobras.SemVersao(p.Nome)) }.Where(n => n.Length >= 4).ToList();
            var achados = new List<string>();
            if (nomes.Count == 0) return achados;
            foreach (Environment.SpecialFolder f in new[] { Environment.SpecialFolder.StartMenu, Environment.SpecialFolder.CommonStartMenu,
                Environment.SpecialFolder.DesktopDirectory, Environment.SpecialFolder.CommonDesktopDirectory })
            {
                string pasta = Environment.GetFolderPath(f);
                if (string.IsNullOrEmpty(pasta) || !Directory.Exists(pasta)) continue;
                try
                {
                    foreach (string lnk in Directory.EnumerateFiles(pasta, "*.lnk", SearchOption.AllDirectories))
                        if (nomes.Contains(Sobras.Norm(Path.GetFileNameWithoutExtension(lnk)))) achados.Add(lnk);
                }
                catch { }
            }
            return achados;
        }

        // Exporta a chave inteira como um .reg que o Windows importa de volta com dois cliques.
        static string GuardarCopia(ProgramaInstalado p)
        {
            string docs = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            Directory.CreateDirectory(docs);
            string nome = Regex.Replace(p.Nome, "[" + Regex.Escape(new string(Path.GetInvalidFileNameChars())) + "]", "_");
            string arquivo = Path.Combine(docs, "Mago Booster - remoção forçada - " + nome + " - " + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".reg");
            var sb = new StringBuilder("Windows Registry Editor Version 5.00\r\n");
            using (RegistryKey k = Reg.Abrir(p.Chave, false, false))
                Exportar(k, p.Chave.Replace("HKLM\\", "HKEY_LOCAL_MACHINE\\").Replace("HKCU\\", "HKEY_CURRENT_USER\\"), sb);
            File.WriteAllText(arquivo, sb.ToString(), Encoding.Unicode);
            return arquivo;
        }

        static void Exportar(RegistryKey k, string caminho, StringBuilder sb)
        {
            if (k == null) return;
            sb.Append("\r\n[" + caminho + "]\r\n");
            foreach (string n in k.GetValueNames())
            {
                string nome = n.Length == 0 ? "@" : "\"" + n.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
                object v = k.GetValue(n, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                switch (k.GetValueKind(n))
                {
                    case RegistryValueKind.DWord:
                        sb.Append(nome + "=dword:" + ((int)v).ToString("x8") + "\r\n"); break;
                    case RegistryValueKind.String:
                        sb.Append(nome + "=\"" + Convert.ToString(v).Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"\r\n"); break;
                    default:
                        // Os outros tipos vão em hexadecimal, como o próprio regedit faz.
                        byte[] bytes = v as byte[] ?? (v is long ? BitConverter.GetBytes((long)v)
                            : Encoding.Unicode.GetBytes(string.Join("\0", v as string[] ?? new[] { Convert.ToString(v) }) + "\0\0"));
                        string tipo = k.GetValueKind(n) == RegistryValueKind.Binary ? "hex" : "hex(" + ((int)k.GetValueKind(n)).ToString("x") + ")";
                        sb.Append(nome + "=" + tipo + ":" + string.Join(",", bytes.Select(b => b.ToString("x2"))) + "\r\n"); break;
                }
            }
            foreach (string sub in k.GetSubKeyNames())
                using (RegistryKey s = k.OpenSubKey(sub))
                    Exportar(s, caminho + "\\" + sub, sb);
        }

        /// <summary>
        /// O arquivo com o ícone do programa (DisplayIcon, sem o ",0" do fim); null quando não
        /// informa ou o arquivo não existe.
        /// </summary>
        public static string CaminhoDoIcone(ProgramaInstalado p)
        {
            string ic = (p.Icone ?? "").Trim();
            Match indice = Regex.Match(ic, @",\s*-?\d+$");
            if (indice.Success) ic = ic.Substring(0, indice.Index);
            ic = Environment.ExpandEnvironmentVariables(ic.Trim().Trim('"'));
            if (ic.Length == 0) return null;
            try { return Path.IsPathRooted(ic) && File.Exists(ic) ? ic : null; } catch { return null; }
        }

        /// <summary>O ícone do arquivo (.ico ou o de um .exe/.dll); null quando não deu.</summary>
        public static Icon AbrirIcone(string caminho)
        {
            if (string.IsNullOrEmpty(caminho) || !File.Exists(caminho)) return null;
            try
            {
                if (caminho.EndsWith(".ico", StringComparison.OrdinalIgnoreCase)) return new Icon(caminho);
                return Icon.ExtractAssociatedIcon(caminho);
            }
            catch { return null; }
        }

        /// <summary>O ícone do programa em PNG, em base64; null quando não tem.</summary>
        public static string IconePng(ProgramaInstalado p)
        {
            using (Icon icone = AbrirIcone(CaminhoDoIcone(p)))
            {
                if (icone == null) return null;
                using (Bitmap bmp = icone.ToBitmap())
                using (var ms = new MemoryStream())
                {
                    bmp.Save(ms, ImageFormat.Png);
                    return Convert.ToBase64String(ms.ToArray());
                }
            }
        }

        /// <summary>
        /// Autoteste da remoção forçada: registra um programa de mentira com o desinstalador
        /// sumido e uma pasta, força a remoção e confere registro, pasta e a cópia em Documentos.
        /// </summary>
        public static int TestarForcada(string relatorio)
        {
            var sb = new StringBuilder();
            int falhas = 0;
            Action<bool, string> ok = (cond, texto) => { sb.AppendLine((cond ? "ok     " : "FALHA  ") + texto); if (!cond) falhas++; };
            const string nome = "Mago Booster Remocao Forcada Teste";
            const string chave = @"HKCU\Software\Microsoft\Windows\CurrentVersion\Uninstall\CydaZoRemocaoForcadaTeste";
            string pasta = Path.Combine(Path.GetTempPath(), nome + " " + DateTime.Now.ToString("HHmmss"));
            string copia = null;
            try
            {
                Directory.CreateDirectory(Path.Combine(pasta, "sub"));
                File.WriteAllText(Path.Combine(pasta, "sub", "dados.txt"), "resto de teste");
                using (RegistryKey k = Reg.Abrir(chave, true, true))
                {
                    k.SetValue("DisplayName", nome);
                    k.SetValue("DisplayVersion", "1.0");
                    k.SetValue("Publisher", "Mago Booster (teste)");
                    k.SetValue("InstallLocation", pasta);
                    // O desinstalador não existe: é o caso em que só a remoção forçada resolve.
                    k.SetValue("UninstallString", "\"" + Path.Combine(pasta, "desinstalador-sumido.exe") + "\" /S");
                    k.SetValue("EstimatedSize", 1, RegistryValueKind.DWord);
                }
                ProgramaInstalado p = Listar().FirstOrDefault(x => x.Nome == nome);
                ok(p != null && p.DoUsuario && !p.Protegido && p.Local == pasta, "programa de teste aparece na lista");
                if (p != null)
                {
                    var sim = new List<string>();
                    ResultadoDesinstalacao rs = Forcar(p, new Contexto { Simulacao = true, SemHistorico = true, Saida = l => sim.Add(l) });
                    ok(!rs.Sucesso && Reg.ChaveExiste(chave) && Directory.Exists(pasta), "simulação não mexe em nada: " + string.Join(" | ", sim.Select(l => l.Trim())));

                    var log = new List<string>();
                    ResultadoDesinstalacao r = Forcar(p, new Contexto { SemHistorico = true, Saida = l => log.Add(l) });
                    foreach (string linha in log) sb.AppendLine("      " + linha);
                    ok(!Reg.ChaveExiste(chave), "a entrada saiu da lista do Windows");
                    ok(!Directory.Exists(pasta), "a pasta foi para a lixeira");
                    ok(r.Sucesso, "remoção forçada terminou com sucesso");
                    string linhaCopia = log.FirstOrDefault(l => l.Contains("cópia do registro: "));
                    copia = linhaCopia == null ? null : linhaCopia.Substring(linhaCopia.IndexOf("cópia do registro: ") + 19);
                    ok(copia != null && File.Exists(copia) && File.ReadAllText(copia).Contains("\"DisplayName\"=\"" + nome + "\""), "cópia da entrada guardada em Documentos: " + copia);
                    ok(!Listar().Any(x => x.Nome == nome), "não aparece mais na lista");
                }
            }
            catch (Exception e) { falhas++; sb.AppendLine("ERRO: " + e); }
            finally
            {
                using (RegistryKey k = Reg.Abrir(@"HKCU\Software\Microsoft\Windows\CurrentVersion\Uninstall", true, false))
                    if (k != null) k.DeleteSubKeyTree("CydaZoRemocaoForcadaTeste", false);
                try { if (Directory.Exists(pasta)) Directory.Delete(pasta, true); } catch { }
                try { if (copia != null && File.Exists(copia)) File.Delete(copia); } catch { }
                ok(!Reg.ChaveExiste(chave) && !Directory.Exists(pasta), "registro e pasta de teste limpos no fim");
            }
            sb.AppendLine("falhas: " + falhas);
            File.WriteAllText(relatorio, sb.ToString(), Encoding.UTF8);
            return falhas;
        }
    }
}
