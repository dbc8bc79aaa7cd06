/*
 * Lets shared Xamarin.Forms views attach the platform border effect by its registered name.
 */
using Xamarin.Forms;

namespace AlviRel
{
    public class WowBorderEffect : RoutingEffect
    {
        public WowBorderEffect() : base("WowMusic.WowBorderEffect") { }
    }
}
