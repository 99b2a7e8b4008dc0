using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using Forms = System.Windows.Forms;
using Drawing = System.Drawing;

namespace CydaZo
{
    public partial class Tela
    {
        // ===== DRIVERS (Windows Update) =====
        async Task DriversPuxar()
        {
            if (ocupado) return;
            // The list is loaded on first use. If it is still null after loading, the load failed
            // and there is nothing to install.
            if (listaDrivers == null) { await CarregarDrivers(); if (listaDrivers == null) return; }
            List<DriverVM> sel = listaDrivers.Where(v => v.Marcado).ToList();
            if (sel.Count == 0)
            {
                // An empty list means nothing needs updating. A non-empty list with nothing ticked
                // means the user has not picked anything yet.
                await Avisar("Nada marcado", listaDrivers.Count == 0 ? "Os drivers estão em dia." : "Marque os drivers que quer instalar (clique no cartão).");
                return;
            }
            // The licence is checked before admin rights, so an unlicensed user is never sent
            // through elevation.
            if (!await ExigirLicenca()) return;
            if (!admin) { await PedirAdmin(); return; }
            string texto = "Vou instalar pelo Windows Update:\n\n" + string.Join("\n", sel.Select(v => "•  " + v.Nome + "   " + v.Datas)) + "\n\nAntes eu crio um ponto de restauração do Windows. A tela pode piscar enquanto o driver troca. Alguns drivers pedem para reiniciar o PC.";
            if (!await Perguntar("Atualizar drivers", texto, "INSTALAR", "Cancelar")) return;
            Drivers.ResultadoInstalacao res = null; string erro = null;
            // The install runs on a worker with a limit of 1800. When Trabalhar returns false, the
            // run was aborted and no result is shown.
            if (!await Trabalhar("INSTALANDO DRIVERS", c => res = Drivers.Instalar(sel.Select(v => v.Oferta).ToList(), c.Log), null, 1800)) return;
            // A cancellation comes back through the out error as "cancelado" and ends without a
            // message.
            if (erro == "cancelado") return;
            // A null result with no cancellation means Windows Update refused the whole batch.
            if (res == null) { await Avisar("Não deu", "O Windows Update recusou a instalação. O motivo está no terminal.", true); return; }
            // The count is made against the number selected, not the number attempted, so any
            // shortfall is counted as not installed.
            string m = res.Ok + " de " + sel.Count + " instalados.";
            if (res.Falhas > 0) m += "\n\nNão instalaram:\n" + string.Join("\n", res.Erros.Select(x => "•  " + x)) + "\n\nO detalhe está no terminal.";
            if (res.Reiniciar) m += "\n\nReinicie o PC para terminar.";
            // The loaded flag is cleared so CarregarDrivers reads again. The installed drivers
            // then drop off the list before the summary is shown.
            driversCarregados = false;
            await CarregarDrivers();
            await Avisar(res.Falhas == 0 ? "Drivers atualizados" : "Concluído com avisos", m, res.Falhas > 0);
        }

        // ===== SAUDE DO DISCO =====
        async Task DiscosPuxar()
        {
            if (ocupado) return;
            List<DiscoSaude> lidos = null;
            // The result of Trabalhar is ignored. A null list after it returns is what signals
            // that the read did not finish.
            await Trabalhar("LENDO OS DISCOS", c =>
            {
                Passo("Consultando o Windows sobre cada disco", 0, 2);
                lidos = SaudeDisco.Listar();
                Passo("Lendo unidades e contadores de " + lidos.Count + " discos", 1, 2);
                Passo("Concluído", 2, 2);
            }, null, 600);
            // The flag is set even when the read failed, so the tab does not retry on its own.
            discosCarregados = true;
            if (lidos == null) return;
            PainelDiscos.Children.Clear();
            for (int i = 0; i < lidos.Count; i++) PainelDiscos.Children.Add(CartaoDisco(lidos[i], i));
            // Any state other than "Saudável" counts as a problem, including a disk that reported
            // no health at all.
            int problemas = lidos.Count(d => d.Saude != "Saudável");
            DiscoResumo.Text = lidos.Count + (lidos.Count == 1 ? " disco" : " discos") + "  ·  " + (problemas == 0 ? (lidos.Count == 1 ? "saudável" : "todos saudáveis") : problemas + " precisam de atenção");
            DiscoResumo.Foreground = (Brush)(problemas == 0 ? Cores.Verde : Cores.Amarelo);
            // The notice appears only when some disk could not be read. Its wording depends on
            // admin rights, because without them those fields are unreadable on every disk.
            bool semLer = lidos.Any(d => !d.LeuConfiabilidade);
            DiscoAvisoAdmin.Visibility = semLer ? Visibility.Visible : Visibility.Collapsed;
            DiscoAvisoAdmin.Text = admin ? "Alguns discos não informam temperatura e desgaste ao Windows (comum em pendrive, cartão e SSD mais simples)." : "Temperatura, desgaste e horas ligado só aparecem abrindo como administrador.";
        }

