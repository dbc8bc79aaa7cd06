/*
 * SQLite row holding one title identifier, unique through the primary key.
 */
using SQLite;

namespace AlviRel.Data.Database.Model
{
    public class MusicLibraryHiddenTitle
    {
        [PrimaryKey]
        public string Identifier { get; set; }
    }
}
