/*
 * Loads manifest resources, as a stream or a byte array, from the assembly that defines the
 * running Application's type, matching them by name substring.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Xamarin.Forms;

namespace AlviRel.EmbeddedResources
{
    public class EmbeddedResourceLoader
    {
        public static byte[] LoadResourceWithName(string name)
        {
            byte[] result = null;
            // The whole resource is read with one Read call sized to the stream length, and the
            // stream is then disposed; null means no resource matched.
            var s = LoadResourceWithNameAsStream(name);
            if (s != null)
            {
                var dataLength = s.Length;
                result = new byte[dataLength];
                s.Read(result, 0, (int)dataLength);
                s.Dispose();
            }
            return result;
        }

        public static Stream LoadResourceWithNameAsStream(string name)
        {
            var typeInfo = Application.Current.GetType().GetTypeInfo();
            var resourceNames = typeInfo.Assembly.GetManifestResourceNames();
            // Because this is a substring match, "playlist_cover.png" finds its
            // namespace-qualified resource name; when several names contain it, the first in the
            // manifest list wins.
            var resourceName = resourceNames.Where(x => x.Contains(name)).FirstOrDefault();
            if (resourceName != null)
            {
                var stream = typeInfo.Assembly.GetManifestResourceStream(resourceName);
                if (stream == null)
                    stream = typeInfo.Assembly.GetManifestResourceStream(resourceName);
                return stream;
            }
            return null;
        }
    }
}
