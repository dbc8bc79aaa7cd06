// Stands in for Android (Mono.Android): Context, Application, permissions, StatFs and Java.IO.File;
// it is not the real one. The app's files and permissions live on this machine: DataDirectory is
// the app's storage folder and GrantedPermissions what the user has allowed (a host or test sets both).
using System.Collections.Generic;
using System.IO;
using Android.Content.PM;

namespace Android
{
    public static class Manifest
    {
        public static class Permission
        {
            public const string ReadExternalStorage = "android.permission.READ_EXTERNAL_STORAGE";
            public const string WriteExternalStorage = "android.permission.WRITE_EXTERNAL_STORAGE";
        }
    }
}

namespace Android.Content.PM
{
    public enum Permission { Denied = -1, Granted = 0 }
}

namespace Android.Content
{
    public abstract class Context
    {
        /// <summary>Stand-in setting: the folder on this machine that holds the app's files.</summary>
        public static string DataDirectory { get; set; }

        /// <summary>Stand-in setting: the permissions the user has granted; a permission request adds to it.</summary>
        public static HashSet<string> GrantedPermissions { get; } = new HashSet<string>();

        public ContentResolver ContentResolver { get; } = new ContentResolver();

        public Permission CheckSelfPermission(string permission) =>
            GrantedPermissions.Contains(permission) ? Permission.Granted : Permission.Denied;

        public Java.IO.File GetExternalFilesDir(string type) =>
            new Java.IO.File(Directory.CreateDirectory(Path.Combine(DataDirectory, "files", type ?? "")).FullName);
    }
}

namespace Android.App
{
    public class Application : Content.Context
    {
        static Content.Context current;

        public Application() { current = this; }

        public static Content.Context Context => current ?? new Application();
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
    }
}
