/*
 * Backs a trial prompt whose single command starts the navigation service's login flow, the same
 * one the purchase screen's login command opens.
 */
using System.Windows.Input;
using CalneZa.Model;
using AlviRel.Helpers;
using AlviRel.Services;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace AlviRel.ViewModel
{
    public class TrialViewModel : DSNavigationViewModel
    {
        #region Commands

        public ICommand StartTrialCommand { get; private set; }

        #endregion Commands

        public TrialViewModel()
        {
            StartTrialCommand = new Command(StartTrial);
        }

        public override void OnAppear()
        {
            base.OnAppear();
        }

        public void StartTrial()
        {
            NavigationService.Instance.WowLogin();
        }
    }
}
