/*
 * Builds the tray icon: the app icon scaled to 32×32 with a status dot in the bottom-right corner.
 * The dot is filled with one color when connected and another when not. The base icon comes from
 * an icon file under Assets next to the executable, or from the stock application icon when that
 * file is absent.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;

namespace EltaVik.Tray;

internal static class TrayIconFactory
{
    private const int Size = 32;

    private static readonly Color Connected = Color.FromArgb(0x28, 0xA7, 0x45);
    private static readonly Color Disconnected = Color.FromArgb(0xDC, 0x35, 0x45);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool DestroyIcon(IntPtr hIcon);

    public static Icon Create(bool connected)
    {
        using var baseIcon = LoadBaseIcon();
        using var bitmap = new Bitmap(Size, Size, PixelFormat.Format32bppArgb);
        var hIcon = IntPtr.Zero;
        try
        {
            using (var graphics = Graphics.FromImage(bitmap))
            {
                graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                graphics.DrawIcon(baseIcon, new Rectangle(0, 0, Size, Size));

                const int dotSize = 14;
                // With Size 32 and dotSize 14, the rectangle starts at (18, 18) and covers the
                // last 14 pixels in each direction.
                var dotRect = new Rectangle(Size - dotSize, Size - dotSize, dotSize, dotSize);
                using var dotBrush = new SolidBrush(connected ? Connected : Disconnected);
                // White at alpha 204 of 255, drawn 2 px wide as a ring around the dot.
                using var dotPen = new Pen(Color.FromArgb(204, Color.White), 2f);
                graphics.FillEllipse(dotBrush, dotRect);
                graphics.DrawEllipse(dotPen, dotRect);
            }

            // GetHicon creates an unmanaged handle that the wrapping Icon does not own. The clone
            // gives the caller an independent Icon, and finally destroys the handle. The caller
            // owns the returned icon and disposes it.
            hIcon = bitmap.GetHicon();
            using var icon = Icon.FromHandle(hIcon);
            return (Icon)icon.Clone();
        }
        finally
        {
            if (hIcon != IntPtr.Zero)
                DestroyIcon(hIcon);
        }
    }

    private static Icon LoadBaseIcon()
    {
        var iconPath = System.IO.Path.Combine(AppContext.BaseDirectory, "Assets", "fentaza.ico");
        if (!File.Exists(iconPath))
            return (Icon)SystemIcons.Application.Clone();

        return new Icon(iconPath, Size, Size);
    }
}
