/*
 * Renders the app's WowImage with the activity's context, which MainActivity sets before the App
 * is created.
 */
using Android.Content;
using AlviRel.Droid.Renderer;
using AlviRel.View.Basic;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

[assembly: ExportRenderer(typeof(WowImage), typeof(CustomImageRenderer))]
namespace AlviRel.Droid.Renderer
{
    public class CustomImageRenderer : ImageRenderer
    {
        public static Context SharedContext { get; set; }

        public CustomImageRenderer() : base(SharedContext)
        {
        }
    }
}
