// Shell: no file of the first commit holds CheckupJogos; issue 8 writes it from its callers.
namespace CydaZo
{
    public class CheckupJogos {
        public class Entrada { }
        public class Achado { }
        public class Memoria { }
        public class Tela { }
    }
}
