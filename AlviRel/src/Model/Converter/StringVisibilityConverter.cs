using System;
using System.Globalization;
using Xamarin.Forms;

namespace AlviRel.Model.Converter
{
	public class StringVisibilityConverter : IValueConverter
	{
		/// <summary>
		/// True for a value whose text is not empty.
		/// </summary>
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			return !string.IsNullOrEmpty(value?.ToString());
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			throw new NotSupportedException();
		}
	}
}
