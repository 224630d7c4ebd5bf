/*
 * Stages and installs a captured strata policy on a layered terrain generator, after checking that
 * every installed biome row agrees on one stone key, soil depth, inputs hash and ore band count.
 * Installation charges a byte estimate against _biomeGrowth, builds ore facts and a temporary
 * dictionary, and lets the policy claim its own copy. It then re-runs the preflight and row checks
 * and publishes its fields only if nothing changed. Reflection reads the policy's and the
 * Dictionary's private storage to hold bucket and entry lengths within the prepaid bytes, and
 * nonempty dictionaries are admitted only on one specific in-process Mono build. The file also
 * holds vegetation-exclusion checks, biome row storage, reflected native field handles, and a
 * SHA-256 writer that turns numeric values into a hex fingerprint.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Unity.Collections.LowLevel.Unsafe;
using UnityEngine;
using VoxelPlay;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;
using IxdeZa.Integrations.VoxelPlay4.AuthoringNative;

namespace IxdeZa.Integrations.VoxelPlay4 {
public sealed partial class VoxelFrozenColumnInputs {
 internal sealed partial class PaintNumericInstallation {
  /// <summary>
  /// The order of steps matters: preflight, row check, charge, stage, then preflight and row check
  /// again, and only then publish. A failure before publication removes the charged bytes and
  /// releases claimed storage. A failure after clean is set marks the material faulted instead,
  /// because the fields are already published.
  /// </summary>
  void InstallStrataPolicyCore(VoxelFrozenBiomeMaterialSelection selection,
   VoxelPlay4WorldContentRegistry childRegistry, VoxelPlay4ChunkCodec codec,
   bool withOreBands) {
   // staging defaults to false, so this rejects a second call once bytes have been charged.
   RequireStrataWindow();
   if (selection==null) throw new ArgumentNullException("selection");
   VoxelDefinition stone; ContentKey key; VoxelFrozenStrataInputs inputs;
   VoxelFrozenPrimitiveDefinition descriptor;
   PreflightStrataSelection(selection,codec,withOreBands,out stone,out key,
    out inputs,out descriptor);
   // Without ore bands no dictionary is built, so the row check expects zero unsupported ores on
   // every row.
   int bands=withOreBands?selection.StrataOreBandCount:0;
   RequireStrataRows(childRegistry,codec,inputs.InputsHash,key,
    inputs.SoilDepth,bands);
   // The peak grows by 1024 bytes per band, so 3 bands charge StrataPolicyBytes+3072. checked
   // makes an overflow throw before anything is charged.
   long peak=checked(StrataPolicyBytes+1024L*(long)bands); bool clean=false;
   try {
    // _strataCharged is set right after Add so the catch block knows the growth must be removed.
    _biomeGrowth.Add(peak); _strataCharged=true; _strataGrowthBytes=peak;
    if (withOreBands) {
     // Admission re-derives the peak from the band count, so the charged amount and the admitted
     // worst case cannot drift apart.
     RequireOreDictionaryAdmission(bands,peak);
     _strataOreFacts=new StrataOreTargetFact[bands];
     // Capacity equals the band count so that the backing arrays stay within the bound that
     // RequireOreDictionaryStorage checks.
     _strataTemporaryDictionary=
      new Dictionary<VoxelDefinition,ValueTuple<int,int>>(bands);
     for (int band=0;band<bands;band++) {
      ContentKey bindingKey; VoxelDefinition target; VoxelFrozenPrimitiveDefinition descriptorTarget;
      int low,high;
      selection.ResolveCapturedStrataOreBand(band,codec,_environment,
       _environment.world,out bindingKey,out target,out descriptorTarget,
       out low,out high);
      _strataOreFacts[band]=new StrataOreTargetFact(bindingKey,target,
       descriptorTarget,low,high);
      // Add throws on a duplicate key, so two bands that resolve to the same target voxel fail
      // staging and roll back.
      _strataTemporaryDictionary.Add(target,new ValueTuple<int,int>(low,high));
     }
     RequireOreDictionaryStorage(_strataTemporaryDictionary,bands);
     _pendingStrataPolicy=new VoxelPlay4StrataPolicy(stone,inputs.SoilDepth,
      _strataTemporaryDictionary);
     // The flag is set right after the claim so that a later failure retires this storage in
     // ClearUnpublishedStrataStorage.
     _pendingStrataPolicy.ClaimCapturedStorage(); _strataPolicyStorageClaimed=true;
     // The policy's own dictionary is read back by reflection. It must hold the same count within
     // the same bucket bound and be a different object from the temporary one, which is cleared
     // before publication.
     _strataNativeDictionary=ReadStrataDictionary(_pendingStrataPolicy);
     RequireOreDictionaryStorage(_strataNativeDictionary,bands);
     if (ReferenceEquals(_strataTemporaryDictionary,_strataNativeDictionary))
      throw new InvalidOperationException(
       "Captured policy must own an independent dictionary clone.");
    } else {
     // Without ore bands the policy must carry an allocated but empty dictionary with no buckets
     // and no entries.
     _pendingStrataPolicy=new VoxelPlay4StrataPolicy(stone,inputs.SoilDepth,null);
     RequireEmptyStrataStorage(_pendingStrataPolicy);
    }
    // staging=true lets the window check pass even though bytes are now charged.
    RequireStrataWindow(true);
    VoxelDefinition revalidatedStone; ContentKey revalidatedKey;
    VoxelFrozenStrataInputs revalidated;
    VoxelFrozenPrimitiveDefinition revalidatedDescriptor;
    PreflightStrataSelection(selection,codec,withOreBands,
     out revalidatedStone,out revalidatedKey,out revalidated,
     out revalidatedDescriptor);
    // Comparing against the first preflight catches a selection that changed while storage was
    // being built. The band count is compared with the unsupported ore count captured in the
    // inputs.
    if (!ReferenceEquals(revalidatedStone,stone) || revalidatedKey!=key ||
     revalidated.InputsHash!=inputs.InputsHash ||
     revalidated.SoilDepth!=inputs.SoilDepth ||
     revalidated.UnsupportedOreCount!=bands)
     throw new InvalidOperationException(
      "Captured Strata inputs changed during staging.");
    RequireStrataRows(childRegistry,codec,inputs.InputsHash,key,
     inputs.SoilDepth,bands);
    if (withOreBands) RequireOreFactsCurrent(codec,selection);
    ClearTemporaryStrataDictionary(); _strataStone=revalidatedStone;
    // With ore bands, the stored key is the codec's paint binding key for the stone rather than
    // the raw preflight key.
    _strataStoneKey=withOreBands?codec.RequirePaintBindingKey(revalidatedKey):revalidatedKey;
    _strataStoneDescriptor=revalidatedDescriptor; _strataInputsHash=revalidated.InputsHash;
    _strataSoilDepth=revalidated.SoilDepth; _strataOreCount=bands;
    _strataPolicy=_pendingStrataPolicy; _pendingStrataPolicy=null;
    // clean is set before the policy is handed to the generator. If InstallCapturedStrata throws,
    // the published fields stay in place and the material is marked faulted rather than rolled
    // back.
    _strataInstalled=true; clean=true;
    ((VoxelPlay4LayeredTerrainGenerator)_target).InstallCapturedStrata(_strataPolicy);
   } catch (Exception cause) {
    // Once fields are published, a rollback is not attempted.
    if (clean) { _materialFaulted=true; throw; }
    // A failure before any charge leaves nothing to release.
    if (!_strataCharged) throw;
    try {
     // Staged storage is released before the bytes are uncharged, so the budget is not freed while
     // storage is still claimed.
     ClearUnpublishedStrataStorage(); _biomeGrowth.Remove(_strataGrowthBytes);
     _strataCharged=false; _strataGrowthBytes=0;
    } catch (Exception rollback) {
     _materialFaulted=true;
     // If cleanup fails, both the original cause and the cleanup failure are reported, and the
     // installation is marked faulted.
     throw new AggregateException("Strata staging retained cleanup ownership.",
      cause,rollback);
    }
    throw;
   }
  }
  /// <summary>
  /// bands chooses which captured preflight the selection runs; both variants fill the same four
  /// outputs.
  /// </summary>
  void PreflightStrataSelection(VoxelFrozenBiomeMaterialSelection selection,
   VoxelPlay4ChunkCodec codec,bool bands,out VoxelDefinition stone,
   out ContentKey key,out VoxelFrozenStrataInputs inputs,
   out VoxelFrozenPrimitiveDefinition descriptor) {
   if (bands) selection.PreflightCapturedStrataWithOreBands(codec,
    _environment,_environment.world,out stone,out key,out inputs,out descriptor);
   else selection.PreflightCapturedStrata(codec,_environment,
    _environment.world,out stone,out key,out inputs,out descriptor);
  }
  /// <summary>
  /// Once strata is installed, no further row, material or terrain-role preparation is accepted.
  /// </summary>
  void RequireStrataPreparationOpen() {
   if (_strataInstalled)
    throw new InvalidOperationException(
     "Captured Strata closes later row/material/terrain-role preparation.");
  }
  /// <summary>
  /// This requires an open material window and no installed strata. The target's exact type must be
  /// the layered generator, so a subclass fails. Material operands and terrain roles must be
  /// installed, a growth tracker must exist, and there must be at least one biome row.
  /// </summary>
  void RequireStrataWindow(bool staging=false) {
   RequireMaterialWindow();
   RequireStrataPreparationOpen();
   if ((_strataCharged && !staging) || this._target.GetType()!=
     typeof(VoxelPlay4LayeredTerrainGenerator) || !_materialOperandsInstalled
    || !_terrainRolesInstalled || _biomeGrowth==null || _biomeCount<1)
    throw new InvalidOperationException(
     "Strata requires the completed pristine Layered row-group window.");
  }
  /// <summary>
  /// Two things are checked. Each installed row must carry strata inputs identical to the arguments
  /// and still resolve to its own biome. Each ordered world biome, plus the default biome, must be
  /// held by exactly one installed row.
  /// </summary>
  void RequireStrataRows(VoxelPlay4WorldContentRegistry registry,
   VoxelPlay4ChunkCodec codec,string hash,ContentKey stoneKey,int soilDepth,
   int oreCount) {
   // The hash must be 64 characters long, which is the length of a hex SHA-256 digest.
   if (registry==null || codec==null || hash==null || hash.Length!=64 ||
    !stoneKey.IsValid || soilDepth<0 || _biomeRows==null || _biomeCount<1 ||
    _biomeCount>MaximumInstalledBiomes)
    throw new InvalidOperationException(
     "Bounded captured Strata rows and passive bindings required.");
   for (int i=0;i<_biomeCount;i++) {
    BiomeRows row=_biomeRows[i]; VoxelFrozenStrataInputs strata=row.Strata;
    // A row fails if its strata inputs flag additional dirt voxels or if its biome has a non-empty
    // voxelDirtAdditional array.
    if (!row.MayReferenceRows || !strata.IsPresent
     || strata.UnsupportedOreCount!=oreCount || strata.HasDirtAdditional
     || strata.InputsHash!=hash || row.StrataStoneKey!=stoneKey
     || strata.SoilDepth!=soilDepth || !ReferenceEquals(
      ResolvePassiveBiome(row.Key,registry,codec),row.Biome)
     || (row.Biome.voxelDirtAdditional!=null &&
      row.Biome.voxelDirtAdditional.Length!=0))
     throw new InvalidOperationException(
      "Every installed row requires the same finite Strata policy and false source/target predicate.");
   }
   WorldDefinition world=_environment.world;
   if (world.biomes==null || world.biomes.Length>256)
    throw new InvalidOperationException(
     "Bounded native Strata role order required.");
   // The loop runs one step past the array, so index biomes.Length checks defaultBiome; with 3
   // biomes, i=3 is the default. A null default is skipped, while a null ordered entry throws.
   for (int i=0;i<=world.biomes.Length;i++) {
    BiomeDefinition role=i==world.biomes.Length?world.defaultBiome:
     world.biomes[i];
    if (ReferenceEquals(role,null)) {
     if (i<world.biomes.Length)
      throw new InvalidOperationException("Null ordered Strata role.");
     continue;
    }
    // Counts the installed rows that hold this exact biome object; zero rows or several rows both
    // fail.
    int count=0;
    for (int j=0;j<_biomeCount;j++) if (ReferenceEquals(_biomeRows[j].Biome,
     role)) count++;
    if (role==null || count!=1) throw new InvalidOperationException(
     "Every current ordered/default Strata role requires exactly one guarded installed row.");
   }
  }
  /// <summary>
  /// Re-checks a published policy. It must still be attached and still be the generator's Strata,
  /// and the rows must be unchanged. The stone binding must be the same opaque voxel with matching
  /// paint operands. When storage was claimed, the dictionary must be the same object and the ore
  /// facts must be current.
  /// </summary>
  void RequireInstalledStrataCurrent(VoxelPlay4WorldContentRegistry registry,
   VoxelPlay4ChunkCodec codec) {
   if (!_strataInstalled || _strataDetached || this._target.GetType()!=
     typeof(VoxelPlay4LayeredTerrainGenerator) || !ReferenceEquals(
     ((VoxelPlay4LayeredTerrainGenerator)_target).Strata,_strataPolicy))
    throw new InvalidOperationException(
     "Installed captured Strata policy changed.");
   RequireStrataRows(registry,codec,_strataInputsHash,_strataStoneKey,
    _strataSoilDepth,_strataOreCount);
   VoxelDefinition bound=codec.RequirePaintBinding(_strataStoneKey);
   if (!ReferenceEquals(bound,_strataStone) || bound==null ||
    bound.renderType!=RenderType.Opaque)
    throw new InvalidOperationException(
     "Installed Strata substrate binding changed.");
   _strataStoneDescriptor.RequirePaintOperandsMatch(bound,_environment,
    _environment.world);
   if (_strataPolicyStorageClaimed) {
    if (!ReferenceEquals(ReadStrataDictionary(_strataPolicy),
     _strataNativeDictionary))
     throw new InvalidOperationException(
      "Captured policy dictionary identity changed.");
    RequireOreFactsCurrent(codec,null);
   }
  }
  /// <summary>
  /// Detaches the policy from the generator at most once, guarded by _strataDetached. It then
  /// retires claimed storage from whichever policy exists, published or pending, and resets every
  /// strata field. This lets it also handle a policy that was staged but never published.
  /// </summary>
  void ClearRetiredStrata() {
   if (_strataInstalled && !_strataDetached) {
    ((VoxelPlay4LayeredTerrainGenerator)_target).
     ClearRetiredCapturedStrata(_strataPolicy);
    _strataDetached=true;
   }
   if (_strataPolicyStorageClaimed) {
    VoxelPlay4StrataPolicy policy=_strataPolicy ?? _pendingStrataPolicy;
    if (policy!=null) policy.RetireCapturedStorage();
    _strataPolicyStorageClaimed=false;
   }
   ClearTemporaryStrataDictionary(); ClearStrataOreFacts();
   _strataNativeDictionary=null; _pendingStrataPolicy=null; _strataPolicy=null;
   _strataStone=null; _strataStoneDescriptor=default(VoxelFrozenPrimitiveDefinition); _strataStoneKey=default(ContentKey);
   _strataInputsHash=null; _strataSoilDepth=0; _strataOreCount=0;
  }
  /// <summary>
  /// Reads the policy's ore dictionary and its private bucket and entry arrays through the
  /// StrataStorageMetadata handles. It requires the exact dictionary type, a zero count, and both
  /// private arrays unallocated.
  /// </summary>
  static void RequireEmptyStrataStorage(VoxelPlay4StrataPolicy policy) {
   // Only 4-byte and 8-byte pointer sizes are accepted.
   if (IntPtr.Size!=4 && IntPtr.Size!=8)
    throw new InvalidOperationException("Unsupported managed reference model.");
   Dictionary<VoxelDefinition,ValueTuple<int,int>> actual=
    StrataStorageMetadata.Ores.GetValue(policy) as
    Dictionary<VoxelDefinition,ValueTuple<int,int>>;
   if (actual==null || actual.GetType()!=typeof(Dictionary<VoxelDefinition,
    ValueTuple<int,int>>) || actual.Count!=0 ||
    StrataStorageMetadata.Buckets.GetValue(actual)!=null ||
    StrataStorageMetadata.Entries.GetValue(actual)!=null)
    throw new InvalidOperationException(
     "Unsupported empty Strata dictionary storage.");
  }
  /// <summary>
  /// Admits a dictionary of count bands only if several conditions hold. The reflected Entry struct
  /// must have four instance fields and sequential layout, the model structs must fit their byte
  /// limits, and the worst-case storage must fit within the charged growth.
  /// </summary>
  static void RequireOreDictionaryAdmission(int count,long growth) {
   if (count<0 || count>65535)
    throw new InvalidOperationException(
     "Finite Strata band bound exceeded.");
   // A nonempty dictionary depends on the runtime's Dictionary layout, so the runtime is checked
   // first.
   if (count>0) RequireProvenMonoDictionaryRuntime();
   var entries=StrataStorageMetadata.Entries.FieldType.GetElementType();
   if (entries.GetFields(BindingFlags.Public | BindingFlags.NonPublic |
    BindingFlags.Instance).Length!=4 || entries.StructLayoutAttribute.Value!=
    System.Runtime.InteropServices.LayoutKind.Sequential)
    throw new NotSupportedException(
     "Unsupported pinned Dictionary Entry layout.");
   if (UnsafeUtility.SizeOf<int>()!=4 ||
    UnsafeUtility.SizeOf<StrataDictionaryEntryModel>()>32 ||
    UnsafeUtility.SizeOf<StrataOreTargetFact>()>96 ||
    (IntPtr.Size!=4 && IntPtr.Size!=8))
    throw new NotSupportedException(
     "Unsupported captured Strata dictionary/fact layout.");
   // Worked example: count=2 gives 15 maximum buckets and a worst case of 108*15+96*2=1812 bytes,
   // which must not exceed StrataPolicyBytes+2048.
   long maximumBuckets=checked(4L*count+7);
   long worstCase=checked(108L*maximumBuckets+96L*count);
   if (growth!=checked(StrataPolicyBytes+1024L*(long)count) ||
    worstCase>growth)
    throw new InvalidOperationException(
     "Strata dictionary peak was not fully admitted.");
  }
  /// <summary>
  /// Reads the display name from the runtime's internal Mono.Runtime.GetDisplayName through
  /// reflection and requires a fixed version prefix. The hex run after the text explicit/ must also
  /// match a fixed revision string character by character, case-insensitively.
  /// </summary>
  static void RequireProvenMonoDictionaryRuntime() {
   try {
    Type runtime=typeof(object).Assembly.GetType("Mono.Runtime",false);
    MethodInfo displayName=runtime==null ? null:
     runtime.GetMethod("GetDisplayName",BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static,
      null,Type.EmptyTypes,null);
    var value=displayName==null ? null:displayName.Invoke(null,null);
    string name=value as string;
    if (name==null || name.Length>256 ||
     !name.StartsWith("6.13.0 ",StringComparison.Ordinal))
     throw new NotSupportedException(
      "Captured nonempty Strata runtime version is unsupported.");
    int revision=name.IndexOf("explicit/",StringComparison.Ordinal);
    if (revision<0) throw new NotSupportedException(
     "Captured nonempty Strata runtime build is unavailable.");
    // 9 is the length of explicit/, so revision now points at the first revision character.
    revision+=9; int count=0;
    while (revision+count<name.Length) {
     char c=name[revision+count];
     // The revision ends at the first non-hex character. A hex run longer than the expected
     // string, or one mismatched character, throws.
     if ((c<'0' || c>'9') && (c<'a' || c>'f') && (c<'A' || c>'F')) break;
     if (count>="dd5ec1cae42eaf53889329fc09ab6870392d9204".Length ||
      char.ToLowerInvariant(c)!="dd5ec1cae42eaf53889329fc09ab6870392d9204"[count])
      throw new NotSupportedException(
       "Captured nonempty Strata runtime revision is unsupported.");
     count++;
    }
    // Fewer than 8 matched characters is treated as unproven.
    if (count<8) throw new NotSupportedException(
     "Captured nonempty Strata runtime revision is unproven.");
   } catch (NotSupportedException) {
    // NotSupportedException passes through unchanged, while any other failure, such as a
    // reflection or invocation error, is wrapped as NotSupportedException.
    throw;
   } catch (Exception cause) {
    throw new NotSupportedException(
     "In-process Mono build metadata is unavailable.",cause);
   }
  }
  /// <summary>
  /// Returns the policy's private ore dictionary and rejects null or any derived dictionary type.
  /// </summary>
  static Dictionary<VoxelDefinition,ValueTuple<int,int>>
   ReadStrataDictionary(VoxelPlay4StrataPolicy policy) {
   Dictionary<VoxelDefinition,ValueTuple<int,int>> dictionary=
    StrataStorageMetadata.Ores.GetValue(policy) as
    Dictionary<VoxelDefinition,ValueTuple<int,int>>;
   if (dictionary==null || dictionary.GetType()!=typeof(Dictionary<
    VoxelDefinition,ValueTuple<int,int>>))
    throw new InvalidOperationException(
     "Captured Strata dictionary identity/type unavailable.");
   return dictionary;
  }
  /// <summary>
  /// The count must match. A zero count requires no backing arrays. Otherwise buckets and entries
  /// must have equal length between count and 4*count+7, so 10 entries allow lengths from 10 to 47.
  /// </summary>
  static void RequireOreDictionaryStorage(
   Dictionary<VoxelDefinition,ValueTuple<int,int>> dictionary,int count) {
   if (dictionary==null || dictionary.Count!=count || count<0 ||
    count>65535)
    throw new InvalidOperationException(
     "Captured Strata dictionary count mismatch.");
   var buckets=StrataStorageMetadata.Buckets.GetValue(dictionary) as int[];
   var entries=StrataStorageMetadata.Entries.GetValue(dictionary) as Array;
   if (count==0) { if (buckets!=null || entries!=null)
     throw new InvalidOperationException(
      "Unexpected empty dictionary backing allocation."); return; }
   long maximum=checked(4L*count+7);
   if (buckets==null || entries==null || buckets.Length!=entries.Length ||
    buckets.Length<count || buckets.Length>maximum)
    throw new InvalidOperationException(
     "Captured Strata dictionary capacity exceeds prepaid bounds.");
  }
  /// <summary>
  /// Clearing before dropping the reference releases the voxel keys even if another holder still
  /// has the dictionary.
  /// </summary>
  void ClearTemporaryStrataDictionary() {
   if (_strataTemporaryDictionary!=null) { _strataTemporaryDictionary.Clear();
    _strataTemporaryDictionary=null; }
  }
  /// <summary>
  /// Zeroes the facts so that their voxel and descriptor references are released before the array
  /// is dropped.
  /// </summary>
  void ClearStrataOreFacts() {
   if (_strataOreFacts!=null) { Array.Clear(_strataOreFacts,0,
    _strataOreFacts.Length); _strataOreFacts=null; }
  }
  /// <summary>
  /// Rolls back staging only. Unlike ClearRetiredStrata, it leaves the generator and the published
  /// fields alone and retires storage through the pending policy.
  /// </summary>
  void ClearUnpublishedStrataStorage() {
   if (_strataPolicyStorageClaimed) {
    _pendingStrataPolicy.RetireCapturedStorage();_strataPolicyStorageClaimed=false;
   }
   ClearTemporaryStrataDictionary(); ClearStrataOreFacts();
   _strataNativeDictionary=null; _pendingStrataPolicy=null;
  }
  /// <summary>
  /// After the budget check, requires the same environment and codec as a completed, non-busy
  /// BEFORE chunk hydration, then checks that chunk's paint.
  /// </summary>
  internal void RequireVegetationInstallation(VoxelPlayEnvironment environment,
   VoxelPlay4ChunkCodec codec,NativeStorageBudget budget) {
   RequireBeforeChunkSourceBudget(budget);
   if (!ReferenceEquals(environment,_environment) || _beforeChunk==null ||
    !_beforeChunk.Installed || _beforeChunkBusy ||
    !ReferenceEquals(_nativeContext.Codec,codec))
    throw new InvalidOperationException(
     "Vegetation installation requires this completed historical BEFORE hydration and codec.");
   RequireBeforeChunkPaint(_beforeChunk.Chunk);
  }
  /// <summary>
  /// Requires the owning thread and the installation registered for this target, with matching
  /// world, generator and budget. Vegetation, trees, ores, detail generators, multithreaded
  /// generation and pending tasks must all be off, and the environment must be disabled while the
  /// application plays.
  /// </summary>
  internal void RequireInstalledVegetationExclusion(
   VoxelPlayEnvironment environment,VoxelPlay4ChunkCodec codec,
   NativeStorageBudget budget) {
   PaintNumericInstallation installation;
   if (Thread.CurrentThread.ManagedThreadId!=_thread || _released ||
    _materialFaulted || _parentHeightPainting ||
    !ReferenceEquals(environment,_environment) ||
    !ReferenceEquals(budget,_budget) || !PaintInstallations.TryGetValue(
     _target,out installation) || !ReferenceEquals(installation,this) ||
    _beforeChunk==null || !_beforeChunk.Installed ||
    _beforeChunkBusy || !ReferenceEquals(_nativeContext.Codec,codec) ||
    environment==null || environment.world==null ||
    !ReferenceEquals(environment.world,_nativeContext.World) ||
    !ReferenceEquals(environment.world.terrainGenerator,_target) ||
    !ReferenceEquals(VoxelPlayEnvironment.instance,environment) ||
    !environment.initialized || !_target.isInitialized ||
    environment.enabled || environment.multiThreadGeneration ||
    environment.enableVegetation || environment.enableTrees ||
    environment.enableOres || environment.enableDetailGenerators ||
    environment.executePendingTasks || !environment.applicationIsPlaying)
    throw new InvalidOperationException(
     "Installed vegetation must remain excluded from native execution in its exact hydrated child.");
   RequireBeforeChunkPaint(_beforeChunk.Chunk);
  }
/// <summary>
/// Reflection handles for the biome's private top and dirt voxel arrays and for the environment's
/// underground zone array, resolved once when the type loads.
/// </summary>
static readonly FieldInfo NativeTopRows=Field(typeof(BiomeDefinition),
 "allTopVoxels");
static readonly FieldInfo NativeDirtRows=Field(typeof(BiomeDefinition),
 "allDirtVoxels");
static readonly FieldInfo NativeZones=Field(typeof(VoxelPlayEnvironment),
 "undergroundZones");
/// <summary>
/// The zone field handles are resolved on the element type of the zone array.
/// </summary>
static readonly Type NativeZoneType=NativeZones.FieldType.GetElementType();
static readonly FieldInfo NativeZoneYMin=NativeEntryField("yMin");
static readonly FieldInfo NativeZoneYMax=NativeEntryField("yMax");
static readonly FieldInfo NativeZoneWetMin=NativeEntryField("moistureMin");
static readonly FieldInfo NativeZoneWetMax=NativeEntryField("moistureMax");
static readonly FieldInfo NativeZoneBiome=NativeEntryField("biome");
static readonly FieldInfo NativeZoneIndex=NativeEntryField("biomeIndex");
 /// <summary>
 /// Holds the hydrated BEFORE chunk, its prepared codec form, and two disposable handles.
 /// </summary>
 sealed class BeforeChunk {
  internal VoxelChunk Chunk; internal Vector3d Position;
  internal VoxelPlay4ChunkCodec.PreparedChunk Prepared;
  internal IDisposable Resident; internal IDisposable Metadata;
  internal bool MayReference; internal bool Installed;
 }
 /// <summary>
 /// Per-biome voxel assignments kept apart from the biome and written to it only by Apply, together
 /// with the captured strata inputs and stone key.
 /// </summary>
 internal sealed class BiomeRows {
  internal readonly BiomeDefinition Biome; internal readonly ContentKey Key;
  internal VoxelDefinition[] Top; internal VoxelDefinition[][] Dirt;
  internal VoxelDefinition TopFallback,DirtFallback,Lake,Shore,Water;
  internal bool MayReferenceRows;
  internal VoxelFrozenStrataInputs Strata;
  internal ContentKey StrataStoneKey;
  /// <summary>
  /// Mirrors the fields above and is used only to measure their unmanaged size.
  /// </summary>
  struct StorageModel { internal BiomeDefinition Biome;
   internal ContentKey Key; internal VoxelDefinition[] Top;
   internal VoxelDefinition[][] Dirt; internal VoxelDefinition TopFallback;
   internal VoxelDefinition DirtFallback;internal VoxelDefinition Lake;
   internal VoxelDefinition Shore; internal VoxelDefinition Water;
   internal bool MayReferenceRows; internal VoxelFrozenStrataInputs Strata;
   internal ContentKey StrataStoneKey; }
  /// <summary>
  /// Checks the size bounds. With 8-byte pointers the peak is 257*(192+8)+128=51528 bytes and must
  /// not exceed StrataPolicyBytes. The fingerprint is 157 bytes against a limit of 192, and the
  /// metadata must stay within 128 bytes.
  /// </summary>
  internal static void RequireStorageModel() {
   long metadata=checked(UnsafeUtility.SizeOf<StorageModel>()+2L*IntPtr.Size);
   long fingerprint=checked(2L*IntPtr.Size+4+130+IntPtr.Size-1);
   long peak=checked(257L*(192L+IntPtr.Size)+128);
   if ((IntPtr.Size!=4 && IntPtr.Size!=8) || metadata>128 ||
    fingerprint>192 || peak>StrataPolicyBytes)
    throw new InvalidOperationException("Biome row metadata exceeds its admitted storage model.");
  }
  internal BiomeRows(BiomeDefinition biome,ContentKey key) {Biome=biome; Key=key;}
  /// <summary>
  /// Writes the public fallback fields first, then the private row arrays through reflection.
  /// </summary>
  internal void Apply() {
   Biome.voxelTop=TopFallback; Biome.voxelDirt=DirtFallback;
   Biome.voxelLakeBed=Lake; Biome.voxelShore=Shore; Biome.voxelWater=Water;
   NativeTopRows.SetValue(Biome,Top); NativeDirtRows.SetValue(Biome,Dirt);
  }
  /// <summary>
  /// Throws whenever the row still references a biome.
  /// </summary>
  internal void RequireRetired() {if (Biome!=null)
   throw new InvalidOperationException("Every installed native biome must finish Unity destruction before row storage release.");}
  /// <summary>
  /// Clears each dirt row and the outer arrays before dropping them, and resets the strata inputs.
  /// Biome and Key are readonly and keep their values.
  /// </summary>
  internal void Clear() {
   if (Top!=null) {Array.Clear(Top,0,Top.Length); Top=null;}
   if (Dirt!=null) {foreach (VoxelDefinition[] row in Dirt) if (row!=null) Array.Clear(row,0,row.Length); Array.Clear(Dirt,0,Dirt.Length); Dirt=null;}
   TopFallback=DirtFallback=Lake=Shore=Water=null;
   Strata=default(VoxelFrozenStrataInputs); StrataStoneKey=default(ContentKey);
  }
 }
 /// <summary>
 /// Reflection handles for TerrainDefaultGenerator's cached moisture samples, sea and beach levels,
 /// and graph indices.
 /// </summary>
 static class CavesNumericMetadata {
  internal static readonly FieldInfo Moisture=Field(typeof(
   TerrainDefaultGenerator),"moistureValues");
  internal static readonly FieldInfo MoistureSize=Field(typeof(
   TerrainDefaultGenerator),"noiseMoistureTextureSize");
  internal static readonly FieldInfo Sea=Field(typeof(
   TerrainDefaultGenerator),"seaLevelAlignedWithInt");
  internal static readonly FieldInfo Beach=Field(typeof(
   TerrainDefaultGenerator),"beachLevelAlignedWithInt");
  internal static readonly FieldInfo Inverse=Field(typeof(
   TerrainDefaultGenerator),"cachedInvMaxHeight");
  internal static readonly FieldInfo Altitude=Field(typeof(
   TerrainDefaultGenerator),"cachedAltitudeTerminalIndex");
  internal static readonly FieldInfo MoistureTerminal=Field(typeof(
   TerrainDefaultGenerator),"cachedMoistureTerminalIndex");
  internal static readonly FieldInfo UsesMoisture=Field(typeof(
   TerrainDefaultGenerator),"cachedUsesGraphMoisture");
 }
 /// <summary>
 /// Streams values into SHA-256 through a 4096-byte buffer. Ints are written little-endian byte by
 /// byte and floats as their raw bits, so equal values always give the same digest.
 /// </summary>
 sealed class CavesNumericWriter:IDisposable {
  readonly SHA256 _hash=SHA256.Create(); readonly byte[] _buffer=new byte[4096];
  readonly UTF8Encoding _encoding=new UTF8Encoding(false,true); int _used;
  void Byte(byte value) {
   if (_used==_buffer.Length) Flush();
   _buffer[_used++]=value;
  }
  internal void Int(int value) {
   for (int i=0;i<4;i++) Byte((byte)(value>>(8*i)));
  }
  internal void Float(float value) {Int(BitConverter.SingleToInt32Bits(value));}
  /// <summary>
  /// Writes the size and the length, or -1 for null, before the samples, so a null array and an
  /// empty one hash differently.
  /// </summary>
  internal void Samples(float[] values,int size) {
   Int(size);Int(values==null?-1:values.Length);
   if (values!=null) foreach (float value in values) Float(value);
  }
  /// <summary>
  /// Maps boxed values to ints: a uint is reinterpreted, a bool becomes 1 or 0, and vectors write
  /// each component. Any other value goes through Convert.ToInt32, which throws on values it cannot
  /// convert or that are out of range.
  /// </summary>
  internal void Scalar(object value) {
   if (value is float) {Float((float)value); return;}
   if (value is bool) {Int(((bool)value)?1:0);return;}
   if (value is uint) {Int(unchecked((int)(uint)value));return;}
   if (value is Vector2) {Vector2 v=(Vector2)value;Float(v.x);Float(v.y);return;}
   if (value is Vector3Int) {Vector3Int v=(Vector3Int)value;Int(v.x);Int(v.y);Int(v.z);return;}
   Int(Convert.ToInt32(value));
  }
  /// <summary>
  /// Writes the UTF-8 byte count before the bytes. Counts over 512 throw, and the strict encoder
  /// throws on invalid surrogates. The buffer is flushed first if the text would not fit, and since
  /// 512 is below 4096 the text always fits after a flush.
  /// </summary>
  internal void Text(string value) {
   int count=_encoding.GetByteCount(value);
   if (count>512) throw new InvalidOperationException("Numeric fingerprint field name exceeds bound.");
   Int(count); if (_buffer.Length-_used<count) Flush();
   _used+=_encoding.GetBytes(value,0,value.Length,_buffer,_used);
  }
  /// <summary>
  /// _used is reset only after the buffered bytes have been hashed.
  /// </summary>
  void Flush() {if (_used>0) _hash.TransformBlock(_buffer,0,_used,_buffer,0); _used=0;}
  /// <summary>
  /// Hashes any buffered bytes and returns the digest as 64 lowercase hex characters.
  /// </summary>
  internal string Finish() {
   Flush(); _hash.TransformFinalBlock(_buffer,0,0);
   return BitConverter.ToString(_hash.Hash).Replace("-","").ToLowerInvariant();
  }
  public void Dispose(){_hash.Dispose();}
 }
 sealed partial class NativeContextGraph {
  /// <summary>
  /// Captured world context for native calls. World, Tint, Enabled, Width and Cursor are readonly,
  /// while the codec, order, zones, colours and cache can be replaced.
  /// </summary>
  internal VoxelPlay4ChunkCodec Codec; internal readonly WorldDefinition World;
  internal BiomeDefinition[] Order; internal BiomeDefinition Default;
  internal BiomeZone[][] Zones; internal Color32[] Colors;
  internal readonly bool Tint,Enabled; internal readonly float Width;
  internal readonly int? Cursor; internal Array Cache;
  internal bool MayReference;
 }}}}
