// Shell: no file of the first commit holds RastroDesinstalacao; issue 5 writes it from its callers.
namespace CydaZo
{
    public class RastroDesinstalacao { }
}
