using System.ComponentModel;
using System.Globalization;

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
    public class Localizer
    {
        public static CultureInfo Culture = AppResources.Culture;
    }
}
