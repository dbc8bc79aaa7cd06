/*
 * Declares private fields for one part of the partial MusicMixGroupView class: a reference of the
 * view's own type, two buttons and a search view.
 */
using Acr.UserDialogs;
using Plugin.FirebasePushNotification;
using CalneZa.View;
using AlviRel.Model;
using AlviRel.Services;
using AlviRel.View.Basic;
using Xamarin.Forms.Xaml;
// ReSharper disable All
namespace AlviRel.View.NavigationViews
{
    public partial class MusicMixGroupView : DSNavigationView, IWowNavigationView
    {
        /// <summary>
        /// These fields are not assigned here, so they hold null until the class sets them.
        /// </summary>
        private MusicMixGroupView ThisMusicMixGroupView;
        private Xamarin.Forms.Button NewFolderButton;
        private Xamarin.Forms.Button NewPlaylistButton;
        private DSSearchView SearchBar;
    }
}
