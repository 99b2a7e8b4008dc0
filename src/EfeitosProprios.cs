using System;
using System.Collections.Generic;
using System.Linq;

namespace CydaZo
{
    // Os efeitos que o próprio Mago desenha quadro a quadro (o motor pinta, o chip não sabe),
    // e as regras das cores: arco-íris, pulso, varredura, água, onda e a escala da temperatura.
    public static class EfeitosProprios
    {
        // Os 3 efeitos que o Mago desenha, as 2 luzes de temperatura e as 3 animações
        public static readonly string[] Nomes =
        {
            "PontoQueCorre", "ArcoIrisCasado", "PulsoCasado",
            "TemperaturaCasada", "TemperaturaCpuCasada",
            "Varredura", "Agua", "Onda"
        };

        // As 3 animações que a placa-mãe também tem no chip dela, com o mesmo nome
        private static readonly string[] DoChipDaPlaca = { "Varredura", "Agua", "Onda" };

        // A escala do calor: azul (frio), verde, laranja e vermelho (quente)
        public static readonly double[] GrausDaEscala = { 40, 55, 68, 80 };
        public static readonly double[] GrausDaEscalaCpu = { 50, 65, 78, 90 };
        public static readonly string[] CoresDaEscala = { "#2F6BFF", "#22E36B", "#FF9A00", "#FF1E1E" };

        // Graus a mais que a temperatura precisa passar do limite da faixa para a luz gravada trocar de cor
        public const double FolgaDaFaixa = 2;

        // Brilho que sobra longe da faixa da Varredura (nunca apaga)
        private const double FundoDaVarredura = 0.08;
        // Meia largura da faixa da Varredura, em partes do gabinete
        private const double LarguraDaVarredura = 0.2;
        // Mínimo do Pulso e do vale da Água (nunca apagam)
        private const double FundoDoPulso = 0.12;
        private const double FundoDaAgua = 0.2;
        // Quanto o tom da Onda anda para cada lado, e quanto o brilho dela cai
        private const double AmplitudeDaOnda = 0.16;
        private const double BrilhoDaOnda = 0.34;

        public static bool ENosso(string modo) { return Array.IndexOf(Nomes, modo) >= 0; }

        public static bool EPonto(string modo) { return modo == "PontoQueCorre"; }

        public static bool EhCalor(string modo) { return modo == "TemperaturaCasada" || modo == "TemperaturaCpuCasada"; }

        public static bool SoDoChipDaPlaca(string modo) { return Array.IndexOf(DoChipDaPlaca, modo) >= 0; }

        // O arco-íris traz as próprias cores e o calor é a cor; os outros pintam na cor escolhida
        public static bool UsaCor(string modo) { return ENosso(modo) && modo != "ArcoIrisCasado" && !EhCalor(modo); }

        public static string Titulo(string modo)
        {
            switch (modo)
            {
                case "PontoQueCorre": return "Ponto que corre: um ponto passa LED a LED de ponta a ponta do gabinete";
                case "ArcoIrisCasado": return "Arco-íris: as cores andam pelo gabinete inteiro, casadas de uma peça para a outra";
                case "PulsoCasado": return "Pulso: o gabinete inteiro acende e apaga junto, na cor escolhida";
                case "TemperaturaCasada": return "Temperatura da placa de vídeo: do azul (frio) ao vermelho (quente)";
                case "TemperaturaCpuCasada": return "Temperatura do processador: do azul (frio) ao vermelho (quente)";
                case "Varredura": return "Varredura: uma faixa na cor escolhida vai de uma ponta à outra e volta";
                case "Agua": return "Água: uma espuma clara escorre pela cor escolhida";
                case "Onda": return "Onda: o tom da cor escolhida vai e vem pelo gabinete";
                default: return modo;
            }
        }

        // O modo do chip que mais se aproxima do efeito, para as peças que só tocam os modos delas.
        // No calor, a cor fixa da temperatura.
        public static string ModoDoChipPara(string modo)
        {
            switch (modo)
            {
                case "ArcoIrisCasado":
                case "PontoQueCorre": return "ArcoIris";
                case "PulsoCasado": return "Respirar";
                case "TemperaturaCasada":
                case "TemperaturaCpuCasada": return "Fixa";
                case "Varredura":
                case "Agua":
                case "Onda": return modo;
                default: return null;
            }
        }

        // Processador com water cooler fica mais frio: as cores mudam mais cedo, na escala da placa de vídeo
        public static double[] EscalaCpu(bool agua) { return agua ? GrausDaEscala : GrausDaEscalaCpu; }

        // A partir de quantos graus a luz do processador pisca de alerta: o vermelho da escala
        public static double AlertaCpu(bool agua) { double[] e = EscalaCpu(agua); return e[e.Length - 1]; }

