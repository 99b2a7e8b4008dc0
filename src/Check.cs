using System;

namespace CydaZo
{
    // Uma falha que a tela engoliu para seguir em frente fica anotada no histórico, com o lugar.
    public static class Check
    {
        public static void Falha(Exception erro, string onde)
        {
            Sistema.Historico("Falha em " + onde + ": " + (erro == null ? "?" : erro.GetType().Name + ": " + erro.Message));
        }
    }
}
