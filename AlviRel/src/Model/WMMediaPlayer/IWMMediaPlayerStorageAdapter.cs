/*
 * Links a WMMediaPlayer to persistence: the player is attached through SetMediaPlayer, original
 * BPM is fetched asynchronously per media item, and EQ settings are read and stored per collection
 * identifier.
 */
using System.Threading.Tasks;
using AlviRel.Data.Database.Model;

namespace AlviRel.Model.WMMediaPlayer
{
    public interface IWMMediaPlayerStorageAdapter
    {
        void SetMediaPlayer(WMMediaPlayer player);
        
        Task<int> GetOriginalBPMAsync(WMMediaItem item);

        WMEQSettings GetEQSettings(string collectionIdentifier);
        
        void StoreEQSettings(string collectionIdentifier, WMEQSettings settings);
    }
}