        public static byte[] CorDaTemperatura(double graus) { return CorDaTemperatura(graus, GrausDaEscala); }

        // A cor da temperatura: entre dois pontos da escala, a mistura dos dois; fora dela, a ponta
        public static byte[] CorDaTemperatura(double graus, double[] escala)
        {
            byte[][] cores = CoresDaEscala.Select(h => { byte r, g, b; LuzesConfig.Rgb(h, out r, out g, out b); return new[] { r, g, b }; }).ToArray();
            if (graus <= escala[0]) return (byte[])cores[0].Clone();
            int ultimo = escala.Length - 1;
            if (graus >= escala[ultimo]) return (byte[])cores[ultimo].Clone();
            int i = 0;
            while (graus >= escala[i + 1]) i++;
            double t = (graus - escala[i]) / (escala[i + 1] - escala[i]);
            var cor = new byte[3];
            for (int k = 0; k < 3; k++) cor[k] = (byte)Math.Round(cores[i][k] + (cores[i + 1][k] - cores[i][k]) * t);
            return cor;
        }

        // Em qual das 4 cores da escala a luz gravada fica: a mais perto da temperatura, mas só
        // sai da faixa em que estava quando passa do limite com folga (não troca a cada grau).
        public static int FaixaDoCalor(int anterior, double graus, double[] escala)
        {
            int nova = 0;
            for (int i = 1; i < escala.Length; i++)
                if (graus >= (escala[i - 1] + escala[i]) / 2) nova = i;
            if (anterior < 0 || anterior >= escala.Length || nova == anterior) return nova;
            double baixo = anterior == 0 ? double.MinValue : (escala[anterior - 1] + escala[anterior]) / 2 - FolgaDaFaixa;
            double alto = anterior == escala.Length - 1 ? double.MaxValue : (escala[anterior] + escala[anterior + 1]) / 2 + FolgaDaFaixa;
            return graus >= baixo && graus < alto ? anterior : nova;
        }

        // RGB para matiz, saturação e brilho, os três de 0 a 1
        public static void ParaMatiz(byte[] cor, out double matiz, out double saturacao, out double brilho)
        {
            double r = cor[0] / 255.0, g = cor[1] / 255.0, b = cor[2] / 255.0;
            double max = Math.Max(r, Math.Max(g, b)), min = Math.Min(r, Math.Min(g, b)), d = max - min;
            brilho = max;
            saturacao = max <= 0 ? 0 : d / max;
            if (d <= 0) { matiz = 0; return; }
            double h = max == r ? (g - b) / d : max == g ? (b - r) / d + 2 : (r - g) / d + 4;
            h /= 6;
            matiz = h < 0 ? h + 1 : h;
        }

        // A conta de volta: matiz (dá a volta em 1), saturação e brilho para RGB
        public static byte[] DoMatiz(double matiz, double saturacao, double brilho)
        {
            double h = (matiz - Math.Floor(matiz)) * 6;
            int setor = (int)Math.Floor(h) % 6;
            double f = h - Math.Floor(h);
            double v = brilho, p = v * (1 - saturacao), q = v * (1 - saturacao * f), t = v * (1 - saturacao * (1 - f));
            double r, g, b;
            switch (setor)
            {
                case 0: r = v; g = t; b = p; break;
                case 1: r = q; g = v; b = p; break;
                case 2: r = p; g = v; b = t; break;
                case 3: r = p; g = q; b = v; break;
                case 4: r = t; g = p; b = v; break;
                default: r = v; g = p; b = q; break;
            }
            return new[] { Byte(r * 255), Byte(g * 255), Byte(b * 255) };
        }

        private static byte Byte(double x) { return (byte)Math.Max(0, Math.Min(255, Math.Round(x))); }

        private static double Fracao(double x) { return x - Math.Floor(x); }

        private static byte[] Vezes(byte[] cor, double brilho)
        {
            return new[] { Byte(cor[0] * brilho), Byte(cor[1] * brilho), Byte(cor[2] * brilho) };
        }

