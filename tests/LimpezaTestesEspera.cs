using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using Microsoft.Win32;
using Xunit;

namespace CydaZo.Testes
{
    // The uninstaller, leftovers and quarantine jobs: Desinstalador, Sobras and Quarentena read
    // Maquina (CydaZo.cs, which waits for CantoDaTela and the FPS files), Quarentena also reads
    // Ferramentas and ControleCelular, and the jobs kept in Programa build only with Programa.cs.
    // tests/CydaZo.Testes.csproj leaves this file out until then.
    public partial class LimpezaTestes
    {
        static object NoPrograma(string metodo, params object[] args)
        {
            MethodInfo m = typeof(Analisador).Assembly.GetType("CydaZo.Programa", true)
                .GetMethod(metodo, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public);
            try { return m.Invoke(null, args); }
            catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); throw; }
        }

        // --teste-desinstalar: a lista lida do registro (no Mono, o registro em arquivos)
        [Fact]
        public void DesinstaladorLeAListaDoRegistro()
        {
            string n = "CydaZoTesteLista" + Guid.NewGuid().ToString("N").Substring(0, 8);
            string b = PastaTemp();
            try
            {
                Registrar(n, new Dictionary<string, object> { { "DisplayName", n + " App" }, { "DisplayVersion", "2.1" }, { "Publisher", "Editora" },
                    { "InstallLocation", "\"" + b + "\\\"" }, { "UninstallString", "\"" + b + "\\unins.exe\"" }, { "InstallDate", "20240131" },
                    { "DisplayIcon", b + "\\app.exe,0" } });
                using (RegistryKey k = Reg.Abrir(Lista + n, true, false)) k.SetValue("EstimatedSize", 2048, RegistryValueKind.DWord);
                Registrar(n + "Sis", new Dictionary<string, object> { { "DisplayName", n + " Sistema" }, { "UninstallString", "x.exe" } });
                using (RegistryKey k = Reg.Abrir(Lista + n + "Sis", true, false)) k.SetValue("SystemComponent", 1, RegistryValueKind.DWord);
                Registrar(n + "Upd", new Dictionary<string, object> { { "DisplayName", n + " Update" }, { "UninstallString", "x.exe" }, { "ParentKeyName", n } });
                Registrar(n + "SemDesinst", new Dictionary<string, object> { { "DisplayName", n + " Sem" } });

                List<ProgramaInstalado> lista = Desinstalador.Listar();
                Assert.Equal(new[] { n + " App" }, lista.Where(x => x.Nome.StartsWith(n)).Select(x => x.Nome).ToArray());
                ProgramaInstalado p = lista.First(x => x.Nome == n + " App");
                Assert.Equal(Lista + n, p.Chave, ignoreCase: true);
                Assert.Equal("2.1", p.Versao);
                Assert.Equal("Editora", p.Editor);
                Assert.Equal(b, p.Local);
                Assert.Equal(2048, p.TamanhoKB);
                Assert.Equal(new DateTime(2024, 1, 31), p.InstaladoEm);
                Assert.True(p.DoUsuario && !p.Protegido && !p.Msi);

                // O ícone só conta quando o arquivo existe.
                Assert.Null(Desinstalador.CaminhoDoIcone(p));
                File.WriteAllBytes(Path.Combine(b, "app.exe"), new byte[10]);
                p.Icone = "\"" + Path.Combine(b, "app.exe") + "\",0";
                Assert.Equal(Path.Combine(b, "app.exe"), Desinstalador.CaminhoDoIcone(p));
            }
            finally
            {
                foreach (string s in new[] { "", "Sis", "Upd", "SemDesinst" }) ApagarChave(n + s);
                Apagar(b);
            }
        }

        [Theory]
        [InlineData("MsiExec.exe /I{12345678-1234-1234-1234-1234567890AB}", true, "msiexec.exe", "/x {12345678-1234-1234-1234-1234567890AB}")]
        [InlineData("\"C:\\Program Files\\Exemplo\\uninst.exe\" /S --x", false, @"C:\Program Files\Exemplo\uninst.exe", "/S --x")]
        [InlineData(@"C:\Program Files\Sem Aspas\unins000.exe /SILENT", false, @"C:\Program Files\Sem Aspas\unins000.exe", "/SILENT")]
        [InlineData(@"C:\App\remover.exe", false, @"C:\App\remover.exe", "")]
        public void SepararComandoDeDesinstalar(string comando, bool msi, string exe, string argumentos)
        {
            string e, a;
            Desinstalador.Separar(new ProgramaInstalado { ComandoDesinstalar = comando, Msi = msi }, out e, out a);
            Assert.Equal(exe, e);
            Assert.Equal(argumentos, a);
        }

        [Fact]
        public void DesinstalarEmSimulacaoSoMostraODesinstalador()
        {
            var log = new List<string>();
            bool saiu = Desinstalador.Desinstalar(new ProgramaInstalado { Nome = "X", Chave = Lista + "CydaZoNaoExiste", ComandoDesinstalar = "\"/nao/existe/unins.exe\" /S" }, Ctx(log, true), null);
            Assert.False(saiu);
            Assert.Single(log);
            Assert.Contains("desinstalador: /nao/existe/unins.exe /S", log[0]);
        }

        [Fact]
        public void RestosAchaAPastaQueFicouENuncaUmaPastaDoSistema()
        {
            string b = PastaTemp();
            try
            {
                string pasta = Path.Combine(b, "Programa Que Saiu");
                Directory.CreateDirectory(pasta);
                File.WriteAllBytes(Path.Combine(pasta, "resto.dat"), new byte[5000]);
                var restos = Desinstalador.Restos(new ProgramaInstalado { Nome = "Programa Que Saiu " + Guid.NewGuid().ToString("N"), Local = pasta });
                Assert.Equal(pasta, restos.Single().Item1);
                Assert.Equal(5000, restos.Single().Item2);

                foreach (string sistema in new[] { Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), Path.GetTempPath(), "/",
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) })
                    Assert.Empty(Desinstalador.Restos(new ProgramaInstalado { Nome = "Qualquer" + Guid.NewGuid().ToString("N"), Local = sistema }));

                var log = new List<string>();
                Desinstalador.RemoverRestos(new List<Tuple<string, long>> { Tuple.Create(pasta, 5000L), Tuple.Create(pasta + "-que-ja-sumiu", 1L) }, Ctx(log), true);
                Assert.False(Directory.Exists(pasta));
                Assert.Contains(log, l => l.Contains("já tinha sido apagada"));
                Assert.DoesNotContain(log, l => l.Contains("não deu"));
            }
            finally { Apagar(b); }
        }

        // --teste-remocao-forcada
        [Fact]
        public void RemocaoForcadaPassaNoProprioTeste()
        {
            string rel = Relatorios.Novo();
            int falhas = Desinstalador.TestarForcada(rel);
            Assert.True(falhas == 0, Relatorios.Ler(rel));
        }

        // --sobras: a entrada cujo desinstalador sumiu aparece no relatório
        [Fact]
        public void SobrasListaEntradaFantasma()
        {
            string n = "CydaZoTesteFantasma" + Guid.NewGuid().ToString("N").Substring(0, 8);
            try
            {
                Registrar(n, new Dictionary<string, object> { { "DisplayName", n }, { "UninstallString", "\"" + Path.Combine(Path.GetTempPath(), n, "unins.exe") + "\"" } });
                string texto = Sobras.Texto(Sobras.Listar(null, null));
                Assert.Contains("[alta ] entrada", texto.Split('\n').FirstOrDefault(l => l.IndexOf(Lista + n, StringComparison.OrdinalIgnoreCase) >= 0) ?? "");
            }
            finally { ApagarChave(n); }
        }

        // --teste-sobras: aqui só falham as duas conferências que dependem do Windows
        // (variável de ambiente do usuário e a pasta do Windows).
        [Fact]
        public void SobrasPassaNoProprioTesteForaDoQueDependeDoWindows()
        {
            string rel = Relatorios.Novo();
            Sobras.Testar(rel, false);
            string[] falhas = Relatorios.Ler(rel).Split('\n').Where(l => l.StartsWith("FALHA")).ToArray();
            Assert.True(falhas.All(l => l.Contains("variável de ambiente") || l.Contains("dentro do Windows")), Relatorios.Ler(rel));
            Assert.Contains("ok     entrada fantasma", Relatorios.Ler(rel));
        }

        // --teste-quarentena: a pasta vai e volta inteira; a parte das entradas usa o reg.exe e o
        // teste de cópia entre discos usa o ping.exe do Windows, que não existem aqui.
        [Fact]
        public void QuarentenaLevaAPastaEDevolveInteira()
        {
            string rel = Relatorios.Novo();
            Quarentena.Testar(rel);
            string texto = Relatorios.Ler(rel);
            Assert.Contains("ok     mover: o conteúdo está inteiro na quarentena (hash igual)", texto);
            Assert.Contains("ok     restaurar: voltou ao lugar, byte a byte (hash igual)", texto);
            Assert.Contains("ok     a quarentena REAL do senhor ficou idêntica antes e depois do teste", texto);
            string[] falhas = texto.Split('\n').Where(l => l.StartsWith("FALHA")).ToArray();
            Assert.True(falhas.All(l => l.Contains("registro:") || l.Contains("ping.exe")), texto);
        }

        // --teste-vigia: o vigia de desinstalação com o registro e as pastas de verdade (no Mono, em arquivos)
        [Fact]
        public void VigiaDeDesinstalacaoPassaNoProprioTeste()
        {
            string rel = Relatorios.Novo();
            int falhas = TesteVigia.Rodar(rel);
            Assert.True(falhas == 0, Relatorios.Ler(rel));
        }

        // --teste-limpeza-rapida: a escolha dos itens passa; a limpeza de teste para logo porque
        // aqui o TEMP do Windows não muda a pasta temporária, e ela não limpa nada.
        [Fact]
        public void LimpezaRapidaEscolheOsItensEParaSemOTempDeTeste()
        {
            string rel = Relatorios.Novo();
            int falhas = LimpezaRapida.Testar(rel);
            string texto = Relatorios.Ler(rel);
            Assert.True(falhas == 1, texto);
            Assert.Contains("ok     ficam de fora: lixeira, minidumps, cache de shaders e limpeza completa do Windows", texto);
            Assert.Contains("ok     sao exatamente 5 fora da limpeza rapida (com o cache dos navegadores)", texto);
            Assert.Contains("ERRO: System.Exception: o temporario nao virou a pasta de teste", texto);
        }

        // --teste-limpeza-completa: o item fica de fora de tudo que é automático; as categorias
        // do cleanmgr são do registro do Windows e não existem aqui.
        [Fact]
        public void LimpezaCompletaSoNaMao()
        {
            string rel = Relatorios.Novo();
            int falhas = LimpezaRapida.TestarCompleta(rel, false, false);
            string texto = Relatorios.Ler(rel);
            Assert.True(falhas == 2, texto);
            Assert.Contains("ok     vem desmarcado e so na mao", texto);
            Assert.Contains("ok     fica fora da limpeza rapida e do Otimizar agora", texto);
            Assert.Contains("FALHA  entram: instalacoes anteriores", texto);
        }

        // --teste-navegadores: perfil, senhas e favoritos nunca saem e o navegador aberto fica de
        // fora; o PC de mentira do teste é montado com caminhos do Windows (com \), que aqui não
        // viram pastas, então as conferências de achar e limpar o cache falham.
        [Fact]
        public void NavegadoresNuncaApagamPerfilNemONavegadorAberto()
        {
            string rel = Relatorios.Novo();
            LimpezaRapida.TestarNavegadores(rel);
            string texto = Relatorios.Ler(rel);
            Assert.Contains("ok     favoritos, senhas, cookies, histórico, armazenamento dos sites e o perfil do Firefox ficaram", texto);
            Assert.Contains("ok     Edge aberto: nada dele foi apagado", texto);
            Assert.Contains("ok     fica fora da limpeza rápida (Alt+L)", texto);
        }

        // --teste-icone-limpeza: o ícone é uma janela WPF e para onde o WPF carrega. Num domínio
        // novo, para não depender do que outro teste já carregou.
        static void Icone() { IconeCarregando.Testar(Relatorios.Novo()); }

        [Fact]
        public void IconeDaLimpezaParaNoWpf()
        {
            AppDomain dominio = AppDomain.CreateDomain("wpf", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                var e = Assert.ThrowsAny<Exception>(() => dominio.DoCallBack(Icone));
                Assert.True((e is FileNotFoundException || e is TypeLoadException) && e.Message.Contains("Presentation"), e.ToString());
            }
            finally { AppDomain.Unload(dominio); }
        }

        // --teste-desinstalar: sem o PowerShell nem programas instalados na máquina, o autoteste
        // do Programa cai no próprio erro; o que ele confere das regras passa.
        [Fact]
        public void TesteDesinstalarDoPrograma()
        {
            string rel = Relatorios.Novo();
            int falhas = (int)NoPrograma("TesteDesinstalar", rel, null);
            string texto = Relatorios.Ler(rel);
            Assert.True(falhas > 0, texto);
            Assert.Contains("programas listados: ", texto);
            Assert.Contains("falhas: " + falhas, texto);
        }

        // --teste-disco: a leitura pelo WMI não existe aqui; o autoteste registra o erro e conta a falha.
        [Fact]
        public void TesteDiscoDoProgramaCaiNoErroDoWmi()
        {
            string rel = Relatorios.Novo();
            int falhas = (int)NoPrograma("TesteDisco", rel);
            string texto = Relatorios.Ler(rel);
            Assert.Equal(1, falhas);
            Assert.Contains("ERRO: ", texto);
        }
    }
}
