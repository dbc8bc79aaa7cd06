/*
 * Stores two sets of hidden identifiers in SQLite, one for collections and one for titles, with
 * methods to read all entries, add and remove. Every method first awaits the shared connection
 * from RepositoryBase, which also creates any missing tables. It then runs its one database call
 * through AttemptAndRetry, so a SQLiteException is retried with growing delays before it reaches
 * the caller.
 */
using System;
using AlviRel.Data.Database.Model;
using System.Linq;
using System.Collections.Generic;
using SQLite;
using System.Threading.Tasks;
using Polly;
using AlviRel.Helpers;

// ReSharper disable SimplifyLinqExpression

namespace AlviRel.Data.Database
{
	public class MusicLibraryRepository : RepositoryBase
	{
		public static async Task<IEnumerable<MusicLibraryHiddenCollection>> GetAllHiddenCollections()
		{
			var conn = await GetDatabaseConnection().ConfigureAwait(false);
			return await AttemptAndRetry(() =>
				conn.Table<MusicLibraryHiddenCollection>()
					.ToListAsync()
				).ConfigureAwait(false);
		}
		
		public static async Task AddHiddenCollection(string collectionId)
		{
			var conn = await GetDatabaseConnection().ConfigureAwait(false);
			await AttemptAndRetry(() =>
				conn.InsertOrReplaceAsync(new MusicLibraryHiddenCollection { CollectionIdentifier = collectionId })
			).ConfigureAwait(false);
		}
		
		public static async Task RemoveHiddenCollection(string collectionId)
		{
			var conn = await GetDatabaseConnection().ConfigureAwait(false);
			// sqlite-net deletes an object by its mapped primary key, so a new instance with only
			// the identifier set is enough, and an identifier with no row deletes nothing.
			await AttemptAndRetry(() =>
				conn.DeleteAsync(new MusicLibraryHiddenCollection { CollectionIdentifier = collectionId })
			).ConfigureAwait(false);
		}
		
		public static async Task<IEnumerable<MusicLibraryHiddenTitle>> GetAllHiddenTitles()
		{
			var conn = await GetDatabaseConnection().ConfigureAwait(false);
			return await AttemptAndRetry(() =>
				conn.Table<MusicLibraryHiddenTitle>()
					.ToListAsync()
				).ConfigureAwait(false);
		}
		
		public static async Task AddHiddenTitle(string id)
		{
			var conn = await GetDatabaseConnection().ConfigureAwait(false);
			await AttemptAndRetry(() =>
				conn.InsertOrReplaceAsync(new MusicLibraryHiddenTitle { Identifier = id })
			).ConfigureAwait(false);
		}
		
		public static async Task AddHiddenTitles(string[] ids)
		{
			var conn = await GetDatabaseConnection().ConfigureAwait(false);
			// Each identifier gets its own insert and retry, outside any transaction, so if one
			// fails after all retries the ones before it stay saved; an empty array inserts
			// nothing.
			foreach (var connection in ids
				.Select(x => new MusicLibraryHiddenTitle { Identifier = x }))
			{
				await AttemptAndRetry(() =>
					conn.InsertOrReplaceAsync(connection)
				).ConfigureAwait(false);
			}
		}
		
		public static async Task RemoveHiddenTitle(string id)
		{
			var conn = await GetDatabaseConnection().ConfigureAwait(false);
			await AttemptAndRetry(() =>
				conn.DeleteAsync(new MusicLibraryHiddenTitle { Identifier = id })
			).ConfigureAwait(false);
		}
	}
}