        // A cor do efeito num ponto do gabinete (posicao) num momento da volta (volta, de 0 a 1).
        public static byte[] Cor(string efeito, double posicao, double volta, byte[] corBase, string paleta = "arco-iris")
        {
            switch (efeito)
            {
                case "ArcoIrisCasado":
                    // a cor depende do ponto da fita e anda com a volta; paleta desconhecida = arco-íris
                    return Paletas.Cor(paleta, posicao + volta);
                case "PulsoCasado":
                    {
                        // o gabinete inteiro junto: escuro no começo da volta, cheio no meio
                        double onda = 0.5 - 0.5 * Math.Cos(2 * Math.PI * volta);
                        return Vezes(corBase, FundoDoPulso + (1 - FundoDoPulso) * onda);
                    }
                case "Varredura":
                    {
                        // a faixa vai de 0 a 1 na primeira metade da volta e volta na segunda
                        double v = Fracao(volta);
                        double cabeca = v <= 0.5 ? 2 * v : 2 - 2 * v;
                        double d = Math.Abs(Fracao(posicao) - cabeca);
                        if (d >= LarguraDaVarredura) return Vezes(corBase, FundoDaVarredura);
                        double c = Math.Cos(Math.PI / 2 * d / LarguraDaVarredura);
                        return Vezes(corBase, FundoDaVarredura + (1 - FundoDaVarredura) * c * c);
                    }
                case "Agua":
                    {
                        // a crista escorre sempre para o mesmo lado: clara, com espuma puxando para o branco
                        // na medida do brilho da cor; no vale escurece de leve
                        double s = 0.5 + 0.5 * Math.Cos(2 * Math.PI * (posicao - volta));
                        double luz = FundoDaAgua + (1 - FundoDaAgua) * s * s * s;
                        double espuma = 0.5 * Math.Pow(s, 6);
                        int maior = Math.Max(corBase[0], Math.Max(corBase[1], corBase[2]));
                        var cor = new byte[3];
                        for (int k = 0; k < 3; k++) cor[k] = Byte(luz * (corBase[k] + (maior - corBase[k]) * espuma));
                        return cor;
                    }
                case "Onda":
                    {
                        // o tom vai e vem para os dois lados da cor escolhida, e o brilho acompanha de leve
                        double m, sat, bri;
                        ParaMatiz(corBase, out m, out sat, out bri);
                        double fase = 2 * Math.PI * (posicao - volta);
                        double brilho = bri * (1 - BrilhoDaOnda / 2 + BrilhoDaOnda / 2 * Math.Cos(fase));
                        return DoMatiz(m + AmplitudeDaOnda * Math.Sin(fase), sat, brilho);
                    }
                default:
                    return new[] { corBase[0], corBase[1], corBase[2] };
            }
        }

        // Todos os LEDs do gabinete em fila, peça por peça, para o ponto que corre
        public static List<LedVirtual> EmFila(List<AparelhoLuz> aparelhos)
        {
            var fila = new List<LedVirtual>();
            foreach (AparelhoLuz a in aparelhos)
                foreach (PecaLuz p in a.Pecas)
                {
                    int primeiro = ControleLuzes.PrimeiroLed(a, p);
                    if (p.Inteira)
                    {
                        fila.Add(new LedVirtual { Aparelho = a, IdDaPeca = p.Id, Indice = primeiro, Quantos = Math.Max(1, p.LedsDoChip) });
                        continue;
                    }
                    for (int i = 0; i < p.Leds; i++)
                        fila.Add(new LedVirtual { Aparelho = a, IdDaPeca = p.Id, Indice = primeiro + i, Quantos = 1 });
                }
            return fila;
        }

        // Divide o gabinete em uns tantos pedaços, a peça maior ganha mais; cada pedaço sabe onde
        // está na fila inteira (de 0 a menos de 1), para a cor casar de uma peça para a outra.
        public static List<Segmento> Dividir(List<AparelhoLuz> aparelhos, int pedacos)
        {
            var pecas = new List<KeyValuePair<AparelhoLuz, PecaLuz>>();
            int total = 0;
            foreach (AparelhoLuz a in aparelhos)
                foreach (PecaLuz p in a.Pecas)
                {
                    int peso = p.Inteira ? 1 : p.Leds;
                    if (peso <= 0) continue;
                    pecas.Add(new KeyValuePair<AparelhoLuz, PecaLuz>(a, p));
                    total += peso;
                }
            var segmentos = new List<Segmento>();
            int andou = 0;
            foreach (var par in pecas)
            {
                AparelhoLuz a = par.Key;
                PecaLuz p = par.Value;
                int primeiro = ControleLuzes.PrimeiroLed(a, p);
                if (p.Inteira)
                {
                    segmentos.Add(new Segmento { Aparelho = a, IdDaPeca = p.Id, Posicao = (double)andou / total, Primeiro = primeiro, Quantos = Math.Max(1, p.LedsDoChip) });
                    andou++;
                    continue;
                }
                int n = Math.Max(1, Math.Min(p.Leds, (int)Math.Round((double)Math.Max(1, pedacos) * p.Leds / total)));
                for (int i = 0; i < n; i++)
                {
                    int de = p.Leds * i / n, ate = p.Leds * (i + 1) / n;
                    segmentos.Add(new Segmento { Aparelho = a, IdDaPeca = p.Id, Posicao = (double)(andou + de) / total, Primeiro = primeiro + de, Quantos = ate - de });
                }
                andou += p.Leds;
            }
            return segmentos;
        }
    }
}
