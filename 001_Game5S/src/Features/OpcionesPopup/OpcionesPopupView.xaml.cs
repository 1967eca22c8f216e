using System.Threading.Tasks;
using Game5S.Localization;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Game5S.Features.OpcionesPopup
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class OpcionesPopupView : PopupPage
    {
        OpcionesPopupViewModel viewModel;

        public OpcionesPopupView(ManagerJuego.OnFinish onFinish)
        {
            InitializeComponent();

            viewModel = new OpcionesPopupViewModel(onFinish);
            // Buttons bind ButtonEnabled and OpcionCommand from this view model.
            this.BindingContext = viewModel;
        }

        protected override async void OnAppearing()
        {
            base.OnAppearing();

            viewModel.ButtonEnabled = false;
            // Buttons stay disabled for two seconds after each appearance, so a tap carried over
            // from the previous screen cannot pick an option.
            await Task.Delay(2000);
            viewModel.ButtonEnabled = true;
        }

        async void OnAlertYesNoClicked()
        {
            bool answer = await DisplayAlert(AppResources.AlertVolverInicio, AppResources.DeseaContinuar, AppResources.GRAL_Aceptar, AppResources.GRAL_Cancelar);
            if (answer == true)
            {
                // Popups start closing before the page stack is popped, so none remains above the
                // start screen; not awaited, as a closed popup no longer navigates the stack it
                // covered.
                PopupNavigation.Instance.PopAllAsync();
                await Navigation.PopToRootAsync();
            }
        }
        protected override bool OnBackButtonPressed()
        {
            // Return true if you don't want to close this popup page when a back button is pressed
            OnAlertYesNoClicked();

            // Returning true keeps the popup open on back; closing happens only if the user
            // confirms the alert.
            return true;
        }
    }
}
