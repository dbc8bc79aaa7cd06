/*
 * Callback contract for reporting BPM changes, keyed by item identifier or by a collection and
 * item identifier pair.
 */
namespace AlviRel.Model.WMMediaPlayer
{
    public interface IWMMediaPlayerStorageReceiver
    {
        void NotifyOriginalBpmChanged(string itemIdentifier, int bpm);
        
        void NotifyTargetBaseTempoChanged(string collectionIdentifier, string itemIdentifier, int bpm);
    }
}
