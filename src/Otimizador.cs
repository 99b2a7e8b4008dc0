/*
 * Turns off the Windows setting that lets it power down devices to save energy, and removes
 * preinstalled app packages. RedeEnergiaPasso reads USB root hubs through the WMI class
 * MSPower_DeviceEnable, run in PowerShell, and reads physical network adapters through
 * PnPCapabilities in the registry. It changes only the devices that still allow power-down, then
 * stores each one's prior state in Backup so that Restaurar can undo it. AppxPasso matches a
 * wildcard pattern against a list of installed package names, which is cached for all instances
 * behind a lock and cleared after every removal or reinstall.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace CydaZo
{
    /// <summary>Muda a economia de energia das PLACAS DE REDE ou das PORTAS USB.</summary>
    public class RedeEnergiaPasso : IPasso
    {
        const string ComandoEnergiaWmi = @"Get-CimInstance -Namespace root\wmi -ClassName MSPower_DeviceEnable -ErrorAction Stop";
        const string ClasseRede = @"SYSTEM\CurrentControlSet\Control\Class\{4d36e972-e325-11ce-bfc1-08002be10318}";
        /// <summary>
        /// Equals 16|8. Bit 8 is the one LerRede tests; OR-ing 24 into the current value sets both
        /// bits and keeps every other bit.
        /// </summary>
        const int SemEconomia = 24;

        readonly string quais;
        public RedeEnergiaPasso(string quais = "rede") { this.quais = quais; }
        /// <summary>
        /// Any value other than "usb" is treated as network adapters, both here and in every other
        /// branch on quais. This string is the Backup key that Aplicar writes and Reverter reads.
        /// </summary>
        string Chave => quais == "usb" ? "USBPM" : "NETPM";
        string Rotulo => quais == "usb" ? "portas USB" : "placas de rede";

        /// <summary>Nome/chave curto do aparelho -> enervado.  null se nao consegue ler.</summary>
        public static Dictionary<string, bool> Ler(string quais)
        {
            // Both readers return null when reading fails. An empty dictionary means no matching
            // devices were found.
            return quais == "usb" ? LerUsb() : LerRede();
        }

        /// <summary>As raizes de USB saem do WMI.</summary>
        static Dictionary<string, bool> LerUsb()
        {
            // Each root hub is printed as "InstanceName<TAB>Enable". Any exception makes the
            // script exit with code 3, so the caller sees a nonzero code and returns null.
            const string s = @"try { Get-CimInstance -Namespace root\wmi -ClassName MSPower_DeviceEnable -ErrorAction Stop | ForEach-Object { if ($_.InstanceName.ToUpper().StartsWith('USB\ROOT_HUB')) { $_.InstanceName + [char]9 + $_.Enable } } } catch { exit 3 }";
            int codigo;
            string saida = Sistema.PowerShell(s, out codigo);
            if (codigo != 0) return null;
            var nomes = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            foreach (string l in saida.Split('\n'))
            {
                string[] partes = l.Trim().Split('\t');
                // Lines that don't split into exactly two tab-separated fields are skipped. Enable
                // counts as true only when the text is exactly "True".
                if (partes.Length == 2 && partes[0].Length > 0) nomes[partes[0]] = partes[1].Trim() == "True";
            }
            return nomes;
        }

        /// <summary>As placas de rede fisicas (Wi-Fi, Ethernet) saem do WMI; para cada uma acha a pasta
        /// delas no registro pelo GUID, que e a chave pela qual o Windows consulta o adaptador depois.
        /// So conta a placa de fabrica: as virtuais nao tem economia de energia para mexer.</summary>
        public static List<string> ChavesDasPlacas()
        {
            var guids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // WMI exceptions are not caught here; LerRede catches them and returns null.
            using (var busca = new ManagementObjectSearcher("SELECT GUID FROM Win32_NetworkAdapter WHERE PhysicalAdapter = TRUE"))
                foreach (ManagementObject o in busca.Get())
                {
                    string g = Convert.ToString(o["GUID"]);
                    if (!string.IsNullOrEmpty(g)) guids.Add(g);
                }
            var chaves = new List<string>();
            using (RegistryKey pasta = Registry.LocalMachine.OpenSubKey(ClasseRede))
            {
                // If the network class key is missing, the result is an empty list, so LerRede
                // reports no adapters instead of failing.
                if (pasta == null) return chaves;
                foreach (string nome in pasta.GetSubKeyNames())
                {
                    try
                    {
                        // A subkey that can't be opened or read is skipped because of the empty
                        // catch, so one bad entry doesn't stop the scan.
                        using (RegistryKey sub = pasta.OpenSubKey(nome))
                            if (sub != null && guids.Contains(Convert.ToString(sub.GetValue("NetCfgInstanceId"))))
                                chaves.Add(nome);
                    }
                    catch { }
                }
            }
            return chaves;
        }

        /// <summary>PnPCapabilities diferente da 24 e a permissao de o Windows desligar o adaptador para
        /// economizar (o "Permitir que o computador desligue este dispositivo" da aba Gerenciamento de
        /// energia).  Escrever 24 tira a permissao; apagar a chave, devolve o padrao de fabrica.</summary>
        static object LerPnp(string sub)
        {
            using (RegistryKey k = Registry.LocalMachine.OpenSubKey(ClasseRede + @"\" + sub))
                return k == null ? null : k.GetValue("PnPCapabilities");
        }

        static Dictionary<string, bool> LerRede()
        {
            try
            {
                var todos = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
                foreach (string sub in ChavesDasPlacas())
                {
                    object v = LerPnp(sub);
                    // A missing value counts as 0, and with bit 8 clear the adapter counts as
                    // allowed to power down.
                    int valor = v == null ? 0 : Convert.ToInt32(v);
                    todos[sub] = (valor & 8) == 0;     // bit 8: o Windows pode mesmo desligar
                }
                return todos;
            }
            catch { return null; }
        }

        /// <summary>Marca ou desmarca, pelo WMI MSPower_DeviceEnable, se o Windows desliga o aparelho
        /// para economizar energia.</summary>
        public static void Marcar(IEnumerable<string> ids, bool marcar)
        {
            // Each id is wrapped in PowerShell single quotes, with embedded quotes doubled. For
            // example, a'b becomes 'a''b'. An empty list produces @(), which matches nothing.
            string lista = string.Join(",", ids.Select(i => "'" + i.Replace("'", "''") + "'").ToArray());
            int codigo;
            // The exit code is ignored. Aplicar re-reads the state afterwards to find out which
            // devices really changed.
            Sistema.PowerShell("$alvo = @(" + lista + "); " + ComandoEnergiaWmi
                + " | Where-Object { $alvo -contains $_.InstanceName } | ForEach-Object { Set-CimInstance -InputObject $_ -Property @{Enable=$"
                + (marcar ? "true" : "false") + "} -ErrorAction Continue }", out codigo);
        }

        static bool GravarPnp(string sub, string valor)
        {
            try
            {
                using (RegistryKey k = Registry.LocalMachine.OpenSubKey(
                    ClasseRede + @"\" + sub, true))
                {
                    if (k == null) return false;
                    // "ausente" is the marker Aplicar saves when the value was absent. Deleting
                    // with throwOnMissing false doesn't fail if the value is already gone.
                    if (valor == "ausente") k.DeleteValue("PnPCapabilities", false);
                    else k.SetValue("PnPCapabilities", int.Parse(valor), RegistryValueKind.DWord);
                    return true;
                }
            }
            catch { return false; }
        }

        public bool? Aplicado()
        {
            Dictionary<string, bool> atual = Ler(quais);
            // Returns null when the state can't be read, and true when no device still allows
            // power-down, including when no devices were found.
            return atual == null ? (bool?)null : !atual.Values.Any(v => v);
        }

        public void Aplicar(Contexto c)
        {
            Dictionary<string, bool> atual = Ler(quais);
            if (atual == null) { c.Log("  nao consegui ler as " + Rotulo + ": pulando"); return; }
            var permitidos = atual.Where(kv => kv.Value).Select(kv => kv.Key).ToList();
            if (permitidos.Count == 0) { c.Log("  ja estava: o Windows nao desliga " + Rotulo + " para economizar"); return; }
            c.Log("  energia: o Windows para de desligar " + permitidos.Count + " " + Rotulo
                + " para economizar" + (quais == "rede" ? " (vale depois de reiniciar)" : ""));
            // Simulation mode stops after logging, so nothing is written and no backup is stored.
            if (c.Simulacao) return;

            var gravados = new List<string>();
            if (quais == "usb")
            {
                Marcar(permitidos, false);
                // A device counts as changed only if the re-read reports it as disabled. If the
                // re-read fails, the empty dictionary means nothing counts as changed.
                Dictionary<string, bool> depois = Ler(quais) ?? new Dictionary<string, bool>();
                gravados = permitidos.Where(i => depois.ContainsKey(i) && !depois[i]).ToList();
            }
            else
            {
                foreach (string sub in permitidos)
                {
                    object v = LerPnp(sub);
                    // The original value is saved as text, for example "0001=ausente" or
                    // "0001=256". The value written for 256 would be 256|24 = 280.
                    string antes = v == null ? "ausente" : Convert.ToInt32(v).ToString();
                    if (GravarPnp(sub, ((v == null ? 0 : Convert.ToInt32(v)) | SemEconomia).ToString()))
                        gravados.Add(sub + "=" + antes);
                }
            }
            if (gravados.Count < permitidos.Count)
                c.Log("  aviso: o Windows nao deixou mudar " + (permitidos.Count - gravados.Count) + " " + Rotulo
                    + (Sistema.EhAdmin() ? "" : " (precisa de administrador)"));
            // When nothing changed, no backup is written.
            if (gravados.Count == 0) return;
            string prefixo = quais == "usb" ? "cim:" : "reg:";
            string guardada = Backup.Pegar(Chave);
            if (guardada == null)
            {
                Backup.Guardar(Chave, prefixo + string.Join("\x01", gravados.ToArray()));
                return;
            }
            if (guardada.StartsWith(prefixo))
            {
                // Substring(4) removes the four-character prefix "cim:" or "reg:". Empty entries
                // are dropped.
                var velhos = guardada.Substring(4).Split('\x01').Where(s => s.Length > 0).ToList();
                // Only devices not already in the backup are added, matched case-insensitively by
                // the text before '='. A device changed twice therefore keeps its first saved
                // value, not 24.
                var novos = gravados.Where(m => !velhos.Any(v => v.Split('=')[0]
                    .Equals(m.Split('=')[0], StringComparison.OrdinalIgnoreCase)));
                Backup.Remover(Chave);
                Backup.Guardar(Chave, prefixo + string.Join("\x01", velhos.Concat(novos).ToArray()));
            }
            else if (!Backup.Tem(Chave + "|2"))
            {
                Backup.Guardar(Chave + "|2", prefixo + string.Join("\x01", gravados.ToArray()));
            }
        }

        public void Reverter(Contexto c)
        {
            // The secondary key is restored first, then the main key.
            if (Backup.Tem(Chave + "|2")) Backup.Restaurar(Chave + "|2", c);
            Backup.Restaurar(Chave, c);
        }

        public static void Restaurar(string foto, Contexto c)
        {
            // A null snapshot is treated as empty, so nothing is done.
            foto = foto ?? "";
            if (foto.StartsWith("cim:") || foto.StartsWith("reg:"))
            {
                // The text after the prefix is split on \x01, the same separator Aplicar uses to
                // join entries.
                var d = foto.Substring(4).Split('\x01').Where(s => s.Trim().Length > 0).ToList();
                if (d.Count == 0) return;
                c.Log("  volta: o Windows pode desligar de novo " + d.Count + " aparelho(s) para economizar");
                if (c.Simulacao) return;
                // USB entries are instance names and are simply re-enabled. Network entries carry
                // "subkey=original", and each original value is written back, or deleted if it was
                // "ausente".
                if (foto.StartsWith("cim:")) Marcar(d, true);
                else foreach (string linha in d)
                {
                    int igual = linha.IndexOf('=');
                    // An entry without '=', or with '=' at the very start, is skipped silently.
                    if (igual > 0 && !GravarPnp(linha.Substring(0, igual), linha.Substring(igual + 1)))
                        c.Log("  aviso: não deu para voltar a placa " + linha.Substring(0, igual));
                }
                return;
            }
            // Any text without a "cim:" or "reg:" prefix is read as a \x01-separated list of
            // adapter names. Each name is re-enabled with Enable-NetAdapterPowerManagement.
            var volta = foto.Split('\x01').Where(s => s.Trim().Length > 0).ToList();
            if (volta.Count == 0) return;
            c.Log("  volta: economia de energia das placas " + string.Join(", ", volta.ToArray()));
            if (c.Simulacao) return;
            foreach (string i in volta)
                Sistema.PowerShell("Enable-NetAdapterPowerManagement -Name '" + i.Replace("'", "''") + "' -ErrorAction SilentlyContinue", out _);
        }
    }

    /// <summary>Remove apps que vem instalados de fabrica e o usuario pode reinstalar.</summary>
    public class AppxPasso : IPasso
    {
        readonly string padrao;
        public AppxPasso(string padrao) { this.padrao = padrao; }

        static readonly object trava = new object();
        /// <summary>
        /// Shared by every AppxPasso instance. It is null until first read and reset by Esquecer.
        /// </summary>
        static HashSet<string> instalados;

        /// <summary>Esquece a lista de apps: chamar quando o catalogo manda checar de novo.</summary>
        public static void Esquecer() { lock (trava) instalados = null; }

        static HashSet<string> Instalados()
        {
            lock (trava)
            {
                if (instalados == null)
                {
                    int codigo;
                    // The exit code is ignored. If the command prints nothing, the set is empty,
                    // and Aplicado then reports every pattern as already removed.
                    string saida = Sistema.PowerShell(
                        "Get-AppxPackage | ForEach-Object { $_.Name }", out codigo);
                    instalados = new HashSet<string>(
                        saida.Split('\n').Select(s => s.Trim()).Where(s => s.Length > 0),
                        StringComparer.OrdinalIgnoreCase);
                }
                return instalados;
            }
        }

        Regex Filtro
        {
            get
            {
                // Escaping the pattern turns '*' into "\*", and that is then turned back into
                // ".*". For example, "Microsoft.Bing*" becomes ^Microsoft\.Bing.*$, matched
                // against the whole name, ignoring case.
                return new Regex("^" + Regex.Escape(padrao).Replace("\\*", ".*") + "$", RegexOptions.IgnoreCase);
            }
        }

        public bool? Aplicado()
        {
            Regex r = Filtro;
            return !Instalados().Any(n => r.IsMatch(n));
        }

        public void Aplicar(Contexto c)
        {
            // Aplicado never returns null here, so only true skips the removal.
            if (Aplicado() == true) { c.Log("  app " + padrao + " nao esta instalado"); return; }
            c.Log("  remover app: " + padrao);
            if (c.Simulacao) return;
            int codigo;
            string saida = Sistema.PowerShell(
                "Get-AppxPackage -Name '" + padrao.Replace("'", "''") + "' | Remove-AppxPackage -ErrorAction Continue", out codigo);
            if (saida.Trim().Length > 0) c.Log("  " + saida.Trim());
            // The cached list is cleared so the next Aplicado call sees the removal.
            Esquecer();
        }

        public void Reverter(Contexto c)
        {
            c.Log("  reinstalar app: " + padrao + " (se nao voltar, instale pela Microsoft Store)");
            if (c.Simulacao) return;
            int codigo;
            // Each package found for all users is registered again from the AppxManifest.xml in
            // its install folder. If the package is no longer present anywhere, nothing is
            // reinstalled.
            Sistema.PowerShell(
                "Get-AppxPackage -AllUsers -Name '" + padrao.Replace("'", "''") + "' | ForEach-Object { " +
                "Add-AppxPackage -DisableDevelopmentMode -Register (Join-Path $_.InstallLocation 'AppxManifest.xml') }",
                out codigo);
            Esquecer();
        }
    }
}
