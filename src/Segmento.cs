// Shell: no file of the first commit holds Segmento; issue 6 writes it from its callers.
namespace CydaZo
{
    public class Segmento { }
}
