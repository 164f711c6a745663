/*
 * Supplies small Windows shell icons as WPF images for the folder tree, using SHGetFileInfo from
 * shell32. Get reduces a path to a cache key, and Load runs only on the first request for each
 * key. Load asks the shell for an icon handle, copies it into a frozen BitmapSource, and then
 * destroys the handle. Results, including null for failures, are kept in a process-wide cache that
 * is never cleared.
 */
using System;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Windows.Interop;
using System.Windows.Media;

namespace RechnungsManager_V2.Models.FolderDialog
{
    internal static class ShellIcons
    {
        /// <summary>
        /// Sequential Unicode layout with fixed-length strings, matching the native structure whose
        /// size is passed to SHGetFileInfo.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct SHFILEINFO
        {
            public IntPtr hIcon;
            public int iIcon;
            public uint dwAttributes;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string szDisplayName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
            public string szTypeName;
        }

        private const uint SHGFI_ICON = 0x000000100;
        private const uint SHGFI_SMALLICON = 0x000000001;
        private const uint SHGFI_USEFILEATTRIBUTES = 0x000000010;
        private const uint FILE_ATTRIBUTE_DIRECTORY = 0x00000010;
        private const uint FILE_ATTRIBUTE_NORMAL = 0x00000080;

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr SHGetFileInfo(string pszPath,
            uint dwFileAttributes, ref SHFILEINFO psfi, uint cbFileInfo, uint uFlags);

        [DllImport("user32.dll")]
        private static extern bool DestroyIcon(IntPtr hIcon);

        // Cache per extension / drive / folder.
        private static readonly ConcurrentDictionary<string, ImageSource> Cache =
            new ConcurrentDictionary<string, ImageSource>(StringComparer.OrdinalIgnoreCase);

        public static ImageSource Get(string path, bool isDirectory)
        {
            if (string.IsNullOrEmpty(path)) return null;
            var isDrive = isDirectory && System.IO.Path.GetPathRoot(path) == path;
            // Examples: "D:\" is its own key "D:\", any other folder maps to "<folder>", and
            // "rechnung.csv" maps to "ext:.csv". A file without an extension maps to "ext:".
            var key = isDrive ? path : (isDirectory ? "<folder>" : "ext:" + System.IO.Path.GetExtension(path));
            // A null result from Load is cached too, so a failed key is not retried.
            return Cache.GetOrAdd(key, _ => Load(path, isDirectory, isDrive));
        }

        private static ImageSource Load(string path, bool isDirectory, bool isDrive)
        {
            SHFILEINFO info = new SHFILEINFO();
            uint flags = SHGFI_ICON | SHGFI_SMALLICON;
            uint attrs = 0;

            // Don't touch the disk for ordinary files; build from name + attribute.
            if (!isDrive)
            {
                // Drive roots are looked up on disk so each drive gets its own icon. Other paths
                // get a generic icon built from the name and the attribute alone.
                flags |= SHGFI_USEFILEATTRIBUTES;
                attrs = isDirectory ? FILE_ATTRIBUTE_DIRECTORY : FILE_ATTRIBUTE_NORMAL;
            }

            SHGetFileInfo(path, attrs, ref info,
                          (uint)Marshal.SizeOf(info), flags);

            // The return value of SHGetFileInfo is not checked. A zero handle is treated as
            // failure.
            if (info.hIcon == IntPtr.Zero) return null;
            try
            {
                var src = Imaging.CreateBitmapSourceFromHIcon(
                    info.hIcon, System.Windows.Int32Rect.Empty,
                    System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());
                // Freezing makes the cached image immutable and usable from any thread.
                src.Freeze();
                return src;
            }
            finally { DestroyIcon(info.hIcon); }
        }
    }
}
