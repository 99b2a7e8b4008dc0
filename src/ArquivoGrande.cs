using System;

namespace CydaZo
{
    /// <summary>Um dos maiores arquivos achados pelo Analisador.</summary>
    public class ArquivoGrande
    {
        public string Nome, Caminho;
        public long Tamanho;
        // A tela do celular e a Tela.Listas leem o tamanho por este nome.
        public long Bytes { get { return Tamanho; } }
        // DateTime.MinValue quando não deu para ler a data.
        public DateTime Modificado = DateTime.MinValue;
    }
}
