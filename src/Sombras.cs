// Shell: no file of the first commit holds Sombras; issue 9 writes it from its callers.
namespace CydaZo
{
    public class Sombras { }
}
