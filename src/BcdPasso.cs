using System;
using System.Linq;

namespace CydaZo
{
    /// <summary>Muda uma opção do boot pelo bcdedit. O valor de antes fica no backup como "BCD|nome".</summary>
    public class BcdPasso : IPasso
    {
        readonly string nome, valor;
        public BcdPasso(string nome, string valor) { this.nome = nome; this.valor = valor; }

        string Chave => "BCD|" + nome;

        /// <summary>
        /// A leitura do bcdedit é a mesma para todos os passos: feita uma vez e guardada até Esquecer.
        /// </summary>
        static readonly object trava = new object();
        static string lido;
        static bool leu;

        /// <summary>Esquece a leitura do boot: chamar quando o catalogo manda checar de novo.</summary>
        public static void Esquecer() { lock (trava) { lido = null; leu = false; } }

        /// <summary>A saida do "bcdedit /enum {current}"; null quando o bcdedit nao responde.</summary>
        static string Listar()
        {
            lock (trava)
            {
                if (!leu)
                {
                    leu = true;
                    try
                    {
                        string saida;
                        lido = Sistema.Rodar("bcdedit.exe", "/enum {current}", out saida) == 0 ? saida : null;
                    }
                    catch { lido = null; }
                }
                return lido;
            }
        }

        /// <summary>O valor da opção no boot atual; "ausente" quando não está gravada; null quando não deu para ler.</summary>
        static string Ler(string nome)
        {
            string saida = Listar();
            if (saida == null) return null;
            foreach (string l in saida.Split('\n'))
            {
                string[] partes = l.Trim().Split(new[] { ' ', '\t' }, 2, StringSplitOptions.RemoveEmptyEntries);
                if (partes.Length == 2 && partes[0].Equals(nome, StringComparison.OrdinalIgnoreCase)) return partes[1].Trim();
            }
            return "ausente";
        }

        public bool? Aplicado()
        {
            string atual = Ler(nome);
            if (atual == null) return null;
            return atual.Equals(valor, StringComparison.OrdinalIgnoreCase);
        }

        public void Aplicar(Contexto c)
        {
            string atual = Ler(nome);
            if (atual == null) { c.Log("  nao consegui ler o boot (bcdedit): pulando " + nome); return; }
            if (atual.Equals(valor, StringComparison.OrdinalIgnoreCase)) { c.Log("  ja estava: boot " + nome + " = " + valor); return; }
            c.Log("  boot: bcdedit /set " + nome + " " + valor);
            if (c.Simulacao) return;
            // Só o primeiro valor visto fica anotado, para desfazer voltar ao original.
            if (!Backup.Tem(Chave)) Backup.Guardar(Chave, atual);
            Sistema.RodarOuAvisar("bcdedit.exe", "/set " + nome + " " + valor, c);
            Esquecer();
        }

        public void Reverter(Contexto c)
        {
            if (!Backup.Tem(Chave)) { c.Log("  nada a desfazer no boot " + nome + " (o programa não mudou isso)"); return; }
            Backup.Restaurar(Chave, c);
        }

        /// <summary>Volta a opção ao que a foto do backup diz: "ausente" apaga, outro valor grava.</summary>
        public static void Restaurar(string nome, string foto, Contexto c)
        {
            string args = foto == "ausente" ? "/deletevalue " + nome : "/set " + nome + " " + foto;
            c.Log("  volta: bcdedit " + args);
            if (c.Simulacao) return;
            Sistema.RodarOuAvisar("bcdedit.exe", args, c);
            Esquecer();
        }
    }
}
