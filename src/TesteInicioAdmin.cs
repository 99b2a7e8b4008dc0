/*
 * Checks InicioAutomatico end to end under the test item name: it runs a series of scenarios and
 * records each result through the ok lambda. It cleans up before and after, then writes the report
 * and returns the number of failures. The test name must be set before any call that reads
 * InicioAutomatico.Nome, because Nome reads the variable on every access.
 */
using System;
using System.IO;
using System.Text;
using CydaZo;
using Microsoft.Win32;

namespace CydaZo
{
    // Conferência automática da inicialização com o Windows.
    // Só roda com admin: a tarefa que vale é a que o Windows abre elevada.
    // Anda nas pontas (leve, médio, pesado, primeira vez, caminho quebrado).
    // Depois limpa: não deixa nada marcado no PC.
    // Resultado: o relatório recebido, com uma linha por item e o total de falhas.
    public static class TesteInicioAdmin
    {
        // Confere item por item. Tudo o que ele mexe no Windows é desligado no fim.
        public static int Rodar(string relatorio)
        {
            StringBuilder sb = new StringBuilder();
            int falhas = 0;
            // Writes one report line per check, prefixed "ok     " or "FALHA  ", and increments
            // falhas only on a false check; Fim later reads the same count.
            Action<bool, string> ok = (c, t) => { sb.AppendLine((c ? "ok     " : "FALHA  ") + t); if (!c) falhas++; };
            // O nome de teste faz essa conferência mexer em outro item,
            // nunca no que o cliente ligou de verdade.
            Environment.SetEnvironmentVariable("MAGO_NOME_INICIO", "Mago Booster TESTE INICIO");
            try
            {
                // On this early return, Fim writes the report (falhas = 1) before the finally
                // block runs Limpar.
                if (!Sistema.EhAdmin())
                {
                    ok(false, "precisa de administrador");
                    return Fim(relatorio, sb, falhas);
                }
                // Confirms that Nome picked up the environment variable; otherwise the scenarios
                // below would touch the customer's real item.
                ok(InicioAutomatico.Nome == "Mago Booster TESTE INICIO", "nome de teste: " + InicioAutomatico.Nome);
                // Começa sem sobras de uma conferência anterior.
                Limpar();

                // --- LEVE: nada ligado, nada muda
                sb.AppendLine("--- LEVE: nada ligado, nada muda");
                // With no Run value, PromoverParaAdmin returns null before creating anything.
                ok(InicioAutomatico.PromoverParaAdmin() == null && !InicioAutomatico.TemTarefa() && !InicioAutomatico.TemRun(), "sem Run: nao cria tarefa");

                // --- MEDIO: ligado e aberto como admin vira uma tarefa elevada
                sb.AppendLine("--- MEDIO: ligado pela chave Run, aberto como admin");
                // Sets the Run value directly, in the same quoted-path plus --bandeja format that
                // Comando uses, but pointing at Programa.Exe.
                using (RegistryKey run = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                    run.SetValue(InicioAutomatico.Nome, "\"" + Programa.Exe + "\" --bandeja");
                // As admin, with Run set and no task, this should create the elevated task and
                // then delete the Run value.
                string promover = InicioAutomatico.PromoverParaAdmin();
                string xml = InicioAutomatico.XmlDaTarefa();
                ok(promover == null && InicioAutomatico.TemTarefa() && !InicioAutomatico.TemRun(), "trocou Run pela tarefa (" + (promover ?? "ok") + ")");
                // The XML comes from schtasks /query /xml and must contain the RunLevel, the fixed
                // path and the argument that CriarTarefa writes.
                ok(xml.Contains("HighestAvailable") && xml.Contains(Instalacao.ExeFixo) && xml.Contains("--bandeja"), "tarefa abre como administrador com --bandeja");

                // --- PESADO: tentar tudo de novo, do jeito que o cliente faria
                sb.AppendLine("--- PESADO: repetir, tarefa ja existe, desligar");
                // Once the task exists, each call returns early because TemTarefa is true, so the
                // repeats change nothing.
                for (int i = 0; i < 5; i++) InicioAutomatico.PromoverParaAdmin(); // abrir de novo várias vezes
                ok(InicioAutomatico.TemTarefa() && !InicioAutomatico.TemRun() && InicioAutomatico.Ligado(), "5 repeticoes: continua uma tarefa e nenhum Run");
                using (RegistryKey run = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                    run.SetValue(InicioAutomatico.Nome, "\"" + Programa.Exe + "\" --bandeja");
                InicioAutomatico.PromoverParaAdmin();
                // TemTarefa being true stops PromoverParaAdmin before ApagarRun, so the re-added
                // Run value survives next to the task.
                ok(InicioAutomatico.TemTarefa() && InicioAutomatico.TemRun(), "com tarefa ja criada nao mexe no Run (troca so acontece uma vez)");
                InicioAutomatico.Desligar();
                ok(!InicioAutomatico.TemTarefa() && !InicioAutomatico.TemRun(), "desligar tira os dois");

                // --- PRIMEIRA VEZ: sobe sozinho e respeita a escolha do cliente
                sb.AppendLine("--- PRIMEIRA VEZ: liga sozinho, depois respeita a escolha");
                // A unique temporary marker keeps the real MarcaDecidido file in PastaDados
                // untouched.
                string marca = Path.Combine(Path.GetTempPath(), "mago-inicio-" + Guid.NewGuid().ToString("N") + ".txt");
                try
                {
                    // Nothing is on, so Ligar creates the task (as admin) and removes Run,
                    // Ligado() makes fez true, and the marker is written.
                    bool ligou = InicioAutomatico.LigarNaPrimeiraVez(marca);
                    ok(ligou && InicioAutomatico.TemTarefa() && !InicioAutomatico.TemRun() && File.Exists(marca), "primeira vez como admin: liga pela tarefa elevada e grava a marca");
                    InicioAutomatico.Desligar();
                    bool ligouDenovo = false;
                    // The marker already exists, so each call returns false at once without
                    // calling Ligar.
                    for (int i = 0; i < 3; i++) ligouDenovo |= InicioAutomatico.LigarNaPrimeiraVez(marca);
                    ok(!ligouDenovo && !InicioAutomatico.Ligado(), "cliente desligou: abrir de novo 3 vezes nao liga de novo");
                    File.Delete(marca);
                    InicioAutomatico.Ligar();
                    // With autostart already on, fez stays false, but the marker is still written
                    // because MarcarDecidido runs regardless.
                    ok(!InicioAutomatico.LigarNaPrimeiraVez(marca) && File.Exists(marca) && InicioAutomatico.TemTarefa() && !InicioAutomatico.TemRun(), "ja estava ligado (como no PC do senhor): so grava a marca, nao mexe");
                }
                finally { try { File.Delete(marca); } catch { } }

                // --- CAMINHO QUEBRADO: a tarefa aponta para um arquivo que sumiu;
                // consertar deve apontar de novo para a cópia fixa, sem duplicar.
                sb.AppendLine("--- CAMINHO QUEBRADO: tarefa apontando para arquivo que sumiu");
                Limpar();
                string fantasma = Path.Combine(Path.GetTempPath(), "mago-sumido-" + Guid.NewGuid().ToString("N") + ".exe");
                // The file exists only so the existence check further down passes; deleting it
                // later simulates a vanished executable.
                File.WriteAllText(fantasma, "so para existir na hora de criar a tarefa");
                // Minimal task XML with no UserId whose Command points at the temporary file,
                // escaped the same way CriarTarefa does it.
                string ruim = "<?xml version=\"1.0\" encoding=\"UTF-16\"?>\r\n<Task version=\"1.2\" xmlns=\"http://schemas.microsoft.com/windows/2004/02/mit/task\">\r\n  <Triggers><LogonTrigger><Enabled>true</Enabled></LogonTrigger></Triggers>\r\n  <Principals><Principal id=\"Author\"><LogonType>InteractiveToken</LogonType><RunLevel>HighestAvailable</RunLevel></Principal></Principals>\r\n  <Settings><MultipleInstancesPolicy>IgnoreNew</MultipleInstancesPolicy></Settings>\r\n  <Actions Context=\"Author\"><Exec><Command>" + System.Security.SecurityElement.Escape(fantasma) + "</Command><Arguments>--bandeja</Arguments></Exec></Actions>\r\n</Task>\r\n";
                string arq = Path.Combine(Path.GetTempPath(), "mago-xml-" + Guid.NewGuid().ToString("N") + ".xml");
                try
                {
                    File.WriteAllText(arq, ruim, Encoding.Unicode);
                    // Registers the task directly, bypassing CriarTarefa; the exit code is ignored
                    // because the next check verifies the result.
                    string s; Sistema.Rodar("schtasks.exe", "/create /tn \"" + InicioAutomatico.Nome + "\" /xml \"" + arq + "\" /f", out s, null, null);
                    ok(InicioAutomatico.XmlDaTarefa().Contains(fantasma), "tarefa criada apontando para o arquivo passageiro");
                    // ExeDaTarefa takes the text between <Command> and </Command>, skipping the 9
                    // characters of the opening tag and trimming spaces and quotes, so an XML
                    // holding the quoted fantasma path yields the bare path.
                    ok(InicioAutomatico.ExeDaTarefa(InicioAutomatico.XmlDaTarefa()) == fantasma, "sei ler o caminho que a tarefa manda abrir");
                    ok(InicioAutomatico.ExeDaTarefaExiste(InicioAutomatico.XmlDaTarefa()), "com o arquivo no lugar, sei dizer que ele existe");
                    // A fragment pointing at a fresh GUID path, so File.Exists is false.
                    string depois = "<Actions><Exec><Command>" + Path.Combine(Path.GetTempPath(), "nao-existe-" + Guid.NewGuid().ToString("N") + ".exe") + "</Command></Exec></Actions>";
                    ok(!InicioAutomatico.ExeDaTarefaExiste(depois), "vejo quando a tarefa aponta para arquivo que sumiu");
                    // Without <Command>, ExeDaTarefa returns null and ExeDaTarefaExiste answers
                    // true, so CorrigirCaminho would not recreate the task.
                    ok(InicioAutomatico.ExeDaTarefaExiste("<Actions><Exec><Arguments>--bandeja</Arguments></Exec></Actions>"), "XML sem Command: nao invento conserto");
                    File.Delete(fantasma);
                    // The XML lacks ExeFixo and the file is gone, so CriarTarefa re-registers the
                    // same name with /f, replacing the old task.
                    InicioAutomatico.CorrigirCaminho();
                    string depois2 = InicioAutomatico.XmlDaTarefa();
                    ok(!depois2.Contains(fantasma) && depois2.Contains(Instalacao.ExeFixo) && depois2.Contains("--bandeja"), "tarefa consertada sozinha, apontando para a copia fixa");
                    ok(InicioAutomatico.ExeDaTarefaExiste(depois2), "o novo caminho existe de verdade");
                    // After the repair the XML contains ExeFixo and the file exists, so repeated
                    // calls leave the task alone.
                    for (int i = 0; i < 3; i++) InicioAutomatico.CorrigirCaminho();
                    ok(InicioAutomatico.XmlDaTarefa().Contains(Instalacao.ExeFixo) && InicioAutomatico.TemTarefa(), "3 repeticoes: continua certa e uma so");
                }
                finally
                {
                    try { File.Delete(fantasma); } catch { }
                    try { File.Delete(arq); } catch { }
                }
                // Checked only when the fixed copy exists; otherwise the check counts as passed.
                ok(File.Exists(Instalacao.CaminhoFixo) ? Instalacao.ExeFixo == Instalacao.CaminhoFixo : true, "ExeFixo e sempre a copia fixa quando ela existe (nunca a pasta de atualizacao)");
            }
            catch (Exception erro)
            {
                // Any unexpected exception counts as one failure, and the full exception text goes
                // into the report.
                falhas++;
                sb.AppendLine("ERRO: " + erro);
            }
            finally
            {
                // Cleanup runs on every path, and its own errors are swallowed so that they cannot
                // prevent the report from being written.
                try { Limpar(); } catch { }
            }
            return Fim(relatorio, sb, falhas);
        }

        /// <summary>
        /// Removes both the Run value and the task under the current Nome; the schtasks exit code
        /// is ignored, so a missing task is not an error.
        /// </summary>
        static void Limpar()
        {
            InicioAutomatico.ApagarRun();
            string ignora;
            Sistema.Rodar("schtasks.exe", "/delete /tn \"" + InicioAutomatico.Nome + "\" /f", out ignora, null, null);
        }

        /// <summary>
        /// Appends the total, overwrites the report file as UTF-8, and hands the count back as
        /// Rodar's result.
        /// </summary>
        static int Fim(string relatorio, StringBuilder sb, int falhas)
        {
            sb.AppendLine("falhas: " + falhas);
            File.WriteAllText(relatorio, sb.ToString(), Encoding.UTF8);
            return falhas;
        }
    }
}
