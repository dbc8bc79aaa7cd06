/*
 * Supplies the navigation bar's title, button availability and an update badge. The bar's state is
 * refreshed from MainPage's navigation container when the view model is attached and on each
 * container navigation event. The badge shows either "U" after the app reports a new version, or
 * the number of downloads not yet present as title groups. After the first new-version notice,
 * download counts no longer overwrite it. Button commands re-check their Can* flag before
 * navigating.
 */
using CalneZa.Model;
using System;
using System.Linq;
using System.Windows.Input;
using AlviRel.Data;
using AlviRel.Data.API.Service;
using AlviRel.Services;
using AlviRel.View;
using Xamarin.Forms;
using AlviRel.Data.Database;
using AlviRel.Data.Database.Model;
using System.Collections.Generic;

namespace AlviRel.ViewModel
{
    public class NavigationBarViewModel : DSNavigationViewModel
    {
        public ICommand BackCommand { get; set; }
        public ICommand HomeCommand { get; set; }
        public ICommand AccountCommand { get; set; }
        public ICommand SearchCommand { get; set; }

        public bool CanGoBack { get; set; }
        public bool CanGoHome { get; set; }
        public bool CanGoLogin { get; set; }
        public bool CanGoSearch { get; set; }
        public string Title { get; set; }
        public ImageSource TitleImage { get; set; }
        public string Updates { get; set; }
        /// <summary>
        /// Once set, this suppresses UpdateDownloadBadge, so the "U" badge stays in place.
        /// </summary>
        public bool HasNewVersion;

        public bool ShowUpdateBadge => !string.IsNullOrEmpty(Updates);

        public NavigationBarViewModel()
        {
            BackCommand = new Command(Back);
            HomeCommand = new Command(Home);
            AccountCommand = new Command(Account);
            SearchCommand = new Command(Search);

            ((App)Application.Current).NewVersionDetected += (sender, e) =>
            {
                // This handler raises change notices for both Updates and the derived
                // ShowUpdateBadge, because the badge visibility depends on Updates.
                HasNewVersion = true;
                Updates = "U";
                OnPropertyChanged(nameof(Updates));
                OnPropertyChanged(nameof(ShowUpdateBadge));
            };

            // Download list changes and mix changes both trigger a recount through the same
            // handler.
            DownloadListService.Instance.DataChanged += UpdateDownloadBadge;

            MusicManager.Instance.MixesChangedEvent += UpdateDownloadBadge;
        }

        /// <summary>
        /// Counts downloads whose Id matches no TitleGroup Id. For example, 3 downloads with 1
        /// already in the mixes gives "2", and a count of 0 gives an empty string, which hides the
        /// badge.
        /// </summary>
        public void UpdateDownloadBadge(object sender, EventArgs e)
        {
            if (!HasNewVersion)
            {
                // The recount and the property notices run on the main thread.
                Device.BeginInvokeOnMainThread(async () =>
                {
                    var downloads = await DownloadListService.Instance.GetDownloadsAsync();

                    IEnumerable<TitleGroup> mixes = await TitleGroupRepository.GetAll();

                    var downloadsCount = 0;

                    // A null downloads result leaves the count at 0.
                    if (downloads != null)
                    {
                        downloadsCount = downloads.Where(d => !mixes.Any(m => m.Id.Equals(d.Id))).Count();
                    }

                    Updates = downloadsCount > 0 ? downloadsCount.ToString() : string.Empty;

                    OnPropertyChanged(nameof(Updates));
                    OnPropertyChanged(nameof(ShowUpdateBadge));
                });
            }
        }

        /// <summary>
        /// Subscribes to the container's navigation events; OnDetach removes the same handler, so
        /// attach and detach need to stay paired.
        /// </summary>
        public override void OnAttach()
        {
            base.OnAttach();

            Update();

            MainPage mainPage = Application.Current.MainPage as MainPage;

            if (mainPage != null)
            {
                mainPage.Container.NavigationEvent += Container_NavigationEvent;
            }
        }

        public override void OnDetach()
        {
            base.OnDetach();

            MainPage mainPage = Application.Current.MainPage as MainPage;

            if (mainPage != null)
            {
                mainPage.Container.NavigationEvent -= Container_NavigationEvent;
            }
        }

        private void Container_NavigationEvent(object sender, CalneZa.View.DSNavigationContainer.NavigationEventArgs e)
        {
            Update();
        }

        public void Update()
        {
            MainPage mainPage = Application.Current.MainPage as MainPage;

            if (mainPage != null)
            {
                // The null-conditional operators leave the title and image null when there is no
                // current view.
                Title = mainPage.Container.CurrentView?.Title;
                TitleImage = mainPage.Container.CurrentView?.TitleImage;

                // The three Can* flags are recomputed only when the status lacks the TrialEligible
                // flag. Otherwise they keep their previous values, which start as false.
                if (!PurchaseService.Instance.Status.HasFlag(SubscriptionStatus.TrialEligible))
                {
                    CanGoBack = mainPage.Container.CanGoBack;
                    // Home is available on any view except RootView, and Search on any view except
                    // SearchView.
                    CanGoHome = mainPage.Container.CurrentView as RootView == null;
                    CanGoSearch = mainPage.Container.CurrentView as SearchView == null;
                }

                OnPropertyChanged(null);
            }
        }

        private void Back()
        {
            if (CanGoBack)
            {
                NavigationService.Instance.Pop();
            }
        }

        private void Home()
        {
            if (CanGoHome)
            {
                NavigationService.Instance.Root();
            }
        }

        /// <summary>
        /// An authorized user gets the shop account dialog, started without awaiting; anyone else
        /// is sent to the login view.
        /// </summary>
        private void Account()
        {
            if (API.IsAuthorized)
            {
                TaskUtilities.FireAndForgetAsync(DialogService.Instance.ShowShopAccountDialog());
            }
            else
            {
                NavigationService.Instance.WowLogin();
            }
        }

        private void Search()
        {
            if (CanGoSearch)
            {
                NavigationService.Instance.Search();
            }
        }
    }
}
