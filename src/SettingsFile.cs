/*
 * Wraps one settings file path: ensures its folder exists, raises FileChanged when the file's
 * last-write time changes, and opens the file for exclusive read-write access. The open is retried
 * with short jittered delays. Dispose stops the watcher.
 */
using QuareFen.FaultHandling;
using System;
using System.Collections.Generic;
using System.IO;

namespace QuareFen.Configuration
{
    internal class SettingsFile : IDisposable
    {
        private readonly string fileName;

        private FileSystemWatcher fileWatcher;

        private bool disposedValue = false;

        public SettingsFile(string pathToFile)
        {
            fileName = pathToFile;
            var dir = Path.GetDirectoryName(fileName);
            // FileSystemWatcher requires an existing directory, so the directory is created first.
            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }

            fileWatcher = new FileSystemWatcher(dir, Path.GetFileName(fileName));
            // Only last-write changes are reported, so renames or attribute changes do not raise
            // FileChanged.
            fileWatcher.NotifyFilter = NotifyFilters.LastWrite;
            fileWatcher.Changed += this.FileWatcher_Changed;
            fileWatcher.EnableRaisingEvents = true;
        }

        public event EventHandler<EventArgs> FileChanged;

        public Stream Open()
        {
            var minDelay = TimeSpan.FromMilliseconds(5);
            var maxDelay = TimeSpan.FromMilliseconds(30);

            // Allows up to 5000 retries, with decorrelated jitter delays between 5 and 30 ms.
            IEnumerable<TimeSpan> delays =
                Backoff.AwsDecorrelatedJitterBackoff(minDelay, maxDelay, maxRetries: 5000, fastFirst: true);
            var fileInfo = new FileInfo(this.fileName);
            // The folder is checked again because it may have been deleted after the constructor
            // ran.
            if (!fileInfo.Directory.Exists)
            {
                fileInfo.Directory.Create();
            }

            // FileShare.None makes the handle exclusive, so a concurrent open fails and is
            // retried. The caller owns the returned stream and must dispose it.
            return Policy.Retry<FileStream>(
                cancellationToken => new FileStream(this.fileName, FileMode.OpenOrCreate, FileAccess.ReadWrite,
                    FileShare.None), delays);
        }

        public void Dispose()
        {
            this.Dispose(true);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    fileWatcher.Dispose();
                }

                disposedValue = true;
            }
        }

        private void FileWatcher_Changed(object sender, FileSystemEventArgs e)
        {
            this.FileChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
