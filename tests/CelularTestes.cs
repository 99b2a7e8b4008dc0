using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using System.Drawing;
using System.Text;
using CydaZo.Stubs;
using Xunit;
using ZXing;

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

        // Número de peça não é velocidade: um pente de código sem velocidade, rodando no que o Windows diz, não pede XMP;
        // a velocidade que o código do kit diz (3800) é lida.
        [Fact]
        public void CheckupNaoLeNumeroDePecaComoVelocidade()
        {
            Assert.Equal(3800, CheckupJogos.VelocidadeDoCodigo("F4-3800C14D-16GTZN"));
            foreach (string codigo in new[] { "M378A5244CB0-CTD", "M378B5173QH0-CK0", "99U5471-020.A00LF" })
                Assert.Empty(CheckupJogos.Diagnosticar(new CheckupJogos.Entrada { Memorias = { new CheckupJogos.Memoria { Codigo = codigo, Nominal = 2666, Agora = 2666 } } }));
        }
    
        // O QR do pareamento (--teste-qr e o painel do celular): cada código gerado, em cada máscara, volta
        // igual quando lido da imagem; o texto que não cabe na versão 10 é recusado, não cortado.
        [Fact]
        public void QrSeLeDeVoltaEmCadaMascaraERecusaOQueNaoCabe()
        {
            var leitor = new BarcodeReader { AutoRotate = false, Options = { PossibleFormats = new[] { BarcodeFormat.QR_CODE }, TryHarder = true } };
            string[] casos = { "https://qrteste.example/app/#p=0123456789abcdef0123456789abcdef&c=AB12CD34&n=PC-DO-JO%C3%83O", "Olá, ação, coração: acentos em UTF-8", "1", new string('x', 200) };
            foreach (string caso in casos)
                for (int mascara = -1; mascara < 8; mascara++)
                {
                    QrCodigo q = QrCodigo.Gerar(caso, mascara);
                    Assert.True(mascara < 0 || q.Mascara == mascara);
                    Assert.Equal(17 + 4 * q.Versao, q.Tamanho);
                    using (var img = new Bitmap((q.Tamanho + 8) * 4, (q.Tamanho + 8) * 4))
                    {
                        using (Graphics g = Graphics.FromImage(img))
                        {
                            g.Clear(Color.White);
                            for (int y = 0; y < q.Tamanho; y++)
                                for (int x = 0; x < q.Tamanho; x++)
                                    if (q.Escuro(x, y)) g.FillRectangle(Brushes.Black, (x + 4) * 4, (y + 4) * 4, 4, 4);
                        }
                        Result lido = leitor.Decode(img);
                        Assert.True(lido != null && lido.Text == caso, "não leu de volta: " + caso + " máscara " + mascara);
                        Assert.Equal(q.Mascara, (int)lido.ResultMetadata[ResultMetadataType.QR_MASK_PATTERN]);
                    }
                }
            Assert.Equal(10, QrCodigo.Gerar(new string('x', 200)).Versao);
            Assert.Throws<ArgumentException>(() => QrCodigo.Gerar(new string('x', 300)));
        }

        [DllImport("libc", SetLastError = true)] static extern int unshare(int flags);
        [DllImport("libc", SetLastError = true)] static extern int socket(int dominio, int tipo, int protocolo);
        [DllImport("libc", SetLastError = true)] static extern int ioctl(int fd, ulong pedido, byte[] ifreq);
        [DllImport("libc")] static extern int close(int fd);

        // Roda numa thread que entra numa rede só dela (a rede do Linux é por thread): lá só existe o
        // 127.0.0.1, então nada do que o código manda sai desta máquina.
        static void SoComALoopback(Action acao)
        {
            Exception erro = null;
            var t = new Thread(() =>
            {
                try
                {
                    Assert.True(unshare(0x40000000) == 0, "unshare(CLONE_NEWNET) falhou: " + Marshal.GetLastWin32Error());
                    byte[] ifr = new byte[40];
                    ifr[0] = (byte)'l'; ifr[1] = (byte)'o';
                    int fd = socket(2, 2, 0);
                    Assert.True(ioctl(fd, 0x8913, ifr) == 0 && (ifr[16] |= 1) != 0 && ioctl(fd, 0x8914, ifr) == 0, "não subiu a loopback");
                    close(fd);
                    acao();
                }
                catch (Exception e) { erro = e; }
            });
            t.Start();
            t.Join();
            if (erro != null) throw new Exception("na rede só de loopback", erro);
        }

        // --teste-internet REPORT: as contas passam; os servidores dos jogos são apontados para o
        // 127.0.0.1 (a tabela Alvos que o Medir lê) e respondem; o DNS e a conexão com saída não existem
        // nesta rede fechada, e o teste cai no próprio erro neles.
        [Fact]
        public void InternetMedeOsAlvosNaLoopbackEAcusaOQueNaoTemSaida()
        {
            string rel = Relatorios.Novo();
            string[][] antes = InternetJogos.Alvos.Select(a => a.Hosts).ToArray();
            int r = -1;
            try
            {
                SoComALoopback(() =>
                {
                    var porta443 = new TcpListener(IPAddress.Loopback, 443);
                    porta443.Start();
                    try
                    {
                        foreach (AlvoRede a in InternetJogos.Alvos) a.Hosts = new[] { "127.0.0.1" };
                        r = TesteInternet.Rodar(rel);
                    }
                    finally { porta443.Stop(); }
                });
                string texto = Relatorios.Ler(rel);
                string medio = texto.Substring(0, texto.IndexOf("--- MEDIO"));
                Assert.True(!medio.Contains("FALHA") && medio.Split('\n').Count(l => l.StartsWith("ok ")) == 15, texto);
                Assert.True(InternetJogos.Alvos.All(a => texto.Contains("ok     " + a.Nome + " respondeu")), texto);
                Assert.Contains("FALHA  achou a conexão: nada", texto);
                Assert.Contains("FALHA  pelo menos 3 DNS responderam", texto);
                Assert.Contains("FALHA  300 perguntas ao 1.1.1.1: 0 respostas", texto);
                Assert.True(r == 4, texto);
            }
            finally
            {
                for (int i = 0; i < antes.Length; i++) InternetJogos.Alvos[i].Hosts = antes[i];
                File.Delete(rel);
            }
        }
    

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
            // Each command waits on a pool thread for the send before it: 200 at once need more than the
            // pool starts with. Mono's pool allows 200 I/O threads, so asking for more would change nothing.
            ThreadPool.GetMinThreads(out int trabalho, out int es);
            Assert.True(ThreadPool.SetMinThreads(Math.Max(trabalho, 256), es), "SetMinThreads");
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
        // recusa a Bandeja, e a leitura dos códigos de volta fica no teste do QrCodigo acima.
        [Fact]
        public void QrDoTesteParaNaBandejaWpf()
        {
            LicencaTestes.SoComWpf(RodarQr);
        }

        static void RodarQr() { TesteQr.Rodar(Path.Combine(Path.GetTempPath(), "cydazo-qr-" + Guid.NewGuid().ToString("N"))); }
    
    }
}
