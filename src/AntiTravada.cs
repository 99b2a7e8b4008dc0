// Shell: no file of the first commit holds AntiTravada; issue 4 writes it from its callers.
namespace CydaZo
{
    public class AntiTravada { }
}
