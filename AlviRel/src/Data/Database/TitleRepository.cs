/*
 * Static data access for Title rows and their user comments. Each method awaits
 * GetDatabaseConnection and runs every query or write through AttemptAndRetry. Reads return lists,
 * the first match or null. SearchTitle narrows name matches in memory, and
 * GetSilenceTitleWithDuration reuses or creates silence titles. The delete paths,
 * DeleteTitleWithIdentifier and CleanTitles, remove a title's comments first and the title
 * afterwards.
 */
using AlviRel.Data.Database.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Essentials;

namespace AlviRel.Data.Database
{
    public sealed class TitleRepository : RepositoryBase
    {
        public static async Task<IEnumerable<Title>> GetAll()
        {
            var conn = await GetDatabaseConnection().ConfigureAwait(false);

            return await AttemptAndRetry(() =>
            {
                return conn.Table<Title>().ToListAsync();
            }).ConfigureAwait(false);
        }
        
        /// <summary>
        /// Filters by primary key in SQL and returns the single match, or null when none exists.
        /// </summary>
        public static async Task<Title> GetTitleWithIdentifier(string identifier)
        {
            var conn = await GetDatabaseConnection().ConfigureAwait(false);

            var titles = await AttemptAndRetry(() =>
            {
                return conn.Table<Title>().Where(x => x.Id.Equals(identifier)).ToListAsync();
            }).ConfigureAwait(false);

            return titles.FirstOrDefault();
        }

        /// <summary>
        /// Only the title name is matched in SQL; album, artist and duration narrow the results in
        /// memory. A null album or artist, or a duration of zero or less, skips that filter.
        /// Returns the first remaining match or null.
        /// </summary>
        public static async Task<Title> SearchTitle(string titleName, string album = null, string artist = null, double duration = -1)
        {
            var conn = await GetDatabaseConnection().ConfigureAwait(false);

            var matches = await AttemptAndRetry(() =>
            {
                return conn.Table<Title>().Where(x => x.TitleName != null && x.TitleName.Equals(titleName)).ToArrayAsync();
            }).ConfigureAwait(false);

            if (album != null)
            {
                matches = matches.Where(x => x.Album != null && x.Album.Equals(album)).ToArray();
            }

            if (artist != null)
            {
                matches = matches.Where(x => x.Artist != null && x.Artist.Equals(artist)).ToArray();
            }

            // Keeps durations strictly under one second apart: for 180.0, the values 179.4 and
            // 180.9 pass but 181.0 does not.
            if (duration > 0)
            {
                matches = matches.Where(x => Math.Abs(x.Duration - duration) < 1).ToArray();
            }

            return matches.FirstOrDefault();
        }

        /// <summary>
        /// Writes each title with its own InsertOrReplace call, one after another; a stored row
        /// with the same Id is replaced.
        /// </summary>
        public static async Task SaveTitles(IEnumerable<Title> titles)
        {
            var conn = await GetDatabaseConnection().ConfigureAwait(false);

            foreach (var title in titles)
            {
                await AttemptAndRetry(() => conn.InsertOrReplaceAsync(title)).ConfigureAwait(false);
            }
        }

        public static async Task<Title> GetSilenceTitleWithDuration(double duration)
        {
            // See if we already have a title with the given duration
            var conn = await GetDatabaseConnection().ConfigureAwait(false);

            var titles = await AttemptAndRetry(() =>
            {
                // Matches the duration with exact floating-point equality, so 30.0 and 30.0001
                // yield separate silence titles.
                return conn.Table<Title>().Where(x => x.Type == TitleType.Silence && x.Duration == duration).ToListAsync();
            }).ConfigureAwait(false);

            var result = titles.FirstOrDefault();

            // Create new if not stored already
            if (result == null)
            {
                Guid guid = Guid.NewGuid();
                // The name truncates the duration, so 12.7 seconds becomes "PAUSE 12s"; the new
                // row is saved before it is returned.
                result = new Title()
                {
                    Id = guid.ToString(),
                    Duration = duration,
                    TitleName = "PAUSE " + (int)(duration) + "s",
                    Album = "",
                    Artist = "",
                    Type = TitleType.Silence
                };

                await SaveTitles(new Title[] { result });
            }

            return result;
        }

