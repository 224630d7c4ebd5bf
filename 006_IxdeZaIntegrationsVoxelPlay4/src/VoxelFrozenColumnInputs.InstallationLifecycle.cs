/*
 * Copies a captured set of 2D terrain numeric inputs (steps, moisture samples and reflected scalar
 * operands) onto a TerrainDefaultGenerator and then installs material operands, terrain paint
 * roles and a native biome context on top of them, step by step. The stages run in a fixed order:
 * the constructor, Stage, Apply, InstallMaterialOperands, InstallTerrainPaintRoles and
 * InstallInitializedBiomeContext, and finally Release. Each stage first calls a Require* guard.
 * The guards read shared flags such as _installed, _materialFaulted, _nativePreparationClosed and
 * _released, check the owning thread id, and check this instance's entry in the static
 * PaintInstallations table. Caves helpers compare a hash of the live target's numeric state with
 * the hash taken at install time, and they clear captured storage when the caves are retired.
 * Release requires proof that the native side has retired, then zeroes and drops every staged
 * array.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Unity.Collections.LowLevel.Unsafe;
using UnityEngine;
using VoxelPlay;
namespace IxdeZa.Integrations.VoxelPlay4
{
    public sealed partial class VoxelFrozenColumnInputs
    {
        internal sealed partial class PaintNumericInstallation
        {
            /// <summary>
            /// Captured once when the object is built. RequireMaterialWindow, RequireCavesRuntime
            /// and Release compare the current thread with it and throw on any other thread.
            /// </summary>
            private readonly int _thread = Environment.CurrentManagedThreadId;

            /// <summary>
            /// Only stores the references. Nothing is copied or written to the target until Stage
            /// and Apply run.
            /// </summary>
            internal PaintNumericInstallation(TerrainDefaultGenerator target, VoxelPlayEnvironment environment, NativeStorageBudget budget)
            {
                _target = target;
                _environment = environment;
                _budget = budget;
            }
            /// <summary>
            /// Holds a single ticket. Release disposes whichever ticket is stored here at that
            /// time, after the staged storage has been cleared.
            /// </summary>
            internal void Retain(IDisposable ticket) => _retained = ticket;

            /// <summary>
            /// Takes private copies of everything it stages, so the target can later point at these
            /// copies and not at the source. It keeps only a WeakReference to the source, and later
            /// identity checks compare against it without keeping the source alive. It also reads
            /// the static biome history cursor as a baseline; when tint is off,
            /// RequireNativeContextWindow demands that the cursor still equals it.
            /// </summary>
            internal void Stage(VoxelFrozenColumnInputs source)
            {
                _parentHeightExpected = source._parentHeightImage != null;
                _nativeSource = new WeakReference(source);
                _nativeTargetHistoryBaseline = (int)VoxelFrozenColumnInputs.BiomeHistoryCursor.GetValue(null);
                _steps = new StepData[source._steps2D.Length];
                // Allocated only when the source captured caves. Each slot holds the same cloned
                // noise array as the matching staged step, and HashCavesNumeric uses these to
                // check the live steps by reference.
                if (source._hasCapturedCaves) _cavesStepNoise = new float[source._steps2D.Length][];

                for (int i = 0; i < _steps.Length; ++i)
                {
                    StepData step = source._steps2D[i];
                    // The sample array is cloned, so zeroing it during Release leaves the source's
                    // samples untouched. A null array stays null.
                    step.noiseValues = step.noiseValues == null ? null : (float[])step.noiseValues.Clone();
                    // Never alias the source/run producer; their current graph remains intact.
                    step.noiseTexture = null;
                    step.terrainData = null;
                    step.lastTextureLoaded = null;
                    step.lastTerrainDataLoaded = null;
                    step.description = null;
                    step.value = 0f;
                    _steps[i] = step;
                    // Records the reference to the cloned array rather than making a second copy,
                    // so the reference checks in HashCavesNumeric compare against the exact arrays
                    // the target receives.
                    if (_cavesStepNoise != null) _cavesStepNoise[i] = step.noiseValues;
                }
                // Runs only after every entry has been filled, so it works on the complete staged
                // array.
                TerrainGraphStepRuntime.SanitizeInputReferences(_steps);

                // Array.Clone makes a shallow copy: the pair array is new, but the FieldInfo
                // objects and the boxed values inside it are shared with the source.
                _moisture = source._moisture == null ? null : (float[])source._moisture.Clone();
                _operands = (KeyValuePair<FieldInfo, object>[])source._scalars.Clone();
            }

            /// <summary>
            /// _mayReferenceCopies is set before any write. If a later setter throws, the target
            /// may already reference the staged arrays, so Release will still demand a retirement
            /// proof.
            /// </summary>
            internal void Apply(VoxelFrozenColumnInputs source)
            {
                _mayReferenceCopies = true;
                // Writes each captured scalar back onto the target through its FieldInfo, in the
                // order the pairs were captured.
                foreach (var entry in _operands) entry.Key.SetValue(_target, entry.Value);
                _target.Steps = _steps;
                VoxelPostInit2DQueryCaches.Apply(_target, source._paintNumericCaches);
                // These fields are private on the generator, so they are set by reflection. The
                // moisture array is the clone made in Stage.
                VoxelFrozenColumnInputs.Field(typeof(TerrainDefaultGenerator), "moistureValues").SetValue(_target, _moisture);
                VoxelFrozenColumnInputs.Field(typeof(TerrainDefaultGenerator), "noiseMoistureTextureSize").SetValue(_target, source._moistureSize);
                // Set only after every write succeeded. RequireMaterialWindow rejects every later
                // stage while this is false.
                _installed = true;
            }

            /// <summary>
            /// Runs the selection's pass twice. The pass with false only validates. The pass with
            /// true applies the operands. Any exception from the applying pass sets
            /// _materialFaulted, which makes every later window check throw.
            /// </summary>
            internal void InstallMaterialOperands(VoxelFrozenBiomeMaterialSelection selection, VoxelPlay4ChunkCodec codec)
            {
                RequireMaterialWindow();
                RequireStrataPreparationOpen();
                RequireCavesPreparationOpen();
                RequireSkyPreparationOpen();
                if (selection == null) throw new ArgumentNullException(nameof(selection));
                // Prove the whole exact positive group before the first public setter
                // or Terrain change.
                VoxelPlayEnvironment environment = _environment;
                WorldDefinition world = environment.world;
                selection.PaintOperandsPass(codec, environment, world, false);
                // Checked again because the validating pass ran after the first check. Any change
                // to the installation table or to target ownership in that time stops the install
                // before the applying pass writes anything.
                RequireMaterialWindow();
                try
                {
                    selection.PaintOperandsPass(codec, environment, world, true);
                    _materialOperandsInstalled = true;
                }
                catch
                {
                    _materialFaulted = true;
                    throw;
                }
            }

            /// <summary>
            /// Resolves all four roles before writing any of them. The flag is set before the
            /// writes, so a write that throws still blocks a second attempt, because
            /// RequireTerrainRoleWindow rejects when the flag is already set.
            /// </summary>
            internal void InstallTerrainPaintRoles(VoxelFrozenBiomeMaterialSelection selection, VoxelPlay4ChunkCodec codec)
            {
                RequireTerrainRoleWindow();
                if (selection == null) throw new ArgumentNullException(nameof(selection));
                selection.ResolveTerrainPaintRoles(codec, _environment, _environment.world,
                    out VoxelDefinition water, out VoxelDefinition shore,
                    out VoxelDefinition bedrock, out bool nativeShore);
                // The window is checked again after resolving, in the same way as the second check
                // in InstallMaterialOperands.
                RequireTerrainRoleWindow();
                _terrainRolesInstalled = true;
                try
                {
                    _target.waterVoxel = water;
                    _target.shoreVoxel = shore;
                    _target.bedrockVoxel = bedrock;
                    // The shore flag is a non-public member reached through reflection, unlike the
                    // three public voxel fields above it.
                    VoxelFrozenColumnInputs.PaintTerrainShore.SetValue(_target, nativeShore);
                }
                catch
                {
                    _materialFaulted = true;
                    throw;
                }
            }

            /// <summary>
            /// Allows exactly one call, and only after InstallMaterialOperands has finished
            /// successfully. The strata, caves and sky preparations must all still be open.
            /// </summary>
            private void RequireTerrainRoleWindow()
            {
                RequireMaterialWindow();
                RequireStrataPreparationOpen();
                RequireCavesPreparationOpen();
                RequireSkyPreparationOpen();
                if (!_materialOperandsInstalled || _terrainRolesInstalled)
                    throw new InvalidOperationException("Terrain roles require a completed material pass and one pristine installation.");
            }

            /// <summary>
            /// Passes only on the owner thread, after Apply, before release, with no fault
            /// recorded, and while native preparation is still open. The shared table's entry for
            /// the target must also be this very instance, and the environment returned by
            /// RequirePristinePaintTarget must be the one given to the constructor.
            /// </summary>
            private void RequireMaterialWindow()
            {
                if (Environment.CurrentManagedThreadId != _thread || _released || !_installed ||
                    _materialFaulted || _nativePreparationClosed ||
                    !VoxelFrozenColumnInputs.PaintInstallations.TryGetValue(_target, out PaintNumericInstallation current) ||
                    !object.ReferenceEquals(current, this))
                    throw new InvalidOperationException("A successful current numeric installation is required for material operands.");
                if (!object.ReferenceEquals(VoxelFrozenColumnInputs.RequirePristinePaintTarget(_target), _environment))
                    throw new InvalidOperationException("The numeric installation no longer owns this native paint window.");
            }

            /// <summary>
            /// Calling this from the wrong thread always throws, even after release. On the owner
            /// thread a second call returns at once. The ordering matters: retirement checks come
            /// first, then identity arrays are cleared, then sample contents are zeroed, and the
            /// table entry is removed last.
            /// </summary>
            internal void Release(NativeWorkerRetirementProof proof)
            {
                if (Environment.CurrentManagedThreadId != _thread) throw new InvalidOperationException("Numeric installation cleanup belongs to its native owner thread.");
                if (_released) return;
                RequireBeforeChunkRetired();
                // Once Apply has started, the target could still read the staged arrays. They are
                // wiped only after the proof accepts the environment and _target compares equal to
                // null.
                if (_mayReferenceCopies)
                {
                    if (proof == null) throw new InvalidOperationException("Native retirement proof required before numeric storage release.");
                    proof.RequireRetired(_environment);
                    if (_target != null) throw new InvalidOperationException("Installed native terrain must finish Unity destruction before numeric storage release.");
                }
                RequireBeforeChunkDependenciesRetired();
                ClearRetiredBeforeChunk();
                ReleaseBiomeRows();
                // This clears only the references held in _cavesStepNoise. The sample contents are
                // zeroed just below through _steps, which holds the same arrays.
                ClearCavesNumericIdentities();
                if (_steps != null)
                {
                    foreach (StepData drained in _steps)
                        if (drained.noiseValues != null) Array.Clear(drained.noiseValues, 0, drained.noiseValues.Length);
                    Array.Clear(_steps, 0, _steps.Length);
                    _steps = null;
                }
                if (_moisture != null) { Array.Clear(_moisture, 0, _moisture.Length); _moisture = null; }
                if (_operands != null) { Array.Clear(_operands, 0, _operands.Length); _operands = null; }
                _nativeSource = null;
                _retained?.Dispose(); _retained = null;
                VoxelFrozenColumnInputs.PaintInstallations.Remove(_target);
                // Set last. If any earlier step throws, _released stays false and a later call
                // runs the release again.
                _released = true;
            }

            /// <summary>
            /// Computed in long with checked arithmetic, so an overflow throws instead of wrapping.
            /// Example: Max=10, D=0 gives heightBacking = max(0, 4*12) = 48, and the result is
            /// 131072 + 6144 + 1408 + 123360 = 261984, plus 128*(N+A+O+R).
            /// </summary>
            private static long ParentHeightTargetBytes(VoxelFrozenColumnInputs.ParentHeightImage image)
            {
                long lane = image.Max;
                // Uses the larger of image.D and four bytes for each of lane+2 float slots.
                long heightBacking = Math.Max((long)image.D, checked((long)sizeof(float) * (lane + 2L)));
                return checked(
                    131072L +
                    128L * heightBacking +
                    128L * (lane + 1L) +
                    10280L * (lane + 2L) +
                    128L * ((long)image.N + image.A + image.O + image.R));
            }

            /// <summary>
            /// The seed, the water level, the infinite flag and the bounds of the current world
            /// must all equal the values captured with the caves inputs.
            /// </summary>
            private void RequireCavesWorldContext(VoxelFrozenCavesInputs input)
            {
                WorldDefinition world = _environment.world;
                if (world == null || world.seed != input.WorldSeed ||
                    _environment.waterLevel != input.WaterLevel ||
                    world.infinite != input.Infinite ||
                    !CavesSame(world.center, input.Center) ||
                    !CavesSame(world.extents, input.Extents))
                    throw new InvalidOperationException("Initialized child Caves seed/water/bounds differ from captured inputs.");
            }

            /// <summary>
            /// Compares raw float bits, not values. 0f and -0f count as different here although ==
            /// treats them as equal, and two NaNs with the same bits count as equal although ==
            /// says they differ.
            /// </summary>
            private static bool CavesSame(Vector3 left, Vector3 right)
            {
                return BitConverter.SingleToInt32Bits(left.x) == BitConverter.SingleToInt32Bits(right.x) &&
                       BitConverter.SingleToInt32Bits(left.y) == BitConverter.SingleToInt32Bits(right.y) &&
                       BitConverter.SingleToInt32Bits(left.z) == BitConverter.SingleToInt32Bits(right.z);
            }

            private void RequireInstalledCavesCurrent(VoxelFrozenColumnInputs source)
            {
                // The cast goes through object, so it compiles for any static type. If the target
                // is not a VoxelPlay4LayeredTerrainGenerator, it throws InvalidCastException at
                // run time.
                if (!_cavesInstalled || _cavesDetached || source == null || _nativeSource == null || !object.ReferenceEquals(_nativeSource.Target, source) ||
                    !source.HasCapturedCaves || source.CavesInputsHash != _cavesSourceHash ||
                    source.CapturedCavesInputs.PolicyPresent != _cavesInputs.PolicyPresent ||
                    !object.ReferenceEquals(((VoxelPlay4LayeredTerrainGenerator)(object)_target).Caves, _cavesPolicy))
                    throw new InvalidOperationException("Installed Caves preparation/source identity changed.");
                // The source image, the world context, the row checks and the policy's initial
                // image are all verified before the final hash comparison.
                source.RequireCapturedCavesImageCurrent();
                RequireCavesWorldContext(_cavesInputs);
                RequireCavesRows(source);
                if (_cavesInputs.PolicyPresent)
                {
                    RequireCavesNoRandom(_target.Steps);
                    // Uses the initial order and alias arrays together with the source hash.
                    // PrepareCavesTerminalEnable and EnableCavesAfterTerminal null these, so this
                    // check can pass only before the native context commits.
                    _cavesPolicy.RequireInitialCapturedImage(_cavesInputs, _cavesWorld, _cavesInitialOrder, _cavesAliasFirst, _cavesSourceHash);
                }
                // A null argument hashes the live target's state. The result must equal the hash
                // stored when the caves were installed.
                if (HashCavesNumeric(null) != _cavesNumericHash)
                    throw new InvalidOperationException("Installed Caves numeric preparation changed.");
            }

            /// <summary>
            /// Passes only after native preparation has closed and caves runtime has been enabled.
            /// The target and environment must still be bound to the adopted caves world, the
            /// environment must be disabled and not generating on several threads, and the numeric
            /// state must hash to the installed value.
            /// </summary>
            private void RequireCavesRuntime(VoxelPlayEnvironment caller)
            {
                if (Environment.CurrentManagedThreadId != _thread || !object.ReferenceEquals(caller, _environment) ||
                    _released || _materialFaulted || !_cavesInstalled ||
                    !_cavesRuntimeEnabled || _cavesDetached || !_nativePreparationClosed)
                    throw new InvalidOperationException("Captured Caves owner lifetime/thread/environment changed.");
                if (_target == null || _environment == null || _cavesWorld == null || !_environment.initialized ||
                    !_target.isInitialized || !object.ReferenceEquals(_environment.world, _cavesWorld) ||
                    !object.ReferenceEquals(_cavesWorld.terrainGenerator, _target) ||
                    !object.ReferenceEquals(((VoxelPlay4LayeredTerrainGenerator)(object)_target).Caves, _cavesPolicy) ||
                    !object.ReferenceEquals(VoxelFrozenColumnInputs.PaintEnvironment.GetValue(_target), _environment) ||
                    !object.ReferenceEquals(VoxelFrozenColumnInputs.PaintWorld.GetValue(_target), _cavesWorld) ||
                    _environment.enabled || _environment.multiThreadGeneration ||
                    !VoxelPlay4RuntimeWorldOwnership.Owns(_cavesWorld, _target) ||
                    !VoxelPlay4RuntimeWorldOwnership.Owns(_cavesWorld, _environment))
                    throw new InvalidOperationException("Captured Caves runtime target bindings changed.");
                RequireCavesWorldContext(_cavesInputs);
                RequireCavesNoRandom(_target.Steps);
                _cavesPolicy.RequireCapturedBackingStorage();
                if (HashCavesNumeric(null) != _cavesNumericHash)
                    throw new InvalidOperationException("Captured Caves runtime numeric operands changed.");
            }

            /// <summary>
            /// Called just before the commit point in InstallInitializedBiomeContext, after the
            /// last check that still needs the initial caves values.
            /// </summary>
            private void PrepareCavesTerminalEnable()
            {
                if (!_cavesInstalled) return;
                ClearCavesInitialValues();
            }

            /// <summary>
            /// Enables the policy's captured execution and then drops the source hash. From here
            /// on, caves are checked only by RequireCavesRuntime.
            /// </summary>
            private void EnableCavesAfterTerminal()
            {
                if (!_cavesInstalled) return;
                _cavesRuntimeEnabled = true;
                _cavesPolicy?.EnableCapturedExecution();
                _cavesSourceHash = null;
            }

            /// <summary>
            /// The caves world is kept until retirement. While caves are installed, grouped release
            /// waits until that reference has been cleared.
            /// </summary>
            private void RequireCavesRetired()
            {
                if (_cavesInstalled && _cavesWorld != null)
                    throw new InvalidOperationException("The adopted Caves world must finish destruction before grouped release.");
            }

            /// <summary>
            /// With clearMasks true, each bool mask is zeroed first. After that, the pool's own
            /// references are cleared and the pool is dropped.
            /// </summary>
            private void DropInitialCavesPool(bool clearMasks)
            {
                if (_cavesInitialPool == null) return;
                if (clearMasks)
                    foreach (bool[] mask in _cavesInitialPool)
                        if (mask != null) Array.Clear(mask, 0, mask.Length);
                Array.Clear(_cavesInitialPool, 0, _cavesInitialPool.Length);
                _cavesInitialPool = null;
            }

            private void ClearCavesInitialValues()
            {
                if (_cavesInitialOrder != null) { Array.Clear(_cavesInitialOrder, 0, _cavesInitialOrder.Length); _cavesInitialOrder = null; }
                if (_cavesAliasFirst != null) { Array.Clear(_cavesAliasFirst, 0, _cavesAliasFirst.Length); _cavesAliasFirst = null; }
            }

            /// <summary>
            /// Retires any pending policy that was never published, then resets the inputs, hashes
            /// and initial arrays to their empty state.
            /// </summary>
            private void ClearUnpublishedCaves()
            {
                _pendingCavesPolicy?.RetireCapturedStorage();
                _pendingCavesPolicy = null;
                DropInitialCavesPool(true);
                ClearCavesInitialValues();
                _cavesWorld = null;
                _cavesInputs = default(VoxelFrozenCavesInputs);
                _cavesSourceHash = null;
                _cavesNumericHash = null;
            }

            /// <summary>
            /// Runtime is disabled first. The policy is detached from the target at most once,
            /// because _cavesDetached guards the call. Its storage is retired after that, and
            /// unpublished state is cleared last.
            /// </summary>
            private void ClearRetiredCaves()
            {
                _cavesRuntimeEnabled = false;
                if (_cavesInstalled && !_cavesDetached)
                {
                    ((VoxelPlay4LayeredTerrainGenerator)(object)_target).ClearRetiredCapturedCaves(_cavesPolicy);
                    _cavesDetached = true;
                }
                _cavesPolicy?.RetireCapturedStorage();
                _cavesPolicy = null;
                ClearUnpublishedCaves();
            }

            /// <summary>
            /// Works in two modes that write the same fields in the same order. With expected set,
            /// it hashes the captured source. With null, it hashes the live target and also checks
            /// that the target still uses the staged step array, the tracked noise arrays and the
            /// staged moisture array by reference. Matching results therefore mean the live numeric
            /// state equals the captured one.
            /// </summary>
            private string HashCavesNumeric(VoxelFrozenColumnInputs expected)
            {
                bool captured = expected != null;
                StepData[] steps = captured ? expected._steps2D : _target.Steps;
                // Both modes reject graphs with more than 256 steps. Live mode also needs the
                // exact staged array and one tracked noise array per step.
                if (steps == null || steps.Length > 256 ||
                    (!captured && (!object.ReferenceEquals(steps, _steps) || _cavesStepNoise == null || _cavesStepNoise.Length != steps.Length)))
                    throw new InvalidOperationException("Captured Caves numeric graph identity changed.");
                using (CavesNumericWriter writer = new CavesNumericWriter())
                {
                    // A fixed header text starts every stream, so hashes are only comparable with
                    // streams that begin with the same header.
                    writer.Text("IxdeZa.CapturedCaves.NumericRuntime.v1");
                    KeyValuePair<FieldInfo, object>[] scalars = captured ? expected._scalars : _operands;
                    writer.Int(scalars.Length);
                    foreach (var scalar in scalars)
                    {
                        writer.Text(scalar.Key.Name);
                        // Live mode reads the field's current value from the target, so a change
                        // made through any setter shows up in the hash.
                        writer.Scalar(captured ? scalar.Value : scalar.Key.GetValue(_target));
                    }
                    writer.Int(steps.Length);
                    for (int i = 0; i < steps.Length; ++i)
                    {
                        StepData step = steps[i];
                        // Any texture or terrain asset reference rejects the graph in both modes.
                        // Live mode also requires each step's samples to be the tracked array.
                        if (!object.ReferenceEquals(step.noiseTexture, null) || !object.ReferenceEquals(step.terrainData, null) ||
                            !object.ReferenceEquals(step.lastTextureLoaded, null) || !object.ReferenceEquals(step.lastTerrainDataLoaded, null) ||
                            (!captured && !object.ReferenceEquals(step.noiseValues, _cavesStepNoise[i])))
                            throw new InvalidOperationException("Captured Caves numeric asset/sample identity changed.");
                        // Only captured mode normalizes inputs, so indices that point outside the
                        // graph hash as -1. inputIndex1 is left untouched for operations that use
                        // the implicit flow sentinel.
                        if (captured)
                        {
                            step.inputIndex0 = NormalizeCavesInput(step.inputIndex0, steps.Length);
                            if (!TerrainGraphStepRuntime.UsesImplicitFlowSentinel(step.operation))
                                step.inputIndex1 = NormalizeCavesInput(step.inputIndex1, steps.Length);
                        }
                        writer.Int(step.enabled ? 1 : 0);
                        writer.Int((int)step.operation);
                        writer.Float(step.frecuency);
                        writer.Float(step.offset.x);
                        writer.Float(step.offset.y);
                        writer.Float(step.noiseRangeMin);
                        writer.Float(step.noiseRangeMax);
                        writer.Int(step.octaves);
                        writer.Float(step.persistence);
                        writer.Float(step.lacunarity);
                        writer.Int(step.inputIndex0);
                        writer.Int(step.inputIndex1);
                        writer.Float(step.threshold);
                        writer.Float(step.thresholdShift);
                        writer.Float(step.thresholdParam);
                        writer.Float(step.param);
                        writer.Float(step.param2);
                        writer.Float(step.param3);
                        writer.Float(step.weight0);
                        writer.Float(step.weight1);
                        writer.Float(step.min);
                        writer.Float(step.max);
                        // Writes the samples together with the texture size recorded for the step.
                        writer.Samples(step.noiseValues, step.noiseTextureSize);
                    }
                    // In live mode the moisture array is read back by reflection and must be the
                    // same object as the staged clone.
                    float[] moisture = captured ? expected._moisture : (float[])CavesNumericMetadata.Moisture.GetValue(_target);
                    if (!captured && !object.ReferenceEquals(moisture, _moisture))
                        throw new InvalidOperationException("Captured Caves moisture identity changed.");
                    writer.Samples(moisture, captured ? expected._moistureSize : (int)CavesNumericMetadata.MoistureSize.GetValue(_target));
                    if (captured)
                    {
                        VoxelPostInit2DQueryCaches.Values caches = expected._paintNumericCaches;
                        writer.Float(caches.Sea);
                        writer.Float(caches.Beach);
                        writer.Float(caches.Inverse);
                        writer.Int(caches.Altitude);
                        writer.Int(caches.Moisture);
                        // Captured mode derives the moisture flag as Moisture >= 0, while live
                        // mode writes the target's stored bool. For example, caches.Moisture = -1
                        // writes 0, so a live target has to report false to match.
                        writer.Int(caches.Moisture >= 0 ? 1 : 0);
                    }
                    else
                    {
                        writer.Float((float)CavesNumericMetadata.Sea.GetValue(_target));
                        writer.Float((float)CavesNumericMetadata.Beach.GetValue(_target));
                        writer.Float((float)CavesNumericMetadata.Inverse.GetValue(_target));
                        writer.Int((int)CavesNumericMetadata.Altitude.GetValue(_target));
                        writer.Int((int)CavesNumericMetadata.MoistureTerminal.GetValue(_target));
                        writer.Int((bool)CavesNumericMetadata.UsesMoisture.GetValue(_target) ? 1 : 0);
                    }
                    return writer.Finish();
                }
            }

            /// <summary>
            /// Maps any index outside 0..count-1 to -1. With count = 5, the value 7 becomes -1, -3
            /// becomes -1, and 4 stays 4.
            /// </summary>
            private static int NormalizeCavesInput(int value, int count)
            {
                if (value < 0 || value >= count) return -1;
                return value;
            }

            /// <summary>
            /// Disabled Random steps are allowed. Only an enabled Random step, or a graph that is
            /// null or longer than 256 steps, throws.
            /// </summary>
            private static void RequireCavesNoRandom(StepData[] steps)
            {
                if (steps == null || steps.Length > 256)
                    throw new InvalidOperationException("Bounded Caves numeric graph required.");
                foreach (StepData step in steps)
                    if (step.enabled && step.operation == TerrainStepType.Random)
                        throw new InvalidOperationException("Captured present Caves does not admit enabled Random.");
            }

            private void ClearCavesNumericIdentities()
            {
                if (_cavesStepNoise != null)
                {
                    Array.Clear(_cavesStepNoise, 0, _cavesStepNoise.Length);
                    _cavesStepNoise = null;
                }
            }

            /// <summary>
            /// Looks up an instance field, public or non-public, on NativeZoneType and throws with
            /// the field name when the lookup returns null.
            /// </summary>
            private static FieldInfo NativeEntryField(string name)
            {
                return NativeZoneType.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    ?? throw new InvalidOperationException("Pinned underground entry field unavailable: " + name);
            }

            /// <summary>
            /// Everything is staged into a pending graph first, and the checks are repeated against
            /// the live target before the commit point. After the commit, the world's biomes, the
            /// rows' zones and tints, and the environment's tint, width, underground cache and
            /// cursor are overwritten. A failure before the commit rolls back the growth
            /// reservation and the pending graph. A failure after it marks the installation
            /// faulted.
            /// </summary>
            internal void InstallInitializedBiomeContext(VoxelFrozenColumnInputs source, VoxelPlay4WorldContentRegistry childRegistry, VoxelPlay4ChunkCodec codec)
            {
                RequireNativeContextWindow(source, childRegistry, codec); RequireNativeCacheShape();
                long zones = ValidateNativeContextBindings(source, childRegistry, codec);
                // The default biome adds one row: three ordered biomes plus a default gives 4.
                int rows = checked(source._biomes.Length + (source._defaultBiome == null ? 0 : 1));
                // Byte estimate added to _biomeGrowth. Example: 4 rows, 10 zone slots and 2
                // entries give StrataPolicyBytes + 256 + 1280 + 256, which is StrataPolicyBytes +
                // 1792.
                long entry = checked(StrataPolicyBytes + 64L * rows + 128L * zones + 128L * source._nativeContextEntries.Length);
                VoxelPlayEnvironment environment = _environment; WorldDefinition original = environment.world;
                // The ticket is disposed in the finally block on every path, whether or not the
                // commit happened.
                VoxelFrozenNativeSeedContext probe = null; IDisposable retained = _budget.ReserveAuthorityProof(1114112L);
                try
                {
                    // unchecked makes a negative seed reinterpret as uint instead of throwing. For
                    // example, -1 becomes 4294967295.
                    probe = VoxelFrozenNativeSeedContext.Capture(environment, unchecked((uint)original.seed));
                    RequireNativeProbe(source, probe); bool reserved = false, committed = false;
                    try
                    {
                        _biomeGrowth.Add(entry); reserved = true;
                        _pendingNativeContext = new NativeContextGraph(original, source._tint, source._fullTransitionWidth, source._nativeContextEnabled, source._fullInitialCursor);
                        NativeContextGraph graph = _pendingNativeContext;
                        if (_parentHeightExpected) graph.Codec = codec;
                        graph.Order = new BiomeDefinition[source._biomes.Length];
                        // Zones and Colors are indexed by installed row position, not by source
                        // order.
                        graph.Zones = new BiomeZone[_biomeCount][]; graph.Colors = new Color32[_biomeCount];

                        for (int i = 0; i < source._biomes.Length; ++i)
                        {
                            graph.Order[i] = FindContextRow(source._biomes[i], childRegistry, codec).Biome;
                        }
                        graph.Default = source._defaultBiome == null ? null : FindContextRow(source._defaultBiome, childRegistry, codec).Biome;

                        // Runs one step past the end so that i == Length handles the default role.
                        // A null default is skipped.
                        for (int i = 0; i <= source._biomes.Length; ++i)
                        {
                            BiomeInput role = i == source._biomes.Length ? source._defaultBiome : source._biomes[i];
                            if (role == null) continue;
                            var row = FindContextRow(role, childRegistry, codec);
                            int index = ContextRowIndex(row);
                            // If several roles map to the same row, only the first one copies its
                            // zones and tint. The zone array is cloned, so the source keeps its
                            // own array.
                            if (graph.Zones[index] == null) { graph.Zones[index] = (BiomeZone[])role.Zones.Clone(); graph.Colors[index] = role.Tint; }
                        }
                        // Each entry is built as a boxed struct. Its fields are set on the box,
                        // and SetValue then copies the box into the typed array.
                        graph.Cache = Array.CreateInstance(NativeZoneType, source._nativeContextEntries.Length);
                        for (int i = 0; i < source._nativeContextEntries.Length; ++i)
                        {
                            VoxelFrozenUndergroundZone underground = source._nativeContextEntries[i];
                            object native = Activator.CreateInstance(NativeZoneType);
                            NativeZoneYMin.SetValue(native, underground.YMin); NativeZoneYMax.SetValue(native, underground.YMax);
                            NativeZoneWetMin.SetValue(native, underground.MoistureMin); NativeZoneWetMax.SetValue(native, underground.MoistureMax);
                            NativeZoneBiome.SetValue(native, graph.Order[underground.BiomeIndex]); NativeZoneIndex.SetValue(native, underground.BiomeIndex);
                            graph.Cache.SetValue(native, i);
                        }
                        // The re-checks below run after all staging, so the commit sees the
                        // current state of the target and world.
                        StageParentHeight(source, graph);
                        // Validate against the live target/world that will become
                        // referenceable, not only the pre-copy owner captured at Apply.
                        RequireNativeContextWindow(source, childRegistry, codec);
                        ValidateNativeContextBindings(source, childRegistry, codec);
                        RequireStagedParentHeight(source);
                        RequireNativeProbe(source, probe);
                        // Must come after the last RequireNativeContextWindow call above, because
                        // it nulls the initial caves values that RequireInstalledCavesCurrent
                        // compares.
                        PrepareCavesTerminalEnable();
                        // Commit point. Native preparation is now closed, so RequireMaterialWindow
                        // rejects every later material or role stage.
                        _nativeContext = graph; _pendingNativeContext = null; _nativePreparationClosed = true; graph.MayReference = true; committed = true;
                        original.biomes = graph.Order; original.defaultBiome = graph.Default;

                        for (int i = 0; i < _biomeCount; ++i) if (graph.Zones[i] != null) { _biomeRows[i].Biome.zones = graph.Zones[i]; _biomeRows[i].Biome.terrainTintColor = graph.Colors[i]; }
                        environment.enableBiomeTinting = graph.Tint; environment.biomeTransitionWidth = graph.Width;
                        NativeZones.SetValue(environment, graph.Cache); environment.hasUndergroundZones = graph.Enabled;
                        // The cursor is written only when tint is off, which matches the baseline
                        // check in RequireNativeContextWindow.
                        if (!graph.Tint) BiomeHistoryCursor.SetValue(null, graph.Cursor.Value);
                        AdoptParentHeight(); EnableCavesAfterTerminal(); EnableSkyAfterTerminal();
                    }
                    catch (Exception fault)
                    {
                        // After the commit there is no rollback. Before the reservation there is
                        // nothing to undo. Otherwise the staged parent height, the pending graph
                        // and the reservation are undone, and if that cleanup itself throws, the
                        // installation is marked faulted and both exceptions are reported
                        // together.
                        if (committed) { _materialFaulted = true; throw; }
                        if (!reserved) throw;
                        try
                        {
                            CancelPendingParentHeight(); _pendingNativeContext?.Clear();
                            _biomeGrowth.Remove(entry); _pendingNativeContext = null;
                        }
                        catch (Exception cleanup) { _materialFaulted = true; throw new AggregateException("Native context staging retained cleanup ownership.", fault, cleanup); }
                        throw;
                    }
                }
                finally { probe = null; retained.Dispose(); }
            }

            /// <summary>
            /// The cache field must be a one-dimensional array. Its element type must be a value
            /// type with that exact full name and exactly six instance fields, and each reflected
            /// field must have the expected type before boxed entries are built from it.
            /// </summary>
            private static void RequireNativeCacheShape()
            {
                if (!NativeZones.FieldType.IsArray || NativeZones.FieldType.GetArrayRank() != 1 || NativeZoneType == null || !NativeZoneType.IsValueType ||
                    NativeZoneType.FullName != "VoxelPlay.VoxelPlayEnvironment+UndergroundZoneEntry" || NativeZoneType.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Length != 6 ||
                    NativeZoneYMin.FieldType != typeof(float) || NativeZoneYMax.FieldType != typeof(float) || NativeZoneWetMin.FieldType != typeof(float) ||
                    NativeZoneWetMax.FieldType != typeof(float) || NativeZoneBiome.FieldType != typeof(BiomeDefinition) || NativeZoneIndex.FieldType != typeof(int))
                    throw new InvalidOperationException("Pinned native underground cache shape is unsupported.");
            }
            /// <summary>
            /// The probe must still be bound and read-only. Both the target's seed and the probe's
            /// context hash must equal the values captured in the source.
            /// </summary>
            private void RequireNativeProbe(VoxelFrozenColumnInputs source, VoxelFrozenNativeSeedContext probe)
            {
                probe.RequireBoundCurrentReadOnly();
                if (_environment.world.seed != source._nativeContextWorldSeed || probe.ContextHash != source._nativeContextSeedContextHash)
                    throw new InvalidOperationException("Target native procedural seed differs from the captured context.");
            }

            /// <summary>
            /// Adds the current-state checks for any strata, sky or caves installs to the material
            /// window. It then requires the same live source, both earlier stages complete, a world
            /// that owns itself, the captured seed, and, when tint is off, a static cursor
            /// unchanged since Stage.
            /// </summary>
            private void RequireNativeContextWindow(VoxelFrozenColumnInputs source, VoxelPlay4WorldContentRegistry registry, VoxelPlay4ChunkCodec codec)
            {
                RequireMaterialWindow();
                if (_strataInstalled) RequireInstalledStrataCurrent(registry, codec);
                if (_skyInstalled) RequireInstalledSkyCurrent();
                if (_cavesInstalled) RequireInstalledCavesCurrent(source);
                if (source == null || registry == null || codec == null || _nativeSource == null || !object.ReferenceEquals(_nativeSource.Target, source)) throw new InvalidOperationException("Exact still-live numeric source snapshot required.");
                source.RequireNativeBiomeContextOpen();
                WorldDefinition target = _environment.world;
                if (!_materialOperandsInstalled || !_terrainRolesInstalled || _biomeGrowth == null || _biomeCount < 1 || !VoxelPlay4RuntimeWorldOwnership.Owns(target, target) ||
                    target.seed != source._nativeContextWorldSeed || (!source._tint && (int)BiomeHistoryCursor.GetValue(null) != _nativeTargetHistoryBaseline))
                    throw new InvalidOperationException("Native biome context requires completed stages and an owned pristine world.");
            }

            /// <summary>
            /// Enforces the bounds: 1 to 256 biomes, at most 4096 native entries and at most 4096
            /// zone slots, a finite transition width, and BiomeZone no larger than 64 bytes. When
            /// tint is off, the initial cursor must be non-negative and, after adding
            /// StrataPolicyBytes per biome, must still fit in an int.
            /// </summary>
            private long ValidateNativeContextBindings(VoxelFrozenColumnInputs source, VoxelPlay4WorldContentRegistry registry, VoxelPlay4ChunkCodec codec)
            {
                if (source._biomes == null || source._biomes.Length < 1 || source._biomes.Length > 256 ||
                    _biomeCount > MaximumInstalledBiomes || source._nativeContextEntries == null || source._nativeContextEntries.Length > 4096 ||
                    !NativeFinite(source._fullTransitionWidth) || UnsafeUtility.SizeOf<BiomeZone>() > 64)
                    throw new InvalidOperationException("Native biome context exceeds its storage or scalar bounds.");
                if (!source._tint)
                {
                    if (!source._fullInitialCursor.HasValue || source._fullInitialCursor.Value < 0 || checked(source._fullInitialCursor.Value + StrataPolicyBytes * source._biomes.Length) > int.MaxValue)
                        throw new InvalidOperationException("Native biome cursor exceeds its bounded lifetime.");
                }
                long zoneSlots = 0;
                for (int i = 0; i <= source._biomes.Length; ++i)
                {
                    BiomeInput role = i == source._biomes.Length ? source._defaultBiome : source._biomes[i];
                    // Only the default role may be null. A null ordered role throws.
                    if (role == null) { if (i != source._biomes.Length) throw new InvalidOperationException("Null ordered biome role."); continue; }
                    FindContextRow(role, registry, codec);
                    // Only earlier roles are compared, and the same descriptor object may appear
                    // more than once. Two different descriptors with one key throw.
                    for (int j = 0; j < i; ++j) { BiomeInput previous = source._biomes[j]; if (previous.Key == role.Key && !object.ReferenceEquals(previous, role)) throw new InvalidOperationException("Distinct source descriptors share a biome key."); }
                    if (role.Zones == null) throw new InvalidOperationException("Captured zone storage required.");
                    zoneSlots = checked(zoneSlots + role.Zones.Length);
                    // Zones must not already reference a biome, and all six bounds must be finite.
                    foreach (BiomeZone zone in role.Zones)
                        if (zone.biome != null || !NativeFinite(zone.altitudeMin) || !NativeFinite(zone.altitudeMax) || !NativeFinite(zone.moistureMin) || !NativeFinite(zone.moistureMax) || !NativeFinite(zone.temperatureMin) || !NativeFinite(zone.temperatureMax)) throw new InvalidOperationException("Sanitized finite source zones required.");
                }
                if (zoneSlots > 4096) throw new InvalidOperationException("Too many native biome zone slots.");
                foreach (VoxelFrozenUndergroundZone entry in source._nativeContextEntries) source.ValidateNativeEntry(entry);
                // The total slot count is returned and feeds the byte estimate in
                // InstallInitializedBiomeContext.
                return zoneSlots;
            }

            /// <summary>
            /// Resolves the expected biome for the key, then returns the first installed row whose
            /// key matches, whose biome is that exact object and whose rows may be referenced.
            /// </summary>
            private BiomeRows FindContextRow(BiomeInput role, VoxelPlay4WorldContentRegistry registry, VoxelPlay4ChunkCodec codec)
            {
                BiomeDefinition expected = ResolvePassiveBiome(role.Key, registry, codec);
                for (int i = 0; i < _biomeCount; ++i)
                    if (_biomeRows[i].Key == role.Key && object.ReferenceEquals(_biomeRows[i].Biome, expected) && _biomeRows[i].MayReferenceRows) return _biomeRows[i];
                throw new InvalidOperationException("Every captured biome role requires its exact installed row node.");
            }
            /// <summary>
            /// Finds the row by reference. The position it returns indexes graph.Zones and
            /// graph.Colors.
            /// </summary>
            private int ContextRowIndex(BiomeRows row) { for (int i = 0; i < _biomeCount; ++i) if (object.ReferenceEquals(_biomeRows[i], row)) return i; throw new InvalidOperationException("Installed row inventory changed."); }
            /// <summary>
            /// Throws only after commit, while the committed graph still holds its original world
            /// reference.
            /// </summary>
            private void RequireNativeContextRetired() { if (_nativeContext != null && _nativeContext.MayReference && _nativeContext.World != null) throw new InvalidOperationException("The original world must finish Unity destruction before native context storage release."); }
            /// <summary>
            /// Clears both the committed graph and any pending one, and tolerates either being
            /// null.
            /// </summary>
            private void ClearNativeContextGraphs() { _nativeContext?.Clear(); _pendingNativeContext?.Clear(); }
            /// <summary>
            /// True from the start of Apply onward. Release uses it to decide whether a retirement
            /// proof is needed.
            /// </summary>
            internal bool MayReferenceCopies => _mayReferenceCopies;
        }
    }
}
