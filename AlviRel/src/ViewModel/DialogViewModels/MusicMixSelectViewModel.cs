/*
 * Lets the user pick a mix from a folder tree and reports the choice through an optional
 * TaskCompletionSource. The result is a picked mix, a newly created mix, or null on cancel.
 * OnAppear flattens every mix in the root folder and its subfolders into one list sorted by name.
 * Each action pops the modal before completing the source, so an awaiting caller resumes after the
 * dialog is gone. Without a source, the actions only close the dialog.
 */
using CalneZa.Model;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using AlviRel.Data.Model;
using AlviRel.ViewModel.CommonDataTemplates;
using System.Collections.Generic;
using AlviRel.Data;
using AlviRel.Services;

namespace AlviRel.ViewModel.DialogViewModels
{
    public class MusicMixSelectViewModel : DSNavigationViewModel
    {
        MusicFolder RootGroup { get; set; }
        TaskCompletionSource<MusicMix> CompletionSource { get; set; }
        public ICommand SelectCommand { get; private set; }
        public ICommand NewMixCommand { get; private set; }
        public ICommand CancelCommand { get; private set; }

        public MusicMixSelectViewModel(MusicFolder rootGroup, TaskCompletionSource<MusicMix> tcs = null)
        {
            RootGroup = rootGroup;
            CompletionSource = tcs;
            SelectCommand = new DSAsyncCommand<MusicMixTableEntryViewModel>(SelectItem);
            NewMixCommand = new DSAsyncCommand(NewMix);
            CancelCommand = new DSAsyncCommand(Cancel);
        }

        public string Title { get; set; }
        public string Subtitle { get; set; }
        public bool CanCreateNewMusicMix { get; set; }
        public List<MusicMixTableEntryViewModel> Items { get; set; }
        /// <summary>
        /// Before OnAppear fills Items it is null, so IsEmpty reports false rather than true.
        /// </summary>
        public bool IsEmpty => Items?.Count == 0;

        public override void OnAppear()
        {
            base.OnAppear();
            List<MusicMixTableEntryViewModel> mixes = new List<MusicMixTableEntryViewModel>();
            mixes.AddRange(RecursiveMixesOfMixGroup(RootGroup));
            Items = mixes;
            OnPropertyChanged("Items");
            OnPropertyChanged("IsEmpty");
        }

        /// <summary>
        /// Each recursion level merges its own mixes with its subfolders' lists and re-sorts the
        /// whole result. The final order is therefore by lower-cased name across the entire tree.
        /// An empty tree gives an empty list.
        /// </summary>
        private List<MusicMixTableEntryViewModel> RecursiveMixesOfMixGroup(MusicFolder group)
        {
            List<MusicMixTableEntryViewModel> group_mixes = new List<MusicMixTableEntryViewModel>();
            group_mixes.AddRange(group.MusicMixes.Select(x => new MusicMixTableEntryViewModel(x)));
            foreach (var sub in group.SubFolders)
            {
                var sub_group_mixes = RecursiveMixesOfMixGroup(sub);
                group_mixes.AddRange(sub_group_mixes);
            }
            group_mixes.Sort((MusicMixTableEntryViewModel x, MusicMixTableEntryViewModel y) => {
                    return x.Name.ToLowerInvariant().CompareTo(y.Name.ToLowerInvariant());
                });

            return group_mixes;
        }

        async Task SelectItem(MusicMixTableEntryViewModel vm)
        {
            await Close();
            // A TaskCompletionSource can complete only once; a second SetResult on the same source
            // throws InvalidOperationException.
            CompletionSource?.SetResult(vm.Mix);
        }

        async Task NewMix()
        {
            await Close();
            // New mixes are created under Playlists, whatever RootGroup is. A cancelled creation
            // returns null to the caller.
            var mix = await DialogService.Instance.ShowNewMusicMixDialogAsync(MusicManager.Instance.Playlists);
            if (mix != null)
                CompletionSource?.SetResult(mix);
            else
                CompletionSource?.SetResult(null);
        }

        async Task Cancel()
        {
            await Close();
            CompletionSource?.SetResult(null);
        }

        private async Task Close()
        {
            await NavigationService.Instance.PopModalAsync(true);
        }
    }
}
