using System;
using System.Text;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Packs.BuiltIn;

/// <summary>Immutable fixed-root built-in asset slot descriptor.</summary>
public sealed class BuiltInAssetEntry
{
    /// <summary>
    /// assetPath must contain "/Resources/" and end in ".asset", or the constructor throws.
    /// </summary>
    public BuiltInAssetEntry(string key, ContentKind kind, string assetPath, string dependencyHash)
    {
        Key = ContentKey.Parse(key);
        Kind = kind;
        AssetPath = assetPath;
        const string marker = "/Resources/";
        int markerIndex = assetPath.IndexOf(marker, StringComparison.Ordinal);
        if (markerIndex < 0 || !assetPath.EndsWith(".asset", StringComparison.Ordinal))
            throw new ArgumentException("Built-in assets must be Resources .asset files.", nameof(assetPath));
        // Cuts after the first "/Resources/" and drops the extension, e.g.
        // "Pack/Resources/voxels/stone.asset" gives "voxels/stone".
        ResourcePath = assetPath[(markerIndex + marker.Length)..^".asset".Length];
        DependencyHash = dependencyHash;
        // Key, path and dependency hash are joined with "|", so changing any of them changes
        // SourceHash.
        SourceHash = Hash256.Compute(Encoding.UTF8.GetBytes("built_in.assets.v1|" + key + "|" + assetPath + "|" + dependencyHash));
        // MW-BP-01: voxel assets gain a co-equal item twin so the block kind also lives in the item layer.
        if (kind == ContentKind.Voxel)
            ItemKey = ContentKey.Parse(key.Replace(":voxel/", ":item/"));
    }
    public ContentKey Key { get; }
    /// <summary>MW-BP-01 item twin of this content key (voxel kind only; default otherwise).</summary>
    public ContentKey ItemKey { get; }
    public ContentKind Kind { get; }
    public string AssetPath { get; }
    public string ResourcePath { get; }
    public string DependencyHash { get; }
    public Hash256 SourceHash { get; }
}
