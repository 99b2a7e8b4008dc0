// Shell: no file of the first commit holds LedVirtual; issue 6 writes it from its callers.
namespace CydaZo
{
    public class LedVirtual { }
}
