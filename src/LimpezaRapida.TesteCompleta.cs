using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace CydaZo {
public static partial class LimpezaRapida {
    // A limpeza completa do Windows (cleanmgr com o perfil de categorias do Mago): item fora
    // da limpeza rapida (cleanmgr sobe uma janela do Windows, tela preta de 1-5 s em jogo),
    // manual e desmarcado. Simulacao so lista e conta; marcar e desmarcar mexe em
    // HKLM\...\VolumeCaches, por isso conferimos o registro depois de cada passo, e o
    // cleanmgr de verdade so entra com "real".
    public static int TestarCompleta(string relatorio, bool real, bool travar = false) {
        var sb = new StringBuilder();
        int falhas = 0;
        Action<bool, string> ok = (passou, t) => { sb.AppendLine((passou ? "ok     " : "FALHA  ") + t); if (!passou) falhas++; };
        try {
            // 1) leve: existe, manual e desmarcado; fora dos caminhos que rodam sozinhos
            sb.AppendLine("--- LEVE: o item e as categorias");
            var item = Ferramentas.ItensDeLimpeza().FirstOrDefault(i => i.Nome == "Limpeza completa do Windows");
            ok(item != null, "o item existe na lista da limpeza (tela e celular leem a mesma lista)");
            ok(item != null && item.SoManual && !item.Marcado, "vem desmarcado e so na mao");
            ok(!Itens().Any(i => i.Nome == "Limpeza completa do Windows"), "fica fora da limpeza rapida e do Otimizar agora");
            var cats = Ferramentas.CategoriasDaLimpezaCompleta();
            sb.AppendLine("       " + cats.Count + " categorias: " + String.Join(", ", cats));
            ok(cats.Contains("Previous Installations") && cats.Contains("Update Cleanup") && cats.Contains("Temporary Files"),
               "entram: instalacoes anteriores, limpeza de atualizacoes e temporarios");
            ok(!cats.Any(n => Ferramentas.ForaDaLimpezaCompleta.Contains(n, StringComparer.OrdinalIgnoreCase)),
               "ficam de fora: Downloads, lixeira, versoes de arquivo, ESD e minidumps");
            var medir = Stopwatch.StartNew();
            long agora = item == null ? -1 : item.Medir();
            // A 50 s ceiling: measuring must not hang the list screen that calls it.
            ok(medir.Elapsed.TotalSeconds < 50, "medir nao prende a lista (" + Maquina.Bytes(Math.Max(0, agora)) + " em " + medir.Elapsed.TotalSeconds.ToString("0.0") + " s)");
            // 2) medio: simulacao lista e nao grava nada; marcar e desmarcar so rodam como admin
            sb.AppendLine("--- MEDIO: simulacao nao mexe em nada; marcar e tirar o perfil deixa o registro como estava");
            // Nothing from the profile may be left in the registry before starting, or the next
            // checks would be confused by an earlier run.
            ok(Ferramentas.PerfilCleanmgrLimpo(), "antes: nenhuma categoria com o perfil do Mago");
            var linhas = new List<string>();
            item.Limpar(new Contexto { Simulacao = true, SemHistorico = true, Saida = linhas.Add });
            // The simulation writes exactly one "limparia:" line per category, and the registry
            // must stay without the profile.
            ok(linhas.Count(l => l.Contains("limparia:")) == cats.Count && Ferramentas.PerfilCleanmgrLimpo(),
               "simulacao lista as " + cats.Count + " categorias e nao grava no registro");
            // Writing under HKLM needs admin, so the mark/unmark round trip is only checked when
            // elevated.
            if (!Sistema.EhAdmin()) sb.AppendLine("       sem administrador: marcar no registro fica para o teste como admin");
            else {
                int marcou = Ferramentas.MarcarPerfilCleanmgr(true);
                ok(marcou == cats.Count, "marcou " + marcou + " de " + cats.Count + " categorias");
                // Downloads e lixeira nunca podem receber o perfil
                ok(Reg.Ler("HKLM\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Explorer\\VolumeCaches\\DownloadsFolder", "StateFlags0777") == null
                   && Reg.Ler("HKLM\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Explorer\\VolumeCaches\\Recycle Bin", "StateFlags0777") == null,
                   "Downloads e lixeira nunca recebem o perfil");
                // The profile is removed right after marking, so the registry is never left with
                // it.
                Ferramentas.MarcarPerfilCleanmgr(false);
                ok(Ferramentas.PerfilCleanmgrLimpo(), "depois de tirar, o registro voltou como estava");
            }
            // 3) pesado: o cleanmgr de verdade, com o limite de paciencia
            sb.AppendLine("--- PESADO: cleanmgr de verdade" + (real ? "" : " (pulado: rode com \"real\", como admin)"));
            if (real) {
                if (travar) {
                    // reproduz o cleanmgr que prende a limpeza: a categoria de relatorios de erro
                    // do Windows trava no calculo; com a paciencia minima o Mago destrava ele
                    // sozinho e avisa.
                    Ferramentas.CategoriaExtraDoTeste = "Windows Error Reporting Files";
                    // One minute of patience makes the stuck-calculation path run quickly instead
                    // of waiting out the normal limit.
                    Ferramentas.CalculoTravado = TimeSpan.FromMinutes(1);
                    sb.AppendLine("       modo travar: com relatórios de erro e 1 minuto de paciência");
                }
                // These counters are static and add up across runs, so they are zeroed before the
                // real run is measured.
                Ferramentas.DestravadasCleanmgr = 0;
                Ferramentas.CalculosPulados = 0;
                long livreAntes = new DriveInfo(Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows))).AvailableFreeSpace;
                var cronometro = Stopwatch.StartNew();
                int amostras = 0, comJanela = 0;
                bool acabou = false;
                var olheiro = new Thread(() => {
                    while (!Volatile.Read(ref acabou)) {
                        amostras++;
                        // The watcher polls every 50 ms. Each sample that finds a cleanmgr window
                        // counts; 4 samples is about 200 ms, which counts as a blink.
                        if (Ferramentas.EsconderJanelasCleanmgr(false) > 0) comJanela++;
                        Thread.Sleep(50);
                    }
                });
                olheiro.Start();
                long liberado;
                try {
                    liberado = item.Limpar(new Contexto {
                        SemHistorico = true,
                        Saida = l => { sb.AppendLine("       " + l); }
                    });
                } finally { Volatile.Write(ref acabou, true); olheiro.Join(); }
                // a janela do Windows nao pode ficar na tela ate o fim (tela preta em jogo):
                // o olheiro pode ve-la no maximo por um piscar
                ok(comJanela <= 4, "janela do Windows nao fica na tela: vista em " + comJanela + " de " + amostras + " olhadas (no maximo um piscar)");
                ok(liberado >= 0, "terminou em " + cronometro.Elapsed.TotalMinutes.ToString("0.0") + " min e liberou " + Maquina.Bytes(liberado) + " (livre antes " + Maquina.Bytes(livreAntes) + ")");
                ok(Ferramentas.PerfilCleanmgrLimpo(), "depois do cleanmgr o perfil do Mago saiu do registro");
                ok(cronometro.Elapsed < Ferramentas.LimiteCleanmgr, "não precisou do limite de " + Ferramentas.LimiteCleanmgr.TotalMinutes + " minutos");
                if (travar) ok(Ferramentas.CalculosPulados >= 1, "o Mago destravou o cálculo sozinho e a janela travada sumiu (" + Ferramentas.DestravadasCleanmgr + " aviso(s), " + Ferramentas.CalculosPulados + " pulado(s))");
                else sb.AppendLine("       destravadas: " + Ferramentas.DestravadasCleanmgr);
                // A leftover cleanmgr process would keep running in the background after the test.
                ok(Process.GetProcessesByName("cleanmgr").Length == 0, "nenhum cleanmgr ficou aberto");
            }
        } catch (Exception e) { falhas++; sb.AppendLine("ERRO: " + e); }
        finally {
            // The extra category is cleared even on failure, so the real cleanup never picks it
            // up.
            Ferramentas.CategoriaExtraDoTeste = null;
            // Removing the profile again after any failure keeps the registry from being left
            // marked.
            if (Sistema.EhAdmin()) Ferramentas.MarcarPerfilCleanmgr(false);
        }
        sb.AppendLine("falhas: " + falhas);
        File.WriteAllText(relatorio, sb.ToString(), Encoding.UTF8);
        return falhas;
    }
}
}
