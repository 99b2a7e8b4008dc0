using System;
using Microsoft.Win32;

namespace CydaZo
{
    // Liga o Mago Booster com o Windows, quietinho, na bandeja.
    // Dois jeitos: a chave Run do usuário, ou uma tarefa agendada que abre
    // já como administrador no login (o FPS só aparece com admin).
    public static class InicioAutomatico
    {
        const string ChaveRun = @"Software\Microsoft\Windows\CurrentVersion\Run";

        // Variável de teste (MAGO_NOME_INICIO) troca o nome do item:
        // testar a inicialização não pode mexer na opção do cliente.
        public static string Nome
        {
            get
            {
                string forcado = Environment.GetEnvironmentVariable("MAGO_NOME_INICIO");
                // An empty variable counts as unset.
                return string.IsNullOrEmpty(forcado) ? "CydaZo" : forcado;
            }
        }

        // O caminho sai da cópia fixa do programa.
        static string Comando
        {
            get { return "\"" + Instalacao.ExeFixo + "\" --bandeja"; }
        }

        // conserta nos dois jeitos:
        // - Run: aponta pro caminho fixo
        // - tarefa: se não aponta pro caminho fixo ou o arquivo dela sumiu, recria.
        public static void CorrigirCaminho()
        {
            try
            {
                using (RegistryKey run = Registry.CurrentUser.OpenSubKey(ChaveRun, true))
                {
                    // This only rewrites an existing entry that differs. It never creates one, so
                    // a user who turned it off stays off.
                    if (run != null && run.GetValue(Nome) != null && (run.GetValue(Nome) as string) != Comando)
                        run.SetValue(Nome, Comando);
                }
                if (Sistema.EhAdmin() && TemTarefa())
                {
                    string xml = XmlDaTarefa();
                    // An empty XML (the query failed) fails Contains and so also leads to
                    // recreating the task.
                    if (!xml.Contains(Instalacao.ExeFixo) || !ExeDaTarefaExiste(xml))
                        CriarTarefa();
                }
            }
            catch { }
        }

        // o arquivo que a tarefa manda o Windows abrir (sai do XML dela)
        // nulo: XML que não sei ler
        public static string ExeDaTarefa(string xml)
        {
            if (string.IsNullOrEmpty(xml)) return null;
            int a = xml.IndexOf("<Command>", StringComparison.OrdinalIgnoreCase);
            if (a < 0) return null;
            int b = xml.IndexOf("</Command>", a, StringComparison.OrdinalIgnoreCase);
            if (b < 0) return null;
            // 9 is the length of "<Command>". For example, <Command>"C:\x.exe"</Command> gives
            // C:\x.exe once spaces and quotes are trimmed.
            string s = xml.Substring(a + 9, b - a - 9).Trim().Trim('"');
            return s.Length == 0 ? null : s;
        }

        // sem XML legível não dá pra saber: melhor assumir que existe
        public static bool ExeDaTarefaExiste(string xml)
        {
            string exe = ExeDaTarefa(xml);
            // With no readable Command, it is treated as existing so the task isn't recreated for
            // nothing.
            if (exe == null) return true;
            // Task commands may hold %variables%. Any error counts as "exists", so it doesn't
            // trigger a repair.
            try { return System.IO.File.Exists(Environment.ExpandEnvironmentVariables(exe)); }
            catch { return true; }
        }

        public static bool TemTarefa()
        {
            string ignora;
            // Exit code 0 means a task with this name exists.
            return Sistema.Rodar("schtasks.exe", "/query /tn \"" + Nome + "\"", out ignora, null, null) == 0;
        }

        public static bool TemRun()
        {
            using (RegistryKey run = Registry.CurrentUser.OpenSubKey(ChaveRun))
            {
                return run != null && run.GetValue(Nome) != null;
            }
        }

        public static bool Ligado()
        {
            // ligado por qualquer um dos dois jeitos
            return TemRun() || TemTarefa();
        }

        // Quem ligou pela chave Run e agora abriu como admin passa para a tarefa elevada.
        // devolve o erro, ou nulo
        public static string PromoverParaAdmin()
        {
            try
            {
                // This only does something when running as admin, with a Run entry and no task.
                // Once the task exists, later calls leave everything alone, so the switch happens
                // only once.
                if (!Sistema.EhAdmin() || !TemRun() || TemTarefa()) return null;
                string erro = CriarTarefa();
                if (erro != null) return erro;
                // The Run entry is removed only after the task was created. If creation fails, Run
                // stays and the program still starts with Windows.
                ApagarRun();
                return null;
            }
            catch (Exception erro)
            {
                return erro.Message;
            }
        }

        public static string Ligar()
        {
            // If the task can't be created, this falls through to the Run entry, even for an
            // admin.
            if (Sistema.EhAdmin() && CriarTarefa() == null)
            {
                ApagarRun();
                return "Liga com o Windows já como administrador: o FPS aparece sem pedir nada.";
            }

            using (RegistryKey run = Registry.CurrentUser.CreateSubKey(ChaveRun))
            {
                run.SetValue(Nome, Comando);
            }
            return Sistema.EhAdmin()
                ? "Liga com o Windows."
                : "Liga com o Windows. Para o FPS funcionar ao ligar, abra o Mago Booster como administrador e religue esta opção.";
        }

