/*
 * Formats real-number properties as culture-aware text for an editor and parses edited text back
 * to double or decimal, as the property metadata says. While the editor has focus after an edit,
 * Convert returns the raw text last typed instead of reformatting the source value, so partial
 * input stays as typed. On unfocus that echo stops. After a 100 ms delay, if the property has no
 * validation error, the property is told to raise its bindable value again so the display is
 * reformatted.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Runtime;
using Xamarin.Forms;

namespace Evdanex.AppStudio.Client.Converters
{

	internal class EditorConverter : IValueConverter
	{
		/// <summary>
		/// Set by ConvertBack and cleared on unfocus; it decides whether _lastValue is echoed.
		/// </summary>
		private bool _useLastValue;
		private object _lastValue;
		private bool _isFocused;

		private bool _isNumeric;
		private MobileObjectProperty _metadata;

		public EditorConverter(VisualElement obj, DataItemProperty dip)
		{
			_isNumeric= dip.Metadata.IsRealNumber;
			_metadata= dip.Metadata;
			obj.Unfocused += async (s, e)=>
			{
				_isFocused= false;
				if(!_useLastValue)return;
				_useLastValue= false;
				try
				{
					await Task.Delay(100).ConfigureAwait(false);
					if(string.IsNullOrEmpty(dip.ValidationError))
					{
						dip.OnPropertyChangedBindableValue();
					}
				}
				catch
				{
				}
			};
			obj.Focused += (s, e)=>
			{
				_isFocused= true;
			};
			_isFocused= obj.IsFocused;
		}

		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			// Echo only while focused, so that once focus leaves, the next Convert formats the
			// stored value again.
			if(_isFocused && _useLastValue)return _lastValue;
			if(_isNumeric)
			{
				if(value is decimal)return ((decimal)value).ToString(culture);
				if(value is double)return ((double)value).ToString(culture);
			}
			return value;
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			object result= value;
			if(_isNumeric)
			{
				if(value is string)
				{
					try
					{
						// Only Double and Decimal are parsed; for other metadata types, or when
						// parsing throws, the string is passed back unchanged.
						switch(_metadata.Type)
						{
							case MobileObjectType.Double :
								result= System.Convert.ToDouble(value, culture);
								break;
							case MobileObjectType.Decimal :
								result= System.Convert.ToDecimal(value, culture);
								break;
						}
					}
					catch
					{
					}
				}
			}
			_lastValue= value;
            _useLastValue= true;
			return result;
		}
	} // class
}