        public static async Task DeleteTitleWithIdentifier(string identifier)
        {
            var db = await GetDatabaseConnection().ConfigureAwait(false);

            // The comments are fetched and deleted before the title, with one delete per comment.
            var deleteComments = await GetTitleUserComments(identifier).ConfigureAwait(false);
            foreach (var comment in deleteComments)
            {
                await AttemptAndRetry(() =>
                {
                    return db.DeleteAsync(comment);
                });
            }

            await AttemptAndRetry(() =>
            {
                // A stub Title carrying only the Id is enough, since the delete goes by primary
                // key.
                return db.DeleteAsync(new Title() { Id = identifier });
            });
        }

        /// <summary>
        /// Deletes every title whose Id no TitleGroupTitle row references, together with its
        /// comments, and returns the deleted titles; with links to A only, titles A and B leave
        /// only A stored.
        /// </summary>
        public static async Task<IEnumerable<Title>> CleanTitles()
        {
            var allTitles = new List<Title>(await GetAll());
            var allTitleIds = allTitles.Select(x => x.Id).ToArray();

            var db = await GetDatabaseConnection().ConfigureAwait(false);

            // Remove all titles wihtout group association
            var titleGroups = await AttemptAndRetry(() =>
            {
                return db.Table<TitleGroup.TitleGroupTitle>().ToListAsync();
            });

            var referencedTitleIds = titleGroups.Select(x => x.TitleId).ToArray();
            var orphanedTitles = allTitles.Where(x => !referencedTitleIds.Contains(x.Id)).ToArray();

            foreach (var orphanedTitle in orphanedTitles)
            {
                // Delete user comments
                var comments = await GetTitleUserComments(orphanedTitle.Id).ConfigureAwait(false);
                foreach (var comment in comments)
                {
                    await AttemptAndRetry(() =>
                    {
                        return db.DeleteAsync(comment);
                    });
                }

                await AttemptAndRetry(() =>
                {
                    return db.DeleteAsync(orphanedTitle);
                });
            }

            return orphanedTitles;
        }

        public static async Task<TitleUserComment[]> GetTitleUserComments(string identifier)
        {
            var conn = await GetDatabaseConnection().ConfigureAwait(false);

            return await AttemptAndRetry(() =>
            {
                // Returns the title's comments sorted by Position, as an empty array when none
                // match.
                return conn.Table<TitleUserComment>().Where(x => x.TitleId.Equals(identifier)).OrderBy(x => x.Position).ToArrayAsync();
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Upserts or removes the comment at one position of a title. An existing row with the same
        /// TitleId and Position is reused, and otherwise a new one is built. A null or empty
        /// comment deletes it, and any other text is saved with InsertOrReplace.
        /// </summary>
        public static async Task SetTitleUserComment(string titleId, string comment, int? seconds = null)
        {
            var conn = await GetDatabaseConnection().ConfigureAwait(false);

            var matchingComment = await AttemptAndRetry(() =>
            {
                return conn.Table<TitleUserComment>().Where(x => x.TitleId.Equals(titleId) && x.Position == seconds).FirstOrDefaultAsync();
            }).ConfigureAwait(false);

            if (matchingComment == null)
            {
                matchingComment = new TitleUserComment()
                {
                    TitleId = titleId,
                    Position = seconds
                };
            }

            if (string.IsNullOrEmpty(comment))
            {
                await AttemptAndRetry(() =>
                {
                    return conn.DeleteAsync(matchingComment);
                }).ConfigureAwait(false);
            }
            else
            {
                matchingComment.UserComment = comment;

                await AttemptAndRetry(() =>
                {
                    return conn.InsertOrReplaceAsync(matchingComment);
                }).ConfigureAwait(false);
            }
        }
    }
}
