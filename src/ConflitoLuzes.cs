namespace CydaZo
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
    using System.Management;
    using System.IO;

    /// <summary>
    /// Guarda que impede programas dos fabricantes de lutarem com o Mago pelo barramento SMBus das luzes.
    ///
    /// Os programas de luz dos fabricantes (SignalRGB, Armoury Crate, Mystic Light...) escrevem no barramento SMBus da placa mãe ao mesmo tempo que o Mago.
    ///
    /// O Mago NÃO abre esses programas e NÃO fecha sozinho.
    /// Só avisa que tem algum deles aberto e a luz não vai funcionar, e deixa o cliente decidir: fechar e usar o Mago, ou deixar o programa do fabricante.
    ///
    /// Decidir diz à guarda quando soltar as luzes (um deles abriu) e quando religar (todos fecharam).
    /// </summary>
    public static class ConflitoLuzes
    {
        /// <summary>
        /// Trecho do nome do processo (tudo minúsculo) que identifica cada programa de luz.
        /// Escolhidos para não pegar outros programas: o próprio CydaZo, o Chrome, o Discord, o Steam e o G Hub da Logitech.
        /// </summary>
        static readonly string[][] Conhecidos =
        {
            new[] { "armourycrate", "Armoury Crate da ASUS" },
            new[] { "lightingservice", "Aura da ASUS" },
            new[] { "auraservice", "Aura da ASUS" },
            new[] { "ledkeeper", "Mystic Light da MSI" },
            new[] { "mysticlight", "Mystic Light da MSI" },
            new[] { "rgbfusion", "RGB Fusion da Gigabyte" },
            new[] { "icue", "iCUE da Corsair" },
            new[] { "signalrgb", "SignalRGB" },
            new[] { "nzxt cam", "NZXT CAM" },
            new[] { "l-connect", "L-Connect da Lian Li" },
            new[] { "polychrome", "Polychrome da ASRock" },
            new[] { "openrgb", "outro OpenRGB" },
        };

        /// <summary>Aviso que esse processo dispara, ou null se não for um dos conhecidos (inclusive o OpenRGB do próprio Mago).</summary>
        static string NomeDe(Processo p, Func<int, string> caminhoDe)
        {
            var nome = (p.Nome ?? "").ToLowerInvariant();
            foreach (var par in Conhecidos)
            {
                // Matching is by substring on the lowercased name, so "LEDKeeper2" and "L-Connect
                // 3" still hit. The first entry that matches wins, and Conhecidos order decides
                // ties.
                if (nome.Contains(par[0]))
                {
                    // O OpenRGB que a gente mesmo abre fica rodando da pasta do Mago o tempo todo. Não é conflito.
                    if (par[0] == "openrgb")
                    {
                        // Tem que ser a MESMA pasta do OpenRGB que o Mago abre (LuzesOpenRgb.CaminhoPadrao), e não só "ProgramFiles": num programa de 32 bits o ProgramFiles cai em "Program Files (x86)", então um OpenRGB de lá seria tomado como do cliente e a guarda acusaria conflito à toa.
                        // Se não conseguir ler o caminho, não acusa.
                        string c = "";
                        try { c = caminhoDe(p.Id) ?? ""; } catch { }
                        // An empty or unreadable path counts as the tool's own copy.
                        // Path.GetFullPath makes both sides comparable despite relative segments
                        // or differing separators, and OrdinalIgnoreCase matches how Windows
                        // treats path case.
                        if (c.Length == 0 || string.Equals(Path.GetFullPath(c), Path.GetFullPath(LuzesOpenRgb.CaminhoPadrao), StringComparison.OrdinalIgnoreCase)) return null;
                    }
                    return par[1];
                }
            }
            return null;
        }

        /// <summary>O que achar entre os processos dados, sem repetir, na ordem de Conhecidos. Puro: não lê nada da máquina além do caminhoDe dado.</summary>
        public static List<string> Encontrar(IEnumerable<Processo> processos, Func<int, string> caminhoDe)
        {
            var achados = new HashSet<string>();
            foreach (var p in processos)
            {
                var nome = NomeDe(p, caminhoDe);
                if (nome != null) achados.Add(nome);
            }
            // Results come back in Conhecidos order, with duplicates dropped, not in the order the
            // processes were seen. For example, ArmouryCrate plus two Aura processes yields
            // ["Armoury Crate da ASUS", "Aura da ASUS"].
            return Conhecidos.Select(k => k[1]).Distinct().Where(achados.Contains).ToList();
        }

        /// <summary>Processo da máquina. Nome é o que o Windows guarda, SEM .exe.</summary>
        public class Processo
        {
            public int Id;
            public string Nome = "";
        }

        /// <summary>Todos os processos que estão rodando agora.</summary>
        public static List<Processo> Listar()
        {
            var lista = new List<Processo>();
            foreach (var p in Process.GetProcesses())
            {
                try { lista.Add(new Processo { Id = p.Id, Nome = p.ProcessName }); }
                catch { } // o processo pode ter fechado entre listar e ler o nome
                // Each Process is disposed even when reading its name failed, because the catch
                // above swallows the error and lets the loop reach this line.
                p.Dispose();
            }
            return lista;
        }

        /// <summary>Caminho do .exe daquele processo. Lança exceção para os que não dá para ler (sistema, de outro usuário...).</summary>
        static string CaminhoDoProcesso(int id)
        {
            // MainModule throws for protected, elevated or other-user processes, and
            // GetProcessById throws ArgumentException once the process has exited. NomeDe catches
            // both.
            using (var p = Process.GetProcessById(id)) return p.MainModule.FileName;
        }

        /// <summary>Aviso do que está aberto agora na máquina. O OpenRGB que o Mago mesmo abriu fica de fora.</summary>
        public static List<string> Abertos()
        {
            return Encontrar(Listar(), CaminhoDoProcesso);
        }

        /// <summary>
        /// Fecha os programas de luz dos fabricantes que estiverem abertos.
        /// Chamado pela tela do cliente, quando ele escolhe fechar e usar o Mago.
        /// Retorna quantos processos fechou.
        /// </summary>
        public static int Fechar()
        {
            return Fechar(Listar(), CaminhoDoProcesso);
        }

        /// <summary>Fecha de verdade os programas de luz entre os processos dados: o cliente clicou em "Fechar e usar o Mago".</summary>
        public static int Fechar(IEnumerable<Processo> processos, Func<int, string> caminhoDe)
        {
            int mortos = 0;
            // The list is copied with ToList before any process is stopped, so the candidates are
            // fixed up front and closing one program does not change what the loop walks over.
            foreach (var p in processos.Where(x => NomeDe(x, caminhoDe) != null).ToList())
            {
                try
                {
                    // Quando o programa de luz é um serviço do Windows (a ASUS roda assim), matar o processo só faz o serviço abri-lo de novo na hora, e cada reaberta grava no barramento outra vez. Então antes de matar, o serviço dono desse processo é parado.
                    string nome = null;
                    // A process can host one service, several or none. When there are several,
                    // only the last Name read is stopped. When there are none, nome stays null and
                    // the process is killed straight away.
                    using (var lidos = new ManagementObjectSearcher("SELECT Name FROM Win32_Service WHERE ProcessId = " + p.Id))
                        foreach (ManagementObject item in lidos.Get()) nome = Convert.ToString(item["Name"]);
                    if (!string.IsNullOrEmpty(nome))
                        using (var sc = Process.Start(new ProcessStartInfo("sc.exe", "stop \"" + nome + "\"") { CreateNoWindow = true, UseShellExecute = false, WindowStyle = ProcessWindowStyle.Hidden }))
                            if (sc != null) { sc.WaitForExit(5000); sc.Dispose(); }

                    // Tem que fechar MESMO: a guarda não pode religar o Mago antes de o programa ter saído de fato.
                    // Com serviço, dá até 4 s para o processo fechar junto com o serviço; sem serviço, não espera e mata logo.
                    using (var programa = Process.GetProcessById(p.Id))
                    {
                        // A stopped service usually takes its process down with it, so it gets
                        // 4000 ms before Kill. A plain program gets a wait of 0, which only checks
                        // whether it has already exited.
                        if (!programa.WaitForExit(nome != null ? 4000 : 0))
                        {
                            programa.Kill();
                            programa.WaitForExit(3000); // espera mesmo: senão o `mortos++` lá de baixo conta o programa como fechado antes da hora
                        }
                    }
                    // The count also rises when Kill ran but the 3000 ms wait ran out, so a return
                    // of 2 means two processes were handled, not two confirmed exits.
                    mortos++;
                }
                catch (ArgumentException) { mortos++; }   // já tinha fechado sozinho
                catch { }
            }
            return mortos;
        }

        /// <summary>O que a guarda deve fazer, dado quantos programas de luz estão abertos e a situação dela.</summary>
        public static Acao Decidir(int abertos, string situacao)
        {
            situacao = situacao ?? "";
            bool desistiu = situacao.StartsWith("conflito: ");
            // "nenhuma: " prefixes count as the guard still holding the bus, so it should let go
            // when a vendor program shows up. Any other string, including "admin" and
            // "instalando", leaves the state alone.
            bool aberto = situacao == "ok" || situacao == "procurando" || situacao.StartsWith("nenhuma: ");
            if (abertos > 0 && aberto) return Acao.Parar;
            // The guard only resumes from a state that starts with "conflito: ". A state of "ok"
            // with zero programs open is already correct.
            if (abertos == 0 && desistiu) return Acao.Religar;
            return Acao.Nada; // já está como tem que estar (ou não é hora de mexer)
        }

        public enum Acao { Nada, Parar, Religar }
    }
}
