/*
 * Holds app-wide default colours as static settable properties; the constructor is empty, so
 * instances carry no state.
 */
using Xamarin.Forms;

namespace CalneZa.View
{
	public class DSColorScheme
	{
		static public Color DefaultLightBackgroundColor { get; set; } = Color.White;

		static public Color DefaultDarkBackgroundColor { get; set; } = Color.LightGray;

		static public Color DefaultForegroundColor { get; set; } = Color.Black;

		static public Color DefaultButtonTextColor { get; set; } = Color.Blue;

		public DSColorScheme()
		{
		}
	}
}
