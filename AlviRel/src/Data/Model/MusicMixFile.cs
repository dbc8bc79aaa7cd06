using System;
using System.IO;
using AlviRel.Data.Database.Model;
using AlviRel.Helpers;

namespace AlviRel.Data.Model
{
	/// <summary>
	/// A title's place in a mix; each mix holds its own instances, so they are compared by reference.
	/// </summary>
	public class MusicMixFile
	{
		public MusicMixFile(Title title)
		{
			Title = title;
		}

		public Title Title { get; }

		/// <summary>
		/// The position in its mix, from 1; 0 when no mix holds this file.
		/// </summary>
		public int TitleNo
		{
			get { return (MusicManager.Instance.MusicMixForFile(this)?.MusicFiles.IndexOf(this) ?? -1) + 1; }
		}

		public bool IsPlaying
		{
			get { return PlayerManager.Instance.GetPlayingItem() == this; }
		}

		/// <summary>
		/// Downloaded files lie in the music directory under their id; library and absolute titles at
		/// their native path; a silence has no source.
		/// </summary>
		public Uri SourceUri
		{
			get
			{
				switch (Title.Type)
				{
					case TitleType.AlviRelFile:
						return UriAdditions.UriFromAbsolutePath(Path.Combine(MusicManager.MusicDirectory, Title.Id + "." + Title.FileExtension));
					case TitleType.MusicLibrary:
					case TitleType.AbsolutePath:
						return UriAdditions.UriFromAbsolutePath(Title.NativePath);
					default:
						return null;
				}
			}
		}
	}
}
