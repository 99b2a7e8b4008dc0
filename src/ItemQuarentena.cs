/*
 * Holds one quarantined item's details and the outcome of a quarantine operation. DiasRestantes
 * counts down from Quarentena.Dias by whole days elapsed since Data.
 */
using System;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Principal;

namespace CydaZo
{
    public class ItemQuarentena
    {
        public string Id, Tipo, Origem, Nome, Confianca, Motivo, Pasta;
        public long Bytes;
        public DateTime Data;
        /// <summary>
        /// If Dias were 30 and Data 31 days ago, 30 - 31 = -1 and Math.Max returns 0, so the count
        /// never goes negative.
        /// </summary>
        public int DiasRestantes { get { return Math.Max(0, Quarentena.Dias - (int)(DateTime.Now - Data).TotalDays); } }
    }
    public class ResultadoQ
    {
        public bool Ok;
        public string Mensagem;
        public string Id;
        /// <summary>
        /// Builds a failed result carrying only the message, with Id left null.
        /// </summary>
        public static ResultadoQ Falha(string m) { return new ResultadoQ { Ok = false, Mensagem = m }; }
    }
}
