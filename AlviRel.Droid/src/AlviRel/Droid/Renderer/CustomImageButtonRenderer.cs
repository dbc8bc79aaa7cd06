/*
 * Renders the app's BPMImageButton with the activity's context, which MainActivity sets before the
 * App is created.
 */
using Android.Content;
using AlviRel.Droid.Renderer;
using AlviRel.View.Basic;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

[assembly: ExportRenderer(typeof(BPMImageButton), typeof(CustomImageButtonRenderer))]
namespace AlviRel.Droid.Renderer
{
    public class CustomImageButtonRenderer : ImageButtonRenderer
    {
        public static Context SharedContext { get; set; }

        public CustomImageButtonRenderer() : base(SharedContext)
        {
        }
    }
}
