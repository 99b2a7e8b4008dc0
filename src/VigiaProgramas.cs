/*
 * Watches the installed-program list for programs that disappear but leave folders behind, and
 * offers to move those folders to quarantine and back. Vigiar runs Passo on a timer. Passo
 * compares the current list with the previous one, held in memory or read from a snapshot file on
 * the first pass. It holds each missing program as pending for a waiting period, then returns
 * those still missing that have leftover folders. Limpar moves a result's folders with
 * Quarentena.Mover and returns ids that Desfazer passes to Quarentena.Restaurar. The in-memory
 * lists and the pending set change only under one lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace CydaZo
{
    // Programa desinstalado, e o que ele largou no PC.
    public class ProgramaQueSaiu
    {
        public ProgramaInstalado Programa;
        public List<Sobra> Sobras = new List<Sobra>();
        public long Bytes
        {
            get
            {
                // Recomputed from Sobras on each read.
                return Sobras.Sum(s => s.Bytes);
            }
        }
    }

    // O que foi para a quarentena e o que falhou.
    public class ResultadoLimpeza
    {
        public int Movidas;
        public long Bytes;
        /// <summary>
        /// Quarantine ids of the moved items; passing them to Desfazer restores those items.
        /// </summary>
        public List<string> Ids = new List<string>();
        public List<string> Falhas = new List<string>();
    }

    // Geral: vigia, guarda a foto, monta aviso, move, desfaz.
    public static class VigiaDesinstalacao
    {
        // 90 s antes de avisar: programa pesado demora para liberar lib (.dll), servidor e serviço.
        public const int EsperaPadraoSegundos = 90;

        // Foto antiga vencida não serve.
        public const int DiasDaFoto = 14;

        // Ignorado vale por uma janela, por chave.
        public const int MinutosIgnorar = 30;

        /// <summary>
        /// Guards vistos, pendentes and ignorados, which Passo, Ignorar and ZerarParaTeste all
        /// change.
        /// </summary>
        private static readonly object trava = new object();

        // Apagado mas ainda não avisado.
        private static readonly Dictionary<string, Pendente> pendentes = new Dictionary<string, Pendente>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// When set, replaces the data folder for both the snapshot file and the switch file.
        /// </summary>
        public static string PastaDeTeste;

        /// <summary>
        /// The previous pass's list, keyed by Chave and ignoring case. It is null until a pass
        /// completes, which makes Passo read the snapshot file instead.
        /// </summary>
        private static Dictionary<string, ProgramaInstalado> vistos;
        /// <summary>
        /// Maps a name-derived key to the moment Ignorar was called. The entry blocks a new pending
        /// only for MinutosIgnorar after that moment.
        /// </summary>
        private static readonly Dictionary<string, DateTime> ignorados = new Dictionary<string, DateTime>();
        private static Timer relogio;
        /// <summary>
        /// Set to 1 while a timer tick runs; a tick that finds it already at 1 returns at once.
        /// </summary>
        private static int rodando;

        private sealed class Pendente
        {
            public ProgramaInstalado Programa;
            /// <summary>
            /// The time of the pass that first saw the program missing; the waiting period counts
            /// from here.
            /// </summary>
            public DateTime Desde;
        }

        private static string Pasta()
        {
            if (!string.IsNullOrEmpty(PastaDeTeste)) return PastaDeTeste;
            return Sistema.PastaDados;
        }

        private static string ArquivoFoto()
        {
            return Path.Combine(Pasta(), "programas-vistos.txt");
        }

        private static string ArquivoDesligado()
        {
            return Path.Combine(Pasta(), "sem-aviso-desinstalacao.txt");
        }

        public static bool Ligado()
        {
            // The switch is the absence of the file, so a new PC or an empty folder counts as on.
            return !File.Exists(ArquivoDesligado());
        }

        public static void Ligar(bool ligar)
        {
            try
            {
                Directory.CreateDirectory(Pasta());
                if (ligar)
                {
                    if (File.Exists(ArquivoDesligado())) File.Delete(ArquivoDesligado());
                }
                else
                {
                    // Turning off writes the file with a timestamp. An IO error in either
                    // direction is swallowed.
                    File.WriteAllText(ArquivoDesligado(), "desligado em " + DateTime.Now.ToString("yyyy-MM-dd HH:mm") + Environment.NewLine, new UTF8Encoding(true));
                }
            }
            catch { }
        }

        // Zera o estado em memória, para os testes.
        public static void ZerarParaTeste()
        {
            lock (trava)
            {
                vistos = null;
                pendentes.Clear();
                ignorados.Clear();
            }
        }

        private static string Chave(ProgramaInstalado p)
        {
            // Built from the name with Sobras.SemVersao and Sobras.Norm. Ignored entries, pending
            // entries and the name match in Existe all use this key.
            return Sobras.Norm(Sobras.SemVersao(p.Nome));
        }

        public static void Ignorar(ProgramaInstalado p)
        {
            if (p == null) return;
            lock (trava)
            {
                ignorados[Chave(p)] = DateTime.Now;
            }
        }

        private static bool Existe(List<ProgramaInstalado> atual, ProgramaInstalado p)
        {
            string k = Chave(p);
            // A program is still installed if any current entry has the same Chave field, ignoring
            // case, or the same name-derived key.
            return atual.Any(x => string.Equals(x.Chave, p.Chave, StringComparison.OrdinalIgnoreCase) || Chave(x) == k);
        }

        // Devolve os programas que sumiram e deixaram pastas. Um passo por vez, para ser testável sem o relógio.
        public static List<ProgramaQueSaiu> Passo(Func<List<ProgramaInstalado>> lista, DateTime agora, int esperaSegundos, bool avisar)
        {
            List<ProgramaQueSaiu> aviso = new List<ProgramaQueSaiu>();
            lock (trava)
            {
                List<ProgramaInstalado> atual = lista();
                // A null list leaves all state unchanged, so a failed listing never makes programs
                // look removed.
                if (atual == null) return aviso;
                List<ProgramaInstalado> anteriores = new List<ProgramaInstalado>();
                if (vistos == null)
                {
                    DateTime quando;
                    List<ProgramaInstalado> foto = LerFoto(out quando);
                    // On the first pass, a snapshot that is missing, unreadable or older than
                    // DiasDaFoto gives an empty previous list, so nothing goes pending on that
                    // pass.
                    if (foto != null && (agora - quando).TotalDays <= DiasDaFoto) anteriores = foto;
                }
                else
                {
                    anteriores = vistos.Values.ToList();
                }
                if (avisar)
                {
                    foreach (ProgramaInstalado p in anteriores)
                    {
                        // Protected, still-present and already-pending programs are skipped; a
                        // pending program keeps its original Desde.
                        if (p.Protegido || Existe(atual, p) || pendentes.ContainsKey(Chave(p))) continue;
                        DateTime ign;
                        // A program ignored 20 minutes ago is skipped, while one ignored 31
                        // minutes ago can go pending again.
                        if (ignorados.TryGetValue(Chave(p), out ign) && (agora - ign).TotalMinutes <= MinutosIgnorar) continue;
                        pendentes[Chave(p)] = new Pendente { Programa = p, Desde = agora };
                    }
                }
                else
                {
                    // With notices off, pending programs are dropped, so turning notices back on
                    // starts every wait over.
                    pendentes.Clear();
                }
                foreach (KeyValuePair<string, Pendente> kv in pendentes.ToList())
                {
                    if (Existe(atual, kv.Value.Programa)) { pendentes.Remove(kv.Key); continue; }
                    // With the default 90 s and a 30 s timer, a program first seen missing at T is
                    // still pending at T+30 and T+60 and is handled at T+90.
                    if ((agora - kv.Value.Desde).TotalSeconds < esperaSegundos) continue;
                    pendentes.Remove(kv.Key);
                    ProgramaQueSaiu q = new ProgramaQueSaiu { Programa = kv.Value.Programa };
                    try
                    {
                        // Only leftovers of type "pasta" tied to this exact name are kept. If
                        // listing throws, the list stays empty and the program is dropped without
                        // a notice.
                        q.Sobras = Sobras.Listar(null, new[] { kv.Value.Programa }).Where(s => s.Tipo == "pasta" && s.Programa == kv.Value.Programa.Nome).ToList();
                    }
                    catch { }
                    if (q.Sobras.Count > 0) aviso.Add(q);
                }
                Dictionary<string, ProgramaInstalado> novo = new Dictionary<string, ProgramaInstalado>(StringComparer.OrdinalIgnoreCase);
                foreach (ProgramaInstalado p in atual) novo[p.Chave] = p;
                vistos = novo;
                // Pending programs are saved with the current list. After a restart, the snapshot
                // still shows them as seen, so they go pending again with a new Desde.
                GravarFoto(atual.Concat(pendentes.Values.Select(x => x.Programa)).ToList());
            }
            return aviso;
        }

        private static void GravarFoto(List<ProgramaInstalado> l)
        {
            try
            {
                Directory.CreateDirectory(Pasta());
                StringBuilder b = new StringBuilder();
                foreach (ProgramaInstalado p in l)
                {
                    // Writes five tab-separated fields, with nulls as empty and Protegido as 1 or
                    // 0, in the order LerFoto reads them.
                    b.AppendLine(string.Join("\t", new[] { p.Chave ?? "", p.Nome ?? "", p.Versao ?? "", p.Editor ?? "", p.Protegido ? "1" : "0" }));
                }
                File.WriteAllText(ArquivoFoto(), b.ToString(), new UTF8Encoding(true));
            }
            catch { }
        }

        // null quando não há foto (primeira vez neste PC).
        private static List<ProgramaInstalado> LerFoto(out DateTime quando)
        {
            quando = DateTime.MinValue;
            try
            {
                if (!File.Exists(ArquivoFoto())) return null;
                // The file's last write time gives the snapshot age that Passo checks against
                // DiasDaFoto.
                quando = File.GetLastWriteTime(ArquivoFoto());
                List<ProgramaInstalado> l = new List<ProgramaInstalado>();
                foreach (string linha in File.ReadAllLines(ArquivoFoto(), Encoding.UTF8))
                {
                    string[] f = linha.Split('\t');
                    // Lines with fewer than five fields or an empty name are skipped.
                    if (f.Length < 5 || f[1].Length == 0) continue;
                    l.Add(new ProgramaInstalado { Chave = f[0], Nome = f[1], Versao = f[2], Editor = f[3], Protegido = f[4] == "1" });
                }
                return l;
            }
            catch { return null; }
        }

        public static string Titulo(ProgramaQueSaiu q)
        {
            return "Sobrou coisa do " + q.Programa.Nome;
        }

        public static string Texto(ProgramaQueSaiu q)
        {
            int n = q.Sobras.Count;
            string nomes = string.Join(", ", q.Sobras.Take(2).Select(s => s.Nome));
            // Shows the names of the first two folders, cut to 57 characters plus "..." when
            // longer than 60. Any further folders appear only as a count.
            if (nomes.Length > 60) nomes = nomes.Substring(0, 57) + "...";
            return "Ficou" + (n == 1 ? " 1 pasta" : "ram " + n + " pastas") + " no PC (" + Maquina.Bytes(q.Bytes) + "): " + nomes + (n > 2 ? " e mais " + (n - 2) : "") + ". Limpar manda para a quarentena de " + Quarentena.Dias + " dias, com Desfazer.";
        }

        public static ResultadoLimpeza Limpar(ProgramaQueSaiu q, Contexto c)
        {
            ResultadoLimpeza r = new ResultadoLimpeza();
            ProgramaInstalado[] prog = new[] { q.Programa };
            foreach (Sobra s in q.Sobras)
            {
                // Leftovers not tied to this program's name are reported as failures and not
                // moved.
                if (s.Programa == null || s.Programa != q.Programa.Nome)
                {
                    r.Falhas.Add(s.Nome + ": não é ligada a esse programa");
                    continue;
                }
                ResultadoQ m = Quarentena.Mover(s, c, prog);
                if (m.Ok)
                {
                    r.Movidas++;
                    r.Bytes += s.Bytes;
                    r.Ids.Add(m.Id);
                    continue;
                }
                r.Falhas.Add(s.Nome + ": " + m.Mensagem);
            }
            return r;
        }

        public static int Desfazer(IEnumerable<string> ids, Contexto c)
        {
            int n = 0;
            foreach (string id in ids)
            {
                ResultadoQ r = Quarentena.Restaurar(id, c);
                if (r.Ok)
                {
                    n++;
                }
            }
            // Returns only how many were restored; failed ids are not reported.
            return n;
        }

        public static void Vigiar(Func<bool> pago, Action<ProgramaQueSaiu> achou)
        {
            // The first tick comes 45 s after the call, then one every 30 s. Exceptions from Passo
            // or achou are swallowed.
            relogio = new Timer(delegate (object _)
            {
                if (Interlocked.Exchange(ref rodando, 1) == 1) return;
                try
                {
                    bool avisar = false;
                    // Notices need the switch on and pago() true. An exception in either counts as
                    // off, which clears the pending programs in Passo.
                    try { avisar = Ligado() && pago(); } catch { }
                    foreach (ProgramaQueSaiu q in Passo(Desinstalador.Listar, DateTime.Now, EsperaPadraoSegundos, avisar))
                    {
                        achou(q);
                    }
                }
                catch { }
                finally
                {
                    // Released in finally so that a failing tick does not block the ticks after
                    // it.
                    Interlocked.Exchange(ref rodando, 0);
                }
            }, null, TimeSpan.FromSeconds(45), TimeSpan.FromSeconds(30));
        }
    }
}
