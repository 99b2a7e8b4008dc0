/*
 * Builds the video-driver cards, the per-disk health cards and the live monitor readout for the
 * window, all as WPF elements made in code. MostrarVideoDriver rebuilds its panel from a driver
 * list, and CartaoDisco returns one finished card per disk for the caller to place. LigarMonitor
 * resets the CPU, GPU and RAM histories and starts the sensor loop with a new generation number.
 * MostrarAmostra is then called with each sample: it appends to those histories, which are capped
 * at 60 values, updates the gauges and texts, and redraws the graph. The small static helpers
 * format durations, rates and names for these views.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using WForms = System.Windows.Forms;

namespace CydaZo
{
    public partial class Tela
    {
        // ---------------------------------------------------------------- drivers
        //
        // Os drivers aparecem na aba e avisam se o de vídeo está velho.

        // Desenha um cartão por placa de vídeo.
        private void MostrarVideoDriver(List<Drivers.VideoDriver> videos)
        {
            StackPanel pai = E<StackPanel>("PainelVideoDriver");
            // The panel is cleared before the null check, so a null list leaves the tab empty
            // instead of showing stale cards.
            pai.Children.Clear();
            if (videos == null) return;

            foreach (Drivers.VideoDriver video in videos)
            {
                // Only this flag drives the yellow border, the yellow version line, the warning
                // text and the neon button; the 60-day cut below changes only the wording.
                bool velho = video.Dias > Drivers.DiasVideoVelho;

                Border painel = new Border
                {
                    Style = (Style)Janela.FindResource("Painel"),
                    Padding = new Thickness(22, 18, 22, 18),
                    Margin = new Thickness(0, 0, 0, 12)
                };
                if (velho) painel.BorderBrush = Cores.Amarelo;

                Grid grade = new Grid();
                grade.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                grade.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                StackPanel textos = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
                textos.Children.Add(new TextBlock { Text = "DRIVER DE VÍDEO", Style = (Style)Janela.FindResource("Rotulo") });
                textos.Children.Add(new TextBlock
                {
                    Text = video.Nome, FontSize = 16, FontWeight = FontWeights.SemiBold,
                    Foreground = Brushes.White, Margin = new Thickness(0, 4, 0, 0), TextWrapping = TextWrapping.Wrap
                });
                // Quando não descobriu a data, diz isso.
                string idade = video.Dias < 0 ? "data desconhecida"
                    : video.Dias < 60 ? "de " + video.Data.ToString("dd/MM/yyyy") + ", em dia"
                      : "de " + video.Data.ToString("dd/MM/yyyy") + " (" + (video.Dias / 30) + " meses)";
                textos.Children.Add(new TextBlock
                {
                    Text = "Versão " + video.Versao + "  ·  " + idade,
                    Foreground = velho ? Cores.Amarelo : Cores.Cinza,
                    FontSize = 12.5, Margin = new Thickness(0, 3, 0, 0), TextWrapping = TextWrapping.Wrap
                });
                if (velho)
                {
                    textos.Children.Add(new TextBlock
                    {
                        Text = "Tem mais de um ano. Driver de vídeo novo costuma dar mais FPS e corrige travadas nos jogos novos. Baixe sempre no site oficial.",
                        Foreground = Cores.Cinza, FontSize = 12.5, Margin = new Thickness(0, 6, 0, 0), TextWrapping = TextWrapping.Wrap
                    });
                }
                grade.Children.Add(textos);

                // The button is added only when Site is not the empty string, and it goes in the
                // Auto-width second column.
                if (video.Site != "")
                {
                    Button ir = new Button
                    {
                        Content = "Site oficial da " + video.Marca,
                        Style = (Style)Janela.FindResource(velho ? "BotaoNeon" : "BotaoVidro"),
                        Margin = new Thickness(16, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, Padding = new Thickness(18, 0, 18, 0)
                    };
                    // The handler captures this string, not the driver object.
                    string site = video.Site;
                    // In test mode the click is only logged. Otherwise any exception from
                    // Process.Start is swallowed, so a failed launch does nothing visible.
                    ir.Click += (s, e) => { if (modoTeste) Log("Abriria " + site); else { try { Process.Start(site); } catch { } } };
                    Grid.SetColumn(ir, 1);
                    grade.Children.Add(ir);
                }

                painel.Child = grade;
                pai.Children.Add(painel);
            }
        }

        // Um quadro por disco.
        private FrameworkElement CartaoDisco(DiscoSaude d, int indice)
        {
            FontFamily tecnica = (FontFamily)Janela.FindResource("Tecnica");
            FontFamily icones = (FontFamily)Janela.FindResource("Icones");

            // Any Saude text other than the three known values gets gray.
            SolidColorBrush cor =
                d.Saude == "Saudável" ? Cores.Verde :
                    d.Saude == "Atenção" ? Cores.Amarelo :
                        d.Saude == "Com defeito" ? Cores.Vermelho : Cores.Cinza;

            Border carta = new Border
            {
                Style = (Style)Janela.FindResource("Painel"),
                Margin = new Thickness(0, 0, 0, 14),
                Padding = new Thickness(22, 20, 22, 20)
            };

            Grid fundo = new Grid();
            // Fixed 160 for the gauge, star width for the details, Auto for the optimize button.
            fundo.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(160) });
            fundo.ColumnDefinitions.Add(new ColumnDefinition());
            fundo.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            carta.Child = fundo;

            Grid relogio = new Grid { Width = 130, Height = 130, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top };
            relogio.Children.Add(new Ellipse { Stroke = Cores.Pincel("#12FFFFFF"), StrokeThickness = 10, Margin = new Thickness(5) });
            {
                // The ring shows life left, as 100 minus wear, clamped at 0. Wear 30 gives 0.7 of
                // a ring, wear 120 gives an empty ring, and no wear reading draws a full ring.
                double vidaRestante = d.Desgaste.HasValue ? Math.Max(0, 100 - d.Desgaste.Value) / 100.0 : 1;
                relogio.Children.Add(new Path
                {
                    Stroke = cor, StrokeThickness = 10, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
                    Data = ArcoEm(vidaRestante, 65, 55),
                    Effect = new System.Windows.Media.Effects.DropShadowEffect { Color = cor.Color, BlurRadius = 16, ShadowDepth = 0, Opacity = 0.6 }
                });
            }

            StackPanel centro = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            // With a wear value the center shows the life percentage; without one it shows a
            // status icon and the Saude text.
            if (d.Desgaste.HasValue)
            {
                centro.Children.Add(new TextBlock
                {
                    Text = Math.Max(0, 100 - d.Desgaste.Value).ToString("0") + "%", FontFamily = tecnica, FontSize = 28,
                    FontWeight = FontWeights.SemiBold, Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center
                });
                centro.Children.Add(new TextBlock { Text = "VIDA ÚTIL", FontFamily = tecnica, FontSize = 10, Foreground = cor, HorizontalAlignment = HorizontalAlignment.Center });
            }
            else
            {
                // Saudável and Desconhecida each get their own glyph; Atenção, Com defeito and any
                // other value share the third.
                string simbolo = d.Saude == "Saudável" ? "\uE73E" : d.Saude == "Desconhecida" ? "\uE9CE" : "\uE7BA";
                centro.Children.Add(new TextBlock { Text = simbolo, FontFamily = icones, FontSize = 34, Foreground = cor, HorizontalAlignment = HorizontalAlignment.Center });
                centro.Children.Add(new TextBlock { Text = d.Saude.ToUpperInvariant(), FontFamily = tecnica, FontSize = 10, Foreground = cor, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 4, 0, 0) });
            }
            relogio.Children.Add(centro);
            fundo.Children.Add(relogio);

            StackPanel lado = new StackPanel { Margin = new Thickness(0, 0, 18, 0) };
            Grid.SetColumn(lado, 1);
            fundo.Children.Add(lado);

            // Nome, a mídia, o tamanho e os identificadores.
            {
                WrapPanel linhaNome = new WrapPanel();
                linhaNome.Children.Add(new TextBlock
                {
                    Text = d.Nome, FontSize = 18, FontWeight = FontWeights.SemiBold, Foreground = Brushes.White,
                    Margin = new Thickness(0, 0, 12, 4), VerticalAlignment = VerticalAlignment.Center
                });
                // Three chips: media plus bus (just the bus when media is "desconhecido", so "SSD
                // NVMe" or "NVMe"), the formatted size, and the disk number.
                foreach (string pedaco in new[] { d.Midia == "desconhecido" ? d.Barramento : d.Midia + " " + d.Barramento, Maquina.Bytes(d.Tamanho), "Disco " + d.Numero })
                {
                    Border selo = new Border { CornerRadius = new CornerRadius(8), BorderThickness = new Thickness(1), BorderBrush = Cores.Pincel("#26FFFFFF"),
                        Padding = new Thickness(8, 2, 8, 2), Margin = new Thickness(0, 0, 6, 4), VerticalAlignment = VerticalAlignment.Center };
                    selo.Child = new TextBlock { Text = pedaco, FontSize = 11, Foreground = Cores.Cinza };
                    linhaNome.Children.Add(selo);
                }
                lado.Children.Add(linhaNome);

                // Parecer do próprio aparelho.
                StackPanel pareceres = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 12) };
                pareceres.Children.Add(new Ellipse { Width = 8, Height = 8, Fill = cor, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) });
                pareceres.Children.Add(new TextBlock
                {
                    Text = d.Saude == "Saudável" ? "Saudável segundo o próprio disco"
                        : d.Saude == "Atenção" ? "O disco está avisando problema: faça backup"
                        : d.Saude == "Com defeito" ? "O disco informa defeito: faça backup já"
                        : "O disco não informou o estado",
                    FontSize = 13, Foreground = cor
                });
                lado.Children.Add(pareceres);

                // Caixinhas: temperatura, erros, firmware.
                WrapPanel numeros = new WrapPanel();
                // Each call appends a box to numeros, so the call order below is the on-screen
                // order.
                Action<string, string, Brush> caixa = delegate (string titulo, string valor, Brush corValor)
                {
                    Border b = new Border
                    {
                        CornerRadius = new CornerRadius(10), Background = Cores.Pincel("#0AFFFFFF"), Padding = new Thickness(12, 6, 12, 6),
                        Margin = new Thickness(0, 0, 8, 8)
                    };
                    StackPanel s = new StackPanel();
                    s.Children.Add(new TextBlock { Text = titulo, FontSize = 9.5, FontWeight = FontWeights.SemiBold, Foreground = Cores.Apagado });
                    s.Children.Add(new TextBlock { Text = valor, FontFamily = tecnica, FontSize = 15, Foreground = corValor, Margin = new Thickness(0, 2, 0, 0) });
                    b.Child = s;
                    numeros.Children.Add(b);
                };
                // Temperature, wear, hours and errors appear only if the reliability data was
                // read; firmware below is shown either way.
                if (d.LeuConfiabilidade)
                {
                    // NVMe drives get limits 10 degrees higher: a SATA disk at 55 °C is yellow,
                    // while an NVMe at 55 °C stays white.
                    double limiteQuente = d.Barramento == "NVMe" ? 60 : 50;
                    double limiteAlerta = d.Barramento == "NVMe" ? 70 : 60;
                    // With no temperature the lifted >= comparisons are false, so the value falls
                    // through to white.
                    caixa("TEMPERATURA", d.Temperatura.HasValue ? d.Temperatura.Value.ToString("0") + " °C" : "não informa",
                        d.Temperatura >= limiteAlerta ? Cores.Vermelho : d.Temperatura >= limiteQuente ? Cores.Amarelo : Brushes.White);
                    if (d.TemperaturaMax.HasValue) caixa("MÁXIMA JÁ REGISTRADA", d.TemperaturaMax.Value.ToString("0") + " °C", Brushes.White);
                    // Wear is the percent used, shown only for SSDs: 80 or more is red, 50 or more
                    // is yellow.
                    if (d.Midia == "SSD") caixa("DESGASTE", d.Desgaste.HasValue ? d.Desgaste.Value.ToString("0") + "% usado" : "não informa",
                        d.Desgaste >= 80 ? Cores.Vermelho : d.Desgaste >= 50 ? Cores.Amarelo : Brushes.White);
                    // Hours are also shown as days: 4,800 h reads "4,800 h (200 dias)" in the
                    // current culture's number format.
                    caixa("HORAS LIGADO", d.HorasLigado.HasValue ? d.HorasLigado.Value.ToString("N0") + " h  ("
                        + (d.HorasLigado.Value / 24).ToString("N0") + " dias)" : "não informa", Brushes.White);
                    // A missing counter counts as zero, and "não informa" appears only when both
                    // are missing.
                    double erros = (d.ErrosLeitura ?? 0) + (d.ErrosEscrita ?? 0);
                    caixa("ERROS", (d.ErrosLeitura.HasValue || d.ErrosEscrita.HasValue)
                        ? ((d.ErrosLeitura ?? 0).ToString("N0") + " leitura  ·  " + (d.ErrosEscrita ?? 0).ToString("N0") + " gravação") : "não informa",
                        erros > 0 ? Cores.Amarelo : Brushes.White);
                }
                if (!string.IsNullOrEmpty(d.Firmware)) caixa("FIRMWARE", d.Firmware, Brushes.White);
                lado.Children.Add(numeros);

                // As partições, uma barra cada.
                foreach (VolumeDisco v in d.Volumes)
                {
                    Grid linha = new Grid { Margin = new Thickness(0, 6, 0, 0) };
                    linha.RowDefinitions.Add(new RowDefinition());
                    linha.RowDefinitions.Add(new RowDefinition { Height = new GridLength(11) });

                    linha.Children.Add(new TextBlock
                    {
                        Text = v.Letra + (string.IsNullOrEmpty(v.Rotulo) ? "" : "  " + v.Rotulo)
                            + (string.IsNullOrEmpty(v.Formato) ? "" : "  (" + v.Formato + ")"),
                        FontSize = 13, Foreground = Cores.Texto
                    });
                    // The fraction used is 1 minus free over total, and the cast keeps the
                    // division fractional. 40 GB free of 500 GB gives 0.92, which is over 0.9, so
                    // the text and bar turn red. A zero total gives 0 and "sem leitura".
                    double usado = v.Total > 0 ? 1.0 - (double)v.Livre / v.Total : 0;
                    linha.Children.Add(new TextBlock
                    {
                        Text = v.Total > 0 ? Maquina.Bytes(v.Livre) + " livres de " + Maquina.Bytes(v.Total) : "sem leitura",
                        FontSize = 12, Foreground = usado > 0.9 ? Cores.Vermelho : Cores.Cinza,
                        HorizontalAlignment = HorizontalAlignment.Right
                    });

                    Grid trilho = new Grid { Margin = new Thickness(0, 5, 0, 0) };
                    Grid.SetRow(trilho, 1);
                    trilho.Children.Add(new Border { CornerRadius = new CornerRadius(3), Background = Cores.Pincel("#12FFFFFF") });
                    Border barra = new Border { CornerRadius = new CornerRadius(3), HorizontalAlignment = HorizontalAlignment.Left,
                        Background = usado > 0.9 ? Cores.Vermelho : (Brush)Janela.FindResource("GradienteNeon") };
                    // The bar width can only be set once layout gives the track a size, so it
                    // follows SizeChanged. Each pass of the loop declares its own usado and barra,
                    // so each handler sizes its own bar.
                    trilho.SizeChanged += delegate (object s, SizeChangedEventArgs e) { barra.Width = e.NewSize.Width * usado; };
                    trilho.Children.Add(barra);
                    linha.Children.Add(trilho);

                    lado.Children.Add(linha);
                }
            }

            // Coluna da direita: desfragmentar (HD) ou TRIM (SSD).
            {
                // Only Midia "HD" gets defragment; SSDs and unknown media get the TRIM label.
                Button otimizar = new Button
                {
                    Style = (Style)Janela.FindResource("BotaoVidro"),
                    Content = d.Midia == "HD" ? "Desfragmentar" : "Otimizar (TRIM)",
                    VerticalAlignment = VerticalAlignment.Top,
                    ToolTip = "O mesmo \"Otimizar unidades\" do Windows"
                };
                // The card index makes the automation id unique per disk, e.g. BtOtimizarDisco0,
                // BtOtimizarDisco1.
                AutomationProperties.SetAutomationId(otimizar, "BtOtimizarDisco" + indice);
                // The click awaits OtimizarDisco for this card's disk.
                otimizar.Click += async delegate { await OtimizarDisco(d); };
                Grid.SetColumn(otimizar, 2);
                fundo.Children.Add(otimizar);
            }

            return carta;
        }

        // ============================================================== monitor

        private void LigarMonitor()
        {
            // Repeated calls while it is on do nothing, so only one loop is started per
            // activation.
            if (monitorLigado) return;
            monitorLigado = true;
            // Histories start empty on each activation, so the graph does not join old and new
            // samples.
            histCpu.Clear(); histGpu.Clear(); histRam.Clear();
            // The generation is incremented first, so each start passes a number no earlier start
            // used.
            LoopSensores(++geracaoMonitor);
        }

        private static void NoHistorico(List<double> h, double v)
        {
            h.Add(v);
            // Drops the oldest value, so a history called once per sample holds at most the last
            // 60 values.
            if (h.Count > 60) h.RemoveAt(0);
        }

        private static void Medidor(Path arco, TextBlock texto, double pct)
        {
            // ArcoEm takes the fraction of the ring; 100% becomes 1.0.
            arco.Data = ArcoEm(pct / 100.0, 45, 37);
            // Math.Round rounds halves to even by default, so 12.5 shows "12%".
            texto.Text = Math.Round(pct) + "%";
        }

        private static string Duracao(TimeSpan t)
        {
            // Days take priority: 26 h 10 min gives "1 d 2 h". Under an hour only minutes show, so
            // 45 seconds reads "0 min".
            if (t.TotalDays >= 1) return (int)t.TotalDays + " d " + t.Hours + " h";
            if (t.TotalHours >= 1) return (int)t.TotalHours + " h " + t.Minutes + " min";
            return t.Minutes + " min";
        }

        private static string Mbps(double bytesPorSegundo)
        {
            // Bytes per second times 8 gives bits, in decimal megabits. 2,500,000 B/s is 20 Mbps
            // ("20 Mbps"), 50,000 B/s is 0.4 ("0.4 Mbps"), and 10,000 B/s falls below 0.1 and
            // shows "80 kbps".
            double m = bytesPorSegundo * 8 / 1000000;
            if (m >= 10) return m.ToString("0") + " Mbps";
            if (m >= 0.1) return m.ToString("0.0") + " Mbps";
            return (bytesPorSegundo * 8 / 1000).ToString("0") + " kbps";
        }

        /// <summary>
        /// The cast to long drops any fraction of a byte before formatting.
        /// </summary>
        private static string PorSegundo(double b) { return Maquina.Bytes((long)b) + "/s"; }

        // "0 C: NVMe Samsung SSD 980 PRO 2TB" -> "Disco 0  C: NVMe Samsung SSD 980 PRO 2TB"
        private static string NomeDisco(string nome)
        {
            // i <= 0 covers both a name with no space and one that starts with a space; either way
            // the whole name is prefixed. "1 D: HD" becomes "Disco 1  D: HD".
            int i = nome.IndexOf(' ');
            if (i <= 0) return "Disco " + nome;
            return "Disco " + nome.Substring(0, i) + "  " + nome.Substring(i + 1);
        }

        private void MostrarAmostra(Amostra a)
        {
            NoHistorico(histCpu, a.Cpu);
            NoHistorico(histRam, a.RamPct);
            // A missing GPU reading is stored as 0, so the three histories always grow together
            // and stay the same length.
            NoHistorico(histGpu, a.GpuPct ?? 0);

            Medidor(MonCpuArco, MonCpuPct, a.Cpu);
            // The cleaned name is computed on the first sample and cached in cpuNome.
            if (cpuNome == null)
            {
                string p = Maquina.Processador();   // "AMD Ryzen 9 5900X 12-Core Processor"
                int fim = p.IndexOf(" CPU @");        // Intel antigo vinha com a frequência no nome
                // Cuts everything from " CPU @" on, dropping a clock speed that follows the model.
                if (fim > 0) p = p.Substring(0, fim);
                // The core-count suffixes come before the bare " Processor", which would otherwise
                // leave words like "Six-Core" behind.
                foreach (string fora in new[] { " Six-Core Processor", " Eight-Core Processor", " Quad-Core Processor", " 12-Core Processor", " 16-Core Processor", " Processor", "(R)", "(TM)" })
                    p = p.Replace(fora, "");
                cpuNome = p.Trim();
            }
            MonCpuTitulo.Text = cpuNome;
            // Environment.ProcessorCount counts logical processors, so it is shown as threads.
            MonCpuSub.Text = Environment.ProcessorCount + " threads  ·  ligado há " + Duracao(a.Ligado);

            Medidor(MonRamArco, MonRamPct, a.RamPct);
            MonRamTitulo.Text = Maquina.Bytes((long)a.RamUsada) + " de " + Maquina.Bytes((long)a.RamTotal);
            // Free memory is derived as total minus used.
            MonRamSub.Text = Maquina.Bytes((long)(a.RamTotal - a.RamUsada)) + " livres";

            if (a.GpuPct.HasValue)
            {
                Medidor(MonGpuArco, MonGpuPct, a.GpuPct.Value);
                // A null name becomes empty before the vendor words are stripped.
                MonGpuTitulo.Text = (a.GpuNome ?? "").Replace("NVIDIA ", "").Replace("GeForce ", "");
                List<string> mais = new List<string>();
                if (a.GpuTemp.HasValue) mais.Add(a.GpuTemp.Value.ToString("0") + " °C");
                // VRAM values are divided by 1024 to show as GB: used with one decimal, total as a
                // whole number.
                if (a.GpuVramUsada.HasValue && a.GpuVramTotal.HasValue) mais.Add((a.GpuVramUsada.Value / 1024.0).ToString("0.0") + " de " + (a.GpuVramTotal.Value / 1024.0).ToString("0") + " GB");
                if (a.GpuWatts.HasValue) mais.Add(a.GpuWatts.Value.ToString("0") + " W");
                MonGpuSub.Text = string.Join("  ·  ", mais);
                // GPU temperature 85 or more turns the line red and 75 or more yellow; no
                // temperature leaves it gray.
                MonGpuSub.Foreground = a.GpuTemp >= 85 ? Cores.Vermelho : a.GpuTemp >= 75 ? Cores.Amarelo : Cores.Cinza;
            }
            else
            {
                MonGpuPct.Text = "--";
                MonGpuArco.Data = Geometry.Empty;
                // If a reading source exists the GPU is shown as still loading; otherwise it says
                // no reading is available.
                bool lendo = Sensores.TemNvidiaSmi || GpuWindows.Disponivel;
                MonGpuTitulo.Text = lendo ? "lendo..." : "sem leitura";
                MonGpuSub.Text = lendo ? "" : "o Windows não entrega os números desta placa";
            }

            if (a.Discos != null && a.Discos.Count > 0)
            {
                // The gauge shows the busiest disk. OrderByDescending is stable, so on a tie the
                // first disk in the list wins.
                DiscoAmostra d = a.Discos.OrderByDescending(x => x.Ocupado).First();
                Medidor(MonDiscoArco, MonDiscoPct, d.Ocupado);
                MonDiscoTitulo.Text = NomeDisco(d.Nome);
                MonDiscoSub.Text = "lê " + PorSegundo(d.Leitura) + "  ·  grava " + PorSegundo(d.Escrita);
                // Disk rows are refreshed only when the sample has disks, so an empty sample
                // leaves the last ones on screen.
                AtualizarDiscos(a.Discos);
            }

            MonRedeDown.Text = Mbps(a.RedeDown);
            MonRedeUp.Text = Mbps(a.RedeUp);

            AtualizarNucleos(a.Nucleos);
            AtualizarTop(a.TopCpu);
            MonProcessos.Text = a.Processos + " processos rodando";
            // Drawn last, after this sample has already been added to the histories at the top.
            DesenharGrafico();
        }
    }
}
