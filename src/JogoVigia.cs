using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Text;
using System.Threading;

namespace CydaZo
{
    /// <summary>
    /// Ajudante do Magômetro · Modo Jogo automático.
    ///
    ///   1. liga sozinho quando um jogo conhecido abre aqui no PC;
    ///   2. desliga sozinho quando o jogo que o ligou fecha, ou quando o Modo Jogo
    ///      fica ligado sem jogo aberto.
    /// </summary>
    public static class JogoVigia
    {
        private static string ArqConfig     { get { return Path.Combine(Sistema.PastaDados, "jogos-automatico.txt"); } }
        private static string ArqLigadoPorMim
                                            { get { return Path.Combine(Sistema.PastaDados, "modo-jogo-automatico.txt"); } }

        // ---------- Última partida do Magômetro ----------
        // Uma linha: "jogo|inicio.Ticks|fim.Ticks" — o fim fica vazio se a partida
        // ainda está rolando (ou se o PC desligou no meio e ninguém avisou o fim).
        private static string ArqPartida    { get { return Path.Combine(Sistema.PastaDados, "ultima-partida.txt"); } }

        /// <summary>Em simulação só anota a partida quando a pasta de dados foi trocada
        /// pela variável MAGO_PASTA_DADOS.</summary>
        private static bool PodeAnotar(bool simular) { return !simular || !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("MAGO_PASTA_DADOS")); }

        /// <summary>O jogo abriu: guarda sem dizer fim — a partida está rolando.</summary>
        private static void AnotarInicio(string jogo, bool simular)
        {
            if (!PodeAnotar(simular)) return;
            try
            {
                Directory.CreateDirectory(Sistema.PastaDados);
                // The line is saved as "Name|ticks|" with the display name, not the .exe. The
                // trailing empty field is read back as a session still running.
                File.WriteAllText(ArqPartida, NomeBonito(jogo) + "|" + Agora().Ticks + "|");
            }
            catch { }
        }

        /// <summary>O jogo fechou ou o Magômetro desligou o Modo Jogo.</summary>
        private static void AnotarFim(bool simular)
        {
            if (!PodeAnotar(simular)) return;
            try
            {
                var ultima = UltimaPartida();
                // Only an open session gets an end. Calling this again after the end is written
                // keeps the first end time.
                if (ultima != null && ultima.Item3 == null)
                {
                    File.WriteAllText(ArqPartida, ultima.Item1 + "|" + ultima.Item2.Ticks + "|" + Agora().Ticks);
                }
            }
            catch { }
        }

        /// <summary>A última partida que o Magômetro viu começar, com o nome do jogo bonito.
        /// O fim entra como um Nullable porque a partida pode ainda estar rolando ou ter
        /// acabado sem o Magômetro avisar. Quem mostra trata esse nulo.</summary>
        public static Tuple<string, DateTime, DateTime?> UltimaPartida()
        {
            try
            {
                if (!File.Exists(ArqPartida)) return null;
                var resto = File.ReadAllText(ArqPartida).Trim().Split('|');
                long inicio;
                // The line needs at least the name and a start that parses; anything less counts
                // as no session.
                if (resto.Length < 2 || !long.TryParse(resto[1], out inicio)) return null;
                long fim;
                // An empty or unreadable third field gives a null end.
                DateTime? terminou = (resto.Length > 2 && long.TryParse(resto[2], out fim))
                    ? new DateTime(fim) : (DateTime?)null;
                return Tuple.Create(resto[0], new DateTime(inicio), terminou);
            }
            catch { return null; }
        }
        // Desde quando o jogo não aparece rodando junto do Modo Jogo ligado.
        private static DateTime? SemJogoDesde()
        {
            try
            {
                if (!File.Exists(ArqSemJogo)) return null;
                long ticks;
                return long.TryParse(File.ReadAllText(ArqSemJogo).Trim(), out ticks)
                     ? new DateTime(ticks) : (DateTime?)null;
            }
            catch { return null; }
        }
        private static void MarcarSemJogo(DateTime quando)
        {
            try
            {
                Directory.CreateDirectory(Sistema.PastaDados);
                File.WriteAllText(ArqSemJogo, quando.Ticks.ToString());
            }
            catch { }
        }
        private static void EsquecerSemJogo() { try { File.Delete(ArqSemJogo); } catch { } }
        private static string ArqSemJogo          // desde quando o jogo sumiu da lista
        { get { return Path.Combine(Sistema.PastaDados, "modo-jogo-sem-jogo.txt"); } }
        private static string ArqJogoSumiu
        { get { return Path.Combine(Sistema.PastaDados, "modo-jogo-jogo-sumiu.txt"); } }

