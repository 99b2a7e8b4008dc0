/*
 * Downloads the driver installer into memory and accepts it only if its length and SHA-256 match
 * the constants. It then writes it to a uniquely named temp file, checks who signed it, and runs
 * it silently, asking for elevation when not already admin. Instalar returns null on success or a
 * short reason, and the finally block tries to delete the temp file. Being installed means
 * SmbusPawnIO.AcharDll finds the DLL, checked before and after running.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace CydaZo
{
    // Baixa e roda o instalador oficial do PawnIO, em silencioso.
    public static class PawnIOInstalador
    {
        // A versão 2.2.0 do instalador oficial.
        public const string Url = "https://github.com/namazso/PawnIO.Setup/releases/download/2.2.0/PawnIO_setup.exe";
        public const long Tamanho = 3410960L;
        public const string Sha256 = "1F519A22E47187F70A1379A48CA604981C4FCF694F4E65B734AAA74A9FBA3032";

        public static bool Instalado { get { return SmbusPawnIO.AcharDll() != null; } }

        // Confere tamanho e hash do arquivo baixado.
        public static bool Conferir(byte[] dados)
        {
            // A null or wrong-length download fails here, before any hashing.
            if (dados == null || dados.Length != Tamanho)
            {
                return false;
            }
            using (SHA256 sha = SHA256.Create())
            {
                // This is an exact string comparison, so Hex must give the same case and no
                // separators as the Sha256 constant.
                return LuzesSmbus.Hex(sha.ComputeHash(dados)) == Sha256;
            }
        }
        // Null quando deu certo; senão, o motivo. O instalador baixado é
        // sempre apagado no fim.
        public static string Instalar()
        {
            // Already installed counts as success, with nothing downloaded.
            if (Instalado)
            {
                return null;
            }
            // The "N" format gives 32 hex digits with no hyphens, so each call gets its own path.
            string arq = Path.Combine(Path.GetTempPath(), "PawnIO_setup-" + Guid.NewGuid().ToString("N") + ".exe");
            try
            {
                // The |= adds TLS 1.2 without disabling the protocols already enabled.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                byte[] dados;
                try
                {
                    using (WebClient http = new WebClient())
                    {
                        dados = http.DownloadData(Url);
                    }
                }
                catch (Exception e) { return "não baixou (" + e.Message + ")"; }

                if (!Conferir(dados))
                {
                    return "o arquivo baixado não é o instalador oficial conferido";
                }
                // The file is written only after verification, because the signature check reads
                // it from disk.
                File.WriteAllBytes(arq, dados);

                // A assinatura digital precisa ser do próprio autor.
                try
                {
                    X509Certificate cert = X509Certificate.CreateFromSignedFile(arq);
                    if (!cert.Subject.Contains("CN=namazso.eu"))
                    {
                        return "a assinatura digital é de outro autor";
                    }
                }
                catch { return "o instalador veio sem assinatura digital"; }

                // If the user declines elevation, Process.Start throws and the catch below reports
                // it.
                ProcessStartInfo ps = new ProcessStartInfo(arq, "-install -silent") { UseShellExecute = true };
                if (!Sistema.EhAdmin())
                {
                    // Pede elevação.
                    ps.Verb = "runas";
                }
                Process p;
                try
                {
                    p = Process.Start(ps);
                }
                catch { return "o Windows não deixou instalar"; }
                // 180000 ms is three minutes.
                if (!p.WaitForExit(180000))
                {
                    return "a instalação demorou demais";
                }
                if (p.ExitCode != 0)
                {
                    return "o instalador terminou com erro " + p.ExitCode;
                }
                // The exit code alone isn't trusted, so the DLL is looked for again.
                return Instalado ? null : "instalou, mas o driver não apareceu";
            }
            catch (Exception e)
            {
                return e.Message;
            }
            finally
            {
                try { File.Delete(arq); } catch { }
            }
        }
    }
}
