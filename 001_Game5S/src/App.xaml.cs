/*
 * Loads the app's XAML resources, then makes the main menu the root page of a navigation stack.
 */
using Game5S.Features.Main;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Game5S
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class App : Application
    {
        public App()
        {
            InitializeComponent();

            MainPage = new NavigationPage(new MainPage());
        }
    }
}
