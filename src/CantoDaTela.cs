using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;

namespace CydaZo
{
    // Duas janelas que aparecem no mesmo lugar (o aviso "MEDINDO O ANTES"
    // e a faixa "Modo Jogo ligado") precisam saber uma da outra para
    // nunca se cobrirem.
    //
    // Aqui as duas pedem o lugar num so lugar, em ordem de chegada:
    // quem chegou primeiro fica colado no canto de cima, e quem chega
    // depois fica logo abaixo dele. Sair empurra o de baixo para o lugar.
    // Os tamanhos vem do tamanho real da janela (ActualWidth/ActualHeight)
    // e, enquanto uma janela nao foi medida, do tamanho declarado no
    // proprio XAML (Width e Height); sem tamanho conhecido ela e pulada.
    //
    // Tambem ha canto reservado: um HUD que fique naquele canto empurra as
    // duas janelas para baixo, para a pilha nunca cobrir um aviso.
    //
    // Existe tambem --testar-canto-tela, que abre as duas janelas de
    // verdade e mede onde cada uma ficou.
    public static class CantoDaTela
    {
        public const double Margem = 24;
        public const double Espaco = 8;

        static readonly List<Item> itens = new List<Item>();

        class Item
        {
            public Window Janela;
            public double Recuo;
        }

        [DllImport("user32.dll")]
        static extern bool SetWindowPos(IntPtr h, IntPtr depois, int x, int y,
            int cx, int cy, uint f);

        // So fica por cima sem pedir para aparecer nem roubar o foco.
        public static void ManterPorCima(Window janela)
        {
            // Topmost is reasserted every 300 ms because another window can take the top spot. The
            // timer stops when the window closes, so it does not keep a closed window alive.
            var t = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
            t.Tick += (s, e) =>
            {
                if (!janela.IsVisible)
                {
                    return;
                }
                var h = new WindowInteropHelper(janela).Handle;
                if (h != IntPtr.Zero)
                {
                    // The -1 handle is HWND_TOPMOST. The flags NOSIZE, NOMOVE and NOACTIVATE keep
                    // the position, the size and the focus unchanged.
                    SetWindowPos(h, new IntPtr(-1), 0, 0, 0, 0, 0x0001 | 0x0002 | 0x0010);
                }
            };
            janela.Closed += (s, e) => t.Stop();
            t.Start();
        }

        public static void Entrar(Window janela, double recuo)
        {
            // Registering the same window twice keeps its first arrival position, and Recuo stays
            // as it was first given.
            if (!itens.Any(i => i.Janela == janela))
            {
                itens.Add(new Item { Janela = janela, Recuo = recuo });
            }
            Arrumar();
        }

        public static void Sair(Window janela)
        {
            // Removing a window that is not in the list is harmless, and the layout is still
            // redone.
            itens.RemoveAll(i => i.Janela == janela);
            Arrumar();
        }

        // Um HUD que esteja neste canto empurra as janelas para baixo;
        // quando ele some, o que estava embaixo volta para o lugar.
        public static Func<Rect?> AreaDoHud;

        public static void Arrumar()
        {
            var area = SystemParameters.WorkArea;
            double y = area.Top + Margem;

            Rect? hud = null;
            // A failing HUD callback must not stop the layout, so any exception leaves the stack
            // at the plain top margin.
            try { if (AreaDoHud != null) { hud = AreaDoHud(); } } catch { }
            if (hud != null && hud.Value.Height > 0)
            {
                // The stack starts Espaco below the HUD only when the HUD reaches lower than the
                // normal top margin. A HUD with zero height is ignored.
                y = Math.Max(y, hud.Value.Bottom + Espaco);
            }

            // The loop runs on a copy, so a callback raised by setting Left or Top can call Entrar
            // or Sair without breaking the enumeration.
            foreach (var item in itens.ToList())
            {
                var w = item.Janela;
                // A hidden window keeps its place in the order but takes no room, so the windows
                // below it move up.
                if (!w.IsVisible)
                {
                    continue;
                }
                // A window that has not been measured yet has an ActualWidth of 0. The declared
                // Width is used instead, and it is NaN when the XAML sets no size.
                double largura = w.ActualWidth > 0 ? w.ActualWidth : w.Width;
                double altura = w.ActualHeight > 0 ? w.ActualHeight : w.Height;
                if (double.IsNaN(largura) || double.IsNaN(altura))
                {
                    continue;
                }
                // Recuo is a transparent border on every side of the window: the window is pushed
                // Recuo further out to the right, so the visible box lines up with Margem. For
                // example, with a WorkArea right of 1920, a width of 400 and a Recuo of 20, Left
                // is 1920-400+20-24 = 1516, and the visible box spans 1536 to 1896.
                w.Left = Math.Round(area.Right - largura + item.Recuo - Margem);
                w.Top = Math.Round(y - item.Recuo);
                // The next slot starts below the visible box only, since the transparent border is
                // not counted. For example, with a height of 140 and a Recuo of 20, y advances by
                // 140-40+8 = 108.
                y += altura - 2 * item.Recuo + Espaco;
            }
        }

