/*
 * Binds the staging system calls to the C library through P/Invoke and returns each result
 * together with its errno, so callers get the OS error code as an out value. Every wrapper
 * forwards its arguments unchanged and passes the raw result through Done. One shared instance
 * exists, and IsAbiSupported reports whether the process runs on Linux x86-64.
 */
using System;
using System.Runtime.InteropServices;

namespace IxdeZa.Core.Persistence;

/// <summary>
/// The staging system calls through the C library. The flag values and the stat offsets that
/// LinuxOwnedFileStaging uses (device at 0, inode at 8, mode at 24) are those of Linux on x86-64,
/// so only that ABI is supported.
/// </summary>
internal sealed class LibcLinuxStagingSyscallOps : ILinuxStagingSyscallOps
{
    const string Libc = "libc.so.6";

    /// <summary>
    /// The constructor is private, so this instance is the only one.
    /// </summary>
    public static readonly LibcLinuxStagingSyscallOps Instance = new LibcLinuxStagingSyscallOps();

    LibcLinuxStagingSyscallOps() { }

    /// <summary>
    /// Checks only the OS and the process architecture. DllImport targets are bound on their first
    /// call, so this can be evaluated on any platform without loading libc.
    /// </summary>
    public bool IsAbiSupported =>
        OperatingSystem.IsLinux() && RuntimeInformation.ProcessArchitecture == Architecture.X64;

    public int OpenAt(int directory, nint path, int flags, uint mode, out int error)
        => Done(openat(directory, path, flags, mode), out error);

    public long Write(int fd, nint data, ulong count, out int error)
        => Done(write(fd, data, (nuint)count), out error);

    public long Read(int fd, nint data, ulong count, out int error)
        => Done(read(fd, data, (nuint)count), out error);

    public long LSeek(int fd, long offset, int origin, out int error)
        => Done(lseek(fd, offset, origin), out error);

    public int Fsync(int fd, out int error) => Done(fsync(fd), out error);

    public int Close(int fd, out int error) => Done(close(fd), out error);

    public int UnlinkAt(int directory, nint path, int flags, out int error)
        => Done(unlinkat(directory, path, flags), out error);

    public int FstatAt(int directory, nint name, nint stat, int flags, out int error)
        => Done(fstatat(directory, name, stat, flags), out error);

    public int Fstat(int fd, nint stat, out int error) => Done(fstat(fd, stat), out error);

    public int LinkAt(int sourceDirectory, nint source, int targetDirectory, nint target, int flags, out int error)
        => Done(linkat(sourceDirectory, source, targetDirectory, target, flags), out error);

    public int RenameAt2(int oldDirectory, nint source, int newDirectory, nint destination, uint flags, out int error)
        => Done(renameat2(oldDirectory, source, newDirectory, destination, flags), out error);

    /// <summary>
    /// errno is read only when the call reports failure (a negative result), as POSIX defines it
    /// only then.
    /// </summary>
    static int Done(int result, out int error)
    {
        // SetLastError = true on each import makes the runtime save errno right after the call,
        // and GetLastPInvokeError returns that saved value.
        error = result < 0 ? Marshal.GetLastPInvokeError() : 0;
        return result;
    }

    /// <summary>
    /// This overload serves read, write and lseek, whose pointer-sized results are widened to long
    /// with the sign kept, so -1 stays -1.
    /// </summary>
    static long Done(nint result, out int error)
    {
        error = result < 0 ? Marshal.GetLastPInvokeError() : 0;
        return result;
    }

    [DllImport(Libc, SetLastError = true)] static extern int openat(int dirfd, nint pathname, int flags, uint mode);
    [DllImport(Libc, SetLastError = true)] static extern nint write(int fd, nint buf, nuint count);
    [DllImport(Libc, SetLastError = true)] static extern nint read(int fd, nint buf, nuint count);
    [DllImport(Libc, SetLastError = true)] static extern nint lseek(int fd, long offset, int whence);
    [DllImport(Libc, SetLastError = true)] static extern int fsync(int fd);
    [DllImport(Libc, SetLastError = true)] static extern int close(int fd);
    [DllImport(Libc, SetLastError = true)] static extern int unlinkat(int dirfd, nint pathname, int flags);
    [DllImport(Libc, SetLastError = true)] static extern int fstatat(int dirfd, nint pathname, nint statbuf, int flags);
    [DllImport(Libc, SetLastError = true)] static extern int fstat(int fd, nint statbuf);
    [DllImport(Libc, SetLastError = true)] static extern int linkat(int olddirfd, nint oldpath, int newdirfd, nint newpath, int flags);
    [DllImport(Libc, SetLastError = true)] static extern int renameat2(int olddirfd, nint oldpath, int newdirfd, nint newpath, uint flags);
}
