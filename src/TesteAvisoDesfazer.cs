using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Microsoft.Win32;

namespace CydaZo
{
    /// <summary>
    /// Teste do aviso de "desfez" mandado ao servidor: a marca no PC, o recado chegando,
    /// o reenvio quando fica pendente e a trava entre reenvios. Roda com MAGO_PASTA_DADOS
    /// separado, como o resto dos testes.
    /// </summary>
    public static class TesteAvisoDesfazer
    {
        /// <summary>
        /// Scratch registry root for the values the test creates and undoes; the subtree is deleted
        /// before the medium block and again at the end.
        /// </summary>
        private const string Raiz = @"HKCU\Software\CydaZoTesteAviso";

        /// <summary>
        /// Plain GET with an 8 s timeout that returns the body as UTF-8 text; a failed connection
        /// or an error status throws, which the reachability check relies on.
        /// </summary>
        private static string Pegar(string url)
        {
            var rq = (HttpWebRequest)WebRequest.Create(url);
            rq.Timeout = 8000;
            using (var resp = (HttpWebResponse)rq.GetResponse())
            using (var sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                return sr.ReadToEnd();
        }

        /// <summary>
        /// Mark file in the data folder, with fields split by '|': key, when, count, who, and
        /// optionally "enviado".
        /// </summary>
        private static string Marca
        {
            get { return Path.Combine(Sistema.PastaDados, "teste-desfeito.txt"); }
        }

        /// <summary>
        /// Any read failure yields "", so a missing mark file reads as no mark and as not sent.
        /// </summary>
        private static string LerMarca()
        {
            try { return File.ReadAllText(Marca); } catch { return ""; }
        }

        /// <summary>
        /// Sent only when a fifth field equals "enviado": "K|t|4|mago" splits into 4 parts and
        /// counts as pending, and "K|t|4|mago|enviado" counts as sent.
        /// </summary>
        private static bool Enviada()
        {
            var p = LerMarca().Split('|');
            return p.Length >= 5 && p[4].Trim() == "enviado";
        }

        /// <summary>
        /// Returns the failure count, or 1 when a precondition stops the run before any check.
        /// </summary>
        public static int Rodar(string rel, string servidor)
        {
            var log = new StringBuilder(); int falhas = 0;
            // Rewrites the whole report on every line, so the file stays readable if the run stops
            // partway through.
            Action<string> L = delegate (string t)
            {
                log.AppendLine(t);
                File.WriteAllText(rel, log.ToString());
            };
            Action<bool, string> T = delegate (bool cond, string t)
            {
                if (!cond) falhas++;
                L((cond ? "ok     " : "FALHA  ") + t);
            };

            // Without a separate data folder, the undo below would act on the real history and
            // license files.
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("MAGO_PASTA_DADOS")))
            { L("PAREI: rode com MAGO_PASTA_DADOS separado"); return 1; }

            // The undo counts asserted later (3, 1, 200) only hold if the history starts empty.
            Backup.Recarregar();
            if (Backup.Chaves().Count > 0)
            { L("PAREI: o histórico da pasta de teste não está vazio (" + Backup.Chaves().Count + "): não é isolado"); return 1; }

            // Null becomes "", and a trailing slash is dropped so that paths such as "/limpar" do
            // not end up with a double slash.
            servidor = (servidor ?? "").TrimEnd('/');
            // The reset call also serves as the check that the server is reachable.
            try { Pegar(servidor + "/limpar"); }
            catch (Exception e) { L("PAREI: o servidor de mentira não respondeu em " + servidor + " (" + e.Message + ")"); return 1; }

            Directory.CreateDirectory(Sistema.PastaDados);
            File.WriteAllText(Path.Combine(Sistema.PastaDados, "api-url.txt"), servidor + "/api/mago");

            L("--- LEVE: a marca no PC");
            try { File.Delete(Marca); } catch { }

            // With the last argument false the mark has 4 fields, and with true it gains
            // "|enviado".
            TesteGratis.GravarMarca("MAGO-AVIS-0001", "2026-09-20T10:00:00", 4, "mago", false);
            var c = LerMarca().Split('|');
            T(c.Length == 4 && c[0] == "MAGO-AVIS-0001" && c[2] == "4" && c[3] == "mago", "a marca guarda chave, quando, quantas e quem desfez");
            T(TesteGratis.JaDesfeito("MAGO-AVIS-0001"), "e continua servindo para não desfazer duas vezes");
            T(!Enviada(), "sem o '|enviado', o recado está pendente");

