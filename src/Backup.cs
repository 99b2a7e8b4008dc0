// Shell: no file of the first commit holds Backup; issue 3 writes it from its callers.
namespace CydaZo
{
    public class Backup { }
}