        // --testar-canto-tela: Alt+B medindo e Modo Jogo ao mesmo tempo, o
        // canto de cima ocupado por um HUD, e o aviso entrando e saindo.
        public static int Testar(string relatorio)
        {
            var sb = new StringBuilder();
            int falhas = 0;

            Action<bool, string> ok = (passou, t) =>
            {
                sb.AppendLine((passou ? "ok     " : "FALHA  ") + t);
                if (!passou)
                {
                    falhas++;
                }
            };

            Func<bool> ninguemCobre = () =>
            {
                var visiveis = Ocupados();
                var tela = SystemParameters.WorkArea;
                for (int i = 0; i < visiveis.Count; i++)
                {
                    // A one-pixel tolerance absorbs the rounding applied to Left and Top.
                    if (visiveis[i].Right > tela.Right + 1 || visiveis[i].Top < tela.Top - 1)
                    {
                        return false;
                    }
                    for (int j = i + 1; j < visiveis.Count; j++)
                    {
                        var x = Rect.Intersect(visiveis[i], visiveis[j]);
                        // An overlap counts only when it is more than half a pixel in both
                        // directions, so boxes that merely touch pass.
                        if (!x.IsEmpty && x.Width > 0.5 && x.Height > 0.5)
                        {
                            return false;
                        }
                    }
                }
                return true;
            };

            var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
            // The scenario runs inside the dispatcher loop, because the windows need a running
            // Application to lay themselves out.
            app.Dispatcher.BeginInvoke(new Action(async () =>
            {
                try
                {
                    sb.AppendLine("--- LEVE: Alt+B medindo e o Modo Jogo ligando ao mesmo tempo");
                    var aviso = new AvisoNaTela();
                    aviso.Medindo("LIGANDO O MODO JOGO", "Energia no máximo, notificações em silêncio.", 0.47, "");
                    await System.Threading.Tasks.Task.Delay(300);

                    FaixaDeJogo.Mostrar("Modo Jogo ligado", "FiveM · bom jogo!");
                    // Da tempo para a faixa aparecer e ser medida antes de conferir.
                    await System.Threading.Tasks.Task.Delay(500);
                    var pilha = Ocupados();
                    ok(pilha.Count == 2 && ninguemCobre(),
                        "os dois na tela e nenhum cobre o outro (" +
                        string.Join(" | ", pilha.Select(x => $"{(int)x.Left},{(int)x.Top} {(int)x.Width}x{(int)x.Height}")) + ")");
                    ok(pilha.Count == 2 && pilha[1].Top >= pilha[0].Bottom,
                        "a faixa ficou embaixo do Alt+B, que chegou primeiro");
                    ok(pilha.Count == 2 && Math.Abs(pilha[0].Right - pilha[1].Right) < 1.5,
                        "os dois alinhados na mesma borda da direita");

                    sb.AppendLine("--- MEDIO: o Alt+B some e a faixa sobe; o HUD no canto empurra os dois para baixo");
                    aviso.Esconder();
                    await System.Threading.Tasks.Task.Delay(600);
                    pilha = Ocupados();
                    ok(pilha.Count == 1 && Math.Abs(pilha[0].Top -
                        (SystemParameters.WorkArea.Top + Margem)) < 1.5,
                        "Alt+B saiu: a faixa subiu para o lugar dele");

                    Rect hud = new Rect(SystemParameters.WorkArea.Right - 300,
                        SystemParameters.WorkArea.Top + 10, 290, 120);
                    AreaDoHud = () => hud;
                    aviso.Medindo("MEDINDO O ANTES", "VALORANT · 87 FPS agora", 0.30, "14 s restantes");
                    await System.Threading.Tasks.Task.Delay(500);
                    pilha = Ocupados();
                    ok(pilha.All(x => x.Top >= hud.Bottom) && ninguemCobre(),
                        "HUD no canto de cima: os dois ficam abaixo dele, sem se cobrir");
                    // The HUD is cleared so that it does not affect the later steps or other
                    // callers.
                    AreaDoHud = null;

                    sb.AppendLine("--- PESADO: 40 idas e vindas misturadas");
                    // The fixed seed makes the 40-step sequence repeat identically on every run.
                    var r = new Random(7);
                    bool sempre = true;
                    for (int i = 0; i < 40; i++)
                    {
                        int acao = r.Next(4);
                        if (acao == 0) aviso.Medindo("MEDINDO", "jogo " + i, r.NextDouble(), "");
                        else if (acao == 1) aviso.Esconder();
                        else if (acao == 2) FaixaDeJogo.Mostrar("Modo Jogo ligado", "jogo " + i);
                        else aviso.Resultado((60 + i).ToString(), "DEPOIS", "texto " + i,
                            TesteFpsFluxo.Verde, 0);
                        await System.Threading.Tasks.Task.Delay(r.Next(20, 400));
                        if (!ninguemCobre()) sempre = false;
                    }
                    ok(sempre, "em nenhum momento um cobriu o outro");
                    aviso.Esconder();
                    // This wait has to outlast the time the notice takes to leave after Esconder,
                    // so that the final check sees an empty corner.
                    await System.Threading.Tasks.Task.Delay(4600);
                    ok(Ocupados().Count == 0, "no fim o canto fica vazio");
                }
                catch (Exception ex)
                {
                    falhas++;
                    sb.AppendLine("ERRO: " + ex);
                }
                finally
                {
                    // Shutdown sits in finally so that app.Run returns even after an error, and
                    // the report is always written.
                    app.Shutdown();
                }
            }));
            app.Run();

            sb.AppendLine("falhas: " + falhas);
            File.WriteAllText(relatorio, sb.ToString(), Encoding.UTF8);
            return falhas;
        }

        public static List<Rect> Ocupados()
        {
            // These rectangles are the visible boxes, so the transparent border is stripped on
            // each side. Only visible windows are listed, in arrival order, and the test relies on
            // index 0 being the one that came first.
            return itens.Where(i => i.Janela.IsVisible).Select(i => new Rect(
                i.Janela.Left + i.Recuo, i.Janela.Top + i.Recuo,
                i.Janela.ActualWidth - 2 * i.Recuo, i.Janela.ActualHeight - 2 * i.Recuo)).ToList();
        }
    }
}
