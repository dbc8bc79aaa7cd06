// Stands in for Android (Mono.Android): Context, Application, permissions, StatFs and Java.IO.File;
// it is not the real one. The app's files and permissions live on this machine: DataDirectory is
// the app's internal storage (FilesDir; its preferences in shared_prefs there), ExternalStorageDirectory
// the device's shared storage (none: null) and GrantedPermissions what the user has allowed (kept in
// DataDirectory, as a device keeps them). System services are one of each per process.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Android.Content.PM;
using Android.Content.Res;

namespace Android
{
    public static class Manifest
    {
        public static class Permission
        {
            public const string ReadExternalStorage = "android.permission.READ_EXTERNAL_STORAGE";
            public const string WriteExternalStorage = "android.permission.WRITE_EXTERNAL_STORAGE";
            public const string ForegroundService = "android.permission.FOREGROUND_SERVICE";
        }
    }
}

namespace Android.Content.PM
{
    public enum Permission { Denied = -1, Granted = 0 }

    [Flags]
    public enum ConfigChanges { Orientation = 0x80, ScreenSize = 0x400 }

    public enum LaunchMode { SingleTop = 1 }

    public enum ScreenOrientation { Portrait = 1, FullUser = 13, Locked = 14 }
}

namespace Android.Content
{
    public abstract class Context
    {
        public const string WindowService = "window";
        public const string NotificationService = "notification";
        public const string AudioService = "audio";

        /// <summary>Stand-in setting: the folder on this machine that holds the app's internal files.</summary>
        public static string DataDirectory { get; set; }

        /// <summary>Stand-in setting: the folder that is the device's shared (external) storage; null: there is none.</summary>
        public static string ExternalStorageDirectory { get; set; }

        /// <summary>The permissions the user has granted, kept in DataDirectory; a permission request adds to them.</summary>
        static IReadOnlyCollection<string> GrantedPermissions => File.Exists(PermissionsFile) ? File.ReadAllLines(PermissionsFile) : new string[0];

        public static void GrantPermissions(IEnumerable<string> permissions)
        {
            Directory.CreateDirectory(DataDirectory);
            File.WriteAllLines(PermissionsFile, GrantedPermissions.Union(permissions));
        }

        static string PermissionsFile => Path.Combine(DataDirectory, "granted_permissions");

        static readonly Dictionary<string, Java.Lang.Object> Services = new Dictionary<string, Java.Lang.Object>
        {
            [WindowService] = new Views.WindowManager(),
            [NotificationService] = new App.NotificationManager(),
            [AudioService] = new Media.AudioManager(),
        };

        Resources resources;

        public ContentResolver ContentResolver { get; } = new ContentResolver();

        /// <summary>As in the head's AndroidManifest.xml.</summary>
        public string PackageName => "alvirel.droid";

        public Context ApplicationContext => App.Application.Context;

        public Resources Resources => resources ??= new Resources();

        public Java.IO.File FilesDir => new Java.IO.File(Directory.CreateDirectory(DataDirectory).FullName);

        public Permission CheckSelfPermission(string permission) =>
            GrantedPermissions.Contains(permission) ? Permission.Granted : Permission.Denied;

        public Java.IO.File GetExternalFilesDir(string type) => GetExternalFilesDirs(type).FirstOrDefault();

        /// <summary>The app's folder on each external storage: none or one here.</summary>
        public Java.IO.File[] GetExternalFilesDirs(string type) => ExternalStorageDirectory == null ? new Java.IO.File[0] : new[]
        {
            new Java.IO.File(Directory.CreateDirectory(Path.Combine(ExternalStorageDirectory, "Android", "data", PackageName, "files", type ?? "")).FullName)
        };

        public Java.Lang.Object GetSystemService(string name) => Services.TryGetValue(name, out var service) ? service : null;

        /// <summary>A context with that configuration: the stand-in keeps one set of resources per context, so this one.</summary>
        public Context CreateConfigurationContext(Configuration overrideConfiguration) => this;

        public void StartService(Intent service) => App.Service.Start(service);

        public void StartForegroundService(Intent service) => App.Service.Start(service);

        public bool StopService(Intent service) => App.Service.Stop(service);
    }
}

namespace Android.App
{
    public class Application : Content.Context
    {
        static Content.Context current;

        public Application() { current = this; }

        protected Application(IntPtr javaReference, Runtime.JniHandleOwnership transfer) : this() { }

        public static Content.Context Context => current ?? new Application();

        public virtual void OnCreate() { }
    }
}

namespace Android.OS
{
    /// <summary>Free space of the file system that holds a path; one block is one byte here.</summary>
    public class StatFs
    {
        readonly DriveInfo drive;

        public StatFs(string path) { drive = new DriveInfo(path); }

        public long BlockSizeLong => 1;
        public long AvailableBlocksLong => drive.AvailableFreeSpace;
    }
}

namespace Java.IO
{
    public class File
    {
        public File(string path) { AbsolutePath = Path.GetFullPath(path); }

        public string AbsolutePath { get; }

        public bool IsDirectory => Directory.Exists(AbsolutePath);

        public bool Exists() => IsDirectory || System.IO.File.Exists(AbsolutePath);

        /// <summary>Makes the folder and its parents; true only if it made it.</summary>
        public bool Mkdirs()
        {
            if (Exists())
                return false;
            try { Directory.CreateDirectory(AbsolutePath); return true; }
            catch (Exception) { return false; }
        }

        /// <summary>Whether this process may write it (the system's access check, as Java does).</summary>
        public bool CanWrite() => access(AbsolutePath, 2) == 0;

        [DllImport("libc", SetLastError = true)]
        static extern int access(string path, int mode);
    }
}

namespace Java.Lang
{
    public class Object : Android.Runtime.IJavaObject
    {
    }

    public static class JavaSystem
    {
        /// <summary>The native libraries the head loads are the BASS ones, which stubs/ManagedBass stands in for: nothing to load.</summary>
        public static void LoadLibrary(string libName) { }
    }
}

namespace Android.Runtime
{
    public interface IJavaObject
    {
    }

    public enum JniHandleOwnership { DoNotTransfer = 0, TransferLocalRef = 1 }

    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue)]
    public class GeneratedEnumAttribute : Attribute
    {
    }

    public static class Extensions
    {
        public static T JavaCast<T>(this IJavaObject instance) where T : class => (T)instance;
    }
}
