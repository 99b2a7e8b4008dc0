/*
 * Renders a fixed set of test strings as QR PNG images in the given folder and writes an index
 * file, casos.txt, beside them. Rodar builds the cases, adding one per version 1 to 10 sized to
 * that version's largest capacity by probing QrCodigo.Gerar. It then generates each case nine
 * times and draws each result with Imagem at scale 6. Each index line pairs a file name, which
 * carries the version and mask, with the input, or records an error. A final check confirms that
 * an over-long input is refused. The return value works as an exit code.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;

namespace CydaZo
{
    public static class TesteQr
    {
        public static Bitmap Imagem(QrCodigo q, int escala)
        {
            int margem = 4;
            // A 4-module margin sits on every side, so a 21-module code at scale 6 gives (21 + 8)
            // * 6 = 174 pixels square.
            int lado = (q.Tamanho + margem * 2) * escala;
            Bitmap img = new Bitmap(lado, lado);
            using (Graphics g = Graphics.FromImage(img))
            {
                g.Clear(Color.White);
                for (int y = 0; y < q.Tamanho; y++)
                    for (int x = 0; x < q.Tamanho; x++)
                        if (q.Escuro(x, y))
                            g.FillRectangle(Brushes.Black, (x + margem) * escala, (y + margem) * escala, escala, escala);
            }
            return img;
        }

        public static int Rodar(string pasta)
        {
            Directory.CreateDirectory(pasta);
            StringBuilder saida = new StringBuilder();
            List<string> casos = new List<string>();

            // Caso do mundo real: endereço com hash, código e nome com acento.
            casos.Add("https://qrteste.example/app/#p=0123456789abcdef0123456789abcdef&c=AB12CD34&n=NEXUS");
            casos.Add("https://qrteste.example/app/#p=0123456789abcdef0123456789abcdef&c=AB12CD34&n=" + Uri.EscapeDataString("PC-DO-JOÃO GAMER"));
            casos.Add("Olá, ação, coração: acentos em UTF-8");
            casos.Add("1");

            // Endereços de ligação montados pela Bandeja, ambos em UTF-8.
            casos.Add(Bandeja.EnderecoDoApp("https://qrteste.example/app/conectar.html",
                "0123456789abcdef0123456789abcdef", "ZX98WV76", "DESKTOP-ABC1234"));
            casos.Add(Bandeja.EnderecoDoApp("http://192.168.1.2:5500/app/conectar.html?ponte=" + Uri.EscapeDataString("http://192.168.1.2:8799"),
                "0123456789abcdef0123456789abcdef", "ZX98WV76", "PC-DO-JOÃO"));

            // Forçar a maior capacidade de cada versão.
            for (int v = 1; v <= 10; v++)
            {
                int n = 1;
                // Grows n until a string of n + 1 characters lands in a version above v or is
                // refused, which leaves n as the longest all-'x' text that still fitted in version
                // v.
                while (true)
                {
                    int atual;
                    try { atual = QrCodigo.Gerar(new string('x', n + 1), -1).Versao; }
                    catch (ArgumentException) { break; }
                    if (atual > v) break;
                    n++;
                }
                // The "V", the digits of v and ":" are taken out of n, so for v = 10 the padding
                // is n - 4. Math.Max stops the count going negative.
                casos.Add("V" + v + ":" + new string('x', Math.Max(0, n - 2 - v.ToString().Length)));
            }

            int ok = 0, falhas = 0;
            int indice = 0;
            foreach (string caso in casos)
            {
                // Generates each case nine times, with -1 and then 0 through 7, and each success
                // produces its own image.
                for (int forcada = -1; forcada < 8; forcada++)
                {
                    QrCodigo q;
                    try { q = QrCodigo.Gerar(caso, forcada); }
                    catch (Exception e)
                    {
                        saida.AppendLine("ERRO\t" + e.Message);
                        falhas++;
                        continue;
                    }
                    // indice advances only on success, so file numbers stay consecutive even when
                    // some generations fail.
                    string arquivo = "qr-" + (indice++).ToString("000") + "-v" + q.Versao +
                                     "-m" + q.Mascara + ".png";
                    using (Bitmap img = Imagem(q, 6))
                        img.Save(Path.Combine(pasta, arquivo), ImageFormat.Png);
                    // Base64 of the UTF-8 bytes keeps accents and any tab or newline in the case
                    // from breaking the tab-separated line.
                    saida.AppendLine(arquivo + "\t" + Convert.ToBase64String(Encoding.UTF8.GetBytes(caso)));
                }
            }

            // O que não cabe tem que ser recusado, não truncado.
            bool recusou = false;
            // Only ArgumentException counts as a refusal; any other exception escapes Rodar.
            try { QrCodigo.Gerar(new string('x', 400), -1); }
            catch (ArgumentException) { recusou = true; }
            saida.AppendLine("GRANDE\t" + (recusou ? "recusado" : "ACEITO"));

            File.WriteAllText(Path.Combine(pasta, "casos.txt"), saida.ToString());
            // Returns 0 only when no generation failed and the oversized text was refused,
            // otherwise 1.
            return (falhas == 0 && recusou) ? 0 : 1;
        }
    }
}
