using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Win32;
using Xunit;

namespace CydaZo.Testes
{
    // Os modos que Programa.Main resolve sozinho (ou que nenhuma outra área testa), chamados como o Main
    // chama, numa pasta de dados de teste (MAGO_PASTA_DADOS) apagada no fim.
    public class ModosTestes : IDisposable
    {
        const string Run = @"Software\Microsoft\Windows\CurrentVersion\Run";
        const string Aprovado = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run";
        readonly string pasta = Path.Combine(Path.GetTempPath(), "cydazo-modos-" + Guid.NewGuid().ToString("N"));
        readonly string antes = Environment.GetEnvironmentVariable("MAGO_PASTA_DADOS");

        public ModosTestes()
        {
            Environment.SetEnvironmentVariable("MAGO_PASTA_DADOS", pasta);
            Backup.Recarregar();
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("MAGO_PASTA_DADOS", antes);
            try { Directory.Delete(pasta, true); } catch { }
            Backup.Recarregar();
        }

        // --depois-de-atualizar PID: a cópia nova espera a velha sair; pid que já saiu ou que não é número não segura nada
        [Fact]
        public void DepoisDeAtualizarEsperaAVersaoAntigaSair()
        {
            using (Process velha = Process.Start(new ProcessStartInfo("sleep", "2") { UseShellExecute = false }))
            {
                var t = Stopwatch.StartNew();
                AutoAtualizacao.EsperarVersaoAntiga(velha.Id.ToString());
                Assert.True(velha.HasExited, "voltou com a versão antiga ainda aberta");
                Assert.True(t.Elapsed.TotalSeconds > 1, "não esperou: " + t.Elapsed);
                t.Restart();
                AutoAtualizacao.EsperarVersaoAntiga(velha.Id.ToString());
                AutoAtualizacao.EsperarVersaoAntiga("nao-e-pid");
                Assert.True(t.Elapsed.TotalSeconds < 1, "esperou por quem não existe: " + t.Elapsed);
            }
        }

        // --teste-inicializacao REL ALVO: desliga e religa um programa do Run do usuário e devolve o registro como era;
        // alvo que não está na lista é uma falha
        [Fact]
        public void TesteInicializacaoAlternaEDevolveOItem()
        {
            string nome = "CydaZoModos" + Guid.NewGuid().ToString("N");
            bool tinhaAprovado;
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(Aprovado)) tinhaAprovado = k != null;
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(Run)) k.SetValue(nome, "\"/bin/true\" --bandeja");
            try
            {
                string rel = Relatorios.Novo();
                int r = (int)Relatorios.Programa("TesteInicializacao", rel, nome);
                string texto = Relatorios.Ler(rel);
                Assert.True(r == 0, texto);
                Assert.Contains("registro: IGUAL ao de antes", texto);
                Assert.Null(Reg.Ler(@"HKCU\" + Aprovado, nome));

                string rel2 = Relatorios.Novo();
                Assert.Equal(1, (int)Relatorios.Programa("TesteInicializacao", rel2, nome + "-outro"));
                Assert.Contains("alvo nao encontrado entre os itens do usuario", Relatorios.Ler(rel2));
                File.Delete(rel); File.Delete(rel2);
            }
            finally
            {
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(Run)) k.DeleteValue(nome, false);
                if (!tinhaAprovado) Registry.CurrentUser.DeleteSubKeyTree(Aprovado, false);
                else using (RegistryKey k = Registry.CurrentUser.OpenSubKey(Aprovado, true)) k.DeleteValue(nome, false);
            }
        }

        // --ponto-diagnostico REL MODULO: sem luzes no PC (aqui não há SMBus) para na primeira conferência e apaga a pasta dele
        [Fact]
        public void PontoDiagnosticoSemLuzesParaEApagaAPasta()
        {
            string rel = Relatorios.Novo();
            Func<string[]> pastas = () => Directory.GetDirectories(Path.GetTempPath(), "mago-diag-*");
            var antesDele = pastas();
            int r = EfeitoReal.Diagnostico(rel, "modulo", 10, 45, 2);
            string texto = Relatorios.Ler(rel);
            Assert.True(r == 1, texto);
            Assert.Contains("FALHA  nao achei luzes", texto);
            Assert.Empty(pastas().Except(antesDele));
            File.Delete(rel);
        }

        // --sobras REL: a lista do rastreador em texto; pasta só com dados parada há meses entra com confiança baixa,
        // a mexida há pouco (pode ser de programa instalado) fica de fora
        [Fact]
        public void SobrasListaAPastaParadaENaoARecente()
        {
            string raiz = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string marca = Guid.NewGuid().ToString("N").Substring(0, 12);
            string parada = Path.Combine(raiz, "ZzModosParada" + marca), recente = Path.Combine(raiz, "ZzModosRecente" + marca);
            try
            {
                foreach (string d in new[] { parada, recente })
                {
                    Directory.CreateDirectory(d);
                    File.WriteAllBytes(Path.Combine(d, "save.dat"), new byte[80 * 1024]);
                }
                File.SetLastWriteTime(Path.Combine(parada, "save.dat"), DateTime.Now.AddDays(-90));
                string rel = Relatorios.Novo();
                File.WriteAllText(rel, Sobras.Texto(Sobras.Listar(null, null)), new UTF8Encoding(true));
                string[] linhas = File.ReadAllLines(rel);
                File.Delete(rel);
                string linha = linhas.FirstOrDefault(l => l.Contains(parada));
                Assert.True(linha != null, string.Join("\n", linhas));
                Assert.StartsWith("[baixa] pasta", linha);
                Assert.Contains("Pasta só com dados", linha);
                Assert.DoesNotContain(linhas, l => l.Contains(recente));
            }
            finally
            {
                try { Directory.Delete(parada, true); } catch { }
                try { Directory.Delete(recente, true); } catch { }
            }
        }

        // --relatorio-luzes REL: o relatório das luzes para o suporte; sem luzes e sem WMI (Mono) cada parte diz o que não leu
        [Fact]
        public void RelatorioLuzesDizOQueLeuEOQueNao()
        {
            string rel = Relatorios.Novo();
            File.WriteAllText(rel, RelatorioLuzes.Montar("(linha de comando)", null), new UTF8Encoding(true));
            string s = Relatorios.Ler(rel);
            File.Delete(rel);
            Assert.StartsWith("RELATÓRIO DAS LUZES DO MAGO BOOSTER", s);
            Assert.Contains("Situação das luzes: (linha de comando)", s);
            Assert.Contains("== Programa ==", s);
            Assert.Contains("== Computador ==", s);
            Assert.Contains("Placa-mãe: não li (", s);
            Assert.Contains("== O que o Mago Booster controla ==" + Environment.NewLine + "nada: as luzes não abriram", s);
        }
    }
}
