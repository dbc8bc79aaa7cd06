/*
 * Shows the tracks and subfolders of one music folder, with a search bar and a new-folder button.
 * The constructor that takes a folder builds the view model, sets the title and picks a row
 * template for each entry type; each time the page appears, search focus is dropped and the layout
 * is adjusted for narrow screens.
 */
using CalneZa.View;
using AlviRel.Data;
using AlviRel.Data.Model;
using AlviRel.Helpers;
using AlviRel.View.Basic;
using AlviRel.ViewModel;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace AlviRel.View
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MyMixxTracksView : DSNavigationView, IWowNavigationView
    {
        public bool ShowWowNavigation { get; set; } = true;
        public bool ShowMiniPlayer { get; set; } = true;

        public MyMixxTracksView()
        {
            InitializeComponent();
        }

        public MyMixxTracksView(MusicFolder parentFolder, MusicMix autoAddPlaylist = null, string filterString = null)
        {
            InitializeComponent();

            BindingContext = new MyMixxTracksViewModel(parentFolder, autoAddPlaylist, filterString);
            // Rows are matched to templates by their view model's type name, so these keys must
            // equal those class names exactly.
            ListView.ItemTemplates = new DSTypeNameDataTemplateDictionary { { "MusicMixFileTableEntryViewModel", new DataTemplate(CreateTrackItemView) }, { "MusicSubFolderTableEntryViewModel", new DataTemplate(CreateFolderItemView) } };
            StatusBarHeight = 0; //Stretch to top

            // The root folder gets a translated fixed title; any other folder shows its own name.
            if (parentFolder == MusicManager.Instance.MyMixxRootFolder)
            {
                Title = "MyMixxTracks".Translate();
            }
            else
            {
                Title = parentFolder.MyFolder.Name;
            }
        }

        public override void OnAppear()
        {
            base.OnAppear();
            SearchBar.Unfocus();

            // On pages under 450 units wide the button font shrinks to 15, and nothing here
            // restores it on wider pages.
            if (Width < 450)
            {
                NewFolderButton.FontSize = 15;
            }
        }
    }
}
