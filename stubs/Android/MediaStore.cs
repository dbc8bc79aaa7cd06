// Stands in for Android (Mono.Android): the MediaStore content provider with ContentResolver,
// ICursor and Android.Net.Uri; it is not the real one. It answers from a music folder on this
// machine (MediaStore.MusicFolder, set by the host or a test; none set: no music):
// - every *.mp3 and *.m4a file in it (subfolders too) is a row of content://media/external/audio/media
//   with _id (a number from its path, stable), title (tag, else the file name), album and artist
//   (tags, else "<unknown>"), duration (ms), _data (absolute path) and title_key (the title in lower case);
// - every <name>.m3u file in it is a playlist <name> (content://media/external/audio/playlists, columns
//   _id and name); its lines name the member files in play order, relative to the .m3u file's folder
//   or absolute; blank lines and lines starting with # are skipped. Its members
//   (.../playlists/<id>/members) have the audio columns plus audio_id and play_order.
// Selection and sort order are SQL-like as on Android (evaluated by System.Data: =, LIKE, OR, DESC...).
// Other providers (e.g. content://com.google.android.music...) are absent: Query returns null.
using System;
using System.Collections.Concurrent;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Android.Database;
using Android.Provider;

namespace Android.Net
{
    public class Uri
    {
        readonly string text;

        Uri(string text) { this.text = text; }

        public static Uri Parse(string uriString) => new Uri(uriString);

        public override string ToString() => text;
    }
}

namespace Android.Database
{
    public interface ICursor
    {
        int Position { get; }
        bool MoveToFirst();
        bool MoveToNext();
        string GetString(int columnIndex);
        long GetLong(int columnIndex);
        int GetInt(int columnIndex);
        double GetDouble(int columnIndex);
        void Close();
    }
}

namespace Android.Provider
{
    public static class MediaStore
    {
        /// <summary>Stand-in setting: the folder whose audio files and playlists are the device's music library.</summary>
        public static string MusicFolder { get; set; }

        public static class Audio
        {
            public static class Media
            {
                public static Net.Uri ExternalContentUri { get; } = Net.Uri.Parse("content://media/external/audio/media");

                public static class InterfaceConsts
                {
                    public const string TitleKey = "title_key";
                }
            }

            public static class Playlists
            {
                public static Net.Uri ExternalContentUri { get; } = Net.Uri.Parse("content://media/external/audio/playlists");

                public static class Members
                {
                    public const string AudioId = "audio_id";
                    public const string PlayOrder = "play_order";

                    public static Net.Uri GetContentUri(string volumeName, long playlistId) =>
                        Net.Uri.Parse($"content://media/{volumeName}/audio/playlists/{playlistId}/members");
                }
            }
        }

        static readonly string[] AudioColumns = { "_id", "title", "album", "artist", "duration", "_data", "title_key" };
        static readonly ConcurrentDictionary<string, (DateTime Time, object[] Row)> Scanned = new ConcurrentDictionary<string, (DateTime, object[])>();

