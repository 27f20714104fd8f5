using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;

namespace Nordaren;

/// <summary>Tray icons drawn at run time.</summary>
static class TrayIcons
{
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool DestroyIcon(IntPtr icon);

    /// <summary>
    /// The icon with a red badge holding the text in its lower right, as the taskbar shows unread counts. The icon
    /// passed in is disposed: callers hand over a freshly loaded one.
    /// </summary>
    public static Icon WithBadge(Icon icon, string badge)
    {
        using var bitmap = icon.ToBitmap();
        icon.Dispose();
        using (var graphics = Graphics.FromImage(bitmap))
        {
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            graphics.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
            // The badge takes the lower 60%: on a 16-pixel icon, about 10 pixels high with 8-pixel digits. Wider
            // text widens it leftwards, with a quarter of its height on each side, never past the icon's edge.
            var height = bitmap.Height * 0.6f;
            using var font = new Font("Segoe UI", height * 0.8f, FontStyle.Bold, GraphicsUnit.Pixel);
            var textWidth = graphics.MeasureString(badge, font, PointF.Empty, StringFormat.GenericTypographic).Width;
            var width = Math.Min(bitmap.Width, Math.Max(height, textWidth + height / 2));
            var box = new RectangleF(bitmap.Width - width, bitmap.Height - height, width, height);
            graphics.FillRoundedRectangle(Brushes.Firebrick, box, new SizeF(height / 2, height / 2));
            using var centred = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
            graphics.DrawString(badge, font, Brushes.White, box, centred);
        }

        // An icon made from a handle never frees it, so it is copied into one that does and the handle freed here.
        var handle = bitmap.GetHicon();
        try
        {
            return (Icon)Icon.FromHandle(handle).Clone();
        }
        finally
        {
            DestroyIcon(handle);
        }
    }
}
