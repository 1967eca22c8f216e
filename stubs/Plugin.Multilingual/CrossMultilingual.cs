// Stand-in for the Plugin.Multilingual package (not served here): the device's culture is the
// culture of the machine that runs the app.
using System.Globalization;

namespace Plugin.Multilingual
{
    public static class CrossMultilingual
    {
        public static Multilingual Current { get; } = new Multilingual();
    }

    public class Multilingual
    {
        public CultureInfo CurrentCultureInfo => CultureInfo.CurrentUICulture;
    }
}