        // Desde quando o jogo que ligou o Modo Jogo sumiu da lista.
        private static DateTime? JogoSumiuDesde()
        {
            try
            {
                if (!File.Exists(ArqJogoSumiu)) return null;
                long ticks;
                return long.TryParse(File.ReadAllText(ArqJogoSumiu).Trim(), out ticks)
                     ? new DateTime(ticks) : (DateTime?)null;
            }
            catch { return null; }
        }
        private static void MarcarJogoSumiu(DateTime quando)
        {
            try
            {
                Directory.CreateDirectory(Sistema.PastaDados);
                File.WriteAllText(ArqJogoSumiu, quando.Ticks.ToString());
            }
            catch { }
        }
        private static void EsquecerJogoSumiu() { try { File.Delete(ArqJogoSumiu); } catch { } }

        /// <summary>O recado vira o título e a fala de uma faixa do Magômetro, conforme
        /// o Magômetro ligou o Modo Jogo, viu o jogo fechar ou desligou sozinho.</summary>
        public static string[] ParaFaixa(string recado)
        {
            const string LIGADO = "Modo Jogo ligado para ";
            const string FECHADO = "Você fechou ";
            const string SOZINHO = "Modo Jogo desligado sozinho";

            if (recado.StartsWith(LIGADO))
            {
                // For example, "Modo Jogo ligado para Valorant. Bom jogo!" gives "Valorant".
                string jogo = recado.Substring(LIGADO.Length).Replace(". Bom jogo!", "");
                return new[] { "Modo Jogo ligado", jogo + " · bom jogo!" };
            }
            if (recado.StartsWith(FECHADO))
            {
                // The game name is the text up to the first period. For example, "Você fechou GTA
                // V. Modo..." gives "GTA V".
                string jogo = recado.Substring(FECHADO.Length, recado.IndexOf('.') - FECHADO.Length);
                return new[] { "Modo Jogo desligado", jogo + " fechou · PC voltou ao normal" };
            }
            if (recado.StartsWith(SOZINHO))
            {
                return new[] { "Modo Jogo desligado", "Nenhum jogo aberto · PC voltou ao normal" };
            }
            // Any other message shows as-is under the app name.
            return new[] { "Mago Booster", recado };
        }

        // Os jogos que o Magômetro conhece sem ninguém pedir. O que a pessoa acrescentar
        // na configuração vale junto com estes.
        internal static readonly string[] Padrao = new[] {
            "gta5.exe", "gta5_enhanced.exe", "gtavlauncher.exe",
            "fivem.exe", "fivem_gtaprocess.exe", "fivem_b2802_gtaprocess.exe", "fivem_b3095_gtaprocess.exe",
            "redm.exe", "rdr2.exe",
            "valorant.exe", "valorant-win64-shipping.exe",
            "cs2.exe", "csgo.exe",
            "leagueoflegends.exe", "league of legends.exe",
            "fortniteclient-win64-shipping.exe",
            "robloxplayerbeta.exe",
            "tslgame.exe",
            "r5apex.exe", "r5apex_dx12.exe",
            "dota2.exe", "overwatch.exe", "rainbowsix.exe",
            "rocketleague.exe", "minecraft.windows.exe", "javaw.exe",
            "warzone.exe", "cod.exe", "modernwarfare.exe",
            "ffo3client.exe", "freefire.exe",
            "palworld-win64-shipping.exe", "eldenring.exe", "witcher3.exe",
            "cyberpunk2077.exe", "pointblank.exe", "crossfire.exe",
            "ragemp_v.exe", "altv.exe",
            "ldplayer.exe", "ldplayer9.exe", "bluestacks.exe", "hd-player.exe",
        };

