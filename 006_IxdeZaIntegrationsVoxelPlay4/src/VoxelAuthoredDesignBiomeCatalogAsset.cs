/*
 * Holds editor-edited rows that each tie a design key, a source design asset and its expected
 * digest to biome keys and placement settings. It turns those rows into a
 * VoxelAuthoredDesignProfile, optionally filtered by owner pack and generation key. Every key
 * string is parsed as a ContentKey, and any row error surfaces as an InvalidOperationException
 * whose message starts with "Catalog".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using IxdeZa.Core.Authoring;
using IxdeZa.Core.Content;

namespace IxdeZa.Integrations.VoxelPlay4
{
    /// <summary>Editor-curated assets with independently declared real biome keys.</summary>
    [CreateAssetMenu(
        menuName="IxdeZa/Voxel Authored Design Biome Catalog",
        fileName="VoxelAuthoredDesignBiomeCatalog")]
    public sealed class VoxelAuthoredDesignBiomeCatalogAsset : ScriptableObject
    {
        [Serializable]
        public sealed class Row
        {
            public string designKey;
            public VoxelAuthoredDesignAsset source;
            public string expectedDigest;
            public string[] biomeKeys;
            public double density;
            public byte[] quarterTurns;
            public VoxelAuthoredDesignFoundation foundation;
            public VoxelAuthoredDesignFit fit;
            public bool carveIncludedAir;
            public VoxelAuthoredTreeAdmissionMode treeAdmission;
            public string generationKey;
            public string ownerPack;
        }

        [SerializeField] private List<Row> _rows=new List<Row>();
        /// <summary>
        /// Parses every row's owner pack, then returns the distinct keys in sorted order; one
        /// unparsable row makes the whole property throw.
        /// </summary>
        public IReadOnlyList<ContentKey> OwnerPacks { get {
            return Array.AsReadOnly(_rows.Select(row=>ParseKey(row?.ownerPack,"owner pack")).Distinct().OrderBy(key=>key).ToArray());
        } }
        public IReadOnlyList<ContentKey> GenerationKeys { get {
            return Array.AsReadOnly(_rows.Select(row=>ParseKey(row?.generationKey,"generation key")).Distinct().OrderBy(key=>key).ToArray());
        } }
        public VoxelAuthoredDesignProfile CreateSnapshot() { return CreateSnapshotRows(_rows); }
        /// <summary>
        /// Keeps only rows whose owner pack and generation key both equal the arguments, then
        /// builds the snapshot from those rows in catalog order.
        /// </summary>
        public VoxelAuthoredDesignProfile CreateSnapshot(ContentKey ownerPack,ContentKey generationKey)
        {
            if(!ownerPack.IsValid) throw new ArgumentException("A valid owner pack key is required.","ownerPack");
            if(!generationKey.IsValid) throw new ArgumentException("A valid generation key is required.","generationKey");
            var rows=new List<Row>();
            foreach(Row row in _rows)
            {
                if(row==null) throw new InvalidOperationException("Catalog contains a null row.");
                ContentKey rowOwner=ParseKey(row.ownerPack,"owner pack");
                ContentKey rowGeneration=ParseKey(row.generationKey,"generation key");
                if(rowOwner==ownerPack && rowGeneration==generationKey) rows.Add(row);
            }
            return CreateSnapshotRows(rows);
        }
        /// <summary>
        /// Copies the given sequence into a new list, so later changes to the caller's collection
        /// do not affect the catalog.
        /// </summary>
        public void SetRowsForTests(IEnumerable<Row> rows) { _rows=new List<Row>(rows??throw new ArgumentNullException(nameof(rows))); }
        private static VoxelAuthoredDesignProfile CreateSnapshotRows(IEnumerable<Row> rows)
        {
            var registrations=new List<VoxelAuthoredDesignRegistration>();
            foreach(Row row in rows)
            {
                if(row==null) throw new InvalidOperationException("Catalog contains a null row.");
                try
                {
                    // Owner pack and generation key are parsed only to validate them; the
                    // registration does not receive them.
                    ContentKey key=ParseKey(row.designKey,"design key");ParseKey(row.ownerPack,"owner pack");ParseKey(row.generationKey,"generation key");
                    if(row.source==null) throw new InvalidOperationException("Catalog row has no source design asset.");
                    if(string.IsNullOrEmpty(row.expectedDigest)) throw new InvalidOperationException("Catalog row must declare its expected source digest.");
                    ContentKey[] keys=(row.biomeKeys??throw new InvalidOperationException("Catalog row has no biome keys.")).Select(k=>ParseKey(k,"biome key")).ToArray();
                    // Decodes the package stored in the source asset; decode failures are wrapped
                    // by the filter below.
                    VoxelDesignDocument document=row.source.ReadDocument();
                    registrations.Add(new VoxelAuthoredDesignRegistration(key,row.expectedDigest,document,keys,row.density,row.quarterTurns,row.foundation,row.fit,row.carveIncludedAir,row.treeAdmission));
                }
                catch(Exception ex) when(!(ex is InvalidOperationException) || !ex.Message.StartsWith("Catalog",StringComparison.Ordinal))
                {
                    throw new InvalidOperationException("Catalog row is invalid: "+ex.Message,ex);
                }
            }
            return new VoxelAuthoredDesignProfile(registrations);
        }
        private static ContentKey ParseKey(string value,string label)
        {
            ContentKey key=default(ContentKey);
            if(!ContentKey.TryParse(value,out key))
                throw new InvalidOperationException("Catalog "+label+" must be a valid stable content key.");
            return key;
        }
    }
}
