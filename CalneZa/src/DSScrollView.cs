/*
 * Pans its single content view by shifting it during layout rather than by a native scroller. Pan
 * updates move the offsets through ScrollX and ScrollY. Each change invalidates layout so
 * LayoutChildren places the content at minus the offset, and raises Scrolled. While the finger
 * moves, the time between updates and the last step are recorded. On release they give a fling
 * target, clamped to the content's edges, which ScrollToAsync animates under the name
 * "ScrollAnimation"; a new pan aborts that animation.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace CalneZa.View
{
    public class DSScrollView : ContentView
    {
        PanGestureRecognizer _pan;
        double _scrollX = 0;
        double _scrollY = 0;
        /// <summary>
        /// Pan totals from the previous update; the recognizer reports totals since Started, so
        /// each step's delta is the difference from these.
        /// </summary>
        double _lastPanX;
        double _lastPanY;
        /// <summary>
        /// Step of the last Running update, used on release as the distance covered per update
        /// interval.
        /// </summary>
        double _lastDeltaX;
        double _lastDeltaY;
        public bool CanScrollY { get; set; } = true;
        /// <summary>
        /// Milliseconds between consecutive Running updates of the current gesture, averaged on
        /// release to get a speed.
        /// </summary>
        List<long> _updateMsecs = new List<long>();
        System.Diagnostics.Stopwatch _panRateWatch = new System.Diagnostics.Stopwatch();
        public DSScrollView()
        {
            // Clipping hides the parts of the content pushed outside the view's bounds by the
            // offsets.
            IsClippedToBounds = true;
            _pan = new PanGestureRecognizer();
            _pan.PanUpdated += _pan_PanUpdated;
            GestureRecognizers.Add(_pan);
            PropertyChanged += DSScrollView_PropertyChanged;
        }

        private void DSScrollView_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // When content is assigned, scrollable axes are anchored at Start so the content's
            // origin sits at the offset instead of being stretched or centered; CanScrollX and
            // CanScrollY are read only at this moment.
            if (e?.PropertyName?.Equals("Content") == true && Content != null)
            {
                if(CanScrollX)
                {
                    Content.HorizontalOptions = LayoutOptions.Start;
                }
                if (CanScrollY)
                {
                    Content.VerticalOptions = LayoutOptions.Start;
                }
            }
        }

        public bool CanScrollX { get; set; } = false;

        public event EventHandler<ScrolledEventArgs> Scrolled;
        public double ScrollX
        {
            get
            {
                return _scrollX;
            }
            set
            {
                // Ignored while there is no content, so an offset set before Content is lost.
                if(Content == null)
                {
                    return;
                }
                bool changed = false;
                if(_scrollX != value)
                {
                    // Invalidation makes LayoutChildren place the content at the new offset;
                    // Scrolled is raised only when the value actually changes.
                    InvalidateLayout();
                    changed = true;
                }
                _scrollX = value;
                if (changed)
                {
                    Scrolled?.Invoke(this, new ScrolledEventArgs(ScrollX, ScrollY));
                }
            }
        }
        public double ScrollY
        {
            get
            {
                return _scrollY;
            }
            set
            {
                if(Content == null)
                {
                    return;
                }
                bool changed = false;
                if(_scrollY != value)
                {
                    InvalidateLayout();
                    changed = true;
                }
                _scrollY = value;
                if (changed)
                {
                    Scrolled?.Invoke(this, new ScrolledEventArgs(ScrollX, ScrollY));
                }

            }
        }
        private void _pan_PanUpdated(object sender, PanUpdatedEventArgs e)
        {
            if(Content == null)
            {
                return;
            }
            if (e.StatusType == GestureStatus.Started)
            {
                // Stops a running fling so the content stays under the finger.
                this.AbortAnimation("ScrollAnimation");
                _lastPanX = 0;
                _lastPanY = 0;
                _updateMsecs.Clear();
                _panRateWatch.Reset();
                _panRateWatch.Start();
            }
            else if (e.StatusType == GestureStatus.Running)
            {
                // A positive delta (finger moving right or down) lowers the offset and reveals
                // content before the current position.
                var deltaX = e.TotalX - _lastPanX;
                var deltaY = e.TotalY - _lastPanY;
                if(CanScrollX)
                {
                    double tempScrollX = ScrollX - deltaX;
                    // Past the start edge the move is damped, and more so the further out it is:
                    // with Width 500 and ScrollX -100, a 20 pixel drag moves 20 * .5 * (1 -
                    // 100/500) = 8 pixels.
                    if(tempScrollX <= 0)
                    {
                        tempScrollX = ScrollX - deltaX * .5 * (1 - Math.Abs(ScrollX) / Width);
                    }
                    else if(tempScrollX >= Content.Width - Width)
                    {
                        tempScrollX = ScrollX - deltaX * .5 * (Math.Abs(ScrollX - Content.Width) / Width);
                    }
                    ScrollX = tempScrollX;
                }
                if(CanScrollY)
                {
                    double tempScrollY = ScrollY - deltaY;
                    if (tempScrollY <= 0)
                    {
                        tempScrollY = ScrollY - deltaY * .5 * (1 - Math.Abs(ScrollY) / Height);
                    }
                    else if (tempScrollY >= Content.Height - Height)
                    {
                        tempScrollY = ScrollY - deltaY * .5 * (Math.Abs(ScrollY - Content.Height) / Height);
                    }
                    ScrollY = tempScrollY;
                }
                _lastPanX = e.TotalX;
                _lastPanY = e.TotalY;
                _lastDeltaX = deltaX;
                _lastDeltaY = deltaY;

                // Stores the time since the previous update and restarts the watch, so each entry
                // is exactly one interval.
                _updateMsecs.Add(_panRateWatch.ElapsedMilliseconds);
                _panRateWatch.Reset();    
                _panRateWatch.Start();
            }
            else if(e.StatusType == GestureStatus.Completed || e.StatusType == GestureStatus.Canceled)
            {
                // Without any Running update there is no speed, and the offset stays where the
                // gesture left it.
                if(_updateMsecs.Count > 0)
                {
                    // Speed in pixels per millisecond: a last step of -30 pixels over an average
                    // 15 ms interval gives -2.
                    var average = _updateMsecs.Average();
                    var velocityX = _lastDeltaX / average;
                    if (CanScrollX == false)
                    {
                        velocityX = 0;
                    }
                    var velocityY = _lastDeltaY / average;
                    if (CanScrollY == false)
                    {
                        velocityY = 0;
                    }
                    // Duration is 200 ms per unit of combined speed, capped at 2000; travel is
                    // speed times half the duration, so a speed of -2 gives 400 ms and a target
                    // 400 pixels further on.
                    uint msec = (uint)((Math.Abs(velocityX) + Math.Abs(velocityY)) * 200);
                    if(msec > 2000)
                    {
                        msec = 2000;
                    }
                    velocityX = velocityX * msec / 2;
                    velocityY = velocityY * msec / 2;
                    double toX = ScrollX - velocityX;
                    double toY = ScrollY - velocityY;
                    // Targets past either edge are clamped to it with a short 250 ms bounce;
                    // content smaller than the view snaps back to 0.
                    if(toX > 0 && Content.Width - toX < Width)
                    {
                        toX = Content.Width > Width ? Content.Width - Width : 0;
                        msec = 250;
                    }
                    else if(toX < 0)
                    {
                        toX = 0;
                        msec = 250;
                    }
                    if(toY > 0 && Content.Height - toY < Height)
                    {
                        toY = Content.Height > Height ? Content.Height - Height : 0;
                        msec = 250;
                    }
                    else if(toY < 0)
                    {
                        toY = 0;
                        msec = 250;
                    }
                    // Releases that yield 100 ms or less, and so stay within range, get no
                    // animation.
                    if(msec > 100)
                    {
                        Model.TaskUtilities.FireAndForgetAsync(ScrollToAsync(toX, toY, true, msec));
                    }
                }
                _panRateWatch.Reset();
            }
        }

        /// <summary>
        /// Animated scrolls step a factor from 0 to 1 every 25 ms with SinOut easing and set the
        /// offsets through non-animated calls. The returned task completes after the duration has
        /// passed. Non-animated calls write the fields directly and raise Scrolled even when the
        /// offset is unchanged.
        /// </summary>
        public async Task ScrollToAsync(double x, double y, bool animated, uint msec = 1000)
        {
            if(Content == null)
            {
                return;
            }
            if (animated)
            {
                // Replaces any running scroll animation; the start point is taken from the current
                // offset, so an interrupted fling continues smoothly.
                this.AbortAnimation("ScrollAnimation");
                var baseX = _scrollX;
                var baseY = _scrollY;
                var deltaX = x - baseX;
                var deltaY = y - baseY;
                new Animation((v) =>
                {
                    Model.TaskUtilities.FireAndForgetAsync(ScrollToAsync(baseX + deltaX * v, baseY + deltaY * v, false));
                }).Commit(this, "ScrollAnimation", 25, msec, Easing.SinOut);
                await Task.Delay((int)msec + 1);
            }
            else
            {
                _scrollX = x;
                _scrollY = y;
                InvalidateLayout();
            }
            Scrolled?.Invoke(this, new ScrolledEventArgs(ScrollX, ScrollY));
        }
        protected override SizeRequest OnMeasure(double widthConstraint, double heightConstraint)
        {
            SizeRequest result = base.OnMeasure(widthConstraint, heightConstraint);
            // A zero minimum lets parents shrink the view below its content's size.
            result.Minimum = new Xamarin.Forms.Size(0, 0);
            return result;
        }
        protected override void LayoutChildren(double x, double y, double width, double height)
        {
            if (Content != null)
            {
                // Scrollable axes are measured without limit so the content gets its full
                // requested length; fixed axes use the view's own size.
                var wrapperSize = Content.Measure(CanScrollX ? Double.PositiveInfinity : width, CanScrollY ? Double.PositiveInfinity : height);

                // The content is placed shifted by minus the offsets, so ScrollY 100 moves it 100
                // pixels up.
                Xamarin.Forms.Layout.LayoutChildIntoBoundingRegion(Content, new
                                       Rectangle(x - _scrollX, y - _scrollY, CanScrollX
                                       ? wrapperSize.Request.Width : width, CanScrollY
                                       ? wrapperSize.Request.Height : height));

            }
        }
    }
}
