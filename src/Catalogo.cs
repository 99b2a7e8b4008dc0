using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;

namespace CydaZo
{
    /// <summary>
    /// Todos os ajustes que o Mago oferece, por categoria (as do menu: Visual, Privacidade, Desempenho,
    /// Placa de vídeo, Jogos, Remover apps, Avançado). Cada um é feito de passos que sabem
    /// aplicar, desfazer e dizer se já estão aplicados.
    /// </summary>
    public static class Catalogo
    {
        /// <summary>
        /// Key prefix for per-executable options. It ends in a backslash so the game tweak can
        /// append an exe name and "\PerfOptions": for example, Ifeo + "jogo.exe" + @"\PerfOptions"
        /// names that program's PerfOptions key, where CpuPriorityClass is set to 3. The game entry
        /// gets one step per name in JogoVigia.Padrao, so an empty list would give it no steps.
        /// </summary>
        const string Ifeo = @"HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion\Image File Execution Options\";

        /// <summary>
        /// Short factory that keeps each catalog entry to one call. The params array is copied into
        /// a List, so an entry called with no steps gets an empty Passos list. The reinicio
        /// argument is stored as PedeReinicio.
        /// </summary>
        static Ajuste A(string id, string categoria, string nome, string explicacao, Risco risco, bool reinicio, params IPasso[] passos)
        {
            return new Ajuste { Id = id, Categoria = categoria, Nome = nome, Explicacao = explicacao, Risco = risco, PedeReinicio = reinicio, Passos = passos.ToList() };
        }

