/*
 * Turns a snapshot of the PC's state into a list of lighting problems and their remedies, then
 * into report text. Coletar builds an Entrada: it reads admin rights and the `PawnIO` flag
 * directly, then reads the screen's status, open conflicting apps, the controller's devices and a
 * WMI scan of USB/HID devices. Diagnosticar runs its checks in a fixed order and returns the
 * findings in that same order. It stops after the first check when admin rights are missing.
 * ParaRelatorio renders the list as a header plus one line per finding.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Text;

namespace CydaZo
{
    // O diagnostico das luzes para o suporte: o que falta no PC e o que o usuario pode fazer.
    public static class DiagnosticoSuporte
    {
        /// <summary>
        /// Input to Diagnosticar. Admin and PawnIO default to true, so a value that was never set
        /// produces no finding. Empty Situacao and ControleUsb mean unknown or not found.
        /// </summary>
        public class Entrada
        {
            /// <summary>
            /// Set only by Coletar when a controller is available, so it stays false otherwise.
            /// </summary>
            public bool FaltaContar;
            /// <summary>
            /// True when any controller device name starts with "Placa-mãe" or its id starts with
            /// "asrock".
            /// </summary>
            public bool PlacaNoMago;
            public bool Admin = true;
            public bool PawnIO = true;
            /// <summary>
            /// Diagnosticar compares it to "procurando" and "ok", and checks it for the prefix
            /// "nenhuma: ".
            /// </summary>
            public string Situacao = "";
            public List<string> Conflitos = new List<string>();
            /// <summary>
            /// Text returned by ControleUsbDe, empty when no known controller was seen or the WMI
            /// query threw.
            /// </summary>
            public string ControleUsb = "";
        }

        /// <summary>
        /// One finding. Titulo is shown in the report with Tecnico in parentheses. Acao holds a key
        /// ("instalar", "fechar-conflito" or "contar") with Botao as its label; both stay empty for
        /// advice-only findings.
        /// </summary>
        public class Achado
        {
            public string Titulo;
            public string Detalhe;
            public string Tecnico;
            public string Acao = "";
            public string Botao = "";
        }

        /// <summary>
        /// Each check after the admin one is independent and appends its own finding. For example,
        /// a missing driver plus one open conflict yields two entries, driver first. An empty list
        /// means nothing was found.
        /// </summary>
        public static List<Achado> Diagnosticar(Entrada e)
        {
            var achados = new List<Achado>();
            // A null Situacao becomes "" so the equality and StartsWith checks below cannot throw.
            string situacao = e.Situacao ?? "";

            // sem administrador o resto nao pode ser conferido
            if (!e.Admin)
            {
                achados.Add(new Achado
                {
                    Titulo = "O Mago Booster está sem administrador",
                    Tecnico = "sem administrador",
                    Detalhe = "Clique com o botão direito no ícone do Mago perto do relógio e use \"Reabrir como administrador\"."
                });
                return achados;
            }

            if (!e.PawnIO)
                achados.Add(new Achado
                {
                    Titulo = "Falta o driver das luzes",
                    Tecnico = "PawnIO não instalado",
                    Acao = "instalar",
                    Botao = "Instalar o driver das luzes",
                    Detalhe = "Sem ele o Mago não mexe nas luzes da memória e da placa. É o driver oficial e gratuito."
                });

            // With Conflitos = ["A", "B"] the title reads "O A, B está aberto junto".
            if (e.Conflitos != null && e.Conflitos.Count > 0)
            {
                string abertos = string.Join(", ", e.Conflitos.ToArray());
                achados.Add(new Achado
                {
                    Titulo = "O " + abertos + " está aberto junto",
                    Tecnico = "app de luz de fabricante aberto: " + abertos,
                    Acao = "fechar-conflito",
                    Botao = "Fechar e usar o Mago",
                    Detalhe = "Dois programas mandando nas luzes ao mesmo tempo travam a placa. Feche ele para o Mago assumir."
                });
            }

            if (situacao == "procurando")
                achados.Add(new Achado
                {
                    Titulo = "O Mago ainda está procurando as luzes",
                    Tecnico = "procurando",
                    Detalhe = "Espere uns segundos e confira de novo."
                });

            // The full status string goes into Tecnico, so the report keeps whatever follows the
            // "nenhuma: " prefix.
            if (situacao.StartsWith("nenhuma: "))
                achados.Add(new Achado
                {
                    Titulo = "Nenhuma luz compatível foi encontrada",
                    Tecnico = situacao,
                    Detalhe = "Mande o relatório: com ele o suporte vê o que o seu PC tem."
                });

            if (e.FaltaContar)
                achados.Add(new Achado
                {
                    Titulo = "Falta contar os LEDs das ventoinhas e fitas",
                    Tecnico = "varredura não feita",
                    Acao = "contar",
                    Botao = "Fazer a busca das luzes",
                    Detalhe = "Leva uns 30 segundos, é uma vez só e libera as animações."
                });

            // o controle esta no USB mas a placa-mae nao apareceu, e nenhum outro app explica isso
            if (situacao == "ok" && e.ControleUsb.Length > 0 && !e.PlacaNoMago
                && (e.Conflitos == null || e.Conflitos.Count == 0))
                achados.Add(new Achado
                {
                    Titulo = "O controle de luz da placa não respondeu",
                    Tecnico = "\"" + e.ControleUsb + "\" no USB, mas nenhuma placa-mãe no Mago",
                    Detalhe = "Feche qualquer app de luz, desligue o PC, tire da tomada por 1 minuto e abra só o Mago."
                });

            return achados;
        }

        // Acha entre os aparelhos (ID, nome) o controle de luz da placa-mae.
        public static string ControleUsbDe(IEnumerable<KeyValuePair<string, string>> aparelhos)
        {
            // The first device that matches wins, in enumeration order. For each device the name
            // test runs before the ID tests. Returns "" when nothing matches.
            foreach (var aparelho in aparelhos)
            {
                // IDs are uppercased so the VID/PID substrings match regardless of case. The name
                // test is case-insensitive through OrdinalIgnoreCase.
                string id = (aparelho.Key ?? "").ToUpperInvariant();
                string nome = aparelho.Value ?? "";
                if (nome.IndexOf("AURA LED Controller", StringComparison.OrdinalIgnoreCase) >= 0)
                    return nome;
                // Takes 17 characters starting at "VID_", which is exactly "VID_048D&PID_5702"
                // (4+4+1+4+4).
                if (id.Contains("VID_048D&PID_5702") || id.Contains("VID_048D&PID_8297"))
                    return "controle de luz Gigabyte (" + id.Substring(id.IndexOf("VID_"), 17) + ")";
                if (id.Contains("VID_26CE&PID_01A2"))
                    return "Polychrome USB da ASRock";
                // Only the first two PID digits are fixed, so any PID beginning with 7C matches.
                if (id.Contains("VID_1462&PID_7C"))
                    return "Mystic Light USB da MSI";
            }
            return "";
        }

        static string ControleUsbAgora()
        {
            try
            {
                var aparelhos = new List<KeyValuePair<string, string>>();
                // The backslashes are doubled once for C# and once for WQL, so the query sees
                // USB\\VID% and matches device IDs starting with USB\VID or HID\VID.
                using (var busca = new ManagementObjectSearcher("SELECT Name, PNPDeviceID FROM Win32_PnPEntity WHERE PNPDeviceID LIKE 'USB\\\\VID%' OR PNPDeviceID LIKE 'HID\\\\VID%'"))
                {
                    foreach (ManagementObject o in busca.Get())
                        aparelhos.Add(new KeyValuePair<string, string>(Convert.ToString(o["PNPDeviceID"]), Convert.ToString(o["Name"])));
                }
                return ControleUsbDe(aparelhos);
            }
            catch
            {
                // Any failure (WMI unavailable, access denied) reads the same as "no controller".
                // The last check in Diagnosticar then simply does not fire.
                return "";
            }
        }

        /// <summary>
        /// Expects a non-null list. An empty one prints a single check line under the header.
        /// </summary>
        public static string ParaRelatorio(List<Achado> achados)
        {
            var sb = new StringBuilder();
            sb.AppendLine("== O que o Mago achou (diagnóstico automático) ==");
            if (achados.Count == 0) sb.AppendLine("✓ nada de errado nas luzes");
            foreach (var a in achados)
                sb.AppendLine("⚠ " + a.Titulo + " (" + a.Tecnico + ")");
            return sb.ToString();
        }

        // Junta o que o diagnostico precisa; cada leitura que falha fica no padrao.
        public static Func<LuzesNaTela, Entrada> Coletar = tela =>
        {
            // These two reads sit outside any try, so an exception from them leaves Coletar. Every
            // later read has its own try and keeps the Entrada default when it fails.
            var e = new Entrada { Admin = Sistema.EhAdmin(), PawnIO = PawnIOInstalador.Instalado };
            // Both the screen and its Situacao delegate may be null, and either case gives "".
            try { e.Situacao = tela == null || tela.Situacao == null ? "" : (tela.Situacao() ?? ""); }
            catch { }
            try { e.Conflitos = ConflitoLuzes.Abertos(); }
            catch { }
            ControleLuzes controle = null;
            try { controle = tela != null && tela.Controle != null ? tela.Controle() : null; }
            catch { }
            if (controle != null)
            {
                // Without a controller these stay false. With status "ok" and a USB controller
                // present, that makes the last check in Diagnosticar fire.
                e.FaltaContar = HudAjustes.FaltaContar(controle);
                e.PlacaNoMago = controle.Aparelhos
                    .Any(a => a.Nome.StartsWith("Placa-mãe") || a.Id.StartsWith("asrock"));
            }
            // Runs whether or not a screen was given, because it queries WMI directly.
            e.ControleUsb = ControleUsbAgora();
            return e;
        };
    }
}
