/*
 * View-model rows for the WPF screens. Each row wraps one domain object and turns its fields into
 * display strings, brushes and Visibility values. Observavel raises PropertyChanged for a list of
 * names, so every Marcado setter also raises the checkbox-derived properties it feeds. That keeps
 * the box border, fill and tick redrawing together with the check. Several rows also call a
 * MarcadoMudou delegate so the screen can recount its footer, and rows for protected items refuse
 * the check both in the constructor and in the setter.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Shell;
using MessageBox = System.Windows.MessageBox;
using Application = System.Windows.Application;

namespace CydaZo
{
    /// <summary>Base das linhas da tela: avisa a tela quando uma propriedade muda.</summary>
    public abstract class Observavel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Copies the handler into a local before the null check, so a subscriber leaving between
        /// the check and the call cannot cause a null call. It raises one event per name, in the
        /// order given, and does nothing when no name is passed.
        /// </summary>
        protected void Avisar(params string[] nomes)
        {
            var h = PropertyChanged;
            if (h == null) return;
            foreach (string n in nomes) h(this, new PropertyChangedEventArgs(n));
        }
    }

    /// <summary>As cores das telas, congeladas para servir a qualquer thread.</summary>
    public static class Cores
    {
        /// <summary>
        /// Parses a hex string through BrushConverter, then freezes the brush so it becomes
        /// immutable and readable from any thread. That is what lets the static fields below be
        /// shared. An unparseable string throws, and because these are static initializers, that
        /// would fail the whole type's initialization.
        /// </summary>
        public static SolidColorBrush Pincel(string hex)
        {
            var p = (SolidColorBrush)new BrushConverter().ConvertFromString(hex);
            p.Freeze();
            return p;
        }

        public static readonly SolidColorBrush Ciano = Pincel("#22D3EE");
        public static readonly SolidColorBrush Verde = Pincel("#34D399");
        public static readonly SolidColorBrush Amarelo = Pincel("#FBBF24");
        public static readonly SolidColorBrush Vermelho = Pincel("#F87171");
        public static readonly SolidColorBrush Texto = Pincel("#E8ECF6");
        public static readonly SolidColorBrush Cinza = Pincel("#8B93A7");
        public static readonly SolidColorBrush Apagado = Pincel("#4B5873");
        public static readonly SolidColorBrush CaixaVazia = Pincel("#3D4A63");
        /// <summary>
        /// Eight-digit values are ARGB: alpha 0x14 (20 of 255, about 8% opacity) over the same
        /// colour as Verde, Amarelo or Vermelho. They give the faint backgrounds read by
        /// RiscoFundo.
        /// </summary>
        public static readonly SolidColorBrush VerdeFundo = Pincel("#1434D399");
        public static readonly SolidColorBrush AmareloFundo = Pincel("#14FBBF24");
        public static readonly SolidColorBrush VermelhoFundo = Pincel("#14F87171");
    }

    /// <summary>
    /// Row of a tweak list. The check is held only here, while the Ajuste supplies the name, risk,
    /// explanation and restart flag.
    /// </summary>
    public class AjusteVM : Observavel
    {
        public readonly Ajuste Ajuste;

        /// <summary>Avisado quando a marca muda.</summary>
        public System.Action MarcadoMudou;

        bool marcado;
        /// <summary>
        /// The early return on an equal value means repeated sets raise neither PropertyChanged nor
        /// MarcadoMudou. CaixaBorda, CaixaFundo and MarcaVisivel are raised too because they read
        /// the same field.
        /// </summary>
        public bool Marcado
        {
            get { return marcado; }
            set
            {
                if (marcado == value) return;
                marcado = value;
                Avisar("Marcado", "CaixaBorda", "CaixaFundo", "MarcaVisivel");
                if (MarcadoMudou != null) MarcadoMudou();
            }
        }

        public AjusteVM(Ajuste a) { Ajuste = a; }

        public string Nome { get { return Ajuste.Nome; } }
        public string Titulo { get { return Ajuste.Nome; } }
        public string Chave { get { return Ajuste.Id; } }
        public bool Arriscado { get { return Ajuste.Risco == Risco.Arriscado; } }
        public string Explicacao { get { return Ajuste.Explicacao; } }
        public Visibility ReinicioVisivel { get { return Ajuste.PedeReinicio ? Visibility.Visible : Visibility.Collapsed; } }
        /// <summary>
        /// This three-way mapping is shared by RiscoTexto, RiscoCor and RiscoFundo: Seguro gives
        /// green, Moderado gives yellow, and any other value, Arriscado included, falls to red and
        /// "ARRISCADO".
        /// </summary>
        public string RiscoTexto { get { return Ajuste.Risco == Risco.Seguro ? "SEGURO" : (Ajuste.Risco == Risco.Moderado ? "MODERADO" : "ARRISCADO"); } }
        public System.Windows.Media.Brush RiscoCor { get { return Ajuste.Risco == Risco.Seguro ? Cores.Verde : (Ajuste.Risco == Risco.Moderado ? Cores.Amarelo : Cores.Vermelho); } }
        public System.Windows.Media.Brush RiscoFundo { get { return Ajuste.Risco == Risco.Seguro ? Cores.VerdeFundo : (Ajuste.Risco == Risco.Moderado ? Cores.AmareloFundo : Cores.VermelhoFundo); } }

        public System.Windows.Media.Brush CaixaBorda { get { return marcado ? Cores.Ciano : Cores.CaixaVazia; } }
        public System.Windows.Media.Brush CaixaFundo { get { return marcado ? Cores.Ciano : System.Windows.Media.Brushes.Transparent; } }
        public Visibility MarcaVisivel { get { return marcado ? Visibility.Visible : Visibility.Collapsed; } }

        /// <summary>
        /// estado starts as Indisponivel with lido false. The first assignment of any value, even
        /// Indisponivel again, sets lido for good, so EstadoTexto switches from "lendo..." to the
        /// real name. The setter has no equality check and always raises.
        /// </summary>
        Estado estado = Estado.Indisponivel;
        bool lido;
        public bool Lido { get { return lido; } }
        public Estado Estado
        {
            get { return estado; }
            set { estado = value; lido = true; Avisar("Estado", "EstadoTexto", "EstadoCor"); }
        }

        /// <summary>
        /// For the "Remover apps" category the words describe the app rather than the tweak:
        /// Aplicado reads "Removido" and NaoAplicado reads "Instalado". The default branch covers
        /// Indisponivel and any other value.
        /// </summary>
        public static string NomeEstado(Estado e, Ajuste a)
        {
            bool tirada = a.Categoria == "Remover apps";
            switch (e)
            {
                case Estado.Aplicado: return tirada ? "Removido" : "Aplicado";
                case Estado.Parcial: return "Parcial";
                case Estado.NaoAplicado: return tirada ? "Instalado" : "Não aplicado";
                default: return "Indisponível";
            }
        }

        public string EstadoTexto { get { return lido ? NomeEstado(estado, Ajuste) : "lendo..."; } }
        /// <summary>
        /// Before the first read the colour is grey. After it, Aplicado is green, Parcial yellow,
        /// NaoAplicado plain text and anything else grey.
        /// </summary>
        public System.Windows.Media.Brush EstadoCor
        {
            get
            {
                if (!lido) return Cores.Apagado;
                switch (estado) { case Estado.Aplicado: return Cores.Verde; case Estado.Parcial: return Cores.Amarelo; case Estado.NaoAplicado: return Cores.Texto; default: return Cores.Apagado; }
            }
        }
    }

    // =======================================================================
    // LIMPEZA RÁPIDA
    // =======================================================================
    public class LimpezaVM : Observavel
    {
        public readonly ItemLimpeza Item;
        bool marcado;
        long tamanho = -1; // -1 = ainda não medi
        /// <summary>
        /// The initial check is copied from item.Marcado. Later changes stay in this row, because
        /// the setter writes only the local field and never writes back to Item.
        /// </summary>
        public LimpezaVM(ItemLimpeza item) { Item = item; marcado = item.Marcado; }

        public string Nome { get { return Item.Nome; } }
        public string Explicacao { get { return Item.Explicacao; } }

        public bool Marcado
        {
            get { return marcado; }
            set { if (marcado == value) return; marcado = value; Avisar("Marcado", "CaixaBorda", "CaixaFundo", "MarcaVisivel"); }
        }
        public System.Windows.Media.Brush CaixaBorda { get { return marcado ? Cores.Ciano : Cores.CaixaVazia; } }
        public System.Windows.Media.Brush CaixaFundo { get { return marcado ? Cores.Ciano : System.Windows.Media.Brushes.Transparent; } }
        public Visibility MarcaVisivel { get { return marcado ? Visibility.Visible : Visibility.Collapsed; } }

        public long Tamanho { get { return tamanho; } set { tamanho = value; Avisar("Tamanho", "TamanhoTexto", "TamanhoCor"); } }
        /// <summary>
        /// Shows "--" while the size is unmeasured (negative), and always for "Cache de DNS"
        /// whatever was measured.
        /// </summary>
        public string TamanhoTexto { get { return tamanho < 0 || Item.Nome == "Cache de DNS" ? "--" : Maquina.Bytes(tamanho); } }
        /// <summary>
        /// The threshold is 500 × 1024 × 1024 = 524,288,000 bytes. A size at or above it is yellow,
        /// a size from 1 byte up to the threshold is normal text, and 0 or the unmeasured -1 is
        /// greyed out.
        /// </summary>
        public System.Windows.Media.Brush TamanhoCor { get { return tamanho >= 500L * 1024 * 1024 ? Cores.Amarelo : (tamanho > 0 ? Cores.Texto : Cores.Apagado); } }
    }

    public class HistoricoVM
    {
        public string Tipo { get; set; }
        public string Texto { get; set; }
    }

    // =======================================================================
    // APPS ABERTOS
    // =======================================================================
    /// <summary>Uma linha da tela de apps abertos. Nunca fica marcada se o app é protegido.</summary>
    public class AppVM : Observavel
    {
        public readonly AppAberto App;

        /// <summary>Avisado quando o que a pessoa marcou aqui muda, para o rodapé se atualizar.</summary>
        public System.Action MarcadoMudou;

        public System.Windows.Media.ImageSource Icone { get; set; }

        bool marcado;
        /// <summary>
        /// A protected app starts unchecked whatever the caller passes in marcado.
        /// </summary>
        public AppVM(AppAberto app, bool marcado) { App = app; this.marcado = marcado && !app.Protegido; }

        public string Nome { get { return App.Nome; } }
        public string RamTexto { get { return Maquina.Bytes(App.Ram); } }

        // Para a tela montar o aviso de bloqueio.
        public bool PodeMarcar { get { return !App.Protegido; } }
        public double Opacidade { get { return App.Protegido ? 0.55 : 1.0; } }
        public Visibility ProtegidoVisivel { get { return App.Protegido ? Visibility.Visible : Visibility.Collapsed; } }
        /// <summary>
        /// The suggestion tag shows only when the app is suggested and not protected, so the two
        /// tags never appear together.
        /// </summary>
        public Visibility SugeridoVisivel { get { return !App.Sugerido || App.Protegido ? Visibility.Collapsed : Visibility.Visible; } }

        /// <summary>
        /// A null reason becomes empty, which leaves just "PROTEGIDO: ". The reason is uppercased
        /// with invariant rules.
        /// </summary>
        public string Motivo { get { return "PROTEGIDO: " + (App.Motivo ?? "").ToUpperInvariant(); } }
        /// <summary>
        /// Example: app.exe running in 3 processes with a window gives "app.exe  ·  3 processos  ·
        /// janela aberta". With a single process the count is left out.
        /// </summary>
        public string Detalhe { get { return System.IO.Path.GetFileName(App.Exe) + (App.Pids.Count > 1 ? "  ·  " + App.Pids.Count + " processos" : "") + (App.TemJanela ? "  ·  janela aberta" : "  ·  segundo plano"); } }

        public bool Marcado
        {
            get { return marcado; }
            set
            {
                // Ignores every change on a protected row. Together with the constructor, this
                // keeps protected apps unchecked for the row's whole life.
                if (App.Protegido || marcado == value) return;
                marcado = value;
                Avisar("Marcado", "CaixaBorda", "CaixaFundo", "MarcaVisivel");
                if (MarcadoMudou != null) MarcadoMudou();
            }
        }

        public System.Windows.Media.Brush CaixaBorda { get { return marcado ? Cores.Ciano : Cores.CaixaVazia; } }
        public System.Windows.Media.Brush CaixaFundo { get { return marcado ? Cores.Ciano : System.Windows.Media.Brushes.Transparent; } }
        public Visibility MarcaVisivel { get { return marcado ? Visibility.Visible : Visibility.Collapsed; } }
    }

    // =======================================================================
    // ATUALIZAÇÕES DE APPS
    // =======================================================================
    /// <summary>Uma linha da tela: o pacote, o marcado e o estado. Como no AppVM, nunca marca o que é protegido.</summary>
    public class AtualVM : Observavel
    {
        public readonly PacoteAtualizacao Pacote;

        /// <summary>Avisado quando o que a pessoa marcou aqui muda, para o rodapé se atualizar.</summary>
        public System.Action MarcadoMudou;

        bool marcado;
        /// <summary>
        /// Starts checked unless the package is protected or its installed version is unknown. An
        /// unknown-version row can still be checked by hand, because the setter blocks only
        /// protected packages.
        /// </summary>
        public AtualVM(PacoteAtualizacao p) { Pacote = p; marcado = !p.Protegido && !p.VersaoDesconhecida; }

        public string Nome { get { return Pacote.Nome; } }
        public string Id { get { return Pacote.Id; } }
        /// <summary>
        /// Example: an unknown version with 2.1 available reads "versão ?  →  2.1".
        /// </summary>
        public string Versoes { get { return (Pacote.VersaoDesconhecida ? "versão ?" : Pacote.Versao) + "  →  " + Pacote.Disponivel; } }
        /// <summary>
        /// The unknown-version hint is hidden on protected rows, so the protected badge stands
        /// alone.
        /// </summary>
        public Visibility DesconhecidaVisivel { get { return Pacote.VersaoDesconhecida && !Pacote.Protegido ? Visibility.Visible : Visibility.Collapsed; } }

        // Para a tela montar o aviso de bloqueio.
        public bool PodeMarcar { get { return !Pacote.Protegido; } }
        public double Opacidade { get { return Pacote.Protegido ? 0.55 : 1.0; } }
        public Visibility ProtegidoVisivel { get { return Pacote.Protegido ? Visibility.Visible : Visibility.Collapsed; } }

        public string Motivo { get { return "PROTEGIDO: " + (Pacote.Motivo ?? "").ToUpperInvariant(); } }

        public bool Marcado
        {
            get { return marcado; }
            set
            {
                if (Pacote.Protegido || marcado == value) return;
                marcado = value;
                Avisar("Marcado", "CaixaBorda", "CaixaFundo", "MarcaVisivel");
                if (MarcadoMudou != null) MarcadoMudou();
            }
        }

        public System.Windows.Media.Brush CaixaBorda { get { return marcado ? Cores.Ciano : Cores.CaixaVazia; } }
        public System.Windows.Media.Brush CaixaFundo { get { return marcado ? Cores.Ciano : System.Windows.Media.Brushes.Transparent; } }
        public Visibility MarcaVisivel { get { return marcado ? Visibility.Visible : Visibility.Collapsed; } }
    }

    // =======================================================================
    // DRIVERS VIA WINDOWS UPDATE
    // =======================================================================
    /// <summary>Uma linha da tela de drivers. Comeca marcada: trazer o driver mais novo é o que a pessoa vem fazer na tela, tirando o que ela desmarcar.</summary>
    public class DriverVM : Observavel
    {
        public readonly DriverOferta Oferta;

        /// <summary>Avisado quando o que a pessoa marcou aqui muda, para o rodapé se atualizar.</summary>
        public System.Action MarcadoMudou;

        /// <summary>
        /// Starts checked. Unlike the app and package rows, there is no protection guard, so any
        /// driver row can be toggled.
        /// </summary>
        bool marcado = true;
        public DriverVM(DriverOferta o) { Oferta = o; }

        public string Nome { get { return Oferta.Aparelho; } }
        /// <summary>
        /// Size is appended only from 0.1 MB up, with one decimal in the current culture, so 12.345
        /// becomes "12.3 MB" with the local separator. An empty manufacturer is skipped along with
        /// its separator.
        /// </summary>
        public string Detalhe { get { return Oferta.ClasseLegivel + (string.IsNullOrEmpty(Oferta.Fabricante) ? "" : "  ·  " + Oferta.Fabricante) + (Oferta.TamanhoMb >= 0.1 ? "  ·  " + Oferta.TamanhoMb.ToString("0.0") + " MB" : ""); } }
        public string Datas { get { return Oferta.DataAtual.ToString("dd/MM/yyyy") + "  →  " + Oferta.DataNova.ToString("dd/MM/yyyy"); } }
        public string IdAutomacao { get { return "Driver:" + Oferta.Aparelho; } }

        public bool Marcado
        {
            get { return marcado; }
            set
            {
                if (marcado == value) return;
                marcado = value;
                Avisar("Marcado", "CaixaBorda", "CaixaFundo", "MarcaVisivel");
                if (MarcadoMudou != null) MarcadoMudou();
            }
        }

        public System.Windows.Media.Brush CaixaBorda { get { return marcado ? Cores.Ciano : Cores.CaixaVazia; } }
        public System.Windows.Media.Brush CaixaFundo { get { return marcado ? Cores.Ciano : System.Windows.Media.Brushes.Transparent; } }
        public Visibility MarcaVisivel { get { return marcado ? Visibility.Visible : Visibility.Collapsed; } }
    }

    // =======================================================================
    // DESINSTALAR PROGRAMAS
    // =======================================================================
    /// <summary>Uma linha da tela de desinstalar. O ícone preenche depois.
    /// O comando de desinstalar mora aqui e chama quem dispara a execução; a tela só desenha.</summary>
    public partial class DesinstVM : Observavel
    {
        /// <summary>
        /// Holds no uninstall logic itself. Its command just hands this row to the callback given
        /// at construction.
        /// </summary>
        public readonly ProgramaInstalado Programa;

        System.Windows.Media.ImageSource icone;
        public System.Windows.Media.ImageSource Icone { get { return icone; } set { icone = value; Avisar("Icone"); } }

        public DesinstVM(ProgramaInstalado p, System.Action<DesinstVM> desinstalar)
        {
            Programa = p;
            // The lambda captures this row, so one shared callback knows which program was
            // clicked.
            ComandoDesinstalar = new AcaoComando(() => desinstalar(this));
        }

        public System.Windows.Input.ICommand ComandoDesinstalar { get; private set; }

        public string Nome { get { return Programa.Nome; } }
        public string IdAutomacao { get { return "Desinstalar:" + Programa.Nome; } }
        public bool PodeDesinstalar { get { return !Programa.Protegido; } }
        public double Opacidade { get { return Programa.Protegido ? 0.55 : 1.0; } }
        public Visibility ProtegidoVisivel { get { return Programa.Protegido ? Visibility.Visible : Visibility.Collapsed; } }
        public Visibility UsuarioVisivel { get { return Programa.DoUsuario && !Programa.Protegido ? Visibility.Visible : Visibility.Collapsed; } }
        public string Motivo { get { return "PROTEGIDO: " + (Programa.Motivo ?? "").ToUpperInvariant(); } }
        /// <summary>
        /// TamanhoKB is multiplied by 1024 to give bytes for Maquina.Bytes. Zero or a negative
        /// value is treated as unknown and shows "--".
        /// </summary>
        public string TamanhoTexto { get { return Programa.TamanhoKB <= 0 ? "--" : Maquina.Bytes(Programa.TamanhoKB * 1024); } }
        // Editor, versão e data na mesma linha, separados.
        public string Detalhe
        {
            // Empty parts are dropped so no separator doubles up. Editor and Versao must be
            // non-null because Length is read directly, while a missing install date is simply
            // skipped.
            get
            {
                var partes = new List<string>();
                if (Programa.Editor.Length > 0) partes.Add(Programa.Editor);
                if (Programa.Versao.Length > 0) partes.Add("versão " + Programa.Versao);
                if (Programa.InstaladoEm.HasValue) partes.Add("instalado em " + Programa.InstaladoEm.Value.ToString("dd/MM/yyyy"));
                return string.Join("  ·  ", partes);
            }
        }
    }

    /// <summary>Uma sobra na tela de desinstalar. A entrada de registro não tem como abrir nada: o caminho dela é texto
    /// (Registro: HKLM\...), não uma pasta. Abrir só aparece numa pasta de verdade.</summary>
    public partial class SobraVM : Observavel
    {
        public readonly Sobra Sobra;
        bool marcado;
        /// <summary>
        /// The initial check is copied from s.Marcada and later changes are not written back. There
        /// is no MarcadoMudou, so toggling notifies only the bound properties.
        /// </summary>
        public SobraVM(Sobra s, System.Action<SobraVM> abrir)
        {
            Sobra = s;
            marcado = s.Marcada;
            ComandoAbrir = new AcaoComando(() => abrir(this));
        }
        public System.Windows.Input.ICommand ComandoAbrir { get; private set; }
        public string Descricao { get { return Sobra.Descricao ?? ""; } }
        /// <summary>
        /// The open button is visible only for Tipo "pasta". Registry entries and any other type
        /// get no button.
        /// </summary>
        public Visibility AbrirVisivel { get { return Sobra.Tipo == "pasta" ? Visibility.Visible : Visibility.Collapsed; } }
        public bool Marcado
        {
            get { return marcado; }
            set { if (marcado == value) return; marcado = value; Avisar("Marcado", "CaixaBorda", "CaixaFundo", "MarcaVisivel"); }
        }
        public System.Windows.Media.Brush CaixaBorda { get { return marcado ? Cores.Ciano : Cores.CaixaVazia; } }
        public System.Windows.Media.Brush CaixaFundo { get { return marcado ? Cores.Ciano : System.Windows.Media.Brushes.Transparent; } }
        public Visibility MarcaVisivel { get { return marcado ? Visibility.Visible : Visibility.Collapsed; } }
        public string Nome { get { return Sobra.Nome; } }
        public string Motivo { get { return Sobra.Motivo; } }
        /// <summary>
        /// For Tipo "entrada" the path is prefixed with "Registro: ", marking it as a registry key
        /// shown as text rather than a folder.
        /// </summary>
        public string Caminho { get { return (Sobra.Tipo == "entrada" ? "Registro: " : "") + Sobra.Caminho; } }
        /// <summary>
        /// Folders show their size in bytes, and every other type shows the word "ENTRADA" instead.
        /// </summary>
        public string TamanhoTexto { get { return Sobra.Tipo == "pasta" ? Maquina.Bytes(Sobra.Bytes) : "ENTRADA"; } }
        public string IdAutomacao { get { return "Sobra:" + Sobra.Nome; } }
        // O rótulo que vai na frente do motivo: ALTA/MÉDIA/BAIXA. Um Visibility por nível.
        public Visibility AltaVisivel { get { return Sobra.Confianca == "alta" ? Visibility.Visible : Visibility.Collapsed; } }
        /// <summary>
        /// Confianca is compared to the exact lowercase strings "alta", "media" and "baixa". Any
        /// other value, including an accented "média", shows none of the three labels.
        /// </summary>
        public Visibility MediaVisivel { get { return Sobra.Confianca == "media" ? Visibility.Visible : Visibility.Collapsed; } }
        public Visibility BaixaVisivel { get { return Sobra.Confianca == "baixa" ? Visibility.Visible : Visibility.Collapsed; } }
        public Visibility AdminVisivel { get { return Sobra.PedeAdmin ? Visibility.Visible : Visibility.Collapsed; } }
    }

}
