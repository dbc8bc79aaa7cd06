/*
 * Image subclass with an empty constructor that adds no behavior of its own.
 */
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace AlviRel.View.Basic
{
    public class WowImage: Image
    {
        public WowImage()
        {
            
        }
    }
}
