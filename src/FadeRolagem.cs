using System;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Controls;
using System.Windows.Media;

namespace CydaZo {
 /// <summary>
 /// Borda com fade nos ScrollViewers do programa inteiro.
 ///
 /// Duas coisas:
 ///  - Um OpacityMask com 4 paradas de gradiente esmaece a borda de cima e a de baixo
 ///    quando ha conteudo cortado daquele lado.
 ///  - Uma seta discreta embaixo avisa que tem mais conteudo; clicar nela rola o texto.
 /// </summary>
 public static class FadeRolagem {
  /// <summary>
  /// Altura maxima, em pixels, da rampa de baixo.
  /// </summary>
  const double Baixo = 72;

  /// <summary>
  /// Altura maxima, em pixels, da rampa de cima.
  /// </summary>
  const double Cima = 36;

  /// <summary>
  /// Template de ScrollViewer com a seta de "tem mais embaixo".
  /// </summary>
  const string Molde =
   "<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='ScrollViewer'>" +
   "<Grid Background='{TemplateBinding Background}'>" +
   "<Grid.ColumnDefinitions><ColumnDefinition/><ColumnDefinition Width='Auto'/></Grid.ColumnDefinitions>" +
   "<Grid.RowDefinitions><RowDefinition/><RowDefinition Height='Auto'/></Grid.RowDefinitions>" +
   "<ScrollContentPresenter x:Name='PART_ScrollContentPresenter' Margin='{TemplateBinding Padding}' CanContentScroll='{TemplateBinding CanContentScroll}' Content='{TemplateBinding Content}' ContentTemplate='{TemplateBinding ContentTemplate}'/>" +
   "<ScrollBar x:Name='PART_VerticalScrollBar' Grid.Column='1' Cursor='Arrow' Minimum='0' Maximum='{TemplateBinding ScrollableHeight}' ViewportSize='{TemplateBinding ViewportHeight}' Visibility='{TemplateBinding ComputedVerticalScrollBarVisibility}' Value='{Binding VerticalOffset, Mode=OneWay, RelativeSource={RelativeSource TemplatedParent}}'/>" +
   "<ScrollBar x:Name='PART_HorizontalScrollBar' Grid.Row='1' Orientation='Horizontal' Cursor='Arrow' Minimum='0' Maximum='{TemplateBinding ScrollableWidth}' ViewportSize='{TemplateBinding ViewportWidth}' Visibility='{TemplateBinding ComputedHorizontalScrollBarVisibility}' Value='{Binding HorizontalOffset, Mode=OneWay, RelativeSource={RelativeSource TemplatedParent}}'/>" +
   "<Border x:Name='SetaMais' Visibility='Collapsed' Width='34' Height='22' Margin='0,0,0,2' Cursor='Hand' ToolTip='Tem mais embaixo' Opacity='0.4' HorizontalAlignment='Center' VerticalAlignment='Bottom' Background='Transparent'>" +
   "<Path Data='M 0,0 L 6,6 L 12,0' Stroke='#22D3EE' StrokeThickness='2' StrokeStartLineCap='Round' StrokeEndLineCap='Round' StrokeLineJoin='Round' HorizontalAlignment='Center' VerticalAlignment='Center' />" +
   "</Border>" +
   "</Grid></ControlTemplate>";

  static bool ligado;

  /// <summary>
  /// Aplica o template a todo ScrollViewer abaixo de raiz e liga o tratamento de
  /// rolagem uma vez so. Pode ser chamado mais de uma vez.
  /// </summary>
  public static void Ligar(FrameworkElement raiz) {
   // The style is rebuilt and stored in raiz's resources on every call, so each root passed in
   // gets the template even though the class handler below is registered only once.
   var estilo = new Style(typeof(ScrollViewer));
   estilo.Setters.Add(new Setter(Control.TemplateProperty, (ControlTemplate)XamlReader.Parse(Molde)));
   raiz.Resources[typeof(ScrollViewer)] = estilo;
   // RegisterClassHandler adds a new handler on each call, so this flag keeps Mudou from running
   // more than once per event.
   if (ligado) {
    return;
   }
   ligado = true;

   // A mascara e recalculada a cada ScrollChanged, inclusive de eventos ja tratados.
   EventManager.RegisterClassHandler(typeof(ScrollViewer), ScrollViewer.ScrollChangedEvent,
    new ScrollChangedEventHandler(Mudou), true);
  }

