using System;
using System.Linq;

namespace CydaZo
{
    // As contas do teste de FPS antes e depois: media, 1% low, se a cena ficou parada,
    // se o ganho passou do ruido e se o FPS esta preso num limite.
    public static class CalculoFps
    {
        // Menos quadros que isto nao da medida.
        public const int MinimoDeQuadros = 30;
        // Acima disto (desvio do FPS segundo a segundo, em % da media) a cena mudou: camera andando.
        public const double VariacaoMaxima = 8;
        // Ganho minimo de FPS para contar como melhora (abaixo e variacao normal).
        public const double GanhoMinimo = 3;
        // Ganho minimo do 1% low quando o FPS medio ficou igual.
        public const double GanhoMinimoLow = 10;
        // Quantos erros padrao a diferenca precisa passar para nao ser ruido.
        public const double VezesOErro = 2.5;
        // Limites comuns de FPS dos jogos, alem da taxa da tela.
        static readonly int[] LimitesComuns = { 30, 60, 75, 90, 100, 120, 144, 165, 180, 200, 240, 300, 360 };

        public class Comparacao
        {
            public double GanhoFps;
            public double GanhoLow;
            public bool Melhorou;
            // Melhorou so pelo 1% low (a media ficou igual).
            public bool PeloLow;
            // A diferenca das medias passou do ruido medido segundo a segundo.
            public bool AlemDoRuido;
        }

        // Carimbos de cada quadro (em qualquer ordem) e quantos carimbos cabem num segundo.
        public static MedidaFps Calcular(long[] quadros, long porSegundo)
        {
            if (quadros == null || quadros.Length < MinimoDeQuadros || porSegundo <= 0) return null;
            // A conta usa uma copia: o chamador nao ve os quadros reordenados.
            long[] q = (long[])quadros.Clone();
            Array.Sort(q);
            long inicio = q[0], fim = q[q.Length - 1];
            if (fim <= inicio) return null;
            var m = new MedidaFps();
            m.Quadros = q.Length;
            m.Segundos = (double)(fim - inicio) / porSegundo;
            m.Fps = (q.Length - 1) / m.Segundos;

            // 1% low: a media dos intervalos do 1% mais lento.
            var intervalos = new long[q.Length - 1];
            for (int i = 1; i < q.Length; i++) intervalos[i - 1] = q[i] - q[i - 1];
            Array.Sort(intervalos);
            int piores = Math.Max(1, intervalos.Length / 100);
            double soma = 0;
            for (int i = intervalos.Length - piores; i < intervalos.Length; i++) soma += intervalos[i];
            m.Low1 = soma <= 0 ? m.Fps : Math.Min(m.Fps, piores * (double)porSegundo / soma);

            // Segundo a segundo: quadros em cada segundo inteiro desde o primeiro.
            int segundos = (int)Math.Floor(m.Segundos);
            var porSeg = new double[segundos];
            foreach (long t in q)
            {
                long s = (t - inicio) / porSegundo;
                if (s < segundos) porSeg[s]++;
            }
            m.PorSegundo = porSeg;
            m.Amostras = segundos;
            if (segundos > 0)
            {
                m.MinSegundo = porSeg.Min();
                m.MaxSegundo = porSeg.Max();
            }
            if (segundos >= 2)
            {
                double media = porSeg.Average();
                m.Desvio = Math.Sqrt(porSeg.Sum(x => (x - media) * (x - media)) / (segundos - 1));
                m.Variacao = m.Desvio / m.Fps * 100;
                m.Estavel = m.Variacao <= VariacaoMaxima;
            }
            return m;
        }

        public static Comparacao Comparar(MedidaFps antes, MedidaFps depois)
        {
            var c = new Comparacao();
            // ANTES vazio ou zerado nao vira ganho infinito.
            if (antes == null || depois == null || antes.Fps <= 0) return c;
            c.GanhoFps = (depois.Fps - antes.Fps) / antes.Fps * 100;
            c.GanhoLow = antes.Low1 > 0 ? (depois.Low1 - antes.Low1) / antes.Low1 * 100 : 0;
            // Erro padrao das duas medias; sem a conta segundo a segundo nao ha ruido medido.
            double erro = Math.Sqrt(Termo(antes) + Termo(depois));
            c.AlemDoRuido = depois.Fps - antes.Fps > VezesOErro * erro;
            if (!antes.Estavel || !depois.Estavel) return c;
            if (c.GanhoFps >= GanhoMinimo && c.AlemDoRuido) c.Melhorou = true;
            else if (c.GanhoFps >= 0 && c.GanhoLow >= GanhoMinimoLow) { c.Melhorou = true; c.PeloLow = true; }
            return c;
        }

        static double Termo(MedidaFps m)
        {
            return m.Amostras > 0 ? m.Desvio * m.Desvio / m.Amostras : 0;
        }

        // O limite em que o FPS esta preso (taxa da tela ou limite comum), ou 0.
        // Um FPS que varia muito nao esta preso em nada.
        public static int Limite(double fps, int hz, double variacao)
        {
            if (fps <= 0 || variacao > 2) return 0;
            foreach (int l in new[] { hz }.Concat(LimitesComuns))
            {
                if (l > 0 && Math.Abs(fps - l) <= Math.Max(1, l * 0.01)) return l;
            }
            return 0;
        }

        // Texto do ganho: +43%, -3%, 0%.
        public static string Porcento(double ganho)
        {
            int r = (int)Math.Round(ganho);
            return (r > 0 ? "+" : "") + r + "%";
        }
    }
}
