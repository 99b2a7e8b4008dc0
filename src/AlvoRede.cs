// Shell: no file of the first commit holds AlvoRede; issue 8 writes it from its callers.
namespace CydaZo
{
    public class AlvoRede { }
}
