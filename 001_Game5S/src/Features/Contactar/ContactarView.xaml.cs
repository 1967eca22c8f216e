/*
 * Shows a page that clears its view model's busy flag whenever it appears and intercepts the back
 * button with a confirmation dialog, returning to the root page only if the user accepts.
 */
using System;
using Game5S.Localization;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Game5S.Features.Contactar
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ContactarView
    {
        public ContactarView()
        {
            InitializeComponent();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            viewModel.IsBusy = false;
        }

        async void OnAlertYesNoClicked()
        {
            var answer = await DisplayAlert(AppResources.AlertVolverInicio, AppResources.DeseaContinuar, AppResources.GRAL_Aceptar, AppResources.GRAL_Cancelar);
            // A false answer (Cancel) leaves the user on this page.
            if (answer) { await Navigation.PopToRootAsync(); }
        }

        protected override bool OnBackButtonPressed()
        {
            OnAlertYesNoClicked();
            // Returning true consumes the back press, so the page stays unless the dialog's accept
            // path pops it; the dialog call is not awaited.
            return true;
        }
    }
}
