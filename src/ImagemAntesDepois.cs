// Shell: no file of the first commit holds ImagemAntesDepois; issue 7 writes it from its callers.
namespace CydaZo
{
    public class ImagemAntesDepois { }
}
