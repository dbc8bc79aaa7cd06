/*
 * Holds one lazily opened SQLite connection for the whole process and hands it to subclasses
 * through GetDatabaseConnection. On first use, that method turns on write-ahead logging, renames
 * legacy Playlist tables and columns to their Folder names, and creates every table in Tables.
 * Subclasses wrap each database call in AttemptAndRetry, which retries SQLiteException with
 * exponentially growing delays.
 */
using System;
using System.IO;
using System.Linq;
using SQLite;
using System.Threading.Tasks;
using AlviRel.Data.Database.Model;
using AlviRel.Helpers;
using Polly;

// ReSharper disable SimplifyLinqExpression

namespace AlviRel.Data.Database
{
	public abstract class RepositoryBase
	{
		/// <summary>
		/// Every entity type the repositories use must be listed here, because a type left out
		/// never gets its table created by GetDatabaseConnection.
		/// </summary>
		private static readonly Type[] Tables =
		{
			typeof(Folder),
			typeof(Folder.FolderSubFolder),
			typeof(Folder.FolderTitleGroup),
			typeof(TitleGroup),
			typeof(TitleGroup.TitleGroupTitle),
			typeof(Title),
			typeof(TitleUserComment),
			typeof(FileTempoEntry),
			typeof(TargetTempoEntry),
			typeof(HistoryEntry),
			typeof(DownloadListHiddenItem),
			typeof(MusicLibraryHiddenCollection),
			typeof(MusicLibraryHiddenTitle)
		};
		
		/// <summary>
		/// Lazy defers opening the file until DatabaseConnection is first read, and its default
		/// thread-safe mode builds only one connection.
		/// </summary>
		private static readonly Lazy<SQLiteAsyncConnection> _databaseConnectionHolder = new Lazy<SQLiteAsyncConnection>(() =>
			new SQLiteAsyncConnection(DatabasePath, SQLiteOpenFlags.Create | SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.SharedCache, true));
		
		public static string DatabasePath => Path.Combine(FileSystemLocations.LibraryDirectory, "WowData.sqlite");
		
		private static SQLiteAsyncConnection DatabaseConnection => _databaseConnectionHolder.Value;
		
		protected static async ValueTask<SQLiteAsyncConnection> GetDatabaseConnection()
		{
			// Ensure new tables are created if needed
			var anyTableMissing = Tables.Any(table => !DatabaseConnection.TableMappings.Any(x => x.MappedType == table));
			if (anyTableMissing)
			{
				// Enable WAL
				await DatabaseConnection
					.EnableWriteAheadLoggingAsync()
					.ConfigureAwait(false);
				
				// Update existing tables so we don't lose data
				try
				{
					// The renames must run before the create loop below, or CreateTablesAsync
					// would first make an empty Folder table and the rename to that name would
					// fail, leaving the old data under the old name.
					var playlistGroupTableExists = await TableExists("PlaylistGroup").ConfigureAwait(false);
					if (playlistGroupTableExists)
					{
						await DatabaseConnection.ExecuteAsync("ALTER TABLE PlaylistGroup RENAME TO Folder;").ConfigureAwait(false);
					}
					
					var playlistGroupTitleGroupTableExists = await TableExists("PlaylistGroupTitleGroup").ConfigureAwait(false);
					if (playlistGroupTitleGroupTableExists)
					{
						await DatabaseConnection.ExecuteAsync("ALTER TABLE PlaylistGroupTitleGroup RENAME PlaylistGroupId TO FolderId;").ConfigureAwait(false);
						await DatabaseConnection.ExecuteAsync("ALTER TABLE PlaylistGroupTitleGroup RENAME TO FolderTitleGroup;").ConfigureAwait(false);
					}
					
					var playlistGroupPlaylistSubGroupTableExists = await TableExists("PlaylistGroupPlaylistSubGroup").ConfigureAwait(false);
					if (playlistGroupPlaylistSubGroupTableExists)
					{
						await DatabaseConnection.ExecuteAsync("ALTER TABLE PlaylistGroupPlaylistSubGroup RENAME ParentGroupId TO ParentFolderId;").ConfigureAwait(false);
						await DatabaseConnection.ExecuteAsync("ALTER TABLE PlaylistGroupPlaylistSubGroup RENAME PlaylistGroupId TO FolderId;").ConfigureAwait(false);
						await DatabaseConnection.ExecuteAsync("ALTER TABLE PlaylistGroupPlaylistSubGroup RENAME TO FolderSubFolder;").ConfigureAwait(false);
					}
				}
				catch (Exception ex)
				{
					// A migration error is logged and swallowed so that table creation still runs,
					// and renames already done are not rolled back.
					ExceptionHandler.LogException(ex, false);
				}
				
				foreach (var table in Tables)
				{
					await DatabaseConnection
						.CreateTablesAsync(CreateFlags.None, table)
						.ConfigureAwait(false);
				}
			}
			
			return DatabaseConnection;
		}
		
		protected static async Task<bool> TableExists(string tableName)
		{
			try
			{
				// GetTableInfoAsync reads the table's column list, which is empty for a missing
				// table; any exception is also treated as absent.
				var info = await DatabaseConnection.GetTableInfoAsync(tableName).ConfigureAwait(false);
				if (info.Count > 0)
				{
					return true;
				}
				return false;
			}
			catch
			{
				return false;
			}
		}
		
		protected static Task AttemptAndRetry(Func<Task> action, int numRetries = 10)
		{
			return Policy.Handle<SQLiteException>().WaitAndRetryAsync(
				numRetries,
				RetryDelay)
			.ExecuteAsync(action);
		}
		
		protected static Task<TResult> AttemptAndRetry<TResult>(Func<Task<TResult>> action, int numRetries = 10)
		{
			return Policy.Handle<SQLiteException>().WaitAndRetryAsync(
				numRetries,
				RetryDelay)
			.ExecuteAsync(action);
		}

		private static TimeSpan RetryDelay(int attemptNumber)
		{
			// The delay doubles with each attempt: attempt 1 waits 2 ms and attempt 10 waits 1024
			// ms. With the default 10 retries (11 tries in all), that is about 2 seconds of
			// waiting before the last SQLiteException propagates.
			return TimeSpan.FromMilliseconds(Math.Pow(2, attemptNumber));
		}
	}
}
