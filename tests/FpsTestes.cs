using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace CydaZo.Testes
{
    public class FpsTestes
    {
        // Carimbos de um FPS constante, com um tranco de trancoMs a cada cadaTranco quadros.
        static long[] Quadros(double fps, double seg, long freq, int cadaTranco = 0, double trancoMs = 0)
        {
            var l = new List<long>();
            double t = 1000.0;
            for (int i = 0; i <= (int)(fps * seg); i++)
            {
                l.Add((long)(t * freq));
                t += cadaTranco > 0 && i % cadaTranco == cadaTranco - 1 ? trancoMs / 1000.0 : 1.0 / fps;
            }
            return l.ToArray();
        }

        // O FPS de cada segundo vem de fpsEm, com 3% de tremida por quadro.
        static long[] Variando(Func<int, double> fpsEm, int semente)
        {
            var rnd = new Random(semente);
            var l = new List<long>();
            double t = 1000.0;
            while (t - 1000.0 < 20)
            {
                l.Add((long)(t * 10000000));
                t += 1.0 / fpsEm((int)(t - 1000.0)) * (1.0 + (rnd.NextDouble() - 0.5) * 0.06);
            }
            return l.ToArray();
        }

        static MedidaFps Med(double fps, double low) => new MedidaFps { Fps = fps, Low1 = low };

        [Fact]
        public void CalcularDaMediaE1PorCentoLowDeQuadrosEmQualquerOrdem()
        {
            var reto = CalculoFps.Calcular(Quadros(100, 20, 10000000), 10000000);
            Assert.Equal(100, reto.Fps, 1);
            Assert.Equal(100, reto.Low1, 1);
            Assert.Equal(2001, reto.Quadros);
            // 2% dos intervalos sao trancos de 50 ms: o 1% mais lento e so tranco (20 fps).
            var tranco = CalculoFps.Calcular(Quadros(100, 20, 10000000, 50, 50), 10000000);
            Assert.InRange(tranco.Low1, 19.5, 20.5);
            Assert.InRange(tranco.Fps, 92, 93);
            // Trancos raros (menos de 1%) nao podem levar o 1% low acima da media.
            var raro = CalculoFps.Calcular(Quadros(100, 20, 10000000, 150, 120), 10000000);
            Assert.True(raro.Low1 <= raro.Fps);
            var limpo = Quadros(144, 10, 3579545);
            var bagunca = limpo.Reverse().ToArray();
            var copia = (long[])bagunca.Clone();
            Assert.Equal(CalculoFps.Calcular(limpo, 3579545).Fps, CalculoFps.Calcular(bagunca, 3579545).Fps, 9);
            Assert.Equal(copia, bagunca);
            Assert.Null(CalculoFps.Calcular(Quadros(100, 0.2, 10000000), 10000000));
            Assert.Null(CalculoFps.Calcular(new long[40], 10000000));
            Assert.Null(CalculoFps.Calcular(Quadros(60, 5, 10000000), 0));
        }

        [Fact]
        public void CenaMudandoERecusadaEParadaEAceita()
        {
            Assert.False(CalculoFps.Calcular(Variando(s => 120.0 + 3 * s, 1), 10000000).Estavel);
            Assert.False(CalculoFps.Calcular(Variando(s => s % 4 < 2 ? 130.0 : 160.0, 3), 10000000).Estavel);
            var parado = CalculoFps.Calcular(Variando(s => 144.0, 2), 10000000);
            Assert.True(parado.Estavel && parado.Amostras >= 19);
            Assert.True(CalculoFps.Calcular(Variando(s => 100.0 + (s % 2 == 0 ? 6 : -6), 4), 10000000).Estavel);
        }

        [Fact]
        public void CompararSoDaGanhoAlemDaVariacaoNormalEDoRuido()
        {
            var c = CalculoFps.Comparar(Med(87, 52), Med(124, 78));
            Assert.True(c.Melhorou && !c.PeloLow);
            Assert.Equal(43, Math.Round(c.GanhoFps));
            Assert.True(CalculoFps.Comparar(Med(100, 50), Med(101, 60)).PeloLow);
            Assert.False(CalculoFps.Comparar(Med(100, 50), Med(102, 51)).Melhorou);
            Assert.False(CalculoFps.Comparar(Med(100, 50), Med(80, 40)).Melhorou);
            Assert.False(CalculoFps.Comparar(null, Med(1, 1)).Melhorou);
            Assert.False(CalculoFps.Comparar(Med(0, 0), Med(100, 50)).Melhorou);
            // +4% com o FPS balancando 6 para cada lado fica dentro do ruido; +10% parado passa.
            var a = CalculoFps.Calcular(Variando(s => 100.0 + (s % 2 == 0 ? 6 : -6), 4), 10000000);
            var b = CalculoFps.Calcular(Variando(s => 104.0 + (s % 2 == 0 ? 6 : -6), 5), 10000000);
            var cmp = CalculoFps.Comparar(a, b);
            Assert.True(cmp.GanhoFps >= 3 && !cmp.AlemDoRuido && !cmp.Melhorou);
            var p1 = CalculoFps.Calcular(Variando(s => 100.0 + (s % 2 == 0 ? 1 : -1), 6), 10000000);
            Assert.True(CalculoFps.Comparar(p1, CalculoFps.Calcular(Variando(s => 110.0 + (s % 2 == 0 ? 1 : -1), 7), 10000000)).Melhorou);
            var andando = CalculoFps.Calcular(Variando(s => 120.0 + 3 * s, 1), 10000000);
            Assert.False(CalculoFps.Comparar(andando, CalculoFps.Calcular(Variando(s => 200.0, 9), 10000000)).Melhorou);
        }

        [Fact]
        public void LimiteDaTelaOuDoJogoEOTextoDoGanho()
        {
            Assert.Equal(60, CalculoFps.Limite(60.1, 60, 0));
            Assert.Equal(144, CalculoFps.Limite(143.5, 144, 0));
            Assert.Equal(60, CalculoFps.Limite(59.8, 100, 0));
            Assert.Equal(0, CalculoFps.Limite(87, 144, 0));
            Assert.Equal(0, CalculoFps.Limite(0, 60, 0));
            Assert.Equal(0, CalculoFps.Limite(165.1, 100, 6.2));
            Assert.Equal(165, CalculoFps.Limite(165.1, 100, 0.8));
            Assert.Equal("+43%", CalculoFps.Porcento(42.6));
            Assert.Equal("-3%", CalculoFps.Porcento(-3.2));
            Assert.Equal("0%", CalculoFps.Porcento(-0.2));
        }


        // --teste-fps-antes-depois: sem a pasta de dados de teste nao roda; com ela, aqui as contas
        // nao chegam a rodar porque o mesmo metodo desenha a imagem em WPF, e a falha vira uma checagem.
        [Fact]
        public void TesteAntesEDepoisPedeAPastaDeTesteEContaAFalhaDoWpf()
        {
            string antes = Environment.GetEnvironmentVariable("MAGO_PASTA_DADOS");
            string pasta = Path.Combine(Path.GetTempPath(), "cydazo-fps-" + Guid.NewGuid().ToString("N"));
            int falhas;
            try
            {
                Environment.SetEnvironmentVariable("MAGO_PASTA_DADOS", null);
                falhas = Relatorios.Rodar(r => TesteTesteFps.Rodar(r, false), out string rel);
                Assert.True(falhas == 1 && rel.StartsWith("FALTA MAGO_PASTA_DADOS"), rel);
                Environment.SetEnvironmentVariable("MAGO_PASTA_DADOS", pasta);
                falhas = Relatorios.Rodar(r => TesteTesteFps.Rodar(r, false), out rel);
                Assert.True(falhas == 1 && rel.Contains("FALHA  excecao:") && rel.Contains("checagens: 1"), rel);
            }
            finally
            {
                Environment.SetEnvironmentVariable("MAGO_PASTA_DADOS", antes);
                if (Directory.Exists(pasta)) Directory.Delete(pasta, true);
            }
        }

        // Alt+B: o passo "otimizar" (TesteFpsFluxo guarda campos WPF, então é lido do código) não religa o
        // Modo Jogo já ligado, como todo chamador do Ativar, senão o estado salvo é gravado por cima.
        [Fact]
        public void OtimizarDoAltBNaoReligaOModoJogo()
        {
            string codigo = File.ReadAllText(Path.Combine(TelaTestes.Fontes(), "TesteFpsFluxo.cs"));
            int ativar = codigo.IndexOf("ModoJogo.Ativar(");
            Assert.True(codigo.LastIndexOf("if (ModoJogo.Ativo()) return;", ativar) > codigo.IndexOf("Otimizar = processo =>"), codigo.Substring(ativar - 300, 400));
        }

        // --teste-ventoinha-placa
        [Fact]
        public void VentoinhaDaPlacaPassaNoProprioTeste()
        {
            string rel;
            int falhas = Relatorios.Rodar(TesteVentoinhaPlacaMae.Rodar, out rel);
            Assert.True(falhas == 0, rel);
        }

        // --ventoinha-placa-ler: aqui nao ha PawnIO nem chip; a abertura para no erro do proprio driver.
        [Fact]
        public void LerAPlacaSemChipContaOErroDaAbertura()
        {
            string rel;
            int falhas = Relatorios.Rodar(TesteVentoinhaPlacaMae.Ler, out rel);
            Assert.True(falhas == 1 && rel.Contains("FALHA  abriu:") && (rel.Contains("PawnIO nao instalado") || rel.Contains("precisa de administrador")), rel);
        }

        // --ventoinha-placa-real
        [Fact]
        public void MudancaRealSemChipParaAntesDeMexer()
        {
            string rel;
            int falhas = Relatorios.Rodar(TesteVentoinhaPlacaMae.Real, out rel);
            Assert.True(falhas == 1 && rel.Contains("FALHA  nao abriu:"), rel);
        }

        // --ventoinha-placa-pesado
        [Fact]
        public void PesadoSemChipParaAntesDeMexer()
        {
            string rel;
            int falhas = Relatorios.Rodar(r => TesteVentoinhaPlacaMae.Pesado(r, Path.Combine(Path.GetTempPath(), "sem-queimador.exe")), out rel);
            Assert.True(falhas == 1 && rel.Contains("FALHA  nao abriu:"), rel);
        }

        // --ventoinha: sem placa NVIDIA a NVAPI nao abre e o teste para ali.
        [Fact]
        public void VentoinhaNvidiaSemPlacaParaNaAbertura()
        {
            string rel;
            int falhas = Relatorios.Rodar(r => TesteVentoinha.Rodar(r, false), out rel);
            Assert.True(falhas == 1 && rel.Contains("FALHA  NVAPI abriu: sem nvapi64.dll"), rel);
        }

        // --teste-controle-ventoinha
        [Fact]
        public void ControleDaVentoinhaPassaNoProprioTeste()
        {
            string rel;
            int falhas = Relatorios.Rodar(r => TesteControleVentoinha.Rodar(r, false), out rel);
            Assert.True(falhas == 0, rel);
        }

        // --teste-temp-cpu: as contas do Tctl passam; sem o nome do processador no registro a leitura nao abre.
        [Fact]
        public void TemperaturaDoProcessadorFazAsContasEParaNaAbertura()
        {
            string rel;
            int falhas = Relatorios.Rodar(r => TempCpu.Testar(r, null), out rel);
            Assert.True(falhas == 1 && rel.Contains("FALHA  abriu a leitura") && rel.Contains("processador desconhecido"), rel);
        }

        // --teste-monitor: os sensores leem o Windows (kernel32) logo ao nascer; aqui isso nao existe.
        [Fact]
        public void MonitorParaNaLeituraDoWindows()
        {
            string rel = Relatorios.Novo();
            var e = Assert.ThrowsAny<Exception>(() => Relatorios.Programa("TesteMonitor", rel, null));
            Assert.True(e is EntryPointNotFoundException || e is DllNotFoundException, e.ToString());
        }
    }
}
