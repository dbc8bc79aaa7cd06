// The repositories on the SQLite file in the temporary LibraryDirectory (see TestSetup).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AlviRel.Data.Database;
using AlviRel.Data.Database.Model;
using Xunit;
using static AlviRel.Data.Database.Model.Folder;

namespace AlviRel.Tests.Foundation
{
    public class RepositoryTests
    {
        static string NewId() => Guid.NewGuid().ToString();

        static async Task<Folder> NewFolder(FolderType type = FolderType.Sub)
        {
            var folder = new Folder { Name = "F", Type = type };
            await FolderRepository.SaveFolder(folder);
            return folder;
        }

        static async Task<TitleGroup> NewGroup()
        {
            var group = new TitleGroup { Name = "G", Type = TitleGroup.GroupType.Playlist };
            await TitleGroupRepository.SaveTitleGroup(group);
            return group;
        }

        static async Task<Title> NewTitle(string name = "T", string album = null, double duration = 0)
        {
            var title = new Title { Id = NewId(), TitleName = name, Album = album, Duration = duration };
            await TitleRepository.SaveTitles(new[] { title });
            return title;
        }

        static async Task<Guid[]> SubFolderIds(Guid parent) => (await FolderRepository.GetSubFolders(parent)).Select(x => x.Id).OrderBy(x => x).ToArray();
        static async Task<string[]> GroupIds(Guid folder) => (await FolderRepository.GetFolderTitleGroups(folder)).Select(x => x.Id).OrderBy(x => x).ToArray();

        [Fact]
        public async Task LegacyTablesAreRenamedKeepingTheirRows()
        {
            await TitleGroupRepository.SaveTitleGroup(new TitleGroup { Id = TestSetup.LegacyGroupId, Name = "Old" });

            Assert.Contains(TestSetup.LegacyParent, (await FolderRepository.GetRootFoldersWithType(FolderType.Sub)).Select(x => x.Id));
            Assert.Equal("Old child", Assert.Single(await FolderRepository.GetSubFolders(TestSetup.LegacyParent)).Name);
            Assert.Equal(new[] { TestSetup.LegacyGroupId }, await GroupIds(TestSetup.LegacyChild));
        }

        [Fact]
        public async Task SubFoldersAreLinkedAndTheSetIsReplaced()
        {
            var root = await NewFolder();
            var a = await NewFolder();
            var b = await NewFolder();

            await FolderRepository.SaveSubFoldersForFolder(root.Id, new[] { a, b });
            Assert.Equal(new[] { a.Id, b.Id }.OrderBy(x => x), await SubFolderIds(root.Id));
            var roots = (await FolderRepository.GetAllRootFolders()).Select(x => x.Id).ToList();
            Assert.Contains(root.Id, roots);
            Assert.DoesNotContain(a.Id, roots);

            await FolderRepository.SaveSubFoldersForFolder(root.Id, new[] { b });
            Assert.Equal(new[] { b.Id }, await SubFolderIds(root.Id));
            Assert.Contains(a.Id, (await FolderRepository.GetAllRootFolders()).Select(x => x.Id));
        }

        [Fact]
        public async Task RootFoldersAreFilteredByType()
        {
            var root = await NewFolder(FolderType.MyMixxRoot);

            Assert.Contains(root.Id, (await FolderRepository.GetRootFoldersWithType(FolderType.MyMixxRoot)).Select(x => x.Id));
            Assert.DoesNotContain(root.Id, (await FolderRepository.GetRootFoldersWithType(FolderType.PlaylistsRoot)).Select(x => x.Id));
            await FolderRepository.DeleteEmptyFolder(root.Id); // the catalogue's own MyMixx root stays the only one
        }

        [Fact]
        public async Task FolderTitleGroupsAreSavedReplacedAndAddedOnce()
        {
            var folder = await NewFolder();
            var g1 = await NewGroup();
            var g2 = await NewGroup();
            var loose = await NewGroup();

            await FolderRepository.SaveTitleGroupsForFolder(folder.Id, new[] { g1, g2 });
            Assert.Equal(new[] { g1.Id, g2.Id }.OrderBy(x => x), await GroupIds(folder.Id));
            var withoutFolder = (await FolderRepository.GetTitleGroupsWithoutFolder()).Select(x => x.Id).ToList();
            Assert.Contains(loose.Id, withoutFolder);
            Assert.DoesNotContain(g1.Id, withoutFolder);

            await FolderRepository.SaveTitleGroupsForFolder(folder.Id, new[] { g2 });
            await FolderRepository.AddTitleGroupToFolder(folder.Id, g2);
            await FolderRepository.AddTitleGroupToFolder(folder.Id, loose);
            Assert.Equal(new[] { g2.Id, loose.Id }.OrderBy(x => x), await GroupIds(folder.Id));
        }

