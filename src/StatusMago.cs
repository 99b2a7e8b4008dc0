/*
 * Gathers the Mago's current state into a Situacao and turns it into four fixed status lines for a
 * window. Ler reads flags from Bandeja, InicioAutomatico, Licenciamento, JogoVigia and ModoJogo.
 * If a game has been recorded, it also counts the anti-travada events in historico.log that fall
 * within that game's time span. Linhas maps the Situacao to lines in a fixed order, and
 * TextoDaPartida builds the last line from Partida and Rebaixados. Testar runs a self-check of
 * these methods with a fixed clock and a generated log, then writes a report.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;

namespace CydaZo
{
    // O que o Mago esta fazendo agora, em linhas para a janela mostrar.
    public static class StatusMago
    {
        /// <summary>
        /// One status row. Linhas gives a row with Ok false a Botao and an Acao, while an Ok row
        /// never carries a button.
        /// </summary>
        public class Linha
        {
            public bool Ok;        // true = verde
            public string Texto;
            public string Botao;   // null = esta linha nao tem acoes
            /// <summary>
            /// Key for the button's action. Linhas always sets it together with Botao, to
            /// "bandeja", "inicio", "chave" or "automatico".
            /// </summary>
            public string Acao;
        }

        /// <summary>
        /// Snapshot built once by Ler; Linhas and TextoDaPartida only read it, so tests can fill
        /// one by hand.
        /// </summary>
        public class Situacao
        {
            public bool BandejaRodando;
            public bool IniciaComWindows;
            public bool Pago;
            public bool AutomaticoLigado;
            public bool AntiTravada;
            public Tuple<string, DateTime, DateTime?> Partida; // jogo, abriu, fechou; null = nunca jogou
            /// <summary>
            /// Filled only when Partida is set; otherwise it stays 0.
            /// </summary>
            public int Rebaixados;
            /// <summary>
            /// Reference time for "hoje"/"ontem", and the end of the span while a game is still
            /// open.
            /// </summary>
            public DateTime Agora;
        }

        public static Situacao Ler()
        {
            var s = new Situacao
            {
                BandejaRodando = Bandeja.EstaRodando(),
                IniciaComWindows = InicioAutomatico.Ligado(),
                Pago = Licenciamento.PodePagar(),
                AutomaticoLigado = JogoVigia.Ligado(),
                AntiTravada = ModoJogo.LerConfig().AntiTravada,
                Partida = JogoVigia.UltimaPartida(),
                Agora = DateTime.Now
            };

            // Runs only when a game exists, and before historico.log is read below, so the count
            // sees the log as it stands after this call.
            if (s.Partida != null)
                Sistema.TrazerHistoricoAntigo();

            // Conta so os eventos dentro do intervalo da ultima partida.
            if (s.Partida != null)
                s.Rebaixados = ContarRebaixados(Path.Combine(Sistema.PastaDados, "historico.log"), s.Partida.Item2, s.Partida.Item3 ?? s.Agora);

            // The span for Rebaixados ends at the game's close, or at Agora when Item3 is null
            // because the game is still open.
            return s;
        }

        // Quantas vezes o anti-travada abaixou um programa no intervalo. Cada linha do
        // historico comeca com a data em 19 caracteres.
        public static int ContarRebaixados(string historico, DateTime de, DateTime ate)
        {
            // Any exception while reading makes the whole result 0, not a partial total.
            try
            {
                if (!File.Exists(historico)) return 0;

                int total = 0;
                foreach (var l in File.ReadLines(historico, Encoding.UTF8))
                {
                    // Needs the 19 date characters plus at least two more, so blank and short
                    // lines are skipped before any parsing.
                    if (l.Length < 21) continue;
                    // The search starts after the date so the timestamp can never match, and this
                    // cheap text test runs before the date parse.
                    if (l.IndexOf("Anti-travada: abaixei", 19, StringComparison.Ordinal) < 0) continue;
                    DateTime quando;
                    // Lines whose first 19 characters are not an invariant-culture timestamp are
                    // skipped.
                    if (!DateTime.TryParseExact(l.Substring(0, 19), "yyyy-MM-dd HH:mm:ss",
                            System.Globalization.CultureInfo.InvariantCulture,
                            System.Globalization.DateTimeStyles.None, out quando)) continue;

                    // A borda tem um segundo de folga para cada lado.
                    if (quando >= de.AddSeconds(-1) && quando <= ate.AddSeconds(1)) total++;
                }
                return total;
            }
            catch { return 0; }
        }

        /// <summary>
        /// Always returns four lines in a fixed order: tray, start with Windows, key or automatic
        /// mode, and last game. Testar relies on these positions.
        /// </summary>
        public static List<Linha> Linhas(Situacao s)
        {
            var lista = new List<Linha>();

            if (s.BandejaRodando)
                lista.Add(new Linha { Ok = true, Texto = "Rodando perto do relógio, mesmo com esta janela fechada" });
            else
                lista.Add(new Linha { Texto = "O Mago não está rodando perto do relógio: o Modo Jogo automático e o Alt+L ficam parados", Botao = "Ligar", Acao = "bandeja" });

            if (s.IniciaComWindows)
                lista.Add(new Linha { Ok = true, Texto = "Liga sozinho junto com o Windows" });
            else
                lista.Add(new Linha { Texto = "Não liga junto com o Windows: depois de reiniciar, ele fica parado até você abrir", Botao = "Ligar", Acao = "inicio" });

            // A missing key takes precedence over automatic mode being off, so an unpaid user sees
            // only the Ativar chave button on this line.
            if (!s.Pago)
                lista.Add(new Linha { Texto = "Sem chave ativa: Modo Jogo automático e anti-travada ficam parados", Botao = "Ativar chave", Acao = "chave" });
            else if (!s.AutomaticoLigado)
                lista.Add(new Linha { Texto = "Modo Jogo automático desligado: ao abrir um jogo, nada acontece sozinho", Botao = "Ligar", Acao = "automatico" });
            else
                lista.Add(new Linha { Ok = true, Texto = "Modo Jogo automático: liga quando um jogo abre" + (s.AntiTravada ? ", com anti-travada" : "") + ", e desliga quando fecha" });

            // The game line is always Ok, so it never makes TudoCerto false.
            lista.Add(new Linha { Ok = true, Texto = TextoDaPartida(s) });
            return lista;
        }

        public static bool TudoCerto(List<Linha> linhas)
        {
            // True only if every line is Ok; with Linhas this means the tray is running, it starts
            // with Windows, the key is active and automatic mode is on.
            return linhas.All(x => x.Ok);
        }

        public static string TextoDaPartida(Situacao s)
        {
            var p = s.Partida;
            if (p == null)
                return "Nenhuma partida ainda: abra um jogo e o Mago prepara o PC sozinho";

            // Example: a game opened the day before at 20:00 gives "ontem às 20:00".
            string quando = Dia(p.Item2, s.Agora) + " às " + p.Item2.ToString("HH:mm");
            if (p.Item3 == null)
                return "Jogando agora: " + p.Item1 + ", desde " + quando;

            // Partida longa: horas inteiras e minutos, sempre "h min".
            TimeSpan dura = (p.Item3.Value - p.Item2);
            // Example: 21:10 to 23:40 is 2.5 hours and shows as "2 h 30 min"; 38 minutes shows as
            // "38 min"; under 30 seconds rounds to 0 and is raised to "1 min".
            string em = dura.TotalHours >= 1
                ? ((int)dura.TotalHours) + " h " + dura.Minutes.ToString("00") + " min"
                : Math.Max(1, (int)Math.Round(dura.TotalMinutes)) + " min";

            string texto = "Última partida: " + p.Item1 + ", " + quando + " (" + em + ")";
            // The suffix appears only when the count is above zero, with "programa" singular for
            // exactly 1.
            if (s.Rebaixados > 0)
                texto += ". Anti-travada segurou " + s.Rebaixados + (s.Rebaixados == 1 ? " programa" : " programas");
            return texto;
        }

        // So hoje e ontem tem nome; o resto vai como dia/mes.
        static string Dia(DateTime d, DateTime agora)
        {
            // Compares calendar days only, so 23:59 on the previous day is "ontem" even a few
            // minutes before Agora. Older days are shown as day/month digits.
            if (d.Date == agora.Date) return "hoje";
            if (d.Date == agora.Date.AddDays(-1)) return "ontem";
            return d.ToString("dd/MM");
        }

        // Autoteste: grava o relatorio e devolve o numero de falhas.
        public static int Testar(string relatorio)
        {
            var sb = new StringBuilder();
            int falhas = 0;
            Action<bool, string> confere = (passou, t) =>
            {
                sb.AppendLine((passou ? "ok     " : "FALHA  ") + t);
                if (!passou) falhas++;
            };
            // A fixed clock late in the day makes hoje/ontem and the game times predictable
            // whatever the real date is.
            var agora = new DateTime(2026, 9, 28, 23, 50, 0);

            try
            {
                sb.AppendLine("--- LEVE: tudo ligado e nenhuma partida");
                // One Situacao is reused across the checks. Each step turns one flag off and then
                // restores it before the next.
                var s = new Situacao { BandejaRodando = true, IniciaComWindows = true, Pago = true, AutomaticoLigado = true, AntiTravada = true, Agora = agora };
                var linhas = Linhas(s);
                confere(TudoCerto(linhas) && linhas.Count == 4, "tudo ligado: 4 linhas verdes");
                confere(linhas[3].Texto.StartsWith("Nenhuma partida ainda"), "sem partida: " + linhas[3].Texto);
                confere(linhas[2].Texto.Contains("anti-travada"), "fala do anti-travada quando ele esta ligado");

                sb.AppendLine("--- MEDIO: cada coisa desligada vira linha amarela com o botao certo");
                s.BandejaRodando = false;
                linhas = Linhas(s);
                confere(!TudoCerto(linhas) && linhas[0].Acao == "bandeja" && linhas[0].Botao == "Ligar", "bandeja parada: amarela, botao Ligar");
                s.BandejaRodando = true;
                s.IniciaComWindows = false;
                linhas = Linhas(s);
                confere(linhas[1].Acao == "inicio" && !linhas[1].Ok, "nao inicia com o Windows: botao Ligar");
                s.IniciaComWindows = true;
                s.AutomaticoLigado = false;
                linhas = Linhas(s);
                confere(linhas[2].Acao == "automatico" && !linhas[2].Ok, "automatico desligado: botao Ligar");
                // AutomaticoLigado is still false here, which shows that the key line takes
                // precedence.
                s.Pago = false;
                linhas = Linhas(s);
                confere(linhas[2].Acao == "chave" && linhas[2].Botao == "Ativar chave", "sem chave: o botao e Ativar chave (e nao fala do automatico)");
                s.Pago = true;
                s.AutomaticoLigado = true;

                s.Partida = Tuple.Create("FiveM", agora.Date.AddHours(21).AddMinutes(10), (DateTime?)agora.Date.AddHours(23).AddMinutes(40));
                s.Rebaixados = 2;
                confere(TextoDaPartida(s) == "Última partida: FiveM, hoje às 21:10 (2 h 30 min). Anti-travada segurou 2 programas", "partida de hoje: " + TextoDaPartida(s));
                s.Partida = Tuple.Create("Valorant", agora.Date.AddDays(-1).AddHours(20), (DateTime?)agora.Date.AddDays(-1).AddHours(20).AddMinutes(38));
                s.Rebaixados = 1;
                confere(TextoDaPartida(s) == "Última partida: Valorant, ontem às 20:00 (38 min). Anti-travada segurou 1 programa", "partida de ontem, singular: " + TextoDaPartida(s));
                s.Partida = Tuple.Create("CS2", agora.AddMinutes(-15), (DateTime?)null);
                confere(TextoDaPartida(s).StartsWith("Jogando agora: CS2"), "jogo aberto agora: " + TextoDaPartida(s));

                sb.AppendLine("--- PESADO: contar o anti-travada num historico grande, so dentro da partida");
                string dir = Path.GetTempPath();
                string tmp = Path.Combine(dir, "mago-status-" + Guid.NewGuid().ToString("N") + ".log");
                var linhasGrandes = new List<string>();
                var t0 = agora.AddHours(-10);
                // 20000 entries 1.5 s apart; every 50th entry, one every 75 s, is an anti-travada
                // line.
                for (int i = 0; i < 20000; i++)
                {
                    var q = t0.AddSeconds(i * 1.5);
                    linhasGrandes.Add(q.ToString("yyyy-MM-dd HH:mm:ss") + "  " + (i % 50 == 0 ? "Anti-travada: abaixei chrome.exe (20% do processador)" : "outra coisa qualquer"));
                }
                // Long enough to pass the length check, but skipped because the search text is not
                // found after position 19.
                linhasGrandes.Add("linha quebrada sem data");
                File.WriteAllLines(tmp, linhasGrandes, Encoding.UTF8);

                // 4500 s and 9000 s are entries 3000 and 6000, both multiples of 50, so both
                // bounds land exactly on events and 61 are expected. The neighbouring events are
                // 75 s away, outside the one-second slack.
                var de = t0.AddSeconds(4500);
                var ate = t0.AddSeconds(9000);
                // Computed without the slack, which still agrees because no event lies within a
                // second of either bound.
                int esperado = Enumerable.Range(0, 20000).Count(i => i % 50 == 0 && t0.AddSeconds(i * 1.5) >= de && t0.AddSeconds(i * 1.5) <= ate);
                var cronometro = Stopwatch.StartNew();
                int conta = ContarRebaixados(tmp, de, ate);
                confere(conta == esperado, "contou " + conta + " de " + esperado + " em " + cronometro.ElapsedMilliseconds + " ms, num historico de 20 mil linhas");
                confere(ContarRebaixados(tmp + ".nao-existe", de, ate) == 0, "historico que nao existe: zero, sem erro");
                // A failed cleanup is ignored so it cannot count as a failure.
                try { File.Delete(tmp); } catch { }
            }
            catch (Exception erro)
            {
                // Any unexpected exception counts as one failure, and the report is still written
                // below.
                falhas++;
                sb.AppendLine("ERRO: " + erro);
            }

            sb.AppendLine("falhas: " + falhas);
            // The report is overwritten on each run; the returned count is 0 when all checks pass.
            File.WriteAllText(relatorio, sb.ToString(), Encoding.UTF8);
            return falhas;
        }
    }
}
