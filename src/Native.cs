using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using Microsoft.Web.WebView2.Core;

namespace Drametra
{
    internal static class Native
    {
        [DllImport("user32.dll")]
        public static extern bool ReleaseCapture();

        [DllImport("user32.dll")]
        public static extern IntPtr SendMessage(IntPtr h, int m, IntPtr w, IntPtr l);

        [DllImport("user32.dll")]
        public static extern IntPtr GetSystemMenu(IntPtr h, bool revert);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern bool AppendMenu(IntPtr menu, int flags, int id, string item);

        public const int WM_NCLBUTTONDOWN = 0x00A1;
        public const int HTCAPTION = 2;
        public const int WM_SYSCOMMAND = 0x0112;
        public const int MF_SEPARATOR = 0x800;
        /// <summary>
        /// Own system-menu command id; WndProc masks the low four bits of wParam before comparing
        /// it to this value.
        /// </summary>
        public const int SC_LAUNCHER = 0x1F00;
    }
}