        [Fact]
        public async Task OnlyAnEmptyFolderIsDeleted()
        {
            var parent = await NewFolder();
            var withChild = await NewFolder();
            var withGroup = await NewFolder();
            var empty = await NewFolder();
            await FolderRepository.SaveSubFoldersForFolder(parent.Id, new[] { withChild, withGroup, empty });
            await FolderRepository.SaveSubFoldersForFolder(withChild.Id, new[] { await NewFolder() });
            await FolderRepository.AddTitleGroupToFolder(withGroup.Id, await NewGroup());

            Assert.False(await FolderRepository.DeleteEmptyFolder(withChild.Id));
            Assert.False(await FolderRepository.DeleteEmptyFolder(withGroup.Id));
            Assert.True(await FolderRepository.DeleteEmptyFolder(empty.Id));
            Assert.Equal(new[] { withChild.Id, withGroup.Id }.OrderBy(x => x), await SubFolderIds(parent.Id));
        }

        [Fact]
        public async Task TitleGroupGetsAnIdAndKeepsItsTitlesInOrder()
        {
            var group = await NewGroup();
            Assert.NotNull(group.Id);
            Assert.Contains(group.Id, (await TitleGroupRepository.GetAll()).Select(x => x.Id));
            var t1 = await NewTitle();
            var t2 = await NewTitle();
            var t3 = await NewTitle();

            await TitleGroupRepository.SaveTitlesForGroup(group.Id, new List<Title> { t3, t1, t2, t3 }); // a title twice
            Assert.Equal(new[] { t3.Id, t1.Id, t2.Id, t3.Id }, (await TitleGroupRepository.GetTitleGroupTitles(group.Id)).Select(x => x.Id));

            await TitleGroupRepository.SaveTitlesForGroup(group.Id, new List<Title> { t2 });
            Assert.Equal(t2.Id, Assert.Single(await TitleGroupRepository.GetTitleGroupTitles(group.Id)).Id);
        }

        [Fact]
        public async Task DeletedTitleGroupLeavesNoLinks()
        {
            var folder = await NewFolder();
            var group = await NewGroup();
            await FolderRepository.AddTitleGroupToFolder(folder.Id, group);
            await TitleGroupRepository.SaveTitlesForGroup(group.Id, new List<Title> { await NewTitle() });

            await TitleGroupRepository.DeleteTitleGroup(group.Id);
            Assert.DoesNotContain(group.Id, (await TitleGroupRepository.GetAll()).Select(x => x.Id));

            // A group saved again under the same id starts without titles and folder.
            await TitleGroupRepository.SaveTitleGroup(new TitleGroup { Id = group.Id });
            Assert.Empty(await TitleGroupRepository.GetTitleGroupTitles(group.Id));
            Assert.Empty(await FolderRepository.GetFolderTitleGroups(folder.Id));
        }

        [Fact]
        public async Task SearchTitleNarrowsByAlbumAndDuration()
        {
            var name = NewId();
            var a = await NewTitle(name, "A", 100);
            var b = await NewTitle(name, "B", 200);

            Assert.Equal(b.Id, (await TitleRepository.SearchTitle(name, album: "B")).Id);
            Assert.Equal(a.Id, (await TitleRepository.SearchTitle(name, duration: 100.5)).Id);
            Assert.Null(await TitleRepository.SearchTitle(name, album: "A", duration: 200));
            Assert.Null(await TitleRepository.SearchTitle(name, artist: "Nobody"));
        }

        [Fact]
        public async Task TitleCommentsAreSetReplacedAndDeletedByEmptyComment()
        {
            var id = NewId();
            await TitleRepository.SetTitleUserComment(id, "first");
            await TitleRepository.SetTitleUserComment(id, "at ten", 10);
            await TitleRepository.SetTitleUserComment(id, "whole title");
            Assert.Equal(new[] { "whole title", "at ten" }, (await TitleRepository.GetTitleUserComments(id)).Select(x => x.UserComment));

            await TitleRepository.SetTitleUserComment(id, "", 10);
            Assert.Equal("whole title", Assert.Single(await TitleRepository.GetTitleUserComments(id)).UserComment);
        }

