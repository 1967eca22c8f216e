/*
 * Maps a bound integer to a grid row or column size for one-way bindings: null or 0 collapses the
 * track, and any other n becomes an n-star share.
 */
using System;
using System.Globalization;
using Xamarin.Forms;

namespace weldeLix.Controls.Converters
{
    public class IntToGridVisivilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (Equals(value, null)) return new GridLength(0);

            // This unboxing throws for anything but a boxed int, such as a long or a string.
            var val = (int) value;

            switch (val)
            {
                case 0: return new GridLength(0);
            }
            
            return new GridLength((int)value,GridUnitType.Star);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException("Only one way bindings are supported with this converter");
        }
    }
}
