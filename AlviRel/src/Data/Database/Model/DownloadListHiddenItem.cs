/*
 * SQLite row holding a download identifier; the primary key keeps identifiers unique.
 */
using SQLite;

namespace AlviRel.Data.Database.Model
{
    public class DownloadListHiddenItem
    {
        [PrimaryKey]
        public string DownloadId { get; set; }
    }
}
