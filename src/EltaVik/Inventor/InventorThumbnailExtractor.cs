using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;

namespace EltaVik.Inventor;

/// <summary>
/// Reads the Windows shell thumbnail of an Inventor file (.ipt / .iam): the picture Explorer
/// shows, drawn by Inventor's thumbnail handler, returned as PNG bytes.
///
/// The shell's COM objects are apartment-threaded, so the whole read runs on one dedicated STA
/// thread, like InventorGlbExporter. Every failure (not Windows, no handler, no thumbnail, an
/// unreadable file) comes back as Error with a null Png, never as an exception.
/// </summary>
public static class InventorThumbnailExtractor
{
    public sealed record Thumbnail(byte[]? Png, string? Error);

    /// <summary>SIIGBF_BIGGERSIZEOK | SIIGBF_THUMBNAILONLY: a real thumbnail, never the file icon.</summary>
    const int Flags = 0x1 | 0x8;
    const int Size = 256;

    public static Task<Thumbnail> ExtractAsync(string path)
    {
        if (!OperatingSystem.IsWindows())
            return Task.FromResult(new Thumbnail(null, "Windows shell thumbnails are only available on Windows."));
        if (!File.Exists(path))
            return Task.FromResult(new Thumbnail(null, $"File not found: {path}"));
        var tcs = new TaskCompletionSource<Thumbnail>(TaskCreationOptions.RunContinuationsAsynchronously);
        var thread = new Thread(() =>
        {
            try { tcs.SetResult(new Thumbnail(Extract(Path.GetFullPath(path)), null)); }
            catch (Exception ex) { tcs.SetResult(new Thumbnail(null, $"{ex.GetType().Name}: {ex.Message}")); }
        })
        { IsBackground = true, Name = "InventorThumbnail" };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return tcs.Task;
    }

    static byte[] Extract(string path)
    {
        SHCreateItemFromParsingName(path, IntPtr.Zero, typeof(IShellItemImageFactory).GUID, out var factory);
        IntPtr hbitmap = IntPtr.Zero;
        try
        {
            // Fails when no thumbnail handler is registered for the file type or it draws nothing.
            Marshal.ThrowExceptionForHR(factory.GetImage(new NativeSize { Width = Size, Height = Size }, Flags, out hbitmap));
            using var image = Image.FromHbitmap(hbitmap);
            using var stream = new MemoryStream();
            image.Save(stream, ImageFormat.Png);
            return stream.ToArray();
        }
        finally
        {
            if (hbitmap != IntPtr.Zero) DeleteObject(hbitmap);
            Marshal.ReleaseComObject(factory);
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    struct NativeSize { public int Width; public int Height; }

    [ComImport, Guid("bcc18b79-ba16-442f-80c4-8a59c30c463b"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IShellItemImageFactory
    {
        [PreserveSig] int GetImage(NativeSize size, int flags, out IntPtr bitmap);
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode, PreserveSig = false)]
    static extern void SHCreateItemFromParsingName(string path, IntPtr bindContext,
        [MarshalAs(UnmanagedType.LPStruct)] Guid riid, out IShellItemImageFactory factory);

    [DllImport("gdi32.dll")]
    static extern bool DeleteObject(IntPtr handle);
}
