namespace IxdeZa.Bootstrap
{
    /// <summary>
    /// The landmark capture a guild ward's commission requires: the capture file whose landmark
    /// the eastern ruin's core publishes. The default, used when no ward is active or the ward
    /// names no capture, carries no file.
    /// </summary>
    public readonly struct IsekaiLandmarkCaptureRequirement
    {
        public IsekaiLandmarkCaptureRequirement(string file) { File = file; }

        public string File { get; }
    }
}
