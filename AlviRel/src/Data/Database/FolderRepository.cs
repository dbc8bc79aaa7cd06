/*
 * Stores a folder tree and folder membership of title groups as link rows. FolderSubFolder pairs a
 * parent id with a child folder id, and FolderTitleGroup pairs a folder id with a title group id.
 * The read methods load the matching link rows first, collect their ids, then query Folder or
 * TitleGroup by those ids. The Save methods make the stored links match a given list by inserting
 * the missing links and deleting the surplus ones. Every database call is wrapped in
 * AttemptAndRetry from RepositoryBase.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AlviRel.Data.Database.Model;
using static AlviRel.Data.Database.Model.Folder;


namespace AlviRel.Data.Database
{
    public class FolderRepository : RepositoryBase
    {
       

        /// <summary>
        /// A folder counts as root when no FolderSubFolder row names it as a child, so a folder
        /// with no links at all is also returned.
        /// </summary>
        public static async Task<IEnumerable<Folder>> GetAllRootFolders()
        {
            var conn = await GetDatabaseConnection().ConfigureAwait(false);

            var folderSubFolders = await AttemptAndRetry(() => conn.Table<FolderSubFolder>().ToListAsync()).ConfigureAwait(false);
            var ids = folderSubFolders.Select(x => x.FolderId);
            return await AttemptAndRetry(() => conn.Table<Folder>().Where(x => !ids.Contains(x.Id)).ToListAsync()).ConfigureAwait(false);
        }

        /// <summary>
        /// Uses the same root rule as GetAllRootFolders and keeps only folders whose Type equals
        /// the given one.
        /// </summary>
        public static async Task<IEnumerable<Folder>> GetRootFoldersWithType(FolderType type)
        {
            var conn = await GetDatabaseConnection().ConfigureAwait(false);

            var folderSubFolders = await AttemptAndRetry(() => conn.Table<FolderSubFolder>().ToListAsync()).ConfigureAwait(false);
            var ids = folderSubFolders.Select(x => x.FolderId);
            return await AttemptAndRetry(() => conn.Table<Folder>().Where(x => !ids.Contains(x.Id) && x.Type == type).ToListAsync()).ConfigureAwait(false);
        }

        /// <summary>
        /// Insert-or-replace lets this one call store both new and edited folders.
        /// </summary>
        public static async Task SaveFolder(Folder folder)
        {
            var conn = await GetDatabaseConnection().ConfigureAwait(false);
            await AttemptAndRetry(() => conn.InsertOrReplaceAsync(folder)).ConfigureAwait(false);
        }

        /// <summary>
        /// Makes the folder's title group links match exactly the given groups. For example, with
        /// stored links A and B and groups B and C, C is inserted, A is deleted and B stays. An
        /// empty groups list removes every link of the folder.
        /// </summary>
        public static async Task SaveTitleGroupsForFolder(Guid folderId, IEnumerable<TitleGroup> groups)
        {
            var db = await GetDatabaseConnection().ConfigureAwait(false);
            var connections = await AttemptAndRetry(() => db.Table<FolderTitleGroup>().Where(x => x.FolderId == folderId).ToListAsync()).ConfigureAwait(false);

            // This query is lazy and only runs when InsertAllAsync enumerates it, comparing
            // against the links read above.
            var addConnections = groups.Where(x => !connections.Any(c => c.TitleGroupId == x.Id)).Select(x => new FolderTitleGroup()
            {
                FolderId = folderId,
                TitleGroupId = x.Id
            });
            // The true argument makes sqlite-net run all the inserts in one transaction.
            await AttemptAndRetry(() => db.InsertAllAsync(addConnections,true));

            // This uses the link list read before the inserts, so rows just added are never
            // candidates for removal.
            var removeConnections = connections.Where(x => !groups.Any(y => y.Id == x.TitleGroupId));

            foreach (var connection in removeConnections)
            {
                await AttemptAndRetry(() => db.DeleteAsync(connection));
            }
        }

        /// <summary>
        /// Adds a link only when the folder doesn't already hold the group, so repeated calls leave
        /// a single link.
        /// </summary>
        public static async Task AddTitleGroupToFolder(Guid folderId, TitleGroup titleGroup)
        {
            var db = await GetDatabaseConnection().ConfigureAwait(false);
            var connections = await AttemptAndRetry(() => db.Table<FolderTitleGroup>().Where(x => x.FolderId == folderId).ToListAsync()).ConfigureAwait(false);
            var hasConnection = connections.Where(x => x.FolderId == folderId && x.TitleGroupId == titleGroup.Id).Any();

            if (!hasConnection)
            {
                var con = new FolderTitleGroup()
                {
                    FolderId = folderId,
                    TitleGroupId = titleGroup.Id
                };

                await AttemptAndRetry(() => db.InsertAsync(con));
            }
        }

        /// <summary>
        /// Does the same sync as SaveTitleGroupsForFolder for the child folders of a parent. Only
        /// the link rows change; Folder rows are neither created nor removed.
        /// </summary>
        public static async Task SaveSubFoldersForFolder(Guid folder, IEnumerable<Folder> subfolders)
        {
            var db = await GetDatabaseConnection().ConfigureAwait(false);
            var connections = await AttemptAndRetry(() => db.Table<FolderSubFolder>().Where(x => x.ParentFolderId == folder).ToListAsync()).ConfigureAwait(false);

            var addConnections = subfolders.Where(x => !connections.Any(c => c.FolderId == x.Id)).Select(x => new FolderSubFolder()
            {
                ParentFolderId = folder,
                FolderId = x.Id
            });
            await AttemptAndRetry(() => db.InsertAllAsync(addConnections,true));

            var removeConnections = connections.Where(x => !subfolders.Any(y => y.Id == x.FolderId));

            foreach (var connection in removeConnections)
            {
                await AttemptAndRetry(() => db.DeleteAsync(connection));
            }
        }

        /// <summary>
        /// Returns false and changes nothing when the folder has any child folder or any title
        /// group. Otherwise it deletes the Folder row and returns true.
        /// </summary>
        public static async Task<bool> DeleteEmptyFolder(Guid folderId)
        {
            var subfolders = await GetSubFolders(folderId);

            if(subfolders.Count() > 0)
                return false;

            var titleGroups = await GetFolderTitleGroups(folderId);

            if (titleGroups.Count() > 0)
                return false;

            var db = await GetDatabaseConnection().ConfigureAwait(false);
            // The Folder passed here holds only the id, so the delete is matched on that value.
            await AttemptAndRetry(() => db.DeleteAsync(new Folder() { Id = folderId }));
            return true;
        }

        /// <summary>
        /// Title group ids that have no TitleGroup row are silently dropped.
        /// </summary>
        public static async Task<IEnumerable<TitleGroup>> GetFolderTitleGroups(Guid folderId)
        {
            var conn = await GetDatabaseConnection().ConfigureAwait(false);
            var connections = await AttemptAndRetry(() => conn.Table<FolderTitleGroup>().Where(x => x.FolderId == folderId).ToListAsync()).ConfigureAwait(false);
            var ids = connections.Select(x => x.TitleGroupId);
            return await AttemptAndRetry(() => conn.Table<TitleGroup>().Where(x => ids.Contains(x.Id)).ToListAsync()).ConfigureAwait(false);
        }

        public static async Task<IEnumerable<Folder>> GetSubFolders(Guid parentFolderId)
        {
            var db = await GetDatabaseConnection().ConfigureAwait(false);
            var subFolders = await AttemptAndRetry(() => db.Table<FolderSubFolder>().Where(x => x.ParentFolderId == parentFolderId).ToListAsync()).ConfigureAwait(false);
            var ids = subFolders.Select(x => x.FolderId);

            return await AttemptAndRetry(() => db.Table<Folder>().Where(x => ids.Contains(x.Id)).ToListAsync()).ConfigureAwait(false);
        }

        /// <summary>
        /// Distinct shrinks the exclusion list when one title group is linked to several folders.
        /// </summary>
        public static async Task<IEnumerable<TitleGroup>> GetTitleGroupsWithoutFolder()
        {
            var db = await GetDatabaseConnection().ConfigureAwait(false);
            var connections = await AttemptAndRetry(() => db.Table<FolderTitleGroup>().ToListAsync()).ConfigureAwait(false);
            var allConnectedTitleGroupIds = connections.Select(x => x.TitleGroupId).Distinct();
            return await AttemptAndRetry(() => db.Table<TitleGroup>().Where(x => !allConnectedTitleGroupIds.Contains(x.Id)).ToListAsync()).ConfigureAwait(false);
        }
    }
}
