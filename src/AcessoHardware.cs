using System;
using System.Collections.Generic;
using System.Management;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace CydaZo
{
    // Driver das luzes dos aparelhos.
    public interface IDriverLuzes : IDisposable
    {
        bool Abrir();
        string Erro { get; }
        /// <summary>
        /// The list passed in collects warnings found during the search.
        /// </summary>
        List<AparelhoLuz> Procurar(List<string> avisos);
        string LerEstado(AparelhoLuz a);
        bool Confere(AparelhoLuz a, EfeitoLuz e);
        bool Aplicar(AparelhoLuz a, EfeitoLuz e);
        bool Devolver(AparelhoLuz a, string estado);
        bool PintarFaixas(AparelhoLuz a, List<FaixaCor> faixas);
        bool ProtegerConfiguracao(AparelhoLuz a);
    }

    // Universal: um driver por fabricante.
    public interface IDriverVentoinha
    {
        string Nome { get; }
        bool Abrir();
        string Erro { get; }
        /// <summary>
        /// Besides the fans, gives two status codes through out parameters.
        /// </summary>
        List<VentoinhaItem> Ler(out int codStatus, out int codControle);
        /// <summary>
        /// `como` says back how the change was made.
        /// </summary>
        bool Mudar(uint id, bool manual, int nivel, out string como);
        int Temperatura();
    }

    // Passo de uma alteração (geral: Aplicado, Aplicar, Reverter).
    public interface IPasso
    {
        /// <summary>
        /// null when the state cannot be told.
        /// </summary>
        bool? Aplicado();
        void Aplicar(Contexto c);
        void Reverter(Contexto c);
    }

    // Quão seguro é cada passo (geral: Arriscado / Moderado / Seguro).
    public enum Risco
    {
        /// <summary>
        /// Order of the members sets their numeric values: Seguro is 0, Arriscado is 2.
        /// </summary>
        Seguro,
        Moderado,
        Arriscado
    }

    // Estado da alteração (geral: Aplicado, Parcial, NaoAplicado, Indisponivel).
    public enum Estado
    {
        Aplicado,
        Parcial,
        NaoAplicado,
        Indisponivel
    }

}
