using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace CydaZo
{
    /// <summary>
    /// A quarentena vista da tela de sobras: carrega os itens, manda uma lista de sobras de uma
    /// vez e restaura um item, sempre pela Quarentena.
    /// </summary>
    public static class QuarentenaSobras
    {
        public static List<ItemQuarentena> Carregar()
        {
            return Quarentena.Itens();
        }

        /// <summary>
        /// Manda cada sobra para a quarentena. Conta as que foram, as que não cabem no disco da
        /// quarentena e as que já estavam lá.
        /// </summary>
        public static (int feitos, int semEspaco, int jaEstavam) Mandar(List<Sobra> sobras)
        {
            int feitos = 0, semEspaco = 0, jaEstavam = 0;
            var c = new Contexto { Saida = l => { } };
            var origens = new HashSet<string>(Quarentena.Itens().Select(i => i.Origem), StringComparer.OrdinalIgnoreCase);
            foreach (Sobra s in sobras)
            {
                if (origens.Contains(s.Caminho)) { jaEstavam++; continue; }
                if (s.Tipo == "pasta" && !Cabe(s)) { semEspaco++; continue; }
                if (Quarentena.Mover(s, c).Ok) feitos++;
            }
            return (feitos, semEspaco, jaEstavam);
        }

        // Pasta em outro disco é copiada para a quarentena: precisa de espaço livre lá.
        public static bool Cabe(Sobra s)
        {
            try
            {
                string raiz = Quarentena.Raiz();
                if (string.Equals(Path.GetPathRoot(raiz), Path.GetPathRoot(s.Caminho), StringComparison.OrdinalIgnoreCase)) return true;
                return new DriveInfo(Path.GetPathRoot(raiz)).AvailableFreeSpace > s.Bytes;
            }
            catch { return true; }
        }

        /// <summary>Devolve o item para onde estava; o texto diz o que aconteceu.</summary>
        public static string Restaurar(ItemQuarentena item)
        {
            ResultadoQ r = Quarentena.Restaurar(item.Id, new Contexto { Saida = l => { } });
            return r.Ok ? r.Mensagem : "Não deu: " + r.Mensagem;
        }
    }
}
