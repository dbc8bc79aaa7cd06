/*
 * Caches audio metadata in an SQLite database and preview artwork as files, both inside one cache
 * folder and keyed by a hash of the URI string. On a cache miss, or when a local file has been
 * written after its row was stored, the data is read through MetadataReader.Instance and then
 * stored. Artwork files are reused whenever they exist, with no timestamp check. The constructor
 * opens and prepares the database, and the read methods assume that connection is open.
 */
using System;
using System.IO;
using System.Linq;
using SQLite;
using AlviRel.Data.Model;
using AlviRel.Helpers;
using Xamarin.Forms;

namespace AlviRel.Model.Metadata
{
	public class MetadataStore
	{
		public static MetadataStore Instance { get; set; }
		string CacheFolder { get; set; }
		/// <summary>
		/// Reading this property creates the cache folder as a side effect; the constructor reads
		/// it, which is what lets ReadPreviewImageData write into the folder later.
		/// </summary>
		string DatabasePath {
			get {
				if(CacheFolder == null) {
					return null;
				}
				if(!Directory.Exists(CacheFolder)) Directory.CreateDirectory(CacheFolder);
				return Path.Combine(CacheFolder, "Metadata.sqlite");
			}
		}
		SQLiteConnection DBConnection { get; set; }
		public MetadataStore(string cacheFolder) {
			CacheFolder = cacheFolder;
			try {
				// FullMutex serialises use of the connection across threads. If opening or
				// creating the table fails, the exception is logged and DBConnection stays null.
				DBConnection = new SQLiteConnection(DatabasePath, SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.Create | SQLiteOpenFlags.FullMutex, true);
				DBConnection.CreateTable<FileMetadataDataset>();
			} catch (Exception ex) {
				ExceptionHandler.LogException(ex, false);
			}
		}
		public AudioFileMetadata ReadAudioMetadata(string path) {
			return ReadAudioMetadata(UriAdditions.UriFromAbsolutePath(path));
		}
		public AudioFileMetadata ReadAudioMetadata(Uri uri) {
			long localFileTimestamp = 0;
			// Only file URIs get a real timestamp, and a failed lookup also leaves 0. With a stamp
			// of 0, any stored row counts as fresh.
			if(uri?.IsFile == true) {
				try {
					localFileTimestamp = new DateTimeOffset(File.GetLastWriteTimeUtc(uri.FullPath())).ToUnixTimeSeconds();
				} catch { }
			}

			AudioFileMetadata result = null;
			// Identical URI strings map to the same row; this value is the primary key of
			// FileMetadataDataset.
			string identifier = uri.ToString().CreateMD5();
			var matches = DBConnection.Table<FileMetadataDataset>().Where(x => x.Identifier.Equals(identifier)).ToArray();
			// The row is used when it exists and the file is not newer. For example, a file stamp
			// of 500 against a stored 400 forces a re-read, while 400 against 400 reuses the row.
			if (matches.Length != 0 && localFileTimestamp <= matches[0].Timestamp) {
				result = new AudioFileMetadata() {
					Title = matches[0].Title,
					TitleNo = matches[0].TitleNo,
					Album = matches[0].Album,
					Artist = matches[0].Artist,
					AlbumArtist = matches[0].AlbumArtist,
					Composer = matches[0].Composer,
					Genre = matches[0].Genre,
					Info = matches[0].Info,
					BPM = matches[0].BPM,
					ContainedExplicitBPMValue = matches[0].ContainedExplicitBPMValue,
					Duration = matches[0].Duration
				};
			} else {
				System.Console.WriteLine("Reading: " + uri + "  File Timestamp:" + localFileTimestamp);
				// A null result is returned as is and nothing is stored, so the next call reads
				// the file again.
				result = MetadataReader.Instance.ReadAudioMetadata(uri);
				if (result != null) {
					var databaseLine = new FileMetadataDataset() {
						Identifier = identifier,
						Title = result.Title,
						TitleNo = result.TitleNo,
						Album = result.Album,
						Artist = result.Artist,
						AlbumArtist = result.AlbumArtist,
						Composer = result.Composer,
						Genre = result.Genre,
						Info = result.Info,
						BPM = result.BPM,
						ContainedExplicitBPMValue = result.ContainedExplicitBPMValue,
						Duration = result.Duration,
						Timestamp = localFileTimestamp
					};
					// The stored Timestamp is the stamp taken before the read. A later write to
					// the file therefore makes the row stale.
					DBConnection.InsertOrReplace(databaseLine);
				}
			}

			return result;
		}
		public ImageSource ReadPreviewImageData(string path) {
			return ReadPreviewImageData(UriAdditions.UriFromAbsolutePath(path));
		}
		public ImageSource ReadPreviewImageData(Uri uri) {
			var identifier = uri.ToString().CreateMD5();
			// The artwork cache file is named after the same hash as the database row and is never
			// refreshed by this class once it exists.
			var resultPath = System.IO.Path.Combine(CacheFolder, identifier + ".dat");
			if (File.Exists(resultPath)) {
				return ImageSource.FromFile(resultPath);
			} else {
				var data = MetadataReader.Instance.ReadPreviewImageData(uri);
				if (data == null) {
					return null;
				}
				// Files are written only when the reader returns data. A null result is not
				// cached, so the reader is asked again on the next call.
				File.WriteAllBytes(resultPath, data);
				return ImageSource.FromFile(resultPath);
			}
		}
		/// <summary>
		/// The finalizer closes the database connection if it was opened.
		/// </summary>
		~MetadataStore() {
			DBConnection?.Close();
			DBConnection = null;
		}
	}
}
