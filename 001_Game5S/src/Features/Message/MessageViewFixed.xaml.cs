/*
 * Shows a game message on a page bound to MessageViewViewModel, handing the message and finish
 * callback to the view model, and replaces the back button with a localized confirmation that
 * returns to the navigation root.
 */
using Game5S.Base;
using Game5S.Localization;
using System;
using System.Text;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Game5S.Features.Message
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MessageViewFixed : BaseContentPage<MessageViewViewModel>
    {
        public MessageViewFixed(Models.Mensaje message, ManagerJuego.OnFinish onFinish)
        {
            InitializeComponent();
            // Nothing is handed on when the binding context is not a MessageViewViewModel.
            if (BindingContext is MessageViewViewModel viewModel)
            {
                viewModel.OnFinished = onFinish;
                viewModel.SetMessage(message);
            }
        }

        async void OnAlertYesNoClicked()
        {
            bool answer = await this.DisplayAlert(AppResources.ResourceManager.GetString("AlertVolverInicio", AppResources.Culture), AppResources.ResourceManager.GetString("DeseaContinuar", AppResources.Culture), AppResources.ResourceManager.GetString("GRAL_Aceptar", AppResources.Culture), AppResources.ResourceManager.GetString("GRAL_Cancelar", AppResources.Culture));

            // Choosing cancel leaves the user on this page.
            if (answer)
            {
                await Navigation.PopToRootAsync();
            }
        }

        protected override bool OnBackButtonPressed()
        {
            OnAlertYesNoClicked();
            // Returning true consumes the back press, so the default handler never pops the page.
            return true;
        }
    }
}
