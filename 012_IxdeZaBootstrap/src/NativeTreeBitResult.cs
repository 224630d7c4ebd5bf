namespace IxdeZa.Bootstrap
{
    /// <summary>
    /// A projected tree bit: the write result, the alias of the last chunk a bit succeeded in, and
    /// which chunks (bit 1 root, bit 2 bottom) need a refresh.
    /// </summary>
    internal struct NativeTreeBitResult
    {
        internal NativeReadyWriteResult Values;
        internal int LastSuccessfulAlias;
        internal int RefreshMask;
    }
}
