using System;
using System.Runtime.InteropServices;

namespace GetOutInfo
{
    /// <summary>
    /// The user32.dll calls and constants that add "About..." to the window's system menu.
    /// </summary>
    public class Win32API
    {
        public const int WM_SYSCOMMAND = 0x0112;
        public const int MF_STRING = 0x0000;
        public const int MF_BYPOSITION = 0x0400;
        public const int MF_SEPARATOR = 0x0800;

        [DllImport("user32.dll")]
        public static extern IntPtr GetSystemMenu(IntPtr hWnd, bool bRevert);

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        public static extern bool InsertMenu(IntPtr hMenu, int wPosition, uint wFlags, uint wIDNewItem, string lpNewItem);
    }
}
