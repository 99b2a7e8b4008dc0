// Shell: no file of the first commit holds SobrasAutomaticas; issue 5 writes it from its callers.
namespace CydaZo
{
    public class SobrasAutomaticas { }
}
