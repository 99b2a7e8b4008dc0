using System.IO;
using System.Windows;

namespace CydaZo
{
    // Aviso de versão nova do Mago Booster: aparece uma vez por versão. A versão já avisada
    // fica anotada na pasta de dados.
    public static class Aviso
    {
        static string Arquivo { get { return Path.Combine(Sistema.PastaDados, "aviso-versao.txt"); } }

        public static bool FoiAvisado(int versao)
        {
            // Sem arquivo (ou sem ler) conta como não avisado: o aviso aparece.
            try { return File.ReadAllText(Arquivo).Trim() == versao.ToString(); }
            catch { return false; }
        }

        public static void RegistrarAviso(int versao)
        {
            try
            {
                Directory.CreateDirectory(Sistema.PastaDados);
                File.WriteAllText(Arquivo, versao.ToString());
            }
            catch { }
        }

        public static void Avisar(string titulo, string texto)
        {
            MessageBox.Show(texto, titulo, MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }
}
