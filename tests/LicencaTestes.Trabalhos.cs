using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace CydaZo.Testes
{
    // The licence, update, alert, report and support jobs.
    public partial class LicencaTestes
    {
        string ApiUrl(Servidor s)
        {
            string url = s.Url("api/chaves");
            File.WriteAllText(Path.Combine(dados, "api-url.txt"), url);
            return url;
        }

        // --licenca-op: activating against the refusing server leaves the PC unlicensed
        [Fact]
        public void LicencaOpAtivarContraOServidorQueRecusaFicaSemLicenca()
        {
            using (var s = Servidor.Licencas())
            {
                ApiUrl(s);
                string rel = Relatorios.Novo();
                Relatorios.Programa("LicencaOp", rel, "ativar", "MAGO-AAAA-BBBB-CCCC");
                Relatorios.Programa("LicencaOp", rel, "atual", "");
                Relatorios.Programa("LicencaOp", rel, "renovar", "");
                string[] linhas = File.ReadAllLines(rel);
                File.Delete(rel);
                // no signed answer: the program's own "can't reach the server" state, nothing paid
                Assert.Equal("TIPO=SemInternet PODEPAGAR=nao DIAS=0", linhas[0]);
                Assert.Equal("TIPO=SemChave PODEPAGAR=nao DIAS=0", linhas[1]);
                Assert.StartsWith("VENDEDOR=|WHATS=" + Licenciamento.WhatsDono + "|PRECISA=nao|LINK=https://wa.me/" + Licenciamento.WhatsDono + "?text=", linhas[2]);
                Assert.False(File.Exists(Path.Combine(dados, "licenca.txt")));
            }
        }

        // --teste-licenca: the program's licence self-check against the refusing stand-in
        [Fact]
        public void TesteLicencaContraOServidorQueRecusa()
        {
            using (var s = Servidor.Licencas())
            {
                string r;
                int falhas = Relatorios.Rodar(rl => (int)Relatorios.Programa("TesteLicenca", rl, s.Url("api/chaves"), "MAGO-AAAA-BBBB-CCCC", "MAGO-OUTR-OPCX-XXXX", "MAGO-BLOQ-XXXX-XXXX"), out r);
                Assert.True(falhas > 0, r);
                Assert.Contains("ok     sem arquivo = sem chave", r);
                Assert.Contains("FALHA  ativar chave livre = Ativa, pode pagar (SemInternet)", r);
                Assert.Contains("FALHA  gravou a licença assinada", r);
                // the check puts the data folder back as it found it
                Assert.False(File.Exists(Path.Combine(dados, "licenca.txt")), r);
                Assert.False(File.Exists(Path.Combine(dados, "api-url.txt")), r);
            }
        }

        // What the update site publishes, made by the test: a package and a versao.json naming it
        // with its size and SHA-256. The maker's signature can't be made here, so it is a wrong one.
        Novidade Publicar(string pasta, Servidor s, int versao)
        {
            byte[] pacote = new byte[200000];
            new Random(versao).NextBytes(pacote);
            File.WriteAllBytes(Path.Combine(pasta, "pacote.exe"), pacote);
            string sha;
            using (var h = SHA256.Create()) sha = BitConverter.ToString(h.ComputeHash(pacote)).Replace("-", "").ToLowerInvariant();
            var n = new Novidade { Versao = versao, Tamanho = pacote.Length, Url = s.Url("pacote.exe"), Sha256 = sha, Notas = "" };
            string dados = "{\"produto\":\"" + AutoAtualizacao.Produto + "\",\"versao\":" + versao + ",\"tamanho\":" + n.Tamanho + ",\"url\":\"" + n.Url + "\",\"sha256\":\"" + sha + "\",\"notas\":\"teste\"}";
            File.WriteAllText(Path.Combine(pasta, "versao.json"), "{\"dados_b64\":\"" + Convert.ToBase64String(Encoding.UTF8.GetBytes(dados)) + "\",\"assinatura\":\"" + Convert.ToBase64String(new byte[256]) + "\"}");
            Environment.SetEnvironmentVariable("MAGO_ATUALIZACAO_URL", s.Url("versao.json"));
            return n;
        }

        // the update site on 127.0.0.1, publishing the version after this one
        Servidor SiteComVersaoNova(out Novidade n)
        {
            string site = Path.Combine(dados, "site");
            Directory.CreateDirectory(site);
            var s = Servidor.Arquivos(site);
            n = Publicar(site, s, AutoAtualizacao.VersaoAtual + 1);
            return s;
        }

        // --atualizacao-op: the local versao.json is read, and refused because it is not signed by the maker
        [Fact]
        public void AtualizacaoOpLeOAvisoLocalERecusaSemAssinatura()
        {
            Novidade n;
            using (var s = SiteComVersaoNova(out n))
            {
                string rel = Relatorios.Novo();
                Assert.Equal(0, (int)Relatorios.Programa("AtualizacaoOp", rel, "procurar", new string[0]));
                Assert.Equal(0, (int)Relatorios.Programa("AtualizacaoOp", rel, "baixar", new string[0]));
                string[] linhas = File.ReadAllLines(rel);
                File.Delete(rel);
                Assert.Equal("procurar VERSAO=0 MOTIVO=assinatura nao confere", linhas[0]);
                Assert.Equal("baixar ERRO=nada para baixar: assinatura nao confere", linhas[1]);
                Assert.False(Directory.Exists(AutoAtualizacao.Pasta) && Directory.GetFiles(AutoAtualizacao.Pasta).Length > 0);

                // with the site down the notice is not there at all
                Environment.SetEnvironmentVariable("MAGO_ATUALIZACAO_URL", "http://127.0.0.1:1/versao.json");
                string motivo;
                Assert.Null(AutoAtualizacao.Procurar(out motivo));
                Assert.StartsWith("sem resposta do site", motivo);
            }
        }

        // The download the update rests on: the package named in versao.json is fetched, its size
        // and SHA-256 checked, and only then staged as CydaZoer-N.exe; a package that does not
        // match is never staged.
        [Fact]
        public async System.Threading.Tasks.Task PacoteDoAvisoEBaixadoConferidoEGuardado()
        {
            Novidade n;
            using (var s = SiteComVersaoNova(out n))
            {
                int avanco = -1;
                await AutoAtualizacao.PrepararInstaladorAsync(n, p => avanco = p, null);
                string arquivo = AutoAtualizacao.ArquivoDa(n.Versao);
                Assert.Equal(100, avanco);
                Assert.True(AutoAtualizacao.Confere(arquivo, n));
                Assert.Equal(new[] { arquivo }, Directory.GetFiles(AutoAtualizacao.Pasta));

                File.Delete(arquivo);
                var errada = new Novidade { Versao = n.Versao, Tamanho = n.Tamanho, Url = n.Url, Sha256 = new string('0', 64) };
                var e = Assert.Throws<InvalidDataException>(() => AutoAtualizacao.BaixarExe(errada, null));
                Assert.Contains("nao bate", e.Message);
                var curta = new Novidade { Versao = n.Versao, Tamanho = n.Tamanho - 1, Url = n.Url, Sha256 = n.Sha256 };
                Assert.Throws<InvalidDataException>(() => AutoAtualizacao.BaixarExe(curta, null));
                Assert.Empty(Directory.GetFiles(AutoAtualizacao.Pasta));
                // nothing prepared for this version: nothing is opened
                Assert.Throws<InvalidOperationException>(() => AutoAtualizacao.AplicarBaixada(n.Versao + 1));
            }
        }

        // --teste-instalacao
        [Fact]
        public void TesteInstalacaoPassaNoProprioTeste()
        {
            PassaNoProprioTeste(TesteInstalacao.Rodar);
        }

        // Jobs whose whole work is a WPF window stop where WPF is loaded, before doing anything.
        // Each runs in a fresh AppDomain: it meets that load itself, not what an earlier test
        // left of it (Mono fails a type once per domain).
        internal static void SoComWpf(CrossAppDomainDelegate trabalho)
        {
            AppDomain dominio = AppDomain.CreateDomain("wpf", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                var e = Assert.ThrowsAny<Exception>(() => dominio.DoCallBack(trabalho));
                Assert.True((e is FileNotFoundException || e is TypeLoadException) && e.Message.Contains("Presentation"), e.ToString());
            }
            finally { AppDomain.Unload(dominio); }
        }

        static void RenovarPix() { TesteRenovarPix.Rodar(Relatorios.Novo(), Path.GetTempPath()); }
        static void Suporte() { TesteSuporte.Rodar(Relatorios.Novo()); }
        static void AvisoDoMago() { AvisoMago.Testar(Relatorios.Novo(), false); }
        static void Canto() { CantoDaTela.Testar(Relatorios.Novo()); }
        static void FaixaJogo() { FaixaDeJogo.Testar(Relatorios.Novo()); }
        static void JanelaTeste() { Diagnostico.JanelaTeste(); }
        static void Tray() { Bandeja.Rodar(new[] { "--bandeja" }); }
        static void VigiaDeAvisos() { Avisos.RodarVigia(); }

        // --teste-renovar-pix (Pix window), --teste-suporte (support window), --teste-aviso-mago,
        // --teste-canto, --teste-faixa-de-jogo (corner notices), --janela-teste, --bandeja
        [Fact]
        public void TrabalhosDeJanelaParamNoWpf()
        {
            SoComWpf(RenovarPix);
            SoComWpf(Suporte);
            SoComWpf(AvisoDoMago);
            SoComWpf(Canto);
            SoComWpf(FaixaJogo);
            SoComWpf(JanelaTeste);
            SoComWpf(Tray);
        }

        // Renewing by Pix asks the licence server: refused there, there is no plan and no Pix,
        // and the window gets the program's own message
        [Fact]
        public void RenovacaoPixContraOServidorQueRecusa()
        {
            using (var s = Servidor.Licencas())
            {
                ApiUrl(s);
                Assert.Equal(s.Url("api/chaves/renovar"), RenovacaoPix.Url);
                bool pix;
                Assert.Null(RenovacaoPix.Planos(out pix));
                Assert.False(pix);
                var pedido = RenovacaoPix.Criar("MAGO-AAAA-BBBB-CCCC", "1m");
                Assert.Equal("recusado", pedido.Resultado);
                Assert.Equal("", pedido.CopiaCola);
                Assert.Equal("Não consegui gerar o Pix agora. Tente de novo em instantes.", RenovacaoPix.Recado(pedido.Resultado));
                Assert.Equal("", RenovacaoPix.Estado("1", "MAGO-AAAA-BBBB-CCCC"));
            }
            File.WriteAllText(Path.Combine(dados, "api-url.txt"), "http://127.0.0.1:1/api");
            Assert.Equal("sem_internet", RenovacaoPix.Criar("MAGO-AAAA-BBBB-CCCC", "1m").Resultado);
        }

        // --teste-atualizacao: winget's table is read right; winget itself is Windows-only, so
        // here the PC's own list comes back empty and the simulated upgrade only shows the command
        [Fact]
        public void TesteAtualizacaoPassaNoProprioTeste()
        {
            string r;
            int falhas = Relatorios.Rodar(rl => (int)Relatorios.Programa("TesteAtualizacao", rl, false), out r);
            Assert.True(falhas == 0, r);
            Assert.Contains("ok     LanteRix protegido: impressora LanteRix", r);
        }

        // --avisos: the alerts watcher reads the licence and the (local) update notice, then
        // its notices are WPF windows: here it stops there
        [Fact]
        public void AvisosParamNaJanelaDoAviso()
        {
            Novidade n;
            using (var s = SiteComVersaoNova(out n))
            {
                SoComWpf(VigiaDeAvisos);
            }
        }

        // --teste-pagos: paid fan and light choices hold only with the key, and come back with it
        [Fact]
        public void TestePagosPassaNoProprioTeste()
        {
            PassaNoProprioTeste(TesteRecursosPagos.Rodar);
        }

        // --teste-status
        [Fact]
        public void TesteStatusPassaNoProprioTeste()
        {
            PassaNoProprioTeste(StatusMago.Testar);
        }

        // --teste-manutencao: every rule passes; reading this PC's disks is WMI, which is Windows-only
        [Fact]
        public void TesteManutencaoSoFalhaNaLeituraDosDiscosPeloWmi()
        {
            string r;
            int falhas = Relatorios.Rodar(rl => TesteManutencaoSemanal.Rodar(rl, "todos"), out r);
            Assert.True(falhas == 1 && r.Contains("FALHA leitura real dos discos: The method or operation is not implemented."), r);
        }

        // --teste-diagnostico: the "why is my PC slow" rules pass; measuring this PC starts with a
        // Windows DLL call, where it stops here
        [Fact]
        public void TesteDiagnosticoPassaNasRegrasEParaNaMedicaoDoWindows()
        {
            string r;
            int falhas = Relatorios.Rodar(rl => Diagnostico.Testar(rl, false), out r);
            Assert.True(falhas == 1 && !r.Contains("FALHA") && r.Contains("ok     da pior para a mais leve")
                && r.Contains("ERRO: System.EntryPointNotFoundException: GlobalMemoryStatusEx"), r);
        }

        // --teste-relatorio: the service report starts by measuring the PC's memory through a
        // Windows DLL call, where it stops here
        [Fact]
        public void TesteRelatorioParaNaMedicaoDoWindows()
        {
            string r;
            int falhas = Relatorios.Rodar(rl => (int)Relatorios.Programa("TesteRelatorio", rl, dados), out r);
            Assert.True(falhas == 1 && r.StartsWith("ERRO: System.EntryPointNotFoundException: GlobalMemoryStatusEx"), r);
        }
    }
}
