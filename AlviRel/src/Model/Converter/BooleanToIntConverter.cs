using System;
using System.Globalization;
using Xamarin.Forms;

namespace AlviRel.Model.Converter
{
	public class BooleanToIntConverter : IValueConverter
	{
		public int TrueInt { get; set; }
		public int FalseInt { get; set; }

		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			return value is bool b && b ? TrueInt : FalseInt;
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			throw new NotSupportedException();
		}
	}
}
