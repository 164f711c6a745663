/*
 * Models one file or folder as a lazily loaded tree node for a bindable folder tree. A directory
 * starts with a single placeholder child and reads its real contents from disk the first time
 * IsExpanded becomes true. Subfolders are always listed, but files only when they match the
 * pattern passed down from the root, and every child inherits that pattern. IsExpanded and
 * IsSelected raise PropertyChanged so a bound view and code such as the folder picker can drive
 * expansion and selection either way.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Windows.Media;

namespace RechnungsManager_V2.Models.FolderDialog
{
    public class FileSystemItem : INotifyPropertyChanged
    {
        /// <summary>
        /// Shared placeholder put into every directory's Children so the list is non-empty before
        /// the disk is read. It is built with isDirectory false, so it never adds itself as a child
        /// and never loads. Its empty path makes its Icon null.
        /// </summary>
        private static readonly FileSystemItem Dummy =
            new FileSystemItem("", "", false, "*");

        /// <summary>
        /// Glob passed to Directory.GetFiles, such as "*.*", and handed unchanged to every child.
        /// </summary>
        private readonly string _filePattern;
        /// <summary>
        /// Set once the first load has been attempted, so later expands never read the disk again.
        /// </summary>
        private bool _loaded;
        private bool _isExpanded;
        private bool _isSelected;

        public FileSystemItem(string name, string fullPath,
                              bool isDirectory, string filePattern)
        {
            Name = name;
            FullPath = fullPath;
            IsDirectory = isDirectory;
            _filePattern = filePattern;
            // LoadChildren clears this placeholder on the first expand.
            if (isDirectory) Children.Add(Dummy);
        }

        public string Name { get; }
        public string FullPath { get; }
        public bool IsDirectory { get; }

        public ImageSource Icon => ShellIcons.Get(FullPath, IsDirectory);

        public ObservableCollection<FileSystemItem> Children { get; }
            = new ObservableCollection<FileSystemItem>();

        public bool IsExpanded
        {
            get => _isExpanded;
            set
            {
                if (_isExpanded == value) return;
                _isExpanded = value;
                // Children are loaded before PropertyChanged is raised, so listeners see the
                // filled list. Collapsing keeps the loaded children.
                if (value) LoadChildren();
                OnPropertyChanged();
            }
        }

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                if (_isSelected == value) return;
                _isSelected = value;
                OnPropertyChanged();
            }
        }

        private void LoadChildren()
        {
            if (_loaded || !IsDirectory) return;
            // Set before reading, so a folder that throws below stays marked as loaded. It is left
            // with no children, or only those added before the failure, and is not retried.
            _loaded = true;
            Children.Clear();

            try
            {
                // Subfolders come first and are not filtered by the pattern. Files follow,
                // filtered by _filePattern.
                foreach (var dir in System.IO.Directory.GetDirectories(FullPath))
                {
                    Children.Add(new FileSystemItem(
                        System.IO.Path.GetFileName(dir), dir, true, _filePattern));
                }

                foreach (var file in System.IO.Directory.GetFiles(FullPath, _filePattern))
                {
                    Children.Add(new FileSystemItem(
                        System.IO.Path.GetFileName(file), file, false, _filePattern));
                }
            }
            catch (UnauthorizedAccessException) { }
            catch (System.IO.IOException) { }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(
            [System.Runtime.CompilerServices.CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
