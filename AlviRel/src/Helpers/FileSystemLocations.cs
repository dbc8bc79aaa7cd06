namespace AlviRel.Helpers
{
	/// <summary>
	/// The app's folders, set by the platform head at start.
	/// </summary>
	public static class FileSystemLocations
	{
		public static string DocumentsDirectory { get; set; }
		public static string LibraryDirectory { get; set; }
	}
}
