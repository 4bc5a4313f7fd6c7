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

        /// <summary>
        /// Unicode so the menu text reaches the menu unchanged.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern bool AppendMenu(IntPtr menu, int flags, int id, string item);

        /// <summary>
        /// Posting WM_NCLBUTTONDOWN with HTCAPTION after ReleaseCapture lets Windows drag the
        /// window as if by its title bar.
        /// </summary>
        public const int WM_NCLBUTTONDOWN = 0x00A1;
        public const int HTCAPTION = 2;
        public const int WM_SYSCOMMAND = 0x0112;
        public const int MF_SEPARATOR = 0x800;
        public const int MF_STRING = 0x0000;
        /// <summary>
        /// Own system-menu command id; WndProc masks the low four bits of wParam before comparing
        /// it to this value.
        /// System commands use values from 0xF000, so it needs to stay clear of them.
        /// </summary>
        public const int SC_LAUNCHER = 0x1F00;
    }
}
