using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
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
    }
}
