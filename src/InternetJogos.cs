/*
 * Measures network quality toward game-server targets and public DNS resolvers, and turns the
 * numbers into a grade from 0 to 4 with a Portuguese explanation. Medir(alvo) picks the first host
 * of a target that answers, then takes n timed samples, using ICMP ping or, for targets flagged
 * PorConexao, the time to open a TCP connection. A failed sample is stored as -1. NotaDa feeds the
 * resulting averages through Nota and treats a few failures as a warning rather than packet loss.
 * For DNS, ConexaoAtual finds the active interface, OpcoesDns builds candidates around its first
 * DNS server, MedirDns times hand-built UDP queries against each candidate, and Recomendado picks
 * one.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;

namespace CydaZo {

    public static class InternetJogos {

        /// <summary>
        /// Medir tries each target's Hosts in order until one answers. Targets with PorConexao are
        /// timed by TCP connect instead of ping.
        /// </summary>
        public static readonly List<AlvoRede> Alvos = new List<AlvoRede> {
            new AlvoRede { Nome = "CS2 e Dota 2", Onde = "Valve · São Paulo",
                Hosts = new[] { "155.133.227.35", "155.133.227.40", "155.133.227.41", "155.133.227.51" } },
            new AlvoRede { Nome = "Fortnite, PUBG e outros", Onde = "Amazon · São Paulo",
                Hosts = new[] { "ec2.sa-east-1.amazonaws.com" }, PorConexao = true },
            new AlvoRede { Nome = "Internet em geral", Onde = "Cloudflare",
                Hosts = new[] { "1.1.1.1", "1.0.0.1" } },
            new AlvoRede { Nome = "Servidores dos EUA", Onde = "Amazon · Virgínia",
                Hosts = new[] { "ec2.us-east-1.amazonaws.com" }, PorConexao = true, Longe = true },
        };

        // ---------- medir ----------

        // Conta o tempo de montar a ligação. É o jeito de medir de servidor que não
        // devolve ping.
        public static int Medir(string host, bool porConexao, int limiteMs) {
            // Every kind of error (name lookup, socket, ping) lands in the catch and comes out as
            // -1, the same value as a timeout, and callers count it as a failed sample.
            try {
                if (!porConexao) {
                    // Any reply status other than Success, such as a timeout or an unreachable
                    // host, becomes -1. RoundtripTime is already in milliseconds.
                    using (Ping p = new Ping()) {
                        PingReply r = p.Send(host, limiteMs);
                        return r.Status == IPStatus.Success ? (int)r.RoundtripTime : -1;
                    }
                }
                // Only the first IPv4 address of the name is used. A name that resolves only to
                // IPv6 gives -1.
                IPAddress ip = System.Net.Dns.GetHostAddresses(host)
                    .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
                if (ip == null) return -1;
                using (TcpClient c = new TcpClient()) {
                    // The stopwatch starts just before ConnectAsync, so the time covers the TCP
                    // handshake to port 443. Nothing is sent, and disposing the client closes the
                    // connection at once.
                    Stopwatch sw = Stopwatch.StartNew();
                    var t = c.ConnectAsync(ip, 443);
                    // Wait returns false when limiteMs runs out. A refused or failed connect
                    // throws out of Wait and is caught, so it also becomes -1.
                    if (!t.Wait(limiteMs) || !c.Connected) return -1;
                    return (int)Math.Round(sw.Elapsed.TotalMilliseconds);
                }
            } catch { return -1; }
        }

        /// <summary>
        /// The probe that chooses the host uses a 1500 ms limit and is not counted among the
        /// samples. The n samples use 1000 ms each and sleep intervaloMs after every sample,
        /// including the last. For example, n=10 with a 100 ms interval takes at least about one
        /// second plus the round trips.
        /// </summary>
        public static MedidaRede Medir(AlvoRede alvo, int n, int intervaloMs, Action<int> progresso) {
            MedidaRede m = new MedidaRede { Alvo = alvo };
            foreach (string h in alvo.Hosts) {
                if (Medir(h, alvo.PorConexao, 1500) >= 0) { m.HostUsado = h; break; }
            }
            // When no host answered, n failures are recorded, so the result has as many samples as
            // a normal run and no time is spent probing further.
            if (m.HostUsado == "") {
                for (int i = 0; i < n; i++) m.Tempos.Add(-1);
                return m;
            }
            for (int i = 0; i < n; i++) {
                m.Tempos.Add(Medir(m.HostUsado, alvo.PorConexao, 1000));
                if (progresso != null) progresso(i + 1);
                System.Threading.Thread.Sleep(intervaloMs);
            }
            return m;
        }

        // ---------- nota: matemática pura, sem rede ----------

        // A nota só pelo ping e pela perda, sem a oscilação.
        public static int Gravidade(double media, double perda) {
            // Oscillation is passed as 0, so the jitter rule can never lower the grade. Only the
            // average and the loss decide.
            return Nota(media, 0, perda, out _);
        }

        /// <summary>
        /// Lower is better: 0 to 3 grade the ping, and 4 means no answer. The checks run in order.
        /// A negative average returns 4 first, then a loss of 2 or more returns 3 whatever the ping
        /// is, and only then do the ping bands apply.
        /// </summary>
        public static int Nota(double media, double oscilacao, double perda, out string texto) {
            if (media < 0) { texto = "Não respondeu. Pode ser firewall, bloqueio da operadora ou internet caída."; return 4; }
            if (perda >= 2) {
                texto = "Perdendo " + perda.ToString("0") + "% dos pacotes: dá teleporte e tiro que não conta. Confira o cabo, o Wi-Fi e o roteador.";
                return 3;
            }
            // The band limits are inclusive. For example, 40 gives 0, 40.5 gives 1, 80 gives 1,
            // 130 gives 2 and 131 gives 3.
            int nota = media <= 40 ? 0 : media <= 80 ? 1 : media <= 130 ? 2 : 3;
            // Jitter above 15 ms only lifts grades 0 and 1 up to 2. For example, 20 ms with jitter
            // 30 becomes 2, while 100 ms with jitter 30 stays 2.
            if (oscilacao > 15 && nota < 2) nota = 2;
            string[] base_ = { "Ótimo para jogar.", "Bom para jogar.", "Dá para jogar, mas se sente a demora.", "Ruim para jogo online." };
            // The jitter sentence is appended at any grade. The index is safe because nota is 0 to
            // 3 here.
            texto = base_[nota] + (oscilacao > 15 ? " A resposta está oscilando muito (" + oscilacao.ToString("0") + " ms): o jogo pode dar travadinhas." : "");
            return nota;
        }

        // A nota que leva em conta o alvo. Poucas falhas (menos de 3 na medida por conexão,
        // menos de 2 no ping) não contam como perda de pacote: viram só um aviso.
        public static int NotaDa(MedidaRede m, out string texto) {
            // A target measured without Alvo uses the ping threshold of 2. Below the threshold,
            // Nota sees zero loss.
            int falhas = m.Tempos.Count(t => t < 0);
            int minimo = (m.Alvo != null && m.Alvo.PorConexao) ? 3 : 2;
            double perdaConta = falhas >= minimo ? m.Perda : 0;
            int nota = Nota(m.Media, m.Oscilacao, perdaConta, out texto);
            // The warning is skipped when Media is negative, because Nota has already reported
            // that the target did not answer.
            if (falhas > 0 && falhas < minimo && m.Media >= 0) {
                texto += " " + (falhas == 1 ? "1 resposta não veio" : falhas + " respostas não vieram") + ": se repetir no próximo teste, confira o cabo e o roteador.";
                // Example: 19 samples of 10 ms and 1 failure on a PorConexao target. Nota gives 0,
                // and this raises it to 1 and swaps the opening sentence so the text matches the
                // grade.
                if (nota < 1) { nota = 1; texto = texto.Replace("Ótimo para jogar.", "Bom para jogar."); }
            }
            return nota;
        }

        // ---------- conexão e DNS ----------

        public class Conexao {
            public string Nome = "";
            public string Tipo = "";
            public bool WiFi;
            /// <summary>
            /// Speed is in bits per second, and the integer division truncates. For example,
            /// 1,000,000,000 becomes 1000.
            /// </summary>
            public long Mbps;
            /// <summary>
            /// Holds only the interface's IPv4 DNS servers.
            /// </summary>
            public List<IPAddress> Dns = new List<IPAddress>();
        }

        /// <summary>
        /// Keeps interfaces that are up, are not loopback or tunnel, and have an IPv4 gateway other
        /// than 0.0.0.0. Among those it takes the fastest by Speed, and returns null when none
        /// qualifies.
        /// </summary>
        public static Conexao ConexaoAtual() {
            NetworkInterface n = NetworkInterface.GetAllNetworkInterfaces()
                .Where(x => x.OperationalStatus == OperationalStatus.Up
                    && x.NetworkInterfaceType != NetworkInterfaceType.Loopback
                    && x.NetworkInterfaceType != NetworkInterfaceType.Tunnel)
                .Where(x => x.GetIPProperties().GatewayAddresses
                    .Any(g => g.Address.AddressFamily == AddressFamily.InterNetwork
                        && !g.Address.Equals(IPAddress.Any)))
                .OrderByDescending(x => x.Speed)
                .FirstOrDefault();
            if (n == null) return null;
            Conexao c = new Conexao {
                Nome = n.Description,
                WiFi = n.NetworkInterfaceType == NetworkInterfaceType.Wireless80211,
                Mbps = n.Speed / 1000000
            };
            // Tipo is "Wi-Fi", "Cabo" for either Ethernet kind, or otherwise the enum name.
            c.Tipo = c.WiFi ? "Wi-Fi" : (n.NetworkInterfaceType == NetworkInterfaceType.Ethernet
                || n.NetworkInterfaceType == NetworkInterfaceType.GigabitEthernet) ? "Cabo" : n.NetworkInterfaceType.ToString();
            c.Dns = n.GetIPProperties().DnsAddresses
                .Where(a => a.AddressFamily == AddressFamily.InterNetwork).ToList();
            return c;
        }

        public class OpcaoDns {
            public string Nome = "";
            public string[] Ips = new string[0];
            public bool Atual;
            public List<int> Tempos = new List<int>();
            public int Falhas;
            public double Mediana = -1;
        }

        /// <summary>
        /// The current-server entry exists only when the connection has an IPv4 DNS, and only its
        /// first server is used. The public resolvers are always added.
        /// </summary>
        public static List<OpcaoDns> OpcoesDns(Conexao c) {
            var o = new List<OpcaoDns>();
            if (c != null && c.Dns.Count > 0) o.Add(new OpcaoDns { Nome = "O seu de agora", Ips = new[] { c.Dns[0].ToString() }, Atual = true });
            o.Add(new OpcaoDns { Nome = "Cloudflare", Ips = new[] { "1.1.1.1", "1.0.0.1" } });
            o.Add(new OpcaoDns { Nome = "Google", Ips = new[] { "8.8.8.8", "8.8.4.4" } });
            o.Add(new OpcaoDns { Nome = "Quad9", Ips = new[] { "9.9.9.9", "149.112.112.112" } });
            o.Add(new OpcaoDns { Nome = "OpenDNS", Ips = new[] { "208.67.222.222", "208.67.220.220" } });
            OpcaoDns atual = o.FirstOrDefault(x => x.Atual);
            if (atual != null) {
                OpcaoDns igual = o.FirstOrDefault(x => !x.Atual && x.Ips.Contains(atual.Ips[0]));
                if (igual != null) { igual.Atual = true; o.Remove(atual); }
            }
            return o;
        }

        static readonly string[] Dominios = { "www.google.com", "store.steampowered.com", "www.epicgames.com", "playvalorant.com", "www.youtube.com" };

        // Pergunta no formato DNS (tipo A, classe IN), montada à mão.
        public static byte[] Pergunta(string dominio, ushort id) {
            // This is the 12-byte DNS header: the id in big-endian order, flags with recursion
            // desired, one question, and zero answer, authority and additional records.
            var a = new List<byte> { (byte)(id >> 8), (byte)id, 1, 0, 0, 1, 0, 0, 0, 0, 0, 0 };
            foreach (string rot in dominio.Split('.')) {
                a.Add((byte)rot.Length);
                a.AddRange(Encoding.ASCII.GetBytes(rot));
            }
            a.AddRange(new byte[] { 0, 0, 1, 0, 1 });
            return a.ToArray();
        }

        // Tempo de ida e volta de uma pergunta DNS por UDP. Resposta com outro id
        // ou com código de erro não vale.
        public static int PerguntarDns(string servidor, string dominio, int limiteMs) {
            try {
                using (UdpClient udp = new UdpClient()) {
                    // With this timeout, Receive throws when nothing arrives in time, and the
                    // catch turns that into -1.
                    udp.Client.ReceiveTimeout = limiteMs;
                    // The id falls between 1 and 65534, because the upper bound of Next is
                    // exclusive.
                    ushort id = (ushort)new Random(Guid.NewGuid().GetHashCode()).Next(1, 65535);
                    byte[] p = Pergunta(dominio, id);
                    // servidor must be an IP literal. Parse throws on a host name, which also
                    // yields -1.
                    IPEndPoint alvo = new IPEndPoint(IPAddress.Parse(servidor), 53);
                    Stopwatch sw = Stopwatch.StartNew();
                    udp.Send(p, p.Length, alvo);
                    IPEndPoint de = new IPEndPoint(IPAddress.Any, 0);
                    // Packets with a different id, such as a late reply to an earlier query, or
                    // with a non-zero RCODE in the low 4 bits of byte 3, are skipped and the loop
                    // keeps listening until the time runs out.
                    while (sw.ElapsedMilliseconds < limiteMs) {
                        byte[] r = udp.Receive(ref de);
                        if (r.Length >= 12 && r[0] == (byte)(id >> 8) && r[1] == (byte)id && (r[3] & 0x0F) == 0)
                            return (int)Math.Round(sw.Elapsed.TotalMilliseconds);
                    }
                }
            } catch { }
            return -1;
        }

        /// <summary>
        /// Only the first IP of the option is queried. Each round asks all five domains. Tempos and
        /// Falhas accumulate across calls because they are never cleared.
        /// </summary>
        public static void MedirDns(OpcaoDns o, int rodadas = 2) {
            for (int r = 0; r < rodadas; r++) {
                foreach (string d in Dominios) {
                    int t = PerguntarDns(o.Ips[0], d, 1500);
                    if (t < 0) { o.Falhas++; continue; }
                    o.Tempos.Add(t);
                }
            }
            var ordenados = o.Tempos.OrderBy(x => x).ToList();
            // With an even count this takes the upper middle value. For example, [5, 7, 9, 30]
            // gives index 2, which is 9. With no answers the result is -1.
            o.Mediana = ordenados.Count == 0 ? -1 : ordenados[ordenados.Count / 2];
        }

        // Entre os que não falharam nada, o de menor mediana; o de agora fica
        // se for menos de 5 ms mais lento (não vale trocar por pouco).
        public static OpcaoDns Recomendado(List<OpcaoDns> opcoes) {
            // A single failed query excludes an option even if its median is the lowest.
            var ok = opcoes.Where(o => o.Mediana >= 0 && o.Falhas == 0).OrderBy(o => o.Mediana).ToList();
            if (ok.Count == 0) return null;
            OpcaoDns melhor = ok[0];
            OpcaoDns atual = opcoes.FirstOrDefault(o => o.Atual);
            // Example: the current median is 12 and the best is 9, a difference of 3, so the
            // current one stays. If the current median is 30, the difference is 21 and the best
            // wins. The result is null only when no option qualifies.
            if (atual != null && atual.Mediana >= 0 && atual.Falhas == 0 && atual.Mediana - melhor.Mediana < 5) return atual;
            return melhor;
        }
    }
}
