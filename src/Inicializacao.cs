using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

namespace CydaZo
{
    // Os programas que abrem com o Windows: as chaves Run (do usuário, de todos e de 32 bits)
    // e as pastas Inicializar. Ligar e desligar é como o Gerenciador de Tarefas faz: o valor
    // em Explorer\StartupApproved (1º byte par = ligado, ímpar = desligado; sem valor = ligado),
    // com a foto de antes no Backup.
    public static class Inicializacao
    {
        const string Run = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
        const string Aprovado = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\";

        public static List<ItemInicio> Listar()
        {
            var lista = new List<ItemInicio>();
            DaChave(lista, @"HKCU\" + Run, @"HKCU\" + Aprovado + "Run", "Registro (usuário)", false);
            DaChave(lista, @"HKLM\" + Run, @"HKLM\" + Aprovado + "Run", "Registro (todos)", true);
            DaChave(lista, @"HKLM\SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Run", @"HKLM\" + Aprovado + "Run32", "Registro 32 bits", true);
            DaPasta(lista, Environment.GetFolderPath(Environment.SpecialFolder.Startup), @"HKCU\" + Aprovado + "StartupFolder", "Pasta Inicializar (usuário)", false);
            DaPasta(lista, Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup), @"HKLM\" + Aprovado + "StartupFolder", "Pasta Inicializar (todos)", true);
            return lista;
        }

        static void DaChave(List<ItemInicio> lista, string chave, string aprovado, string origem, bool admin)
        {
            try
            {
                using (RegistryKey k = Reg.Abrir(chave, false, false))
                {
                    if (k == null) return;
                    foreach (string nome in k.GetValueNames())
                    {
                        if (nome.Length == 0) continue;
                        string cmd = Convert.ToString(k.GetValue(nome));
                        lista.Add(Novo(nome, cmd, ExtrairExe(Environment.ExpandEnvironmentVariables(cmd)), origem, chave, aprovado, nome, admin));
                    }
                }
            }
            catch { }
        }

        static void DaPasta(List<ItemInicio> lista, string pasta, string aprovado, string origem, bool admin)
        {
            try
            {
                if (string.IsNullOrEmpty(pasta) || !Directory.Exists(pasta)) return;
                foreach (string arq in Directory.GetFiles(pasta))
                {
                    string nome = Path.GetFileName(arq);
                    if (nome.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase)) continue;
                    string exe = arq.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase) ? (AlvoDoAtalho(arq) ?? arq) : arq;
                    lista.Add(Novo(Path.GetFileNameWithoutExtension(arq), arq, exe, origem, arq, aprovado, nome, admin));
                }
            }
            catch { }
        }

        static ItemInicio Novo(string nome, string cmd, string exe, string origem, string caminho, string aprovado, string nomeAprovado, bool admin)
        {
            var it = new ItemInicio
            {
                Nome = nome, Comando = cmd, Exe = exe, Origem = origem, Caminho = caminho,
                ChaveAprovado = aprovado, NomeAprovado = nomeAprovado, PrecisaAdmin = admin
            };
            try { it.ArquivoExiste = !string.IsNullOrEmpty(exe) && File.Exists(exe); } catch { }
            if (it.ArquivoExiste)
            {
                try
                {
                    FileVersionInfo v = FileVersionInfo.GetVersionInfo(exe);
                    it.Fabricante = (v.CompanyName ?? "").Trim();
                    it.Descricao = (v.FileDescription ?? "").Trim();
                }
                catch { }
            }
            it.Ativo = Ligado(Reg.Ler(aprovado, nomeAprovado) as byte[]);
            return it;
        }

        static bool Ligado(byte[] aprovado)
        {
            return aprovado == null || aprovado.Length == 0 || (aprovado[0] & 1) == 0;
        }

        // O destino de um atalho .lnk pelo Shell do Windows; null quando não dá para ler.
        static string AlvoDoAtalho(string lnk)
        {
            try
            {
                Type t = Type.GetTypeFromProgID("WScript.Shell");
                if (t == null) return null;
                dynamic shell = Activator.CreateInstance(t);
                string alvo = shell.CreateShortcut(lnk).TargetPath;
                return string.IsNullOrEmpty(alvo) ? null : alvo;
            }
            catch { return null; }
        }

        // Liga ou desliga. A foto de antes vai para o Backup ("REG|aprovado|nome") na 1ª vez.
        public static void Definir(ItemInicio item, bool ligar, Contexto c)
        {
            c.Log("  " + item.Nome + ": " + (ligar ? "abre com o Windows" : "não abre mais com o Windows"));
            if (c.Simulacao) return;
            string chave = "REG|" + item.ChaveAprovado + "|" + item.NomeAprovado;
            if (!Backup.Tem(chave)) Backup.Guardar(chave, Reg.Fotografar(item.ChaveAprovado, item.NomeAprovado));
            // 12 bytes: 02 ligado; 03 desligado, com a hora em que desligou (FILETIME) no fim
            byte[] valor = new byte[12];
            valor[0] = (byte)(ligar ? 2 : 3);
            if (!ligar) BitConverter.GetBytes(DateTime.UtcNow.ToFileTimeUtc()).CopyTo(valor, 4);
            using (RegistryKey k = Reg.Abrir(item.ChaveAprovado, true, true))
                k.SetValue(item.NomeAprovado, valor, RegistryValueKind.Binary);
            item.Ativo = ligar;
        }

        // O executável de uma linha de comando: o que está entre aspas, senão até o ".exe",
        // senão até o primeiro espaço.
        public static string ExtrairExe(string comando)
        {
            string s = (comando ?? "").Trim();
            if (s.StartsWith("\""))
            {
                int fim = s.IndexOf('"', 1);
                return fim < 0 ? s.Substring(1) : s.Substring(1, fim - 1);
            }
            int exe = s.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
            if (exe >= 0) return s.Substring(0, exe + 4);
            int espaco = s.IndexOf(' ');
            return espaco < 0 ? s : s.Substring(0, espaco);
        }
    }
}
