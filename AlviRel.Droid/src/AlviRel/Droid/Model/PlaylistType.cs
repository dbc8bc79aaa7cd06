/*
 * Selects which content provider Playlist queries for its member tracks.
 */
namespace AlviRel.Droid.Model
{
    public enum PlaylistType
    {
        Default = 0,
        GPlay = 1
    }
}
