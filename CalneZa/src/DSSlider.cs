/*
 * Draws a horizontal slider from two 2 pixel track lines and a 20 pixel rounded knob placed
 * absolutely, with Value as a fraction from 0 to 1 of the width. A pan moves only a private seek
 * fraction, so the knob follows the finger while the track keeps showing Value. On release
 * UserValueChangedCommand receives the seek fraction; a cancelled drag reports nothing. The drag
 * itself never changes Value.
 * LayoutSubviews recomputes all three bounds and runs on size changes, Value changes and every pan
 * step.
 */
using System;
using System.Windows.Input;
using Xamarin.Forms;

namespace CalneZa.View
{
    public class DSSlider : AbsoluteLayout
    {
        BoxView _minLine;
        BoxView _maxLine;
        Frame _knob;
        bool _isDragging;
        double _startX;
        PanGestureRecognizer _swipeRecognizer;
        /// <summary>
        /// Fraction chosen by the current drag, or -1 when no drag position applies.
        /// </summary>
        double _seekValue = -1;
        public DSSlider()
        {
            _minLine = new BoxView();
            // Color setters both store the value and paint the child, so they must run after that
            // child exists.
            MinimumTrackColor = Color.White;
            Children.Add(_minLine);

            _maxLine = new BoxView();
            MaximumTrackColor = Color.White;
            Children.Add(_maxLine);

            _knob = new Frame();
            _knob.CornerRadius = 10;
            _knob.HasShadow = false;
            ThumbColor = Color.LightBlue;
            ThumbOutlineColor = Color.White;
            Children.Add(_knob);

            _swipeRecognizer = new PanGestureRecognizer();
            _swipeRecognizer.PanUpdated += (sender,e)=>
            {
                if(e.StatusType == GestureStatus.Started)
                {
                    _isDragging = true;
                    _seekValue = -1;
                    // Starts from the knob's center so the finger's movement is added to where the
                    // knob was drawn.
                    _startX = _knob.Bounds.Center.X;
                }
                else if (e.StatusType == GestureStatus.Running)
                {
                    SetSliderSeekValueX(_startX + e.TotalX);
                    LayoutSubviews();
                }
                else if (e.StatusType == GestureStatus.Completed || e.StatusType == GestureStatus.Canceled)
                {
                    _isDragging = false;
                    if(e.StatusType == GestureStatus.Completed && UserValueChangedCommand != null)
                    {
                        // Receives -1 if the gesture ended without any Running update.
                        UserValueChangedCommand.Execute(_seekValue);
                    }
                    _seekValue = -1;
                    LayoutSubviews();
                }
            };
            GestureRecognizers.Add(_swipeRecognizer);
            // Equal to the default, so no change callback fires. The setter's own LayoutSubviews
            // runs instead, before the size is known, and SizeChanged redoes it.
            Value = 0;
            SizeChanged += DSSlider_SizeChanged;
        }

        private void DSSlider_SizeChanged(object sender, System.EventArgs e)
        {
            LayoutSubviews();
        }

        public void LayoutSubviews()
        {
            // With Width 200, Height 40 and Value 0.25, the filled line spans x 0 to 50 at y 19,
            // the rest spans x 50 to 200, and the knob's box starts at 40,10 so it is centered on
            // 50,20.
            SetLayoutBounds(_minLine, new Rectangle(0, Height / 2 - 1, Width * Value, 2));
            SetLayoutBounds(_maxLine, new Rectangle(Width * Value, Height / 2 - 1, Width - Width * Value, 2));
            // While a seek fraction is set only the knob uses it; the track lines keep showing
            // Value.
            var value = _seekValue >= 0 ? _seekValue : Value;
            SetLayoutBounds(_knob, new Rectangle(Width * value - 10, Height / 2 - 10, 20, 20));
        }

