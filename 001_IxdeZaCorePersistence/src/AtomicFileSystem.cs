/*
 * File-system contracts for saves: bytes go through WriteDurable, and CommitTemp receives the
 * temporary, current and backup paths together. The bounded variant swaps ReadAllBytes for
 * ReadBounded with minimum and maximum lengths; TryReadPrefix asks for at most maximumBytes.
 */
namespace IxdeZa.Core.Persistence
{
    public interface IAtomicFileSystem
    {
        bool Exists(string path);
        byte[] ReadAllBytes(string path);
        void WriteDurable(string path, byte[] bytes);
        void CommitTemp(string temporaryPath, string currentPath, string backupPath);
    }
    public interface IAtomicFilePrefixReader
    {
        bool TryReadPrefix(string path, int maximumBytes, out byte[] prefix);
    }
    public interface IBoundedAtomicFileSystem
    {
        bool Exists(string path);
        byte[] ReadBounded(string path, int minimumLength, int maximumLength);
        void WriteDurable(string path, byte[] bytes);
        void CommitTemp(string temporaryPath, string currentPath, string backupPath);
    }
}
