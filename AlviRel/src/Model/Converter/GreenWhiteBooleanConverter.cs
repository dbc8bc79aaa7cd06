using System;
using System.Globalization;
using Xamarin.Forms;

namespace AlviRel.Model.Converter
{
	public class GreenWhiteBooleanConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			return value is bool b && b ? Color.FromHex("#00FFC0") : Color.White;
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			throw new NotSupportedException();
		}
	}
}
