/*
 * Builds the music library screen as a tab view whose tabs are built once, in the constructor,
 * from what the library manager reports. Without library access no tabs are set; with it,
 * playlists, titles and albums tabs are added in that order, each only if that category exists.
 */
using System.Collections.Generic;
using AlviRel.Data.Model;
using AlviRel.Helpers;
using AlviRel.View.Basic;
using AlviRel.ViewModel.NavigationViewModels;
using CalneZa.View;
using AlviRel.Data.MusicLibrary;
using Xamarin.Forms;

namespace AlviRel.View.NavigationViews
{
    public class MusicLibraryView : WowTabView, IWowNavigationView
    {
        public bool ShowWowNavigation { get; set; } = true;
        public bool ShowMiniPlayer { get; set; } = true;

        /// <summary>
        /// The optional mix goes unchanged to every tab's view model; null leaves it unset there.
        /// </summary>
        public MusicLibraryView(MusicMix autoAddPlaylist = null)
        {

            // iOS uses its own title translation key.
            if (Device.RuntimePlatform == "iOS")
            {
                Title = "MusicLibraryIOS".Translate();
            }
            else
            {
                Title = "MusicLibrary".Translate();
            }
            StatusBarHeight = 0;

            BarItemTextColor = Color.White;
            BarBackgroundColor = Color.FromHex("#0a3c82");
            BarSelectedBackgroundColor = Color.White;

            // Blocks the constructor until the asynchronous access check finishes; if access is
            // denied, SetItems is never called.
            if (MusicLibraryManager.Instance.HasLibraryAccessAsync().Result)
            {
                List<DSNavigationView> musicLibraryItems = new List<DSNavigationView>();
                if (MusicLibraryManager.Instance.HasPlaylists)
                {
                    // Playlists and albums share one view type, and the lambda picks the
                    // collection; it is passed as a delegate, so loading happens only when
                    // invoked.
                    var playlistView = new MusicLibraryCollectionsView(
                        new MusicLibraryCollectionsViewModel(() => MusicLibraryManager.Instance.LoadRootPlaylists())
                        {
                            Title = "Playlists".Translate(),
                            AutoAddMusicMix = autoAddPlaylist
                        });
                    musicLibraryItems.Add(playlistView);
                }
                if (MusicLibraryManager.Instance.HasTitles)
                {
                    var titlesView = new MusicLibraryTitlesView(new MusicLibraryTitlesViewModel()
                    {
                        AutoAddMusicMix = autoAddPlaylist
                    });
                    musicLibraryItems.Add(titlesView);
                }
                if (MusicLibraryManager.Instance.HasAlbums)
                {
                    var albumsView = new MusicLibraryCollectionsView(
                        new MusicLibraryCollectionsViewModel(() => MusicLibraryManager.Instance.LoadAlbums())
                        {
                            Title = "Albums".Translate(),
                            AutoAddMusicMix = autoAddPlaylist
                        });
                    musicLibraryItems.Add(albumsView);
                }
                // Tabs keep insertion order; with no categories present an empty array is set.
                SetItems(musicLibraryItems.ToArray());
            }
        }
    }
}
