/*
 * Internal, disposable channel for one save write: separate open, write or read, and close calls
 * for writing the temporary file and reading it back, ReplaceOrMove onto the current and backup
 * paths, and DeleteTemp. ReadFileAndComputeSha256 fills the 32-byte digestOut32 and reports
 * failure in nativeError.
 */
using System;

namespace IxdeZa.Core.Persistence
{
    internal interface IOwnedSaveStreamChannel : IDisposable
    {
        void OpenTempForWrite(string temporaryPath);
        int WriteTemp(byte[] buffer, int offset, int count);
        void FlushTemp();
        int CloseTempWrite();
        void OpenTempForRead(string temporaryPath);
        int ReadTempVerify(byte[] buffer, int offset, int count);
        int CloseTempRead();
        void ReplaceOrMove(string temporaryPath, string currentPath, string backupPath, bool backupAlreadyExists);
        bool Exists(string path);
        int DeleteTemp(string temporaryPath);
        long ReadFileAndComputeSha256(string path, byte[] verificationBuffer, byte[] digestOut32,
            out int nativeError);
    }

}
