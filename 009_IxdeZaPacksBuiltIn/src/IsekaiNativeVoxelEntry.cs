// World.Packs.BuiltIn/IsekaiNativeVoxelPack.cs
using System.Text;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Packs.BuiltIn;

public sealed class IsekaiNativeVoxelEntry
{
    public IsekaiNativeVoxelEntry(string key, string assetPath, string dependencyHash)
    {
        Key = IxdeZa.Core.Content.ContentKey.Parse(key);
        AssetPath = assetPath;
        DependencyHash = dependencyHash;
        // The hash covers a fixed versioned prefix plus the raw key string, asset path and
        // dependency hash, joined by '|', so changing any of the three inputs gives a different
        // UTF-8 input and so a different SourceHash.
        SourceHash = IxdeZa.Core.Kernel.Hash256.Compute(
            Encoding.UTF8.GetBytes($"isekai.native-voxel.v1|{key}|{assetPath}|{dependencyHash}"));
    }

    /// <summary>
    /// Parsed from the constructor's key string, while SourceHash hashes that string as passed in.
    /// </summary>
    public IxdeZa.Core.Content.ContentKey Key { get; }
    public string AssetPath { get; }
    public string DependencyHash { get; }
    public IxdeZa.Core.Kernel.Hash256 SourceHash { get; }
}
