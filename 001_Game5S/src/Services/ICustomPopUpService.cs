/*
 * Opens and closes a popup; onAccepted is required and onCancelled defaults to null.
 */
namespace Game5S.Services
{
    using Game5S.Models;
    using System;
    using System.Threading.Tasks;

    public interface ICustomPopUpService
    {
        Task OpenPopUpAsync(CustomPopUpInitializeParameters popUpInitializeParameters, Action onAccepted, Action onCancelled = null);

        Task ClosePopUpAsync();
    }
}
