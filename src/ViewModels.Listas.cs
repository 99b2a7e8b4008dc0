/*
 * View-model wrappers that turn quarantine entries, uninstall state, folder-tree nodes, large
 * files, reports and startup items into the strings, brushes, visibilities and commands that WPF
 * bindings read. Each wrapper keeps its source item and routes button presses through AcaoComando
 * to a callback its owner supplies. The only actions the wrappers run themselves are opening a
 * report and selecting a startup executable in Explorer. InicioVM has two ways to change its
 * state: setting Ativo raises PedidoMudanca, while Definir only refreshes what is shown. AppAberto
 * and ConfigModoJogo are plain data holders with public fields.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace CydaZo
{
    public class QuarentenaVM : Observavel
    {
        public ICommand ComandoRestaurar { get; private set; }
        public readonly ItemQuarentena Item;

        public QuarentenaVM(ItemQuarentena i, Action<QuarentenaVM> restaurar)
        {
            Item = i;
            // The restore command passes this wrapper, not the bare item, to the owner's restaurar
            // callback.
            ComandoRestaurar = new AcaoComando(() => restaurar(this));
        }

        public string Nome { get { return Item.Nome; } }
        public string Origem { get { return Item.Origem; } }
        public string IdAutomacao { get { return "Restaurar:" + Item.Id; } }
        public string TamanhoTexto
        {
            get
            {
                // Any type other than "pasta" shows the fixed label "ENTRADA". Only folders show
                // their stored byte count formatted by Maquina.Bytes.
                if (Item.Tipo != "pasta") return "ENTRADA";
                return Maquina.Bytes(Item.Bytes);
            }
        }
        public string Restam
        {
            get
            {
                int r = Item.DiasRestantes;
                // Zero or negative days both read "vence hoje". For example, 1 gives the singular
                // "resta 1 dia" and 5 gives "restam 5 dias".
                if (r <= 0) return "vence hoje";
                return r == 1 ? "resta 1 dia" : "restam " + r + " dias";
            }
        }
    }

    public partial class DesinstVM
    {
        string estado = "", nomeExibido, chaveRastro;
        // O que está acontecendo com o programa agora ("desinstalando...", vazio quando nada).
        public string Estado { get { return estado; } set { estado = value; Avisar("Estado"); } }
        // Nome guardado depois que o programa saiu, junto com a chave dos rastros que ficaram.
        public string NomeExibido { get { return nomeExibido; } set { nomeExibido = value; Avisar("NomeExibido"); } }
        /// <summary>
        /// These setters raise change notification on every assignment, even when the value is the
        /// same.
        /// </summary>
        public string ChaveRastro { get { return chaveRastro; } set { chaveRastro = value; Avisar("ChaveRastro"); } }
    }

    public partial class SobraVM
    {
        public Sobra Item { get { return Sobra; } }
    }

    public class PastaVM
    {
        public ICommand ComandoEntrar { get; private set; }
        public readonly NoPasta No;
        private readonly double pct;

        public PastaVM(NoPasta no, long totalMae, Action<NoPasta> entrar)
        {
            No = no;
            // The share of the parent's total is computed once, here. A totalMae of 0 or less
            // gives 0 instead of dividing by zero.
            pct = totalMae > 0 ? (double)no.Tamanho / totalMae : 0;
            ComandoEntrar = new AcaoComando(() => entrar(no));
        }

        public string Nome { get { return No.Nome; } }
        public string IdAutomacao { get { return "Pasta:" + No.Nome; } }
        public string TamanhoTexto { get { return Maquina.Bytes(No.Tamanho); } }
        /// <summary>
        /// The share 0.1234 shows as 12.3 followed by "%". The decimal separator follows the
        /// current culture.
        /// </summary>
        public string PctTexto { get { return (pct * 100).ToString("0.0") + "%"; } }
        /// <summary>
        /// Scales the share to 240 units with a floor of 2: 25% gives 60, and 0.5% gives 1.2, which
        /// is raised to 2 so the bar stays visible.
        /// </summary>
        public double BarraLargura { get { return Math.Max(2, pct * 240); } }
        public string Detalhe { get { return No.Arquivos.ToString("N0") + " arquivos" + (No.SemAcesso ? "  ·  sem acesso" : ""); } }
    }

    public class ArquivoVM
    {
        public ICommand ComandoAbrirLocal { get; private set; }
        public ICommand ComandoLixeira { get; private set; }
        public readonly ArquivoGrande Arquivo;

        public ArquivoVM(ArquivoGrande a, Action<ArquivoGrande> abrirLocal, Action<ArquivoGrande> lixeira)
        {
            Arquivo = a;
            ComandoAbrirLocal = new AcaoComando(() => abrirLocal(a));
            ComandoLixeira = new AcaoComando(() => lixeira(a));
        }

        public string Nome { get { return System.IO.Path.GetFileName(Arquivo.Caminho); } }
        public string Pasta { get { return System.IO.Path.GetDirectoryName(Arquivo.Caminho); } }
        public string IdAutomacao { get { return "Arquivo:" + Nome; } }
        public string TamanhoTexto { get { return Maquina.Bytes(Arquivo.Tamanho); } }
        /// <summary>
        /// DateTime.MinValue counts as "no date" and shows empty text.
        /// </summary>
        public string DataTexto { get { return Arquivo.Modificado > DateTime.MinValue ? Arquivo.Modificado.ToString("dd/MM/yyyy") : ""; } }
        /// <summary>
        /// PodeApagar is asked again on each read, so the trash button shows only for paths it
        /// accepts.
        /// </summary>
        public Visibility LixeiraVisivel { get { return Analisador.PodeApagar(Arquivo.Caminho) ? Visibility.Visible : Visibility.Collapsed; } }
    }

    public class RelatorioVM
    {
        public ICommand Comando { get; private set; }

        public RelatorioVM(string caminho)
        {
            Caminho = caminho;
            // Opens the report with its associated program. Any failure to start it is swallowed
            // silently.
            Comando = new AcaoComando(delegate { try { Process.Start(caminho); } catch { } });
        }

        public string Caminho { get; private set; }
        public string Nome { get { return System.IO.Path.GetFileNameWithoutExtension(Caminho); } }
        /// <summary>
        /// The timestamp is read from disk on each get. An exception yields an empty string.
        /// </summary>
        public string Data { get { try { return System.IO.File.GetLastWriteTime(Caminho).ToString("dd/MM/yyyy HH:mm"); } catch { return ""; } } }
    }

    // Comando genérico (só um jeito de passar uma Action do lado do código pro botão).
    public class AcaoComando : ICommand
    {
        private readonly Action acao;
        public AcaoComando(Action acao) { this.acao = acao; }
        /// <summary>
        /// Subscriptions are ignored and CanExecute is always true, so bound buttons are never
        /// disabled by this command.
        /// </summary>
        public event EventHandler CanExecuteChanged { add { } remove { } }
        public bool CanExecute(object p) { return true; }
        public void Execute(object p) { acao(); }
    }

    public class InicioVM : Observavel
    {
        public ICommand AbrirLocal { get; private set; }
        public ImageSource Icone { get; set; }
        public readonly ItemInicio Item;
        // Chamado quando o usuário liga/desliga o item.
        public Func<InicioVM, bool, Task> PedidoMudanca;

        public InicioVM(ItemInicio item)
        {
            Item = item;
            // The initial state goes straight into the field, so building the wrapper never fires
            // PedidoMudanca.
            ativo = item.Ativo;
            AbrirLocal = new AcaoComando(delegate
            {
                // With "/select," Explorer opens the containing folder with the executable
                // highlighted. Nothing happens if the file no longer exists.
                try { if (System.IO.File.Exists(item.Exe)) Process.Start("explorer.exe", "/select,\"" + item.Exe + "\""); } catch { }
            });
        }

        public string Nome { get { return Item.Nome; } }
        public string Comando { get { return Item.Comando; } }
        public string Origem { get { return Item.Origem; } }
        public Visibility AvisoVisivel { get { return Item.ArquivoExiste ? Visibility.Collapsed : Visibility.Visible; } }
        public string Detalhe
        {
            get
            {
                // Joins the manufacturer and description, skipping empty parts and collapsing
                // identical ones. For example, "X" and "X" become just "X", and two empty parts
                // fall back to "fabricante desconhecido".
                string raw = string.Join("  ·  ", new[] { Item.Fabricante, Item.Descricao }.Where(delegate(string parte) { return !string.IsNullOrEmpty(parte); }).Distinct().ToArray());
                return string.IsNullOrEmpty(raw) ? "fabricante desconhecido" : raw;
            }
        }

        private bool ativo;
        public bool Ativo
        {
            get { return ativo; }
            set
            {
                // An equal value returns early, so repeating the same toggle does not call
                // PedidoMudanca again. The field is updated before notifications and the callback,
                // so handlers see the new state. The returned Task is not awaited here.
                if (ativo == value) return;
                ativo = value;
                Avisar("Ativo", "EstadoTexto", "EstadoCor", "Opacidade");
                if (PedidoMudanca != null) PedidoMudanca(this, value);
            }
        }
        // Muda só o estado mostrado — diferente de "Ativo = ?" que
        // dispara o PedidoMudanca.
        public void Definir(bool valor) { ativo = valor; Avisar("Ativo", "EstadoTexto", "EstadoCor", "Opacidade"); }

        public string EstadoTexto { get { return ativo ? "Ligado" : "Desligado"; } }
        public Brush EstadoCor { get { return ativo ? Cores.Verde : Cores.Cinza; } }
        public double Opacidade { get { return ativo ? 1 : 0.6; } }

        public static ImageSource IconeDe(string exe)
        {
            // Returns null for an empty path, a missing file or any extraction error. The Icon is
            // disposed after its image is copied into a BitmapSource, which is frozen so it is
            // read-only and usable from other threads.
            try
            {
                if (string.IsNullOrEmpty(exe) || !System.IO.File.Exists(exe)) return null;
                using (System.Drawing.Icon ico = System.Drawing.Icon.ExtractAssociatedIcon(exe))
                {
                    var bs = System.Windows.Interop.Imaging.CreateBitmapSourceFromHIcon(ico.Handle, System.Windows.Int32Rect.Empty, System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());
                    bs.Freeze();
                    return bs;
                }
            }
            catch { return null; }
        }
    }

    public class AppAberto
    {
        public string Exe, Nome, Args, Motivo;
        public List<int> Pids = new List<int>();
        public long Ram;
        public bool TemJanela, Protegido, Sugerido, Reabrivel;
    }

    public class ConfigModoJogo
    {
        public bool Plano = true, Notificacoes = true, Update = true, Fechar = true, Memoria = true, AntiTravada = true;
        /// <summary>
        /// Names are compared ignoring case, so entries that differ only in letter case count as
        /// one.
        /// </summary>
        public HashSet<string> Apps = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        public bool Nova = true;
    }
}
