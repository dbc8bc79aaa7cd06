/*
 * Drives the root screen. A promo banner shows when the purchase service reports a promo end date
 * later than now. An import button shows when the download list holds more entries than the local
 * mixes. Recently played items are reloaded each time the page appears, and selecting one starts
 * playback and opens the player. Search and import hand off to the navigation service. Download
 * list changes are posted to the main thread before the import button is checked again.
 */
using System;
using System.Linq;
using System.Windows.Input;
using CalneZa.Model;
using AlviRel.Data;
using AlviRel.Data.API.Service;
using AlviRel.Data.Database.Model;
using AlviRel.Data.Model;
using AlviRel.Helpers;
using AlviRel.Services;
using AlviRel.ViewModel.NavigationViewModels;
using Xamarin.Forms;

namespace AlviRel.ViewModel
{
    public class RootViewModel : DSNavigationViewModel
    {
        private bool _didSubscribeToShopApiManagerEvents;

        #region Commands

        public ICommand SearchCommand { get; private set; }

        public ICommand ItemSelectedCommand { get; private set; }

        public bool ImportButtonVisible { get; set; }

        public ICommand ImportCommand { get; private set; }

        public string DebugText { get; set; }

        public bool DebugVisible { get; set; }

        public string PromoText { get; set; }

        public bool PromoVisible { get; set; }

        #endregion Commands

        public DSObservableRangeCollection<object> Recents { get; set; } = new DSObservableRangeCollection<object>();

        public RootViewModel()
        {
            SearchCommand = new Command(Search);
            ItemSelectedCommand = new Command<object>(ItemSelected);
            ImportCommand = new Command(Import);

            // The promo text is set whenever a date exists, even a past one; only PromoVisible
            // depends on the date being later than now, so a date from yesterday gives CompareTo
            // below zero and keeps the banner hidden.
            if (PurchaseService.Instance.PromoValidUntil() is DateTime promoValidUntil)
            {
                PromoVisible = promoValidUntil.CompareTo(DateTime.Now) > 0;
                PromoText = StringAdditions.Translate("PromoValidMessage").Replace("{date}", promoValidUntil.ToShortDateString());
            }

            // Posting to the main thread keeps the bound property update on the UI thread
            // whichever thread raises DataChanged.
            DownloadListService.Instance.DataChanged += (sender, e) =>
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    UpdateImportButtonVisibility();
                });
            };

            // Called once directly so the button has a value before any DataChanged event arrives.
            UpdateImportButtonVisibility();
        }

        private void UpdateImportButtonVisibility()
        {
            // The null check keeps Count() off a null list; with 5 downloads against 3 local mixes
            // the button shows, with 3 against 3 it stays hidden.
            if (DownloadListService.Instance.Downloads is object && DownloadListService.Instance.Downloads.Count() > MusicManager.Instance.Downloads.MusicMixes.Count())
            {
                ImportButtonVisible = true;
            }
            else
            {
                ImportButtonVisible = false;
            }

            // ImportButtonVisible is a plain auto-property, so bindings only update because the
            // change is announced here.
            OnPropertyChanged(nameof(ImportButtonVisible));
        }

        private void Search()
        {
            NavigationService.Instance.Search();
        }

        #region Recents

        public bool HasRecents
        {
            get
            {
                return Recents.Count > 0;
            }
        }

        public override void OnAppear()
        {
            base.OnAppear();

            // Up to 10 history items are collected off the UI thread, then Recents is cleared and
            // refilled on the main thread, and HasRecents, being computed, is announced again.
            _ = System.Threading.Tasks.Task.Run(async () =>
            {
                var recents = new System.Collections.Generic.List<object>();
                foreach (var item in await PlayerManager.Instance.LoadHistory(10))
                {
                    recents.Add(item);
                }

                Device.BeginInvokeOnMainThread(() =>
                {
                    Recents.Clear();
                    Recents.AddRange(recents);
                    OnPropertyChanged(nameof(HasRecents));
                });
            });
        }

        public override void OnDisappear()
        {
            base.OnDisappear();
        }

        /// <summary>
        /// Items that are neither a MusicMix nor a library collection are ignored.
        /// </summary>
        private void ItemSelected(object historyItem)
        {
            if (historyItem is MusicMix mix)
            {
                PlayerManager.Instance.Play(mix);
                NavigationService.Instance.OpenPlayer();
                return;
            }

            if (historyItem is Data.MusicLibrary.ILibraryCollection collection)
            {
                PlayerManager.Instance.Play(collection);
                NavigationService.Instance.OpenPlayer();
                return;
            }
        }

        private void Import()
        {
            NavigationService.Instance.WowDownload();
        }

        #endregion Recents
    }
}
