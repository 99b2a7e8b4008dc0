// Shell: no file of the first commit holds TesteInstalacao; issue 10 writes it from its callers.
namespace CydaZo
{
    public class TesteInstalacao { }
}
