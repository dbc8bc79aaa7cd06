/*
 * Draws a vertical slider from two thin BoxView tracks and a round Frame knob inside an
 * AbsoluteLayout, with Value read as a fraction where 1 puts the knob at the top and 0 at the
 * bottom. A pan gesture moves only a private seek value. Each Running update turns the finger's Y
 * position into a clamped fraction and re-lays out the knob; on Completed the seek value is passed
 * to UserValueChangedCommand and then dropped, on Canceled only dropped. The drag never writes
 * Value, so the knob returns to Value's position unless the command or a binding sets it.
 * LayoutSubviews alone positions the children and runs on size changes, Value changes and gesture
 * steps.
 */
using System;
using System.Windows.Input;
using Xamarin.Forms;

namespace CalneZa.View
{
    /// <summary>
    /// A slider, that emits value changed events when the user stops moving the knob.
    /// Set Value to change the value from non-user code.
    /// </summary>
    public class DSVerticalSlider : AbsoluteLayout
    {
        public DSVerticalSlider()
        {
            // Track and knob colours are assigned through the properties, whose CLR setters copy the
            // colour onto these children, so each child must exist first.
            _minLine = new BoxView();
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

            // Added last so the knob is drawn above both tracks.
            Children.Add(_knob);

            _swipeRecognizer = new PanGestureRecognizer();
            _swipeRecognizer.PanUpdated += ((sender, e) =>
            {
                if (e.StatusType == GestureStatus.Started)
                {
                    _isDragging = true;
                    // -1 marks that no seek value has been taken yet, so LayoutSubviews falls back
                    // to Value.
                    _seekValue = -1;
                    // The knob's centre at gesture start is the reference point, since TotalY is
                    // measured from where the finger went down.
                    _startY = _knob.Bounds.Center.Y;
                }
                else if (e.StatusType == GestureStatus.Running)
                {
                    // E.g. knob centre 150 and finger moved up 50 (TotalY -50) in a slider 200
                    // high: Y 100 gives a seek value of (200-100)/200 = 0.5.
                    SetSliderSeekValueY(_startY + e.TotalY);
                    LayoutSubviews();
                }
                else if (e.StatusType == GestureStatus.Completed || e.StatusType == GestureStatus.Canceled)
                {
                    _isDragging = false;
                    // If the gesture ends without any Running update, the command receives -1.
                    if (e.StatusType == GestureStatus.Completed)
                        UserValueChangedCommand?.Execute(_seekValue);
                    _seekValue = -1;
                    // With the seek value cleared, the knob is placed from Value again.
                    LayoutSubviews();
                }
            });

            this.GestureRecognizers.Add(_swipeRecognizer);

            // Makes sure the Value property is initialized
            this.Value = 0.0;
            // Width and Height are only known after sizing, so the layout is redone on every size
            // change.
            this.SizeChanged += DSVerticalSlider_SizeChanged;

        }

        private void DSVerticalSlider_SizeChanged(object sender, EventArgs e)
        {
            LayoutSubviews();
        }

        private BoxView _minLine, _maxLine;
        private Frame _knob;
        private bool _isDragging;
        private double _startY;
        private double _seekValue = -1;
        private PanGestureRecognizer _swipeRecognizer;

        #region P R O P E R T I E S ##########################################

        public static readonly BindableProperty UserValueChangedCommandProperty =
            BindableProperty.Create(
                propertyName: "UserValueChangedCommand",
                returnType: typeof(object),
                declaringType: typeof(DSVerticalSlider),
                defaultValue: null,
                defaultBindingMode: BindingMode.Default,
                validateValue: null,
                propertyChanged: null,
                propertyChanging: null
            );

        public static readonly BindableProperty MinimumTrackColorProperty =
            BindableProperty.Create(
                propertyName: "MinimumTrackColor",
                returnType: typeof(Color),
                declaringType: typeof(DSVerticalSlider),
                defaultValue: null,
                defaultBindingMode: BindingMode.OneWay,
                validateValue: null,
                propertyChanged: (bindable, oldValue, newValue) => (bindable as DSVerticalSlider).MinimumTrackColor = (Color)newValue,
                propertyChanging: null
            );

        public static readonly BindableProperty MaximumTrackColorProperty =
            BindableProperty.Create(
                propertyName: "MaximumTrackColor",
                returnType: typeof(Color),
                declaringType: typeof(DSVerticalSlider),
                defaultValue: null,
                defaultBindingMode: BindingMode.OneWay,
                validateValue: null,
                propertyChanged: (bindable, oldValue, newValue) => (bindable as DSVerticalSlider).MaximumTrackColor = (Color)newValue,
                propertyChanging: null
            );

        public static readonly BindableProperty ThumbColorProperty =
            BindableProperty.Create(
                propertyName: "ThumbColor",
                returnType: typeof(Color),
                declaringType: typeof(DSVerticalSlider),
                defaultValue: null,
                defaultBindingMode: BindingMode.Default,
                validateValue: null,
                propertyChanged: ThumbColorPropertyChanged,
                propertyChanging: null
            );

