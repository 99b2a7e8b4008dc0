/*
 * Detects a motherboard fan connector whose fan stopped while the board still drives it, and turns
 * raw readings into notices. Each call to VigiaCooler.Passo takes one reading per connector and
 * keeps per-connector counters between calls, so one instance must get every reading in time
 * order. Titulo and Texto then turn each returned Evento into notice text. A reading of zero rpm
 * with the output below SaidaMinima is taken as an intended stop and never counts toward a
 * warning. TesteVigiaCooler feeds scripted and random readings through fresh instances and writes
 * a pass/fail report.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace CydaZo
{
    // O cooler da placa-mãe parou de girar com o PC ligado.
    public class VigiaCooler
    {
        // Leituras paradas seguidas antes do aviso.
        public const int LeiturasParaAvisar = 3;

        // Depois do aviso, leituras girando seguidas antes do "voltou".
        public const int LeiturasParaVoltar = 2;

        // Abaixo desta saída (%) a placa pode parar o cooler de propósito.
        public const int SaidaMinima = 25;

        /// <summary>
        /// Consecutive stopped readings per connector. Any non-stopped reading resets it, so a
        /// single zero between good readings never reaches LeiturasParaAvisar.
        /// </summary>
        private readonly Dictionary<int, int> parado = new Dictionary<int, int>();
        /// <summary>
        /// Consecutive spinning readings per connector. Only a stopped reading resets it, and it is
        /// checked against LeiturasParaVoltar to clear a warning.
        /// </summary>
        private readonly Dictionary<int, int> girando = new Dictionary<int, int>();
        /// <summary>
        /// Connectors that are currently warned, with the time of their last notice. The reminder
        /// interval is measured from this time, and an entry is removed only when "voltou" is
        /// emitted.
        /// </summary>
        private readonly Dictionary<int, DateTime> avisadoEm = new Dictionary<int, DateTime>();

        // Conectores já avisados como parados, em ordem.
        public List<int> Parados
        {
            get
            {
                return avisadoEm.Keys.OrderBy(c => c).ToList();
            }
        }

        public bool AlgumParado
        {
            get
            {
                return avisadoEm.Count > 0;
            }
        }

        // Devolve os avisos desta leitura.
        // `rpm` é a leitura do cabo e `saida` é quanto a placa manda (%).
        public List<Evento> Passo(IEnumerable<int> conectores, Func<int, int> rpm, Func<int, int> saida, DateTime agora)
        {
            List<Evento> eventos = new List<Evento>();
            foreach (int c in conectores)
            {
                int leitura = rpm(c);
                int saidaDoCabo = saida(c);
                // A stop needs both zero or negative rpm and an output of at least 25%. With 0 rpm
                // at 53% the reading counts; with 0 rpm at 20% it does not.
                bool parou = leitura <= 0 && saidaDoCabo >= SaidaMinima;

                if (parou)
                {
                    girando[c] = 0;
                    // Example: three stopped readings in a row give 1, 2 and 3 here, and the third
                    // reaches LeiturasParaAvisar and emits "parou".
                    parado[c] = (parado.ContainsKey(c) ? parado[c] : 0) + 1;
                    DateTime jaAvisou;
                    if (!avisadoEm.TryGetValue(c, out jaAvisou))
                    {
                        if (parado[c] >= LeiturasParaAvisar)
                        {
                            avisadoEm[c] = agora;
                            eventos.Add(new Evento { Tipo = "parou", Conector = c, Saida = saidaDoCabo });
                        }
                    }
                    else if (agora - jaAvisou >= Lembrete)
                    {
                        // The connector is already warned, so a "lembrete" comes only after
                        // Lembrete has passed since the last notice. Storing agora again restarts
                        // that interval, and stopped readings in between emit nothing.
                        avisadoEm[c] = agora;
                        eventos.Add(new Evento { Tipo = "lembrete", Conector = c, Saida = saidaDoCabo });
                    }
                    continue;
                }

                if (leitura > 0)
                {
                    parado[c] = 0;
                    girando[c] = (girando.ContainsKey(c) ? girando[c] : 0) + 1;
                    // After a warning, the first spinning reading only counts, and the second
                    // clears the warning. A connector that was never warned emits nothing here.
                    if (avisadoEm.ContainsKey(c) && girando[c] >= LeiturasParaVoltar)
                    {
                        avisadoEm.Remove(c);
                        eventos.Add(new Evento { Tipo = "voltou", Conector = c, Saida = saidaDoCabo });
                    }
                    continue;
                }

                // Leitura zero com a placa mandando abaixo do mínimo: é o cooler parado de propósito,
                // então o contador de "parado" zera.
                parado[c] = 0;
            }
            return eventos;
        }

        // De quanto em quanto tempo o vigia repete o aviso de um cooler parado.
        public static readonly TimeSpan Lembrete = TimeSpan.FromMinutes(10);

        /// <summary>
        /// Tipo is "parou", "lembrete" or "voltou". Conector is the zero-based index given to
        /// Passo, and Saida is the output percentage read with it.
        /// </summary>
        public class Evento
        {
            public string Tipo;
            public int Conector;
            public int Saida;
        }

        public static string Titulo(Evento e)
        {
            return e.Tipo == "voltou" ? "Cooler do processador voltou a girar" : "Cooler do processador parado!";
        }

        // A temperatura só entra no texto quando a leitura é válida.
        public static string Texto(Evento e, int tempCpu)
        {
            if (e.Tipo == "voltou")
            {
                // The connector is shown as index plus one, so index 3 reads "conector 4". A
                // temperature of zero or less is left out of the text.
                return "A ventoinha do conector " + (e.Conector + 1) + " da placa-mãe está girando de novo." + (tempCpu > 0 ? " Processador a " + tempCpu + " °C." : "");
            }
            return "A ventoinha do conector " + (e.Conector + 1) + " da placa-mãe parou de girar, mesmo com a placa mandando " + e.Saida + "%." + (tempCpu > 0 ? " Processador a " + tempCpu + " °C." : "") + " Confira se o cabo soltou ou se a ventoinha ou a bomba do water cooler travou. Se o processador passar de 90 °C, desligue o PC.";
        }
    }

    // Mesa de leituras e prova se os avisos saem na hora certa.
    public static class TesteVigiaCooler
    {
        // Devolve o número de falhas; o que o teste viu fica no relatório.
        public static int Rodar(string relatorio)
        {
            StringBuilder sb = new StringBuilder();
            int falhas = 0;
            // Writes each check as an "ok" or "FALHA" line and counts the failures. A failed check
            // does not stop the run.
            Action<bool, string> conferir = delegate (bool cond, string nome)
            {
                sb.AppendLine((cond ? "ok     " : "FALHA  ") + nome);
                if (!cond) falhas++;
            };
            // An exception ends the remaining checks, counts as one more failure and is written
            // into the report.
            try
            {
                DateTime t0 = new DateTime(2026, 10, 3, 16, 0, 0);

                // Uma leitura do conector 4, no relógio de leituras do vigia.
                Func<VigiaCooler, int, int, int, string> leitura = delegate (VigiaCooler v, int rpm, int saida, int seg)
                {
                    // Runs one Passo for connector index 3 with fixed rpm and output at t0 plus
                    // seg seconds. It returns the events joined by commas as type plus connector
                    // number, such as "parou4", or "" when there are none.
                    return string.Join(",", v.Passo(new[] { 3 }, delegate (int k) { return rpm; }, delegate (int k) { return saida; }, t0.AddSeconds(seg)).Select(evt => evt.Tipo + (evt.Conector + 1)).ToArray());
                };

                sb.AppendLine("--- LEVE: um conector");
                VigiaCooler c = new VigiaCooler();
                conferir(leitura(c, 1600, 53, 0) == "" && leitura(c, 1580, 53, 2) == "", "girando normal: nada");
                conferir(leitura(c, 0, 53, 4) == "" && leitura(c, 0, 53, 6) == "", "parou: 1ª e 2ª leitura ainda não avisam (pode ser leitura falhando)");
                // Readings at 4, 6 and 8 seconds take the counter to 1, 2 and 3, so the third one
                // warns.
                conferir(leitura(c, 0, 53, 8) == "parou4" && c.AlgumParado && c.Parados.SequenceEqual(new[] { 3 }), "3ª leitura parada com a placa mandando 53%: avisa \"parou\" no conector 4");
                // 10 s and 60 s are both under 10 minutes after the warning at 8 s, so no reminder
                // is sent.
                conferir(leitura(c, 0, 53, 10) == "" && leitura(c, 0, 53, 60) == "", "continua parado: não repete o aviso a cada leitura");
                // The count of spinning readings is 1 at 62 s and 2 at 64 s, which clears the
                // warning.
                conferir(leitura(c, 900, 53, 62) == "" && leitura(c, 950, 53, 64) == "voltou4" && !c.AlgumParado, "voltou a girar por 2 leituras: avisa \"voltou\"");

                VigiaCooler d = new VigiaCooler();
                // Zero rpm with 0% output is an intended stop, so the stopped counter keeps going
                // back to zero.
                for (int i = 0; i < 10; i++) leitura(d, 0, 0, i * 2);
                conferir(!d.AlgumParado && leitura(d, 0, 20, 30) == "", "zero rpm com a placa mandando 0% ou 20% (parada de propósito, PC frio): nunca avisa");
                VigiaCooler e2 = new VigiaCooler();
                // The 1500 rpm reading resets the counter, so the zeros before and after it reach
                // at most 2.
                conferir(leitura(e2, 0, 53, 0) + leitura(e2, 1500, 53, 2) + leitura(e2, 0, 53, 4) + leitura(e2, 0, 53, 6) == "", "leitura zero solta no meio de leituras boas: não avisa");

                VigiaCooler.Evento ev = new VigiaCooler.Evento { Tipo = "parou", Conector = 3, Saida = 53 };
                string texto = VigiaCooler.Texto(ev, 47);
                conferir(texto.Contains("conector 4") && texto.Contains("53%") && texto.Contains("47 °C") && !texto.Contains("—"), "texto do aviso: conector, quanto a placa mandava e a temperatura, sem travessão");

                sb.AppendLine("--- MEDIO: dois conectores e lembrete");
                VigiaCooler e = new VigiaCooler();
                // le captures rpms, so changing an entry changes the next readings. The output is
                // fixed at 60%, above SaidaMinima.
                Dictionary<int, int> rpms = new Dictionary<int, int> { { 1, 1200 }, { 3, 1600 } };
                Func<int, string> le = delegate (int seg)
                {
                    return string.Join(",", e.Passo(new[] { 1, 3 }, delegate (int k) { return rpms[k]; }, delegate (int k) { return 60; }, t0.AddSeconds(seg)).Select(v => v.Tipo + (v.Conector + 1)).ToArray());
                };
                le(0);
                rpms[1] = 0;
                // Index 1 stops at 2, 4 and 6 s and is warned at 6 s as "parou2", while index 3
                // keeps spinning.
                string x = le(2) + le(4) + le(6);
                conferir(x == "parou2" && e.Parados.SequenceEqual(new[] { 1 }), "um de dois para: avisa só ele (" + x + ")");
                conferir(le(546) == "", "9 minutos depois: ainda sem lembrete");
                // 606 − 6 is exactly 600 s, and the >= comparison sends the reminder. The earlier
                // check at 546 s was 540 s after the warning.
                conferir(le(606) == "lembrete2", "10 minutos parado: lembra de novo");
                rpms[3] = 0;
                // Index 3 is warned at 616 s. Index 1 gets no reminder here because its last
                // notice was at 606 s.
                string y = le(612) + le(614) + le(616);
                conferir(y == "parou4" && e.Parados.SequenceEqual(new[] { 1, 3 }), "o outro também para: avisa o segundo (" + y + ")");
                rpms[1] = 1100;
                rpms[3] = 1500;
                // The first spinning reading at 618 s only counts. At 620 s both connectors reach
                // 2 and clear, in the order of the connectors array.
                string z = le(618) + "|" + le(620);
                conferir(z == "|voltou2,voltou4" && !e.AlgumParado, "os dois voltam: dois avisos de \"voltou\" (" + z + ")");

                sb.AppendLine("--- PESADO: 20.000 leituras sorteadas");
                Random g = new Random(3102026);
                VigiaCooler f = new VigiaCooler();
                int avisoSemParada = 0;
                int paradaSemAviso = 0;
                int avisos = 0;
                int streak = 0;
                bool avisado = false;
                for (int i = 0; i < 20000; i++)
                {
                    // Readings come in blocks of 37 that cycle through four regimes. Regimes 0 and
                    // 3 spin with a rare single zero, 1 is a real stop at 30–100% output, and 2
                    // has output below SaidaMinima with rpm 600 or 0.
                    int t = (i / 37) % 4;
                    int saida = t == 2 ? g.Next(0, VigiaCooler.SaidaMinima) : g.Next(30, 101);
                    int rpm = t == 1 ? 0 : (t == 2 ? (g.Next(3) != 0 ? 600 : 0) : (g.Next(25) == 0 ? 0 : 900 + g.Next(1500)));
                    List<VigiaCooler.Evento> eventos = f.Passo(new[] { 0 }, k => rpm, k => saida, t0.AddSeconds(i * 2));
                    // The test keeps its own count of real stopped readings, separate from
                    // VigiaCooler, to compare against the events.
                    bool parada = rpm == 0 && saida >= VigiaCooler.SaidaMinima;
                    streak = parada ? streak + 1 : 0;
                    foreach (VigiaCooler.Evento a in eventos)
                    {
                        if (a.Tipo == "parou")
                        {
                            avisos++;
                            avisado = true;
                            if (streak < VigiaCooler.LeiturasParaAvisar) avisoSemParada++;
                        }
                        if (a.Tipo == "voltou") avisado = false;
                    }
                    // A run of three or more real stopped readings must be covered by a "parou"
                    // that has not been cleared by a "voltou".
                    if (streak >= VigiaCooler.LeiturasParaAvisar && !avisado) paradaSemAviso++;
                }
                conferir(avisos > 50, "o sorteio teve paradas de verdade (" + avisos + " avisos)");
                conferir(avisoSemParada == 0, "nenhum aviso sem 3 leituras paradas de verdade (" + avisoSemParada + ")");
                conferir(paradaSemAviso == 0, "nenhuma parada de verdade ficou sem aviso (" + paradaSemAviso + ")");
            }
            catch (Exception ex)
            {
                falhas++;
                sb.AppendLine("ERRO: " + ex);
            }
            sb.AppendLine("falhas: " + falhas);
            // The report is written even after an exception, and the failure count is its last
            // line.
            File.WriteAllText(relatorio, sb.ToString(), Encoding.UTF8);
            return falhas;
        }
    }
}
