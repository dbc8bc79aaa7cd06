/*
 * The device's music library on Android, read from the MediaStore: titles (mp3 and m4a), albums
 * and artists made from the titles, and the MediaStore playlists. Reading needs the storage
 * permission; without it the library is empty. Android has no playlist folders and no file library.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using AlviRel.Data.MusicLibrary;
using AlviRel.Droid;
using AlviRel.Droid.Model;
using AlviRel.Helpers;
using Android.Content;
using Android.Content.PM;
using Android.Database;
using Android.Provider;
using Plugin.Permissions;
using Xamarin.Forms;

[assembly: Dependency(typeof(MusicLibrary))]
namespace AlviRel.Droid
{
    public class MusicLibrary : IMusicLibrary
    {
        // Set by MainActivity; every MediaStore query goes through its ContentResolver.
        public static Context AppContext { get; set; }

        const string AudioSelection = "_data LIKE '%mp3' OR _data LIKE '%m4a'";

        bool IsGranted => AppContext?.CheckSelfPermission(Android.Manifest.Permission.ReadExternalStorage) == Permission.Granted;

        public ILibraryCollection[] Artists => Group(LoadTitles(), x => x.Artist, "artist");

        public ILibraryCollection[] Albums => Group(LoadTitles(), x => x.Album, "album");

        public ILibraryCollection[] Playlists
        {
            get
            {
                if (!IsGranted)
                    return new ILibraryCollection[0];

                var playlists = new List<ILibraryCollection>();
                ICursor c = AppContext.ContentResolver.Query(MediaStore.Audio.Playlists.ExternalContentUri, new[] { "_id", "name" }, null, null, "name");
                if (c != null && c.MoveToFirst())
                {
                    do
                    {
                        playlists.Add(new Playlist(c.GetLong(0), c.GetString(1), PlaylistType.Default));
                    } while (c.MoveToNext());
                }
                if (c != null)
                    c.Close();
                return playlists.ToArray();
            }
        }

        public ILibraryItem[] LoadTitles(MusicLibraryTitlesSortOrder? sortOrder = null)
        {
            if (!IsGranted)
                return new ILibraryItem[0];

            string sort = sortOrder switch
            {
                MusicLibraryTitlesSortOrder.TitleDesc => "title_key DESC",
                MusicLibraryTitlesSortOrder.ArtistAsc => "artist, title_key",
                MusicLibraryTitlesSortOrder.ArtistDesc => "artist DESC, title_key",
                _ => "title_key"
            };

            var items = new List<LibraryItem>();
            ICursor c = AppContext.ContentResolver.Query(MediaStore.Audio.Media.ExternalContentUri, new[] { "_id", "title", "album", "artist" }, AudioSelection, null, sort);
            if (c != null && c.MoveToFirst())
            {
                do
                {
                    items.Add(new LibraryItem(c.GetLong(0)) { Name = Known(c.GetString(1)), Album = Known(c.GetString(2)), Artist = Known(c.GetString(3)) });
                } while (c.MoveToNext());
            }
            if (c != null)
                c.Close();

            // The MediaStore knows no tempo: BPM comes from each file's tags.
            if (sortOrder == MusicLibraryTitlesSortOrder.BpmAsc)
                return items.OrderBy(x => x.BPM).ToArray();
            if (sortOrder == MusicLibraryTitlesSortOrder.BpmDesc)
                return items.OrderByDescending(x => x.BPM).ToArray();
            return items.ToArray();
        }

        public ILibraryCollection[] LoadPlaylistsInPlaylistFolder(ILibraryCollection parent) => new ILibraryCollection[0];

        public bool HasArtists => Artists.Length > 0;

        public bool HasAlbums => Albums.Length > 0;

        public bool HasTitles => LoadTitles().Length > 0;

        public bool HasPlaylists => Playlists.Length > 0;

        public bool SupportsSortingTitlesByBpm => true;

        public bool HasFileLibrary => false;

        public Task<bool> HasLibraryAccessAsync() => Task.FromResult(IsGranted);

        public Task<bool> CanRequestLibraryAccessAsync() => Task.FromResult(!IsGranted);

        public Task RequestLibraryAccessAsync() => CrossPermissions.Current.RequestPermissionsAsync(Plugin.Permissions.Abstractions.Permission.Storage);

        public ILibraryItem FindLibraryItem(string identifier, string title = null, string album = null, string artist = null) =>
            LoadTitles().FirstOrDefault(x => x.Identifier == identifier || (title != null && x.Name == title && x.Album == album && x.Artist == artist));

        public bool ItemExists(Uri itemUri) => itemUri?.IsFile == true && File.Exists(itemUri.FullPath());

        public ILibraryCollection FindLibraryCollection(string identifier, string collectionName = null) =>
            Playlists.Concat(Albums).FirstOrDefault(x => x.Identifier == identifier || (collectionName != null && x.CollectionName == collectionName));

        // MediaStore writes "<unknown>" for a missing album or artist.
        static string Known(string value) => string.IsNullOrWhiteSpace(value) || value.Equals("<unknown>") ? null : value;

        static ILibraryCollection[] Group(ILibraryItem[] titles, Func<LibraryItem, string> key, string kind) =>
            titles.Cast<LibraryItem>().Where(x => key(x) != null).GroupBy(key).OrderBy(x => x.Key, StringComparer.OrdinalIgnoreCase)
                .Select(x => (ILibraryCollection)new TitleCollection(kind, x.Key, x.Select((item, i) => { item.CustomTrackNo = i + 1; return item; }).ToArray()))
                .ToArray();

        // An album or an artist: the titles that share it.
        class TitleCollection : ILibraryCollection
        {
            readonly string _kind;

            public TitleCollection(string kind, string name, ILibraryItem[] items)
            {
                _kind = kind;
                CollectionName = name;
                Items = items;
            }

            public string CollectionName { get; set; }
            public string CollectionSubtitle { get; set; }
            public ILibraryItem[] Items { get; }
            public ImageSource Artwork => Items.FirstOrDefault()?.Artwork;
            public ImageSource PreviewArtwork => Items.FirstOrDefault()?.PreviewArtwork;
            public string Identifier => ("android_" + _kind + "_" + CollectionName).CreateMD5();
            public bool ContainsNonplayableStreamingSongs => false;
            public bool IsFolder => false;
        }
    }
}
