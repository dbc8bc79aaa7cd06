/*
 * Names four title kinds with implicit values zero through three.
 */
namespace AlviRel.Data.Database.Model
{
    public enum TitleType
    {
        MusicLibrary,
        AlviRelFile,
        Silence,
        AbsolutePath,
    }
}
