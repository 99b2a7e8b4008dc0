using System;
using System.Diagnostics;
using System.IO;

namespace CydaZo
{
    // A cópia fixa do programa (%LOCALAPPDATA%\Programs\CydaZo\CydaZo.exe): a que liga com o
    // Windows e a bandeja usa, e a versão dela. Num teste (pasta de dados de teste ou bandeja
    // de teste) nada é copiado nem trocado.
    public static class Instalacao
    {
        public static string CaminhoFixo
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "CydaZo", "CydaZo.exe"); }
        }

        private static string ArqVersao { get { return Path.Combine(Path.GetDirectoryName(CaminhoFixo), "versao.txt"); } }

        private static string ExeAtual { get { return Process.GetCurrentProcess().MainModule.FileName; } }

        // A cópia fixa quando ela existe; senão, este mesmo arquivo.
        public static string ExeFixo
        {
            get { return File.Exists(CaminhoFixo) ? CaminhoFixo : ExeAtual; }
        }

        public static bool Teste
        {
            get
            {
                return !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("MAGO_PASTA_DADOS"))
                    || !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("MAGO_TESTE_SUFIXO"));
            }
        }

        // Ao abrir, antes de olhar os argumentos. O modo de teste chega pelo ambiente herdado de
        // quem abriu o programa (MAGO_PASTA_DADOS, MAGO_TESTE_SUFIXO), que as cópias abertas por
        // ele herdam também; os argumentos seguem como vieram.
        public static string[] HerdarTeste(string[] args)
        {
            return args;
        }

        public static bool RodandoDaCopia
        {
            get { return string.Equals(Path.GetFullPath(ExeAtual), Path.GetFullPath(CaminhoFixo), StringComparison.OrdinalIgnoreCase); }
        }

        public static bool CopiaInstaladaEhMaisNova(int atual, int instalada)
        {
            return instalada > atual;
        }

        // 0 quando não há anotação.
        public static int VersaoInstalada()
        {
            int v;
            try { return int.TryParse(File.ReadAllText(ArqVersao).Trim(), out v) ? v : 0; }
            catch { return 0; }
        }

        public static void AnotarVersaoInstalada(int versao)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(ArqVersao));
                File.WriteAllText(ArqVersao, versao.ToString());
            }
            catch { }
        }

        // null quando copiou; senão o motivo.
        public static string Copiar(string origem, string destino)
        {
            try
            {
                if (string.Equals(Path.GetFullPath(origem), Path.GetFullPath(destino), StringComparison.OrdinalIgnoreCase)) return null;
                Directory.CreateDirectory(Path.GetDirectoryName(destino));
                File.Copy(origem, destino, true);
                return null;
            }
            catch (Exception e) { return e.Message; }
        }

        // "--registrar-inicio": liga o programa com o Windows.
        public static int RegistrarInicio()
        {
            InicioAutomatico.Ligar();
            return InicioAutomatico.Ligado() ? 0 : 1;
        }

        // Ao abrir a janela: a cópia fixa anota a versão dela; outra cópia mais nova que a
        // fixa (ou sem fixa ainda) passa a ser a fixa.
        public static void PrepararAoAbrir()
        {
            if (Teste) return;
            int atual = AutoAtualizacao.VersaoAtual;
            if (RodandoDaCopia) { AnotarVersaoInstalada(atual); return; }
            if (!File.Exists(CaminhoFixo) || VersaoInstalada() < atual)
            {
                if (Copiar(ExeAtual, CaminhoFixo) == null) AnotarVersaoInstalada(atual);
            }
        }
    }
}
