/*
 * Wraps an external program as a reversible step. Aplicar runs Exe with ArgsAplicar unless Checar
 * already reports the step done, and Reverter runs ArgsReverter when one is set. In simulation,
 * both only log the command line.
 */
using System;
using System.Linq;

namespace CydaZo
{
    /// <summary>Um passo que usa um programa lá de fora — bcdedit, sc...</summary>
    public class ComandoPasso : IPasso
    {
        public string Rotulo;
        public Func<bool?> Checar;
        public string Exe;
        public string ArgsAplicar;
        public string ArgsReverter;     // null = não tem volta

        public bool? Aplicado() { return Checar(); }

        public void Aplicar(Contexto c)
        {
            // Only a definite true skips the step; false and null both go on to run the command.
            if (Aplicado() == true) { c.Log("  ja estava: " + Rotulo); return; }
            c.Log("  " + Rotulo + ": " + Exe + " " + ArgsAplicar);
            if (c.Simulacao) return;
            string saida;
            int r = Sistema.Rodar(Exe, ArgsAplicar, out saida);
            // A nonzero exit code is logged as a warning and nothing is thrown, so the caller
            // carries on.
            if (r != 0) c.Log("  aviso: " + Ultima(saida));
        }

        public void Reverter(Contexto c)
        {
            if (ArgsReverter == null) { c.Log("  " + Rotulo + ": nao tem volta automatica"); return; }
            c.Log("  volta: " + Exe + " " + ArgsReverter);
            if (c.Simulacao) return;
            string saida;
            if (Sistema.Rodar(Exe, ArgsReverter, out saida) != 0) c.Log("  aviso: " + Ultima(saida));
        }

        private static string Ultima(string s)
        {
            // Keeps the last non-blank trimmed line, e.g. "x\r\ny\r\n" gives "y"; output with no
            // text gives "sem resposta".
            string[] l = s.Split('\n').Select(x => x.Trim()).Where(x => x.Length > 0).ToArray();
            return l.Length == 0 ? "sem resposta" : l[l.Length - 1];
        }
    }
}