            TesteGratis.GravarMarca("MAGO-AVIS-0001", "2026-09-20T10:00:00", 4, "mago", true);
            T(Enviada() && TesteGratis.JaDesfeito("MAGO-AVIS-0001"), "com o '|enviado' fica avisado, e o 'já desfeito' não muda");

            // marca de 3 campos (sem o enviado) continua valendo e conta como não enviada
            File.WriteAllText(Marca, "MAGO-VELH-0002|2026-09-19T23:00:00|9");
            T(TesteGratis.JaDesfeito("MAGO-VELH-0002") && !Enviada(), "marca antiga, de 3 campos, continua valendo e conta como pendente");
            T(!Licenciamento.AvisarDesfeito("", 3, "mago"), "chave vazia: não tenta mandar nada");
            T(!Licenciamento.AvisarDesfeito(null, 3, "mago"), "chave nula: não quebra");

            L("--- MEDIO: o recado chegando");
            Pegar(servidor + "/limpar");
            try { File.Delete(Marca); } catch { }
            // Passing false makes the delete quiet when the key is already missing.
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\CydaZoTesteAviso", false);

            var fake = new Contexto { SemHistorico = true };
            RegPasso.Dword(Raiz, "Novo1", 1).Aplicar(fake);
            RegPasso.Dword(Raiz, "Novo2", 1).Aplicar(fake);
            RegPasso.Dword(Raiz, "Novo3", 1).Aplicar(fake);
            // Reloads the history so that Desfazer sees the three values just written.
            Backup.Recarregar();

            int n = TesteGratis.Desfazer("MAGO-AVIS-0010", "mago");
            string rec = Pegar(servidor + "/recados");
            T(n == 3, "desfez as 3 mudanças de teste");
            T(rec.Contains("MAGO-AVIS-0010") && rec.Contains("\"n\":3") && rec.Contains("\"via\":\"mago\""), "o servidor recebeu o recado com a chave, o número (3) e quem desfez");
            // The payload must carry this PC's fingerprint as produced by ImpressaoPC.Gerar.
            T(rec.Contains(ImpressaoPC.Gerar()), "o recado leva a impressão deste PC (o banco só carimba a chave presa nele)");
            T(Enviada(), "e a marca no PC ficou como enviada");

            // The license file must stay byte-identical across a send; "(sem licença)" keeps the
            // comparison valid when no license file exists.
            string antes = LerArquivoLicenca();
            Licenciamento.AvisarDesfeito("MAGO-AVIS-0010", 3, "mago");
            T(LerArquivoLicenca() == antes, "mandar o recado não encosta no arquivo da licença");

            // servidor caído: o desfazer acontece igual, só fica pendente
            Pegar(servidor + "/derrubar?ligado=1");
            Pegar(servidor + "/limpar");
            try { File.Delete(Marca); } catch { }
            RegPasso.Dword(Raiz, "Sozinho", 1).Aplicar(fake);
            Backup.Recarregar();

            int n2 = TesteGratis.Desfazer("MAGO-AVIS-0020", "mago");
            T(n2 == 1, "com o servidor fora, o desfazer acontece igual (o cliente não fica preso)");
            T(!Enviada() && TesteGratis.JaDesfeito("MAGO-AVIS-0020"), "o recado fica pendente na marca");
            T(Pegar(servidor + "/recados") == "[]", "e nada chegou ao servidor, como esperado");

            // volta a internet: o reenvio manda na próxima conferência
            Pegar(servidor + "/derrubar?ligado=0");
            // Zeroing the last-resend time lets the next call pass the throttle; the result is
            // polled for up to 8 s.
            TesteGratis.ultimoReenvio = 0;
            TesteGratis.ReenviarSePendente();
            bool chegou = Esperar(delegate ()
            {
                return Pegar(servidor + "/recados").Contains("MAGO-AVIS-0020");
            }, 8000);
            T(chegou, "quando a internet volta, o Mago reenvia o recado sozinho");
            T(Esperar(Enviada, 3000), "e a marca passa a dizer enviado");
            // The resent count comes from the mark's third field, 1 here.
            T(Pegar(servidor + "/recados").Contains("\"n\":1"), "o número desfeito no reenvio é o de antes (1), não zero");

            // avisado de verdade não volta a ser enviado
            Pegar(servidor + "/limpar");
            TesteGratis.ultimoReenvio = 0;
            TesteGratis.ReenviarSePendente();
            // Gives any background send time to reach the server before the check that nothing
            // arrived.
            Thread.Sleep(600);
            T(Pegar(servidor + "/recados") == "[]", "com tudo avisado, o reenvio não manda nada");

