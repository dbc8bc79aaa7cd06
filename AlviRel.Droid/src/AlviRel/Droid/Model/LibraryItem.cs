/*
 * Represents one audio track from the device's MediaStore, keyed by its row id, and fills each
 * property lazily on first read. Name, Album, Artist, Duration and ItemUri each run a one-column
 * ContentResolver query filtered on "_id", close the cursor, and cache what they find in a backing
 * field. Metadata, artwork and BPM instead read the audio file reached through ItemUri via
 * MetadataStore. When MediaStore has nothing usable, Name and Duration fall back to that file
 * metadata and then to the file name or zero. The setters let a caller prefill values so that
 * those queries are skipped.
 */
using System;
using AlviRel.Data.MusicLibrary;
using System.IO;
using AlviRel.Data.Model;
using AlviRel.Model.Metadata;
using AlviRel.Helpers;
using Android.Content;
using Android.Provider;
using Android.Database;
using Xamarin.Forms;

namespace AlviRel.Droid.Model
{
    public class LibraryItem : ILibraryItem
    {
        /// <summary>
        /// Cached title; stays null until a non-null value is found or set, so a miss is retried on
        /// the next read.
        /// </summary>
        private string _name;
        public long Id { get; set; }

        private string _identifier;
        private Uri _itemUri;
        private string _album;
        private string _artist;

        /// <summary>
        /// A negative value means not loaded yet; Duration replaces it with seconds taken from
        /// MediaStore, from the file metadata, or 0.
        /// </summary>
        private double _duration = -1;

        /// <summary>
        /// Only the MediaStore row id is stored here; every other value is loaded on demand.
        /// </summary>
        public LibraryItem(long id)
        {
            this.Id = id;
        }

        private AudioFileMetadata _metadata { get; set; }

        /// <summary>
        /// Tags are read only when ItemUri resolves to a file that exists. The result is cached
        /// once it is non-null, so a missing file yields null and is checked again next time.
        /// </summary>
        public AudioFileMetadata Metadata
        {
            get
            {
                Uri uri = ItemUri;
                string path = uri?.LocalPath != null && File.Exists(uri.FullPath()) ? uri.FullPath() : null;

                if (_metadata == null && path != null)
                {
                    this._metadata = MetadataStore.Instance.ReadAudioMetadata(path);
                }
                return _metadata;
            }
        }

        public int CustomTrackNo { get; set; }

        public string Name
        {
            get
            {
                if (_name == null)
                {

                    string[] cols = {
                        "title"
                        };
                    // Selects the single MediaStore row for this track; ItemUri, Album, Artist and
                    // Duration build the same filter.
                    string selection = "_id = " + Id.ToString();

                    ICursor c = MusicLibrary.AppContext.ContentResolver.Query(MediaStore.Audio.Media.ExternalContentUri, cols, selection, null, MediaStore.Audio.Media.InterfaceConsts.TitleKey);

                    if (c != null && c.MoveToFirst())
                    {
                        string title = c.GetString(0);
                        // MediaStore may hold a blank title or the literal "<unknown>"; in that
                        // case the title tag from the file is used instead.
                        if (!string.IsNullOrWhiteSpace(title) && !title.Equals("<unknown>"))
                            _name = title;
                        else
                            _name = this.Metadata?.Title;
                    }

                    // Releases the cursor whether or not a row was found.
                    if (c != null)
                        c.Close();
                }

                // Last resort is the file name without its extension, e.g. "track01" for a file
                // named "track01.mp3"; if no file exists, the name stays null.
                if (_name == null)
                {
                    Uri uri = ItemUri;
                    string path = uri?.LocalPath != null && File.Exists(uri.FullPath()) ? uri.FullPath() : null;
                    if (path != null)
                    {
                        _name = Path.GetFileNameWithoutExtension(path);
                    }
                }
                return _name;
            }
            set => _name = value;
        }

        public string Identifier
        {
            get
            {
                // Hashes the full path for file URIs and otherwise a string built from the row id,
                // so two instances for the same track give the same identifier.
                if (_identifier == null)
                {
                    if (ItemUri != null && ItemUri.IsFile)
                        return ItemUri.FullPath().CreateMD5();
                    else
                        return ("android_track_" + Id.ToString()).CreateMD5();
                }

                else

                    return _identifier;
            }
        }

