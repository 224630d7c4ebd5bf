using System;
using System.Security.Cryptography;

namespace IxdeZa.Integrations.VoxelPlay4
{
    /// <summary>
    /// SHA-256 through the operating system's own hash provider (CNG on Windows), as an
    /// incremental hash behind the SHA256 surface.
    /// </summary>
    internal sealed class WindowsNativeSha256 : SHA256
    {
        private IncrementalHash _hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);

        public override void Initialize()
        {
            _hash.Dispose();
            _hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        }

        protected override void HashCore(byte[] array, int ibStart, int cbSize)
        {
            _hash.AppendData(array, ibStart, cbSize);
        }

        protected override byte[] HashFinal()
        {
            return _hash.GetHashAndReset();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) _hash.Dispose();
            base.Dispose(disposing);
        }
    }
}
