/*
 * Hosts a pan-and-zoom drawing window: data coordinates are mapped onto a bitmap sized to its
 * parent element, and the caller's OnDraw callback repaints it through the Add* helpers. An Extent
 * supplies the data bounds. Rescale turns the bounds plus the user zoom and pan offsets into
 * Scale, OffsetX/Y and CenterX/Y, and every Add* method maps data to pixels with them, so Rescale
 * must run before Draw. Load, resize, drag and wheel events each follow the same path: update the
 * offsets or zoom, then Rescale and Draw when the extent is not empty.
 */
using System;
using System.CodeDom;
using System.IO.Compression;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Path = System.Windows.Shapes.Path;
using System.Data.SQLite;
using System.Data.Common;
using System.Windows.Media.Media3D;
using System.IO;

namespace DebugDrawing
{
	/// <summary>
	/// Axis-aligned bounding box built point by point: Init sets the first point and Expand widens
	/// it for each further point.
	/// </summary>
	public class Extent
	{
		public double MinX;
		public double MinY;
		public double MaxX;
		public double MaxY;

		public double Width => MaxX - MinX;
		public double Height => MaxY - MinY;
		public double CenterX => (MaxX + MinX) / 2;
		public double CenterY => (MaxY + MinY) / 2;

		public Extent Init(double aX, double aY)
		{
			MinX = aX;
			MinY = aY;
			MaxX = aX;
			MaxY = aY;
			return this;
		}

		public Extent Expand(double aX, double aY)
		{
			if (MinX > aX) MinX = aX;
			if (MinY > aY) MinY = aY;
			if (MaxX < aX) MaxX = aX;
			if (MaxY < aY) MaxY = aY;
			return this;
		}

		/// <summary>
		/// A new Extent (all zeros) or one holding a single point is empty; a horizontal or
		/// vertical line of points is not, because only one side must be non-zero.
		/// </summary>
		public bool IsEmpty => Width == 0 && Height == 0;
    };
	public partial class WindowDraw : Window
	{
		/// <summary>
		/// Pixel position of the last drag step; moves are measured from it so panning follows the
		/// cursor.
		/// </summary>
		private Point LastMouseMove;
		/// <summary>
		/// Sum of all wheel deltas; the zoom is rebuilt from this sum, not multiplied step by step.
		/// </summary>
		public int TotalMouseWheelDelta = 0;
		/// <summary>
		/// User pan in data units, added to the extent centre by Rescale.
		/// </summary>
		public double ZoomOffsetX = 0;
		public double ZoomOffsetY = 0;
		public double OffsetX = 0;
		public double OffsetY = 0;
		public double Scale = 0;
		public double CenterX = 0;
		public double CenterY = 0;
		public double ZoomScale = 1;
		public WriteableBitmap Map;
		readonly public Extent DataExtent;
		public Action<WindowDraw> OnDraw;
		private static readonly Brush DrawTextBrush = Brushes.Black;

		public WindowDraw(Extent aExtent = null)
		{
			// Without an extent the window starts empty and skips Rescale and Draw until bounds
			// are set.
			DataExtent = aExtent ?? new Extent();
			InitializeComponent();
			this.DataContext = this;
		}

		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
			// The bitmap takes the parent's current pixel size, so Rescale must follow to
			// recompute CenterX/Y and Scale for it.
			Map = BitmapFactory.New((int)DrawingImageParent.ActualWidth, (int)DrawingImageParent.ActualHeight);
			DrawingImage.Source = Map;
			if (!DataExtent.IsEmpty)
			{
				Rescale();
				Draw();
			}
		}

		private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
		{
			// Resizing replaces the bitmap, so the old drawing is gone and has to be drawn again.
			Map = BitmapFactory.New((int)DrawingImageParent.ActualWidth, (int)DrawingImageParent.ActualHeight);
			DrawingImage.Source = Map;
			if (!DataExtent.IsEmpty)
			{
				Rescale();
				Draw();
			}
		}

		private void Windows_MouseDown(object sender, MouseButtonEventArgs e)
		{
			LastMouseMove = e.GetPosition(DrawingImage);
		}

