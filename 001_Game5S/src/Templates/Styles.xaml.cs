/*
 * Provides a resource dictionary whose entries are defined in compiled XAML markup.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;



namespace Game5S.Templates
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Styles : ResourceDictionary
    {
        public Styles()
        {
            // Fills the dictionary from that markup; without this call it stays empty.
            InitializeComponent();
        }
    }
}
