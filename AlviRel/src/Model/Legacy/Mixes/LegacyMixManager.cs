using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace AlviRel.Model.Legacy.Mixes
{
	/// <summary>
	/// The mixes of older versions: each a folder in Documents/WOWMusicMixes named after the mix,
	/// holding its MP3 files (in name order) and an optional cover.jpg. MigrationService moves them
	/// into the catalogue.
	/// </summary>
	public class LegacyMixManager
	{
		public static LegacyMixManager Instance { get; } = new LegacyMixManager();

		public string MixesDirectory { get; private set; }

		/// <summary>
		/// The folders of the mixes not migrated yet.
		/// </summary>
		public List<string> MixDirectories { get; } = new List<string>();

		public void LoadMixes(string directory)
		{
			MixesDirectory = directory;
			MixDirectories.Clear();
			MixDirectories.AddRange(Directory.GetDirectories(directory).Where(x => Directory.GetFiles(x, "*.mp3").Any()).OrderBy(x => x, StringComparer.Ordinal));
		}
	}
}