        public static string Desligar()
        {
            // tira os dois jeitos (a tarefa e qualquer Run)
            ApagarRun();
            string ignora;
            // Delete is only tried when a task exists. A non-zero exit usually means there were no
            // rights to remove it.
            if (TemTarefa() && Sistema.Rodar("schtasks.exe", "/delete /tn \"" + Nome + "\" /f", out ignora, null, null) != 0)
                return "Para tirar da inicialização, abra o Mago Booster como administrador.";
            return "Não liga mais com o Windows.";
        }

        public static void ApagarRun()
        {
            using (RegistryKey run = Registry.CurrentUser.OpenSubKey(ChaveRun, true))
            {
                if (run != null && run.GetValue(Nome) != null) run.DeleteValue(Nome);
            }
        }

        // Marca de que a escolha da primeira vez já aconteceu (fica do lado
        // das outras). Sem isso, toda abertura tocaria na inicialização do
        // cliente, mesmo quem já escolheu.
        public static string MarcaDecidido
        {
            get { return System.IO.Path.Combine(Sistema.PastaDados, "inicio-automatico-decidido.txt"); }
        }

        public static void MarcarDecidido() { MarcarDecidido(MarcaDecidido); }

        static void MarcarDecidido(string marca)
        {
            try
            {
                // The data folder may not exist yet on first launch.
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(marca));
                System.IO.File.WriteAllText(marca, DateTime.Now.ToString("s"));
            }
            catch { }
        }

        // Na primeira vez que o programa abre, a opção de ligar com o Windows
        // fica marcada sozinha. Só na primeira vez: se o cliente desligar
        // depois, o programa não volta a ligar atrás dele.
        // devolve se fez alguma coisa (false: já era ligado ou não conseguiu)
        public static bool LigarNaPrimeiraVez(string marca)
        {
            try
            {
                // An existing mark means the choice was already made, so nothing is touched.
                if (System.IO.File.Exists(marca)) return false;
                bool fez = false;
                if (!Ligado())
                {
                    Ligar();
                    // Success is checked again instead of trusting Ligar's message.
                    fez = Ligado();
                }
                // The mark is written even when Ligar failed, so later launches never try again on
                // their own.
                MarcarDecidido(marca);
                return fez;
            }
            catch { return false; }
        }

        public static string XmlDaTarefa()
        {
            string saida;
            // A non-zero exit gives "", never null, so callers can call Contains safely.
            return Sistema.Rodar("schtasks.exe", "/query /tn \"" + Nome + "\" /xml", out saida, null, null) != 0 ? "" : saida;
        }

        static string CriarTarefa()
        {
            // In test mode nothing is copied to the fixed location.
            if (!Instalacao.Teste && !System.IO.File.Exists(Instalacao.CaminhoFixo))
                Instalacao.Copiar(Programa.Exe, Instalacao.CaminhoFixo);

            // The name goes inside XML, so characters like & and < must be escaped.
            string usuario = System.Security.SecurityElement.Escape(System.Security.Principal.WindowsIdentity.GetCurrent().Name);
            string exe = System.Security.SecurityElement.Escape(Instalacao.ExeFixo);
            // Quietinho: a partir do próximo login, liga sozinho na bandeja.
            // LogonTrigger com usuário certo é o que deixa a tarefa rodar elevada sem UAC na tela.
            string xml =
                "<?xml version=\"1.0\" encoding=\"UTF-16\"?>\r\n" +
                "<Task version=\"1.2\" xmlns=\"http://schemas.microsoft.com/windows/2004/02/mit/task\">\r\n" +
                "  <RegistrationInfo><Description>CydaZo: ícone perto do relógio e HUD de FPS</Description></RegistrationInfo>\r\n" +
                "  <Triggers><LogonTrigger><Enabled>true</Enabled><UserId>" + usuario + "</UserId><Delay>PT10S</Delay></LogonTrigger></Triggers>\r\n" +
                "  <Principals><Principal id=\"Author\"><UserId>" + usuario + "</UserId><LogonType>InteractiveToken</LogonType><RunLevel>HighestAvailable</RunLevel></Principal></Principals>\r\n" +
                "  <Settings><MultipleInstancesPolicy>IgnoreNew</MultipleInstancesPolicy><DisallowStartIfOnBatteries>false</DisallowStartIfOnBatteries><StopIfGoingOnBatteries>false</StopIfGoingOnBatteries><ExecutionTimeLimit>PT0S</ExecutionTimeLimit><Priority>7</Priority>" +
                "<IdleSettings><StopOnIdleEnd>false</StopOnIdleEnd><RestartOnIdle>false</RestartOnIdle></IdleSettings></Settings>\r\n" +
                "  <Actions Context=\"Author\"><Exec><Command>" + exe + "</Command><Arguments>--bandeja</Arguments></Exec></Actions>\r\n" +
                "</Task>\r\n";
            // A unique temp name, removed in finally whether or not schtasks succeeded.
            string arquivo = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "mago-tarefa-" + Guid.NewGuid().ToString("N") + ".xml");
            try
            {
                // Encoding.Unicode is UTF-16, which matches the encoding declared in the XML
                // header.
                System.IO.File.WriteAllText(arquivo, xml, System.Text.Encoding.Unicode);
                string saida;
                // /f overwrites a task with the same name, so recreating the task never makes a
                // second one.
                return Sistema.Rodar("schtasks.exe", "/create /tn \"" + Nome + "\" /xml \"" + arquivo + "\" /f", out saida, null, null) == 0 ? null : saida;
            }
            catch (Exception erro)
            {
                return erro.Message;
            }
            finally
            {
                try { System.IO.File.Delete(arquivo); }
                catch { }
            }
        }
    }
}
