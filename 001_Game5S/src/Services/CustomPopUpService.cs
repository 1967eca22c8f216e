/*
 * Opens a CustomPopUp on the Rg popup stack and closes the top popup.
 */
namespace Game5S.Services
{
    using Game5S.Controls;
    using Game5S.Localization;
    using Game5S.Models;
    using Rg.Plugins.Popup.Services;
    using System.Threading.Tasks;
    using System;

    public class CustomPopUpService : ICustomPopUpService
    {
        public async Task OpenPopUpAsync(CustomPopUpInitializeParameters popUpInitializeParameters, Action onAccepted, Action onCancelled = null)
        {
            // The popup opens only when no other popup is showing. Otherwise the call returns
            // without showing anything, and neither callback ever runs.
            if (PopupNavigation.Instance.PopupStack.Count.Equals(0))
            {
                // Null button texts fall back to the localized GRAL_Aceptar and GRAL_Cancelar
                // strings. The cancel button is enabled only when onCancelled is supplied.
                await PopupNavigation.Instance.PushAsync(new CustomPopUp()
                {
                    TitleText = popUpInitializeParameters.Title,
                    MessageText = popUpInitializeParameters.Message,
                    AcceptedText = popUpInitializeParameters.AcceptedText ?? AppResources.ResourceManager.GetString("GRAL_Aceptar", AppResources.Culture),
                    CancelledText = popUpInitializeParameters.CancelledText ?? AppResources.ResourceManager.GetString("GRAL_Cancelar", AppResources.Culture),
                    EnableCancelButton = onCancelled != null,
                    Accepted = onAccepted,
                    Cancelled = onCancelled
                });
            }
        }

        public async Task ClosePopUpAsync()
        {
            await PopupNavigation.Instance.PopAsync();
        }
    }
}
