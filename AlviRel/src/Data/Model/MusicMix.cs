/*
 * Wraps one stored TitleGroup as an ordered list of mix files. The files are loaded lazily from
 * TitleGroupRepository and cached, and the synchronous getter blocks on that load. Derived values
 * such as duration, BPM range, expiry and a metadata-based BPM label are computed from the group
 * and files on each read. The change methods edit the cached list and save the mix through
 * MusicManager when autosave is true. SetCover writes a new image file and keeps the old one while
 * another group still refers to it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using AlviRel.Data.API.Extensions;
using AlviRel.Data.Database;
using AlviRel.Data.Database.Model;
using AlviRel.Helpers;

namespace AlviRel.Data.Model
{
    public class MusicMix
    {
        public TitleGroup Group { get; private set; }

        /// <summary>
        /// Backing cache for MusicFiles; null until the first read, which blocks on
        /// LoadFiles().Result.
        /// </summary>
        List<MusicMixFile> _musicFiles { get; set; }
        public IReadOnlyList<MusicMixFile> MusicFiles
        {
            get { return _musicFiles ?? (_musicFiles = LoadFiles().Result); }
        }
        public string Name
        {
            get { return Group.Name; }
        }
        public double Duration
        {
            // Sums Title.Duration over all files on every read, loading the files first if needed.
            get { return MusicFiles.Sum(x => x.Title.Duration); }
        }
        public bool IsMyMixx
        {
            get { return Group.Type == TitleGroup.GroupType.MyMixx; }
        }
        /// <summary>
        /// Minimal BPM of all Songs in the mix
        /// </summary>
        public int BpmMin
        {
            get
            {
                int minBpm = 0;
                int lastBpm = 0;
                // The last four files are skipped when there are more than four. For example, ten
                // files scan indices 0 to 5, five files scan only index 0, and four or fewer files
                // are all scanned.
                for (int i = 0; i < (MusicFiles.Count > 4 ? MusicFiles.Count - 4 : MusicFiles.Count); i++)
                {
                    MusicMixFile file = MusicFiles[i];
                    if (file.Title.Type != TitleType.Silence)
                    {
                        int bpm = TempoManager.Instance.GetTargetTempo(this.Group.Id, file.Title.Id, file.SourceUri);
                        if (bpm > 0)
                        {
                            if (bpm < minBpm || minBpm == 0)
                            {
                                // Guards against sudden drops in tempo. After 120 BPM, a next
                                // value of 105 is ignored because it is not above 110, while 115
                                // can become the new minimum.
                                if (lastBpm == 0 || bpm > (lastBpm - 10)) //Some songs have at the end a very slow part with really low BPM that messes this up things
                                {
                                    minBpm = bpm;
                                }
                            }
                        }
                        // Updated for every non-silence file, even when bpm is not positive; a
                        // zero here turns the guard off for the next file.
                        lastBpm = bpm;
                    }
                }
                return minBpm;
            }
        }
        /// <summary>
        /// Maximal BPM of all Songs in the mix
        /// </summary>
        public int BpmMax
        {
            get
            {
                int maxBpm = 0;
                // Uses the same file range as BpmMin, without the drop guard.
                for (int i = 0; i < (MusicFiles.Count > 4 ? MusicFiles.Count - 4 : MusicFiles.Count); i++)
                {
                    MusicMixFile file = MusicFiles[i];
                    if (file.Title.Type != TitleType.Silence)
                    {
                        int bpm = TempoManager.Instance.GetTargetTempo(this.Group.Id, file.Title.Id, file.SourceUri);
                        if (bpm > 0 && bpm > maxBpm)
                        {
                            maxBpm = bpm;
                        }
                    }
                }
                return maxBpm;
            }
        }

        public MusicMix(TitleGroup group)
        {
            Group = group;
        }

        //Helper functions
        private async Task<List<MusicMixFile>> LoadFiles()
        {
            // ConfigureAwait(false) lets the getter that blocks on .Result finish without needing
            // the calling context.
            var titles = await TitleGroupRepository.GetTitleGroupTitles(Group.Id).ConfigureAwait(false);
            return titles.Select(x => new MusicMixFile(x)).ToList();
        }

        /// <summary>
        /// Returns the Composer text of the first file whose composer contains "divers"
        /// (case-insensitive) or passes IsDigitsOrWhitespaceOnly. If no file matches, it returns
        /// null.
        /// </summary>
        public string BpmRangeFromMetadata
        {
            get
            {
                string bpmValue = "";
                foreach (var title in MusicFiles)
                {
                    string publisher = title.Title.Composer;
                    if (publisher != null)
                    {
                        if (publisher.ToLowerInvariant().Contains("divers") || publisher.IsDigitsOrWhitespaceOnly())
                        {
                            bpmValue = publisher;
                            break;
                        }
                    }
                }
                if (!String.IsNullOrEmpty(bpmValue))
                {
                    return bpmValue;
                }
                return null;
            }
        }

        public long ValidUntilTimestamp
        {
            get
            {
                if (!Group.ValidUntil.HasValue)
                {
                    // Zero marks a group with no ValidUntil value; otherwise the result is whole
                    // seconds since the Unix epoch.
                    return 0; //Invalid
                }
                return ((DateTimeOffset)Group.ValidUntil.Value).ToUnixTimeSeconds();
            }
        }

        public bool IsExpired
        {
            get
            {
                // CleanMixes in MusicFolder deletes mixes that report expired here.
                return !Group.ValidUntil.IsValid();
            }
        }

        //Functions
        public async Task<bool> SetCover(byte[] coverBytes, string coverExtension)
        {
            // Returns false without writing anything when either input is null.
            if (coverBytes == null || coverExtension == null)
            {
                return false;
            }

            string coverFileId = Group.ImageName;
            // The old name and path are captured before ImageName is replaced, so they still point
            // at the previous cover after the swap.
            string coverFilePath = coverFileId != null ? ArtworkManager.GetFilePathForCover(this) : null;

            // A new GUID name per call means the old cover file is never overwritten.
            string newCoverFileId = Guid.NewGuid().ToString() + "." + coverExtension;
            string newCoverPath = Path.Combine(MusicManager.MusicDirectory, newCoverFileId);
            try
            {
                await File.WriteAllBytesAsync(newCoverPath, coverBytes).ConfigureAwait(false);
                // ImageName changes only after the write succeeds, so a failed write leaves the
                // mix on its old cover.
                Group.ImageName = newCoverFileId;
            }
            catch
            {
                return false; //Writing failed.
            }
            await MusicManager.Instance.SaveMix(this);

            if (coverFileId != null && coverFilePath != null)
            {
                //Try to delete the old cover, if there is one
                //does another mix use it?
                var titleGroups = await TitleGroupRepository.GetAll();
                // The mix has already been saved with its new image name, so any group still
                // naming the old file id is another mix that shares the cover.
                bool anyMixUseTheCover = titleGroups.Where(x => x.ImageName?.Equals(coverFileId) ?? false).Any();
                if (!anyMixUseTheCover && File.Exists(coverFilePath))
                {
                    try
                    {
                        // Delete errors are ignored; the new cover is already saved either way.
                        File.Delete(coverFilePath);
                    }
                    catch { }
                }
            }
            return true;
        }

        public async Task AddTitleAsync(Title title, bool autosave = true)
        {
            await AddMusicMixFileAsync(new MusicMixFile(title), autosave);
        }

        public async Task AddMusicMixFileAsync(MusicMixFile file, bool autosave = true)
        {
            _ = MusicFiles; //Init
            _musicFiles.Add(file);
            if (autosave)
            {
                await MusicManager.Instance.SaveMix(this);
            }
        }

        public async Task InsertTitleAsync(int index, Title title, bool autosave = true)
        {
            await InsertMusicMixFileAsync(index, new MusicMixFile(title), autosave);
        }

        public async Task InsertMusicMixFileAsync(int index, MusicMixFile file, bool autosave = true)
        {
            _ = MusicFiles; //Init
            _musicFiles.Insert(index, file);
            if (autosave)
            {
                await MusicManager.Instance.SaveMix(this);
            }
        }

        public async Task MoveMusicMixFile(int fromIndex, int toIndex, bool autosave = true)
        {
            _ = MusicFiles; //Init
            // The file is removed before it is inserted, so toIndex counts positions after
            // removal. For example, in [A,B,C,D], moving 0 to 2 gives [B,C,D] and then [B,C,A,D].
            MusicMixFile file = _musicFiles[fromIndex];
            _musicFiles.RemoveAt(fromIndex);
            _musicFiles.Insert(toIndex, file);
            if (autosave)
            {
                await MusicManager.Instance.SaveMix(this);
            }
        }

        public async Task RemoveMusicMixFileAsync(MusicMixFile file, bool autosave = true)
        {
            _ = MusicFiles; //Init
            _musicFiles.Remove(file);
            if (autosave)
            {
                await MusicManager.Instance.SaveMix(this);
            }
        }

        /// <summary>
        /// Index errors from RemoveAt surface before any save happens.
        /// </summary>
        public async Task RemoveMusicMixFileAtAsync(int index, bool autosave = true)
        {
            _ = MusicFiles; //Init
            _musicFiles.RemoveAt(index);
            if (autosave)
            {
                await MusicManager.Instance.SaveMix(this);
            }
        }

        public async Task ClearMusicMixFiles(bool autosave = true)
        {
            _ = MusicFiles; //Init
            // Only empties the file list; the group itself remains, and MusicFolder deletes it
            // separately when clearing a private mix.
            _musicFiles.Clear();
            if (autosave)
            {
                await MusicManager.Instance.SaveMix(this);
            }
        }
    }
}