        string TextoSaude(DiscoSaude d)
        {
            switch (d.Saude)
            {
                case "Falhando":
                    return "Este disco está falhando. Se tiver arquivos importantes, copie o que der já e troque o disco.";
                case "Com avisos":
                    var sb = new StringBuilder();
                    // 60 °C is the same threshold that turns the temperature figure yellow on the
                    // card.
                    if (d.Temperatura >= 60) sb.Append("Ele está quente. ");
                    // PorcentagemUsada can go above 100, which is why the text explains what 100%
                    // means.
                    if (d.PorcentagemUsada > 0) sb.Append("Já usou " + d.PorcentagemUsada + "% da vida prevista de gravação (100% não significa parar na hora, só que o desgaste esperado chegou ao fim). ");
                    if (d.ErrosLeitura > 0 || d.ErrosEscrita > 0) sb.Append("Já registrou erros de leitura ou gravação. ");
                    // If no specific cause is found, a generic sentence is used so the warning is
                    // never empty.
                    if (sb.Length == 0) sb.Append("O Windows avisou que algo não vai bem.");
                    if (d.Midia == "HD") sb.Append("\n\nPara HD vale desfragmentar de vez em quando (botão OTIMIZAR).");
                    // TrimEnd removes the trailing space left by the last sentence appended.
                    return sb.ToString().TrimEnd();
                case "Saudável":
                    var o = new List<string>();
                    // A zero value means the disk did not report it, so the field is left out
                    // instead of showing 0.
                    if (d.HorasLigado > 0) o.Add("ligado há " + FormatarHoras(d.HorasLigado));
                    if (d.Temperatura > 0) o.Add("temperatura " + d.Temperatura + " graus");
                    if (d.PorcentagemUsada > 0) o.Add(d.PorcentagemUsada + "% da vida prevista de gravação já usada");
                    if (d.Midia != null && d.Midia != "Indefinido") o.Add(d.Midia == "SSD" ? "é um SSD" : (d.Midia == "HD" ? "é um HD" : "tipo " + d.Midia));
                    // With no readings at all, the line still confirms the disk passed.
                    string linha = o.Count == 0 ? "Passou em todas as leituras do Windows." : "Está respondendo bem: " + string.Join(", ", o) + ".";
                    if (d.Midia == "SSD") linha += "\n\nOtimizar em SSD sozinho não resolve nada: o botão envia o TRIM, e o Windows já faz isso sozinho uma vez por semana.";
                    if (d.Midia == "HD") linha += "\n\nEm HD vale desfragmentar de vez em quando (botão OTIMIZAR).";
                    return linha;
                default:
                    return "O Windows não informou a saúde deste disco. Alguns pendrives e cartões de memória não expõem nada disso.";
            }
        }

        /// <summary>
        /// Hours become days plus the remainder. For example, 50 gives "2d 2h", and 23 stays as
        /// "23h".
        /// </summary>
        string FormatarHoras(long horas)
        {
            if (horas >= 24)
            {
                long dias = horas / 24, resto = horas % 24;
                return dias + "d " + resto + "h";
            }
            return horas + "h";
        }

