/*
 * Lifecycle calls that a DSNavigationView hands on to every descendant implementing it.
 */
namespace CalneZa.View
{
    public interface IDSNavigationViewLifecycle
    {
        void OnAppear();
        void OnDisappear();
        void OnAttach();
        void OnDetach();
    }
}
