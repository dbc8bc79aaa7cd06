/*
 * Builds and shows the app's dialogs, prompts, toasts, modal views and one-time hints, then
 * carries out what the user chose by calling the music, tempo, library, push and account services.
 * Every public method is a complete flow: it gathers localized strings, shows a WowDialog,
 * WowPrompt, UserDialogs prompt or a modal view, compares the returned button text with those
 * strings, and then calls the matching manager. Shared state lives in
 * Application.Current.Properties, where string keys record which info screens, tutorials, push
 * requests or push messages have already been shown. Most flows reach the UI through
 * Application.Current.MainPage and only act when it is a MainPage. Tempo input from any prompt is
 * accepted only when it lies strictly between MIN_TEMPO and MAX_TEMPO.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Acr.UserDialogs;
using CalneZa.View;
using AlviRel.Helpers;
using AlviRel.View.DialogViews;
using AlviRel.Data.Model;
using AlviRel.View.Basic;
using AlviRel.View;
using AlviRel.Data.Database.Model;
using AlviRel.ViewModel.DialogViewModels;
using Xamarin.Essentials;
using AlviRel.Data;
using System.Drawing;
using AlviRel.Data.MusicLibrary;
using AlviRel.Data.API.Service;

namespace AlviRel.Services
{
    /// <summary>
    /// Callers reach the shared object through Instance. The constructor is public, so other
    /// instances can be made, and each one has its own WelcomeScreenDismissed subscribers.
    /// </summary>
    public class DialogService
    {
        /// <summary>
        /// Result of ShowBpmRangeSelectionDialogAsync. A chosen range sets SelectedRange. The "all"
        /// choice leaves SelectedRange null and UserCancelled false. A dismissed dialog sets only
        /// UserCancelled.
        /// </summary>
        public class BpmRangeSelectionResult
        {
            /// <summary>
            /// Item1 is the lower BPM bound and Item2 the upper one, for example (80, 120).
            /// </summary>
            public Tuple<int, int> SelectedRange { get; set; }
            public bool UserCancelled { get; set; }
        }

        /// <summary>
        /// Lazy&lt;T&gt; with the default constructor is thread-safe by default, so the factory
        /// runs once even if several threads read Instance first.
        /// </summary>
        private static readonly Lazy<DialogService> _sharedDialogService = new Lazy<DialogService>(() => { return new DialogService(); });
        public static DialogService Instance => _sharedDialogService.Value;

        public DialogService()
        {
        }

        /// <summary>
        /// Returns MainPage without a type check, so callers get whatever page is currently the
        /// root.
        /// </summary>
        public Page CurrentPage
        {
            get
            {
                return Application.Current.MainPage;
            }
        }

        /// <summary>
        /// Raised only after the welcome view has been dismissed from the MainPage, with null event
        /// args. If MainPage is not a MainPage when ShowWelcomeScreen runs, the event is never
        /// raised.
        /// </summary>
        public event EventHandler WelcomeScreenDismissed;
        /// <summary>
        /// Chooses the welcome layout from the page's current size and pushes it as a modal without
        /// animation. Dismissal is driven by the view's own ShouldDisappear event, not by this
        /// method returning.
        /// </summary>
        public async Task ShowWelcomeScreen()
        {
            WelcomeSplashViewBase welcomeView;
            var currentPage = Application.Current.MainPage;

            if (currentPage is MainPage mainPage)
            {
                // Landscape check: a page 800 wide and 400 high selects the widescreen variant. A
                // square or portrait page gets the standard view.
                if (mainPage.Height < mainPage.Width)
                    welcomeView = new WelcomeSplashViewWidescreen();
                else
                    welcomeView = new WelcomeSplashView();

                // The handler may fire off the UI thread, so dismissal and the event are
                // marshalled to the main thread. The event fires only after DismissModalView
                // completes.
                welcomeView.ShouldDisappear += (a, b) => {
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        await mainPage.DismissModalView(welcomeView);
                        WelcomeScreenDismissed?.Invoke(this, null);
                    });
                };

                await mainPage.PushModalView(welcomeView, animated: false);
            }
        }

        /**
         *  Mein Bereich
         */
        public async Task ShowShopAccountDialog()
        {
            // Pushes the account view on DSAlertView's default navigation page rather than on
            // MainPage, as the other modal flows do.
            var accountView = new AccountView();
            await DSAlertView.DefaultNavigationPage.PushModalView(accountView, true);
            // The tap-outside flag is cleared only after the push has completed. Until then,
            // whatever value the navigation page had still applies.
            DSAlertView.DefaultNavigationPage.DismissModalOnTapOutside = false;
        }

        /**
         *  Music Folder
         */
        public async Task<MusicFolder> ShowNewSubgroupDialogAsync(MusicFolder parentGroup)
        {
            // Without an active subscription the flow stops before any prompt and returns null,
            // the same result as a cancelled prompt.
            if (!SubscriptionHelper.CheckActiveSubscription())
                return null;

            var nameResult = await UserDialogs.Instance.PromptAsync(new PromptConfig()
            {
                InputType = InputType.Name,
                CancelText = StringAdditions.Translate("Cancel"),
                OkText = StringAdditions.Translate("OK"),
                Title = StringAdditions.Translate("NewFolder"),
                Message = StringAdditions.Translate("NewFolderMessage")
            });
            // Cancelling or confirming an empty name both yield null, so callers only have to
            // handle one "nothing created" case.
            if (!nameResult.Ok || nameResult?.Text.Length == 0)
                return null;

            // Names are checked with the same rule used for mix names. A rejected name produces a
            // bottom toast and no folder.
            if (!MusicManager.ValidateMixName(nameResult.Text))
            {
                ToastConfig infoConfig = new ToastConfig(StringAdditions.Translate("NameWrongChar"));
                // ARGB colour with alpha 119 of 255, roughly 47% opaque black behind white text.
                // The same styling is repeated for every toast in this class.
                infoConfig.SetBackgroundColor(System.Drawing.Color.FromArgb(119, 0, 0, 0));
                infoConfig.SetMessageTextColor(System.Drawing.Color.White);
                infoConfig.SetPosition(ToastPosition.Bottom);
                UserDialogs.Instance.Toast(infoConfig);
                return null;
            }

            // Duplicate check covers only the direct subfolders of parentGroup. string.Equals is
            // ordinal and case-sensitive, so "Rock" and "rock" count as different names.
            var groupExists = parentGroup.SubFolders.Where(x => x.MyFolder.Name.Equals(nameResult.Text)).Any();
            if (groupExists)
            {
                var ok_title = StringAdditions.Translate("OK");
                // The OK-only alert is passed false as its last argument and its result is
                // ignored. It only informs the user before null is returned.
                var okResult = await WowDialog.ShowActionsAlertAsync(StringAdditions.Translate("FolderAlreadyExists"), null, new string[] { ok_title }, (OnPlatform<string>)Application.Current.Resources["BookBoldFont"], (OnPlatform<string>)Application.Current.Resources["BookFont"], false);
                return null;
            }

            // Only a valid, unique name reaches this point. The created folder comes back to the
            // caller.
            return await MusicManager.Instance.CreateEmptyMixGroup(nameResult.Text, parentGroup);
        }

        /// <summary>
        /// Offers move and delete only for folders of type Sub. Any other folder type returns
        /// without showing anything.
        /// </summary>
        public async Task ShowMusicMixFolderOptionsDialogAsync(MusicFolder mixGroup)
        {
            if (mixGroup.MyFolder.Type == Folder.FolderType.Sub)
            {
                var move_title = StringAdditions.Translate("MoveToFolder");
                var delete_title = StringAdditions.Translate("Delete");
                var result = await WowDialog.ShowActionsAlertAsync(mixGroup.MyFolder.Name, null, new string[] { move_title, delete_title }, titleFont: (OnPlatform<string>)Application.Current.Resources["BookBoldFont"], subtitleFont: (OnPlatform<string>)Application.Current.Resources["BookFont"]);
                // A dismissed dialog gives null, and result?.Equals(...) == true turns that into
                // false, so neither branch runs.
                if (result?.Equals(move_title) == true)
                {
                    await ShowMusicFolderMoveDialogAsync(mixGroup);
                }
                else if (result?.Equals(delete_title) == true)
                {
                    // Only empty folders are deleted. A folder with content shows a toast and is
                    // left unchanged.
                    if (mixGroup.IsEmpty)
                    {
                        await MusicManager.Instance.DeleteMusicFolder(mixGroup);
                    }
                    else
                    {
                        ToastConfig infoConfig = new ToastConfig(StringAdditions.Translate("DeleteFolderNotEmpty"));
                        infoConfig.SetBackgroundColor(System.Drawing.Color.FromArgb(119, 0, 0, 0));
                        infoConfig.SetMessageTextColor(System.Drawing.Color.White);
                        infoConfig.SetPosition(ToastPosition.Bottom);
                        UserDialogs.Instance.Toast(infoConfig);
                    }
                }
            }
        }

        /// <summary>
        /// Moves a folder within the tree that holds it. The picker is limited to the root that
        /// contains the folder, so a folder cannot be moved across the Downloads, MyMixx and
        /// Playlists trees.
        /// </summary>
        public async Task ShowMusicFolderMoveDialogAsync(MusicFolder folder)
        {
            var oldParent = MusicManager.Instance.SearchParentFolderOfFolder(folder);
            // A folder with no parent, such as a root, cannot be moved, so the method exits before
            // opening the picker.
            if (oldParent == null)
                return;

            MusicFolder rootFolder;
            // Root resolution order: Downloads first, then MyMixxRootFolder, searched recursively.
            // Anything found in neither falls back to Playlists.
            if (MusicManager.Instance.Downloads.ContainsSubFolder(folder, recursiveSearch:true))
                rootFolder = MusicManager.Instance.Downloads;
            else if (MusicManager.Instance.MyMixxRootFolder.ContainsSubFolder(folder, recursiveSearch: true))
                rootFolder = MusicManager.Instance.MyMixxRootFolder;
            else
                rootFolder = MusicManager.Instance.Playlists;

            // The folder itself is passed as the fourth argument along with the chosen root.
            var newParent = await FolderSelectView.ShowDialogAsync(folder.MyFolder.Name, StringAdditions.Translate("MoveToSubtitle"), rootFolder, folder);

            // No-op when the picker is cancelled, when the same parent is picked, or when the
            // folder is picked as its own target.
            if (newParent != null && newParent != oldParent && newParent != folder)
            {
                // Removal happens before the add, so the folder is never listed under two parents.
                // Both calls pass true.
                await oldParent.RemoveSubFolder(folder, true);
                await newParent.AddSubFolder(folder, true);
            }
        }

        /**
         *  Playlist
         */
        public async Task ShowMusicMixOptionsDialogAsync(MusicMix mix)
        {
            // Opens the mix options as a modal on MainPage. Nothing happens if the root page is of
            // another type.
            var page = Application.Current.MainPage;
            if (page is MainPage mainPage)
            {
                var optionsView = new MusicMixOptionsView(mix);
                await mainPage.PushModalView(optionsView);
                mainPage.DismissModalOnTapOutside = false;
            }
        }
        /// <summary>
        /// Lets the user pick a photo and stores it as the mix cover. The bytes go through
        /// RenderSquareArtwork before SetCover and are labelled "jpg".
        /// </summary>
        public async Task ShowMusicMixCoverDialogAsync(MusicMix mix)
        {
            try
            {
                var photo = await MediaPicker.PickPhotoAsync();
                // A null photo ends the method quietly, with no toast.
                if (photo != null)
                {
                    // The picked stream is copied fully into memory because RenderSquareArtwork
                    // takes a byte array. Both streams are disposed by the using blocks.
                    using (var photoStream = await photo.OpenReadAsync())
                    using (var jpgStream = new System.IO.MemoryStream())
                    {
                        await photoStream.CopyToAsync(jpgStream);
                        var coverBytes = ArtworkManager.RenderSquareArtwork(jpgStream.ToArray());
                        await mix.SetCover(coverBytes, "jpg");
                    }
                }
            }
            catch (Exception ex)
            {
                ExceptionHandler.LogException(ex, false);
                var errorConfig = new ToastConfig(StringAdditions.Translate("CoverError"));
                errorConfig.SetBackgroundColor(System.Drawing.Color.FromArgb(119, 0, 0, 0));
                errorConfig.SetMessageTextColor(System.Drawing.Color.White);
                errorConfig.SetPosition(ToastPosition.Bottom);
                UserDialogs.Instance.Toast(errorConfig);
            }
        }

        /// <summary>
        /// Asks the user to confirm adding one item to mix and returns whether they confirmed. The
        /// mix is changed only when they did.
        /// </summary>
        public async Task<bool> ShowAddItemToMusicMixDialogAsync(MusicMix mix, MusicMixFile item)
        {
            var ok_title = StringAdditions.Translate("AddToPlaylist");
            var existingMix = MusicManager.Instance.MusicMixForFile(item);
            // When the item already belongs to a mix, a new MusicMixFile built from the same Title
            // is added instead of that existing instance.
            if (existingMix != null)
                item = new MusicMixFile(item.Title);
            // The confirm dialog shows the mix name as title and the track name as subtitle.
            var result = await WowDialog.ShowActionAlertAsync(mix.Name, item.Title.TitleName, ok_title, (OnPlatform<string>)Application.Current.Resources["BookBoldFont"], (OnPlatform<string>)Application.Current.Resources["BookFont"]);
            if (result)
                await mix.AddMusicMixFileAsync(item);
            return result;
        }

        /// <summary>
        /// The two follow-up choices offered after an item has been added to a playlist.
        /// </summary>
        public enum PlaylistAddItemSuccessAction
        {
            AddAnotherItem,
            BackToPlaylist
        }

        /// <summary>
        /// Any answer other than the "add another" button, including a dismissed dialog, maps to
        /// BackToPlaylist.
        /// </summary>
        public async Task<PlaylistAddItemSuccessAction> ShowAddItemToMusicMixSuccessDialogAsync(MusicMix mix)
        {
            var successTitle = StringAdditions.Translate("PlaylistItemAdded");
            var anotherTitle = StringAdditions.Translate("AddFurtherItem");
            var backToTitle = StringAdditions.Translate("BackToPlaylist");
            var result = await WowDialog.ShowActionsAlertAsync(mix.Name, successTitle, new string[] { anotherTitle, backToTitle }, (OnPlatform<string>)Application.Current.Resources["BookBoldFont"], (OnPlatform<string>)Application.Current.Resources["BookFont"], false);
            if (result?.Equals(anotherTitle) == true)
                return PlaylistAddItemSuccessAction.AddAnotherItem;
            return PlaylistAddItemSuccessAction.BackToPlaylist;
        }

        /// <summary>
        /// Prompts for a playlist name and creates an empty mix under parentGroup. Unlike the
        /// folder flow, there is no subscription check here.
        /// </summary>
        public async Task<MusicMix> ShowNewMusicMixDialogAsync(MusicFolder parentGroup)
        {
            var nameResult = await UserDialogs.Instance.PromptAsync(new PromptConfig()
            {
                InputType = InputType.Name,
                CancelText = StringAdditions.Translate("Cancel"),
                OkText = StringAdditions.Translate("OK"),
                Message = StringAdditions.Translate("NewPlaylistNamePrompt")
            });
            // Cancelled or empty input returns null before any validation.
            if (!nameResult.Ok || nameResult?.Text.Length == 0)
                return null;

            if (!MusicManager.ValidateMixName(nameResult.Text))
            {
                ToastConfig infoConfig = new ToastConfig(StringAdditions.Translate("NameWrongChar"));
                infoConfig.SetBackgroundColor(System.Drawing.Color.FromArgb(119, 0, 0, 0));
                infoConfig.SetMessageTextColor(System.Drawing.Color.White);
                infoConfig.SetPosition(ToastPosition.Bottom);
                UserDialogs.Instance.Toast(infoConfig);
                return null;
            }

            // A name already used in parentGroup does not block creation. The user is warned and
            // may still create it through the dialog's single button.
            var mixExists = parentGroup.MusicMixWithName(nameResult.Text) != null;
            if (mixExists)
            {
                var ok_title = StringAdditions.Translate("NewPlaylist");
                var result = await WowDialog.ShowActionsAlertAsync(StringAdditions.Translate("PlaylistAlreadyExists"), null, new string[] { ok_title }, (OnPlatform<string>)Application.Current.Resources["BookBoldFont"], (OnPlatform<string>)Application.Current.Resources["BookFont"], true);
                // Only dismissing the warning aborts. Choosing the NewPlaylist button continues,
                // and a mix with the duplicate name is created.
                if (result == null)
                    return null;
            }

            return await MusicManager.Instance.CreateEmptyMix(nameResult.Text, parentGroup);
        }

        /// <summary>
        /// Moves a mix to another folder. Mixes inside Downloads stay within Downloads, and every
        /// other mix is offered the Playlists tree.
        /// </summary>
        public async Task ShowMusicMixMoveDialogAsync(MusicMix mix)
        {
            var parentGroup = MusicManager.Instance.SearchParentFolderOfMix(mix);
            // A mix without a parent folder cannot be moved, so the picker is not shown.
            if (parentGroup == null)
                return;

            var rootFolder = MusicManager.Instance.Downloads.ContainsMusicMix(mix, recursiveSearch: true) ? MusicManager.Instance.Downloads : MusicManager.Instance.Playlists;
            var newParent = await FolderSelectView.ShowDialogAsync(mix.Name, StringAdditions.Translate("MoveToSubtitle"), rootFolder);

            // Cancelling or picking the current parent leaves the mix where it is. Otherwise it is
            // removed from the old parent before being added to the new one.
            if (newParent != null && newParent != parentGroup)
            {
                await parentGroup.RemoveMusicMix(mix, true);
                await newParent.AddMusicMix(mix, true);
            }
        }

        /// <summary>
        /// Confirms and deletes a whole mix. The button label depends on the mix's group type:
        /// CustomPlaylist gets DeletePlaylist, and every other type gets DeleteProduct.
        /// </summary>
        public async Task ShowMusicMixConfirmDeleteDialogAsync(MusicMix mix)
        {
            var delete_title = StringAdditions.Translate("Delete");
            if (mix.Group.Type == TitleGroup.GroupType.CustomPlaylist)
                delete_title = StringAdditions.Translate("DeletePlaylist");
            else
                delete_title = StringAdditions.Translate("DeleteProduct");
            var result = await WowDialog.ShowActionsAlertAsync(StringAdditions.Translate("ReallyDelete"), StringAdditions.Translate("UndoNotPossible"), new string[] { delete_title }, (OnPlatform<string>)Application.Current.Resources["BookBoldFont"], (OnPlatform<string>)Application.Current.Resources["BookFont"], true);
            // String comparison against the chosen label. A dismissed dialog returns null and
            // matches nothing.
            if (result == delete_title)
            {
                await MusicManager.Instance.DeleteMusicMix(mix);
            }
        }

        /// <summary>
        /// Confirms removal of one file from mix. Only the file entry is removed, not the mix.
        /// </summary>
        public async Task ShowMusicMixFileConfirmDeleteDialogAsync(MusicMix mix, MusicMixFile file)
        {
            var delete_title = StringAdditions.Translate("RemoveTitle");
            var result = await WowDialog.ShowActionsAlertAsync(StringAdditions.Translate("ReallyDelete"), null, new string[] { delete_title }, (OnPlatform<string>)Application.Current.Resources["BookBoldFont"], (OnPlatform<string>)Application.Current.Resources["BookFont"], true);
            if (result == delete_title)
            {
                await mix.RemoveMusicMixFileAsync(file);
            }
        }

        /// <summary>
        /// Opens file options as a modal. The two optional settings are passed through the view
        /// model, and the defaults show collection options with no assignment root.
        /// </summary>
        public async Task ShowMusicMixFileOptionsDialogAsync(MusicMixFile file, bool showCollectionOptions = true, MusicFolder childAssignmentRootFolder = null)
        {
            var page = Application.Current.MainPage;
            if (page is MainPage mainPage)
            {
                var optionsView = new MusicMixFileOptionsView(new MusicMixFileOptionsViewModel(file) { ShowCollectionOptions = showCollectionOptions, ChildAssignmentRootFolder = childAssignmentRootFolder});
                await mainPage.PushModalView(optionsView);
                mainPage.DismissModalOnTapOutside = false;
            }
        }

        /// <summary>
        /// Adds whole titles to a playlist the user picks under Playlists. A null or empty array
        /// returns without any UI.
        /// </summary>
        public async Task ShowAddToCustomPlaylistDialogAsync(Title[] items, string title = null)
        {
            if (items == null || items.Length == 0)
                return;
            // Default header joins "Artist - Name" for each item with ", ". For example, artists
            // "A" and "" with titles "X" and "Y" give "A - X, Y".
            if (title == null)
                title = string.Join(", ", Array.ConvertAll(items, x => (string.IsNullOrEmpty(x.Artist) ? "" : x.Artist + " - ") + x.TitleName));
            var mix = await MusicMixSelectView.ShowDialogAsync(title, StringAdditions.Translate("AddToPlaylist"), MusicManager.Instance.Playlists, true);
            if (mix != null)
            {
                // Each title is added with false, and the mix is saved once after the loop instead
                // of once per title.
                foreach (var file in items)
                {
                    await mix.AddTitleAsync(file, false);
                }
                await MusicManager.Instance.SaveMix(mix);
            }
        }

        /// <summary>
        /// Same flow for library items, which first have to be turned into mix files. The loading
        /// overlay covers only the conversion loop.
        /// </summary>
        public async Task ShowAddToCustomPlaylistDialogAsync(ILibraryItem[] items, string title = null)
        {
            if (items == null || items.Length == 0)
                return;
            if (title == null)
                title = string.Join(", ", Array.ConvertAll(items, x => (string.IsNullOrEmpty(x.Artist) ? "" : x.Artist + " - ") + x.Name));
            var mix = await MusicMixSelectView.ShowDialogAsync(title, StringAdditions.Translate("AddToPlaylist"), MusicManager.Instance.Playlists, true);
            if (mix != null)
            {
                using (UserDialogs.Instance.Loading(""))
                {
                    foreach (var libraryItem in items)
                    {
                        // A library item that CreateMixFile cannot convert comes back as null and
                        // is skipped, so the mix may end up with fewer files than were selected.
                        var file = await MusicManager.Instance.CreateMixFile(libraryItem);
                        if (file != null)
                            await mix.AddMusicMixFileAsync(file, false);
                    }
                }
                // Saving happens after the loading overlay has been disposed, and it runs even if
                // every conversion returned null.
                await MusicManager.Instance.SaveMix(mix);
            }
        }

        /// <summary>
        /// Files the title into a folder under rootFolder. The folders that already contain the
        /// title in a private mix are passed to the picker as its last argument.
        /// </summary>
        public async Task ShowAddMusicMixFileToFolderDialogAsync(MusicFolder rootFolder, MusicMixFile file)
        {
            var originalFolders = rootFolder.FoldersContainingTitleInPrivateMix(file.Title, true);
            var folder = await FolderSelectView.ShowDialogAsync(file.Title.TitleName, StringAdditions.Translate("MoveToSubtitle"), rootFolder, null, originalFolders);
            // Skipped when the picker is cancelled, when the MyMixx root itself is chosen, or when
            // the chosen folder already holds a file with the same Title.Id.
            if (folder != null && folder != MusicManager.Instance.MyMixxRootFolder && !folder.MusicFiles.Any(x => x.Title.Id == file.Title.Id))
                await folder.AddTitleAsync(file.Title, true);
        }

        /// <summary>
        /// Removes the file from this folder only, after a confirmation whose message explains that
        /// limit.
        /// </summary>
        public async Task ShowMusicMixFileConfirmRemoveFromFolderDialogAsync(MusicFolder folder, MusicMixFile file)
        {
            var delete_title = StringAdditions.Translate("RemoveTitle");
            var result = await WowDialog.ShowActionsAlertAsync(StringAdditions.Translate("ReallyDelete"), StringAdditions.Translate("RemoveOnlyFromThisFolderMessage"), new string[] { delete_title }, (OnPlatform<string>)Application.Current.Resources["BookBoldFont"], (OnPlatform<string>)Application.Current.Resources["BookFont"], true);
            if (result == delete_title)
            {
                await folder.RemoveMusicMixFileAsync(file, true);
            }
        }

        /// <summary>
        /// Sets or resets the target BPM of one item within a collection. The collection's mix name
        /// is used as subtitle when a mix with that identifier exists, and otherwise the subtitle
        /// is null.
        /// </summary>
        public async Task ShowTargetTempoDialogAsync(string collectionIdentifier, string itemIdentifier, string itemName)
        {
            string mixName = null;
            MusicMix musicMix = MusicManager.Instance.MusicMixWithIdentifier(collectionIdentifier);
            if (musicMix != null)
                mixName = musicMix.Name;
            var changeBpm = StringAdditions.Translate("SetTargetBpm");
            var reset = StringAdditions.Translate("ResetBpm");
            var result = await WowPrompt.ShowPromptAsync(itemName, mixName, null, new string[] { changeBpm, reset }, null, null, true, Keyboard.Numeric);
            // Comparing against the localized label chooses the action. A result matching neither
            // label changes nothing.
            if (changeBpm.Equals(result.Action))
            {
                try
                {
                    // uint.Parse throws on negative, non-numeric or empty text, and the catch only
                    // logs it. A value above int.MaxValue wraps negative in the unchecked cast and
                    // then fails the range check.
                    var bpm = (int)uint.Parse(result.Text);
                    // Bounds are exclusive: with MIN_TEMPO 50 and MAX_TEMPO 180, input 50 or 180
                    // is silently ignored and 51 through 179 are stored.
                    if (bpm > MIN_TEMPO && bpm < MAX_TEMPO)
                        await TempoManager.Instance.SetTargetTempoAsync(collectionIdentifier, itemIdentifier, bpm);
                }
                catch (Exception ex)
                {
                    ExceptionHandler.LogException(ex);
                }
            }
            else if (reset.Equals(result.Action))
            {
                // Reset writes 0 as the target tempo, bypassing the range check.
                await TempoManager.Instance.SetTargetTempoAsync(collectionIdentifier, itemIdentifier, 0);
            }
        }

        /// <summary>
        /// Inserts a pause of a chosen length into musicMix at index. The labels are shown verbatim
        /// and are not translated.
        /// </summary>
        public async Task ShowMusicMixInsertPauseDialogAsync(MusicMix musicMix, int index)
        {
            string[] options = new string[] {"2s", "5s", "10s", "20s", "30s", "60s"};
            var result = await WowDialog.ShowActionsAlertAsync(StringAdditions.Translate("SelectPauseDuration"), null, options, (OnPlatform<string>)Application.Current.Resources["BookBoldFont"], (OnPlatform<string>)Application.Current.Resources["BookFont"], true);
            // Anything not in the list, such as null from a dismissed dialog, skips the insert.
            if (options.Contains(result))
            {
                // Index 0 ("2s") keeps this default because the switch has no case 0. For example,
                // "20s" has index 3 and becomes 20.
                double duration = 2;
                switch (Array.IndexOf(options, result))
                {
                    case 1: duration = 5; break;
                    case 2: duration = 10; break;
                    case 3: duration = 20; break;
                    case 4: duration = 30; break;
                    case 5: duration = 60; break;
                }

                // The pause file is fetched for the duration in seconds and inserted at the
                // caller's index.
                var pauseFile = await MusicManager.Instance.GetPauseWithDuration(duration);
                await musicMix.InsertMusicMixFileAsync(index, pauseFile);
            }
        }

        /**
         *  Others
         */
        public async Task<BpmRangeSelectionResult> ShowBpmRangeSelectionDialogAsync()
        {
            // The info alert is shown once per installation. The flag is written and saved right
            // after it, even though the alert's result is not used.
            if (!Application.Current.Properties.ContainsKey("BpmRangeSelectionInfoShown"))
            {
                var okResult = StringAdditions.Translate("OK");
                var infoResult = await WowDialog.ShowActionsAlertAsync(null, StringAdditions.Translate("SelectBpmRangeInfo"), new string[] { okResult }, (OnPlatform<string>)Application.Current.Resources["BookBoldFont"], (OnPlatform<string>)Application.Current.Resources["BookFont"], isCancelable: false);
                Application.Current.Properties["BpmRangeSelectionInfoShown"] = true;
                await Application.Current.SavePropertiesAsync();
            }

            // Fixed ranges whose bounds touch: 80 ends the first range and starts the second.
            Tuple<int, int>[] options = new Tuple<int, int>[] { new Tuple<int, int>(50, 80), new Tuple<int, int>(80, 120), new Tuple<int, int>(120, 150), new Tuple<int, int>(150, 200) };
            // Labels look like "50 - 80". The result is mapped back by its position in this array,
            // so options and optionStrings must stay in the same order.
            var optionStrings = options.Select(x => string.Format("{0} - {1}", x.Item1, x.Item2)).ToArray();
            var allOption = StringAdditions.Translate("BpmAll");
            var result = await WowDialog.ShowActionsAlertAsync(StringAdditions.Translate("SelectBpmRange"), null, optionStrings.Concat(new string[] {allOption}).ToArray(), (OnPlatform<string>)Application.Current.Resources["BookBoldFont"], (OnPlatform<string>)Application.Current.Resources["BookFont"], true);

            if (optionStrings.Contains(result))
            {
                // For example, "120 - 150" has index 2 and returns the tuple (120, 150).
                var range = Array.IndexOf(optionStrings, result);
                return new BpmRangeSelectionResult() {SelectedRange = options[range]};
            }
            else if (result == allOption)
            {
                return new BpmRangeSelectionResult();
            }
            else
            {
                return new BpmRangeSelectionResult() {UserCancelled = true};
            }
        }

        /// <summary>
        /// Action sheet for a library collection. Add-to-playlist is offered only when the
        /// collection has items, and hide is always offered.
        /// </summary>
        public async Task ShowLibraryCollectionOptionsDialogAsync(ILibraryCollection libraryCollection)
        {
            var addToPlaylist = StringAdditions.Translate("AddToPlaylist");
            var hide = StringAdditions.Translate("HidePlaylistFromLibraryButton");
            var title = libraryCollection.CollectionName;
            var subtitle = libraryCollection.CollectionSubtitle;

            var options = new List<string>();
            // Items being null or empty both fail this test, because null?.Length > 0 evaluates to
            // false.
            if (libraryCollection.Items?.Length > 0)
                options.Add(addToPlaylist);
            options.Add(hide);

            var result = await WowDialog.ShowActionsAlertAsync(title, subtitle, options.ToArray(), (OnPlatform<string>)Application.Current.Resources["NormalBoldFont"], (OnPlatform<string>)Application.Current.Resources["BookFont"], true);

            if (result == addToPlaylist)
            {
                // The subscription check runs only after the user picks add-to-playlist, so hiding
                // remains available without a subscription.
                if (!SubscriptionHelper.CheckActiveSubscription())
                    return;
                // The collection name is passed as the picker header instead of the joined item
                // names.
                await ShowAddToCustomPlaylistDialogAsync(libraryCollection.Items, libraryCollection.CollectionName);
            }
            else if (result == hide)
            {
                await ShowLibraryCollectionHideDialogAsync(libraryCollection);
            }
        }

        /// <summary>
        /// Confirms hiding a collection from the library. The subtitle joins two translated texts
        /// with a blank line between them.
        /// </summary>
        public async Task ShowLibraryCollectionHideDialogAsync(ILibraryCollection libraryCollection)
        {
            var hide = StringAdditions.Translate("HideFromLibraryButton");
            var title = libraryCollection.CollectionName;
            var subtitle = StringAdditions.Translate("HideFromLibraryTitle") + "\n\n" + StringAdditions.Translate("HideFromLibraryMessage");

            var result = await WowDialog.ShowActionsAlertAsync(title, subtitle, new string[] { hide }, (OnPlatform<string>)Application.Current.Resources["NormalBoldFont"], (OnPlatform<string>)Application.Current.Resources["BookFont"], true);

            if (result == hide)
            {
                await MusicLibraryManager.Instance.HideCollection(libraryCollection);
            }
        }

        /// <summary>
        /// Action sheet for one library item. The subtitle shows its known BPM and its duration,
        /// and hiding appears only when canHide is true.
        /// </summary>
        public async Task ShowLibraryItemOptionsDialogAsync(ILibraryItem libraryItem, bool canHide = false)
        {
            var originalBpm = StringAdditions.Translate("SetOriginalBpm");
            var addToPlaylist = StringAdditions.Translate("AddToPlaylist");
            var hide = StringAdditions.Translate("HideTitleFromLibraryButton");

            var options = new List<string>(new string[] { originalBpm, addToPlaylist });
            if (canHide)
                options.Add(hide);

            // Header as "Artist - Name", or just the name when the artist is empty.
            var title = (string.IsNullOrEmpty(libraryItem.Artist) ? "" : libraryItem.Artist + " - ") + libraryItem.Name;

            var subtitle = "";
            // Tempo lookup is treated as free content. A result of 0 or less leaves the BPM part
            // out of the subtitle.
            var spm = await TempoManager.Instance.GetFileTempoAsync(libraryItem.ItemUri, libraryItem.Identifier, isFreeContent: true);
            if (spm > 0)
                subtitle = subtitle + spm.ToString() + " BPM  |  ";
            // Duration in seconds shown as minutes and zero-padded seconds. For example, 125 gives
            // "2:05 Min", and with a BPM of 120 the full subtitle is "120 BPM  |  2:05 Min".
            subtitle = subtitle + string.Format("{0}:{1} Min", ((int)(libraryItem.Duration / 60)).ToString(), ((int)(libraryItem.Duration % 60)).ToString("D2"));

            var result = await WowDialog.ShowActionsAlertAsync(title, subtitle, options.ToArray(), (OnPlatform<string>)Application.Current.Resources["NormalBoldFont"], (OnPlatform<string>)Application.Current.Resources["BookFont"], true);

            if (result == addToPlaylist)
            {
                // Only the add-to-playlist choice is gated by subscription. Setting the original
                // BPM and hiding are not.
                if (!SubscriptionHelper.CheckActiveSubscription())
                    return;
                await ShowAddToCustomPlaylistDialogAsync(new ILibraryItem[] { libraryItem });
            }
            else if (result == originalBpm)
            {
                await ShowLibraryItemFileTempoDialogAsync(libraryItem);
            }
            else if (result == hide)
            {
                await ShowLibraryItemHideDialogAsync(libraryItem);
            }
        }

        /// <summary>
        /// Confirms hiding a single item from the library, with the same texts as the collection
        /// version.
        /// </summary>
        public async Task ShowLibraryItemHideDialogAsync(ILibraryItem libraryItem)
        {
            var hide = StringAdditions.Translate("HideFromLibraryButton");
            var title = libraryItem.Name;
            var subtitle = StringAdditions.Translate("HideFromLibraryTitle") + "\n\n" + StringAdditions.Translate("HideFromLibraryMessage");

            var result = await WowDialog.ShowActionsAlertAsync(title, subtitle, new string[] { hide }, (OnPlatform<string>)Application.Current.Resources["NormalBoldFont"], (OnPlatform<string>)Application.Current.Resources["BookFont"], true);

            if (result == hide)
            {
                await MusicLibraryManager.Instance.HideItem(libraryItem);
            }
        }

        /// <summary>
        /// Prompts for an item's original BPM in numeric mode and stores it through
        /// SetFileTempoAsync. The parsing and range rules match ShowTargetTempoDialogAsync.
        /// </summary>
        public async Task ShowLibraryItemFileTempoDialogAsync(ILibraryItem libraryItem)
        {
            var promptResult = await UserDialogs.Instance.PromptAsync(new PromptConfig()
            {
                InputType = InputType.Number,
                CancelText = StringAdditions.Translate("Cancel"),
                OkText = StringAdditions.Translate("OK"),
                Message = StringAdditions.Translate("SetOriginalBpm")
            });
            // Cancel or empty input skips parsing entirely.
            if (promptResult.Ok && promptResult?.Text.Length > 0)
            {
                try
                {
                    var bpm = (int)uint.Parse(promptResult.Text);
                    if (bpm > MIN_TEMPO && bpm < MAX_TEMPO)
                        await TempoManager.Instance.SetFileTempoAsync(libraryItem.Identifier, bpm);
                }
                catch (Exception ex)
                {
                    ExceptionHandler.LogException(ex);
                }
            }
        }

        /// <summary>
        /// async void: callers cannot await this alert or observe its exceptions, so it runs
        /// fire-and-forget.
        /// </summary>
        public async void ShowBpmTapMessage()
        {
            await DSAlertView.ShowAlert(null, StringAdditions.Translate("TapMessage"), null, StringAdditions.Translate("OK"));
        }

        /// <summary>
        /// Synchronous toast for the max-tempo message, styled like the other toasts.
        /// </summary>
        public void ShowMaxTempoMessage()
        {
            var config = new ToastConfig(StringAdditions.Translate("MaxTempoMessage"));
            config.SetBackgroundColor(System.Drawing.Color.FromArgb(119, 0, 0, 0));
            config.SetMessageTextColor(System.Drawing.Color.White);
            config.SetPosition(ToastPosition.Bottom);
            UserDialogs.Instance.Toast(config);
        }

        /// <summary>
        /// Shows the library warning once. The dialog cannot be dismissed without a button, and the
        /// shown flag is saved whichever button is pressed.
        /// </summary>
        public async Task ShowLibraryWarningIfNecessaryAsync()
        {
            if (Application.Current.Properties.ContainsKey("LibraryWarningShown"))
                return;

            var libraryWarningSolution = StringAdditions.Translate("LibraryWarningButton");
            var okResult = StringAdditions.Translate("OK");
            var result = await WowDialog.ShowActionsAlertAsync(null, StringAdditions.Translate("LibraryWarningMessage"), new string[] { libraryWarningSolution, okResult }, (OnPlatform<string>)Application.Current.Resources["BookBoldFont"], (OnPlatform<string>)Application.Current.Resources["BookFont"], isCancelable: false);
            if (libraryWarningSolution.Equals(result))
            {
                // Launcher hands the address to the system, which opens it outside the app.
                await Launcher.OpenAsync("https://musicshop.example/player");
            }

            Application.Current.Properties["LibraryWarningShown"] = true;
            await Application.Current.SavePropertiesAsync();
        }

        //Tutorial Messages
        public async Task ShowMixesTutorialIfNecessaryAsync()
        {
            if (Application.Current.Properties.ContainsKey("MixesTutorialShown"))
                return;

            var message = StringAdditions.Translate("ShortFactsMessage");
            var entries = new[] {
                new ShortFactsEntry() { Image = ImageSource.FromFile("more_dots"), Entries = new [] { StringAdditions.Translate("ChangeCover"), StringAdditions.Translate("AddToPlaylist"), StringAdditions.Translate("MoveToFolder"), StringAdditions.Translate("AppendPause"), StringAdditions.Translate("AddComment"), StringAdditions.Translate("DeleteProduct") }},
                new ShortFactsEntry() { Image = ImageSource.FromFile("eye_white"), Entries = new [] { StringAdditions.Translate("ShowTitles") }}
            };
            await ShortFactsView.ShowAsync(message, entries);

            // The key is set without a SavePropertiesAsync call here. Within the running app it
            // stops the tutorial from showing again.
            Application.Current.Properties["MixesTutorialShown"] = true;
        }

        /// <summary>
        /// One-time short-facts for the options of a single mix entry, with a single icon group.
        /// </summary>
        public async Task ShowMixOptionsTutorialIfNecessaryAsync()
        {
            if (Application.Current.Properties.ContainsKey("MixOptionsTutorialShown"))
                return;

            var message = StringAdditions.Translate("ShortFactsTitleMessage");
            var entries = new[] {
                new ShortFactsEntry() { Image = ImageSource.FromFile("vdots"), Entries = new [] { StringAdditions.Translate("SetTargetBpm"), StringAdditions.Translate("Duration"), StringAdditions.Translate("AddToPlaylist"), StringAdditions.Translate("AppendPause"), StringAdditions.Translate("AddComment") }},
            };
            await ShortFactsView.ShowAsync(message, entries);

            Application.Current.Properties["MixOptionsTutorialShown"] = true;
        }

        /// <summary>
        /// One-time short-facts for the playlists screen, listing playlist actions under the "more"
        /// icon and ShowTitles under the eye icon.
        /// </summary>
        public async Task ShowPlaylistsTutorialIfNecessaryAsync()
        {
            if (Application.Current.Properties.ContainsKey("PlaylistsTutorialShown"))
                return;

            var message = StringAdditions.Translate("ShortFactsMessage");
            var entries = new[] {
                new ShortFactsEntry() { Image = ImageSource.FromFile("more_dots"), Entries = new [] { StringAdditions.Translate("ChangeCover"), StringAdditions.Translate("RenamePlaylist"), StringAdditions.Translate("AddTitleNoCaps"), StringAdditions.Translate("MoveToFolder"), StringAdditions.Translate("AppendPause"), StringAdditions.Translate("DeletePlaylist") }},
                new ShortFactsEntry() { Image = ImageSource.FromFile("eye_white"), Entries = new [] { StringAdditions.Translate("ShowTitles") }}
            };
            await ShortFactsView.ShowAsync(message, entries);

            Application.Current.Properties["PlaylistsTutorialShown"] = true;
        }

        /// <summary>
        /// One-time short-facts for the library screen.
        /// </summary>
        public async Task ShowLibraryTutorialIfNecessaryAsync()
        {
            if (Application.Current.Properties.ContainsKey("LibraryTutorialShown"))
                return;

            var message = StringAdditions.Translate("ShortFactsMessage");
            var entries = new[] {
                new ShortFactsEntry() { Image = ImageSource.FromFile("vdots"), Entries = new [] { StringAdditions.Translate("BPM"), StringAdditions.Translate("Duration"), StringAdditions.Translate("SetOriginalBpm"), StringAdditions.Translate("AddToPlaylist") }},
            };
            await ShortFactsView.ShowAsync(message, entries);

            Application.Current.Properties["LibraryTutorialShown"] = true;
        }

        /**
         *  Account
         */
        public async Task ShowAccountErrorAsync()
        {
            var subscription = StringAdditions.Translate("SubscriptionShop");
            var mail = StringAdditions.Translate("MailSupport");
            var result = await WowDialog.ShowActionsAlertAsync(StringAdditions.Translate("AccountErrorTitle"),
            StringAdditions.Translate("AccountErrorMessage"),new string[] { subscription, mail }, (OnPlatform<string>)Application.Current.Resources["NormalBoldFont"], (OnPlatform<string>)Application.Current.Resources["BookFont"], true);
            if (subscription.Equals(result))
            {
                await Launcher.OpenAsync("https://musicshop.example/login");
            }
            else if (mail.Equals(result))
            {
                await Launcher.OpenAsync("mailto:info@musicshop.example");
            }
        }

        /// <summary>
        /// Plain informational alert with a single OK button.
        /// </summary>
        public async Task ShowBetaInfoAsync()
        {
            await DSAlertView.ShowAlert(null, StringAdditions.Translate("BetaDialog"), null, StringAdditions.Translate("OK"));
        }

        /// <summary>
        /// Two-step removal of a download from the import list: the action sheet, then a separate
        /// confirmation. Returns true only when the item was hidden.
        /// </summary>
        public async Task<bool> ShowAccountDownloadOptionsAsync(Data.API.Model.DownloadListItem downloadItem)
        {
            var delete = StringAdditions.Translate("DeleteFromImportList");
            var result = await WowDialog.ShowActionsAlertAsync(downloadItem.Title,null,new string[] { delete }, (OnPlatform<string>)Application.Current.Resources["NormalBoldFont"], (OnPlatform<string>)Application.Current.Resources["BookFont"], true);

            if (result == delete)
            {
                var info = StringAdditions.Translate("DeleteDownloadFromImportListInfo");
                var confirmDelete = await WowDialog.ShowActionAlertAsync(delete, info, delete, (OnPlatform<string>)Application.Current.Resources["BookBoldFont"], (OnPlatform<string>)Application.Current.Resources["BookFont"]);

                if (confirmDelete)
                {
                    await DownloadListService.Instance.HideItem(downloadItem);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Same two-step flow for a backed-up playlist. The returned value is whatever the removal
        /// call reports, and a dismissal at either step returns false.
        /// </summary>
        public async Task<bool> ShowAccountPlaylistOptionsAsync(PlaylistBackupService.PlaylistKey playlistKey)
        {
            var delete = StringAdditions.Translate("DeleteFromImportList");
            var result = await WowDialog.ShowActionsAlertAsync(playlistKey.Name, null, new string[] { delete }, (OnPlatform<string>)Application.Current.Resources["NormalBoldFont"], (OnPlatform<string>)Application.Current.Resources["BookFont"], true);

            if (result == delete)
            {
                var info = StringAdditions.Translate("DeletePlaylistFromImportListInfo");
                var confirmDelete = await WowDialog.ShowActionAlertAsync(delete, info, delete, (OnPlatform<string>)Application.Current.Resources["BookBoldFont"], (OnPlatform<string>)Application.Current.Resources["BookFont"]);

                if (confirmDelete)
                {
                    // The loading overlay stays up until the removal call completes, because the
                    // return happens inside the using block.
                    using (UserDialogs.Instance.Loading(""))
                    {
                        return await PlaylistBackupService.Instance.RemovePlaylistFromShopApiWithPlaylistKey(playlistKey);
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Offers the new-version download. The external link opens only if MainPage is a MainPage
        /// with no modal view open at that moment.
        /// </summary>
        public async Task ShowNewVersionDialogIfConvenientAsync()
        {
            var message = StringAdditions.Translate("NewVersionMessage");
            var download = StringAdditions.Translate("NewVersionDownload");
            var result = await WowDialog.ShowActionsAlertAsync(null, message, new string[] { download }, (OnPlatform<string>)Application.Current.Resources["BookBoldFont"], (OnPlatform<string>)Application.Current.Resources["BookFont"], true);
            if (download.Equals(result))
            {
                if (Application.Current.MainPage is MainPage mainPage && !mainPage.HasModalView)
                    await Launcher.OpenAsync((Application.Current as AlviRel.App).NewVersionUriString);
            }
        }

        /// <summary>
        /// Shows the logout message with a single OK button. Nothing depends on the answer.
        /// </summary>
        public async Task ShowLogoutDialogAsync()
        {
            var logoutMessage = StringAdditions.Translate("LogoutMessage");
            var ok = StringAdditions.Translate("OK");

            var result = await WowDialog.ShowActionsAlertAsync(null, logoutMessage, new string[] { ok }, (OnPlatform<string>)Application.Current.Resources["BookBoldFont"], (OnPlatform<string>)Application.Current.Resources["BookFont"], false);
        }

        /// <summary>
        /// Promo info. The create-account button is left out on iOS, so there OK is the only
        /// choice.
        /// </summary>
        public async Task ShowPromoInfoDialogAsync()
        {
            var message = StringAdditions.Translate("PromoInfo");
            var create = StringAdditions.Translate("CreateAccount");
            var ok = StringAdditions.Translate("OK");

            var actions = new List<string>();
            if (Device.RuntimePlatform != Device.iOS)
                actions.Add(create);
            actions.Add(ok);

            var result = await WowDialog.ShowActionsAlertAsync(null, message, actions.ToArray(), (OnPlatform<string>)Application.Current.Resources["BookBoldFont"], (OnPlatform<string>)Application.Current.Resources["BookFont"], false);

            if (create.Equals(result))
                await Launcher.OpenAsync("https://musicshop.example/register");
        }

        /// <summary>
        /// Alert for when no mixes exist. The title and buttons depend on login state and platform,
        /// and OK is always the last button.
        /// </summary>
        public async Task ShowNoMixesAlertAsync()
        {
            var visitShop = StringAdditions.Translate("VisitWOWShop");
            var import = StringAdditions.Translate("ImportNowNoCaps");
            var ok = StringAdditions.Translate("OK");
            var title = StringAdditions.Translate("NoMixesNoImportTitle");

            var actions = new List<string>();

            // Logged-in users get the NoMixesTitle title and an import button. Others keep
            // NoMixesNoImportTitle and get no import option.
            if (Data.API.Service.API.IsAuthorized)
            {
                title = StringAdditions.Translate("NoMixesTitle");
                actions.Add(import);
            }

            // The shop button is added only on Android.
            if (Device.RuntimePlatform == Device.Android)
                actions.Add(visitShop);

            actions.Add(ok);

            var result = await WowDialog.ShowActionsAlertAsync(title, null, actions.ToArray(), (OnPlatform<string>)Application.Current.Resources["BookFont"], (OnPlatform<string>)Application.Current.Resources["BookFont"], false);

            if (import.Equals(result))
            {
                // Import navigates to the download screen. The call is not awaited here.
                NavigationService.Instance.WowDownload(animated:true);
            }
            else if (visitShop.Equals(result))
            {
                await Launcher.OpenAsync("https://musicshop.example");
            }
        }

        /// <summary>
        /// Opens the equalizer as a modal on MainPage, with tap-outside dismissal turned off after
        /// the push.
        /// </summary>
        public async Task ShowEqualizerDialogAsync()
        {
            var page = Application.Current.MainPage;
            if (page is MainPage mainPage)
            {
                var eqView = new EqualizerView();
                await mainPage.PushModalView(eqView);
                mainPage.DismissModalOnTapOutside = false;
            }
        }

        /**
         *  Streaming Source Selection
         */
        public async Task ShowStreamingSongsInfoDialogAsync()
        {
            var info = StringAdditions.Translate("StreamingSongsInfo");
            var result = await WowDialog.ShowActionsAlertAsync(null, info, new string[] { StringAdditions.Translate("OK") }, (OnPlatform<string>)Application.Current.Resources["BookBoldFont"], (OnPlatform<string>)Application.Current.Resources["BookFont"], false);
        }


        /// <summary>
        /// Exclusive lower bound for BPM input: the value must be greater than this.
        /// </summary>
        private const int MIN_TEMPO = 50;

        /// <summary>
        /// Exclusive upper bound for BPM input: the value must be less than this.
        /// </summary>
        private const int MAX_TEMPO = 180;

        //Show Playback Info First Time
        public async Task ShowPlaybackInfoIfNecessaryAsync()
        {
            if (Application.Current.Properties.ContainsKey("PlaybackInfoShown"))
                return;

            var ok = StringAdditions.Translate("OK");
            var result = await WowDialog.ShowActionsAlertAsync(null, StringAdditions.Translate("PlaybackInfo"), new string[] { ok }, (OnPlatform<string>)Application.Current.Resources["BookBoldFont"], (OnPlatform<string>)Application.Current.Resources["BookFont"], false);

            Application.Current.Properties["PlaybackInfoShown"] = true;
            await Application.Current.SavePropertiesAsync();
        }

        //PushNotification Request
        public bool DidAskPushNotifications()
        {
            return Application.Current.Properties.ContainsKey("PushDialogShown") || Device.RuntimePlatform == Device.Android;
        }

        /// <summary>
        /// Registration runs on both paths. When the push dialog is shown, registration follows it
        /// no matter how it closed, and only then is the asked flag saved.
        /// </summary>
        public async Task AskPushIfNecessaryAsync()
        {
            if (DidAskPushNotifications())
            {
                await PushService.Instance.RegisterPushNotificationsIfNecessary();
                return;
            }

            var title = StringAdditions.Translate("PushDialogTitle");
            var message = StringAdditions.Translate("PushDialogMessage");
            // Single-button, non-cancelable explanation, with the message aligned to the start.
            var result = await WowDialog.ShowActionsAlertAsync(title, message, new string[] { StringAdditions.Translate("PushDialogButton") }, (OnPlatform<string>)Application.Current.Resources["BookBoldFont"], (OnPlatform<string>)Application.Current.Resources["BookFont"], false, textAlignment: TextAlignment.Start);
            await PushService.Instance.RegisterPushNotificationsIfNecessary();
            Application.Current.Properties["PushDialogShown"] = true;
            await Application.Current.SavePropertiesAsync();
        }

        /// <summary>
        /// Shows release notes once per app version. It runs when no version has been stored yet or
        /// when the stored value differs from AppInfo.VersionString.
        /// </summary>
        public async Task ShowVersionInformationIfNecessaryAsync()
        {
            if (!Application.Current.Properties.ContainsKey("VersionInformationShown") || !Application.Current.Properties["VersionInformationShown"].Equals(AppInfo.VersionString))
            {
                // Release notes are looked up by VersionTracking.CurrentVersion, while the stored
                // marker uses AppInfo.VersionString.
                var releaseNote = ReleaseNotesHelper.GetReleaseNote(VersionTracking.CurrentVersion);
                if (releaseNote != null && releaseNote.Changes?.Length > 0)
                {
                    var headline = releaseNote.Headline;
                    var first = releaseNote.Changes?.First();
                    // For example, three changes give the first as the lead and the other two as
                    // next, while a single change leaves next null.
                    var next = releaseNote.Changes?.Length > 1 ? releaseNote.Changes?.Skip(1).ToArray() : null;
                    await WowBulletListDialog.ShowAsync(headline, first, next);

                    // Without a release note the marker is not written, so the check runs again on
                    // the next call.
                    Application.Current.Properties["VersionInformationShown"] = AppInfo.VersionString;
                }
            }
        }

        /// <summary>
        /// Shows the newest server push message at most once per message Id, and only when the API
        /// is authorized.
        /// </summary>
        public async Task ShowPushPopupIfNecessaryAsync()
        {
            if (API.IsAuthorized)
            {
                var messages = await Data.API.Service.PushService.Instance.GetPushMessages();
                // Only the first message is considered. A null response or an empty list shows
                // nothing.
                var messageItem = messages?.Messages?.FirstOrDefault();

                if (messageItem != null)
                {
                    // The Id is compared with Equals against the stored object, so the same
                    // message is not shown twice.
                    if (Application.Current.Properties.ContainsKey("LastPushIdShown") && Application.Current.Properties["LastPushIdShown"].Equals(messageItem.Id))
                        return;

                    var result = await WowDialog.ShowActionsAlertAsync(messageItem.Subject, messageItem.Body, new string[] { StringAdditions.Translate("OK") }, (OnPlatform<string>)Application.Current.Resources["BookBoldFont"], (OnPlatform<string>)Application.Current.Resources["BookFont"], false);
                    Application.Current.Properties["LastPushIdShown"] = messageItem.Id;
                    await Application.Current.SavePropertiesAsync();
                }
            }
        }

        /// <summary>
        /// Edits the comment on a mix's group, gated by subscription. The callback saves the mix
        /// only when the text actually changed.
        /// </summary>
        public async Task ShowMusicMixCommentDialog(MusicMix mix)
        {
            if (!SubscriptionHelper.CheckActiveSubscription())
                return;

            await UserCommentView.ShowDialogAsync(mix.Name, mix.Group.UserComment, async comment =>
            {
                if (comment != mix.Group.UserComment)
                {
                    mix.Group.UserComment = comment;
                    await MusicManager.Instance.SaveMix(mix);
                }
            });
        }

        /// <summary>
        /// Edits a file's default comment, which is the one with a null Position. The caller's
        /// title overrides the track name as the dialog header.
        /// </summary>
        public async Task ShowMusicMixFileDefaultUserCommentDialog(MusicMixFile file, string title = null)
        {
            if (!SubscriptionHelper.CheckActiveSubscription())
                return;

            if (title == null)
                title = file.Title.TitleName;

            var comments = await MusicManager.Instance.MixFileGetComments(file);
            var defaultComment = comments.FirstOrDefault(x => x.Position == null)?.UserComment;
            await UserCommentView.ShowDialogAsync(title, defaultComment, async comment =>
            {
                // An unchanged comment does nothing. A changed one is stored, followed by the
                // one-time comment info.
                if (comment != defaultComment)
                {
                    await MusicManager.Instance.MixFileSetComment(file, comment);
                    await ShowCommentInfoIfNecessaryAsync();
                }
            });
        }

        /// <summary>
        /// One-time info about comments, shown without a dismiss option. The flag is saved after
        /// OK.
        /// </summary>
        public async Task ShowCommentInfoIfNecessaryAsync()
        {
            if (Application.Current.Properties.ContainsKey("CommentInfoShown"))
                return;

            var okResult = StringAdditions.Translate("OK");
            var result = await WowDialog.ShowActionsAlertAsync(null, StringAdditions.Translate("CommentInfoMessage"), new string[] { okResult }, (OnPlatform<string>)Application.Current.Resources["BookBoldFont"], (OnPlatform<string>)Application.Current.Resources["BookFont"], isCancelable: false);

            Application.Current.Properties["CommentInfoShown"] = true;
            await Application.Current.SavePropertiesAsync();
        }
    }
}
