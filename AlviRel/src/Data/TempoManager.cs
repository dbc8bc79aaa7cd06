using System;
using System.Threading.Tasks;
using AlviRel.Data.Database;
using AlviRel.Model.WMMediaPlayer;
using AlviRel.Services;

namespace AlviRel.Data
{
	/// <summary>
	/// Tempi of titles: the file tempo (a title's original BPM) and the target tempo a title is played
	/// at within a collection. Values set by the user come first, then what BPMProviderService knows.
	/// </summary>
	public class TempoManager
	{
		public class TargetTempoChangedEventArgs : EventArgs
		{
			public string ItemIdentifier { get; set; }
		}

		public static TempoManager Instance { get; } = new TempoManager();

		public event EventHandler<TargetTempoChangedEventArgs> TargetTempoChangedEvent;

		/// <summary>
		/// The player, told of every tempo set here.
		/// </summary>
		public IWMMediaPlayerStorageReceiver Receiver { get; set; }

		public int GetTargetTempo(string collectionIdentifier, string itemIdentifier, Uri source)
		{
			var stored = TempoRepository.GetTargetTempo(collectionIdentifier, itemIdentifier).Result;
			if (stored > 0)
			{
				return stored;
			}
			var fileTempo = TempoRepository.GetFileTempo(itemIdentifier).Result;
			if (fileTempo > 0)
			{
				return fileTempo;
			}
			return BPMProviderService.Instance.TargetBpmForTrack(collectionIdentifier, itemIdentifier, source);
		}

		/// <summary>
		/// Sets the target tempo of an item in a collection; 0 resets it.
		/// </summary>
		public async Task SetTargetTempoAsync(string collectionIdentifier, string itemIdentifier, int bpm)
		{
			await TempoRepository.SaveTargetTempo(collectionIdentifier, itemIdentifier, bpm > 0 ? bpm : (int?)null);
			Receiver?.NotifyTargetBaseTempoChanged(collectionIdentifier, itemIdentifier, bpm);
			TargetTempoChangedEvent?.Invoke(this, new TargetTempoChangedEventArgs { ItemIdentifier = itemIdentifier });
		}

		/// <summary>
		/// The original BPM of a file; it is calculated from the audio only for free content.
		/// </summary>
		public async Task<int> GetFileTempoAsync(Uri source, string identifier, bool isFreeContent)
		{
			var stored = await TempoRepository.GetFileTempo(identifier);
			if (stored > 0)
			{
				return stored;
			}
			return await BPMProviderService.Instance.BpmForTrackAsync(source, identifier, isFreeContent);
		}

		public async Task SetFileTempoAsync(string identifier, int bpm)
		{
			await TempoRepository.SaveFileTempo(identifier, bpm);
			Receiver?.NotifyOriginalBpmChanged(identifier, bpm);
		}
	}
}
