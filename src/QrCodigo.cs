using System;
using System.Collections.Generic;
using ZXing;
using ZXing.Common;
using ZXing.QrCode.Internal;

namespace CydaZo
{
    // QR do pareamento do celular. Quem monta o código é o ZXing.Net (texto em UTF-8, correção de erro M,
    // a máscara escolhida por ele ou a pedida); aqui só fica a grade pronta para desenhar.
    public class QrCodigo
    {
        // Acima da versão 10 o código fica miúdo demais para a câmera: o texto é recusado, nunca cortado.
        public const int VersaoMaxima = 10;

        private ByteMatrix matriz;
        public int Versao { get; private set; }
        public int Mascara { get; private set; }
        public int Tamanho { get { return matriz.Width; } }

        public bool Escuro(int x, int y) { return matriz[x, y] == 1; }

        // mascara: -1 deixa o ZXing escolher a melhor; 0 a 7 força aquela.
        public static QrCodigo Gerar(string texto, int mascara = -1)
        {
            Dictionary<EncodeHintType, object> dicas = new Dictionary<EncodeHintType, object> { { EncodeHintType.CHARACTER_SET, "UTF-8" } };
            if (mascara >= 0) dicas[EncodeHintType.QR_MASK_PATTERN] = mascara;
            QRCode q;
            try { q = Encoder.encode(texto, ErrorCorrectionLevel.M, dicas); }
            catch (WriterException e) { throw new ArgumentException("Não cabe num QR: " + e.Message, e); }
            if (q.Version.VersionNumber > VersaoMaxima)
                throw new ArgumentException("Texto grande demais para o QR (versão " + q.Version.VersionNumber + ", máximo " + VersaoMaxima + ").");
            return new QrCodigo { matriz = q.Matrix, Versao = q.Version.VersionNumber, Mascara = q.MaskPattern };
        }
    }
}