            // trava de 5 minutos entre reenvios continua valendo
            File.WriteAllText(Marca, "MAGO-TRAV-0030|2026-09-20T10:00:00|2|mago");
            TesteGratis.ultimoReenvio = 0;
            TesteGratis.ReenviarSePendente();
            Esperar(delegate ()
            {
                return Pegar(servidor + "/recados").Contains("MAGO-TRAV-0030");
            }, 8000);
            // Marks it pending again after the first send without resetting ultimoReenvio, so only
            // the throttle can hold back the 20 calls; one occurrence is expected in total.
            File.WriteAllText(Marca, "MAGO-TRAV-0030|2026-09-20T10:00:00|2|mago");
            for (int k = 0; k < 20; k++) TesteGratis.ReenviarSePendente();
            Thread.Sleep(800);
            int contei = ContarRecados(Pegar(servidor + "/recados"), "MAGO-TRAV-0030");
            T(contei == 1, "20 conferências seguidas mandam UM recado só: a trava de 5 minutos segura o resto (" + contei + ")");

            L("--- PESADO: 200 mudanças e 300 recados");
            Pegar(servidor + "/limpar");
            try { File.Delete(Marca); } catch { }
            for (int i = 0; i < 200; i++)
                RegPasso.Dword(Raiz, "V" + i, (uint)(i + 1)).Aplicar(fake);
            Backup.Recarregar();

            // Times the undo of 200 values together with its notice; the limit checked is 60 s.
            var sw = Stopwatch.StartNew();
            int n200 = TesteGratis.Desfazer("MAGO-AVIS-0200", "mago");
            long ms = sw.ElapsedMilliseconds;
            T(n200 == 200 && Pegar(servidor + "/recados").Contains("\"n\":200"), "200 mudanças desfeitas em " + ms + " ms e o recado foi com o número certo");
            T(ms < 60000, "o recado não deixou o desfazer lento (" + ms + " ms)");

            Pegar(servidor + "/limpar");
            sw.Restart();
            int ok = 0;
            for (int i = 0; i < 300; i++)
                if (Licenciamento.AvisarDesfeito("MAGO-PESO-" + i.ToString("0000"), i % 50, i % 2 == 0 ? "mago" : "tarefa")) ok++;
            T(ok == 300, "300 recados seguidos, todos entregues (" + ok + ") em " + sw.ElapsedMilliseconds + " ms");

            // servidor que nem existe não quebra nada
            File.WriteAllText(Path.Combine(Sistema.PastaDados, "api-url.txt"), "http://127.0.0.1:59997/api/mago");
            bool exc = false;
            try { T(!Licenciamento.AvisarDesfeito("MAGO-MORT-0001", 5, "mago"), "servidor que não existe: responde que não mandou, sem quebrar"); }
            catch { exc = true; }
            T(!exc, "e não estourou exceção nenhuma");
            File.WriteAllText(Path.Combine(Sistema.PastaDados, "api-url.txt"), servidor + "/api/mago");

            // Removes the scratch key and reloads the history, which must end up empty.
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\CydaZoTesteAviso", false);
            Backup.Recarregar();
            T(Backup.Chaves().Count == 0, "nada sobrou anotado no histórico da pasta de teste");

            L("RESULTADO: " + falhas + " falhas");
            return falhas;
        }

        /// <summary>
        /// Returns a fixed placeholder when the license file can't be read.
        /// </summary>
        private static string LerArquivoLicenca()
        {
            try { return File.ReadAllText(Path.Combine(Sistema.PastaDados, "licenca.txt")); } catch { return "(sem licença)"; }
        }

        /// <summary>
        /// Counts non-overlapping ordinal matches: a key that appears in two recados gives 2.
        /// </summary>
        private static int ContarRecados(string json, string chave)
        {
            int total = 0, i = 0;
            while ((i = json.IndexOf(chave, i, StringComparison.Ordinal)) >= 0) { total++; i += chave.Length; }
            return total;
        }

        /// <summary>
        /// Polls every 150 ms until the deadline, treating exceptions as false, then makes one last
        /// check; with 3000 ms that is about 20 tries plus the final one.
        /// </summary>
        private static bool Esperar(Func<bool> cond, int ms)
        {
            DateTime fim = DateTime.UtcNow.AddMilliseconds(ms);
            while (DateTime.UtcNow < fim)
            {
                try { if (cond()) return true; } catch { }
                Thread.Sleep(150);
            }
            try { return cond(); } catch { return false; }
        }
    }
}
