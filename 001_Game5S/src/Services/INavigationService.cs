/*
 * Declares the navigation contract: popping, pushing a page given by instance or by type, and
 * generic pushes whose initializer receives the new page or its view model. It also declares a
 * modal push, Restart and a master-detail push that take view and view model types. Device flags
 * for tablet and landscape come with the IsLandscapeChanged event.
 */
namespace Game5S.Services
{
    using Game5S.Base;
    using System;
    using System.Threading.Tasks;
    using Xamarin.Forms;

    public interface INavigationService
    {
        event EventHandler IsLandscapeChanged;

        bool IsLandscapeMode { get; }

        bool IsTabletDevice { get; }

        Task PopAsync();

        Task PushAsync<TView, TViewModel>(Action<TViewModel> initialize = null, bool keepCurrent = true, bool animated = true) where TView : Page where TViewModel : BaseViewModel;

        Task PushAsyncPage(Page view, bool keepCurrent = true);

        Task PushAsync<TView>(bool keepCurrent = true, bool animated = true) where TView : Page;

        Task PushAsync<TView>(Action<TView> initialize, bool keepCurrent = true, bool animated = true) where TView : Page;

        Task PushModalAsync<TView, TViewModel>(Action<TViewModel> initialize = null, bool keepCurrent = true, bool animated = true) where TView : Page where TViewModel : BaseViewModel;

        void Restart<TView, TViewModel>() where TView : Page where TViewModel : class;

        void PushMasterDetail<MView, MViewModel, DView, DViewModel>(Action<DViewModel> initialize = null, bool isGestureEnabled = false)
            where MView : Page
            where MViewModel : BaseViewModel
            where DView : Page
            where DViewModel : BaseViewModel;
    }
}
