/*
 * Row model for a CSV file in the import list. State changes raise PropertyChanged for the changed
 * property and for every computed property that depends on it, so bound columns such as StatusText
 * refresh. Errors are stored as a FileErrorCode set through setError.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace RechnungsManager_V2.Models
{
    public class CSVFile : INotifyPropertyChanged
    {
        private bool _status;
        private bool _isProcessing;
        private DateTime? _lastProcessed;
        public string Name { get; set; }
        public string Path { get; set; }
        public long Size { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;

        #region binded Properties
        public bool Status
        {
            get => _status;
            set
            {
                // Setters raise PropertyChanged even when the value does not change.
                _status = value;
                OnChanged();

                // wichtig: StatusText basiert darauf
                OnChanged(nameof(StatusText));
            }
        }

        public bool IsProcessing
        {
            get => _isProcessing;
            set
            {
                _isProcessing = value;
                OnChanged();

                OnChanged(nameof(StatusText));
            }
        }

        /// <summary>
        /// Code 0 means no error, so HasError starts false.
        /// </summary>
        private FileErrorCode _error = new FileErrorCode(0);
        FileErrorCode Error
        {
            get => _error;
            set
            {
                _error = value;
                OnChanged();

                OnChanged(nameof(HasError));
                OnChanged(nameof(ErrorText));
                OnChanged(nameof(StatusText));
            }
        }
        public void setError(int errorCode)
        {
            // Codes outside the FileErrorCode table throw ArgumentException, and the previous
            // error stays in place.
            Error = new FileErrorCode(errorCode);
        }

        public bool HasError
            => Error != null && Error.getErrorCode() != 0;

        public string ErrorText
            => !HasError ? "" : Error.ToString();

        public DateTime? LastProcessed
        {
            get => _lastProcessed;
            set
            {
                _lastProcessed = value;
                OnChanged();
            }
        }

        public string SizeText
            => $"{Size / 1024.0:0.0} KB";

        public string StatusText
        {
            get
            {
                // Priority order: processing, then error, then success. Not processing, no error
                // and Status false gives an empty string.
                if (IsProcessing) return "…";
                if (HasError) return "✖";
                return Status ? "✔" : "";
            }
        }
        #endregion
        private void OnChanged([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this,
                new PropertyChangedEventArgs(name));
        }

        public CSVFile(string name, string path, long size)
        {
            Name = name;
            Path = path;
            Size = size;
        }
    }
}
