/*
 * Renders a fixed 1080x1920 picture that compares two FPS measurements, ready to save as PNG.
 * Desenhar draws onto a DrawingVisual at fixed y positions, with every text left-aligned at
 * Esquerda and clipped to one line by Formatado. It then rasterizes the drawing into a frozen
 * bitmap. Salvar encodes that bitmap as PNG, and Pasta picks where the files go.
 */
using System;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace CydaZo
{
    // A imagem do antes e depois para postar: 1080x1920 (9:16 do Instagram e do status do
    // WhatsApp), o FPS de antes em cima, o selo do ganho no meio e o FPS de depois embaixo.
    public static class ImagemAntesDepois
    {
        public const int Largura = 1080, Altura = 1920;
        // Margem dos dois lados: nada passa da coluna de 140 a 940.
        const double Esquerda = 140, LarguraTexto = 800;

        static readonly Color Fundo = Color.FromRgb(11, 16, 32);
        static readonly Color Cinza = Color.FromRgb(148, 163, 184);
        static readonly Color Branco = Color.FromRgb(248, 250, 252);

        // No teste a imagem vai para a pasta de dados de teste; de verdade, para Imagens\Mago Booster.
        public static string Pasta
        {
            get
            {
                // Any non-empty MAGO_PASTA_DADOS sends the images under the data folder instead of
                // the user's Pictures folder.
                if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("MAGO_PASTA_DADOS")))
                    return Path.Combine(Sistema.PastaDados, "Imagens");
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "Mago Booster");
            }
        }

        public static BitmapSource Desenhar(MedidaFps antes, MedidaFps depois, CalculoFps.Comparacao cmp, string maquina, string placa)
        {
            var dv = new DrawingVisual();
            using (DrawingContext dc = dv.RenderOpen())
            {
                dc.DrawRectangle(new SolidColorBrush(Fundo), null, new Rect(0, 0, Largura, Altura));
                Texto(dc, "MAGO BOOSTER", 40, FontWeights.Bold, TesteFpsFluxo.Ciano, 180);
                Texto(dc, "TESTE DE FPS ANTES E DEPOIS", 34, FontWeights.Normal, Cinza, 240);
                Texto(dc, depois.Jogo, 46, FontWeights.Bold, Branco, 330);

                Texto(dc, "ANTES", 38, FontWeights.Bold, Cinza, 520);
                Texto(dc, Numero(antes.Fps) + " FPS", 150, FontWeights.Black, Branco, 580);
                Texto(dc, "1% low " + Numero(antes.Low1), 36, FontWeights.Normal, Cinza, 770);

                // O selo do ganho, colorido, bem no meio.
                Color cor = cmp.Melhorou ? TesteFpsFluxo.Verde : TesteFpsFluxo.Amarelo;
                // The badge spans y 838 to 938. A corner radius of 50, half its height, makes the
                // ends fully round.
                dc.DrawRoundedRectangle(new SolidColorBrush(cor), null, new Rect(Esquerda, 838, LarguraTexto, 100), 50, 50);
                // With PeloLow the badge reports the 1% low gain instead of the average FPS gain.
                string selo = cmp.PeloLow ? CalculoFps.Porcento(cmp.GanhoLow) + " NO 1% LOW" : CalculoFps.Porcento(cmp.GanhoFps) + " DE FPS";
                var f = Formatado(selo, 56, FontWeights.Black, Branco);
                // Centered horizontally within the text column and vertically on 888, the badge's
                // middle.
                dc.DrawText(f, new Point(Esquerda + (LarguraTexto - f.Width) / 2, 888 - f.Height / 2));

                Texto(dc, "DEPOIS", 38, FontWeights.Bold, Cinza, 1110);
                Texto(dc, Numero(depois.Fps) + " FPS", 150, FontWeights.Black, Branco, 1170);
                Texto(dc, "1% low " + Numero(depois.Low1), 36, FontWeights.Normal, Cinza, 1360);

                Texto(dc, maquina, 30, FontWeights.Normal, Cinza, 1600);
                Texto(dc, placa, 30, FontWeights.Normal, Cinza, 1650);
                Texto(dc, "Medido em " + Math.Round(depois.Segundos) + " s de jogo, no mesmo lugar", 28, FontWeights.Normal, Cinza, 1720);
            }
            // At 96 dpi one drawing unit is one pixel. Freeze makes the bitmap immutable and
            // usable from other threads.
            var bmp = new RenderTargetBitmap(Largura, Altura, 96, 96, PixelFormats.Pbgra32);
            bmp.Render(dv);
            bmp.Freeze();
            return bmp;
        }

        public static void Salvar(BitmapSource imagem, string arquivo)
        {
            var enc = new PngBitmapEncoder();
            enc.Frames.Add(BitmapFrame.Create(imagem));
            // File.Create replaces any existing file with the same name.
            using (FileStream fs = File.Create(arquivo))
                enc.Save(fs);
        }

        static string Numero(double v)
        {
            // Rounded to a whole number, so 59.6 FPS is shown as 60.
            return Math.Round(v).ToString("0", CultureInfo.InvariantCulture);
        }

        // Uma linha so, cortada com reticencias: um nome enorme nunca vaza pela margem.
        static void Texto(DrawingContext dc, string t, double tamanho, FontWeight peso, Color cor, double y)
        {
            dc.DrawText(Formatado(t ?? "", tamanho, peso, cor), new Point(Esquerda, y));
        }

        static FormattedText Formatado(string t, double tamanho, FontWeight peso, Color cor)
        {
            var f = new FormattedText(t, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                new Typeface(new FontFamily("Segoe UI"), FontStyles.Normal, peso, FontStretches.Normal), tamanho, new SolidColorBrush(cor), 1.0);
            // Together with MaxLineCount and Trimming, this keeps each text on one line no wider
            // than the 800 column, ending in an ellipsis.
            f.MaxTextWidth = LarguraTexto;
            f.MaxLineCount = 1;
            f.Trimming = TextTrimming.CharacterEllipsis;
            return f;
        }
    }
}
