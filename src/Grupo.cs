using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace CydaZo
{
    // ---------------------------------------------------------------------
    // Convite do grupo do WhatsApp.
    // O link vem de um arquivo, pra trocar sem mexer no código se o grupo encher:
    //   grupo.txt na pasta de dados
    //   https://chat.whatsapp.com/...
    // ---------------------------------------------------------------------
    public static class Grupo
    {
        public const string LinkPadrao = "https://chat.whatsapp.com/ExemploDeConviteGrupo1";
        public const string UrlPadrao = "https://links.example/grupo.txt";

        static string ArqLink { get { return Path.Combine(Sistema.PastaDados, "grupo.txt"); } }

        // Na pasta de dados do programa, não na pastinha do usuário: o convite
        // vale uma vez para o PC, não uma vez por usuário do Windows.
        static string ArqConvidado { get { return Path.Combine(Sistema.PastaDados, "grupo-convite.txt"); } }

        // O link do arquivo é aberto pelo sistema, então passa por aqui antes:
        // tem de ser do WhatsApp de verdade.
        public static bool LinkValido(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) { return false; }
            s = s.Trim();
            // Ordinal comparison makes the prefix match exact and independent of the current
            // culture.
            if (!s.StartsWith("https://chat.whatsapp.com/", StringComparison.Ordinal)) { return false; }
            string codigo = s.Substring("https://chat.whatsapp.com/".Length);
            // The code after the prefix must be 10 to 40 characters long.
            if (codigo.Length < 10 || codigo.Length > 40) { return false; }
            // char.IsLetterOrDigit also accepts non-ASCII letters, so the extra c > 127 check
            // limits the code to ASCII letters and digits.
            foreach (char c in codigo) { if (!char.IsLetterOrDigit(c) || c > 127) { return false; } }
            return true;
        }

        public static string Link
        {
            get
            {
                try
                {
                    // A missing, unreadable or invalid file falls back to LinkPadrao, so this
                    // getter never throws.
                    if (File.Exists(ArqLink))
                    {
                        string s = File.ReadAllText(ArqLink, Encoding.UTF8).Trim();
                        if (LinkValido(s)) { return s; }
                    }
                }
                catch { }
                return LinkPadrao;
            }
        }

        // Atualiza o link sozinho: se o endereço entrega um link válido, ele é gravado
        // no arquivo e o próximo convite já abre no grupo novo. Roda em segundo plano.
        public static void Atualizar(string url = null)
        {
            Thread t = new Thread(delegate()
            {
                // Any failure is swallowed, so a download error leaves the saved link in place.
                try { AtualizarAgora(url ?? UrlPadrao); } catch { }
            });
            t.IsBackground = true;
            t.Name = "Link do grupo";
            t.Start();
        }

        public static bool AtualizarAgora(string url)
        {
            try
            {
                // OR-ing the flag adds TLS 1.2 without removing protocols already enabled.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                WebRequest req = WebRequest.Create(url);
                // Timeout covers the connection and ReadWriteTimeout the body, each capped at 8 s.
                req.Timeout = 8000;
                if (req is HttpWebRequest) { ((HttpWebRequest)req).ReadWriteTimeout = 8000; }
                using (WebResponse resp = req.GetResponse())
                using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                {
                    char[] buf = new char[512];
                    // A single Read of at most 512 characters is enough for a link, and a longer
                    // body cannot grow the buffer.
                    int lidos = sr.Read(buf, 0, buf.Length);
                    string s = new string(buf, 0, Math.Max(0, lidos)).Trim();
                    // A body without a valid link leaves the saved file untouched.
                    if (!LinkValido(s)) { return false; }
                    Directory.CreateDirectory(Sistema.PastaDados);
                    File.WriteAllText(ArqLink, s, Encoding.UTF8);
                    return true;
                }
            }
            catch { return false; }
        }

        // ShellExecute SEM elevação: se o MAGO roda como administrador, o WhatsApp
        // que abriria seria o do administrador. Quem não é admin abre o link em si mesmo;
        // quem é, pede pro Explorer, que não roda como administrador.
        public static bool Abrir()
        {
            string link = Link;
            try
            {
                if (Sistema.EhAdmin())
                {
                    // The quotes make explorer get the link as a single argument.
                    Process.Start(new ProcessStartInfo("explorer.exe", "\"" + link + "\"") { UseShellExecute = false });
                }
                else
                {
                    Process.Start(new ProcessStartInfo(link) { UseShellExecute = true });
                }
                return true;
            }
            catch { return false; }
        }

        public static bool JaConvidou
        {
            get { return File.Exists(ArqConvidado); }
        }

        public static void MarcarConvidado()
        {
            try
            {
                Directory.CreateDirectory(Sistema.PastaDados);
                // Only the file's existence is checked, so the date written is informational.
                File.WriteAllText(ArqConvidado, DateTime.Now.ToString("yyyy-MM-dd HH:mm"));
            }
            catch { }
        }
    }
}
