using System.IO;

namespace CydaZo
{
    /// <summary>O aviso de driver antigo: ligado enquanto a marca existe na pasta de dados.</summary>
    public static class AlertaDrivers
    {
        static string Arq { get { return Path.Combine(Sistema.PastaDados, "alerta-drivers.txt"); } }

        public static bool Ligado() { return File.Exists(Arq); }
    }
}