        /// <summary>Quanto tempo o Modo Jogo pode ficar ligado sem jogo aberto antes de
        /// desligar sozinho.</summary>
        public static readonly TimeSpan EsquecidoDepoisDe = TimeSpan.FromMinutes(10);

        // Quanto o jogo que ligou o Modo Jogo tem de ter sumido para o Modo Jogo sair sozinho.
        public static readonly TimeSpan JogoSumiuPor = TimeSpan.FromSeconds(60);

        // Relógio das contas.
        public static Func<DateTime> Agora = () => DateTime.Now;

        /// <summary>
        /// GetTickCount64 counts milliseconds since boot in 64 bits, so it does not wrap like the
        /// 32-bit counter.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        private static extern ulong GetTickCount64();

        // Quando o PC ligou, pelo contador nativo do Windows.
        public static Func<DateTime> LigouOPc = () => DateTime.Now - TimeSpan.FromMilliseconds(GetTickCount64());

        // Uma janela em tela cheia na frente mantém o Modo Jogo ligado.
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool GetWindowRect(IntPtr h, out Retangulo r);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern IntPtr MonitorFromWindow(IntPtr h, int flags);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool GetMonitorInfo(IntPtr m, ref InfoMonitor i);

        [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern int GetClassName(IntPtr h, System.Text.StringBuilder s, int n);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr h, out int pid);

        /// <summary>
        /// These are replaceable delegates, so the timing and window checks can be swapped out when
        /// calling UmaVolta directly.
        /// </summary>
        public static Func<bool> AlgoEmTelaCheia = () =>
        {
            try
            {
                IntPtr h = GetForegroundWindow();
                if (h == IntPtr.Zero) return false;
                var cls = new System.Text.StringBuilder(64);
                GetClassName(h, cls, 64);
                // The desktop shell windows span the whole monitor and would otherwise read as
                // full screen whenever the desktop has focus.
                if (cls.ToString() == "Progman" || cls.ToString() == "WorkerW") return false; // a área de trabalho
                Retangulo r;
                if (!GetWindowRect(h, out r)) return false;
                var mi = new InfoMonitor { Tamanho = System.Runtime.InteropServices.Marshal.SizeOf(typeof(InfoMonitor)) };
                // The flag 2 asks for the nearest monitor, so a window partly off screen still
                // gets a monitor to compare against. Tamanho must hold the struct size before this
                // call or GetMonitorInfo fails.
                if (!GetMonitorInfo(MonitorFromWindow(h, 2), ref mi)) return false;
                // The window must cover the whole monitor rectangle, not just the work area. A
                // maximized window that leaves the taskbar visible therefore does not count as
                // full screen, while a borderless game window does.
                return r.Esq <= mi.Monitor.Esq && r.Topo <= mi.Monitor.Topo
                    && r.Dir >= mi.Monitor.Dir && r.Baixo >= mi.Monitor.Baixo;
            }
            catch { return false; }
        };

        // Programas do dia a dia que, na frente, não contam como jogo.
        private static readonly HashSet<string> ProgramasDoDia = new HashSet<string>(
            new[] { "explorer", "brave", "chrome", "msedge", "firefox", "opera", "vivaldi",
                    "code", "notepad", "notepad++", "winword", "excel", "powerpnt", "outlook", "onenote",
                    "whatsapp", "whatsapp.root", "telegram", "discord", "spotify", "cydazo", "claude",
                    "windowsterminal", "cmd", "powershell", "pwsh", "taskmgr", "applicationframehost",
                    "systemsettings", "searchhost", "mmc", "mspaint", "snippingtool", "acrobat", "acrord32",
                    "photoshop", "capcut" },
            StringComparer.OrdinalIgnoreCase);

        // Até quanto tempo depois de o Modo Jogo ligar um programa na frente parecido
        // com jogo ainda o mantém ligado.
        public static readonly TimeSpan FrenteValeAte = TimeSpan.FromHours(12);

