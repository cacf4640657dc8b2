/*
 * Small WPF helpers: giving a window a native owner handle, opening a URL through the shell, and
 * formatting a byte count for display in the current language's culture.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Interop;
using PeldeFen.Connect.Core;

namespace PeldeFen.Connect.Revit
{
    internal static class WindowHelper
    {
        /// <summary>
        /// A non-zero handle makes the window owned by it and centred on it; a zero handle leaves
        /// the window unowned and centred on the screen.
        /// </summary>
        public static void SetOwner(Window w, IntPtr owner)
        {
            if (owner != IntPtr.Zero) new WindowInteropHelper(w) { Owner = owner };
            w.WindowStartupLocation = owner != IntPtr.Zero ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen;
        }

        public static void OpenUrl(string url)
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }

        public static string Size(long bytes)
        {
            var culture = Taal.Culture;
            if (bytes >= 1L << 30) return (bytes / 1073741824.0).ToString("0.0", culture) + " GB";
            if (bytes >= 1L << 20) return (bytes / 1048576.0).ToString("0.0", culture) + " MB";
            // Below 1 MB, whole kilobytes are shown with truncation and a minimum of 1, so 500 and
            // 1536 both give "1 kB", while 1572864 gives "1.5 MB".
            return Math.Max(1, bytes / 1024).ToString(culture) + " kB";
        }
    }
}
