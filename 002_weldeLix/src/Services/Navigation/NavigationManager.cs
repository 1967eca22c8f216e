/*
 * Singleton holding the Xamarin.Forms INavigation used to push pages; GetNavigation throws until
 * SetNavigation or SetRootPage has stored one.
 */
using System;
using Xamarin.Forms;

namespace weldeLix.Services.Navigation
{
    public class NavigationManager
    {
        private INavigation _navigation;

        static NavigationManager()
        {
            Instance = new NavigationManager();
        }

        private NavigationManager()
        {
        }

        public static NavigationManager Instance { get; }
        
        public void SetNavigation(INavigation navigation)
        {
            _navigation = navigation;
        }
        
        public INavigation GetNavigation()
        {
            if (_navigation != null)
                return _navigation;
            throw new Exception("SetNavigation must be called before GetNavigation");
        }

        public void SetRootPage(Page page)
        {
            // A page that isn't already a NavigationPage is wrapped in one with its bar hidden, so
            // pushes through the stored Navigation work from this root.
            if (!(page is NavigationPage))
            {
                page = new NavigationPage(page);
                NavigationPage.SetHasNavigationBar(page, false);
            }
            
            Application.Current.MainPage = page;
            // Replaces any navigation set earlier.
            _navigation = page.Navigation;
        }
    }

}
