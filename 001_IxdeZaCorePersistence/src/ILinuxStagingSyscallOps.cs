/*
 * Internal seam over the Linux file calls used for staging saves. Each member mirrors one
 * directory-relative or descriptor-based call, takes raw descriptors and native pointers, and
 * reports the native error code through its out parameter; IsAbiSupported tells whether the calls
 * can be used.
 */
using System;

namespace IxdeZa.Core.Persistence
{
    internal interface ILinuxStagingSyscallOps
    {
        bool IsAbiSupported { get; }
        int OpenAt(int directory, nint path, int flags, uint mode, out int error);
        long Write(int fd, nint data, ulong count, out int error);
        long Read(int fd, nint data, ulong count, out int error);
        long LSeek(int fd, long offset, int origin, out int error);
        int Fsync(int fd, out int error);
        int Close(int fd, out int error);
        int UnlinkAt(int directory, nint path, int flags, out int error);
        int FstatAt(int directory, nint name, nint stat, int flags, out int error);
        int Fstat(int fd, nint stat, out int error);
        int LinkAt(int sourceDirectory, nint source, int targetDirectory, nint target, int flags, out int error);
        int RenameAt2(int oldDirectory, nint source, int newDirectory, nint destination, uint flags, out int error);
    }
}
