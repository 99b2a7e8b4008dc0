/*
 * Keeps the HUD settings: which readings it shows, where and how it draws them, and the host to
 * ping. HudConfig starts from built-in defaults. Carregar overlays them with a key=value text file
 * in the data folder, checking or clamping each value, and Salvar writes the same keys back so the
 * two round-trip. QuerFps and QuerSensores tell, from the chosen items, which collectors must run,
 * and HudDados carries one round of readings to the HUD.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Threading;

namespace CydaZo
{
    /// <summary>
    /// One catalog entry. Id is the key stored on the itens line of the settings file and checked
    /// by Carregar.
    /// </summary>
    public class HudItem
    {
        public readonly string Id;
        public readonly string Rotulo;
        public readonly string Nome;

        public HudItem(string id, string rotulo, string nome)
        {
            Id = id;
            Rotulo = rotulo;
            Nome = nome;
        }
    }

    public class HudConfig
    {
        // Tudo que a participante pode mudar no HUD.
        public bool Visivel = true;
        public string Posicao = "SupEsq";
        public string Layout = "Horizontal";
        public double Fonte = 15;
        public string Cor = "#22D3EE";
        public double Fundo = 0.45;
        public string PingHost = "1.1.1.1";
        public List<string> Itens = new List<string> { "fps", "quadro", "cpu", "gpu", "gputemp", "cputemp", "ram", "ping" };

        public static readonly HudItem[] Catalogo = new HudItem[]
        {
            new HudItem("fps", "FPS", "FPS"),
            new HudItem("quadro", "MS", "Tempo de quadro"),
            new HudItem("low1", "1% LOW", "FPS 1% mais baixo"),
            new HudItem("cpu", "CPU", "Uso do processador"),
            new HudItem("gpu", "GPU", "Uso da placa de vídeo"),
            new HudItem("gputemp", "TEMP", "Temperatura da placa"),
            new HudItem("cputemp", "CPU TEMP", "Temperatura do processador"),
            new HudItem("vram", "VRAM", "Memória da placa"),
            new HudItem("gpuw", "WATTS", "Consumo da placa"),
            new HudItem("fan", "FAN", "Ventoinha da placa"),
            new HudItem("ram", "RAM", "Memória RAM"),
            new HudItem("ping", "PING", "Ping da internet"),
            new HudItem("rede", "NET", "Download e upload"),
            new HudItem("hora", "HORA", "Relógio"),
        };
        /// <summary>
        /// Nine entries with the fifth one empty. Carregar rejects an empty posicao, so the empty
        /// entry can never be chosen from the file.
        /// </summary>
        public static readonly string[] Posicoes = { "SupEsq", "SupCentro", "SupDir", "MeioEsq", "", "MeioDir", "InfEsq", "InfCentro", "InfDir" };
        public static readonly string[] Layouts = { "Horizontal", "Vertical", "Linha", "Empilhado" };
        public static string Arquivo { get { return System.IO.Path.Combine(Sistema.PastaDados, "hud-config.txt"); } }

        /// <summary>
        /// A missing file gives the defaults. Lines with no '=' or starting with it are skipped,
        /// and so are unknown keys. An invalid value leaves that field as it was. Any exception
        /// stops reading and returns what was parsed up to that point.
        /// </summary>
        public static HudConfig Carregar()
        {
            HudConfig c = new HudConfig();
            try
            {
                if (!System.IO.File.Exists(Arquivo)) { return c; }
                foreach (string linha in System.IO.File.ReadAllLines(Arquivo, System.Text.Encoding.UTF8))
                {
                    int sep = linha.IndexOf('=');
                    if (sep <= 0) { continue; }
                    // Strips a leading byte-order mark, so the first key still matches.
                    string chave = linha.Substring(0, sep).Trim().TrimStart('\uFEFF');
                    string valor = linha.Substring(sep + 1).Trim();
                    switch (chave)
                    {
                        // Only "1" turns the HUD on; any other text, "true" included, hides it.
                        case "visivel": c.Visivel = valor == "1"; break;
                        case "posicao": if (valor.Length > 0 && Array.IndexOf(Posicoes, valor) >= 0) { c.Posicao = valor; } break;
                        case "layout": if (Array.IndexOf(Layouts, valor) >= 0) { c.Layout = valor; } break;
                        case "fonte":
                            { double f;
                                // Invariant culture with NumberStyles.Float, so "16.5" parses but
                                // "16,5" fails and keeps the default. Values are clamped to
                                // 10..32, so 40 becomes 32 and 8 becomes 10.
                                if (double.TryParse(valor, NumberStyles.Float, CultureInfo.InvariantCulture, out f))
                                { c.Fonte = Math.Max(10, Math.Min(32, f)); }
                            }
                            break;
                        case "cor":
                            if (System.Text.RegularExpressions.Regex.IsMatch(valor, "^#[0-9A-Fa-f]{6}$")) { c.Cor = valor; }
                            break;
                        case "fundo":
                            { double fd;
                                // Clamped to 0..0.9, so "1.5" gives 0.9 and "-1" gives 0.
                                if (double.TryParse(valor, NumberStyles.Float, CultureInfo.InvariantCulture, out fd))
                                { c.Fundo = Math.Max(0, Math.Min(0.9, fd)); }
                            }
                            break;
                        case "ping":
                            // Any non-empty value under 100 characters with no space is taken as
                            // is.
                            if (valor.Length > 0 && valor.Length < 100 && !valor.Contains(" "))
                            { c.PingHost = valor; }
                            break;
                        case "itens":
                            {
                                List<string> lista = new List<string>();
                                // Ids are trimmed, and unknown ids and repeats are dropped while
                                // the order is kept. For example, "fps, cpu,fps,xyz" gives fps,
                                // cpu. An empty "itens=" gives an empty list, not the defaults.
                                foreach (string item in valor.Split(','))
                                {
                                    string id = item.Trim();
                                    if (Array.Exists(Catalogo, delegate(HudItem h) { return h.Id == id; }) && !lista.Contains(id))
                                    { lista.Add(id); }
                                }
                                c.Itens = lista;
                            }
                            break;
                    }
                }
            }
            catch { }
            return c;
        }

        public void Salvar()
        {
            try
            {
                System.IO.Directory.CreateDirectory(Sistema.PastaDados);
                // Numbers are written in invariant culture so Carregar reads them back under any
                // Windows locale. Write errors are swallowed.
                System.IO.File.WriteAllLines(Arquivo, new string[]
                {
                    "visivel=" + (Visivel ? "1" : "0"),
                    "posicao=" + Posicao,
                    "layout=" + Layout,
                    "fonte=" + Fonte.ToString(CultureInfo.InvariantCulture),
                    "cor=" + Cor,
                    "fundo=" + Fundo.ToString(CultureInfo.InvariantCulture),
                    "ping=" + PingHost,
                    "itens=" + string.Join(",", Itens.ToArray()),
                }, System.Text.Encoding.UTF8);
            }
            catch { }
        }

        // Algum item escolhido precisa do coletor de FPS?
        public bool QuerFps
        {
            // fps, quadro and low1 all come from the FPS collector.
            get { return Itens.Any(i => i == "fps" || i == "quadro" || i == "low1"); }
        }

        // Algum item escolhido precisa dos sensores?
        public bool QuerSensores
        {
            // cputemp, ping and hora are counted by neither property.
            get
            {
                return Itens.Any(i => i == "cpu" || i == "gpu" || i == "gputemp" || i == "vram"
                    || i == "gpuw" || i == "fan" || i == "ram" || i == "rede");
            }
        }
    }

    /// <summary>
    /// One round of readings handed to the HUD. HudJanela.Texto formats each item from it.
    /// </summary>
    public class HudDados
    {
        public Amostra Amostra;
        public double? Fps;
        public double? QuadroMs;
        public double? Low1;
        public bool CpuTempPedeAdmin;
        public string FpsEstado = "";
        public int PingMs = -2;
        public int CpuTemp = -1;
    }
}
