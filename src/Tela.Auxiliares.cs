/*
 * Gathers the helpers behind the main window: the table that builds the side menu, small holder
 * classes for hardware, task results, phone link state and QR data, and handler objects bound to
 * window and button events. Button and menu actions follow one path: license check, then an admin
 * check that simulation mode skips, then the work runs through Trabalhar with a title and a
 * Contexto. The remaining one-line methods exist to be passed as delegates to LINQ queries and
 * view models, so each turns an item into a flag, a value or a bulleted line.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Microsoft.Win32;
using Forms = System.Windows.Forms;

namespace CydaZo {
    public partial class Tela
    {
        /// <summary>
        /// Each row holds a title, a single escaped character and a description. Rows whose last
        /// two strings are empty (PAINEL, AJUSTES, SISTEMA) act as section headings, and the rows
        /// after each one belong to that section until the next heading.
        /// </summary>
        private static readonly string[][] Menu = new string[][]
        {
            new string[] { "PAINEL", "", "" },
            new string[] { "Início", "\uE80F", "Diagnóstico do PC e otimização em um clique." },
            new string[] { "Modo Jogo", "\uE7FC", "Um clique antes de jogar: energia no máximo e menos coisa em segundo plano. Desativar volta tudo." },
            new string[] { "Internet para jogos", "\uE701", "Ping até os servidores dos jogos, cabo ou Wi-Fi, e qual DNS responde mais rápido neste PC." },
            new string[] { "Monitor", "\uE9D9", "Processador, memória, placa de vídeo, rede e discos ao vivo. Só mede enquanto esta aba está aberta." },
            new string[] { "Limpeza", "\uE74D", "Arquivos temporários e caches que só ocupam espaço." },
            new string[] { "Inicialização", "\uE7E8", "Programas que abrem sozinhos quando o Windows liga. Desligar aqui não desinstala nada." },
            new string[] { "Celular", "\uE8EA", "Controle o Mago Booster pelo celular, de qualquer lugar. Conecte, troque ou desconecte o celular aqui." },
            new string[] { "AJUSTES", "", "" },
            new string[] { "Visual", "\uE7B3", "Animações, transparência e o que aparece no menu Iniciar." },
            new string[] { "Privacidade", "\uE72E", "Telemetria, anúncios, Bing, Cortana e Copilot." },
            new string[] { "Desempenho", "\uEC4A", "Prioridade, energia e serviços que pesam em segundo plano." },
            new string[] { "Placa de vídeo", "\uE7F4", "Ajustes da placa de vídeo. Os que pedem reinício só valem depois de reiniciar." },
            new string[] { "Jogos", "\uE768", "Prioridade alta de processador automática quando o jogo abre." },
            new string[] { "Remover apps", "\uE71D", "Apps que vêm de fábrica. Os vermelhos fazem falta para muita gente." },
            new string[] { "Avançado", "\uE7BA", "Tudo aqui tem efeito colateral. Leia cada item antes de marcar." },
            new string[] { "SISTEMA", "", "" },
            new string[] { "Desinstalar programas", "\uE8BB", "Programas instalados. O desinstalador de cada um abre, e o Mago Booster confere e limpa o que sobrar." },
            new string[] { "Sobras de programas", "\uE8B7", "Rastros de programas que já saíram. Nada é apagado de vez: vai para a quarentena de 7 dias." },
            new string[] { "Atualizar programas", "\uE895", "Programas com versão nova pelo winget. Escolha o que atualizar." },
            new string[] { "Atualizar drivers", "\uE950", "Drivers novos pelo Windows Update, só de aparelhos deste PC e mais novos que os instalados." },
            new string[] { "Saúde do disco", "\uEDA2", "Estado de cada SSD e HD. Temperatura, desgaste e horas ligado precisam de administrador." },
            new string[] { "Analisador de disco", "\uE8B7", "O que está ocupando espaço: pastas por tamanho e os maiores arquivos. Clique numa pasta para entrar." },
            new string[] { "Relatório para cliente", "\uE8A5", "Mede o PC antes e depois do atendimento e gera um relatório pronto para entregar." },
            new string[] { "Ferramentas", "\uE90F", "Ponto de restauração, memória, reparo do Windows e DNS." },
            new string[] { "Histórico", "\uE81C", "Tudo que o Mago Booster mudou, com o valor de antes." }
        };

        private class Hardware
        {
            public string Windows;

            public string Cpu;

            public string Gpu;

            public string Tipo;

            public ulong RamTotal;

            public uint RamUso;

            /// <summary>
            /// Each disk entry is a name paired with two long values.
            /// </summary>
            public List<Tuple<string, long, long>> Discos;
        }

        /// <summary>
        /// Running tally of a batch of changes: counts of successes and failures, whether it was
        /// stopped, and names kept in two lists.
        /// </summary>
        private class Resultado
        {
            public int Certos;

            public int Errados;

            public bool Cancelado;

            public List<string> Reiniciar = new List<string>();

            public List<string> Ignorados = new List<string>();
        }

        public class SituacaoCelular
        {
            /// <summary>
            /// Starts as an empty string, so TemCelular is false until a phone name is assigned.
            /// </summary>
            public string Celular = "";

            public bool Bandeja;

            public bool Pago;

            public bool Servidor;

            public bool Online;

            public long Pareado;

            public bool TemCelular => this.Celular.Length > 0;
        }

        /// <summary>
        /// Every string starts as empty rather than null, so callers can read Length or compare
        /// without null checks.
        /// </summary>
        public class InfoQr
        {
            public long Criado;

            public long Expira;

            public string Url = "";

            public string Navegador = "";

            public string Codigo = "";

            public string Erro = "";
        }

        /// <summary>
        /// Holds the window and the capture folder so the Loaded and Closing handlers can reach
        /// them. A non-null pastaCapturas switches both handlers into capture mode.
        /// </summary>
        private sealed class EventosJanela
        {
            public Tela tela;
            public string pastaCapturas;

            /// <summary>
            /// Steps are awaited in order, so the opening screen is finished only after Inicializar
            /// completes, and captures start only after that. Because the method is async void, an
            /// exception thrown here goes to the dispatcher and not to the caller that raised the
            /// event.
            /// </summary>
            public async void Carregou(object s, RoutedEventArgs e)
            {
                await this.tela.Inicializar();
                await Abertura.Terminar();
                if (this.pastaCapturas != null)
                {
                    await this.tela.CapturarTelas();
                }
            }

            /// <summary>
            /// Closing is refused while a task is running, except in capture mode. When closing
            /// goes ahead, it clears monitorLigado and disposes the sensors.
            /// </summary>
            public void Fechando(object s, CancelEventArgs e)
            {
                if (this.tela.ocupado && this.pastaCapturas == null)
                {
                    e.Cancel = true;
                    this.tela.Log("Espere terminar a tarefa antes de fechar.");
                }
                else
                {
                    this.tela.monitorLigado = false;
                    if (this.tela.sensores != null)
                    {
                        this.tela.sensores.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Binds a button to a titled action. precisaAdmin asks for elevation first, and dns
        /// re-reads DNS after the work.
        /// </summary>
        private sealed class AcaoBotao
        {
            public Tela tela;
            public string titulo;
            public bool precisaAdmin;
            public Action<Contexto> acao;
            public bool dns;

            /// <summary>
            /// The license check comes first; if it fails, nothing else runs. `IsChecked != true`
            /// treats both unchecked and indeterminate as "not simulating", so a real run without
            /// admin asks for elevation and stops. In simulation mode the work goes ahead without
            /// admin rights.
            /// </summary>
            public async void Clicar(object s, RoutedEventArgs e)
            {
                if (!await this.tela.ExigirLicenca())
                {
                    return;
                }
                if (this.precisaAdmin && !this.tela.admin && this.tela.ChkSimulacao.IsChecked != true)
                {
                    await this.tela.PedirAdmin();
                    return;
                }
                // The title is upper-cased with the invariant culture, so "Limpar dns" becomes
                // "LIMPAR DNS" on any system locale.
                await this.tela.Trabalhar(this.titulo.ToUpperInvariant(), new Action<Contexto>(this.Executar), null, 800);
                if (this.dns)
                {
                    await this.tela.LerDns();
                }
            }

            /// <summary>
            /// Wraps the stored delegate in an instance method so it can be passed to Trabalhar as
            /// a new Action.
            /// </summary>
            public void Executar(Contexto c)
            {
                this.acao(c);
            }
        }

        private Style Estilo(string n)
        {
            return (Style)Janela.FindResource(n);
        }

        private static CheckupJogos.Entrada ColetarCheckup()
        {
            return CheckupJogos.Coletar();
        }

        private static bool MemoriaAcima(CheckupJogos.Achado a)
        {
            return a.Tipo == "memoria-acima";
        }

        private void ConferirCheckupClique(object s, RoutedEventArgs e)
        {
            ConferirCheckup();
        }

        private DesinstVM NovoDesinstVM(ProgramaInstalado p)
        {
            return new DesinstVM(p, vm => DesinstalarAsync(vm));
        }

        private SobraVM NovaSobraVM(Sobra x)
        {
            return new SobraVM(x, v => AbrirPastaDaSobra(v));
        }

        private QuarentenaVM NovaQuarentenaVM(ItemQuarentena i)
        {
            return new QuarentenaVM(i, vm => AcaoQuarentena(vm, "restaurar"));
        }

        /// <summary>
        /// Data-only leftovers count only while sobrasMostrarDados is on. For example, a marked
        /// item with SoDados true is skipped while the toggle is off. A marked item with SoDados
        /// false is always included.
        /// </summary>
        private bool SobraParaRemover(SobraVM v)
        {
            return v.Marcado && (sobrasMostrarDados || !v.Sobra.SoDados);
        }

        private static Sobra SobraDe(SobraVM v)
        {
            return v.Sobra;
        }

        private static bool SobraPedeAdmin(Sobra x)
        {
            return x.PedeAdmin;
        }

        /// <summary>
        /// Only items of type "pasta" show a size. Every other type is labelled as a registry
        /// entry, whatever its Bytes value.
        /// </summary>
        private static string LinhaSobra(Sobra x)
        {
            return "•  " + x.Nome + "  (" + (x.Tipo == "pasta" ? Maquina.Bytes(x.Bytes) : "entrada do registro") + ")";
        }

        private static bool AtualMarcado(AtualVM v)
        {
            return v.Marcado;
        }

        private static string LinhaAtual(AtualVM v)
        {
            return "•  " + v.Nome + "   " + v.Versoes;
        }

        private static string NomeAtual(AtualVM v)
        {
            return v.Nome;
        }

        /// <summary>
        /// Matches on Pacote.Id, not on the display name, so two packages with the same name stay
        /// distinct. The cost grows with listaAtual on every call.
        /// </summary>
        private bool AtualNaLista(AtualVM v)
        {
            return listaAtual.Any(n => n.Pacote.Id == v.Pacote.Id);
        }

        private static string NomeDoAtual(AtualVM v)
        {
            return v.Nome;
        }

        private static string ComMarcador(string n)
        {
            return "•  " + n;
        }

        private static InternetJogos.Conexao LerConexaoAtual()
        {
            return InternetJogos.ConexaoAtual();
        }

        /// <summary>
        /// Task.Run moves each measurement off the UI thread, so several targets can be awaited
        /// together without freezing the window.
        /// </summary>
        private static Task<MedidaRede> MedirAlvo(AlvoRede a)
        {
            return Task.Run(() => InternetJogos.Medir(a, 20, 150, null));
        }

        private static bool AlvoPerto(MedidaRede m)
        {
            return !m.Alvo.Longe;
        }

        private static string LinhaMedida(MedidaRede m)
        {
            // A negative average marks a target that did not respond. Otherwise "0" rounds to
            // whole numbers, so an average of 23.6 with a loss of 0 gives "… 24 ms, perda 0%".
            return m.Alvo.Nome + " " + (m.Media < 0d ? "sem resposta" : m.Media.ToString("0") + " ms, perda " + m.Perda.ToString("0") + "%");
        }

        /// <summary>
        /// The selection is saved first, so the summary is refreshed from the state just stored.
        /// </summary>
        private void SelecaoAppsMudou()
        {
            SalvarSelecaoApps();
            AtualizarResumoApps();
        }

        /// <summary>
        /// Passo is handed over as the progress callback, so each step reported while the mode is
        /// turned off shows up like the steps of any other task.
        /// </summary>
        private void PassoDesativarModoJogo(Contexto c)
        {
            ModoJogo.Desativar(c, new Action<string, int, int>(Passo));
        }

        private static bool AppMarcado(AppVM v)
        {
            return v.Marcado;
        }

        private static long RamDoApp(AppVM v)
        {
            return v.App.Ram;
        }

        private static string LinhaApp(AppVM v)
        {
            return "•  " + v.Nome;
        }

        private static bool AppTemJanela(AppVM v)
        {
            return v.App.TemJanela;
        }

        private static AppAberto AppDe(AppVM v)
        {
            return v.App;
        }

        /// <summary>
        /// Uses the same gate as AcaoBotao.Clicar: license first, then admin unless simulating.
        /// </summary>
        private async void ProcurarVirusClique(object s, RoutedEventArgs e)
        {
            if (!await this.ExigirLicenca())
            {
                return;
            }
            if (!this.admin && this.ChkSimulacao.IsChecked != true)
            {
                await this.PedirAdmin();
                return;
            }
            EstadoAntivirus res = null;
            // res is captured by the lambda and stays null unless Varrer returns inside the work,
            // and in that case no message is shown.
            await this.Trabalhar("PROCURANDO VÍRUS", c => { res = Antivirus.Varrer(c); }, null, 800);
            if (res == null)
            {
                return;
            }
            string texto = Antivirus.Resumo(res);
            if (res.Ameacas.Count > 0)
            {
                // At most the first 8 threats are listed. Unresolved ones are prefixed with
                // "PENDENTE: " and show the file on an indented second line.
                texto = texto + "\n\n" + string.Join("\n", res.Ameacas.Take(8).Select(a => "•  " + (a.Resolvida ? "" : "PENDENTE: ") + a.Nome + "\n   " + a.Arquivo));
            }
            // The title changes to "Atenção" when any threat is active. The third argument is true
            // either for active threats or when the scan state could not be read.
            await this.Avisar(res.Ativas > 0 ? "Atenção" : "Procurar vírus", texto, res.Ativas > 0 || !res.Leu);
        }

        /// <summary>
        /// Both the "Sim" and "Não" handlers go through InstalarAtualizacao and differ only in the
        /// flag they pass.
        /// </summary>
        private async void InstalarAtualizacaoSimClique(object s, RoutedEventArgs e)
        {
            await this.InstalarAtualizacao(true);
        }

        private async void InstalarAtualizacaoNaoClique(object s, RoutedEventArgs e)
        {
            await this.InstalarAtualizacao(false);
        }

        private async void RemoverChaveClique(object s, RoutedEventArgs e)
        {
            await this.RemoverChave();
        }
    }
}
