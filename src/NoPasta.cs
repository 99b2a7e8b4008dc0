using System.Collections.Generic;

namespace CydaZo
{
    /// <summary>Uma pasta da árvore do Analisador: o tamanho já soma as subpastas.</summary>
    public class NoPasta
    {
        public string Nome, Caminho;
        public NoPasta Mae;
        // Em ordem de tamanho, a maior primeiro.
        public List<NoPasta> Filhas = new List<NoPasta>();
        // Arquivos e Tamanho contam tudo que está dentro, subpastas inclusive.
        public int Arquivos;
        public long Tamanho;
        // Só os arquivos soltos nesta pasta, sem as subpastas.
        public long TamanhoSoltos;
        public bool SemAcesso;
    }
}
