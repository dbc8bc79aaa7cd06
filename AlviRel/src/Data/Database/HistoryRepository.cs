/*
 * Keeps a play history of collection identifiers with their type and last played time. Entries are
 * read newest first and written or removed one at a time.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using AlviRel.Data.Database.Model;

namespace AlviRel.Data.Database
{
    public class HistoryRepository : RepositoryBase
    {


        public static async Task<HistoryEntry[]> GetHistory(int count)
        {
            var db = await GetDatabaseConnection().ConfigureAwait(false);
            // Orders by LastPlayedOn from newest to oldest and keeps the first count rows, so a
            // count of 0 gives an empty array.
            var saved = await AttemptAndRetry(() => db.Table<HistoryEntry>().OrderByDescending(x=>x.LastPlayedOn).Take(count).ToListAsync()).ConfigureAwait(false);
            return saved.ToArray();
        }

        public static async Task AddHistoryEntry(string collectionIdentifier, HistoryEntryType type, DateTime? playbackTime = null)
        {
            // A null identifier is ignored, and a missing playback time becomes the current UTC
            // time. Insert-or-replace overwrites an existing row with the same key rather than
            // adding a second one.
            if (collectionIdentifier == null) return;
            if (playbackTime == null) playbackTime = DateTime.UtcNow;
            var db = await GetDatabaseConnection().ConfigureAwait(false);
            await AttemptAndRetry(() => db.InsertOrReplaceAsync(new HistoryEntry()
            {
                CollectionIdentifier = collectionIdentifier,
                Type = type,
                LastPlayedOn = playbackTime
            })).ConfigureAwait(false);
        }

        public static async Task DeleteHistoryEntry(string collectionIdentifier)
        {
            if (collectionIdentifier == null) return;
            var db = await GetDatabaseConnection().ConfigureAwait(false);
            // Only the identifier is set, so the delete is matched on it alone.
            await AttemptAndRetry(() => db.DeleteAsync(new HistoryEntry() { CollectionIdentifier = collectionIdentifier })).ConfigureAwait(false);
        }
    }
}
