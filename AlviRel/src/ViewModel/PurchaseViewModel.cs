/*
 * Backs a purchase screen with a button caption translated once when the object is created, a
 * trial flag read from the purchase service's status flags, and two commands: one opens an
 * external store page and one starts the navigation service's login flow.
 */
using System.Windows.Input;
using CalneZa.Model;
using AlviRel.Data.API.Service;
using AlviRel.Helpers;
using AlviRel.Services;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace AlviRel.ViewModel
{
    public class PurchaseViewModel : DSNavigationViewModel
    {
        #region Commands

        public ICommand ShopCommand { get; private set; }

        public ICommand LoginCommand { get; private set; }

        #endregion Commands

        public string PurchaseButtonText { get; set; } = StringAdditions.Translate("PurchaseSubscription");

        public PurchaseViewModel()
        {
            ShopCommand = new Command(Shop);
            LoginCommand = new Command(Login);
        }

        public string ItemText { get; set; }

        public bool AllowTrial => PurchaseService.Instance.Status.HasFlag(SubscriptionStatus.TrialEligible);

        #region Commands

        public void Shop()
        {
            // The launch task is passed to FireAndForgetAsync rather than awaited, so the command
            // returns without waiting for the browser.
            Launcher.OpenAsync("https://store.example/login").FireAndForgetAsync();
        }

        public void Login()
        {
            NavigationService.Instance.WowLogin();
        }

        #endregion
    }
}
