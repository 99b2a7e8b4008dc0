using System;
using System.IO;
using System.Linq;
using Xunit;

namespace CydaZo.Testes
{
    // The lights jobs, through the classes Programa.Main calls for them, with Main's arguments.
    public class LuzesTestes : IDisposable
    {
        // Several lights self-checks refuse to run (or would write into the user's data folder)
        // without MAGO_PASTA_DADOS pointing at a folder of their own.
        readonly string dados = Path.Combine(Path.GetTempPath(), "cydazo-luzes-" + Guid.NewGuid().ToString("N"));
        readonly string antes = Environment.GetEnvironmentVariable("MAGO_PASTA_DADOS");

        public LuzesTestes()
        {
            Directory.CreateDirectory(dados);
            Environment.SetEnvironmentVariable("MAGO_PASTA_DADOS", dados);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("MAGO_PASTA_DADOS", antes);
            try { Directory.Delete(dados, true); } catch { }
        }

        // A module file for the --luzes-* and --efeito-real modes, which read it before opening PawnIO.
        static string Modulo()
        {
            string arq = Path.Combine(Path.GetTempPath(), "cydazo-modulo-" + Guid.NewGuid().ToString("N") + ".bin");
            File.WriteAllBytes(arq, new byte[] { 1, 2, 3 });
            return arq;
        }

        // --teste-luzes
        [Fact]
        public void ControleDasLuzesPassaNoProprioTeste()
        {
            string rel = Relatorios.Novo();
            int falhas = TesteControleLuzes.Rodar(rel, false);
            Assert.True(falhas == 0, Relatorios.Ler(rel));
        }

        // --teste-luzes REL real: no PawnIO module nor OpenRGB here, so it stops at "não achei luzes"
        [Fact]
        public void ControleDasLuzesDeVerdadeSemDriverParaSemMexer()
        {
            string rel = Relatorios.Novo();
            int falhas = TesteControleLuzes.Rodar(rel, true);
            string texto = Relatorios.Ler(rel);
            Assert.True(falhas == 1 && texto.Contains("FALHA  não achei luzes"), texto);
        }

        // --teste-efeitos
        [Fact]
        public void EfeitosPassamNoProprioTeste()
        {
            string rel = Relatorios.Novo();
            int falhas = TesteEfeitos.Rodar(rel);
            Assert.True(falhas == 0, Relatorios.Ler(rel));
        }

        // --teste-animacoes
        [Fact]
        public void AnimacoesPassamNoProprioTeste()
        {
            string rel = Relatorios.Novo();
            int falhas = TesteAnimacoes.Rodar(rel);
            Assert.True(falhas == 0, Relatorios.Ler(rel));
        }

        // --teste-openrgb (its own fake OpenRGB server on loopback). The fake server applies each
        // write on its own thread, and the peripherals checks read it right after Aplicar returns
        // without waiting. After other lights jobs have run in this process those reads come first,
        // so the job runs in a fresh AppDomain, as it does in its own process.
        [Fact]
        public void OpenRgbPassaNoProprioTeste()
        {
            string rel = Relatorios.Novo();
            AppDomain dominio = AppDomain.CreateDomain("openrgb", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                dominio.SetData("rel", rel);
                dominio.DoCallBack(RodarOpenRgb);
                Assert.True((int)dominio.GetData("falhas") == 0, Relatorios.Ler(rel));
            }
            finally { AppDomain.Unload(dominio); }
        }

        static void RodarOpenRgb()
        {
            AppDomain.CurrentDomain.SetData("falhas", TesteOpenRgb.Rodar((string)AppDomain.CurrentDomain.GetData("rel")));
        }

        // --teste-bancada
        [Fact]
        public void BancadaPassaNoProprioTeste()
        {
            string rel = Relatorios.Novo();
            int falhas = TesteBancada.Rodar(rel);
            Assert.True(falhas == 0, Relatorios.Ler(rel));
        }

        // --teste-mapa-registro (Main passes "todos" when no level is given)
        [Fact]
        public void MapaDeLuzRegistradoPassaNoProprioTeste()
        {
            string rel = Relatorios.Novo();
            int falhas = TesteMapaRegistro.Rodar(rel, "todos");
            Assert.True(falhas == 0, Relatorios.Ler(rel));
        }

