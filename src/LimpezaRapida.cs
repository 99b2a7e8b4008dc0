using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace CydaZo {
public static partial class LimpezaRapida {
    public class Resultado { public long Disco, Memoria; public bool Admin; }
    /// <summary>
    /// Guard flag: 0 means idle and 1 means a cleanup is in progress. Only the compare-and-swap in
    /// Rodar sets it to 1, and the finally there always puts it back to 0.
    /// </summary>
    static int rodando;                                 // um pedido por vez, ou some dado

    // Entra na limpeza rapida: marcado na aba Limpeza, sem as opcoes de um clique so
    // (Downloads), sem o que tira da vista (minidumps) e sem o cache de shaders de
    // jeito nenhum: apaga e a tela preta de 2-5 s volta na proxima tela cheia.
    public static bool Entra(ItemLimpeza i) {
        // Besides the checkbox and the manual-only items, shaders and browser caches are excluded
        // by name. Renaming either item in ItensDeLimpeza would silently let it back into the
        // quick cleanup.
        return i.Marcado && !i.SoManual
            && !i.Nome.StartsWith("Cache de shaders")
            && i.Nome != "Cache dos navegadores";
    }

    public static List<ItemLimpeza> Itens() {
        return Ferramentas.ItensDeLimpeza().Where(Entra).ToList();
    }

    public static Resultado Rodar(Contexto c) { return Rodar(c, Itens()); }
    // itens passados de fora: quem chama pode trocar a lista ou limpar so um pedaco
    public static Resultado Rodar(Contexto c, List<ItemLimpeza> itens) {
        // A second call made while one is running gets null rather than waiting. Callers must
        // handle null, and Recado turns it into the "already running" message.
        if (Interlocked.CompareExchange(ref rodando, 1, 0) != 0) return null;  // outro pedido ainda roda
        try {
            var r = new Resultado { Admin = Sistema.EhAdmin() };
            c.Log("LIMPEZA RÁPIDA" + (c.Simulacao ? " (simulação)" : ""));
            foreach (var i in itens) {
                c.Log("> " + i.Nome);
                // A negative return is clamped to zero, so one item can never lower the total. A
                // throwing item is logged and skipped, and the remaining items still run.
                try { r.Disco += Math.Max(0, i.Limpar(c)); }
                catch (Exception ex) { c.Log("  ERRO: " + ex.Message); }
            }
            c.Log("> Cache da memória");
            // The memory standby cache runs after the disk items, outside the item list. Passing a
            // custom list never skips it.
            try { r.Memoria = Ferramentas.LimparCacheDaMemoria(c); }
            catch (Exception ex) { c.Log("  ERRO: " + ex.Message); }
            c.Log((c.Simulacao ? "Liberaria " : "Liberado: ") + Maquina.Bytes(r.Disco) + " no disco e " + Maquina.Bytes(r.Memoria) + " de cache da memória");
            return r;
        } finally { Interlocked.Exchange(ref rodando, 0); }
    }

    // notazinha do balao do icone (tela cheia nao pega aviso do Windows)
    public static string Recado(Resultado r) {
        // Null here always means the run was refused by the guard, never that nothing was freed.
        if (r == null) return "A limpeza rápida já está rodando.";
        string t = "Limpeza rápida feita: " + Maquina.Bytes(r.Disco) + " de arquivos e " + Maquina.Bytes(r.Memoria) + " de cache da memória.";
        // Without admin the Windows folders are not cleaned. The text says so, so a small total is
        // not mistaken for a failure.
        return r.Admin ? t : t + " Sem administrador, as pastas do Windows ficaram para trás.";
    }

    // relatorio da limpeza rapida: o que entra, o que fica de fora, limpeza de verdade
    // so numa pasta de teste no TEMP e o resto em simulacao (devolve falhas, como os
    // outros relatorios)
    public static int Testar(string relatorio) {
        var sb = new StringBuilder();
        int falhas = 0;
        Action<bool, string> ok = (passou, t) => { sb.AppendLine((passou ? "ok     " : "FALHA  ") + t); if (!passou) falhas++; };
        string pasta = Path.Combine(Path.GetTempPath(), "mago-limpeza-rapida-" + Guid.NewGuid().ToString("N"));
        // The real TMP is saved before anything changes, and the finally block restores it even if
        // a step throws.
        string tmpOriginal = Environment.GetEnvironmentVariable("TMP");
        try {
            // 1) leve: o que entrou e o que ficou de fora
            sb.AppendLine("--- LEVE: o que entra e o que fica de fora");
            var nomes = Itens().Select(i => i.Nome).ToList();
            ok(nomes.Contains("Temporários do usuário") && nomes.Contains("Temporários do Windows") && nomes.Contains("Cache de DNS") && nomes.Contains("Cache do Windows Update"),
                "entram: temporarios, Windows Update e DNS (" + nomes.Count + " itens)");
            ok(!nomes.Contains("Lixeira") && !nomes.Contains("Minidumps de tela azul") && !nomes.Any(n => n.StartsWith("Cache de shaders")) && !nomes.Contains("Limpeza completa do Windows"),
                "ficam de fora: lixeira, minidumps, cache de shaders e limpeza completa do Windows");
            // The count is tied to the current item list. Adding or moving an item out of the
            // quick cleanup requires updating the 5.
            ok(Ferramentas.ItensDeLimpeza().Count - nomes.Count == 5,
                "sao exatamente 5 fora da limpeza rapida (com o cache dos navegadores)");
            long cache = Ferramentas.MemoriaEmEspera();
            sb.AppendLine("       cache da memoria agora: " + (cache >= 0 ? Maquina.Bytes(cache) : "nao deu para ler"));
            // -1 is the only accepted "could not read" value. Any other reading must be smaller
            // than total physical RAM.
            ok(cache == -1 || (cache >= 0 && cache < (long)Maquina.Memoria().ullTotalPhys), "leitura do cache da memoria faz sentido");
            // 2) medio: Temporarios do usuario para a pasta de teste (aparece como se fosse o
            // proprio, pelo TEMP), limpa de verdade so lá e simula o resto sem gravar e sem apagar
            sb.AppendLine("--- MEDIO: limpa de verdade so uma pasta de teste; o resto em simulacao");
            Directory.CreateDirectory(Path.Combine(pasta, "sub"));
            for (int i = 0; i < 20; i++)
                File.WriteAllBytes(Path.Combine(pasta, (i % 2 == 0 ? "" : "sub\\") + "lixo" + i + ".tmp"), new byte[51200]);
            Environment.SetEnvironmentVariable("TMP", pasta);
            // trava: o "Temporários do usuário" tem que estar MESMO na pasta de teste; se o
            // temporario nao pegasse a mudanca, a limpeza apagaria os arquivos de verdade da
            // pasta temporaria do usuario.
            string tempAtual = Path.GetTempPath().TrimEnd('\\');
            // This check has to run before Rodar. If GetTempPath did not follow the new TMP, the
            // real user temp folder would be emptied, so the test stops here instead.
            if (!tempAtual.Equals(pasta.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
                throw new Exception("o temporario nao virou a pasta de teste (" + Path.GetTempPath() + "): parei sem limpar nada");
            var itensTeste = Ferramentas.ItensDeLimpeza().Where(i => i.Nome == "Temporários do usuário").ToList();
            ok(itensTeste.Count == 1, "o item de temporarios aponta para a pasta de teste");
            var c = new Contexto { SemHistorico = true, Saida = _ => { } };   // relatorio mudo
            // The context is not a simulation, so this is a real delete, limited to the single
            // temp item pointing at the test folder.
            var res = Rodar(c, itensTeste.Where(Entra).ToList());
            int sobrou = Directory.GetFiles(pasta, "*", SearchOption.AllDirectories).Length;
            // The folder itself must survive; only its contents go.
            ok(res != null && sobrou == 0 && Directory.Exists(pasta), "20 arquivos de teste apagados, a pasta continua (" + sobrou + " sobraram, " + (res == null ? "?" : Maquina.Bytes(res.Disco)) + ")");
            ok(res != null && res.Disco >= 1024000, "o total liberado confere com o que foi criado");
            // TMP is restored here, before the full simulation, so that simulation reports the
            // real temp folder and not the test one.
            Environment.SetEnvironmentVariable("TMP", tmpOriginal);
            // 3) medio: simulacao de tudo: passa por todos, nao mexe no disco (so diz o que faria)
            var log = new List<string>(); var sim = new Contexto { Simulacao = true, SemHistorico = true, Saida = log.Add };
            var r2 = Rodar(sim);
            ok(r2 != null && log.Any(l => l.Contains("Cache da memória")) && !log.Any(l => l.Contains("Lixeira") || l.Contains("shaders")), "simulacao de tudo: passa pela memoria e nao encosta na lixeira nem nos shaders");
            ok(Recado(r2).StartsWith("Limpeza rápida feita:"), "recado do balao: " + Recado(r2));
            // 4) pesado: o atalho pode ser apertado de novo antes de uma limpeza acabar
            sb.AppendLine("--- PESADO: 10 pedidos ao mesmo tempo (Alt+L apertado varias vezes)");
            int feitas = 0, recusadas = 0;
            Thread Dispara(int a) {
                return new Thread(() => {
                    // The 1 ms sleep on every log line keeps each run alive long enough for the
                    // other threads to collide with it. Without it, runs could finish one after
                    // another and none would be refused.
                    var rr = Rodar(new Contexto { Simulacao = true, SemHistorico = true, Saida = _ => Thread.Sleep(1) });
                    if (rr == null) Interlocked.Increment(ref recusadas); else Interlocked.Increment(ref feitas);
                });
            }
            var ts = Enumerable.Range(0, 10).Select(Dispara).ToList();
            ts.ForEach(t => t.Start()); ts.ForEach(t => t.Join());
            // At least one run must be refused, which proves the guard works. The total must be
            // 10, so no thread was lost.
            ok(feitas >= 1 && feitas + recusadas == 10 && recusadas >= 1, "uma limpeza por vez: " + feitas + " feitas, " + recusadas + " recusadas");
            ok(Recado(null) == "A limpeza rápida já está rodando.", "quem chega junto recebe o recado certo");
            // This proves the flag was released after the concurrent burst.
            ok(Rodar(new Contexto { Simulacao = true, SemHistorico = true, Saida = _ => { } }) != null, "depois das 10, uma nova limpeza volta a funcionar");
        } catch (Exception e) { falhas++; sb.AppendLine("ERRO: " + e); }
        finally {
            Environment.SetEnvironmentVariable("TMP", tmpOriginal);
            // Cleanup failures are ignored so that the report is still written.
            try { Directory.Delete(pasta, true); } catch { }
        }
        sb.AppendLine("falhas: " + falhas);
        File.WriteAllText(relatorio, sb.ToString(), Encoding.UTF8);
        return falhas;
    }
}
}
