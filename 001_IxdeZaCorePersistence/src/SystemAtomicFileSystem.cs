using System;
using System.IO;
using System.Runtime.InteropServices;

namespace IxdeZa.Core.Persistence
{
    /// <summary>
    /// The real atomic file system: a temporary file is written and flushed to the device, then
    /// replaces the current file in one rename, with the previous current file kept as the backup.
    /// On Linux the parent directory is synced after the rename, so the new name is durable too.
    /// </summary>
    public sealed class SystemAtomicFileSystem : IAtomicFileSystem, IAtomicFilePrefixReader
    {
        /// <summary>
        /// Raised with the three paths and the failure whenever CommitTemp fails, before the
        /// exception is rethrown. The failure carries the step in Data["IxdeZa.AtomicOperation"].
        /// </summary>
        public static event Action<string, string, string, IOException>? CommitFailed;

        const int DirectoryFlags = 720896, AtCwd = -100;

        public bool Exists(string path) => File.Exists(path);

        public byte[] ReadAllBytes(string path) => File.ReadAllBytes(path);

        public bool TryReadPrefix(string path, int maximumBytes, out byte[] prefix)
        {
            if (maximumBytes < 0) throw new ArgumentOutOfRangeException(nameof(maximumBytes));
            FileStream stream;
            try
            {
                stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            }
            catch (FileNotFoundException) { prefix = null; return false; }
            catch (DirectoryNotFoundException) { prefix = null; return false; }
            using (stream)
            {
                var bytes = new byte[(int)Math.Min(maximumBytes, stream.Length)];
                int count = 0;
                while (count < bytes.Length)
                {
                    int read = stream.Read(bytes, count, bytes.Length - count);
                    if (read == 0) break;
                    count += read;
                }
                if (count != bytes.Length) Array.Resize(ref bytes, count);
                prefix = bytes;
                return true;
            }
        }

        public void WriteDurable(string path, byte[] bytes)
        {
            if (bytes == null) throw new ArgumentNullException(nameof(bytes));
            WriteDurable(path, bytes, bytes.Length);
        }

        /// <summary>
        /// Writes the first count bytes, so a caller with a prepaid buffer needs no copy.
        /// </summary>
        internal void WriteDurable(string path, byte[] bytes, int count)
        {
            string directory = Path.GetDirectoryName(Path.GetFullPath(path));
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
            using (var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
            {
                stream.Write(bytes, 0, count);
                stream.Flush(flushToDisk: true);
            }
        }

        public void CommitTemp(string temporaryPath, string currentPath, string backupPath)
        {
            string operation = "replace";
            try
            {
                if (File.Exists(currentPath))
                {
                    File.Replace(temporaryPath, currentPath, backupPath, ignoreMetadataErrors: true);
                }
                else
                {
                    operation = "move";
                    File.Move(temporaryPath, currentPath);
                }
                operation = "sync-directory";
                SyncDirectory(currentPath);
            }
            catch (IOException exception)
            {
                exception.Data["IxdeZa.AtomicOperation"] = operation;
                CommitFailed?.Invoke(temporaryPath, currentPath, backupPath, exception);
                throw;
            }
        }

        /// <summary>
        /// Managed file APIs cannot sync a directory, so this goes through the same C library calls
        /// as the Linux staging. Elsewhere the rename is left to the platform.
        /// </summary>
        static void SyncDirectory(string path)
        {
            ILinuxStagingSyscallOps syscalls = LibcLinuxStagingSyscallOps.Instance;
            if (!syscalls.IsAbiSupported) return;
            string directory = Path.GetDirectoryName(Path.GetFullPath(path));
            if (string.IsNullOrEmpty(directory)) return;
            IntPtr name = Marshal.StringToCoTaskMemUTF8(directory);
            try
            {
                int fd = syscalls.OpenAt(AtCwd, name, DirectoryFlags, 0, out int error);
                if (fd < 0) throw new IOException("The save directory could not be opened for sync.", error);
                int sync = syscalls.Fsync(fd, out error);
                syscalls.Close(fd, out _);
                if (sync != 0) throw new IOException("The save directory could not be synced.", error);
            }
            finally { Marshal.FreeCoTaskMem(name); }
        }
    }
}