        // --teste-conflito-luzes: the pure checks pass; the heavy part copies Windows' PING.EXE,
        // which is not here, and ends in its own exception
        [Fact]
        public void ConflitoDeLuzesSoFalhaNaParteDoWindows()
        {
            string rel = Relatorios.Novo();
            int r = TesteConflitoLuzes.Rodar(rel);
            string texto = Relatorios.Ler(rel);
            var falhas = texto.Split('\n').Where(l => l.StartsWith("FALHA")).ToList();
            Assert.True(r == 1 && falhas.Count == 1 && falhas[0].StartsWith("FALHA  excecao") && texto.Contains("checagens: 11"), texto);
        }

        // --efeito-real: no lights here, so it stops before touching anything; an unknown effect
        // stops even before looking for lights
        [Fact]
        public void EfeitoRealSemLuzesOuComEfeitoDesconhecidoNaoMexe()
        {
            string mod = Modulo();
            try
            {
                string rel = Relatorios.Novo();
                int r = EfeitoReal.Rodar(rel, mod, "ArcoIrisCasado", 20, 50);
                string texto = Relatorios.Ler(rel);
                Assert.True(r == 1 && texto.Contains("FALHA  nao achei luzes"), texto);
                rel = Relatorios.Novo();
                r = EfeitoReal.Rodar(rel, mod, "Meteoro", 20, 50);
                texto = Relatorios.Ler(rel);
                Assert.True(r == 1 && texto.Contains("efeito desconhecido: Meteoro"), texto);
            }
            finally { File.Delete(mod); }
        }

        // --luzes-*: each opens PawnIO first, which is not here (no Windows, no driver)
        public static TheoryData<string> ModosDasLuzes = new TheoryData<string>
        {
            "--luzes-ler", "--luzes-teste", "--luzes-mapa", "--luzes-cor", "--luzes-pecas", "--luzes-velocidade",
            "--luzes-zonas", "--luzes-investigar", "--luzes-apagar", "--luzes-regua", "--luzes-fita",
            "--luzes-piscar", "--luzes-modos-chip", "--luzes-identificar", "--luzes-passear"
        };

        [Theory]
        [MemberData(nameof(ModosDasLuzes))]
        public void LuzesDeVerdadeSemPawnIOParamSemMexer(string modo)
        {
            string mod = Modulo();
            string rel = Relatorios.Novo();
            try
            {
                int r;
                switch (modo)
                {
                    case "--luzes-ler": r = TesteLuzes.Ler(rel, mod); break;
                    case "--luzes-teste": r = TesteLuzes.Controlado(rel, mod, 3); break;
                    case "--luzes-mapa": r = TesteLuzes.Mapa(rel, mod, 20); break;
                    case "--luzes-cor": r = TesteLuzes.CorEmTudo(rel, mod, "FF0000"); break;
                    case "--luzes-pecas": r = TesteLuzes.Pecas(rel, mod, 20); break;
                    case "--luzes-velocidade": r = TesteLuzes.Velocidade(rel, mod); break;
                    case "--luzes-zonas": r = TesteLuzes.Zonas(rel, mod, null); break;
                    case "--luzes-investigar": r = TesteLuzes.Investigar(rel, mod); break;
                    case "--luzes-apagar": r = TesteLuzes.TesteApagar(rel, mod); break;
                    case "--luzes-regua": r = TesteLuzes.Regua(rel, mod, 30); break;
                    case "--luzes-fita": r = TesteLuzes.Fita(rel, mod, 8); break;
                    case "--luzes-piscar": r = TesteLuzes.Piscar(rel, mod, 5, 15); break;
                    case "--luzes-modos-chip": r = TesteLuzes.ModosDoChip(rel, mod, "12,1E", 15, "8300FF"); break;
                    case "--luzes-identificar": r = TesteLuzes.Identificar(rel, mod); break;
                    default: r = TesteLuzes.Passear(rel, mod, 7); break;
                }
                string texto = Relatorios.Ler(rel);
                string primeira = texto.Split('\n').First(l => l.StartsWith("ok") || l.StartsWith("FALHA"));
                Assert.True(r == 1 && primeira.StartsWith("FALHA") && (primeira.Contains("PawnIO") || primeira.Contains("nao achei luzes")), texto);
            }
            finally { File.Delete(mod); }
        }
    }
}
