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

        const string Gratis = @"Software\CydaZoTesteGratis";
        const string Run = @"Software\Microsoft\Windows\CurrentVersion\Run";
        const string NomeInicio = "ZzCydaZoTesteNucleo";

        public NucleoTestes()
        {
            Environment.SetEnvironmentVariable("MAGO_PASTA_DADOS", pasta);
            Directory.CreateDirectory(pasta);
            // o servidor de licenças é uma porta fechada do 127.0.0.1: recado nenhum sai daqui
            File.WriteAllText(Path.Combine(pasta, "api-url.txt"), "http://127.0.0.1:9/api/mago");
            Limpar();
        }

        public void Dispose()
        {
            Limpar();
            Environment.SetEnvironmentVariable("MAGO_PASTA_DADOS", antes);
            Environment.SetEnvironmentVariable("MAGO_NOME_INICIO", null);
            try { Directory.Delete(pasta, true); } catch { }
        }

        static void Limpar()
        {
            Registry.CurrentUser.DeleteSubKeyTree(Chave, false);
            Registry.CurrentUser.DeleteSubKeyTree(Gratis, false);
            Registry.LocalMachine.DeleteSubKeyTree(Gratis, false);
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(Run)) k.DeleteValue(NomeInicio, false);
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run"))
                k.DeleteValue(NomeInicio, false);
        }


        // --teste-historico
        [Fact]
        public void HistoricoMigradoPassaNoProprioTeste()
        {
            string rel;
            Assert.True(Relatorios.Rodar(r => TesteHistoricoMigrado.Rodar(r, "todos"), out rel) == 0, rel);
        }

        // --teste-gratis: tudo passa (1500 mudanças anotadas e desfeitas no registro do Mono) menos
        // o nome do processador, que só o registro do Windows tem
        [Fact]
        public void TesteGratisSoFalhaNoProcessadorQueVemDoRegistroDoWindows()
        {
            string rel;
            int falhas = Relatorios.Rodar(TesteTesteGratis.Rodar, out rel);
            Assert.True(falhas == 1 && rel.Contains("FALHA  neste PC o processador vem do registro ()"), rel);
            Assert.Contains("ok     1500 mudanças anotadas, 1500 desfeitas", rel);
        }

        // --preparar-teste-gratis e --desfazer-teste: o caminho do desfazer pelo registro. Duas
        // mudanças anotadas no Backup (HKLM e HKCU) e a tarefa do vencimento devolve as duas.
        [Fact]
        public void PrepararAnotaDuasMudancasEODesfazerDaTarefaDevolveORegistro()
        {
            string rel;
            Assert.True(Relatorios.Rodar(PrepararTesteGratis.Rodar, out rel) == 0, rel);
            Assert.EndsWith("ANOTADAS=2", rel);
            Assert.Equal(1, Reg.Ler(@"HKLM\SOFTWARE\CydaZoTesteGratis", "Otimizacao"));
            Assert.Equal(1, Reg.Ler(@"HKCU\Software\CydaZoTesteGratis", "Otimizacao"));
            // a pasta já tem anotações: preparar de novo se recusa
            Assert.Equal(1, Relatorios.Rodar(PrepararTesteGratis.Rodar, out rel));
            Assert.StartsWith("PAREI", rel);

            Assert.Equal(0, TarefaDoTeste.DesfazerPelaTarefa("MAGO-NUCL-0001"));
            Assert.Null(Reg.Ler(@"HKLM\SOFTWARE\CydaZoTesteGratis", "Otimizacao"));
            Assert.Null(Reg.Ler(@"HKCU\Software\CydaZoTesteGratis", "Otimizacao"));
            Backup.Recarregar();
            Assert.Empty(Backup.Chaves());
            Assert.True(TesteGratis.JaDesfeito("MAGO-NUCL-0001"));
            Assert.Matches(@"^MAGO-NUCL-0001\|[^|]+\|2\|tarefa$", File.ReadAllText(Path.Combine(pasta, "teste-desfeito.txt")).Trim());
        }

        // --montar-script-teste REL CHAVE EXPIRA PASTA: o .ps1 que a tarefa roda quando o teste grátis vence,
        // com os três itens que o Programa monta
        [Fact]
        public void MontarScriptVoltaCadaItemDoBackup()
        {
            var itens = new[] {
                new KeyValuePair<string, string>(@"REG|HKCU\Software\CydaZoTesteScript|Novo", "A|"),
                new KeyValuePair<string, string>(@"REG|HKCU\Software\CydaZoTesteScript|Numero", "V|DWord|7"),
                new KeyValuePair<string, string>(@"REG|HKCU\Software\CydaZoTesteScript|Texto", "V|String|" + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("olá 'mundo'"))) };
            string s = TarefaDoTeste.MontarScript("MAGO-D'OR-0001", DateTime.Parse("2026-10-01T21:30:00-03:00", null, System.Globalization.DateTimeStyles.RoundtripKind).ToUniversalTime(),
                pasta, "C:\r\nao\\existe\\CydaZo.exe", itens, null, null);
            string cam = "Registry::HKEY_CURRENT_USER\\Software\\CydaZoTesteScript";
            Assert.Contains("$chave = 'MAGO-D''OR-0001'", s);
            Assert.Contains("$pasta = '" + pasta + "'", s);
            Assert.Contains("try { Remove-ItemProperty -LiteralPath '" + cam + "' -Name 'Novo' -ErrorAction SilentlyContinue } catch { }", s);
            Assert.Contains("New-ItemProperty -LiteralPath '" + cam + "' -Name 'Numero' -PropertyType DWord -Value 7 -Force", s);
            Assert.Contains("-Name 'Texto' -PropertyType String -Value ([Text.Encoding]::UTF8.GetString([Convert]::FromBase64String('b2zDoSAnbXVuZG8n')))", s);
            Assert.Contains("$expira = [datetime]::Parse('2026-10-02T00:30:00.0000000Z', $null, 'RoundtripKind')", s);
            Assert.Contains("a tarefa do Windows desfez 3 mudanças", s);
            Assert.Contains("$url = 'http://127.0.0.1:9/api/mago'", s);
        }

        // --teste-aviso: sem o servidor de mentira dele (recados, derrubar), para logo no começo
        [Fact]
        public void TesteAvisoSemOServidorDeMentiraParaNoComeco()
        {
            string rel;
            Assert.Equal(1, Relatorios.Rodar(r => TesteAvisoDesfazer.Rodar(r, "http://127.0.0.1:9"), out rel));
            Assert.StartsWith("PAREI: o servidor de mentira não respondeu em http://127.0.0.1:9", rel);
        }

        // --teste-avisos: as regras de quando avisar passam; a janela do aviso é WPF, que o Mono não carrega
        [Fact]
        public void TesteAvisosParaSoNaJanelaWpf()
        {
            string rel;
            int falhas = Relatorios.Rodar(r => TesteAvisos.Rodar(r, "todos"), out rel);
            Assert.True(falhas == 1 && rel.Contains("FALHA exceção: System.TypeLoadException") && rel.Contains("PresentationCore"), rel);
            Assert.Contains("RESULTADO: 19 ok, 1 falha(s)", rel);
        }

        // --teste-inicio-admin: como administrador, a tarefa agendada é do schtasks.exe, que só o
        // Windows tem; sem administrador, recusa. Nada fica ligado no fim.
        [Fact]
        public void TesteInicioAdminCaiNoSchtasksQueSoOWindowsTem()
        {
            string rel;
            int falhas = Relatorios.Rodar(TesteInicioAdmin.Rodar, out rel);
            if (Sistema.EhAdmin())
                Assert.True(falhas == 10 && rel.Contains("ApplicationName='schtasks.exe'") && rel.Contains("ok     sem Run: nao cria tarefa"), rel);
            else
                Assert.True(falhas == 1 && rel.Contains("FALHA  precisa de administrador"), rel);
            Assert.False(InicioAutomatico.TemRun());
            Environment.SetEnvironmentVariable("MAGO_NOME_INICIO", null);
        }

        // --registrar-inicio: liga com o Windows pela chave Run (a tarefa elevada é do schtasks.exe)
        [Fact]
        public void RegistrarInicioLigaPelaChaveRunApontandoParaACopiaFixa()
        {
            Environment.SetEnvironmentVariable("MAGO_NOME_INICIO", NomeInicio);
            Assert.Equal(0, Instalacao.RegistrarInicio());
            Assert.Equal("\"" + Instalacao.ExeFixo + "\" --bandeja", Reg.Ler(@"HKCU\" + Run, NomeInicio));
            // num teste nada é copiado para a cópia fixa
            Assert.True(Instalacao.Teste);
            Assert.False(File.Exists(Instalacao.CaminhoFixo));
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

        // O passo simulado vai para o histórico sem chegar ao relatório do cliente como feito.
        [Fact]
        public void PassoSimuladoNaoChegaAoRelatorio()
        {
            Ferramentas.BackupDoRegistro(new Contexto { Simulacao = true });
            Assert.Single(File.ReadAllLines(Path.Combine(Sistema.PastaDados, "historico.log")));
            Assert.Empty(Relatorio.AcoesDoHistorico(DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1)));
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

        // Aplicar de novo não troca a foto de antes; a simulação não grava nem anota; desfazer
        // devolve o valor de antes e tira a anotação.
        [Fact]
        public void RegPassoGuardaSoAFotoDeAntesEDesfazPeloBackup()
        {
            string cam = @"HKCU\" + Chave;
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(Chave)) k.SetValue("V", 7);
            var linhas = new List<string>();
            var c = new Contexto { SemHistorico = true, Saida = linhas.Add };
            RegPasso.Dword(cam, "V", 5).Aplicar(new Contexto { Simulacao = true, SemHistorico = true });
            Assert.Equal(7, Reg.Ler(cam, "V"));
            Assert.Empty(Backup.Chaves());
            RegPasso.Dword(cam, "V", 1).Aplicar(c);
            RegPasso.Dword(cam, "V", 2).Aplicar(c);
            Assert.Equal(true, RegPasso.Dword(cam, "V", 2).Aplicado());
            RegPasso.Dword(cam, "V", 2).Aplicar(c);
            Assert.StartsWith("  ja estava", linhas.Last());
            Backup.Recarregar();
            Assert.Equal(new[] { "REG|" + cam + "|V" }, Backup.Chaves());
            Assert.Equal("V|DWord|7", Backup.Pegar("REG|" + cam + "|V"));
            // a simulação do desfazer não mexe nem esquece a anotação
            Backup.Restaurar("REG|" + cam + "|V", new Contexto { Simulacao = true, SemHistorico = true });
            Assert.Equal(2, Reg.Ler(cam, "V"));
            Assert.True(Backup.Tem("REG|" + cam + "|V"));
            RegPasso.Dword(cam, "V", 2).Reverter(c);
            Assert.Equal(7, Reg.Ler(cam, "V"));
            Backup.Recarregar();
            Assert.Empty(Backup.Chaves());
            RegPasso.Dword(cam, "V", 2).Reverter(c);
            Assert.StartsWith("  nada a desfazer", linhas.Last());
        }

        // Anotação que ninguém sabe desfazer estoura e fica; sem onde gravar, VerificarGravacao estoura.
        [Fact]
        public void BackupRecusaOQueNaoSabeDesfazerEAPastaQueNaoGrava()
        {
            Backup.Guardar("XYZ|algo", "foto");
            Assert.Throws<InvalidOperationException>(() => Backup.Restaurar("XYZ|algo", new Contexto { SemHistorico = true }));
            Backup.Recarregar();
            Assert.Equal("foto", Backup.Pegar("XYZ|algo"));
            Backup.Remover("XYZ|algo");
            Assert.False(File.Exists(Backup.ArquivoDaChave("XYZ|algo")));
            File.WriteAllText(Path.Combine(pasta, "arquivo"), "");
            Environment.SetEnvironmentVariable("MAGO_PASTA_DADOS", Path.Combine(pasta, "arquivo"));
            Assert.ThrowsAny<IOException>(() => Backup.VerificarGravacao());
            Environment.SetEnvironmentVariable("MAGO_PASTA_DADOS", pasta);
            Backup.VerificarGravacao();
        }

        // Desligar da inicialização grava o StartupApproved como o Windows; o Backup devolve igual.
        [Fact]
        public void InicializacaoDesligaELigaPeloStartupApprovedEDesfazPeloBackup()
        {
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(Run)) k.SetValue(NomeInicio, "\"/bin/sh\" -c true");
            ItemInicio it = Inicializacao.Listar().Single(x => x.Nome == NomeInicio);
            Assert.True(it.Ativo && it.ArquivoExiste && !it.PrecisaAdmin && it.Exe == "/bin/sh");
            string foto = Reg.Fotografar(it.ChaveAprovado, it.NomeAprovado);
            var c = new Contexto { SemHistorico = true };
            Inicializacao.Definir(it, false, c);
            Assert.False(Inicializacao.Listar().Single(x => x.Nome == NomeInicio).Ativo);
            Assert.Equal(3, ((byte[])Reg.Ler(it.ChaveAprovado, it.NomeAprovado))[0]);
            Inicializacao.Definir(it, true, c);
            Assert.True(Inicializacao.Listar().Single(x => x.Nome == NomeInicio).Ativo);
            Backup.Restaurar("REG|" + it.ChaveAprovado + "|" + it.NomeAprovado, c);
            Assert.Equal(foto, Reg.Fotografar(it.ChaveAprovado, it.NomeAprovado));
            Assert.Equal(@"C:\Program Files\X\app.exe", Inicializacao.ExtrairExe(@"C:\Program Files\X\app.exe /min"));
            Assert.Equal(@"C:\Pasta X\a b.exe", Inicializacao.ExtrairExe(@"""C:\Pasta X\a b.exe"" --bandeja"));
            Assert.Equal(@"C:\Windows\drivers\x.sys", Inicializacao.ExtrairExe(@"C:\Windows\drivers\x.sys -k"));
        }
    }
}
