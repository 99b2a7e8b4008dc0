using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace CydaZo
{
    /// <summary>
    /// Janelinha de "baixando a atualização": barra com o percentual e o botão Cancelar.
    /// Avanco e Fim podem ser chamados de qualquer thread.
    /// </summary>
    public static class AvisoDownload
    {
        // Ligado quando a pessoa cancela; quem chamou confere e desliga.
        public static bool Cancelado;

        static Window janela;
        static ProgressBar barra;
        static TextBlock texto;

        public static void Arrancar(string versao, string titulo)
        {
            Matar();
            Cancelado = false;
            texto = new TextBlock { Text = titulo + " (versão atual " + versao + ")...", Foreground = Brushes.White, Margin = new Thickness(0, 0, 0, 10), TextWrapping = TextWrapping.Wrap };
            barra = new ProgressBar { Minimum = 0, Maximum = 100, Height = 8 };
            var cancelar = new Button { Content = "Cancelar", HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 12, 0, 0), Padding = new Thickness(14, 4, 14, 4) };
            var pilha = new StackPanel { Margin = new Thickness(18) };
            pilha.Children.Add(texto);
            pilha.Children.Add(barra);
            pilha.Children.Add(cancelar);
            janela = new Window
            {
                Title = titulo, Width = 380, SizeToContent = SizeToContent.Height, ResizeMode = ResizeMode.NoResize,
                WindowStartupLocation = WindowStartupLocation.CenterScreen, Topmost = true,
                Background = new SolidColorBrush(Color.FromRgb(0x0B, 0x0F, 0x19)), Content = pilha
            };
            cancelar.Click += (s, e) => { Cancelado = true; Matar(); };
            janela.Show();
        }

        /// <summary>O percentual baixado (0 a 100). Depois do Cancelar, para o download.</summary>
        public static void Avanco(int pct)
        {
            if (Cancelado) throw new OperationCanceledException("download cancelado");
            Window j = janela;
            if (j == null) return;
            j.Dispatcher.BeginInvoke(new Action(() => { if (barra != null) barra.Value = Math.Max(0, Math.Min(100, pct)); if (texto != null) texto.Text = "Baixando... " + pct + "%"; }));
        }

        /// <summary>Terminou de baixar (com ou sem erro): fecha a janela.</summary>
        public static void Fim()
        {
            Matar();
        }

        /// <summary>Fecha a janela na hora, de qualquer thread.</summary>
        public static void Matar()
        {
            Window j = janela;
            janela = null;
            if (j == null) return;
            j.Dispatcher.BeginInvoke(new Action(() => { try { j.Close(); } catch { } }));
        }
    }
}
