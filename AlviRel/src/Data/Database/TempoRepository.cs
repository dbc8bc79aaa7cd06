/*
 * Keeps tempo values in SQLite: a measured BPM per item in FileTempoEntry, and a target BPM per
 * item within a collection in TargetTempoEntry. Reads return -1 when no row matches, and every
 * query or write goes through the shared connection and AttemptAndRetry.
 */
using System;
using System.Linq;
using AlviRel.Data.Database.Model;
using SQLite;
using System.Threading.Tasks;

namespace AlviRel.Data.Database
{
	public class TempoRepository : RepositoryBase
	{
		public static async Task<string[]> GetFileTempoIdentifiers()
		{
			var conn = await GetDatabaseConnection().ConfigureAwait(false);
			var result = await AttemptAndRetry(() =>
				conn.Table<FileTempoEntry>().ToListAsync()
			).ConfigureAwait(false);
			// Loads the whole table and keeps only the identifiers, so an empty table gives an
			// empty array.
			return result.Select(x => x.ItemIdentifier).ToArray();
		}
		
		public static async Task<int> GetFileTempo(string identifier)
		{
			var conn = await GetDatabaseConnection().ConfigureAwait(false);
			var result = await AttemptAndRetry(() =>
				conn.Table<FileTempoEntry>().Where(x => x.ItemIdentifier.Equals(identifier))
					.ToListAsync()
			).ConfigureAwait(false);
			
			if (result.Count > 0)
			{
				// If several rows match, only the first one returned is used.
				return result[0].FileBpm;
			}
			return -1;
		}
		
		public static async Task SaveFileTempo(string identifier, int bpm)
		{
			// A null identifier or a BPM of zero or less is ignored without error, so this method
			// cannot be used to clear a stored value.
			if (identifier != null && bpm > 0)
			{
				var conn = await GetDatabaseConnection().ConfigureAwait(false);
				await AttemptAndRetry(() =>
					conn.InsertOrReplaceAsync(new FileTempoEntry { ItemIdentifier = identifier, FileBpm = bpm })
				).ConfigureAwait(false);
			}
		}
		
		public static async Task<int> GetTargetTempo(string collectionIdentifier, string itemIdentifier)
		{
			var conn = await GetDatabaseConnection().ConfigureAwait(false);
			// Both identifiers must match, so one item can have a different target in each
			// collection.
			var result = await AttemptAndRetry(() =>
				conn.Table<TargetTempoEntry>().Where(x => x.CollectionIdentifier == collectionIdentifier
					&& x.ItemIdentifier.Equals(itemIdentifier))
					.ToListAsync()
			).ConfigureAwait(false);
			
			if (result.Count > 0)
			{
				return result[0].TargetBpm;
			}
			return -1;
		}
		
		public static async Task SaveTargetTempo(string collectionIdentifier, string itemIdentifier, int? bpm)
		{
			if (itemIdentifier != null)
			{
				var conn = await GetDatabaseConnection().ConfigureAwait(false);
				
				// Delete existing value if any
				var result = await AttemptAndRetry(() =>
					conn.Table<TargetTempoEntry>().Where(x => x.CollectionIdentifier == collectionIdentifier
						&& x.ItemIdentifier.Equals(itemIdentifier))
						.ToListAsync()
				).ConfigureAwait(false);
				
				// Every matching row is deleted, one at a time, before the insert, so the pair is
				// left with only the new value; the deletes and the insert are not in one
				// transaction.
				foreach (var existing in result)
				{
					await AttemptAndRetry(() =>
						conn.DeleteAsync(existing)
					).ConfigureAwait(false);
				}
				
				// Save new value
				if (bpm != null)
				{
					// A null bpm skips this step, so it only clears the target, and GetTargetTempo
					// then returns -1.
					await AttemptAndRetry(() =>
						conn.InsertOrReplaceAsync(new TargetTempoEntry
						{
							CollectionIdentifier = collectionIdentifier,
							ItemIdentifier = itemIdentifier,
							TargetBpm = bpm.Value
						})
					).ConfigureAwait(false);
				}
			}
		}
	}
}
