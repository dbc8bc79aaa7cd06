/*
 * Returns the DataTemplate stored under a key, or null for other values.
 */
using Xamarin.Forms;

namespace CalneZa.View
{
    public class DSTypeNameDataTemplateDictionary : ResourceDictionary
    {
        public DataTemplate Get(string key)
        {
            return this[key] as DataTemplate;
        }
    }

}
