// Stands in for Xamarin.Forms.Platform.Android and the Android part of Xamarin.Essentials; it is not
// the real one. Forms.Init starts stubs/FormsPlatform (Application.Properties in the activity's
// files folder) and registers what the loaded assemblies export ([assembly: Dependency],
// ExportRenderer). FormsAppCompatActivity makes the loaded App current and sends it Start on the
// first start, Sleep on each stop and Resume on each restart. Renderers draw nothing here.
using Android.Content;
using Android.OS;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms
{
    public static class Forms
    {
        public static bool IsInitialized { get; private set; }

        public static void Init(Context activity, Bundle bundle)
        {
            global::FormsPlatform.Platform.Init(activity.FilesDir.AbsolutePath);
            if (!IsInitialized)
                Registrar.RegisterAll(new[] { typeof(ExportRendererAttribute) });
            IsInitialized = true;
        }
    }

    [System.AttributeUsage(System.AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class ExportRendererAttribute : HandlerAttribute
    {
        public ExportRendererAttribute(System.Type handler, System.Type target) : base(handler, target) { }
    }
}

namespace Xamarin.Forms.Platform.Android
{
    public class FormsAppCompatActivity : global::Android.App.Activity
    {
        Application application;
        bool started;

        public static int TabLayoutResource { get; set; }
        public static int ToolbarResource { get; set; }

        protected void LoadApplication(Application application)
        {
            this.application = application;
            Application.Current = application;
        }

        protected internal override void OnStart()
        {
            base.OnStart();
            if (!started)
                application?.SendStart();
            started = true;
        }

        protected internal override void OnStop()
        {
            base.OnStop();
            application?.SendSleep();
        }

        protected internal override void OnRestart()
        {
            base.OnRestart();
            application?.SendResume();
        }
    }

    public class ImageRenderer
    {
        public ImageRenderer(Context context) { Context = context; }

        protected Context Context { get; }
    }

    public class ImageButtonRenderer
    {
        public ImageButtonRenderer(Context context) { Context = context; }

        protected Context Context { get; }
    }
}

namespace Xamarin.Essentials
{
    public static class Platform
    {
        public static global::Android.App.Activity CurrentActivity { get; private set; }

        public static void Init(global::Android.App.Activity activity, Bundle bundle) => CurrentActivity = activity;

        /// <summary>Essentials asks for no permission here, so no request waits for this answer.</summary>
        public static void OnRequestPermissionsResult(int requestCode, string[] permissions, global::Android.Content.PM.Permission[] grantResults) { }
    }
}
