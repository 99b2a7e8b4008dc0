/*
 * Runs the program's TesteVigiaCooler self-check on a fresh temporary report path, failing with
 * that report's text when it returns any failures.
 */
using Xunit;

namespace CydaZo.Testes
{
    public class VentoinhaTestes
    {
        // --teste-vigia-cooler
        [Fact]
        public void VigiaCoolerPassaNoProprioTeste()
        {
            string rel = Relatorios.Novo();
            int falhas = TesteVigiaCooler.Rodar(rel);
            Assert.True(falhas == 0, Relatorios.Ler(rel));
        }
    }
}
