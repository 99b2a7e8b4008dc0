using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace CydaZo
{
    // =================================================================
    // Sistema de licenciamento (chaves).
    //
    // Conversa com a API de licenças:
    //   POST Url()
    //   corpo: {"acao":"ativar"|"verificar","chave":"...","impressao":"...","apelido":"...","versao":N,"cpu":"..."}
    //   devolve: {"dados":"<json minificado>","assinatura":"<base64>"}
    //
    // "dados" vem assinado pelo servidor e é guardado em licenca.txt; o
    // campo "agora" traz a hora do servidor no momento da resposta.
    // =================================================================
    public enum EstadoLicenca
    {
        SemChave,       // ainda não informou
        Ativa,          // chave ok, dentro do prazo
        Teste,          // ok, mas é de teste
        ChaveInvalida,  // chave não existe
        PcDiferente,    // ligada a outro computador
        Bloqueada,      // suspensa pelo revendedor
        Vencida,        // passou do prazo
        TesteJaUsado,
        SemInternet
    }

    public static class Licenciamento
    {
        // endereço padrão da API, usado quando não há api-url.txt válido
        public const string UrlPadrao = "https://api.licencas.example/api/chaves";

        // WhatsApp do dono: usado quando o vendedor não tem número válido
        public const string WhatsDono = "5500900000000";
        public const int DiasAvisoRenovacao = 3;
        // dias que a licença continua valendo sem confirmar com o servidor
        private const int DiasFolgaOffline = 7;

        // nome do processador, lido uma vez só
        private static string cpuLido;

        private static string Arquivo
        {
            get { return Path.Combine(Sistema.PastaDados, "licenca.txt"); }
        }

        // endereço da API: o do arquivo api-url.txt na pasta de dados, se
        // existir e começar com http; senão o padrão.
        public static string Url()
        {
            try
            {
                string arq = Path.Combine(Sistema.PastaDados, "api-url.txt");
                if (File.Exists(arq))
                {
                    string u = File.ReadAllText(arq).Trim();
                    if (u.StartsWith("http")) return u;
                }
            }
            catch { }
            return UrlPadrao;
        }

        // --- leitura do arquivo guardado (dados + assinatura + chave + quando)

        private class Guardado
        {
            public string dados;
            public string assinatura;
            public string chave;
            public DateTime confirmadoEm;
        }

        private static Guardado Ler()
        {
            try
            {
                if (!File.Exists(Arquivo)) return null;
                Dictionary<string, string> m = new Dictionary<string, string>();
                foreach (string l in File.ReadAllLines(Arquivo, Encoding.UTF8))
                {
                    int i = l.IndexOf('=');
                    // Removes a UTF-8 BOM from the key; later duplicate keys replace earlier ones.
                    if (i > 0) m[l.Substring(0, i).TrimStart('\uFEFF')] = l.Substring(i + 1);
                }
                Guardado g = new Guardado();
                g.dados = m.ContainsKey("dados") ? DeB64(m["dados"]) : null;
                g.assinatura = m.ContainsKey("assinatura") ? m["assinatura"] : null;
                g.chave = m.ContainsKey("chave") ? m["chave"] : "";
                // Ticks are stored in UTC; a missing or unparseable value gives DateTime.MinValue.
                long ticks; g.confirmadoEm = m.ContainsKey("confirmadoEm") && long.TryParse(m["confirmadoEm"], out ticks) ? new DateTime(ticks, DateTimeKind.Utc) : DateTime.MinValue;
                return g;
            }
            catch { return null; }
        }

        private static void Salvar(string dados, string assinatura, string chave)
        {
            Directory.CreateDirectory(Sistema.PastaDados);
            string[] l = new string[] { "dados=" + B64(dados), "assinatura=" + assinatura, "chave=" + chave, "confirmadoEm=" + DateTime.UtcNow.Ticks };
            File.WriteAllLines(Arquivo, l, Encoding.UTF8);
        }

        // remove o arquivo da licença
        public static bool Apagar()
        {
            lock (trava)
            {
                try { File.Delete(Arquivo); } catch { }
                return !File.Exists(Arquivo);
            }
        }

        private static string B64(string s) { return Convert.ToBase64String(Encoding.UTF8.GetBytes(s)); }
        private static string DeB64(string s)
        {
            try { return Encoding.UTF8.GetString(Convert.FromBase64String(s)); }
            catch { return null; }
        }

        // --- pega um campo do JSON de "dados" ---

        internal static string Campo(string json, string nome)
        {
            if (json == null) return null;
            Match m = Regex.Match(json, "\"" + nome + "\"\\s*:\\s*(\"([^\"]*)\"|null|true|false)");
            if (!m.Success) return null;
            if (m.Groups[2].Success && m.Groups[1].Value.StartsWith("\"")) return m.Groups[2].Value;
            return m.Groups[1].Value;
        }

        // data até quando a reversão fica pausada (campo "reversao_pausada_ate")
        internal static DateTime? PausaDaReversao(string dados)
        {
            DateTime ate;
            if (DateTime.TryParse(Campo(dados, "reversao_pausada_ate"), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out ate)) return ate;
            return null;
        }

        // estado da licença a partir do arquivo guardado, sem chamar o servidor
        public static Estado Atual()
        {
            Estado e = new Estado();
            Guardado g = Ler();
            // A missing, unreadable or incomplete file yields a fresh Estado, whose Tipo is
            // SemChave because that is the first enum value.
            if (g == null || g.dados == null || g.assinatura == null) return e;           // nunca ativou

            if (!Assinatura.Confere(g.dados, g.assinatura))
            {
                // arquivo mexido à mão -> tratado como se nunca tivesse ativado
                e.Tipo = EstadoLicenca.SemChave; return e;
            }

            e.Chave = g.chave;
            e.UltimaConfirmacao = g.confirmadoEm;
            e.VendedorNome = Campo(g.dados, "vendedor_nome") ?? "";
            e.VendedorWhats = Campo(g.dados, "vendedor_whatsapp") ?? "";

            string resultado = Campo(g.dados, "resultado");
            e.Teste = Campo(g.dados, "teste") == "true";
            e.Temas = Campo(g.dados, "temas") == "true";
            // lista de temas só entra aqui APÓS a assinatura conferir acima
            foreach (string item in (Campo(g.dados, "temas_comprados") ?? "").Split(','))
            {
                // Entries must be 2 to 24 characters of lowercase letters, digits or hyphens;
                // duplicates are dropped and an empty field gives no entries.
                if (Regex.IsMatch(item, "^[a-z0-9-]{2,24}$") && !e.TemasComprados.Contains(item)) e.TemasComprados.Add(item);
            }
            DateTime exp; if (DateTime.TryParse(Campo(g.dados, "expira_em"), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out exp)) e.ExpiraEm = exp;
            e.ReversaoPausadaAte = PausaDaReversao(g.dados);

            // Elapsed time since the last confirmation, by the local clock. With no confirmadoEm
            // stored it is measured from DateTime.MinValue, so the offline grace is already used
            // up.
            TimeSpan semNet = DateTime.UtcNow - g.confirmadoEm;
            bool relogioVolta = semNet.TotalMinutes < -10;    // relógio da máquina voltou mais de 10 min
            DateTime agoraSrv;
            if (DateTime.TryParse(Campo(g.dados, "agora"), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out agoraSrv))
                e.Agora = agoraSrv + (semNet > TimeSpan.Zero ? semNet : TimeSpan.Zero);          // hora do servidor + tempo desde a confirmação

            // "bloqueada" vem antes da conta do prazo: a chave pode estar
            // bloqueada mesmo sem ter vencido
            if (resultado == "bloqueada")
            {
                e.Tipo = EstadoLicenca.Bloqueada; return e;
            }

            // A stored chave_invalida or pc_diferente answer counts as no activation, so the user
            // is asked for a key again.
            if (resultado == "chave_invalida" || resultado == "pc_diferente")
            {
                e.Tipo = EstadoLicenca.SemChave; return e;
            }

            if (resultado == "vencida")
            {
                e.Tipo = EstadoLicenca.Vencida; return e;
            }

            // prazo assinado pelo servidor contra a hora estimada; sem
            // confirmação recente (ou com relógio voltado) não confia
            bool ok = e.ExpiraEm.HasValue && e.ExpiraEm.Value > e.Agora;
            // Example: confirmed 7.5 days ago gives TotalDays 7.5 > 7, so the state becomes
            // SemInternet even though expira_em is still ahead.
            bool podeConfiar = !relogioVolta && semNet.TotalDays <= DiasFolgaOffline;
            if (!ok) { e.Tipo = EstadoLicenca.Vencida; return e; }
            if (!podeConfiar) { e.Tipo = EstadoLicenca.SemInternet; return e; }

            e.Tipo = e.Teste ? EstadoLicenca.Teste : EstadoLicenca.Ativa;
            // PodePagar is set only on this path; every early return leaves it false.
            e.PodePagar = true;
            return e;
        }

        public static bool PodePagar()
        {
            return Atual().PodePagar;
        }

        public static bool TemTemas(Estado e)
        {
            // Vencida and SemInternet still keep themes, so a lapsed or offline key does not lose
            // purchased themes; a blocked key does.
            return e != null && (e.Temas || e.TemasComprados.Count > 0) && e.Chave.Length > 0 && (e.Tipo == EstadoLicenca.Ativa || e.Tipo == EstadoLicenca.Teste || e.Tipo == EstadoLicenca.Vencida || e.Tipo == EstadoLicenca.SemInternet);
        }

        public static bool PrecisaRenovar(Estado e)
        {
            if (e == null || e.Chave.Length == 0) return false;
            if (e.Tipo == EstadoLicenca.Vencida) return true;
            // Example: expiry 2.2 days ahead rounds up to 3 days, which is at the threshold of 3,
            // so a renewal is advised.
            return (e.Tipo == EstadoLicenca.Ativa || e.Tipo == EstadoLicenca.Teste) && e.DiasRestantes <= DiasAvisoRenovacao;
        }

        public static string WhatsDaRenovacao(Estado e)
        {
            string n = System.Text.RegularExpressions.Regex.Replace((e == null ? null : e.VendedorWhats) ?? "", "[^0-9]", "");
            // A 10- or 11-digit number is taken as a national number and gets the 55 country
            // prefix.
            if (n.Length == 10 || n.Length == 11) return "55" + n;    // celular de vendedor sem 55 na frente
            if ((n.Length == 12 || n.Length == 13) && n.StartsWith("55")) return n;    // já veio com o código do Brasil
            return WhatsDono;    // sem vendedor ou número inválido: volta o WhatsApp do dono
        }

        public static bool RenovaComRevendedor(Estado e)
        {
            // True only when the seller's number is usable, since WhatsDaRenovacao falls back to
            // WhatsDono otherwise.
            return WhatsDaRenovacao(e) != WhatsDono;
        }

        public static string PrimeiroNome(string nome)
        {
            string t = (nome ?? "").Trim();
            int e = t.IndexOf(' ');
            // A name that starts with a space is trimmed first; with no space the whole trimmed
            // name is returned.
            return e <= 0 ? t : t.Substring(0, e);
        }

        public static string LinkRenovar(Estado e)
        {
            string w = WhatsDaRenovacao(e);
            string txt;
            if (e == null || e.Chave.Length == 0)
                txt = "Olá! Quero uma chave de licença do Mago Booster.";
            else if (RenovaComRevendedor(e))
                txt = "Oi" + (PrimeiroNome(e.VendedorNome).Length > 0 ? " " + PrimeiroNome(e.VendedorNome) : "") + "! Quero renovar minha chave do Mago Booster: " + e.Chave;
            else
                txt = "Olá! Quero renovar minha chave do Mago Booster: " + e.Chave;
            // The message is percent-encoded so spaces, accents and the key survive in the query
            // string.
            return "https://wa.me/" + w + "?text=" + Uri.EscapeDataString(txt);
        }

        // --- chamar o servidor ---------------------------------------------

        // monta o corpo da chamada; "versao" só vai quando >= 1 e "cpu" só
        // quando o nome do processador pôde ser lido
        internal static string CorpoDaChamada(string acao, string chave, string impressao, string apelido, int versao, string cpu = null)
        {
            string p = LimparProcessador(cpu);
            // Values are escaped only for backslash and quote; acao is inserted as is, so callers
            // pass fixed literals.
            return "{\"acao\":\"" + acao + "\",\"chave\":\"" + Escapar(chave) + "\",\"impressao\":\"" + Escapar(impressao) + "\",\"apelido\":\"" + Escapar(apelido) + "\"" + (versao >= 1 ? ",\"versao\":" + versao.ToString(CultureInfo.InvariantCulture) : "") + (p.Length > 0 ? ",\"cpu\":\"" + Escapar(p) + "\"" : "") + "}";
        }

        // nome do processador (ex.: "Intel(R) Core(TM) i3-6100 CPU @ 3.70GHz")
        // no registro do Windows; "" quando a leitura falha.
        internal static string ProcessadorDoPC()
        {
            // The result is cached even when empty, so a failed registry read is not retried
            // during the run.
            if (cpuLido != null) return cpuLido;
            string n = "";
            try { n = Convert.ToString(Reg.Ler("HKLM\\HARDWARE\\DESCRIPTION\\System\\CentralProcessor\\0", "ProcessorNameString")); }
            catch { }
            return cpuLido = LimparProcessador(n);
        }

        // aceita nulo / "", tira aspas, barras invertidas, < > e caracteres de
        // controle, junta espaços e corta em 80 caracteres.
        internal static string LimparProcessador(string nome)
        {
            if (string.IsNullOrEmpty(nome)) return "";
            StringBuilder s = new StringBuilder();
            foreach (char c in nome)
            {
                // Every whitespace character becomes a plain space before runs are collapsed, so
                // tabs and newlines cannot break the JSON body.
                if (char.IsWhiteSpace(c)) { s.Append(' '); continue; }
                if (c == '"' || c == '\\' || c == '<' || c == '>') continue;
                if (char.IsControl(c)) continue;
                s.Append(c);
            }
            string limpo = Regex.Replace(s.ToString(), @"\s+", " ").Trim();
            // Trims again after the 80-character cut so a space at the cut point is not kept.
            return limpo.Length > 80 ? limpo.Substring(0, 80).Trim() : limpo;
        }

        // só uma chamada por vez mexe no arquivo guardado
        private static readonly object trava = new object();

        private static Estado Chamar(string acao, string chave)
        {
            // The fingerprint is sent here and compared with the signed answer below, so a reply
            // signed for another machine is rejected.
            string corpo = CorpoDaChamada(acao, chave, ImpressaoPC.Gerar(), Environment.MachineName, AutoAtualizacao.VersaoAtual, ProcessadorDoPC());

            string resp;
            try { resp = Postar(Url(), corpo); }
            catch
            {
                // sem internet: se já tinha uma ativação válida guardada, deixa passar
                Estado off = Atual(); if (off.Tipo == EstadoLicenca.SemChave) off.Tipo = EstadoLicenca.SemInternet;
                return off;
            }

            // o JSON do campo "dados" vem escapado dentro do JSON de resposta
            string dados = DesescaparJson(ExtrairBruto(resp, "dados"));
            string assinatura = Campo(resp, "assinatura");
            // The signature covers the exact unescaped dados text, so it is checked before any
            // field of it is used.
            if (dados == null || assinatura == null || !Assinatura.Confere(dados, assinatura))
            {
                // resposta adulterada no caminho -> usa o que já estava valendo
                Estado off = Atual(); if (off.Tipo == EstadoLicenca.SemChave) off.Tipo = EstadoLicenca.SemInternet;
                return off;
            }

            // a resposta tem que ser para esta máquina e para esta chave
            if (Campo(dados, "impressao") != ImpressaoPC.Gerar()
                || !string.Equals(Campo(dados, "chave"), chave, StringComparison.OrdinalIgnoreCase)) return Atual();

            string resultado = Campo(dados, "resultado");
            Guardado antes = Ler();
            // The key comparison ignores case; Ativar and Verificar already upper-case the key.
            bool ehEsta = antes != null && string.Equals(antes.chave, chave, StringComparison.OrdinalIgnoreCase);

            if (resultado == "ok")
            {
                // verificar só grava se for a chave já guardada aqui
                if (acao == "ativar" || ehEsta) Salvar(dados, assinatura, chave);
                return Atual();
            }
            // chave vencida é guardada se não havia chave ou se é a mesma
            if (resultado == "vencida" && (antes == null || string.IsNullOrEmpty(antes.chave) || ehEsta))
            {
                Salvar(dados, assinatura, chave); return Atual();
            }

            if (acao == "verificar")
            {
                // na verificação da chave guardada, grava o que veio
                if (ehEsta) { Salvar(dados, assinatura, chave); return Atual(); }
            }

            // Results that are not stored are returned without touching the file; anything unknown
            // maps to ChaveInvalida.
            Estado x = new Estado(); x.Chave = chave;
            switch (resultado)
            {
                case "vencida": x.Tipo = EstadoLicenca.Vencida; break;
                case "bloqueada": x.Tipo = EstadoLicenca.Bloqueada; break;
                case "pc_diferente": x.Tipo = EstadoLicenca.PcDiferente; break;
                case "teste_ja_usado": x.Tipo = EstadoLicenca.TesteJaUsado; break;
                default: x.Tipo = EstadoLicenca.ChaveInvalida; break;
            }
            return x;
        }

        // ativar: chave nova → vincula esta máquina
        public static Estado Ativar(string chave) { lock (trava) return Chamar("ativar", (chave ?? "").Trim().ToUpperInvariant()); }

        // verificar: revalida uma chave já existente
        public static Estado Verificar(string chave) { lock (trava) return Chamar("verificar", (chave ?? "").Trim().ToUpperInvariant()); }

        // avisa o servidor de um Desfazer (n itens, pela tarefa ou pelo Mago);
        // devolve se o servidor respondeu ok
        public static bool AvisarDesfeito(string chave, int n, string via)
        {
            try
            {
                chave = (chave ?? "").Trim().ToUpperInvariant();
                // Keys shorter than 4 characters are not sent.
                if (chave.Length < 4) return false;
                // n is clamped to zero or more, and via is limited to "tarefa" or "mago".
                string corpo = "{\"acao\":\"desfez\",\"chave\":\"" + Escapar(chave) + "\",\"impressao\":\"" + Escapar(ImpressaoPC.Gerar()) + "\",\"n\":" + Math.Max(0, n) + ",\"via\":\"" + (via == "tarefa" ? "tarefa" : "mago") + "\"}";
                string resp = Postar(Url(), corpo);
                // Spaces are removed so both "ok":true and "ok": true are matched.
                return resp != null && resp.Replace(" ", "").IndexOf("\"ok\":true", StringComparison.OrdinalIgnoreCase) >= 0;
            }
            catch { return false; }
        }

        // revalida a chave guardada, se houver
        public static Estado ReconfirmarSePreciso()
        {
            Estado atual = Atual();
            // Keys already treated as SemChave are not rechecked with the server.
            if (atual.Chave.Length == 0 || atual.Tipo == EstadoLicenca.SemChave) return atual;
            return Verificar(atual.Chave);
        }

        // a chave guardada neste PC, como está no arquivo ("" sem arquivo)
        public static string ChaveDoPc()
        {
            Guardado g = Ler();
            return g == null ? "" : g.chave;
        }

        public static bool PodePagar(Estado e) { return e != null && e.PodePagar; }

        // revalida a chave guardada fora da tela
        public static System.Threading.Tasks.Task<Estado> ConferirAsync()
        {
            return System.Threading.Tasks.Task.Run(() => ReconfirmarSePreciso());
        }

        // a conferência da chave em segundo plano
        public static class Vigia
        {
            // quando começou a última conferência periódica
            public static DateTime UltimaVez = DateTime.MinValue;
            // segundos mínimos entre duas conferências periódicas (o menor intervalo do relógio de teste)
            public const int EspacoMinimo = 3;

            // livre quando nenhuma ativação ou verificação está mexendo no arquivo agora
            public static bool PortaLivre()
            {
                if (!System.Threading.Monitor.TryEnter(trava)) return false;
                System.Threading.Monitor.Exit(trava);
                return true;
            }
        }

        internal static string Escapar(string s) { return (s ?? "").Replace("\\", "\\\\").Replace("\"", "\\\""); }

        // valor bruto (ainda escapado) de um campo string do JSON
        private static string ExtrairBruto(string json, string nome)
        {
            // The value pattern accepts escaped characters, so quotes escaped inside dados do not
            // end the match.
            System.Text.RegularExpressions.Match m = System.Text.RegularExpressions.Regex.Match(json ?? "", "\"" + nome + "\"\\s*:\\s*\"((\\\\.|[^\"\\\\])*)\"");
            if (!m.Success) return null;
            return m.Groups[1].Value;
        }
        private static string DesescaparJson(string s)
        {
            if (s == null) return null;
            return s.Replace("\\\"", "\"").Replace("\\\\", "\\").Replace("\\/", "/").Replace("\\n", "\n").Replace("\\r", "\r").Replace("\\t", "\t");
        }

        internal static string Postar(string url, string corpo)
        {
            // Forces TLS 1.2 for the whole process; .NET Framework 4.5 does not use it by default.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = "POST"; req.ContentType = "application/json"; req.Timeout = 12000; req.ReadWriteTimeout = 12000;
            req.UserAgent = "CydaZo";
            byte[] b = Encoding.UTF8.GetBytes(corpo);
            req.ContentLength = b.Length;
            using (Stream s = req.GetRequestStream()) s.Write(b, 0, b.Length);
            try
            {
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                using (StreamReader r = new StreamReader(resp.GetResponseStream(), Encoding.UTF8)) return r.ReadToEnd();
            }
            catch (WebException ex)
            {
                // nos erros HTTP a API também devolve JSON no corpo
                if (ex.Response == null) throw;
                // The error body is returned as a normal reply; only failures with no response,
                // such as timeouts, throw.
                using (StreamReader r = new StreamReader(ex.Response.GetResponseStream(), Encoding.UTF8)) return r.ReadToEnd();
            }
        }

        public class Estado
        {
            public EstadoLicenca Tipo;
            public DateTime? ExpiraEm;
            public bool Teste;
            public bool Temas;
            public DateTime? UltimaConfirmacao;
            public bool PodePagar;    // só verdadeiro para chave ativa ou de teste, dentro do prazo e com confirmação recente
            // até quando a reversão fica pausada
            public DateTime? ReversaoPausadaAte;
            public bool ReversaoPausada { get { return ReversaoPausadaAte.HasValue && ReversaoPausadaAte.Value > Agora; } }
            public int DiasRestantes
            {
                get
                {
                    if (!ExpiraEm.HasValue) return 0;
                    // Rounds up, so any part of a day left counts as a whole day; a past expiry
                    // gives 0.
                    return Math.Max(0, (int)Math.Ceiling((ExpiraEm.Value - Agora).TotalDays));
                }
            }
            public string Chave = "";
            public List<string> TemasComprados = new List<string>();
            public string VendedorNome = "";
            public string VendedorWhats = "";
            // hora do servidor + tempo desde a última confirmação
            public DateTime Agora = DateTime.UtcNow;
        }
    }
}
