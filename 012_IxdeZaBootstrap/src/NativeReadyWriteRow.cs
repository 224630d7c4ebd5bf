using UnityEngine;

namespace IxdeZa.Bootstrap
{
    /// <summary>One deferred voxel write as the READY projection receives it.</summary>
    internal struct NativeReadyWriteRow
    {
        internal int Index;
        internal int DefinitionKey;
        internal Color32 Color;
        internal int Flags;
        internal byte Water;
        internal byte Rotation;
        internal byte MicroKind;
        internal byte Reserved;
    }
}
