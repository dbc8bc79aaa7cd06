using System.Collections.Generic;
using System.Threading.Tasks;
using AlviRel.Data.Database.Model;

namespace AlviRel.Data.Database
{
	public class DownloadListFilterRepository : RepositoryBase
	{
		public static async Task<IEnumerable<DownloadListHiddenItem>> GetAllHiddenItems()
		{
			var conn = await GetDatabaseConnection().ConfigureAwait(false);
			return await AttemptAndRetry(() =>
				conn.Table<DownloadListHiddenItem>()
					.ToListAsync()
				).ConfigureAwait(false);
		}

		public static async Task AddHiddenItem(string id)
		{
			var conn = await GetDatabaseConnection().ConfigureAwait(false);
			await AttemptAndRetry(() =>
				conn.InsertOrReplaceAsync(new DownloadListHiddenItem { DownloadId = id })
			).ConfigureAwait(false);
		}

		public static async Task RemoveHiddenItem(string id)
		{
			var conn = await GetDatabaseConnection().ConfigureAwait(false);
			await AttemptAndRetry(() =>
				conn.DeleteAsync(new DownloadListHiddenItem { DownloadId = id })
			).ConfigureAwait(false);
		}
	}
}
