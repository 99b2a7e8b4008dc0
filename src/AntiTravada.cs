using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace CydaZo
{
    /// <summary>
    /// Anti-travada do Modo Jogo: com o Modo Jogo ligado e um jogo aberto, quem pesar no
    /// processador atrás do jogo cai para prioridade abaixo do normal. Quando o Modo Jogo
    /// desliga (ou a opção sai), cada um volta à prioridade que tinha.
    /// </summary>
    public static class AntiTravada
    {
        /// <summary>Uso do processador (em % de um núcleo) a partir do qual um processo pesa.</summary>
        public const double Limite = 25;
        static readonly TimeSpan Intervalo = TimeSpan.FromSeconds(5);

        static Timer relogio;
        static Func<bool> Pago;
        // quem foi rebaixado e a prioridade que tinha
        static readonly Dictionary<int, ProcessPriorityClass> rebaixados = new Dictionary<int, ProcessPriorityClass>();
        static Dictionary<int, TimeSpan> tempoAntes;
        static DateTime voltaAntes;

        /// <summary>Fica na bandeja: uma volta a cada 5 segundos.</summary>
        public static void Vigiar(Func<bool> pago)
        {
            Pago = pago;
            // O relógio fica num campo para não ser recolhido.
            relogio = new Timer(_ => { try { Volta(); } catch { } }, null, Intervalo, Intervalo);
        }

        static void Volta()
        {
            bool ligado = Pago() && ModoJogo.Ativo() && ModoJogo.LerConfig().AntiTravada;
            if (!ligado) { Devolver(); tempoAntes = null; return; }

            var tempos = new Dictionary<int, TimeSpan>();
            var nomes = new Dictionary<int, string>();
            foreach (Process p in Process.GetProcesses())
                using (p)
                {
                    try { tempos[p.Id] = p.TotalProcessorTime; nomes[p.Id] = p.ProcessName + ".exe"; }
                    catch { }   // sem acesso ou já saiu
                }
            DateTime agora = DateTime.Now;
            if (tempoAntes != null)
            {
                double ms = (agora - voltaAntes).TotalMilliseconds;
                var uso = tempos.Where(kv => tempoAntes.ContainsKey(kv.Key))
                    .ToDictionary(kv => kv.Key, kv => 100.0 * (kv.Value - tempoAntes[kv.Key]).TotalMilliseconds / ms);
                // O jogo aberto: os da lista do Modo Jogo automático, mesmo com o automático desligado.
                var cfg = new ConfigJogoAuto { Extras = JogoVigia.LerConfig().Extras };
                string jogo = JogoVigia.JogoAberto(nomes.Values, cfg);
                if (jogo != null)
                {
                    var poupados = new HashSet<int>(nomes.Where(kv => kv.Value.Equals(jogo, StringComparison.OrdinalIgnoreCase)).Select(kv => kv.Key));
                    poupados.Add(Process.GetCurrentProcess().Id);
                    foreach (int pid in Pesados(uso, poupados, Limite)) Rebaixar(pid, uso[pid]);
                }
            }
            tempoAntes = tempos;
            voltaAntes = agora;
        }

        /// <summary>Quem passa do limite, tirando os poupados (o jogo e o próprio Mago), do mais pesado ao mais leve.</summary>
        public static List<int> Pesados(Dictionary<int, double> uso, ISet<int> poupados, double limite)
        {
            return uso.Where(kv => kv.Value >= limite && !poupados.Contains(kv.Key))
                .OrderByDescending(kv => kv.Value).Select(kv => kv.Key).ToList();
        }

        /// <summary>Põe abaixo do normal quem estava no normal ou acima, anota como estava e escreve no histórico.</summary>
        static bool Rebaixar(int pid, double uso)
        {
            lock (rebaixados)
            {
                if (rebaixados.ContainsKey(pid)) return true;
                try
                {
                    using (Process p = Process.GetProcessById(pid))
                    {
                        ProcessPriorityClass antes = p.PriorityClass;
                        if (antes == ProcessPriorityClass.Idle || antes == ProcessPriorityClass.BelowNormal) return false;
                        p.PriorityClass = ProcessPriorityClass.BelowNormal;
                        rebaixados[pid] = antes;
                        Sistema.Historico("Anti-travada: abaixei " + p.ProcessName + ".exe (" + Math.Round(uso) + "% do processador)");
                        return true;
                    }
                }
                catch { return false; }   // do sistema, sem acesso, ou já fechou
            }
        }

        /// <summary>Volta a prioridade de cada rebaixado que ainda está aberto.</summary>
        static void Devolver()
        {
            lock (rebaixados)
            {
                foreach (var kv in rebaixados)
                {
                    try { using (Process p = Process.GetProcessById(kv.Key)) p.PriorityClass = kv.Value; }
                    catch { }
                }
                rebaixados.Clear();
            }
        }

        /// <summary>
        /// leve (padrão): as regras de quem perde prioridade.
        /// real: mais rebaixa de verdade um processo aberto para o teste e devolve.
        /// Volta o número de falhas.
        /// </summary>
        public static int Testar(string relatorio, string nivel)
        {
            var sb = new StringBuilder(); int falhas = 0;
            Action<bool, string> ok = (c, t) => { if (!c) falhas++; sb.AppendLine((c ? "ok     " : "FALHA  ") + t); };
            sb.AppendLine("Mago Booster: teste do anti-travada (" + (nivel ?? "leve") + ")  " + DateTime.Now);

            var uso = new Dictionary<int, double> { { 10, 80 }, { 11, 30 }, { 12, 24.9 }, { 13, 95 }, { 14, 0 } };
            var poupados = new HashSet<int> { 13 };
            List<int> pesados = Pesados(uso, poupados, Limite);
            ok(pesados.SequenceEqual(new[] { 10, 11 }), "rebaixa só quem passa de " + Limite + "%, do mais pesado ao mais leve (" + string.Join(", ", pesados) + ")");
            ok(!pesados.Contains(13), "o jogo nunca perde prioridade, nem sendo o mais pesado");
            ok(Pesados(new Dictionary<int, double>(), poupados, Limite).Count == 0, "sem uso medido, ninguém é rebaixado");

            if (nivel == "real")
            {
                Process alvo = null;
                try
                {
                    alvo = Process.Start(new ProcessStartInfo("ping.exe", "-n 30 127.0.0.1") { UseShellExecute = false, CreateNoWindow = true });
                    ok(Rebaixar(alvo.Id, 0) && alvo.PriorityClass == ProcessPriorityClass.BelowNormal, "rebaixa de verdade um processo pesado");
                    ok(Rebaixar(alvo.Id, 0), "rebaixar de novo não muda a anotação");
                    Devolver();
                    alvo.Refresh();
                    ok(alvo.PriorityClass == ProcessPriorityClass.Normal, "desligar devolve a prioridade de antes");
                }
                catch (Exception e) { ok(false, "erro: " + e.Message); }
                finally
                {
                    Devolver();
                    try { if (alvo != null && !alvo.HasExited) alvo.Kill(); } catch { }
                }
            }
            sb.AppendLine("falhas: " + falhas);
            File.WriteAllText(relatorio, sb.ToString(), Encoding.UTF8);
            return falhas;
        }
    }
}
