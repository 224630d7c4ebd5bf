namespace IxdeZa.Bootstrap
{
    /// <summary>What the caller has established about the chunks and definitions before projecting a write.</summary>
    internal struct NativeReadyWriteProof
    {
        internal bool SupportedDefinition;
        internal bool PreviousEmitterZero;
        internal bool CachedEmitterZero;
        internal bool RootMicroAbsent;
        internal bool BottomPresent;
        internal bool BottomMicroAbsent;
        internal bool ClearEmptyGraphs;
        internal bool GlobalIllumination;
    }
}
