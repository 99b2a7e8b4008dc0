// Shell: no file of the first commit holds Desinstalador; issue 5 writes it from its callers.
namespace CydaZo
{
    public class Desinstalador { }
}
