namespace IxdeZa.Bootstrap
{
    /// <summary>
    /// The fields of a voxel definition that a READY write projection depends on, copied so that a
    /// later change to the live definition can be detected.
    /// </summary>
    internal struct NativeReadyWriteDefinitionFacts
    {
        internal int Index;
        internal int Render;
        internal byte Opaque;
        internal int Height;
        internal byte Light;
        internal bool AllowsRotation;
        internal bool UsesMicro;
        internal bool Smooth;
        internal bool Valid;
    }
}
