using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace CydaZo
{
    // Confere o controle das luzes (ControleLuzes) com uma memória e uma placa de mentira:
    // cor fixa, como veio, desligadas, os modos do chip na placa que só aceita eles, a
    // proteção da memória do chip (60 gravações por dia), a temperatura em 4 faixas com
    // folga, a cor de cada peça, o motor quadro a quadro no PC completo e a varredura.
    // Com "real", as mesmas luzes de verdade: acende vermelho e devolve como veio.
    // Também traz as ferramentas da tela de ajustes (achar, clicar, mostrar, desenhar)
    // usadas pelos testes com a janela aberta.
    public static class TesteControleLuzes
    {
        /// <summary>
        /// Luzes de mentira: a memória ("mem", 5 LEDs, sempre acesa) e a placa-mãe ("placa",
        /// uma fita de 30 LEDs que a varredura pergunta). Guarda o que cada uma mostra em Est:
        /// "fixa:RRGGBB", "desligada", o modo do chip em minúsculas com a cor
        /// ("respirar:RRGGBB") ou "quadro:" com as faixas do último quadro; de fábrica a
        /// memória está no "arco-iris" e a placa no "vermelho-fabrica".
        /// </summary>
        public class LuzFalsa : IDriverLuzes, IDisposable
        {
            // A placa só aceita os modos do chip (não é desenhada quadro a quadro)
            public bool SoModoDoChipNaPlaca = true;
            // A memória não tem Varredura, Água e Onda no chip dela
            public bool MemSemAnimacoesDaPlaca;
            public int LedsDaPlaca = 30;
            public int Quadros;
            public int Pedidos;
            public readonly Dictionary<string, string> Est = new Dictionary<string, string> { { "mem", "arco-iris" }, { "placa", "vermelho-fabrica" } };
            // Cada quadro escrito, "aparelho:primeiro:quantos:RRGGBB,..." (quem lê limpa)
            public readonly List<string> UltimoQuadro = new List<string>();
            // O aparelho de cada Aplicar, na ordem
            public readonly List<string> AplicarPor = new List<string>();

            public string Erro { get { return ""; } }
            public bool Abrir() { return true; }

            public List<AparelhoLuz> Procurar(List<string> avisos)
            {
                var mem = new AparelhoLuz { Id = "mem", Nome = "memória de mentira" };
                mem.Pecas.Add(new PecaLuz { Id = "mem#0", Nome = "Memória RGB", Zona = 0, Leds = 5, LedsDoChip = 5, SempreTemLuz = true });
                var placa = new AparelhoLuz { Id = "placa", Nome = "placa-mãe de mentira", SoModoDoChip = SoModoDoChipNaPlaca };
                placa.Pecas.Add(new PecaLuz { Id = "placa#0", Nome = "Fita da placa", Zona = 0, Leds = LedsDaPlaca, LedsDoChip = LedsDaPlaca });
                return new List<AparelhoLuz> { mem, placa };
            }

            public int Conta(List<string> lista, string id)
            {
                lock (this) return lista.Count(x => x == id);
            }

            static string Hex(byte[] c) { return LuzesSmbus.Hex(c); }

            static string Esperado(AparelhoLuz a, EfeitoLuz e)
            {
                if (e.Modo == "Fixa") return "fixa:" + Hex(e.CorDe(a.Id + "#0"));
                if (e.Modo == "Desligada") return "desligada";
                return e.Modo.ToLowerInvariant() + ":" + Hex(e.CorDe(a.Id + "#0"));
            }

            // O que o chip de cada peça sabe tocar sozinho
            bool Sabe(AparelhoLuz a, string modo)
            {
                if (EfeitosProprios.ENosso(modo)) return false;
                if (a.Id == "mem" && MemSemAnimacoesDaPlaca && EfeitosProprios.SoDoChipDaPlaca(modo)) return false;
                return true;
            }

            public string LerEstado(AparelhoLuz a)
            {
                lock (this) { string s; return Est.TryGetValue(a.Id, out s) ? s : null; }
            }

            public bool Confere(AparelhoLuz a, EfeitoLuz e)
            {
                lock (this) { string s; return Est.TryGetValue(a.Id, out s) && s == Esperado(a, e); }
            }

            public bool Aplicar(AparelhoLuz a, EfeitoLuz e)
            {
                lock (this)
                {
                    Pedidos++;
                    AplicarPor.Add(a.Id);
                    if (!Sabe(a, e.Modo)) return false;
                    Est[a.Id] = Esperado(a, e);
                    return true;
                }
            }

            public bool Devolver(AparelhoLuz a, string estado)
            {
                lock (this) { Pedidos++; Est[a.Id] = estado; return true; }
            }

            public bool PintarFaixas(AparelhoLuz a, List<FaixaCor> faixas)
            {
                lock (this)
                {
                    Pedidos++;
                    Quadros++;
                    string s = string.Join(",", faixas.Select(f => f.Primeiro + ":" + f.Quantos + ":" + Hex(new[] { f.R, f.G, f.B })).ToArray());
                    Est[a.Id] = "quadro:" + s;
                    UltimoQuadro.Add(a.Id + ":" + s);
                    return true;
                }
            }

            public bool ProtegerConfiguracao(AparelhoLuz a) { return true; }
            public void Dispose() { }
        }

        public static int Rodar(string relatorio, bool real)
        {
            var sb = new StringBuilder();
            int falhas = 0;
            Action<bool, string> ok = (c, t) => { sb.AppendLine((c ? "ok     " : "FALHA  ") + t); if (!c) falhas++; };
            string pasta = Path.Combine(Path.GetTempPath(), "mago-controle-luzes-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(pasta);
            try
            {
                if (real) Real(pasta, sb, ok);
                else Falso(pasta, sb, ok);
            }
            catch (Exception e) { falhas++; sb.AppendLine("ERRO: " + e); }
            finally { try { Directory.Delete(pasta, true); } catch { } }
            sb.AppendLine("falhas: " + falhas);
            File.WriteAllText(relatorio, sb.ToString(), Encoding.UTF8);
            return falhas;
        }

        static ControleLuzes Controle(LuzFalsa luz, string pasta, string nome, LuzesConfig cfg)
        {
            return new ControleLuzes(luz, cfg, Path.Combine(pasta, nome + "-cfg.txt"), Path.Combine(pasta, nome, "original.txt"))
            { EsperaEntreGravacoesMs = 0, Temperatura = () => -1, TemperaturaCpu = () => -1 };
        }

        static bool Espera(Func<bool> cond, int ms)
        {
            DateTime fim = DateTime.UtcNow.AddMilliseconds(ms);
            while (DateTime.UtcNow < fim) { if (cond()) return true; Thread.Sleep(20); }
            return cond();
        }

        static void Falso(string pasta, StringBuilder sb, Action<bool, string> ok)
        {
            sb.AppendLine("--- LEVE: cor fixa, como veio e desligadas na placa que só aceita os modos do chip");
            var luz = new LuzFalsa();
            using (var c = Controle(luz, pasta, "leve", new LuzesConfig { Modo = "Fixa", Cor = "#FF0000", VarreduraFeita = true }))
            {
                ok(c.Iniciar(0) && c.Aparelhos.Count == 2 && c.UsaModosDoChip, "achou a memória e a placa de mentira (" + c.Encontrados + ")");
                ok(luz.Est["mem"] == "fixa:FF0000" && luz.Est["placa"] == "fixa:FF0000" && c.Estado == "cor fixa",
                    "cor fixa vermelha nas duas peças (" + luz.Est["mem"] + ", " + luz.Est["placa"] + ", " + c.Estado + ")");
                c.Aplicar(new LuzesConfig { Modo = "PulsoCasado", Cor = "#00FF3C", VarreduraFeita = true });
                ok(luz.Est["placa"] == "respirar:00FF3C" && luz.Est["mem"] == "respirar:00FF3C" && luz.Quadros == 0,
                    "Pulso vira o respirar do chip e ninguém leva quadro (" + luz.Est["placa"] + ")");
                c.Aplicar(new LuzesConfig { Modo = "PontoQueCorre", Cor = "#00FF3C", VarreduraFeita = true });
                ok(luz.Est["placa"].StartsWith("arcoiris:") && luz.Quadros == 0, "o ponto, no PC do chip, vira o arco-íris dele (" + luz.Est["placa"] + ")");
                c.Aplicar(new LuzesConfig { Modo = "Desligada", VarreduraFeita = true });
                ok(luz.Est["mem"] == "desligada" && luz.Est["placa"] == "desligada", "Desligadas apaga as duas");
                c.Aplicar(new LuzesConfig { Modo = "Original", VarreduraFeita = true });
                ok(luz.Est["mem"] == "arco-iris" && luz.Est["placa"] == "vermelho-fabrica" && c.Estado == "como veio",
                    "Como veio devolve a memória e a placa de fábrica (" + luz.Est["mem"] + ", " + luz.Est["placa"] + ")");
                var cfg = new LuzesConfig { Modo = "Fixa", Cor = "#FF0000", VarreduraFeita = true };
                cfg.DefinirCorDaPeca("mem#0", "#0000ff");
                c.Aplicar(cfg);
                ok(luz.Est["mem"] == "fixa:0000FF" && luz.Est["placa"] == "fixa:FF0000", "cada peça com a sua cor (" + luz.Est["mem"] + ", " + luz.Est["placa"] + ")");
            }

            sb.AppendLine("--- MEDIO: a memória do chip da placa é protegida, a temperatura troca em faixas");
            var luz2 = new LuzFalsa();
            using (var c = Controle(luz2, pasta, "cota", new LuzesConfig { Modo = "Fixa", Cor = "#000001", VarreduraFeita = true }))
            {
                var inicio = DateTime.UtcNow;
                int minutos = 0;
                c.Agora = () => inicio.AddMinutes(Interlocked.Increment(ref minutos));
                c.Iniciar(0);
                for (int i = 2; i <= 80; i++) c.Aplicar(new LuzesConfig { Modo = "Fixa", Cor = "#0000" + i.ToString("X2"), VarreduraFeita = true });
                int placa = luz2.Conta(luz2.AplicarPor, "placa"), mem = luz2.Conta(luz2.AplicarPor, "mem");
                ok(placa == ControleLuzes.GravacoesPorDia && mem == 80 && c.Estado.Contains("muitas mudanças"),
                    "80 trocas de cor: a placa gravou " + placa + " vezes (o teto é " + ControleLuzes.GravacoesPorDia + " por dia), a memória " + mem + " (" + c.Estado + ")");
                minutos += 25 * 60;
                c.Ciclo();
                ok(luz2.Est["placa"] == "fixa:000050", "passado o dia, a placa recebe a última cor escolhida (" + luz2.Est["placa"] + ")");
            }

            var luz3 = new LuzFalsa();
            int graus = 70;
            using (var c = Controle(luz3, pasta, "calor", new LuzesConfig { Modo = "Fixa", Cor = "#00FF3C", VarreduraFeita = true }))
            {
                var inicio = DateTime.UtcNow;
                int minutos = 0;
                c.Agora = () => inicio.AddMinutes(3 * Interlocked.Increment(ref minutos));
                c.Temperatura = () => graus;
                c.Iniciar(0);
                c.Aplicar(new LuzesConfig { Modo = "TemperaturaCasada", Cor = "#00FF3C", VarreduraFeita = true });
                string memEsperada = "fixa:" + LuzesSmbus.Hex(EfeitosProprios.CorDaTemperatura(70));
                ok(luz3.Est["placa"] == "fixa:FF9A00" && luz3.Est["mem"] == memEsperada && luz3.Quadros == 0,
                    "70 °C: a placa no laranja da escala e a memória grau a grau (" + luz3.Est["placa"] + ", " + luz3.Est["mem"] + ")");
                int gravou = luz3.Conta(luz3.AplicarPor, "placa");
                graus = 75;
                c.Ciclo();
                ok(luz3.Conta(luz3.AplicarPor, "placa") == gravou && luz3.Est["placa"] == "fixa:FF9A00",
                    "75 °C, logo depois do limite da faixa: a placa não troca (folga de " + EfeitosProprios.FolgaDaFaixa + " °C)");
                graus = 79;
                c.Ciclo();
                ok(luz3.Est["placa"] == "fixa:FF1E1E", "79 °C: a placa vai para o vermelho (" + luz3.Est["placa"] + ")");
                graus = -1;
                c.Ciclo();
                ok(luz3.Est["placa"] == "fixa:FF1E1E", "sem leitura do sensor: fica na cor que estava");
            }

            sb.AppendLine("--- PESADO: PC completo, o motor desenha quadro a quadro e para no Como veio");
            var luz4 = new LuzFalsa { SoModoDoChipNaPlaca = false };
            using (var c = Controle(luz4, pasta, "completo", new LuzesConfig { Modo = "Fixa", Cor = "#00E5FF", VarreduraFeita = true }))
            {
                c.Iniciar(0);
                ok(!c.UsaModosDoChip, "placa de mentira sem os modos do chip");
                c.Aplicar(new LuzesConfig { Modo = "PontoQueCorre", Cor = "#00E5FF", VelocidadeFina = 100, VarreduraFeita = true });
                bool anda = Espera(() => luz4.Quadros >= 10, 3000);
                ok(anda && c.Estado == "efeito PontoQueCorre", "o ponto que corre anda LED a LED (" + luz4.Quadros + " quadros, " + c.Estado + ")");
                c.Aplicar(new LuzesConfig { Modo = "ArcoIrisCasado", VarreduraFeita = true });
                ok(Espera(() => luz4.Est["mem"].StartsWith("quadro:") && luz4.Est["placa"].StartsWith("quadro:"), 2000), "o arco-íris desenha nas duas peças");
                c.Aplicar(new LuzesConfig { Modo = "Original", VarreduraFeita = true });
                int parou = luz4.Quadros;
                Thread.Sleep(400);
                ok(luz4.Quadros == parou && luz4.Est["mem"] == "arco-iris" && luz4.Est["placa"] == "vermelho-fabrica", "Como veio para o motor e devolve as duas");

                sb.AppendLine("--- VARREDURA: verde e vermelho na fita, a contagem fica gravada");
                ok(c.ComecarAssistente(), "varredura aberta");
                c.MostrarVerdeVermelho("placa#0", 10);
                ok(Espera(() => luz4.Est["placa"] == "quadro:0:10:00FF00,10:20:FF0000", c.EsperaEntrePassos + 1000), "10 verdes e 20 vermelhos na fita (" + luz4.Est["placa"] + ")");
                c.ConcluirAssistente(new Dictionary<string, int> { { "placa#0", 10 } });
                ok(!c.EmAssistente && c.Pecas().First(p => p.Id == "placa#0").Leds == 10 && LuzesConfig.Carregar(Path.Combine(pasta, "completo-cfg.txt")).LedsDaPeca["placa#0"] == 10,
                    "a fita passou a ter 10 LEDs e ficou gravado");
            }
        }

        static void Real(string pasta, StringBuilder sb, Action<bool, string> ok)
        {
            sb.AppendLine("--- REAL: as luzes deste PC");
            var drv = new LuzesJuntas(new LuzesSmbus(), new LuzesOpenRgb());
            using (var c = new ControleLuzes(drv, new LuzesConfig { Modo = "Fixa", Cor = "#FF0000", VarreduraFeita = true },
                Path.Combine(pasta, "cfg.txt"), Path.Combine(pasta, "original.txt")))
            {
                if (!c.Iniciar(0)) { ok(false, "não achei luzes: " + c.Estado); return; }
                ok(true, "achei: " + c.Encontrados);
                foreach (var a in c.Avisos) sb.AppendLine("       aviso: " + a);
                var vermelho = new EfeitoLuz { Modo = "Fixa", R = 255 };
                foreach (var a in c.Aparelhos)
                    ok(drv.Confere(a, vermelho), a.Nome + ": ficou vermelha");
                c.Aplicar(new LuzesConfig { Modo = "Original", VarreduraFeita = true });
                ok(c.Estado == "como veio", "devolvido como veio (" + c.Estado + ")");
            }
        }

        // ---- a tela de ajustes aberta de verdade (WPF, na thread STA de quem chama) ----

        /// <summary>O primeiro elemento visível com este nome de acessibilidade, ou null.</summary>
        public static UIElement Achar(DependencyObject raiz, string nome)
        {
            var el = raiz as UIElement;
            if (el != null && AutomationProperties.GetName(el) == nome && el.IsVisible) return el;
            foreach (var filho in LogicalTreeHelper.GetChildren(raiz).OfType<DependencyObject>())
            {
                var achado = Achar(filho, nome);
                if (achado != null) return achado;
            }
            return null;
        }

        // Clica como o mouse: o botão de ajustes age ao soltar o botão esquerdo
        public static void Clicar(HudAjustes tela, string nome)
        {
            var el = Achar(tela.Janela, nome);
            if (el == null) throw new Exception("não achei \"" + nome + "\"");
            el.RaiseEvent(new System.Windows.Input.MouseButtonEventArgs(System.Windows.Input.Mouse.PrimaryDevice, 0, System.Windows.Input.MouseButton.Left) { RoutedEvent = UIElement.MouseLeftButtonUpEvent });
        }

        // Abre a janela fora da tela, sem roubar o foco
        public static void Mostrar(HudAjustes tela)
        {
            tela.Janela.WindowStartupLocation = WindowStartupLocation.Manual;
            tela.Janela.Left = -20000;
            tela.Janela.Top = 0;
            tela.Janela.ShowActivated = false;
            tela.Janela.ShowInTaskbar = false;
            tela.Janela.Show();
        }

        // A seção aberta num PNG, com 30 px de margem
        public static void Desenhar(HudAjustes tela, string arquivo)
        {
            tela.Janela.UpdateLayout();
            var painel = tela.ConteudoParaFoto;
            int largura = (int)Math.Ceiling(painel.ActualWidth) + 60, altura = (int)Math.Ceiling(painel.ActualHeight) + 60;
            var desenho = new DrawingVisual();
            using (var dc = desenho.RenderOpen())
            {
                dc.DrawRectangle(new SolidColorBrush(Color.FromRgb(0x0B, 0x11, 0x20)), null, new Rect(0, 0, largura, altura));
                dc.DrawRectangle(new VisualBrush(painel), null, new Rect(30, 30, painel.ActualWidth, painel.ActualHeight));
            }
            var bmp = new RenderTargetBitmap(largura, altura, 96, 96, PixelFormats.Pbgra32);
            bmp.Render(desenho);
            var png = new PngBitmapEncoder();
            png.Frames.Add(BitmapFrame.Create(bmp));
            using (var fs = File.Create(arquivo)) png.Save(fs);
        }

        // --foto-ajustes-luzes: a seção das luzes num PC completo
        public static int Foto(string arquivo) { return Fotografar(arquivo, false); }

        // --foto-luzes-chip: a seção das luzes num PC com a placa presa aos modos do chip
        public static int FotoChip(string arquivo) { return Fotografar(arquivo, true); }

        static int Fotografar(string arquivo, bool soChip)
        {
            string pasta = Path.Combine(Path.GetTempPath(), "mago-foto-luzes-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(pasta);
            string erro = null;
            var t = new Thread(() =>
            {
                try
                {
                    var luz = new LuzFalsa { SoModoDoChipNaPlaca = soChip };
                    using (var c = Controle(luz, pasta, "foto", new LuzesConfig { Modo = "ArcoIrisCasado", Cor = "#00E5FF", VarreduraFeita = true }))
                    {
                        c.Temperatura = () => 65;
                        c.TemperaturaCpu = () => 70;
                        c.Iniciar(0);
                        var luzes = new LuzesNaTela { Situacao = () => "ok", Controle = () => c, Instalar = () => { }, AbrirPastaDoRelatorio = false,
                            Temperatura = () => 65, TemperaturaCpu = () => 70 };
                        var tela = new HudAjustes(new HudConfig(), () => { }, () => "ok", null, luzes, () => true);
                        try
                        {
                            Mostrar(tela);
                            tela.MostrarSecao("luzes");
                            Desenhar(tela, arquivo);
                        }
                        finally { tela.Janela.Close(); }
                    }
                }
                catch (Exception e) { erro = e.ToString(); }
                finally { System.Windows.Threading.Dispatcher.CurrentDispatcher.InvokeShutdown(); }
            });
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
            t.Join();
            try { Directory.Delete(pasta, true); } catch { }
            if (erro != null) { Console.Error.WriteLine(erro); return 1; }
            return File.Exists(arquivo) ? 0 : 1;
        }
    }
}
