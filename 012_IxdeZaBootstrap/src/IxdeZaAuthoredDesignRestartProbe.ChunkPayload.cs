using System;

namespace IxdeZa.Bootstrap
{
    public sealed partial class IxdeZaAuthoredDesignRestartProbe
    {
        /// <summary>One entry of a chunk payload manifest: the chunk coordinate and the file that
        /// holds its captured payload, with the file's length and lowercase SHA-256.</summary>
        [Serializable]
        private sealed class ChunkPayload
        {
            public int x, y, z;
            public string path;
            public long bytes;
            public string sha256;
        }
    }
}
