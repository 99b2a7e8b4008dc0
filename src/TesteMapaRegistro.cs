using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;

namespace CydaZo
{
    /// <summary>
    /// Provas do registro de mapa de luz.
    ///
    /// O que estas provas garantem:
    ///   * com a devolução falhando sempre, cada mudança do mapa passa pelo
    ///     registro, mas o limite de uma linha por minuto corta as repetidas;
    ///     estas provas conferem o limite de tempo pelo relógio do Mago;
    ///   * cada linha traz o mapa que estava, o que devia ser e DEVOLVEU OU NÃO;
    ///   * se o log falhar, o Mago não cai.
    /// </summary>
    public static class TesteMapaRegistro
    {
        /// <summary>O mapa que devia estar.</summary>
        static readonly byte[] Certo = new byte[] { 1, 1, 0, 0x08, 0x0A, 0x50 };
        /// <summary>O mapa que apareceu no lugar.</summary>
        static readonly byte[] Errado = new byte[] { 1, 1, 1, 0x0A, 0x0A, 0x50 };

        static StringBuilder rel;
        static int ok, falhas;

        static void Conferir(bool c, string t)
        {
            if (c) { ok++; } else { falhas++; }
            rel.AppendLine((c ? "  OK    " : "  FALHA ") + t);
        }

        public static int Rodar(string relatorio, string nivel)
        {
            rel = new StringBuilder();
            ok = 0; falhas = 0;
            try
            {
                if (nivel == "leve" || nivel == "todos") Leve();
                if (nivel == "medio" || nivel == "todos") Medio();
                if (nivel == "pesado" || nivel == "todos") Pesado();
            }
            catch (Exception e)
            {
                // An exception ends the remaining levels but still counts as a failure and is
                // written to the report.
                falhas++;
                rel.AppendLine("  FALHA exceção: " + e);
            }
            rel.AppendLine("RESULTADO: " + ok + " ok, " + falhas + " falha(s)");
            File.WriteAllText(relatorio, rel.ToString(), Encoding.UTF8);
            // Returns 0 only when no check failed; an unknown level runs nothing and also returns
            // 0.
            return falhas == 0 ? 0 : 1;
        }

        /// <summary>Uma placa de mentira, com o relógio e o registro do Mago.</summary>
        static LuzAsrockV2 Placa(List<string> linhas, Func<DateTime> relogio)
        {
            LuzAsrockV2 p = new LuzAsrockV2(null);
            // A clone, so no test can change the shared reference map through the board.
            p.Tam = (byte[])Certo.Clone();
            p.AnotadorDoMapa = new Action<string>(linhas.Add);
            // The board reads time from this delegate, so the tests move time forward by changing
            // the captured variable.
            p.AgoraDoMapa = relogio;
            return p;
        }

        /// <summary>Um round: conta a mudança e anota.</summary>
        static void Mudou(LuzAsrockV2 p, bool devolveu)
        {
            // The method is private and is reached through reflection, so renaming it or changing
            // its parameters breaks this test only at run time.
            MethodInfo am = typeof(LuzAsrockV2).GetMethod("AnotarMapa", BindingFlags.NonPublic | BindingFlags.Instance);
            // The counter is raised here before the private method is called, so the line it
            // writes carries the round number the test expects.
            p.MapaMudou = p.MapaMudou + 1;
            am.Invoke(p, new object[] { Errado, devolveu });
        }

        // ═══════════════════ NÍVEL 1, LEVE ═══════════════════

        static void Leve()
        {
            // Com devolução: as duas listas, o sucesso escrito por extenso.
            string com = LuzAsrockV2.TextoMapaMudou(Certo, Errado, true, 3, 1234L);
            Conferir(com.Contains("01-01-01-0A-0A-50") && com.Contains("01-01-00-08-0A-50"),
                "o texto traz o mapa que estava e o que devia ser: " + com);
            Conferir(com.Contains("foi devolvido") && !com.Contains("NÃO"), "diz que devolveu");
            Conferir(com.Contains("Vez 3") && com.Contains("1234 escritas"),
                "traz a vez e o total de escritas");
            // Sem devolução: o NÃO vai com todas as letras.
            string sem = LuzAsrockV2.TextoMapaMudou(Certo, Errado, false, 1, 0L);
            Conferir(sem.Contains("NÃO consegui devolver") && !sem.Contains("foi devolvido"),
                "diz com todas as letras quando NÃO devolveu");
            // Nunca travessão.
            Conferir(com.IndexOf('—') < 0 && com.IndexOf('–') < 0, "sem travessão");
        }

