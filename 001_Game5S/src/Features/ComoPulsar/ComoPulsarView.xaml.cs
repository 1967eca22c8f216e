/*
 * Intercepts the hardware back button to show a localized confirmation dialog, and returns to the
 * navigation root only if the user accepts.
 */
using System;
using System.Text;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Game5S.Helpers.Extensions;
using Game5S.Localization;

namespace Game5S.Features.ComoPulsar
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ComoPulsarView : Base.BaseContentPage<ComoPulsarViewViewModel>
    {
        public ComoPulsarView()
        {
            InitializeComponent();
        }
        /// <summary>
        /// async void, so the back-button handler does not wait for the dialog to close.
        /// </summary>
        private async void OnAlertYesNoClicked()
        {
            bool answer = await DisplayAlert(
                AppResources.ResourceManager.GetString("AlertVolverInicio", AppResources.Culture),
                AppResources.ResourceManager.GetString("DeseaContinuar", AppResources.Culture),
                AppResources.ResourceManager.GetString("GRAL_Aceptar", AppResources.Culture),
                AppResources.ResourceManager.GetString("GRAL_Cancelar", AppResources.Culture));
            if (answer)
            {
                // Pops every page above the root, not just this one.
                await Navigation.PopToRootAsync();
            }
            
        }
        protected override bool OnBackButtonPressed()
        {          
            OnAlertYesNoClicked();
            // Returning true cancels the default back navigation, so the dialog decides whether
            // the page is left.
            return true;
        }
    }
}
