namespace IxdeZa.Bootstrap
{
    /// <summary>A chunk's metadata before (Initial) and after (Projected) the READY writes.</summary>
    internal struct NativeReadyMetadata
    {
        internal int Alias;
        internal NativeReadyWriteMetadata Initial;
        internal NativeReadyWriteMetadata Projected;
    }
}
