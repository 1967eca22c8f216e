/*
 * Backs the last screen's contact actions: opening the web page, composing a mail to the contact
 * address with the localized title as subject, and sharing a localized text followed by the page
 * link. Continuing hands control back through OnFinished.
 */
using Game5S.Base;
using Game5S.Common;
using Game5S.Localization;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace Game5S.Features.Contactar
{
    public class ContactarViewModel : BaseViewModel
    {
        public ContactarViewModel()
        {
            VisitarWebCommand = new Command(async () => await Browser.OpenAsync(GlobalKeys.PaginaWeb));
            EmailCommand = new Command(async () => await Email.ComposeAsync(AppResources.ResourceManager.GetString("Titulo", AppResources.Culture), string.Empty, GlobalKeys.EmailContacto));
            CompartirCommand = new Command(async () => await Share.RequestAsync(AppResources.ResourceManager.GetString("TextoCompartir", AppResources.Culture) + " " + GlobalKeys.PaginaWeb, AppResources.ResourceManager.GetString("Titulo", AppResources.Culture)));
            ContinueMessageCommand = new Command(() => OnFinished?.Invoke());
        }

        public Command VisitarWebCommand { get; }
        public Command EmailCommand { get; }
        public Command CompartirCommand { get; }
        public Command ContinueMessageCommand { get; }
    }
}
