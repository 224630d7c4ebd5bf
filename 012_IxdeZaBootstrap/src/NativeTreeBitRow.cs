using UnityEngine;

namespace IxdeZa.Bootstrap
{
    /// <summary>One voxel of a tree model to place: its cell, definition and placement flags.</summary>
    internal struct NativeTreeBitRow
    {
        internal int Index;
        internal int DefinitionKey;
        internal Color32 Color;
        internal byte MicroKind;
        internal bool Exclusive;
        internal bool Above;
        internal bool Bottom;
    }
}
