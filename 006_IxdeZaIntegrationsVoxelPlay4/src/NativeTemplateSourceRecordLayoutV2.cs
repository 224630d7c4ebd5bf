using System;

namespace IxdeZa.Integrations.VoxelPlay4
{
    /// <summary>
    /// One V2 transfer record on the wire: its body cut into 65,416-byte fragments, each behind a
    /// 120-byte header, so that no physical frame passes 64 KiB.
    /// </summary>
    internal static class NativeTemplateSourceRecordLayoutV2
    {
        internal const int HeaderBytes = 120;
        internal const int MaxFragmentBytes = 65416;
        internal const int MaxRecordBytes = 64 * 1024 * 1024;

        /// <summary>Physical bytes of a record; lengths outside 1..64 MiB are refused.</summary>
        internal static int PhysicalBytes(int length)
        {
            if (length <= 0 || length > MaxRecordBytes)
                throw new InvalidOperationException("V2 record length is outside its transfer bounds.");
            return checked(length + FragmentCount(length) * HeaderBytes);
        }

        internal static int FragmentCount(int length)
        {
            return (int)(((long)length + MaxFragmentBytes - 1L) / MaxFragmentBytes);
        }
    }
}
