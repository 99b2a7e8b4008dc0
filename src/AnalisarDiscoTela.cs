// Shell: no file of the first commit holds AnalisarDiscoTela; issue 5 writes it from its callers.
namespace CydaZo
{
    public class AnalisarDiscoTela { }
}
