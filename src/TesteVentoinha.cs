/*
 * Runs a self-test of GPU fan control through VentoinhaNvidia and writes a text report whose last
 * line is the failure count. Rodar gathers ok/FALHA lines in one StringBuilder while a closure
 * counts failures. It opens the device, reads fan status and compares it with nvidia-smi. Only
 * when controlado is true and no fan is already manual does it drive the first fan to 60%, then
 * 40%, and then back to automatic. Gravar ends every exit path because it appends the count and
 * writes the file.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace CydaZo
{
    public static class TesteVentoinha
    {
        public static int Rodar(string relatorio, bool controlado)
        {
            var sb = new StringBuilder();
            int falhas = 0;
            // A false condition adds one to falhas, which Rodar also returns as its result.
            Action<bool, string> ok = (c, t) => { sb.AppendLine((c ? "ok     " : "FALHA  ") + t); if (!c) falhas++; };

            var nv = new VentoinhaNvidia();
            bool abriu = nv.Abrir();
            ok(abriu, "NVAPI abriu: " + (abriu ? nv.Nome : nv.Erro) + " (admin=" + Sistema.EhAdmin() + ")");
            // When opening fails, the report holds that single failure and nothing else is probed.
            if (!abriu) { Gravar(relatorio, sb, falhas); return falhas; }

            sb.AppendLine("--- SO LEITURA");
            int cod, modo;
            var lidas = nv.Ler(out cod, out modo);
            ok(cod == 0 && lidas.Count > 0, "status das ventoinhas (codigo " + cod + "): " + lidas.Count + " ventoinha(s)");
            foreach (var v in lidas) sb.AppendLine("       ventoinha " + v.Id + ": " + v.Nivel + "% (min " + v.Min + ", max " + v.Max + "), " + v.Rpm + " rpm, modo " + (v.Manual ? "MANUAL" : "automatico"));
            ok(modo == 0, "modo das ventoinhas lido (codigo " + modo + ")");
            sb.AppendLine("       caminho antigo: " + nv.LerLegado());

            int rpm = nv.Rotacao();
            int temp = nv.Temperatura();
            string smi = NvidiaSmi();
            sb.AppendLine("       rotacao pelo tacometro: " + rpm + " rpm | temperatura NVAPI: " + temp + " C | nvidia-smi (ventoinha %, temp): " + smi);

            if (lidas.Count > 0)
            {
                int pctSmi;
                // The first comma field of the nvidia-smi output is parsed: "45, 60" gives 45.
                // Text such as "sem nvidia-smi" leaves temPct false, so the manual-mode comparison
                // then passes.
                bool temPct = int.TryParse((smi.Split(',')[0] ?? "").Trim(), out pctSmi);
                if (lidas[0].Manual)
                    ok(!temPct || Math.Abs(pctSmi - (int)lidas[0].Nivel) <= 3, "nivel da NVAPI bate com o nvidia-smi (" + lidas[0].Nivel + "% x " + pctSmi + "%)");
                else
                    ok(lidas[0].Rpm != 0, "em automatico a ventoinha esta girando (" + lidas[0].Rpm + " rpm; nvidia-smi diz " + pctSmi + "%)");
            }
            // Without controlado, the run stops here after read-only checks.
            if (!controlado || lidas.Count == 0) { Gravar(relatorio, sb, falhas); return falhas; }

            sb.AppendLine("--- CONTROLADO: 60%, depois 40%, depois automatico");
            // Returns before the try block, so the finally block never switches a fan to automatic
            // that was already manual.
            if (lidas.Any(x => x.Manual))
            {
                ok(false, "alguma ventoinha ja estava em manual (outro programa controlando?): nao mexi");
                Gravar(relatorio, sb, falhas);
                return falhas;
            }
            uint id = lidas[0].Id;
            uint rpmAntes = lidas[0].Rpm;
            uint pctAntes = lidas[0].Nivel;
            bool estouManual = false;
            try
            {
                // Each step waits seven one-second polls of temperature. At 75 C or more it throws
                // OperationCanceledException, which is caught silently so that finally restores
                // automatic mode.
                foreach (int pct in new[] { 60, 40 })
                {
                    string e2;
                    bool r = nv.Mudar(id, true, pct, out e2);
                    if (e2.Contains("=-137")) e2 += " (-137 = NVAPI_INVALID_USER_PRIVILEGE: precisa de administrador)";
                    ok(r, "pedir " + pct + "% manual: " + e2);
                    if (!r) break;
                    // Set after the first accepted change. It picks a 6000 ms rather than 500 ms
                    // settle time in finally and decides whether a failed restore call counts.
                    estouManual = true;
                    for (int s = 0; s < 7; s++)
                    {
                        System.Threading.Thread.Sleep(1000);
                        int t2 = nv.Temperatura();
                        if (t2 >= 75) { ok(false, "placa a " + t2 + " C: devolvi o automatico e parei"); throw new OperationCanceledException(); }
                    }
                    int cod2, modo2;
                    var v = nv.Ler(out cod2, out modo2).Find(x => x.Id == id);
                    // Allows a 3-point gap: asking 60% and reading 58% passes, while 56% fails.
                    ok(v != null && v.Manual && Math.Abs((int)v.Nivel - pct) <= 3,
                       "ventoinha obedeceu " + pct + "%: nivel " + (v == null ? "?" : v.Nivel + "%, " + v.Rpm + " rpm, modo " + (v.Manual ? "manual" : "automatico")) + " | nvidia-smi " + NvidiaSmi());
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) { falhas++; sb.AppendLine("ERRO: " + ex); }
            finally
            {
                string er;
                bool volta = nv.Mudar(id, false, 0, out er);
                System.Threading.Thread.Sleep(estouManual ? 6000 : 500);
                int cod3, modo3;
                var v2 = nv.Ler(out cod3, out modo3).Find(x => x.Id == id);
                // If the fan never went manual, a failed Mudar call is forgiven, but the fan must
                // still read automatic.
                ok((volta || !estouManual) && v2 != null && !v2.Manual,
                   "devolvido ao automatico (" + er + "): " + (v2 == null ? "?" : v2.Nivel + "%, " + v2.Rpm + " rpm, modo " + (v2.Manual ? "MANUAL" : "automatico")) + " | antes do teste: " + pctAntes + "%, " + rpmAntes + " rpm");
                // Falls back to forcing every fan to automatic when the tested fan is missing or
                // still manual.
                if (v2 == null || v2.Manual) nv.AutomaticoEmTodas();
            }
            Gravar(relatorio, sb, falhas);
            return falhas;
        }

        private static string NvidiaSmi()
        {
            try
            {
                var exe = Sensores.CaminhoNvidiaSmi;
                if (exe == null) return "sem nvidia-smi";
                string saida;
                // Asks for fan percent and GPU temperature as CSV with no header or units. Any
                // exception becomes the returned text.
                Sistema.Rodar(exe, "--query-gpu=fan.speed,temperature.gpu --format=csv,noheader,nounits", out saida, null, null);
                return (saida ?? "").Trim();
            }
            catch (Exception ex) { return ex.Message; }
        }

        private static void Gravar(string relatorio, StringBuilder sb, int falhas)
        {
            sb.AppendLine("falhas: " + falhas);
            // Overwrites any existing report file.
            File.WriteAllText(relatorio, sb.ToString(), Encoding.UTF8);
        }
    }

    public class ChipNuvoton
    {
        public int Id;
        public int Rev;
        public string Nome;
        public int Conectores;
        public bool SaidaNova;
        public bool DestravarIo;
        /// <summary>
        /// Mascara starts at 0xFF, while the other fields keep their language defaults.
        /// </summary>
        public int Mascara = 0xFF;
    }

}