        public static Func<bool> FrenteParecidaComJogo = () =>
        {
            try
            {
                IntPtr h = GetForegroundWindow();
                if (h == IntPtr.Zero) return false;
                int pid;
                GetWindowThreadProcessId(h, out pid);
                // The app's own window in front never keeps Modo Jogo on.
                if (pid == System.Diagnostics.Process.GetCurrentProcess().Id) return false;   // nós mesmos
                using (var p = System.Diagnostics.Process.GetProcessById(pid))
                    return !ProgramasDoDia.Contains(p.ProcessName);
            }
            catch { return false; }
        };

        /// <summary>O que o PC tem aberto agora, com .exe no nome (ex.: "gta5.exe").
        /// O Java só entra quando é o Minecraft.</summary>
        public static List<string> ProcessosAbertos()
        {
            var todos = new List<KeyValuePair<string, int>>();  // nome com .exe + id
            try
            {
                foreach (var p in System.Diagnostics.Process.GetProcesses())
                    using (p)
                    {
                        try { todos.Add(new KeyValuePair<string, int>(p.ProcessName + ".exe", p.Id)); }
                        catch { }   // processo que morreu no meio e outras
                    }
            }
            catch { }
            // Names are computed before the cache is pruned, so PIDs seen this pass keep their
            // cached answer.
            var nomes = NomesDosProcessos(todos, JavaEhMinecraft);
            // Quem fechou deixa de valer: sem isto o cache cresce sem parar.
            var javas = new HashSet<int>(todos.Where(l => l.Key.Equals("javaw.exe", StringComparison.OrdinalIgnoreCase)).Select(l => l.Value));
            // Entries for javaw PIDs no longer running are dropped. A reused PID then gets a fresh
            // WMI query instead of an old answer.
            lock (javaCache)
                foreach (var pid in javaCache.Keys.Where(k => !javas.Contains(k)).ToList()) javaCache.Remove(pid);
            return nomes;
        }

        /// <summary>Quem a lista de processos chama de jogo: o nome sempre com .exe.
        /// O Java entra só quando é o Minecraft, porque programa em Java
        /// abre o tempo todo e ninguém tem isso como jogo.</summary>
        public static List<string> NomesDosProcessos(
            System.Collections.Generic.IEnumerable<KeyValuePair<string, int>> processos,
            Func<int, bool> javaEhMinecraft)
        {
            var nomes = new List<string>();
            foreach (var item in processos)
                if (!item.Key.Equals("javaw.exe", StringComparison.OrdinalIgnoreCase)
                    || javaEhMinecraft(item.Value))
                    nomes.Add(item.Key);
            return nomes;
        }

