/*
 * Talks to the licensing server's theme route to create a payment order for a theme, to poll that
 * order's status and to keep the locally chosen theme name in a text file. Pedir serializes an
 * anonymous object to JSON and posts it through Licenciamento.Postar, and T reads single fields
 * from the reply. Criar and Estado both send the key together with the machine fingerprint from
 * ImpressaoPC.Gerar. Recado turns the server's result codes into messages for the user.
 * TemaGuardado and SalvarTema both check names against NomeValido, and "mago" is the fallback on
 * read.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace CydaZo
{
    // Temas do painel do Windows: comprar pelo Pix e guardar o tema escolhido.
    // Quem autoriza é o servidor, pela chave e o pedido dela (rota /temas).
    public static class PacoteTemas
    {
        /// <summary>
        /// Raises the reply size limit to 4 MB, because the reply from Criar carries the QR image
        /// as base64 text.
        /// </summary>
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 4 * 1024 * 1024 };
        /// <summary>
        /// Allows lowercase letters, digits and hyphens, 2 to 24 characters: "mago" passes, while
        /// "Mago" or "a" fail.
        /// </summary>
        public static readonly Regex NomeValido = new Regex(@"^[a-z0-9-]{2,24}$");

        public class Pedido
        {
            public int ValorCentavos;
            public string Resultado = "";
            public string Id = "";
            public string CopiaCola = "";
            public string QrBase64 = "";
            public string Tema = "";
        }

        /// <summary>
        /// Trailing slashes are trimmed so the route is joined with a single slash.
        /// </summary>
        public static string Url { get { return Licenciamento.Url().TrimEnd('/') + "/temas"; } }

        /// <summary>
        /// A failed post, a parse error and an empty reply all become null, so callers only test
        /// for null.
        /// </summary>
        private static Dictionary<string, object> Pedir(object corpo)
        {
            try
            {
                string r = Licenciamento.Postar(Url, Json.Serialize(corpo));
                return string.IsNullOrEmpty(r) ? null : Json.Deserialize<Dictionary<string, object>>(r);
            }
            catch { return null; }
        }

        private static string T(Dictionary<string, object> d, string k)
        {
            // A null dictionary, a missing key or a null value all give ""; numbers go through the
            // invariant culture, so 1500 stays "1500".
            object o; if (d == null || !d.TryGetValue(k, out o) || o == null) return "";
            return Convert.ToString(o, CultureInfo.InvariantCulture);
        }

        public static Pedido Criar(string chave, string tema)
        {
            var d = Pedir(new { acao = "criar", chave = chave, pc = ImpressaoPC.Gerar(), tema = tema });
            // Null means no usable reply, which callers must tell apart from a Pedido whose
            // Resultado holds an error code.
            if (d == null) return null;
            // A missing or non-numeric value leaves v at 0, because TryParse sets its out value to
            // 0 on failure.
            int v; int.TryParse(T(d, "valor_centavos"), out v);
            return new Pedido { Resultado = T(d, "resultado"), Id = T(d, "id"), CopiaCola = T(d, "copia_cola"),
                QrBase64 = T(d, "qr_base64"), Tema = T(d, "tema"), ValorCentavos = v };
        }

        // Devolve o status do pedido.
        public static string Estado(string id, string chave)
        {
            var d = Pedir(new { acao = "estado", id = id, chave = chave, pc = ImpressaoPC.Gerar() });
            // Returns "" when the server cannot be reached, so an empty status is not a final
            // state.
            return d == null ? "" : T(d, "status");
        }

        public static string Recado(string resultado)
        {
            switch (resultado)
            {
                case "ja_tem": return "Você já tem este tema.";
                case "tema_invalido": return "Este tema não está à venda.";
                case "invalido": return "Atualize o Mago Booster no PC para comprar temas.";
                case "outro_pc": return "Esta chave está presa em outro PC.";
                case "bloqueada": return "Esta chave está bloqueada. Fale com quem vendeu.";
                case "chave_invalida": return "Ative uma chave no Mago Booster antes de comprar.";
                case "muitos_pedidos": return "Já tem Pix em aberto. Pague o que apareceu ou espere 30 minutos.";
                case "pix_desligado": return "O Pix está desligado agora. Tente de novo mais tarde.";
                // Covers unknown codes and the "" that T returns when the field is missing.
                default: return "Não deu para criar o Pix agora. Confira a internet do PC e tente de novo.";
            }
        }

        // Tema escolhido no PC: guarda só o nome.
        public static string ArquivoTema { get { return Path.Combine(Sistema.PastaDados, "painel-tema.txt"); } }

        public static string TemaGuardado()
        {
            try
            {
                string n = File.ReadAllText(ArquivoTema).Trim();
                // An edited or empty file falls back to "mago", and a missing file falls back to
                // it through the catch.
                return NomeValido.IsMatch(n) ? n : "mago";
            }
            catch { return "mago"; }
        }

        public static bool SalvarTema(string id)
        {
            // Null is read as "", which fails the check, so only names that TemaGuardado will
            // accept are ever written.
            if (!NomeValido.IsMatch(id ?? "")) return false;
            try { Directory.CreateDirectory(Sistema.PastaDados); File.WriteAllText(ArquivoTema, id); return true; }
            catch { return false; }
        }
    }
}
