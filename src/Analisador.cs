using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace CydaZo
{
    /// <summary>
    /// Analisador de disco: soma o tamanho de cada pasta (sem seguir junction nem link, para não
    /// contar nada duas vezes), guarda os maiores arquivos e manda um arquivo para a lixeira.
    /// </summary>
    public static class Analisador
    {
        public const int QuantosMaiores = 60;

        // Pastas de primeiro nível que nunca perdem arquivo, em qualquer disco.
        static readonly string[] PastasDoSistema = { "Windows", "Program Files", "Program Files (x86)", "ProgramData" };
        // Arquivos de paginação e hibernação na raiz do disco.
        static readonly string[] ArquivosDoSistema = { "pagefile.sys", "swapfile.sys", "hiberfil.sys" };

        public static ResultadoAnalise Analisar(string raiz, Action<ResultadoAnalise, string> progresso)
        {
            var relogio = Stopwatch.StartNew();
            var r = new ResultadoAnalise();
            string caminho = raiz.Length > 1 ? raiz.TrimEnd('\\', '/') : raiz;
            r.Raiz = new NoPasta { Nome = Path.GetFileName(caminho).Length > 0 ? Path.GetFileName(caminho) : caminho, Caminho = caminho };
            var ultimoAviso = Stopwatch.StartNew();
            Somar(new DirectoryInfo(raiz), r.Raiz, r, progresso, ultimoAviso);
            r.Tempo = relogio.Elapsed;
            return r;
        }

        static void Somar(DirectoryInfo dir, NoPasta no, ResultadoAnalise r, Action<ResultadoAnalise, string> progresso, Stopwatch ultimoAviso)
        {
            try
            {
                foreach (FileInfo f in dir.EnumerateFiles())
                {
                    long tamanho;
                    DateTime data;
                    try { tamanho = f.Length; data = f.LastWriteTime; } catch { continue; }
                    no.TamanhoSoltos += tamanho;
                    no.Arquivos++;
                    r.Arquivos++;
                    r.BytesVistos += tamanho;
                    Guardar(r.Maiores, f, tamanho, data);
                }
            }
            catch { MarcarSemAcesso(no, r); }

            try
            {
                foreach (DirectoryInfo sub in dir.EnumerateDirectories())
                {
                    // Junction e link simbólico ficam de fora: o destino já é contado onde mora.
                    try { if ((sub.Attributes & FileAttributes.ReparsePoint) != 0) continue; } catch { continue; }
                    var filha = new NoPasta { Nome = sub.Name, Caminho = sub.FullName, Mae = no };
                    r.Pastas++;
                    Somar(sub, filha, r, progresso, ultimoAviso);
                    no.Filhas.Add(filha);
                }
            }
            catch { MarcarSemAcesso(no, r); }

            no.Tamanho = no.TamanhoSoltos + no.Filhas.Sum(x => x.Tamanho);
            no.Arquivos += no.Filhas.Sum(x => x.Arquivos);
            no.Filhas.Sort((a, b) => b.Tamanho.CompareTo(a.Tamanho));

            // Avisa o progresso no máximo 5 vezes por segundo.
            if (progresso != null && ultimoAviso.ElapsedMilliseconds >= 200)
            {
                ultimoAviso.Restart();
                progresso(r, no.Caminho);
            }
        }

        static void MarcarSemAcesso(NoPasta no, ResultadoAnalise r)
        {
            if (no.SemAcesso) return;
            no.SemAcesso = true;
            r.SemAcesso++;
        }

        // Mantém a lista dos maiores em ordem, do maior para o menor, com no máximo QuantosMaiores.
        static void Guardar(List<ArquivoGrande> maiores, FileInfo f, long tamanho, DateTime data)
        {
            if (maiores.Count >= QuantosMaiores && tamanho <= maiores[maiores.Count - 1].Tamanho) return;
            int i = maiores.Count;
            while (i > 0 && maiores[i - 1].Tamanho < tamanho) i--;
            maiores.Insert(i, new ArquivoGrande { Nome = f.Name, Caminho = f.FullName, Tamanho = tamanho, Modificado = data });
            if (maiores.Count > QuantosMaiores) maiores.RemoveAt(maiores.Count - 1);
        }

        /// <summary>
        /// Falso para o que não pode ir para a lixeira: raiz do disco, raiz do usuário, arquivos de
        /// paginação e tudo dentro de Windows, Program Files e ProgramData, em qualquer disco.
        /// </summary>
        public static bool PodeApagar(string caminho)
        {
            if (string.IsNullOrWhiteSpace(caminho)) return false;
            string c = caminho.Replace('/', '\\').TrimEnd('\\');
            string[] partes = c.Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
            // "C:" sozinho (ou nada) é a raiz do disco.
            if (partes.Length <= 1) return false;
            if (PastasDoSistema.Any(p => p.Equals(partes[1], StringComparison.OrdinalIgnoreCase))) return false;
            if (partes.Length == 2 && ArquivosDoSistema.Any(p => p.Equals(partes[1], StringComparison.OrdinalIgnoreCase))) return false;

            // As mesmas pastas onde o Windows diz que elas estão (Windows instalado em outro lugar).
            foreach (var pasta in new[] { Environment.SpecialFolder.Windows, Environment.SpecialFolder.ProgramFiles,
                Environment.SpecialFolder.ProgramFilesX86, Environment.SpecialFolder.CommonApplicationData })
            {
                string p = Environment.GetFolderPath(pasta).Replace('/', '\\').TrimEnd('\\');
                if (p.Length > 0 && (c.Equals(p, StringComparison.OrdinalIgnoreCase) || c.StartsWith(p + "\\", StringComparison.OrdinalIgnoreCase))) return false;
            }
            string perfil = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile).Replace('/', '\\').TrimEnd('\\');
            if (perfil.Length > 0 && c.Equals(perfil, StringComparison.OrdinalIgnoreCase)) return false;
            return true;
        }

        /// <summary>Manda um arquivo para a lixeira (dá para recuperar). Falso quando não foi.</summary>
        public static bool MandarParaLixeira(string caminho, Contexto c)
        {
            c.Log("> Lixeira: " + caminho + (c.Simulacao ? " (simulação)" : ""));
            if (!PodeApagar(caminho))
            {
                c.Log("  recusado: pasta do sistema ou de programas");
                return false;
            }
            if (c.Simulacao) return false;
            try
            {
                Microsoft.VisualBasic.FileIO.FileSystem.DeleteFile(caminho,
                    Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs,
                    Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin);
            }
            catch (Exception e)
            {
                c.Log("  não deu: " + e.Message);
                return false;
            }
            bool foi = !File.Exists(caminho);
            c.Log(foi ? "  foi para a lixeira" : "  o arquivo continua lá");
            return foi;
        }
    }
}
