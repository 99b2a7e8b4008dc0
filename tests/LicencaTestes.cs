using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace CydaZo.Testes
{
    // Licence, update, group link, tray, alerts and support jobs. Each runs through the class
    // Programa.Main calls for it, with Main's arguments, against servers on 127.0.0.1 only:
    // stubs/licencas.py (refuses everything) and python3's http.server for plain files.
    public partial class LicencaTestes : IDisposable
    {
        readonly string dados = Path.Combine(Path.GetTempPath(), "cydazo-lic-" + Guid.NewGuid().ToString("N"));
        readonly string antes = Environment.GetEnvironmentVariable("MAGO_PASTA_DADOS");

        public LicencaTestes()
        {
            Directory.CreateDirectory(dados);
            Environment.SetEnvironmentVariable("MAGO_PASTA_DADOS", dados);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("MAGO_PASTA_DADOS", antes);
            Environment.SetEnvironmentVariable("MAGO_ATUALIZACAO_URL", null);
            try { Directory.Delete(dados, true); } catch { }
        }


        static string Raiz()
        {
            for (var d = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); d != null; d = d.Parent)
                if (Directory.Exists(Path.Combine(d.FullName, "stubs"))) return d.FullName;
            throw new DirectoryNotFoundException("stubs/");
        }

        // A python3 server on a free 127.0.0.1 port, stopped on Dispose.
        sealed class Servidor : IDisposable
        {
            public readonly int Porta;
            readonly Process p;

            public Servidor(Func<int, string> argumentos)
            {
                var l = new TcpListener(IPAddress.Loopback, 0);
                l.Start();
                Porta = ((IPEndPoint)l.LocalEndpoint).Port;
                l.Stop();
                p = Process.Start(new ProcessStartInfo("python3", argumentos(Porta)) { UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true });
                for (int i = 0; i < 100; i++)
                {
                    try { using (var c = new TcpClient()) { c.Connect(IPAddress.Loopback, Porta); return; } }
                    catch (SocketException) { Thread.Sleep(100); }
                }
                throw new TimeoutException("servidor de teste nao abriu a porta " + Porta);
            }

            public string Url(string caminho) { return "http://127.0.0.1:" + Porta + "/" + caminho; }

            public static Servidor Arquivos(string pasta)
            {
                return new Servidor(porta => "-m http.server " + porta + " --bind 127.0.0.1 --directory \"" + pasta + "\"");
            }

            public static Servidor Licencas()
            {
                return new Servidor(porta => "\"" + Path.Combine(Raiz(), "stubs", "licencas.py") + "\" " + porta);
            }

            public void Dispose()
            {
                try { p.Kill(); p.WaitForExit(5000); } catch { }
                p.Dispose();
            }
        }

        // a self-check run as Main runs it, that must end with no failure
        static void PassaNoProprioTeste(Func<string, int> teste)
        {
            string r;
            Assert.True(Relatorios.Rodar(teste, out r) == 0, r);
        }


        // --teste-grupo: the program's group-link self-check. Its "site that never answers" is a
        // fixed 10.x address: a proxy on 127.0.0.1 that never answers takes its place.
        [Fact]
        public void TesteGrupoPassaNoProprioTeste()
        {
            var mudo = new TcpListener(IPAddress.Loopback, 0);
            mudo.Start();
            IWebProxy antes = WebRequest.DefaultWebProxy;
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + ((IPEndPoint)mudo.LocalEndpoint).Port);
            try
            {
                PassaNoProprioTeste(TesteGrupo.Rodar);
                // the 10.x request went to the silent proxy here, not out
                Assert.True(mudo.Pending());
            }
            finally
            {
                WebRequest.DefaultWebProxy = antes;
                mudo.Stop();
            }
        }

        // The group link comes from grupo.txt served over HTTP; anything that is not a WhatsApp
        // group invite is refused and the last good link stays.
        [Fact]
        public void LinkDoGrupoVemDoArquivoServido()
        {
            string site = Path.Combine(dados, "site");
            Directory.CreateDirectory(site);
            using (var s = Servidor.Arquivos(site))
            {
                string novo = "https://chat.whatsapp.com/Grupo0Servido0Teste";
                File.WriteAllText(Path.Combine(site, "grupo.txt"), novo + "\r\n");
                Assert.True(Grupo.AtualizarAgora(s.Url("grupo.txt")));
                Assert.Equal(novo, Grupo.Link);
                File.WriteAllText(Path.Combine(site, "grupo.txt"), "https://chat.whatsapp.com.golpe.com/Grupo0Servido0Teste");
                Assert.False(Grupo.AtualizarAgora(s.Url("grupo.txt")));
                Assert.False(Grupo.AtualizarAgora(s.Url("nao-tem.txt")));
                Assert.Equal(novo, Grupo.Link);
            }
        }
    }
}
