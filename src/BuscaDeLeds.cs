using System;

namespace CydaZo
{
    // Acha quantos LEDs o chip tem procurando o que acende por último.
    // Em vez de contar do 1 até o fim, cada resposta corta o intervalo
    // pela metade. Tem vermelho no meio? A busca segue acima dele.
    // Não tem? Segue dali para baixo. A resposta é o último que acende.
    public class BuscaDeLeds
    {
        public int Min { get; private set; }
        public int Max { get; private set; }
        public int Feitas { get; private set; }

        public BuscaDeLeds(int maximoDoChip)
        {
            Min = 1;
            // A zero or negative chip maximum becomes 1, so the search is already done, with
            // result 1.
            Max = Math.Max(1, maximoDoChip);
        }
        // O intervalo fechou.
        public bool Pronto { get { return Min >= Max; } }
        // O número que se manda acender nesta volta.
        public int Pergunta { get { return (Min + Max) / 2; } }
        public int Resultado { get { return Min; } }
        // Quantas perguntas ainda faltam no pior caso.
        public int Faltam
        {
            get
            {
                int n = 0;
                // Halves, rounding up, to cover the larger side of each split. For the range
                // 1..10, c goes 10, 5, 3, 2, 1, giving 4 questions.
                for (int c = Max - Min + 1; c > 1; c = (c + 1) / 2)
                {
                    n++;
                }
                return n;
            }
        }
        public void TemVermelho(bool sim)
        {
            // Answers that arrive after the range has closed are ignored and are not counted in
            // Feitas.
            if (Pronto)
            {
                return;
            }
            int meio = Pergunta;
            if (sim)
            {
                Min = meio + 1;
            }
            else
            {
                // Keeps meio as a candidate, since it may be the last LED that lights.
                Max = meio;
            }
            Feitas++;
        }
    }
}
