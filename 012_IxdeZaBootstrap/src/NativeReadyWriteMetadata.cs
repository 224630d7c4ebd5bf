namespace IxdeZa.Bootstrap
{
    /// <summary>The chunk flags a READY write may change, for one chunk alias.</summary>
    internal struct NativeReadyWriteMetadata
    {
        internal int Alias;
        internal bool Modified;
        internal bool AllowTrees;
        internal bool Above;
        internal bool Rebuild;
    }
}
