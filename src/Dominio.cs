/*
 * Plain data holders for a diagnosis: EntradaDiagnostico gathers measurements already collected,
 * including a list of ProcPesado entries for heavy processes, and Causa carries one finding with a
 * weight, display texts, an action and a target. The types have no behaviour, and the string
 * fields start empty rather than null.
 */
using System;
using System.Collections.Generic;

namespace CydaZo
{
    public class Causa
    {
        public int Peso;
        public string Id = "";
        public string Titulo = "";
        public string Texto = "";
        public string Botao = "";

        // O que a causa faz quando alguém pede para consertar.
        public string Acao = "";

        public string Alvo = "";
    }

    public class ProcPesado
    {
        public string Nome = "";
        public long Ram;
        public double Cpu;
        public int Processos;
        public bool PodeFechar;
    }

    // Tudo o que a avaliação precisa olhar, já coletado.
    public class EntradaDiagnostico
    {
        public long RamTotal;
        public int RamPct;
        public List<ProcPesado> Processos = new List<ProcPesado>();
        /// <summary>
        /// Starts at -1, not 0, so a count never filled in stays distinguishable from a real zero;
        /// the other -1 defaults below follow the same pattern.
        /// </summary>
        public int InicioLigados = -1;
        public List<Tuple<string, long, long>> Discos = new List<Tuple<string, long, long>>();
        public string LetraSistema = "C:";
        public bool SistemaEmHd;
        public long Lixo = -1;
        public bool PaginacaoPequena;
        public List<string> DiscosRuins = new List<string>();
        public int SegurosFaltando;
        public int VideoDias = -1;
        public string VideoNome = "";
        public int CalorGpu = -1;
        public int CalorCpu = -1;
        public string CalorJogo = "";
        /// <summary>
        /// Nullable, so it stays null until a moment is actually recorded.
        /// </summary>
        public DateTime? MemoriaEsgotou;
        public List<Tuple<string, int>> Travaram = new List<Tuple<string, int>>();
        public DateTime? TelaReiniciou;
        public int TelasAzuis = -1;
        public int DriverVideoReiniciou = -1;
        public int DesligouSozinho = -1;
        /// <summary>
        /// Unlike the other flags, this one defaults to true.
        /// </summary>
        public bool PaginacaoAutomatica = true;
    }
}
