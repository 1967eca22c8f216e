/*
 * Code-behind for the color resource dictionary; the constructor loads its XAML definitions.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Game5S.Templates
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Colors : ResourceDictionary
    {
        public Colors()
        {
            InitializeComponent();
        }
    }
}
