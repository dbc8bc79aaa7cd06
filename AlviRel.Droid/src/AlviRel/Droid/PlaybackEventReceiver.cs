/*
 * Receives the playback notification's broadcasts (previous, play, pause, next) and hands each to
 * the media session callbacks, so the notification's buttons act as the lock screen's do.
 */
using Android.App;
using Android.Content;

namespace AlviRel.Droid
{
    [BroadcastReceiver(Exported = false)]
    [IntentFilter(new[] { WowApplication.PlayAction, WowApplication.PauseAction, WowApplication.FwdAction, WowApplication.BwdAction })]
    public class PlaybackEventReceiver : BroadcastReceiver
    {
        public override void OnReceive(Context context, Intent intent)
        {
            switch (intent.Action)
            {
                case WowApplication.PlayAction:
                    WowApplication.MediaCallbacks.OnPlay();
                    break;
                case WowApplication.PauseAction:
                    WowApplication.MediaCallbacks.OnPause();
                    break;
                case WowApplication.FwdAction:
                    WowApplication.MediaCallbacks.OnSkipToNext();
                    break;
                case WowApplication.BwdAction:
                    WowApplication.MediaCallbacks.OnSkipToPrevious();
                    break;
            }
        }
    }
}
