// Shell: no file of the first commit holds Torpedos; issue 9 writes it from its callers.
namespace CydaZo
{
    public class Torpedos { }
}
