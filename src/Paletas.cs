// Shell: no file of the first commit holds Paletas; issue 6 writes it from its callers.
namespace CydaZo
{
    public class Paletas {
        public class Paleta { }
    }
}
