// Stands in for the Firebase push notification plugin (Plugin.FirebasePushNotification); it is not
// the real one. There is no push service here: the token is made on registration, and the host or a
// test raises a received notification with Raise.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Plugin.FirebasePushNotification
{
    public class FirebasePushNotificationDataEventArgs : EventArgs
    {
        public FirebasePushNotificationDataEventArgs(IDictionary<string, object> data)
        {
            Data = data;
        }

        public IDictionary<string, object> Data { get; }
    }

    public class FirebasePushNotification
    {
        string _token;

        public event EventHandler<FirebasePushNotificationDataEventArgs> OnNotificationReceived;

        public void RegisterForPushNotifications()
        {
            _token = _token ?? Guid.NewGuid().ToString("N");
        }

        public Task<string> GetTokenAsync()
        {
            return Task.FromResult(_token);
        }

        /// <summary>A notification arrives with this data.</summary>
        public void Raise(IDictionary<string, object> data)
        {
            OnNotificationReceived?.Invoke(this, new FirebasePushNotificationDataEventArgs(data));
        }
    }

    /// <summary>The plugin's Android set-up; the Android types are objects here (this stand-in has no Android).</summary>
    public static class FirebasePushNotificationManager
    {
        /// <summary>At the app's start: the token is made, as Firebase makes it at start.</summary>
        public static void Initialize(object context, bool resetToken)
        {
            CrossFirebasePushNotification.Current.RegisterForPushNotifications();
        }

        /// <summary>An intent that opened an activity: only a tapped notification's carries push data, and none is tapped here.</summary>
        public static void ProcessIntent(object activity, object intent, bool enableDelayedResponse = true)
        {
        }
    }

    public static class CrossFirebasePushNotification
    {
        public static bool IsSupported => true;

        public static FirebasePushNotification Current { get; } = new FirebasePushNotification();
    }
}
