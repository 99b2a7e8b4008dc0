/*
 * Runs a self-check of the driver rules and returns how many checks failed, in three stages. The
 * light stage feeds hand-built AparelhoInstalado values to the pure Drivers helpers. The medium
 * stage runs a real Windows Update search without installing anything and reads the video
 * controllers through WMI. The heavy stage repeats the search and fuzzes ValeOferecer with random
 * inputs. Every line goes through L, so the report file on disk is current after each step even if
 * a later step throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Diagnostics;

namespace CydaZo
{
    /// <summary>
    /// Prova dos drivers sem mexer em nada: só procura no Windows Update, não instala.
    /// </summary>
    public static class TesteDrivers
    {
        /// <summary>
        /// rel is the report file path; the return value is the failure count, so 0 means every
        /// check passed.
        /// </summary>
        public static int Rodar(string rel)
        {
            var log = new StringBuilder(); int falhas = 0;
            // The whole log is rewritten to the file after each line, so an exception or a hang
            // still leaves the partial report on disk; the cost grows with the log's length.
            Action<string> L = t => { log.AppendLine(t); File.WriteAllText(rel, log.ToString()); };
            // A false condition adds one to falhas and is logged with the FALHA prefix instead of
            // ok.
            Action<bool, string> ok = (c, t) => { if (!c) falhas++; L((c ? "ok     " : "FALHA  ") + t); };

            L("--- LEVE: regras");
            // a has no InstaladoPor, so it is only used with the ValeOferecer overload that
            // compares date and version and ignores ids.
            var a = new AparelhoInstalado { Nome = "AMD SMBus", Versao = "5.12.0.31", Data = new DateTime(2015, 1, 17),
                Ids = { @"PCI\VEN_1022&DEV_790B&SUBSYS_7A301462&REV_59", @"PCI\VEN_1022&DEV_790B" } };
            var aparelhos = new List<AparelhoInstalado> { a };
            // The lowercase id still matches because AcharAparelho compares ids with
            // OrdinalIgnoreCase.
            ok(Drivers.AcharAparelho(@"pci\ven_1022&dev_790b", aparelhos) == a, "acha o aparelho pelo id, sem ligar para maiúscula");
            ok(Drivers.AcharAparelho(@"hdaudio\func_01&ven_1002&dev_aa01", aparelhos) == null, "id de aparelho que não existe no PC: nada");

            string motivo;
            ok(!Drivers.ValeOferecer(new DateTime(2017, 11, 16), "10.0.1.6", null, out motivo), "aparelho que não existe: não oferece (" + motivo + ")");
            ok(Drivers.ValeOferecer(new DateTime(2017, 8, 30), "5.12.0.38", a, out motivo), "SMBus de 2017 sobre o de 2015: oferece (" + motivo + ")");
            ok(!Drivers.ValeOferecer(new DateTime(2014, 5, 1), "6.0.0.0", a, out motivo), "driver mais VELHO, mesmo com versão maior: não oferece (" + motivo + ")");
            ok(!Drivers.ValeOferecer(new DateTime(2015, 1, 17), "5.12.0.31", a, out motivo), "o mesmo que já está: não oferece");
            ok(Drivers.ValeOferecer(new DateTime(2015, 1, 17), "5.12.0.40", a, out motivo), "mesma data e versão maior: oferece");

            // Dois drivers para o MESMO aparelho: o novo encaixa pelo id genérico, o atual pelo exato.
            var preso = new AparelhoInstalado { Nome = "AMD SMBus", Versao = "5.12.0.31", Data = new DateTime(2015, 1, 17),
                InstaladoPor = @"PCI\VEN_1022&DEV_790B&SUBSYS_FFFF1849&REV_59",
                Ids = {
                    @"PCI\VEN_1022&DEV_790B&SUBSYS_FFFF1849&REV_59",
                    @"PCI\VEN_1022&DEV_790B&SUBSYS_FFFF1849",
                    @"PCI\VEN_1022&DEV_790B&REV_59",
                    @"PCI\VEN_1022&DEV_790B",
                    @"PCI\VEN_1022",
                    @"PCI\CC_0C05" } };
            // Trace: the candidate id sits at index 3 of preso.Ids and InstaladoPor at index 0.
            // Since 3 > 0, the offer is rejected before the dates are compared.
            ok(!Drivers.ValeOferecer(new DateTime(2017, 8, 30), "5.12.0.38", @"pci\ven_1022&dev_790b", preso, out motivo), "o caso do SMBus: novo pelo id genérico, atual pelo exato: NÃO oferece (" + motivo + ")");
            // Both positions are 0, which is not greater, so the check falls through to the date
            // rule, and 2017 is newer than 2015.
            ok(Drivers.ValeOferecer(new DateTime(2017, 8, 30), "5.12.0.38", @"PCI\VEN_1022&DEV_790B&SUBSYS_FFFF1849&REV_59", preso, out motivo), "novo pelo mesmo id exato e mais novo: oferece");
            // This object shares preso's Ids list instance, not a copy. InstaladoPor is at index 5
            // and the candidate at index 3, so the candidate is more exact and passes.
            var semDriverMelhor = new AparelhoInstalado { Nome = "Controlador SMBus padrão", Versao = "10.0.1", Data = new DateTime(2006, 6, 21), InstaladoPor = @"PCI\CC_0C05", Ids = preso.Ids };
            ok(Drivers.ValeOferecer(new DateTime(2017, 8, 30), "5.12.0.38", @"PCI\VEN_1022&DEV_790B", semDriverMelhor, out motivo), "aparelho com driver genérico do Windows: o do fabricante (mais exato) é oferecido");
            // The id is not in Ids, so Posicao returns -1 and the offer is rejected with the "não
            // é deste aparelho" reason.
            ok(!Drivers.ValeOferecer(new DateTime(2017, 8, 30), "5.12.0.38", @"PCI\VEN_8086&DEV_1234", preso, out motivo), "id de outro aparelho: não oferece (" + motivo + ")");

            ok(Drivers.VersaoDoTitulo("Advanced Micro Devices, Inc - System - 8/30/2017 12:00:00 AM - 5.12.0.38") == "5.12.0.38"
               && Drivers.VersaoDoTitulo("sem versao") == "", "versão lida do título");
            string marca;
            ok(Drivers.SiteOficial("NVIDIA GeForce GTX 1660 SUPER", out marca).Contains("nvidia.com") && marca == "NVIDIA", "site oficial NVIDIA");
            ok(Drivers.SiteOficial("AMD Radeon RX 6600", out marca).Contains("amd.com") && Drivers.SiteOficial("Intel(R) UHD Graphics 630", out marca).Contains("intel.com")
               && Drivers.SiteOficial("Qualquer", out marca) == "", "site oficial AMD e Intel, e nenhum para marca desconhecida");

            ok(Drivers.IdEspecifico(@"PCI\VEN_1022&DEV_790B") && Drivers.IdEspecifico(@"USB\VID_046D&PID_C52B") && !Drivers.IdEspecifico(@"PCI\VEN_1022") && !Drivers.IdEspecifico(@"PCI\CC_0C05") && !Drivers.IdEspecifico(@"USB\Class_03"),
               "compatível com código do aparelho vale; genérico (só fabricante ou só tipo) não");
            ok((new DriverOferta { Classe = "System" }).ClasseLegivel == "Placa-mãe"
               && (new DriverOferta { Classe = "Net" }).ClasseLegivel == "Rede", "nome da classe em português");
            ok(UltimoAcessoPasso.Desligado(1) == true && UltimoAcessoPasso.Desligado(unchecked((int)0x80000003)) == true
               && UltimoAcessoPasso.Desligado(unchecked((int)0x80000001)) == true && UltimoAcessoPasso.Desligado(0) == false
               && UltimoAcessoPasso.Desligado(2) == false && UltimoAcessoPasso.Desligado(unchecked((int)0x80000002)) == false
               && UltimoAcessoPasso.Desligado(null) == null, "último acesso: 1, 0x80000001 e 0x80000003 contam como desligado; 0, 2 e 0x80000002 não");

            L("--- MEDIO: Windows Update de verdade (só procura, não instala)");
            var cronometro = Stopwatch.StartNew();
            List<DriverOferta> oferecidos = null;
            // Passing L logs every compared driver. On an exception oferecidos stays null, the
            // next check fails and the stages that depend on it are skipped.
            try { oferecidos = Drivers.Procurar(L); } catch (Exception e) { L("erro: " + e.Message); }
            L("busca em " + cronometro.Elapsed.TotalSeconds.ToString("0") + " s");
            ok(oferecidos != null, "a busca no Windows Update funcionou");

            if (oferecidos != null)
            {
                foreach (DriverOferta d in oferecidos)
                    L("  oferecido: " + d.Aparelho + " | " + d.ClasseLegivel + " | " + d.DataAtual.ToString("dd/MM/yyyy") + " -> " + d.DataNova.ToString("dd/MM/yyyy") + " | " + d.TamanhoMb.ToString("0.0") + " MB");

                // The check uses >= rather than > because ValeOferecer also accepts the same date
                // when the version in the title is greater.
                ok(oferecidos.All(d => d.DataNova.Date >= d.DataAtual.Date), "nenhum oferecido é mais velho que o instalado");
                ok(!oferecidos.Any(d => d.HardwareId.StartsWith("hdaudio", StringComparison.OrdinalIgnoreCase) && d.Aparelho.Contains("AMD High Definition Audio")),
                   "o áudio AMD de aparelho que não existe ficou de fora");
                // This check only runs when the processor name contains that model; on other
                // machines it is skipped and adds no failure.
                if (Environment.MachineName.Length > 0 && TempCpu.NomeDoProcessador().Contains("Ryzen 5 2600"))
                    ok(!oferecidos.Any(d => d.Aparelho.Contains("SMBus") || d.Aparelho.Contains("PSP")),
                       "no PC do senhor: SMBus e PSP NÃO aparecem (o Windows fica com o driver de encaixe exato; medido instalando em 19/09/2026)");
            }

            var videos = Drivers.Videos();
            foreach (Drivers.VideoDriver v in videos)
                L("  vídeo: " + v.Nome + " | " + v.Versao + " | " + v.Data.ToString("dd/MM/yyyy") + " (" + v.Dias + " dias) | " + v.Marca);
            // Dias is -1 when a controller has no parsed DriverDate, so any such controller fails
            // this check; names containing "Microsoft" never reach the list.
            ok(videos.Count > 0 && videos.All(v => v.Dias >= 0) && videos.Any(v => v.Site != ""), "driver de vídeo lido com data e site oficial");

            L("--- PESADO: repetir e sortear");
            if (oferecidos != null)
            {
                // The second search passes a null log. Sorting the HardwareId values makes the
                // comparison ignore the order of results.
                List<DriverOferta> de_novo = Drivers.Procurar(null);
                ok(de_novo.Count == oferecidos.Count && de_novo.Select(d => d.HardwareId).OrderBy(x => x).SequenceEqual(oferecidos.Select(d => d.HardwareId).OrderBy(x => x)),
                   "procurar de novo dá a mesma lista (" + de_novo.Count + ")");
            }

            // A fixed seed makes the random sequence, and therefore any failure, repeatable from
            // run to run.
            var p = new Random(19092026);
            int ofertasErradas = 0, ofertados = 0;
            for (int i = 0; i < 20000; i++)
            {
                // About one in ten cases uses a null aparelho to exercise the missing-device
                // branch. Dates fall within 5000 days after 2010-01-01.
                AparelhoInstalado x = p.Next(10) == 0 ? null
                    : new AparelhoInstalado { Data = new DateTime(2010, 1, 1).AddDays(p.Next(5000)), Versao = p.Next(1, 30) + "." + p.Next(10) + "." + p.Next(100) };
                DateTime dataNova = new DateTime(2010, 1, 1).AddDays(p.Next(5000));
                string versaoNova = p.Next(1, 30) + "." + p.Next(10) + "." + p.Next(100);
                if (Drivers.ValeOferecer(dataNova, versaoNova, x, out motivo))
                {
                    ofertados++;
                    // An offer counts as wrong only when the device is missing or the new date is
                    // earlier. A same-date offer is allowed, since the version can decide it.
                    if (x == null || dataNova.Date < x.Data.Date) ofertasErradas++;
                }
            }
            int ofertasMenosExatas = 0;
            // The ids are ordered from most to least exact, matching how Posicao treats index 0 as
            // the most exact.
            var ids = new List<string> { "H0", "H1", "H2", "C0", "C1", "C2", "C3" };
            for (int i = 0; i < 20000; i++)
            {
                var x = new AparelhoInstalado { Data = new DateTime(2015, 1, 1), Versao = "1.0", InstaladoPor = ids[p.Next(ids.Count)], Ids = new List<string>(ids) };
                // One in eight candidates is "OUTRO", which is not in Ids and must be rejected.
                // The new date, 2020, is always newer, so only the id rule can reject the others.
                string candidato = p.Next(8) == 0 ? "OUTRO" : ids[p.Next(ids.Count)];
                // A violation is any accepted offer whose id is absent or sits at a higher index
                // (less exact) than InstaladoPor.
                if (Drivers.ValeOferecer(new DateTime(2020, 1, 1), "2.0", candidato, x, out motivo))
                    if (candidato == "OUTRO" || ids.IndexOf(candidato) > ids.IndexOf(x.InstaladoPor)) ofertasMenosExatas++;
            }
            ok(ofertasMenosExatas == 0, "20.000 encaixes sorteados: nunca oferece driver de encaixe menos exato que o atual");
            ok(ofertasErradas == 0, "20.000 combinações sorteadas: nunca oferece driver mais velho nem de aparelho ausente (" + ofertados + " oferecidos)");

            L("RESULTADO: " + falhas + " falhas");
            return falhas;
        }
    }
}