        public Uri ItemUri
        {
            get
            {
                if (_itemUri == null)
                {
                    string result = null;

                    // Reads the "_data" column, which holds the stored location of the media.
                    string[] cols = {
                        "_data"
                        };
                    string selection = "_id = " + Id.ToString();

                    ICursor c = MusicLibrary.AppContext.ContentResolver.Query(MediaStore.Audio.Media.ExternalContentUri, cols, selection, null, MediaStore.Audio.Media.InterfaceConsts.TitleKey);

                    if (c != null && c.MoveToFirst())
                        result = c.GetString(0);

                    if (c != null)
                        c.Close();

                    if (result != null)
                    {
                        // An existing path on disk goes through UriAdditions, and anything else is
                        // tried as a URI string. Any failure is logged and leaves _itemUri null,
                        // so the lookup runs again on the next read.
                        if (File.Exists(result))
                        {
                            try
                            {
                                _itemUri = UriAdditions.UriFromAbsolutePath(result);
                            }
                            catch (Exception ex)
                            {
                                ex.LogException();
                            }
                        }
                        else
                        {
                            try
                            {
                                _itemUri = new Uri(result);
                            }
                            catch (Exception ex)
                            {
                                ex.LogException();
                            }
                        }
                    }
                }
                return _itemUri;
            }
        }

        /// <summary>
        /// Loads the full artwork just to test it, so this costs as much as reading Artwork.
        /// </summary>
        public bool HasArtwork { get => this.Artwork != null; }

        /// <summary>
        /// Returns null when no existing local file backs the item; otherwise the image comes from
        /// MetadataStore.
        /// </summary>
        public ImageSource PreviewArtwork
        {
            get
            {
                Uri uri = ItemUri;
                string path = uri?.LocalPath != null && File.Exists(uri.LocalPath) ? uri.LocalPath : null;

                if (path != null)
                    return MetadataStore.Instance.ReadPreviewImageData(path);
                else
                    return null;
            }
        }

        /// <summary>
        /// Built the same way as PreviewArtwork, from MetadataStore.ReadPreviewImageData on the
        /// local path.
        /// </summary>
        public ImageSource Artwork
        {
            get
            {
                Uri uri = ItemUri;
                string path = uri?.LocalPath != null && File.Exists(uri.LocalPath) ? uri.LocalPath : null;

                if (path != null)
                    return MetadataStore.Instance.ReadPreviewImageData(path);
                else
                    return null;
            }
        }

        public string Album
        {
            get
            {
                if (_album == null)
                {
                    string[] cols = {
                        "album"
                        };
                    string selection = "_id = " + Id.ToString();

                    ICursor c = MusicLibrary.AppContext.ContentResolver.Query(MediaStore.Audio.Media.ExternalContentUri, cols, selection, null, MediaStore.Audio.Media.InterfaceConsts.TitleKey);

                    if (c != null && c.MoveToFirst())
                    {
                        string album = c.GetString(0);
                        // Blank or "<unknown>" albums leave _album null, so the query repeats on
                        // each read until a value is set.
                        if (!string.IsNullOrWhiteSpace(album) && !album.Equals("<unknown>"))
                            _album = album;
                    }

                    if (c != null)
                        c.Close();
                }
                return _album;
            }
            set => _album = value;
        }

        public string Artist
        {
            get
            {
                if (_artist == null)
                {
                    string[] cols = {
                        "artist"
                        };
                    string selection = "_id = " + Id.ToString();

                    ICursor c = MusicLibrary.AppContext.ContentResolver.Query(MediaStore.Audio.Media.ExternalContentUri, cols, selection, null, MediaStore.Audio.Media.InterfaceConsts.TitleKey);

                    if (c != null && c.MoveToFirst())
                    {
                        string artist = c.GetString(0);
                        // Same rule as Album: placeholder values are not cached.
                        if (!string.IsNullOrWhiteSpace(artist) && !artist.Equals("<unknown>"))
                            _artist = artist;
                    }

                    if (c != null)
                        c.Close();
                }

                return _artist;
            }
            set => _artist = value;
        }

        public double Duration
        {
            get
            {
                if (_duration < 0)
                {
                    string[] cols = {
                        "duration"
                        };
                    string selection = "_id = " + Id.ToString();

                    ICursor c = MusicLibrary.AppContext.ContentResolver.Query(MediaStore.Audio.Media.ExternalContentUri, cols, selection, null, MediaStore.Audio.Media.InterfaceConsts.TitleKey);

                    if (c != null && c.MoveToFirst())
                    {
                        // The column holds milliseconds; dividing by 1000 gives seconds, e.g.
                        // 215000 becomes 215.0.
                        double d = c.GetDouble(0) / 1000; //In ms
                        // Zero or negative durations are ignored so that the metadata fallback
                        // below can run.
                        if (d > 0)
                            _duration = d;
                    }

                    if (c != null)
                        c.Close();
                }

                // Falls back to the file's duration, or 0 when there is no metadata. Because 0 is
                // not negative, the lookup is not repeated.
                if (_duration < 0)
                    _duration = this.Metadata?.Duration ?? 0;

                return _duration;
            }

            // Setting a negative value makes the next read load the duration again.
            set => _duration = value;
        }

        public int BPM
        {
            get
            {
                // Returns 0 for the tempo when the file has no readable metadata.
                if (Metadata == null)
                    return 0;

                return Metadata.BPM;
            }
        }

    }
}
