using System.IO;
using System.Linq;

namespace CydaZo
{
    // A pasta de um ajuste dentro da pasta de dados (nela fica o origem.txt do ajuste).
    public static class Guarda
    {
        public static string PastaAjuste(string chave)
        {
            string nome = new string(chave.Select(ch => Path.GetInvalidFileNameChars().Contains(ch) ? '_' : ch).ToArray());
            return Path.Combine(Sistema.PastaDados, "ajustes", nome);
        }
    }
}
