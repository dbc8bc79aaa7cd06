/*
 * Sets up the launcher activity. It keeps the screen on and fixes the font scale at 1.025. Small
 * screens are locked to portrait, while screens measuring at least 600 by 1000 dp in either
 * orientation may rotate. Before the shared App is created, it initializes the platform libraries
 * and resolves a storage folder: a saved path is reused if it is writable, otherwise it falls back
 * to an external files folder or internal storage, and the choice is saved. Launch and later
 * intents go to the push handler, and any data URI is queued for HandleUrl, which resets
 * navigation and passes the link to the App for import.
 */
using System;
using System.IO;
using System.Linq;
using Android;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using Android.OS;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Plugin.Permissions;
using Plugin.Permissions.Abstractions;
using AlviRel.Droid.Model;
using AlviRel.Droid.Renderer;
using AlviRel.Helpers;
using AlviRel.Model.Metadata;
using AlviRel.Services;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration;

namespace AlviRel.Droid
{
    [Activity(Label = "WOW!", Icon = "@mipmap/icon", Theme = "@style/MainTheme", MainLauncher = true,
        ConfigurationChanges = ConfigChanges.Orientation | ConfigChanges.ScreenSize, LaunchMode = LaunchMode.SingleTop,
        ScreenOrientation = ScreenOrientation.Locked)]
    [IntentFilter(new[] { Intent.ActionView },
        Categories = new[] { Intent.CategoryDefault, Intent.CategoryBrowsable },
        DataScheme = "wow-download")]
    public class MainActivity : Xamarin.Forms.Platform.Android.FormsAppCompatActivity
    {
        // Kept so HandleUrl can call ImportUri on the same App instance that LoadApplication
        // received.
        App _app;

        // Preference key under which InitPaths stores the chosen storage folder between launches.
        static string EXTERNAL_MEMORY_PATH = "Android_Default_ExternalMemory";
        // Makes InitPaths a no-op after its first successful run on this instance.
        bool _didInitPaths = false;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            Window.AddFlags(WindowManagerFlags.KeepScreenOn);

            TryAdjustFontScale(Resources.Configuration);

            var metrics = new DisplayMetrics();
            WindowManager.DefaultDisplay.GetMetrics(metrics);

            // Converts pixels to dp, so a 1600x2560 pixel panel at density 2 gives 800x1280 dp.
            float density = metrics.Density;
            float heightDp = metrics.HeightPixels / density;
            float widthDp = metrics.WidthPixels / density;

            // That example passes the second test (1280 > 1000, 800 > 600) and may rotate, but a
            // 1080x2340 phone at density 2.75 is about 393x851 dp and is held in portrait.
            bool isLargeScreen = (widthDp > 1_000 && heightDp > 600)
                        || (heightDp > 1_000 && widthDp > 600);
            if (isLargeScreen)
            {
                RequestedOrientation = ScreenOrientation.FullUser;
            }
            else
            {
                RequestedOrientation = ScreenOrientation.Portrait;
            }
            
            try
            {
                // The log folder is set under public Documents only at API 28 and below; any
                // exception is swallowed so log setup never stops startup.
                if(Build.VERSION.SdkInt <= BuildVersionCodes.P)
                {
                    ExceptionHandler.LogDirectory = Path.Combine(Android.OS.Environment.GetExternalStoragePublicDirectory(Android.OS.Environment.DirectoryDocuments).AbsolutePath, "WOW! Player Logs");
                }
            }
            catch
            {
            }

            // InitPaths runs before new App(), so FileSystemLocations already holds both folders
            // when the App is constructed.
            Platform.Init(this, savedInstanceState);
            Acr.UserDialogs.UserDialogs.Init(this);
            Forms.Init(this, savedInstanceState);
            InitPaths();
            CustomImageButtonRenderer.SharedContext = this;
            CustomImageRenderer.SharedContext = this;
            TabLayoutResource = Resource.Layout.Tabbar;
            ToolbarResource = Resource.Layout.Toolbar;
            // The metadata reader and application context are installed before the App is created
            // and loaded.
            MetadataReader.Instance = new AndroidMetadataReader();
            MusicLibrary.AppContext = ApplicationContext;
            _app = new App();
            LoadApplication(_app);

            // The launching intent may come from a notification, so it gets the same push handling
            // as intents in OnNewIntent.
            PushServiceAndroid.HandleIntent(this, Intent);
            
            // The request is made only when the permission is not yet granted, and the answer
            // returns through OnRequestPermissionsResult.
            if(CheckSelfPermission(Android.Manifest.Permission.ForegroundService) != Android.Content.PM.Permission.Granted)
            {
                RequestPermissions(new string[]{Android.Manifest.Permission.ForegroundService}, 1337);

            }

            // A launch through the wow-download scheme carries the link in Intent.Data, and
            // handling is queued on the UI thread with Device.BeginInvokeOnMainThread.
            string url = Intent?.Data?.ToString();
            if (url != null)
            {
                Device.BeginInvokeOnMainThread(() => { HandleUrl(url); });
            }
        }

        public override void OnConfigurationChanged(Configuration newConfig)
        {
            base.OnConfigurationChanged(newConfig);
            // Reapplies the fixed scale, because the incoming configuration can carry the system
            // font scale.
            TryAdjustFontScale(Resources.Configuration);
        }

