// Shell: no file of the first commit holds AlertaDrivers; issue 4 writes it from its callers.
namespace CydaZo
{
    public class AlertaDrivers { }
}
