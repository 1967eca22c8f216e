/*
 * Singleton for page navigation: it pushes, pops and replaces pages on FormsNavigation, swaps the
 * application's main page, and reports device orientation changes. Views are built with their
 * public parameterless constructors, and initialize actions receive the view's BindingContext cast
 * to the requested view-model type. Every push goes through the private PushAsync. That method
 * either adds the page on top or, when keepCurrent is false, puts it in place of the current top
 * page.
 */
namespace Game5S.Services
{
    using Xamarin.Essentials;
    using Xamarin.Forms;
    using System;
    using System.Linq;
    using System.Threading.Tasks;
    using Game5S.Base;

    public partial class NavigationService : INavigationService
    {
        static NavigationService() => Instance = new NavigationService();

        /// <summary>
        /// Last orientation seen. Each display change is compared with it, so IsLandscapeChanged
        /// fires only when the orientation really differs.
        /// </summary>
        private DisplayOrientation lastDisplaOrientation;

        private NavigationService()
        {
            DeviceDisplay.MainDisplayInfoChanged += DeviceDisplay_MainDisplayInfoChanged;
            // Sets the starting value for that comparison to the orientation at startup.
            lastDisplaOrientation = DeviceDisplay.MainDisplayInfo.Orientation;
        }

        public static NavigationService Instance { get; }
        public event EventHandler IsLandscapeChanged;

        public bool IsLandscapeMode
        {
            get => DeviceDisplay.MainDisplayInfo.Orientation.Equals(DisplayOrientation.Landscape);
        }

        public bool IsTabletDevice
        {
            get => Device.Idiom.Equals(TargetIdiom.Desktop);
        }

        public async Task PopAsync()
        {
            await FormsNavigation.PopAsync();
        }

        public async Task PushAsync<TView, TViewModel>(Action<TViewModel> initialize = null, bool keepCurrent = true, bool animated = true) where TView : Page where TViewModel : BaseViewModel
        {
            var view = this.CreateAndInitializeView<TView, TViewModel>(initialize);
            await this.PushAsync(view, keepCurrent, true);
        }
        /// <summary>
        /// Runs the push on the main thread, so callers on other threads can use it, such as
        /// ManagerJuego code after ConfigureAwait(false). The returned task completes when the push
        /// does.
        /// </summary>
        public Task PushAsyncPage(Page view, bool keepCurrent = true)
        {
            return Device.InvokeOnMainThreadAsync(async () =>
            {
                
                await this.PushAsync(view, keepCurrent, true);

            });
        }

        public async Task PushAsync<TView>(bool keepCurrent = true, bool animated = true) where TView : Page
        {
            var view = Activator.CreateInstance<TView>();
            await this.PushAsync(view, keepCurrent, true);
        }

        /// <summary>
        /// Here initialize is called directly, so it must not be null; the view-model overloads
        /// instead skip a null action.
        /// </summary>
        public async Task PushAsync<TView>(Action<TView> initialize, bool keepCurrent = true, bool animated = true) where TView : Page
        {
            var view = Activator.CreateInstance<TView>();
            initialize(view);
            await this.PushAsync(view, keepCurrent, true);
        }

        public async Task PushModalAsync<TView, TViewModel>(Action<TViewModel> initialize = null, bool keepCurrent = true, bool animated = true) where TView : Page where TViewModel : BaseViewModel
        {
            var view = this.CreateAndInitializeView<TView, TViewModel>(initialize);
            await FormsNavigation.PushModalAsync(view);
        }

        /// <summary>
        /// Discards the whole navigation stack: the new view becomes the root of a fresh
        /// NavigationPage, which is set as MainPage.
        /// </summary>
        public void Restart<TView, TViewModel>() where TView : Page where TViewModel : class
        {
            var view = this.CreateAndInitializeView<TView, TViewModel>(null);
            Application.Current.MainPage = new NavigationPage(view);
        }

        public void PushMasterDetail<MView, MViewModel, DView, DViewModel>(Action<DViewModel> initialize = null, bool isGestureEnabled = false)
           where MView : Page
           where MViewModel : BaseViewModel
           where DView : Page
           where DViewModel : BaseViewModel
        {
            // The detail view is wrapped in a NavigationPage with black bar text on a white
            // background. The master view is used as is, and the result replaces MainPage.
            var masterView = this.CreateAndInitializeView<MView, MViewModel>(null);
            var detailView = this.CreateAndInitializeView<DView, DViewModel>(initialize);
            var navigation = new NavigationPage(detailView)
            {
                BarTextColor = Color.Black,
                BackgroundColor = Color.White,
            };

            var mainView = new MasterDetailPage()
            {
                Master = masterView,
                Detail = navigation,
                IsGestureEnabled = isGestureEnabled,
            };

            mainView.BackgroundColor = Color.Black;
            Application.Current.MainPage = mainView;
        }

        private TView CreateAndInitializeView<TView, TViewModel>(Action<TViewModel> initialize = null)
            where TView : Page
            where TViewModel : class
        {
            // Activator.CreateInstance needs a public parameterless constructor. If BindingContext
            // is not a TViewModel, initialize receives null.
            var view = Activator.CreateInstance<TView>();
            initialize?.Invoke(view.BindingContext as TViewModel);
            return view;
        }

        private async Task PushAsync<TView>(TView view, bool keepCurrent = true, bool animated = true)
            where TView : Page
        {
            if (keepCurrent)
            {
                await FormsNavigation.PushAsync(view, animated);
            }
            else
            {
                // Replacement example: with stack [A, B] and new view C, InsertPageBefore gives
                // [A, C, B], and the unanimated pop then leaves [A, C]. With an empty stack, this
                // is a plain push.
                var topView = FormsNavigation.NavigationStack.LastOrDefault();

                if (topView == null)
                {
                    await FormsNavigation.PushAsync(view, animated);
                }
                else
                {
                    FormsNavigation.InsertPageBefore(view, topView);
                    // On Android, a 150 ms pause separates the insert from the pop.
                    if (Device.RuntimePlatform == "Android")
                    {
                        await Task.Delay(150);
                    }
                    await FormsNavigation.PopAsync(false);
                }
            }
        }

        private void DeviceDisplay_MainDisplayInfoChanged(object sender, DisplayInfoChangedEventArgs e)
        {
            var displayOrientation = e.DisplayInfo.Orientation;
            // MainDisplayInfoChanged also fires for other display changes, such as density or
            // rotation, so only a real orientation change raises the event.
            if (!lastDisplaOrientation.Equals(displayOrientation))
            {
                lastDisplaOrientation = displayOrientation;
                this.IsLandscapeChanged?.Invoke(this, new EventArgs());
            }
        }
    }
}
