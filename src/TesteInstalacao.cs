using System;
using System.IO;
using System.Linq;
using System.Text;

namespace CydaZo
{
    // Conferência da cópia fixa do programa (--teste-instalacao): qual cópia é mais nova, a versão
    // anotada e a cópia do exe para a pasta fixa. Copia só dentro de uma pasta temporária e devolve
    // a versão anotada como estava.
    public static class TesteInstalacao
    {
        public static int Rodar(string relatorio)
        {
            var sb = new StringBuilder();
            int falhas = 0;
            Action<bool, string> ok = (c, t) => { sb.AppendLine((c ? "ok     " : "FALHA  ") + t); if (!c) falhas++; };
            string pasta = Path.Combine(Path.GetTempPath(), "mago-instalacao-teste-" + Guid.NewGuid().ToString("N"));
            int anotada = Instalacao.VersaoInstalada();
            // a pasta da cópia fixa que não existia antes do teste sai junto com ele
            string pastaFixa = Path.GetDirectoryName(Instalacao.CaminhoFixo);
            bool havia = Directory.Exists(pastaFixa);
            try
            {
                int v = AutoAtualizacao.VersaoAtual;
                ok(Instalacao.CopiaInstaladaEhMaisNova(v, v + 1) && !Instalacao.CopiaInstaladaEhMaisNova(v, v) && !Instalacao.CopiaInstaladaEhMaisNova(v + 1, v),
                    "só a cópia instalada de versão maior conta como mais nova");

                Instalacao.AnotarVersaoInstalada(v + 1);
                ok(Instalacao.VersaoInstalada() == v + 1, "versão anotada é lida de volta: " + Instalacao.VersaoInstalada());

                Directory.CreateDirectory(pasta);
                string origem = Path.Combine(pasta, "origem.exe");
                string destino = Path.Combine(Path.Combine(pasta, "fixa"), "CydaZo.exe");
                byte[] conteudo = new byte[300000];
                new Random(7).NextBytes(conteudo);
                File.WriteAllBytes(origem, conteudo);
                string erro = Instalacao.Copiar(origem, destino);
                ok(erro == null && File.Exists(destino) && File.ReadAllBytes(destino).SequenceEqual(conteudo), "copia o exe inteiro para a pasta fixa (" + (erro ?? "ok") + ")");
                // uma segunda cópia por cima da que já existe também vale
                conteudo[0] ^= 0xFF;
                File.WriteAllBytes(origem, conteudo);
                erro = Instalacao.Copiar(origem, destino);
                ok(erro == null && File.ReadAllBytes(destino).SequenceEqual(conteudo), "troca a cópia fixa por uma nova (" + (erro ?? "ok") + ")");
                ok(Instalacao.Copiar(Path.Combine(pasta, "nao-existe.exe"), destino) != null, "exe que não existe: devolve o erro e não copia");

                ok(!File.Exists(Instalacao.CaminhoFixo) || Instalacao.ExeFixo == Instalacao.CaminhoFixo, "com a cópia fixa no lugar, é ela que abre: " + Instalacao.ExeFixo);
            }
            catch (Exception e) { falhas++; sb.AppendLine("ERRO: " + e); }
            finally
            {
                try { if (havia) Instalacao.AnotarVersaoInstalada(anotada); else Directory.Delete(pastaFixa, true); } catch { }
                try { Directory.Delete(pasta, true); } catch { }
            }
            sb.AppendLine("falhas: " + falhas);
            File.WriteAllText(relatorio, sb.ToString(), Encoding.UTF8);
            return falhas;
        }
    }
}
