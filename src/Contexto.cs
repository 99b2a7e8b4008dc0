using System;

namespace CydaZo
{
    // O que cada passo recebe: para onde vão as linhas (Saida), se é só simulação, se as
    // linhas ficam fora do histórico, e a barra de progresso da tela (Passo).
    public class Contexto
    {
        public bool Simulacao;
        public bool SemHistorico;
        public Action<string> Saida;
        private readonly Action<string, int, int> passo;
        private int atual, total;

        public Contexto() { }

        public Contexto(Action<string, int, int> passo, Action<string> saida)
        {
            this.passo = passo;
            Saida = saida;
        }

        // A linha vai para a saída e, salvo SemHistorico, para o histórico; a simulada vai
        // marcada "[simulacao]", que o relatório do cliente pula.
        public void Log(string texto)
        {
            if (Saida != null) Saida(texto);
            if (!SemHistorico) Sistema.Historico((Simulacao ? "[simulacao] " : "") + texto);
        }

        // Só o texto: a barra fica onde estava.
        public void Passo(string texto)
        {
            Passo(texto, atual, total);
        }

        public void Passo(string texto, int atual, int total)
        {
            this.atual = atual;
            this.total = total;
            if (passo != null) passo(texto, atual, total);
        }
    }
}
