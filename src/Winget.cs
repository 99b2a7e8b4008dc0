// Shell: no file of the first commit holds Winget; issue 4 writes it from its callers.
namespace CydaZo
{
    public class Winget { }
}
