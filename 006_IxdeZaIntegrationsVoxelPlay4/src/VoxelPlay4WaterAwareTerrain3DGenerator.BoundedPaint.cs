using System;
using System.Threading;
using UnityEngine;
using VoxelPlay;

namespace IxdeZa.Integrations.VoxelPlay4
{
    public sealed partial class VoxelPlay4WaterAwareTerrain3DGenerator
    {
        /// <summary>
        /// The paint half of the bounded borrow: a paint call enters once, on the owner thread,
        /// for its exact chunk; the tint and water inputs captured at admission must be unchanged
        /// whenever the paint reads them.
        /// </summary>
        private sealed partial class BoundedParallelColumnBorrow
        {
            internal ColumnRead EnterPaint(VoxelPlay.VoxelChunk chunk)
            {
                if (_paint == null || (object)chunk != _paint || _paintActive || _used ||
                    Thread.CurrentThread.ManagedThreadId != _thread) throw new InvalidOperationException("Bounded paint requires its exact unused paint chunk.");
                Validate(0);
                ValidateTintSnapshot();
                ValidateWaterSnapshot();
                _paintActive = true;
                return new ColumnRead(this);
            }

            /// <summary>
            /// The borrow must still own its generator exclusively, on its owner thread, over the
            /// environment, world and graph that admission captured. Phase tags the message.
            /// </summary>
            private void Validate(int phase)
            {
                if (_storage == null || _generator == null || _generator._boundedParallelColumn != this ||
                    Volatile.Read(ref _generator._columnReaders) != -1 ||
                    Thread.CurrentThread.ManagedThreadId != _thread ||
                    _environment == null || (object)_environment.world != _world || _world == null ||
                    (object)_world.terrainGenerator != _generator || (object)_generator.Steps != _steps)
                    throw new InvalidOperationException("Bounded column borrow changed (phase " + phase + ").");
            }

            /// <summary>
            /// Paint borrows need a 16-cell chunk with voxels and the all-air flags of its
            /// interior.
            /// </summary>
            private void RequirePaintProfile()
            {
                ColumnProfile(_paint.voxels != null && _paint.voxels.Length == 4096 && (!_hasExpected ||
                    new IxdeZa.Core.Kernel.ChunkCoord((int)Math.Floor(_paint.position.x / 16.0), (int)Math.Floor(_paint.position.y / 16.0), (int)Math.Floor(_paint.position.z / 16.0)).Equals(_expected)),
                    "paint chunk");
                _allAirFlags = new int[NativeStripeCount];
            }

            private void CaptureTintSnapshot()
            {
                _tintEnabled = _environment.enableBiomeTinting;
                _tintSource = _world.biomes;
                _tintDefault = _world.defaultBiome;
                _tintMaxHeight = _generator.maxHeight;
                BiomeDefinition[] biomes = _tintSource ?? new BiomeDefinition[0];
                int zones = 0;
                foreach (BiomeDefinition biome in biomes) if (biome != null && biome.zones != null) zones += biome.zones.Length;
                _tintBiomes = new TintBiomeRow[biomes.Length];
                _tintZones = new TintZoneRow[zones];
                int next = 0;
                for (int i = 0; i < biomes.Length; i++)
                {
                    BiomeDefinition biome = biomes[i];
                    BiomeZone[] source = biome == null ? null : biome.zones;
                    _tintBiomes[i] = new TintBiomeRow { Biome = biome, Zones = source, Tint = biome == null ? default(Color32) : (Color32)biome.terrainTintColor, Start = next, Count = source == null ? 0 : source.Length };
                    if (source == null) continue;
                    foreach (BiomeZone zone in source)
                        _tintZones[next++] = new TintZoneRow { MinY = zone.altitudeMin, MaxY = zone.altitudeMax, MinM = zone.moistureMin, MaxM = zone.moistureMax, Underground = zone.underground };
                }
                _tintWidth = _tintZones.Length;
                _tintAltitude = _tintBiomes.Length;
                _tintMoisture = next;
                _tintDestination = new Color32[ColumnCells];
            }

