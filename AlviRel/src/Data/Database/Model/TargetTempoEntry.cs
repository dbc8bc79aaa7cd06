/*
 * SQLite row mapping a collection and item pair to a target BPM; while Id is null, the
 * auto-increment key is filled in on insert.
 */
using SQLite;

namespace AlviRel.Data.Database.Model
{
    public class TargetTempoEntry
    {
        [PrimaryKey, AutoIncrement]
        public int? Id {get;set;}

        [Indexed]
        public string CollectionIdentifier { get; set; }

        [Indexed]
        public string ItemIdentifier { get; set; }

        public int TargetBpm { get; set; }
    }
}
