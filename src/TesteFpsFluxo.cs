// Shell: no file of the first commit holds TesteFpsFluxo; issue 7 writes it from its callers.
namespace CydaZo
{
    public class TesteFpsFluxo { }
}
