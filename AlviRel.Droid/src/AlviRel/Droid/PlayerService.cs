/*
 * The foreground service that keeps the process playing while the app is in the background.
 * WowApplication starts it when the player starts playing and stops it on any other status; on
 * start it puts itself in the foreground with the playback notification.
 */
using Android.App;
using Android.Content;
using Android.OS;

namespace AlviRel.Droid
{
    [Service(Exported = false)]
    public class PlayerService : Service
    {
        public const string PlayActionString = "alvirel.droid.action.PLAYER_PLAY";
        public const string StopActionString = "alvirel.droid.action.PLAYER_STOP";

        public override IBinder OnBind(Intent intent)
        {
            return null;
        }

        public override StartCommandResult OnStartCommand(Intent intent, StartCommandFlags flags, int startId)
        {
            StartForeground(WowApplication.NotificationId, WowApplication.CreateNotification());
            return StartCommandResult.NotSticky;
        }
    }
}
