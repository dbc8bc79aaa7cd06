/*
 * Lazily loads the member tracks of a playlist from one of two content providers, chosen by Type.
 * Default playlists read MediaStore playlist members, filtered to mp3 and m4a paths. GPlay
 * playlists read another app's music provider and look each locally stored member up in
 * MediaStore, prefilling title, album and artist. Items fills a cached list once and records the
 * first playable member, which FirstItem reuses; otherwise FirstItem runs a shorter query of its
 * own. Artwork comes from that first member. ContainsNonplayableStreamingSongs is set as a side
 * effect of loading Items.
 */
using System;
using System.Collections.Generic;
using System.Text;
using AlviRel.Data.MusicLibrary;
using Android.Provider;
using System.Linq;
using Android.Database;
using AlviRel.Helpers;
using Xamarin.Forms;

namespace AlviRel.Droid.Model
{
    public class Playlist : ILibraryCollection
    {
        public long Id { get; set; }

        /// <summary>
        /// Chooses which provider Items and FirstItem query; it is set only by the constructor.
        /// </summary>
        public PlaylistType Type { get; private set; }

        /// <summary>
        /// Cache of loaded members. While it is empty, Items queries again on every read, so an
        /// empty playlist is requeried each time.
        /// </summary>
        List<LibraryItem> _libraryItems = new List<LibraryItem>();

        public Playlist(long id, string name, PlaylistType type)
        {
            Id = id;
            CollectionName = name;

            Type = type;
        }

        /// <summary>
        /// First playable member, shared by Items and FirstItem so that whichever runs first spares
        /// the other a query.
        /// </summary>
        private ILibraryItem _firstItem;
        /// <summary>
        /// Null until known; Items sets it to true when it meets a member without a local copy.
        /// </summary>
        private bool? _containsNonplayableStreamingSongs;

        public string CollectionName { get; set; }
        public string CollectionSubtitle { get; set; }
        public ILibraryItem[] Items
        {
            get
            {
                // Loads only while the list is empty; every read returns a new array copied from
                // the cached list.
                if (_libraryItems.Count == 0)
                {
                    if (this.Type == PlaylistType.Default)
                    {
                        string[] cols = { MediaStore.Audio.Playlists.Members.AudioId };

                        // Keeps only members whose stored path ends in mp3 or m4a; other formats
                        // are left out.
                        string selection = "_data LIKE '%mp3' OR _data LIKE '%m4a'";

                        // Rows come back sorted by play order, so the list order follows the
                        // playlist.
                        ICursor innerCursor = MusicLibrary.AppContext.ContentResolver.Query(MediaStore.Audio.Playlists.Members.GetContentUri("external", Id), cols, selection, null, MediaStore.Audio.Playlists.Members.PlayOrder);
                        if (innerCursor != null && innerCursor.MoveToFirst())
                        {
                            do
                            {
                                long innerId = innerCursor.GetLong(0);

                                // Track numbers follow the filtered cursor position, so the first
                                // kept row becomes 1.
                                _libraryItems.Add(new LibraryItem(innerId) { CustomTrackNo = innerCursor.Position + 1 });

                                if (_libraryItems.Count == 1)
                                {
                                    _firstItem = _libraryItems[0];
                                }

                            } while (innerCursor.MoveToNext());
                        }
                        if (innerCursor != null)
                            innerCursor.Close();
                    }
                    else if (Type == PlaylistType.GPlay)
                    {
                        try
                        {
                            // Members come from another app's content provider. "SourceId" is used
                            // as the MediaStore row id, and "hasLocal" tells whether the track is
                            // stored on the device.
                            Android.Net.Uri uri = Android.Net.Uri.Parse("content://com.google.android.music.MusicContent/playlists/" + Id.ToString() + "/members");
                            ICursor c = MusicLibrary.AppContext.ContentResolver.Query(uri, new[] { "SourceId", "hasLocal" }, null, null, "play_order");

                            if (c != null && c.MoveToFirst())
                            {
                                do
                                {
                                    long id = c.GetLong(0);
                                    int hasLocal = c.GetInt(1);
                                    // Only locally stored tracks can be resolved in MediaStore;
                                    // any other member just marks the playlist.
                                    if (hasLocal != 0)
                                    {
                                        string[] columns = {
                                        "title",
                                                "album",
                                                "artist"
                        };

                                        string selection = "_id = " + id.ToString();

                                        // Title, album and artist are fetched here and passed
                                        // through the setters, with blank or "<unknown>" mapped to
                                        // null, so the new LibraryItem does not query them again.
                                        ICursor trackCursor = MusicLibrary.AppContext.ContentResolver.Query(MediaStore.Audio.Media.ExternalContentUri, columns, selection, null, MediaStore.Audio.Media.InterfaceConsts.TitleKey);

                                        if (trackCursor != null && trackCursor.MoveToFirst())
                                        {
                                            string title = trackCursor.GetString(0);
                                            string alb = trackCursor.GetString(1);
                                            string art = trackCursor.GetString(2);

                                            // CustomTrackNo uses the position in the provider
                                            // cursor, which counts skipped rows; e.g. the rows
                                            // local, streaming, local give the numbers 1 and 3.
                                            _libraryItems.Add(new LibraryItem(id) { CustomTrackNo = c.Position + 1, Name = (string.IsNullOrWhiteSpace(title) || title.Equals("<unknown>")) ? null : title, Album = (string.IsNullOrWhiteSpace(alb) || alb.Equals("<unknown>")) ? null : alb, Artist = (string.IsNullOrWhiteSpace(art) || art.Equals("<unknown>")) ? null : art });

                                            if (_libraryItems.Count == 1)
                                            {
                                                _firstItem = _libraryItems[0];
                                            }
                                        }
                                        if (trackCursor != null)
                                            trackCursor.Close();
                                    }
                                    else
                                    {
                                        _containsNonplayableStreamingSongs = true;
                                    }
                                }
                                while (c.MoveToNext());
                            }
                            if (c != null)
                                c.Close();
                        }
                        catch (Exception ex)
                        {
                            // Any failure in the provider queries is logged, and members added
                            // before it are kept.
                            ex.LogException();
                        }
                    }
                }

                return _libraryItems.ToArray();
            }
        }

