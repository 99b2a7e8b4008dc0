using System.Threading.Tasks;

namespace CydaZo
{
    // Tela de abertura: fecha quando a janela principal termina de carregar. Nenhuma parte do
    // programa abre uma tela de abertura, então não há o que fechar.
    public static class Abertura
    {
        public static Task Terminar()
        {
            return Task.CompletedTask;
        }
    }
}
