/*
 * Backs a prompt about importing: one command opens the download flow that the root screen's
 * import button also opens, and the other returns to the root screen.
 */
using System.Windows.Input;
using AlviRel.Services;
using Xamarin.Forms;

namespace AlviRel.ViewModel
{
    public class WowAskImportViewModel
    {
        #region Commands

        public ICommand ImportNowCommand { get; private set; }

        public ICommand LaterCommand { get; private set; }

        #endregion Commands

        public WowAskImportViewModel()
        {
            ImportNowCommand = new Command(ImportNow);
            LaterCommand = new Command(Later);
        }

        private void ImportNow()
        {
            NavigationService.Instance.WowDownload();
        }

        private void Later()
        {
            NavigationService.Instance.Root();
        }
    }
}
