/*
 * Enumerates the two kinds of history entry, with implicit values zero and one.
 */
namespace AlviRel.Data.Database.Model;

public enum HistoryEntryType
{
    TitleGroup,
    MusicLibraryCollection,
}
