using System;
using System.IO;
using System.Linq;
using Xunit;

namespace CydaZo.Testes
{
    public class CelularTestes
    {
        // --teste-checkup REPORT: as regras (leve e médio) passam todas; o PC de verdade (pesado) se lê por
        // WMI e pelo user32, que aqui caem no próprio erro: sem tela, sem processador e sem troca de Hz.
        [Fact]
        public void CheckupAcertaAsRegrasEOPcDeVerdadeCaiNoErro()
        {
            string rel = Relatorios.Novo();
            try
            {
                int r = TesteCheckup.Rodar(rel);
                string texto = Relatorios.Ler(rel);
                string[] linhas = texto.Split('\n').Select(l => l.TrimEnd('\r')).ToArray();
                int pesado = Array.FindIndex(linhas, l => l.StartsWith("--- PESADO"));
                Assert.True(pesado > 0, texto);
                Assert.True(linhas.Take(pesado).All(l => !l.StartsWith("FALHA")), texto);
                Assert.Equal(29, linhas.Take(pesado).Count(l => l.StartsWith("ok ")));
                Assert.Equal(1, r);
                Assert.Contains("FALHA  leu o PC: sem tela", texto);
                Assert.Contains("falhas: 3", texto);
            }
            finally { File.Delete(rel); }
        }
    }
}
