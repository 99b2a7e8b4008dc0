// Shell: no file of the first commit holds ModoJogo; issue 4 writes it from its callers.
namespace CydaZo
{
    public class ModoJogo { }
}
