// Shell: no file of the first commit holds Inicializacao; issue 3 writes it from its callers.
namespace CydaZo
{
    public class Inicializacao { }
}
