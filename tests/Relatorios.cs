using System;
using System.IO;
using System.Reflection;
using System.Runtime.ExceptionServices;
using Xunit;

// The jobs share process-wide settings (MAGO_PASTA_DADOS and the other MAGO_* variables, the registry): one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CydaZo.Testes
{
    // Each self-check of the program writes its report to a path: this gives it one and reads it back.
    internal static class Relatorios
    {
        public static string Novo() => Path.Combine(Path.GetTempPath(), "cydazo-" + Guid.NewGuid().ToString("N") + ".txt");

        public static string Ler(string caminho) => File.Exists(caminho) ? File.ReadAllText(caminho) : "";

        // Runs a self-check on a fresh report path; gives its failures and its report.
        public static int Rodar(Func<string, int> teste, out string relatorio)
        {
            string rel = Novo();
            int falhas = teste(rel);
            relatorio = Ler(rel);
            File.Delete(rel);
            return falhas;
        }

        // Programa's own jobs (TesteInicializacao, JogoOp, ...) are private: called by name, with the arguments Main passes.
        public static object Programa(string metodo, params object[] args)
        {
            MethodInfo m = typeof(Sistema).Assembly.GetType("CydaZo.Programa", true)
                .GetMethod(metodo, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public);
            try { return m.Invoke(null, args); }
            catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); throw; }
        }
    }
}
