/*
 * Extracts an executable's large shell icon as a frozen WPF image. It returns null when the path
 * is empty or missing, or when the shell returns no icon.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace SynoNia.Win32;

public static class ExeIcon
{
    const uint SHGFI_ICON = 0x100;
    const uint SHGFI_LARGEICON = 0x0;

    public static ImageSource? Load(string exePath)
    {
        if (string.IsNullOrEmpty(exePath) || !File.Exists(exePath)) return null;
        var info = new NativeMethods.SHFILEINFO();
        if (NativeMethods.SHGetFileInfo(exePath, 0, ref info, (uint)Marshal.SizeOf(info),
                SHGFI_ICON | SHGFI_LARGEICON) == 0 || info.hIcon == 0) return null;
        try
        {
            var src = Imaging.CreateBitmapSourceFromHIcon(info.hIcon, Int32Rect.Empty,
                BitmapSizeOptions.FromEmptyOptions());
            // Freezing makes the bitmap read-only, so it can be shared across threads.
            src.Freeze();
            return src;
        }
        finally
        {
            // The caller owns the HICON returned by SHGetFileInfo, so it is destroyed on both the
            // success path and the exception path.
            NativeMethods.DestroyIcon(info.hIcon);
        }
    }
}
