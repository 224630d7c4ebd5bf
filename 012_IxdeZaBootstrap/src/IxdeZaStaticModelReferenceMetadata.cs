/*
 * Stores three inventories of hashed rows: native source paths, texture importer JSON hashes and
 * source-asset hashes. ReplacePreparedInventory copies incoming rows, installs them and runs
 * Validate, restoring the previous arrays if validation throws. Validate requires each inventory's
 * key to be nonblank and strictly ascending by ordinal comparison, and every hash to be 64
 * lowercase hex characters. ResolveSourceHash looks up one source-asset hash by identity.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
namespace IxdeZa.Bootstrap
{
 [CreateAssetMenu(menuName="IxdeZa/Static Model Reference Metadata")] public sealed class IxdeZaStaticModelReferenceMetadata:ScriptableObject
 {
  [Serializable] public sealed class NativeSource { public string path; public string sha256; }
  [Serializable] public sealed class TextureImporter { public string assetIdentity; public string importerJsonSha256; }
  [Serializable] public sealed class SourceAsset { public string assetIdentity; public string sha256; }
  [SerializeField] private NativeSource[] nativeSources=Array.Empty<NativeSource>();
  [SerializeField] private TextureImporter[] textureImporters=Array.Empty<TextureImporter>();
  [SerializeField] private SourceAsset[] sourceAssets=Array.Empty<SourceAsset>();
  /// <summary>
  /// A null backing array is exposed as an empty read-only list instead of null.
  /// </summary>
  public IReadOnlyList<NativeSource> NativeSources=>Array.AsReadOnly(nativeSources??Array.Empty<NativeSource>());
  public IReadOnlyList<TextureImporter> TextureImporters=>Array.AsReadOnly(textureImporters??Array.Empty<TextureImporter>());
  public IReadOnlyList<SourceAsset> SourceAssets=>Array.AsReadOnly(sourceAssets??Array.Empty<SourceAsset>());
  public void ReplacePreparedInventory(IEnumerable<NativeSource> sources,IEnumerable<TextureImporter> importers,IEnumerable<SourceAsset> assets)
  {if(sources==null||importers==null||assets==null)throw new ArgumentNullException("Prepared metadata inventories are required.");
   // Each row is copied, so later edits to the caller's objects do not reach stored state; a null
   // input row throws here, before any field is changed.
   var newSources=sources.Select(source=>new NativeSource{path=source.path,sha256=source.sha256}).ToArray();
   var newImporters=importers.Select(row=>new TextureImporter{assetIdentity=row.assetIdentity,importerJsonSha256=row.importerJsonSha256}).ToArray();
   var newAssets=assets.Select(row=>new SourceAsset{assetIdentity=row.assetIdentity,sha256=row.sha256}).ToArray();
   var oldSources=nativeSources;var oldImporters=textureImporters;var oldAssets=sourceAssets;
   nativeSources=newSources;textureImporters=newImporters;sourceAssets=newAssets;
   // Validate reads the fields, so the new arrays must be assigned first; on any exception the old
   // arrays are put back and the exception rethrown, leaving the asset unchanged.
   try{Validate();}catch{nativeSources=oldSources;textureImporters=oldImporters;sourceAssets=oldAssets;throw;}}
  /// <summary>
  /// Returns null when no row matches; SingleOrDefault throws if two rows share the identity, which
  /// validated data cannot hold.
  /// </summary>
  public string ResolveSourceHash(string identity)=>sourceAssets?.SingleOrDefault(row=>row!=null&&row.assetIdentity==identity)?.sha256;
  public void Validate()
  {string last=null;
   // Native sources need at least one row, while the other two inventories may be empty.
   if(nativeSources==null||nativeSources.Length==0||textureImporters==null||sourceAssets==null)throw new InvalidDataException("Static model metadata inventory is missing.");
   // The comparison must be strictly greater: "a" followed by "a" gives 0 and fails, so duplicates
   // are rejected, as is "b" followed by "a".
   foreach(var source in nativeSources){if(source==null||string.IsNullOrWhiteSpace(source.path)||(last!=null&&string.CompareOrdinal(last,source.path)>=0))throw new InvalidDataException("Native source rows must be nonempty, unique and ordinal-sorted.");RequireSha(source.sha256,"native source hash");last=source.path;}
   last=null;foreach(var row in textureImporters){if(row==null||string.IsNullOrWhiteSpace(row.assetIdentity)||(last!=null&&string.CompareOrdinal(last,row.assetIdentity)>=0))throw new InvalidDataException("Texture importer rows must be nonempty, unique and ordinal-sorted.");RequireSha(row.importerJsonSha256,"texture importer hash");last=row.assetIdentity;}
   last=null;foreach(var row in sourceAssets){if(row==null||string.IsNullOrWhiteSpace(row.assetIdentity)||(last!=null&&string.CompareOrdinal(last,row.assetIdentity)>=0))throw new InvalidDataException("Source-asset rows must be nonempty, unique and ordinal-sorted.");RequireSha(row.sha256,"asset source hash");last=row.assetIdentity;}
  }
  /// <summary>
  /// Uppercase hex fails, since 'A' lies outside both accepted ranges.
  /// </summary>
  private static void RequireSha(string value,string label){if(value==null||value.Length!=64||value.Any(c=>(c<'0'||c>'9')&&(c<'a'||c>'f')))throw new InvalidDataException("Malformed "+label+".");}
 }
}
