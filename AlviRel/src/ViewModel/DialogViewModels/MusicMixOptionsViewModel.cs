/*
 * Backs the options sheet for a whole mix: rename, add titles from downloads, MyMixx, playlists or
 * the library, copy its titles into a playlist, change cover, move, insert a pause, delete and
 * comment. Every action except SaveName and Close first pops the sheet. Some actions then require
 * an active subscription before opening the next page or dialog. While visible, the sheet listens
 * to MusicManager's MixesChangedEvent so that a rename made elsewhere refreshes Name. OnAppear and
 * OnDisappear pair the subscribe and unsubscribe, so the handler does not outlive the sheet.
 */
using System;
using System.Threading.Tasks;
using AlviRel.Data.Model;
using System.Windows.Input;
using CalneZa.Model;
using AlviRel.Data;
using Xamarin.Forms;
using AlviRel.Data.Database.Model;
using System.Linq;
using AlviRel.ViewModel.NavigationViewModels;
using AlviRel.Services;
using AlviRel.Helpers;
using Acr.UserDialogs;

namespace AlviRel.ViewModel.DialogViewModels
{
    public class MusicMixOptionsViewModel : DSNavigationViewModel
    {
        public MusicMixOptionsViewModel(MusicMix musicMix)
        {
            Mix = musicMix;
            Name = Mix.Name;

            CloseCommand = new DSAsyncCommand(Close);
            SaveNameCommand = new DSAsyncCommand(SaveName);
            AddFromDownloadsCommand = new DSAsyncCommand(AddFromDownloads);
            AddFromMyMixxCommand = new DSAsyncCommand(AddFromMyMixx);
            AddFromPlaylistsCommand = new DSAsyncCommand(AddFromPlaylists);
            AddFromLibraryCommand = new DSAsyncCommand(AddFromLibrary);
            AddToPlaylistCommand = new DSAsyncCommand(AddToPlaylist);
            CoverCommand = new DSAsyncCommand(Cover);
            MoveCommand = new DSAsyncCommand(Move);
            PauseCommand = new DSAsyncCommand(Pause);
            DeleteCommand = new DSAsyncCommand(Delete);
            CommentCommand = new DSAsyncCommand(UserComment);
        }

        public override void OnAppear()
        {
            base.OnAppear();
            MusicManager.Instance.MixesChangedEvent += MixesChangedEvent;
        }
        public override void OnDisappear()
        {
            base.OnDisappear();
            MusicManager.Instance.MixesChangedEvent -= MixesChangedEvent;
        }
        private void MixesChangedEvent(object sender, MusicManager.MusicMixesChangedEventArgs e)
        {
            // The event may be raised off the UI thread, so the update is marshalled to the main
            // thread. Only a change to this exact mix instance refreshes Name, and doing so
            // overwrites any unsaved edit in the field.
            Device.BeginInvokeOnMainThread(() => {
                if (e.Mix == Mix)
                {
                    Name = Mix.Name;
                    OnPropertyChanged("Name");
                }
            });
        }

        MusicMix Mix { get; set; }
        string _name;

        public ICommand CloseCommand { get; set; }
        public ICommand SaveNameCommand { get; set; }
        public ICommand CommentCommand { get; set; }
        public ICommand AddFromDownloadsCommand { get; set; }
        public ICommand AddFromMyMixxCommand { get; set; }
        public ICommand AddFromPlaylistsCommand { get; set; }
        public ICommand AddFromLibraryCommand { get; set; }
        public ICommand AddToPlaylistCommand { get; set; }
        public ICommand CoverCommand { get; set; }
        public ICommand MoveCommand { get; set; }
        public ICommand PauseCommand { get; set; }
        public ICommand DeleteCommand { get; set; }

        public string Name
        {
            // A null backing field falls back to the mix's current name. The setter raises only
            // CanSaveName, not Name itself.
            get => _name ?? (_name = Mix.Name);
            set
            {
                _name = value;
                OnPropertyChanged("CanSaveName");
            }
        }

