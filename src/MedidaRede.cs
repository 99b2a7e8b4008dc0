using System;
using System.Collections.Generic;
using System.Linq;

namespace CydaZo
{
    // As amostras de um alvo: cada tempo em ms, -1 quando a resposta não veio.
    public class MedidaRede
    {
        public AlvoRede Alvo;
        public string HostUsado = "";
        public List<int> Tempos = new List<int>();

        public int Recebidos { get { return Tempos.Count(t => t >= 0); } }

        // Porcentagem das amostras que não voltaram.
        public double Perda { get { return Tempos.Count == 0 ? 0 : 100.0 * (Tempos.Count - Recebidos) / Tempos.Count; } }

        // Média das que voltaram; -1 quando nenhuma voltou.
        public double Media { get { return Recebidos == 0 ? -1 : Tempos.Where(t => t >= 0).Average(); } }

        // Média das diferenças entre uma resposta e a seguinte (as perdidas ficam de fora).
        public double Oscilacao
        {
            get
            {
                List<int> r = Tempos.Where(t => t >= 0).ToList();
                if (r.Count < 2) return 0;
                double soma = 0;
                for (int i = 1; i < r.Count; i++) soma += Math.Abs(r[i] - r[i - 1]);
                return soma / (r.Count - 1);
            }
        }
    }
}