        public static readonly BindableProperty ThumbOutlineColorProperty =
            BindableProperty.Create(
                propertyName: "ThumbOutlineColor",
                returnType: typeof(Color),
                declaringType: typeof(DSVerticalSlider),
                defaultValue: null,
                defaultBindingMode: BindingMode.OneWay,
                validateValue: null,
                propertyChanged: (bindable, oldValue, newValue) => (bindable as DSVerticalSlider).ThumbOutlineColor = (Color)newValue,
                propertyChanging: null
            );

        public static readonly BindableProperty ValueProperty =
            BindableProperty.Create(
                propertyName: "Value",
                returnType: typeof(double),
                declaringType: typeof(DSVerticalSlider),
                defaultValue: 0.0,
                defaultBindingMode: BindingMode.TwoWay,
                validateValue: null,
                propertyChanged: ValuePropertyChanged,
                propertyChanging: null
            );

        /// <summary>
        /// Copies a bound or styled ThumbColor onto the knob through the CLR setter; setting the
        /// same value again raises no further change callback, which ends the round trip.
        /// </summary>
        private static void ThumbColorPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            (bindable as DSVerticalSlider).ThumbColor = (Color)newValue;
        }

        /// <summary>
        /// Runs only when the stored value actually changes, including changes made through a
        /// binding, which bypass the Value setter.
        /// </summary>
        private static void ValuePropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            (bindable as DSVerticalSlider)?.LayoutSubviews();
        }

        /// <summary>
        /// True from the pan's Started state until its Completed or Canceled state.
        /// </summary>
        public bool IsDragging
        {
            get
            {
                return _isDragging;
            }
        }

        /// <summary>
        /// A command that is executed when the user stops moving the knob.
        /// </summary>
        /// <value>The command.</value>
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

        /// <summary>
        /// Sets the color of the minimum track.
        /// </summary>
        /// <value>The color of the minimum track.</value>
        public new Color MinimumTrackColor
        {
            get
            {
                return (Color)GetValue(MinimumTrackColorProperty);
            }
            set
            {
                SetValue(MinimumTrackColorProperty, value);
                // Bound or styled values reach here through the property's change callback.
                _minLine.BackgroundColor = value;
            }
        }

        /// <summary>
        /// Sets the color of the maximum track.
        /// </summary>
        /// <value>The color of the maximum track.</value>
        public new Color MaximumTrackColor
        {
            get
            {
                return (Color)GetValue(MaximumTrackColorProperty);
            }
            set
            {
                SetValue(MaximumTrackColorProperty, value);
                _maxLine.BackgroundColor = value;
            }
        }

        /// <summary>
        /// Sets the color of the indicator thumb.
        /// </summary>
        /// <value>The color of the thumb.</value>
        public Color ThumbColor
        {
            get
            {
                return (Color)GetValue(ThumbColorProperty);
            }
            set
            {
                SetValue(ThumbColorProperty, value);
                _knob.BackgroundColor = value;
            }
        }

        /// <summary>
        /// Sets the color of the indicator thumbs outline.
        /// </summary>
        /// <value>The color of the thumb outline.</value>
        public Color ThumbOutlineColor
        {
            get
            {
                return (Color)GetValue(ThumbOutlineColorProperty);
            }
            set
            {
                SetValue(ThumbOutlineColorProperty, value);
                _knob.BorderColor = value;
            }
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
                // The layout is skipped here during a drag, but the change callback still re-lays
                // out whenever the value differs.
                if (!_isDragging)
                    LayoutSubviews();
            }
        }

        public void LayoutSubviews()
        {
            // Tracks are 2 wide, centred, and split at Height*(1-Value) from the top, where the knob
            // sits; e.g. Height 200 and Value 0.7 give _maxLine y 0 to 60 and _minLine y 60 to 200.
            AbsoluteLayout.SetLayoutBounds(_minLine,
                            new Rectangle(Width / 2 -1, Height - Height * Value, 2, Height * (Value))
                       );
            AbsoluteLayout.SetLayoutBounds(_maxLine,
                            new Rectangle(Width / 2 -1, 0, 2, Height - Height * Value)
                       );
            // During a drag the seek value takes precedence over Value.
            double val = (_seekValue >= 0.0 ? _seekValue : Value);
            // The 20 by 20 knob's centre sits Height*(1-val) from the top, so val 1 is the top
            // edge and 0 the bottom edge.
            AbsoluteLayout.SetLayoutBounds(_knob,
                new Rectangle(Width / 2 - 10, Height - Height * val - 10, 20, 20)
              );
        }

        private void SetSliderSeekValueY(double value)
        {
            double seekValue;
            // Inverts Y so that a higher finger gives a larger fraction, then clamps to 0..1, so a
            // drag past either end pins the knob at that end.
            seekValue = (Height - value) / Height;
            if (seekValue < 0.0)
                seekValue = 0.0;
            else if (seekValue > 1.0)
                seekValue = 1.0;
            _seekValue = seekValue;
        }

        #endregion

    }
}
