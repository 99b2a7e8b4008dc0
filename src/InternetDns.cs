using System;
using System.Collections.Generic;
using System.Linq;

namespace CydaZo
{
    // Troca o DNS das placas de rede conectadas pela opção escolhida no teste de internet, pelo mesmo
    // caminho da ferramenta de DNS (com a cópia para desfazer). Volta ("", placas trocadas) quando deu
    // certo, ou (motivo, "") quando não.
    public static class InternetDns
    {
        public static Tuple<string, string> Aplicar(InternetJogos.OpcaoDns o)
        {
            List<string> linhas = new List<string>();
            try { Ferramentas.DefinirDns(o.Ips, o.Nome, new Contexto { Saida = linhas.Add }); }
            catch (Exception e) { return Tuple.Create("Não deu para trocar o DNS: " + e.Message, ""); }
            // Ferramentas.DefinirDns anota "  placa: ok" ou "  placa: falhou (...)" para cada placa.
            List<string> feitas = linhas.Select(l => l.Trim()).Where(l => l.EndsWith(": ok")).Select(l => l.Substring(0, l.Length - 4)).ToList();
            if (feitas.Count > 0) return Tuple.Create("", string.Join(", ", feitas.ToArray()));
            string falha = linhas.Select(l => l.Trim()).FirstOrDefault(l => l.Contains(": falhou"));
            return Tuple.Create(falha != null ? "Não deu para trocar o DNS em " + falha : linhas.Count > 0 ? linhas[0] : "Nenhuma rede conectada.", "");
        }
    }
}