        public ILibraryItem FirstItem
        {
            get
            {
                // Avoids loading the whole list. The Default branch reads only the first row, and
                // the GPlay branch walks rows until it finds a local track.
                if (_firstItem == null)
                {
                    if (this.Type == PlaylistType.Default)
                    {
                        string[] cols = { MediaStore.Audio.Playlists.Members.AudioId };

                        string selection = "_data LIKE '%mp3' OR _data LIKE '%m4a'";

                        ICursor innerCursor = MusicLibrary.AppContext.ContentResolver.Query(MediaStore.Audio.Playlists.Members.GetContentUri("external", Id), cols, selection, null, MediaStore.Audio.Playlists.Members.PlayOrder);

                        if (innerCursor != null && innerCursor.MoveToFirst())
                        {
                            long innerId = innerCursor.GetLong(0);

                            _firstItem = new LibraryItem(innerId) { CustomTrackNo = 1 };
                        }
                        if (innerCursor != null)
                            innerCursor.Close();
                    }
                    else if (Type == PlaylistType.GPlay)
                    {
                        try
                        {
                            Android.Net.Uri uri = Android.Net.Uri.Parse("content://com.google.android.music.MusicContent/playlists/" + Id.ToString() + "/members");
                            ICursor c = MusicLibrary.AppContext.ContentResolver.Query(uri, new[] { "SourceId", "hasLocal" }, null, null, "play_order");

                            // A fresh cursor sits before the first row, so the first MoveToNext
                            // lands on row 0. The loop ends once a local track has been built or
                            // the rows run out.
                            while (_firstItem == null && c != null && c.MoveToNext())
                            {
                                long id = c.GetLong(0);
                                int hasLocal = c.GetInt(1);
                                if (hasLocal != 0)
                                {
                                    string[] columns = {
                                    "title",
                                            "album",
                                            "artist"
                        };

                                    string selection = "_id = " + id.ToString();

                                    ICursor trackCursor = MusicLibrary.AppContext.ContentResolver.Query(MediaStore.Audio.Media.ExternalContentUri, columns, selection, null, MediaStore.Audio.Media.InterfaceConsts.TitleKey);

                                    if (trackCursor != null && trackCursor.MoveToFirst())
                                    {
                                        string title = trackCursor.GetString(0);
                                        string alb = trackCursor.GetString(1);
                                        string art = trackCursor.GetString(2);

                                        // Numbered 1 as the first playable track, whatever its
                                        // cursor position.
                                        _firstItem = new LibraryItem(id) { CustomTrackNo = 1, Name = (string.IsNullOrWhiteSpace(title) || title.Equals("<unknown>")) ? null : title, Album = (string.IsNullOrWhiteSpace(alb) || alb.Equals("<unknown>")) ? null : alb, Artist = (string.IsNullOrWhiteSpace(art) || art.Equals("<unknown>")) ? null : art };
                                    }
                                    if (trackCursor != null)
                                        trackCursor.Close();
                                }
                            }
                            if (c != null)
                                c.Close();
                        }
                        catch (Exception ex)
                        {
                            ex.LogException();
                        }
                    }
                }

                return _firstItem;
            }
        }

        public ImageSource Artwork
        {
            get
            {
                // Taken from the first member; null for an empty playlist.
                return this.FirstItem?.Artwork;
            }
        }

        public ImageSource PreviewArtwork
        {
            get
            {
                return this.FirstItem?.PreviewArtwork;
            }
        }

        public string Identifier
        {
            get
            {
                // The hash covers both name and id, so renaming the playlist changes the
                // identifier; e.g. the name "Mix" with id 7 hashes "android_playlist_Mix7".
                return ("android_playlist_" + CollectionName + Id.ToString()).CreateMD5();
            }
        }

        public bool ContainsNonplayableStreamingSongs
        {
            get
            {
                if (_containsNonplayableStreamingSongs == null)
                {
                    // Preset to false, then Items is read only for its side effect, which sets
                    // true if a streaming-only member turns up.
                    _containsNonplayableStreamingSongs = false;
                    var dummy = this.Items;
                }
                return _containsNonplayableStreamingSongs.Value;
            }
        }

        public bool IsFolder { get => false; }
    }
}
