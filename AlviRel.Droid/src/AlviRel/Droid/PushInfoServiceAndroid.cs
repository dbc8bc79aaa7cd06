/*
 * Tells the account screen whether the user lets the app show notifications, so it can hint at
 * turning them on.
 */
using Android.App;
using Android.Content;
using AlviRel.Droid;
using AlviRel.Services.Interface;

[assembly: Xamarin.Forms.Dependency(typeof(PushInfoServiceAndroid))]
namespace AlviRel.Droid
{
    public class PushInfoServiceAndroid : IPushInfoService
    {
        public bool GetPushNotificationsEnabled()
        {
            var manager = (NotificationManager)Application.Context.GetSystemService(Context.NotificationService);
            return manager.AreNotificationsEnabled();
        }
    }
}
