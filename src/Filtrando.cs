// Shell: no file of the first commit holds Filtrando; issue 9 writes it from its callers.
namespace CydaZo
{
    public class Filtrando { }
}
