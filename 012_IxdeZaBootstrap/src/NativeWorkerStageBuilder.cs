/*
 * Builds a worker's frozen view of one built-in world pack preset and uses it to check incoming
 * session requests. The constructor checks that the preset belongs to the pack and activates the
 * pack. The pack is seeded from a hash of the sample voxel asset. The constructor then builds the
 * binding registries and produces a NativeFrozenRecipe of pack ids, preset, config hash, execution
 * digest and content declarations. The CreatePairedProtected factories map a runtime profile and
 * preset to a pack and field profile, load the authored biome catalogs, and demand protected tree
 * inputs before returning. The Require methods compare a session identity and recipe against these
 * frozen values and throw InvalidDataException on any difference.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;
using VoxelPlay;
using IxdeZa.Core.Content;
using IxdeZa.Core.Generation;
using IxdeZa.Core.Kernel;
using IxdeZa.Integrations.VoxelPlay4;
using IxdeZa.Packs.BuiltIn;

namespace IxdeZa.Bootstrap {
internal sealed class NativeWorkerStageBuilder {
    /// <summary>
    /// Non-zero by construction. RequireMatchingFrozenContent compares it with the session's
    /// BuildManifestDigest.
    /// </summary>
    private readonly Hash256 _verifiedPairManifestDigest;
    /// <summary>
    /// Resources folder whose catalog assets the factory loads. Finding none throws
    /// InvalidDataException.
    /// </summary>
    internal const string PairedProtectedCatalogPath =
        "IxdeZa/NativeIsolation/BiomeDesigns";
    /// <summary>
    /// Default runtime profile. The constructor picks it for every field profile other than
    /// "K1PropertyMicroV1".
    /// </summary>
    internal static readonly ContentKey
        ProtectedStageProfile = ContentKey.Parse(
            "ixdeza:native/protected-finite-terrain-v1");
    /// <summary>
    /// Chosen only when the field profile is "K1PropertyMicroV1", which in turn requires the Basic
    /// pack and preset.
    /// </summary>
    internal static readonly ContentKey ProtectedFieldStageProfile =
        ContentKey.Parse(
            "ixdeza:native/protected-finite-property-micro-v1");

    /// <summary>
    /// Uses the Basic preset, and through the two-argument overload the plain protected profile.
    /// </summary>
    internal static NativeWorkerStageBuilder CreatePairedProtected(
        Hash256 verifiedPairManifestDigest) {
        return CreatePairedProtected(verifiedPairManifestDigest,
            BuiltInWorldPackIds.BasicWorldGeneration);
    }

    /// <summary>
    /// The profile is checked before the preset. For example, ProtectedFieldStageProfile with the
    /// Isekai preset fails the first test and throws before any pack is chosen.
    /// </summary>
    internal static NativeWorkerStageBuilder CreatePairedProtected(
        Hash256 verifiedPairManifestDigest, ContentKey presetKey,
        ContentKey runtimeProfile) {
        // Checked here as well as in the constructor, so a zero digest fails before any Resources
        // loading.
        if (verifiedPairManifestDigest.IsZero)
            throw new ArgumentException("A verified own package identity is required.",
                nameof(verifiedPairManifestDigest));
        string fieldProfile;
        if (runtimeProfile == ProtectedStageProfile) {
            // An empty field profile does not match "K1PropertyMicroV1", so the constructor maps
            // it back to ProtectedStageProfile.
            fieldProfile = "";
        } else if (runtimeProfile == ProtectedFieldStageProfile &&
            presetKey == BuiltInWorldPackIds.BasicWorldGeneration) {
            fieldProfile = "K1PropertyMicroV1";
        } else {
            throw new NotSupportedException(
                "The paired assets do not declare this preparation profile.");
        }
        IxdeZaBuiltInPack pack;
        if (presetKey == BuiltInWorldPackIds.BasicWorldGeneration) {
            pack = IxdeZaBuiltInPack.Basic;
        } else if (presetKey == BuiltInWorldPackIds.IsekaiWorldGeneration) {
            pack = IxdeZaBuiltInPack.Isekai;
        } else {
            throw new NotSupportedException(
                "The paired assets do not declare this protected preparation preset.");
        }
        // The loaded array is captured by the loader lambda below and passed to every
        // IxdeZaAuthoredDesignProfiles.Load call.
        VoxelAuthoredDesignBiomeCatalogAsset[] catalogs = Resources
            .LoadAll<VoxelAuthoredDesignBiomeCatalogAsset>(
            PairedProtectedCatalogPath);
        if (catalogs.Length==0)
            throw new InvalidDataException(
                "The paired protected authored catalog is absent.");
        NativeWorkerStageBuilder builder=new NativeWorkerStageBuilder(pack,
            presetKey,fieldProfile,verifiedPairManifestDigest,
            (owner,generation) =>
            IxdeZaAuthoredDesignProfiles.Load(owner,generation,catalogs));
        // Called for its checks only, with the result discarded. A preset without protected tree
        // inputs therefore throws here, and the factory returns no builder for it.
        builder.RequireProtectedPreset();
        return builder;
    }

    internal static NativeWorkerStageBuilder CreatePairedProtected(
        Hash256 verifiedPairManifestDigest, ContentKey presetKey) {
        return CreatePairedProtected(verifiedPairManifestDigest, presetKey,
            ProtectedStageProfile);
    }

    /// <summary>
    /// Passes null catalogs to the loader, unlike the factory, which passes the assets loaded from
    /// PairedProtectedCatalogPath.
    /// </summary>
    internal NativeWorkerStageBuilder(
        IxdeZaBuiltInPack pack,
        ContentKey presetKey,
        string diagnosticFieldProfile,
        Hash256 verifiedPairManifestDigest
    ) : this(pack, presetKey, diagnosticFieldProfile,
        verifiedPairManifestDigest,
        (owner, generation) => IxdeZaAuthoredDesignProfiles.Load(
            owner, generation, null)) { }

    internal NativeWorkerStageBuilder(
        IxdeZaBuiltInPack pack,
        ContentKey presetKey,
        string diagnosticFieldProfile,
        Hash256 verifiedPairManifestDigest,
        Func<ContentKey, ContentKey, VoxelAuthoredDesignProfile>
            loadAuthoredDesigns
    ) {
        if (loadAuthoredDesigns == null)
            throw new ArgumentNullException("loadAuthoredDesigns");
        if (verifiedPairManifestDigest.IsZero)
            throw new ArgumentException("A verified own package identity is required.",
                nameof(verifiedPairManifestDigest));
        if (!Enum.IsDefined(typeof(IxdeZaBuiltInPack), pack))
            throw new ArgumentOutOfRangeException(nameof(pack));
        ContentKey selected;
        // Lookup must both succeed and return the same key. A preset from another pack fails the
        // equality even if the lookup succeeds.
        if (!IxdeZaWorldSelection.TryGetSelectedGenerationKey(pack, presetKey,
            out selected) || selected != presetKey)
            throw new InvalidDataException(
                "The native recipe preset does not belong to this pack selection.");
        _verifiedPairManifestDigest = verifiedPairManifestDigest;
        Pack = pack;
        // Checked after Pack is set but before any bindings or assets are loaded.
        if (diagnosticFieldProfile == "K1PropertyMicroV1" &&
            (pack != IxdeZaBuiltInPack.Basic ||
            presetKey != BuiltInWorldPackIds.BasicWorldGeneration))
            throw new NotSupportedException(
                "The own native field profile requires the Basic preset.");
        RuntimeProfile = diagnosticFieldProfile == "K1PropertyMicroV1"
            ? ProtectedFieldStageProfile : ProtectedStageProfile;
        Bindings = IxdeZaWorldSelection
            .CreateNativePreparationBindingRegistry(
            diagnosticFieldProfile, loadAuthoredDesigns);
        // Only the voxel's name feeds the pack activation hash below, together with the fixed path
        // and a separator.
        VoxelDefinition sampleVoxel = Resources.Load<VoxelDefinition>(
            "Worlds/DefaultWorld/Voxels/SampleVoxel");
        if (sampleVoxel == null)
            throw new InvalidDataException("Own sample voxel asset is missing.");
        // The hash input is the asset path, then "|", then the voxel name. Renaming the sample
        // voxel changes the activation seed.
        Active = BuiltInWorldPackFactory.Activate(pack,
            Hash256.Compute(Encoding.UTF8.GetBytes(
                "Worlds/DefaultWorld/Voxels/SampleVoxel|"+sampleVoxel.name)));
        // Depends on Active, so it must follow the Activate call.
        RuntimeBindings = Bindings.Build(Active);
        VoxelPlay4WorldGenerationPreset generation;
        // Four checks, any one of which throws. The world must load, the preset must be
        // registered, it must declare a native execution, and that execution's digest must equal
        // the NativeExecutionContractV1 digest.
        if (IxdeZaWorldSelection.LoadWorld(pack, presetKey) == null ||
            !Bindings.WorldContentRegistry.TryGetPreset(presetKey,
            out generation) || generation.NativeExecution == null ||
            !generation.NativeExecution.Digest.Equals(
            NativeExecutionContractV1.Instance.Digest))
            throw new InvalidDataException(
                "Own native generation assets or execution contract are missing.");
        // One manifest id per active definition and one content declaration per content item
        // across all definitions, in enumeration order.
        Recipe = new NativeFrozenRecipe(Active.Definitions.Select(x => x.Manifest.Id),
            presetKey, generation.ConfigHash, generation.NativeExecution.Digest,
            Active.Definitions.SelectMany(x => x.Content).Select(x =>
            new NativeContentDeclaration(x.Key, x.Kind, x.SchemaVersion,
            x.SourceHash)));
    }

    internal ActiveWorldPackSet Active { get; }
    internal IxdeZaBuiltInPack Pack { get; }
    internal IxdeZaPackBindingRegistry Bindings { get; }
    internal IxdeZaPackRuntimeBindings RuntimeBindings { get; }
    internal NativeFrozenRecipe Recipe { get; }
    internal ContentKey RuntimeProfile { get; }

    /// <summary>
    /// Each of the three digests runs RequireProtectedPreset on every read. A read therefore
    /// repeats the tree-input and geometry checks and can throw.
    /// </summary>
    internal Hash256 ProtectedPolicyDigest {
        get { return Hash256.Parse(RequireProtectedPreset()
            .AuthoredDesigns.ConfigIdentity); } }
    internal Hash256 ProtectedGeometryDigest {
        get { return Hash256.Parse(RequireProtectedPreset()
            .TreeInputs.Geometry.ConfigHash); } }
    internal Hash256 ProtectedColumnDigest {
        get { return Hash256.Parse(RequireProtectedPreset()
            .TreeInputs.Columns.ConfigHash); } }

    /// <summary>
    /// Returns null for any pack other than Isekai. For Isekai the preset must hold exactly one
    /// landmark generator of exactly that type, so a subclass instance is rejected.
    /// </summary>
    internal IxdeZaNativeProducerSettlement.UnstartedLandmarkProfile
        CreateProducerProfile(VoxelPlayEnvironment environment) {
        if (Pack != IxdeZaBuiltInPack.Isekai) return null;
        IsekaiLandmarkGenerator[] landmarks = RequireProtectedPreset()
            .DetailGenerators.OfType<IsekaiLandmarkGenerator>().ToArray();
        if (landmarks.Length != 1 ||
            landmarks[0].GetType() != typeof(IsekaiLandmarkGenerator))
            throw new NotSupportedException(
                "The own protected Isekai preset must declare exactly one landmark source.");
        return new IxdeZaNativeProducerSettlement.UnstartedLandmarkProfile(
            environment, landmarks[0]);
    }

    /// <summary>
    /// Requires the recipe's preset to be registered, with authored designs and tree inputs present
    /// and at least one registration admitted as ProtectedTrunkColumn. RequireGeometryUnchanged
    /// then runs before the preset is returned.
    /// </summary>
    private VoxelPlay4WorldGenerationPreset RequireProtectedPreset() {
        VoxelPlay4WorldGenerationPreset preset;
        if (!Bindings.WorldContentRegistry.TryGetPreset(
            Recipe.PresetKey, out preset) || preset.AuthoredDesigns == null ||
            preset.TreeInputs == null || !preset.AuthoredDesigns.Registrations.Any(
                row => row.TreeAdmission == VoxelAuthoredTreeAdmissionMode
                    .ProtectedTrunkColumn))
            throw new NotSupportedException(
                "This stage profile requires independently frozen protected tree inputs.");
        preset.TreeInputs.RequireGeometryUnchanged();
        return preset;
    }

    /// <summary>
    /// Checks run in a fixed order: nulls, then identity fields against the worker's own digests
    /// and hashes, then the recipe's digest and canonical bytes, then generation provenance.
    /// </summary>
    internal void RequireMatchingFrozenContent(NativeSessionIdentity identity,
        NativeFrozenRecipe recipe) {
        if (identity==null||recipe==null)
            throw new InvalidDataException(
                "Native frozen content admission requires a session and recipe.");
        if (identity.BuildManifestDigest!=_verifiedPairManifestDigest||
            identity.PackHash!=Active.PackSetHash||
            identity.MappingHash!=Active.Content.MappingHash||
            identity.ContentHash!=Active.Content.ContentHash||
            !identity.ExecutionContract.Digest.Equals(Recipe.DescriptorDigest)||
            !recipe.Digest.Equals(Recipe.Digest)||
            !recipe.CanonicalBytes().SequenceEqual(Recipe.CanonicalBytes()))
            throw new InvalidDataException(
                "The requested native content differs from the worker's paired frozen assets.");
        WorldGenerationProvenance actual=identity.GenerationProvenance;
        WorldGenerationProvenance expected;
        // A seed above uint.MaxValue or a foreign template key throws before any rebuild.
        // Otherwise provenance is rebuilt from the worker's own preset, world id, content and
        // seed, and it must equal the session's value exactly.
        if (actual.Seed>uint.MaxValue||actual.TemplateKey!=Recipe.PresetKey||
            !IxdeZaWorldSelection.TryCreateGenerationProvenanceFor(
            Recipe.PresetKey,identity.WorldId,Active.Content,actual.Seed,
            out expected,Bindings)||expected!=actual)
            throw new InvalidDataException(
                "Native generation provenance differs from the worker's own preset.");
    }

    /// <summary>
    /// Runs the full content check first. Only then does it compare the runtime profile and the
    /// three protected digests, each of which re-runs RequireProtectedPreset.
    /// </summary>
    internal void RequireMatchingTemplateFrozenContext(
        NativeSessionIdentity identity,NativeFrozenRecipe recipe) {
        RequireMatchingFrozenContent(identity,recipe);
        if (identity.RuntimeProfile!=RuntimeProfile||
            identity.PolicyDigest!=ProtectedPolicyDigest||
            identity.GeometryDigest!=ProtectedGeometryDigest||
            identity.ColumnDigest!=ProtectedColumnDigest)
            throw new InvalidDataException(
                "V2 template context differs from the worker's own protected frozen inputs.");
    }
}
}
