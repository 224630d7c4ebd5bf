namespace IxdeZa.Bootstrap
{
    /// <summary>Why a write projection stopped; None when it projected.</summary>
    internal enum NativeReadyWriteReason
    {
        None,
        Invalid,
        Definition,
        Modified,
        Flags,
        Alias,
        Empty,
        Clear,
        Emitter,
        Colorize,
        EmptyOnly,
        EmptyOrSame,
        NonSolidOrCutout,
        Micro,
        Smooth
    }
}
