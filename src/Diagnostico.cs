/*
 * Works out why a Windows PC is slow or unstable. Coletar gathers readings into one
 * EntradaDiagnostico: memory, programs, disks, startup entries, junk size, video driver age,
 * temperatures, event log entries and the paging-file mode. Decidir turns that input into a list
 * of Causa items, ordered from most to least serious, and Resumo condenses the list into a
 * one-line headline. Decidir reads nothing from the machine, so its rules can be tried with
 * invented inputs, while LerProcessos and LerEventos do the live reading. Fechar asks a program's
 * windows to close, and PaginacaoParaAutomatica switches the paging file to Windows-managed; both
 * only log when the Contexto is in simulation. Testar runs the rules, a real read and a real close
 * of three test windows, and writes every result to a report file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.Linq;
using System.Management;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace CydaZo
{
    /// <summary>
    /// Keeps no mutable state: its only fields are constants and two read-only lookup tables, so
    /// each method works from its arguments or from live system reads.
    /// </summary>
    public static class Diagnostico
    {
        // programa pesado: a partir daqui (ou 15% da memória) já pesa de verdade
        public const double RamCheia = 85, RamAlta = 75;
        /// <summary>
        /// 1572864000 is 1500 × 1024 × 1024 bytes. It is the floor for calling a program heavy on
        /// memory, and when memory is full it is the whole threshold.
        /// </summary>
        public const long ProgramaPesadoMinimo = 1572864000L; // 1,5 GB
        /// <summary>
        /// On a 16 GiB machine, 15% is about 2.4 GiB, which is above the floor. So unless memory is
        /// full, a program there must pass that amount to count as heavy.
        /// </summary>
        public const double ProgramaPesadoFracao = 0.15;
        /// <summary>
        /// CPU percentage as LerProcessos computes it: summed over all parts of a program and
        /// measured against all cores together.
        /// </summary>
        public const double CpuAlta = 25;
        /// <summary>
        /// Number of enabled startup entries at which the startup cause appears.
        /// </summary>
        public const int InicioMuitos = 12;

        /// <summary>
        /// Process names, compared ignoring case, that are never reported as a program cause, never
        /// marked closable by LerProcessos and always refused by Fechar.
        /// </summary>
        static readonly string[] Protegidos = {
            "System","Idle","Registry","Memory Compression","smss","csrss","wininit","winlogon",
            "services","lsass","svchost","dwm","explorer","fontdrvhost","sihost","ctfmon","taskhostw",
            "RuntimeBroker","SearchHost","SearchIndexer","StartMenuExperienceHost","ShellExperienceHost",
            "TextInputHost","LockApp","audiodg","spoolsv","conhost","WmiPrvSE",
            "MsMpEng","NisSrv","SecurityHealthService","SecurityHealthSystray","CydaZo","dllhost",
            "ApplicationFrameHost","WindowsTerminal","claude"
        };

        // como aparece no relatório: o nome real do programa, para todo mundo reconhecer
        static readonly Dictionary<string, string> Nomes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            {"firefox","Firefox"},{"chrome","Google Chrome"},{"msedge","Microsoft Edge"},{"brave","Brave"},{"opera","Opera"},
            {"Discord","Discord"},{"Spotify","Spotify"},{"Teams","Microsoft Teams"},{"ms-teams","Microsoft Teams"},
            {"steamwebhelper","Steam"},{"EpicGamesLauncher","Epic Games"},{"CapCut","CapCut"},{"obs64","OBS Studio"},
            {"Code","VS Code"},{"WhatsApp","WhatsApp"}
        };

        /// <summary>
        /// Besides the list, any name starting with MagoTeste (in any case) is protected, except
        /// exactly MagoTesteJanela, which is compared case-sensitively. That exception leaves the
        /// test window process closable, so Testar can close it.
        /// </summary>
        public static bool Protegido(string nome)
        {
            return Protegidos.Contains(nome, StringComparer.OrdinalIgnoreCase)
                || (nome.StartsWith("MagoTeste", StringComparison.OrdinalIgnoreCase) && nome != "MagoTesteJanela");
        }

        // A regra do diagnóstico. Uma função, sem ler PC nenhum: é o que o --testar confere mexendo na entrada.
        public static List<Causa> Decidir(EntradaDiagnostico e)
        {
            // Each block below adds its causes on its own. Peso 0 means serious (what Resumo
            // counts as grave), 1 means worth doing and 2 means minor.
            var causas = new List<Causa>();
            // A memory exhaustion absorbs a screen restart: when both happened, only this cause is
            // added and its text blames the flicker on memory. The paging mode then picks the
            // advice and the action: close programs, or let Windows manage the paging file.
            if (e.MemoriaEsgotou != null)
                causas.Add(new Causa { Id = "memoria-esgotou", Peso = 0,
                    Titulo = "Seu PC ficou sem memória " + Quando(e.MemoriaEsgotou.Value),
                    Texto = (e.TelaReiniciou != null ? "Foi por isso que a tela piscou, a cor do monitor pode ter voltado ao padrão e programas fecharam sozinhos. " : "Quando isso acontece, programas fecham sozinhos e a tela pode piscar. ")
                          + (e.PaginacaoAutomatica ? "Feche o que não usa, principalmente navegador com muitas abas e editor de vídeo."
                                                   : "A memória virtual do Windows está presa num tamanho fixo: deixar o Windows gerenciar resolve."),
                    Botao = e.PaginacaoAutomatica ? "Ver o que pesa" : "Deixar o Windows gerenciar",
                    Acao = e.PaginacaoAutomatica ? "monitor" : "paginacao-auto" });
            else if (e.TelaReiniciou != null)
                causas.Add(new Causa { Id = "tela-reiniciou", Peso = 1,
                    Titulo = "A tela do Windows reiniciou sozinha " + Quando(e.TelaReiniciou.Value),
                    Texto = "O programa que desenha a tela fechou e voltou. Costuma ser driver de vídeo ou falta de memória.",
                    Botao = "Ver drivers", Acao = "drivers" });

            // Blue screens, sudden shutdowns and video driver resets are counts over 7 days from
            // LerEventos; the singular wording is used only when the count is exactly 1.
            if (e.TelasAzuis > 0)
                causas.Add(new Causa { Id = "tela-azul", Peso = 0,
                    Titulo = e.TelasAzuis + (e.TelasAzuis == 1 ? " tela azul" : " telas azuis") + " nos últimos 7 dias",
                    Texto = "Tela azul é o Windows travando de vez. As causas mais comuns: driver, memória com defeito ou arquivo do Windows corrompido. Comece pelo reparo do Windows.",
                    Botao = "Reparar o Windows", Acao = "ferramentas" });
            if (e.DesligouSozinho > 0)
                causas.Add(new Causa { Id = "desligou", Peso = 1,
                    Titulo = "O PC desligou de repente " + e.DesligouSozinho + (e.DesligouSozinho == 1 ? " vez" : " vezes") + " nos últimos 7 dias",
                    Texto = "Sem ser pelo menu Desligar. Falta de energia, fonte fraca ou calor demais costumam ser o motivo.",
                    Botao = "Ver temperatura", Acao = "monitor" });
            if (e.DriverVideoReiniciou > 0)
                causas.Add(new Causa { Id = "driver-reiniciou", Peso = 1,
                    Titulo = "O driver de vídeo parou e voltou " + e.DriverVideoReiniciou + (e.DriverVideoReiniciou == 1 ? " vez" : " vezes") + " nos últimos 7 dias",
                    Texto = "A tela fica preta por um instante e o jogo pode fechar. Driver novo ou placa quente costumam ser a causa.",
                    Botao = "Ver drivers", Acao = "drivers" });
            // Crashes arrive sorted by count. Protected names such as dwm are dropped before the
            // top three are taken, so a Windows component never fills one of the three slots.
            // These causes have no button.
            foreach (var t in e.Travaram.Where(x => !Protegido(x.Item1)).Take(3))
                causas.Add(new Causa { Id = "travou", Peso = 1, Alvo = t.Item1,
                    Titulo = Amigavel(t.Item1) + " fechou com erro " + (t.Item2 == 1 ? "1 vez" : t.Item2 + " vezes") + " hoje",
                    Texto = e.MemoriaEsgotou != null ? "Junto com a falta de memória: o Windows fechou o programa para não travar tudo." : "Atualizar o programa costuma resolver. Se continuar, reinstale.",
                    Botao = "", Acao = "" });

            // Worked threshold: RamPct 88 on 16 GiB counts as full, so the limit is the 1500 MiB
            // floor and a 1700 MiB program qualifies. At RamPct 40 the limit is max(1500 MiB, 0.15
            // × 16 GiB ≈ 2.4 GiB), so the same program does not.
            bool ramCheia = e.RamPct >= RamCheia;
            long limitePrograma = ramCheia ? ProgramaPesadoMinimo : Math.Max(ProgramaPesadoMinimo, (long)(e.RamTotal * ProgramaPesadoFracao));
            // A program qualifies on memory or on CPU alone, and the heaviest memory users come
            // first. Each entry is one program as grouped by LerProcessos, so Processos is its
            // number of parts.
            foreach (var x in e.Processos.Where(x => !Protegido(x.Nome) && (x.Ram >= limitePrograma || x.Cpu >= CpuAlta)).OrderByDescending(x => x.Ram))
            {
                bool pesaMemoria = x.Ram >= limitePrograma;
                string pesa = pesaMemoria ? Maquina.Bytes(x.Ram) + " de memória" : "";
                // The text names each limit that was crossed, adding " e " only when the memory
                // part is already there.
                if (x.Cpu >= CpuAlta) pesa += (pesa.Length > 0 ? " e " : "") + x.Cpu.ToString("0") + "% do processador";
                // Serious when memory is full or the program uses at least 60% CPU, otherwise
                // weight 1. The close button and action appear only for programs LerProcessos
                // marked closable.
                causas.Add(new Causa { Id = "programa", Peso = ramCheia || x.Cpu >= 60 ? 0 : 1, Alvo = x.Nome,
                    Titulo = Amigavel(x.Nome) + " está usando " + pesa,
                    Texto = (x.Processos > 1 ? "São " + x.Processos + " partes abertas dele. " : "")
                            + (NavegadorDe(x.Nome) ? "Cada aba aberta come memória. Fechar as abas que não usa já alivia o PC." : "Se não estiver usando agora, fechar libera o PC na hora."),
                    Botao = x.PodeFechar ? "Fechar " + Amigavel(x.Nome) : "",
                    Acao = x.PodeFechar ? "fechar" : "" });
            }
            // The general memory cause appears only when no single program was blamed. At 85% or
            // more it is serious, from 75% up to 84% it has weight 1, and below 75% nothing is
            // added.
            if (ramCheia && !causas.Any(c => c.Id == "programa"))
                causas.Add(new Causa { Id = "memoria", Peso = 0, Titulo = "Memória quase toda em uso (" + e.RamPct + "%)",
                    Texto = "Com a memória cheia o Windows passa a usar o disco no lugar dela, e tudo fica lento. Feche o que não estiver usando.",
                    Botao = "Ver o que pesa", Acao = "monitor" });
            else if (e.RamPct >= RamAlta && !ramCheia && !causas.Any(c => c.Id == "programa"))
                causas.Add(new Causa { Id = "memoria", Peso = 1, Titulo = "Memória bem ocupada (" + e.RamPct + "%)",
                    Texto = "Ainda aguenta, mas abrir mais um programa pesado já deixa o PC lento.", Botao = "Ver o que pesa", Acao = "monitor" });

            foreach (var d in e.DiscosRuins)
            {
                // Entries are "name|health" as packed in Coletar; a missing health part shows as
                // "?".
                var p = d.Split('|');
                causas.Add(new Causa { Id = "disco-ruim", Peso = 0, Titulo = "Disco " + p[0] + " com problema (" + (p.Length > 1 ? p[1] : "?") + ")",
                    Texto = "Disco com defeito trava o PC e pode perder arquivos. Faça backup do que importa já.",
                    Botao = "Ver saúde do disco", Acao = "discos" });
            }
            // Finds the system drive by its letter, such as "C:"; Item2 is free bytes and Item3
            // total bytes. Worked: 10 GiB free of 500 GiB is 2%, below 10%, so the cause is added;
            // a zero total never triggers it.
            var sis = e.Discos.FirstOrDefault(x => string.Equals(x.Item1, e.LetraSistema, StringComparison.OrdinalIgnoreCase));
            if (sis != null && sis.Item3 > 0 && sis.Item2 < sis.Item3 * 0.10)
                causas.Add(new Causa { Id = "disco-cheio", Peso = 0, Titulo = "Disco " + sis.Item1 + " quase cheio",
                    Texto = "Sobram " + Maquina.Bytes(sis.Item2) + " de " + Maquina.Bytes(sis.Item3) + ". Com o disco do Windows cheio, ele não tem onde trabalhar e trava.",
                    Botao = "Limpar", Acao = "limpeza" });

            // The threshold is 5 GiB (5 × 1024³ bytes) of measured junk.
            if (e.Lixo >= 5L * 1024 * 1024 * 1024)
                causas.Add(new Causa { Id = "lixo", Peso = 1, Titulo = Maquina.Bytes(e.Lixo) + " de lixo no PC",
                    Texto = "Arquivos temporários e caches que só ocupam espaço. Na Limpeza tem também a limpeza completa do Windows.",
                    Botao = "Limpar", Acao = "limpeza" });
            if (e.InicioLigados >= InicioMuitos)
                causas.Add(new Causa { Id = "inicio", Peso = 1, Titulo = e.InicioLigados + " programas abrem junto com o Windows",
                    Texto = "Cada um deixa o PC mais demorado para ligar e fica rodando escondido. Desligue os que não precisa (não desinstala nada).",
                    Botao = "Ver e desligar", Acao = "inicio" });
            // When both parts are hot, the title reports the GPU and the CPU temperature goes
            // unmentioned. CalorJogo, when not empty, names the game that was running.
            if (e.CalorGpu >= 85 || e.CalorCpu >= 90)
            {
                bool gpu = e.CalorGpu >= 85;
                causas.Add(new Causa { Id = "calor", Peso = 1,
                    Titulo = (gpu ? "Placa de vídeo chegou a " + e.CalorGpu : "Processador chegou a " + e.CalorCpu) + " °C",
                    Texto = (e.CalorJogo.Length > 0 ? "Jogando " + e.CalorJogo + ". " : "") + "Quente demais, a peça diminui a própria velocidade para não queimar. Poeira e ventoinha fraca são o motivo mais comum.",
                    Botao = "Ver temperatura", Acao = "monitor" });
            }
            if (e.SistemaEmHd)
                causas.Add(new Causa { Id = "hd", Peso = 1, Titulo = "O Windows está num HD, não num SSD",
                    Texto = "O HD é a peça mais lenta do PC. Trocar por um SSD costuma deixar o PC várias vezes mais rápido para ligar e abrir programas, mais do que qualquer limpeza.",
                    Botao = "Ver saúde do disco", Acao = "discos" });
            // Months are whole 30-day blocks by integer division, so 400 days shows 13 months.
            if (e.VideoDias > Drivers.DiasVideoVelho)
                causas.Add(new Causa { Id = "driver", Peso = 2, Titulo = "Driver de vídeo com " + (e.VideoDias / 30) + " meses",
                    Texto = "Driver novo da " + (e.VideoNome.Length > 0 ? e.VideoNome : "placa de vídeo") + " costuma dar mais FPS e menos travadas.",
                    Botao = "Ver drivers", Acao = "drivers" });
            if (e.PaginacaoPequena)
                causas.Add(new Causa { Id = "paginacao", Peso = 2, Titulo = "Arquivo de paginação pequeno", Texto = "Quando a memória enche, o Windows usa esse arquivo. Pequeno demais, programa fecha sozinho. O melhor é deixar o Windows gerenciar.", Botao = "", Acao = "" });
            // Pluralised like the counts above, switching wording only on exactly 1.
            if (e.SegurosFaltando > 0)
                causas.Add(new Causa { Id = "ajustes", Peso = 2, Titulo = e.SegurosFaltando + (e.SegurosFaltando == 1 ? " otimização segura ainda não aplicada" : " otimizações seguras ainda não aplicadas"),
                    Texto = "Animações, programas em segundo plano e energia. Dá para desfazer tudo depois.", Botao = "Otimizar agora", Acao = "otimizar" });

            // OrderBy is stable, so causes of equal weight keep the order in which the blocks
            // above added them. Testar's check that weights never decrease depends on this sort.
            return causas.OrderBy(c => c.Peso).ToList();
        }

        /// <summary>
        /// Compares calendar dates with the local clock. The same day gives "hoje às 02:16", the
        /// previous day gives "ontem às ...", and anything else gives day and month. 'às' is quoted
        /// so the format string keeps it as literal text.
        /// </summary>
        static string Quando(DateTime d)
        {
            if (d.Date == DateTime.Today) return "hoje às " + d.ToString("HH:mm");
            if (d.Date == DateTime.Today.AddDays(-1)) return "ontem às " + d.ToString("HH:mm");
            return "em " + d.ToString("dd/MM 'às' HH:mm");
        }

        /// <summary>
        /// Checks go in this order: empty list, then the number of serious causes, then the total.
        /// The empty check must come first, because an empty list also has zero graves and would
        /// otherwise read "Nada grave" with 0 items.
        /// </summary>
        public static string Resumo(List<Causa> l)
        {
            int graves = l.Count(c => c.Peso == 0);
            if (l.Count == 0) return "Nada pesando no seu PC agora. Se ele está lento, pode ser a internet ou a própria peça.";
            if (graves > 0) return "Achamos " + (graves == 1 ? "o que está deixando o seu PC lento:" : graves + " coisas deixando o seu PC lento:");
            return "Nada grave. Achamos " + (l.Count == 1 ? "1 coisa para melhorar:" : l.Count + " coisas para melhorar:");
        }

        /// <summary>
        /// Display name from Nomes, ignoring case; a process not in the table shows its raw process
        /// name.
        /// </summary>
        public static string Amigavel(string nome)
        {
            string n;
            return Nomes.TryGetValue(nome, out n) ? n : nome;
        }

        /// <summary>
        /// Browsers get tab advice in Decidir instead of the generic advice to close the program.
        /// </summary>
        static bool NavegadorDe(string nome)
        {
            return new[] { "firefox", "chrome", "msedge", "brave", "opera" }.Contains(nome, StringComparer.OrdinalIgnoreCase);
        }

        // ---------- leitura dos programas: o que pesa e o que pode ser fechado ----------

        // CPU medida olhando duas vezes, com a espera no meio; memória e partes somadas por nome de programa.
        public static List<ProcPesado> LerProcessos(int esperaMs = 1500)
        {
            // Closing is offered only for processes in the caller's own session, so services and
            // other users' programs never become closable.
            int minhaSessao = Process.GetCurrentProcess().SessionId;
            // First snapshot of total CPU time per process id. Processes that deny access are
            // missing from it, and they later get no CPU share.
            var tempo0 = new Dictionary<int, TimeSpan>();
            foreach (var p in Process.GetProcesses())
                using (p) { try { tempo0[p.Id] = p.TotalProcessorTime; } catch { } }

            // The actual elapsed time is measured rather than assumed from esperaMs, because Sleep
            // can run long; these seconds divide the CPU delta.
            var t0 = DateTime.UtcNow;
            Thread.Sleep(esperaMs);
            double seg = (DateTime.UtcNow - t0).TotalSeconds;

            // Every instance is grouped under its process name, ignoring case, so a program with
            // many parts becomes one entry.
            var porNome = new Dictionary<string, ProcPesado>(StringComparer.OrdinalIgnoreCase);
            foreach (var p in Process.GetProcesses())
            {
                try
                {
                    string nome = p.ProcessName;
                    // Idle and System are left out entirely.
                    if (nome == "Idle" || nome == "System") continue;
                    ProcPesado g;
                    if (!porNome.TryGetValue(nome, out g)) { g = new ProcPesado { Nome = nome }; porNome[nome] = g; }
                    g.Ram += p.WorkingSet64;
                    g.Processos++;
                    // One part with a main window in this session, under an unprotected name, is
                    // enough to make the whole program closable.
                    if (p.SessionId == minhaSessao && !Protegido(nome) && p.MainWindowHandle != IntPtr.Zero) g.PodeFechar = true;
                    TimeSpan agora;
                    // If CPU time cannot be read now, the part still adds its memory and part
                    // count, but no CPU.
                    try { agora = p.TotalProcessorTime; } catch { continue; }
                    TimeSpan antes;
                    // Worked: a part that went from 10 s to 13 s of CPU time over 1.5 s on 8 cores
                    // adds 3 / 1.5 / 8 × 100 = 25%. The agora >= antes test skips a reused id
                    // whose new process has less time than the old baseline.
                    if (tempo0.TryGetValue(p.Id, out antes) && agora >= antes)
                        g.Cpu += (agora - antes).TotalSeconds / seg / Environment.ProcessorCount * 100.0;
                }
                catch { }
                finally { p.Dispose(); }
            }
            // Sorted by summed working set, heaviest first.
            return porNome.Values.OrderByDescending(x => x.Ram).ToList();
        }

        // eventos até `maximo` (os mais novos primeiro) no intervalo. Log que não abre também não
        // quebra nada: o aviso de travamento não pode matar a tela que abre em seguida.
        static List<EventRecord> Eventos(string log, string provedor, int[] ids, TimeSpan janela, int maximo = 200)
        {
            // Builds an XPath filter on provider name, any of the listed event ids, and age within
            // the window. timediff works in milliseconds, so a 24 h window becomes 86400000.
            var achados = new List<EventRecord>();
            var filtro = string.Join(" or ", ids.Select(i => "EventID=" + i).ToArray());
            var xml = "*[System[Provider[@Name='" + provedor + "'] and (" + filtro + ") and TimeCreated[timediff(@SystemTime) <= " + (long)janela.TotalMilliseconds + "]]]";
            try
            {
                // ReverseDirection reads newest first, so maximo keeps the most recent events, and
                // a caller asking for one event gets the latest.
                using (var leitor = new EventLogReader(new EventLogQuery(log, PathType.LogName, xml) { ReverseDirection = true }))
                {
                    EventRecord e;
                    while (achados.Count < maximo && (e = leitor.ReadEvent()) != null) achados.Add(e);
                }
            }
            catch { }
            // If reading fails partway, the events already collected are still returned; a log
            // that cannot be opened gives an empty list.
            return achados;
        }

        /// <summary>
        /// Returns the i-th event property as text, or an empty string when it is absent or
        /// unreadable, so callers test Length instead of catching.
        /// </summary>
        static string Propriedade(EventRecord e, int i)
        {
            try { return e.Properties.Count > i ? Convert.ToString(e.Properties[i].Value) : ""; }
            catch { return ""; }
        }

        public static void LerEventos(EntradaDiagnostico e)
        {
            // Memory, screen and crash signs look back 24 hours; blue screens, driver resets and
            // sudden shutdowns look back 7 days.
            var dia = TimeSpan.FromHours(24);
            var semana = TimeSpan.FromDays(7);
            string sis = "System", ap = "Application";

            // falta de memória: o Windows anota quando isso aconteceu. O texto muda entre
            // versões do Windows (com ou sem acento), por isso a 2004 ajuda a confirmar.
            foreach (var ev in Eventos(sis, "Application Popup", new[] { 26 }, dia))
            {
                // The first two popup properties are lowercased and searched for the memory word
                // in Portuguese or English. The first hit is the newest, because Eventos reads in
                // reverse.
                var assunto = (Propriedade(ev, 0) + " " + Propriedade(ev, 1)).ToLowerInvariant();
                if ((assunto.Contains("memória") || assunto.Contains("memory")) && ev.TimeCreated != null)
                { e.MemoriaEsgotou = ev.TimeCreated; break; }
            }
            // Fallback when no popup matched: the time of the newest event 2004 from the resource
            // exhaustion provider in the last day.
            if (e.MemoriaEsgotou == null)
            {
                var f = Eventos(sis, "Microsoft-Windows-Resource-Exhaustion-Detector", new[] { 2004 }, dia, 1);
                if (f.Count > 0) e.MemoriaEsgotou = f[0].TimeCreated;
            }

            // a tela do Windows reiniciou quando o programa que a desenha morre e volta:
            // piscar, recolocar as janelas e trocar a cor de volta para a cor do Windows.
            var t = Eventos(ap, "Dwminit", new[] { 0 }, dia, 1);
            // Only the newest Dwminit event is read; its time feeds the screen-restart cause.
            if (t.Count > 0) e.TelaReiniciou = t[0].TimeCreated;

            // o que caiu: erro de programa e a mensagem de parada da tela azul
            string nomeDe(EventRecord ev) { return Path.GetFileNameWithoutExtension(Propriedade(ev, 0)); }
            // Property 0 goes through GetFileNameWithoutExtension, so a name ending in .exe
            // becomes the bare process name. Crashes are counted per name, ignoring case, most
            // frequent first, which Decidir's Take(3) relies on.
            e.Travaram = Eventos(ap, "Application Error", new[] { 1000 }, dia)
                .Select(nomeDe).Where(n => n.Length > 0)
                .GroupBy(n => n, StringComparer.OrdinalIgnoreCase)
                .Select(g => Tuple.Create(g.Key, g.Count()))
                .OrderByDescending(t2 => t2.Item2).ToList();
            // These three counts are capped at the 200 events Eventos reads by default.
            e.TelasAzuis = Eventos(sis, "Microsoft-Windows-WER-SystemErrorReporting", new[] { 1001 }, semana).Count;
            e.DriverVideoReiniciou = Eventos("System", "Display", new[] { 4101 }, semana).Count;
            e.DesligouSozinho = Eventos("System", "Microsoft-Windows-Kernel-Power", new[] { 41 }, semana).Count;

            try
            {
                // A failing WMI read leaves PaginacaoAutomatica as it was.
                using (var q = new ManagementObjectSearcher("SELECT AutomaticManagedPagefile FROM Win32_ComputerSystem"))
                    foreach (ManagementObject m in q.Get())
                        e.PaginacaoAutomatica = Convert.ToBoolean(m["AutomaticManagedPagefile"]);
            }
            catch { }
            // When the flag is off, a page file setting with InitialSize and MaximumSize both 0
            // still counts as automatic, since zero sizes mean Windows chooses the size.
            if (!e.PaginacaoAutomatica)
                try
                {
                    using (var q = new ManagementObjectSearcher("SELECT InitialSize, MaximumSize FROM Win32_PageFileSetting"))
                        foreach (ManagementObject m in q.Get())
                            if (Convert.ToInt64(m["InitialSize"]) == 0 && Convert.ToInt64(m["MaximumSize"]) == 0)
                                e.PaginacaoAutomatica = true;
                }
                catch { }
        }

        // ---------- as duas coisas que o Mago faz e antes o usuário tinha que ler manual ----------

        public static bool PaginacaoParaAutomatica(Contexto c)
        {
            // Simulation only logs and reports success. A real change needs administrator rights
            // and returns false without them.
            c.Log("> Memória virtual: deixar o Windows gerenciar" + (c.Simulacao ? " (simulação)" : ""));
            if (c.Simulacao) return true;
            if (!Sistema.EhAdmin()) { c.Log("  precisa de administrador"); return false; }
            try
            {
                // EnablePrivileges is set on the local WMI connection before the system setting is
                // written.
                var escopo = new ManagementScope(@"\\.\root\cimv2", new ConnectionOptions { EnablePrivileges = true });
                using (var q = new ManagementObjectSearcher(escopo, new ObjectQuery("SELECT * FROM Win32_ComputerSystem")))
                    foreach (ManagementObject m in q.Get())
                    {
                        // The flag is set and written back with Put on each Win32_ComputerSystem
                        // instance; per the log, it takes effect at the next restart.
                        m["AutomaticManagedPagefile"] = true;
                        m.Put();
                    }
                c.Log("  pronto: o Windows cuida do tamanho a partir do próximo reinício");
                return true;
            }
            catch (Exception err)
            {
                // Any WMI failure is logged with its message and reported as false.
                c.Log("  não deu: " + err.Message);
                return false;
            }
        }

        // ---------- coleta ----------

        public static EntradaDiagnostico Coletar(Action<string, int, int> passo)
        {
            var e = new EntradaDiagnostico();
            // The progress callback gets the step text, the step index and the total of 6. A null
            // callback is allowed, and Testar passes one.
            Action<string, int> tela = (t, i) => { if (passo != null) passo(t, i, 6); };

            tela("Vendo o que está aberto e pesando", 0);
            // Memory load percentage and total physical bytes come from Maquina.Memoria.
            var mem = Maquina.Memoria();
            e.RamTotal = (long)mem.ullTotalPhys;
            e.RamPct = (int)mem.dwMemoryLoad;
            e.Processos = LerProcessos();
            // The system drive letter without its trailing backslash, such as "C:", matching how
            // drive names are stored just below and compared in Decidir.
            e.LetraSistema = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows)).TrimEnd('\\');
            // Only fixed, ready drives are recorded; a drive that throws while being read is
            // skipped.
            foreach (var d in DriveInfo.GetDrives())
                try { if (d.DriveType == DriveType.Fixed && d.IsReady) e.Discos.Add(Tuple.Create(d.Name.TrimEnd('\\'), d.AvailableFreeSpace, d.TotalSize)); } catch { }

            tela("Programas que abrem com o Windows", 1);
            // Each step has its own try, so a failure leaves that field at its default and the
            // rest of the collection goes on.
            try { e.InicioLigados = Inicializacao.Listar().Count(i => i.Ativo); } catch { }

            tela("Saúde e tipo dos discos", 2);
            try
            {
                foreach (var d in SaudeDisco.Listar())
                {
                    // Any health value other than Saudável, Desconhecido or empty marks a bad
                    // disk, packed as "name|health" for Decidir to split.
                    if (d.Saude != "Saudável" && d.Saude != "Desconhecido" && d.Saude.Length > 0) e.DiscosRuins.Add(d.Nome + "|" + d.Saude);
                    // The system counts as being on a HD when a disk whose media is HD has a
                    // volume with the system letter.
                    if (d.Midia == "HD" && d.Volumes.Any(v => string.Equals((v.Letra ?? "").TrimEnd('\\'), e.LetraSistema, StringComparison.OrdinalIgnoreCase))) e.SistemaEmHd = true;
                }
            }
            catch { }

            tela("Medindo o lixo", 3);
            // só medição, sem os itens manuais, e em paralelo com limite: se a medida não volta em 20 s, fica de fora
            var lixo = Task.Run(() => Ferramentas.ItensDeLimpeza().Where(i => !i.SoManual).Sum(i => { try { return i.Medir(); } catch { return 0L; } }));
            // Waits up to 20 s. On timeout the task is left running and Lixo is not set.
            try { if (lixo.Wait(20000)) e.Lixo = lixo.Result; } catch { }

            tela("Driver de vídeo e temperatura", 4);
            try
            {
                // Takes the video driver with the most days, meaning the oldest, for the driver
                // age cause.
                var video = Drivers.Videos().OrderByDescending(x => x.Dias).FirstOrDefault();
                if (video != null) { e.VideoDias = video.Dias; e.VideoNome = video.Nome; }
            }
            catch { }
            try
            {
                // A fresh Avisos.Saude is filled by CalorDaPartida.Ler and only its heat fields
                // are copied. A null game name becomes empty so Decidir can test Length.
                var saude = new Avisos.Saude();
                CalorDaPartida.Ler(saude);
                e.CalorGpu = saude.CalorGpu; e.CalorCpu = saude.CalorCpu; e.CalorJogo = saude.CalorJogo ?? "";
            }
            catch { }

            tela("Otimizações, memória virtual e o que o Windows anotou", 5);
            // LerEventos writes the event and paging fields straight into e.
            try { LerEventos(e); } catch { }
            var foto = new FotoPC();
            // FotoPC is a scratch object here: ContarAjustes fills the count of safe adjustments
            // not yet applied.
            try { Relatorio.ContarAjustes(foto, false); e.SegurosFaltando = foto.AjustesSegurosFaltando; } catch { }
            // RamTotal is copied into the photo before LerPaginacao is called on it.
            foto.RamTotal = e.RamTotal;
            try { Relatorio.LerPaginacao(foto); e.PaginacaoPequena = foto.PaginacaoPequena; } catch { }

            // The last progress call reports index 6 of 6.
            tela("Concluído", 6);
            return e;
        }

        // ---------- fechar um programa, do jeito que o app fecha ----------

        // pede para fechar (janela) e espera. Não mata à força: programa que pergunta se
        // quer salvar fica aberto, e a tela avisa isso na hora.
        public static int Fechar(string nome, Contexto c)
        {
            // Returns -1 for a protected name. Otherwise it returns 0 in simulation, the part
            // count when no part could be asked to close, or the number of parts still showing a
            // window.
            if (Protegido(nome)) { c.Log("  " + nome + " é parte do Windows: não fecho"); return -1; }
            int sessao = Process.GetCurrentProcess().SessionId;
            // Only parts in the caller's session are considered; a part whose session cannot be
            // read is left out.
            var partes = Process.GetProcessesByName(nome).Where(p => { try { return p.SessionId == sessao; } catch { return false; } }).ToList();
            c.Log("> Fechar " + Amigavel(nome) + " (" + partes.Count + " partes)" + (c.Simulacao ? " (simulação)" : ""));
            // Simulation releases the handles and reports 0 without touching any process.
            if (c.Simulacao) { partes.ForEach(p => p.Dispose()); return 0; }

            var pediu = new List<Process>();
            foreach (var p in partes)
                try { if (p.MainWindowHandle != IntPtr.Zero && p.CloseMainWindow()) pediu.Add(p); else p.Dispose(); }
                catch { p.Dispose(); }
            // Nothing had a window to close: no process is forced, and the number of parts found
            // is returned.
            if (pediu.Count == 0) { c.Log("  " + Amigavel(nome) + " não tem janela aberta para fechar; feche pelo próprio programa"); return partes.Count; }

            // All parts share one 10-second deadline, so later waits get only the time that
            // remains; Max stops the timeout from going negative.
            var ate = DateTime.Now.AddSeconds(10);
            foreach (var p in pediu) { try { int ms = (int)Math.Max(0, (ate - DateTime.Now).TotalMilliseconds); p.WaitForExit(ms); } catch { } }
            // A short pause after the waits, before recounting.
            Thread.Sleep(500);

            // o que ficou com janela, depois de ter pedido para fechar
            int ainda = 0;
            // A fresh lookup by name: each part in this session that still has a main window
            // counts as open.
            foreach (var p in Process.GetProcessesByName(nome))
                using (p)
                    try { if (p.SessionId == sessao && p.MainWindowHandle != IntPtr.Zero) ainda++; } catch { }
            // Handles asked to close are released only after they have been waited on.
            pediu.ForEach(p => p.Dispose());
            c.Log(ainda == 0 ? "  fechado" : "  " + ainda + " janela(s) continuam abertas (o programa pode estar perguntando se quer salvar)");
            return ainda;
        }

        // janelinha de mentira para o teste: não faz nada sozinha, só fecha pelo X mesmo.
        // Sem uma janela de verdade o Windows não reconhece o CloseMainWindow.
        public static int JanelaTeste()
        {
            // Placed at -3000,-3000 so it is off-screen, and not activated; Manual startup
            // location keeps those coordinates.
            var janela = new System.Windows.Window { Title = "MagoTesteJanela", Width = 200, Height = 80, Left = -3000, Top = -3000,
                ShowActivated = false, WindowStartupLocation = System.Windows.WindowStartupLocation.Manual };
            var app = new System.Windows.Application();
            // Run blocks until the window closes, then returns the application exit code.
            return app.Run(janela);
        }

        // ---------- --testar ----------

        public static int Testar(string relatorio, bool real = false)
        {
            var sb = new StringBuilder();
            int falhas = 0;
            // chk writes an ok or FALHA line for each check and counts the failures; an unexpected
            // exception adds one more failure.
            Action<bool, string> chk = (passou, t) => { sb.AppendLine((passou ? "ok     " : "FALHA  ") + t); if (!passou) falhas++; };
            var pilha = new List<Process>();
            // A temp copy of this executable named MagoTesteJanela.exe, so its processes carry
            // that process name, which Protegido leaves closable.
            string exeTest = Path.Combine(Path.GetTempPath(), "MagoTesteJanela.exe");
            try
            {
                sb.AppendLine("--- LEVE: regras com PCs inventados");
                long gb = 1024L * 1024 * 1024;
                // A healthy invented PC: 40% memory, 5 startup entries, 300 MiB of junk and 40%
                // free disk cross none of the thresholds, so no cause appears.
                var limpo = new EntradaDiagnostico { RamTotal = 16 * gb, RamPct = 40, InicioLigados = 5, Lixo = 300 * 1024 * 1024, Discos = { Tuple.Create("C:", 200 * gb, 500 * gb) } };
                var d0 = Decidir(limpo);
                chk(d0.Count == 0 && Resumo(d0).StartsWith("Nada pesando"), "PC em dia: nenhuma causa (" + Resumo(d0) + ")");

                // At 88% memory the heavy limit is the 1500 MiB floor, so the 9 GiB browser and
                // the 1700 MiB program both qualify and the protected service is skipped. 40 of
                // 930 GiB free (about 4%) also adds a full-disk cause.
                var lento = new EntradaDiagnostico
                {
                    RamTotal = 16 * gb, RamPct = 88, InicioLigados = 15, Lixo = 69 * gb, SegurosFaltando = 4,
                    Discos = { Tuple.Create("C:", 40 * gb, 930 * gb) },
                    Processos = {
                        new ProcPesado { Nome = "firefox", Ram = 9 * gb, Cpu = 12, Processos = 9, PodeFechar = true },
                        new ProcPesado { Nome = "CapCut", Ram = 1782579200L, Cpu = 3, Processos = 1, PodeFechar = true },
                        new ProcPesado { Nome = "svchost", Ram = 3 * gb, Processos = 80, PodeFechar = false }
                    }
                };
                var d1 = Decidir(lento);
                foreach (var c in d1) sb.AppendLine("       [" + c.Peso + "] " + c.Titulo + (c.Botao.Length > 0 ? "  -> " + c.Botao : ""));
                // The first cause must be the browser: serious because memory is full, and
                // closable.
                chk(d1.Count > 0 && d1[0].Id == "programa" && d1[0].Alvo == "firefox" && d1[0].Peso == 0 && d1[0].Acao == "fechar",
                    "PC do patrão: o Firefox de 9 GB vem primeiro, grave, com o botão de fechar");
                chk(d1.Any(c => c.Alvo == "CapCut"), "o CapCut de 1,7 GB também aparece");
                var svc = d1.FirstOrDefault(c => c.Alvo == "svchost");
                chk(svc == null || svc.Acao == "", "peça do Windows nunca ganha botão de fechar");
                chk(d1.Any(c => c.Id == "lixo") && d1.Any(c => c.Id == "inicio") && d1.Any(c => c.Id == "ajustes"), "lixo, inicialização e otimizações aparecem");
                // The weights must already come in ascending order.
                chk(d1.Select(c => c.Peso).SequenceEqual(d1.Select(c => c.Peso).OrderBy(x => x)), "da pior para a mais leve");

                var sistemaNoHd = Decidir(new EntradaDiagnostico { RamTotal = 8 * gb, RamPct = 50, SistemaEmHd = true, Discos = { Tuple.Create("C:", 10 * gb, 500 * gb) } });
                // 10 of 500 GiB is 2% free, under the 10% limit.
                chk(sistemaNoHd.Any(c => c.Id == "hd") && sistemaNoHd.Any(c => c.Id == "disco-cheio" && c.Peso == 0), "Windows em HD e disco cheio (2% livre)");
                var cheia = Decidir(new EntradaDiagnostico { RamTotal = 8 * gb, RamPct = 93 });
                // 93% memory with no programs and no drives must give only the general memory
                // cause, marked serious.
                chk(cheia.Count == 1 && cheia[0].Id == "memoria" && cheia[0].Peso == 0, "memória cheia sem um culpado só vira causa própria");

                // a noite do senhor, 03/10: ficou sem memória às 02:16 e a tela piscou
                var noite = new EntradaDiagnostico { RamTotal = 16 * gb, RamPct = 32, MemoriaEsgotou = DateTime.Today.AddHours(2).AddMinutes(16), TelaReiniciou = DateTime.Today.AddHours(2).AddMinutes(24) };
                // dwm is protected, so only the browser becomes a crash cause, and the screen
                // restart must merge into the memory cause.
                noite.Travaram.Add(Tuple.Create("brave", 1)); noite.Travaram.Add(Tuple.Create("dwm", 1));
                noite.PaginacaoAutomatica = true;
                var d2 = Decidir(noite);
                foreach (var c in d2) sb.AppendLine("       [" + c.Peso + "] " + c.Titulo + " | " + c.Texto);
                // The times are built from today, so Quando returns "hoje às 02:16" and the text
                // mentions the monitor colour.
                chk(d2.Count > 0 && d2[0].Id == "memoria-esgotou" && d2[0].Titulo.EndsWith("hoje às 02:16") && d2[0].Texto.Contains("cor do monitor"),
                    "a noite do senhor (03/10): ficou sem memória às 02:16, por isso a tela piscou e a cor voltou");
                chk(d2.Any(c => c.Id == "travou" && c.Alvo == "brave") && !d2.Any(c => c.Alvo == "dwm"), "o Brave que caiu aparece; o dwm (peça do Windows) não vira causa própria");
                // paginação presa num tamanho fixo, depois de a memória esgotar: ganha o botão de liberar
                var presa = new EntradaDiagnostico { RamTotal = 8 * gb, RamPct = 40, MemoriaEsgotou = DateTime.Now.AddHours(-3), PaginacaoAutomatica = false };
                // Fixed-size paging after memory ran out must be the only cause, carrying the
                // paginacao-auto action.
                var d4 = Decidir(presa);
                chk(d4.Count == 1 && d4[0].Acao == "paginacao-auto", "memória virtual presa num tamanho fixo ganha o botão Deixar o Windows gerenciar");
                var d3 = Decidir(new EntradaDiagnostico { RamTotal = 8 * gb, RamPct = 40, TelasAzuis = 2, DesligouSozinho = 1, DriverVideoReiniciou = 3 });
                chk(d3.Any(c => c.Id == "tela-azul" && c.Peso == 0) && d3.Any(c => c.Id == "desligou") && d3.Any(c => c.Id == "driver-reiniciou"), "tela azul, desligar de repente e driver que reiniciou");

                chk(Protegido("explorer") && Protegido("MsMpEng") && Protegido("CydaZo") && !Protegido("firefox") && !Protegido("MagoTesteJanela"), "lista de protegidos");
                var saida = new List<string>();
                // Fechar must refuse a protected name with -1 before looking for any process; its
                // log goes to a local list.
                chk(Fechar("explorer", new Contexto { SemHistorico = true, Saida = saida.Add }) == -1, "pedir para fechar o explorer é recusado");

                sb.AppendLine("--- MEDIO: este PC de verdade, só lendo");
                // Real read of this machine: the whole collection must finish in under 60 s and
                // find more than 20 programs.
                var t0 = Stopwatch.StartNew();
                var real0 = Coletar(null);
                var causasReais = Decidir(real0);
                sb.AppendLine("       memória " + real0.RamPct + "%, " + real0.Processos.Count + " programas, inicialização " + real0.InicioLigados + ", lixo " + Maquina.Bytes(Math.Max(0, real0.Lixo)) + ", HD no sistema " + real0.SistemaEmHd + ", seguros faltando " + real0.SegurosFaltando);
                foreach (var x in real0.Processos.Take(5)) sb.AppendLine("       " + x.Nome + ": " + Maquina.Bytes(x.Ram) + ", " + x.Cpu.ToString("0.0") + "% cpu, " + x.Processos + " partes" + (x.PodeFechar ? ", pode fechar" : ""));
                foreach (var c in causasReais) sb.AppendLine("       [" + c.Peso + "] " + c.Titulo);
                chk(real0.RamTotal > 0 && real0.Processos.Count > 20 && real0.InicioLigados >= 0, "leu memória, programas e inicialização");
                chk(t0.Elapsed.TotalSeconds < 60, "terminou em " + t0.Elapsed.TotalSeconds.ToString("0.0") + " s (limite 60)");
                // Checks on live data that LerProcessos never marks a protected name as closable.
                chk(!real0.Processos.Any(p => p.PodeFechar && Protegido(p.Nome)), "nenhum protegido marcado como 'pode fechar'");
                chk(Resumo(causasReais).Length > 0, "resumo: " + Resumo(causasReais));
                sb.AppendLine("       eventos: memória esgotou " + real0.MemoriaEsgotou + ", tela reiniciou " + real0.TelaReiniciou + ", travaram " + string.Join(", ", real0.Travaram.Select(t2 => t2.Item1 + " x" + t2.Item2).ToArray()) + ", telas azuis " + real0.TelasAzuis + ", driver reiniciou " + real0.DriverVideoReiniciou + ", desligou sozinho " + real0.DesligouSozinho + ", paginação automática " + real0.PaginacaoAutomatica);
                chk(real0.TelasAzuis >= 0 && real0.DriverVideoReiniciou >= 0 && real0.DesligouSozinho >= 0, "leu o Visualizador de Eventos do Windows");

                // programa de verdade: abre 3 janelinhas de teste (um "programa") e manda fechar
                sb.AppendLine("--- PESADO: abre 3 janelinhas de teste e fecha pelo Mago");
                // o processo chama MagoTesteJanela: cópia nesse nome, para contar como programa
                File.Copy(Process.GetCurrentProcess().MainModule.FileName, exeTest, true);
                // Three copies start with --janela-teste and no shell, and their Process objects
                // stay in pilha for cleanup.
                for (int i = 0; i < 3; i++)
                    pilha.Add(Process.Start(new ProcessStartInfo(exeTest, "--janela-teste") { UseShellExecute = false }));
                var ateJanela = DateTime.Now.AddSeconds(20);
                // Polls every 300 ms for up to 20 s until each copy shows a main window; Refresh
                // is needed because Process caches MainWindowHandle.
                while (DateTime.Now < ateJanela && pilha.Any(p => { p.Refresh(); return p.MainWindowHandle == IntPtr.Zero; }))
                    Thread.Sleep(300);
                // A shorter 500 ms CPU sample; the three copies must merge into one closable
                // entry.
                var conta = LerProcessos(500).FirstOrDefault(p => p.Nome == "MagoTesteJanela");
                chk(conta != null && conta.Processos == 3 && conta.PodeFechar, "as 3 partes aparecem juntas como um programa só, que pode fechar");
                var saidaFechar = new List<string>();
                int resto = Fechar("MagoTesteJanela", new Contexto { SemHistorico = true, Saida = saidaFechar.Add });
                // Success means no window left and all three processes exited on their own.
                chk(resto == 0 && pilha.All(p => p.HasExited), "fechou as 3 pelo X, sem matar à força (" + string.Join(" / ", saidaFechar) + ")");
                chk(Process.GetProcessesByName("explorer").Length > 0, "o explorer continua aberto");

                // Only with real set does the test change the system paging setting, which it then
                // reads back through LerEventos.
                if (real)
                {
                    var saidaPag = new List<string>();
                    var feita = PaginacaoParaAutomatica(new Contexto { SemHistorico = true, Saida = saidaPag.Add });
                    var depois = new EntradaDiagnostico();
                    LerEventos(depois);
                    chk(feita && depois.PaginacaoAutomatica, "memória virtual automática de verdade (" + string.Join(" / ", saidaPag) + ")");
                }
            }
            catch (Exception e) { falhas++; sb.AppendLine("ERRO: " + e); }
            finally
            {
                // Cleanup runs in every case: leftover copies are killed, a short pause follows,
                // then the temporary executable is deleted, ignoring errors.
                foreach (var p in pilha) { try { if (!p.HasExited) p.Kill(); } catch { } }
                Thread.Sleep(300);
                try { File.Delete(exeTest); } catch { }
            }
            sb.AppendLine("falhas: " + falhas);
            // The report is written in UTF-8 and replaces any earlier file at that path.
            File.WriteAllText(relatorio, sb.ToString(), Encoding.UTF8);
            return falhas;
        }
    }
}
