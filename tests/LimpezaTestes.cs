using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Xunit;

namespace CydaZo.Testes
{
    public class LimpezaTestes
    {
        const string Lista = @"HKCU\Software\Microsoft\Windows\CurrentVersion\Uninstall\";

        static string PastaTemp()
        {
            string p = Path.Combine(Path.GetTempPath(), "cydazo-limpeza-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(p);
            return p;
        }

        static void Apagar(string pasta)
        {
            try { if (Directory.Exists(pasta)) Directory.Delete(pasta, true); } catch { }
        }

        static void ApagarChave(string nome)
        {
            using (RegistryKey k = Reg.Abrir(Lista.TrimEnd('\\'), true, false))
                if (k != null) k.DeleteSubKeyTree(nome, false);
        }

        static void Registrar(string nome, Dictionary<string, object> valores)
        {
            using (RegistryKey k = Reg.Abrir(Lista + nome, true, true))
                foreach (var v in valores) k.SetValue(v.Key, v.Value);
        }

        static Contexto Ctx(List<string> log, bool simulacao = false)
        {
            return new Contexto { Simulacao = simulacao, SemHistorico = true, Saida = l => log.Add(l) };
        }

        // --teste-analisador (o teste do Programa monta esta mesma árvore, com junction no Windows)
        [Fact]
        public void AnalisadorSomaAArvoreSemSeguirLinkEGuardaOsMaiores()
        {
            string b = PastaTemp();
            try
            {
                Directory.CreateDirectory(Path.Combine(b, "A", "B"));
                Directory.CreateDirectory(Path.Combine(b, "C"));
                File.WriteAllBytes(Path.Combine(b, "A", "um-mega.bin"), new byte[1048576]);
                File.WriteAllBytes(Path.Combine(b, "A", "B", "tres-megas.bin"), new byte[3145728]);
                File.WriteAllBytes(Path.Combine(b, "C", "dois-megas.bin"), new byte[2097152]);
                for (int i = 0; i < 10; i++) File.WriteAllBytes(Path.Combine(b, "C", "pequeno" + i + ".txt"), new byte[1024]);
                // Armadilha: J aponta para A e não pode ser somada de novo.
                Process.Start("ln", "-s \"" + Path.Combine(b, "A") + "\" \"" + Path.Combine(b, "J") + "\"").WaitForExit();
                Assert.True(Directory.Exists(Path.Combine(b, "J", "B")));

                var vistos = new List<long>();
                ResultadoAnalise r = Analisador.Analisar(b, (parcial, caminho) => vistos.Add(parcial.BytesVistos));

                Assert.Equal(6301696, r.Raiz.Tamanho);
                Assert.Equal(new[] { "A", "C" }, r.Raiz.Filhas.Select(x => x.Nome).ToArray());
                NoPasta a = r.Raiz.Filhas[0];
                Assert.Equal(4194304, a.Tamanho);
                Assert.Equal(2, a.Arquivos);
                Assert.Equal(1048576, a.TamanhoSoltos);
                Assert.Same(r.Raiz, a.Mae);
                Assert.Equal(Path.Combine(b, "A", "B"), a.Filhas[0].Caminho);
                Assert.Equal(13, r.Arquivos);
                Assert.Equal(3, r.Pastas);
                Assert.Equal(0, r.SemAcesso);
                Assert.Equal(13, r.Maiores.Count);
                Assert.EndsWith("tres-megas.bin", r.Maiores[0].Caminho);
                Assert.Equal("dois-megas.bin", r.Maiores[1].Nome);
                Assert.True(r.Maiores.Zip(r.Maiores.Skip(1), (x, y) => x.Tamanho >= y.Tamanho).All(x => x));
            }
            finally
            {
                try { File.Delete(Path.Combine(b, "J")); } catch { }
                Apagar(b);
            }
        }

        [Fact]
        public void AnalisadorGuardaSoOsSessentaMaiores()
        {
            string b = PastaTemp();
            try
            {
                for (int i = 1; i <= 70; i++) File.WriteAllBytes(Path.Combine(b, "f" + i), new byte[i * 10]);
                ResultadoAnalise r = Analisador.Analisar(b, null);
                Assert.Equal(60, r.Maiores.Count);
                Assert.Equal(700, r.Maiores[0].Tamanho);
                Assert.Equal(110, r.Maiores[59].Tamanho);
            }
            finally { Apagar(b); }
        }

        [Theory]
        [InlineData(@"C:\", false)]
        [InlineData(@"C:\pagefile.sys", false)]
        [InlineData(@"D:\Program Files (x86)\Steam\bin\cef\cef.win64\libcef.dll", false)]
        [InlineData(@"E:\Program Files\Jogo\jogo.exe", false)]
        [InlineData(@"D:\ProgramData\algo.dat", false)]
        [InlineData(@"E:\Windows\System32\x.dll", false)]
        [InlineData(@"D:\APPS .EXE\GitHubDesktopSetup-x64.exe", true)]
        [InlineData(@"D:\Jogos\pagefile.sys", true)]
        public void LixeiraProtegeSistemaEmQualquerDisco(string caminho, bool pode)
        {
            Assert.Equal(pode, Analisador.PodeApagar(caminho));
        }

        [Fact]
        public void MandarParaLixeiraRespeitaSimulacao()
        {
            string b = PastaTemp();
            try
            {
                string arquivo = Path.Combine(b, "grande.bin");
                File.WriteAllBytes(arquivo, new byte[2048]);
                var log = new List<string>();
                Assert.False(Analisador.MandarParaLixeira(arquivo, Ctx(log, true)));
                Assert.True(File.Exists(arquivo));
                Assert.True(Analisador.MandarParaLixeira(arquivo, Ctx(log)), string.Join("\n", log));
                Assert.False(File.Exists(arquivo));
                Assert.False(Analisador.MandarParaLixeira(@"C:\Windows\explorer.exe", Ctx(log)));
            }
            finally { Apagar(b); }
        }

        // --teste-antivirus: aqui o PowerShell do Defender não existe; só a leitura do PC falha.
        [Fact]
        public void AntivirusPassaNoProprioTesteForaDaLeituraDoWindows()
        {
            string rel = Relatorios.Novo();
            Antivirus.Testar(rel, false);
            string texto = Relatorios.Ler(rel);
            string[] falhas = texto.Split('\n').Where(l => l.StartsWith("FALHA") || l.StartsWith("ERRO")).ToArray();
            Assert.True(falhas.Length == 1 && falhas[0].Contains("leu o estado do antivírus"), texto);
            Assert.Contains("ok     simulação não atualiza nem varre", texto);
        }

        // --teste-disco (no Programa): a leitura pelo WMI cai no erro dela aqui; as regras não dependem dele.
        [Fact]
        public void DiscoDesgasteZeroSoValeNoNvmeEOtimizarSoAceitaLetra()
        {
            Assert.ThrowsAny<Exception>(() => SaudeDisco.Listar());
            Assert.Null(SaudeDisco.DesgasteConfiavel("SATA", 0));
            Assert.Equal(0, SaudeDisco.DesgasteConfiavel("NVMe", 0));
            Assert.Equal(7, SaudeDisco.DesgasteConfiavel("SATA", 7));
            Assert.Null(SaudeDisco.DesgasteConfiavel("NVMe", null));

            var log = new List<string>();
            SaudeDisco.Otimizar("C:\\ & del", false, Ctx(log, true));
            SaudeDisco.Otimizar("D:", true, Ctx(log, true));
            Assert.Equal(new[] { "  letra de unidade invalida", "  defrag D: /A /V" }, log.ToArray());
        }
    }
}
