using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace SynoNia.Win32;

/// <summary>The icon of an exe, as a frozen WPF image. Null when the exe has
/// no readable icon.</summary>
public static class ExeIcon
{
    const uint SHGFI_ICON = 0x100, SHGFI_LARGEICON = 0;

    public static ImageSource? Load(string exePath)
    {
        if (string.IsNullOrEmpty(exePath) || !File.Exists(exePath)) return null;
        var info = new NativeMethods.SHFILEINFO();
        // SHGFI_LARGEICON is 0, so passing SHGFI_ICON alone asks for the large icon. A zero return
        // or a zero handle means there is no icon.
        if (NativeMethods.SHGetFileInfo(exePath, 0, ref info,
                            (uint)Marshal.SizeOf<NativeMethods.SHFILEINFO>(), SHGFI_ICON) == 0
            || info.hIcon == 0)
            return null;
        // The icon handle from SHGetFileInfo is destroyed on every path, whether the copy succeeds
        // or throws.
        try
        {
            // GDI icon to a WPF source, frozen.
            var src = Imaging.CreateBitmapSourceFromHIcon(info.hIcon, Int32Rect.Empty,
                BitmapSizeOptions.FromEmptyOptions());
            // Frozen, so the image can be used from threads other than the one that made it.
            src.Freeze();
            return src;
        }
        finally { NativeMethods.DestroyIcon(info.hIcon); }
    }
}
