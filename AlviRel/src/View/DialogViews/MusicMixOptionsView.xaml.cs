/*
 * Code-behind for a dialog that edits a music mix: the mix constructor binds a
 * MusicMixOptionsViewModel and labels or hides the library button depending on access, while title
 * entry events drive name saving and the pen button.
 */
using CalneZa.View;
using Acr.UserDialogs;
using AlviRel.Data.Model;
using AlviRel.Helpers;
using AlviRel.ViewModel.DialogViewModels;
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using AlviRel.Data.MusicLibrary;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;

namespace AlviRel.View.DialogViews
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MusicMixOptionsView : DSNavigationView
    {
        public MusicMixOptionsView()
        {
            InitializeComponent();
        }

        public MusicMixOptionsView(MusicMix musicMix)
        {
            InitializeComponent();

            TitleEntry.On<Xamarin.Forms.PlatformConfiguration.iOS>().SetCursorColor(Color.White);

            BindingContext = new MusicMixOptionsViewModel(musicMix);

            // Result waits synchronously on the async access check; without access the library
            // button is hidden instead of labelled.
            if (MusicLibraryManager.Instance.HasLibraryAccessAsync().Result)
            {
                if (Device.RuntimePlatform == Device.iOS)
                {
                    LibraryButton.Text = "MusicLibraryIOS".Translate();
                }
                else
                {
                    LibraryButton.Text = "MusicLibrary".Translate();
                }
            } 
            else
            {
                LibraryButton.IsVisible = false;
            }
        }

        /// <summary>
        /// Pressing return in the title runs the view model's save command; the null-conditionals
        /// skip it when no MusicMixOptionsViewModel with that command is bound.
        /// </summary>
        void TitleEntry_Completed(System.Object sender, System.EventArgs e)
        {
            (BindingContext as MusicMixOptionsViewModel)?.SaveNameCommand?.Execute(null);
        }

        void TitleEntry_TextChanged(System.Object sender, Xamarin.Forms.TextChangedEventArgs e)
        {
            // Clearing the title disables the pen button.
            PenButton.IsEnabled = e.NewTextValue.Length > 0;
        }

        void Pen_Clicked(System.Object sender, System.EventArgs e)
        {
            // A pen tap focuses the title for editing unless it already has focus.
            if (!TitleEntry.IsFocused)
            {
                TitleEntry.Focus();
            }
        }
    }
}
