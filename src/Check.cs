// Shell: no file of the first commit holds Check; issue 3 writes it from its callers.
namespace CydaZo
{
    public class Check { }
}
