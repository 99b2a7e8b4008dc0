/*
 * Connects UI events and parameterless callbacks to Task-returning methods of the partial Tela
 * class, and each wrapper awaits exactly one call. Because the wrappers are async void, nothing
 * can await them, and an exception from the awaited work goes to the WPF synchronization context
 * instead of back to whoever raised the event.
 */
using System;
using System.Management;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace CydaZo
{
    public partial class Tela
    {
        private async void iniciarAtendimento()
        {
            await IniciarAtendimento();
        }

        private async void finalizarAtendimento()
        {
            await GerarRelatorio();
        }

        private async void LicCampo_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter (Key.Return) is the only key that triggers activation. Every other key returns
            // at once and is left for the text field's normal handling.
            if (e.Key != Key.Return)
                return;

            // Pressing Enter and clicking the button both lead to AtivarChave, so activation logic
            // exists in one place.
            await AtivarChave();
        }

        private async void LicAtivar_Click(object sender, RoutedEventArgs e)
        {
            await AtivarChave();
        }

        /// <summary>
        /// This shares its name with the Task overload; its flag is true here and false in
        /// reverterMarcados.
        /// </summary>
        private async void Executar()
        {
            await Executar(true);
        }

        private async void reverterMarcados()
        {
            await Executar(false);
        }

        private async void otimizacaoRecomendada()
        {
            await OtimizacaoRecomendada();
        }

        private async void MedirLimpezaClique(object sender, RoutedEventArgs e)
        {
            // This is the only wrapper here that checks ocupado before starting. While the flag is
            // true, clicks are dropped rather than queued.
            if (ocupado == false)
                await Trabalhar("ANALISANDO", RemedirLimpeza, null, 800);
        }

        private async void RodarLimpezaAoSoltar(object sender, DragEventArgs e)
        {
            // The drop starts the cleanup no matter what was dragged, since the event data in e is
            // never read.
            await RodarLimpeza();
        }

        private async void RecarregarInicioClique(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            await CarregarInicio();
        }

        private async void AlternarModoJogo(object sender, RoutedEventArgs e)
        {
            await AtivarModoJogo();
        }

        private async void CarregarAppsEvent()
        {
            await CarregarApps();
        }

        private async void CarregarDiscosEvent()
        {
            await DiscosPuxar();
        }

        private async void CarregarAtualizacoesEvent()
        {
            await CarregarAtualizacoes();
        }

        private async void CarregarProgramasEvent()
        {
            await CarregarProgramas();
        }

        private async void CarregarSobrasEvent()
        {
            await CarregarSobras();
        }

        private async void QuarentenarMarcados(object sender, RoutedEventArgs e)
        {
            await MoverSobras();
        }

        private async void AnalisarDiscoClique(object sender, RoutedEventArgs e)
        {
            await AnalisarDisco();
        }
    }
}