        /// <summary>
        /// Each call rebuilds every entry, so callers get their own Ajuste objects. The order of
        /// the Add calls is the order of the returned list, grouped by category as the menu shows
        /// them.
        /// </summary>
        public static List<Ajuste> Todos()
        {
            var l = new List<Ajuste>();

            // ---- Visual: animações, transparência e o que aparece no menu Iniciar
            l.Add(A("v.animacoes", "Visual", "Desligar animações e efeitos visuais",
                "Janelas abrem e fecham na hora, sem animação. O Windows fica com cara mais simples.", Risco.Seguro, false,
                RegPasso.Dword(@"HKCU\Software\Microsoft\Windows\CurrentVersion\Explorer\VisualEffects", "VisualFXSetting", 2),
                RegPasso.Dword(@"HKCU\Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced", "TaskbarAnimations", 0),
                new RegPasso { Caminho = @"HKCU\Control Panel\Desktop\WindowMetrics", Nome = "MinAnimate", Valor = "0", Tipo = RegistryValueKind.String }));
            // Single-step entry that writes one DWORD, set to 0, under the Personalize key.
            l.Add(A("v.transparencia", "Visual", "Desligar a transparência",
                "Barra de tarefas e menu Iniciar sem o efeito de vidro, que gasta a placa de vídeo.", Risco.Seguro, false,
                RegPasso.Dword(@"HKCU\Software\Microsoft\Windows\CurrentVersion\Themes\Personalize", "EnableTransparency", 0)));
            // Both values sit under the same ContentDeliveryManager key and are set to 0 together,
            // so this is one tweak made of two steps.
            l.Add(A("v.iniciar", "Visual", "Tirar sugestões do menu Iniciar",
                "O menu Iniciar para de mostrar apps sugeridos e propaganda.", Risco.Seguro, false,
                RegPasso.Dword(@"HKCU\Software\Microsoft\Windows\CurrentVersion\ContentDeliveryManager", "SystemPaneSuggestionsEnabled", 0),
                RegPasso.Dword(@"HKCU\Software\Microsoft\Windows\CurrentVersion\ContentDeliveryManager", "SubscribedContent-338388Enabled", 0)));

            // ---- Privacidade: telemetria, anúncios, Bing, Cortana e Copilot
            l.Add(A("p.telemetria", "Privacidade", "Desligar a telemetria do Windows",
                "O Windows para de mandar dados de uso para a Microsoft em segundo plano.", Risco.Seguro, false,
                RegPasso.Dword(@"HKLM\SOFTWARE\Policies\Microsoft\Windows\DataCollection", "AllowTelemetry", 0),
                new ServicoPasso("DiagTrack", "auto")));
            l.Add(A("p.anuncios", "Privacidade", "Desligar o ID de anúncios",
                "Os apps param de usar um código seu para mostrar propaganda.", Risco.Seguro, false,
                RegPasso.Dword(@"HKCU\Software\Microsoft\Windows\CurrentVersion\AdvertisingInfo", "Enabled", 0)));
            // Mixes a per-user Search value set to 0 with a per-user policy set to 1. The number
            // written depends on whether the value turns a feature off or turns a block on.
            l.Add(A("p.bing", "Privacidade", "Tirar o Bing da pesquisa do Windows",
                "A pesquisa do menu Iniciar procura só no PC, sem mandar o que você digita para a internet.", Risco.Seguro, false,
                RegPasso.Dword(@"HKCU\Software\Microsoft\Windows\CurrentVersion\Search", "BingSearchEnabled", 0),
                RegPasso.Dword(@"HKCU\Software\Policies\Microsoft\Windows\Explorer", "DisableSearchBoxSuggestions", 1)));
            l.Add(A("p.cortana", "Privacidade", "Desligar a Cortana",
                "A assistente de voz não roda mais em segundo plano.", Risco.Seguro, false,
                RegPasso.Dword(@"HKLM\SOFTWARE\Policies\Microsoft\Windows\Windows Search", "AllowCortana", 0)));
            l.Add(A("p.copilot", "Privacidade", "Desligar o Copilot",
                "Tira o Copilot da barra de tarefas e do Windows.", Risco.Seguro, false,
                RegPasso.Dword(@"HKCU\Software\Policies\Microsoft\Windows\WindowsCopilot", "TurnOffWindowsCopilot", 1)));

            // ---- Desempenho: prioridade, energia e serviços que pesam em segundo plano
            l.Add(A("d.prioridade", "Desempenho", "Prioridade para o programa da frente",
                "O processador dá mais tempo para o jogo ou programa que está na tela do que para o que roda escondido.", Risco.Seguro, false,
                RegPasso.Dword(@"HKLM\SYSTEM\CurrentControlSet\Control\PriorityControl", "Win32PrioritySeparation", 38),
                RegPasso.Dword(@"HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile", "SystemResponsiveness", 10)));
            // PlanoEnergiaPasso takes no arguments; which plan it picks is decided inside that
            // step.
            l.Add(A("d.plano", "Desempenho", "Plano de energia Alto desempenho",
                "O processador não fica economizando energia. Em notebook, a bateria dura menos.", Risco.Seguro, false,
                new PlanoEnergiaPasso()));
            // The network and USB entries share RedeEnergiaPasso and differ only in the "rede" or
            // "usb" string. Only the network entry asks for a restart.
            l.Add(A("d.rede.energia", "Desempenho", "Placas de rede sem economia de energia",
                "O Windows para de desligar a placa de rede para economizar, o que derruba a conexão no meio do jogo.", Risco.Seguro, true,
                new RedeEnergiaPasso("rede")));
            l.Add(A("d.usb.energia", "Desempenho", "Portas USB sem economia de energia",
                "O Windows para de desligar as portas USB, o que faz mouse e headset sumirem por um instante.", Risco.Seguro, false,
                new RedeEnergiaPasso("usb")));
            // Marked Moderado because, as its text warns, a backup program may rely on the
            // last-access time.
            l.Add(A("d.ultimoacesso", "Desempenho", "Não anotar o último acesso dos arquivos",
                "O Windows para de gravar no disco a hora de cada arquivo lido. Algum programa de backup pode usar essa hora.", Risco.Moderado, false,
                new UltimoAcessoPasso()));
            // Reuses ServicoPasso with the same "auto" argument given for DiagTrack and the NVIDIA
            // service. The Windows Update entry passes "demand" instead; both strings are handed
            // over as written.
            l.Add(A("d.sysmain", "Desempenho", "Desligar o SysMain",
                "O serviço que pré-carrega programas na memória para de usar o disco em segundo plano. Programas podem abrir um pouco mais devagar.", Risco.Moderado, false,
                new ServicoPasso("SysMain", "auto")));

            // ---- Placa de vídeo
            l.Add(A("g.agendamento", "Placa de vídeo", "Agendamento de GPU acelerado por hardware",
                "A placa de vídeo organiza a própria fila, com menos atraso. Só vale depois de reiniciar.", Risco.Moderado, true,
                RegPasso.Dword(@"HKLM\SYSTEM\CurrentControlSet\Control\GraphicsDrivers", "HwSchMode", 2)));
            // This entry is added on every PC, whether or not the NVIDIA service is installed.
            // What happens when the service is missing is left to ServicoPasso.
            l.Add(A("g.nvidia.telemetria", "Placa de vídeo", "Desligar a telemetria da NVIDIA",
                "O serviço da NVIDIA que manda dados de uso para de rodar. Sem placa NVIDIA, não se aplica.", Risco.Seguro, false,
                new ServicoPasso("NvTelemetryContainer", "auto")));

            // ---- Jogos: prioridade alta automática quando o jogo abre
            l.Add(A("j.prioridade", "Jogos", "Prioridade alta nos jogos conhecidos",
                "Quando um jogo conhecido abre, o Windows já dá a ele prioridade alta de processador.", Risco.Seguro, false,
                JogoVigia.Padrao.Select(exe => (IPasso)RegPasso.Dword(Ifeo + exe + @"\PerfOptions", "CpuPriorityClass", 3)).ToArray()));

            // ---- Remover apps que vêm de fábrica
            l.Add(A("r.bing", "Remover apps", "Apps do Bing (Notícias, Clima...)",
                "Notícias, Clima e os outros apps do Bing que vêm instalados.", Risco.Seguro, false,
                new AppxPasso("Microsoft.Bing*")));
            // The Bing entry passes a pattern ending in "*", while this one passes a single exact
            // package name. Each is handed to AppxPasso as written.
            l.Add(A("r.xbox", "Remover apps", "App Xbox",
                "Faz falta para quem joga pelo Game Pass ou usa a conta Xbox no PC.", Risco.Arriscado, false,
                new AppxPasso("Microsoft.GamingApp")));

            // ---- Avançado: tudo tem efeito colateral
            l.Add(A("a.windowsupdate", "Avançado", "Desligar Windows Update",
                "O Windows para de baixar atualizações, inclusive as de segurança. Lembre de desfazer de vez em quando.", Risco.Arriscado, false,
                new ServicoPasso("wuauserv", "demand")));
            // The hibernation step takes no arguments. The entry is Moderado because, per its
            // text, the PC also loses fast startup.
            l.Add(A("a.hibernacao", "Avançado", "Desligar a hibernação",
                "Libera no disco o espaço do arquivo de hibernação. O PC deixa de hibernar e a inicialização rápida some.", Risco.Moderado, false,
                new HibernacaoPasso()));
            // BcdPasso receives the boot option name and its value as separate strings.
            // PedeReinicio is true because, per its text, the change only takes effect after a
            // restart.
            l.Add(A("a.tickdinamico", "Avançado", "Desligar o tick dinâmico",
                "O relógio do processador não economiza entre um tique e outro: menos atraso, mais consumo. Só vale depois de reiniciar.", Risco.Arriscado, true,
                new BcdPasso("disabledynamictick", "Yes")));
            // The list holds 22 entries, and no two share an id.
            return l;
        }
    }
}
