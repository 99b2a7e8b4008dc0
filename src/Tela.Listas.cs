using System;
using System.IO;
using System.Windows.Media.Effects;
using System.Security;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Automation;

namespace CydaZo
{
    // ============================================================ TELA 3: TRATAR O DISCO
    public partial class Tela {

        /// <summary>
        /// Re-renders the disk screen for one folder node. It does nothing until an analysis
        /// exists, and it records the node in pastaAtual so later actions can redraw the same
        /// folder.
        /// </summary>
        private void MostrarPasta(NoPasta no){
            if (analise == null) return;
            pastaAtual = no;
            AnalisadorCaminho.Text = no.Caminho + "\\";
            // The "soltos" note appears only when the folder has both loose bytes and subfolders.
            // A folder with no children shows its total alone, because there all its bytes are
            // loose anyway.
            AnalisadorPastaTotal.Text = Maquina.Bytes(no.Tamanho)
                + (no.TamanhoSoltos > 0 && no.Filhas.Count > 0 ? "  (" + Maquina.Bytes(no.TamanhoSoltos) + " soltos aqui)" : "");
            BtVoltarPasta.IsEnabled = no.Mae != null;
            BtAbrirPastaAtual.IsEnabled = true;
            // Only the first 150 children become rows. Each row gets the parent's total size and
            // MostrarPasta itself as a callback, so clicking a row re-enters this method one level
            // down.
            ListaPastas.ItemsSource = no.Filhas.Take(150).Select(f => new PastaVM(f, no.Tamanho, MostrarPasta)).ToList();
            string prefixo = no.Caminho + "\\";
            // The prefix carries a trailing backslash so that "C:\Jogos" does not also pick files
            // under "C:\Jogos2". The comparison ignores case to match Windows paths. At most 40
            // files are kept, in the order analise.Maiores already holds them.
            ListaMaiores.ItemsSource = analise.Maiores.Where(a => a.Caminho.StartsWith(prefixo, StringComparison.OrdinalIgnoreCase))
                .Take(40).Select(a => new ArquivoVM(a, x => AbrirNoExplorador(x.Caminho, true), x => ApagarArquivoGrande(x))).ToList();
            // A node without a parent is the root, so its list covers the whole disk.
            RotuloMaiores.Text = no.Mae == null ? "MAIORES ARQUIVOS DO DISCO" : "MAIORES ARQUIVOS NESTA PASTA";
        }

        /// <summary>
        /// With selecionar, Explorer's /select switch opens the parent folder with the item
        /// highlighted; otherwise the path itself is opened. Any failure to launch Explorer is
        /// ignored.
        /// </summary>
        private static void AbrirNoExplorador(string caminho, bool selecionar){
            try { Process.Start("explorer.exe", selecionar ? "/select,\"" + caminho + "\"" : "\"" + caminho + "\""); } catch { }
        }

        /// <summary>
        /// Confirms, then sends one large file to the Recycle Bin. Any answer other than an
        /// explicit true cancels, including a null from a dismissed dialog.
        /// </summary>
        private async Task ArquivoParaLixeira(ArquivoGrande a){
            if (a == null) return;
            bool? c = await Perguntar("Mandar para a lixeira?",
                a.Caminho + "\n" + Maquina.Bytes(a.Bytes) + "\n\nNo perigo: pode estar em uso. Se algo travar, é só restaurar da lixeira.", "SIM", "Cancelar");
            if (c != true) return;
            try {
                // With OnlyErrorDialogs, the shell shows no progress or confirmation UI of its
                // own, only error dialogs. Exceptions land in the catch below and are reported.
                Microsoft.VisualBasic.FileIO.FileSystem.DeleteFile(a.Caminho,
                    Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs,
                    Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin);
                Avisar("Na lixeira", a.Nome + " foi pra lixeira.\nDo jeito que tava.");
                // The file is dropped from the analysis list and the current folder redrawn, so
                // the row disappears without a rescan.
                analise.Maiores.Remove(a);
                if (pastaAtual != null) MostrarPasta(pastaAtual);
            } catch (Exception ex) { Avisar("Não foi", ex.Message); }
        }

