using System;
using System.IO;
using System.Linq;
using System.Threading;
using CydaZo.Stubs;
using Xunit;

namespace CydaZo.Testes
{
    // Os trabalhos do celular que esperam o ControleCelular.cs e o TesteQr.cs entrarem no build (os dois
    // esperam o Programa.cs, pelo AutoAtualizacao e pela Bandeja).
    public class CelularTestesEspera
    {
        // --teste-ponte REPORT NIVEL com a ponte local (stubs/PonteLocal) no 127.0.0.1 e uma pasta de dados
        // de teste; as variáveis voltam como estavam. No Mono o fim de cada envio da ponte espera uma thread
        // do pool, que também roda os comandos: com o pool já cheio de outros testes, a rajada de 200
        // comandos perde respostas. O pool começa largo, como no Windows (lá os envios têm threads próprias).
        static int RodarPonte(string nivel, out string relatorio)
        {
            relatorio = "";
            string pasta = Path.Combine(Path.GetTempPath(), "cydazo-ponte-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(pasta);
            string[] nomes = { "MAGO_PONTE_SIMULAR", "MAGO_PONTE_URL", "MAGO_PASTA_DADOS" };
            string[] antes = nomes.Select(Environment.GetEnvironmentVariable).ToArray();
            string rel = Relatorios.Novo();
            ThreadPool.GetMinThreads(out int trabalho, out int es);
            ThreadPool.SetMinThreads(Math.Max(trabalho, 256), Math.Max(es, 256));
            using (var ponte = new PonteLocal(0))
            {
                ponte.Iniciar();
                Environment.SetEnvironmentVariable("MAGO_PONTE_SIMULAR", "1");
                Environment.SetEnvironmentVariable("MAGO_PONTE_URL", ponte.Url);
                Environment.SetEnvironmentVariable("MAGO_PASTA_DADOS", pasta);
                try { return TestePonte.Rodar(rel, nivel); }
                finally
                {
                    relatorio = Relatorios.Ler(rel);
                    for (int i = 0; i < nomes.Length; i++) Environment.SetEnvironmentVariable(nomes[i], antes[i]);
                    ThreadPool.SetMinThreads(trabalho, es);
                    File.Delete(rel);
                    try { Directory.Delete(pasta, true); } catch { }
                }
            }
        }

        // --teste-ponte REPORT pesado: dois celulares pareiam pelo código, o segundo derruba o primeiro e o
        // token velho é recusado, 200 comandos vão e voltam, o Mago cai e volta sem parear de novo e
        // desconecta o celular.
        [Fact]
        public void PonteLevaOsCelularesEOsComandosPelaPonteLocal()
        {
            Assert.True(RodarPonte("pesado", out string rel) == 0, rel);
        }

        // --teste-ponte REPORT medio: o celular pareado manda a limpeza (simulada) e as recusas passam; a
        // contagem de energia abre a ContagemEnergia, janela WPF que aqui cai no erro do Mono.
        [Fact]
        public void PonteExecutaOQueOCelularPedeERecusaOResto()
        {
            int r = RodarPonte("medio", out string rel);
            foreach (string linha in new[] { "sem chave paga: recusa com recado claro", "sem chave paga: nada foi executado", "com chave: limpeza executa",
                "comando desconhecido é recusado", "ação de energia inválida: recusa" })
                Assert.True(rel.Contains("  OK    " + linha), rel);
            Assert.True(r == 1 && rel.Contains("FALHA desligar começa a contagem") && rel.Contains("ContagemEnergia"), rel);
        }

        // Sem MAGO_PONTE_SIMULAR, MAGO_PONTE_URL e MAGO_PASTA_DADOS o teste se recusa (2) e não mexe em nada.
        [Fact]
        public void PonteSeRecusaForaDoAmbienteDeTeste()
        {
            string simular = Environment.GetEnvironmentVariable("MAGO_PONTE_SIMULAR"), rel = Relatorios.Novo();
            Environment.SetEnvironmentVariable("MAGO_PONTE_SIMULAR", null);
            try { Assert.Equal(2, TestePonte.Rodar(rel, "leve")); Assert.StartsWith("Recusado", Relatorios.Ler(rel)); }
            finally { Environment.SetEnvironmentVariable("MAGO_PONTE_SIMULAR", simular); File.Delete(rel); }
        }

        // --teste-quarentena-celular REPORT: sobras, quarentena e o aviso de desinstalação pelo celular, com a
        // pasta de dados de teste.
        [Fact]
        public void QuarentenaPeloCelularPassaNoProprioTeste()
        {
            string dados = Path.Combine(Path.GetTempPath(), "cydazo-quarentena-" + Guid.NewGuid().ToString("N")), rel = Relatorios.Novo();
            string antes = Environment.GetEnvironmentVariable("MAGO_PASTA_DADOS");
            Directory.CreateDirectory(dados);
            Environment.SetEnvironmentVariable("MAGO_PASTA_DADOS", dados);
            try { Assert.True(Quarentena.TestarCelular(rel) == 0, Relatorios.Ler(rel)); }
            finally
            {
                Environment.SetEnvironmentVariable("MAGO_PASTA_DADOS", antes);
                File.Delete(rel);
                try { Directory.Delete(dados, true); } catch { }
            }
        }

        // --teste-qr PASTA: o TesteQr monta dois endereços pela Bandeja, que guarda campos WPF; aqui o Mono
        // recusa a Bandeja, e a leitura dos códigos de volta fica no teste do QrCodigo (CelularTestes).
        [Fact]
        public void QrDoTesteParaNaBandejaWpf()
        {
            AppDomain dominio = AppDomain.CreateDomain("qr", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                var e = Assert.ThrowsAny<Exception>(() => dominio.DoCallBack(RodarQr));
                Assert.True((e is TypeLoadException || e is FileNotFoundException) && e.Message.Contains("Presentation"), e.ToString());
            }
            finally { AppDomain.Unload(dominio); }
        }

        static void RodarQr() { TesteQr.Rodar(Path.Combine(Path.GetTempPath(), "cydazo-qr-" + Guid.NewGuid().ToString("N"))); }
    }
}
