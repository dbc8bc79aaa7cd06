/*
 * SQLite row keeping a type and an optional last-played time per collection identifier, with the
 * time column indexed.
 */
using SQLite;
using System;

namespace AlviRel.Data.Database.Model
{
    public class HistoryEntry
    {
        [PrimaryKey]
        public string CollectionIdentifier { get; set; }
        public HistoryEntryType Type {get;set;}

        [Indexed]
        public DateTime? LastPlayedOn {get;set;}
    }
}
