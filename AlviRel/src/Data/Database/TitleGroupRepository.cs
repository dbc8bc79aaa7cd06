/*
 * Stores title groups and their ordered membership in SQLite, using TitleGroupTitle rows to link a
 * group to titles and FolderTitleGroup rows to link folders to groups. Membership is replaced as a
 * whole: SaveTitlesForGroup deletes every existing link for the group and inserts new ones
 * numbered by list position. DeleteTitleGroup calls it with an empty list, then removes the folder
 * links and the group row.
 */
using SQLite;
using System;
using System.Threading.Tasks;
using AlviRel.Data.Database.Model;
using AlviRel.Helpers;
using System.Linq;
using System.Collections.Generic;

// ReSharper disable SimplifyLinqExpression

namespace AlviRel.Data.Database
{
	public sealed class TitleGroupRepository : RepositoryBase
	{
		public static async Task<IEnumerable<TitleGroup>> GetAll()
		{
			var conn = await GetDatabaseConnection().ConfigureAwait(false);
			return await AttemptAndRetry(() =>
				conn.Table<TitleGroup>()
					.ToListAsync()
				).ConfigureAwait(false);
		}
		
		public static async Task SaveTitleGroup(TitleGroup group)
		{
			// A group without an Id gets a new GUID string, written into the caller's object so
			// the caller has the Id after saving.
			if (group.Id == null)
			{
				group.Id = Guid.NewGuid().ToString();
			}
			
			var db = await GetDatabaseConnection().ConfigureAwait(false);
			await AttemptAndRetry(() =>
				db.InsertOrReplaceAsync(group));
		}
		
		public static async Task SaveTitlesForGroup(string groupId, List<Title> titles)
		{
			var db = await GetDatabaseConnection().ConfigureAwait(false);

			// Delete existing connections
			var existingLinks = await AttemptAndRetry(() =>
				db.Table<TitleGroup.TitleGroupTitle>()
				.Where(x => x.TitleGroupId == groupId)
				.ToListAsync()
			).ConfigureAwait(false);

			// Old links are deleted outside the insert's transaction, so if the insert fails, the
			// group is left with no titles.
			foreach (var connection in existingLinks)
			{
				await AttemptAndRetry(() =>
					db.DeleteAsync(connection)
				).ConfigureAwait(false);
			}

			// Save new connections
			var newConnections = titles.Select((x, index) => new TitleGroup.TitleGroupTitle
				{
					TitleGroupId = groupId,
					TitleId = x.Id,
					TitleNo = index + 1
				});

			// TitleNo is the 1-based list position, so titles [A, B, C] get 1, 2, 3, and
			// GetTitleGroupTitles sorts on it. The true argument runs all inserts in one
			// transaction; the Select is lazy, so a retry builds the link objects again.
			await AttemptAndRetry(() =>
				db.InsertAllAsync(newConnections, true)
				).ConfigureAwait(false);
		}
		
		public static async Task<IEnumerable<Title>> GetTitleGroupTitles(string titleGroupId)
		{
			var db = await GetDatabaseConnection().ConfigureAwait(false);
			var connections = await AttemptAndRetry(() =>
				db.Table<TitleGroup.TitleGroupTitle>()
				.Where(x => x.TitleGroupId == titleGroupId)
				.OrderBy(x => x.TitleNo)
				.ToListAsync()
			).ConfigureAwait(false);

			var result = new List<Title>();
			// Each link loads its Title by Id separately, so the data is current; a link whose
			// title row no longer exists is skipped, making the result shorter than the link
			// count.
			foreach (var connection in connections)
			{
				// Always get newest title info
				var title = await AttemptAndRetry(() => 
					db.Table<Title>()
					.Where(x => x.Id.Equals(connection.TitleId))
					.FirstOrDefaultAsync()
				).ConfigureAwait(false);
				
				if (title != null)
				{
					result.Add(title);
				}
			}

			return result;
		}
		
		public static async Task DeleteTitleGroup(string titleGroupId)
		{
			// Delete related data
			await SaveTitlesForGroup(titleGroupId, new List<Title>());
			
			// The group's title links are already removed at this point; next come the links from
			// folders to this group, then the group row itself, deleted by its key.
			var db = await GetDatabaseConnection().ConfigureAwait(false);

			// Remove group title is added to
			var groupConnections = await AttemptAndRetry(() =>
				db.Table<Folder.FolderTitleGroup>()
				.Where(x => x.TitleGroupId == titleGroupId)
				.ToListAsync()
			).ConfigureAwait(false);

			foreach (var connection in groupConnections)
			{
				await AttemptAndRetry(() =>
					db.DeleteAsync(connection)
				);
			}

			// Remove title group
			await AttemptAndRetry(() =>
				db.DeleteAsync(new TitleGroup { Id = titleGroupId })
			);
		}
	}
}
