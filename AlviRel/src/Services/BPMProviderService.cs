/*
 * Looks up a track's tempo in three steps: a SQLite-backed legacy BPM database, then the audio
 * file's metadata, and as a last resort a BASS FX analysis of the decoded audio. The database is
 * opened lazily, the first time it is read after DatabaseDirectoryPath is set, so that path must
 * be assigned before any lookup runs. Work can run synchronously or be handed to a task queue, and
 * a stored per-collection target tempo overrides the detected one.
 */
using System;
using System.IO;
using System.Threading.Tasks;

using ManagedBass;
using ManagedBass.Fx;

using AlviRel.Helpers;
using AlviRel.Model.Legacy.BPMDatabase;
using AlviRel.Model.Metadata;
using AlviRel.Model.WMMediaPlayer;

namespace AlviRel.Services
{
    /// <summary>
    /// Provides known or calculates BPM for audio files.
    /// </summary>
    public class BPMProviderService
    {
		/// <summary>
		/// Shared instance created on first access; the constructor is still public, so other
		/// instances with their own database and queue can exist.
		/// </summary>
		public static BPMProviderService Instance
		{
            get
			{
                return _sharedBPMService.Value;
            }
        }
        

        private TaskQueue BPMQueue { get; } = new TaskQueue();

        LegacyBPMDatabase _bpmdb = null;

        public String DatabaseDirectoryPath { get; set; }

        /// <summary>
        /// Returns null until DatabaseDirectoryPath is set; once created, the database object is
        /// kept even if the path later changes.
        /// </summary>
        public LegacyBPMDatabase BPMDatabase { 
            get
            {
                if (_bpmdb == null && DatabaseDirectoryPath != null)
                {
                    _bpmdb = new LegacyBPMDatabase(Path.Combine(DatabaseDirectoryPath, "bpmdb.sqlite"));
                }

                return _bpmdb;
            }
        }

        private static readonly Lazy<BPMProviderService> _sharedBPMService = new Lazy<BPMProviderService>(() => new BPMProviderService());

        public BPMProviderService()
        {
        }

        
        /// <summary>
        /// Returns the database value when it is positive, else the metadata BPM, else a detected
        /// value truncated to int, else -1. Metadata that explicitly held a non-positive BPM yields
        /// 0 and stops analysis.
        /// </summary>
        public int BpmForTrack(Uri uri, string identifier, bool calculateIfMissingFromMetadata = true)
        {
            int result = -1;

            //get from BPM database
            var bpmDatabaseValue = this.BPMDatabase.GetBpm(identifier);
            if (bpmDatabaseValue > 0)
            {
                result = bpmDatabaseValue;
                return result;
            }

            //get from metadata
            var metadata = uri != null ? MetadataStore.Instance.ReadAudioMetadata(uri) : null;
            if (metadata != null && (metadata.BPM > 0 || metadata.ContainedExplicitBPMValue))
            {
                result = metadata.BPM > 0 ? metadata.BPM : 0;
                return result;
            }

            // Only analysed when there is a URI; local files are opened by path and anything else
            // as a URL stream, both decode-only with float samples.
            if (calculateIfMissingFromMetadata && uri != null)
            {
                int stream = 0;
                if (uri.IsFile)
                    stream = Bass.CreateStream(uri.FullPath(), 0, 0, BassFlags.Decode | BassFlags.Float);
                else
                    stream = BassHelpers.StreamCreateUrlSL(uri.AbsoluteUri, 0, BassFlags.Decode | BassFlags.Float | BassFlags.Prescan | BassFlags.Unicode, null, IntPtr.Zero);


                if (stream != 0)
                {
                    var length = Bass.ChannelBytes2Seconds(stream, Bass.ChannelGetLength(stream));
                    var startOffsetSecondsToIgnore = 20.0;
                    var startBackSeconds = 30.0;
                    // Tracks of 30 seconds or less are not analysed. Otherwise BASS FX scans the
                    // decoded audio between the 20 and 30 second positions, limited to 70..170
                    // BPM.
                    var bpmValue = length > 30.0 ? BassFx.BPMDecodeGet(stream, startOffsetSecondsToIgnore, startBackSeconds, MakeLong(70,170), BassFlags.Default, null, IntPtr.Zero) : 0f;

                    // The decode stream is freed right after detection, before the result is
                    // checked.
                    Bass.StreamFree(stream);

                    if (bpmValue > 0)
                    {
                        result = (int)bpmValue;
                    }
                }
            }

            return result;
        }

        public async Task<int> BpmForTrackAsync(Uri uri, string identifier, bool calculateIfMissingFromMetadata = true)
        {
            int result = -1;

            // The synchronous lookup runs inside a Task.Run handed to the queue; the captured
            // result is read only after the queued task is awaited.
            await BPMQueue.Enqueue(() =>
            {
                return Task.Run(() =>
                {
                    result = this.BpmForTrack(uri, identifier, calculateIfMissingFromMetadata);
                });
            });

            return result;
        }

        /// <summary>
        /// Packs two 16-bit values into one int, low word first: MakeLong(70,170) gives 70 | (170
        /// &lt;&lt; 16) = 11141190.
        /// </summary>
        private int MakeLong(Int16 lowPart, Int16 highPart)
        {
            return (int)((ushort)lowPart | (highPart << 16));
        }

        /// <summary>
        /// A positive stored target tempo wins. Without a URI only the database BPM is returned,
        /// which can be zero or negative; with one, the full lookup including analysis runs.
        /// </summary>
        public int TargetBpmForTrack(string collectionIdentifier, string itemIdentifier, Uri uri = null)
        {
            var storedValue = this.BPMDatabase.GetTargetTempo(collectionIdentifier, itemIdentifier);
            if (storedValue > 0)
            {
                return storedValue;
            }

            if (uri == null)
            {
                return this.BPMDatabase.GetBpm(itemIdentifier);
            }
            else return this.BpmForTrack(uri, itemIdentifier, true);

        }
    }
}
