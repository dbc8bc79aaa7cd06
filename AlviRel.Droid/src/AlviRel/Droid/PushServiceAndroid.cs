/*
 * Connects the Firebase push plugin to the Android app: set up once when the process starts, and
 * shown every intent that opens the activity, so a tapped push notification reaches the plugin.
 */
using Android.App;
using Android.Content;
using Plugin.FirebasePushNotification;

namespace AlviRel.Droid
{
    public static class PushServiceAndroid
    {
        public static void Init(Application application)
        {
            FirebasePushNotificationManager.Initialize(application, false);
        }

        public static void HandleIntent(Activity activity, Intent intent)
        {
            FirebasePushNotificationManager.ProcessIntent(activity, intent);
        }
    }
}
