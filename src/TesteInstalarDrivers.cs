// Shell: no file of the first commit holds TesteInstalarDrivers; issue 4 writes it from its callers.
namespace CydaZo
{
    public class TesteInstalarDrivers { }
}
