/*
 * Sets the console window's icon from an .ico file through Win32 calls. SetConsoleWindowIcon loads
 * the file, gets the console window handle, then sends WM_SETICON for the large and the small
 * icon. It logs and returns false if either the icon or the window handle cannot be obtained.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;

namespace TelviNix
{
    public class Util
    {
        private const uint IMAGE_ICON = 1; // Icon type
        private const uint LR_LOADFROMFILE = 0x00000010; // Load from file
        private const uint LR_DEFAULTSIZE = 0x00000040; // Load default size
        private const uint WM_SETICON = 0x0080; // Message to set the icon
        private const int ICON_SMALL = 0; // Small icon
        private const int ICON_BIG = 1; // Large icon

        /// <summary>
        /// A relative path, so it resolves against the process working directory.
        /// </summary>
        static readonly string _iconPath = @"xhilonweb.ico";

        /// <summary>
        /// GetConsoleWindow returns zero when the process has no console attached.
        /// </summary>
        [DllImport("kernel32.dll")]
        static extern nint GetConsoleWindow();

        [DllImport("user32.dll", SetLastError = true)]
        static extern IntPtr LoadImage(IntPtr hInst, string lpszName, uint uType,
           int cxDesired, int cyDesired, uint fuLoad);

        [DllImport("user32.dll", SetLastError = true)]
        static extern IntPtr SendMessage(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);

        public static bool SetConsoleWindowIcon()
        {
            { // set window icon
                // Width and height of 0 with LR_DEFAULTSIZE let the system pick its default icon
                // size.
                IntPtr hIcon = LoadImage(IntPtr.Zero, _iconPath, IMAGE_ICON, 0, 0, LR_LOADFROMFILE | LR_DEFAULTSIZE);
                if (hIcon == IntPtr.Zero)
                {
                    Serilog.Log.Error($"Failed to load icon. Error: {Marshal.GetLastWin32Error()}");
                    return false;
                }
                IntPtr hWnd = GetConsoleWindow();
                if (hWnd == IntPtr.Zero)
                {
                    Serilog.Log.Error("Failed to get console window handle for icon update");
                    return false;
                }
                // Send the message to set the icon
                SendMessage(hWnd, WM_SETICON, (IntPtr)ICON_BIG, hIcon);
                // Setting both sizes keeps the small and large icons identical.
                SendMessage(hWnd, WM_SETICON, (IntPtr)ICON_SMALL, hIcon);
                return true;
            }

        }
    }
}
