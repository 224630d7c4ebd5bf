/*
 * Shortens pack setup for the simulation tests. Every key is prefixed with the t: namespace, and
 * every declaration carries the one fixed source hash. Enable installs a definition into a new
 * catalog and enables it by its manifest id.
 */
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Tests.Simulation;

/// <summary>Builds and enables a small world pack, as the packs do, for the Simulation tests.</summary>
static class TestPack
{
    static readonly Hash256 Source = Hash256.Compute(new byte[] { 4 });

    public static ContentKey Key(string path) => ContentKey.Parse("t:" + path);

    public static ContentDeclaration Declare(string path, ContentKind kind, params ContentKey[] references) =>
        new(Key(path), kind, 1, Source, references);

    public static WorldPackManifest Manifest() => new(Key("pack"), new SemanticVersion(1, 0, 0));

    public static ActiveWorldPackSet Enable(WorldPackDefinition definition)
    {
        var catalog = new WorldPackCatalog();
        catalog.Install(definition);
        return catalog.Enable(definition.Manifest.Id);
    }

    public static ActiveWorldPackSet Enable(params ContentDeclaration[] content) =>
        Enable(new WorldPackDefinition(Manifest(), content));

    /// <summary>
    /// Takes the unprefixed path, so callers never write the t: prefix themselves.
    /// </summary>
    public static ContentHandle Handle(this ActiveWorldPackSet pack, string path) => pack.Content.Resolve(Key(path));
}
