/*
 * Each time this Xamarin.Forms page appears, it sets the view model's first-access flag from a
 * stored preference, replaces the shared global collections with new empty ones, and runs a
 * fade-in animation.
 */
using System;
using System.ComponentModel;
using Game5S.Base;
using Game5S.Common;
using Xamarin.Forms;

namespace Game5S.Features.Main
{
    [DesignTimeVisible(false)]
    public partial class MainPage : BaseContentPage<MainPageViewModel>
    {
        public MainPage()
        {
            InitializeComponent();
        }

        protected override async void OnAppearing()
        {
            base.OnAppearing();
            // Only the key's presence is checked, not its value.
            if (Xamarin.Essentials.Preferences.ContainsKey(GlobalKeys.IsAppInfoShowedKey))
            {
                viewModel.PrimerAcceso = false;
            }
            else
            {
                viewModel.PrimerAcceso = true;
            }
            // Returning to this page discards earlier phases, chart entries and times.
            GlobalKeys.GamePhases = new System.Collections.Concurrent.ConcurrentQueue<Models.GamePhase>();
            GlobalKeys.Entries = new System.Collections.Generic.List<Microcharts.Entry>();
            GlobalKeys.Tiempos = new System.Collections.Generic.Dictionary<string, (TimeSpan, string)>();
            viewModel.IsBusy = false;
            viewModel.PopupEnabled = true;
            await System.Threading.Tasks.Task.Delay(500);
            // All three animations start together, and the method waits until all have finished,
            // about two seconds.
            await System.Threading.Tasks.Task.WhenAll(
              SplashGrid.FadeTo(0, 2000),
              Pantalla.FadeTo(1, 2000),
              Logo.ScaleTo(10, 2000)
            );
        }
    }
}
