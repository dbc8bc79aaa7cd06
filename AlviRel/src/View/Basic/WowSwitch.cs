/*
 * A two-state toggle control that draws its rounded track as a bitmap with SkiaSharp and lays a
 * round thumb over it at the left or right edge. Changing Value, any colour or the size, a tap or
 * a horizontal pan all funnel into LayoutSubviews, which repaints the track for the current state
 * and repositions the thumb. Value is a two-way bindable property, so tapping or swiping also
 * pushes the new state back to any binding.
 */
using System;
using System.IO;
using Xamarin.Forms;
using SkiaSharp;


namespace AlviRel.View.Basic
{
	public class WowSwitch : AbsoluteLayout
	{
		public static readonly BindableProperty OffColorProperty = BindableProperty.Create("OffColor", typeof(Color), typeof(WowSwitch));

		public static readonly BindableProperty OnColorProperty = BindableProperty.Create("OnColor", typeof(Color), typeof(WowSwitch));

		public static readonly BindableProperty ThumbColorProperty = BindableProperty.Create("ThumbColor", typeof(Color), typeof(WowSwitch), defaultBindingMode: BindingMode.Default, propertyChanged: ThumbColorPropertyChanged);

		public static readonly BindableProperty OutlineColorProperty = BindableProperty.Create("OutlineColor", typeof(Color), typeof(WowSwitch));

		public static readonly BindableProperty ValueProperty = BindableProperty.Create("Value", typeof(bool), typeof(WowSwitch), false, BindingMode.TwoWay, null, ValuePropertyChanged);

		private const int VISUAL_PADDING = 2;
		private const int LINE_WIDTH = 2;
		private const int DPI_SCALE = 2;

		/// <summary>
		/// Shows the encoded track bitmap and fills the whole control; the thumb is added after it
		/// so it is drawn on top.
		/// </summary>
		private Image _backgroundView;
		private BoxView _thumbView;
		/// <summary>
		/// True from a pan's Started update until its Completed update, and exposed read-only
		/// through IsDragging.
		/// </summary>
		private bool _isDragging;
		private PanGestureRecognizer _swipeRecognizer;
		private TapGestureRecognizer _tapRecognizer;

		public WowSwitch()
		{
			WidthRequest = 50;
			HeightRequest = 28;
			BackgroundColor = Color.Transparent;

			_backgroundView = new Image();
			Children.Add(_backgroundView);

			_thumbView = new BoxView();
			Children.Add(_thumbView);

			// The children must exist before these assignments, because the ThumbColor setter
			// writes to the thumb and the other colour setters call LayoutSubviews, which touches
			// both views.
			OutlineColor = Color.White;
			OffColor = Color.Transparent;
			OnColor = Color.FromHex("#3eb860");
			ThumbColor = Color.White;

			_swipeRecognizer = new PanGestureRecognizer();
			_swipeRecognizer.PanUpdated += (sender, e) =>
			{
				if (e.StatusType == GestureStatus.Started)
				{
					_isDragging = true;
				}
				else if (e.StatusType == GestureStatus.Running)
				{
					// A drag must move more than 20 units from its start before the state changes;
					// movement within ±20 leaves Value as it is.
					if (e.TotalX > 20) Value = true;
					else if (e.TotalX < -20) Value = false;
				}
				else if (e.StatusType == GestureStatus.Completed)
				{
					_isDragging = false;
				}
				LayoutSubviews();
			};
			GestureRecognizers.Add(_swipeRecognizer);

			_tapRecognizer = new TapGestureRecognizer();
			_tapRecognizer.Tapped += (sender, e) =>
			{
				Value = !Value;
				LayoutSubviews();
			};
			GestureRecognizers.Add(_tapRecognizer);

			SizeChanged += WowSwitch_SizeChanged;
		}

		void WowSwitch_SizeChanged(object sender, EventArgs e)
		{
			LayoutSubviews();
		}

		public void LayoutSubviews()
		{
			RenderBackground();

			AbsoluteLayout.SetLayoutBounds(_backgroundView, new Rectangle(0, 0, Width, Height));

			// The thumb is a square sized to the height minus padding, with a corner radius of
			// half its side, which makes it a circle. For example, at the default 50×28 the thumb
			// is 24×24 with radius 12, and it sits at x = 24 when on or x = 2 when off, with y =
			// 2.
			var thumbHeight = this.Height - VISUAL_PADDING * 2;
			var thumbWidth = this.Height - VISUAL_PADDING * 2;

			AbsoluteLayout.SetLayoutBounds(
				_thumbView,
				new Rectangle(
					Value ? Width - thumbWidth - LINE_WIDTH : LINE_WIDTH,
					(Height - thumbHeight) / 2,
					thumbWidth,
					thumbHeight
				)
			);
			_thumbView.CornerRadius = thumbHeight / 2;
		}