        // ═══════════════════ NÍVEL 2, MÉDIO ═══════════════════

        static void Medio()
        {
            DateTime hora = new DateTime(2026, 10, 17, 12, 0, 0, DateTimeKind.Utc);
            List<string> linhas = new List<string>();
            LuzAsrockV2 p = Placa(linhas, delegate { return hora; });

            // A primeira mudança anota na hora.
            Mudou(p, true);
            Conferir(linhas.Count == 1, "a primeira vez anota na hora");

            // Mais mudanças dentro do mesmo minuto: continua uma linha só.
            hora = hora.AddSeconds(10);
            Mudou(p, true);
            hora = hora.AddSeconds(40);
            Mudou(p, false);
            // The second and third changes fall 10 s and 50 s after the logged one, so both must
            // be cut.
            Conferir(linhas.Count == 1, "três mudanças em 50 s: continua uma linha só");

            // Espera o minuto e muda de novo: aí anota, e diz que NÃO devolveu.
            hora = hora.AddSeconds(15);
            Mudou(p, false);
            Conferir(linhas.Count == 2, "depois de 60 s anota de novo");
            Conferir(linhas[1].Contains("NÃO consegui devolver") && linhas[1].Contains("Vez 4"),
                "a segunda linha traz a vez certa e a falha: " + linhas[1]);

            // Se o log falhar (disco cheio, pasta sumida) o Mago NÃO PODE cair.
            List<string> nada = new List<string>();
            LuzAsrockV2 q = Placa(nada, delegate { return hora; });
            q.AnotadorDoMapa = delegate (string s) { throw new InvalidOperationException("disco cheio"); };
            bool aguentou = true;
            // Reflection wraps any exception from the method in TargetInvocationException, so this
            // catch sees any failure that escapes the method.
            try { Mudou(q, true); } catch { aguentou = false; }
            Conferir(aguentou, "se o log falhar (disco cheio), o Mago segue e não cai");
        }

        // ═══════════════════ NÍVEL 3, PESADO ═══════════════════

        static void Pesado()
        {
            // Um dia inteiro com o Mago ligado e o mapa mudando sem parar.
            // COM a guarda o teto é 1 linha por minuto, mais a primeira.
            DateTime hora = new DateTime(2026, 10, 17, 0, 0, 0, DateTimeKind.Utc);
            List<string> linhas = new List<string>();
            LuzAsrockV2 p = Placa(linhas, delegate { return hora; });
            // A fixed seed keeps the same time steps and failures on every run, so a count that
            // breaks the ceiling can be reproduced.
            Random sorte = new Random(1710);
            int rounds = 5000;
            for (int i = 0; i < rounds; i++)
            {
                // Steps are 1 ms to just under 35 s, averaging about 17.5 s, so 5000 rounds span
                // roughly a day and most minutes hold several changes the guard must swallow.
                hora = hora.AddMilliseconds(sorte.Next(1, 35000));
                Mudou(p, sorte.Next(10) != 0); // ~10 % de falha
            }
            double horas = (hora - new DateTime(2026, 10, 17, 0, 0, 0, DateTimeKind.Utc)).TotalHours;
            // The ceiling is one line per whole elapsed minute plus the first one; for example
            // 24.3 h gives 1458 + 1 = 1459 lines at most.
            int teto = (int)(horas * 60) + 1;
            Conferir(linhas.Count <= teto, rounds + " mudanças em " + horas.ToString("0.0") +
                " h geraram só " + linhas.Count + " linhas (teto " + teto + ")");
            // A lower bound as well, so a guard that silences everything after the first line does
            // not pass on the ceiling alone.
            Conferir(linhas.Count > 10, "e não ficou mudo: " + linhas.Count + " linhas");
            // Consistente: toda linha começa onde o texto manda e sem travessão.
            Conferir(linhas.TrueForAll(delegate (string l) {
                return l.StartsWith("Luzes: o mapa") && l.IndexOf('—') < 0;
            }), "todas as linhas têm o formato certo");
        }
    }
}
