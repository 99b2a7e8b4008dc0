/*
 * Tests the browser cache cleanup and writes an ok/FALHA report, returning the number of failures.
 * The first stage only reads the real item and the real cache folders. The next stages build a
 * fake LocalApplicationData under TEMP with Chrome, Edge, Firefox and Brave profiles, empty its
 * cache folders, and check that profile files survive. The last stage runs the real folder in
 * simulation only. Ferramentas.NavegadorAberto is a shared static delegate that is swapped
 * mid-test, so it is saved first and restored in finally together with deleting the fake tree.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace CydaZo {
public static partial class LimpezaRapida {
    // O cache dos navegadores (Ferramentas.LimparCacheNavegadores): so pastas de cache, nunca o
    // perfil (senhas, cookies, favoritos, login das contas). O item fica na
    // aba Limpeza marcado, sai da limpeza rapida (Alt+L) e so limpa os que estao FECHADOS,
    // porque o navegador aberto trava varios dos arquivos dele.
    public static int TestarNavegadores(string relatorio) {
        var sb = new StringBuilder();
        int falhas = 0;
        // Every failed check adds one to falhas, and an exception caught below adds one more, so
        // the returned count is never zero after a crash.
        Action<bool, string> ok = (passou, t) => { sb.AppendLine((passou ? "ok     " : "FALHA  ") + t); if (!passou) falhas++; };
        string pasta = Path.Combine(Path.GetTempPath(), "mago-navegadores-" + Guid.NewGuid().ToString("N"));
        FileStream aberto = null;              // arquivo "em uso", preso como se o Brave estivesse aberto
        // The delegate is static, so the fake "Edge open" must be undone both on the normal path
        // and in finally, or later callers would see Edge as always open.
        var emUsoOriginal = Ferramentas.NavegadorAberto;
        try {
            // 1) leve: o item existe e as pastas sao so cache (compara o nome, nunca apaga)
            sb.AppendLine("--- LEVE: o item e as pastas deste PC");
            var item = Ferramentas.ItensDeLimpeza().FirstOrDefault(i => i.Nome == "Cache dos navegadores");
            ok(item != null && item.Marcado && !item.SoManual, "o item existe, vem marcado na aba Limpeza");
            ok(!Itens().Any(i => i.Nome == "Cache dos navegadores"), "fica fora da limpeza rápida (Alt+L)");
            var pastasReais = Ferramentas.PastasCacheNavegadores(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
            foreach (var p in pastasReais.Take(12)) sb.AppendLine("       " + p);
            // Each real path must end in a known cache folder name, taken either from the Chromium
            // list or from the fixed names here. A path ending in a profile name such as "Default"
            // fails the check.
            ok(pastasReais.All(p => Ferramentas.CachesDoPerfilChromium.Contains(Path.GetFileName(p))
                                 || new[] { "GrShaderCache", "ShaderCache", "GraphiteDawnCache", "cache2", "startupCache" }.Contains(Path.GetFileName(p))),
               "só pastas de cache (" + pastasReais.Count + " neste PC), nunca a pasta do perfil");
            ok(item == null || item.Medir() >= 0, "mede sem erro: " + (item == null ? "?" : Maquina.Bytes(item.Medir())));

            // 2) medio: um PC de mentira com Chrome, Edge e um perfil do Firefox
            sb.AppendLine("--- MEDIO: PC de mentira com Chrome, Edge e Firefox");
            // Creates the folder if needed and writes one 64 KiB zero-filled file, returning its
            // full path so the test can later check whether it still exists.
            Func<string, string, string> cria = (dir, arq) => {
                Directory.CreateDirectory(dir);
                string c = Path.Combine(dir, arq);
                File.WriteAllBytes(c, new byte[65536]);
                return c;
            };
            var preservados = new List<string>();     // favoritos, senhas, cookies, historico, site
            var cache = new List<string>();
            // Each Chromium browser gets three cache folders and six files that must survive: four
            // profile files, Local Storage, and a loose file beside the profile.
            foreach (var chromium in new[] { "Google\\Chrome\\User Data", "Microsoft\\Edge\\User Data" }) {
                string perfil = Path.Combine(pasta, chromium, "Default");
                preservados.Add(cria(perfil, "Bookmarks"));                        // favoritos
                preservados.Add(cria(perfil, "Login Data"));                       // senhas
                preservados.Add(cria(perfil, "Cookies"));                          // cookies
                preservados.Add(cria(perfil, "History"));                          // historico
                cache.Add(cria(Path.Combine(perfil, "Cache\\Cache_Data"), "data_1"));
                cache.Add(cria(Path.Combine(perfil, "Code Cache"), "js"));
                cache.Add(cria(Path.Combine(perfil, "GPUCache"), "data_0"));
                preservados.Add(cria(Path.Combine(perfil, "Local Storage\\leveldb"), "000003.log"));  // cache do site
                preservados.Add(cria(Path.Combine(pasta, chromium, "Outra Pasta"), "nao-e-perfil.txt"));  // solto na pasta nao e perfil
            }
            string ffPerfil = Path.Combine(pasta, "Mozilla\\Firefox\\Profiles\\abc.default-release");
            cache.Add(cria(Path.Combine(ffPerfil, "cache2"), "entries"));
            preservados.Add(cria(ffPerfil, "places.sqlite"));                      // favoritos e historico
            var pastas = Ferramentas.PastasCacheNavegadores(pasta);
            // Three cache folders per Chromium browser times two, plus the Firefox cache2 folder,
            // gives 7.
            ok(pastas.Count == 7, "achou as 7 pastas de cache (" + pastas.Count + ")");
            var c0 = new Contexto { SemHistorico = true, Saida = _ => { } };
            long tirado = pastas.Sum(p => Ferramentas.Esvaziar(p, c0));
            ok(cache.All(f => !File.Exists(f)), "o cache saiu (" + Maquina.Bytes(tirado) + ")");
            ok(preservados.All(File.Exists), "favoritos, senhas, cookies, histórico, armazenamento dos sites e o perfil do Firefox ficaram");
            // Edge aberto de mentira: a consulta de navegador aberto e trocada so neste pedaco
            sb.AppendLine("--- MEDIO: Edge aberto fica de fora, Chrome fechado é limpo");
            // The GPUCache files are recreated because the step above emptied them. sEdge sits in
            // User Data\ShaderCache, outside the profile, so the Edge exclusion must cover
            // browser-level folders too.
            string gChrome = cria(Path.Combine(pasta, "Google\\Chrome\\User Data\\Default\\GPUCache"), "data_0");
            string gEdge = cria(Path.Combine(pasta, "Microsoft\\Edge\\User Data\\Default\\GPUCache"), "data_0");
            string sEdge = cria(Path.Combine(pasta, "Microsoft\\Edge\\User Data\\ShaderCache"), "f_000001");
            // The delegate receives a process name, and only "msedge" reports open here, so Chrome
            // is treated as closed.
            Ferramentas.NavegadorAberto = proc => proc == "msedge";
            var logEdge = new List<string>();
            Ferramentas.LimparCacheNavegadores(pasta, new Contexto { SemHistorico = true, Saida = logEdge.Add });
            ok(!File.Exists(gChrome), "Chrome fechado: o cache saiu");
            ok(File.Exists(gEdge) && File.Exists(sEdge), "Edge aberto: nada dele foi apagado");
            // Besides the warning line, no log line may contain an Edge path, which shows its
            // folders were not even visited.
            ok(logEdge.Any(l => l.Contains("Edge está aberto")) && !logEdge.Any(l => l.Contains("Microsoft\\Edge")), "o terminal avisa que o Edge ficou de fora e não passa nas pastas dele");
            Ferramentas.NavegadorAberto = emUsoOriginal;
            // 3) pesado: Brave com 20 perfis e um arquivo preso pelo navegador aberto
            sb.AppendLine("--- PESADO: 20 perfis e um arquivo preso pelo navegador aberto");
            // The folder list now also includes the Chrome, Edge and Firefox folders from before.
            // Because Esvaziar is called directly without the open-browser check, the Edge files
            // kept in the previous step are removed here too. That is why exactly one file, the
            // locked one, may remain.
            for (int i = 1; i <= 20; i++) cria(Path.Combine(pasta, "BraveSoftware\\Brave-Browser\\User Data\\Profile " + i, "Cache"), "x");
            string preso = cria(Path.Combine(pasta, "BraveSoftware\\Brave-Browser\\User Data\\Profile 1", "GPUCache"), "aberto");
            // FileShare.None keeps the file from being deleted while this stream is open. The
            // stream is disposed in finally.
            aberto = new FileStream(preso, FileMode.Open, FileAccess.Read, FileShare.None);   // trava o arquivo, como o navegador aberto
            var msg = new List<string>();
            var todas = Ferramentas.PastasCacheNavegadores(pasta);
            // The Sum only drives Esvaziar over every folder; its total is discarded.
            todas.Sum(p => Ferramentas.Esvaziar(p, new Contexto { SemHistorico = true, Saida = msg.Add }));
            int restantes = todas.Sum(p => Directory.GetFiles(p, "*", SearchOption.AllDirectories).Length);
            ok(todas.Count >= 21 && restantes == 1 && File.Exists(preso), "20 perfis limpos; só o arquivo em uso ficou (" + restantes + " sobrou)");
            ok(msg.Any(l => l.Contains("em uso ficaram")), "o terminal avisa o que ficou por estar em uso");
            // 4) pesado: este PC por inteiro so em simulacao (nunca esvazia o Chrome de verdade)
            sb.AppendLine("--- PESADO: este PC de verdade, só simulando (nada é apagado)");
            string real = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var simulado = new List<string>();
            // Simulacao is what keeps the real caches intact, and it is the only run against
            // LocalApplicationData.
            Ferramentas.LimparCacheNavegadores(real, new Contexto { Simulacao = true, SemHistorico = true, Saida = simulado.Add });
            foreach (var l in simulado.Take(8)) sb.AppendLine("       " + l);
            foreach (var nav in Ferramentas.CachesNavegadores(real)) {
                bool estaAberto = Ferramentas.NavegadorAberto(nav.Processo);
                bool falou = simulado.Any(l => nav.Pastas.Any(p => l.Contains(p)));
                // An open browser passes only if none of its folders is mentioned and the log says
                // "<Nome> está aberto". A closed one passes if at least one of its folders shows
                // up. The open state is read again at check time, not at simulation time.
                ok(estaAberto ? !falou && simulado.Any(l => l.Contains(nav.Nome + " está aberto")) : falou,
                   nav.Nome + (estaAberto ? " aberto agora: ficou de fora" : " fechado: entra na limpeza"));
            }
            long medido = item == null ? -1 : item.Medir();
            ok(medido >= 0, "o item mede só os fechados: " + Maquina.Bytes(Math.Max(0, medido)));
        } catch (Exception e) { falhas++; sb.AppendLine("ERRO: " + e); }
        finally {
            Ferramentas.NavegadorAberto = emUsoOriginal;
            // The lock is released before the delete, otherwise the locked file would keep
            // Directory.Delete from removing the fake tree.
            if (aberto != null) aberto.Dispose();
            // Cleanup errors are ignored so they cannot replace the report.
            try { Directory.Delete(pasta, true); } catch { }
        }
        sb.AppendLine("falhas: " + falhas);
        File.WriteAllText(relatorio, sb.ToString(), Encoding.UTF8);
        return falhas;
    }
}
}
