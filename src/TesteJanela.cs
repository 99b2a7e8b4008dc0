using System;
using System.IO;
using System.Text;
using System.Windows;

namespace CydaZo
{
    /// <summary>
    /// Prova a regra da janela (Tela.Ajustar) contra as telas que o utilizador
    /// realmente tem: de 1280x800 até 4K, com 100%, 125%, 150% e 175% de escala,
    /// e mais 300 combinações sorteadas.
    ///
    /// O que importa, em TODAS: a janela cabe na tela, não começa por trás de
    /// barra nenhuma, os botões <c>-</c> <c>[]</c> <c>x</c> aparecem, e são esses
    /// os números — não a tela do computador que corre o teste.
    /// </summary>
    public static class TesteJanela
    {
        // tamanho da janela e o mínimo dela
        private const double L = 1280, A = 830, ML = 1080, MA = 700;

        // a altura da barra de título
        private const double BarraDeTitulo = 44;

        private static Rect Area(double w, double h)
        {
            return new Rect(0, 0, w, h);
        }

        /// <returns>quantas falhas</returns>
        public static int Rodar(string rel)
        {
            StringBuilder log = new StringBuilder();
            int falhas = 0;
            // The whole log is rewritten to the report file on every line, so the file still holds
            // everything up to the last check if the run stops partway.
            Action<string> linha = delegate (string t) { log.AppendLine(t); File.WriteAllText(rel, log.ToString()); };
            Action<bool, string> confere = delegate (bool cond, string t)
            {
                // falhas counts failed checks, not screens; it is the value Rodar returns.
                if (!cond) falhas++;
                linha((cond ? "ok     " : "FALHA  ") + t);
            };

            linha("--- LEVE: a regra");

            // tela grande: a janela não muda
            Tela.Caixa c = Tela.Ajustar(L, A, ML, MA, Area(1920, 1040));
            // Exact equality works because an unchanged size is returned as the same constants.
            confere(c.Largura == L && c.Altura == A, "tela grande (1920x1040): a janela continua 1280x830");
            confere(c.Topo >= 0 && c.Esquerda >= 0, "e começa dentro da tela");

            // notebook com barra de tarefas e 100%: a janela de 830 não cabe
            Tela.Caixa pq = Tela.Ajustar(L, A, ML, MA, Area(1366, 728));
            // Worked number: centring 830 in 728 gives (728-830)/2 = -51, which puts the whole
            // 44-high title bar off screen.
            linha("  antes: altura 830, topo seria (728-830)/2 = -51 (a barra de título tem 44)");
            confere(pq.Altura <= 728, "notebook 1366x728: a altura encolhe para caber (" + pq.Altura + ")");
            confere(pq.Topo >= 0, "o topo NÃO fica mais negativo (" + pq.Topo + ")");
            // The window must start low enough that the full 44-high title bar still ends inside
            // the screen.
            confere(pq.Topo + BarraDeTitulo <= 728, "e a barra de título inteira, com os botões, fica visível");
            confere(pq.MinAltura <= pq.Altura, "o mínimo também encolhe: dá para diminuir a janela (" + pq.MinAltura + ")");

            // tela com escala de 125%: pequena nos dois lados
            Tela.Caixa m125 = Tela.Ajustar(L, A, ML, MA, Area(1092, 574));
            confere(m125.Altura <= 574 && m125.Largura <= 1092, "tela com escala de 125% (1092x574): cabe nos dois lados");
            confere(m125.Topo >= 0 && m125.Esquerda >= 0, "e começa dentro da tela");
            confere(m125.MinLargura <= m125.Largura && m125.MinAltura <= m125.Altura, "os mínimos acompanham");

            linha("--- MEDIO: telas de verdade, uma por uma");

            var casos = new[]
            {
                new { nome = "1920x1080 com barra", w = 1920.0, h = 1040.0 },
                new { nome = "1600x900 com barra", w = 1600.0, h = 860.0 },
                new { nome = "1366x768 com barra", w = 1366.0, h = 728.0 },
                new { nome = "1440x900 com barra", w = 1440.0, h = 860.0 },
                new { nome = "1280x720 com barra", w = 1280.0, h = 680.0 },
                new { nome = "1024x768 antigo", w = 1024.0, h = 728.0 },
                new { nome = "1280x1024 quadrado", w = 1280.0, h = 984.0 },
                new { nome = "2560x1440 grande", w = 2560.0, h = 1400.0 },
                new { nome = "escala 150% em 1080p", w = 1280.0, h = 680.0 },
                new { nome = "escala 175% em 1080p", w = 1097.0, h = 577.0 },
            };

            foreach (var p in casos)
            {
                Tela.Caixa k = Tela.Ajustar(L, A, ML, MA, Area(p.w, p.h));
                bool cabe = k.Largura <= p.w && k.Altura <= p.h &&
                            k.Esquerda >= 0 && k.Topo >= 0 &&
                            k.Esquerda + k.Largura <= p.w + 0.01 && k.Topo + k.Altura <= p.h + 0.01 &&
                            k.Topo + BarraDeTitulo <= p.h;
                confere(cabe, p.nome + ": janela " + Math.Round(k.Largura) + "x" + Math.Round(k.Altura) +
                          " em (" + Math.Round(k.Esquerda) + "," + Math.Round(k.Topo) + "), com os botões à vista");
            }

            // monitor secundário à esquerda: a área começa em X/Y negativos
            Tela.Caixa esq = Tela.Ajustar(L, A, ML, MA, new Rect(-1920, -95, 1920, 1040));
            // The area spans X from -1920 to 0, so the window's right edge must not pass 0.
            confere(esq.Esquerda >= -1920 && esq.Topo >= -95 && esq.Esquerda + esq.Largura <= 0.01,
                "monitor secundário à esquerda: a janela fica dentro dele (" + Math.Round(esq.Esquerda) + "," + Math.Round(esq.Topo) + ")");

            // área inválida: não mexe (mesma regra de antes: só corrige se souber)
            Tela.Caixa nv = Tela.Ajustar(L, A, ML, MA, new Rect(0, 0, 0, 0));
            // A NaN top means no position was computed; the size must stay exactly as given.
            confere(double.IsNaN(nv.Topo) && nv.Largura == L && nv.Altura == A, "tela desconhecida (0x0): não mexe em nada, deixa como estava");

            // nunca desce abaixo do piso
            Tela.Caixa mp = Tela.Ajustar(L, A, ML, MA, Area(800, 480));
            confere(mp.Largura >= 600 && mp.Altura >= 400, "tela minúscula (800x480): respeita o piso de 600x400");

            linha("--- PESADO: 300 tamanhos de tela");

            // A fixed seed gives the same 300 screens on every run, so a failing size can be
            // reproduced.
            Random r = new Random(20260920);
            int falhasA = 0;
            string primeira = "";
            for (int i = 0; i < 300; i++)
            {
                // de 640x400 para cima: telas de todos os tamanhos, também menores que a janela
                double w = 640 + r.Next(0, 2561);
                double h = 400 + r.Next(0, 1441);
                Tela.Caixa k = Tela.Ajustar(L, A, ML, MA, Area(w, h));
                // With w at least 640 and h at least 400, Math.Max here always picks the screen
                // size rather than the 600x400 floor.
                bool ok = k.Largura <= Math.Max(600, w) + 0.01 && k.Altura <= Math.Max(400, h) + 0.01 &&
                          k.Esquerda >= 0 && k.Topo >= 0 &&
                          k.MinLargura <= k.Largura + 0.01 && k.MinAltura <= k.Altura + 0.01;
                // e os botões visíveis: topo + barra <= altura desta tela
                bool botoes = (k.Topo + BarraDeTitulo <= h) || h < 400;
                if (!ok || !botoes)
                {
                    falhasA++;
                    // Only the first failing size is kept, as an example for the single summary
                    // line.
                    if (primeira.Length == 0) primeira = Math.Round(w) + "x" + Math.Round(h);
                }
            }
            // All 300 random screens count as one check, so they add at most 1 to the returned
            // failures.
            confere(falhasA == 0, "300 telas aleatórias: em todas a janela cabe e os botões aparecem" + (falhasA > 0 ? " (falhou em " + falhasA + ", ex.: " + primeira + ")" : ""));

            linha("RESULTADO: " + falhas + " falhas");
            return falhas;
        }
    }
}
