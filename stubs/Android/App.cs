// Stands in for Android (Mono.Android): activities, services and broadcast receivers with their
// lifecycle, intents, pending intents, shared preferences and the build version; it is not the real
// one. Instrumentation is how the host or a test plays the system: it calls an activity's lifecycle
// methods. A service started by an intent is made and run at once; a broadcast goes, on the main
// thread, to each BroadcastReceiver class whose [IntentFilter] names its action (as the manifest
// registers them). Preferences are a JSON file in DataDirectory/shared_prefs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Views;

namespace Android.App
{
    [AttributeUsage(AttributeTargets.Class)]
    public class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
        public string Icon { get; set; }
        public string Theme { get; set; }
        public bool MainLauncher { get; set; }
        public ConfigChanges ConfigurationChanges { get; set; }
        public LaunchMode LaunchMode { get; set; }
        public ScreenOrientation ScreenOrientation { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class ApplicationAttribute : Attribute
    {
        public bool Debuggable { get; set; }
        public string Label { get; set; }
        public Type ManageSpaceActivity { get; set; }
        public bool LargeHeap { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class ServiceAttribute : Attribute
    {
        public bool Exported { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class BroadcastReceiverAttribute : Attribute
    {
        public bool Exported { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class IntentFilterAttribute : Attribute
    {
        public IntentFilterAttribute(string[] actions) { Actions = actions; }

        public string[] Actions { get; }
        public string[] Categories { get; set; }
        public string DataScheme { get; set; }
    }

    public class Activity : Context
    {
        /// <summary>The intent that started the activity.</summary>
        public Intent Intent { get; set; }

        public Window Window { get; } = new Window();

        public IWindowManager WindowManager => (IWindowManager)GetSystemService(WindowService);

        public Context BaseContext => this;

        public ScreenOrientation RequestedOrientation { get; set; }

        public bool IsFinishing { get; private set; }

        protected internal virtual void OnCreate(Bundle savedInstanceState) { }
        protected internal virtual void OnStart() { }
        protected internal virtual void OnResume() { }
        protected internal virtual void OnPause() { }
        protected internal virtual void OnStop() { }
        protected internal virtual void OnRestart() { }
        protected internal virtual void OnNewIntent(Intent intent) { }

        public virtual void OnConfigurationChanged(Content.Res.Configuration newConfig) { }

        public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults) { }

        /// <summary>The default back action: the activity ends.</summary>
        public virtual void OnBackPressed() => Finish();

        public void Finish() => IsFinishing = true;

        /// <summary>The user allows them: granted, and the answer arrives on the main thread.</summary>
        public void RequestPermissions(string[] permissions, int requestCode)
        {
            GrantPermissions(permissions);
            Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                OnRequestPermissionsResult(requestCode, permissions, permissions.Select(x => Permission.Granted).ToArray()));
        }

        /// <summary>The activity's own preferences, kept between launches.</summary>
        public ISharedPreferences GetPreferences(FileCreationMode mode) => new SharedPreferences(GetType().Name);
    }

    /// <summary>The system's calls into an activity's lifecycle.</summary>
    public class Instrumentation
    {
        public void CallActivityOnCreate(Activity activity, Bundle icicle) => activity.OnCreate(icicle);
        public void CallActivityOnStart(Activity activity) => activity.OnStart();
        public void CallActivityOnResume(Activity activity) => activity.OnResume();
        public void CallActivityOnPause(Activity activity) => activity.OnPause();
        public void CallActivityOnStop(Activity activity) => activity.OnStop();
        public void CallActivityOnRestart(Activity activity) => activity.OnRestart();
        public void CallActivityOnNewIntent(Activity activity, Intent intent) => activity.OnNewIntent(intent);
    }

    public enum StartCommandFlags { None = 0 }

    public enum StartCommandResult { NotSticky = 2 }

    public abstract class Service : Context
    {
        static readonly Dictionary<Type, Service> running = new Dictionary<Type, Service>();
        int startId;

        /// <summary>The services that run now.</summary>
        public static IReadOnlyCollection<Service> Running => running.Values;

        public Notification ForegroundNotification { get; private set; }

        public virtual void OnCreate() { }
        public virtual StartCommandResult OnStartCommand(Intent intent, StartCommandFlags flags, int startId) => StartCommandResult.NotSticky;
        public abstract IBinder OnBind(Intent intent);
        public virtual void OnDestroy() { }

        public void StartForeground(int id, Notification notification)
        {
            ForegroundNotification = notification;
            ((NotificationManager)GetSystemService(NotificationService)).Notify(id, notification);
        }

        internal static void Start(Intent intent)
        {
            if (!running.TryGetValue(intent.Component, out var service))
            {
                service = (Service)Activator.CreateInstance(intent.Component);
                running[intent.Component] = service;
                service.OnCreate();
            }
            service.OnStartCommand(intent, StartCommandFlags.None, ++service.startId);
        }

        internal static bool Stop(Intent intent) => Stop(intent.Component);

        static bool Stop(Type type)
        {
            if (!running.Remove(type, out var service))
                return false;
            service.ForegroundNotification = null;
            service.OnDestroy();
            return true;
        }
    }

    [Flags]
    public enum PendingIntentFlags { UpdateCurrent = 0x8000000, CancelCurrent = 0x10000000 }

    public class PendingIntent
    {
        readonly Intent intent;
        readonly bool broadcast;

        PendingIntent(Intent intent, bool broadcast)
        {
            this.intent = intent;
            this.broadcast = broadcast;
        }

        public static PendingIntent GetActivity(Context context, int requestCode, Intent intent, PendingIntentFlags flags) => new PendingIntent(intent, false);

        public static PendingIntent GetBroadcast(Context context, int requestCode, Intent intent, PendingIntentFlags flags) => new PendingIntent(intent, true);

        /// <summary>Performs it: a broadcast reaches the receivers for its action; the activity is already in front.</summary>
        public void Send()
        {
            if (!broadcast)
                return;
            var receivers = AppDomain.CurrentDomain.GetAssemblies().SelectMany(a => a.GetTypes())
                .Where(t => t.IsSubclassOf(typeof(BroadcastReceiver)) && t.IsDefined(typeof(BroadcastReceiverAttribute), false)
                    && t.GetCustomAttributes(typeof(IntentFilterAttribute), false).Cast<IntentFilterAttribute>().Any(f => f.Actions.Contains(intent.Action)));
            foreach (var type in receivers)
                Xamarin.Forms.Device.BeginInvokeOnMainThread(() => ((BroadcastReceiver)Activator.CreateInstance(type)).OnReceive(Application.Context, intent));
        }
    }
}

namespace Android.Content
{
    public class Intent
    {
        public const string ActionMain = "android.intent.action.MAIN";
        public const string ActionView = "android.intent.action.VIEW";
        public const string CategoryDefault = "android.intent.category.DEFAULT";
        public const string CategoryBrowsable = "android.intent.category.BROWSABLE";
        public const string CategoryLauncher = "android.intent.category.LAUNCHER";

        public Intent(string action) { Action = action; }

        public Intent(string action, Net.Uri uri) : this(action) { Data = uri; }

        public Intent(Context packageContext, Type type) { Component = type; }

        public string Action { get; private set; }
        public Net.Uri Data { get; }
        public Type Component { get; }
        public List<string> Categories { get; } = new List<string>();

        public Intent SetAction(string action) { Action = action; return this; }
        public Intent AddCategory(string category) { Categories.Add(category); return this; }
        public Intent SetPackage(string packageName) => this;
    }

    public abstract class BroadcastReceiver
    {
        public abstract void OnReceive(Context context, Intent intent);
    }

    public enum FileCreationMode { Private = 0 }

    public interface ISharedPreferences
    {
        string GetString(string key, string defValue);
        ISharedPreferencesEditor Edit();
    }

    public interface ISharedPreferencesEditor
    {
        ISharedPreferencesEditor PutString(string key, string value);
        bool Commit();
    }

    sealed class SharedPreferences : ISharedPreferences, ISharedPreferencesEditor
    {
        readonly string file;
        readonly Dictionary<string, string> changes = new Dictionary<string, string>();

        public SharedPreferences(string name) { file = Path.Combine(Context.DataDirectory, "shared_prefs", name + ".json"); }

        Dictionary<string, string> Load() => File.Exists(file)
            ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(file)) : new Dictionary<string, string>();

        public string GetString(string key, string defValue) => Load().TryGetValue(key, out var value) ? value : defValue;

        public ISharedPreferencesEditor Edit() => new SharedPreferences(Path.GetFileNameWithoutExtension(file));

        public ISharedPreferencesEditor PutString(string key, string value) { changes[key] = value; return this; }

        public bool Commit()
        {
            var values = Load();
            foreach (var change in changes)
                values[change.Key] = change.Value;
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, JsonSerializer.Serialize(values));
            return true;
        }
    }
}

namespace Android.OS
{
    public class Bundle
    {
    }

    public interface IBinder
    {
    }

    public enum BuildVersionCodes { O = 26, P = 28, Q = 29 }

    public static class Build
    {
        public static class VERSION
        {
            /// <summary>Stand-in setting: the device's API level (Android 10 unless the host or a test sets it).</summary>
            public static BuildVersionCodes SdkInt { get; set; } = BuildVersionCodes.Q;
        }
    }

    public static class Environment
    {
        public const string DirectoryDocuments = "Documents";

        public static Java.IO.File GetExternalStoragePublicDirectory(string type) =>
            new Java.IO.File(Path.Combine(Content.Context.ExternalStorageDirectory ?? throw new InvalidOperationException("no external storage"), type));
    }
}
