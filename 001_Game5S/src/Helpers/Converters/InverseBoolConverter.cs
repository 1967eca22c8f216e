/*
 * Value converter that negates a bool in both directions, and can be written inline in XAML as a
 * markup extension.
 */
using System;
using System.Globalization;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Game5S.Helpers.Converters
{
    public class InverseBoolConverter : IValueConverter, IMarkupExtension
    {

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A non-bool or null value makes the unboxing cast throw.
            return !(bool)value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return !(bool)value;
        }

        /// <summary>
        /// Returning itself lets XAML use the converter without a resource declaration.
        /// </summary>
        public object ProvideValue(IServiceProvider serviceProvider) => this;
    }
}
