using System;
using System.Globalization;
using Xamarin.Forms;

namespace AlviRel.Model.Converter
{
	public class DoubleToDurationStringConverter : IValueConverter
	{
		/// <summary>
		/// Seconds as "m:ss", or "h:mm:ss" from an hour on.
		/// </summary>
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			var time = TimeSpan.FromSeconds(value is double seconds ? seconds : 0);
			return time.TotalHours >= 1 ? time.ToString(@"h\:mm\:ss") : time.ToString(@"m\:ss");
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			throw new NotSupportedException();
		}
	}
}
