/*
 * Backs the options sheet for one track of a mix. The constructor finds the mix the track belongs
 * to, builds the display title, duration, target tempo and genre/comment text, and binds each
 * action to a command. Every action first pops this modal and only then opens a follow-up dialog
 * or runs a subscription check. Two parent mixes are kept: RealParentMix is the mix the file was
 * found in, and ParentMix may be redirected to the MyMixx mix holding the same title. The Can*
 * flags combine both. ChildAssignmentRootFolder must be set before RemoveFromFolder runs, because
 * that method dereferences it.
 */
using CalneZa.Model;
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using AlviRel.Data;
using AlviRel.Data.Model;
using AlviRel.Data.Database.Model;
using System.Linq;
using AlviRel.Services;
using AlviRel.Helpers;
using Xamarin.Forms;

namespace AlviRel.ViewModel.DialogViewModels
{
    public class MusicMixFileOptionsViewModel : DSNavigationViewModel
    {
        public bool ShowCollectionOptions { get; set; } = true;
        public bool ShowBpmAndDuration { get; private set; } = true;

        public MusicMixFileOptionsViewModel(MusicMixFile file)
        {
            File = file;
            // Both start as the mix that holds this file. RealParentMix keeps that value even if
            // ParentMix is redirected below.
            RealParentMix = ParentMix = MusicManager.Instance.MusicMixForFile(file);

            // For a folder-private group, look for a MyMixx file with the same title id. If one
            // exists and resolves to a mix, ParentMix points there so tempo and pause act on that
            // mix. Otherwise the "??" keeps the original mix.
            if (ParentMix?.Group.Type == TitleGroup.GroupType.FolderPrivateTitleGroup)
            {
                var myMixxFile = MusicManager.Instance.SearchMyMixxFiles(null).FirstOrDefault(x => x.Title.Id == file.Title.Id);
                if(myMixxFile != null)
                {
                    ParentMix = MusicManager.Instance.MusicMixForFile(myMixxFile) ?? ParentMix;
                }
            }

            AddToPlaylistCommand = new DSAsyncCommand(AddToPlaylist);
            MoveToFolderCommand = new DSAsyncCommand(MoveToFolder);
            RemoveFromFolderCommand = new DSAsyncCommand(RemoveFromFolder);
            TargetBpmCommand = new DSAsyncCommand(TargetBpm);
            PauseCommand = new DSAsyncCommand(Pause);
            DeleteCommand = new DSAsyncCommand(Delete);
            CancelCommand = new DSAsyncCommand(Close);
            CommentCommand = new DSAsyncCommand(UserComment);

            // Silence entries show only their name. Returning here leaves Duration at 0 and
            // BpmString, Genre and Comment null.
            if (file.Title.Type == TitleType.Silence)
            {
                Title = file.Title.TitleName;
                ShowBpmAndDuration = false;
                return;
            }

            // Example: TitleNo 3, artist "A" and name "B" give "03  A - B". With TitleNo 0 and no
            // artist the result is just "B". "D2" pads single digits only, so 123 stays "123".
            Title = "";
            var tn = File.TitleNo;
            if (tn > 0)
            {
                Title += tn.ToString("D2") + "  ";
            }
            if (File.Title.Artist != null)
            {
                Title += File.Title.Artist + " - ";
            }
            if (File.Title.TitleName != null)
            {
                Title += File.Title.TitleName;
            }

            Duration = File.Title.Duration;

            // The tempo is keyed by the group id of ParentMix (null when no mix was found), the
            // title id and the source URI. Zero or a negative value means no target, so BpmString
            // stays null.
            var tempo = TempoManager.Instance.GetTargetTempo(ParentMix?.Group.Id, File.Title.Id, File.SourceUri);
            BpmString = tempo > 0 ? tempo.ToString() : null;

            // The extra info block appears when either genre or info is non-empty. The separator
            // between them needs both (see ShowAdditionalInfoSeparator).
            if (!string.IsNullOrEmpty(File.Title.Genre) || !string.IsNullOrEmpty(File.Title.Info))
            {
                ShowAdditionalInfo = true;
                Genre = File.Title.Genre;
                Comment = File.Title.Info;
            }
        }

        MusicFolder _childAssignmentRootFolder;
        MusicMixFile File { get; set; }
        MusicMix RealParentMix { get; set; }
        MusicMix ParentMix { get; set; }

        public ICommand AddToPlaylistCommand { get; set; }
        public ICommand MoveToFolderCommand { get; set; }
        public ICommand RemoveFromFolderCommand { get; set; }
        public ICommand TargetBpmCommand { get; set; }
        public ICommand PauseCommand { get; set; }
        public ICommand DeleteCommand { get; set; }
        public ICommand CancelCommand { get; set; }
        public ICommand CommentCommand { get; set; }
        /// <summary>
        /// Setting the root recomputes the folder message from how many folders under it contain
        /// this title. A count of 0 or a null root leaves the message null, and 2 folders replace
        /// "{x}" with "2". The message notification is raised in every case, so a cleared value
        /// also reaches the view.
        /// </summary>
        public MusicFolder ChildAssignmentRootFolder
        {
            get => _childAssignmentRootFolder;
            set
            {
                _childAssignmentRootFolder = value;
                OnPropertyChanged("ChildAssignmentRootFolder");

                NumberOfFoldersMessage = null;
                if(value != null)
                {
                    int folderCount = _childAssignmentRootFolder.FoldersContainingTitleInPrivateMix(File.Title, true).Length;
                    if(folderCount > 0)
                    {
                        NumberOfFoldersMessage = StringAdditions.Translate("TitleFolderNumberInfo").Replace("{x}", folderCount.ToString("d"));
                    }
                }
                
                OnPropertyChanged("NumberOfFoldersMessage");
            }
        }