        /// <summary>A linha de comando cita o Minecraft?</summary>
        public static bool ComandoEhMinecraft(string linhaDeComando)
        {
            return !String.IsNullOrEmpty(linhaDeComando)
                && linhaDeComando.IndexOf("minecraft", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        // Resposta por PID, para não consultar o WMI a cada volta.
        private static readonly Dictionary<int, bool> javaCache = new Dictionary<int, bool>();

        /// <summary>
        /// The lock is not held during the WMI query, so two threads may query the same PID. Both
        /// store the answer for the same command line.
        /// </summary>
        public static bool JavaEhMinecraft(int pid)
        {
            bool ja;
            lock (javaCache)
                if (javaCache.TryGetValue(pid, out ja))
                    return ja;
            bool eminecraft = false;
            try
            {
                using (var m = new ManagementObjectSearcher(
                    "SELECT CommandLine FROM Win32_Process WHERE ProcessId = " + pid))
                    foreach (ManagementObject o in m.Get())
                    {
                        // Only the first result is read; a null CommandLine counts as not
                        // Minecraft.
                        eminecraft = ComandoEhMinecraft(o["CommandLine"] as string);
                        break;
                    }
            }
            catch { }
            lock (javaCache)
                javaCache[pid] = eminecraft;
            return eminecraft;
        }

        /// <summary>Lê a configuração: ligado=0/1 e um .exe por linha.</summary>
        public static ConfigJogoAuto LerConfig()
        {
            var c = new ConfigJogoAuto();
            try
            {
                if (!File.Exists(ArqConfig)) return c;
                foreach (var linha in File.ReadAllLines(ArqConfig))
                {
                    string l = linha.Trim();
                    // Lines starting with # are skipped here and not carried over, so SalvarConfig
                    // rewrites only its own three header lines.
                    if (l.Length == 0 || l.StartsWith("#")) continue;   // comentário livre
                    if (l.StartsWith("ligado=", StringComparison.OrdinalIgnoreCase))
                        c.Ligado = l.Substring(7).Trim() != "0";
                    else if (l.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                        c.Extras.Add(l);
                }
            }
            catch { }
            return c;
        }

        public static void SalvarConfig(ConfigJogoAuto c)
        {
            try
            {
                Directory.CreateDirectory(Sistema.PastaDados);
                var txt = new List<string>
                {
                    "# Modo Jogo automático do Mago Booster.",
                    "# ligado=1 liga sozinho quando um jogo abre; ligado=0 desliga esse automático.",
                    "# Escreva um nome de arquivo .exe por linha para acrescentar jogos seus.",
                    "ligado=" + (c.Ligado ? "1" : "0"),
                };
                // Extras are saved trimmed, and blank ones are dropped.
                txt.AddRange(c.Extras.Where(e => !String.IsNullOrWhiteSpace(e)).Select(e => e.Trim()));
                File.WriteAllLines(ArqConfig, txt, Encoding.UTF8);
            }
            catch { }
        }

        /// <summary>Liga ou desliga só o automático; os jogos que a pessoa acrescentou
        /// continuam lá.</summary>
        public static void Ligar(bool ligado)
        {
            var c = LerConfig();
            c.Ligado = ligado;
            SalvarConfig(c);
        }
        public static bool Ligado() { return LerConfig().Ligado; }

        /// <summary>O nome do jogo para mostrar, a partir do nome do processo.</summary>
        public static string NomeBonito(string exe)
        {
            var e = (exe ?? "").ToLowerInvariant();
            if (e.StartsWith("gta5")) return "GTA V";
            if (e.StartsWith("fivem")) return "FiveM";
            if (e.StartsWith("redm")) return "RedM";
            if (e.StartsWith("rdr2")) return "Red Dead";
            if (e.StartsWith("valorant")) return "Valorant";
            if (e == "cs2.exe" || e == "csgo.exe") return "Counter-Strike";
            if (e.StartsWith("league")) return "League of Legends";
            if (e.StartsWith("fortnite")) return "Fortnite";
            if (e.StartsWith("roblox")) return "Roblox";
            if (e == "tslgame.exe") return "PUBG";
            if (e.StartsWith("r5apex")) return "Apex Legends";
            if (e == "dota2.exe") return "Dota 2";
            if (e == "overwatch.exe") return "Overwatch";
            if (e == "rainbowsix.exe") return "Rainbow Six";
            if (e == "rocketleague.exe") return "Rocket League";
            if (e.StartsWith("minecraft") || e == "javaw.exe") return "Minecraft";
            if (e == "warzone.exe" || e == "cod.exe" || e == "modernwarfare.exe"
                || EhCallOfDuty(e)) return "Call of Duty";
            // The "ff" prefix also covers ffo3client.exe.
            if (e.StartsWith("ff") || e.StartsWith("freefire")) return "Free Fire";
            if (e.StartsWith("ldplayer") || e == "bluestacks.exe" || e == "hd-player.exe") return "emulador";
            var nome = Path.GetFileNameWithoutExtension(exe) ?? "";
            // Unknown names get only their first letter capitalized. For example, "eldenring.exe"
            // gives "Eldenring".
            return nome.Length > 0 ? char.ToUpper(nome[0]) + nome.Substring(1) : nome;
        }

        /// <summary>Call of Duty no padrão cod&lt;número&gt;-cod.exe.</summary>
        private static bool EhCallOfDuty(string exe)
        {
            return System.Text.RegularExpressions.Regex.IsMatch(exe ?? "", @"^cod\d*-cod\.exe$",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        }

        /// <summary>O jogo aberto entre os processos (os do padrão ou os extras da pessoa),
        /// ou null se nenhum, ou se o automático estiver desligado.</summary>
        public static string JogoAberto(IEnumerable<string> processos, ConfigJogoAuto cfg)
        {
            // The automatic mode being off makes every pass see no game, so the off rules still
            // run.
            if (cfg == null || !cfg.Ligado || processos == null) return null;
            var lista = new HashSet<string>(Padrao, StringComparer.OrdinalIgnoreCase);
            foreach (var extra in cfg.Extras)
            {
                string e = (extra ?? "").Trim();
                if (e.Length > 0)
                    lista.Add(e.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? e : e + ".exe");
            }
            foreach (var nome in processos)
            {
                string p = (nome ?? "").Trim();
                if (p.Length == 0) continue;
                // Paths and missing .exe are normalized, so "C:\\x\\gta5" matches "gta5.exe".
                p = Path.GetFileName(p);   // processo chega com o caminho, que não casa a lista
                if (!p.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) p += ".exe";
                // The first match in process order wins, and the name is returned as the process
                // list spelled it.
                if (lista.Contains(p)) return p;
                if (EhCallOfDuty(p)) return p;
            }
            return null;
        }

        /// <summary>O jogo pelo qual o Magômetro ligou o Modo Jogo, ou null.</summary>
        public static string LigadoPorMim()
        {
            try { return File.Exists(ArqLigadoPorMim) ? File.ReadAllText(ArqLigadoPorMim).Trim() : null; }
            catch { return null; }
        }

        public static void MarcarLigadoPorMim(string jogo)
        {
            try
            {
                Directory.CreateDirectory(Sistema.PastaDados);
                File.WriteAllText(ArqLigadoPorMim, jogo);
            }
            catch { }
        }

        public static void EsquecerMarca() { try { File.Delete(ArqLigadoPorMim); } catch { } }

        /// <summary>Uma volta do vigia: liga o Modo Jogo quando um jogo abre; desliga
        /// o que o próprio vigia ligou quando o jogo some; e desliga o que ficou ligado
        /// sem jogo nenhum por tempo demais ou desde antes de o PC ligar.
        /// Devolve o recado para a pessoa, ou null.</summary>
        public static string UmaVolta(bool podePagar, bool simular, IEnumerable<string> processos)
        {
            var cfg = LerConfig();

            string jogo = JogoAberto(processos, cfg);
            string ligadoPorMim = LigadoPorMim();

            if (jogo != null)
            {
                // The clocks are cleared before the podePagar check, so a running game stops both
                // countdowns even when nothing will be turned on.
                EsquecerSemJogo();                       // o jogo voltou: o relógio para
                EsquecerJogoSumiu();
                if (!podePagar) return null;             // sem poder pagar não liga
                if (ligadoPorMim != null) return null;   // já ligamos por este jogo
                // Modo Jogo was already on without the vigia's mark. The game is only announced
                // and recorded, once per game via anunciado, and the mark is not set. When this
                // game closes, the no-mark branch below handles it through the 10-minute rule, not
                // the 60-second rule.
                if (ModoJogo.Ativo())
                {
                    if (String.Equals(anunciado, jogo, StringComparison.OrdinalIgnoreCase)) return null;
                    anunciado = jogo;
                    AnotarInicio(jogo, simular);
                    return "Modo Jogo ligado para " + NomeBonito(jogo) + ". Bom jogo!";
                }

                var ctx = new Contexto { Simulacao = simular, SemHistorico = simular };
                try { ModoJogo.Ativar(cfg == null ? new ConfigModoJogo() : ModoJogo.LerConfig(),
                                      simular ? new List<AppAberto>() : ModoJogo.ListarApps(),
                                      ctx, (t, n, total) => { }); }
                catch (Exception ex)
                {
                    Sistema.Historico("Modo Jogo automático: não consegui ligar (" + ex.Message + ")");
                    return null;
                }
                // The mark is written only after Ativar returned. A failed activation leaves no
                // mark, and the next pass tries again.
                MarcarLigadoPorMim(jogo);
                AnotarInicio(jogo, simular);
                return "Modo Jogo ligado para " + NomeBonito(jogo) + ". Bom jogo!";
            }

            // Jogo não está aberto
            if (anunciado != null) AnotarFim(simular);
            anunciado = null;

            if (ligadoPorMim == null)
            {
                if (!ModoJogo.Ativo())
                {
                    EsquecerSemJogo();                   // nada a desfazer: o relógio não dura
                    return null;
                }
                // Order matters here: full screen, then a game-like foreground, then the clock.
                // Each early exit also resets the clock, so the 10 minutes always count from the
                // last moment nothing looked like a game.
                if (AlgoEmTelaCheia()) { EsquecerSemJogo(); return null; }   // algo em tela cheia na frente
                var agora = JogoVigia.Agora();
                // A game-like foreground program only holds Modo Jogo on for the first 12 hours
                // after it was activated; after that only the timers decide.
                if (FrenteParecidaComJogo() && agora - ModoJogo.AtivoDesde() < FrenteValeAte) { EsquecerSemJogo(); return null; }   // programa parecido com jogo na frente
                var inicio = SemJogoDesde();
                // On the first pass without a game the clock starts now. Modo Jogo then stays on
                // for a full EsquecidoDepoisDe (10 min) of passes before it is turned off.
                if (inicio == null) { MarcarSemJogo(agora); inicio = agora; }   // primeira vez: anota e espera
                // If Modo Jogo was turned on before this boot, it is left over from an earlier
                // session. The check below then skips the 10-minute wait and turns it off on this
                // same pass.
                bool doDiaAnterior = ModoJogo.AtivoDesde() < JogoVigia.LigouOPc();
                if (!doDiaAnterior && agora - inicio.Value < EsquecidoDepoisDe) return null;   // ligado agora, ainda não é hora
                var ctx = new Contexto { Simulacao = simular, SemHistorico = simular };
                try { ModoJogo.Desativar(ctx, (t, n, total) => { }); }
                catch (Exception ex)
                {
                    Sistema.Historico("Modo Jogo automático: não consegui desligar (" + ex.Message + ")");
                    return null;
                }
                EsquecerSemJogo();
                if (!simular) Sistema.Historico("Modo Jogo desligado sozinho: " +
                    (doDiaAnterior ? "o PC reiniciou com ele ligado" : "ligado sem jogo aberto por " + (int)EsquecidoDepoisDe.TotalMinutes + " minutos"));
                return "Modo Jogo desligado sozinho: nenhum jogo aberto. O PC voltou ao normal.";
            }

            // Ligado por nós: desliga quando o jogo que ligou sumiu por tempo bastante.
            int indiceMarcado = -1;
            if (processos != null)
            {
                // Only the file name is compared, without the path and ignoring case, against the
                // name saved by MarcarLigadoPorMim, which is the name JogoAberto returned.
                var vistos = processos.Select(p => Path.GetFileName((p ?? "").Trim())).ToList();
                int i = vistos.FindIndex(p => String.Equals(p, ligadoPorMim, StringComparison.OrdinalIgnoreCase));
                if (i >= 0) indiceMarcado = i;
            }
            if (indiceMarcado >= 0) { EsquecerJogoSumiu(); return null; }   // ainda está lá

            var agoraF = JogoVigia.Agora();
            var sumiu = JogoSumiuDesde();
            if (sumiu == null) { MarcarJogoSumiu(agoraF); sumiu = agoraF; }
            // The game must be missing for a full 60 seconds (JogoSumiuPor) before Modo Jogo is
            // turned off. With 8-second passes that is about 8 passes in a row without the game;
            // any pass that sees it clears the clock.
            if (agoraF - sumiu.Value < JogoSumiuPor) return null;         // pode ser troca de janela
            EsquecerJogoSumiu();

            var ctxFim = new Contexto { Simulacao = simular, SemHistorico = simular };
            // If Desativar throws, the failure is only logged. The mark and the session are still
            // closed below, so the vigia stops tracking this game either way.
            try { ModoJogo.Desativar(ctxFim, (t, n, total) => { }); }
            catch (Exception ex)
            {
                Sistema.Historico("Modo Jogo automático: não consegui desligar (" + ex.Message + ")");
            }

            EsquecerMarca();
            AnotarFim(simular);
            return "Você fechou " + NomeBonito(ligadoPorMim) + ". Modo Jogo desligado e o PC voltou ao normal.";
        }

        /// <summary>
        /// This lives only in memory. After a restart the same running game may be announced and
        /// recorded again.
        /// </summary>
        private static string anunciado = null;   // o jogo que o Magômetro já anunciou

        public static void Vigiar(Func<bool> podePagar, Action<string> avisar, int segundos = 8)
        {
            var t = new Thread(() =>
            {
                while (true)
                {
                    try
                    {
                        // A null podePagar counts as allowed; the loop never runs in simulation.
                        string recado = UmaVolta(podePagar == null || podePagar(), false, ProcessosAbertos());
                        if (recado != null && avisar != null) avisar(recado);
                    }
                    catch { }
                    Thread.Sleep(TimeSpan.FromSeconds(segundos));
                }
            });
            // As a background thread it does not keep the app alive on exit.
            t.IsBackground = true;
            t.Name = "Modo Jogo automatico";
            t.Start();
        }

        /// <summary>
        /// The field order follows the Win32 MONITORINFO layout; reordering breaks GetMonitorInfo.
        /// </summary>
        private struct InfoMonitor
        {
            public int Tamanho;
            public Retangulo Monitor;
            public Retangulo Trabalho;
            public int Flags;
        }

        private struct Retangulo
        {
            public int Esq;
            public int Topo;
            public int Dir;
            public int Baixo;
        }
    }

    /// <summary>Identificação do PC: hash do UUID e do serial da placa; sem eles, do
    /// MachineGuid do Windows; sem nada, do nome da máquina.</summary>
    public static class ImpressaoPC
    {
        private static string cache;
        public static string Gerar()
        {
            // The cache is not locked. Concurrent first calls may each compute the ID, with the
            // same result.
            if (cache != null) return cache;       // igual em toda chamada: não precisa voltar a ler
            var partes = new List<string>();

            string uuid = Wmi("Win32_ComputerSystemProduct", "UUID");      // UUID da placa: o mais firme de todos
            // The letter prefixes keep IDs from different sources apart even if the raw values are
            // equal.
            if (Bom(uuid)) partes.Add("U:" + uuid);
            string bb = Wmi("Win32_BaseBoard", "SerialNumber");           // na placa-mãe
            if (Bom(bb)) partes.Add("B:" + bb);

            // MachineGuid is used only when neither hardware serial passed Bom, so a PC with good
            // serials keeps its ID after a Windows reinstall.
            if (partes.Count == 0)
            {
                // ID da instalação do Windows, lido do registro.
                object iid = Reg.Ler("HKLM\\SOFTWARE\\Microsoft\\Cryptography", "MachineGuid");
                if (iid != null) partes.Add("M:" + iid);
            }
            if (partes.Count == 0)
            {
                partes.Add("N:" + Environment.MachineName);
            }

            using (var sha = System.Security.Cryptography.SHA256.Create())
            {
                byte[] h = sha.ComputeHash(Encoding.UTF8.GetBytes(String.Join("|", partes)));
                // SHA-256 gives 32 bytes, which is 64 hex digits. Keeping 24 digits (12 bytes)
                // makes an ID of 27 characters, for example "PC-" followed by 24 hex digits.
                cache = "PC-" + BitConverter.ToString(h).Replace("-", "").Substring(0, 24);
            }
            return cache;
        }

        // Serial que serve para identificar: nem curto, nem de fábrica genérico, nem só zeros ou Fs.
        private static bool Bom(string s)
        {
            if (String.IsNullOrWhiteSpace(s)) return false;
            s = s.Trim();
            // Serials under 6 characters are treated as placeholders.
            if (s.Length < 6) return false;
            string baixo = s.ToLowerInvariant();
            if (baixo.Contains("default") || baixo.Contains("none")
                || baixo.Contains("to be filled") || baixo.Contains("o.e.m")) return false;
            // For example, "0000-0000" is rejected.
            if (s.Replace("0", "").Replace("-", "").Length == 0) return false;      // tudo zero
            // For example, "FFFFFFFF" is rejected.
            if (s.Replace("F", "").Replace("f", "").Replace("-", "").Length == 0) return false;
            return true;
        }

        private static string Wmi(string classe, string campo)
        {
            try
            {
                using (var s = new System.Management.ManagementObjectSearcher("SELECT " + campo + " FROM " + classe))
                    foreach (System.Management.ManagementObject o in s.Get())
                        return Convert.ToString(o[campo]);
            }
            catch { }
            return null;
        }
    }
}
