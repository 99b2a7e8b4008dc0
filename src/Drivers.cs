using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;

namespace CydaZo
{
    /// <summary>
    /// Drivers pelo Windows Update (Microsoft.Update.Session): oferece só o driver que encaixa num aparelho
    /// deste PC e é mais novo que o que lá está instalado.
    /// </summary>
    public static class Drivers
    {
        /// <summary>Driver de vídeo de mais de um ano.</summary>
        public const int DiasVideoVelho = 365;

        /// <summary>Cria um objeto COM tardiamente (late binding): sem nenhuma referência a DLL COM no projeto.</summary>
        private static object Criar(string progId)
        {
            Type tipo = Type.GetTypeFromProgID(progId, true);
            return Activator.CreateInstance(tipo);
        }

        private static object Get(object o, string p)              { return o.GetType().InvokeMember(p, System.Reflection.BindingFlags.GetProperty,   null, o, null); }
        private static object Get(object o, string p, object arg)  { return o.GetType().InvokeMember(p, System.Reflection.BindingFlags.GetProperty,   null, o, new object[] { arg }); }
        private static void   Set(object o, string p, object v)    { o.GetType().InvokeMember(p, System.Reflection.BindingFlags.SetProperty,   null, o, new object[] { v }); }
        private static object Chamar(object o, string m, params object[] a) { return o.GetType().InvokeMember(m, System.Reflection.BindingFlags.InvokeMethod, null, o, a); }

        private static string Texto(object o, string p)
        {
            try { object v = Get(o, p); return v == null ? "" : v.ToString(); } catch { return ""; }
        }

        /// <summary>Driver de um aparelho deste PC: a data e versão que esta instalada e os ids com que o Windows encaixa o driver.</summary>
        public static List<AparelhoInstalado> Aparelhos()
        {
            var porId = new Dictionary<string, AparelhoInstalado>(StringComparer.OrdinalIgnoreCase);
            using (var s = new ManagementObjectSearcher("SELECT DeviceID, DeviceName, DriverVersion, DriverDate, HardWareID FROM Win32_PnPSignedDriver"))
                foreach (ManagementObject d in s.Get())
                {
                    // Devices without a DeviceID are skipped, because it is the key that joins
                    // this query with Win32_PnPEntity below.
                    string id = d["DeviceID"] as string ?? "";
                    if (id == "") continue;
                    var a = new AparelhoInstalado { Nome = d["DeviceName"] as string ?? "", Versao = d["DriverVersion"] as string ?? "" };
                    // A missing or badly formed date leaves Data at DateTime.MinValue, which any
                    // dated offer beats.
                    try { string data = d["DriverDate"] as string; if (!string.IsNullOrEmpty(data)) a.Data = ManagementDateTimeConverter.ToDateTime(data); } catch { }
                    a.InstaladoPor = d["HardWareID"] as string ?? "";
                    // If the same DeviceID appears twice, the last row wins.
                    porId[id] = a;
                }

            // Ids are added in HardwareID order and then CompatibleID order, most exact first.
            // Posicao depends on this order.
            using (var s = new ManagementObjectSearcher("SELECT DeviceID, HardwareID, CompatibleID FROM Win32_PnPEntity"))
                foreach (ManagementObject e in s.Get())
                {
                    AparelhoInstalado a;
                    // Entities with no signed driver from the first query are ignored.
                    if (!porId.TryGetValue(e["DeviceID"] as string ?? "", out a)) continue;
                    string[] ids = e["HardwareID"] as string[];
                    if (ids != null) a.Ids.AddRange(ids);
                    string[] compativeis = e["CompatibleID"] as string[];
                    if (compativeis != null) a.Ids.AddRange(compativeis);
                }
            return porId.Values.ToList();
        }

        /// <summary>
        /// São os id do próprio aparelho (DEV_, PID_, PROD_), e não os ids genéricos que todo
        /// aparelho ganha: "PCI\VEN_1022" (quem fez), "PCI\CC_0C05" (tipo) ou "USB\Class_03".
        /// </summary>
        public static bool IdEspecifico(string id)
        {
            string v = (id ?? "").ToUpperInvariant();
            return v.Contains("DEV_") || v.Contains("PID_") || v.Contains("PROD_");
        }

