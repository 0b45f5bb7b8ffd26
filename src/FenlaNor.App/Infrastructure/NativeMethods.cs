/*
 * Declares two dwmapi.dll calls. One sets a numbered window attribute from an int, and the other
 * extends the window frame into the client area by the given Margins.
 */
using System.Runtime.InteropServices;

namespace FenlaNor.App.Infrastructure;

internal static class NativeMethods
{
    [DllImport("dwmapi.dll")]
    public static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);

    [DllImport("dwmapi.dll")]
    public static extern int DwmExtendFrameIntoClientArea(IntPtr hwnd, ref Margins margins);

    [StructLayout(LayoutKind.Sequential)]
    public struct Margins
    {
        public int Left;
        public int Right;
        public int Top;
        public int Bottom;
    }
}
