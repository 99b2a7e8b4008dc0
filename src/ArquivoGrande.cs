// Shell: no file of the first commit holds ArquivoGrande; issue 5 writes it from its callers.
namespace CydaZo
{
    public class ArquivoGrande { }
}
