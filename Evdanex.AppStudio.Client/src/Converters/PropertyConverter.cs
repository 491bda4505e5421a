/*
 * Converts bound values for Xamarin.Forms bindings, with the DataItemProperty passed as the
 * binding parameter. Going forward it renders display text or turns a TimeSpan into a DateTime.
 * Going back it rewrites typed numeric text in the current culture into a plain form.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using Evdanex.AppStudio.Runtime;
using Evdanex.AppStudio.Model;
using Xamarin.Forms;
using Evdanex.AppStudio.Threading;

namespace Evdanex.AppStudio.Client.Converters
{
	public class PropertyConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			if (parameter is DataItemProperty dip) {
				if (targetType == typeof(String))
				{
					// Waits on the background task's Result so the synchronous binding gets
					// display text built with ViewItemData.
					return SmartDispatcher.RunBackgroundAsync(async () => {
						return await dip.GetDisplayValueAsync(ViewItemData, true);
					}).Result;
				}

				if (value is TimeSpan) 
				{
					if (targetType == typeof(DateTime?) || targetType == typeof(DateTime))
					{
						// Ticks count from 0001-01-01, so a 09:30 TimeSpan becomes 0001-01-01
						// 09:30.
						return new DateTime(((TimeSpan)value).Ticks);
					}
				}

				return value;
			}
			// Without a DataItemProperty parameter the binding receives null.
			return null;
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			if (parameter is DataItemProperty dip) {
                MobileObjectProperty metadata = dip.Metadata;

                // Picklist-backed properties and non-string input are returned unchanged.
                if (value != null && metadata.PicklistInfo == null && value is string) {

					switch (metadata.Type) {

						case MobileObjectType.Boolean:
						case MobileObjectType.DateTime:
						case MobileObjectType.Time:
						case MobileObjectType.Text:
						case MobileObjectType.Image:
						case MobileObjectType.Location:
							break;

						case MobileObjectType.Double:
						case MobileObjectType.Decimal:
							// Removes whitespace and group separators, then replaces the decimal
							// mark with '.': under de-DE, "1.234,5" becomes "1234.5".
							string value1 = ((string)value).Trim();
							value1 = Regex.Replace(value1, @"\s", "");
							value1 = value1.Replace(CultureInfo.CurrentCulture.NumberFormat.NumberGroupSeparator, "");
							return value1.Replace(CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator, ".");

						case MobileObjectType.Int32:
						case MobileObjectType.Int64:
							string s = ((string)value).Trim();
							s = Regex.Replace(s, @"\s", "");
							s = s.Replace(CultureInfo.CurrentCulture.NumberFormat.NumberGroupSeparator, "");
							// Cuts the text at the decimal mark, so en-US "1,234.9" gives "1234".
							// Input without a decimal mark falls through and returns the original,
							// uncleaned string.
							int idx = s.IndexOf(CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator);
							if (idx >= 0) {
								return s.Substring(0, idx);
							}
							break;
					}
                }
            }
            return value;
		}

		public bool IsTextBlock { get; set; }
		public ViewItemData ViewItemData { get; internal set; }
    }
}
