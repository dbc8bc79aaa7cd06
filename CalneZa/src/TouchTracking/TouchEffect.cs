/*
 * A touch effect: the platform half reports every touch of the element through OnTouchAction,
 * which raises TouchAction.
 */
using System;
using Xamarin.Forms;

namespace CalneZa.TouchTracking
{
    public enum TouchActionType
    {
        Pressed,
        Moved,
        Released,
        Cancelled,
        Exited
    }

    public class TouchActionEventArgs : EventArgs
    {
        public TouchActionEventArgs(TouchActionType type, Point location)
        {
            Type = type;
            Location = location;
        }

        public TouchActionType Type { get; }
        public Point Location { get; }
    }

    public class TouchEffect : RoutingEffect
    {
        public event EventHandler<TouchActionEventArgs> TouchAction;

        public TouchEffect() : base("CalneZa.TouchEffect")
        {
        }

        public void OnTouchAction(Element element, TouchActionEventArgs args)
        {
            TouchAction?.Invoke(element, args);
        }
    }
}
