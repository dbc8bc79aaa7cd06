/*
 * Contract for views with settable ShowWowNavigation and ShowMiniPlayer flags.
 */
namespace AlviRel.View.Basic
{
    public interface IWowNavigationView
    {
        bool ShowWowNavigation { get; set; }

        bool ShowMiniPlayer { get; set; }
    }
}
