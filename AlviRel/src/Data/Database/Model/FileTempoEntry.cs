/*
 * SQLite row storing one BPM value per item identifier, keyed by identifier.
 */
using SQLite;

namespace AlviRel.Data.Database.Model
{
    public class FileTempoEntry
    {
        [PrimaryKey]
        public string ItemIdentifier { get; set; }

        public int FileBpm { get; set; }
    }
}
