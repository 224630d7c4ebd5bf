/*
 * Serializes captured biomes into hash text and checks captured Strata ore facts against live
 * state. WriteBiome appends the biome key line, then the four tint channels, then a zone-count
 * line, then seven values per zone, all through WriteValue. RequireOreFactsCurrent walks each
 * captured ore band and throws InvalidOperationException on the first band whose binding, paint
 * operands, dictionary range or re-resolved selection no longer matches what was captured.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using VoxelPlay;
using IxdeZa.Core.Content;

namespace IxdeZa.Integrations.VoxelPlay4
{
    public sealed partial class VoxelFrozenColumnInputs
    {
        /// <summary>
        /// Writes one captured biome into a hash payload: its stable key, tint and every zone
        /// range. An absent biome writes "absent".
        /// </summary>
        private static void WriteBiome(StringBuilder text, BiomeInput biome)
        {
            // A null biome contributes a single marker line and nothing else, so an absent biome
            // still leaves a trace in the hash text.
            if (biome == null) { text.Append("absent\n"); return; }
            text.Append(biome.Key.ToString()).Append('\n');
            WriteValue(text, biome.Tint.r); WriteValue(text, biome.Tint.g); WriteValue(text, biome.Tint.b); WriteValue(text, biome.Tint.a);
            // The zone count is written before the zones, which fixes where one biome's zones end;
            // two zones write 2 followed by fourteen values.
            text.Append(biome.Zones.Length.ToString(CultureInfo.InvariantCulture)).Append('\n');
            foreach (BiomeZone zone in biome.Zones)
            {
                WriteValue(text, zone.altitudeMin); WriteValue(text, zone.altitudeMax);
                WriteValue(text, zone.moistureMin); WriteValue(text, zone.moistureMax);
                WriteValue(text, zone.temperatureMin); WriteValue(text, zone.temperatureMax);
                WriteValue(text, zone.underground);
            }
        }

        internal sealed partial class PaintNumericInstallation
        {
            /// <summary>
            /// Every captured ore band must still bind to the same opaque voxel with the same
            /// descriptor and depth range, in the captured selection (when given) and in the
            /// policy's own dictionary.
            /// </summary>
            private void RequireOreFactsCurrent(VoxelPlay4ChunkCodec codec, VoxelFrozenBiomeMaterialSelection selection)
            {
                // Both captured collections must be present, and the dictionary must hold exactly
                // as many entries as there are bands.
                if (_strataOreFacts == null || _strataNativeDictionary == null || _strataNativeDictionary.Count != _strataOreFacts.Length)
                    throw new InvalidOperationException("Captured Strata ore facts are unavailable.");
                for (int band = 0; band < _strataOreFacts.Length; band++)
                {
                    StrataOreTargetFact fact = _strataOreFacts[band];
                    VoxelDefinition bound = codec.RequirePaintBinding(fact.Key);
                    // This is a reference comparison: the codec must return the very definition
                    // that was captured, not merely an equal one, and it must still render opaque.
                    if (!ReferenceEquals(bound, fact.Target) || bound == null || bound.renderType != RenderType.Opaque)
                        throw new InvalidOperationException("Captured Strata ore binding changed.");
                    fact.Descriptor.RequirePaintOperandsMatch(bound, _environment, _environment.world);
                    if (!_strataNativeDictionary.TryGetValue(bound, out (int, int) range) || range.Item1 != fact.Min || range.Item2 != fact.Max)
                        throw new InvalidOperationException("Captured Strata ore dictionary changed.");
                    // Without a selection, only the binding, paint operands and dictionary range
                    // are checked. With a selection, the band is also re-resolved by its index and
                    // compared field by field.
                    if (selection == null) continue;
                    selection.ResolveCapturedStrataOreBand(band, codec, _environment, _environment.world,
                        out ContentKey key, out VoxelDefinition target, out VoxelFrozenPrimitiveDefinition descriptor, out int min, out int max);
                    if (key != fact.Key || !ReferenceEquals(target, fact.Target) || !descriptor.Equals(fact.Descriptor) || min != fact.Min || max != fact.Max)
                        throw new InvalidOperationException("Captured Strata ore band changed.");
                }
            }
        }
    }
}
