using System.Management;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Web.Script.Serialization;
using System.IO.Compression;
using System.Windows.Forms;
using WinForms = System.Windows.Forms;
using Microsoft.VisualBasic.FileIO;
using System.Media;

namespace CydaZo
{
    /// <summary>
    /// Logica os recursos que dependem da assinatura estar ativa. Com a
    /// assinatura vencida, ventoinhas e luzes usam o padrao; a configuracao
    /// salva nao e alterada.
    /// </summary>
    public static class RecursosPagos
    {
        public static VentoinhaConfig Ventoinha(bool pago, string arquivo)
        {
            // The saved file is only read when paid; a lapsed user gets a fresh default and the
            // file stays untouched.
            return pago ? VentoinhaConfig.Carregar(arquivo)
                        : new VentoinhaConfig { Modo = "Auto" };
        }

        public static LuzesConfig Luzes(bool pago, string arquivo)
        {
            return pago ? LuzesConfig.Carregar(arquivo)
                        : new LuzesConfig { Modo = "Original" };
        }

        /// <summary>
        /// Aplica o estado que vale para a assinatura atual: o salvo se pago,
        /// o padrao se vencido. Falha de hardware nunca derruba nada.
        /// </summary>
        public static void Aplicar(bool pago, ControleVentoinha ventoinha,
            string arquivoVentoinha, ControleLuzes luzes, string arquivoLuzes)
        {
            // A null controller skips that feature.
            if (ventoinha != null)
            {
                // Each feature sits in its own try, so a fan failure does not stop the lighting
                // from being applied.
                try { ventoinha.Aplicar(Ventoinha(pago, arquivoVentoinha)); } catch { }
            }
            if (luzes != null)
            {
                try { luzes.Aplicar(Luzes(pago, arquivoLuzes)); } catch { }
            }
        }

        /// <summary>
        /// Diz se o usuario ja tinha mexido em algum dos dois recursos.
        /// </summary>
        public static bool UsavaAlgo(string arquivoVentoinha, string arquivoLuzes)
        {
            // Short-circuits: when the fan config is already manual, the lighting file is never
            // loaded. Both files are read regardless of subscription, so lapsed users who had
            // customised still report true.
            return VentoinhaConfig.Carregar(arquivoVentoinha).Manual
                || LuzesConfig.Carregar(arquivoLuzes).Modo != "Original";
        }
    }
}