        public string Title { get; private set; }
        public double Duration { get; private set; }
        public string BpmString { get; private set; }
        public bool ShowAdditionalInfo { get; private set; } = false;
        public bool ShowAdditionalInfoSeparator => !string.IsNullOrEmpty(Genre) && !string.IsNullOrEmpty(Comment);
        public string Genre { get; private set; } = null;
        public string Comment { get; private set; } = null;
        public bool CanAddToPlaylist => File.Title.Type != TitleType.Silence;
        /// <summary>
        /// ParentMix may be the redirected mix, but the group type comes from RealParentMix, so a
        /// file opened from a folder-private group never offers a tempo change.
        /// </summary>
        public bool CanChangeTargetBpm => ParentMix != null && RealParentMix?.Group.Type != TitleGroup.GroupType.FolderPrivateTitleGroup && File.Title.Type != TitleType.Silence;
        public bool CanAddPause => ShowCollectionOptions && RealParentMix?.Group.Type != TitleGroup.GroupType.FolderPrivateTitleGroup && File.Title.Type != TitleType.Silence;
        /// <summary>
        /// In a Playlist group only silence entries may be deleted. Folder-private entries can
        /// never be deleted here.
        /// </summary>
        public bool CanDelete => ShowCollectionOptions && RealParentMix?.Group.Type != TitleGroup.GroupType.FolderPrivateTitleGroup && (ParentMix?.Group.Type != TitleGroup.GroupType.Playlist || File.Title.Type == TitleType.Silence);
        public bool CanRemoveFromFolder => ShowCollectionOptions && RealParentMix?.Group.Type == TitleGroup.GroupType.FolderPrivateTitleGroup;
        public bool CanComment => File.Title.Type != TitleType.Silence;
        public string NumberOfFoldersMessage { get; set; } = null;

        async Task AddToPlaylist()
        {
            await Close();
            // The subscription is checked only when ParentMix is known and is not MyMixx. With a
            // null ParentMix the comparison with false fails, so the dialog opens without a check.
            if (ParentMix?.IsMyMixx == false && !SubscriptionHelper.CheckActiveSubscription())
                return;

            await DialogService.Instance.ShowAddToCustomPlaylistDialogAsync(new[] { File.Title }, null);
        }

        async Task MoveToFolder()
        {
            await Close();
            await DialogService.Instance.ShowAddMusicMixFileToFolderDialogAsync(ChildAssignmentRootFolder, File);
        }

        async Task RemoveFromFolder()
        {
            await Close();
            // Looks for the folder directly holding the file under the root. If none is found,
            // nothing else happens after the sheet closes.
            var parentFolder = ChildAssignmentRootFolder.SearchParentFolderOfFile(File);
            if(parentFolder != null)
            {
                await DialogService.Instance.ShowMusicMixFileConfirmRemoveFromFolderDialogAsync(parentFolder, File);
            }
        }

        async Task TargetBpm()
        {
            await Close();

            if (ParentMix != null)
            {
                await DialogService.Instance.ShowTargetTempoDialogAsync(ParentMix.Group.Id, File.Title.Id, Title);
            }
        }

        async Task Pause()
        {
            await Close();

            if (!SubscriptionHelper.CheckActiveSubscription())
                return;

            // The pause goes right after this file: a file at index 2 yields insert position 3.
            if (ParentMix != null && ParentMix.MusicFiles.Contains(File))
            {
                var childIdx = ParentMix.MusicFiles.IndexOf(File) + 1;
                await DialogService.Instance.ShowMusicMixInsertPauseDialogAsync(ParentMix, childIdx);
            }
        }

        public async Task Delete()
        {
            await Close();

            if (!SubscriptionHelper.CheckActiveSubscription())
                return;

            if (ParentMix != null && ParentMix.MusicFiles.Contains(File))
            {
                // Custom playlist entries and silence entries are removed at once. Any other entry
                // goes through a confirmation dialog instead.
                if (ParentMix.Group.Type == TitleGroup.GroupType.CustomPlaylist || File.Title.Type == TitleType.Silence)
                    await ParentMix.RemoveMusicMixFileAsync(File, true);
                else
                    await DialogService.Instance.ShowMusicMixFileConfirmDeleteDialogAsync(ParentMix, File);
            }
        }

        public async Task UserComment()
        {
            await Close();

            await DialogService.Instance.ShowMusicMixFileDefaultUserCommentDialog(File, Title);
        }

        /// <summary>
        /// Pops the top modal page, which is this sheet, with animation.
        /// </summary>
        private async Task Close()
        {
            await NavigationService.Instance.PopModalAsync(true);
        }
    }
}
