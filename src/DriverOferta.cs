/*
 * Holds plain records for the driver screens. DriverOferta describes one update the system offers,
 * comparing the current and new date and version. It keeps the underlying update object out of
 * public view so only code inside the assembly can request the download. ClasseLegivel maps the
 * device class to a Portuguese category label. AparelhoInstalado records a device the app
 * installed, with its hardware IDs.
 */
using System;
using System.Collections.Generic;

namespace CydaZo
{
    // Um driver que o Windows oferece para instalar.
    public class DriverOferta
    {
        public string Titulo = "";
        public string Aparelho = "";
        public string Classe = "";
        public string Fabricante = "";
        public string HardwareId = "";
        /// <summary>
        /// Both dates remain DateTime.MinValue unless filled in.
        /// </summary>
        public DateTime DataNova;
        public DateTime DataAtual;
        public string VersaoAtual = "";
        public double TamanhoMb;
        internal object Update; // a oferta de verdade, so para poder pedir o download

        /// <summary>
        /// The class is matched in lowercase, so "Display" and "display" both give "Vídeo". Several
        /// classes share a label; for example "hdc" and "scsiadapter" both give "Disco". Unknown
        /// classes come back unchanged, and null or empty gives "Driver".
        /// </summary>
        public string ClasseLegivel
        {
            get
            {
                switch ((Classe ?? "").ToLowerInvariant())
                {
                    case "display": return "Vídeo";
                    case "sound": case "media": return "Som";
                    case "net": case "networking": return "Rede";
                    case "bluetooth": return "Bluetooth";
                    case "system": case "otherhardware": return "Placa-mãe";
                    case "hdc": case "scsiadapter": return "Disco";
                    case "usb": return "USB";
                    case "printer": return "Impressora";
                    case "camera": case "image": return "Câmera";
                    case "hidclass": case "mouse": case "keyboard": return "Mouse e teclado";
                    default: return string.IsNullOrEmpty(Classe) ? "Driver" : Classe;
                }
            }
        }
    }

    // Um aparelho que o Mago instalou, com os IDs de hardware dele.
    public class AparelhoInstalado
    {
        public string Nome = "";
        public string Versao = "";
        public string InstaladoPor = "";
        public DateTime Data;
        public List<string> Ids = new List<string>();
    }
}
