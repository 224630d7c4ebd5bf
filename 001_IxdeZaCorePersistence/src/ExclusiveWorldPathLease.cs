using System;
using System.Collections.Generic;
using System.IO;

namespace IxdeZa.Core.Persistence
{
    /// <summary>
    /// Exclusive custody of one world path, in this process and against other processes. The lease
    /// holds a lock file beside the path (path + ".lock") opened without sharing; a second Acquire
    /// of the same path fails until the first lease is disposed. CurrentPath is the full path.
    /// </summary>
    public sealed class ExclusiveWorldPathLease : IDisposable
    {
        private static readonly HashSet<string> Held = new HashSet<string>(StringComparer.Ordinal);
        private FileStream? _lock;

        private ExclusiveWorldPathLease(string currentPath, FileStream lockFile)
        {
            CurrentPath = currentPath;
            _lock = lockFile;
        }

        public string CurrentPath { get; }

        public static ExclusiveWorldPathLease Acquire(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("A world path is required.", nameof(path));
            string fullPath = Path.GetFullPath(path);
            lock (Held)
            {
                if (!Held.Add(fullPath)) throw new IOException("The world path '" + fullPath + "' is already leased in this process.");
            }
            try
            {
                string directory = Path.GetDirectoryName(fullPath);
                if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
                var lockFile = new FileStream(fullPath + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 1, FileOptions.DeleteOnClose);
                return new ExclusiveWorldPathLease(fullPath, lockFile);
            }
            catch (IOException exception)
            {
                lock (Held) Held.Remove(fullPath);
                throw new IOException("The world path '" + fullPath + "' is leased by another process.", exception);
            }
            catch
            {
                lock (Held) Held.Remove(fullPath);
                throw;
            }
        }

        public void Dispose()
        {
            FileStream? lockFile = _lock;
            _lock = null;
            if (lockFile == null) return;
            try { lockFile.Dispose(); }
            finally { lock (Held) Held.Remove(CurrentPath); }
        }
    }
}