        /// <summary>The table behind a content address, or null when no provider answers it.</summary>
        internal static DataTable Table(string uri)
        {
            const string prefix = "content://media/external/audio/";
            if (!uri.StartsWith(prefix))
                return null;
            var files = MusicFolder == null ? new string[0] : Directory.GetFiles(Path.GetFullPath(MusicFolder), "*", SearchOption.AllDirectories);
            Array.Sort(files, StringComparer.Ordinal);
            var audio = NewTable(AudioColumns);
            foreach (var file in files.Where(f => f.EndsWith(".mp3", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".m4a", StringComparison.OrdinalIgnoreCase)))
                audio.Rows.Add(Scan(file));
            var playlists = files.Where(f => f.EndsWith(".m3u", StringComparison.OrdinalIgnoreCase)).ToArray();

            var path = uri.Substring(prefix.Length).Split('/');
            if (path.Length == 1 && path[0] == "media")
                return audio;
            if (path.Length == 1 && path[0] == "playlists")
            {
                var table = NewTable("_id", "name");
                foreach (var m3u in playlists)
                    table.Rows.Add(IdOf(m3u), Path.GetFileNameWithoutExtension(m3u));
                return table;
            }
            if (path.Length == 3 && path[0] == "playlists" && path[2] == "members")
            {
                var table = NewTable(AudioColumns.Concat(new[] { Audio.Playlists.Members.AudioId, Audio.Playlists.Members.PlayOrder }).ToArray());
                var m3u = playlists.FirstOrDefault(x => IdOf(x).ToString(CultureInfo.InvariantCulture) == path[1]);
                var lines = m3u == null ? new string[0] : File.ReadAllLines(m3u).Select(x => x.Trim()).Where(x => x.Length > 0 && !x.StartsWith("#")).ToArray();
                for (int i = 0; i < lines.Length; i++)
                {
                    var member = audio.Select("_data = '" + Path.GetFullPath(lines[i], Path.GetDirectoryName(m3u)).Replace("'", "''") + "'").FirstOrDefault();
                    if (member != null)
                        table.Rows.Add(member.ItemArray.Concat(new object[] { member["_id"], i + 1 }).ToArray());
                }
                return table;
            }
            throw new ArgumentException("Unknown URL " + uri);
        }

        static DataTable NewTable(params string[] columns)
        {
            var table = new DataTable();
            foreach (var column in columns)
                table.Columns.Add(column, column == "_id" || column == "duration" || column == "audio_id" || column == "play_order" ? typeof(long) : typeof(string));
            return table;
        }

        // A number from the file's path (below 2^52, so it survives a selection's number parsing).
        static long IdOf(string path) => BitConverter.ToInt64(MD5.HashData(Encoding.UTF8.GetBytes(path)), 0) & ((1L << 52) - 1);

        // The file's row, read from its tags again only when the file has changed (like the media scanner).
        static object[] Scan(string path)
        {
            var time = File.GetLastWriteTimeUtc(path);
            if (Scanned.TryGetValue(path, out var scanned) && scanned.Time == time)
                return scanned.Row;
            TagLib.File tags = null;
            try { tags = TagLib.File.Create(path); } catch (Exception) { }
            using (tags)
            {
                var title = string.IsNullOrWhiteSpace(tags?.Tag.Title) ? Path.GetFileNameWithoutExtension(path) : tags.Tag.Title;
                var row = new object[] { IdOf(path), title, tags?.Tag.Album ?? "<unknown>", tags?.Tag.FirstPerformer ?? "<unknown>",
                    (long)(tags?.Properties.Duration.TotalMilliseconds ?? 0), path, title.ToLowerInvariant() };
                Scanned[path] = (time, row);
                return row;
            }
        }
    }
}

namespace Android.Content
{
    public class ContentResolver
    {
        public ICursor Query(Net.Uri uri, string[] projection, string selection, string[] selectionArgs, string sortOrder)
        {
            if (selectionArgs != null)
                throw new NotSupportedException("selection arguments");
            var table = MediaStore.Table(uri.ToString());
            return table == null ? null : new Cursor(table.Select(selection, sortOrder).Select(row => projection.Select(c => row[c]).ToArray()).ToArray());
        }

        sealed class Cursor : ICursor
        {
            readonly object[][] rows;

            public Cursor(object[][] rows) { this.rows = rows; }

            public int Position { get; private set; } = -1;
            public bool MoveToFirst() => (Position = 0) < rows.Length;
            public bool MoveToNext() => ++Position < rows.Length;
            public string GetString(int i) => Convert.ToString(rows[Position][i], CultureInfo.InvariantCulture);
            public long GetLong(int i) => Convert.ToInt64(rows[Position][i], CultureInfo.InvariantCulture);
            public int GetInt(int i) => Convert.ToInt32(rows[Position][i], CultureInfo.InvariantCulture);
            public double GetDouble(int i) => Convert.ToDouble(rows[Position][i], CultureInfo.InvariantCulture);
            public void Close() { }
        }
    }
}
