using System.IO;

namespace CydaZo
{
    // O arquivo da ligação com o celular que o painel grava para a bandeja (ex.: "encerrar=TICKS" ao
    // desconectar com o app aberto), na pasta de dados ao lado do estado do celular.
    public static class CofreLigacao
    {
        public static string Caminho { get { return Path.Combine(Sistema.PastaDados, "celular-ligacao.txt"); } }
    }
}
