/*
 * Turns game mode on and off and keeps what is needed to undo it. Ativar runs the chosen steps in
 * a fixed order (power plan, notifications, Windows Update, closing programs, memory cache) and
 * writes one "type|value" line per undoable change to the state file, whose existence alone means
 * game mode is on. Desativar replays those lines in the same order to put things back, reopens
 * closed programs and then deletes the file. The settings live in a separate "name=value" file
 * that is kept between sessions. ListarApps builds the program list that Ativar receives, grouped
 * by executable.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Text;
using Microsoft.Win32;

namespace CydaZo
{
    /// <summary>
    /// Modo Jogo: um clique antes de jogar. Plano de energia no máximo, notificações caladas,
    /// Windows Update parado, programas marcados fechados e o cache da memória esvaziado.
    /// O que estava antes fica no arquivo de estado, e desativar volta tudo e reabre o que fechou.
    /// </summary>
    public static class ModoJogo
    {
        /// <summary>
        /// The same key and value name are used to write 0 on activation and to restore the
        /// snapshot on deactivation.
        /// </summary>
        const string ChaveAvisos = @"HKCU\Software\Microsoft\Windows\CurrentVersion\PushNotifications";

        // Existe enquanto o Modo Jogo está ligado. Linhas "tipo|valor": desde, plano, avisos, update, app.
        static string ArqEstado { get { return Path.Combine(Sistema.PastaDados, "modo-jogo-estado.txt"); } }
        /// <summary>
        /// Kept apart from the state file so the choices survive after game mode is turned off.
        /// </summary>
        static string ArqConfig { get { return Path.Combine(Sistema.PastaDados, "modo-jogo.txt"); } }

        /// <summary>
        /// Only non-simulated Ativar creates the file, and EsquecerEstado deletes it.
        /// </summary>
        public static bool Ativo() { return File.Exists(ArqEstado); }

        /// <summary>Quando foi ligado; DateTime.MinValue quando está desligado.</summary>
        public static DateTime AtivoDesde()
        {
            try
            {
                foreach (string l in File.ReadAllLines(ArqEstado))
                {
                    long ticks;
                    // "desde|" is 6 characters, so "desde|123" yields 123 ticks. Ativar stores
                    // local time.
                    if (l.StartsWith("desde|") && long.TryParse(l.Substring(6), out ticks)) return new DateTime(ticks);
                }
                // State file with no readable "desde" line: falls back to the file's last write
                // time.
                return File.GetLastWriteTime(ArqEstado);
            }
            catch { return DateTime.MinValue; }
        }

        /// <summary>O plano que estava ligado antes do Modo Jogo ("plano|GUID"; o teste de FPS real grava "plano=GUID"); null sem ele.</summary>
        public static string PlanoAntes()
        {
            if (!File.Exists(ArqEstado)) return null;
            // Both prefixes are 6 characters long, so one Substring(6) covers either form. The
            // first matching line wins.
            string linha = File.ReadAllLines(ArqEstado).FirstOrDefault(l => l.StartsWith("plano|") || l.StartsWith("plano="));
            return linha == null ? null : linha.Substring(6).Trim();
        }

        /// <summary>Apaga o estado sem desfazer nada: o Modo Jogo passa a contar como desligado.</summary>
        public static void EsquecerEstado()
        {
            // A failed delete is swallowed, and Ativo keeps returning true.
            try { File.Delete(ArqEstado); } catch { }
        }

        // ---------- Configuração: o que ligar e quais programas fechar ----------

        public static ConfigModoJogo LerConfig()
        {
            var cfg = new ConfigModoJogo();
            // With no file the new object is returned as it is, so Nova keeps the value
            // ConfigModoJogo gives it.
            if (!File.Exists(ArqConfig)) return cfg;
            cfg.Nova = false;
            try
            {
                foreach (string l in File.ReadAllLines(ArqConfig, Encoding.UTF8))
                {
                    int i = l.IndexOf('=');
                    // Skips lines without '=' and lines with an empty name. Only the first '='
                    // splits, so a value may contain '='.
                    if (i <= 0) continue;
                    string nome = l.Substring(0, i), valor = l.Substring(i + 1);
                    // Only the exact text "1" counts as on; "true" or " 1" read as off.
                    bool sim = valor == "1";
                    switch (nome)
                    {
                        case "plano": cfg.Plano = sim; break;
                        case "notificacoes": cfg.Notificacoes = sim; break;
                        case "update": cfg.Update = sim; break;
                        case "fechar": cfg.Fechar = sim; break;
                        case "memoria": cfg.Memoria = sim; break;
                        case "antitravada": cfg.AntiTravada = sim; break;
                        // App entries accumulate in file order, and duplicates are kept. Unknown
                        // names are ignored. A read error keeps whatever was parsed before it.
                        case "app": if (valor.Length > 0) cfg.Apps.Add(valor); break;
                    }
                }
            }
            catch { }
            return cfg;
        }

        public static void SalvarConfig(ConfigModoJogo cfg)
        {
            var l = new List<string>
            {
                "plano=" + (cfg.Plano ? 1 : 0), "notificacoes=" + (cfg.Notificacoes ? 1 : 0), "update=" + (cfg.Update ? 1 : 0),
                "fechar=" + (cfg.Fechar ? 1 : 0), "memoria=" + (cfg.Memoria ? 1 : 0), "antitravada=" + (cfg.AntiTravada ? 1 : 0)
            };
            // App lines go after the six flags, one per entry, in the same "name=value" form
            // LerConfig reads.
            l.AddRange(cfg.Apps.Select(a => "app=" + a));
            Directory.CreateDirectory(Sistema.PastaDados);
            File.WriteAllLines(ArqConfig, l, Encoding.UTF8);
            // Depois de gravada, a configuração deixa de ser a nova de fábrica.
            cfg.Nova = false;
        }

        // ---------- Programas abertos ----------

        /// <summary>
        /// Os programas do usuário abertos agora, um por exe, do que mais usa memória ao que menos.
        /// Os do Windows, o próprio Mago e os jogos ficam protegidos; os que rodam escondidos (sem
        /// janela) vêm sugeridos para fechar.
        /// </summary>
        public static List<AppAberto> ListarApps()
        {
            // Case-insensitive paths, so every process of the same executable merges into one
            // entry.
            var porExe = new Dictionary<string, AppAberto>(StringComparer.OrdinalIgnoreCase);
            // Fetched once for all processes. Only the first process seen for each exe supplies
            // Args.
            Dictionary<int, string> comandos = Comandos();
            int sessao = Process.GetCurrentProcess().SessionId;
            string eu = Process.GetCurrentProcess().MainModule.FileName;
            string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            foreach (Process p in Process.GetProcesses())
            {
                try
                {
                    // Skips PID 0 (Idle) and 4 (System) and processes from other sessions.
                    // MainModule throws for processes that can't be accessed, and the catch skips
                    // them.
                    if (p.Id == 0 || p.Id == 4 || p.SessionId != sessao) continue;
                    string exe = p.MainModule.FileName;
                    if (string.IsNullOrEmpty(exe)) continue;
                    AppAberto a;
                    if (!porExe.TryGetValue(exe, out a))
                    {
                        a = new AppAberto { Exe = exe, Nome = NomeDe(exe, p) };
                        string cmd;
                        if (comandos.TryGetValue(p.Id, out cmd)) a.Args = SoArgumentos(cmd, exe);
                        // Reopening needs a real file outside WindowsApps, where packaged apps
                        // live.
                        a.Reabrivel = File.Exists(exe) && exe.IndexOf(@"\WindowsApps\", StringComparison.OrdinalIgnoreCase) < 0;
                        string arquivo = Path.GetFileName(exe);
                        // Checks run in order (this program, Windows folder, game list), and the
                        // first match sets Motivo.
                        if (string.Equals(exe, eu, StringComparison.OrdinalIgnoreCase)) { a.Protegido = true; a.Motivo = "é o Mago Booster"; }
                        else if (windows.Length > 0 && exe.StartsWith(windows, StringComparison.OrdinalIgnoreCase)) { a.Protegido = true; a.Motivo = "é do Windows"; }
                        else if (JogoVigia.Padrao.Contains(arquivo, StringComparer.OrdinalIgnoreCase)) { a.Protegido = true; a.Motivo = "é jogo"; }
                        porExe[exe] = a;
                    }
                    // Every process of the exe adds its PID and working set. One process with a
                    // window marks the whole group.
                    a.Pids.Add(p.Id);
                    a.Ram += p.WorkingSet64;
                    if (p.MainWindowHandle != IntPtr.Zero) a.TemJanela = true;
                }
                catch { }
                finally { p.Dispose(); }
            }
            // Decided after merging, so an exe with any windowed process is never suggested.
            foreach (AppAberto a in porExe.Values) a.Sugerido = !a.Protegido && !a.TemJanela;
            return porExe.Values.OrderByDescending(a => a.Ram).ToList();
        }

        static string NomeDe(string exe, Process p)
        {
            try
            {
                string d = FileVersionInfo.GetVersionInfo(exe).FileDescription;
                if (!string.IsNullOrWhiteSpace(d)) return d.Trim();
            }
            catch { }
            // Used when the file has no description or can't be read.
            return p.ProcessName;
        }

        /// <summary>A linha de comando de cada processo, pelo WMI, para reabrir do mesmo jeito. Sem WMI, vazio.</summary>
        static Dictionary<int, string> Comandos()
        {
            var d = new Dictionary<int, string>();
            try
            {
                // Inaccessible processes can report a null CommandLine. An exception midway keeps
                // the entries already added.
                using (var s = new ManagementObjectSearcher("SELECT ProcessId, CommandLine FROM Win32_Process"))
                    foreach (ManagementObject o in s.Get())
                        d[Convert.ToInt32(o["ProcessId"])] = o["CommandLine"] as string;
            }
            catch { }
            return d;
        }

        /// <summary>Tira o exe do começo da linha de comando (com ou sem aspas) e deixa só os argumentos.</summary>
        static string SoArgumentos(string cmd, string exe)
        {
            // Example: "\"C:\a b\x.exe\" -min" returns "-min", and "C:\x.exe -q" with exe
            // "C:\x.exe" returns "-q". Otherwise everything after the first space is returned.
            if (string.IsNullOrEmpty(cmd)) return "";
            cmd = cmd.Trim();
            if (cmd.StartsWith("\""))
            {
                int fim = cmd.IndexOf('"', 1);
                // An opening quote with no closing quote gives no arguments.
                return fim < 0 ? "" : cmd.Substring(fim + 1).Trim();
            }
            if (cmd.StartsWith(exe, StringComparison.OrdinalIgnoreCase)) return cmd.Substring(exe.Length).Trim();
            int espaco = cmd.IndexOf(' ');
            return espaco < 0 ? "" : cmd.Substring(espaco + 1).Trim();
        }

        /// <summary>Pede para fechar pela janela; quem não fecha em 3 segundos é encerrado.</summary>
        static void Fechar(AppAberto a, Contexto c)
        {
            foreach (int pid in a.Pids)
            {
                try
                {
                    using (Process p = Process.GetProcessById(pid))
                    {
                        // Windowless processes get no close request but still wait 3 seconds
                        // before Kill. The worst case is 6 seconds per PID.
                        if (p.MainWindowHandle != IntPtr.Zero) p.CloseMainWindow();
                        if (!p.WaitForExit(3000)) { p.Kill(); p.WaitForExit(3000); }
                    }
                }
                catch (ArgumentException) { }   // já tinha saído
                catch (Exception e) { c.Log("  aviso: não fechou " + a.Nome + " (" + e.Message + ")"); }
            }
        }

        // ---------- Ligar e desligar ----------

        public static void Ativar(ConfigModoJogo cfg, List<AppAberto> apps, Contexto c, Action<string, int, int> progresso)
        {
            // Checked once; the steps that need admin are logged and skipped without it.
            bool admin = Sistema.EhAdmin();
            // Only unprotected programs whose file name, not the full path, is in the configured
            // list.
            var fechar = cfg.Fechar ? apps.Where(a => !a.Protegido && cfg.Apps.Contains(Path.GetFileName(a.Exe))).ToList() : new List<AppAberto>();
            // Counts only the steps that report progress; AntiTravada has none. Example: plan,
            // update and two programs give 4, and the last call reports 4 of 4.
            int total = (cfg.Plano ? 1 : 0) + (cfg.Notificacoes ? 1 : 0) + (cfg.Update ? 1 : 0) + fechar.Count + (cfg.Memoria ? 1 : 0);
            int n = 0;
            // Always the first line, so AtivoDesde finds it. Desativar filters it out.
            var estado = new List<string> { "desde|" + DateTime.Now.Ticks };
            c.Log("MODO JOGO: ativar" + (c.Simulacao ? " (simulação)" : ""));

            if (cfg.Plano)
            {
                progresso("Plano de energia Alto desempenho", n++, total);
                // The callback records the previous plan as "plano|GUID" for
                // PlanoEnergiaPasso.Restaurar.
                PlanoEnergiaPasso.Trocar(c, antes => estado.Add("plano|" + antes));
            }

            if (cfg.Notificacoes)
            {
                progresso("Silenciar notificações", n++, total);
                c.Log("  reg: " + ChaveAvisos + " \\ ToastEnabled = 0");
                if (!c.Simulacao)
                {
                    // The snapshot is taken before the overwrite, so Desativar can restore the
                    // original value, including its absence.
                    string foto = Reg.Fotografar(ChaveAvisos, "ToastEnabled");
                    using (RegistryKey k = Reg.Abrir(ChaveAvisos, true, true))
                        k.SetValue("ToastEnabled", 0, RegistryValueKind.DWord);
                    // "avisos|" is 7 characters. Desativar uses Substring(7) so a snapshot
                    // containing '|' comes back whole.
                    estado.Add("avisos|" + foto);
                }
            }

            if (cfg.Update)
            {
                progresso("Pausar o Windows Update", n++, total);
                if (!admin) c.Log("  Windows Update: precisa de administrador, fica de fora");
                else
                {
                    string saida;
                    // Stops the service only if sc reports it RUNNING. "update|1" is recorded only
                    // then, so Desativar restarts only a service that this code stopped.
                    bool rodando = Sistema.Rodar("sc.exe", "query wuauserv", out saida) == 0 && saida.Contains("RUNNING");
                    c.Log("  serviço wuauserv: parar" + (rodando ? "" : " (já estava parado)"));
                    if (!c.Simulacao && rodando)
                    {
                        Sistema.RodarOuAvisar("sc.exe", "stop wuauserv", c);
                        estado.Add("update|1");
                    }
                }
            }

            foreach (AppAberto a in fechar)
            {
                progresso("Fechando " + a.Nome, n++, total);
                c.Log("  fechar: " + a.Nome + " (" + Path.GetFileName(a.Exe) + ", " + Maquina.Bytes(a.Ram) + ")");
                // Simulation only logs, and records nothing to reopen.
                if (c.Simulacao) continue;
                Fechar(a, c);
                // Arguments may contain '|'. Desativar's three-way split keeps them whole in the
                // last part.
                if (a.Reabrivel) estado.Add("app|" + a.Exe + "|" + (a.Args ?? ""));
            }

            if (cfg.Memoria)
            {
                progresso("Limpar o cache da memória", n++, total);
                if (!admin) c.Log("  cache da memória: precisa de administrador, fica de fora");
                else Ferramentas.LimparCacheDaMemoria(c);
            }

            // Only logged here; this method takes no other action for it.
            if (cfg.AntiTravada) c.Log("  anti-travada: quem pesar atrás do jogo perde prioridade");

            progresso("Concluído", total, total);
            // Simulation writes no state, so Ativo stays as it was.
            if (c.Simulacao) return;
            Directory.CreateDirectory(Sistema.PastaDados);
            // Written only after every step has run, so an exception in an earlier step leaves no
            // state file.
            File.WriteAllLines(ArqEstado, estado, Encoding.UTF8);
        }

        public static void Desativar(Contexto c, Action<string, int, int> progresso)
        {
            c.Log("MODO JOGO: desativar" + (c.Simulacao ? " (simulação)" : ""));
            // Without the state file there is nothing to undo.
            if (!Ativo()) { c.Log("  o Modo Jogo já estava desligado"); return; }
            List<string> linhas;
            // The "desde" line is dropped, so the index and count match the undo steps only.
            try { linhas = File.ReadAllLines(ArqEstado, Encoding.UTF8).Where(l => !l.StartsWith("desde|")).ToList(); }
            catch (Exception e) { c.Log("  aviso: não li o estado (" + e.Message + ")"); linhas = new List<string>(); }

            for (int i = 0; i < linhas.Count; i++)
            {
                // Limit of 3: type, first value, and the rest untouched.
                string[] p = linhas[i].Split(new[] { '|' }, 3);
                try
                {
                    // Lines run in file order, the same order Ativar applied them. Unknown types
                    // are skipped but still counted in the progress total.
                    switch (p[0])
                    {
                        case "plano":
                            progresso("Voltando o plano de energia", i, linhas.Count);
                            PlanoEnergiaPasso.Restaurar(p[1], c);
                            break;
                        case "avisos":
                            progresso("Voltando as notificações", i, linhas.Count);
                            string foto = linhas[i].Substring(7);
                            c.Log("  volta: notificações como estavam");
                            if (!c.Simulacao) Reg.Restaurar(ChaveAvisos, "ToastEnabled", foto, c);
                            break;
                        case "update":
                            progresso("Voltando o Windows Update", i, linhas.Count);
                            c.Log("  volta: serviço wuauserv");
                            if (!c.Simulacao) Sistema.RodarOuAvisar("sc.exe", "start wuauserv", c);
                            break;
                        case "app":
                            progresso("Reabrindo " + Path.GetFileName(p[1]), i, linhas.Count);
                            c.Log("  reabrir: " + p[1]);
                            if (!c.Simulacao)
                                Process.Start(new ProcessStartInfo(p[1], p.Length > 2 ? p[2] : "") { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(p[1]) });
                            break;
                    }
                }
                catch (Exception e) { c.Log("  ERRO: " + e.Message); }
            }
            progresso("Concluído", linhas.Count, linhas.Count);
            if (c.Simulacao) return;
            // Deleted even when some steps failed, so game mode then counts as off.
            EsquecerEstado();
        }
    }
}
