using System;
using System.Collections.Generic;

namespace CydaZo
{
    /// <summary>O que o Analisador achou numa pasta ou num disco inteiro.</summary>
    public class ResultadoAnalise
    {
        public NoPasta Raiz;
        public int Pastas, Arquivos, SemAcesso;
        // Os maiores arquivos, o maior primeiro (no máximo Analisador.QuantosMaiores).
        public List<ArquivoGrande> Maiores = new List<ArquivoGrande>();
        public TimeSpan Tempo;
        // Quanto já foi somado enquanto a varredura anda (para a barra de progresso).
        public long BytesVistos;
    }
}
