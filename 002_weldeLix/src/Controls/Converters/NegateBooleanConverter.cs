using System;
using System.Globalization;
using Xamarin.Forms;

namespace weldeLix.Controls.Converters
{
    /// <inheritdoc />
    /// <summary>
    ///  Converter that returns the opposite of a boolean value
    /// </summary>
    public class NegateBooleanConverter : IValueConverter
    {
        /// <summary>
        /// Main method to convert the boolean value
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Null maps to false rather than true, so a missing value does not behave like a
            // negated false.
            if (Equals(value, null)) return false;
            // Any value System.Convert.ToBoolean accepts works, e.g. the string "True" becomes
            // false; unconvertible values throw.
            return !System.Convert.ToBoolean(value);
        }
        
        /// <inheritdoc />
        /// <summary>
        /// Converts the value to the opposite. If the value is null returns false
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (Equals(value, null)) return false;
            return !System.Convert.ToBoolean(value);
        }
    }
}
