/*
 * Subclasses the Xamarin.Forms Button without adding any behavior or state.
 */
using Xamarin.Forms;

namespace AlviRel.View.Basic
{
    public class WowButton : Button
    {
        public WowButton()
        {
        }
    }
}
