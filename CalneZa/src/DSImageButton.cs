/*
 * Turns an image into a tappable button: a touch effect feeds every touch event into one handler,
 * which dims the image to half opacity while pressed and restores it when the touch is released,
 * cancelled or exits. A release that follows a press, with no cancel or exit between, raises
 * Clicked and then runs Command with CommandParameter. The _didPress field carries the press
 * between separate touch events.
 */
using System;
using System.Windows.Input;
using CalneZa.TouchTracking;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace CalneZa.View
{
    public class DSImageButton : Image
    {
        public static readonly BindableProperty CommandProperty = BindableProperty.Create(propertyName: "Command", returnType: typeof(ICommand), declaringType: typeof(DSImageButton), defaultValue: default(ICommand), defaultBindingMode: BindingMode.OneWay);
        public static readonly BindableProperty CommandParameterProperty = BindableProperty.Create(propertyName: "CommandParameter", returnType: typeof(object), declaringType: typeof(DSImageButton), defaultValue: default(object), defaultBindingMode: BindingMode.TwoWay);
        /// <summary>
        /// Set on every Pressed event and cleared by Cancelled, Exited or a Released event that has
        /// raised the click.
        /// </summary>
        bool _didPress;

        public event EventHandler Clicked;

        public ICommand Command
        {
            get { return (ICommand)GetValue(CommandProperty); }
            set { SetValue(CommandProperty, value); }
        }

        public object CommandParameter
        {
            get { return GetValue(CommandParameterProperty); }
            set { SetValue(CommandParameterProperty, value); }
        }

        public DSImageButton()
        {
            Aspect = Aspect.AspectFit;

            var touchEffect = new TouchEffect();
            touchEffect.TouchAction += TouchEffect_TouchAction;
            Effects.Add(touchEffect);

            var tapGestureRecognizer = new TapGestureRecognizer();
            GestureRecognizers.Add(tapGestureRecognizer);
        }

        /// <summary>
        /// Disabled buttons return here before any opacity change or click.
        /// </summary>
        void TouchEffect_TouchAction(object sender, TouchActionEventArgs args)
        {
            if (IsEnabled == false)
            {
                return;
            }
            // Dimming is skipped when Opacity has a binding, so a bound value is never overwritten
            // by the press feedback.
            if (BindingObjectExtensions.GetBinding(this, OpacityProperty) == null)
            {
                if (args.Type == TouchActionType.Pressed)
                {
                    _didPress = true;
                    Opacity = 0.5;
                }
                else if (args.Type == TouchActionType.Released || args.Type == TouchActionType.Cancelled || args.Type == TouchActionType.Exited)
                {
                    Opacity = 1.0;
                }
            }
            // Recorded outside the opacity branch, so presses still count when Opacity is bound.
            if (args.Type == TouchActionType.Pressed)
            {
                _didPress = true;
                return;
            }
            // Only Released completes a click; Cancelled and Exited end the press and raise nothing.
            if (args.Type == TouchActionType.Cancelled || args.Type == TouchActionType.Exited)
                _didPress = false;
            if (args.Type == TouchActionType.Released && _didPress)
            {
                Clicked?.Invoke(this, null);
                Command?.Execute(CommandParameter);
                _didPress = false;
            }
        }
    }
}
