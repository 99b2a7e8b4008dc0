using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace CydaZo
{
    public class PacoteAtualizacao
    {
        public string Nome;
        public string Id;
        public string Versao;
        public string Disponivel;
        public string Origem;
        public bool Protegido;
        /// <summary>
        /// MotivoProtecao sets this, and Protegido is derived from it, so the two always agree.
        /// </summary>
        public string Motivo;          // por que o pacote é protegido; nulo quando não é
        /// <summary>
        /// The upgrade then needs --include-unknown, or winget won't find the package.
        /// </summary>
        public bool VersaoDesconhecida;
    }

    // Atualização pelo winget de tudo que o Windows já sabe atualizar.
    public static class Atualizador
    {
        const string Winget = "winget.exe";

        // winget upgrade mostra o que dá para atualizar, junto do número da versão instalada
        // e do número da versão disponível. Programas que o Windows instalou sem avisar a
        // própria versão aparecem como "Unknown"; sem --include-unknown o winget não os lista.
        public static List<PacoteAtualizacao> Listar(out string bruto)
        {
            string saida;
            // o winget fala em UTF-8
            Sistema.Rodar(Winget, "upgrade --include-unknown --accept-source-agreements --disable-interactivity", out saida, null, Encoding.UTF8);
            bruto = saida;
            return Interpretar(saida);
        }

        // A tabela do winget tem largura fixa: o cabeçalho diz onde começa cada coluna,
        // e cada campo é cortado por esse começo.
        public static List<PacoteAtualizacao> Interpretar(string saida)
        {
            List<PacoteAtualizacao> lista = new List<PacoteAtualizacao>();
            // Null or empty output gives an empty list, never an exception.
            if (string.IsNullOrEmpty(saida)) return lista;
            string[] brutas = saida.Replace("\r\n", "\n").Split('\n');
            // o winget redesenha a barra de progresso com barra de retorno "\r" no meio da linha
            // (assim: "   -\r   \\\r   Nome ...") e o texto interno, inclusive o cabeçalho da tabela,
            // fica atrás desses retornos; corta cada linha no último "\r" antes de conferir
            List<string> linhas = brutas.Select(delegate(string bruta)
            {
                int r = bruta.LastIndexOf('\r');
                return r >= 0 ? bruta.Substring(r + 1) : bruta;
            }).ToList();
            // The table starts after the first line made only of dashes, longer than 10. The
            // header must sit right above it, hence traco < 1 means no table.
            int traco = linhas.FindIndex(l => l.Trim().Length > 10 && l.Trim().All(ch => ch == '-'));
            if (traco < 1) return lista;

            // onde começa cada coluna: o início de cada palavra do cabeçalho, logo acima da linha de traços
            List<int> inicios = Regex.Matches(linhas[traco - 1], @"\S+").Cast<Match>().Select(m => m.Index).ToList();
            // Needs at least name, ID, version and available. The source column is optional.
            if (inicios.Count < 4) return lista;

            for (int k = traco + 1; k < linhas.Count; k++)
            {
                string linha = linhas[k];
                // a tabela acaba na primeira linha vazia ou curta demais para ter todas as colunas
                if (linha.Trim().Length == 0 || linha.Length <= inicios[inicios.Count - 1]) break;

                Func<int, string> campo = delegate(int c)
                {
                    int de = inicios[c];
                    // The last column runs to the end of the line.
                    int ate = c + 1 < inicios.Count ? inicios[c + 1] : linha.Length;
                    if (de >= linha.Length) return "";
                    // Fields are cut by character index, so names wider than their header gap
                    // would spill into the next column.
                    return linha.Substring(de, Math.Min(ate, linha.Length) - de).Trim();
                };
                PacoteAtualizacao pacote = new PacoteAtualizacao
                {
                    Nome = campo(0),
                    Id = campo(1),
                    Versao = campo(2),
                    Disponivel = campo(3),
                    Origem = inicios.Count > 4 ? campo(4) : "",
                };
                // Lines without an ID or an available version are skipped, not treated as the end
                // of the table.
                if (pacote.Id.Length == 0 || pacote.Disponivel.Length == 0) continue;
                pacote.VersaoDesconhecida = pacote.Versao.Equals("Unknown", StringComparison.OrdinalIgnoreCase)
                    || pacote.Versao.Equals("Desconhecido", StringComparison.OrdinalIgnoreCase)
                    || pacote.Versao.StartsWith("<");
                pacote.Motivo = MotivoProtecao(pacote.Id);
                pacote.Protegido = pacote.Motivo != null;
                lista.Add(pacote);
            }
            return lista;
        }

        // Programas que não se trocam sem cuidado; devolve o motivo, ou nulo quando não há.
        static string MotivoProtecao(string id)
        {
            // Matching ignores case. A single hit is enough to protect the package.
            string minusculo = id.ToLowerInvariant();
            if (minusculo.Contains("lanterix")) return "impressora LanteRix";
            if (minusculo.StartsWith("anthropic.")) return "Claude";
            if (minusculo == "git.git" || minusculo.StartsWith("openjs.nodejs")) return "usado pelo Claude";
            if (minusculo == "microsoft.windowsterminal" || minusculo.StartsWith("microsoft.powershell")) return "terminal";
            if (minusculo.StartsWith("nvidia.")) return "driver de vídeo";
            return null;
        }

        public static bool Atualizar(PacoteAtualizacao p, Contexto c)
        {
            // --exact with --id keeps winget from matching a different package with a similar ID.
            string args = "upgrade --id \"" + p.Id + "\" --exact" +
                (p.VersaoDesconhecida ? " --include-unknown" : "") +
                " --silent --accept-source-agreements --accept-package-agreements --disable-interactivity";
            c.Log("  winget " + args);
            // In simulation only the command is logged. The caller receives success.
            if (c.Simulacao) return true;

            // a caixa comprida repetia a porcentagem a cada pulsada da barra; guarda a última linha para não repetir
            string ultima = "";
            string saida;
            // o winget fala em UTF-8
            int cod = Sistema.Rodar(Winget, args, out saida, delegate(string l)
            {
                int r = l.LastIndexOf('\r');     // a barra de progresso reescreve a mesma linha com retorno de carro
                string texto = (r >= 0 ? l.Substring(r + 1) : l).Trim();
                // pedaço da barra de progresso, ou o risquinho giratório sozinho que o winget solta
                if (texto.Length == 0 || texto == ultima || texto.IndexOfAny(new char[] { '█', '▒' }) >= 0 || Regex.IsMatch(texto, @"^[-\\|/]$")) return;
                ultima = texto;
                c.Log("    " + texto);
            }, Encoding.UTF8);
            // The extra hint applies only to "no applicable upgrade" on a package whose installed
            // version winget can't read.
            string motivo = cod == unchecked((int)0x8A15002B) && p.VersaoDesconhecida
                ? " O winget não consegue ler a versão instalada deste programa; normalmente ele se atualiza pelo próprio aplicativo (abra o programa e procure atualizar por lá)." : "";
            c.Log(cod == 0 ? "  atualizado"
                : "  o winget terminou com código 0x" + cod.ToString("X8") + Explicar(cod) + motivo);
            return cod == 0;
        }

        static string Explicar(int cod)
        {
            // Compared as uint, so the 0x8A... constants match the negative int exit codes.
            switch ((uint)cod)
            {
                case 0x8A15002B: return " (não há atualização aplicável para este computador)";
                case 0x8A150014: return " (nenhum pacote encontrado com esse ID)";
                case 0x8A150010: return " (o instalador falhou)";
                case 0x8A150056: return " (o programa está aberto; feche e tente de novo)";
                case 0x8A15005F: return " (o instalador deste programa exige escolher a pasta e não aceita atualizar pelo winget sozinho; abra o próprio programa, que ele se atualiza por lá)";
                default: return "";
            }
        }

        #region Autoteste
        // A amostra do texto como o winget escreve, com o risquinho giratório por cima do cabeçalho.
        public static string AmostraDeTeste()
        {
            // Pads each column to fixed widths, 24/28/12/13, so the header starts are 0, 24, 52,
            // 64 and 77.
            Func<string, string, string, string, string, string> l = (a, b, c, d, e) => a.PadRight(24) + b.PadRight(28) + c.PadRight(12) + d.PadRight(13) + e;
            // Spinner frames come before the header on the same line, as winget writes them. They
            // test the cut at the last "\r".
            return "   -\r   \\\r" +
                l("Nome", "ID", "Versão", "Disponível", "Origem") + "\r\n" +
                new string('-', 86) + "\r\n" +
                l("Battle.net", "Blizzard.BattleNet", "Unknown", "1.19.3.3219", "winget") + "\r\n" +
                l("Notepad++ (64-bit x64)", "Notepad++.Notepad++", "8.6.9", "8.7.1", "winget") + "\r\n" +
                l("LanteRix Printer", "LanteRix.Printer", "1.0.3", "1.0.4", "winget") + "\r\n" +
                l("7-Zip 24.07 (x64)", "7zip.7zip", "24.07", "24.09", "winget") + "\r\n" +
                "4 atualizações disponíveis.\r\n";
        }
        #endregion
    }
}
