using System.Collections.Generic;
using System.Linq;

namespace CydaZo
{
    /// <summary>Um ajuste do catálogo: o que a tela, o celular e o relatório mostram, e os passos que fazem e desfazem.</summary>
    public class Ajuste
    {
        public string Id, Nome, Categoria, Explicacao;
        public Risco Risco;
        public bool PedeReinicio;
        // marca de novidade que o painel e o celular mostram
        public bool Novo;
        public List<IPasso> Passos = new List<IPasso>();

        /// <summary>
        /// Cada passo diz se já está aplicado; o que não dá para saber (null) não conta.
        /// Nenhum passo que se saiba: Indisponivel. Todos sim: Aplicado. Todos não: NaoAplicado.
        /// </summary>
        public Estado LerEstado()
        {
            List<bool> lidos = Passos.Select(p => p.Aplicado()).Where(v => v.HasValue).Select(v => v.Value).ToList();
            if (lidos.Count == 0) return Estado.Indisponivel;
            if (lidos.All(v => v)) return Estado.Aplicado;
            if (lidos.Any(v => v)) return Estado.Parcial;
            return Estado.NaoAplicado;
        }
    }
}
