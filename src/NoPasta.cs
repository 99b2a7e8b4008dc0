// Shell: no file of the first commit holds NoPasta; issue 5 writes it from its callers.
namespace CydaZo
{
    public class NoPasta { }
}
