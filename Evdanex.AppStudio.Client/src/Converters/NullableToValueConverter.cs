/*
 * Converts a nullable struct to the binding's target type and back, giving null when there is no
 * value or the conversion fails.
 */
using System;
using Xamarin.Forms;
using System.Globalization;

namespace Evdanex.AppStudio.Client.Converters
{
    public sealed class NullableToValueConverter<T> : IValueConverter where T:struct
	{
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
            if (value is T?)
            {
                T? v = (T?)value;
                if (v.HasValue) return System.Convert.ChangeType(v.Value, targetType);
            }
            return null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
            if (!(value is T))
            {
                // Conversion failures are swallowed, so input that can't be converted, such as
                // "abc" for int, ends as null.
                try { value= System.Convert.ChangeType(value, typeof(T)); } catch { }
            }
            if (value is T) return (T?) value;
            return null;
        }
	}

}
