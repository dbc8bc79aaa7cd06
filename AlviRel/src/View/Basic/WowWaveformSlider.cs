/*
 * Shows a waveform for an audio file or URL and lets the user seek along it by touch. Amplitudes
 * are computed on a background task and redrawn as a mirrored path on the main thread. All
 * overlays (centre line, played-part shadow, position line, touch line and marker images) are
 * placed by LayoutSubviews from relative 0..1 values multiplied by the control's width. During a
 * drag a separate seek value overrides the bound Value, so the display follows the finger until
 * release. The new position is then reported through UserValueChangedCommand.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using CalneZa.TouchTracking;
using ManagedBass;
using AlviRel.Model.WMMediaPlayer;
using Xamarin.Forms;
using Xamarin.Forms.Shapes;

using ManagedBass.Fx;
using AlviRel.Model.Metadata;

using Shape = Xamarin.Forms.Shapes.Shape;
using Rectangle = Xamarin.Forms.Rectangle;
using System.Threading.Tasks;
using System.Windows.Input;
using AlviRel.Helpers;
using Xamarin.Essentials;

namespace AlviRel.View.Basic
{
    /// <summary>
    /// Renders an audio file's waveform and serves as a visual slider control.
    /// </summary>
    public class WowWaveformSlider : Frame
    {
        /// <summary>
        /// Children are added in drawing order: line, waveform, shadow, position line, touch line,
        /// and the marker images last, on top.
        /// </summary>
        readonly AbsoluteLayout _contentLayout;
        readonly BoxView _lineView;
        readonly BoxView _leftShadowView;

        readonly Path _waveformPath;
        readonly BoxView _positionMarkerView;
        readonly BoxView _touchMarkerView;

        /// <summary>
        /// -1 hides the touch line; otherwise a 0..1 fraction of the width.
        /// </summary>
        double _touchMarkerPosition = -1;

        /// <summary>
        /// Image views in the same order as MarkerSource, so LayoutSubviews can pair them by index.
        /// </summary>
        readonly List<Xamarin.Forms.Image> _positionMarkers = new List<Xamarin.Forms.Image>();

        #region Binded Properties

        public static readonly BindableProperty UserValueChangedCommandProperty =
            BindableProperty.Create(nameof(UserValueChangedCommand), typeof(object), typeof(WowWaveformSlider), null, BindingMode.Default);
        public static readonly BindableProperty LongPressCommandProperty =
            BindableProperty.Create(nameof(LongPressCommand), typeof(object), typeof(WowWaveformSlider), null, BindingMode.Default);

        public static readonly BindableProperty ValueProperty =
            BindableProperty.Create(nameof(Value), typeof(double), typeof(WowWaveformSlider), 0.0, BindingMode.TwoWay, propertyChanged: ValuePropertyChanged);
        public static readonly BindableProperty AudioFileProperty =
            BindableProperty.Create(nameof(AudioFile), typeof(string), typeof(WowWaveformSlider), null, BindingMode.OneWay, propertyChanged: AudioFilePropertyChanged);
        public static readonly BindableProperty MarkerSourceProperty =
            BindableProperty.Create(nameof(MarkerSource), typeof(IEnumerable<WowWaveformMarker>), typeof(WowWaveformSlider), null, BindingMode.OneWay, propertyChanged:MarkerSourcePropertyChanged);

        /// <summary>
        /// Together these keep one render at a time: a new request during a render sets
        /// _scheduleRerender, which aborts the running loop and restarts it afterwards.
        /// </summary>
        bool _isRendering = false;
        bool _scheduleRerender = false;

        private bool _isDragging = false;
        private bool _didTriggerLongPress = false;

        /// <summary>
        /// Press X used to tell a drag (more than 10 units of horizontal travel) from a tap;
        /// _seekValue stays -1 until a drag or tap sets a clamped 0..1 value.
        /// </summary>
        private double _startX = -1;
        private double _seekValue = -1;

        #endregion

        public WowWaveformSlider()
        {
            Padding = 0;
            HasShadow = false;

            //Appearance
            this.BorderColor = Color.White;
            this.BackgroundColor = Color.Transparent;
            this.CornerRadius = 3.0f;
            this.IsClippedToBounds = true;

            //content layout
            _contentLayout = new AbsoluteLayout()
            {
                BackgroundColor = Color.Transparent
            };

            this.Content = _contentLayout;

            this._lineView = new BoxView() { HeightRequest = 1, BackgroundColor = Color.White };
            _contentLayout.Children.Add(_lineView);

            //waveform
            this._waveformPath = new Path();
            RefreshPathParams();

            _contentLayout.Children.Add(_waveformPath);

            this._leftShadowView = new BoxView() { BackgroundColor = Color.FromRgba(0, 0, 0, 96) };
            _contentLayout.Children.Add(_leftShadowView);

            //Draw position marker and touch and touch end marker
            _positionMarkerView = new BoxView { BackgroundColor = Color.White };
            _contentLayout.Children.Add(_positionMarkerView);


            this._touchMarkerView = new BoxView { BackgroundColor = Color.FromHex("#00ffc0")};
            _contentLayout.Children.Add(this._touchMarkerView);

            // The default is already 0.0, so the change callback may not fire; the setter itself
            // runs LayoutSubviews when no drag is active.
            Value = 0.0;

            SizeChanged += WowWaveformSlider_SizeChanged;

            //Add global touch recognizer
            var touchRecognizer = new CalneZa.TouchTracking.TouchEffect();
            touchRecognizer.TouchAction += TouchEffect_TouchAction;
            this.Effects.Add(touchRecognizer);

            //tap gesture
            this.GestureRecognizers.Add(new TapGestureRecognizer()
            {
            });
        }

        #region Events

        private void WowWaveformSlider_SizeChanged(object sender, EventArgs e)
        {
            this.LayoutSubviews();
        }

        private void TouchEffect_TouchAction(object sender, CalneZa.TouchTracking.TouchActionEventArgs args)
        {
            if (!IsEnabled)
                return;

            // A press starts a one-shot 0.5 s timer (returning false stops it). If the finger is
            // still down and no drag has begun, LongPressCommand gets the press X as a fraction of
            // Width (not clamped) and the touch line is hidden.
            if (args.Type == TouchActionType.Pressed)
            {
                _isDragging = true;
                _didTriggerLongPress = false;
                _seekValue = -1;
                _startX = args.Location.X;

                //setup long press timer
                Device.StartTimer(TimeSpan.FromSeconds(0.5), () =>
                {
                    if (_isDragging && _seekValue < 0)
                    {
                        LongPressCommand?.Execute(args.Location.X / this.Width);
                        _didTriggerLongPress = true;
                        _touchMarkerPosition = -1;
                        UpdateTouchMarkerPosition(-1);
                    }

                    return false;
                });
            }
            else if (args.Type == TouchActionType.Released || args.Type == TouchActionType.Cancelled || args.Type == TouchActionType.Exited)
            {
                _isDragging = false;

                // A drag reports its seek value. A press that was neither dragged nor long-pressed
                // counts as a tap and seeks to the release X. A long press without a drag reports
                // nothing.
                if (_seekValue >= 0)
                {
                    UserValueChangedCommand?.Execute(_seekValue);
                }
                else if (!_didTriggerLongPress)
                {
                    SetSliderSeekValueX(args.Location.X);
                    UserValueChangedCommand?.Execute(_seekValue);
                }

                // The seek value is cleared before relayout so the shadow and position line return
                // to the bound Value.
                _seekValue = -1;
                this.LayoutSubviews();
                _touchMarkerPosition = -1;
                UpdateTouchMarkerPosition(-1);
            }
            else if (args.Type == TouchActionType.Moved)
            {
                if (!_didTriggerLongPress)
                {
                    // Past the 10-unit threshold the touch line is hidden and the shadow and
                    // position line follow the finger. Within it, or after a long press, only the
                    // touch line moves.
                    if (Math.Abs(args.Location.X - _startX) > 10)
                    {
                        _touchMarkerPosition = -1;
                        UpdateTouchMarkerPosition(-1);

                        SetSliderSeekValueX(args.Location.X);

                        this.LayoutSubviews();
                    }
                    else
                    {
                        UpdateTouchMarkerPosition(args.Location.X);
                    }
                }
                else
                {
                    UpdateTouchMarkerPosition(args.Location.X);
                }
            }
        }

        #endregion

        #region Layout

        /// <summary>
        /// Each call recomputes every overlay from the current size and value. Example: Width 300
        /// and value 0.25 give a 75-wide shadow and a 3-wide position line at x 73.5, centred on
        /// 75.
        /// </summary>
        public void LayoutSubviews()
        {
            AbsoluteLayout.SetLayoutBounds(_lineView, new Rectangle(0, this.Height / 2.0 - 1, this.Width, 2));

            //waveform full size
            AbsoluteLayout.SetLayoutBounds(_waveformPath, new Rectangle(0, 0, this.Width, this.Height));

            //determine whether we draww from _seekValue or from Value
            var v = this._seekValue >= 0 ? this._seekValue : this.Value;
            AbsoluteLayout.SetLayoutBounds(_leftShadowView, new Rectangle(0, 0, this.Width * v, this.Height));

            // current position marker
            AbsoluteLayout.SetLayoutBounds(_positionMarkerView, new Rectangle(this.Width * v - 1.5, 0, 3, this.Height));

            // Marker images are placed only when their count matches MarkerSource, since an
            // in-place change can run before RefreshMarkers rebuilds them. A marker at 0.5 with
            // width 20 on a 300-wide control starts at x 140.
            if (MarkerSource?.Count() == this._positionMarkers.Count)
            {
                var i = 0;
                foreach (var e in MarkerSource)
                {
                    AbsoluteLayout.SetLayoutBounds(this._positionMarkers[i], new Rectangle((this.Width * e.RelativePosition) - (e.Width / 2), 0, e.Width, this.Height));
                    i += 1;
                }
            }

            UpdateTouchMarkerPosition();
        }

        /// <summary>
        /// With no argument the stored position is kept, so LayoutSubviews only rescales it. An X
        /// is clamped to 0..1 of Width, e.g. 350 on a 300-wide control becomes 1.0.
        /// </summary>
        void UpdateTouchMarkerPosition(double x = -1)
        {
            if (x >= 0)
            {
                var relValue = x / Width;
                if (relValue < 0.0)
                    relValue = 0.0;
                else if (relValue > 1.0)
                    relValue = 1.0;

                _touchMarkerPosition = relValue;
            }


            if (_touchMarkerPosition < 0)
            {
                this._touchMarkerView.IsVisible = false;
            }
            else
            {
                _touchMarkerView.IsVisible = true;
            }
            
                // Bounds are set even when hidden; at -1 the x is simply off to the left.
                AbsoluteLayout.SetLayoutBounds(_touchMarkerView, new Rectangle(Width * _touchMarkerPosition - 1.5, 0, 3, Height));
        }

        /// <summary>
        /// Converts a touch X to a clamped 0..1 seek value: -5 gives 0, and 150 on a 300-wide
        /// control gives 0.5.
        /// </summary>
        void SetSliderSeekValueX(double value)
        {
            var relValue = value / this.Width;
            if (relValue < 0.0)
                relValue = 0.0;
            else if (relValue > 1.0)
                relValue = 1.0;

            _seekValue = relValue;
        }

        #endregion

        #region Binding

        public double Value
        {
            get { return (double)GetValue(ValueProperty); }
            set
            {
                SetValue(ValueProperty, value);
                if (_isDragging == false)
                    LayoutSubviews();
            }
        }

        /// <summary>
        /// Also runs during a drag, which is harmless because LayoutSubviews prefers _seekValue
        /// while it is non-negative.
        /// </summary>
        static void ValuePropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            (bindable as WowWaveformSlider)?.LayoutSubviews();
        }

        public bool IsDragging
        {
            get => _isDragging;
        }

        public ICommand UserValueChangedCommand
        {
            get { return (ICommand)GetValue(UserValueChangedCommandProperty); }
            set { SetValue(UserValueChangedCommandProperty, value); }
        }

        public ICommand LongPressCommand
        {
            get { return (ICommand)GetValue(LongPressCommandProperty); }
            set { SetValue(LongPressCommandProperty, value); }
        }


        public string AudioFile
        {
            get { return GetValue(AudioFileProperty) as string; }
            set { SetValue(AudioFileProperty, value); }
        }

        static void AudioFilePropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            (bindable as WowWaveformSlider)?.RenderWaveform();
        }

        public IEnumerable<WowWaveformMarker> MarkerSource
        {
            get { return GetValue(MarkerSourceProperty) as IEnumerable<WowWaveformMarker>; }
            set { SetValue(MarkerSourceProperty, value); }
        }

        /// <summary>
        /// Moves the CollectionChanged handler from the old collection to the new one, so in-place
        /// edits also rebuild the markers.
        /// </summary>
        static void MarkerSourcePropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            if (oldValue is INotifyCollectionChanged oldSource)
            {
                oldSource.CollectionChanged -= (bindable as WowWaveformSlider).MarkerSource_CollectionChanged;
            }
            if (newValue is INotifyCollectionChanged newSource)
            {
                newSource.CollectionChanged += (bindable as WowWaveformSlider).MarkerSource_CollectionChanged;
            }

            (bindable as WowWaveformSlider)?.RefreshMarkers();
        }

        private void MarkerSource_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (sender is IEnumerable enumerable)
                RefreshMarkers();
        }

        #endregion

        #region Rendering

        /// <summary>
        /// Discards all previous image views and creates one per marker in enumeration order, which
        /// the index pairing in LayoutSubviews relies on.
        /// </summary>
        void RefreshMarkers()
        {
            foreach (var e in _positionMarkers)
                this._contentLayout.Children.Remove(e);
            _positionMarkers.Clear();

            if (MarkerSource != null)
            {
                foreach (var e in MarkerSource)
                {
                    var m = new Xamarin.Forms.Image()
                    {
                        BackgroundColor = Color.Transparent,
                        Source = e.Source,
                        Aspect = Aspect.AspectFit,
                        Background = new SolidColorBrush() { Color = e.BackgroundColor }
                    };
                    _positionMarkers.Add(m);
                    this._contentLayout.Children.Add(m);
                }
            }

            this.LayoutSubviews();
        }

        List<double> _amplitudes = new List<double>();

        /// <summary>
        /// Runs on the main thread. It clears the amplitudes and draws a flat path at once, opens
        /// the stream here, and reads it on a background task.
        /// </summary>
        void RenderWaveform()
        {
            if (_isRendering)
            {
                _scheduleRerender = true;
                return;
            }

            _isRendering = true;

            _amplitudes.Clear();
            ConvertAmplitudesToPath();

            if (AudioFile == null)
            {
                _isRendering = false;
                return;
            }

            // A plain file path is accepted as well as a URI, since Uri turns absolute paths into
            // file URIs; local files are opened by path, others as URL streams.
            var path = new Uri(AudioFile);

            int stream = 0;
            if (path.IsFile)
                stream = Bass.CreateStream(path.FullPath(), 0, 0, BassFlags.Decode | BassFlags.Float | BassFlags.Prescan | BassFlags.Unicode);
            else
                stream = BassHelpers.StreamCreateUrlSL(path.AbsoluteUri, 0, BassFlags.Decode | BassFlags.Float | BassFlags.Prescan | BassFlags.Unicode, null, IntPtr.Zero);

            Task.Run(async () =>
            {
                try
                {
                    if (stream != 0)
                    {
                        var totalBytes = Bass.ChannelGetLength(stream, PositionFlags.Bytes);
                        // Float decoding gives 4 bytes per sample. Over 10,000,000 samples (about
                        // 40 MB decoded), reads grow from 100 to 5000 floats to reduce the number
                        // of calls.
                        var totalSamples = totalBytes / 4;
                        var sampleCount = 100;

                        if (totalSamples > 10000000)
                            sampleCount = 5000;

                        var sampleBuffer = new float[sampleCount];
                        int readBytes = 0;

                        double _wave_avg = 0.0;

                        int v, _wave_num = 0, _wave_pos = 0;
                        while ((readBytes = Bass.ChannelGetData(stream, sampleBuffer, sampleCount * 4)) > 0)
                        {
                            // A newer request aborts this pass by throwing; the empty catch
                            // swallows it, and finally still frees the stream.
                            if (_scheduleRerender)
                                throw new Exception("skipping");

                            for (int i = 0; i < readBytes / 4; i++)
                                _wave_avg += Math.Abs(sampleBuffer[i]);
                            _wave_num += readBytes / 4;

                            // draw a line every 1/1000 of the file length
                            v = (int)((double)Bass.ChannelGetPosition(stream, PositionFlags.Bytes) / totalBytes * 1000);
                            if (v != _wave_pos)
                            {
                                _wave_pos++;
                                lock (_amplitudes)
                                    _amplitudes.Add(_wave_avg / _wave_num);
                                // Redraws after every 100 entries so the waveform fills in
                                // progressively, then once more after the loop.
                                if (_wave_pos % 100 == 0)
                                    await Device.InvokeOnMainThreadAsync(() => ConvertAmplitudesToPath());
                                _wave_avg = 0.0;
                                _wave_num = 0;
                            }
                        }

                        await Device.InvokeOnMainThreadAsync(() => ConvertAmplitudesToPath());
                    }
                }
                catch
                {

                }
                finally
                {
                    if (stream != 0)
                        Bass.StreamFree(stream);
                }

                // Cleared only after the stream is freed. A pending request then restarts
                // rendering on the main thread with whatever AudioFile is current.
                _isRendering = false;

                if (_scheduleRerender)
                {
                    _scheduleRerender = false;
                    Device.BeginInvokeOnMainThread(RenderWaveform);
                }
            });
        }

        /// <summary>
        /// Builds one closed figure 1000 units wide: forward through points below the centre (mid +
        /// a*mid, y grows downward), then back through mirrored points above it. Buckets not yet
        /// computed sit on the centre line. The lock keeps the background writer from changing the
        /// list mid-build.
        /// </summary>
        void ConvertAmplitudesToPath()
        {
            var mid = this.Height / 2;

            lock(_amplitudes)
            {
                var pf = new PathFigure()
                {
                    IsClosed = true,
                    StartPoint = new Point(0, mid)
                };

                for (var i = 0; i < 1000; ++i)
                {
                    var a = i < _amplitudes.Count ? _amplitudes[i] : 0.0;
                    // Amplitudes are normalised to 0..1
                    pf.Segments.Add(new LineSegment()
                    {
                        Point = new Point(i, mid + (a * mid)),
                    });
                }
                for (var i = 999; i >= 0; --i)
                {
                    var a = i < _amplitudes.Count ? _amplitudes[i] : 0.0;
                    // Amplitudes are normalised to 0..1
                    pf.Segments.Add(new LineSegment()
                    {
                        Point = new Point(i, mid - (a * mid)),
                    });
                }

                var gm = new PathGeometry();
                gm.Figures.Add(pf);

                _waveformPath.Data = gm;
            }
        }

        void RefreshPathParams()
        {
            _waveformPath.Fill = new SolidColorBrush(Color.White);
            _waveformPath.Stroke = new SolidColorBrush(Color.Transparent);
            _waveformPath.StrokeThickness = 0;
            // Stretch.Fill scales the figure's 0..999 x range and its height to the path's bounds,
            // which LayoutSubviews sets to the whole control.
            _waveformPath.Aspect = Stretch.Fill;
            _waveformPath.BackgroundColor = Color.Transparent;
        }

        #endregion
    }
}
