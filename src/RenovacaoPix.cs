using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace CydaZo
{
    // A janela de renovar pelo Pix. Fala com /renovar/ do servidor de licenciamento, no mesmo
    // padrão do Licenciamento: um POST JSON por vez. Quem comprou pelo revendedor recebe um
    // "não": a renovação é com ele.
    public static class RenovacaoPix
    {
        // Um plano que o servidor oferece agora.
        public class Plano { public string Codigo; public string Nome; public int Dias; public int ValorCentavos; }

        // O que voltou do pedido de um Pix. Resultado é o que o servidor responde (ok,
        // com_revendedor, outro_pc, bloqueada, ...), sem_internet quando não respondeu, ou
        // erro quando veio vazio.
        public class Pedido
        {
            public string Resultado = "";
            public string Id = "";
            public string CopiaCola = "";
            public string QrBase64 = "";
            public string Plano = "";
            public int ValorCentavos;
        }

        // Os planos que o Pix pode cobrar agora, lidos na hora que a tela abre: o que o
        // servidor pede pode mudar. null quando o servidor não responde ou não responde ok.
        public static List<Plano> Planos(out bool pixLigado)
        {
            pixLigado = false;
            string j;
            try { j = Licenciamento.Postar(Url, "{\"acao\":\"planos\"}"); }
            catch { return null; }
            if (Texto(j, "resultado") != "ok") return null;
            // The Pix flag is read with a regex on the raw answer and counts as on only for a
            // literal true.
            pixLigado = Regex.IsMatch(j, "\"pix\"\\s*:\\s*true");
            var lista = new List<Plano>();
            // Each flat object containing "codigo" is taken as a plan; nested braces inside a plan
            // would stop it from matching.
            foreach (Match m in Regex.Matches(j, "\\{[^{}]*\"codigo\"[^{}]*\\}"))
            {
                var p = new Plano
                {
                    Codigo = Texto(m.Value, "codigo"),
                    Nome = Texto(m.Value, "nome"),
                    Dias = Numero(m.Value, "dias"),
                    ValorCentavos = Numero(m.Value, "valor_centavos")
                };
                // Plans with no code or a zero value, including a value that failed to parse, are
                // dropped.
                if (p.Codigo.Length > 0 && p.ValorCentavos > 0) lista.Add(p);
            }
            return lista;
        }

        public static Pedido Criar(string chave, string plano)
        {
            string corpo = "{\"acao\":\"criar\",\"chave\":\"" + Licenciamento.Escapar(chave)
                + "\",\"impressao\":\"" + Licenciamento.Escapar(ImpressaoPC.Gerar())
                + "\",\"plano\":\"" + Licenciamento.Escapar(plano) + "\"}";
            string j;
            try { j = Licenciamento.Postar(Url, corpo); }
            catch { return new Pedido { Resultado = "sem_internet" }; }
            string res = Texto(j, "resultado");
            return new Pedido
            {
                Resultado = res.Length > 0 ? res : "erro",
                Id = Texto(j, "id"),
                CopiaCola = Texto(j, "copia_cola"),
                QrBase64 = Texto(j, "qr_base64"),
                Plano = Texto(j, "plano"),
                ValorCentavos = Numero(j, "valor_centavos")
            };
        }

        // "pago", "aguardando" ou "" quando não foi possível ler.
        public static string Estado(string id, string chave)
        {
            string corpo = "{\"acao\":\"estado\",\"id\":\"" + Licenciamento.Escapar(id)
                + "\",\"chave\":\"" + Licenciamento.Escapar(chave)
                + "\",\"impressao\":\"" + Licenciamento.Escapar(ImpressaoPC.Gerar()) + "\"}";
            // Any failure returns "", the same as a reply with no status.
            try { return Texto(Licenciamento.Postar(Url, corpo), "status"); }
            catch { return ""; }
        }

        public static string Reais(int centavos)
        {
            // Dividing by 100m keeps the value exact, and pt-BR formatting gives 1990 → "R$
            // 19,90".
            return "R$ " + (centavos / 100m).ToString("0.00", new CultureInfo("pt-BR"));
        }

        // O texto que a tela mostra para cada "não" do servidor. O código chega pronto; aqui só
        // se traduz para uma frase de quem está na janela.
        public static string Recado(string resultado)
        {
            switch (resultado)
            {
                case "com_revendedor":
                    return "Sua chave foi vendida por um revendedor: a renovação é com ele, pelo WhatsApp.";
                case "outro_pc":
                    return "Esta chave está presa em outro computador.";
                case "bloqueada":
                    return "Esta chave está bloqueada. Chame o suporte no WhatsApp.";
                case "chave_invalida":
                    return "Não achei esta chave. Confira na tela da chave.";
                case "muitos_pedidos":
                    return "Já tem Pix em aberto para esta chave. Pague o que já foi gerado, ou espere 30 minutos.";
                case "pix_desligado":
                    return "O Pix está fora do ar agora. Tente de novo mais tarde, ou renove pelo WhatsApp.";
                case "sem_internet":
                    return "Sem internet para falar com o servidor. Confira a conexão.";
                default:
                    return "Não consegui gerar o Pix agora. Tente de novo em instantes.";
            }
        }

        public static string Url { get { return Licenciamento.Url().TrimEnd('/') + "/renovar"; } }

        // O mesmo extrator de string e número do Licenciamento, repetido pequeno aqui para não
        // expor método privado de lá. As respostas do /renovar usam o mesmo formato "chave":"valor".
        private static string Texto(string json, string nome)
        {
            // The group accepts escaped characters, so \" inside a value does not end it, and
            // Regex.Unescape then turns the escapes back into characters.
            var m = Regex.Match(json ?? "", "\"" + nome + "\"\\s*:\\s*\"((\\\\.|[^\"\\\\])*)\"");
            return m.Success ? Regex.Unescape(m.Groups[1].Value) : "";
        }
        private static int Numero(string json, string nome)
        {
            // At most 9 digits always fit in an int, so int.Parse cannot overflow; a missing field
            // or a negative value gives 0.
            var m = Regex.Match(json ?? "", "\"" + nome + "\"\\s*:\\s*(\\d{1,9})");
            return m.Success ? int.Parse(m.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture) : 0;
        }
    }
}