        // ----------------------------------------------------------------- TELA 4: PROGRAMAS
        private static ImageSource IconeDoPrograma(ProgramaInstalado p){
            // The icon handle is turned into a WPF bitmap inside the using block, before the icon
            // is disposed. Freeze makes the bitmap immutable and usable from any thread. Any
            // exception, or no icon file, yields null.
            try {
                using (var icone = Desinstalador.AbrirIcone(Desinstalador.CaminhoDoIcone(p))) {
                    if (icone == null) return null;
                    var fonte = System.Windows.Interop.Imaging.CreateBitmapSourceFromHIcon(icone.Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                    fonte.Freeze();
                    return fonte;
                }
            } catch { return null; }
        }

        private void FiltrarProgramas(){
            if (todosProgramas == null) return;
            string busca = BuscaProgramas.Text.Trim();
            IEnumerable<DesinstVM> itens = todosProgramas;
            if (busca.Length > 0)
                itens = itens.Where(v => v.Programa.Nome.IndexOf(busca, StringComparison.CurrentCultureIgnoreCase) >= 0
                    || v.Programa.Editor.IndexOf(busca, StringComparison.CurrentCultureIgnoreCase) >= 0);
            // "tamanho" sorts biggest first. "data" sorts newest first, with a missing install
            // date treated as DateTime.MinValue so those programs sink to the end. Any other value
            // sorts by name.
            if (ordemProgramas == "tamanho") itens = itens.OrderByDescending(v => v.Programa.TamanhoKB);
            else if (ordemProgramas == "data") itens = itens.OrderByDescending(v => v.Programa.InstaladoEm ?? DateTime.MinValue);
            else itens = itens.OrderBy(v => v.Programa.Nome, StringComparer.CurrentCultureIgnoreCase);

            var visiveis = itens.ToList();
            ListaProgramas.ItemsSource = visiveis;
            // The total always covers every program, not just the filtered ones, and converts the
            // reported kilobytes to bytes. With a search matching 12 of 80 programs, the summary
            // reads "12 de 80 programas · … informados".
            long total = todosProgramas.Sum(v => v.Programa.TamanhoKB) * 1024;
            ProgramasResumo.Text = (busca.Length > 0 ? visiveis.Count + " de " : "") + todosProgramas.Count + " programas  ·  " + Maquina.Bytes(total) + " informados";
        }

        /// <summary>
        /// Uninstall flow: confirm, snapshot, run the official uninstaller off the UI thread, hunt
        /// leftovers, reload, report. The order matters, because both the snapshot and the
        /// free-space reading must come before the uninstaller runs to compare against afterwards.
        /// </summary>
        private async Task DesinstalarPrograma(DesinstVM vm){
            bool? quer = await Perguntar("Desinstalar o " + vm.Programa.Nome + "?",
                "O desinstalador oficial do " + vm.Programa.Nome + " vai abrir, do jeito que ele usa no dia a dia.\n\nDepois o MAGO passa a caça aos rastros, pra liberar direito os " + Maquina.Bytes(vm.Programa.TamanhoKB * 1024) + " e apagar as pastas e o Registro que o desinstalador oficial deixa pra trás. E nada é apagado às escuras: só aparece como sobra, pra você ver e decidir.", "Desinstalar", "Cancelar");
            if (quer != true) return;
            vm.Estado = "desinstalando...";
            // Locations tied to the program are collected and condensed before uninstalling.
            // AcharSobraParaOMesmoProgramaNalista later receives this string to tell what
            // remained.
            string lugaresAntes = RastroDesinstalacao.ProvaDeTerminou(RastroDesinstalacao.ColetarPos(vm.Programa));
            long livreAntes = Maquina.EspacoLivre("C");
            var (ok, msg) = await Task.Run(() => Desinstalador.Desinstalar(vm.Programa));
            // On failure the row's status is cleared and no leftover hunt runs.
            if (!ok) {
                vm.Estado = "";
                Avisar("Não foi desta vez", msg);
                return;
            }
            vm.Estado = "limpando os rastros...";
            string mensagem = await Task.Run(() => {
                var leituras = new List<string>();
                // CacarRastros reports through two callbacks and returns how many traces it
                // handled. Any progress message starting with "Lixo apagado" is recorded as a
                // leftover-folder note.
                int limpos = RastroDesinstalacao.CacarRastros(vm.Programa, (m) => { if (m.StartsWith("Lixo apagado")) leituras.Add("Sobrou pasta depois do desinstalador."); }, leituras.Add);
                long livreAgora = Maquina.EspacoLivre("C");
                string relato = RastroDesinstalacao.AcharSobraParaOMesmoProgramaNalista(vm.Programa, lugaresAntes);
                // When traces were found, the view model keeps the display name and a key from
                // ChaveSegura for those traces.
                if (limpos > 0) { vm.NomeExibido = vm.Programa.Nome; vm.ChaveRastro = RastroDesinstalacao.ChaveSegura(vm.Programa); }
                if (limpos > 0) {
                    relato = Maquina.Anexar(relato, "Sobrou " + (limpos == 1 ? "1 rastro do " : limpos + " rastros do ") + vm.Programa.Nome + " e eu juntei todos: o desinstalador não deixou nada.");
                }
                if (limpos == 0) relato = Maquina.Anexar(relato, "O desinstalador e o Windows limparam TUDO direitinho. Nenhum rastro sobrou do " + vm.Programa.Nome + ".\nSe aparecer uma pastinha depois, é do Windows trabalhando, não sobra.");
                return relato;
            });
            vm.Estado = "";
            // The program list is reloaded before measuring the gain. The gain is the change in
            // free space on drive C since before the uninstall, so other disk activity in between
            // also counts.
            await CarregarProgramas();
            long ganho = Maquina.EspacoLivre("C") - livreAntes;
            // The freed amount is mentioned only above 2097152 bytes (2 MiB). A gain of 1.5 MB
            // adds nothing to the message.
            Avisar("O " + vm.Programa.Nome + " foi embora.", mensagem + (ganho > 2097152 ? "\n\nLiberou " + Maquina.Bytes(ganho) + " agora." : ""));
        }

        // ------------------------------------------------------ TELA 4b: SOBRA DAS DESINSTALAÇÕES
        private void AtualizarChaveSobrasAviso(){
            // The label reads the watcher's current state, so it has to be called again after that
            // state is toggled.
            E<Button>("BtSobrasAviso").Content = "Avisar ao desinstalar: " + (VigiaDesinstalacao.Ligado() ? "LIGADO" : "DESLIGADO");
        }

        /// <summary>
        /// Redraws the leftovers list, optionally hiding entries that only hold data such as saves
        /// or settings.
        /// </summary>
        private void MostrarListaSobras(){
            if (sobrasVm == null) return;
            // Hidden data-only entries are unchecked first. MandarMarcadosParaQuarentena picks
            // checked items from all of sobrasVm, so otherwise something invisible could still be
            // quarantined.
            if (!sobrasMostrarDados) foreach (var v in sobrasVm) if (v.Sobra.SoDados) v.Marcado = false;
            var visiveis = sobrasVm.Where(v => sobrasMostrarDados || !v.Sobra.SoDados).ToList();
            // The hidden count covers every data-only entry whatever the toggle, and the toggle
            // button is collapsed when there are none.
            int escondidas = sobrasVm.Count(v => v.Sobra.SoDados);
            E<ItemsControl>("ListaSobras").ItemsSource = visiveis;
            E<FrameworkElement>("SobrasVazio").Visibility = visiveis.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            var dados = E<Button>("BtSobrasDados"); dados.Visibility = escondidas == 0 ? Visibility.Collapsed : Visibility.Visible;
            dados.Content = sobrasMostrarDados ? "Esconder as pastas só de dados (" + escondidas + ")"
                : "Mostrar também as " + escondidas + (escondidas == 1 ? " pasta só de dados" : " pastas só de dados") + " (save ou configuração)";
            // Only visible entries of type "pasta" add to the size. Other kinds count as traces
            // but contribute no bytes.
            long tamanho = visiveis.Where(x => x.Sobra.Tipo == "pasta").Sum(x => x.Sobra.Bytes);
            E<TextBlock>("SobrasResumo").Text = visiveis.Count + (visiveis.Count == 1 ? " rastro" : " rastros") + "  ·  " + Maquina.Bytes(tamanho) + " em pastas  ·  " + sobrasQuarentena.Count + " na quarentena" + (escondidas > 0 && !sobrasMostrarDados ? "  ·  " + escondidas + " escondidas (só dados)" : "");
        }

        /// <summary>
        /// Opens Explorer only for folder-type leftovers that still exist; any other entry, or a
        /// launch failure, does nothing.
        /// </summary>
        private void AbrirPastaDaSobra(SobraVM v){
            try { if (v != null && v.Sobra.Tipo == "pasta" && System.IO.Directory.Exists(v.Sobra.Caminho)) Process.Start("explorer.exe", "\"" + v.Sobra.Caminho + "\""); } catch { }
        }
        /// <summary>
        /// Moves every checked leftover into the quarantine folder instead of deleting it. Nothing
        /// happens when nothing is checked.
        /// </summary>
        private async Task MandarMarcadosParaQuarentena(){
            if (sobrasVm == null) return;
            var marcados = sobrasVm.Where(v => v.Marcado).Select(v => v.Sobra).ToList();
            if (marcados.Count == 0) return;
            bool? quer = await Perguntar("Quarentenar as sobras marcadas?",
                "Vão pra uma pasta separada (a quarentena), não pra lixeira. Lá elas ficam 30 dias. Se faltar falta de algo, é só restaurar.\n\nNinguém é apagado aqui.\n\nGanhar espaço de verdade é com o botão Enxaguar a quarentena.", "SIM", "Cancelar");
            if (quer != true) return;
            // The apply button stays disabled while the worker thread moves folders, so a second
            // click cannot start a parallel move.
            E<Button>("BtSobrasAplicar").IsEnabled = false;
            E<TextBlock>("SobrasResumo").Text = "guardando na quarentena...";
            // Mandar returns three counts: items moved, items refused for lack of space, and items
            // already quarantined.
            var (feitos, semEspaco, jaEstavam) = await Task.Run(() => QuarentenaSobras.Mandar(marcados));
            // Quarantine and leftovers are both reloaded, so moved items leave the leftovers list
            // and appear in the quarantine view.
            sobrasQuarentena = QuarentenaSobras.Carregar();
            RenderizarQuarentena();
            await CarregarSobras();
            E<Button>("BtSobrasAplicar").IsEnabled = true;
            string s = feitos + (feitos == 1 ? " rastro guardado." : " rastros guardados.");
            if (semEspaco > 0) s += "\n" + semEspaco + " não coube: falta de espaço na quarentena.";
            if (jaEstavam > 0) s += "\nJá estavam na quarentena.";
            Avisar("Quarentena", s);
        }

        private async Task RestaurarDaQuarentena(QuarentenaVM vm){
            if (vm == null) return;
            // Restoring runs on the UI thread. Its returned text is shown as is, after both lists
            // are reloaded to reflect the item's return.
            string o = QuarentenaSobras.Restaurar(vm.Item);
            sobrasQuarentena = QuarentenaSobras.Carregar();
            RenderizarQuarentena();
            await CarregarSobras();
            Avisar("Restaurado", o);
        }

        /// <summary>
        /// Wraps each update package in a row model. It hooks MarcadoMudou so that checking or
        /// unchecking a row refreshes the summary at once.
        /// </summary>
        private void MostrarAtualizacoes(List<PacoteAtualizacao> pacotes){
            listaAtual = pacotes.Select(p => new AtualVM(p)).ToList();
            foreach (var a in listaAtual) a.MarcadoMudou = AtualizarResumoAtual;
            ListaAtualizacoes.ItemsSource = listaAtual;
            AtualVazio.Visibility = listaAtual.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            // The empty-state text is stamped with the current time of day in hours and minutes.
            AtualVazioTexto.Text = "O winget não encontrou versão nova para nenhum programa instalado. Procurado às " + DateTime.Now.ToString("HH:mm") + ".";
            AtualizarResumoAtual();
        }

        private void AtualizarResumoAtual(){
            if (listaAtual == null) return;
            int marc = listaAtual.Count(v => v.Marcado);
            // With 3 updates and 1 checked, this reads "3 atualizações disponíveis · 1 marcada";
            // an empty list reads "tudo atualizado".
            AtualResumo.Text = listaAtual.Count == 0 ? "tudo atualizado" : listaAtual.Count + (listaAtual.Count == 1 ? " atualização disponível" : " atualizações disponíveis") + "  ·  " + marc + (marc == 1 ? " marcada" : " marcadas");
        }

        // ------------------------------------------------------ TELA 5: INTERNET PRA JOGO
        private static Brush CorDaNota(int nota){
            // Grades 0 to 3 map to green, cyan, yellow and red; any other value, such as 4, gets
            // grey.
            return nota == 0 ? Cores.Verde : nota == 1 ? Cores.Ciano : nota == 2 ? Cores.Amarelo : nota == 3 ? Cores.Vermelho : Cores.Cinza;
        }

        /// <summary>
        /// Wraps content in the shared Painel style. The border brush is overridden only when one
        /// is given, otherwise the style's own border applies.
        /// </summary>
        private Border CartaoInternet(FrameworkElement conteudo, Brush borda){
            var b = new Border {
                Style = (Style)Janela.FindResource("Painel"),
                Padding = new Thickness(20, 14, 20, 14),
                Margin = new Thickness(0, 0, 0, 8),
                Child = conteudo
            };
            if (borda != null) b.BorderBrush = borda;
            return b;
        }

        /// <summary>
        /// Rebuilds the connection, ping and DNS panels from scratch on every call. Each of the
        /// three arguments may be null, which shows placeholders instead of results.
        /// </summary>
        private void MontarInternet(InternetJogos.Conexao con, List<MedidaRede> medidas, List<InternetJogos.OpcaoDns> dns){
            internetMontada = true;
            var painel = E<StackPanel>("PainelConexao");
            painel.Children.Clear();
            if (con != null) {
                var caixa1 = new StackPanel();
                caixa1.Children.Add(new TextBlock { Text = "SUA CONEXÃO", Style = (Style)Janela.FindResource("Rotulo") });
                // Link speed is shown in Gbps from 1000 up: 2500 becomes "2.5 Gbps" (decimal mark
                // per current culture), while 300 stays "300 Mbps". A zero speed shows only the
                // connection type.
                caixa1.Children.Add(new TextBlock {
                    Text = con.Tipo + (con.Mbps > 0 ? "  ·  " + (con.Mbps >= 1000 ? (con.Mbps / 1000.0).ToString("0.#") + " Gbps" : con.Mbps + " Mbps") + " na placa de rede" : ""),
                    FontSize = 16, FontWeight = FontWeights.SemiBold, Foreground = Brushes.White, Margin = new Thickness(0, 4, 0, 0)
                });
                caixa1.Children.Add(new TextBlock {
                    Text = con.WiFi ? "Wi-Fi oscila mais que cabo. Se puder, jogue no cabo: é o que mais tira travadinha e perda de pacote." : "No cabo: o jeito mais estável de jogar.",
                    Foreground = con.WiFi ? Cores.Amarelo : Cores.Cinza, FontSize = 12.5, Margin = new Thickness(0, 3, 0, 0), TextWrapping = TextWrapping.Wrap
                });
                painel.Children.Add(CartaoInternet(caixa1, con.WiFi ? Cores.Amarelo : null));
            }

            var alvos = E<StackPanel>("PainelAlvos");
            alvos.Children.Clear();
            // Every known target gets a card even without a measurement. The number reads "..."
            // while a test is running and "--" otherwise.
            foreach (var alvo in InternetJogos.Alvos) {
                var m = medidas == null ? null : medidas.FirstOrDefault(x => x.Alvo == alvo);
                var grade = new Grid();
                grade.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                grade.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                var textos = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
                textos.Children.Add(new TextBlock { Text = alvo.Nome, FontSize = 15, FontWeight = FontWeights.SemiBold, Foreground = Brushes.White });
                textos.Children.Add(new TextBlock { Text = alvo.Onde, FontSize = 12, Foreground = Cores.Cinza, Margin = new Thickness(0, 2, 0, 0) });
                Brush corNumero = null;
                string numero = testandoInternet ? "..." : "--";
                if (m != null) {
                    string fala; int nota = InternetJogos.NotaDa(m, out fala);
                    // Distant servers are judged more leniently. If the grade is below 4 and loss
                    // under 2%, the text is replaced and the grade capped at 2, so a far server
                    // graded 3 shows yellow instead of red.
                    if (alvo.Longe && nota < 4 && m.Perda < 2) { fala = "É normal: o servidor fica fora do Brasil. Só serve para quem joga em servidor de lá."; nota = Math.Min(nota, 2); }
                    corNumero = CorDaNota(nota);
                    // A negative average means no reply arrived. In that case the detail line with
                    // jitter, loss and reply count is left out.
                    numero = m.Media >= 0 ? m.Media.ToString("0") + " ms" : "sem resposta";
                    textos.Children.Add(new TextBlock { Text = fala, FontSize = 12.5, Foreground = corNumero, Margin = new Thickness(0, 5, 0, 0), TextWrapping = TextWrapping.Wrap });
                    if (m.Media >= 0) textos.Children.Add(new TextBlock {
                        Text = "oscila " + m.Oscilacao.ToString("0.#") + " ms  ·  perda " + m.Perda.ToString("0") + "%  ·  " + m.Recebidos + " de " + m.Tempos.Count + " respostas",
                        FontSize = 11.5, Foreground = Cores.Pincel("#6B7690"), Margin = new Thickness(0, 3, 0, 0)
                    });
                }
                grade.Children.Add(textos);
                var n = new TextBlock { Text = numero, FontFamily = (FontFamily)Janela.FindResource("Tecnica"), FontSize = 26, FontWeight = FontWeights.SemiBold, Foreground = corNumero ?? Cores.Cinza, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(16, 0, 0, 0) };
                // The automation id lets UI automation find each target's number by name.
                AutomationProperties.SetAutomationId(n, "Ping:" + alvo.Nome);
                Grid.SetColumn(n, 1);
                grade.Children.Add(n);
                alvos.Children.Add(CartaoInternet(grade, corNumero));

            }

            var painelDns = E<StackPanel>("PainelDns");
            painelDns.Children.Clear();
            // Without DNS results, only a placeholder card is shown, and the method ends here.
            if (dns == null) {
                painelDns.Children.Add(CartaoInternet(new TextBlock { Text = testandoInternet ? "medindo..." : "Clique em Testar para ver qual DNS responde mais rápido neste PC.", Foreground = Cores.Cinza, FontSize = 13 }, null));
                return;
            }
            // The recommendation is chosen from the unsorted list, then matched by reference while
            // listing, so exactly that option is highlighted.
            var opcRecomendada = InternetJogos.Recomendado(dns);
            // Options that did not answer have a negative median and get sort key 99999, placing
            // them after any real timing.
            var listagem = new StackPanel();
            // Sempre o que responde mais rápido aqui em cima, mesmo depois do teste
            foreach (var o in dns.OrderBy(x => x.Mediana < 0 ? 99999 : x.Mediana)) {
                var linha = new Grid { Margin = new Thickness(0, 3, 0, 3) };
                linha.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                linha.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                bool recomendado = o == opcRecomendada;
                // Each option is labelled with its first IP address, and the one currently in use
                // is marked.
                linha.Children.Add(new TextBlock { Text = o.Nome + "  (" + o.Ips[0] + ")" + (o.Atual ? "  ·  o que você usa agora" : ""), FontSize = 13.5, FontWeight = recomendado ? FontWeights.SemiBold : FontWeights.Normal, Foreground = recomendado ? Brushes.White : Cores.Cinza });
                var t = new TextBlock { Text = o.Mediana < 0 ? "não respondeu" : o.Mediana.ToString("0") + " ms" + (o.Falhas > 0 ? " (" + o.Falhas + " falhas)" : ""), FontSize = 13.5, FontWeight = FontWeights.SemiBold, Foreground = recomendado ? Cores.Verde : Cores.Cinza };
                Grid.SetColumn(t, 1);
                linha.Children.Add(t);
                listagem.Children.Add(linha);
            }
            // With no recommendation, no advice or button is added. The switch button appears only
            // when the recommended DNS is not the current one.
            if (opcRecomendada != null) {
                string fala = opcRecomendada.Atual ? "O seu DNS já está entre os mais rápidos. Não precisa trocar." : "O " + opcRecomendada.Nome + " respondeu mais rápido neste PC. Trocar deixa os jogos e sites acharem o servidor mais depressa.";
                listagem.Children.Add(new TextBlock { Text = fala, FontSize = 12.5, Foreground = opcRecomendada.Atual ? Cores.Verde : Cores.Ciano, Margin = new Thickness(0, 8, 0, 0), TextWrapping = TextWrapping.Wrap });
                if (!opcRecomendada.Atual) {
                    var botaoDns = new Button { Content = "USAR O " + opcRecomendada.Nome.ToUpperInvariant(), Style = (Style)Janela.FindResource("BotaoNeon"), HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 10, 0, 0) };
                    AutomationProperties.SetAutomationId(botaoDns, "UsarDns");
                    var escolhido = opcRecomendada;
                    botaoDns.Click += (s, e) => FazerDns(escolhido);
                    listagem.Children.Add(botaoDns);
                }
            }
            painelDns.Children.Add(CartaoInternet(listagem, null));
        }

        // ------------------------------------------------------------------- TELA 9: DRIVERS
        private ItemsControl ListaDrivers(){
            // The driver list control is looked up by name on every call.
            return E<ItemsControl>("ListaDrivers");
        }

        private void ResumoDrivers(){
            if (listaDrivers == null) return;
            int marc = listaDrivers.Count(v => v.Marcado);
            // With 4 new drivers and 1 checked, this reads "4 drivers novos · 1 marcado"; an empty
            // list reads "drivers em dia".
            E<TextBlock>("DriversResumo").Text = listaDrivers.Count == 0 ? "drivers em dia" : listaDrivers.Count + (listaDrivers.Count == 1 ? " driver novo" : " drivers novos") + "  ·  " + marc + (marc == 1 ? " marcado" : " marcados");
        }
    }
}
