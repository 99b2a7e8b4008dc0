// Shell: no file of the first commit holds Recompensa; issue 9 writes it from its callers.
namespace CydaZo
{
    public class Recompensa { }
}
