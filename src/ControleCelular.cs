/*
 * Turns commands sent from a phone into actions on this PC, and builds the state snapshot the
 * phone displays. Executar first applies the license gate. It then offers the command to five
 * sub-dispatchers in turn, each setting an out flag when it owns the name, and finally to its own
 * switch. Long-running commands pass through Pesado, so only one of them runs at a time. Several
 * commands act only on a list remembered from an earlier listing command, so that listing must run
 * first. With Simular set, actions are recorded in Anotado instead of changing the system.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace CydaZo
{
    // Comandos que o celular manda para o PC.
    public class ControleCelular : IDisposable
    {
        /// <summary>
        /// SomMidiaCmd rejects any media action not in this array, so adding a button on the phone
        /// also needs an entry here.
        /// </summary>
        public static readonly string[] AcoesMidia = { "tocar", "proxima", "anterior" };
        /// <summary>
        /// VentoinhaCmd accepts only these names. "Auto" and "Fixa" have their own branches; each
        /// of the other three is turned into a preset curve through VentoinhaConfig.CurvaModelo and
        /// stored with mode "Curva".
        /// </summary>
        public static readonly string[] ModosVentoinha = { "Auto", "Silenciosa", "Equilibrada", "Gamer", "Fixa" };

        /// <summary>
        /// Shared reply for every command that needs elevation when Admin() is false outside
        /// simulation; no system change has been made when it is returned.
        /// </summary>
        const string SemAdmin = "Para mudar o Windows, o Mago precisa estar como administrador no PC: botão direito no ícone perto do relógio, Reabrir como administrador.";

        // Só um pedido pesado por vez.
        int trabalhando;

        /// <summary>
        /// UI dispatcher used to run HUD, HUD-settings and power-countdown work on the UI thread.
        /// When it is null, HudCmd fails and the power countdown is created without a UI owner.
        /// </summary>
        public System.Windows.Threading.Dispatcher Tela;

        /// <summary>
        /// Minimum gap between two lighting changes. LuzesCmd and LuzesPecaCmd share it through
        /// ultimaLuz, so a whole-strip change followed 0.5 s later by a per-part change is refused.
        /// </summary>
        public static readonly TimeSpan IntervaloLuz = TimeSpan.FromSeconds(1);
        /// <summary>
        /// Starts at MinValue so the first lighting change is always allowed. It is updated only
        /// after a request has passed validation.
        /// </summary>
        DateTime ultimaLuz = DateTime.MinValue;

        /// <summary>
        /// The current power countdown. It is replaced on each new countdown request and read
        /// through EnergiaPendente to refuse a second one while it runs.
        /// </summary>
        ContagemEnergia contagem;

        /// <summary>
        /// Last optimization percentage computed by Otimizacoes or after an apply or undo. It is -1
        /// until then, and Estado leaves "otimizado" out while it is negative; volatile because
        /// heavy commands and state polls may touch it from different threads.
        /// </summary>
        volatile int ultimaPorcentagem = -1;
        /// <summary>
        /// Host-supplied hooks. Each default reports "nothing available": unpaid, no light or fan
        /// controller, empty status text and no HUD, so an unwired controller answers without
        /// touching hardware.
        /// </summary>
        public Func<bool> Pago = () => false;
        public Func<ControleLuzes> Luzes = () => null;
        public Func<string> SituacaoLuzes = () => "";
        public Func<ControleVentoinha> Ventoinha = () => null;
        public Func<ControleVentoinha> VentoinhaCpu = () => null;
        public Func<string> SituacaoVentCpu = () => "";
        public Func<List<int>> CoolerParado = () => new List<int>();
        public Func<bool> TemTempGpu = () => false;
        public Func<bool> TemTempCpu = () => false;
        /// <summary>
        /// Temperatures use -1 for unknown; Estado and MonitorCmd publish a temperature only when
        /// it is zero or above.
        /// </summary>
        public Func<int> TempGpu = () => -1;
        public Func<int> TempCpu = () => -1;
        public Func<HudConfig> HudCfg = () => null;
        public Action AplicarHud = () => { };
        public Func<bool> HudVisivel = () => false;
        public Func<double?> Fps = () => null;
        public Action<bool> MostrarHud = v => { };

        /// <summary>
        /// Cleanup hook for the "limpeza" command; the default only returns an unavailability
        /// message.
        /// </summary>
        public Func<string> Limpar = () => "Limpeza indisponível.";
        public Action<string> Avisar = t => { };
        /// <summary>
        /// True only when the environment variable equals exactly "1". In this mode commands call
        /// Anotar and return canned replies, and the sound, theme and purchase fields further down
        /// hold fake state instead of real system state.
        /// </summary>
        public bool Simular = Environment.GetEnvironmentVariable("MAGO_PONTE_SIMULAR") == "1";
        /// <summary>
        /// Record of simulated actions in call order. Anotar adds to it under a lock on the list
        /// itself, so readers should take the same lock.
        /// </summary>
        public List<string> Anotado = new List<string>();
        /// <summary>
        /// Clock read only by the lighting throttle; the default is UTC time.
        /// </summary>
        public Func<DateTime> Agora = () => DateTime.UtcNow;
        /// <summary>
        /// Countdown length per power action; defaults to SegundosDe, so suspend waits 10 s and the
        /// others 30 s.
        /// </summary>
        public Func<string, int> Segundos = SegundosDe;
        /// <summary>
        /// Collectors for the slow-PC diagnosis and the game check-up, kept as delegates so
        /// LentoCmd, CheckupLista and CheckupHz read whatever the host supplies.
        /// </summary>
        public Func<EntradaDiagnostico> ColetarDiagnostico = () => Diagnostico.Coletar(null);
        public Func<CheckupJogos.Entrada> ColetarCheckup = () => CheckupJogos.Coletar();
        /// <summary>
        /// Elevation check used by every admin-gated command; the simulated paths skip it.
        /// </summary>
        public Func<bool> Admin = () => Sistema.EhAdmin();
        /// <summary>
        /// Sink for progress events built by Progresso; exceptions thrown by it are swallowed
        /// there.
        /// </summary>
        public Action<Dictionary<string, object>> Evento = e => { };
        /// <summary>
        /// Theme hooks: Temas opens the theme-only command subset, PacoteTodos means every theme is
        /// owned, and TemasComprados lists the themes bought one by one.
        /// </summary>
        public Func<bool> Temas = () => false;
        public Func<bool> PacoteTodos = () => false;
        public Func<List<string>> TemasComprados = () => new List<string>();

        // A leitura dos sensores vale por um segundo: os pedidos seguidos do Monitor PC usam a mesma.
        Sensores sensores;
        /// <summary>
        /// Which mode the current Sensores instance was built for. When MonitorAberto changes its
        /// answer, Amostra disposes the instance and builds a new one.
        /// </summary>
        bool sensoresCompletos;
        /// <summary>
        /// Last sample and when it was taken. Amostra hands the same object back for one second.
        /// </summary>
        Amostra amostraGuardada;
        DateTime amostraEm;
        /// <summary>
        /// Time of the most recent sample request. SoltarSeParado frees the sensors once 20 s pass
        /// without one.
        /// </summary>
        DateTime ultimaLeitura;
        /// <summary>
        /// Release timer, created once on first sensor creation and stopped in Dispose.
        /// </summary>
        System.Threading.Timer soltarSensores;
        /// <summary>
        /// Guards every sensor field, the cached sample and the release timer, so the timer
        /// callback, Dispose and Amostra never overlap.
        /// </summary>
        readonly object travaSensores = new object();
        /// <summary>
        /// Stamped by MonitorCmd. MonitorAberto counts the monitor screen as open for 10 s after
        /// each stamp.
        /// </summary>
        DateTime ultimoMonitor = DateTime.MinValue;
        /// <summary>
        /// Processor name cache shared by all instances. After a failed lookup it holds "", so the
        /// WMI query is not repeated.
        /// </summary>
        static string nomeCpu;

        /// <summary>
        /// Lists remembered from the last listing commands. RemoverRestosCmd, AtualizarCmd and
        /// InstalarDriversCmd act only on entries of these lists, and refuse when the matching list
        /// is null.
        /// </summary>
        List<Tuple<string, long>> ultimosRestos;
        List<PacoteAtualizacao> ultimosPacotes;
        List<DriverOferta> ultimosDrivers;
        /// <summary>
        /// Icon cache keyed by the icon file path. A null value records a failed conversion so it
        /// is not retried.
        /// </summary>
        readonly Dictionary<string, string> iconesFeitos = new Dictionary<string, string>();
        /// <summary>
        /// Process names offered for closing by the last LentoCmd; FecharProgramaCmd refuses any
        /// other name.
        /// </summary>
        List<string> fechaveis = new List<string>();

        /// <summary>
        /// Fake purchase state. compradosSimulados gains the theme being bought once the second
        /// status poll reports approval.
        /// </summary>
        readonly List<string> compradosSimulados = new List<string>();
        string temaSimulado = "";
        int consultasSimuladas;
        /// <summary>
        /// Fake volume and mute; EstadoSom reports them in simulation.
        /// </summary>
        int somSimulado = 40;
        bool mudoSimulado;
        /// <summary>
        /// Fake audio outputs for simulation; saidaSimulada holds the id reported as the default
        /// output and is changed by SomSaidaCmd.
        /// </summary>
        List<SomWindows.SaidaSom> saidasSimuladas = new List<SomWindows.SaidaSom>
        {
            new SomWindows.SaidaSom { Id = "{sim}.alto", Nome = "Alto-falantes (Realtek)", Tipo = "caixa", Rotulo = "Caixa de som do PC", Aparelho = "Realtek" },
            new SomWindows.SaidaSom { Id = "{sim}.fone", Nome = "Alto-falantes (3- USB AUDIO)", Tipo = "usb", Rotulo = "Fone ou caixa USB", Aparelho = "USB AUDIO" },
            new SomWindows.SaidaSom { Id = "{sim}.hdmi", Nome = "HDMI (NVIDIA High Definition Audio)", Tipo = "monitor", Rotulo = "Monitor ou TV (HDMI)", Aparelho = "NVIDIA High Definition Audio" }
        };
        string saidaSimulada = "{sim}.alto";

        /// <summary>
        /// Windows user32 call that locks the session; used by the "travar" power action.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "LockWorkStation")]
        static extern bool LockWorkStation();

        /// <summary>
        /// Tally returned by RodarAjustes. Certos and Errados count adjustments that did or did not
        /// reach the requested state, Reiniciar names those needing a restart, and Ignorados names
        /// those that do not apply to this PC.
        /// </summary>
        class Rodada
        {
            public int Certos;
            public int Errados;
            public List<string> Reiniciar = new List<string>();
            public List<string> Ignorados = new List<string>();
        }

        /// <summary>
        /// Entry point for a phone command; quem names the requester and goes into history lines.
        /// The sub-dispatchers are tried in a fixed order and the first that sets its flag decides
        /// the reply, so a command name must be unique across all of them.
        /// </summary>
        public RespostaPonte Executar(string cmd, Dictionary<string, object> a, string quem)
        {
            // The heartbeat command answers before the license gate, so an unpaid phone can still
            // check that the PC responds.
            if (cmd == "estado") return RespostaPonte.Feito("");
            // Unpaid gate: free commands pass, and theme owners additionally get the commands
            // listed in LiberadoComTemas. For example, an unpaid PC with a bought theme may send
            // "monitor" but gets the paid-version error for "limpeza".
            if (!Pago() && !LiberadoSemChave(cmd, a))
            {
                if (!TemTemas() || !LiberadoComTemas(cmd))
                    return RespostaPonte.Erro("O controle pelo celular faz parte da versão paga. Ative a chave no Mago Booster.");
            }
            bool tratou;
            RespostaPonte r = ExecutarOtimizacao(cmd, a, quem, out tratou);
            if (tratou) return r;
            r = ExecutarFerramentas(cmd, a, quem, out tratou);
            if (tratou) return r;
            r = ExecutarPecasEProgramas(cmd, a, quem, out tratou);
            if (tratou) return r;
            r = ExecutarSom(cmd, a, out tratou);
            if (tratou) return r;
            r = ExecutarTemas(cmd, a, quem, out tratou);
            if (tratou) return r;
            // Commands the sub-dispatchers did not claim; these are handled inline and do not go
            // through Pesado.
            switch (cmd)
            {
                case "modo-jogo":
                    return ModoJogoCmd(Ponte.Sim(a, "ligar"), quem);
                case "limpeza":
                    return RespostaPonte.Feito(Simular ? Anotar("limpeza") : Limpar());
                case "luzes":
                    return LuzesCmd(a);
                case "ventoinha":
                    return VentoinhaCmd(a);
                case "hud":
                    return HudCmd(Ponte.Sim(a, "mostrar"));
                case "energia":
                    return EnergiaCmd(Ponte.Texto(a, "acao"), quem);
            }
            // Any name no dispatcher recognised; the reply asks for a PC update because the phone
            // may know newer commands.
            return RespostaPonte.Erro("Comando desconhecido. Atualize o Mago Booster no PC.");
        }

        /// <summary>
        /// Records one simulated action and returns "simulado: " plus the text, so callers can use
        /// the result directly as the reply text.
        /// </summary>
        string Anotar(string s)
        {
            lock (Anotado) Anotado.Add(s);
            return "simulado: " + s;
        }

        /// <summary>
        /// Compares the request with ModoJogo.Ativo() before the simulation check, so asking for
        /// the current state never records a simulated action. The progress callbacks are empty
        /// because no progress is sent to the phone for this command.
        /// </summary>
        RespostaPonte ModoJogoCmd(bool ligar, string quem)
        {
            if (ligar == ModoJogo.Ativo())
                return RespostaPonte.Feito(ligar ? "O Modo Jogo já estava ligado." : "O Modo Jogo já estava desligado.");
            if (Simular)
                return RespostaPonte.Feito(Anotar("modo-jogo " + ligar));
            Contexto ctx = new Contexto();
            if (ligar)
                ModoJogo.Ativar(ModoJogo.LerConfig(), ModoJogo.ListarApps(), ctx, (t, n, total) => { });
            else
                ModoJogo.Desativar(ctx, (t, n, total) => { });
            Sistema.Historico("Modo Jogo " + (ligar ? "ligado" : "desligado") + " pelo celular (" + quem + ")");
            return RespostaPonte.Feito(ligar ? "Modo Jogo ligado." : "Modo Jogo desligado. O PC voltou ao normal.");
        }

        /// <summary>
        /// Builds the lighting effects offered for a controller as [code, label] pairs. The three
        /// basic entries are always present; the rest appear only for a controller that exists and
        /// has finished counting. For example, a null controller gives 3 entries, while a counted
        /// controller without chip modes and with both temperatures gives 11.
        /// </summary>
        public static List<string[]> ModosLuzes(ControleLuzes c, bool temGpu, bool temCpu)
        {
            var lista = new List<string[]>
            {
                new[] { "Original", "Como veio" },
                new[] { "Fixa", "Cor fixa" },
                new[] { "Desligada", "Desligadas" }
            };
            if (c == null || c.FaltaContar) return lista;
            if (!c.UsaModosDoChip) lista.Add(new[] { "PontoQueCorre", "Ponto que corre" });
            lista.Add(new[] { "ArcoIrisCasado", "Arco-íris" });
            lista.Add(new[] { "PulsoCasado", "Pulso" });
            lista.Add(new[] { "Varredura", "Varredura" });
            lista.Add(new[] { "Agua", "Água" });
            lista.Add(new[] { "Onda", "Onda" });
            if (temGpu) lista.Add(new[] { "TemperaturaCasada", "Temperatura da placa de vídeo" });
            if (temCpu) lista.Add(new[] { "TemperaturaCpuCasada", "Temperatura do processador" });
            return lista;
        }

        /// <summary>
        /// Order of checks: controller available and status "ok", then the throttle, then the
        /// arguments. A request carrying only escalaCpu is handled on its own; otherwise mode and
        /// color are validated, ultimaLuz is stamped, and the config is changed before Mudou
        /// applies it.
        /// </summary>
        RespostaPonte LuzesCmd(Dictionary<string, object> a)
        {
            ControleLuzes luzes = Luzes();
            if (luzes == null || SituacaoLuzes() != "ok")
                return RespostaPonte.Erro("As luzes não estão disponíveis agora (" + TextoSituacao(SituacaoLuzes()) + ").");
            DateTime agora = Agora();
            // Throttle check before any argument is read. With IntervaloLuz at one second, a
            // request 0.4 s after the last accepted one is refused, and the refused request does
            // not move ultimaLuz.
            if (agora - ultimaLuz < IntervaloLuz)
                return RespostaPonte.Erro("Espere um instante entre uma troca e outra: protege o chip de luz.");
            string modo = Ponte.Texto(a, "modo");
            string cor = Ponte.Texto(a, "cor");
            string escala = Ponte.Texto(a, "escalaCpu");
            // Scale-only request: only "agua" and "normal" are valid, and the throttle timestamp
            // is taken even in simulation, so simulated requests are throttled too.
            if (escala != "" && modo == "" && cor == "")
            {
                if (escala != "agua" && escala != "normal") return RespostaPonte.Erro("Escala inválida.");
                ultimaLuz = agora;
                luzes.Config.EscalaCpuAgua = escala == "agua";
                if (Simular)
                {
                    Anotar("luzes escala-cpu " + escala);
                    return RespostaPonte.Feito("Escala trocada.");
                }
                luzes.Mudou();
                return RespostaPonte.Feito(escala == "agua" ? "Escala de water cooler ligada." : "Escala normal ligada.");
            }
            if (modo == "" && cor == "") return RespostaPonte.Erro("Escolha um efeito ou uma cor.");
            // The effect must be one offered for this PC by ModosLuzes, which depends on counting
            // and on which temperatures are available.
            if (modo != "" && !ModosLuzes(luzes, TemTempGpu(), TemTempCpu()).Any(m => m[0] == modo))
                return RespostaPonte.Erro("Esse efeito não está disponível neste PC.");
            if (cor != "")
            {
                byte r, g, b;
                // A color must parse through LuzesConfig.Rgb and have exactly 7 characters, so a
                // three-digit short form is refused even if it parses.
                if (!LuzesConfig.Rgb(cor, out r, out g, out b) || cor.Length != 7)
                    return RespostaPonte.Erro("Cor inválida.");
            }
            ultimaLuz = agora;
            if (cor != "")
            {
                luzes.Config.Cor = cor.ToUpperInvariant();
                // Per-part overrides are dropped so the new color reaches every part.
                luzes.Config.CorDaPeca.Clear();
                // Sending only a color while the selected effect ignores colors would change
                // nothing visible, so the mode falls back to "Fixa".
                if (modo == "" && !EfeitoLuz.UsaCorNo(HudAjustes.ModoLuzesSelecionado(luzes)))
                    luzes.Config.Modo = "Fixa";
            }
            // An explicit mode is written after the color, so it replaces the "Fixa" fallback.
            if (modo != "") luzes.Config.Modo = modo;
            if (Simular)
            {
                Anotar("luzes " + luzes.Config.Modo + " " + luzes.Config.Cor);
                return RespostaPonte.Feito("Luzes trocadas.");
            }
            luzes.Mudou();
            return RespostaPonte.Feito("Luzes trocadas.");
        }

        /// <summary>
        /// Turns a lighting status code into the text inside the error parentheses. The "conflito:
        /// " prefix is 10 characters, so Substring(10) keeps only the part after it. Unknown
        /// non-empty codes pass through unchanged, and null or empty becomes "no compatible parts".
        /// </summary>
        static string TextoSituacao(string s)
        {
            if (s == "admin") return "o Mago precisa estar aberto como administrador";
            if (s == "procurando") return "ainda procurando as peças";
            if ((s ?? "").StartsWith("conflito: ")) return "o app do fabricante está aberto: " + s.Substring(10);
            if (!string.IsNullOrEmpty(s)) return s;
            return "sem peças compatíveis";
        }

        /// <summary>
        /// Picks the fan controller: "processador" selects the CPU controller and any other value
        /// the graphics-card one. When the chosen controller is missing, it returns null and fills
        /// erro with the matching reason.
        /// </summary>
        ControleVentoinha AlvoVentoinha(Dictionary<string, object> a, out string erro)
        {
            erro = null;
            if (Ponte.Texto(a, "alvo") == "processador")
            {
                ControleVentoinha cpu = VentoinhaCpu();
                if (cpu == null) erro = HudAjustes.TextoSituacaoCpu(SituacaoVentCpu());
                return cpu;
            }
            ControleVentoinha gpu = Ventoinha();
            if (gpu == null) erro = "O controle da ventoinha precisa de placa de vídeo NVIDIA.";
            return gpu;
        }

        /// <summary>
        /// Applies a preset fan mode. "Fixa" needs a nivel between ControleVentoinha.Minimo and
        /// 100; the three named presets become a model curve with mode "Curva". The config is
        /// changed before Mudou, and on the real path Mudou is what applies it.
        /// </summary>
        RespostaPonte VentoinhaCmd(Dictionary<string, object> a)
        {
            string erro;
            ControleVentoinha v = AlvoVentoinha(a, out erro);
            if (v == null) return RespostaPonte.Erro(erro);
            string modo = Ponte.Texto(a, "modo");
            if (!ModosVentoinha.Contains(modo)) return RespostaPonte.Erro("Modo de ventoinha inválido.");
            VentoinhaConfig cfg = v.Config;
            if (modo == "Auto")
            {
                cfg.Modo = "Auto";
            }
            else if (modo == "Fixa")
            {
                int nivel = Ponte.Numero(a, "nivel");
                if (nivel < ControleVentoinha.Minimo || nivel > 100)
                    return RespostaPonte.Erro("A velocidade fixa vai de 30% a 100%.");
                cfg.Nivel = nivel;
                cfg.Modo = "Fixa";
            }
            else
            {
                cfg.Curva = VentoinhaConfig.CurvaModelo(modo);
                cfg.Modo = "Curva";
            }
            if (Simular)
            {
                // The label is "ventoinha-cpu" only when the target is the CPU controller and is
                // not the same object as the graphics controller; the two getters are called again
                // here.
                Anotar((v == VentoinhaCpu() && v != Ventoinha() ? "ventoinha-cpu " : "ventoinha ")
                    + cfg.Modo + " " + cfg.Nivel + " " + cfg.CurvaTexto);
                return RespostaPonte.Feito("Ventoinha ajustada.");
            }
            v.Mudou();
            // For a motherboard driver, Mudou can report in Estado that the board ignored the
            // test. The reply then becomes an error, although the config already holds the new
            // mode.
            if (v.Driver is VentoinhaPlacaMae && v.Estado.Contains("não obedeceu"))
                return RespostaPonte.Erro("A placa-mãe não obedeceu ao teste: a ventoinha do processador fica no automático da placa.");
            return RespostaPonte.Feito("Ventoinha ajustada.");
        }

        /// <summary>
        /// Fan block of the state snapshot. A missing controller yields only disponivel false, plus
        /// motivo when a reason is given. Otherwise it reports the mode name from
        /// ModoVentoinhaAtual, the curve as grau/nivel pairs, the safety limits, the last rpm (0
        /// before any reading) and the temperature.
        /// </summary>
        static Dictionary<string, object> EstadoVentoinha(ControleVentoinha v, string motivo)
        {
            if (v == null)
            {
                if (motivo != null)
                    return new Dictionary<string, object> { { "disponivel", false }, { "motivo", motivo } };
                return new Dictionary<string, object> { { "disponivel", false } };
            }
            VentoinhaItem ultima = v.Ultima;
            return new Dictionary<string, object>
            {
                { "disponivel", true },
                { "modo", ModoVentoinhaAtual(v.Config) },
                { "nivel", v.Config.Nivel },
                { "minimo", ControleVentoinha.Minimo },
                { "curva", v.Config.Curva.Select(p => (object)new Dictionary<string, object> { { "grau", p.Grau }, { "nivel", p.Nivel } }).ToArray() },
                { "limite", ControleVentoinha.LimiteSeguranca },
                { "rpm", ultima == null ? 0 : (int)ultima.Rpm },
                { "temp", v.Temp }
            };
        }

        /// <summary>
        /// Maps a config back to the name the phone shows: not Manual gives "Auto", mode "Fixa"
        /// gives "Fixa", and otherwise the curve text is compared with each model's curve text. For
        /// example, a curve set from the "Gamer" preset matches and returns "Gamer" if that name is
        /// in Modelos, while an edited curve falls through to "Curva".
        /// </summary>
        public static string ModoVentoinhaAtual(VentoinhaConfig cfg)
        {
            if (!cfg.Manual) return "Auto";
            if (cfg.Modo == "Fixa") return "Fixa";
            foreach (string modelo in VentoinhaConfig.Modelos)
            {
                if (cfg.CurvaTexto == new VentoinhaConfig { Curva = VentoinhaConfig.CurvaModelo(modelo) }.CurvaTexto)
                    return modelo;
            }
            return "Curva";
        }

        /// <summary>
        /// Shows or hides the HUD on the UI thread; Dispatcher.Invoke waits for the action to
        /// finish, so the reply is sent after the change.
        /// </summary>
        RespostaPonte HudCmd(bool mostrar)
        {
            if (Simular) return RespostaPonte.Feito(Anotar("hud " + mostrar));
            if (Tela == null) return RespostaPonte.Erro("O HUD não está disponível.");
            Tela.Invoke(() => { MostrarHud(mostrar); });
            return RespostaPonte.Feito(mostrar ? "HUD ligado." : "HUD desligado.");
        }

        /// <summary>
        /// Name of the action whose countdown is running, or "" when there is none. The field is
        /// copied to a local first because EnergiaCmd may replace it from another thread.
        /// </summary>
        public string EnergiaPendente
        {
            get
            {
                ContagemEnergia c = contagem;
                if (c == null || !c.Rodando) return "";
                return c.Acao;
            }
        }

        /// <summary>
        /// Countdown length per power action: 10 s for "suspender" and 30 s for any other value.
        /// </summary>
        public static int SegundosDe(string acao)
        {
            return acao == "suspender" ? 10 : 30;
        }

        /// <summary>
        /// Handles the power actions. "cancelar" and "travar" act at once. "desligar", "reiniciar"
        /// and "suspender" start a countdown, only one at a time, that runs Energia when it ends;
        /// any other action is refused.
        /// </summary>
        RespostaPonte EnergiaCmd(string acao, string quem)
        {
            if (acao == "cancelar")
            {
                ContagemEnergia c = contagem;
                if (c == null || !c.Rodando) return RespostaPonte.Feito("Não havia nada para cancelar.");
                c.Cancelar("Cancelado pelo celular.");
                return RespostaPonte.Feito("Cancelado. O PC continua ligado.");
            }
            if (acao == "travar")
            {
                if (Simular) return RespostaPonte.Feito(Anotar("travar"));
                LockWorkStation();
                return RespostaPonte.Feito("Tela do PC travada.");
            }
            if (acao != "desligar" && acao != "reiniciar" && acao != "suspender")
                return RespostaPonte.Erro("Ação de energia inválida.");
            if (EnergiaPendente != "")
                return RespostaPonte.Erro("Já tem uma contagem rodando no PC. Cancele antes.");
            int seg = Segundos(acao);
            Action executar = () => Energia(acao, quem);
            // With no dispatcher, or in simulation, the countdown is built with no UI owner and
            // the reply text comes from Anotar. In simulation the final action only records the
            // step instead of calling Energia.
            if (Tela == null || Simular)
            {
                Action acaoFinal = Simular ? (Action)(() => Anotar("energia " + acao)) : executar;
                contagem = new ContagemEnergia(null, acao, quem, seg, acaoFinal);
                return RespostaPonte.Feito(Anotar("contagem " + acao + " " + seg));
            }
            // The countdown is created on the UI thread because it receives the dispatcher; Invoke
            // returns only after the field has been assigned.
            Tela.Invoke(() => { contagem = new ContagemEnergia(Tela, acao, quem, seg, executar); });
            string verbo = acao == "desligar" ? "desliga" : acao == "reiniciar" ? "reinicia" : "suspende";
            return RespostaPonte.Feito("O PC " + verbo + " em " + seg + " segundos. Dá para cancelar pelo celular ou na tela do PC.");
        }

        /// <summary>
        /// Runs when a countdown ends: it writes history first, then acts at once. Shutdown and
        /// restart use shutdown.exe with /t 0 because the waiting was already done by the
        /// countdown. Suspend calls SetSuspendState with force and wake-event disabling both false.
        /// </summary>
        static void Energia(string acao, string quem)
        {
            Sistema.Historico("Energia pelo celular (" + quem + "): " + acao);
            if (acao == "desligar")
                Sistema.Rodar("shutdown.exe", "/s /t 0");
            else if (acao == "reiniciar")
                Sistema.Rodar("shutdown.exe", "/r /t 0");
            else if (acao == "suspender")
                System.Windows.Forms.Application.SetSuspendState(System.Windows.Forms.PowerState.Suspend, false, false);
        }

        /// <summary>
        /// Snapshot sent to the phone on state polls. Optional values such as fps, temperatures,
        /// load and GPU name are left out when unknown, instead of being sent as placeholders.
        /// Calling Amostra here also refreshes ultimaLeitura, which keeps the sensors alive while
        /// the phone keeps polling.
        /// </summary>
        public Dictionary<string, object> Estado()
        {
            var d = new Dictionary<string, object>();
            d["nome"] = Environment.MachineName;
            d["versao"] = AutoAtualizacao.VersaoAtual;
            d["pago"] = Pago();
            d["modoJogo"] = ModoJogo.Ativo();
            d["jogo"] = JogoVigia.LigadoPorMim() ?? "";
            d["hud"] = HudVisivel();
            d["energia"] = EnergiaPendente;
            d["ocupado"] = trabalhando == 1;
            d["som"] = EstadoSom();
            d["temas"] = PacoteTodos();
            d["temasComprados"] = Comprados().ToArray();
            d["painelTema"] = PacoteTemas.TemaGuardado();
            // "otimizado" appears only after a percentage has been computed in this session.
            if (ultimaPorcentagem >= 0) d["otimizado"] = ultimaPorcentagem;
            double? fps = Fps();
            if (fps.HasValue) d["fps"] = Math.Round(fps.Value);
            int tempCpu = TempCpu();
            int tempGpu = TempGpu();
            if (tempCpu >= 0) d["cpuTemp"] = tempCpu;
            if (tempGpu >= 0) d["gpuTemp"] = tempGpu;
            Amostra amostra = this.Amostra();
            if (amostra != null)
            {
                d["cpu"] = Math.Round(amostra.Cpu);
                d["ram"] = Math.Round(amostra.RamPct);
                if (amostra.GpuPct.HasValue) d["gpu"] = Math.Round(amostra.GpuPct.Value);
                // GPU temperature from TempGpu wins; the sensor sample fills it in only when
                // TempGpu reported nothing.
                if (!d.ContainsKey("gpuTemp") && amostra.GpuTemp.HasValue) d["gpuTemp"] = Math.Round(amostra.GpuTemp.Value);
                if (!string.IsNullOrEmpty(amostra.GpuNome)) d["gpuNome"] = amostra.GpuNome;
            }
            ControleLuzes luzes = Luzes();
            // The lighting status is always sent; mode, colors, effects and parts are added only
            // when a controller exists.
            var l = new Dictionary<string, object> { { "situacao", SituacaoLuzes() ?? "" } };
            if (luzes != null)
            {
                l["modo"] = HudAjustes.ModoLuzesSelecionado(luzes);
                l["cor"] = luzes.Config.Cor;
                l["escalaCpuAgua"] = luzes.Config.EscalaCpuAgua;
                l["modos"] = ModosLuzes(luzes, TemTempGpu(), TemTempCpu())
                    .Select(m => new Dictionary<string, object> { { "cod", m[0] }, { "nome", m[1] } }).ToArray();
                var cores = new List<Dictionary<string, object>>();
                for (int i = 0; i < HudAjustes.CoresLuz.GetLength(0); i++)
                    cores.Add(new Dictionary<string, object> { { "hex", HudAjustes.CoresLuz[i, 0] }, { "nome", HudAjustes.CoresLuz[i, 1] } });
                l["cores"] = cores.ToArray();
                // Each part carries its own color only when it has an override; otherwise cor is
                // null and the phone shows the general color.
                l["pecas"] = PecasDaTela(luzes).Select(p => (object)new Dictionary<string, object>
                {
                    { "id", p.Id },
                    { "nome", p.Nome },
                    { "cor", luzes.Config.CorDaPeca.ContainsKey(p.Id) ? luzes.Config.CorDe(p.Id) : null }
                }).ToArray();
            }
            d["luzes"] = l;
            d["ventoinha"] = EstadoVentoinha(Ventoinha(), null);
            d["ventoinhaCpu"] = EstadoVentoinha(VentoinhaCpu(), HudAjustes.TextoSituacaoCpu(SituacaoVentCpu()));
            List<int> parados = CoolerParado();
            if (parados.Count > 0)
                ((Dictionary<string, object>)d["ventoinhaCpu"])["parados"] = parados.Select(n => (object)(n + 1)).ToArray();
            return d;
        }

        /// <summary>
        /// Returns a sensor sample, reusing one taken less than a second ago, or null on any
        /// failure. The sensor reader is built lazily and rebuilt whenever MonitorAberto changes
        /// its answer; everything runs under travaSensores.
        /// </summary>
        Amostra Amostra()
        {
            lock (travaSensores)
            {
                ultimaLeitura = DateTime.UtcNow;
                try
                {
                    bool completos = MonitorAberto();
                    // A mode change disposes the old reader first, which also discards the cached
                    // sample as a source, since a null reader skips the one-second reuse.
                    if (sensores != null && sensoresCompletos != completos)
                    {
                        try { sensores.Dispose(); } catch { }
                        sensores = null;
                    }
                    if (sensores != null && amostraGuardada != null && DateTime.UtcNow - amostraEm < TimeSpan.FromSeconds(1))
                        return amostraGuardada;
                    if (sensores == null)
                    {
                        // The constructor receives the negation of completos; sensoresCompletos
                        // keeps the un-negated value for the next comparison.
                        sensores = new Sensores(!completos);
                        sensoresCompletos = completos;
                        // The release timer and the ProcessExit hook are set up only when no timer
                        // exists: first after construction, and again after a Dispose.
                        if (soltarSensores == null)
                        {
                            soltarSensores = new System.Threading.Timer(_ => SoltarSeParado(), null, 5000, 5000);
                            AppDomain.CurrentDomain.ProcessExit += (s, e) => Dispose();
                        }
                    }
                    amostraGuardada = sensores.Amostrar();
                    amostraEm = DateTime.UtcNow;
                    return amostraGuardada;
                }
                catch
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Stops the release timer and frees the sensors under the same lock Amostra uses. Both
        /// fields are nulled, so repeated calls do nothing, and a later Amostra builds everything
        /// again.
        /// </summary>
        public void Dispose()
        {
            lock (travaSensores)
            {
                if (soltarSensores != null)
                {
                    soltarSensores.Dispose();
                    soltarSensores = null;
                }
                if (sensores != null)
                {
                    try { sensores.Dispose(); } catch { }
                    sensores = null;
                }
            }
        }

        /// <summary>
        /// Timer callback, first after 5 s and then every 5 s. It frees the sensors once 20 s have
        /// passed since the last request. For example, with the last read at 0 s, the ticks at 5,
        /// 10 and 15 s return early and the first tick at or after 20 s frees them. The timer keeps
        /// running.
        /// </summary>
        void SoltarSeParado()
        {
            lock (travaSensores)
            {
                if (sensores == null || DateTime.UtcNow - ultimaLeitura < TimeSpan.FromSeconds(20)) return;
                try { sensores.Dispose(); } catch { }
                sensores = null;
            }
        }

        /// <summary>
        /// The monitor screen counts as open for 10 s after the last MonitorCmd.
        /// </summary>
        bool MonitorAberto()
        {
            return DateTime.UtcNow - ultimoMonitor < TimeSpan.FromSeconds(10);
        }

        /// <summary>
        /// Parts, HUD and program commands. The flag is set before the switch and cleared only when
        /// no case matched. Uninstall, leftover removal, forced removal and quarantine work go
        /// through Pesado.
        /// </summary>
        RespostaPonte ExecutarPecasEProgramas(string cmd, Dictionary<string, object> a, string quem, out bool tratou)
        {
            tratou = true;
            switch (cmd)
            {
                case "monitor": return MonitorCmd();
                case "luzes-peca": return LuzesPecaCmd(Ponte.Texto(a, "peca"), Ponte.Texto(a, "cor"));
                case "ventoinha-curva": return VentoinhaCurvaCmd(a);
                case "hud-config": return HudConfigCmd();
                case "hud-definir": return HudDefinirCmd(a);
                case "programas": return ProgramasLista();
                case "icones-programas": return IconesProgramas();
                case "desinstalar": return Pesado(() => DesinstalarCmd(Ponte.Texto(a, "chave"), quem));
                case "remover-restos": return Pesado(() => RemoverRestosCmd(Nomes(a, "pastas"), quem));
                case "forcar-remocao": return Pesado(() => ForcarRemocaoCmd(Ponte.Texto(a, "chave"), quem));
                case "sobras": return SobrasCmd();
                case "sobras-avisar": return SobrasAvisarCmd(Ponte.Sim(a, "ligar"), quem);
                case "quarentena-mover": return Pesado(() => QuarentenaMoverCmd(Nomes(a, "itens"), quem));
                case "quarentena-restaurar": return Pesado(() => QuarentenaRestaurarCmd(Ponte.Texto(a, "id"), quem));
            }
            tratou = false;
            return null;
        }

        /// <summary>
        /// Fixed drives that are ready and report a positive size, with used percent and free
        /// space. For example, 500 GB total with 125 GB free gives 75. The trailing backslash is
        /// trimmed so "C:\" becomes "C:". A drive that throws is skipped, and a failing enumeration
        /// yields an empty array.
        /// </summary>
        static object[] Volumes()
        {
            var lista = new List<object>();
            try
            {
                foreach (DriveInfo unidade in DriveInfo.GetDrives())
                {
                    try
                    {
                        if (unidade.DriveType != DriveType.Fixed || !unidade.IsReady || unidade.TotalSize <= 0) continue;
                        lista.Add(new Dictionary<string, object>
                        {
                            { "letra", unidade.Name.TrimEnd('\\') },
                            { "usado", Math.Round(100d * (unidade.TotalSize - unidade.AvailableFreeSpace) / unidade.TotalSize) },
                            { "livre", Maquina.Bytes(unidade.AvailableFreeSpace) }
                        });
                    }
                    catch { }
                }
            }
            catch { }
            return lista.ToArray();
        }

        /// <summary>
        /// Reads the processor name from the first Win32_Processor row, collapsing runs of
        /// whitespace to single spaces. The result, or "" after any failure, is cached in the
        /// static field.
        /// </summary>
        static string NomeCpu()
        {
            if (nomeCpu != null) return nomeCpu;
            try
            {
                using (var busca = new ManagementObjectSearcher("SELECT Name FROM Win32_Processor"))
                {
                    foreach (ManagementObject mo in busca.Get())
                    {
                        nomeCpu = Regex.Replace(Convert.ToString(mo["Name"]) ?? "", "\\s+", " ").Trim();
                        break;
                    }
                }
            }
            catch { }
            return nomeCpu ?? (nomeCpu = "");
        }

        /// <summary>
        /// Full monitor reading. ultimoMonitor is stamped before sampling, so Amostra sees the
        /// monitor as open and rebuilds the reader in that mode if it was in the other one. Only
        /// the 8 processes at the top of TopCpu are sent, and rates get a "/s" suffix.
        /// </summary>
        RespostaPonte MonitorCmd()
        {
            ultimoMonitor = DateTime.UtcNow;
            Amostra amostra = this.Amostra();
            if (amostra == null) return RespostaPonte.Erro("Não consegui ler os sensores agora.");
            int tempCpu = TempCpu();
            int tempGpu = TempGpu();
            var d = new Dictionary<string, object>
            {
                { "cpu", Math.Round(amostra.Cpu) },
                { "nucleos", (amostra.Nucleos ?? new double[0]).Select(n => (object)Math.Round(n)).ToArray() },
                { "ram", Math.Round(amostra.RamPct) },
                { "ramUsada", Maquina.Bytes((long)amostra.RamUsada) },
                { "ramTotal", Maquina.Bytes((long)amostra.RamTotal) },
                { "gpuNome", amostra.GpuNome ?? "" },
                { "cpuNome", NomeCpu() },
                { "down", Maquina.Bytes((long)amostra.RedeDown) + "/s" },
                { "up", Maquina.Bytes((long)amostra.RedeUp) + "/s" },
                { "processos", amostra.Processos },
                { "ligado", (int)amostra.Ligado.TotalSeconds },
                { "discos", (amostra.Discos ?? new List<DiscoAmostra>()).Select(x => (object)new Dictionary<string, object>
                    {
                        { "nome", x.Nome },
                        { "ocupado", Math.Round(x.Ocupado) },
                        { "leitura", Maquina.Bytes((long)x.Leitura) + "/s" },
                        { "escrita", Maquina.Bytes((long)x.Escrita) + "/s" }
                    }).ToArray() },
                { "top", (amostra.TopCpu ?? new List<ProcAmostra>()).Take(8).Select(x => (object)new Dictionary<string, object>
                    {
                        { "nome", x.Nome },
                        { "cpu", Math.Round(x.Cpu, 1) },
                        { "ram", Maquina.Bytes(x.Ram) }
                    }).ToArray() }
            };
            if (amostra.GpuPct.HasValue) d["gpu"] = Math.Round(amostra.GpuPct.Value);
            // Temperatures follow the same precedence as in Estado: the injected reading first,
            // then the sample.
            if (tempGpu >= 0) d["gpuTemp"] = tempGpu;
            else if (amostra.GpuTemp.HasValue) d["gpuTemp"] = Math.Round(amostra.GpuTemp.Value);
            if (tempCpu >= 0) d["cpuTemp"] = tempCpu;
            if (amostra.GpuVramUsada.HasValue && amostra.GpuVramTotal.HasValue)
            {
                // Video memory values are divided by 1024; used keeps one decimal and total none.
                // For example, 3584 and 8192 become 3.5 and 8.
                d["vramUsada"] = Math.Round(amostra.GpuVramUsada.Value / 1024d, 1);
                d["vramTotal"] = Math.Round(amostra.GpuVramTotal.Value / 1024d);
            }
            if (amostra.GpuWatts.HasValue) d["watts"] = Math.Round(amostra.GpuWatts.Value);
            if (amostra.GpuFan.HasValue) d["fan"] = Math.Round(amostra.GpuFan.Value);
            d["volumes"] = Volumes();
            return ComDados("", d);
        }

        /// <summary>
        /// Parts offered for per-part colors: those with LEDs or marked Inteira. The list is
        /// returned only when more than one such part exists, or when some part has neither. For
        /// example, a single lit part with nothing else yields an empty list, and two lit parts
        /// yield both.
        /// </summary>
        public static List<PecaLuz> PecasDaTela(ControleLuzes c)
        {
            if (c == null || c.FaltaContar) return new List<PecaLuz>();
            List<PecaLuz> comLeds = c.Pecas().Where(p => p.Leds > 0 || p.Inteira).ToList();
            List<PecaLuz> semLeds = c.Pecas().Where(p => p.Leds <= 0 && !p.Inteira).ToList();
            if (comLeds.Count > 1 || semLeds.Count != 0) return comLeds;
            return new List<PecaLuz>();
        }

        /// <summary>
        /// Sets or clears one part's color. Unlike LuzesCmd, the part and color are validated
        /// before the throttle, so an invalid request is refused even inside the interval.
        /// </summary>
        RespostaPonte LuzesPecaCmd(string peca, string cor)
        {
            ControleLuzes luzes = Luzes();
            if (luzes == null || SituacaoLuzes() != "ok")
                return RespostaPonte.Erro("As luzes não estão disponíveis agora (" + TextoSituacao(SituacaoLuzes()) + ").");
            PecaLuz alvo = PecasDaTela(luzes).FirstOrDefault(x => x.Id == peca);
            if (alvo == null) return RespostaPonte.Erro("Peça não encontrada neste PC.");
            if (cor != "")
            {
                byte r, g, b;
                if (cor.Length != 7 || !LuzesConfig.Rgb(cor, out r, out g, out b))
                    return RespostaPonte.Erro("Cor inválida.");
            }
            DateTime agora = Agora();
            if (agora - ultimaLuz < IntervaloLuz)
                return RespostaPonte.Erro("Espere um instante entre uma troca e outra: protege o chip de luz.");
            ultimaLuz = agora;
            // An empty color stores null, which removes the override so the part follows the
            // general color again.
            luzes.Config.DefinirCorDaPeca(alvo.Id, cor == "" ? null : cor);
            // A new part color with an effect that ignores colors switches the strip to "Fixa",
            // otherwise the change would not show.
            if (cor != "" && !EfeitoLuz.UsaCorNo(HudAjustes.ModoLuzesSelecionado(luzes)))
                luzes.Config.Modo = "Fixa";
            if (Simular)
            {
                Anotar("luzes-peca " + alvo.Id + " " + (cor == "" ? "geral" : cor.ToUpperInvariant()));
                return RespostaPonte.Feito(alvo.Nome + ": cor trocada.");
            }
            luzes.Mudou();
            return RespostaPonte.Feito(cor == "" ? alvo.Nome + " volta a seguir a cor geral." : alvo.Nome + ": cor trocada.");
        }

        /// <summary>
        /// Reads the "pontos" array into curve points. Any non-string enumerable is accepted; items
        /// that are not dictionaries or lack grau or nivel are skipped. A missing key returns an
        /// empty list.
        /// </summary>
        public static List<PontoCurva> LerPontos(Dictionary<string, object> a)
        {
            object valor;
            var pontos = new List<PontoCurva>();
            if (a == null || !a.TryGetValue("pontos", out valor) || !(valor is IEnumerable) || valor is string) return pontos;
            foreach (object item in (IEnumerable)valor)
            {
                var p = item as Dictionary<string, object>;
                if (p != null && p.ContainsKey("grau") && p.ContainsKey("nivel"))
                    pontos.Add(new PontoCurva { Grau = Ponte.Numero(p, "grau"), Nivel = Ponte.Numero(p, "nivel") });
            }
            return pontos;
        }

        /// <summary>
        /// Replaces the target fan's curve. Exactly 4 valid points are required after LerPontos has
        /// dropped malformed items; VentoinhaConfig.Arrumar processes them before they are stored,
        /// and the mode becomes "Curva".
        /// </summary>
        RespostaPonte VentoinhaCurvaCmd(Dictionary<string, object> a)
        {
            string erro;
            ControleVentoinha v = AlvoVentoinha(a, out erro);
            if (v == null) return RespostaPonte.Erro(erro);
            List<PontoCurva> pontos = LerPontos(a);
            if (pontos.Count != 4) return RespostaPonte.Erro("A curva tem 4 pontos.");
            v.Config.Curva = VentoinhaConfig.Arrumar(pontos);
            v.Config.Modo = "Curva";
            if (Simular)
            {
                Anotar("ventoinha-curva " + v.Config.CurvaTexto);
                return RespostaPonte.Feito("Curva da ventoinha ajustada.");
            }
            v.Mudou();
            return RespostaPonte.Feito("Curva da ventoinha ajustada. A partir de 80 °C ela vai a 100% de qualquer jeito.");
        }

        /// <summary>
        /// Reads the current HUD settings plus the choices the phone may pick from.
        /// </summary>
        RespostaPonte HudConfigCmd()
        {
            HudConfig h = HudCfg();
            if (h == null) return RespostaPonte.Erro("O HUD não está disponível.");
            return ComDados("", DadosHud(h));
        }

        /// <summary>
        /// HUD settings and the allowed values. The position list leaves out the empty entry that
        /// HudConfig.Posicoes contains.
        /// </summary>
        static Dictionary<string, object> DadosHud(HudConfig h)
        {
            return new Dictionary<string, object>
            {
                { "visivel", h.Visivel },
                { "posicao", h.Posicao },
                { "layout", h.Layout },
                { "fonte", h.Fonte },
                { "cor", h.Cor },
                { "fundo", h.Fundo },
                { "itens", h.Itens.ToArray() },
                { "catalogo", HudConfig.Catalogo.Select(i => (object)new Dictionary<string, object> { { "id", i.Id }, { "nome", i.Nome } }).ToArray() },
                { "posicoes", HudConfig.Posicoes.Where(p => p != "").ToArray() },
                { "layouts", HudConfig.Layouts }
            };
        }

        /// <summary>
        /// Validates every field before changing anything, so a bad field leaves the config
        /// untouched. It returns an error text, or null on success. fonte is clamped to 10..32, so
        /// 40 becomes 32, and fundo to 0..0.9, so 1.5 becomes 0.9. Fields absent from the request
        /// keep their values.
        /// </summary>
        public static string MudarHud(HudConfig h, Dictionary<string, object> a)
        {
            if (a == null) return "Nada para mudar.";
            string posicao = Ponte.Texto(a, "posicao");
            string layout = Ponte.Texto(a, "layout");
            string cor = Ponte.Texto(a, "cor");
            if (posicao != "" && !HudConfig.Posicoes.Contains(posicao)) return "Posição inválida.";
            if (layout != "" && !HudConfig.Layouts.Contains(layout)) return "Formato inválido.";
            if (cor != "" && !Regex.IsMatch(cor, "^#[0-9A-Fa-f]{6}$")) return "Cor inválida.";
            List<string> itens = null;
            if (a.ContainsKey("itens"))
            {
                // Items are filtered to catalog ids and de-duplicated. Sending "itens" with no
                // valid id is an error, while leaving "itens" out keeps the current list.
                itens = Nomes(a, "itens").Where(x => HudConfig.Catalogo.Any(i => i.Id == x)).Distinct().ToList();
                if (itens.Count == 0) return "Deixe pelo menos uma informação no HUD.";
            }
            if (posicao != "") h.Posicao = posicao;
            if (layout != "") h.Layout = layout;
            if (cor != "") h.Cor = cor.ToUpperInvariant();
            if (a.ContainsKey("fonte")) h.Fonte = Math.Max(10d, Math.Min(32d, Ponte.NumeroD(a, "fonte")));
            if (a.ContainsKey("fundo")) h.Fundo = Math.Max(0d, Math.Min(0.9, Ponte.NumeroD(a, "fundo")));
            if (itens != null) h.Itens = itens;
            return null;
        }

        /// <summary>
        /// Applies MudarHud and then AplicarHud on the UI thread when a dispatcher exists and not
        /// simulating. erro is captured by the lambda; because Invoke is synchronous, it is set
        /// before it is read below.
        /// </summary>
        RespostaPonte HudDefinirCmd(Dictionary<string, object> a)
        {
            HudConfig h = HudCfg();
            if (h == null) return RespostaPonte.Erro("O HUD não está disponível.");
            string erro = null;
            Action mudar = () =>
            {
                erro = MudarHud(h, a);
                if (erro == null) AplicarHud();
            };
            if (Tela != null && !Simular) Tela.Invoke(mudar);
            else mudar();
            if (erro != null) return RespostaPonte.Erro(erro);
            if (Simular)
                Anotar("hud-definir " + h.Posicao + " " + h.Layout + " " + h.Fonte + " " + h.Cor + " " + string.Join(",", h.Itens.ToArray()));
            return ComDados("HUD ajustado.", DadosHud(h));
        }

        /// <summary>
        /// Installed programs sorted by name, ignoring case under the current culture. TamanhoKB is
        /// turned into bytes for display, and an unknown size of 0 shows as "".
        /// </summary>
        RespostaPonte ProgramasLista()
        {
            List<ProgramaInstalado> lista = Desinstalador.Listar().OrderBy(p => p.Nome, StringComparer.CurrentCultureIgnoreCase).ToList();
            return ComDados("", new Dictionary<string, object>
            {
                { "admin", Simular || Admin() },
                { "lista", lista.Select(p => (object)new Dictionary<string, object>
                    {
                        { "chave", p.Chave },
                        { "nome", p.Nome },
                        { "editor", p.Editor ?? "" },
                        { "versao", p.Versao ?? "" },
                        { "tamanho", p.TamanhoKB > 0 ? Maquina.Bytes(p.TamanhoKB * 1024L) : "" },
                        { "kb", p.TamanhoKB },
                        { "protegido", p.Protegido },
                        { "motivo", p.Motivo ?? "" },
                        { "doUsuario", p.DoUsuario }
                    }).ToArray() }
            });
        }

        /// <summary>
        /// Icons as PNG text keyed by program key. The cache is keyed by icon path, so programs
        /// sharing an icon file convert it once. A failed conversion is cached as null and the
        /// program is left out of the reply.
        /// </summary>
        RespostaPonte IconesProgramas()
        {
            var icones = new Dictionary<string, object>();
            foreach (ProgramaInstalado p in Desinstalador.Listar())
            {
                string caminho = Desinstalador.CaminhoDoIcone(p);
                if (caminho == null) continue;
                string png;
                lock (iconesFeitos)
                {
                    if (!iconesFeitos.TryGetValue(caminho, out png))
                    {
                        try { png = Desinstalador.IconePng(p); }
                        catch { png = null; }
                        iconesFeitos[caminho] = png;
                    }
                }
                if (png != null) icones[p.Chave] = png;
            }
            return ComDados("", new Dictionary<string, object> { { "icones", icones } });
        }

        /// <summary>
        /// Looks the program up again by key instead of trusting the phone's list, refuses
        /// protected ones, and needs admin unless it is a per-user install. The callback passed to
        /// Desinstalar answers true on its first five calls and false from the sixth. Leftover
        /// folders are gathered only when the program left the Windows list, or in simulation.
        /// </summary>
        RespostaPonte DesinstalarCmd(string chave, string quem)
        {
            ProgramaInstalado prog = Desinstalador.Listar().FirstOrDefault(x => x.Chave == chave);
            if (prog == null) return RespostaPonte.Erro("Esse programa não está mais instalado. Leia a lista de novo.");
            if (prog.Protegido) return RespostaPonte.Erro("\"" + prog.Nome + "\" é protegido: " + prog.Motivo + ".");
            if (!Simular && !Admin() && !prog.DoUsuario) return RespostaPonte.Erro(SemAdmin);
            Contexto ctx = NovoContexto();
            ctx.Log("> Desinstalar " + prog.Nome + " pedido pelo celular (" + quem + ")" + (ctx.Simulacao ? " (simulação)" : ""));
            Progresso("Conclua o desinstalador de " + prog.Nome + " na tela do PC", 0, 2);
            int rodadas = 0;
            bool saiu;
            try
            {
                saiu = Desinstalador.Desinstalar(prog, ctx, () => ++rodadas < 6);
            }
            catch (Exception e)
            {
                ctx.Log("  ERRO: " + e.Message);
                return RespostaPonte.Erro("Não consegui abrir o desinstalador (" + e.Message + ").");
            }
            Progresso("Procurando pastas que ficaram para trás", 1, 2);
            List<Tuple<string, long>> restos = saiu || Simular
                ? Desinstalador.Restos(prog).Where(r => Directory.Exists(r.Item1)).ToList()
                : new List<Tuple<string, long>>();
            // Remembered for RemoverRestosCmd, which accepts only folders from this list; an
            // unfinished uninstall stores an empty list.
            ultimosRestos = restos;
            Progresso("Concluído", 2, 2);
            if (Simular) Anotar("desinstalar " + prog.Nome);
            else if (saiu) Sistema.Historico("Desinstalado pelo celular (" + quem + "): " + prog.Nome);
            var dados = new Dictionary<string, object>
            {
                { "saiu", saiu },
                { "restos", restos.Select(r => (object)new Dictionary<string, object> { { "pasta", r.Item1 }, { "tamanho", Maquina.Bytes(r.Item2) } }).ToArray() }
            };
            // The reply is an error but still carries the data block, so the phone can show what
            // was found.
            if (!saiu && !Simular)
            {
                RespostaPonte erro = RespostaPonte.Erro(prog.Nome + " ainda aparece no Windows. Se o desinstalador foi cancelado ou pediu para reiniciar, confira depois.");
                erro.Dados = dados;
                return erro;
            }
            return ComDados(Simular ? "Simulação: nada foi desinstalado." : prog.Nome + " foi desinstalado e conferido.", dados);
        }

        /// <summary>
        /// Forced removal, with the same lookup, protection and admin checks as DesinstalarCmd.
        /// Desinstalador.Forcar runs in simulation too, with a simulation context. History is
        /// written only for a real success.
        /// </summary>
        RespostaPonte ForcarRemocaoCmd(string chave, string quem)
        {
            ProgramaInstalado prog = Desinstalador.Listar().FirstOrDefault(x => x.Chave == chave);
            if (prog == null) return RespostaPonte.Erro("Esse programa não está mais instalado. Leia a lista de novo.");
            if (prog.Protegido) return RespostaPonte.Erro("\"" + prog.Nome + "\" é protegido: " + prog.Motivo + ".");
            if (!Simular && !Admin() && !prog.DoUsuario) return RespostaPonte.Erro(SemAdmin);
            Contexto ctx = NovoContexto();
            ctx.Log("Remoção forçada pedida pelo celular (" + quem + ")");
            Progresso("Forçando a remoção de " + prog.Nome, 0, 1);
            bool ok = Desinstalador.Forcar(prog, ctx).Sucesso;
            Progresso("Concluído", 1, 1);
            if (Simular)
            {
                Anotar("forcar-remocao " + prog.Nome);
                return RespostaPonte.Feito("Simulação: nada foi apagado.");
            }
            if (ok) Sistema.Historico("Remoção forçada pelo celular (" + quem + "): " + prog.Nome);
            if (!ok) return RespostaPonte.Erro("Não consegui tirar " + prog.Nome + " por completo.");
            return RespostaPonte.Feito(prog.Nome + " saiu da lista do Windows. As pastas e os atalhos dele foram para a lixeira.");
        }

        /// <summary>
        /// Sends chosen leftover folders to the recycle bin. Only folders in the last uninstall's
        /// list are used, and the list is cleared afterwards, so a second call answers "Nada para
        /// limpar".
        /// </summary>
        RespostaPonte RemoverRestosCmd(List<string> pastas, string quem)
        {
            if (ultimosRestos == null) return RespostaPonte.Erro("Nada para limpar.");
            List<Tuple<string, long>> sel = ultimosRestos.Where(r => pastas.Contains(r.Item1)).ToList();
            if (sel.Count == 0) return RespostaPonte.Erro("Marque pelo menos uma pasta.");
            Contexto ctx = NovoContexto();
            ctx.Log("Sobras mandadas para a lixeira pelo celular (" + quem + ")" + (ctx.Simulacao ? " (simulação)" : ""));
            Desinstalador.RemoverRestos(sel, ctx, true);
            ultimosRestos = null;
            if (Simular) Anotar("remover-restos " + sel.Count);
            return RespostaPonte.Feito(Simular
                ? "Simulação: nada foi apagado."
                : sel.Count + (sel.Count == 1 ? " pasta foi" : " pastas foram") + " para a lixeira. Dá para recuperar de lá.");
        }

        /// <summary>
        /// Leftovers and quarantine contents. Expired quarantine entries are purged first, except
        /// in simulation. Each leftover id is "Tipo|Caminho", the format QuarentenaMoverCmd splits.
        /// Size is shown only for folders; other types show "entrada".
        /// </summary>
        RespostaPonte SobrasCmd()
        {
            if (!Simular) Quarentena.LimparVencidas(NovoContexto());
            List<Sobra> sobras = Sobras.Listar(null, null);
            List<ItemQuarentena> quarentena = Quarentena.Itens();
            return ComDados("", new Dictionary<string, object>
            {
                { "admin", Simular || Admin() },
                { "dias", Quarentena.Dias },
                { "avisar", VigiaDesinstalacao.Ligado() },
                { "lista", sobras.Select(s => (object)new Dictionary<string, object>
                    {
                        { "id", s.Tipo + "|" + s.Caminho },
                        { "nome", s.Nome },
                        { "tipo", s.Tipo },
                        { "caminho", s.Caminho },
                        { "tamanho", s.Tipo == "pasta" ? Maquina.Bytes(s.Bytes) : "entrada" },
                        { "bytes", s.Bytes },
                        { "confianca", s.Confianca },
                        { "motivo", s.Motivo },
                        { "descricao", s.Descricao ?? "" },
                        { "soDados", s.SoDados },
                        { "marcada", s.Marcada },
                        { "pedeAdmin", s.PedeAdmin }
                    }).ToArray() },
                { "quarentena", quarentena.Select(i => (object)new Dictionary<string, object>
                    {
                        { "id", i.Id },
                        { "nome", i.Nome },
                        { "tipo", i.Tipo },
                        { "origem", i.Origem },
                        { "tamanho", i.Tipo == "pasta" ? Maquina.Bytes(i.Bytes) : "entrada" },
                        { "restam", i.DiasRestantes }
                    }).ToArray() }
            });
        }

        /// <summary>
        /// Moves leftovers into quarantine. Each distinct id is split at its first '|' into type
        /// and path; a missing bar or an empty type is invalid, and the type must be "pasta" or
        /// "entrada". The id must also appear in a fresh leftover listing. One failure does not
        /// stop the others.
        /// </summary>
        RespostaPonte QuarentenaMoverCmd(List<string> ids, string quem)
        {
            if (ids == null || ids.Count == 0) return RespostaPonte.Erro("Marque pelo menos um item.");
            Contexto ctx = NovoContexto();
            ctx.Log("Quarentena de sobras pedida pelo celular (" + quem + ")" + (ctx.Simulacao ? " (simulação)" : ""));
            var listadas = new HashSet<string>(Sobras.Listar(null, null).Select(s => s.Tipo + "|" + s.Caminho));
            int certos = 0;
            int n = 0;
            var falhas = new List<string>();
            foreach (string id in ids.Distinct())
            {
                Progresso("Mandando para a quarentena", n++, ids.Count);
                int barra = (id ?? "").IndexOf('|');
                if (barra <= 0)
                {
                    falhas.Add("item inválido");
                    continue;
                }
                string tipo = id.Substring(0, barra);
                string caminho = id.Substring(barra + 1);
                if (tipo != "pasta" && tipo != "entrada")
                {
                    falhas.Add("item inválido");
                    continue;
                }
                if (!listadas.Contains(id))
                {
                    falhas.Add("item não está mais na lista de sobras");
                    continue;
                }
                // A Sobra is rebuilt from the id alone, with the path also used as its name.
                ResultadoQ r = Quarentena.Mover(new Sobra { Tipo = tipo, Caminho = caminho, Nome = caminho }, ctx, null);
                if (r.Ok) certos++;
                else falhas.Add(r.Mensagem);
            }
            Progresso("Concluído", ids.Count, ids.Count);
            if (Simular)
            {
                Anotar("quarentena-mover " + ids.Count);
                return RespostaPonte.Feito("Simulação: nada foi mexido.");
            }
            if (certos > 0) Sistema.Historico("Sobras para a quarentena pelo celular (" + quem + "): " + certos);
            string[] falhasUnicas = falhas.Distinct().ToArray();
            var dados = new Dictionary<string, object> { { "certos", certos }, { "falhas", falhasUnicas } };
            // When nothing moved, the first failure becomes the error text; otherwise the message
            // reports the count and the distinct failure reasons.
            if (certos == 0)
            {
                RespostaPonte erro = RespostaPonte.Erro(falhas.Count > 0 ? falhas[0] : "Nada foi para a quarentena.");
                erro.Dados = dados;
                return erro;
            }
            return ComDados(certos + (certos == 1 ? " item foi" : " itens foram") + " para a quarentena por 7 dias."
                + (falhas.Count > 0 ? " " + falhas.Count + " não foram: " + string.Join("; ", falhasUnicas) : ""), dados);
        }

        /// <summary>
        /// Turns the uninstall leftover warning on or off; in simulation only the request is
        /// recorded.
        /// </summary>
        RespostaPonte SobrasAvisarCmd(bool ligar, string quem)
        {
            if (Simular)
            {
                Anotar("sobras-avisar " + (ligar ? "ligar" : "desligar"));
                return RespostaPonte.Feito("Simulação: nada foi mexido.");
            }
            VigiaDesinstalacao.Ligar(ligar);
            Sistema.Historico("Aviso de sobras ao desinstalar " + (ligar ? "ligado" : "desligado") + " pelo celular (" + quem + ")");
            return RespostaPonte.Feito(ligar
                ? "Aviso ligado. Quando você desinstalar um programa e ficar pasta dele no PC, o Mago pergunta se quer limpar."
                : "Aviso desligado. A tela Sobras de programas continua aqui, quando você quiser.");
        }

        /// <summary>
        /// Restores one quarantine item by id. Restaurar runs even in simulation, with a simulation
        /// context, and the command is allowed without a key through LiberadoSemChave.
        /// </summary>
        RespostaPonte QuarentenaRestaurarCmd(string id, string quem)
        {
            Contexto ctx = NovoContexto();
            ctx.Log("Restaurar da quarentena pedido pelo celular (" + quem + ")");
            ResultadoQ r = Quarentena.Restaurar(id, ctx);
            if (Simular)
            {
                Anotar("quarentena-restaurar");
                return RespostaPonte.Feito("Simulação: nada foi mexido.");
            }
            if (r.Ok) Sistema.Historico("Restaurado da quarentena pelo celular (" + quem + "): " + r.Mensagem);
            if (!r.Ok) return RespostaPonte.Erro(r.Mensagem);
            return RespostaPonte.Feito(r.Mensagem);
        }

        /// <summary>
        /// Tools commands, following the same flag pattern. Slow or system-changing ones go through
        /// Pesado, while plain reads such as the startup list, disks and weekly maintenance run
        /// directly.
        /// </summary>
        RespostaPonte ExecutarFerramentas(string cmd, Dictionary<string, object> a, string quem, out bool tratou)
        {
            tratou = true;
            switch (cmd)
            {
                case "inicializacao": return InicializacaoLista();
                case "inicializacao-definir": return Pesado(() => InicializacaoDefinir(Ponte.Texto(a, "id"), Ponte.Sim(a, "ligar"), quem));
                case "atualizacoes": return Pesado(AtualizacoesLista);
                case "atualizar": return Pesado(() => AtualizarCmd(Nomes(a, "ids"), quem));
                case "drivers": return Pesado(DriversLista);
                case "instalar-drivers": return Pesado(() => InstalarDriversCmd(Nomes(a, "ids"), Ponte.Sim(a, "ponto"), quem));
                case "discos": return DiscosLista();
                case "otimizar-disco": return Pesado(() => OtimizarDiscoCmd(Ponte.Numero(a, "numero"), quem));
                case "semanal": return SemanalLer();
                case "semanal-definir": return SemanalDefinir(Ponte.Sim(a, "ligar"), quem);
                case "internet": return Pesado(InternetTeste);
                case "usar-dns": return Pesado(() => UsarDnsCmd(Ponte.Texto(a, "nome"), quem));
                case "virus": return VirusEstado(Antivirus.Ler());
                case "varrer-virus": return Pesado(() => VarrerVirusCmd(quem));
                case "lento": return Pesado(LentoCmd);
                case "fechar-programa": return Pesado(() => FecharProgramaCmd(Ponte.Texto(a, "nome"), quem));
                case "paginacao-auto": return Pesado(() => PaginacaoAutoCmd(quem));
                case "checkup": return CheckupLista();
                case "checkup-hz": return Pesado(() => CheckupHz(Ponte.Texto(a, "tela"), quem));
            }
            tratou = false;
            return null;
        }

        /// <summary>
        /// Successful reply with a text and a data block.
        /// </summary>
        static RespostaPonte ComDados(string texto, Dictionary<string, object> dados)
        {
            RespostaPonte r = RespostaPonte.Feito(texto);
            r.Dados = dados;
            return r;
        }

        /// <summary>
        /// Weekly maintenance status. The last run date is formatted dd/MM/yyyy, or "" when it has
        /// never run.
        /// </summary>
        RespostaPonte SemanalLer()
        {
            DateTime? ultima = ManutencaoSemanal.Ultima();
            return ComDados("", new Dictionary<string, object>
            {
                { "ligado", ManutencaoSemanal.Ligado() },
                { "ultima", ultima.HasValue ? ultima.Value.ToString("dd/MM/yyyy") : "" },
                { "resumo", ManutencaoSemanal.Resumo() },
                { "admin", Simular || Admin() }
            });
        }

        /// <summary>
        /// Answers without changing anything when the requested state is already set.
        /// </summary>
        RespostaPonte SemanalDefinir(bool ligar, string quem)
        {
            if (ligar == ManutencaoSemanal.Ligado())
                return RespostaPonte.Feito("A manutenção semanal já estava " + (ligar ? "ligada." : "desligada."));
            if (Simular) return RespostaPonte.Feito(Anotar("semanal " + ligar));
            ManutencaoSemanal.Ligar(ligar);
            Sistema.Historico("Manutenção semanal " + (ligar ? "ligada" : "desligada") + " pelo celular (" + quem + ")");
            return RespostaPonte.Feito(ligar
                ? "Manutenção semanal ligada. Uma vez por semana o Mago limpa o lixo e otimiza o SSD sozinho."
                : "Manutenção semanal desligada.");
        }

        /// <summary>
        /// Stable id for a startup entry, joining the approved key and name with '|'.
        /// InicializacaoDefinir finds the entry again by rebuilding this id.
        /// </summary>
        public static string IdInicio(ItemInicio i)
        {
            return i.ChaveAprovado + "|" + i.NomeAprovado;
        }

        /// <summary>
        /// Startup entries. detalhe joins maker and description with a separator, leaving out empty
        /// ones and showing a single value when both are equal.
        /// </summary>
        RespostaPonte InicializacaoLista()
        {
            List<ItemInicio> lista = Inicializacao.Listar();
            return ComDados("", new Dictionary<string, object>
            {
                { "admin", Simular || Admin() },
                { "lista", lista.Select(i => (object)new Dictionary<string, object>
                    {
                        { "id", IdInicio(i) },
                        { "nome", i.Nome },
                        { "origem", i.Origem },
                        { "detalhe", string.Join("  ·  ", new[] { i.Fabricante, i.Descricao }.Where(p => !string.IsNullOrEmpty(p)).Distinct().ToArray()) },
                        { "ativo", i.Ativo },
                        { "precisaAdmin", i.PrecisaAdmin },
                        { "existe", i.ArquivoExiste }
                    }).ToArray() }
            });
        }

        /// <summary>
        /// Enables or disables one startup entry found again through IdInicio. A matching state
        /// answers without change. Admin is needed only when the entry requires it. The backup
        /// records are reloaded before Inicializacao.Definir runs, and a refusal from it becomes
        /// the error text.
        /// </summary>
        RespostaPonte InicializacaoDefinir(string id, bool ligar, string quem)
        {
            ItemInicio item = Inicializacao.Listar().FirstOrDefault(i => IdInicio(i) == id);
            if (item == null) return RespostaPonte.Erro("Esse programa não está mais na inicialização. Leia a lista de novo.");
            if (item.Ativo == ligar)
                return RespostaPonte.Feito("\"" + item.Nome + "\" já estava " + (ligar ? "ligado." : "desligado."));
            if (item.PrecisaAdmin && !Simular && !Admin()) return RespostaPonte.Erro(SemAdmin);
            Backup.Recarregar();
            Contexto ctx = NovoContexto();
            try
            {
                Inicializacao.Definir(item, ligar, ctx);
            }
            catch (Exception e)
            {
                ctx.Log("  ERRO: " + e.Message);
                return RespostaPonte.Erro("O Windows recusou a mudança em \"" + item.Nome + "\" (" + e.Message + ").");
            }
            if (Simular) Anotar("inicializacao " + id + " " + ligar);
            else Sistema.Historico("Inicialização mudada pelo celular (" + quem + "): " + item.Nome);
            return RespostaPonte.Feito("\"" + item.Nome + "\" " + (ligar ? "volta a abrir com o Windows." : "não abre mais com o Windows."));
        }

        /// <summary>
        /// Lists pending winget updates; in simulation a built-in sample is parsed instead. The
        /// result is remembered for AtualizarCmd.
        /// </summary>
        RespostaPonte AtualizacoesLista()
        {
            Progresso("Consultando o winget (pode levar até um minuto)", 0, 1);
            List<PacoteAtualizacao> pacotes;
            try
            {
                string saida;
                pacotes = Simular ? Atualizador.Interpretar(Atualizador.AmostraDeTeste()) : Atualizador.Listar(out saida);
            }
            catch (Exception e)
            {
                return RespostaPonte.Erro("Não consegui consultar o winget: " + e.Message);
            }
            Progresso("Concluído", 1, 1);
            ultimosPacotes = pacotes;
            return ComDados("", DadosAtualizacoes(pacotes));
        }

        /// <summary>
        /// Update rows. A row arrives pre-checked only when it is not protected and its installed
        /// version is known.
        /// </summary>
        Dictionary<string, object> DadosAtualizacoes(List<PacoteAtualizacao> pacotes)
        {
            return new Dictionary<string, object>
            {
                { "admin", Simular || Admin() },
                { "lista", pacotes.Select(p => (object)new Dictionary<string, object>
                    {
                        { "id", p.Id },
                        { "nome", p.Nome },
                        { "versoes", (p.VersaoDesconhecida ? "versão ?" : p.Versao) + "  →  " + p.Disponivel },
                        { "protegido", p.Protegido },
                        { "motivo", p.Motivo ?? "" },
                        { "desconhecida", p.VersaoDesconhecida },
                        { "marcado", !p.Protegido && !p.VersaoDesconhecida }
                    }).ToArray() }
            };
        }

        /// <summary>
        /// Updates the chosen packages from the last listing, skipping protected ones, and logs but
        /// continues past a failing package. Progress uses sel.Count + 1 steps, the extra step
        /// being the check afterwards. A package whose id still appears in a fresh listing counts
        /// as not updated, and if the listing fails all of them do. For example, 3 chosen with 1
        /// still listed gives "2 de 3" and an error reply.
        /// </summary>
        RespostaPonte AtualizarCmd(List<string> ids, string quem)
        {
            if (ultimosPacotes == null) return RespostaPonte.Erro("Procure as atualizações antes.");
            List<PacoteAtualizacao> sel = ultimosPacotes.Where(p => ids.Contains(p.Id) && !p.Protegido).ToList();
            if (sel.Count == 0) return RespostaPonte.Erro("Marque pelo menos um programa para atualizar.");
            Contexto ctx = NovoContexto();
            ctx.Log("ATUALIZAR " + sel.Count + " programas pelo celular (" + quem + ")" + (ctx.Simulacao ? " (simulação)" : ""));
            for (int i = 0; i < sel.Count; i++)
            {
                Progresso(sel[i].Nome, i, sel.Count + 1);
                ctx.Log("> " + sel[i].Nome);
                try
                {
                    Atualizador.Atualizar(sel[i], ctx);
                }
                catch (Exception e)
                {
                    ctx.Log("  ERRO: " + e.Message);
                }
            }
            if (Simular)
            {
                Anotar("atualizar " + string.Join(",", sel.Select(p => p.Id).ToArray()));
                Progresso("Concluído", sel.Count + 1, sel.Count + 1);
                return RespostaPonte.Feito("Simulação: nada foi instalado.");
            }
            Progresso("Conferindo se atualizou", sel.Count, sel.Count + 1);
            List<PacoteAtualizacao> depois = null;
            try
            {
                string saida;
                depois = Atualizador.Listar(out saida);
                ultimosPacotes = depois;
            }
            catch { }
            Progresso("Concluído", sel.Count + 1, sel.Count + 1);
            List<string> faltam = depois == null
                ? sel.Select(p => p.Nome).ToList()
                : sel.Where(p => depois.Any(n => n.Id == p.Id)).Select(p => p.Nome).ToList();
            string texto = (sel.Count - faltam.Count) + " de " + sel.Count + " atualizados e conferidos.";
            if (faltam.Count > 0)
                texto += " Continuam desatualizados: " + string.Join(", ", faltam.ToArray()) + ". O motivo está no histórico do Mago no PC.";
            RespostaPonte r = faltam.Count == 0 ? RespostaPonte.Feito(texto) : RespostaPonte.Erro(texto);
            if (depois != null) r.Dados = DadosAtualizacoes(depois);
            return r;
        }

        /// <summary>
        /// Id of a driver offer, joining hardware id and title with '|'; InstalarDriversCmd matches
        /// the phone's ids against it.
        /// </summary>
        public static string IdDriver(DriverOferta d)
        {
            return d.HardwareId + "|" + d.Titulo;
        }

        /// <summary>
        /// Single fixed offer returned in simulation.
        /// </summary>
        static List<DriverOferta> DriversDeTeste()
        {
            return new List<DriverOferta>
            {
                new DriverOferta
                {
                    Titulo = "Realtek - Net - 10.68.815.2023",
                    Aparelho = "Realtek PCIe GbE Family Controller",
                    Classe = "Net",
                    Fabricante = "Realtek",
                    HardwareId = "PCI\\VEN_10EC&DEV_8168",
                    VersaoAtual = "10.60.0.0",
                    DataNova = new DateTime(2025, 8, 15),
                    DataAtual = new DateTime(2023, 3, 2),
                    TamanhoMb = 1.2
                }
            };
        }

        /// <summary>
        /// Driver offers from Windows Update, plus the installed video drivers. A failed video
        /// check is ignored and reported as an empty list. Offers are remembered for
        /// InstalarDriversCmd.
        /// </summary>
        RespostaPonte DriversLista()
        {
            Progresso("Consultando o Windows Update (leva uns 10 segundos)", 0, 2);
            List<DriverOferta> ofertas;
            try
            {
                ofertas = Simular ? DriversDeTeste() : Drivers.Procurar(l => { });
            }
            catch (Exception e)
            {
                return RespostaPonte.Erro("Não consegui falar com o Windows Update (" + e.Message + "). Confira a internet do PC e procure de novo.");
            }
            Progresso("Conferindo o driver de vídeo", 1, 2);
            List<Drivers.VideoDriver> videos = null;
            try
            {
                videos = Drivers.Videos();
            }
            catch { }
            Progresso("Concluído", 2, 2);
            ultimosDrivers = ofertas;
            return ComDados("", new Dictionary<string, object>
            {
                { "admin", Simular || Admin() },
                { "lista", ofertas.Select(o => (object)new Dictionary<string, object>
                    {
                        { "id", IdDriver(o) },
                        { "nome", o.Aparelho },
                        { "detalhe", o.ClasseLegivel + (string.IsNullOrEmpty(o.Fabricante) ? "" : "  ·  " + o.Fabricante) + (o.TamanhoMb >= 0.1 ? "  ·  " + o.TamanhoMb.ToString("0.0") + " MB" : "") },
                        { "datas", o.DataAtual.ToString("dd/MM/yyyy") + "  →  " + o.DataNova.ToString("dd/MM/yyyy") }
                    }).ToArray() },
                { "videos", (videos ?? new List<Drivers.VideoDriver>()).Select(v => (object)new Dictionary<string, object>
                    {
                        { "nome", v.Nome },
                        { "versao", v.Versao },
                        { "data", v.Dias < 0 ? "" : v.Data.ToString("dd/MM/yyyy") },
                        { "dias", v.Dias },
                        { "velho", v.Dias > Drivers.DiasVideoVelho },
                        { "site", v.Site },
                        { "marca", v.Marca }
                    }).ToArray() }
            });
        }

        /// <summary>
        /// Installs the chosen drivers from the last search. Preparar checks admin and backup
        /// first. When a restore point is requested and cannot be made, nothing is installed and
        /// the reply carries pontoFalhou. After a real install the list is cleared, so another
        /// install needs a new search. Any failed driver makes the reply an error.
        /// </summary>
        RespostaPonte InstalarDriversCmd(List<string> ids, bool ponto, string quem)
        {
            if (ultimosDrivers == null) return RespostaPonte.Erro("Procure os drivers antes.");
            List<DriverOferta> sel = ultimosDrivers.Where(d => ids.Contains(IdDriver(d))).ToList();
            if (sel.Count == 0) return RespostaPonte.Erro("Marque pelo menos um driver para instalar.");
            string erro = Preparar();
            if (erro != null) return RespostaPonte.Erro(erro);
            Contexto ctx = NovoContexto();
            ctx.Log("DRIVERS: instalar " + sel.Count + " pelo Windows Update, pedido pelo celular (" + quem + ")" + (ctx.Simulacao ? " (simulação)" : ""));
            if (ponto)
            {
                Progresso("Criando ponto de restauração", 0, 2);
                if (!Ferramentas.PontoDeRestauracao(ctx))
                {
                    RespostaPonte falhou = RespostaPonte.Erro("Não consegui criar o ponto de restauração. Nenhum driver foi instalado.");
                    falhou.Dados = new Dictionary<string, object> { { "pontoFalhou", true } };
                    return falhou;
                }
            }
            Progresso("Baixando e instalando " + sel.Count + " driver(s)", 1, 2);
            if (Simular)
            {
                Anotar("instalar-drivers " + sel.Count + " ponto=" + ponto);
                Progresso("Concluído", 2, 2);
                return RespostaPonte.Feito("Simulação: nada foi instalado.");
            }
            Drivers.ResultadoInstalacao res;
            try
            {
                res = Drivers.Instalar(sel, ctx.Log);
            }
            catch (Exception e)
            {
                ctx.Log("  ERRO: " + e.Message);
                return RespostaPonte.Erro("O Windows Update recusou a instalação (" + e.Message + ").");
            }
            Progresso("Concluído", 2, 2);
            ultimosDrivers = null;
            string texto = res.Ok + " de " + sel.Count + " instalados.";
            if (res.Falhas > 0) texto += " Não instalaram: " + string.Join(", ", res.Erros.ToArray()) + ".";
            if (res.Reiniciar) texto += " Reinicie o PC para terminar.";
            if (res.Falhas != 0) return RespostaPonte.Erro(texto);
            return RespostaPonte.Feito(texto);
        }

        /// <summary>
        /// Disk health with per-volume usage: used = round(100 - 100 * free / total), so 250 GB
        /// free of 1000 GB gives 75. A volume with total 0 shows 0.
        /// </summary>
        RespostaPonte DiscosLista()
        {
            List<DiscoSaude> discos = SaudeDisco.Listar();
            return ComDados("", new Dictionary<string, object>
            {
                { "admin", Simular || Admin() },
                { "lista", discos.Select(d => (object)new Dictionary<string, object>
                    {
                        { "numero", d.Numero },
                        { "nome", d.Nome },
                        { "midia", d.Midia },
                        { "barramento", d.Barramento },
                        { "saude", d.Saude },
                        { "tamanho", Maquina.Bytes(d.Tamanho) },
                        { "leu", d.LeuConfiabilidade },
                        { "temperatura", d.Temperatura },
                        { "temperaturaMax", d.TemperaturaMax },
                        { "desgaste", d.Desgaste },
                        { "horas", d.HorasLigado },
                        { "errosLeitura", d.ErrosLeitura },
                        { "errosEscrita", d.ErrosEscrita },
                        { "volumes", d.Volumes.Select(v => (object)new Dictionary<string, object>
                            {
                                { "letra", v.Letra ?? "" },
                                { "rotulo", v.Rotulo ?? "" },
                                { "livre", Maquina.Bytes(v.Livre) },
                                { "total", Maquina.Bytes(v.Total) },
                                { "usado", v.Total > 0 ? Math.Round(100d - 100d * v.Livre / v.Total) : 0d }
                            }).ToArray() }
                    }).ToArray() }
            });
        }

        /// <summary>
        /// Optimizes every lettered volume of one disk, logging and continuing past a failing
        /// volume. For media "HD" the progress says defragmenting, for other media optimizing; the
        /// phone's disk number is looked up again first.
        /// </summary>
        RespostaPonte OtimizarDiscoCmd(int numero, string quem)
        {
            DiscoSaude disco = SaudeDisco.Listar().FirstOrDefault(x => x.Numero == numero);
            if (disco == null) return RespostaPonte.Erro("Disco não encontrado. Leia a lista de novo.");
            List<string> letras = disco.Volumes.Where(v => !string.IsNullOrEmpty(v.Letra)).Select(v => v.Letra).ToList();
            if (letras.Count == 0) return RespostaPonte.Erro("Este disco não tem unidade com letra.");
            if (!Simular && !Admin()) return RespostaPonte.Erro(SemAdmin);
            Contexto ctx = NovoContexto();
            ctx.Log("> Otimizar " + disco.Nome + " pelo celular (" + quem + ")" + (ctx.Simulacao ? " (simulação)" : ""));
            for (int i = 0; i < letras.Count; i++)
            {
                Progresso((disco.Midia == "HD" ? "Desfragmentando " : "Otimizando ") + letras[i], i, letras.Count);
                try
                {
                    SaudeDisco.Otimizar(letras[i], false, ctx);
                }
                catch (Exception e)
                {
                    ctx.Log("  ERRO: " + e.Message);
                }
            }
            Progresso("Concluído", letras.Count, letras.Count);
            if (Simular) Anotar("otimizar-disco " + numero);
            return RespostaPonte.Feito(Simular
                ? "Simulação: nada foi mudado."
                : "Pronto: " + disco.Nome + " otimizado (" + string.Join(", ", letras.ToArray()) + ").");
        }

        /// <summary>
        /// Measures ping to every target in parallel and waits for all, then times each DNS option
        /// in parallel. The overall verdict uses the worst note among nearby targets only. For
        /// example, nearby notes 1 and 2 with a distant 3 give pior 2 and the "can play" summary.
        /// </summary>
        RespostaPonte InternetTeste()
        {
            Progresso("Lendo a conexão", 0, 3);
            InternetJogos.Conexao conexao = InternetJogos.ConexaoAtual();
            if (conexao == null) return RespostaPonte.Erro("Sem internet no PC: nenhuma conexão com saída encontrada.");
            Progresso("Medindo o ping até os servidores", 1, 3);
            Task<MedidaRede>[] tarefas = InternetJogos.Alvos
                .Select(al => Task.Run(() => InternetJogos.Medir(al, 20, 150, null)))
                .ToArray();
            Task.WaitAll(tarefas);
            List<MedidaRede> medidas = tarefas.Select(t => t.Result).ToList();
            Progresso("Medindo os DNS", 2, 3);
            List<InternetJogos.OpcaoDns> opcoes = InternetJogos.OpcoesDns(conexao);
            Parallel.ForEach(opcoes, o => InternetJogos.MedirDns(o, 2));
            Progresso("Concluído", 3, 3);
            InternetJogos.OpcaoDns recomendado = InternetJogos.Recomendado(opcoes);
            var alvos = new List<object>();
            int pior = 0;
            foreach (MedidaRede m in medidas)
            {
                string texto;
                int nota = InternetJogos.NotaDa(m, out texto);
                if (!m.Alvo.Longe) pior = Math.Max(pior, nota);
                // A distant target with a note below 4 and loss under 2% gets an explanatory text
                // and its shown note is capped at 2; pior was already updated, and distant targets
                // never count toward it.
                if (m.Alvo.Longe && nota < 4 && m.Perda < 2d)
                {
                    texto = "É normal: o servidor fica fora do Brasil. Só serve para quem joga em servidor de lá.";
                    nota = Math.Min(nota, 2);
                }
                alvos.Add(new Dictionary<string, object>
                {
                    { "nome", m.Alvo.Nome },
                    { "onde", m.Alvo.Onde },
                    { "media", m.Media < 0d ? -1d : Math.Round(m.Media) },
                    { "oscilacao", Math.Round(m.Oscilacao, 1) },
                    { "perda", Math.Round(m.Perda) },
                    { "recebidos", m.Recebidos },
                    { "total", m.Tempos.Count },
                    { "nota", nota },
                    { "texto", texto }
                });
            }
            string resumo;
            switch (pior)
            {
                case 0: resumo = "Sua internet está ótima para jogar."; break;
                case 1: resumo = "Sua internet está boa para jogar."; break;
                case 2: resumo = "Dá para jogar, mas tem o que melhorar."; break;
                default: resumo = "Tem problema na sua internet para jogos."; break;
            }
            if (!Simular)
            {
                Sistema.Historico("Internet para jogos (celular): " + string.Join(" | ", medidas.Select(m =>
                    m.Alvo.Nome + " " + (m.Media < 0d ? "sem resposta" : m.Media.ToString("0") + " ms, perda " + m.Perda.ToString("0") + "%")).ToArray()));
            }
            return ComDados("", new Dictionary<string, object>
            {
                { "resumo", resumo },
                { "pior", pior },
                { "admin", Simular || Admin() },
                { "conexao", new Dictionary<string, object> { { "tipo", conexao.Tipo }, { "wifi", conexao.WiFi }, { "mbps", conexao.Mbps } } },
                { "alvos", alvos.ToArray() },
                { "dns", opcoes.OrderBy(o => o.Mediana < 0d ? 99999d : o.Mediana).Select(o => (object)new Dictionary<string, object>
                    {
                        { "nome", o.Nome },
                        { "ip", o.Ips.Length > 0 ? o.Ips[0] : "" },
                        { "atual", o.Atual },
                        { "mediana", o.Mediana < 0d ? -1d : Math.Round(o.Mediana) },
                        { "falhas", o.Falhas }
                    }).ToArray() },
                { "recomendado", recomendado == null ? "" : recomendado.Nome },
                { "recomendadoAtual", recomendado != null && recomendado.Atual }
            });
        }

        /// <summary>
        /// Switches the PC to a named DNS option from a fresh listing. It needs admin and a known
        /// option with at least one address, and answers without change when that option is already
        /// in use. It checks that backup records can be written before changing anything, so the
        /// change can be undone later.
        /// </summary>
        RespostaPonte UsarDnsCmd(string nome, string quem)
        {
            if (!Simular && !Admin()) return RespostaPonte.Erro(SemAdmin);
            InternetJogos.Conexao conexao = InternetJogos.ConexaoAtual();
            if (conexao == null) return RespostaPonte.Erro("Sem internet no PC agora.");
            InternetJogos.OpcaoDns opcao = InternetJogos.OpcoesDns(conexao).FirstOrDefault(x => x.Nome == nome);
            if (opcao == null || opcao.Ips.Length == 0) return RespostaPonte.Erro("DNS desconhecido. Teste a internet de novo.");
            if (opcao.Atual) return RespostaPonte.Feito("O PC já usa o " + opcao.Nome + ".");
            Backup.Recarregar();
            try
            {
                Backup.VerificarGravacao();
            }
            catch (Exception e)
            {
                return RespostaPonte.Erro("Não consigo gravar as anotações para poder desfazer depois (" + e.Message + "). Nada foi mudado.");
            }
            Contexto ctx = NovoContexto();
            ctx.Log("DNS trocado pelo celular (" + quem + ")" + (ctx.Simulacao ? " (simulação)" : ""));
            Ferramentas.DefinirDns(opcao.Ips, opcao.Nome, ctx);
            if (Simular) Anotar("usar-dns " + opcao.Nome);
            return RespostaPonte.Feito(Simular
                ? "Simulação: nada foi mudado."
                : "Pronto: o PC agora usa o " + opcao.Nome + ". Dá para voltar em Desfazer tudo.");
        }

        /// <summary>
        /// Antivirus state as a reply; the summary is both the reply text and a data field.
        /// </summary>
        RespostaPonte VirusEstado(EstadoAntivirus e)
        {
            return ComDados(Antivirus.Resumo(e), new Dictionary<string, object>
            {
                { "admin", Simular || Admin() },
                { "leu", e.Leu },
                { "ligado", e.Ligado },
                { "outro", e.OutroAntivirus },
                { "tempoReal", e.TempoReal },
                { "lista", e.ListaAtualizada },
                { "varredura", e.UltimaVarredura },
                { "resumo", Antivirus.Resumo(e) },
                { "ativas", e.Ativas },
                { "ameacas", e.Ameacas.Select(x => (object)new Dictionary<string, object>
                    {
                        { "nome", x.Nome },
                        { "arquivo", x.Arquivo },
                        { "quando", x.Quando },
                        { "resolvida", x.Resolvida }
                    }).ToArray() }
            });
        }

        /// <summary>
        /// Runs a scan and returns the resulting state. The reply is marked failed when the state
        /// could not be read or another antivirus is active, while it keeps the data for display.
        /// </summary>
        RespostaPonte VarrerVirusCmd(string quem)
        {
            if (!Simular && !Admin()) return RespostaPonte.Erro(SemAdmin);
            Progresso("Procurando vírus (de 5 a 15 minutos)", 0, 1);
            EstadoAntivirus estado = Antivirus.Varrer(NovoContexto());
            if (Simular) Anotar("varrer-virus");
            else Sistema.Historico("Procurar vírus pelo celular (" + quem + "): " + Antivirus.Resumo(estado));
            RespostaPonte r = VirusEstado(estado);
            if (!estado.Leu || estado.OutroAntivirus) r.Ok = false;
            return r;
        }

        /// <summary>
        /// Diagnoses slowness and remembers the targets of every cause whose action is "fechar";
        /// FecharProgramaCmd accepts only those names.
        /// </summary>
        RespostaPonte LentoCmd()
        {
            Progresso("Procurando o que deixa o PC lento (uns 20 segundos)", 0, 1);
            List<Causa> causas = Diagnostico.Decidir(ColetarDiagnostico());
            fechaveis = causas.Where(c => c.Acao == "fechar").Select(c => c.Alvo).ToList();
            return ComDados(Diagnostico.Resumo(causas), new Dictionary<string, object>
            {
                { "resumo", Diagnostico.Resumo(causas) },
                { "causas", causas.Select(c => (object)new Dictionary<string, object>
                    {
                        { "id", c.Id },
                        { "peso", c.Peso },
                        { "titulo", c.Titulo },
                        { "texto", c.Texto },
                        { "botao", c.Botao },
                        { "acao", c.Acao },
                        { "alvo", c.Alvo }
                    }).ToArray() }
            });
        }

        /// <summary>
        /// Switches virtual memory to automatic; needs admin outside simulation, and history is
        /// written only on a real success.
        /// </summary>
        RespostaPonte PaginacaoAutoCmd(string quem)
        {
            if (!Simular && !Admin()) return RespostaPonte.Erro(SemAdmin);
            bool ok = Diagnostico.PaginacaoParaAutomatica(NovoContexto());
            if (Simular)
            {
                Anotar("paginacao-auto");
                return RespostaPonte.Feito("Simulação: nada foi mudado.");
            }
            if (ok) Sistema.Historico("Memória virtual automática pelo celular (" + quem + ")");
            if (!ok) return RespostaPonte.Erro("Não consegui mudar a memória virtual.");
            return RespostaPonte.Feito("Pronto: o Windows cuida da memória virtual. Reinicie o PC para valer.");
        }

        /// <summary>
        /// Closes a program named by the last diagnosis. On the real path the name is removed from
        /// the list after the attempt, so retrying needs a new diagnosis. A non-zero count of
        /// remaining processes becomes an error.
        /// </summary>
        RespostaPonte FecharProgramaCmd(string nome, string quem)
        {
            if (!fechaveis.Contains(nome))
                return RespostaPonte.Erro("Esse programa não está na última lista. Olhe de novo o que deixa o PC lento.");
            Contexto ctx = NovoContexto();
            int restantes = Diagnostico.Fechar(nome, ctx);
            if (Simular)
            {
                Anotar("fechar-programa " + nome);
                return RespostaPonte.Feito("Simulação: nada foi fechado.");
            }
            Sistema.Historico("Programa fechado pelo celular (" + quem + "): " + nome);
            fechaveis.Remove(nome);
            if (restantes != 0)
                return RespostaPonte.Erro(Diagnostico.Amigavel(nome) + " não fechou de todo. Ele pode estar perguntando na tela do PC se quer salvar.");
            return RespostaPonte.Feito(Diagnostico.Amigavel(nome) + " fechado.");
        }

        /// <summary>
        /// Check-up findings. Only "memoria-acima" findings are marked grave, and the button and
        /// display id are sent only for findings tied to a display.
        /// </summary>
        RespostaPonte CheckupLista()
        {
            CheckupJogos.Entrada entrada = ColetarCheckup();
            List<CheckupJogos.Achado> achados = CheckupJogos.Diagnosticar(entrada);
            CheckupJogos.Achado limite = CheckupJogos.Limite(entrada);
            return ComDados("", new Dictionary<string, object>
            {
                { "achados", achados.Select(x => (object)new Dictionary<string, object>
                    {
                        { "titulo", x.Titulo },
                        { "detalhe", x.Detalhe },
                        { "tipo", x.Tipo },
                        { "grave", x.Tipo == "memoria-acima" },
                        { "botao", x.Tela != null ? x.Botao : "" },
                        { "tela", x.Tela != null ? x.Tela.Dispositivo : "" }
                    }).ToArray() },
                { "limite", limite == null ? null : new Dictionary<string, object> { { "titulo", limite.Titulo }, { "detalhe", limite.Detalhe }, { "tipo", limite.Tipo } } }
            });
        }

        /// <summary>
        /// Raises one display to its top refresh rate. It looks for the first finding with a button
        /// for that device; none means the display is already at its top rate, which is reported as
        /// success. TrocarHz returns an error text, or null on success.
        /// </summary>
        RespostaPonte CheckupHz(string tela, string quem)
        {
            CheckupJogos.Achado achado = CheckupJogos.Diagnosticar(ColetarCheckup())
                .FirstOrDefault(x => x.Botao.Length > 0 && x.Tela != null && x.Tela.Dispositivo == tela);
            if (achado == null) return RespostaPonte.Feito("Esse monitor já está na taxa máxima.");
            if (Simular)
            {
                Anotar("checkup-hz " + tela + " " + achado.Tela.HzMax);
                return RespostaPonte.Feito("Simulação: nada foi mudado.");
            }
            string erro = CheckupJogos.TrocarHz(achado.Tela, achado.Tela.HzMax);
            if (erro != null)
                return RespostaPonte.Erro("Não deu para trocar: " + erro + ". Dá para mudar no PC em Configurações > Tela > Configurações de vídeo avançadas.");
            Sistema.Historico("Check-up pelo celular (" + quem + "): monitor agora a " + achado.Tela.HzMax + " Hz");
            return RespostaPonte.Feito("Pronto: o monitor agora está a " + achado.Tela.HzMax + " Hz.");
        }

        /// <summary>
        /// Optimization commands. The applying, cleaning and undo commands go through Pesado, while
        /// the two listings run directly.
        /// </summary>
        RespostaPonte ExecutarOtimizacao(string cmd, Dictionary<string, object> a, string quem, out bool tratou)
        {
            tratou = true;
            switch (cmd)
            {
                case "otimizacoes": return Otimizacoes();
                case "limpeza-lista": return LimpezaLista();
                case "otimizar-agora": return Pesado(() => OtimizarAgora(Ponte.Sim(a, "ponto")));
                case "ajuste": return Pesado(() => AjusteCmd(Ponte.Texto(a, "id"), Ponte.Sim(a, "aplicar"), quem));
                case "limpar": return Pesado(() => LimparCmd(Nomes(a, "itens")));
                case "desfazer-tudo": return Pesado(DesfazerTudo);
            }
            tratou = false;
            return null;
        }

        /// <summary>
        /// Commands allowed without a paid key: undo everything, restore from quarantine, and
        /// "ajuste" when aplicar is false, so an adjustment can always be reverted.
        /// </summary>
        public static bool LiberadoSemChave(string cmd, Dictionary<string, object> a)
        {
            return cmd == "desfazer-tudo" || cmd == "quarentena-restaurar" || (cmd == "ajuste" && !Ponte.Sim(a, "aplicar"));
        }

        /// <summary>
        /// Single-flight guard: CompareExchange moves trabalhando from 0 to 1, and a caller that
        /// finds 1 gets the busy reply at once instead of waiting. TrabalhoEmAndamento brackets the
        /// work, and the finally block resets both even when the work throws.
        /// </summary>
        RespostaPonte Pesado(Func<RespostaPonte> f)
        {
            if (Interlocked.CompareExchange(ref trabalhando, 1, 0) != 0)
                return RespostaPonte.Erro("O PC ainda está terminando o pedido anterior. Espere um instante.");
            TrabalhoEmAndamento.Entrar();
            try
            {
                return f();
            }
            finally
            {
                TrabalhoEmAndamento.Sair();
                Interlocked.Exchange(ref trabalhando, 0);
            }
        }

        /// <summary>
        /// New context per command; in simulation it also turns history writing off.
        /// </summary>
        Contexto NovoContexto()
        {
            return new Contexto { Simulacao = Simular, SemHistorico = Simular };
        }

        /// <summary>
        /// Sends a progress event with step n of total. Exceptions from the sink are swallowed so a
        /// broken event channel does not abort the work.
        /// </summary>
        void Progresso(string texto, int n, int total)
        {
            try
            {
                Evento(new Dictionary<string, object>
                {
                    { "t", "evento" },
                    { "tipo", "progresso" },
                    { "texto", texto },
                    { "n", n },
                    { "total", total }
                });
            }
            catch { }
        }

        /// <summary>
        /// Reads a list of strings from any non-string enumerable under key k, skipping null items
        /// and calling ToString on the rest. A missing key or a plain string gives an empty list.
        /// </summary>
        static List<string> Nomes(Dictionary<string, object> a, string k)
        {
            object valor;
            var nomes = new List<string>();
            if (a != null && a.TryGetValue(k, out valor) && valor is IEnumerable && !(valor is string))
            {
                foreach (object item in (IEnumerable)valor)
                    if (item != null) nomes.Add(item.ToString());
            }
            return nomes;
        }

        /// <summary>
        /// Risk label for the phone; any value other than Moderado and Seguro becomes "arriscado".
        /// </summary>
        static string TextoRisco(Risco r)
        {
            switch (r)
            {
                case Risco.Moderado: return "moderado";
                case Risco.Seguro: return "seguro";
            }
            return "arriscado";
        }

        /// <summary>
        /// State label for the phone; values are qualified with CydaZo.Estado because inside this
        /// class the simple name Estado refers to the Estado() method.
        /// </summary>
        static string TextoEstado(Estado e)
        {
            switch (e)
            {
                case CydaZo.Estado.NaoAplicado: return "nao";
                case CydaZo.Estado.Parcial: return "parcial";
                case CydaZo.Estado.Aplicado: return "aplicado";
            }
            return "indisponivel";
        }

        /// <summary>
        /// Share of counted adjustments that are fully applied. "Remover apps", "Jogos" and
        /// unavailable entries are excluded, and Parcial counts as not applied. For example, 7
        /// applied out of 10 counted gives 70. With nothing counted the result is 100.
        /// </summary>
        public static int Porcentagem(IEnumerable<KeyValuePair<Ajuste, Estado>> lidos)
        {
            List<KeyValuePair<Ajuste, Estado>> contam = lidos.Where(p =>
                p.Key.Categoria != "Remover apps" && p.Key.Categoria != "Jogos" && p.Value != CydaZo.Estado.Indisponivel).ToList();
            if (contam.Count == 0) return 100;
            return (int)Math.Round(100d * contam.Count(p => p.Value == CydaZo.Estado.Aplicado) / contam.Count);
        }

        /// <summary>
        /// Reads the state of every catalog adjustment. The two Esquecer calls reset what those
        /// step types remember before the reads begin.
        /// </summary>
        List<KeyValuePair<Ajuste, Estado>> LerTodos()
        {
            AppxPasso.Esquecer();
            BcdPasso.Esquecer();
            return Catalogo.Todos().Select(x => new KeyValuePair<Ajuste, Estado>(x, x.LerEstado())).ToList();
        }

        /// <summary>
        /// Full adjustment list with states; it also refreshes ultimaPorcentagem, which Estado
        /// reports afterwards.
        /// </summary>
        RespostaPonte Otimizacoes()
        {
            List<KeyValuePair<Ajuste, Estado>> lidos = LerTodos();
            ultimaPorcentagem = Porcentagem(lidos);
            RespostaPonte r = RespostaPonte.Feito("");
            r.Dados = new Dictionary<string, object>
            {
                { "porcentagem", ultimaPorcentagem },
                { "admin", Simular || Admin() },
                { "lista", lidos.Select(p => (object)new Dictionary<string, object>
                    {
                        { "id", p.Key.Id },
                        { "nome", p.Key.Nome },
                        { "explicacao", p.Key.Explicacao },
                        { "categoria", p.Key.Categoria },
                        { "risco", TextoRisco(p.Key.Risco) },
                        { "reinicio", p.Key.PedeReinicio },
                        { "estado", TextoEstado(p.Value) },
                        { "novo", p.Key.Novo }
                    }).ToArray() }
            };
            return r;
        }

        /// <summary>
        /// Adjustments that OtimizarAgora applies: risk Seguro, in the Visual, Privacidade or
        /// Desempenho categories, and not already applied or unavailable, so NaoAplicado and
        /// Parcial both qualify.
        /// </summary>
        public static List<Ajuste> SegurosFaltando(List<KeyValuePair<Ajuste, Estado>> lidos)
        {
            string[] cats = { "Visual", "Privacidade", "Desempenho" };
            return lidos.Where(p => cats.Contains(p.Key.Categoria)
                    && p.Key.Risco == Risco.Seguro
                    && p.Value != CydaZo.Estado.Aplicado
                    && p.Value != CydaZo.Estado.Indisponivel)
                .Select(p => p.Key).ToList();
        }

        /// <summary>
        /// Applies or reverts each adjustment, running every step and logging but continuing past a
        /// step that throws. base_ offsets the progress numbers inside a larger job. In simulation
        /// each adjustment counts as done without reading its state.
        /// </summary>
        Rodada RodarAjustes(Contexto c, List<Ajuste> sel, bool aplicar, int base_, int total)
        {
            var rodada = new Rodada();
            c.Log((aplicar ? "APLICAR " : "REVERTER ") + sel.Count + " ajustes pelo celular" + (c.Simulacao ? " (simulação)" : ""));
            for (int i = 0; i < sel.Count; i++)
            {
                Ajuste ajuste = sel[i];
                Progresso((aplicar ? "Aplicando: " : "Desfazendo: ") + ajuste.Nome, base_ + i, total);
                c.Log("> " + ajuste.Nome);
                foreach (IPasso passo in ajuste.Passos)
                {
                    try
                    {
                        if (aplicar) passo.Aplicar(c);
                        else passo.Reverter(c);
                    }
                    catch (Exception e)
                    {
                        c.Log("  ERRO: " + e.Message);
                    }
                }
                if (c.Simulacao)
                {
                    rodada.Certos++;
                    continue;
                }
                // The caches are reset before reading the state again, so the result reflects the
                // steps just run.
                AppxPasso.Esquecer();
                BcdPasso.Esquecer();
                Estado estado = ajuste.LerEstado();
                if (estado == CydaZo.Estado.Indisponivel)
                {
                    rodada.Ignorados.Add(ajuste.Nome);
                    c.Log("  não se aplica a este PC (nada para mudar)");
                    continue;
                }
                // Applying succeeds only at Aplicado; reverting succeeds at any state except
                // Aplicado, so Parcial counts as reverted.
                bool certo = aplicar ? estado == CydaZo.Estado.Aplicado : estado != CydaZo.Estado.Aplicado;
                if (certo) rodada.Certos++;
                else rodada.Errados++;
                c.Log("  resultado: " + AjusteVM.NomeEstado(estado, ajuste) + (certo ? "" : "   <<< NÃO FICOU COMO DEVIA, confira acima"));
                if (ajuste.PedeReinicio) rodada.Reiniciar.Add(ajuste.Nome);
            }
            // Windows is notified once after all adjustments, not after each one; skipped in
            // simulation.
            if (!c.Simulacao) Sistema.AvisarMudanca();
            if (rodada.Reiniciar.Count > 0) c.Log("Reinicie o PC para valer: " + string.Join(", ", rodada.Reiniciar));
            return rodada;
        }

        /// <summary>
        /// Runs each cleanup item and returns the total bytes they report; a failing item is logged
        /// and adds nothing.
        /// </summary>
        long RodarLimpeza(Contexto c, List<ItemLimpeza> sel, int base_, int total)
        {
            long liberado = 0;
            c.Log("LIMPEZA pelo celular" + (c.Simulacao ? " (simulação)" : ""));
            for (int i = 0; i < sel.Count; i++)
            {
                Progresso("Limpando: " + sel[i].Nome, base_ + i, total);
                c.Log("> " + sel[i].Nome);
                try
                {
                    liberado += sel[i].Limpar(c);
                }
                catch (Exception e)
                {
                    c.Log("  ERRO: " + e.Message);
                }
            }
            c.Log((c.Simulacao ? "Liberaria " : "Liberado: ") + Maquina.Bytes(liberado));
            return liberado;
        }

        /// <summary>
        /// Common precondition for system changes. It returns an error text, or null when ready:
        /// admin outside simulation, then reloaded backup records that must be writable.
        /// </summary>
        string Preparar()
        {
            if (!Simular && !Admin()) return SemAdmin;
            Backup.Recarregar();
            try
            {
                Backup.VerificarGravacao();
            }
            catch (Exception e)
            {
                return "Não consigo gravar as anotações para poder desfazer depois (" + e.Message + "). Nada foi mudado.";
            }
            return null;
        }

        /// <summary>
        /// Builds the result sentence for a round from its counts; the restart hint appears when
        /// any adjustment asked for one.
        /// </summary>
        static string Resumo(Rodada r, bool aplicar)
        {
            string texto = r.Certos + (aplicar ? " otimizações aplicadas." : " otimizações desfeitas.");
            if (r.Errados > 0) texto += " " + r.Errados + " não ficaram como deviam.";
            if (r.Reiniciar.Count > 0) texto += " Reinicie o PC para valer.";
            return texto;
        }

        /// <summary>
        /// One-tap optimization: safe missing adjustments, then every non-manual cleanup item.
        /// total counts them plus one when a restore point is requested and there are adjustments.
        /// For example, 4 adjustments, 6 items and a restore point give 11: the point is step 0,
        /// adjustments 1 to 4 and cleaning 5 to 10. A failed restore point stops before any change.
        /// </summary>
        RespostaPonte OtimizarAgora(bool ponto)
        {
            string erro = Preparar();
            if (erro != null) return RespostaPonte.Erro(erro);
            List<Ajuste> ajustes = SegurosFaltando(LerTodos());
            List<ItemLimpeza> itens = Ferramentas.ItensDeLimpeza().Where(i => !i.SoManual).ToList();
            Contexto ctx = NovoContexto();
            int total = ajustes.Count + itens.Count + (ponto && ajustes.Count > 0 ? 1 : 0);
            int inicio = 0;
            if (ponto && ajustes.Count > 0 && !Simular)
            {
                Progresso("Criando ponto de restauração", 0, total);
                ctx.Log("Criando ponto de restauração \"Mago Booster\" (pedido pelo celular)...");
                if (!Ferramentas.PontoDeRestauracao(ctx))
                {
                    RespostaPonte falhou = RespostaPonte.Erro("Não consegui criar o ponto de restauração. Nada foi mudado.");
                    falhou.Dados = new Dictionary<string, object> { { "pontoFalhou", true } };
                    return falhou;
                }
                inicio = 1;
            }
            Rodada rodada = RodarAjustes(ctx, ajustes, true, inicio, total);
            long liberado = RodarLimpeza(ctx, itens, inicio + ajustes.Count, total);
            Progresso("Concluído", total, total);
            if (Simular)
                Anotar("otimizar-agora " + ajustes.Count + " ajustes " + itens.Count + " itens ponto=" + ponto);
            string texto = (ajustes.Count == 0 ? "As otimizações seguras já estavam todas aplicadas." : Resumo(rodada, true))
                + " Limpeza: " + Maquina.Bytes(liberado) + " liberados.";
            RespostaPonte r = RespostaPonte.Feito(texto);
            // The percentage is recomputed after the work so the next Estado poll shows the new
            // value.
            ultimaPorcentagem = Porcentagem(LerTodos());
            return r;
        }

        /// <summary>
        /// Applies or reverts one adjustment by id. The undo path is allowed without a key through
        /// LiberadoSemChave. An adjustment that does not apply answers success with no change, and
        /// one that missed its state answers with an error.
        /// </summary>
        RespostaPonte AjusteCmd(string id, bool aplicar, string quem)
        {
            Ajuste ajuste = Catalogo.Todos().FirstOrDefault(x => x.Id == id);
            if (ajuste == null) return RespostaPonte.Erro("Otimização não encontrada. Atualize o Mago no PC.");
            string erro = Preparar();
            if (erro != null) return RespostaPonte.Erro(erro);
            Rodada rodada = RodarAjustes(NovoContexto(), new List<Ajuste> { ajuste }, aplicar, 0, 1);
            if (Simular) Anotar("ajuste " + id + " " + (aplicar ? "aplicar" : "desfazer"));
            ultimaPorcentagem = Porcentagem(LerTodos());
            if (rodada.Ignorados.Count > 0)
                return RespostaPonte.Feito("Essa otimização não se aplica a este PC. Nada foi mudado.");
            if (rodada.Errados > 0)
                return RespostaPonte.Erro("\"" + ajuste.Nome + "\" não ficou como devia. Veja o histórico no PC.");
            return RespostaPonte.Feito("\"" + ajuste.Nome + "\" " + (aplicar ? "aplicada." : "desfeita.")
                + (aplicar && ajuste.PedeReinicio ? " Reinicie o PC para valer." : ""));
        }

        /// <summary>
        /// Restores every backup record in order, logging and continuing past failures, and then
        /// notifies Windows once. With no records it answers that there was nothing to undo.
        /// </summary>
        RespostaPonte DesfazerTudo()
        {
            string erro = Preparar();
            if (erro != null) return RespostaPonte.Erro(erro);
            Contexto ctx = NovoContexto();
            List<string> chaves = Backup.Chaves();
            ctx.Log("DESFAZER TUDO pelo celular (" + chaves.Count + " anotações)" + (ctx.Simulacao ? " (simulação)" : ""));
            for (int i = 0; i < chaves.Count; i++)
            {
                Progresso("Desfazendo " + (i + 1) + " de " + chaves.Count, i, chaves.Count);
                try
                {
                    Backup.Restaurar(chaves[i], ctx);
                }
                catch (Exception e)
                {
                    ctx.Log("  ERRO: " + e.Message);
                }
            }
            if (!ctx.Simulacao) Sistema.AvisarMudanca();
            if (Simular) Anotar("desfazer-tudo " + chaves.Count);
            ultimaPorcentagem = Porcentagem(LerTodos());
            return RespostaPonte.Feito(chaves.Count == 0
                ? "Não havia nada para desfazer."
                : "Pronto: o Windows voltou como estava antes do Mago. Reinicie o PC para valer tudo.");
        }

        /// <summary>
        /// Measures each cleanup item, counting a failed measurement as 0. The total covers only
        /// non-manual items, and "Lixeira" is never pre-checked even when the item is Marcado.
        /// </summary>
        RespostaPonte LimpezaLista()
        {
            List<ItemLimpeza> itens = Ferramentas.ItensDeLimpeza();
            var lista = new List<object>();
            long total = 0;
            foreach (ItemLimpeza item in itens)
            {
                long bytes;
                try
                {
                    bytes = item.Medir();
                }
                catch
                {
                    bytes = 0;
                }
                if (!item.SoManual) total += bytes;
                lista.Add(new Dictionary<string, object>
                {
                    { "nome", item.Nome },
                    { "explicacao", item.Explicacao },
                    { "bytes", bytes },
                    { "tamanho", Maquina.Bytes(bytes) },
                    { "marcado", item.Marcado && item.Nome != "Lixeira" },
                    { "manual", item.SoManual }
                });
            }
            RespostaPonte r = RespostaPonte.Feito("");
            r.Dados = new Dictionary<string, object>
            {
                { "lista", lista.ToArray() },
                { "total", Maquina.Bytes(total) },
                { "admin", Simular || Admin() }
            };
            return r;
        }

        /// <summary>
        /// Cleans the items whose names were sent. This path does not call Preparar, so it runs
        /// without admin and the reply then notes that system folders were left out.
        /// </summary>
        RespostaPonte LimparCmd(List<string> nomes)
        {
            List<ItemLimpeza> sel = Ferramentas.ItensDeLimpeza().Where(i => nomes.Contains(i.Nome)).ToList();
            if (sel.Count == 0) return RespostaPonte.Erro("Marque pelo menos um item para limpar.");
            Backup.Recarregar();
            long liberado = RodarLimpeza(NovoContexto(), sel, 0, sel.Count);
            Progresso("Concluído", sel.Count, sel.Count);
            if (Simular) Anotar("limpar " + string.Join(",", sel.Select(i => i.Nome).ToArray()));
            return RespostaPonte.Feito((Simular ? "Liberaria " : "Limpeza feita: ") + Maquina.Bytes(liberado)
                + (Simular ? "." : " liberados.")
                + (!Simular && !Admin() ? " Sem administrador, as pastas do sistema ficaram de fora." : ""));
        }

        /// <summary>
        /// Theme-only access: the host says themes are owned, or a simulated purchase has been
        /// approved.
        /// </summary>
        bool TemTemas()
        {
            return Temas() || compradosSimulados.Count > 0;
        }

        /// <summary>
        /// Bought themes from the host merged with simulated ones without duplicates; a null from
        /// the hook counts as an empty list.
        /// </summary>
        List<string> Comprados()
        {
            var lista = new List<string>(TemasComprados() ?? new List<string>());
            foreach (string t in compradosSimulados)
                if (!lista.Contains(t)) lista.Add(t);
            return lista;
        }

        /// <summary>
        /// A theme is owned through the all-themes pack or by buying it alone.
        /// </summary>
        bool JaTem(string tema)
        {
            return PacoteTodos() || Comprados().Contains(tema);
        }

        /// <summary>
        /// Commands an unpaid PC with themes may use; Executar applies this list only after
        /// LiberadoSemChave has refused.
        /// </summary>
        public static bool LiberadoComTemas(string cmd)
        {
            return cmd == "monitor" || cmd == "painel-tema" || cmd == "temas-estado";
        }

        /// <summary>
        /// Theme commands; the theme name is lower-cased before validation and purchase.
        /// </summary>
        RespostaPonte ExecutarTemas(string cmd, Dictionary<string, object> a, string quem, out bool tratou)
        {
            tratou = true;
            switch (cmd)
            {
                case "painel-tema": return PainelTemaCmd(Ponte.Texto(a, "id"), quem);
                case "temas-comprar": return TemasComprarCmd(Ponte.Texto(a, "tema").ToLowerInvariant(), quem);
                case "temas-estado": return TemasEstadoCmd(Ponte.Texto(a, "id"));
            }
            tratou = false;
            return null;
        }

        /// <summary>
        /// An empty id only reads the stored panel theme; a non-empty id is saved first and must be
        /// accepted by SalvarTema. The stored theme is returned either way.
        /// </summary>
        RespostaPonte PainelTemaCmd(string id, string quem)
        {
            if (id.Length > 0)
            {
                if (!PacoteTemas.SalvarTema(id)) return RespostaPonte.Erro("Tema inválido.");
                Sistema.Historico("Painel: tema " + id + " escolhido pelo celular (" + quem + ")");
            }
            return new RespostaPonte
            {
                Ok = true,
                Texto = "",
                Dados = new Dictionary<string, object> { { "tema", PacoteTemas.TemaGuardado() } }
            };
        }

        /// <summary>
        /// Starts a theme purchase. The name must match NomeValido and must not be "mago" or
        /// "mini", and an owned theme is refused. In simulation a fixed fake order is returned and
        /// the poll counter is reset. The real path needs a license key, treats a null order as no
        /// server response, and maps any result other than "ok" through Recado.
        /// </summary>
        RespostaPonte TemasComprarCmd(string tema, string quem)
        {
            if (!PacoteTemas.NomeValido.IsMatch(tema) || tema == "mago" || tema == "mini")
                return RespostaPonte.Erro(PacoteTemas.Recado("tema_invalido"));
            if (JaTem(tema)) return RespostaPonte.Erro(PacoteTemas.Recado("ja_tem"));
            PacoteTemas.Pedido pedido;
            if (Simular)
            {
                Anotar("temas-comprar " + tema);
                consultasSimuladas = 0;
                temaSimulado = tema;
                pedido = new PacoteTemas.Pedido
                {
                    Resultado = "ok",
                    Id = "00000000-0000-4000-8000-000000000001",
                    CopiaCola = "00020126SIMULADO",
                    ValorCentavos = 490,
                    Tema = tema
                };
            }
            else
            {
                Licenciamento.Estado licenca = Licenciamento.Atual();
                if (licenca.Chave.Length == 0) return RespostaPonte.Erro(PacoteTemas.Recado("chave_invalida"));
                pedido = PacoteTemas.Criar(licenca.Chave, tema);
                if (pedido == null) return RespostaPonte.Erro("Sem resposta do servidor. Confira a internet do PC e tente de novo.");
                if (pedido.Resultado != "ok") return RespostaPonte.Erro(PacoteTemas.Recado(pedido.Resultado));
                Sistema.Historico("Tema " + tema + ": Pix criado pelo celular (" + quem + ")");
            }
            return new RespostaPonte
            {
                Ok = true,
                Texto = "",
                Dados = new Dictionary<string, object>
                {
                    { "id", pedido.Id },
                    { "copia_cola", pedido.CopiaCola },
                    { "qr_base64", pedido.QrBase64 },
                    { "valor_centavos", pedido.ValorCentavos },
                    { "tema", tema }
                }
            };
        }

        /// <summary>
        /// Polls a purchase. The id must be 36 characters of hex digits and hyphens, the length and
        /// alphabet of a GUID. In simulation the first poll after a purchase is pending and the
        /// second and later ones are approved, adding the theme. On real approval the license is
        /// re-verified, ignoring errors, and the history is written.
        /// </summary>
        RespostaPonte TemasEstadoCmd(string id)
        {
            if (!Regex.IsMatch(id ?? "", "^[0-9a-fA-F-]{36}$")) return RespostaPonte.Erro("Pedido inválido.");
            string status;
            if (Simular)
            {
                status = ++consultasSimuladas >= 2 ? "aprovado" : "pendente";
                if (status == "aprovado" && temaSimulado.Length > 0 && !compradosSimulados.Contains(temaSimulado))
                    compradosSimulados.Add(temaSimulado);
            }
            else
            {
                Licenciamento.Estado licenca = Licenciamento.Atual();
                status = PacoteTemas.Estado(id, licenca.Chave);
                if (status == "aprovado")
                {
                    try
                    {
                        Licenciamento.Verificar(licenca.Chave);
                    }
                    catch { }
                    Sistema.Historico("Tema do painel liberado");
                }
            }
            return new RespostaPonte
            {
                Ok = true,
                Texto = status == "aprovado" ? "Tema liberado! Ele é seu para sempre." : "",
                Dados = new Dictionary<string, object>
                {
                    { "status", status == "" ? "pendente" : status },
                    { "temasComprados", Comprados().ToArray() },
                    { "temas", PacoteTodos() }
                }
            };
        }

        /// <summary>
        /// Sound commands. None of them go through Pesado, and they answer in the same call.
        /// </summary>
        RespostaPonte ExecutarSom(string cmd, Dictionary<string, object> a, out bool tratou)
        {
            tratou = true;
            switch (cmd)
            {
                case "som-volume": return SomVolumeCmd(a);
                case "som-mudo": return SomMudoCmd(Ponte.Sim(a, "mudo"));
                case "som-midia": return SomMidiaCmd(Ponte.Texto(a, "acao"));
                case "som-saida": return SomSaidaCmd(Ponte.Texto(a, "id"));
            }
            tratou = false;
            return null;
        }

        /// <summary>
        /// The volume must be present as a number type, so text or a boolean is refused before
        /// conversion, and it must lie within 0..100 and not be NaN. Math.Round rounds halves to
        /// the even neighbour, so 42.5 gives 42 and 43.5 gives 44. Setting a simulated volume also
        /// clears simulated mute.
        /// </summary>
        RespostaPonte SomVolumeCmd(Dictionary<string, object> a)
        {
            object valor;
            if (a == null || !a.TryGetValue("volume", out valor) || !(valor is int || valor is long || valor is double || valor is decimal))
                return RespostaPonte.Erro("Diga o volume, de 0 a 100.");
            double volume = Ponte.NumeroD(a, "volume");
            if (volume < 0d || volume > 100d || double.IsNaN(volume))
                return RespostaPonte.Erro("O volume vai de 0 a 100.");
            int nivel = (int)Math.Round(volume);
            if (Simular)
            {
                somSimulado = nivel;
                mudoSimulado = false;
                Anotar("som-volume " + nivel);
                return RespostaPonte.Feito("Volume em " + nivel + "%.");
            }
            if (!SomWindows.Definir(nivel)) return RespostaPonte.Erro("Não achei a saída de som do PC.");
            return RespostaPonte.Feito("Volume em " + nivel + "%.");
        }

        /// <summary>
        /// Mutes or unmutes the default output; a false return from SomWindows.Mudo means no output
        /// was found.
        /// </summary>
        RespostaPonte SomMudoCmd(bool mudo)
        {
            if (Simular)
            {
                mudoSimulado = mudo;
                Anotar("som-mudo " + mudo);
            }
            else if (!SomWindows.Mudo(mudo))
            {
                return RespostaPonte.Erro("Não achei a saída de som do PC.");
            }
            return RespostaPonte.Feito(mudo ? "Som do PC no mudo." : "Som do PC ligado.");
        }

        /// <summary>
        /// Accepts only the actions in AcoesMidia and sends the matching media key, or records it
        /// in simulation.
        /// </summary>
        RespostaPonte SomMidiaCmd(string acao)
        {
            if (Array.IndexOf(AcoesMidia, acao) < 0) return RespostaPonte.Erro("Botão de música inválido.");
            if (Simular) Anotar("som-midia " + acao);
            else SomWindows.TeclaMidia(acao);
            return RespostaPonte.Feito(acao == "tocar" ? "Tocar/pausar." : acao == "proxima" ? "Próxima." : "Anterior.");
        }

        /// <summary>
        /// Audio outputs and the default id, taken from the fake list in simulation and from
        /// SomWindows otherwise.
        /// </summary>
        List<SomWindows.SaidaSom> Saidas(out string padrao)
        {
            if (Simular)
            {
                padrao = saidaSimulada;
                return saidasSimuladas;
            }
            return SomWindows.Saidas(out padrao);
        }

        /// <summary>
        /// Switches the default output. An id not in the current list is refused, and choosing the
        /// current default answers success without a change.
        /// </summary>
        RespostaPonte SomSaidaCmd(string id)
        {
            string padrao;
            List<SomWindows.SaidaSom> saidas = Saidas(out padrao);
            SomWindows.SaidaSom saida = saidas.FirstOrDefault(x => x.Id == id);
            if (saida == null) return RespostaPonte.Erro("Essa saída de som não está mais ligada no PC.");
            if (id == padrao) return RespostaPonte.Feito("O som já sai por " + saida.Rotulo + ".");
            if (Simular)
            {
                saidaSimulada = id;
                Anotar("som-saida " + id);
            }
            else if (!SomWindows.DefinirSaida(id))
            {
                return RespostaPonte.Erro("O Windows não deixou trocar a saída de som.");
            }
            return RespostaPonte.Feito("O som agora sai por " + saida.Rotulo + " (" + saida.Aparelho + ").");
        }

        /// <summary>
        /// Sound block of the state snapshot. When the volume cannot be read it reports disponivel
        /// false, but the output list and the default id are still added.
        /// </summary>
        Dictionary<string, object> EstadoSom()
        {
            Dictionary<string, object> som;
            int volume;
            bool mudo;
            if (Simular)
                som = new Dictionary<string, object> { { "disponivel", true }, { "volume", somSimulado }, { "mudo", mudoSimulado } };
            else if (!SomWindows.Ler(out volume, out mudo))
                som = new Dictionary<string, object> { { "disponivel", false } };
            else
                som = new Dictionary<string, object> { { "disponivel", true }, { "volume", volume }, { "mudo", mudo } };
            string padrao;
            List<SomWindows.SaidaSom> saidas = Saidas(out padrao);
            som["saida"] = padrao;
            som["saidas"] = saidas.Select(x => (object)new Dictionary<string, object>
            {
                { "id", x.Id },
                { "nome", x.Nome },
                { "rotulo", x.Rotulo },
                { "tipo", x.Tipo },
                { "aparelho", x.Aparelho }
            }).ToArray();
            return som;
        }
    }
}
