namespace AlviRel.Data.Model
{
	/// <summary>
	/// The tags of an audio file, as a metadata reader finds them.
	/// </summary>
	public class AudioFileMetadata
	{
		public string Title { get; set; }
		public int TitleNo { get; set; }
		public string Album { get; set; }
		public string Artist { get; set; }
		public string AlbumArtist { get; set; }
		public string Composer { get; set; }
		public string Genre { get; set; }
		public string Info { get; set; }
		public int BPM { get; set; }
		public bool ContainedExplicitBPMValue { get; set; }
		public double Duration { get; set; }
	}
}
