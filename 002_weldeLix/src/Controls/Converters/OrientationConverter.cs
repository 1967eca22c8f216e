using System;
using System.Globalization;
using Xamarin.Forms;

namespace weldeLix.Controls.Converters
{
    /// <summary>
    /// Converts a boolean to a StackOrientation; true or null gives Vertical.
    /// </summary>
    public class OrientationConverter : IValueConverter
    {
        /// <inheritdoc />
        /// <summary>
        /// Converts a boolean to a StackOrientation
        /// </summary>
        public object Convert(object isVertical, Type targetType, object parameter, CultureInfo culture)
        {
            // Null defaults to Vertical, matching true.
            if (Equals(isVertical, null)) return StackOrientation.Vertical;
            // Non-bool input throws an InvalidCastException.
            return (bool)isVertical ? StackOrientation.Vertical : StackOrientation.Horizontal;
        }

        /// <inheritdoc />
        /// <summary>
        /// Converts a StackOrientation to a number (0 for vertical, 1 otherwise)
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Returns an int, not a bool, so null maps to 0 like Vertical.
            if (Equals(value, null)) return 0;
            return (StackOrientation)value == StackOrientation.Vertical ? 0 : 1;
        }
    }
}