        /// <summary>
        /// True only for a non-empty name that differs from the stored one by ordinal comparison.
        /// For example, "Run" against "run" can be saved.
        /// </summary>
        public bool CanSaveName => !string.IsNullOrEmpty(Name) ? !Name.Equals(Mix?.Name) : false;
        public bool CanAddTitles => Mix.Group.Type == TitleGroup.GroupType.CustomPlaylist;
        public bool CanChangeCover => Mix.Group.Type == TitleGroup.GroupType.CustomPlaylist || Mix.Group.Type == TitleGroup.GroupType.MyMixx;
        public bool CanAddToPlaylist => Mix.Group.Type != TitleGroup.GroupType.CustomPlaylist;
        public bool CanAddPause => false;

        public async Task SaveName()
        {
            // An invalid name shows an error toast and stops. A valid name is awaited through the
            // rename and then confirmed by a toast. The sheet stays open in both cases.
            if (Name.Length > 0 && !Mix.Name.Equals(Name))
            {
                if (!MusicManager.ValidateMixName(Name))
                {
                    UserDialogs.Instance.Toast(new ToastConfig(StringAdditions.Translate("NameWrongChar"))
                    {
                        BackgroundColor = Xamarin.Forms.Color.FromHex("#77000000"),
                        MessageTextColor = Xamarin.Forms.Color.White,
                        Position = ToastPosition.Top
                    });
                    return;
                }
                else
                {
                    await MusicManager.Instance.RenameMusicMix(Mix, Name);
                    UserDialogs.Instance.Toast(new ToastConfig(StringAdditions.Translate("SavedSuccessfully"))
                    {
                        BackgroundColor = Xamarin.Forms.Color.FromHex("#77000000"),
                        MessageTextColor = Xamarin.Forms.Color.White,
                        Position = ToastPosition.Top
                    });
                }
            }
        }

        public async Task Close()
        {
            await NavigationService.Instance.PopModalAsync(true);
        }

        public async Task AddFromDownloads()
        {
            await Close();
            if(!SubscriptionHelper.CheckActiveSubscription())
                return;
            // AutoAddMusicMix tells the opened downloads page which mix picked titles should be
            // added to.
            NavigationService.Instance.MusicMixGroup(new MusicMixGroupViewModel(MusicManager.Instance.Downloads) { AutoAddMusicMix = Mix }, true);
        }

        public async Task AddFromMyMixx()
        {
            await Close();
            // Unlike the other add sources, MyMixx is not gated by a subscription check.
            NavigationService.Instance.MyMixxTracks(true, Mix);
        }

        public async Task AddFromPlaylists()
        {
            await Close();
            if(!SubscriptionHelper.CheckActiveSubscription())
                return;
            NavigationService.Instance.MusicMixGroup(new MusicMixGroupViewModel(MusicManager.Instance.Playlists) { AutoAddMusicMix = Mix }, true);
        }

        public async Task AddFromLibrary()
        {
            await Close();
            if(!SubscriptionHelper.CheckActiveSubscription())
                return;
            NavigationService.Instance.MusicLibrary(true, Mix);
        }

        public async Task AddToPlaylist()
        {
            await Close();

            if (!SubscriptionHelper.CheckActiveSubscription())
                return;

            // An empty mix opens nothing. Otherwise every title is passed along with the mix name.
            if (Mix.MusicFiles.Count > 0)
                await DialogService.Instance.ShowAddToCustomPlaylistDialogAsync(Mix.MusicFiles.Select(x => x.Title).ToArray(), Mix.Name);
        }

        public async Task Cover()
        {
            await Close();
            await DialogService.Instance.ShowMusicMixCoverDialogAsync(Mix);
        }

        public async Task Move()
        {
            await Close();
            await DialogService.Instance.ShowMusicMixMoveDialogAsync(Mix);
        }

        public async Task Pause()
        {
            await Close();

            if (!SubscriptionHelper.CheckActiveSubscription())
                return;

            // Passing the track count as the position appends the pause: with 5 tracks it is
            // inserted at index 5.
            await DialogService.Instance.ShowMusicMixInsertPauseDialogAsync(Mix, Mix.MusicFiles.Count);
        }

        public async Task Delete()
        {
            await Close();
            await DialogService.Instance.ShowMusicMixConfirmDeleteDialogAsync(Mix);
        }

        public async Task UserComment()
        {
            await Close();

            await DialogService.Instance.ShowMusicMixCommentDialog(Mix);
        }
    }
}
