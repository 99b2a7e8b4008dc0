using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Xunit;

namespace CydaZo.Testes
{
    // Os jobs e as regras das classes do núcleo (Sistema, Contexto, Reg, ...), cada um numa pasta
    // de dados de teste (MAGO_PASTA_DADOS) e numa chave de teste do registro, apagadas no fim.
    public class NucleoTestes : IDisposable
    {
        const string Chave = @"Software\CydaZoTesteNucleo";
        readonly string pasta = Path.Combine(Path.GetTempPath(), "cydazo-nucleo-" + Guid.NewGuid().ToString("N"));
        readonly string antes = Environment.GetEnvironmentVariable("MAGO_PASTA_DADOS");

        public NucleoTestes()
        {
            Environment.SetEnvironmentVariable("MAGO_PASTA_DADOS", pasta);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("MAGO_PASTA_DADOS", antes);
            try { Directory.Delete(pasta, true); } catch { }
            Registry.CurrentUser.DeleteSubKeyTree(Chave, false);
        }

        // --teste-historico
        [Fact]
        public void HistoricoMigradoPassaNoProprioTeste()
        {
            string rel = Relatorios.Novo();
            int r = TesteHistoricoMigrado.Rodar(rel, "todos");
            Assert.True(r == 0, Relatorios.Ler(rel));
        }

        // A foto de cada tipo de valor volta igual, e o valor que não existia é apagado.
        [Fact]
        public void FotoDoRegistroVoltaCadaTipoComoEra()
        {
            string cam = @"HKCU\" + Chave;
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(Chave))
            {
                k.SetValue("D", unchecked((int)0xFFFFFFF0), RegistryValueKind.DWord);
                k.SetValue("Q", 1L << 40, RegistryValueKind.QWord);
                k.SetValue("S", "ação 'já' | feita", RegistryValueKind.String);
                k.SetValue("E", @"%TEMP%\x", RegistryValueKind.ExpandString);
                k.SetValue("M", new[] { "um", "dois ç" }, RegistryValueKind.MultiString);
                k.SetValue("B", new byte[] { 0, 0xAB, 7 }, RegistryValueKind.Binary);
            }
            string[] nomes = { "D", "Q", "S", "E", "M", "B", "Nenhum" };
            var fotos = nomes.ToDictionary(n => n, n => Reg.Fotografar(cam, n));
            Assert.Equal("A|", fotos["Nenhum"]);
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(Chave))
            {
                foreach (string n in nomes) k.SetValue(n, "mudado pelo teste");
            }
            var linhas = new List<string>();
            var c = new Contexto { SemHistorico = true, Saida = linhas.Add };
            foreach (string n in nomes) Reg.Restaurar(cam, n, fotos[n], c);
            foreach (string n in nomes) Assert.Equal(fotos[n], Reg.Fotografar(cam, n));
            Assert.Null(Reg.Ler(cam, "Nenhum"));
            Assert.Equal(unchecked((int)0xFFFFFFF0), Reg.Ler(cam, "D"));
            Assert.Equal(new[] { "um", "dois ç" }, (string[])Reg.Ler(cam, "M"));
            Assert.Equal(nomes.Length, linhas.Count);
            // na simulação só conta o que faria
            Reg.Restaurar(cam, "D", "V|DWord|5", new Contexto { Simulacao = true, SemHistorico = true });
            Assert.Equal(unchecked((int)0xFFFFFFF0), Reg.Ler(cam, "D"));
            Assert.Throws<FormatException>(() => Reg.Restaurar(cam, "D", "estragada", c));
        }

        // Abrir só cria quando pedido; caminho pelo nome longo da raiz vale igual.
        [Fact]
        public void AbrirCriaSoQuandoPedidoELerDaChaveQueNaoExisteDaNulo()
        {
            string cam = @"HKEY_CURRENT_USER\" + Chave + @"\Sub";
            Assert.Null(Reg.Abrir(cam, false, false));
            Assert.False(Reg.ChaveExiste(cam));
            Assert.Null(Reg.Ler(cam, "x"));
            using (RegistryKey k = Reg.Abrir(cam, true, true)) k.SetValue("x", 3);
            Assert.True(Reg.ChaveExiste(@"HKCU\" + Chave + @"\Sub"));
            Assert.Equal(3, Reg.Ler(cam, "x"));
            string sub;
            using (RegistryKey r = Reg.Raiz(cam, out sub)) r.DeleteSubKeyTree(sub, false);
            Assert.False(Reg.ChaveExiste(cam));
            Assert.Throws<ArgumentException>(() => Reg.Ler(@"HKXX\Software", "x"));
        }

        // Código de saída, saída normal e de erro juntas, linha a linha; programa que não abre: -1.
        [Fact]
        public void RodarDevolveCodigoSaidaELinhas()
        {
            string saida;
            var linhas = new List<string>();
            int cod = Sistema.Rodar("/bin/sh", "-c \"echo um; echo dois >&2; exit 3\"", out saida, linhas.Add, null);
            Assert.Equal(3, cod);
            Assert.Contains("um", saida);
            Assert.Contains("dois", saida);
            Assert.Equal(new[] { "dois", "um" }, linhas.OrderBy(x => x).ToArray());
            Assert.Equal(-1, Sistema.Rodar("programa-que-nao-existe-" + Guid.NewGuid().ToString("N"), "", out saida));
            Assert.False(string.IsNullOrEmpty(saida));
        }

        // O histórico ganha a linha com data e hora; SemHistorico deixa de fora, mas a saída recebe igual.
        [Fact]
        public void LogDoContextoVaiParaOHistoricoSalvoSemHistorico()
        {
            var saida = new List<string>();
            new Contexto { Saida = saida.Add }.Log("linha anotada");
            new Contexto { SemHistorico = true, Saida = saida.Add }.Log("linha fora");
            new Contexto().Log("sem saída");
            string[] hist = File.ReadAllLines(Path.Combine(Sistema.PastaDados, "historico.log"));
            Assert.Equal(2, hist.Length);
            Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d  linha anotada$", hist[0]);
            Assert.EndsWith("  sem saída", hist[1]);
            Assert.Equal(new[] { "linha anotada", "linha fora" }, saida);
            Assert.StartsWith(pasta, Sistema.PastaAntiga);
        }

        // O passo sem números deixa a barra onde ela estava.
        [Fact]
        public void PassoSoComTextoMantemABarra()
        {
            var passos = new List<string>();
            var c = new Contexto((t, a, n) => passos.Add(t + " " + a + "/" + n), null);
            c.Passo("um", 2, 5);
            c.Passo("texto");
            Assert.Equal(new[] { "um 2/5", "texto 2/5" }, passos);
        }
    }
}
