using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace CydaZo
{
    /// <summary>
    /// O que um programa deixa para trás ao desinstalar: anota onde ele está antes, caça as
    /// sobras depois (só as que vêm marcadas vão para a quarentena; as pastas ficam na lista
    /// de sobras, para o usuário ver e decidir) e diz o que ficou.
    /// </summary>
    public static class RastroDesinstalacao
    {
        /// <summary>Onde o programa está agora: as pastas dele e a entrada na lista do Windows.</summary>
        public static List<string> ColetarPos(ProgramaInstalado p)
        {
            var pos = Desinstalador.Restos(p).Select(r => r.Item1).ToList();
            if (Reg.ChaveExiste(p.Chave)) pos.Add(p.Chave);
            return pos;
        }

        /// <summary>A lista de lugares em texto, uma linha cada, para comparar depois.</summary>
        public static string ProvaDeTerminou(List<string> pos)
        {
            return string.Join("\n", pos);
        }

        /// <summary>
        /// Manda para a quarentena as sobras marcadas ligadas ao programa que saiu. progresso recebe
        /// "Lixo apagado..." por pasta guardada; leitura recebe o resto do que a quarentena conta.
        /// Devolve quantas sobras foram juntadas.
        /// </summary>
        public static int CacarRastros(ProgramaInstalado p, Action<string> progresso, Action<string> leitura)
        {
            var removidos = new[] { p };
            var c = new Contexto { Saida = leitura };
            int juntados = 0;
            foreach (Sobra s in Sobras.Listar(null, removidos).Where(s => s.Marcada && (s.Programa == p.Nome
                || s.Caminho.Equals(p.Chave, StringComparison.OrdinalIgnoreCase))))
            {
                ResultadoQ r = Quarentena.Mover(s, c, removidos);
                if (!r.Ok) continue;
                juntados++;
                if (s.Tipo == "pasta") progresso("Lixo apagado da vista: " + s.Caminho + " (na quarentena por " + Quarentena.Dias + " dias)");
            }
            return juntados;
        }

        /// <summary>
        /// Compara com a lista de antes: diz se o programa saiu da lista do Windows e o que dos
        /// lugares dele ainda existe.
        /// </summary>
        public static string AcharSobraParaOMesmoProgramaNalista(ProgramaInstalado p, string antes)
        {
            var linhas = new List<string>();
            bool naLista = Desinstalador.Listar().Any(x => x.Chave.Equals(p.Chave, StringComparison.OrdinalIgnoreCase));
            linhas.Add(naLista ? "O " + p.Nome + " ainda aparece na lista de programas do Windows." : "O " + p.Nome + " saiu da lista de programas do Windows.");
            foreach (string lugar in (antes ?? "").Split('\n').Where(l => l.Length > 0))
            {
                bool existe = lugar.StartsWith("HK", StringComparison.OrdinalIgnoreCase) ? Reg.ChaveExiste(lugar) : Directory.Exists(lugar);
                if (existe && !lugar.Equals(p.Chave, StringComparison.OrdinalIgnoreCase)) linhas.Add("Ainda existe: " + lugar);
            }
            return string.Join("\n", linhas);
        }

        /// <summary>O nome do programa só com letras e números, sem a versão: serve de chave do rastro.</summary>
        public static string ChaveSegura(ProgramaInstalado p)
        {
            return Sobras.Norm(Sobras.SemVersao(p.Nome));
        }
    }
}
