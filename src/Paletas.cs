using System;

namespace CydaZo
{
    // As paletas do Arco-íris: cada uma é um anel de cores (a última emenda na primeira),
    // e a posição de 0 a 1 anda por ele misturando uma cor com a seguinte.
    public static class Paletas
    {
        public class Paleta
        {
            public string Codigo;
            public string Nome;
            public string[] Cores;
        }

        // O arco-íris de sempre vem primeiro: é também o que vale sem escolha.
        public static readonly Paleta[] Todas =
        {
            new Paleta { Codigo = "arco-iris", Nome = "Arco-íris", Cores = new[] { "#FF0000", "#FFFF00", "#00FF00", "#00FFFF", "#0000FF", "#FF00FF" } },
            new Paleta { Codigo = "fogo", Nome = "Fogo", Cores = new[] { "#FF0000", "#FF5A00", "#FFB400" } },
            new Paleta { Codigo = "oceano", Nome = "Oceano", Cores = new[] { "#0030FF", "#0090FF", "#00E5FF", "#00FFB0" } },
            new Paleta { Codigo = "neon", Nome = "Neon", Cores = new[] { "#FF00C8", "#8300FF", "#00E5FF" } },
            new Paleta { Codigo = "floresta", Nome = "Floresta", Cores = new[] { "#00FF3C", "#7CFF00", "#00A050" } },
            new Paleta { Codigo = "por-do-sol", Nome = "Pôr do sol", Cores = new[] { "#FF2E00", "#FF9A00", "#FF00A0" } },
            new Paleta { Codigo = "gelo", Nome = "Gelo", Cores = new[] { "#FFFFFF", "#A0E8FF", "#2F6BFF" } },
            new Paleta { Codigo = "aurora", Nome = "Aurora", Cores = new[] { "#00FF90", "#00C0FF", "#B000FF" } },
            new Paleta { Codigo = "lava", Nome = "Lava", Cores = new[] { "#FF1E1E", "#FF00C8", "#FF6000" } },
        };

        public static Paleta Achar(string codigo)
        {
            foreach (Paleta p in Todas)
                if (p.Codigo == codigo) return p;
            return null;
        }

        // A cor da paleta na posição (dá a volta: 1 é o mesmo que 0, negativo emenda no fim).
        // Paleta desconhecida: o arco-íris.
        public static byte[] Cor(string codigo, double posicao)
        {
            Paleta p = Achar(codigo) ?? Todas[0];
            int n = p.Cores.Length;
            double x = (posicao - Math.Floor(posicao)) * n;
            int i = Math.Min(n - 1, (int)Math.Floor(x));
            double t = x - i;
            byte r0, g0, b0, r1, g1, b1;
            LuzesConfig.Rgb(p.Cores[i], out r0, out g0, out b0);
            LuzesConfig.Rgb(p.Cores[(i + 1) % n], out r1, out g1, out b1);
            return new[] { Misturar(r0, r1, t), Misturar(g0, g1, t), Misturar(b0, b1, t) };
        }

        private static byte Misturar(byte a, byte b, double t)
        {
            return (byte)Math.Max(0, Math.Min(255, Math.Round(a + (b - a) * t)));
        }
    }
}
