// Shell: no file of the first commit holds FaixaCor; issue 6 writes it from its callers.
namespace CydaZo
{
    public class FaixaCor { }
}
