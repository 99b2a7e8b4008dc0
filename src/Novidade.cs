using System.Web.Script.Serialization;

namespace CydaZo
{
    // A versão deste programa.
    public static class VersaoApp
    {
        public const int Numero = 72;
        // etiqueta visível da versão numa rodagem de teste; vazio na versão definitiva
        public const string Rotulo = "";
        public static string Nome { get { return Rotulo.Length > 0 ? Rotulo : Numero.ToString(); } }
    }

    // A ficha de uma versão nova publicada: número, tamanho, endereço, hash e notas.
    public class Novidade
    {
        public int Versao;
        public string Rotulo = "";
        public long Tamanho;
        public string Url;
        public string Sha256;
        public string Notas;

        /// <summary>
        /// Falls back to the number when the label is empty. Rotulo starts as "" so this never
        /// reads null.
        /// </summary>
        public string Nome { get { return Rotulo.Length > 0 ? Rotulo : Versao.ToString(); } }
    }
}
