using System;
using System.ComponentModel;
using System.Globalization;
using Xamarin.Forms;

namespace AlviRel.Localization
{
    /// <summary>
    /// A class which provides static properties for localization per page.
    /// </summary>
    /// <remarks>
    /// By adding this constructor to the page xaml:
    // 
    // xmlns:l="clr-namespace:WowMusic.Localization;assembly=WowMusic"
    // 
    // <ResourceDictionary>
    //    <l:Localizer x:Key="Localizer"/>
    // </ResourceDictionary>
    /// </remarks>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public class Localizer : IValueConverter
    {
        public static CultureInfo Culture = AppResources.Culture;

        public static Localizer Instance = new Localizer();

        public string Localize(string key)
        {
            return AppResources.ResourceManager.GetString(key, Culture) ?? key;
        }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value == null ? null : Localize(value.ToString());
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
