// Stands in for Plugin.Permissions (its Android part); it is not the real one. A request is
// answered as if the user allowed it: the permissions are added to Context.GrantedPermissions.
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Plugin.Permissions.Abstractions;

namespace Plugin.Permissions.Abstractions
{
    public enum Permission { Storage }

    public enum PermissionStatus { Denied, Granted }
}

namespace Plugin.Permissions
{
    public static class CrossPermissions
    {
        public static PermissionsImplementation Current => PermissionsImplementation.Current;
    }

    public class PermissionsImplementation
    {
        public static PermissionsImplementation Current { get; } = new PermissionsImplementation();

        public Task<Dictionary<Permission, PermissionStatus>> RequestPermissionsAsync(params Permission[] permissions)
        {
            // Storage is READ_ and WRITE_EXTERNAL_STORAGE, as on Android.
            Android.Content.Context.GrantPermissions(new[] { Android.Manifest.Permission.ReadExternalStorage, Android.Manifest.Permission.WriteExternalStorage });
            return Task.FromResult(permissions.ToDictionary(x => x, x => PermissionStatus.Granted));
        }

        /// <summary>Requests here are answered at once, so no request waits for the activity's answer.</summary>
        public void OnRequestPermissionsResult(int requestCode, string[] permissions, Android.Content.PM.Permission[] grantResults)
        {
        }
    }
}