        // Overrides the system font size, setting scaled density to 1.025 times density, so
        // density 3 yields 3.075. It returns false instead of throwing if any step fails, and both
        // callers ignore the result.
        private bool TryAdjustFontScale(Configuration config)
        {
            try
            {
                config.FontScale = 1.025f;
                DisplayMetrics metrics = Resources.DisplayMetrics;
                IWindowManager wm = GetSystemService(Context.WindowService).JavaCast<IWindowManager>();
                wm.DefaultDisplay.GetMetrics(metrics);
                metrics.ScaledDensity = config.FontScale * metrics.Density;
                // The returned context is discarded, so the new scale reaches views through the
                // metrics copied into the base context's resources on the next line.
                BaseContext.ApplicationContext.CreateConfigurationContext(config);
                BaseContext.Resources.DisplayMetrics.SetTo(metrics);
                return true;
            }
            catch
            {
                return false;
            }
        }

        // With SingleTop launch mode, a new intent for the running activity arrives here instead
        // of creating a second instance.
        protected override void OnNewIntent(Intent intent)
        {
            base.OnNewIntent(intent);

            PushServiceAndroid.HandleIntent(this, intent);

            string url = intent?.Data?.ToString();
            if (url != null)
            {
                Device.BeginInvokeOnMainThread(() => { HandleUrl(url); });
            }
        }
        // Forwards results to Xamarin.Essentials and Plugin.Permissions so their pending requests
        // can complete, then to the base class.
        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Android.Content.PM.Permission[] grantResults)
        {
            Platform.OnRequestPermissionsResult(requestCode, permissions, grantResults);
            PermissionsImplementation.Current.OnRequestPermissionsResult(requestCode, permissions, grantResults);
            base.OnRequestPermissionsResult(requestCode, permissions, grantResults);
        }
        public override void OnBackPressed()
        {
            // The shared App gets the first chance to go back; the default back action runs only
            // when GoBack returns false or the current application is not an App.
            if (Xamarin.Forms.Application.Current is App app && !app.GoBack())
            {
                base.OnBackPressed();
            }
        }

        // LibraryDirectory is always internal FilesDir, while DocumentsDirectory goes through a
        // chain of checks: a saved folder is kept only if it exists or can be made and is
        // writable, with a Music subfolder created inside it.
        void InitPaths()
        {
            if (_didInitPaths)
                return;
            var prefs = this.GetPreferences(FileCreationMode.Private);
            string appDir = prefs.GetString(EXTERNAL_MEMORY_PATH, null);
            System.Console.WriteLine("Hello World");
            System.Console.WriteLine(appDir);
            var hasExternalStorageWriteAccess = false;

            try
            {
                if (appDir != null)
                {
                    var storageDir = new Java.IO.File(appDir);
                    System.Console.WriteLine("File Exists: " + storageDir.Exists() + "   Is Directory: " + storageDir.IsDirectory);
                    if (!storageDir.Exists() || !storageDir.IsDirectory)
                    {
                        storageDir.Mkdirs();
                    }

                    var musicFolder = Path.Combine(storageDir.AbsolutePath, "Music");
                    Directory.CreateDirectory(musicFolder);

                    // Write access is judged on storageDir itself, and any exception above leaves
                    // this false so the fallback runs.
                    hasExternalStorageWriteAccess = storageDir.CanWrite();
                }
            }
            catch (Exception e)
            {
                ExceptionHandler.LogException(e, false);
            }

            if (!hasExternalStorageWriteAccess)
            {
                // Falls back to the last folder reported by GetExternalFilesDirs; an empty result
                // gives null, newDir.Exists then throws, and the catch picks FilesDir.
                var newDir = GetExternalFilesDirs(null).LastOrDefault();
                ISharedPreferencesEditor editor;
                try
                {
                    System.Console.WriteLine("new dir exists: " + newDir.Exists() + "   Is Directory: " + newDir.IsDirectory);
                    if (!newDir.Exists() || !newDir.IsDirectory)
                    {
                        newDir.Mkdirs();
                    }

                    if (newDir.CanWrite())
                    {
                        var musicFolder = Path.Combine(newDir.AbsolutePath, "Music");
                        Directory.CreateDirectory(musicFolder);

                        System.Console.WriteLine("yes, we can write");
                        appDir = newDir.AbsolutePath;
                    }
                    else

                    {
                        System.Console.WriteLine("we can't write");
                        appDir = FilesDir.AbsolutePath;
                    }
                }
                catch (Exception e)
                {
                    ExceptionHandler.LogException(e, false);
                    appDir = FilesDir.AbsolutePath;
                }

                // Whichever folder was chosen, including the internal fallback, is committed
                // synchronously so the next launch tests it first.
                editor = prefs.Edit();
                editor.PutString(EXTERNAL_MEMORY_PATH, appDir);
                editor.Commit();
            }

            System.Console.WriteLine("Final App dir: " + appDir);

            FileSystemLocations.DocumentsDirectory = appDir;
            FileSystemLocations.LibraryDirectory = FilesDir.AbsolutePath;
            _didInitPaths = true;
        }

        void HandleUrl(string urlString)
        {
            // An unparsable link is logged and dropped; otherwise navigation goes back to the root
            // before the App imports a new Uri built from the parsed one.
            Uri uri = null;
            
            try
            {
                uri = new System.Uri(urlString);
            }
            catch(Exception e)
            {
                ExceptionHandler.LogException(e, false);
            }
            if (uri == null)
            {
                return;
            }

            NavigationService.Instance.Root();
            _app.ImportUri(new Uri(uri.ToString()));
        }
    }
}
