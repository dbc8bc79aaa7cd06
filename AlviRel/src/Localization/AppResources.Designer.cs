using System.Globalization;
using System.Resources;

namespace AlviRel.Localization
{
    /// <summary>
    /// The strings of AppResources.resx.
    /// </summary>
    public class AppResources
    {
        private static ResourceManager resourceMan;

        public static ResourceManager ResourceManager
        {
            get
            {
                if (resourceMan == null)
                    resourceMan = new ResourceManager("AlviRel.Localization.AppResources", typeof(AppResources).Assembly);
                return resourceMan;
            }
        }

        public static CultureInfo Culture { get; set; }
    }
}
