using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace CydaZo
{
    // As anotações que deixam desfazer cada mudança: para cada coisa mexida, o valor de antes
    // ("foto"), guardado antes de mexer. Cada anotação é um arquivo na pasta backup dos dados
    // (1ª linha a chave, o resto a foto), e a volta depende do começo da chave:
    //   REG|caminho|nome        valor do registro (foto do Reg.Fotografar)
    //   DRS|perfil|id           chave dos perfis da NVIDIA
    //   DNS                     DNS de cada placa de rede
    //   NETPM, USBPM (e "|2")   economia de energia das placas de rede e das portas USB
    //   SVC|serviço, HIBER      modo de início do serviço ("Start|atrasado") e hibernação ("on"/"off")
    public static class Backup
    {
        private static readonly object trava = new object();
        private static Dictionary<string, string> fotos;
        private static List<string> ordem;

        private static string Pasta { get { return Path.Combine(Sistema.PastaDados, "backup"); } }

        // O arquivo da anotação de uma chave (o nome sai do hash: chaves têm \ e |).
        public static string ArquivoDaChave(string chave)
        {
            using (SHA1 sha = SHA1.Create())
                return Path.Combine(Pasta, string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(chave)).Select(b => b.ToString("x2"))) + ".txt");
        }

        // Lê de novo do disco (outro processo ou a tarefa do Windows pode ter mexido).
        public static void Recarregar()
        {
            lock (trava)
            {
                var lidas = new List<Tuple<DateTime, string, string>>();
                if (Directory.Exists(Pasta))
                {
                    foreach (string arq in Directory.GetFiles(Pasta, "*.txt"))
                    {
                        try
                        {
                            string t = File.ReadAllText(arq, Encoding.UTF8);
                            int i = t.IndexOf('\n');
                            if (i < 0) continue;
                            lidas.Add(Tuple.Create(File.GetLastWriteTimeUtc(arq), t.Substring(0, i).TrimEnd('\r'), t.Substring(i + 1)));
                        }
                        catch { }
                    }
                }
                // na ordem em que foram anotadas
                lidas = lidas.OrderBy(x => x.Item1).ThenBy(x => x.Item2, StringComparer.Ordinal).ToList();
                fotos = new Dictionary<string, string>();
                ordem = new List<string>();
                foreach (var x in lidas)
                {
                    if (fotos.ContainsKey(x.Item2)) continue;
                    fotos[x.Item2] = x.Item3;
                    ordem.Add(x.Item2);
                }
            }
        }

        private static void Carregar()
        {
            if (fotos == null) Recarregar();
        }

        public static List<string> Chaves()
        {
            lock (trava) { Carregar(); return new List<string>(ordem); }
        }

        public static bool Tem(string chave)
        {
            lock (trava) { Carregar(); return fotos.ContainsKey(chave); }
        }

        // null quando não há anotação.
        public static string Pegar(string chave)
        {
            lock (trava)
            {
                Carregar();
                string foto;
                return fotos.TryGetValue(chave, out foto) ? foto : null;
            }
        }

        public static void Guardar(string chave, string foto)
        {
            lock (trava)
            {
                Carregar();
                Directory.CreateDirectory(Pasta);
                string arq = ArquivoDaChave(chave);
                // grava ao lado e troca: a anotação nunca fica pela metade
                string tmp = arq + ".tmp";
                File.WriteAllText(tmp, chave + "\n" + foto, new UTF8Encoding(false));
                if (File.Exists(arq)) File.Delete(arq);
                File.Move(tmp, arq);
                if (!fotos.ContainsKey(chave)) ordem.Add(chave);
                fotos[chave] = foto;
            }
        }

        public static void Remover(string chave)
        {
            lock (trava)
            {
                Carregar();
                File.Delete(ArquivoDaChave(chave));
                fotos.Remove(chave);
                ordem.Remove(chave);
            }
        }

        // Sem conseguir anotar não se mexe em nada: estoura com o motivo.
        public static void VerificarGravacao()
        {
            Directory.CreateDirectory(Pasta);
            string teste = Path.Combine(Pasta, "gravacao-" + Guid.NewGuid().ToString("N") + ".tmp");
            File.WriteAllText(teste, "ok");
            string lido = File.ReadAllText(teste);
            File.Delete(teste);
            if (lido != "ok") throw new IOException("a pasta " + Pasta + " não guarda o que é escrito");
        }

        // Volta a coisa ao valor anotado e, de verdade (fora da simulação), apaga a anotação.
        public static void Restaurar(string chave, Contexto c)
        {
            string foto = Pegar(chave);
            if (foto == null) { c.Log("  nada anotado para desfazer: " + chave); return; }
            string[] p = chave.Split('|');
            switch (p[0])
            {
                case "REG": Reg.Restaurar(p[1], string.Join("|", p.Skip(2).ToArray()), foto, c); break;
                case "DRS": PerfisNvidia.Restaurar(p[1], p[2], foto, c); break;
                case "DNS": Ferramentas.RestaurarDns(foto, c); break;
                case "NETPM":
                case "USBPM": RedeEnergiaPasso.Restaurar(foto, c); break;
                case "BCD": BcdPasso.Restaurar(p[1], foto, c); break;
                case "PLANO": PlanoEnergiaPasso.Restaurar(foto, c); break;
                case "SVC": ServicoPasso.Restaurar(p[1], foto, c); break;
                case "HIBER": HibernacaoPasso.Restaurar(foto, c); break;
                default: throw new InvalidOperationException("não sei desfazer a anotação " + chave);
            }
            if (!c.Simulacao) Remover(chave);
        }
    }
}
