using System.Threading.Tasks;
using AlviRel.Data;
using AlviRel.ViewModel;
using Newtonsoft.Json;
using Xamarin.Forms;

namespace AlviRel.Model.WMMediaPlayer
{
    /// <summary>
    /// The player's storage: original BPM of an item through TempoManager (the user's value, else
    /// BPMProviderService), EQ settings per collection in Application.Properties (none stored: a flat
    /// EQ). The player set here is told of tempo changes.
    /// </summary>
    public class LegacyMediaPlayerAdapter : IWMMediaPlayerStorageAdapter
    {
        public void SetMediaPlayer(WMMediaPlayer player)
        {
            TempoManager.Instance.Receiver = player;
        }

        public Task<int> GetOriginalBPMAsync(WMMediaItem item)
        {
            return TempoManager.Instance.GetFileTempoAsync(item.Source, item.Identifier, isFreeContent: true);
        }

        public WMEQSettings GetEQSettings(string collectionIdentifier)
        {
            var stored = Application.Current.Properties.TryGetValue(EQKey(collectionIdentifier), out var json) ? JsonConvert.DeserializeObject<WMEQSettings>((string)json) : null;
            return stored ?? new WMEQSettings { Frequencies = EqualizerViewModel.EQ_FREQUENCIES, Gain = new double[5] };
        }

        public void StoreEQSettings(string collectionIdentifier, WMEQSettings settings)
        {
            Application.Current.Properties[EQKey(collectionIdentifier)] = JsonConvert.SerializeObject(settings);
            CalneZa.Model.TaskUtilities.FireAndForgetAsync(Application.Current.SavePropertiesAsync());
        }

        static string EQKey(string collectionIdentifier)
        {
            return "EQSettings_" + collectionIdentifier;
        }
    }
}