        [Fact]
        public async Task DeletedTitleTakesItsComments()
        {
            var title = await NewTitle();
            await TitleRepository.SetTitleUserComment(title.Id, "note", 5);

            await TitleRepository.DeleteTitleWithIdentifier(title.Id);
            Assert.Null(await TitleRepository.GetTitleWithIdentifier(title.Id));
            Assert.Empty(await TitleRepository.GetTitleUserComments(title.Id));
        }

        [Fact]
        public async Task CleanTitlesRemovesOnlyTitlesOutsideGroups()
        {
            var kept = await NewTitle();
            var orphan = await NewTitle();
            await TitleRepository.SetTitleUserComment(orphan.Id, "note");
            await TitleGroupRepository.SaveTitlesForGroup((await NewGroup()).Id, new List<Title> { kept });

            Assert.Contains(orphan.Id, (await TitleRepository.CleanTitles()).Select(x => x.Id));
            Assert.Null(await TitleRepository.GetTitleWithIdentifier(orphan.Id));
            Assert.Empty(await TitleRepository.GetTitleUserComments(orphan.Id));
            Assert.NotNull(await TitleRepository.GetTitleWithIdentifier(kept.Id));
        }

        [Fact]
        public async Task SilenceTitleIsMadeOncePerDuration()
        {
            var first = await TitleRepository.GetSilenceTitleWithDuration(7.25);
            Assert.Equal(TitleType.Silence, first.Type);
            Assert.Equal("PAUSE 7s", first.TitleName);
            Assert.NotNull(await TitleRepository.GetTitleWithIdentifier(first.Id));

            Assert.Equal(first.Id, (await TitleRepository.GetSilenceTitleWithDuration(7.25)).Id);
            Assert.NotEqual(first.Id, (await TitleRepository.GetSilenceTitleWithDuration(8.25)).Id);
        }

        [Fact]
        public async Task FileTempoIsSavedReplacedAndIgnoresNonPositive()
        {
            var id = NewId();
            Assert.Equal(-1, await TempoRepository.GetFileTempo(id));

            await TempoRepository.SaveFileTempo(id, 120);
            await TempoRepository.SaveFileTempo(id, 128);
            await TempoRepository.SaveFileTempo(id, 0);
            Assert.Equal(128, await TempoRepository.GetFileTempo(id));
            Assert.Contains(id, await TempoRepository.GetFileTempoIdentifiers());
        }

        [Fact]
        public async Task TargetTempoIsPerCollectionReplacedAndClearedByNull()
        {
            var item = NewId();
            await TempoRepository.SaveTargetTempo("c1", item, 100);
            await TempoRepository.SaveTargetTempo("c2", item, 110);
            await TempoRepository.SaveTargetTempo("c1", item, 105);
            Assert.Equal(105, await TempoRepository.GetTargetTempo("c1", item));

            await TempoRepository.SaveTargetTempo("c1", item, null);
            Assert.Equal(-1, await TempoRepository.GetTargetTempo("c1", item));
            Assert.Equal(110, await TempoRepository.GetTargetTempo("c2", item));
        }

        [Fact]
        public async Task HistoryGivesTheNewestFirstUpToCount()
        {
            string a = NewId(), b = NewId(), c = NewId();
            var day = new DateTime(2200, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            await HistoryRepository.AddHistoryEntry(a, HistoryEntryType.TitleGroup, day);
            await HistoryRepository.AddHistoryEntry(b, HistoryEntryType.MusicLibraryCollection, day.AddDays(1));
            await HistoryRepository.AddHistoryEntry(c, HistoryEntryType.TitleGroup, day.AddDays(2));
            await HistoryRepository.AddHistoryEntry(a, HistoryEntryType.TitleGroup, day.AddDays(3));
            Assert.Equal(new[] { a, c }, (await HistoryRepository.GetHistory(2)).Select(x => x.CollectionIdentifier));

            await HistoryRepository.DeleteHistoryEntry(a);
            Assert.Equal(new[] { c, b }, (await HistoryRepository.GetHistory(2)).Select(x => x.CollectionIdentifier));
        }
    }
}
