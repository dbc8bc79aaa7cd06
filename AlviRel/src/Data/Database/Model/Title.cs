/*
 * SQLite row for one playable title, keyed by Id, with descriptive tags, BPM, duration, type and a
 * native file path. InjectMetadata overwrites the tag fields from parsed audio metadata and leaves
 * identity, type, extension and path as they were.
 */
using AlviRel.Data.Model;
using SQLite;

namespace AlviRel.Data.Database.Model
{
    public class Title
    {
        [PrimaryKey]
        public string Id { get; set; }
        public string Artist { get; set; }
        public string TitleName { get; set; }
        public string Album { get; set; }
        public string AlbumArtist { get;set;}
        public string Composer { get; set; }
        public string Genre { get; set; }
        public string Info { get; set; }
        public int BPM { get; set; }
        public double Duration { get; set; }
        public int TitleNo { get; set; }
        public string FileExtension { get; set; }
        public TitleType Type { get; set; }
        public bool ContainedExplicitBPMValue { get; set; }

        public string NativePath { get; set; }

        /// <summary>
        /// Copies eleven fields in one go, so null strings in meta replace existing values, while
        /// Id, FileExtension, Type and NativePath stay untouched.
        /// </summary>
        public void InjectMetadata(AudioFileMetadata meta)
        {
            Artist = meta.Artist;
            TitleName = meta.Title;
            Album = meta.Album;
            AlbumArtist = meta.AlbumArtist;
            Composer = meta.Composer;
            Genre = meta.Genre;
            Info = meta.Info;
            BPM = meta.BPM;
            TitleNo = meta.TitleNo;
            Duration = meta.Duration;
            ContainedExplicitBPMValue = meta.ContainedExplicitBPMValue;
        }
    }
}
