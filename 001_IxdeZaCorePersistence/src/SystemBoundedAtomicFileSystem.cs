using System;
using System.IO;

namespace IxdeZa.Core.Persistence
{
    /// <summary>
    /// The real bounded file system. A read checks the file's length against its bounds before
    /// anything is allocated: above the maximum it throws BoundedFileSizeException, below the
    /// minimum InvalidDataException. Writes and commits are those of SystemAtomicFileSystem.
    /// </summary>
    public sealed class SystemBoundedAtomicFileSystem : IBoundedAtomicFileSystem
    {
        private readonly SystemAtomicFileSystem _inner = new SystemAtomicFileSystem();

        public bool Exists(string path) => _inner.Exists(path);

        public byte[] ReadBounded(string path, int minimumLength, int maximumLength)
        {
            if (minimumLength < 0 || maximumLength < minimumLength) throw new ArgumentOutOfRangeException(nameof(maximumLength));
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                long length = stream.Length;
                if (length > maximumLength) throw new BoundedFileSizeException(path, length, maximumLength);
                if (length < minimumLength) throw new InvalidDataException("The file '" + path + "' is shorter than its minimum length.");
                var bytes = new byte[(int)length];
                int offset = 0;
                while (offset < bytes.Length)
                {
                    int read = stream.Read(bytes, offset, bytes.Length - offset);
                    if (read == 0) throw new InvalidDataException("The file '" + path + "' shrank while it was read.");
                    offset += read;
                }
                // A tail past the measured length means the file grew during the read.
                if (stream.ReadByte() != -1) throw new InvalidDataException("The file '" + path + "' grew while it was read.");
                return bytes;
            }
        }

        public void WriteDurable(string path, byte[] bytes) => _inner.WriteDurable(path, bytes);

        public void CommitTemp(string temporaryPath, string currentPath, string backupPath)
            => _inner.CommitTemp(temporaryPath, currentPath, backupPath);
    }
}
