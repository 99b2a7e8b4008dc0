// Shell: no file of the first commit holds TesteControleLuzes; issue 6 writes it from its callers.
namespace CydaZo
{
    public class TesteControleLuzes {
        public class LuzFalsa { }
    }
}
