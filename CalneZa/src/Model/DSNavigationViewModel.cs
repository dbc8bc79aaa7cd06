/*
 * Base of the view models that DSNavigationView binds: the view runs the four lifecycle
 * commands, which call the overridable lifecycle methods.
 */
using System.ComponentModel;
using System.Windows.Input;
using Xamarin.Forms;

namespace CalneZa.Model
{
    [Preserve(AllMembers = true)]
    public class DSNavigationViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public ICommand OnAppearCommand { get; }
        public ICommand OnDisappearCommand { get; }
        public ICommand OnAttachCommand { get; }
        public ICommand OnDetachCommand { get; }

        public DSNavigationViewModel()
        {
            OnAppearCommand = new Command(OnAppear);
            OnDisappearCommand = new Command(OnDisappear);
            OnAttachCommand = new Command(OnAttach);
            OnDetachCommand = new Command(OnDetach);
        }

        public void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public virtual void OnAppear()
        {
        }

        public virtual void OnDisappear()
        {
        }

        public virtual void OnAttach()
        {
        }

        public virtual void OnDetach()
        {
        }
    }
}
