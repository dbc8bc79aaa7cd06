/*
 * Builds a flattened, indented list of a folder tree for a modal folder picker and reports the
 * chosen folder back through an optional TaskCompletionSource. OnAppear puts the root first, then
 * walks its subfolders depth-first, sorted case-insensitively by name, and leaves out the hidden
 * folder together with everything beneath it. Entries whose folder Id matches any highlighted
 * folder are flagged. Selecting or cancelling first pops the modal, then completes the task with
 * the chosen folder or with null. Each row derives its indent from its depth and shows translated
 * labels for the two root folder types.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using AlviRel.Data.Model;
using AlviRel.Helpers;
using AlviRel.Services;
using Xamarin.Forms;
using Acr.UserDialogs;
using CalneZa.Model;

namespace AlviRel.ViewModel.DialogViewModels
{
    public class FolderSelectViewModel : DSNavigationViewModel
    {
        private MusicFolder RootFolder { get; set; }
        private MusicFolder HiddenFolder { get; set; }
        private MusicFolder[] HighlightedFolders { get; set; }

        private TaskCompletionSource<MusicFolder> CompletionSource { get; set; }

        public ICommand SelectCommand { get; private set; }
        public ICommand CancelCommand { get; private set; }

        public FolderSelectViewModel(MusicFolder rootFolder, MusicFolder hiddenFolder = null, MusicFolder[] highlightedFolders = null, TaskCompletionSource<MusicFolder> tcs = null) : base()
        {
            this.RootFolder = rootFolder;
            this.HiddenFolder = hiddenFolder;
            this.HighlightedFolders = highlightedFolders;
            this.CompletionSource = tcs;

            this.SelectCommand = new DSAsyncCommand<FolderTableEntryViewModel>(SelectItem);
            this.CancelCommand = new DSAsyncCommand(Cancel);
        }

        public string Title { get; set; }
        public string Subtitle { get; set; }
        public List<FolderTableEntryViewModel> Folders { get; set; }

        public override void OnAppear()
        {
            base.OnAppear();

            List<FolderTableEntryViewModel> folders = new List<FolderTableEntryViewModel>();

            // The root entry keeps Level 0. Highlighting compares MyFolder.Id rather than object
            // references, and the "== true" turns a null HighlightedFolders array into false.
            folders.Add(new FolderTableEntryViewModel(RootFolder) { IsHighlighted = HighlightedFolders?.Any(x => x.MyFolder.Id == RootFolder.MyFolder.Id) == true });
            folders.AddRange(RecursiveSubgroupsOfMixGroup(RootFolder));

            Folders = folders;
            OnPropertyChanged(nameof(Folders));
        }

        /// <summary>
        /// Returns descendants in depth-first pre-order, so each subfolder is followed at once by
        /// its own descendants and the flat list reads like a tree. Example: a root holding "B" and
        /// "a", where "a" holds "c", yields a(1), c(2), B(1).
        /// </summary>
        private List<FolderTableEntryViewModel> RecursiveSubgroupsOfMixGroup(MusicFolder group, int currentLevel = 0)
        {
            List<FolderTableEntryViewModel> folders = new List<FolderTableEntryViewModel>();

            List<MusicFolder> subgroups = new List<MusicFolder>(group.SubFolders);
            subgroups.Sort((x, y) => x.MyFolder.Name.ToLowerInvariant().CompareTo(y.MyFolder.Name.ToLowerInvariant()));

            foreach (var subgroup in subgroups)
            {
                // This is a reference comparison. Because the recursion runs only inside this
                // branch, the hidden folder's whole subtree is dropped along with it.
                if (subgroup != HiddenFolder)
                {
                    folders.Add(new FolderTableEntryViewModel(subgroup) { Level = currentLevel + 1, IsHighlighted = HighlightedFolders?.Any(x => x.MyFolder.Id == subgroup.MyFolder.Id) == true });

                    List<FolderTableEntryViewModel> innerSubgroups = RecursiveSubgroupsOfMixGroup(subgroup, currentLevel + 1);

                    folders.AddRange(innerSubgroups);
                }
            }

            return folders;
        }

        private async Task SelectItem(FolderTableEntryViewModel vm)
        {
            // The modal is popped before SetResult, so code awaiting the task resumes only after
            // the picker has closed.
            await Close();

            CompletionSource?.SetResult(vm.MixGroup);
        }

        private async Task Cancel()
        {
            await Close();

            CompletionSource?.SetResult(null);
        }

        private async Task Close()
        {
            await NavigationService.Instance.PopModalAsync(true);
        }
    }

    public class FolderTableEntryViewModel
    {
        public MusicFolder MixGroup { get; private set; }

        public FolderTableEntryViewModel(MusicFolder group)
        {
            this.MixGroup = group;
        }

        public int Level { get; set; }

        /// <summary>
        /// Each level indents by 20 units; for example, Level 2 gives 40.
        /// </summary>
        public int Indentation => Level * 20;
        public ImageSource Artwork => ImageSource.FromFile("wowfolder");

        public string Name
        {
            get
            {
                // The downloads and playlists roots show translated labels instead of their stored
                // folder names.
                if (MixGroup.MyFolder.Type == Data.Database.Model.Folder.FolderType.DownloadsRoot)
                {
                    return "MyDownloads".Translate();
                }
                else if (MixGroup.MyFolder.Type == Data.Database.Model.Folder.FolderType.PlaylistsRoot)
                {
                    return "MyPlaylists".Translate();
                }

                return MixGroup.MyFolder.Name;
            }
        }

        public bool IsHighlighted { get; set; }
    }
}
