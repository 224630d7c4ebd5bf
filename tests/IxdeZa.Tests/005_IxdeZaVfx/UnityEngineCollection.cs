using Xunit;

namespace IxdeZa.Tests.Vfx
{
    /// <summary>
    /// The Unity stand-in's player loop is one per process: every test class that runs frames joins
    /// this collection ([Collection("UnityEngine")]) so that none run at the same time.
    /// </summary>
    [CollectionDefinition("UnityEngine", DisableParallelization = true)]
    public sealed class UnityEngineCollection
    {
    }
}
