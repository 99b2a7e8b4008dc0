using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.Win32;
using Xunit;

namespace CydaZo.Testes
{
    // Ajustes, Modo Jogo e drivers: cada modo de linha de comando pela classe que o Main chama.
    public class AjustesTestes
    {

        static AjustesTestes()
        {
            // O backup e o estado do Modo Jogo vão para uma pasta de teste, nunca para a do usuário.
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("MAGO_PASTA_DADOS")))
                Environment.SetEnvironmentVariable("MAGO_PASTA_DADOS", Path.Combine(Path.GetTempPath(), "cydazo-ajustes-" + Guid.NewGuid().ToString("N")));
        }

        static Contexto Ctx(bool simulacao, List<string> log = null)
        {
            return new Contexto { Simulacao = simulacao, SemHistorico = true, Saida = l => { if (log != null) log.Add(l); } };
        }


        // As chaves de cada caminho que ainda não existem: o teste as apaga no fim, se ficarem vazias.
        static List<KeyValuePair<string, string>> Faltam(IEnumerable<string> caminhos)
        {
            var l = new List<KeyValuePair<string, string>>();
            foreach (string caminho in caminhos.Distinct())
            {
                string[] partes = caminho.Split('\\');
                for (int i = 2; i <= partes.Length; i++)
                {
                    string c = string.Join("\\", partes.Take(i));
                    if (!Reg.ChaveExiste(c)) { l.Add(new KeyValuePair<string, string>(caminho, c)); break; }
                }
            }
            return l;
        }

        // De baixo para cima, só as vazias: o que outro teste gravou ao lado fica.
        static void ApagarVazias(List<KeyValuePair<string, string>> faltavam)
        {
            foreach (var f in faltavam)
                for (string c = f.Key; c.Length >= f.Value.Length; c = c.Substring(0, c.LastIndexOf('\\')))
                {
                    using (RegistryKey k = Reg.Abrir(c, false, false))
                    {
                        if (k == null) continue;
                        if (k.SubKeyCount > 0 || k.ValueCount > 0) break;
                    }
                    string sub;
                    using (RegistryKey raiz = Reg.Raiz(c, out sub)) raiz.DeleteSubKey(sub, false);
                }
        }

        // --listar-ajustes: cada ajuste sai com categoria, nome, risco e estado, sem "erro".
        [Fact]
        public void ListarAjustesDaOEstadoDeCadaUm()
        {
            List<Ajuste> todos = Catalogo.Todos();
            var linhas = todos.Select(x =>
            {
                string estado;
                try { estado = x.LerEstado().ToString(); }
                catch (Exception ex) { estado = "erro " + ex.Message; }
                return x.Categoria + " | " + x.Nome + " | " + x.Risco + " | " + estado;
            }).ToList();
            Assert.True(linhas.All(l => !l.Contains("| erro ")), string.Join("\n", linhas));
            Assert.Equal(todos.Count, todos.Select(a => a.Id).Distinct().Count());
            // a volta da tela (Tela.Capturas) aplica este; o DLSS 5 saiu do catálogo (TesteDlss5)
            Assert.Contains(todos, a => a.Id == "g.nvidia.telemetria");
            Assert.DoesNotContain(todos, a => a.Id == "g.nvidia.dlss5");
        }

        // --teste-simulacao
        [Fact]
        public void TesteSimulacaoPassa()
        {
            string rel = Relatorios.Novo();
            int falhas = (int)Relatorios.Programa("TesteSimulacao", rel);
            string texto = Relatorios.Ler(rel);
            // aqui só a limpeza (Lixeira, cleanmgr) cai no próprio caminho de erro; os ajustes não
            Assert.True(!texto.Contains("FALHA") && !texto.Contains("    ERRO:"), texto);
            Assert.True(falhas == System.Text.RegularExpressions.Regex.Matches(texto, "ERRO em |ERRO DNS").Count, texto);
        }

        // --teste-real REL ids
        [Fact]
        public void TesteRealAplicaEVoltaORegistro()
        {
            string rel = Relatorios.Novo();
            string[] ids = { "v.animacoes", "p.anuncios" };
            var regs = Catalogo.Todos().Where(a => ids.Contains(a.Id)).SelectMany(a => a.Passos.OfType<RegPasso>()).ToList();
            var faltavam = Faltam(regs.Select(r => r.Caminho));
            try
            {
                Assert.True((int)Relatorios.Programa("TesteReal", rel, ids) == 0, Relatorios.Ler(rel));
                // desfazer apaga as anotações do que voltou
                Backup.Recarregar();
                Assert.DoesNotContain(Backup.Chaves(), k => regs.Any(r => k == "REG|" + r.Caminho + "|" + r.Nome));
            }
            finally { ApagarVazias(faltavam); }
        }

        // O estado do ajuste sai dos passos: todos, alguns, nenhum, ou nenhum que se saiba ler.
        [Fact]
        public void EstadoVemDosPassos()
        {
            // chave só deste teste: apagada antes (sobra de uma volta que parou) e depois
            const string raiz = @"HKCU\Software\CydaZoTesteAjustes";
            Action apagar = () => { string sub; using (RegistryKey r = Reg.Raiz(raiz, out sub)) r.DeleteSubKeyTree(sub, false); };
            apagar();
            var um = RegPasso.Dword(raiz, "Um", 1);
            var dois = RegPasso.Dword(raiz, "Dois", 2);
            var semLeitura = new ComandoPasso { Rotulo = "x", Checar = () => null, Exe = "nada.exe", ArgsAplicar = "" };
            var a = new Ajuste { Id = "t", Passos = new List<IPasso> { um, dois, semLeitura } };
            try
            {
                Assert.Equal(Estado.NaoAplicado, a.LerEstado());
                um.Aplicar(Ctx(false));
                Assert.Equal(Estado.Parcial, a.LerEstado());
                dois.Aplicar(Ctx(false));
                Assert.Equal(Estado.Aplicado, a.LerEstado());
                Assert.Equal(Estado.Indisponivel, new Ajuste { Passos = new List<IPasso> { semLeitura } }.LerEstado());
            }
            finally
            {
                um.Reverter(Ctx(false));
                dois.Reverter(Ctx(false));
                apagar();
            }
        }

        // Os passos que rodam ferramentas do Windows: sem elas, ficam sem estado e não anotam nada.
        [Fact]
        public void PassosDeFerramentaSemAFerramentaNaoAnotam()
        {
            Backup.Recarregar();
            int anotadas = Backup.Chaves().Count;
            var log = new List<string>();
            BcdPasso.Esquecer();
            foreach (IPasso p in new IPasso[] { new BcdPasso("disabledynamictick", "Yes"), new PlanoEnergiaPasso(), new UltimoAcessoPasso() })
            {
                Assert.Null(p.Aplicado());
                p.Aplicar(Ctx(false, log));
                p.Reverter(Ctx(false, log));
            }
            Assert.Contains(log, l => l.Contains("nao consegui ler o boot"));
            Assert.Contains(log, l => l.Contains("nao consegui ler o plano de energia"));
            Backup.Recarregar();
            Assert.Equal(anotadas, Backup.Chaves().Count);
        }

        // Serviço e hibernação desligados de verdade anotam o que eram (a simulação, nada), a tarefa do
        // teste grátis sabe voltar o serviço, e desfazer volta pelo sc/powercfg e apaga a anotação.
        [Fact]
        public void ServicoEHibernacaoAnotamOQueEram()
        {
            string[,] valores = { { @"HKLM\SYSTEM\CurrentControlSet\Services\SysMain", "Start" },
                { @"HKLM\SYSTEM\CurrentControlSet\Services\SysMain", "DelayedAutostart" }, { @"HKLM\SYSTEM\CurrentControlSet\Control\Power", "HibernateEnabled" } };
            var faltavam = Faltam(new[] { valores[0, 0], valores[2, 0] });
            var antes = Enumerable.Range(0, 3).Select(i => Reg.Fotografar(valores[i, 0], valores[i, 1])).ToList();
            var log = new List<string>();
            try
            {
                for (int i = 0; i < 3; i++) using (RegistryKey k = Reg.Abrir(valores[i, 0], true, true)) k.SetValue(valores[i, 1], i == 0 ? 2 : 1);
                var passos = Catalogo.Todos().Where(a => a.Id == "d.sysmain" || a.Id == "a.hibernacao").SelectMany(a => a.Passos).ToList();
                foreach (IPasso p in passos) p.Aplicar(Ctx(true, log));
                Assert.False(Backup.Tem("SVC|SysMain") || Backup.Tem("HIBER"));
                foreach (IPasso p in passos) p.Aplicar(Ctx(false, log));
                Assert.Equal("2|1", Backup.Pegar("SVC|SysMain"));
                Assert.Equal("on", Backup.Pegar("HIBER"));
                Assert.Contains("sc.exe config 'SysMain' start= delayed-auto", TarefaDoTeste.LinhaDeVolta("SVC|SysMain", "2|1"));
                foreach (string chave in new[] { "SVC|SysMain", "HIBER" }) Backup.Restaurar(chave, Ctx(false, log));
                Assert.Contains("  volta: sc.exe config SysMain start= delayed-auto", log);
                Assert.Contains("  volta: powercfg.exe /hibernate on", log);
                Assert.False(Backup.Tem("SVC|SysMain") || Backup.Tem("HIBER"));
            }
            finally
            {
                foreach (string chave in new[] { "SVC|SysMain", "HIBER" }) if (Backup.Tem(chave)) Backup.Remover(chave);
                for (int i = 0; i < 3; i++) Reg.Restaurar(valores[i, 0], valores[i, 1], antes[i], Ctx(false));
                ApagarVazias(faltavam);
            }
        }

        // --teste-modojogo REL
        [Fact]
        public void TesteModoJogoPassa()
        {
            string rel = Relatorios.Novo();
            Assert.True((int)Relatorios.Programa("TesteModoJogo", rel, null) == 0, Relatorios.Ler(rel));
        }

        // Modo Jogo de verdade: cala as notificações, anota o estado, e desativar volta como estava.
        [Fact]
        public void ModoJogoLigaEDesligaAsNotificacoes()
        {
            const string avisos = @"HKCU\Software\Microsoft\Windows\CurrentVersion\PushNotifications";
            var faltavam = Faltam(new[] { avisos });
            string antes = Reg.Fotografar(avisos, "ToastEnabled");
            var cfg = new ConfigModoJogo { Plano = false, Notificacoes = true, Update = false, Fechar = false, Memoria = false };
            var log = new List<string>();
            try
            {
                ModoJogo.EsquecerEstado();
                ModoJogo.Ativar(cfg, ModoJogo.ListarApps(), Ctx(true, log), (t, n, total) => { });
                Assert.False(ModoJogo.Ativo());
                ModoJogo.Ativar(cfg, new List<AppAberto>(), Ctx(false, log), (t, n, total) => { });
                Assert.True(ModoJogo.Ativo());
                Assert.Equal(0, Convert.ToInt32(Reg.Ler(avisos, "ToastEnabled")));
                Assert.True(DateTime.Now - ModoJogo.AtivoDesde() < TimeSpan.FromMinutes(1));
                ModoJogo.Desativar(Ctx(false, log), (t, n, total) => { });
                Assert.False(ModoJogo.Ativo());
                Assert.Equal(antes, Reg.Fotografar(avisos, "ToastEnabled"));
            }
            finally
            {
                if (ModoJogo.Ativo()) ModoJogo.Desativar(Ctx(false), (t, n, total) => { });
                ModoJogo.EsquecerEstado();
                ApagarVazias(faltavam);
            }
        }

        // A configuração do Modo Jogo volta como foi gravada, e deixa de ser a "nova".
        [Fact]
        public void ConfigDoModoJogoVoltaComoFoiGravada()
        {
            var cfg = new ConfigModoJogo { Update = false, AntiTravada = false };
            cfg.Apps.Add("Spotify.exe");
            ModoJogo.SalvarConfig(cfg);
            ConfigModoJogo lida = ModoJogo.LerConfig();
            Assert.False(lida.Nova);
            Assert.False(lida.Update || lida.AntiTravada);
            Assert.True(lida.Plano && lida.Notificacoes && lida.Fechar && lida.Memoria);
            Assert.Contains("spotify.exe", lida.Apps);
        }

        // O exe do próprio programa fica protegido mesmo com outro processo dele antes na lista (a bandeja
        // e a janela): este processo é do mesmo exe e o filho lista os abertos como a janela.
        [Fact]
        public void ModoJogoNuncaSugereFecharOProprioExe()
        {
            string script = "print(CydaZo.ModoJogo.ListarApps().First(a => a.Pids.Contains(System.Diagnostics.Process.GetCurrentProcess().Id)).Protegido);";
            var info = new ProcessStartInfo("csharp", "-r:\"" + typeof(ModoJogo).Assembly.Location + "\" -e \"" + script + "\"") { UseShellExecute = false, RedirectStandardOutput = true };
            using (Process p = Process.Start(info))
                Assert.Equal("True", p.StandardOutput.ReadToEnd().Trim());
        }

        // --jogo-op REL acao processos
        [Fact]
        public void JogoOpQualAchaOJogo()
        {
            string rel = Relatorios.Novo();
            Assert.Equal(0, (int)Relatorios.Programa("JogoOp", rel, "qual", "explorer.exe,gta5.exe"));
            Assert.Contains("JOGO=gta5.exe", Relatorios.Ler(rel));
        }

        // --teste-dlss5 REL: sem NVIDIA, o teste para na abertura dos perfis e não anota nada.
        [Fact]
        public void TesteDlss5SemNvidiaParaNaAbertura()
        {
            string rel = Relatorios.Novo();
            int falhas = TesteDlss5.Rodar(rel, "leve");
            string texto = Relatorios.Ler(rel);
            Assert.True(falhas == 2, texto);
            Assert.Contains("FALHA  abre os perfis da NVIDIA", texto);
            Assert.Contains("FALHA  erro: sem NVIDIA", texto);
            Backup.Recarregar();
            Assert.DoesNotContain(Backup.Chaves(), k => k.StartsWith("DRS|"));
        }

        // --teste-antitravada REL
        [Fact]
        public void AntiTravadaPassaNoProprioTeste()
        {
            string rel = Relatorios.Novo();
            Assert.True(AntiTravada.Testar(rel, null) == 0, Relatorios.Ler(rel));
        }

        // Quem o anti-travada abaixa vai para o histórico, na linha que o status da última partida conta.
        [Fact]
        public void AntiTravadaAnotaQuemAbaixou()
        {
            DateTime de = DateTime.Now;
            using (Process p = Process.Start(new ProcessStartInfo("sleep", "30") { UseShellExecute = false }))
                try { Assert.True((bool)typeof(AntiTravada).GetMethod("Rebaixar", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new object[] { p.Id, 80.0 })); }
                finally { typeof(AntiTravada).GetMethod("Devolver", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, null); p.Kill(); }
            string historico = Path.Combine(Sistema.PastaDados, "historico.log");
            Assert.Contains("Anti-travada: abaixei sleep.exe (80% do processador)", File.ReadAllText(historico));
            Assert.Equal(1, StatusMago.ContarRebaixados(historico, de, DateTime.Now));
        }

        // --teste-drivers REL: as regras passam; só a busca no Windows Update e o vídeo (WMI) falham aqui.
        [Fact]
        public void TesteDriversSoFalhaNoQueEhDoWindows()
        {
            string rel = Relatorios.Novo();
            int falhas = -1;
            try { falhas = TesteDrivers.Rodar(rel); } catch { }
            string texto = Relatorios.Ler(rel);
            string leve = texto.Substring(0, Math.Max(0, texto.IndexOf("--- MEDIO")));
            Assert.True(leve.Length > 0 && !leve.Contains("FALHA"), texto);
            Assert.Contains("FALHA  a busca no Windows Update funcionou", texto);
        }

        // --instalar-drivers REL: sem o Windows Update, para na busca.
        [Fact]
        public void InstalarDriversSemWindowsUpdateParaNaBusca()
        {
            string rel = Relatorios.Novo();
            int falhas = TesteInstalarDrivers.Rodar(rel);
            string texto = Relatorios.Ler(rel);
            Assert.True(falhas == 1, texto);
            Assert.Contains("FALHA  a busca no Windows Update funcionou", texto);
        }

        // --teste-energia REL: sem WMI, PowerShell e powercfg, nada é lido, e nada é anotado.
        [Fact]
        public void TesteEnergiaSemAsFerramentasNaoAnota()
        {
            string rel = Relatorios.Novo();
            int falhas = TesteEnergia.Rodar(rel);
            string texto = Relatorios.Ler(rel);
            Assert.True(falhas == 3, texto);
            Assert.Contains("FALHA  rede: economia de energia lida", texto);
            Assert.Contains("FALHA  plano de energia ativo lido", texto);
            Assert.Contains("ok     a simulação não anotou nada no histórico", texto);
        }
    }
}
