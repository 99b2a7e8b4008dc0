// Shell: no file of the first commit holds CofreLigacao; issue 8 writes it from its callers.
namespace CydaZo
{
    public class CofreLigacao { }
}
