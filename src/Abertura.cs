// Shell: no file of the first commit holds Abertura; issue 9 writes it from its callers.
namespace CydaZo
{
    public class Abertura { }
}
