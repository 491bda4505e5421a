/*
 * Turns any bound value into a bool: strings by emptiness, collections and int or long values by
 * comparing them with MinCount, and anything else by casting it to bool. IsInverted flips the
 * result in both directions.
 */
using System;
using System.Linq;
using Xamarin.Forms;
using System.Collections;
using System.Globalization;

namespace Evdanex.AppStudio.Client.Converters
{
	public class BooleanConverter: IValueConverter
	{
		public bool IsInverted {get; set;}

		/// <summary>
		/// When false, every non-null string counts as true, including "".
		/// </summary>
		public bool IsEmptyAsNull {get; set;} = true;

		public int MinCount {get; set;} = 1;

		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			bool val= false;
			if(value!=null)
			{
				string str= value as string;
				if(str!=null)
				{
					val= !IsEmptyAsNull || str.Length>0;
				}
				else
				{
					IEnumerable ie= value as IEnumerable;
					if(ie!=null)
					{
						// With MinCount 1, an empty list gives false and a one-item list gives
						// true.
						val= ie.Cast<object>().Count() >= MinCount;
					}
					else if(value is int)
					{
						int i=(int)value;
						val= i>=MinCount;
					}
					else if(value is long)
					{
						long i=(long)value;
						val= i>=MinCount;
					}
					else
					{
						// Any other type must be a boxed bool; otherwise this cast throws
						// InvalidCastException.
						val= (bool)value;
					}
				}
			}
			if(IsInverted)val = !val;
			return val;
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			bool val= (bool)value;
			if(IsInverted)val = !val;
			return val;
		}
	}

}
