/*
 * Tracks one download's name, total size and bytes still to fetch, and raises PropertyChanged for
 * each value that actually changes. Whenever the size or the remaining count changes, the progress
 * percentage is recomputed from both. That raises its own notification, so a bound view follows
 * the download without polling.
 */
using System;
using System.ComponentModel;

namespace DrataZa.data.wotlk
{
    public class DownloadItem : INotifyPropertyChanged
    {

        public event PropertyChangedEventHandler? PropertyChanged;

        private string _fileName;
        public string FileName
        {
            get => _fileName;
            set
            {
                // The equality guard means repeated assignments of the same value raise no event
                // and trigger no recomputation.
                if (_fileName != value)
                {
                    _fileName = value;
                    OnPropertyChanged(nameof(FileName));
                }
            }
        }

        private long _fileSize;
        public long FileSize
        {
            get => _fileSize;
            set
            {
                if (_fileSize != value)
                {
                    _fileSize = value;
                    // The FileSize notification fires before progress is recomputed, so a listener
                    // reacting to it still reads the previous ProgressPercentage.
                    OnPropertyChanged(nameof(FileSize));
                    UpdateProgress();  // Recalculate progress whenever FileSize is updated
                }
            }
        }

        private long _bytesRemaining;
        public long BytesRemaining
        {
            get => _bytesRemaining;
            set
            {
                if (_bytesRemaining != value)
                {
                    _bytesRemaining = value;
                    OnPropertyChanged(nameof(BytesRemaining));
                    UpdateProgress();  // Recalculate progress whenever BytesRemaining is updated
                }
            }
        }

        private double _progressPercentage;
        public double ProgressPercentage
        {
            get => _progressPercentage;
            // The setter is private, so only UpdateProgress changes this value and it always stays
            // derived from FileSize and BytesRemaining.
            private set
            {
                if (_progressPercentage != value)
                {
                    _progressPercentage = value;
                    OnPropertyChanged(nameof(ProgressPercentage));
                }
            }
        }

        // Method to update progress when FileSize or BytesRemaining changes
        private void UpdateProgress()
        {
            // For example, FileSize 200 and BytesRemaining 50 give (1 - 0.25) * 100 = 75. A
            // FileSize of 0 or less gives 0 rather than dividing by zero. Setting FileSize while
            // BytesRemaining is still 0 briefly reports 100 until BytesRemaining is assigned.
            ProgressPercentage = FileSize > 0 ? (1 - ((double)BytesRemaining / FileSize)) * 100 : 0;
            Console.WriteLine($"Progress: {ProgressPercentage}%"); // Debugging line
        }


        // This method triggers the PropertyChanged event
        private void OnPropertyChanged(string propertyName)
        {
            // With no subscribers the null-conditional call does nothing.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