            private void ValidateTintSnapshot()
            {
                if (_paint == null) return;
                if (_tintBiomes == null || _tintEnabled != _environment.enableBiomeTinting || (object)_world.biomes != _tintSource ||
                    (object)_world.defaultBiome != _tintDefault || _tintMaxHeight != _generator.maxHeight || _tintAltitude != _tintBiomes.Length)
                    throw new InvalidOperationException("Bounded paint tint inputs changed.");
                int next = 0;
                for (int i = 0; i < _tintBiomes.Length; i++)
                {
                    TintBiomeRow row = _tintBiomes[i];
                    BiomeDefinition biome = _tintSource[i];
                    BiomeZone[] zones = biome == null ? null : biome.zones;
                    if ((object)biome != row.Biome || (object)zones != row.Zones || (zones == null ? 0 : zones.Length) != row.Count ||
                        (biome != null && !((Color32)biome.terrainTintColor).Equals(row.Tint)))
                        throw new InvalidOperationException("Bounded paint tint biome changed.");
                    if (zones == null) continue;
                    foreach (BiomeZone zone in zones)
                    {
                        TintZoneRow captured = _tintZones[next++];
                        if (captured.MinY != zone.altitudeMin || captured.MaxY != zone.altitudeMax || captured.MinM != zone.moistureMin ||
                            captured.MaxM != zone.moistureMax || captured.Underground != zone.underground)
                            throw new InvalidOperationException("Bounded paint tint zone changed.");
                    }
                }
                if (next != _tintMoisture) throw new InvalidOperationException("Bounded paint tint zones changed.");
            }

            private void CaptureWaterSnapshot()
            {
                BiomeDefinition[] biomes = _world.biomes ?? new BiomeDefinition[0];
                WaterBiomeRow[] rows = new WaterBiomeRow[biomes.Length];
                for (int i = 0; i < biomes.Length; i++) rows[i] = new WaterBiomeRow { Biome = biomes[i], Water = biomes[i] == null ? null : biomes[i].voxelWater };
                _water = new BoundedWaterState
                {
                    Graph = _generator._waterSteps, Scratch = _generator._waterScratch, Cells = _environment.voxelDefinitions,
                    Biomes = _world.biomes, Rows = rows, Fallback = _generator.waterVoxel, Offset = _generator.groundOffset,
                    Min = _generator.minHeight, Max = _generator.maxHeight, Terminal = _generator.waterTerminalStepIndex,
                    Density = _generator.densityTerminalStepIndex, Operation = _generator.waterLevel, Add = _generator.addWater,
                    Enabled = _generator.HasGraphWaterOutput, DensityEnabled = _generator.EnabledTerminal(_generator.densityTerminalStepIndex),
                };
            }

            private void ValidateWaterSnapshot()
            {
                if (_paint == null) return;
                BoundedWaterState w = _water;
                bool same = w.Rows != null && (object)w.Graph == _generator._waterSteps && (object)w.Scratch == _generator._waterScratch &&
                    (object)w.Cells == _environment.voxelDefinitions && (object)w.Biomes == _world.biomes && (object)w.Fallback == _generator.waterVoxel &&
                    w.Offset == _generator.groundOffset && w.Min == _generator.minHeight && w.Max == _generator.maxHeight &&
                    w.Terminal == _generator.waterTerminalStepIndex && w.Density == _generator.densityTerminalStepIndex &&
                    w.Operation == _generator.waterLevel && w.Add == _generator.addWater && w.Enabled == _generator.HasGraphWaterOutput &&
                    w.DensityEnabled == _generator.EnabledTerminal(_generator.densityTerminalStepIndex);
                if (same)
                    for (int i = 0; i < w.Rows.Length && same; i++)
                        same = (object)w.Rows[i].Biome == w.Biomes[i] && (object)w.Rows[i].Water == (w.Biomes[i] == null ? null : w.Biomes[i].voxelWater);
                if (!same) throw new InvalidOperationException("Bounded paint water inputs changed.");
            }
        }
    }
}
