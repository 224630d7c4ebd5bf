/*
 * Serializes the authored world hash, the cave and strata settings and the ore rules with a
 * BinaryWriter into a memory stream, then hashes those bytes. Changing any of these inputs changes
 * the result.
 */
using System.IO;
using System.Text;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Packs.BuiltIn;

public static partial class BuiltInNaturalResourceProfile
{
    /// <summary>
    /// Hashes the domain, the authored world hash, the cave and strata settings and every ore row
    /// in order, so a change to any of them changes the world generation source hash.
    /// </summary>
    private static Hash256 ComputeWorldGenerationSourceHash(Hash256 authoredWorldSourceHash, BuiltInNaturalOreRule[] rules)
    {
        using MemoryStream stream = new();
        // leaveOpen keeps the stream usable after the writer is disposed, and disposal flushes the
        // writer before ToArray reads the buffer.
        using (BinaryWriter writer = new(stream, Encoding.UTF8, leaveOpen: true))
        {
            // Each string is written with a length prefix, so adjacent text fields cannot run
            // together into the same bytes.
            writer.Write(SourceHashDomain); writer.Write(authoredWorldSourceHash.ToString());
            writer.Write(CaveTopologyVersion); writer.Write(CaveProjectionVersion);
            writer.Write(CaveProbability); writer.Write(CaveLinearity); writer.Write(CaveVerticality);
            writer.Write(CaveMinLength); writer.Write(CaveMaxLength); writer.Write(CaveSurfaceOffset); writer.Write(CaveMinimumCover);
            writer.Write(CaveHorizontalReach); writer.Write(CaveVerticalReach); writer.Write(CaveRadius);
            writer.Write(SubsurfaceStoneProbability); writer.Write(SoilDepth); writer.Write(OrdinaryWorldBedrockHeight);
            writer.Write(SkyIslandMinHeight); writer.Write(SkyIslandMaxHeight); writer.Write(SubsurfaceStoneAltitudeMin); writer.Write(SubsurfaceStoneAltitudeMax);
            // The row count is written first, and the rows follow in array order, so adding,
            // dropping or reordering rules all change the hash.
            writer.Write(rules.Length);
            foreach (BuiltInNaturalOreRule rule in rules)
            {
                writer.Write(rule.BiomeKey.Value); writer.Write(rule.OreVoxelKey.Value);
                writer.Write(rule.ProbabilityMin); writer.Write(rule.ProbabilityMax); writer.Write(rule.DepthMin); writer.Write(rule.DepthMax);
                writer.Write(rule.VeinMinSize); writer.Write(rule.VeinMaxSize); writer.Write(rule.VeinsCountMin); writer.Write(rule.VeinsCountMax);
            }
        }
        return Hash256.Compute(stream.ToArray());
    }
}