		private void Window_MouseMove(object sender, MouseEventArgs e)
		{
			Point rCurrent = e.GetPosition(DrawingImage);
			if (e.LeftButton == MouseButtonState.Pressed)
			{
				double dx = rCurrent.X - LastMouseMove.X;
				double dy = rCurrent.Y - LastMouseMove.Y;
				// Pixels become data units by dividing by Scale. dy is negated because screen y
				// grows downward while data y grows upward.
				double dx1 = dx / Scale;
				double dy1 = -dy / Scale;
				// Subtracting makes the content follow the cursor: a drag 80 px right at Scale 8
				// moves the view 10 units left.
				ZoomOffsetX -= dx1;
				ZoomOffsetY -= dy1;
				LastMouseMove = rCurrent;
				if (!DataExtent.IsEmpty)
				{
					Rescale();
					Draw();
				}
			}
			ShowZoomAndLocation(rCurrent.X, rCurrent.Y);
		}

		private void Window_MouseWheel(object sender, MouseWheelEventArgs e)
		{
			if (e.Delta != 0)
			{
				TotalMouseWheelDelta += e.Delta;
				// One wheel notch (120) gives 1.2 and two give 1.44; scrolling back to a sum of
				// zero returns exactly to 1.
				ZoomScale = Math.Pow(1.2, TotalMouseWheelDelta / 120.0);
				double scale0 = CalculateDataScale(ZoomScale);
				Point rZoom = e.GetPosition(this.DrawingImage);
				double dx = rZoom.X - CenterX;
				double dy = CenterY - rZoom.Y;
				// Keeps the data point under the cursor fixed. It sits at Offset + d/Scale before
				// the zoom and must sit at Offset' + d/scale0 after, so the offset shifts by
				// d/Scale - d/scale0. Scale still holds the old value here.
				double dxm1 = dx / scale0 - dx / Scale;
				double dym1 = dy / scale0 - dy / Scale;
				ZoomOffsetX -= dxm1;
				ZoomOffsetY -= dym1;
				if (!DataExtent.IsEmpty)
				{
					Rescale();
					Draw();
				}
				ShowZoomAndLocation(rZoom.X, rZoom.Y);
			}
		}

		private void ShowZoomAndLocation(double x, double y)
		{
			// Shows the inverse of ZoomScale, so one notch in reads "Zoom: 0.83".
			ZoomTextBlock.Text = $"Zoom: {1/ZoomScale:F2}";
			// Inverse of the data-to-pixel mapping used by the Add* methods, giving the data
			// coordinate under the cursor.
			double dx = OffsetX + (x - this.CenterX) / Scale;
			double dy = OffsetY - (y - this.CenterY) / Scale;
			LocationTextBlock.Text = $"Location: {dx:F3}, {dy:F3}";
		}

		public void Refresh(object sender, RoutedEventArgs e)
		{
			Draw();
		}

		public void Draw()
		{
			// The bitmap context stays open for the whole callback, so every Add* drawing made
			// during OnDraw happens inside it.
			using (Map.GetBitmapContext())
			{
				Map.Clear(Colors.White);
				OnDraw?.Invoke(this);

			}
		}

		/// <summary>
		/// Example: an 800x600 map with extent 0..100 by 0..50 gives Scale 8 at zoom 1, OffsetX 50
		/// and CenterX 400, so data x 100 maps to 400 + 50 * 8 = 800.
		/// </summary>
		public void Rescale()
		{
			Scale = CalculateDataScale(ZoomScale);
			OffsetX = DataExtent.CenterX + ZoomOffsetX;
			OffsetY = DataExtent.CenterY + ZoomOffsetY;
			CenterX = Map.Width / 2;
			CenterY = Map.Height / 2;
		}

		private double CalculateDataScale(double aZoomScale)
		{
			// Fits the wider side of the extent: when Width > Height the map width is used,
			// otherwise the map height.
			return (DataExtent.Width > DataExtent.Height ? Map.Width / DataExtent.Width : Map.Height / DataExtent.Height) * aZoomScale;
		}

