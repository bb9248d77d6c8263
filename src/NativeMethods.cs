using System;
using System.Runtime.InteropServices;

namespace GarsaDex {
    /// <summary>
    /// user32 calls that let a press on a borderless window move it as if on a title bar.
    /// </summary>
    static class NativeMethods {
        public const int WmNcLbuttonDown = 0xA1;
        public const int HtCaption = 2;

        [DllImport("user32.dll")]
        public static extern bool ReleaseCapture();

        [DllImport("user32.dll")]
        public static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);
    }
}
