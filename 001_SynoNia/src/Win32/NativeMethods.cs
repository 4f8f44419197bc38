/*
 * Win32 declarations used from several places: finding the foreground window and the process that
 * owns it, and getting a file's shell icon and names through SHGetFileInfo.
 */
using System.Runtime.InteropServices;

namespace SynoNia.Win32;

/// <summary>The user32/shell32 calls shared by several parts of the app.</summary>
public static class NativeMethods
{
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct SHFILEINFO
    {
        public nint hIcon;
        public int iIcon;
        public uint dwAttributes;
        /// <summary>
        /// The two sizes give the fixed-length character buffers of the Win32 SHFILEINFO layout;
        /// changing them shifts the struct that SHGetFileInfo writes into.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string szDisplayName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)] public string szTypeName;
    }

    [DllImport("user32.dll")]
    public static extern nint GetForegroundWindow();

    [DllImport("user32.dll")]
    public static extern uint GetWindowThreadProcessId(nint hWnd, out uint processId);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    public static extern nint SHGetFileInfo(string path, uint fileAttributes, ref SHFILEINFO info, uint size, uint flags);

    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool DestroyIcon(nint hIcon);
}