        void SetSliderSeekValueX(double value)
        {
            // Clamped to 0..1: with Width 200, a start of 50 and TotalX 90 the fraction is 0.7,
            // while a position of 260 gives 1.
            var result = value / Width;
            if(result < 0)
            {
                result = 0;
            }
            else if (result > 1)
            {
                result = 1;
            }
            _seekValue = result;
        }
        public double Value
        {
            get
            {
                return (double)GetValue(ValueProperty);
            }
            set
            {
                SetValue(ValueProperty, value);
                // During a drag the setter skips layout, though ValuePropertyChanged still relays
                // on a real change; the knob stays on the seek fraction either way.
                if(_isDragging == false)
                {
                    LayoutSubviews();
                }
            }
        }
        /// <summary>
        /// True from pan Started until Completed or Canceled.
        /// </summary>
        public bool IsDragging
        {
            get
            {
                return _isDragging;
            }
        }

        public static readonly BindableProperty ValueProperty = BindableProperty.Create(
            propertyName: "Value",
            returnType: typeof(double),
            declaringType: typeof(DSSlider),
            defaultValue: 0.0, propertyChanged: ValuePropertyChanged,
            defaultBindingMode: BindingMode.OneWay);

        public ICommand UserValueChangedCommand
        {
            get
            {
                return (ICommand)GetValue(UserValueChangedCommandProperty);
            }
            set
            {
                SetValue(UserValueChangedCommandProperty, value);
            }
        }
        public static readonly BindableProperty UserValueChangedCommandProperty = BindableProperty.Create("UserValueChangedCommand", typeof(object), typeof(DSSlider), null);

        public Xamarin.Forms.Color MinimumTrackColor
        {
            get
            {
                return (Xamarin.Forms.Color)GetValue(MinimumTrackColorProperty);
            }
            set
            {
                SetValue(MinimumTrackColorProperty, value);
                // Bound values reach the line through this setter, as each colour's change
                // callback routes changes back through its setter.
                _minLine.BackgroundColor = value;
            }
        }
        public static readonly BindableProperty MinimumTrackColorProperty = BindableProperty.Create("MinimumTrackColor", typeof(Xamarin.Forms.Color), typeof(DSSlider), null, BindingMode.TwoWay, propertyChanged: (bindable, oldValue, newValue) => (bindable as DSSlider).MinimumTrackColor = (Xamarin.Forms.Color)newValue);

        public Xamarin.Forms.Color MaximumTrackColor
        {
            get
            {
                return (Xamarin.Forms.Color)GetValue(MaximumTrackColorProperty);
            }
            set
            {
                SetValue(MaximumTrackColorProperty, value);
                _maxLine.BackgroundColor = value;
            }
        }
        public static readonly BindableProperty MaximumTrackColorProperty = BindableProperty.Create("MaximumTrackColor", typeof(Xamarin.Forms.Color), typeof(DSSlider), null, BindingMode.TwoWay, propertyChanged: (bindable, oldValue, newValue) => (bindable as DSSlider).MaximumTrackColor = (Xamarin.Forms.Color)newValue);

        public Xamarin.Forms.Color ThumbColor
        {
            get
            {
                return (Xamarin.Forms.Color)GetValue(ThumbColorProperty);
            }
            set
            {
                SetValue(ThumbColorProperty, value);
                _knob.BackgroundColor = value;
            }
        }
        public static readonly BindableProperty ThumbColorProperty = BindableProperty.Create("ThumbColor", typeof(Xamarin.Forms.Color), typeof(DSSlider), null, propertyChanged: ThumbColorPropertyChanged);
        /// <summary>
        /// Runs the setter so a bound color reaches the knob; setting an equal value again does not
        /// raise the callback.
        /// </summary>
        private static void ThumbColorPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            (bindable as DSSlider).ThumbColor = (Xamarin.Forms.Color)newValue;
        }
        private static void ValuePropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            (bindable as DSSlider)?.LayoutSubviews();
        }
        public Xamarin.Forms.Color ThumbOutlineColor
        {
            get
            {
                return (Xamarin.Forms.Color)GetValue(ThumbOutlineColorProperty);
            }
            set
            {
                SetValue(ThumbOutlineColorProperty, value);
                _knob.BorderColor = value;
            }
        }
        public static readonly BindableProperty ThumbOutlineColorProperty = BindableProperty.Create("ThumbOutlineColor", typeof(Xamarin.Forms.Color), typeof(DSSlider), null, BindingMode.TwoWay, propertyChanged: (bindable, oldValue, newValue) => (bindable as DSSlider).ThumbOutlineColor = (Xamarin.Forms.Color)newValue);
    }
}