		public void AddEllipse(double x, double y, double rx, double ry, double angle, Color aColor)
		{
			// A NaN x draws nothing.
			if (!double.IsNaN(x))
			{
				// Example: rx 2, ry 1 and Scale 8 give d1 = 32 + 2 = 34, erx 16 and ery 8.
				int d1 = (int)Math.Ceiling(rx >= ry ? rx * Scale * 2 : ry * Scale * 2) + 2; // bitmap x and y lengths (with margins)
				int erx = (int)Math.Round(rx * Scale); //size of ellipse
				int ery = (int)Math.Round(ry * Scale);
				double ox = CenterX + (x - OffsetX) * Scale;
				double oy = CenterY - (y - OffsetY) * Scale;
				var ew = BitmapFactory.New(d1, d1);
				ew.DrawEllipseCentered(d1 / 2, d1 / 2, erx, ery, aColor);
				// The ellipse is drawn unrotated in its own bitmap and then rotated. The angle is
				// in radians and is negated because the screen y axis is flipped.
				var ro = ew.RotateFree(RadiansToDegrees(-angle), true);
				// The d1-sized square is placed so its centre lies on the mapped point.
				Map.Blit(new Rect(ox - d1 / 2.0, oy - d1 / 2.0, d1, d1), ro, new Rect(0, 0, d1, d1));
			}
		}

		private static double RadiansToDegrees(double aAngle) => aAngle * 180 / Math.PI;

		public void AddText(double x, double y, string aText, double aFontSize = 18.0)
		{
			// The text is laid out at the given font size in pixels, so it keeps its size on
			// screen at every zoom.
			var ft = new FormattedText(aText, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface(State.FontFamily, State.FontStyle, State.FontWeight, State.FontStretch), aFontSize, DrawTextBrush, new NumberSubstitution(), 1);
			var dv = new DrawingVisual();
			using (var dc = dv.RenderOpen())
			{
				dc.DrawText(ft, new Point(0, 0));
			}
			// The text bitmap uses the map's DPI and pixel format so Blit can copy it straight in.
			var wb = new RenderTargetBitmap((int)Math.Ceiling(ft.Width), (int)Math.Ceiling(ft.Height), Map.DpiX, Map.DpiY, Map.Format);
			wb.Render(dv);
			var wr = new WriteableBitmap(wb);

			// Centres the text on the point. oy is truncated to a whole pixel and ox is not.
			double ox = CenterX + (x - OffsetX) * Scale - ft.Width / 2;
			double oy = (int)(CenterY - (y - OffsetY) * Scale - ft.Height / 2);
			Map.Blit(new Rect(ox, oy, wb.Width, wb.Height), wr, new Rect(0, 0, wb.Width, wb.Height));
		}

		/// <summary>
		/// size is in pixels, so the marker keeps its screen size at every zoom; it is filled,
		/// while AddRectangle draws only the outline.
		/// </summary>
		public void AddPoint(double x, double y, double size, Color aColor)
		{
			double left = CenterX + (x - OffsetX) * Scale - size / 2;
			double top = CenterY - (y - OffsetY) * Scale - size / 2;
			double right = left + size;
			double bottom = top + size;
			Map.FillRectangle((int)left, (int)top, (int)right, (int)bottom, aColor);
		}

		public void AddRectangle(double x, double y, double size, Color aColor)
		{
			double left = CenterX + (x - OffsetX) * Scale - size / 2;
			double top = CenterY - (y - OffsetY) * Scale - size / 2;
			double right = left + size;
			double bottom = top + size;
			Map.DrawRectangle((int)left, (int)top, (int)right, (int)bottom, aColor);
		}

		public void AddLine(double x1, double y1, double x2, double y2, Color aColor)
		{
			double ox1 = CenterX + (x1 - OffsetX) * Scale;
			double oy1 = CenterY - (y1 - OffsetY) * Scale;
			double ox2 = CenterX + (x2 - OffsetX) * Scale;
			double oy2 = CenterY - (y2 - OffsetY) * Scale;
			Map.DrawLine((int)ox1, (int)oy1, (int)ox2, (int)oy2, aColor);
		}
	}
}