        FrameworkElement CartaoDisco(DiscoSaude d, int numero)
        {
            Brush cor; string rotuloCor;
            switch (d.Saude)
            {
                case "Falhando": cor = Cores.Vermelho; rotuloCor = "Falhando"; break;
                case "Com avisos": cor = Cores.Amarelo; rotuloCor = "Atenção"; break;
                case "Saudável": cor = Cores.Verde; rotuloCor = "OK"; break;
                default: cor = Cores.Texto2; rotuloCor = "Sem dados"; break;
            }
            // Wear of 80% or more overrides "Com avisos" and "Saudável", but never "Falhando".
            // Wear of 50% to 79% only downgrades a disk that reads as healthy.
            if (d.PorcentagemUsada >= 80 && d.Saude != "Falhando") { cor = Cores.Vermelho; rotuloCor = "Desgastado"; }
            else if (d.PorcentagemUsada >= 50 && d.Saude == "Saudável") { cor = Cores.Amarelo; rotuloCor = "Atenção"; }
            var tecnica = new FontFamily("Consolas");
            string tamanho = d.TamanhoGB > 0 ? d.TamanhoGB.ToString("0.#") + " GB" : "tamanho ?";
            string subtitulo = d.Interface + " · " + tamanho;
            // An empty manufacturer is skipped so the subtitle does not end with a bare separator.
            if (d.Fabricante != "") subtitulo += " · " + d.Fabricante;
            Border trilho = new Border { Height = 18, CornerRadius = new CornerRadius(4), Background = Cores.Card3, BorderBrush = Cores.BordaStrong, BorderThickness = new Thickness(1), ClipToBounds = true };
            // VolumeUsado is capped at 100 so the bar never overflows the track. The label below
            // still shows the uncapped number.
            double usado = Math.Min(100, d.VolumeUsado) / 100.0;
            Grid enchimento = new Grid();
            Border barra = new Border { HorizontalAlignment = HorizontalAlignment.Left, CornerRadius = new CornerRadius(4), Width = 0, Background = cor, Opacity = 0.62 };
            // Each card's bar runs 90 ms longer than the one before, so the bars finish one after
            // another. Card 0 takes 560 ms and card 3 takes 830 ms.
            barra.BeginAnimation(Border.WidthProperty, new DoubleAnimation { From = 0, To = 600 * usado, Duration = new Duration(TimeSpan.FromMilliseconds(560 + numero * 90)), EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }, FillBehavior = FillBehavior.HoldEnd });
            enchimento.Children.Add(barra);
            trilho.Child = enchimento;
            TextBlock noTrilho = new TextBlock { Text = d.VolumeUsado + "% DA CAPACIDADE OCUPADA", FontSize = 9.5, FontWeight = FontWeights.Bold, FontFamily = tecnica, Foreground = new SolidColorBrush(Color.FromRgb(0xF2, 0xF5, 0xFA)), HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) };
            noTrilho.Effect = new DropShadowEffect { ShadowDepth = 0, BlurRadius = 6, Color = Color.FromRgb(0, 0, 0), Opacity = 0.9 };
            trilho.Child = enchimento;
            ((Grid)trilho.Child).Children.Add(noTrilho);
            // The 600 px animation target is only a placeholder width. Once the Grid has a real
            // size, the bar is set to that width times the used fraction. For example, a 500 px
            // track at 40% gives a 200 px bar.
            enchimento.SizeChanged += (ss, ee) => { barra.Width = enchimento.ActualWidth * usado; };
            WrapPanel numeros = new WrapPanel { Margin = new Thickness(0, 16, 0, 0) };
            Action<string, string, Brush> numero2 = (rotulo, valor, corValor) =>
            {
                StackPanel box = new StackPanel { Margin = new Thickness(0, 0, 26, 10), MinWidth = 90 };
                box.Children.Add(new TextBlock { Text = rotulo, FontSize = 10.5, Foreground = Cores.Apagado, FontFamily = tecnica });
                box.Children.Add(new TextBlock { Text = valor, FontSize = 16, FontFamily = tecnica, FontWeight = FontWeights.SemiBold, Foreground = corValor, Margin = new Thickness(0, 2, 0, 0) });
                numeros.Children.Add(box);
            };
            // If reliability could not be read, a single dash replaces every figure, because those
            // values are not meaningful.
            if (!d.LeuConfiabilidade)
            {
                numero2("LEITURA", "—", Cores.Texto3);
            }
            else
            {
                numero2("SAÚDE", d.HealthStatus == "" ? "—" : d.HealthStatus, d.Saude == "Saudável" ? Cores.Verde : (d.Saude == "Falhando" ? Cores.Vermelho : Cores.Amarelo));
                if (d.Temperatura > 0) numero2("TEMPERATURA", d.Temperatura + " °C", d.Temperatura >= 60 ? Cores.Amarelo : Cores.Texto);
                if (d.PorcentagemUsada > 0) numero2("DESGASTE", d.PorcentagemUsada + "% usado", d.PorcentagemUsada >= 80 ? Cores.Vermelho : (d.PorcentagemUsada >= 50 ? Cores.Amarelo : Cores.Verde));
                if (d.HorasLigado > 0) numero2("LIGADO", FormatarHoras(d.HorasLigado), Cores.Texto);
                if (d.ErrosLeitura > 0) numero2("ERROS DE LEITURA", d.ErrosLeitura.ToString(), Cores.Amarelo);
                if (d.ErrosEscrita > 0) numero2("ERROS DE GRAVAÇÃO", d.ErrosEscrita.ToString(), Cores.Amarelo);
                // Corrected errors are shown in green, since the disk recovered from them.
                if (d.ErrosCorrigidos > 0) numero2("ERROS CORRIGIDOS", d.ErrosCorrigidos.ToString(), Cores.Verde);
            }

