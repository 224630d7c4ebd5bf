namespace IxdeZa.Bootstrap
{
    /// <summary>
    /// The patches (Count of First and Second) and chunk metadata that one projected write gives;
    /// MetadataMask bit 1 marks RootMetadata as changed, bit 2 BottomMetadata.
    /// </summary>
    internal struct NativeReadyWriteResult
    {
        internal NativeReadyWriteDecision Decision;
        internal NativeReadyWriteReason Reason;
        internal int Count;
        internal NativeReadyWritePatch First;
        internal NativeReadyWritePatch Second;
        internal NativeReadyWriteMetadata RootMetadata;
        internal NativeReadyWriteMetadata BottomMetadata;
        internal int MetadataMask;
    }
}
