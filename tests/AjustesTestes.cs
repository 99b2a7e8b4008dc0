using System;
using Xunit;

namespace CydaZo.Testes
{
    // Ajustes, Modo Jogo e drivers: cada modo de linha de comando pela classe que o Main chama.
    public class AjustesTestes
    {
        // --instalar-drivers REL: sem o Windows Update, para na busca.
        [Fact]
        public void InstalarDriversSemWindowsUpdateParaNaBusca()
        {
            string rel = Relatorios.Novo();
            int falhas = TesteInstalarDrivers.Rodar(rel);
            string texto = Relatorios.Ler(rel);
            Assert.True(falhas == 1, texto);
            Assert.Contains("FALHA  a busca no Windows Update funcionou", texto);
        }
    }
}
