// Shell: no file of the first commit holds InternetDns; issue 8 writes it from its callers.
namespace CydaZo
{
    public class InternetDns { }
}
