/*
 * Names three playlist source kinds with implicit values zero through two.
 */
namespace AlviRel.Model.Legacy.Playlists
{
    public enum SourceType
    {
        MusicLibrary,
        AbsoluteFile,
        AlviRelFile
    }
}
