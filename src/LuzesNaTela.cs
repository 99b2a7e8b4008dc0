using System;

namespace CydaZo
{
    // O que a tela usa para mostrar a situação e repassar os comandos,
    // sem a janela precisar saber falar com o hardware.
    public class LuzesNaTela
    {
        public Func<string> Situacao;
        /// <summary>
        /// The screen calls these delegates on demand, so each call returns current values rather
        /// than a stored snapshot.
        /// </summary>
        public Func<ControleLuzes> Controle;
        public Action Instalar;
        public Action FecharConflito;
        public Func<int> Temperatura;
        public Func<int> TemperaturaCpu;
        public bool AbrirPastaDoRelatorio = true;
    }
}
