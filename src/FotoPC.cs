/*
 * Plain data classes with public fields and no behaviour. FotoPC holds a list of DiscoFoto
 * entries, and Atendimento pairs one FotoPC in Antes with three strings.
 */
using System;
using System.Collections.Generic;
using System.Management;
using System.Security.Principal;

namespace CydaZo
{
    public class FotoPC
    {
        public DateTime Quando;
        /// <summary>
        /// String fields start as empty strings rather than null.
        /// </summary>
        public string Windows = "";
        public string Processador = "";
        public string Placa = "";
        public string Tipo = "";
        public long RamTotal;
        public long Lixo;
        public int RamUsoPct;
        public int InicioLigados;
        public int InicioTotal;
        public int Programas;
        public int AjustesAplicados;
        public int AjustesTotal;
        public int AjustesSegurosFaltando;
        public int Minidumps;
        public bool PaginacaoPequena;
        public string Paginacao = "";
        /// <summary>
        /// Both lists start empty and non-null, so entries can be added without creating the list
        /// first.
        /// </summary>
        public List<DiscoFoto> Discos = new List<DiscoFoto>();
        public List<string> SaudeDiscos = new List<string>();
    }

    public class DiscoFoto
    {
        /// <summary>
        /// Letra has no initializer, so it is null until set.
        /// </summary>
        public string Letra;
        public long Total;
        public long Livre;
    }

    public class Atendimento
    {
        /// <summary>
        /// Antes is null until a FotoPC is assigned.
        /// </summary>
        public FotoPC Antes;
        public string Cliente = "";
        public string Telefone = "";
        public string Observacoes = "";
    }
}
