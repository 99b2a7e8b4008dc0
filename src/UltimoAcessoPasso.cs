// Shell: no file of the first commit holds UltimoAcessoPasso; issue 4 writes it from its callers.
namespace CydaZo
{
    public class UltimoAcessoPasso { }
}