		private void RenderBackground()
		{
			// Clears the image instead of allocating a bitmap when the size is not yet known or is
			// too small to draw.
			if (Width <= 1 || Height <= 1)
			{
				_backgroundView.Source = null;
				return;
			}

			// The bitmap is drawn at twice the control size, so 50×28 becomes 100×56. A corner
			// radius of Height bitmap pixels is half that scaled height, which rounds the ends of
			// the track.
			var width = (int)(Width * DPI_SCALE);
			var height = (int)(Height * DPI_SCALE);

			using var bitmap = new SKBitmap(width, height, false);
			using (var canvas = new SKCanvas(bitmap))
			{
				canvas.Clear();

				// The fill uses OnColor when on and OffColor when off, then the outline is stroked
				// over whichever fill was drawn. Only the off fill carries the colour's alpha.
				if (Value)
				{
					var onColor = OnColor;
					using var onPaint = new SKPaint
					{
						Color = new SKColor((byte)(onColor.R * 255), (byte)(onColor.G * 255), (byte)(onColor.B * 255)),
						Style = SKPaintStyle.Fill,
						IsAntialias = true
					};
					canvas.DrawRoundRect(
						LINE_WIDTH / 2f, LINE_WIDTH / 2f,
						(float)Width * DPI_SCALE - LINE_WIDTH,
						(float)Height * DPI_SCALE - LINE_WIDTH,
						(float)Height, (float)Height,
						onPaint);
				}
				else
				{
					var offColor = OffColor;
					using var offPaint = new SKPaint
					{
						Color = new SKColor((byte)(offColor.R * 255), (byte)(offColor.G * 255), (byte)(offColor.B * 255), (byte)(offColor.A * 255)),
						Style = SKPaintStyle.Fill,
						IsAntialias = true
					};
					canvas.DrawRoundRect(
						LINE_WIDTH / 2f, LINE_WIDTH / 2f,
						(float)Width * DPI_SCALE - LINE_WIDTH,
						(float)Height * DPI_SCALE - LINE_WIDTH,
						(float)Height, (float)Height,
						offPaint);
				}

				var outlineColor = OutlineColor;
				using var outlinePaint = new SKPaint
				{
					Color = new SKColor((byte)(outlineColor.R * 255), (byte)(outlineColor.G * 255), (byte)(outlineColor.B * 255)),
					Style = SKPaintStyle.Stroke,
					StrokeWidth = LINE_WIDTH,
					IsAntialias = true
				};
				canvas.DrawRoundRect(
					LINE_WIDTH / 2f, LINE_WIDTH / 2f,
					(float)Width * DPI_SCALE - LINE_WIDTH,
					(float)Height * DPI_SCALE - LINE_WIDTH,
					(float)Height, (float)Height,
					outlinePaint);

				using var image = SKImage.FromBitmap(bitmap);
				using var data = image.Encode();
				// The encoded bytes are copied to an array so the stream factory can open a new
				// MemoryStream each time the image source is read.
				var bytes = data.ToArray();
				var imgSource = ImageSource.FromStream(() => new MemoryStream(bytes));
				_backgroundView.Source = imgSource;
			}
		}

		public bool Value
		{
			get { return (bool)GetValue(ValueProperty); }
			// Besides storing the value, the setter repaints at once. Changes that arrive through
			// a binding skip this setter and rely on ValuePropertyChanged instead.
			set
			{
				SetValue(ValueProperty, value);
				LayoutSubviews();
			}
		}

		static void ThumbColorPropertyChanged(BindableObject bindable, object oldValue, object newValue)
		{
			(bindable as WowSwitch).ThumbColor = (Color)newValue;
		}

		static void ValuePropertyChanged(BindableObject bindable, object oldValue, object newValue)
		{
			(bindable as WowSwitch)?.LayoutSubviews();
		}

		public Color ThumbColor
		{
			get { return (Color)GetValue(ThumbColorProperty); }
			// Only the thumb's background is updated here, because the thumb is a plain view and
			// needs no repaint.
			set
			{
				SetValue(ThumbColorProperty, value);
				_thumbView.BackgroundColor = value;
			}
		}

		public Color OutlineColor
		{
			get { return (Color)GetValue(OutlineColorProperty); }
			set
			{
				SetValue(OutlineColorProperty, value);
				LayoutSubviews();
			}
		}

		public Color OffColor
		{
			get { return (Color)GetValue(OffColorProperty); }
			set
			{
				SetValue(OffColorProperty, value);
				LayoutSubviews();
			}
		}

		public Color OnColor
		{
			get { return (Color)GetValue(OnColorProperty); }
			set
			{
				SetValue(OnColorProperty, value);
				LayoutSubviews();
			}
		}

		public bool IsDragging
		{
			get { return _isDragging; }
		}
	}
}
