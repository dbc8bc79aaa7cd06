/*
 * SQLite row holding one collection identifier, unique through the primary key.
 */
using SQLite;

namespace AlviRel.Data.Database.Model
{
    public class MusicLibraryHiddenCollection
    {
        [PrimaryKey]
        public string CollectionIdentifier { get; set; }
    }
}
