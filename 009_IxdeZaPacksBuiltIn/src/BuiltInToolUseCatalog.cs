/*
 * Holds validated per-tool harvest settings and turns a complete set of them into a hashed content
 * declaration. Each BuiltInToolUseRow copies and checks its voxel cooldowns and keeps them sorted
 * by key, and ExpandedVoxels adds hidden shape states that take their source voxel's cooldown.
 * CreateDeclaration sorts the rows and requires them to match the harvest-capable native items
 * one-for-one. It then writes a versioned header and every expanded row to a stream, hashes those
 * bytes, and declares them along with the sorted set of referenced keys.
 */
using IxdeZa.Core.Content;using IxdeZa.Core.Kernel;using System;using System.Collections.Generic;using System.IO;using System.Text;
namespace IxdeZa.Packs.BuiltIn
{
    public sealed class BuiltInToolUseRow
    {
        public BuiltInToolUseRow(ContentKey itemKey,double range,double defaultCooldownSeconds,IEnumerable<KeyValuePair<ContentKey,double>> voxels)
        {
            if(!itemKey.IsValid) throw new ArgumentException("Tool key must be valid.",nameof(itemKey));
            // Range must be finite and within (0, 32]; the default and per-voxel cooldowns must be
            // finite and within [0.01, 60].
            if(!Finite(range)||range<=0||range>32D) throw new ArgumentOutOfRangeException(nameof(range));
            if(!ValidCooldown(defaultCooldownSeconds)) throw new ArgumentOutOfRangeException(nameof(defaultCooldownSeconds));
            if(voxels==null) throw new ArgumentNullException(nameof(voxels));
            // Dictionary.Add throws on a repeated voxel key, so duplicates are rejected; the
            // 512-rule cap is checked only after the whole input has been copied.
            var copy=new Dictionary<ContentKey,double>();foreach(KeyValuePair<ContentKey,double> pair in voxels){if(!pair.Key.IsValid||!ValidCooldown(pair.Value)) throw new ArgumentException("Invalid voxel cooldown.",nameof(voxels)); copy.Add(pair.Key,pair.Value);}if(copy.Count>512) throw new ArgumentException("Expected 0..512 voxel rules.",nameof(voxels));
            ItemKey=itemKey; Range=range; DefaultCooldownSeconds=defaultCooldownSeconds;
            Voxels=Array.AsReadOnly(SortPairs(copy));
        }
        public ContentKey ItemKey{get;} public double Range{get;} public double DefaultCooldownSeconds{get;}
        public IReadOnlyList<KeyValuePair<ContentKey,double>> Voxels{get;}
        private static bool Finite(double value)=>!double.IsNaN(value)&&!double.IsInfinity(value);
        private static bool ValidCooldown(double value)=>Finite(value)&&value>=.01D&&value<=60D;
        public IReadOnlyList<KeyValuePair<ContentKey,double>> ExpandedVoxels()
        {
            var values=new Dictionary<ContentKey,double>(Voxels.Count);
            for(int index=0;index<Voxels.Count;index++)
            {
                KeyValuePair<ContentKey,double> pair=Voxels[index];
                values.Add(pair.Key,pair.Value);
            }
            // A hidden state whose source voxel has a rule gets that same cooldown, and Add throws
            // if the state key already has a rule of its own.
            foreach(BuiltInShapeStateDescriptor shape in BuiltInShapeContentCatalog.HiddenStates())
                if(values.TryGetValue(shape.SourceVoxelKey,out double value)) values.Add(shape.Key,value);
            return Array.AsReadOnly(SortPairs(values));
        }
        private static KeyValuePair<ContentKey,double>[] SortPairs(Dictionary<ContentKey,double> values)
        {
            var pairs=new KeyValuePair<ContentKey,double>[values.Count];
            int index=0;foreach(KeyValuePair<ContentKey,double> pair in values) pairs[index++]=pair;
            // Sorting by key text with ordinal comparison makes the order independent of
            // dictionary enumeration, which keeps the serialized bytes and the hash stable.
            Array.Sort(pairs,(a,b)=>StringComparer.Ordinal.Compare(a.Key.Value,b.Key.Value));return pairs;
        }
    }
    public static class BuiltInToolUseCatalog
    {
        public static readonly ContentKey Key=ContentKey.Parse("built_in:harvest/default");
        public static IReadOnlyList<BuiltInToolUseRow> Rows{get;}=Array.AsReadOnly(BuiltInGameplayDataTables.ToolUseRows);
        public static ContentDeclaration CreateDeclaration()=>CreateDeclaration(Rows);
        public static ContentDeclaration CreateDeclaration(IEnumerable<BuiltInToolUseRow> source)
        {
            if(source==null) throw new ArgumentNullException(nameof(source));
            // The rows are copied into an array before sorting, so the caller's collection is not
            // reordered.
            var ordered=new List<BuiltInToolUseRow>(); foreach(BuiltInToolUseRow row in source) ordered.Add(row); var rows=ordered.ToArray();
            Array.Sort(rows,(a,b)=>StringComparer.Ordinal.Compare(a.ItemKey.Value,b.ItemKey.Value));
            var harvestable=new List<ContentKey>();
            foreach(BuiltInNativeItemDefinitions.SourceItem item in BuiltInNativeItemDefinitions.SourceItems)
                if(item.CanHarvestVoxel) harvestable.Add(item.Key);
            harvestable.Sort((a,b)=>StringComparer.Ordinal.Compare(a.Value,b.Value));
            bool complete=rows.Length==harvestable.Count;
            // Both lists are sorted the same way, so an index-by-index comparison checks a
            // one-to-one match: rows [a, b] against items [a, c] fail at index 1, and a missing or
            // duplicate row also fails.
            for(int index=0;index<rows.Length&&complete;index++) if(rows[index].ItemKey!=harvestable[index]) complete=false;
            if(!complete) throw new ArgumentException("Expected exactly one row for every harvesting-capable item.",nameof(source));
            var references=new HashSet<ContentKey>();
            using(var stream=new MemoryStream())
            using(var writer=new BinaryWriter(stream,Encoding.UTF8,true))
            {
                // The header string and the fixed numbers are part of the hashed bytes, so
                // changing any of them changes the declaration hash.
                writer.Write("built_in.harvest-profile.v3");writer.Write(4);writer.Write(3);writer.Write(8);writer.Write(12);writer.Write(1);writer.Write(4);writer.Write(.4D);writer.Write(5D);writer.Write(10D);
                writer.Write(rows.Length);
                foreach(BuiltInToolUseRow row in rows)
                {
                    // BinaryWriter writes a length prefix before each string, which keeps keys of
                    // any length separate in the stream.
                    references.Add(row.ItemKey);writer.Write(row.ItemKey.Value);writer.Write(row.Range);writer.Write(row.DefaultCooldownSeconds);
                    IReadOnlyList<KeyValuePair<ContentKey,double>> voxels=row.ExpandedVoxels();
                    writer.Write(voxels.Count);foreach(KeyValuePair<ContentKey,double> pair in voxels)
                    {
                        references.Add(pair.Key);writer.Write(pair.Key.Value);writer.Write(pair.Value);
                    }
                }
                writer.Flush();
                // The HashSet drops repeated keys, and the ordinal sort gives the reference list a
                // fixed order.
                var referenceArray=new ContentKey[references.Count];references.CopyTo(referenceArray);Array.Sort(referenceArray,(a,b)=>StringComparer.Ordinal.Compare(a.Value,b.Value));
                return new ContentDeclaration(Key,ContentKind.ToolUseProfile,1,Hash256.Compute(stream.ToArray()),referenceArray);
            }
        }
    }
}
