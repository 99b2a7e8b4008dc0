/*
 * Builds the list of cleanup items the user can pick, each pairing a Medir delegate that estimates
 * bytes with a Limpar delegate that deletes and returns bytes freed. It also holds standalone
 * maintenance actions: freeing memory lists, restore points, registry export, system repair tools,
 * DNS switching and restarting the shell. Every action checks Contexto.Simulacao and, when it is
 * set, only logs what it would do. Folder items share Tamanho and Esvaziar. The full Windows
 * cleanup writes a cleanmgr StateFlags profile into the registry, runs cleanmgr /sagerun hidden,
 * watches its dialogs and CPU time to skip or end stuck phases, then removes the profile in a
 * finally block.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Microsoft.Win32;

namespace CydaZo
{
    /// <summary>
    /// Static holder: the counters DestravadasCleanmgr and CalculosPulados and the timeout fields
    /// are public statics shared by every caller, so they keep their values across runs within one
    /// process.
    /// </summary>
    public static class Ferramentas
    {
        /// <summary>
        /// Read again on each access; it is the per-user local application data folder, and its
        /// parent is used below to reach the LocalLow sibling.
        /// </summary>
        static string Local { get { return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData); } }
        /// <summary>
        /// Windows folder, read on each access; its drive root also locates the old installation
        /// folders and the drive whose free space is measured.
        /// </summary>
        static string Win { get { return Environment.GetFolderPath(Environment.SpecialFolder.Windows); } }

        /// <summary>
        /// Returns a fresh list on each call, so the Marcado and SoManual values set here are
        /// per-call defaults. The delegates capture paths, not sizes, so each Medir call measures
        /// the disk again.
        /// </summary>
        public static List<ItemLimpeza> ItensDeLimpeza()
        {
            // LocalLow has no SpecialFolder value, so it is reached as the sibling of the local
            // folder: for a path ending in AppData\Local, GetDirectoryName gives AppData and the
            // combine yields AppData\LocalLow\... .
            string nvidiaNova = Path.Combine(Path.GetDirectoryName(Local), @"LocalLow\NVIDIA\PerDriverVersion\DXCache");

            return new List<ItemLimpeza>
            {
                Pastas("Temporários do usuário", "Sobras de instaladores e programas (%TEMP%).",
                    Path.GetTempPath()),
                Pastas("Temporários do Windows", "Pasta Windows\\Temp.",
                    Path.Combine(Win, "Temp")),
                new ItemLimpeza
                {
                    Nome = "Cache do Windows Update",
                    Explicacao = "Atualizações já instaladas que ficaram baixadas. O Windows baixa de novo se precisar.",
                    Medir = delegate { return Tamanho(Path.Combine(Win, @"SoftwareDistribution\Download")); },
                    Limpar = delegate(Contexto c)
                    {
                        // In simulation the services are left alone; otherwise the two net.exe
                        // stop commands go through Sistema.Rodar before the download folder is
                        // emptied, so files held by those services are less likely to stay locked.
                        // Return codes are not checked.
                        if (!c.Simulacao) { Sistema.Rodar("net.exe", "stop wuauserv"); Sistema.Rodar("net.exe", "stop bits"); }
                        // Esvaziar honours Simulacao itself, so in simulation this returns the
                        // folder size without deleting anything.
                        long l = Esvaziar(Path.Combine(Win, @"SoftwareDistribution\Download"), c);
                        // Services are started again in the reverse of the stop order.
                        if (!c.Simulacao) { Sistema.Rodar("net.exe", "start bits"); Sistema.Rodar("net.exe", "start wuauserv"); }
                        return l;
                    }
                },
                Pastas("Relatórios de erro", "Relatórios de travamento guardados pelo Windows.",
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Microsoft\Windows\WER\ReportArchive"),
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Microsoft\Windows\WER\ReportQueue"),
                    Path.Combine(Local, @"Microsoft\Windows\WER")),
                Pastas("Cache de shaders (DirectX e NVIDIA)", "O jogo recompila na primeira abertura. Resolve travada depois de trocar driver.",
                    Path.Combine(Local, @"D3DSCache"),
                    Path.Combine(Local, @"NVIDIA\DXCache"),
                    Path.Combine(Local, @"NVIDIA\GLCache"),
                    nvidiaNova,
                    Path.Combine(Local, @"AMD\DxCache"),
                    Path.Combine(Local, @"AMD\GLCache")),
                new ItemLimpeza
                {
                    Nome = "Cache dos navegadores",
                    Explicacao = "Chrome, Edge, Brave, Opera e Firefox. Só o cache: favoritos, senhas, histórico e logins ficam. Navegador aberto fica de fora: feche ele antes para limpar.",
                    Medir = delegate
                    {
                        // Only browsers whose process is not running are measured, matching what
                        // LimparCacheNavegadores will actually empty, so the estimate drops while
                        // a browser is open.
                        return CachesNavegadores(Local)
                            .Where(delegate(CacheNavegador n) { return !NavegadorAberto(n.Processo); })
                            .SelectMany(delegate(CacheNavegador n) { return n.Pastas; })
                            .Sum(delegate(string p) { return Tamanho(p); });
                    },
                    Limpar = delegate(Contexto c) { return LimparCacheNavegadores(Local, c); }
                },
                Pastas("Cache de miniaturas", "Miniaturas das fotos no Explorador. São refeitas sozinhas.",
                    Path.Combine(Local, @"Microsoft\Windows\Explorer")),
                Pastas("Despejos de travamento", "Arquivos que os programas deixam quando travam. Só servem para o suporte do fabricante.",
                    Path.Combine(Local, "CrashDumps")),
                Pastas("Logs de atualização do Windows (CBS)", "Registros de instalação de atualizações. O Windows cria novos; o que estiver em uso fica.",
                    Path.Combine(Win, @"Logs\CBS")),
                new ItemLimpeza
                {
                    Nome = "Minidumps de tela azul",
                    Explicacao = "Guardam a causa de cada tela azul. Só apague depois de investigar o motivo.",
                    Marcado = false,
                    SoManual = true,
                    Medir = delegate { return Tamanho(Path.Combine(Win, "Minidump")); },
                    Limpar = delegate(Contexto c) { return Esvaziar(Path.Combine(Win, "Minidump"), c); }
                },
                new ItemLimpeza
                {
                    Nome = "Cache de Otimização de Entrega",
                    Explicacao = "Pedaços de atualização que o Windows guarda para passar para outros PCs.",
                    Medir = delegate { return Tamanho(Path.Combine(Win, @"ServiceProfiles\NetworkService\AppData\Local\Microsoft\Windows\DeliveryOptimization\Cache")); },
                    Limpar = delegate(Contexto c)
                    {
                        // Size taken before the cleanup so the result can be the difference of two
                        // real measurements.
                        long tam = Tamanho(Path.Combine(Win, @"ServiceProfiles\NetworkService\AppData\Local\Microsoft\Windows\DeliveryOptimization\Cache"));
                        c.Log("  Delete-DeliveryOptimizationCache");
                        // In simulation the current folder size is reported as what would be
                        // freed.
                        if (c.Simulacao) return tam;
                        int cod;
                        // The exit code lands in cod but is not used; the amount freed comes only
                        // from measuring the folder again.
                        Sistema.PowerShell("Delete-DeliveryOptimizationCache -Force", out cod);
                        // Bytes freed are the size before minus the size after: e.g. 800 MB before
                        // and 50 MB left gives 750 MB.
                        return tam - Tamanho(Path.Combine(Win, @"ServiceProfiles\NetworkService\AppData\Local\Microsoft\Windows\DeliveryOptimization\Cache"));
                    }
                },
                new ItemLimpeza
                {
                    Nome = "Lixeira",
                    Explicacao = "Esvazia a lixeira de todos os discos. Não tem volta.",
                    Marcado = false,
                    SoManual = true,
                    Medir = TamanhoLixeira,
                    Limpar = delegate(Contexto c)
                    {
                        // Size read before emptying, since the bin is empty afterwards; the value
                        // returned is the whole bin, not a measured difference.
                        long tam = TamanhoLixeira();
                        c.Log("  esvaziar lixeira");
                        // A null root path targets the bins of every drive; the flags are passed
                        // as a fixed value and the return code is ignored.
                        if (!c.Simulacao) SHEmptyRecycleBin(IntPtr.Zero, null, 0x7);
                        return tam;
                    }
                },
                new ItemLimpeza
                {
                    Nome = "Cache de DNS",
                    Explicacao = "Resolve site que não abre depois de mudar de servidor. Não libera espaço.",
                    Medir = delegate { return 0L; },
                    Limpar = delegate(Contexto c)
                    {
                        // Frees no disk space, so both Medir and Limpar report zero and this item
                        // adds nothing to any total.
                        c.Log("  ipconfig /flushdns");
                        if (!c.Simulacao) Sistema.Rodar("ipconfig.exe", "/flushdns");
                        return 0L;
                    }
                },
                new ItemLimpeza
                {
                    Nome = "Limpeza completa do Windows",
                    Explicacao = "A mesma do \"Limpar arquivos do sistema\" do Windows, com as instalações antigas do Windows. Depois não dá para voltar à versão anterior. Pode levar até 30 minutos. Downloads e lixeira ficam de fora.",
                    Marcado = false,
                    SoManual = true,
                    Medir = delegate { return InstalacoesAntigas.Sum(delegate(string p) { return TamanhoAte(p, DateTime.Now.AddSeconds(15)); }); },
                    Limpar = LimpezaCompletaWindows
                }
            };
        }

        // Instalações antigas do Windows: são as últimas que o cleanmgr deixa para trás.
        static string[] InstalacoesAntigas
        {
            // Paths are rebuilt on every read from the root of the Windows folder: a root of C:\
            // gives C:\Windows.old, C:\$Windows.~BT and C:\$Windows.~WS.
            get
            {
                string raiz = Path.GetPathRoot(Win);
                return new string[] { Path.Combine(raiz, "Windows.old"), Path.Combine(raiz, "$Windows.~BT"), Path.Combine(raiz, "$Windows.~WS") };
            }
        }

        // Tamanho de uma pasta qualquer, parando no prazo (evita travar numa pasta gigantesca).
        static long TamanhoAte(string pasta, DateTime prazo)
        {
            // Same walk as Tamanho, but with a deadline checked before each folder and before each
            // subfolder; a folder whose file list is already being read still finishes that list,
            // and the result is then a partial size rather than an error.
            long total = 0;
            try
            {
                // A missing folder or an expired deadline both contribute zero.
                if (!Directory.Exists(pasta) || DateTime.Now > prazo) return 0;
                DirectoryInfo di = new DirectoryInfo(pasta);
                // A file that vanishes or cannot be read is skipped alone instead of aborting the
                // folder.
                foreach (FileInfo f in di.GetFiles())
                    try { total += f.Length; } catch { }
                foreach (DirectoryInfo sub in di.GetDirectories())
                {
                    // Once the deadline passes, the remaining siblings are skipped and the partial
                    // total is returned upward.
                    if (DateTime.Now > prazo) break;
                    // Junctions and symbolic links are not followed, so a link pointing back up
                    // the tree cannot loop and linked space is not counted twice.
                    if ((sub.Attributes & FileAttributes.ReparsePoint) == 0)
                        total += TamanhoAte(sub.FullName, prazo);
                }
            }
            catch { }
            return total;
        }

        // Todas as categorias do cleanmgr, menos as que o próprio manda deixar de fora:
        // DownloadsFolder não está isolada das outras (vem de Downloads, não do perfil),
        // a lixeira não é só uma pasta (SHEmptyRecycleBin), as versões de arquivo são
        // cópias que o Windows faz sozinho, o arquivo de restauração é o ponto que o Mago
        // acabou de criar, e minidumps e relatórios de erro já são limpos no botão
        // "Relatórios de erro". O Windows Defender não é temporário: limpar a quarentena
        // apagaria a prova de que um arquivo foi reconhecido como ameaça.
        public static readonly string[] ForaDaLimpezaCompleta = new string[]
        {
            "DownloadsFolder", "Recycle Bin", "User file versions", "Windows ESD installation files",
            "System error minidump files", "Windows Error Reporting Files", "Windows Defender"
        };
        /// <summary>
        /// Incremented by Acompanhar each time it cancels a stuck calculation or kills cleanmgr for
        /// being stuck, but not when the overall time limit ends the run; nothing here resets it.
        /// </summary>
        public static int DestravadasCleanmgr;
        /// <summary>
        /// Counts cancelled calculations that afterwards moved on or vanished: incremented only
        /// when the Scanning text changes or disappears while fechamosCalculo is set.
        /// </summary>
        public static int CalculosPulados;
        // teste: inclui uma categoria extra na limpeza completa
        public static string CategoriaExtraDoTeste;

        // O que a "limpeza completa" vai pedir ao cleanmgr: as categorias da raiz, menos as de ForaDaLimpezaCompleta.
        public static List<string> CategoriasDaLimpezaCompleta()
        {
            // Stays empty when the root key is missing or cannot be read.
            List<string> nomes = new List<string>();
            try
            {
                // Reg.Abrir receives the full HKLM path; a null result means the key does not
                // exist and the list stays empty.
                using (RegistryKey raiz = Reg.Abrir(VolumeCaches, false, false))
                {
                    if (raiz != null)
                        nomes.AddRange(raiz.GetSubKeyNames().Where(delegate(string n)
                        {
                            // Case is ignored, so a key differing from the exclusion list only in
                            // case is still excluded. CategoriaExtraDoTeste is not added here, so
                            // the count logged from this list can be one below what
                            // MarcarPerfilCleanmgr marks.
                            return !ForaDaLimpezaCompleta.Contains(n, StringComparer.OrdinalIgnoreCase);
                        }));
                }
            }
            catch { }
            // Any registry error returns whatever was gathered so far, possibly nothing.
            return nomes;
        }

        /// <summary>
        /// With marcar true, writes the DWORD 2 as StateFlags0777 on every category not excluded
        /// (plus CategoriaExtraDoTeste on an exact, case-sensitive match) and deletes that value
        /// from the excluded ones, so a leftover selection cannot pull an excluded category into
        /// the run; with marcar false it deletes the value everywhere. Returns how many keys were
        /// written or had the value removed.
        /// </summary>
        public static int MarcarPerfilCleanmgr(bool marcar)
        {
            int tocados = 0;
            try
            {
                using (RegistryKey raiz = Reg.Abrir(VolumeCaches, false, false))
                {
                    if (raiz == null) return 0;
                    // Each subkey has its own try, so one key that refuses write access does not
                    // stop the rest.
                    foreach (string nome in raiz.GetSubKeyNames())
                    {
                        try
                        {
                            // Opened writable; without administrator rights this fails and the
                            // inner catch skips the key.
                            using (RegistryKey k = raiz.OpenSubKey(nome, true))
                            {
                                if (k == null) continue;
                                // Excluded categories are unmarked even when marcar is true.
                                bool deve = marcar && (!ForaDaLimpezaCompleta.Contains(nome, StringComparer.OrdinalIgnoreCase) || nome == CategoriaExtraDoTeste);
                                if (deve)
                                {
                                    k.SetValue(PerfilCleanmgr, 2, RegistryValueKind.DWord);
                                    tocados++;
                                }
                                else if (k.GetValue(PerfilCleanmgr) != null)
                                {
                                    // Only keys that actually held the value reach here and are
                                    // counted, so repeated unmarking returns 0.
                                    k.DeleteValue(PerfilCleanmgr, false);
                                    tocados++;
                                }
                            }
                        }
                        catch { }
                    }
                }
            }
            catch { }
            // Zero either when nothing needed changing or when the root key could not be opened.
            return tocados;
        }

        /// <summary>
        /// True when no category carries StateFlags0777, i.e. the profile is fully removed. Also
        /// true when the root key is missing or any error occurs, so a read failure looks the same
        /// as a clean state.
        /// </summary>
        public static bool PerfilCleanmgrLimpo()
        {
            try
            {
                using (RegistryKey raiz = Reg.Abrir(VolumeCaches, false, false))
                {
                    if (raiz == null) return true;
                    foreach (string nome in raiz.GetSubKeyNames())
                    {
                        // Opened read-only; the first category still holding the value ends the
                        // search with false.
                        using (RegistryKey k = raiz.OpenSubKey(nome, false))
                            if (k != null && k.GetValue(PerfilCleanmgr) != null) return false;
                    }
                }
            }
            catch { }
            return true;
        }

        /// <summary>
        /// Order matters: simulation, administrator rights and an already running cleanmgr are
        /// checked before the registry is touched; then the profile is marked, cleanmgr runs, and
        /// the finally block unmarks it so the profile does not outlive the run even if starting or
        /// watching cleanmgr throws.
        /// </summary>
        static long LimpezaCompletaWindows(Contexto c)
        {
            List<string> cats = CategoriasDaLimpezaCompleta();
            c.Log("  " + cats.Count + " categorias do cleanmgr (fora: Downloads, lixeira, versões de arquivo, arquivos de restauração, minidumps, relatórios de erro e antivírus)");
            if (c.Simulacao)
            {
                // Simulation lists the categories but sizes only the old installation folders,
                // each measured for at most 15 seconds.
                foreach (string cat in cats) c.Log("  limparia: " + cat);
                return InstalacoesAntigas.Sum(delegate(string p) { return TamanhoAte(p, DateTime.Now.AddSeconds(15)); });
            }
            // Marking the profile writes under HKLM, so without administrator rights the item
            // returns zero and nothing is marked.
            if (!Sistema.EhAdmin()) { c.Log("  precisa de administrador; ficou de fora."); return 0; }

            // cleanmgr de fora do Mago, já rodando: ler e limpar o perfil dele confundiria as duas.
            if (Process.GetProcessesByName("cleanmgr").Length > 0)
            {
                c.Log("  já tem uma limpeza do Windows rodando; espere ela terminar e limpe de novo.");
                return 0;
            }

            // Freed space is measured on the drive holding the Windows folder only, so space freed
            // elsewhere is not counted and writes by other programs meanwhile shift the result.
            DriveInfo unidade = new DriveInfo(Path.GetPathRoot(Win));
            long antes = unidade.AvailableFreeSpace;
            try
            {
                // The count returned is not checked; if no key could be written, cleanmgr runs
                // with whatever the profile holds.
                MarcarPerfilCleanmgr(true);
                c.Log("  cleanmgr /sagerun:" + NumeroPerfilCleanmgr + " (pode levar até 30 minutos)");
                // Blocks until cleanmgr exits or Acompanhar kills it; the value is cleanmgr's exit
                // code, or -1 if it is still running after the final wait.
                int cod = RodarCleanmgrEscondido("/sagerun:" + NumeroPerfilCleanmgr, c);
                if (cod != 0) c.Log("  cleanmgr terminou com código " + cod);
            }
            finally { MarcarPerfilCleanmgr(false); }

            // Clamped at zero: e.g. 10 GB free before and 9.5 GB after, because another program
            // wrote meanwhile, reports 0 instead of a negative amount.
            long liberado = Math.Max(0, new DriveInfo(unidade.Name).AvailableFreeSpace - antes);
            c.Log("  espaço livre no " + unidade.Name + " subiu " + Maquina.Bytes(liberado));
            return liberado;
        }
        const string VolumeCaches = @"HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\VolumeCaches";
        // Perfil SAGERUN onde "User file versions", "Recycle Bin", "System error minidump files",
        // "Windows Error Reporting" e "Windows Defender" saem desmarcados.
        const string PerfilCleanmgr = "StateFlags0777";
        /// <summary>
        /// Must match the digits of PerfilCleanmgr: /sagerun:777 makes cleanmgr run the categories
        /// flagged in StateFlags0777.
        /// </summary>
        const int NumeroPerfilCleanmgr = 777;

        /// <summary>
        /// PowerShell pipeline printing one line per adapter whose status is Up, in the form
        /// ifIndex=Name=NameServer, with NameServer read from that adapter's Tcpip interface key;
        /// an empty third field means no static DNS is stored there. DnsAtual and DefinirDns split
        /// each line on its first two '=' only.
        /// </summary>
        const string AdaptadoresPs = "Get-NetAdapter | Where-Object { $_.Status -eq 'Up' } | ForEach-Object { $g = $_.InterfaceGuid; $ns = (Get-ItemProperty ('HKLM:\\SYSTEM\\CurrentControlSet\\Services\\Tcpip\\Parameters\\Interfaces\\' + $g) -ErrorAction SilentlyContinue).NameServer; $_.ifIndex.ToString() + '=' + $_.Name + '=' + $ns }";

        /// <summary>
        /// How long the same Scanning text may stay unchanged before Acompanhar cancels it, and
        /// again, after cancelling, before it kills cleanmgr.
        /// </summary>
        public static TimeSpan CalculoTravado = TimeSpan.FromMinutes(4);
        /// <summary>
        /// Hard ceiling on a whole cleanmgr run, counted from the start of Acompanhar and checked
        /// only on every 20th poll.
        /// </summary>
        public static TimeSpan LimiteCleanmgr = TimeSpan.FromMinutes(60);
        // Travou apagando de verdade, não calculando: o que já tinha sido limpo fica limpo e o Windows fecha.
        public static TimeSpan LimpezaTravada = TimeSpan.FromMinutes(20);

        /// <summary>
        /// Per-profile cache folder names for Chromium-style profiles; the operas entries in
        /// CachesNavegadores also use them directly inside their data folder.
        /// </summary>
        public static readonly string[] CachesDoPerfilChromium = new string[] { "Cache", "Code Cache", "GPUCache", "DawnGraphiteCache", "DawnWebGPUCache" };

        /// <summary>
        /// A public static delegate, so callers can assign a different check. Any running process
        /// with that name counts as open; the Process objects are disposed right after counting.
        /// </summary>
        public static Func<string, bool> NavegadorAberto = delegate(string processo)
        {
            Process[] procs = Process.GetProcessesByName(processo);
            foreach (Process p in procs) p.Dispose();
            return procs.Length > 0;
        };

        /// <summary>
        /// Shown-object event; the hook callback keeps only objeto 0, the window itself rather than
        /// a child element.
        /// </summary>
        const uint EVENT_OBJECT_SHOW = 0x8002;
        /// <summary>
        /// Out-of-context hooks deliver callbacks through this process's message queue instead of
        /// loading code into the watched process.
        /// </summary>
        const uint WINEVENT_OUTOFCONTEXT = 0;
        /// <summary>
        /// Used with PostMessage to press the Cancel button of a stuck cleanmgr dialog.
        /// </summary>
        const uint WM_COMMAND = 0x0111;

        [DllImport("user32.dll")] static extern bool EnumWindows(EnumJanelas cb, IntPtr l);
        [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr h, out int pid);
        [DllImport("user32.dll")] static extern bool IsWindowVisible(IntPtr h);
        // ShowWindow não fecha nem mata nada do cleanmgr: só faz a janela sumir da tela.
        [DllImport("user32.dll")] static extern bool ShowWindow(IntPtr h, int cmd);
        [DllImport("user32.dll")] static extern bool EnumChildWindows(IntPtr pai, EnumJanelas cb, IntPtr l);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int GetWindowText(IntPtr h, StringBuilder s, int n);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int GetClassName(IntPtr h, StringBuilder s, int n);
        // PostMessage e não SendMessage: se o cleanmgr parar de responder, o SendMessage fica preso
        // para sempre e o Mago inteiro trava junto. O PostMessage só entrega na fila; se a janela
        // não existir mais, a mensagem é jogada fora.
        [DllImport("user32.dll")] static extern bool PostMessage(IntPtr h, uint msg, IntPtr w, IntPtr l);
        [DllImport("user32.dll")] static extern int GetDlgCtrlID(IntPtr h);
        [DllImport("user32.dll")] static extern IntPtr SetWinEventHook(uint min, uint max, IntPtr modulo, EventoJanela cb, uint pid, uint fio, uint flags);
        [DllImport("user32.dll")] static extern bool UnhookWinEvent(IntPtr gancho);
        [DllImport("user32.dll")] static extern int GetMessage(out MSG m, IntPtr h, uint min, uint max);
        [DllImport("user32.dll")] static extern bool PostThreadMessage(uint fio, uint msg, IntPtr w, IntPtr l);
        [DllImport("kernel32.dll")] static extern uint GetCurrentThreadId();
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)] static extern int SHQueryRecycleBin(string pszRootPath, ref SHQUERYRBINFO info);
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)] static extern int SHEmptyRecycleBin(IntPtr hwnd, string pszRootPath, uint flags);
        /// <summary>
        /// Takes an information class and a reference to an int command; a nonzero return is
        /// treated as the command being refused.
        /// </summary>
        [DllImport("ntdll.dll")] static extern int NtSetSystemInformation(int infoClass, ref int info, int length);
        [DllImport("advapi32.dll", SetLastError = true)] static extern bool OpenProcessToken(IntPtr h, uint acesso, out IntPtr token);
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)] static extern bool LookupPrivilegeValue(string sistema, string nome, out long luid);
        [DllImport("advapi32.dll", SetLastError = true)] static extern bool AdjustTokenPrivileges(IntPtr token, bool desligarTodos, ref TOKEN_PRIV novo, int tam, IntPtr antes, IntPtr tamAntes);
        /// <summary>
        /// Fills an array of pointer-sized values; MemoriaEmEspera sums part of it as page counts.
        /// </summary>
        [DllImport("ntdll.dll")] static extern int NtQuerySystemInformation(int infoClass, [Out] IntPtr[] info, int length, out int retorno);

        delegate bool EnumJanelas(IntPtr h, IntPtr l);
        delegate void EventoJanela(IntPtr gancho, uint evento, IntPtr h, int objeto, int filho, uint fio, uint tempo);
        /// <summary>
        /// Layout GetMessage writes into; no field is ever read, since the loop only needs the
        /// return value.
        /// </summary>
        struct MSG { public IntPtr h; public uint msg; public IntPtr w; public IntPtr l; public uint tempo; public int x; public int y; }

        /// <summary>
        /// Packed to byte alignment; cbSize is pointer-sized and must hold the struct's own size
        /// before the query.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        struct SHQUERYRBINFO { public IntPtr cbSize; public long i64Size; public long i64NumItems; }

        /// <summary>
        /// Single-privilege token structure with the LUID held as one 64-bit value; Pack = 1 keeps
        /// the three fields contiguous.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        struct TOKEN_PRIV { public int Count; public long Luid; public int Attr; }

        /// <summary>
        /// One browser: display name, the process name checked before cleaning, and its cache
        /// folders; Pastas is replaced by a filtered list at the end of CachesNavegadores.
        /// </summary>
        public class CacheNavegador
        {
            public string Nome;
            public string Processo;
            public List<string> Pastas = new List<string>();
        }

        // Esconde cada janela do cleanmgr assim que ela aparece na tela. O gancho roda numa thread
        // própria com fila de mensagens; parar() manda WM_QUIT para ela.
        static Thread VigiarJanelas(int pid, out Func<bool> parar)
        {
            // Written by the worker thread and read by the parar closure; the closure captures the
            // variable itself, so it sees the id once the thread has set it.
            uint fioId = 0;
            // Lets the caller wait until the hook is installed, so windows shown right after
            // return are not missed; the caller gives up waiting after 2 seconds.
            ManualResetEvent pronto = new ManualResetEvent(false);
            Thread t = new Thread(delegate()
            {
                fioId = GetCurrentThreadId();
                // Kept in a local and passed to GC.KeepAlive after the loop, so the delegate
                // handed to native code is not collected while the hook can still call it.
                EventoJanela cb = delegate(IntPtr g, uint ev, IntPtr h, int obj, int filho, uint fio, uint tempo)
                {
                    // Hides without closing; child objects and null handles are ignored.
                    if (obj == 0 && h != IntPtr.Zero) ShowWindow(h, 0);
                };
                // Precisa ser fora do processo: o cleanmgr roda em outro processo, e o gancho entrega
                // os eventos na fila desta thread.
                IntPtr gancho = SetWinEventHook(EVENT_OBJECT_SHOW, EVENT_OBJECT_SHOW, IntPtr.Zero, cb, (uint)pid, 0, WINEVENT_OUTOFCONTEXT);
                // Signalled even when the hook failed and gancho is zero; the thread then just
                // pumps messages until told to quit.
                pronto.Set();
                MSG m;
                // While blocked here the hook callbacks run on this thread; GetMessage returns 0
                // on WM_QUIT and -1 on error, and both end the loop.
                while (GetMessage(out m, IntPtr.Zero, 0, 0) > 0) { }
                // The hook is removed on the same thread that installed it.
                if (gancho != IntPtr.Zero) UnhookWinEvent(gancho);
                GC.KeepAlive(cb);
            });
            // Background thread, so a watcher that never gets WM_QUIT does not keep the process
            // alive at exit.
            t.IsBackground = true;
            t.Start();
            pronto.WaitOne(2000);
            // 0x0012 is WM_QUIT, posted to the watcher's thread id so its GetMessage loop ends and
            // the hook is removed.
            parar = delegate { return PostThreadMessage(fioId, 0x0012, IntPtr.Zero, IntPtr.Zero); };
            return t;
        }

        // Roda o cleanmgr sem janela na tela e acompanha até ele terminar.
        static int RodarCleanmgrEscondido(string argumentos, Contexto c)
        {
            // UseShellExecute false is required for CreateNoWindow to take effect; cleanmgr still
            // creates its own dialogs, which the watcher and the sweep in Acompanhar hide.
            ProcessStartInfo psi = new ProcessStartInfo("cleanmgr.exe", argumentos);
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            psi.WindowStyle = ProcessWindowStyle.Hidden;

            using (Process proc = Process.Start(psi))
            {
                Func<bool> parar;
                // The watcher starts after Process.Start, so a window shown before the hook exists
                // is caught only by the periodic sweep in Acompanhar.
                Thread vigiaJanelas = VigiarJanelas(proc.Id, out parar);
                try
                {
                    // The finally that follows runs even if Acompanhar throws, stopping the
                    // watcher and waiting up to 2 seconds for it.
                    return Acompanhar(proc, c);
                }
                finally { parar(); vigiaJanelas.Join(2000); }
            }
        }

        /// <summary>
        /// Polls every 100 ms until cleanmgr exits. Every 20th poll it reads the dialogs and
        /// cleanup CPU time and applies its rules: end the run if a Cleaning item stays unchanged
        /// with no CPU progress for LimpezaTravada; cancel a Scanning calculation unchanged for
        /// CalculoTravado, then kill cleanmgr if it stays unchanged another CalculoTravado while
        /// nothing is being cleaned; kill after LimiteCleanmgr overall. Returns the exit code, or
        /// -1 if the process has not exited.
        /// </summary>
        static int Acompanhar(Process proc, Contexto c)
        {
            DateTime inicio = DateTime.Now;
            // Scanning text seen last; desde marks when it was first seen, so unchanged text over
            // time means the calculation is stuck.
            string preso = null;
            DateTime desde = DateTime.Now;
            // Set once Cancel is posted, so each stuck calculation is cancelled at most once and a
            // second stall leads to a kill instead.
            bool fechamosCalculo = false;
            // o que a limpeza do Windows está apagando agora, lido no diálogo "Limpando: ..."
            string itemAtual = null;
            // Start of the current Cleaning item, reset on any change of item or on CPU progress.
            DateTime itemDesde = DateTime.Now;
            // Baseline for the first comparison; each later check compares with the previous
            // check, not with the start.
            double cpuAntes = CpuDaLimpeza();
            int passadas = 0;
            while (!proc.WaitForExit(100))
            {
                // além do gancho, varre as janelas do cleanmgr a cada volta e esconde as que estiverem visíveis.
                EsconderJanelasCleanmgr();
                // The heavier checks run on every 20th pass, roughly every two seconds or more,
                // while the cheap window sweep above runs on every pass.
                if (++passadas % 20 == 0)
                {
                    IntPtr cancelar;
                    IntPtr dialogo;
                    string limpando;
                    string achado = TextoDoCalculo(out cancelar, out dialogo, out limpando);
                    bool apagando = limpando != null;
                    double cpuAgora = CpuDaLimpeza();
                    // Progress means more than 0.2 s of summed CPU between checks: 10.0 s then
                    // 10.3 s counts as working and restarts the stall timer, 10.0 s then 10.1 s
                    // does not.
                    bool trabalhando = cpuAgora - cpuAntes > 0.2;
                    cpuAntes = cpuAgora;

                    // Also resets when the item changes to or from null, so entering or leaving
                    // the cleaning phase starts a fresh timer.
                    if (limpando != itemAtual || trabalhando)
                    {
                        itemAtual = limpando;
                        itemDesde = DateTime.Now;
                    }
                    else if (apagando && DateTime.Now - itemDesde > LimpezaTravada)
                    {
                        c.Log("  o Windows ficou " + LimpezaTravada.TotalMinutes + " minutos parado limpando \"" + limpando + "\"; o que vinha antes já foi limpo e o Mago encerrou a limpeza do Windows");
                        DestravadasCleanmgr++;
                        // Kill can throw if the process has just exited; that is ignored and the
                        // wait below is bounded.
                        try { proc.Kill(); } catch { }
                        // Bounded wait, so a process that does not die still lets the loop end;
                        // HasExited then decides the return value.
                        proc.WaitForExit(10000);
                        break;
                    }

                    // No Scanning dialog (null) or a different text counts as progress and
                    // restarts the calculation timer.
                    if (achado == null || achado != preso)
                    {
                        // "Examinando": a janelinha de cálculo mudou ou sumiu. Se o Mago tinha
                        // pulado o cálculo antes, conta como cálculo pulado.
                        if (fechamosCalculo) CalculosPulados++;
                        preso = achado;
                        desde = DateTime.Now;
                        fechamosCalculo = false;
                    }
                    else if (DateTime.Now - desde > CalculoTravado && cancelar != IntPtr.Zero && !fechamosCalculo)
                    {
                        c.Log("  o Windows travou calculando \"" + achado + "\"; o Mago pulou o cálculo e a limpeza segue");
                        // PostMessage, não SendMessage: se a janela sumir entre achar o botão e o clique,
                        // o SendMessage ficaria esperando aquela janela responder.
                        PostMessage(dialogo, WM_COMMAND, (IntPtr)(GetDlgCtrlID(cancelar) & 0xFFFF), cancelar);
                        DestravadasCleanmgr++;
                        fechamosCalculo = true;
                        // Restarts the timer so the rule below waits a full CalculoTravado after
                        // the cancel.
                        desde = DateTime.Now;
                    }
                    else if (fechamosCalculo && !apagando && DateTime.Now - desde > CalculoTravado)
                    {
                        // Continuou travado no mesmo cálculo depois de pular: encerra.
                        c.Log("  a limpeza terminou, mas o cálculo do Windows continuou travado; o Mago fechou o cleanmgr");
                        // Counted as an unblock, unlike the overall time limit below.
                        DestravadasCleanmgr++;
                        try { proc.Kill(); } catch { }
                        proc.WaitForExit(10000);
                        break;
                    }
                    // Checked on every 20th poll after the stall rules, independent of them.
                    if (DateTime.Now - inicio > LimiteCleanmgr)
                    {
                        c.Log("  passou de " + LimiteCleanmgr.TotalMinutes + " minutos; o Mago encerrou a limpeza do Windows");
                        try { proc.Kill(); } catch { }
                        proc.WaitForExit(10000);
                        break;
                    }
                }
            }
            // After a kill followed by an exit within 10 s, this returns the killed process's exit
            // code rather than -1.
            return proc.HasExited ? proc.ExitCode : -1;
        }

        // Todo o processador que o Windows está usando na própria limpeza, em segundos acumulados.
        // cleanmgr, DismHost, TiWorker e TrustedInstaller somados dizem se a limpeza ainda anda.
        static double CpuDaLimpeza()
        {
            // Sums TotalProcessorTime across every process with these names; one that exits or
            // denies access between listing and reading is skipped, so the total can drop, which
            // the caller reads as no progress.
            double total = 0;
            string[] nomes = new string[] { "cleanmgr", "DismHost", "TiWorker", "TrustedInstaller" };
            for (int i = 0; i < nomes.Length; i++)
                foreach (Process p in Process.GetProcessesByName(nomes[i]))
                    using (p) { try { total += p.TotalProcessorTime.TotalSeconds; } catch { } }
            return total;
        }

        /// <summary>
        /// Walks every top-level window owned by a running cleanmgr and returns the text just
        /// before a Scanning or Examinando label, with that dialog and its button as out values,
        /// plus the item named before a Cleaning or Limpando label. When several windows match, the
        /// last one enumerated wins. Returns null and zero handles when nothing matches.
        /// </summary>
        static string TextoDoCalculo(out IntPtr cancelar, out IntPtr dialogo, out string limpando)
        {
            IntPtr botao = IntPtr.Zero;
            IntPtr janela = IntPtr.Zero;
            string achado = null;
            string itemLimpando = null;
            // Process ids are taken once; a cleanmgr started during the enumeration is ignored.
            HashSet<int> pids = new HashSet<int>(Process.GetProcessesByName("cleanmgr").Select(delegate(Process p) { using (p) return p.Id; }));
            EnumWindows(delegate(IntPtr h, IntPtr l)
            {
                int pid;
                GetWindowThreadProcessId(h, out pid);
                // Returning true keeps enumerating past windows of other processes.
                if (!pids.Contains(pid)) return true;
                List<string> textos = new List<string>();
                IntPtr bt = IntPtr.Zero;
                // Collects the text of each non-button child in enumeration order and remembers
                // the last Button seen, which becomes the cancel target.
                EnumChildWindows(h, delegate(IntPtr f, IntPtr x)
                {
                    // Texts longer than 511 characters are cut to fit the buffer.
                    StringBuilder t = new StringBuilder(512);
                    StringBuilder cls = new StringBuilder(64);
                    GetWindowText(f, t, 512);
                    GetClassName(f, cls, 64);
                    if (cls.ToString() == "Button") bt = f;
                    else if (t.Length > 0) textos.Add(t.ToString());
                    return true;
                }, IntPtr.Zero);
                // o diálogo de progresso da limpeza traz um Static "Limpando:" e outro com o nome
                // da categoria logo antes dele ("File Types For Current User" na tela da limpeza completa)
                int iA = textos.FindIndex(delegate(string t) { return t.StartsWith("Limpando:", StringComparison.OrdinalIgnoreCase) || t.StartsWith("Cleaning:", StringComparison.OrdinalIgnoreCase); });
                // The category name is expected in the control just before the label; if the label
                // is the first text, '?' still marks that cleaning is under way.
                if (iA >= 0) itemLimpando = iA > 0 ? textos[iA - 1] : "?";
                // Both labels are matched by prefix in two UI languages, ignoring case.
                int i = textos.FindIndex(delegate(string t) { return t.StartsWith("Examinando", StringComparison.OrdinalIgnoreCase) || t.StartsWith("Scanning", StringComparison.OrdinalIgnoreCase); });
                if (i >= 0)
                {
                    // Without a preceding control, all texts joined with ' | ' stand in, so the
                    // value still changes whenever the dialog's texts change.
                    achado = i > 0 ? textos[i - 1] : string.Join(" | ", textos.ToArray());
                    botao = bt;
                    janela = h;
                }
                return true;
            }, IntPtr.Zero);
            cancelar = botao;
            dialogo = janela;
            limpando = itemLimpando;
            return achado;
        }

        // Conta as janelas visíveis do cleanmgr e, se pedido, esconde cada uma.
        public static int EsconderJanelasCleanmgr(bool esconder = true)
        {
            // Ids taken once; with no cleanmgr running it returns 0 without enumerating any
            // window.
            HashSet<int> pids = new HashSet<int>(Process.GetProcessesByName("cleanmgr").Select(delegate(Process p) { using (p) return p.Id; }));
            int vistas = 0;
            if (pids.Count == 0) return 0;
            EnumWindows(delegate(IntPtr h, IntPtr l)
            {
                int pid;
                GetWindowThreadProcessId(h, out pid);
                // Only visible windows are counted and hidden; with esconder false the method just
                // reports how many are showing.
                if (pids.Contains(pid) && IsWindowVisible(h))
                {
                    vistas++;
                    if (esconder) ShowWindow(h, 0);
                }
                return true;
            }, IntPtr.Zero);
            return vistas;
        }

        /// <summary>
        /// Builds one entry per browser found under the given local folder with its candidate cache
        /// folders, then keeps only folders that exist and only browsers left with at least one.
        /// </summary>
        public static List<CacheNavegador> CachesNavegadores(string local)
        {
            List<CacheNavegador> lista = new List<CacheNavegador>();
            // Each row holds a display name, a process name and the data folder relative to local;
            // two rows share the same process name, so one running process marks both as open.
            string[][] chromium = new string[][]
            {
                new string[] { "Chrome", "chrome", @"Google\Chrome\User Data" },
                new string[] { "Edge", "msedge", @"Microsoft\Edge\User Data" },
                new string[] { "Brave", "brave", @"BraveSoftware\Brave-Browser\User Data" },
                new string[] { "Vivaldi", "vivaldi", @"Vivaldi\User Data" },
                new string[] { "Chromium", "chrome", @"Chromium\User Data" }
            };
            foreach (string[] nav in chromium)
            {
                string dados = Path.Combine(local, nav[2]);
                // Browsers without a data folder are skipped before any profile listing.
                if (!Directory.Exists(dados)) continue;
                CacheNavegador cn = new CacheNavegador { Nome = nav[0], Processo = nav[1] };
                // Browser-wide GPU caches sit directly in the data folder, outside any profile.
                foreach (string p in new string[] { "GrShaderCache", "ShaderCache", "GraphiteDawnCache" })
                    cn.Pastas.Add(Path.Combine(dados, p));
                string[] perfis;
                // A data folder that cannot be listed still keeps its browser-wide cache folders.
                try { perfis = Directory.GetDirectories(dados); } catch { perfis = new string[0]; }
                foreach (string perfil in perfis)
                {
                    string nome = Path.GetFileName(perfil);
                    // Only Default, Guest Profile and names starting with 'Profile ' count as
                    // profiles: 'Profile 2' qualifies, 'System Profile' does not.
                    if (nome == "Default" || nome.StartsWith("Profile ") || nome == "Guest Profile")
                        foreach (string cache in CachesDoPerfilChromium)
                            cn.Pastas.Add(Path.Combine(perfil, cache));
                }
                lista.Add(cn);
            }

            string[][] operas = new string[][]
            {
                new string[] { "Opera", @"Opera Software\Opera Stable" },
                new string[] { "Opera GX", @"Opera Software\Opera GX Stable" }
            };
            foreach (string[] opera in operas)
            {
                // These entries take the per-profile cache names directly in their data folder,
                // with no profile subfolders, and share one process name.
                CacheNavegador cn = new CacheNavegador { Nome = opera[0], Processo = "opera" };
                foreach (string cache in CachesDoPerfilChromium)
                    cn.Pastas.Add(Path.Combine(local, opera[1], cache));
                lista.Add(cn);
            }

            CacheNavegador firefox = new CacheNavegador { Nome = "Firefox", Processo = "firefox" };
            // Profiles live under the local folder here.
            string perfisFirefox = Path.Combine(local, @"Mozilla\Firefox\Profiles");
            try
            {
                // Every subfolder of Profiles is taken as a profile; a listing error leaves this
                // entry with no folders, and the final filter then drops it.
                if (Directory.Exists(perfisFirefox))
                    foreach (string perfil in Directory.GetDirectories(perfisFirefox))
                    {
                        firefox.Pastas.Add(Path.Combine(perfil, "cache2"));
                        firefox.Pastas.Add(Path.Combine(perfil, "startupCache"));
                    }
            }
            catch { }
            lista.Add(firefox);

            foreach (CacheNavegador n in lista)
                n.Pastas = n.Pastas.Where(Directory.Exists).ToList();
            // An entry with no existing folder is dropped, so the returned list can be empty.
            return lista.Where(delegate(CacheNavegador n) { return n.Pastas.Count > 0; }).ToList();
        }

        /// <summary>
        /// Flattens the existing cache folders of every detected browser, without checking whether
        /// any of them is running.
        /// </summary>
        public static List<string> PastasCacheNavegadores(string local)
        {
            return CachesNavegadores(local).SelectMany(delegate(CacheNavegador n) { return n.Pastas; }).ToList();
        }

        /// <summary>
        /// Checks each browser's process just before emptying its folders, so a browser opened
        /// after Medir ran is still skipped; returns only the bytes Esvaziar reports.
        /// </summary>
        public static long LimparCacheNavegadores(string local, Contexto c)
        {
            long total = 0;
            foreach (CacheNavegador n in CachesNavegadores(local))
            {
                if (NavegadorAberto(n.Processo))
                    c.Log("  " + n.Nome + " está aberto: o cache dele ficou de fora (feche o navegador e limpe de novo)");
                else
                    total += n.Pastas.Sum(delegate(string p) { return Esvaziar(p, c); });
            }
            return total;
        }

        /// <summary>
        /// The params array is captured by both delegates, so Medir and Limpar always act on the
        /// same folder set; missing folders add zero.
        /// </summary>
        static ItemLimpeza Pastas(string nome, string explicacao, params string[] pastas)
        {
            return new ItemLimpeza
            {
                Nome = nome,
                Explicacao = explicacao,
                Medir = delegate { return pastas.Sum(delegate(string p) { return Tamanho(p); }); },
                Limpar = delegate(Contexto c) { return pastas.Sum(delegate(string p) { return Esvaziar(p, c); }); }
            };
        }

        /// <summary>
        /// Recursive sum of file lengths; links are not followed, and an error listing a folder
        /// keeps only what was summed for it up to that point.
        /// </summary>
        public static long Tamanho(string pasta)
        {
            long total = 0;
            try
            {
                if (!Directory.Exists(pasta)) return 0;
                DirectoryInfo di = new DirectoryInfo(pasta);
                foreach (FileInfo f in di.GetFiles())
                    try { total += f.Length; } catch { }
                foreach (DirectoryInfo sub in di.GetDirectories())
                {
                    if ((sub.Attributes & FileAttributes.ReparsePoint) == 0)
                        total += Tamanho(sub.FullName);
                }
            }
            catch { }
            return total;
        }

        /// <summary>
        /// Deletes the contents of the folder but leaves the folder itself. Returns the bytes of
        /// files actually deleted; in simulation it returns the measured size instead, and it logs
        /// one line per folder either way.
        /// </summary>
        public static long Esvaziar(string pasta, Contexto c)
        {
            // A missing folder returns 0 without logging.
            if (!Directory.Exists(pasta)) return 0;
            if (c.Simulacao)
            {
                long tam = Tamanho(pasta);
                c.Log("  limparia " + pasta + " (" + Maquina.Bytes(tam) + ")");
                return tam;
            }
            long liberado = 0;
            int presos = 0;
            // presos counts files that could not be deleted plus folders that could not be listed;
            // it only feeds the log line.
            ApagarDentro(new DirectoryInfo(pasta), ref liberado, ref presos);
            c.Log("  " + pasta + ": " + Maquina.Bytes(liberado) + (presos > 0 ? " (" + presos + " em uso ficaram)" : ""));
            return liberado;
        }

        /// <summary>
        /// Lists files and subfolders first; if either listing fails, the whole folder counts as
        /// one held item and nothing in it is touched.
        /// </summary>
        static void ApagarDentro(DirectoryInfo di, ref long liberado, ref int presos)
        {
            FileInfo[] arquivos;
            DirectoryInfo[] subs;
            try
            {
                arquivos = di.GetFiles();
                subs = di.GetDirectories();
            }
            catch { presos++; return; }

            foreach (FileInfo f in arquivos)
            {
                try
                {
                    // Length is read before deleting because it cannot be read afterwards; bytes
                    // are added only once Delete succeeds.
                    long tam = f.Length;
                    // Read-only files are reset to Normal so Delete does not refuse them; this
                    // also clears other attributes such as hidden.
                    if ((f.Attributes & FileAttributes.ReadOnly) != 0) f.Attributes = FileAttributes.Normal;
                    f.Delete();
                    liberado += tam;
                }
                catch { presos++; }
            }
            foreach (DirectoryInfo sub in subs)
            {
                // A junction or symbolic link is removed as an entry without recursing, so the
                // contents of its target are not walked.
                if ((sub.Attributes & FileAttributes.ReparsePoint) != 0)
                {
                    try { sub.Delete(); } catch { }
                }
                else
                {
                    // Contents first, then a non-recursive delete of the folder, which succeeds
                    // only if it became empty; a folder still holding files stays.
                    ApagarDentro(sub, ref liberado, ref presos);
                    try { sub.Delete(false); } catch { }
                }
            }
        }

        /// <summary>
        /// Queries all drives at once through the null root; any nonzero result is reported as 0
        /// bytes.
        /// </summary>
        static long TamanhoLixeira()
        {
            SHQUERYRBINFO info = new SHQUERYRBINFO();
            // cbSize must be set before the call.
            info.cbSize = (IntPtr)Marshal.SizeOf(typeof(SHQUERYRBINFO));
            if (SHQueryRecycleBin(null, ref info) != 0) return 0;
            return info.i64Size;
        }

        /// <summary>
        /// Enables one named privilege on this process's token; the access mask and attribute are
        /// fixed numbers and the results of the three calls are not checked, so a missing privilege
        /// surfaces as a nonzero status from the later NtSetSystemInformation call.
        /// </summary>
        static void Privilegio(string nome)
        {
            IntPtr token;
            OpenProcessToken(Process.GetCurrentProcess().Handle, 0x28, out token);
            TOKEN_PRIV tp = new TOKEN_PRIV { Count = 1, Attr = 2 };
            LookupPrivilegeValue(null, nome, out tp.Luid);
            AdjustTokenPrivileges(token, false, ref tp, Marshal.SizeOf(tp), IntPtr.Zero, IntPtr.Zero);
        }

        /// <summary>
        /// Measures available physical memory before and after sending three commands through
        /// NtSetSystemInformation, logging each refusal with its status in hex; in simulation it
        /// only logs the heading.
        /// </summary>
        public static void LimparMemoria(Contexto c)
        {
            long antes = (long)Maquina.Memoria().ullAvailPhys;
            c.Log("Limpando memória: working sets, lista modificada e lista em espera");
            if (c.Simulacao) return;
            Privilegio("SeProfileSingleProcessPrivilege");
            Privilegio("SeIncreaseQuotaPrivilege");
            // Commands are sent in order and a refusal of one does not stop the next.
            foreach (int comando in new int[] { 2, 3, 4 })
            {
                // Copied to a local because ref cannot take the foreach variable.
                int cmd = comando;
                // The length argument 4 is the byte size of the int command.
                int status = NtSetSystemInformation(80, ref cmd, 4);
                if (status != 0)
                    c.Log("  o Windows recusou o comando " + comando + " (codigo 0x" + status.ToString("X8") + "). Precisa de administrador.");
            }
            // Measured again after all commands, so the log shows one before-and-after pair.
            long depois = (long)Maquina.Memoria().ullAvailPhys;
            c.Log("  RAM livre: " + Maquina.Bytes(antes) + " antes, " + Maquina.Bytes(depois) + " agora");
        }

        /// <summary>
        /// Returns a byte count built from eight entries of a 22-entry query, or -1 on failure so
        /// callers can tell unknown from zero.
        /// </summary>
        public static long MemoriaEmEspera()
        {
            try
            {
                // 22 pointer-sized slots; the length passed is 22 × IntPtr.Size, e.g. 176 bytes in
                // a 64-bit process.
                IntPtr[] info = new IntPtr[22];
                Privilegio("SeProfileSingleProcessPrivilege");
                int retorno;
                if (NtQuerySystemInformation(80, info, info.Length * IntPtr.Size, out retorno) != 0) return -1;
                long paginas = 0;
                // Sums slots 5 through 12, eight values, treated as page counts.
                for (int i = 5; i < 13; i++)
                    paginas += info[i].ToInt64();
                // Pages to bytes at 4096 each: 250000 pages gives 1024000000 bytes, about 976 MB.
                return paginas * 4096;
            }
            catch { return -1; }
        }

        /// <summary>
        /// Returns the drop in the measured amount; zero when either measurement failed, when the
        /// command is refused, or when the amount grew.
        /// </summary>
        public static long LimparCacheDaMemoria(Contexto c)
        {
            long antes = MemoriaEmEspera();
            c.Log("  esvaziar a lista em espera (" + (antes >= 0 ? Maquina.Bytes(antes) : "tamanho desconhecido") + ")");
            // Simulation reports the current amount, with -1 (unknown) clamped to 0.
            if (c.Simulacao) return Math.Max(0, antes);
            Privilegio("SeProfileSingleProcessPrivilege");
            int cmd = 4;
            int status = NtSetSystemInformation(80, ref cmd, 4);
            if (status != 0)
            {
                c.Log("  o Windows recusou (codigo 0x" + status.ToString("X8") + "). Precisa de administrador.");
                return 0;
            }
            long depois = MemoriaEmEspera();
            if (antes < 0 || depois < 0) return 0;
            // e.g. 3 GB before and 200 MB after returns 2.8 GB; a later increase clamps to 0.
            return Math.Max(0, antes - depois);
        }

        /// <summary>
        /// Temporarily sets SystemRestorePointCreationFrequency to 0 so a new restore point is not
        /// refused for following the last one too closely, then, in finally, puts back the previous
        /// value or deletes it if none existed, even when PowerShell fails.
        /// </summary>
        public static bool PontoDeRestauracao(Contexto c)
        {
            c.Log("Criando ponto de restauração \"Mago Booster\"...");
            if (c.Simulacao) return true;
            // Read before any change so the finally block can restore exactly what was there.
            object anterior = Reg.Ler(@"HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion\SystemRestore", "SystemRestorePointCreationFrequency");
            try
            {
                using (RegistryKey k = Reg.Abrir(@"HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion\SystemRestore", true, true))
                    k.SetValue("SystemRestorePointCreationFrequency", 0, RegistryValueKind.DWord);
                int cod;
                string saida = Sistema.PowerShell("Checkpoint-Computer -Description 'Mago Booster' -RestorePointType MODIFY_SETTINGS -ErrorAction Stop", out cod);
                // On failure only the first line of the PowerShell output is logged.
                if (cod != 0)
                {
                    c.Log("  não deu: " + saida.Trim().Split('\n')[0]);
                    c.Log("  se a Proteção do Sistema estiver desligada, ligue em: sysdm.cpl, aba Proteção do Sistema.");
                    return false;
                }
                c.Log("  ponto de restauração criado.");
                return true;
            }
            finally
            {
                using (RegistryKey k = Reg.Abrir(@"HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion\SystemRestore", true, true))
                {
                    // No earlier value means the setting is removed, leaving the key as it was.
                    if (anterior == null) k.DeleteValue("SystemRestorePointCreationFrequency", false);
                    else k.SetValue("SystemRestorePointCreationFrequency", anterior, RegistryValueKind.DWord);
                }
            }
        }

        /// <summary>
        /// Exports three registry branches with reg.exe into a new folder under the user's
        /// documents, one .reg file each; a failed export is logged and the others still run.
        /// Returns the folder path, also in simulation, where nothing is created.
        /// </summary>
        public static string BackupDoRegistro(Contexto c)
        {
            // Timestamp to the minute (hours, then 'h', then minutes), so two backups in the same
            // minute share a folder.
            string pasta = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal),
                "CydaZo\\Backup do registro " + DateTime.Now.ToString("yyyy-MM-dd HH'h'mm"));
            c.Log("Backup do registro em " + pasta);
            if (c.Simulacao) return pasta;
            Directory.CreateDirectory(pasta);
            string[][] ramos = new string[][]
            {
                new string[] { "HKCU", "usuario.reg" },
                new string[] { @"HKLM\SOFTWARE", "maquina-software.reg" },
                new string[] { @"HKLM\SYSTEM", "maquina-system.reg" }
            };
            foreach (string[] ramo in ramos)
            {
                c.Log("  exportando " + ramo[0] + "...");
                string saida;
                // /y overwrites an existing file of the same name without asking.
                int cod = Sistema.Rodar("reg.exe", "export \"" + ramo[0] + "\" \"" + Path.Combine(pasta, ramo[1]) + "\" /y", out saida, null, null);
                if (cod != 0) c.Log("  falhou: " + saida.Trim());
            }
            c.Log("  pronto. Para voltar, dê dois cliques no .reg desejado.");
            return pasta;
        }

        /// <summary>
        /// Any value other than sfc or dism runs the component cleanup; output lines are streamed
        /// to the log as they arrive, with consecutive duplicates and repeated progress lines
        /// dropped.
        /// </summary>
        public static void Reparar(Contexto c, string qual)
        {
            string exe, argumentos, aviso;
            switch (qual)
            {
                case "sfc":
                    exe = "sfc.exe";
                    argumentos = "/scannow";
                    aviso = "Verificando arquivos do sistema (SFC). Leva de 5 a 20 minutos.";
                    break;
                case "dism":
                    exe = "DISM.exe";
                    argumentos = "/Online /Cleanup-Image /RestoreHealth";
                    aviso = "Reparando a imagem do Windows (DISM). Pode levar 20 minutos e usa a internet.";
                    break;
                default:
                    exe = "DISM.exe";
                    argumentos = "/Online /Cleanup-Image /StartComponentCleanup";
                    aviso = "Limpando versões antigas de componentes (DISM). Pode levar alguns minutos.";
                    break;
            }
            c.Log(aviso);
            if (c.Simulacao)
            {
                c.Log("  " + exe + " " + argumentos);
                return;
            }
            string ultima = "";
            string saida;
            int cod = Sistema.Rodar(exe, argumentos, out saida, delegate(string linha)
            {
                string l = linha.Trim();
                // Blank lines and exact repeats of the previous logged line are skipped.
                if (l.Length == 0 || l == ultima) return;
                // linhas de progresso repetidas (mesmo começo, só a porcentagem muda) ficam de fora
                if (l.Contains("%") && ultima.Contains("%") && l.Substring(0, Math.Min(6, l.Length)) == ultima.Substring(0, Math.Min(6, ultima.Length))) return;
                // Only lines actually logged become the reference for the next comparison.
                ultima = l;
                c.Log("  " + l);
            }, null);
            // Only the exit code decides success; the streamed lines are not inspected.
            c.Log(cod == 0 ? "  terminou sem erro." : "  terminou com código " + cod + ".");
        }

        /// <summary>
        /// Formats each connected adapter as 'name: servers' joined by '; ', or a fixed message
        /// when none is up; the exit code is ignored and only lines containing '=' are parsed.
        /// </summary>
        public static string DnsAtual()
        {
            int cod;
            string saida = Sistema.PowerShell(AdaptadoresPs, out cod);
            List<string> linhas = saida.Split('\n')
                .Select(delegate(string l) { return l.Trim(); })
                .Where(delegate(string l) { return l.Contains("="); })
                .ToList();
            if (linhas.Count == 0) return "nenhuma rede conectada";
            return string.Join("; ", linhas.Select(delegate(string l)
            {
                // At most three parts: index, name and server list; with only two parts the server
                // list counts as empty.
                string[] partes = l.Split(new char[] { '=' }, 3);
                string dns = partes.Length > 2 ? partes[2] : "";
                return partes[1] + ": " + (dns.Length == 0 ? "automático (do roteador)" : dns);
            }));
        }

        /// <summary>
        /// servidores null resets every connected adapter to automatic DNS; otherwise each adapter
        /// gets the given list. Before changing anything the current lines are saved under the key
        /// DNS through Backup.Guardar, in the index=name=servers form RestaurarDns reads back.
        /// </summary>
        public static void DefinirDns(string[] servidores, string nome, Contexto c)
        {
            int cod;
            string saida = Sistema.PowerShell(AdaptadoresPs, out cod);
            List<string> linhas = saida.Split('\n')
                .Select(delegate(string l) { return l.Trim(); })
                .Where(delegate(string l) { return l.Contains("="); })
                .ToList();
            if (linhas.Count == 0)
            {
                c.Log("Nenhuma rede conectada.");
                return;
            }
            c.Log("DNS: " + nome);
            if (c.Simulacao) return;
            // Saved only outside simulation and only once at least one adapter is up.
            Backup.Guardar("DNS", string.Join(";", linhas));
            foreach (string linha in linhas)
            {
                string[] partes = linha.Split(new char[] { '=' }, 3);
                string comando = servidores == null
                    ? "Set-DnsClientServerAddress -InterfaceIndex " + partes[0] + " -ResetServerAddresses"
                    : "Set-DnsClientServerAddress -InterfaceIndex " + partes[0] + " -ServerAddresses ('" + string.Join("','", servidores.Select(delegate(string s) { return s.Replace("'", "''"); }).ToArray()) + "')";
                Sistema.PowerShell(comando, out cod);
                // A nonzero code is logged as needing administrator rights, whatever the actual
                // cause.
                c.Log("  " + partes[1] + (cod == 0 ? ": ok" : ": falhou (precisa de administrador)"));
            }
            // A reset removes the saved snapshot; setting servers keeps it for RestaurarDns.
            if (servidores == null) Backup.Remover("DNS");
            // The DNS cache is flushed even when some adapters failed.
            Sistema.Rodar("ipconfig.exe", "/flushdns");
        }

        /// <summary>
        /// Reads the snapshot saved by DefinirDns: items split on ';', each as index=name=servers;
        /// items with fewer than two parts are skipped, and an item whose index does not parse is
        /// logged but not applied.
        /// </summary>
        public static void RestaurarDns(string foto, Contexto c)
        {
            foreach (string item in foto.Split(';'))
            {
                string[] partes = item.Split(new char[] { '=' }, 3);
                if (partes.Length < 2) continue;
                string dns = partes.Length > 2 ? partes[2].Trim() : "";
                c.Log("  volta: DNS de " + partes[1] + " = " + (dns.Length == 0 ? "automático" : dns));
                int indice;
                if (!c.Simulacao && int.TryParse(partes[0].Trim(), out indice))
                {
                    string comando = dns.Length == 0
                        ? "Set-DnsClientServerAddress -InterfaceIndex " + indice + " -ResetServerAddresses"
                        : "Set-DnsClientServerAddress -InterfaceIndex " + indice + " -ServerAddresses ('" + string.Join("','", dns.Split(new char[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(delegate(string s) { return s.Replace("'", "''"); }).ToArray()) + "')";
                    int cod;
                    // The exit code is not checked or logged.
                    Sistema.PowerShell(comando, out cod);
                }
            }
        }

        /// <summary>
        /// Kills every explorer process, waits up to 5 s for each, pauses 1.5 s, and starts a new
        /// one only if none has come back by itself in that time.
        /// </summary>
        public static void ReiniciarExplorer(Contexto c)
        {
            c.Log("Reiniciando o Explorer (a barra de tarefas some por 2 segundos)");
            if (c.Simulacao) return;
            foreach (Process p in Process.GetProcessesByName("explorer"))
            {
                try
                {
                    p.Kill();
                    p.WaitForExit(5000);
                }
                catch { }
            }
            // Gives the shell a moment to restart itself before checking.
            Thread.Sleep(1500);
            // Starting a second shell is avoided when one already reappeared.
            if (Process.GetProcessesByName("explorer").Length == 0)
                Process.Start(Path.Combine(Win, "explorer.exe"));
        }

        /// <summary>
        /// Picks a driver download page by testing Maquina.TemPlaca with vendor strings in a fixed
        /// order; the first match wins and any other case falls back to the last page.
        /// </summary>
        public static string SiteDoDriver()
        {
            if (Maquina.TemPlaca("NVIDIA")) return "https://www.nvidia.com/pt-br/drivers/";
            if (Maquina.TemPlaca("AMD") || Maquina.TemPlaca("Radeon")) return "https://www.amd.com/pt/support/download/drivers.html";
            return "https://www.intel.com.br/content/www/br/pt/download-center/home.html";
        }
    }
}
