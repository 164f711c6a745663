/*
 * Dialog that lets the user pick a folder from a tree of all ready drives. Each drive root becomes
 * a FileSystemItem that loads its contents lazily. An optional start folder is opened by expanding
 * one path segment at a time. Only selecting a directory sets SelectedPath and enables OK.
 * Ok_Click closes the dialog with a true result, after which the caller reads SelectedPath.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using RechnungsManager_V2.Models.FolderDialog;

namespace RechnungsManager_V2.Models.FolderDialog
{
    public partial class FolderPickerWindow : Window
    {
        /// <summary>
        /// Remains null until a directory has been selected in the tree.
        /// </summary>
        public string SelectedPath { get; private set; }

        public FolderPickerWindow(string initialDirectory = null,
                                  string filePattern = "*.*")
        {
            InitializeComponent();

            // Drives that are not ready are skipped. For example, a drive named "C:\" labelled
            // "System" shows as "System (C:)", and without a label it shows as "C:". FullPath
            // keeps the root directory form "C:\".
            var roots = System.IO.DriveInfo.GetDrives()
                .Where(d => d.IsReady)
                .Select(d => new FileSystemItem(
                    string.IsNullOrWhiteSpace(d.VolumeLabel)
                        ? d.Name.TrimEnd('\\')
                        : d.VolumeLabel + " (" + d.Name.TrimEnd('\\') + ")",
                    d.RootDirectory.FullName, true, filePattern))
                .ToList();

            FolderTree.ItemsSource = roots;

            // A missing or nonexistent start folder leaves the tree fully collapsed with nothing
            // selected.
            if (!string.IsNullOrWhiteSpace(initialDirectory) &&
                System.IO.Directory.Exists(initialDirectory))
            {
                NavigateTo(roots, initialDirectory);
            }
        }

        // Walk down from the matching drive root, expanding each segment of the
        // path, and select the final item.
        private static void NavigateTo(IEnumerable<FileSystemItem> roots,
                                       string path)
        {
            // For example, "c:\Users\anna\" becomes "c:\Users\anna". The drive root is then found
            // by a case-insensitive prefix match on "C:".
            var full = System.IO.Path.GetFullPath(path).TrimEnd('\\');
            var node = roots.FirstOrDefault(r =>
                full.StartsWith(r.FullPath.TrimEnd('\\'),
                                StringComparison.OrdinalIgnoreCase));

            while (node != null)
            {
                // Root paths keep their trailing backslash, so both sides are trimmed before
                // comparing.
                if (string.Equals(node.FullPath.TrimEnd('\\'), full,
                                  StringComparison.OrdinalIgnoreCase))
                {
                    node.IsSelected = true;
                    return;
                }

                // Expanding loads this node's children, which the next lookup needs.
                node.IsExpanded = true;
                // A child matches if it is the target or if the target lies under it plus a
                // backslash. So "C:\Users" matches "C:\Users\anna", but "C:\User" does not. If no
                // readable child matches, node becomes null and the loop ends with nothing
                // selected.
                node = node.Children.FirstOrDefault(c => c.IsDirectory &&
                    (string.Equals(c.FullPath, full, StringComparison.OrdinalIgnoreCase) ||
                     full.StartsWith(c.FullPath + "\\",
                                     StringComparison.OrdinalIgnoreCase)));
            }
        }

        private void FolderTree_SelectedItemChanged(object sender,
            RoutedPropertyChangedEventArgs<object> e)
        {
            // Selecting a file leaves the previous SelectedPath and the OK state unchanged. Once
            // enabled here, OK is not disabled again by this code.
            if (e.NewValue is FileSystemItem item && item.IsDirectory)
            {
                SelectedPath = item.FullPath;
                SelectedPathText.Text = item.FullPath;
                OkButton.IsEnabled = true;
            }
        }

        private void FolderTree_ItemSelected(object sender, RoutedEventArgs e)
        {
            if (e.OriginalSource is TreeViewItem tvi)
                tvi.BringIntoView();
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes a window shown with ShowDialog and makes that call
            // return true.
            DialogResult = true;
        }
    }
}