            StackPanel pilha = new StackPanel { Margin = new Thickness(24, 22, 24, 20) };
            Border rotuloSaude = new Border { Background = cor, CornerRadius = new CornerRadius(3), Padding = new Thickness(9, 3, 9, 3), HorizontalAlignment = HorizontalAlignment.Left };
            rotuloSaude.Child = new TextBlock { Text = rotuloCor, FontSize = 10, FontWeight = FontWeights.Bold, Foreground = Cores.CardPura, FontFamily = tecnica };
            DockPanel topo = new DockPanel();
            DockPanel.SetDock(rotuloSaude, Dock.Left);
            topo.Children.Add(rotuloSaude);
            topo.Children.Add(new TextBlock { Text = subtitulo, Foreground = Cores.Texto3, FontSize = 11.5, FontFamily = tecnica, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis });
            pilha.Children.Add(topo);
            TextBlock nome = new TextBlock { Text = d.Nome, FontSize = 17, FontWeight = FontWeights.SemiBold, Foreground = Cores.Texto, Margin = new Thickness(0, 14, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis };
            // LimiteNaTela applies only when positive. Otherwise the name trims to whatever space
            // the card has.
            if (d.LimiteNaTela > 0) nome.MaxWidth = d.LimiteNaTela;
            pilha.Children.Add(nome);
            pilha.Children.Add(new TextBlock { Text = TextoSaude(d), Foreground = Cores.Texto2, FontSize = 12.5, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 6) });
            pilha.Children.Add(trilho);
            pilha.Children.Add(numeros);
            StackPanel botoes = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 14, 0, 0) };
            Button btnOtim = BotaoSimples("OTIMIZAR", d.Letras, Btn.Primario, 184, 12);
            btnOtim.ToolTip = d.Midia == "HD" ? "Desfragmenta. Em HD pode demorar." : "Envia o TRIM. Leve, não gasta o SSD à toa.";
            btnOtim.Click += async (ss, ee) => await OtimizarDisco(d);
            botoes.Children.Add(btnOtim);
            Button btnHist = BotaoSimples("HISTÓRICO", "confiabilidade", Btn.Secundario, 150, 12, false);
            // The ocupado check is repeated here because the history button bypasses
            // OtimizarDisco's own guard.
            btnHist.Click += async (ss, ee) => { if (ocupado) return; await Relatorio(); };
            botoes.Children.Add(btnHist);
            pilha.Children.Add(botoes);

            Border card = new Border { Background = Cores.Card, BorderBrush = Cores.BordaSoft, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(5), Margin = new Thickness(0, 0, 0, 14) };
            new TiltEffect { MaxTilt = 1.2 }.AttachTo(card);
            card.Child = pilha;
            return card;
        }

        async Task OtimizarDisco(DiscoSaude d)
        {
            if (ocupado) return;
            if (!await ExigirLicenca()) return;
            // Only volumes with a drive letter can be optimised. Unlettered partitions are
            // skipped.
            List<string> letras = d.Volumes.Where(v => !string.IsNullOrEmpty(v.Letra)).Select(v => v.Letra).ToList();
            if (letras.Count == 0) { await Avisar("Nada para otimizar", "Este disco não tem unidade com letra."); return; }
            bool simular = ChkSimulacao.IsChecked == true;
            // Simulation changes nothing, so it needs no admin rights. A real run does.
            if (!simular && !admin) { await PedirAdmin(); return; }
            string que = d.Midia == "HD" ? "desfragmentar " + string.Join(", ", letras) + ". Em HD pode demorar bastante e o PC fica mais lento enquanto isso." : "enviar o TRIM em " + string.Join(", ", letras) + " (o Windows avisa ao SSD quais espaços estão livres). Leva poucos segundos.";
            if (!await Perguntar("Otimizar " + d.Nome, "Vou " + que + "\n\nÉ o mesmo \"Otimizar unidades\" do Windows, que ele já faz sozinho uma vez por semana." + (simular ? "\n\nModo simulação: nada será mudado." : ""), "OTIMIZAR", "Cancelar")) return;
            if (!await Trabalhar("OTIMIZANDO " + d.Nome.ToUpperInvariant(), c =>
            {
                c.Log("> Otimizar " + d.Nome + (c.Simulacao ? " (simulação)" : ""));
                // Each letter is optimised in turn with progress i of n. A failure on one letter
                // is left to Otimizar and the log.
                for (int i = 0; i < letras.Count; i++) { Passo("Unidade " + letras[i], i, letras.Count); SaudeDisco.Otimizar(letras[i], false, c); }
                Passo("Concluído", letras.Count, letras.Count);
            }, null, 800)) return;
            // The result reports only that the run finished. The outcome for each drive is found
            // only in the terminal.
            await Avisar(simular ? "Simulação concluída" : "Otimização concluída", simular ? "Nada foi mudado. O terminal mostra o comando que seria usado." : "Pronto. O resultado de cada unidade está no terminal.");
        }
    }
}
