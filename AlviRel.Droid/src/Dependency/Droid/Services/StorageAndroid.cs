/*
 * Reports the free bytes on a filesystem through StatFs and is registered as the Xamarin.Forms
 * IStorage dependency.
 */
using AlviRel.Data.Interface;
using Dependency.Droid.Services;
using Android.OS;
using Android.Content;
using Android.Media;

[assembly: Xamarin.Forms.Dependency(typeof(StorageAndroid))]
namespace Dependency.Droid.Services
{
    public class StorageAndroid : IStorage
    {
        public StorageAndroid()
        {
        }

        public ulong GetFreeDiskspace(string path)
        {
            if (path == null)
                path = Android.App.Application.Context.GetExternalFilesDir(null).AbsolutePath;

            StatFs stat = new StatFs(path);

            // Block size times available blocks, e.g. 4096 × 1000 = 4,096,000 bytes.
            return (ulong)(stat.BlockSizeLong * stat.AvailableBlocksLong);
        }
    }
}
