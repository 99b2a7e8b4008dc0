/*
 * Decides and shows desktop notices about the license plan, a newer version and PC health, even
 * while the main app is closed. A scheduled task runs RodarVigia, which does nothing while a game
 * or a full-screen window is open. Otherwise it measures disks, junk, video driver age and the
 * last game's peak heat. Separar then picks notices under a named mutex and records each chosen
 * type in avisos.txt before MostrarEsperar shows them. Decidir and AvisoDeSaude read only what
 * they are given, where each record is type=yyyy-MM-dd|detail; those dates hold plan and update
 * notices to once a day and health notices to once a week. CalorDaPartida saves a running game's
 * peak temperatures to its own file, which MedirSaude reads after that game ends.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace CydaZo
{
    // Avisos que aparecem sem abrir o app: plano, atualização e saúde do PC.
    public static class Avisos
    {
        public class Aviso
        {
            /// <summary>
            /// Tipo is also the key in avisos.txt, so each type keeps only its latest date and
            /// detail. For heat, the detail is the game's start ticks.
            /// </summary>
            public string Tipo, Titulo, Texto, Botao, Pedido, Detalhe; // Detalhe diferencia um mesmo tipo (qual disco, qual versão)
            /// <summary>
            /// Separar drops fixed notices while AvisoMago already has one on screen. A fixed
            /// notice also stops MostrarEsperar's 3-minute guard from ending the process.
            /// </summary>
            public bool Fixo; // fica na tela até o dono agir
        }
        /// <summary>
        /// This is a ratio of free space to total size. Example: a 500 GB disk with 40 GB free is
        /// flagged, because 40 &lt; 500 × 0.10 = 50.
        /// </summary>
        public const double DiscoCheio = 0.10;      // sobra menos de 10% do disco
        public const long LixoMuito = 5368709120L;  // 5 GB de lixo
        /// <summary>
        /// These are degrees Celsius compared with &gt;=, so a GPU peak of exactly 85 already
        /// counts as hot.
        /// </summary>
        public const int GpuQuente = 85, CpuQuente = 90;
        public const int DiasEntreAvisosDeSaude = 7; // "uma vez por semana"
        /// <summary>
        /// An expired license keeps getting a notice for up to 7 days past its expiry date.
        /// </summary>
        public const int DiasAntes = 3, DiasDepoisDeVencer = 7;
        /// <summary>
        /// The Local\ prefix limits the mutex to the current logon session.
        /// </summary>
        private static readonly string NomeTrava = @"Local\CydaZoAvisos"; // vigia e app se revezam, nunca correm ao mesmo tempo

        // Com jogo aberto ou algo em tela cheia, nenhum aviso aparece
        public static Func<bool> JogandoAgora = () => { try { return JogoVigia.JogoAberto(JogoVigia.ProcessosAbertos(), JogoVigia.LerConfig()) != null || JogoVigia.AlgoEmTelaCheia(); } catch { return false; } };

        // === A SAÚDE do PC: o que foi medido para decidir os avisos ===
        public class Saude
        {
            /// <summary>
            /// Stays 0 unless CalorDaPartida.Ler matched a finished game, and AvisoDeSaude gives no
            /// heat notice while it is 0.
            /// </summary>
            public long CalorPartida; // partida em que o calor foi anotado (ticks), 0 nunca
            /// <summary>
            /// Only fixed drives that are ready are listed. The letter has its trailing backslash
            /// removed, for example "C:".
            /// </summary>
            public List<Tuple<string, long, long>> Discos = new List<Tuple<string, long, long>>(); // letra, livre, total
            /// <summary>
            /// Stays -1 when junk was skipped this week, failed or timed out; -1 is always below
            /// LixoMuito.
            /// </summary>
            public long Lixo = -1;
            /// <summary>
            /// VideoDias stays -1 when the driver check was skipped or failed.
            /// </summary>
            public string VideoNome = ""; public int VideoDias = -1;
            public string CalorJogo = ""; public int CalorGpu = -1, CalorCpu = -1; // jogo e graus, p/ falar o numero exato
        }
        /// <summary>
        /// Returns at most one notice, in this priority: heat, then the first nearly full disk,
        /// then junk, then an old video driver. Each type is silent for a week after its last
        /// record.
        /// </summary>
        public static Aviso AvisoDeSaude(Saude s, Dictionary<string, string> anotado, DateTime agora)
        {
            if (s == null) return null;
            // The recorded detail must also differ from this game's ticks, so one hot game is
            // reported only once, even after the week passes. When both parts are hot, the GPU
            // goes in the title.
            if (!JaNaSemana(anotado, "calor", agora) && s.CalorPartida != 0 && (s.CalorGpu >= GpuQuente || s.CalorCpu >= CpuQuente)
                && Detalhe(anotado, "calor") != s.CalorPartida.ToString())
                return new Aviso { Tipo = "calor", Pedido = "monitor", Botao = "Ver temperatura", Detalhe = s.CalorPartida.ToString(),
                    Titulo = (s.CalorGpu >= GpuQuente ? "Sua placa de vídeo chegou a " + s.CalorGpu : "Seu processador chegou a " + s.CalorCpu) + " °C",
                    Texto = (s.CalorJogo.Length > 0 ? "Jogando " + s.CalorJogo + ". " : "")
                            + "Poeira e ventoinha fraca esquentam o PC e derrubam o FPS." };
            // Only the first full disk in drive order is returned. Requiring a total above 0 keeps
            // a drive that reports zero size from counting as full.
            if (!JaNaSemana(anotado, "disco", agora))
                foreach (Tuple<string, long, long> d in s.Discos)
                    if (d.Item3 > 0 && d.Item2 < d.Item3 * DiscoCheio)
                        return new Aviso { Tipo = "disco", Pedido = "limpar", Botao = "Limpar", Detalhe = d.Item1,
                            Titulo = "Disco " + d.Item1 + " quase cheio",
                            Texto = "Sobram " + Maquina.Bytes(d.Item2) + " de " + Maquina.Bytes(d.Item3) + ". Uma limpeza libera espaço." };
            if (!JaNaSemana(anotado, "lixo", agora) && s.Lixo >= LixoMuito)
                return new Aviso { Tipo = "lixo", Pedido = "limpar", Botao = "Limpar", Detalhe = s.Lixo.ToString(),
                    Titulo = Maquina.Bytes(s.Lixo) + " de lixo no PC",
                    Texto = "Arquivos temporários e caches que só ocupam espaço." };
            // Months are whole 30-day blocks, so a driver that is 400 days old shows 13 months.
            if (!JaNaSemana(anotado, "driver", agora))
                if (s.VideoDias > Drivers.DiasVideoVelho) // mais de 1 ano
                    return new Aviso { Tipo = "driver", Pedido = "drivers", Botao = "Ver drivers", Detalhe = s.VideoDias.ToString(),
                        Titulo = "Driver de vídeo com " + (s.VideoDias / 30) + " meses",
                        Texto = "Driver novo da " + (s.VideoNome.Length > 0 ? s.VideoNome : "placa de vídeo")
                                + " costuma dar mais FPS e menos travadas." };
            return null;
        }
        /// <summary>
        /// Disks and heat are read on every run. Junk and driver checks are skipped when their type
        /// was noticed within the week, because AvisoDeSaude would ignore the result anyway.
        /// </summary>
        public static Saude MedirSaude(Dictionary<string, string> anotado, DateTime agora)
        {
            Saude s = new Saude();
            // The inner try lets one failing drive be skipped without losing the others. The outer
            // try covers GetDrives itself.
            try { foreach (DriveInfo d in DriveInfo.GetDrives()) try { if (d.DriveType == DriveType.Fixed && d.IsReady) s.Discos.Add(Tuple.Create(d.Name.TrimEnd('\\'), d.AvailableFreeSpace, d.TotalSize)); } catch { } } catch { }
            // o lixo e o mais pesado (varre pastas de cache inteiras), limitado a 20s
            if (!JaNaSemana(anotado, "lixo", agora))
            {
                // Adds up the measured size of each cleanup item that is not manual-only; an item
                // that throws counts as 0.
                Task<long> lx = Task.Run(() => Ferramentas.ItensDeLimpeza().Where(i => !i.SoManual).Sum(i => { try { return i.Medir(); } catch { return 0L; } }));
                // If 20 seconds pass first, Lixo stays -1 and the task's later result is not used.
                try { if (lx.Wait(20000)) s.Lixo = lx.Result; } catch { }
            }
            if (!JaNaSemana(anotado, "driver", agora))
                try { Drivers.VideoDriver v = Drivers.Videos().OrderByDescending(x => x.Dias).FirstOrDefault(); if (v != null) { s.VideoNome = v.Nome; s.VideoDias = v.Dias; } } catch { }
            CalorDaPartida.Ler(s);
            return s;
        }
        /// <summary>
        /// True when the type's recorded date is fewer than 7 days before agora's date. Example: a
        /// record from a Monday silences the type through the following Sunday (6 days) but not the
        /// next Monday (7 days). A missing, short or unparsable record counts as not yet noticed.
        /// </summary>
        public static bool JaNaSemana(Dictionary<string, string> anotado, string tipo, DateTime agora)
        {
            string linha;
            if (anotado == null || !anotado.TryGetValue(tipo, out linha) || linha.Length < 10) return false;
            DateTime dia;
            if (!DateTime.TryParseExact(linha.Substring(0, 10), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out dia)) return false;
            // Both sides are whole dates, so the time of day is ignored.
            return (agora.Date - dia).TotalDays < DiasEntreAvisosDeSaude;
        }
        /// <summary>
        /// Returns the text after the first '|', or "" when the record is missing or has no '|'.
        /// </summary>
        static string Detalhe(Dictionary<string, string> anotado, string tipo)
        {
            string linha;
            if (anotado == null || !anotado.TryGetValue(tipo, out linha) || linha.IndexOf('|') < 0) return "";
            return linha.Substring(linha.IndexOf('|') + 1);
        }
        public static void Pedir(string pedido)
        {
            // Starts the app as a separate process with "--" plus the request, for example
            // --limpar. In test installs it starts the running exe instead of the installed one.
            // Launch errors are swallowed.
            try { Process.Start(new ProcessStartInfo(Instalacao.Teste ? Programa.Exe : Instalacao.ExeFixo, "--" + pedido) { UseShellExecute = false }); } catch { }
        }
        // Primeira linha não vazia das notas da versao nova, sem o marcador de bala
        static string PrimeiraLinha(string notas)
        {
            // Falls back to a fixed line when the notes are null, empty or only bullet marks.
            string l = (notas ?? "").Split('\n').Select(x => x.Trim().TrimStart('-', '•', '*').Trim()).FirstOrDefault(x => x.Length > 0);
            return l == null ? "Atualizar leva poucos segundos e sua chave continua." : l;
        }
        static string Arquivo { get { return Path.Combine(Sistema.PastaDados, "avisos.txt"); } }
        /// <summary>
        /// Splits each line at its first '=' and trims key and value. Lines without a key are
        /// skipped, and a later duplicate key overwrites an earlier one. A missing or unreadable
        /// file gives an empty dictionary.
        /// </summary>
        public static Dictionary<string, string> LerAnotado()
        {
            Dictionary<string, string> d = new Dictionary<string, string>();
            try
            {
                foreach (string l in File.ReadAllLines(Arquivo))
                {
                    int k = l.IndexOf('=');
                    if (k > 0) d[l.Substring(0, k).Trim()] = l.Substring(k + 1).Trim();
                }
            }
            catch { }
            return d;
        }
        /// <summary>
        /// Reads the whole file, replaces one key and rewrites it, so other types keep their
        /// records. The yyyy-MM-dd prefix is what jaHoje and JaNaSemana parse.
        /// </summary>
        public static void Anotar(string tipo, string detalhe, DateTime agora)
        {
            try
            {
                Dictionary<string, string> d = LerAnotado();
                d[tipo] = agora.ToString("yyyy-MM-dd") + "|" + (detalhe ?? ""); // data|detalhe: qual disco foi avisado
                Directory.CreateDirectory(Sistema.PastaDados);
                File.WriteAllLines(Arquivo, d.Select(x => x.Key + "=" + x.Value));
            }
            catch { }
        }
        // Separa os avisos sob a trava e anota o que vai aparecer.
        public static List<Aviso> Separar(Licenciamento.Estado lic, Novidade novidade, DateTime agora, Saude saude = null)
        {
            Mutex m = null;
            bool entrei = false;
            try
            {
                m = new Mutex(false, NomeTrava);
                // Waits up to 5 seconds but goes on even without the lock; entrei then stays
                // false, so finally skips the release. An abandoned mutex still hands ownership to
                // this thread.
                try { entrei = m.WaitOne(5000); } catch (AbandonedMutexException) { entrei = true; }
                // Runs before Decidir, whose expired-plan texts depend on the state it records.
                TesteGratis.AnotarVencida(lic);
                List<Aviso> achados = Decidir(lic, novidade, LerAnotado(), agora, saude);
                // Fixed notices are removed before recording, so an update held back here is not
                // marked as given and can come back later the same day.
                if (AvisoMago.FixoNaTela()) achados.RemoveAll(delegate(Aviso a) { return a.Fixo; });
                // Records happen before anything is shown. When a notice has no detail, the detail
                // is the version for updates and otherwise the license key.
                foreach (Aviso a in achados)
                    Anotar(a.Tipo, a.Detalhe ?? (a.Tipo == "atualizacao" && novidade != null ? novidade.Versao.ToString()
                        : (lic != null ? lic.Chave : "")), agora);
                return achados;
            }
            catch { return new List<Aviso>(); }
            finally { if (m != null) { if (entrei) try { m.ReleaseMutex(); } catch { } m.Dispose(); } }
        }
        // === A ESCOLHA PURA, testável: que avisos merecem aparecer agora ===
        // Não fala com internet nem com disco: recebe tudo pronto e devolve a lista.
        public static List<Aviso> Decidir(Licenciamento.Estado lic, Novidade novidade, Dictionary<string, string> anotado, DateTime agora, Saude saude = null)
        {
            List<Aviso> r = new List<Aviso>();
            string hoje = agora.ToString("yyyy-MM-dd");
            // "Today" means a record whose value starts with today's date followed by '|'.
            Func<string, bool> jaHoje = tipo => anotado != null && anotado.ContainsKey(tipo) && anotado[tipo].StartsWith(hoje + "|");
            if (lic != null && lic.Chave.Length > 0 && lic.ExpiraEm.HasValue && !jaHoje("plano"))
            {
                // Counts whole local calendar days. Example: at 23:00 today, an expiry at 01:00
                // tomorrow gives 1, not 0.
                int diasRestantes = (int)(lic.ExpiraEm.Value.ToLocalTime().Date - lic.Agora.ToLocalTime().Date).TotalDays;
                // A trial warns only on its last day and the day before. A paid plan warns from 3
                // days out. A negative count falls through to the expired check.
                if (lic.Tipo == EstadoLicenca.Teste && diasRestantes <= 1 && diasRestantes >= 0)
                    r.Add(new Aviso { Tipo = "plano", Pedido = "renovar", Botao = "Assinar", Titulo = diasRestantes == 0 ? "Seu teste grátis acaba hoje" : "Seu teste grátis acaba amanhã", Texto = "Assine para continuar com o PC otimizado." });
                else if (lic.Tipo == EstadoLicenca.Ativa && diasRestantes <= 3 && diasRestantes >= 0)
                    r.Add(new Aviso { Tipo = "plano", Pedido = "renovar", Botao = "Renovar",
                        Titulo = diasRestantes == 1 ? "Seu plano vence amanhã" : (diasRestantes == 0 ? "Seu plano vence hoje" : "Seu plano vence em " + diasRestantes + " dias"),
                        Texto = "Quando vencer, o Mago desfaz as otimizações e seu PC volta a ficar lento como estava antes. Renove em 1 clique e continue voando." });
                // Venceu: avisa por até 7 dias, e no plano pago também enquanto dura a cortesia
                else if (lic.Tipo == EstadoLicenca.Vencida && (diasRestantes < 0 && -diasRestantes <= DiasDepoisDeVencer || (!lic.Teste && (diasRestantes == 0 || !TesteGratis.PassouCortesiaPaga(lic)))))
                    r.Add(new Aviso { Tipo = "plano", Pedido = "renovar", Botao = "Renovar",
                        Titulo = lic.Teste ? "Seu teste grátis acabou" : "Seu plano venceu",
                        Texto = lic.Teste ? "As funções pagas pararam. Renove para voltar."
                            : (TesteGratis.JaDesfeito(lic.Chave) ? "O plano venceu e o Mago desfez as otimizações, seu PC voltou ao estado de antes. Renove a chave e tudo volta a funcionar rápido na hora."
                            : (TesteGratis.PassouCortesiaPaga(lic) || lic.ReversaoPausada ? "As funções pagas pararam. Renove para voltar."
                            : "Você tem 1 dia de cortesia: renove hoje e nada muda no seu PC. Amanhã, sem renovar, o Mago desfaz tudo que otimizou e a lentidão volta. Não deixe para depois.")) });
            }
            // This notice is fixed, so it stays on screen until the user acts on it.
            if (novidade != null && novidade.Versao > AutoAtualizacao.VersaoAtual && !jaHoje("atualizacao"))
                r.Add(new Aviso { Tipo = "atualizacao", Pedido = "atualizar", Botao = "Atualizar", Fixo = true,
                    Titulo = "Nova versão do Mago Booster: v" + novidade.Nome, Texto = PrimeiraLinha(novidade.Notas) });
            // The health notice, if any, always goes last.
            Aviso daSaude = AvisoDeSaude(saude, anotado, agora);
            if (daSaude != null) r.Add(daSaude);
            return r;
        }

        // === A VIGIA: roda pela tarefa agendada, mede, decide e mostra ===
        public static int RodarVigia()
        {
            // Every path returns 0, including the one that shows notices.
            if (JogandoAgora()) return 0;
            Licenciamento.Estado lic = Licenciamento.Atual();
            string erro;
            Novidade novidade = null;
            try { novidade = AutoAtualizacao.Procurar(out erro); } catch { }
            // MedirSaude reads the records outside the mutex; Separar reads them again under the
            // lock before deciding.
            List<Aviso> achados = Separar(lic, novidade, DateTime.Now, MedirSaude(LerAnotado(), DateTime.Now));
            if (achados.Count == 0) return 0;
            // Blocks until MostrarEsperar's app shuts down.
            MostrarEsperar(achados, Pedir);
            return 0;
        }

        // === MOSTRAR e esperar: uma janela por aviso, o programa acaba quando a pilha esvazia ===
        internal static void MostrarEsperar(List<Aviso> l, Action<string> botao)
        {
            // Closing windows alone does not end the app; it ends through PilhaVazia or the guard
            // timer.
            Application app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
            AvisoMago.PilhaVazia += delegate { app.Shutdown(); };
            AvisoMago.EsconderAgora = JogandoAgora;
            // The display is queued, so it runs only after app.Run starts the dispatcher loop.
            app.Dispatcher.BeginInvoke(new Action(delegate
            {
                foreach (Aviso a in l)
                {
                    // Copied into a local variable on each pass, so each button's delegate keeps
                    // its own request.
                    string pedido = a.Pedido;
                    AvisoMago.Mostrar(a.Titulo, a.Texto, a.Botao, delegate { botao(pedido); }, a.Fixo);
                }
            }));
            // sem aviso fixo na tela, a instância some sozinha em até 3 min
            DispatcherTimer guarda = new DispatcherTimer { Interval = TimeSpan.FromMinutes(3) };
            // Checked every 3 minutes; a fixed notice on screen keeps the process alive.
            guarda.Tick += delegate { if (!AvisoMago.NaTela.Any(o => o.Fixo)) app.Shutdown(); };
            guarda.Start();
            app.Run();
        }
        // === A BANDEJA: achou atualização, mostra o aviso ===
        public static void AtualizacaoPelaBandeja(Novidade n)
        {
            // Separar gets no license and no health data here, so the only notice it can return is
            // the update notice.
            if (JogandoAgora()) return;
            AvisoMago.EsconderAgora = JogandoAgora;
            foreach (Aviso a in Separar(null, n, DateTime.Now))
            {
                string pedido = a.Pedido;
                AvisoMago.Mostrar(a.Titulo, a.Texto, a.Botao, delegate { Pedir(pedido); }, a.Fixo);
            }
        }
        /// <summary>
        /// Quotes are removed because the name is placed inside a quoted schtasks argument.
        /// </summary>
        public static string NomeTarefa { get { string v = Environment.GetEnvironmentVariable("MAGO_NOME_AVISOS"); return string.IsNullOrEmpty(v) ? "CydaZo avisos" : v.Replace("\"", ""); } }
        public static bool TemTarefa()
        {
            string s;
            // schtasks exits with 0 when the task exists.
            return Sistema.Rodar("schtasks.exe", "/query /tn \"" + NomeTarefa + "\"", out s) == 0;
        }
        // Recria a tarefa quando ela não existe ou aponta para outro exe
        public static void GarantirTarefa(string exe)
        {
            try
            {
                string cur;
                // The query returns XML, so the exe path is escaped the same way before it is
                // searched for.
                if (Sistema.Rodar("schtasks.exe", "/query /tn \"" + NomeTarefa + "\" /xml", out cur) == 0 && cur.Contains(System.Security.SecurityElement.Escape(exe))) return;
                CriarTarefa(exe);
            }
            catch { }
        }
        /// <summary>
        /// Returns null on success, or otherwise schtasks' output or the exception message.
        /// </summary>
        public static string CriarTarefa(string exe)
        {
            string usuario = System.Security.Principal.WindowsIdentity.GetCurrent().Name;
            // The task runs at the current user's logon after 2 minutes and repeats every 3 hours.
            // IgnoreNew keeps a single instance, and each run is capped at 5 minutes.
            string xml = "<?xml version=\"1.0\" encoding=\"UTF-16\"?>\r\n" +
                "<Task version=\"1.2\" xmlns=\"http://schemas.microsoft.com/windows/2004/02/mit/task\">\r\n" +
                "  <RegistrationInfo><Description>Mago Booster: avisa do plano e das atualizações, mesmo com o app fechado</Description></RegistrationInfo>\r\n" +
                "  <Triggers><LogonTrigger><Enabled>true</Enabled><UserId>" + System.Security.SecurityElement.Escape(usuario) + "</UserId><Delay>PT2M</Delay>"
                // A cada 3 horas, sem tempo limite de duração: fica ligado desde o login até desligar
                + "<Repetition><Interval>PT3H</Interval><StopAtDurationEnd>false</StopAtDurationEnd></Repetition></LogonTrigger></Triggers>\r\n" +
                "  <Principals><Principal id=\"Author\"><UserId>" + System.Security.SecurityElement.Escape(usuario) + "</UserId><LogonType>InteractiveToken</LogonType><RunLevel>LeastPrivilege</RunLevel></Principal></Principals>\r\n" +
                "  <Settings><MultipleInstancesPolicy>IgnoreNew</MultipleInstancesPolicy><DisallowStartIfOnBatteries>false</DisallowStartIfOnBatteries><StopIfGoingOnBatteries>false</StopIfGoingOnBatteries><StartWhenAvailable>true</StartWhenAvailable><ExecutionTimeLimit>PT5M</ExecutionTimeLimit><Priority>7</Priority>"
                + "<IdleSettings><StopOnIdleEnd>false</StopOnIdleEnd><RestartOnIdle>false</RestartOnIdle></IdleSettings></Settings>\r\n" +
                "  <Actions Context=\"Author\"><Exec><Command>" + System.Security.SecurityElement.Escape(exe) + "</Command><Arguments>--avisos</Arguments></Exec></Actions>\r\n</Task>\r\n";
            // A unique temp name keeps parallel calls from clashing; finally deletes the file.
            string arq = Path.Combine(Path.GetTempPath(), "mago-avisos-" + Guid.NewGuid().ToString("N") + ".xml");
            try
            {
                // Written as UTF-16 to match the encoding the XML header declares.
                File.WriteAllText(arq, xml, System.Text.Encoding.Unicode);
                string saida;
                // schtasks decide qual conta roda e com qual privilégio pelo próprio XML (RunLevel e LogonType acima)
                return Sistema.Rodar("schtasks.exe", "/create /tn \"" + NomeTarefa + "\" /xml \"" + arq + "\" /f", out saida) == 0 ? null : saida;
            }
            catch (Exception ex) { return ex.Message; }
            finally { try { File.Delete(arq); } catch { } }
        }
    }

    // === O CALOR da partida: guarda o pico de temperatura enquanto o jogo roda ===
    public static class CalorDaPartida
    {
        /// <summary>
        /// This state lives only in this process; the file carries it over to the scheduled run.
        /// </summary>
        static long partida; static string jogo = ""; static int gpu = -1, cpu = -1; // memória só pra esta partida
        static string Arquivo { get { return Path.Combine(Sistema.PastaDados, "calor-partida.txt"); } }
        /// <summary>
        /// Keeps the peak readings while a game is running and resets them when a new game starts.
        /// Readings of 130 or more are ignored.
        /// </summary>
        public static void Medir(int tempGpu, int tempCpu)
        {
            try
            {
                Tuple<string, DateTime, DateTime?> ultima = JogoVigia.UltimaPartida();
                if (ultima == null || ultima.Item3.HasValue) return; // só com a partida em andamento
                long id = ultima.Item2.Ticks;
                if (id != partida) { partida = id; jogo = ultima.Item1; gpu = -1; cpu = -1; }
                bool sobe = false;
                if (tempGpu > gpu && tempGpu < 130) { gpu = tempGpu; sobe = true; }
                if (tempCpu > cpu && tempCpu < 130) { cpu = tempCpu; sobe = true; }
                if (!sobe) return;
                Directory.CreateDirectory(Sistema.PastaDados);
                // The file is rewritten only when a new peak is reached.
                File.WriteAllText(Arquivo, partida + "|" + jogo + "|" + gpu + "|" + cpu);
            }
            catch { }
        }
        /// <summary>
        /// Fills s only when the file's id equals the ticks of the last game, that game has ended,
        /// and it ended no more than 3 days ago.
        /// </summary>
        public static void Ler(Avisos.Saude s)
        {
            try
            {
                Tuple<string, DateTime, DateTime?> ultima = JogoVigia.UltimaPartida();
                // só a partida já encerrada, de no máximo 3 dias atrás
                if (ultima == null || !ultima.Item3.HasValue || DateTime.Now - ultima.Item3.Value > TimeSpan.FromDays(3) || !File.Exists(Arquivo)) return;
                string[] f = File.ReadAllText(Arquivo).Trim().Split('|'); // partida|jogo|graus_gpu|graus_cpu
                int g, c; long id;
                // Too few fields, a non-numeric value or a different game id leaves s unchanged.
                if (f.Length < 4 || !long.TryParse(f[0], out id) || id != ultima.Item2.Ticks
                    || !int.TryParse(f[2], out g) || !int.TryParse(f[3], out c)) return;
                s.CalorPartida = id; s.CalorJogo = f[1]; s.CalorGpu = g; s.CalorCpu = c;
            }
            catch { }
        }
    }
}
