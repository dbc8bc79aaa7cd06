// Stands in for the Xamarin.Essentials package (whose netstandard build throws off a device); it is
// not the real one. Only the members the app calls: the app's version, the device name, opening an
// address (printed) and picking a photo (the file that the host or a test names).
using System;
using System.IO;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    public static class AppInfo
    {
        /// <summary>The installed app's version; the host may set it.</summary>
        public static string VersionString { get; set; } = "1.0.0";

        public static void ShowSettingsUI()
        {
            Console.WriteLine("settings of the app");
        }
    }

    public static class VersionTracking
    {
        public static string CurrentVersion { get; private set; }

        public static void Track()
        {
            CurrentVersion = AppInfo.VersionString;
        }
    }

    public static class DeviceInfo
    {
        public static string Name => Environment.MachineName;
    }

    public static class Launcher
    {
        public static Task OpenAsync(string uri)
        {
            Console.WriteLine("open " + uri);
            return Task.CompletedTask;
        }
    }

    public class FileResult
    {
        public FileResult(string fullPath)
        {
            FullPath = fullPath;
        }

        public string FullPath { get; }

        public Task<Stream> OpenReadAsync()
        {
            return Task.FromResult<Stream>(File.OpenRead(FullPath));
        }
    }

    public static class MediaPicker
    {
        /// <summary>The photo the user picks next; null: the user cancels.</summary>
        public static string PhotoPath { get; set; }

        public static Task<FileResult> PickPhotoAsync()
        {
            return Task.FromResult(PhotoPath == null ? null : new FileResult(PhotoPath));
        }
    }
}
