using System.Collections.Generic;
using System.IO;
using AlviRel.EmbeddedResources;
using Newtonsoft.Json;

namespace AlviRel.Helpers
{
	/// <summary>
	/// The notes of each version, from the embedded ReleaseNotes.json (version → headline and changes).
	/// </summary>
	public static class ReleaseNotesHelper
	{
		public class ReleaseNote
		{
			public string Headline { get; set; }
			public string[] Changes { get; set; }
		}

		public static ReleaseNote GetReleaseNote(string version)
		{
			using (var reader = new StreamReader(EmbeddedResourceLoader.LoadResourceWithNameAsStream("ReleaseNotes.json")))
			{
				var notes = JsonConvert.DeserializeObject<Dictionary<string, ReleaseNote>>(reader.ReadToEnd());
				return version != null && notes.TryGetValue(version, out var note) ? note : null;
			}
		}
	}
}
