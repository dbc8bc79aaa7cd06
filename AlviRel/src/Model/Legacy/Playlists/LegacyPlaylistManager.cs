using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace AlviRel.Model.Legacy.Playlists
{
	/// <summary>
	/// The playlists of older versions: each a text file "name.txt" in Documents/Playlists with one
	/// entry a line, "SourceType:path"; the path of an AlviRelFile is relative to WOWMusicMixes, the
	/// others are absolute. MigrationService moves them into the catalogue.
	/// </summary>
	public class LegacyPlaylistManager
	{
		public class LegacyPlaylist
		{
			public string Name { get; set; }
			public string FilePath { get; set; }
			public List<(SourceType source, string path)> Entries { get; set; }
		}

		public static LegacyPlaylistManager Instance { get; } = new LegacyPlaylistManager();

		/// <summary>
		/// The playlists not migrated yet; lines that are no entry are skipped.
		/// </summary>
		public List<LegacyPlaylist> Playlists { get; } = new List<LegacyPlaylist>();

		public void LoadPlaylists(string directory)
		{
			Playlists.Clear();
			foreach (var file in Directory.GetFiles(directory, "*.txt").OrderBy(x => x, StringComparer.Ordinal))
			{
				var entries = File.ReadAllLines(file).Select(x => x.Split(new[] { ':' }, 2))
					.Where(x => x.Length == 2 && Enum.IsDefined(typeof(SourceType), x[0]))
					.Select(x => ((SourceType)Enum.Parse(typeof(SourceType), x[0]), x[1])).ToList();
				Playlists.Add(new LegacyPlaylist { Name = Path.GetFileNameWithoutExtension(file), FilePath = file, Entries = entries });
			}
		}
	}
}
