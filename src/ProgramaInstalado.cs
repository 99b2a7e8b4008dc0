/*
 * A plain data holder with public fields and no behaviour; unset fields keep their defaults of
 * null, zero or false.
 */
using System;
using System.Security.Principal;
using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace CydaZo {
    public class ProgramaInstalado {
        public string Nome, Versao, Editor, Chave, ComandoDesinstalar, Local, Icone, Motivo;
        /// <summary>
        /// Nullable, so an unknown date stays null instead of DateTime.MinValue.
        /// </summary>
        public DateTime? InstaladoEm;
        public long TamanhoKB;
        public bool Msi, Protegido, DoUsuario;
    }
}