        public static AparelhoInstalado AcharAparelho(string hardwareId, List<AparelhoInstalado> aparelhos)
        {
            if (string.IsNullOrEmpty(hardwareId)) return null;
            // The first device with a matching id wins, comparing without case.
            return aparelhos.FirstOrDefault(a => a.Ids.Any(i => string.Equals(i, hardwareId, StringComparison.OrdinalIgnoreCase)));
        }

        /// <summary>Compara versões "1.2.3.4"; se alguma não for versão, não é maior.</summary>
        public static bool VersaoMaior(string nova, string atual)
        {
            Version n, a;
            // Text with only one part, such as "5", fails Version.TryParse, so it never counts as
            // greater.
            if (!Version.TryParse((nova ?? "").Trim(), out n) || !Version.TryParse((atual ?? "").Trim(), out a)) return false;
            return n > a;
        }

        /// <summary>
        /// Quão exato é o id do driver para este aparelho: 0 é o mais, mas id que
        /// não encaixa não conta (-1).
        /// </summary>
        public static int Posicao(AparelhoInstalado a, string id)
        {
            if (a == null || string.IsNullOrEmpty(id)) return -1;
            return a.Ids.FindIndex(i => string.Equals(i, id, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// A data e versão da oferta do Update contra a do aparelho, sem mexer em nada. Tem que ser
        /// <br /> (a) um driver de aparelho que AQUI existe;
        /// <br /> (b) de um id deste aparelho, e não menos exato que o id pelo qual o driver atual encaixa;
        /// <br /> (c) mais novo que o que está instalado.
        /// </summary>
        public static bool ValeOferecer(DateTime dataNova, string versaoNova, string idNovo, AparelhoInstalado atual, out string motivo)
        {
            if (atual == null) { motivo = "aparelho não existe neste PC"; return false; }
            // Posicao is an index into Ids, where a lower index means a more exact match. The new
            // id must not sit after the id the current driver matched by. If InstaladoPor is not
            // in Ids (posAtual -1), only the date and version rule decides.
            int posNova = Posicao(atual, idNovo), posAtual = Posicao(atual, atual.InstaladoPor);
            if (posNova < 0) { motivo = "o id do driver não é deste aparelho"; return false; }
            // For example, Ids [exact, ..., generic]: an offer by index 3 while the current driver
            // sits at index 0 is refused, because Windows would keep the current one.
            if (posAtual >= 0 && posNova > posAtual) { motivo = "o Windows mantém o driver atual (encaixa por um id mais exato: " + atual.InstaladoPor + ")"; return false; }
            return ValeOferecer(dataNova, versaoNova, atual, out motivo);
        }

        public static bool ValeOferecer(DateTime dataNova, string versaoNova, AparelhoInstalado atual, out string motivo)
        {
            if (atual == null) { motivo = "aparelho não existe neste PC"; return false; }
            // Only the day is compared, so times of day never count. A driver with no date keeps
            // DateTime.MinValue and loses to any dated offer.
            if (dataNova.Date > atual.Data.Date) { motivo = "mais novo"; return true; }
            // On the same day the version breaks the tie. If either version fails to parse,
            // VersaoMaior returns false and nothing is offered.
            if (dataNova.Date == atual.Data.Date && VersaoMaior(versaoNova, atual.Versao)) { motivo = "mesma data, versão maior"; return true; }
            motivo = "igual ou mais velho que o instalado (" + atual.Data.ToString("dd/MM/yyyy") + ")";
            return false;
        }

        /// <summary>
        /// Versão do driver no título da oferta: "Advanced Micro Devices, Inc - System - 8/30/2017 12:00:00 AM - 5.12.0.38".
        /// A versão sai do fim do título.
        /// </summary>
        public static string VersaoDoTitulo(string titulo)
        {
            string[] partes = (titulo ?? "").Split(new[] { " - " }, StringSplitOptions.None);
            // A title with no " - " separator gives "". So does a last part that is not a version,
            // as in "sem versao".
            string ultima = partes.Length > 1 ? partes[partes.Length - 1].Trim() : "";
            Version v;
            return Version.TryParse(ultima, out v) ? ultima : "";
        }

        /// <param name="log">Cada driver comparado (que foi oferecido e que ficou fora), para poder conferir.</param>
        public static List<DriverOferta> Procurar(Action<string> log)
        {
            object sessao = Criar("Microsoft.Update.Session");
            Set(sessao, "ClientApplicationID", "Mago Booster");
            object buscador = Chamar(sessao, "CreateUpdateSearcher");
            object resultado = Chamar(buscador, "Search", "IsInstalled=0 and Type='Driver'");
            object colecao = Get(resultado, "Updates");
            // Count is read once. The loop below indexes Item from 0 to Count - 1.
            int n = (int)Get(colecao, "Count");

            var aparelhos = Aparelhos();
            var lista = new List<DriverOferta>();
            for (int i = 0; i < n; i++)
            {
                object u = Get(colecao, "Item", i);
                var d = new DriverOferta { Update = u, Titulo = Texto(u, "Title"), Aparelho = Texto(u, "DriverModel"), Classe = Texto(u, "DriverClass"), Fabricante = Texto(u, "DriverManufacturer"), HardwareId = Texto(u, "DriverHardwareID") };
                // If the date cannot be read, DataNova stays at DateTime.MinValue, and
                // ValeOferecer then always refuses the offer.
                try { d.DataNova = (DateTime)Get(u, "DriverVerDate"); } catch { }
                // MaxDownloadSize is in bytes. For example, 5242880 / 1048576 = 5.0 MB.
                try { d.TamanhoMb = Convert.ToDouble(Get(u, "MaxDownloadSize")) / 1048576.0; } catch { }

                AparelhoInstalado igual = AcharAparelho(d.HardwareId, aparelhos);
                string motivo;
                // The version is taken from the title, not from a driver property. An empty result
                // allows an offer only when the date is newer.
                if (!ValeOferecer(d.DataNova, VersaoDoTitulo(d.Titulo), d.HardwareId, igual, out motivo))
                {
                    if (log != null) log("  fora: " + d.Aparelho + " (" + d.DataNova.ToString("dd/MM/yyyy") + "): " + motivo);
                    continue;
                }
                // igual is not null here, because ValeOferecer returns false when the device is
                // null.
                d.VersaoAtual = igual.Versao;
                d.DataAtual = igual.Data;
                if (string.IsNullOrEmpty(d.Aparelho)) d.Aparelho = igual.Nome;
                lista.Add(d);
                if (log != null) log("  novo: " + d.Aparelho + " " + igual.Data.ToString("dd/MM/yyyy") + " -> " + d.DataNova.ToString("dd/MM/yyyy"));
            }
            return lista;
        }

        public class ResultadoInstalacao
        {
            public int Ok, Falhas;
            public bool Reiniciar;
            public List<string> Erros = new List<string>();
        }

        /// <summary>
        /// Baixa e instala pelo Windows Update os drivers escolhidos, aceitando o EULA de cada um.
        /// </summary>
        public static ResultadoInstalacao Instalar(List<DriverOferta> escolhidos, Action<string> log)
        {
            var r = new ResultadoInstalacao();
            object sessao = Criar("Microsoft.Update.Session");
            Set(sessao, "ClientApplicationID", "Mago Booster");

            object colecao = Criar("Microsoft.Update.UpdateColl");
            foreach (DriverOferta d in escolhidos)
            {
                // Download and install need the EULA already accepted. Errors reading or accepting
                // it are ignored, and the result code below shows the failure.
                try { if (!(bool)Get(d.Update, "EulaAccepted")) Chamar(d.Update, "AcceptEula"); } catch { }
                // The order in which drivers are added decides the index i used by GetUpdateResult
                // below, so escolhidos[i] lines up with the result at i.
                Chamar(colecao, "Add", d.Update);
            }

            // log is called without a null check here, unlike in Procurar, so it must not be null.
            log("Baixando " + escolhidos.Count + " driver(s) pelo Windows Update...");
            object downloader = Chamar(sessao, "CreateUpdateDownloader");
            Set(downloader, "Updates", colecao);
            Chamar(downloader, "Download");

            log("Instalando...");
            object installer = Chamar(sessao, "CreateUpdateInstaller");
            Set(installer, "Updates", colecao);
            object res = Chamar(installer, "Install");
            try { r.Reiniciar = (bool)Get(res, "RebootRequired"); } catch { }

            for (int i = 0; i < escolhidos.Count; i++)
            {
                // Code 4 is kept as a default when reading the result fails, so the driver is
                // counted as a failure.
                int codigo = 4, hr = 0;
                try { object r2 = Chamar(res, "GetUpdateResult", i); codigo = Convert.ToInt32(Get(r2, "ResultCode")); hr = Convert.ToInt32(Get(r2, "HResult")); } catch { }
                // Codes 2 and 3 count as success. Every other code counts as a failure.
                if (codigo == 2 || codigo == 3) { r.Ok++; log("  ok: " + escolhidos[i].Aparelho); }
                else
                {
                    r.Falhas++;
                    // For example, hr -2145124329 is printed as 0x80240017, because X8 on a
                    // negative int gives the two's complement bits.
                    string erro = escolhidos[i].Aparelho + " (código " + codigo + ", 0x" + hr.ToString("X8") + ")";
                    r.Erros.Add(erro);
                    log("  FALHOU: " + erro);
                }
            }
            return r;
        }

        // ---------------------------------------------------------------
        //  Placa de vídeo
        // ---------------------------------------------------------------

        /// <summary>Site oficial da marca, para o driver mais novo sempre vir de lá e não do Windows Update.</summary>
        public static string SiteOficial(string nome, out string marca)
        {
            string n = (nome ?? "").ToLowerInvariant();
            // "amd" is tested after "nvidia"/"geforce", so a name containing both gets NVIDIA.
            if (n.Contains("nvidia") || n.Contains("geforce")) { marca = "NVIDIA"; return "https://www.nvidia.com/pt-br/drivers/"; }
            if (n.Contains("amd") || n.Contains("radeon"))     { marca = "AMD";    return "https://www.amd.com/pt/support/download/drivers.html"; }
            if (n.Contains("intel"))                           { marca = "Intel";  return "https://www.intel.com.br/content/www/br/pt/download-center/home.html"; }
            marca = ""; return "";
        }

        public class VideoDriver
        {
            public string Nome = "", Versao = "", Site = "", Marca = "";
            public DateTime Data;
            public int Dias;
        }

        /// <summary>Placas de vídeo deste PC, com a data do driver instalado e onde baixar o mais novo.</summary>
        public static List<VideoDriver> Videos()
        {
            var lista = new List<VideoDriver>();
            using (var s = new ManagementObjectSearcher("SELECT Name, DriverVersion, DriverDate FROM Win32_VideoController"))
                foreach (ManagementObject o in s.Get())
                {
                    var v = new VideoDriver { Nome = o["Name"] as string ?? "", Versao = o["DriverVersion"] as string ?? "" };
                    // Any name containing "Microsoft" is dropped, not just the basic adapter.
                    if (v.Nome.IndexOf("Microsoft", StringComparison.OrdinalIgnoreCase) >= 0) continue; // "Microsoft Basic Display Adapter": não é placa
                    try { string data = o["DriverDate"] as string; if (!string.IsNullOrEmpty(data)) v.Data = ManagementDateTimeConverter.ToDateTime(data); } catch { }
                    // Dias is -1 when no date could be read. For example, a driver from 365.9 days
                    // ago gives 365, because the cast truncates.
                    v.Dias = v.Data == DateTime.MinValue ? -1 : (int)(DateTime.Now - v.Data).TotalDays;
                    v.Site = SiteOficial(v.Nome, out v.Marca);
                    lista.Add(v);
                }
            return lista;
        }
    }
}