  /// <summary>
  /// Evento ligado na classe ScrollViewer. Ignora eventos que subiram de outro
  /// ScrollViewer e o ScrollViewer de dentro das caixas de texto.
  /// </summary>
  static void Mudou(object s, ScrollChangedEventArgs e) {
   // ScrollChanged bubbles, so a nested ScrollViewer would otherwise make its ancestors recompute
   // their masks on each of its scrolls.
   if (!(s is ScrollViewer sv) || !ReferenceEquals(e.OriginalSource, sv)) {
    return;
   }
   // Text boxes keep their own template, which has no SetaMais, and get no fade.
   if (sv.TemplatedParent is System.Windows.Controls.Primitives.TextBoxBase) {
    return;
   }
   Aplicar(sv);
  }

  /// <summary>
  /// Liga ou desliga cada borda conforme ha conteudo cortado em cima ou embaixo,
  /// e mostra a seta quando tem mais embaixo.
  /// </summary>
  public static void Aplicar(ScrollViewer sv) {
   if (sv.Template == null) {
    return;                   // antes do primeiro Measure, o proprio Load/Render repete
   }

   var pai = sv.Template.FindName("PART_ScrollContentPresenter", sv) as FrameworkElement;
   var seta = sv.Template.FindName("SetaMais", sv) as Border;
   if (pai == null) {
    return;                   // nada medido ainda
   }
   double h = pai.ActualHeight;
   // The 1-pixel slack absorbs rounding in layout offsets, so a viewer scrolled to the very end
   // does not still count as cut off.
   bool baixo = sv.ScrollableHeight - sv.VerticalOffset > 1;
   bool cima = sv.VerticalOffset > 1;
   // Seta aparece embaixo só quando o texto realmente está cortado no fim de um container maior que uma linha.
   if (seta != null) {
    // Below 100 pixels of height the arrow never shows, matching the mask rule further down.
    seta.Visibility = (h >= 100 && baixo) ? Visibility.Visible : Visibility.Collapsed;
    // Tag marks that the handlers were already attached; without it every ScrollChanged would add
    // another set of handlers to the same arrow.
    if (seta.Tag == null) {
     seta.Tag = true;
     // Rola 80% da altura visivel
     seta.MouseLeftButtonUp += delegate(object o, System.Windows.Input.MouseButtonEventArgs ev) {
      // ScrollToVerticalOffset clamps to the scrollable range, so a click near the end simply
      // stops at the bottom.
      sv.ScrollToVerticalOffset(sv.VerticalOffset + sv.ViewportHeight * 0.8);
      ev.Handled = true;
     };
     seta.MouseEnter += delegate { seta.Opacity = 0.9; };
     seta.MouseLeave += delegate { seta.Opacity = 0.4; };
    }
   }

   // Setting the mask to null rather than to a fully black brush keeps unclipped content off the
   // opacity-mask rendering path.
   if (h < 100 || (!baixo && !cima)) {
    pai.OpacityMask = null;             // Sem borda se não tiver nada cortado
    return;
   }

   // Each ramp is a fraction of the height: at h = 400 the bottom is min(72, 120) / 400 = 0.18 and
   // the top is min(36, 60) / 400 = 0.09. At h = 100 they shrink to 0.30 and 0.15, so they never
   // overlap.
   double emBaixo = baixo ? Math.Min(Baixo, h * 0.30) / h : 0;
   double emCima = cima ? Math.Min(Cima, h * 0.15) / h : 0;

   var fora = Color.FromArgb(0, 0, 0, 0);
   // Absolute mapping with EndPoint at h makes offsets 0..1 cover exactly the presenter height.
   var m = new LinearGradientBrush {
    MappingMode = BrushMappingMode.Absolute,
    StartPoint = new Point(0, 0),
    EndPoint = new Point(0, h)
   };
   // When a side has no ramp, its end stop is black at the same offset as its neighbour, which
   // gives a hard, fully visible edge.
   m.GradientStops.Add(new GradientStop(emCima > 0 ? fora : Colors.Black, 0));
   m.GradientStops.Add(new GradientStop(Colors.Black, emCima));
   m.GradientStops.Add(new GradientStop(Colors.Black, 1 - emBaixo));
   m.GradientStops.Add(new GradientStop(emBaixo > 0 ? fora : Colors.Black, 1));
   // The brush is frozen because it is never changed after this point; a new one is built on each
   // scroll.
   m.Freeze();
   pai.OpacityMask = m;
  }
 }
}
