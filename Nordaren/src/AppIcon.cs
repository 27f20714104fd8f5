using System;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Nordaren;

/// <summary>
/// The app icon, showing the .ico frame chosen for the size and DPI it is drawn at.
/// A frame close to the wanted pixel size is drawn pixel for pixel with nearest-neighbor scaling; otherwise a larger frame is scaled to the size with high-quality scaling.
/// </summary>
static class AppIcon {
	static readonly Uri Ico = new("pack://application:,,,/Nordaren;component/Assets/Nordaren.ico");

	/// <summary>
	/// A window/taskbar icon: the whole .ico. WPF scales it itself, and scales it fine.
	/// </summary>
	public static BitmapFrame File()
		=> BitmapFrame.Create(Ico, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);

	/// <summary>
	/// The source for a size/DPI pair. When a frame lies within a quarter of the wanted pixel width, the second item is its exact visual width
	/// (one source pixel per device pixel) and the third item is true. Otherwise the smallest larger frame (or the largest one) is returned
	/// with the requested size as its visual width, and the third item is false.
	/// </summary>
	public static (BitmapSource Source, double Visual, bool Exact) For(double size, double scale) {
		var frames = BitmapDecoder.Create(Ico, BitmapCreateOptions.None, BitmapCacheOption.OnLoad).Frames;
		// Wanted device pixels. Example: size 16 at scale 1.5 wants 24, so frames from 18 to 30
		// pixels wide qualify.
		var want = size * scale;
		var frame = frames
			.Where(f => Math.Abs(f.PixelWidth - want) <= want * 0.25)
			.OrderBy(f => Math.Abs(f.PixelWidth - want))
			.ThenByDescending(f => f.PixelWidth)
			.FirstOrDefault();
		// With no frame within a quarter, take the smallest frame at least as wide, or else the
		// widest frame there is.
		var source = (BitmapSource)(frame
			?? frames.Where(f => f.PixelWidth >= want).OrderBy(f => f.PixelWidth).FirstOrDefault()
			?? frames.MaxBy(f => f.PixelWidth)!);
		if (!source.IsFrozen) {
			// Window.Icon freezes its source; a cached decoder frame (WPF resolves to one) cannot be frozen, so hand it a clone.
			source = source.Clone();
			source.Freeze();
		}
		// An exact frame keeps one source pixel per device pixel. Example: a 32 frame for size 24
		// at scale 1.25 (want 30) is drawn 25.6 wide. A scaled frame is drawn at the requested
		// size.
		return frame is null ? (source, size, false) : (source, source.PixelWidth / scale, true);
	}

	/// <summary>
	/// An icon drawn by an <c>System.Windows.Controls.Image</c>, tracking the DPI it is drawn at: the source is picked again on
	/// <c>System.Windows.FrameworkElement.Loaded</c> and whenever the image's DPI changes (a move between monitors).
	/// Layout rounding and pixel snapping are on so the icon lands on whole device pixels.
	/// </summary>
	public static void Show(Image image, double size) {
		// Rounding and snapping keep the icon on whole device pixels, so nearest-neighbor drawing
		// stays crisp.
		image.UseLayoutRounding = image.SnapsToDevicePixels = true;
		// Fill stretches the source to the Width and Height set below, so the chosen visual size
		// decides the drawn size.
		image.Stretch = Stretch.Fill;
		// Before the image is in a tree GetDpi yields the default scale, so Loaded asks again.
		void TrackDpi(double scale) {
			var (source, visual, exact) = For(size, scale);
			RenderOptions.SetBitmapScalingMode(image, exact ? BitmapScalingMode.NearestNeighbor : BitmapScalingMode.HighQuality);
			image.Source = source;
			image.Width = image.Height = visual;
		}
		TrackDpi(VisualTreeHelper.GetDpi(image).DpiScaleX);
		image.Loaded += (_, _) => TrackDpi(VisualTreeHelper.GetDpi(image).DpiScaleX);
		// The event's new DPI is used, because a move between monitors changes the scale after
		// Loaded.
		image.DpiChanged += (_, e) => TrackDpi(e.NewDpi.DpiScaleX);
	}
}
