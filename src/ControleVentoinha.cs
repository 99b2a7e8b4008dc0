/*
 * Keeps a fan setting (automatic, fixed level, or a four-point temperature curve) in a key=value
 * text file, and drives one fan through IDriverVentoinha from that setting. Each Ciclo reads the
 * fan and the temperature, asks Decidir for a target, and asks the driver to switch to manual or
 * back to automatic only when the reading differs from what is wanted. A marker file records that
 * this controller put the fan in manual, so Iniciar and Dispose can hand it back to automatic
 * after a crash or on exit without touching a manual setting made elsewhere. Iniciar must open the
 * driver first; Ciclo, Aplicar, Iniciar and Dispose share one lock, and the timer calls Ciclo on a
 * pool thread.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using WF = System.Windows.Forms;
using DR = System.Drawing;
using System.Web.Script.Serialization;
using System.Threading;
using System.Windows.Media;

namespace CydaZo
{
    // Um ponto da curva: temperatura em graus e o nivel da ventoinha pedido nessa temperatura.
    public class PontoCurva { public int Grau; public int Nivel; }

    /// <summary>
    /// A new instance starts as Auto, level 50, with its own copy of the Equilibrada curve.
    /// </summary>
    public class VentoinhaConfig
    {
        // Modo: Auto | Fixa | Curva
        public string Modo = "Auto";
        public int Nivel = 50;
        public List<PontoCurva> Curva = CurvaModelo("Equilibrada");

        /// <summary>
        /// Any mode other than Fixa or Curva, including an unknown string, counts as automatic.
        /// </summary>
        public bool Manual { get { return Modo == "Fixa" || Modo == "Curva"; } }

        /// <summary>
        /// Names accepted by CurvaModelo; any other name gets the Equilibrada curve.
        /// </summary>
        public static readonly string[] Modelos = { "Silenciosa", "Equilibrada", "Gamer" };
        /// <summary>
        /// The paths come in pairs under Sistema.PastaDados: a setting file and its manual marker
        /// file, once with default names and once for the CPU.
        /// </summary>
        public static string ArquivoPadrao { get { return Path.Combine(CydaZo.Sistema.PastaDados, "ventoinha-config.txt"); } }
        public static string MarcaPadrao   { get { return Path.Combine(CydaZo.Sistema.PastaDados, "ventoinha-em-manual.txt"); } }
        public static string ArquivoCpu    { get { return Path.Combine(CydaZo.Sistema.PastaDados, "ventoinha-cpu-config.txt"); } }
        public static string MarcaCpu      { get { return Path.Combine(CydaZo.Sistema.PastaDados, "ventoinha-cpu-em-manual.txt"); } }

        // Curvas prontas: (temperatura, nivel). A ventoinha comeca girando antes de esquentar
        // e so chega ao maximo perto do teto de seguranca.
        public static List<PontoCurva> CurvaModelo(string nome)
        {
            if (nome == "Silenciosa") return Pontos(50,30, 62,45, 72,65, 78,85);
            if (nome == "Gamer")      return Pontos(40,45, 52,65, 62,85, 70,100);
            return Pontos(45,35, 58,55, 68,75, 76,95);            // Equilibrada
        }
        /// <summary>
        /// Reads the values as (temperature, level) pairs; an odd trailing value is dropped, so
        /// Pontos(45,35,58) gives only (45,35).
        /// </summary>
        private static List<PontoCurva> Pontos(params int[] v)
        {
            var l = new List<PontoCurva>();
            for (int i = 0; i + 1 < v.Length; i += 2) l.Add(new PontoCurva { Grau = v[i], Nivel = v[i + 1] });
            return l;
        }

        // Garante a forma da curva: 4 pontos, temperaturas crescentes, niveis entre 30 e 100.
        public static List<PontoCurva> Arrumar(List<PontoCurva> pontos)
        {
            // Builds new points, so the caller's list is left as it was; it clamps temperature to
            // 30..85 and level to Minimo..100, sorts by temperature and keeps the four coolest
            // points.
            var l = (pontos ?? new List<PontoCurva>()).Where(p => p != null)
                .Select(p => new PontoCurva { Grau = Math.Max(30, Math.Min(85, p.Grau)), Nivel = Math.Max(ControleVentoinha.Minimo, Math.Min(100, p.Nivel)) })
                .OrderBy(p => p.Grau).Take(4).ToList();
            // With fewer than four usable points, every user point is dropped and the Equilibrada
            // curve is used.
            if (l.Count < 4) return CurvaModelo("Equilibrada");
            // One forward pass makes temperatures strictly rising and levels never falling, so
            // (60,50),(60,40) becomes (60,50),(61,50); NivelDaCurva relies on this to avoid
            // dividing by zero.
            for (int i = 1; i < l.Count; i++)
            {
                if (l[i].Grau <= l[i - 1].Grau) l[i].Grau = l[i - 1].Grau + 1;
                if (l[i].Nivel < l[i - 1].Nivel) l[i].Nivel = l[i - 1].Nivel;
            }
            return l;
        }

        /// <summary>
        /// Text form such as 45:35,58:55,68:75,76:95, which LerCurva reads back.
        /// </summary>
        public string CurvaTexto { get { return string.Join(",", Curva.Select(p => p.Grau + ":" + p.Nivel).ToArray()); } }
        /// <summary>
        /// Malformed pairs are skipped; the result goes through Arrumar, so fewer than four good
        /// pairs yields Equilibrada.
        /// </summary>
        private static List<PontoCurva> LerCurva(string v)
        {
            var l = new List<PontoCurva>();
            foreach (var par in v.Split(','))
            {
                var t = par.Split(':');
                int g, n;
                if (t.Length == 2 && int.TryParse(t[0].Trim(), out g) && int.TryParse(t[1].Trim(), out n))
                    l.Add(new PontoCurva { Grau = g, Nivel = n });
            }
            return Arrumar(l);
        }

        /// <summary>
        /// Starts from the defaults; unknown keys, an unknown mode or a non-numeric level leave the
        /// default, and a read error keeps whatever was parsed before it.
        /// </summary>
        public static VentoinhaConfig Carregar(string arquivo)
        {
            var c = new VentoinhaConfig();
            try
            {
                if (!File.Exists(arquivo)) return c;
                foreach (var l in File.ReadAllLines(arquivo, Encoding.UTF8))
                {
                    int i = l.IndexOf('=');
                    // Skips lines with no '=' and lines whose key before '=' is empty.
                    if (i <= 0) continue;
                    // Encoding.UTF8 in Salvar writes a byte order mark, so it is stripped from the
                    // first key here as well.
                    var k = l.Substring(0, i).Trim().TrimStart('\uFEFF');
                    var v = l.Substring(i + 1).Trim();
                    if (k == "modo") { if (v == "Auto" || v == "Fixa" || v == "Curva") c.Modo = v; }
                    if (k == "nivel") { int n; if (int.TryParse(v, out n)) c.Nivel = Math.Max(ControleVentoinha.Minimo, Math.Min(100, n)); }
                    if (k == "curva") c.Curva = LerCurva(v);
                }
            }
            catch { }
            return c;
        }

        /// <summary>
        /// Replaces Curva with its normalized copy before writing; any error is swallowed, so a
        /// failed save is silent.
        /// </summary>
        public void Salvar(string arquivo)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(arquivo));
                Curva = Arrumar(Curva);
                File.WriteAllLines(arquivo,
                    new[] { "modo=" + Modo, "nivel=" + Nivel, "curva=" + CurvaTexto }, Encoding.UTF8);
            }
            catch { }
        }
    }

    public class ControleVentoinha : IDisposable
    {
        /// <summary>
        /// At LimiteSeguranca or above the fan goes to 100 and stays there until the temperature is
        /// at or below VoltaSeguranca, so a reading of 78 after 81 still gives 100.
        /// </summary>
        public const int Minimo = 30;          // piso seguro
        public const int LimiteSeguranca = 80;
        public const int VoltaSeguranca = 75;  // histerese: segura ate cair de verdade
        public const int FolgaNaDescida = 3;   // na curva, so desce se a temperatura cair 3 graus

        private readonly IDriverVentoinha drv;
        private readonly string arquivoConfig;
        private readonly string arquivoMarca;
        private System.Threading.Timer relogio;
        private bool aberto, emSeguranca, descartado;
        private readonly object trava = new object();
        /// <summary>
        /// After the driver refuses a change, requests are held back until this time; Aplicar
        /// clears it.
        /// </summary>
        private DateTime proximaTentativa = DateTime.MinValue;

        public VentoinhaConfig Config;
        public bool Disponivel { get { return aberto; } }
        public IDriverVentoinha Driver { get { return drv; } }
        public bool EmSeguranca { get { return emSeguranca; } }
        public VentoinhaItem Ultima;
        /// <summary>
        /// Stays -1 until the first valid reading and keeps the last valid value when a reading
        /// fails.
        /// </summary>
        public int Temp = -1;
        /// <summary>
        /// Counts every change request sent to the driver, including refused ones.
        /// </summary>
        public int Chamadas;
        public string Estado = "";
        public int AlvoAtual;          // % em alvo que o CydaZo esta pedindo agora (0 = auto)
        /// <summary>
        /// Non-zero only in Curva mode outside safety.
        /// </summary>
        private int ultimoAlvo;        // o ultimo pedido, lembrado para nao subir quando estabiliza

        /// <summary>
        /// Touches neither the driver nor the files; a null config becomes the defaults, and a null
        /// arquivoConfig makes Mudou skip saving.
        /// </summary>
        public ControleVentoinha(IDriverVentoinha driver, VentoinhaConfig config, string arquivoConfig, string arquivoMarca)
        {
            this.drv = driver; this.Config = config ?? new VentoinhaConfig();
            this.arquivoConfig = arquivoConfig; this.arquivoMarca = arquivoMarca;
        }

        // Decide o pedido para um modo e uma temperatura.
        public static void Decidir(string modo, int nivel, int temp, bool seguranca,
                                   out bool manual, out int alvo, out bool novaSeguranca)
        {
            // The built config carries the default curve and no previous target, so Curva here
            // uses Equilibrada without the descent delay.
            Decidir(new VentoinhaConfig { Modo = modo, Nivel = nivel }, temp, seguranca, 0,
                    out manual, out alvo, out novaSeguranca);
        }

        // Na Curva o nivel so deixa baixar quando a temperatura cai de verdade (e ai num passo so).
        public static void Decidir(VentoinhaConfig cfg, int temp, bool seguranca, int ultimoAlvo,
                                   out bool manual, out int alvo, out bool novaSeguranca)
        {
            // Automatic mode also clears the safety state.
            if (!cfg.Manual)
            {
                manual = false; alvo = 0; novaSeguranca = false;
                return;
            }
            // A negative (unknown) temperature, or one between 76 and 79, keeps the previous
            // safety state.
            novaSeguranca = seguranca;
            if (temp >= LimiteSeguranca) novaSeguranca = true;
            else if (temp >= 0 && temp <= VoltaSeguranca) novaSeguranca = false;
            manual = true;
            if (novaSeguranca) { alvo = 100; return; }
            if (cfg.Modo == "Fixa") { alvo = Math.Max(ControleVentoinha.Minimo, Math.Min(100, cfg.Nivel)); return; }

            // Modo Curva: o nivel vem da curva, mas sem falsa rampa-descida-rampa.
            if (temp < 0) { alvo = ultimoAlvo > 0 ? ultimoAlvo : 100; return; }
            // Rising follows the curve at once; falling uses the level of three degrees hotter.
            // Equilibrada at last target 75: at 66 the curve gives 71, at 69 it gives 78, so it
            // stays 75; at 64 the curve gives 67, at 67 it gives 73, so it drops to 73.
            int pedido = NivelDaCurva(cfg.Curva, temp);
            // esfriou um pouco: so desce depois de cair FolgaNaDescida graus, e numa conta so
            if (ultimoAlvo > 0 && pedido < ultimoAlvo) alvo = Math.Min(ultimoAlvo, NivelDaCurva(cfg.Curva, temp + FolgaNaDescida));
            else alvo = pedido;
        }

        // Nivel pedido por uma temperatura: reta entre os pontos da curva, limitada nas pontas.
        public static int NivelDaCurva(List<PontoCurva> curva, int temp)
        {
            // The curve is normalized on every call. Equilibrada at 50: f = 5/13, 35 + 0.385*20 =
            // 42.7, rounded to 43; below 45 gives 35, above 76 gives 95.
            var c = VentoinhaConfig.Arrumar(curva);
            if (temp <= c[0].Grau) return c[0].Nivel;
            for (int i = 1; i < c.Count; i++)
            {
                if (temp <= c[i].Grau)
                {
                    double f = (double)(temp - c[i - 1].Grau) / (c[i].Grau - c[i - 1].Grau);
                    return (int)Math.Round(c[i - 1].Nivel + f * (c[i].Nivel - c[i - 1].Nivel));
                }
            }
            return c[c.Count - 1].Nivel;
        }

        /// <summary>
        /// If the marker exists but the setting is now automatic, fans left in manual are handed
        /// back. One cycle runs at once; with an interval of zero or less no timer starts and the
        /// caller must call Ciclo.
        /// </summary>
        public bool Iniciar(int intervaloMs)
        {
            lock (trava)
            {
                aberto = drv.Abrir();
                if (!aberto) { Estado = "sem controle: " + drv.Erro; return false; }
                // crash deixou em manual mas configuracao agora e automatica: devolve
                if (File.Exists(arquivoMarca) && !Config.Manual) DevolverAutomatico();
            }
            Ciclo();
            if (intervaloMs > 0) relogio = new System.Threading.Timer(_ => Ciclo(), null, intervaloMs, intervaloMs);
            return true;
        }

        /// <summary>
        /// Clearing the wait and the last target lets a new setting take effect on the next cycle
        /// without the descent delay.
        /// </summary>
        public void Aplicar(VentoinhaConfig c)
        {
            lock (trava) { Config = c; proximaTentativa = DateTime.MinValue; ultimoAlvo = 0; }
            Ciclo();
        }

        /// <summary>
        /// Used after Config was edited in place: saves it, then applies it.
        /// </summary>
        public void Mudou()
        {
            if (arquivoConfig != null) Config.Salvar(arquivoConfig);
            Aplicar(Config);
        }

        public void Ciclo()
        {
            lock (trava)
            {
                if (!aberto || descartado) return;
                try
                {
                    // Only the first fan in the list is controlled.
                    var lista = drv.Ler(out int codStatus, out int codControle);
                    if (codStatus != 0 || lista.Count == 0) { Estado = "sem leitura da ventoinha (" + codStatus + ")"; return; }
                    var item = lista[0];
                    Ultima = item;
                    int t = drv.Temperatura();
                    if (t >= 0) Temp = t;

                    bool manual; int alvo; bool novaSeg;
                    // The previous target is passed only in Curva mode.
                    Decidir(Config, t, emSeguranca, Config.Modo == "Curva" ? ultimoAlvo : 0, out manual, out alvo, out novaSeg);
                    emSeguranca = novaSeg;
                    // Cleared in safety, Fixa or automatic, so a return to Curva starts from the
                    // plain curve value.
                    ultimoAlvo = (manual && Config.Modo == "Curva" && !novaSeg) ? alvo : 0;

                    bool taMarcado = File.Exists(arquivoMarca);
                    // In manual, a change is asked for when the fan is not manual or is more than
                    // 2 points off (target 60: 62 is fine, 63 is not); 100 must match exactly. In
                    // automatic, the fan is handed back only if the marker says this controller
                    // set it.
                    bool precisa = manual
                        ? (!item.Manual || (alvo == 100 ? item.Nivel != 100 : Math.Abs((int)item.Nivel - alvo) > 2))
                        : (item.Manual && taMarcado);

                    if (precisa)
                    {
                        // While waiting, nothing else in the cycle runs, so Estado keeps the
                        // refusal message.
                        if (DateTime.UtcNow < proximaTentativa) return;
                        Chamadas++;
                        string msg;
                        if (!drv.Mudar(item.Id, manual, alvo, out msg))
                        {
                            // A message containing =-137 is reported as needing administrator
                            // rights; any refusal waits 30 seconds.
                            Estado = msg.Contains("=-137") ? "precisa de administrador" : "o driver recusou (" + msg + ")";
                            proximaTentativa = DateTime.UtcNow.AddSeconds(30);
                            return;
                        }
                        // The marker changes only after the driver accepts the switch.
                        if (manual) Marcar(); else Desmarcar();
                        // confirma a leitura apos a mudanca
                        var depois = drv.Ler(out codStatus, out codControle);
                        if (codStatus == 0 && depois.Count > 0) Ultima = depois[0];
                    }
                    else if (!manual && !item.Manual)
                    {
                        // ja esta automatico: a marca sobrando nao vale mais
                        if (taMarcado) Desmarcar();
                    }

                    // Estado and AlvoAtual are updated only when the cycle gets this far; an
                    // exception just sets Estado and releases the lock.
                    Estado = !manual ? "automatico"
                           : emSeguranca ? "seguranca"
                           : Config.Modo == "Curva" ? "curva"
                           : "fixa";
                    AlvoAtual = manual ? alvo : 0;
                }
                catch (Exception e) { Estado = "erro: " + e.Message; }
            }
        }

        // volta para automatico todas as ventoinhas em manual. So troca quem esta em manual de verdade.
        private void DevolverAutomatico()
        {
            // Callers hold the lock; the read status is not checked.
            int codStatus, codControle;
            bool todos = true;
            foreach (var item in drv.Ler(out codStatus, out codControle).Where(x => x.Manual))
            {
                string msg;
                if (!drv.Mudar(item.Id, false, 0, out msg)) todos = false;
            }
            // The marker is kept if any switch failed, so the next start tries again; with no
            // manual fans it is deleted.
            if (todos) Desmarcar();
        }

        /// <summary>
        /// The timestamp written is not read by this code; only the file's presence matters.
        /// </summary>
        private void Marcar() { try { Directory.CreateDirectory(Path.GetDirectoryName(arquivoMarca)); File.WriteAllText(arquivoMarca, DateTime.Now.ToString("s")); } catch { } }
        private void Desmarcar() { try { File.Delete(arquivoMarca); } catch { } }

        public void Dispose()
        {
            // Stopping the timer first prevents new ticks; a cycle that arrives later finds
            // descartado set and returns.
            if (relogio != null) { relogio.Dispose(); relogio = null; }
            lock (trava)
            {
                // A second Dispose does nothing.
                if (descartado) return; descartado = true;
                // so troca o jeito se estava nosso; nao mexe no que o usuario tinha ajustado
                if (aberto && File.Exists(arquivoMarca)) { try { DevolverAutomatico(); } catch { } }
            }
        }
    }
}
