/*
 * SQLite row for a named group of titles with a kind, optional expiry and sync flag; the nested
 * TitleGroupTitle rows link a title to a group by their ids, together with a TitleNo.
 */
using SQLite;
using System;

namespace AlviRel.Data.Database.Model
{
    public class TitleGroup
    {
        public enum GroupType
        {
            Playlist = 1,
            MyMixx = 2,
            CustomPlaylist = 3,
            FolderPrivateTitleGroup = 4
        }

        [PrimaryKey]
        public string Id { get; set; }
        public bool HasTemporaryId {get;set;}
        public string Name { get; set; }

        public string ImageName { get; set; }
        public DateTime? ValidUntil { get; set; }
        public GroupType Type { get; set; }
        public bool SyncedToApi { get; set; }
        public string UserComment { get; set; }

        public class TitleGroupTitle
        {
            [PrimaryKey]
            public Guid Id { get; set; } = Guid.NewGuid();
            public string TitleGroupId { get; set; }
            public string TitleId { get; set; }
            public int TitleNo { get;set;}
        }
    }
}
