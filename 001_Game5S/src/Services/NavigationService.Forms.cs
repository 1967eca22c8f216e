namespace Game5S.Services
{
    using Xamarin.Forms;

    public partial class NavigationService
    {
        /// <summary>
        /// The navigation of the application's main page.
        /// </summary>
        private INavigation FormsNavigation => Application.Current.MainPage.Navigation;
    }
}
