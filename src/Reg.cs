// Shell: no file of the first commit holds Reg; issue 3 writes it from its callers.
namespace CydaZo
{
    public class Reg { }
}
