/*
 * Checks every planned static-model target against immutable prepared inputs, then reads back its
 * live mesh, renderer, material and transform state, and returns one observation per target in
 * plan order. Capture makes three passes: it resolves and budgets every target, then re-reads each
 * live source mesh and its retained colors, then gathers samples and checks each output mesh
 * against an independent color oracle. All size and memory bounds are enforced before any readback
 * that allocates copies in proportion to mesh size. Floats are compared as hex bit strings, so
 * every pose check demands exact bit equality.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering;
using VoxelPlay;
using IxdeZa.Integrations.VoxelPlay4;

namespace IxdeZa.Bootstrap
{
    /// <summary>Captures the minimum predicted target state.</summary>
    public static class IxdeZaStaticModelObservations
    {
        /// <summary>
        /// Upper bound on the plan's target count, checked before any per-target work.
        /// </summary>
        private const int MaximumInstances = 4096;
        /// <summary>
        /// Equals MaximumInstances × 27, because each target contributes exactly 27 samples: 4096 ×
        /// 27 = 110592.
        /// </summary>
        private const long MaximumSamples = 110592L;
        /// <summary>
        /// Aggregate vertex bound summed over all targets' output meshes.
        /// </summary>
        private const long MaximumExpandedVertices = 1048576L;
        /// <summary>
        /// Aggregate index bound, three times the aggregate vertex bound (3 × 1048576 = 3145728).
        /// </summary>
        private const long MaximumExpandedIndices = 3145728L;
        /// <summary>
        /// Per-mesh bounds enforced inside PreflightMesh, separate from the aggregate totals above.
        /// </summary>
        private const int MaximumMeshVertices = 100000;
        private const long MaximumMeshIndices = 300000L;
        /// <summary>
        /// Aggregate estimated artifact size (32 MiB); the retained-memory bound below is twice
        /// this (64 MiB).
        /// </summary>
        private const long MaximumArtifactBytes = 33554432L;
        private const long MaximumRetainedBytes = 67108864L;
        /// <summary>
        /// Includes non-public members, so reflection can reach Renderer.GetMaterialCount and the
        /// environment's pool fields.
        /// </summary>
        private const BindingFlags InstanceMembers = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
        /// <summary>
        /// Fixed per-target overheads added on top of the mesh-derived estimates; the retained
        /// reserve is 7552 + 1728 = 9280 bytes.
        /// </summary>
        private const long TargetArtifactReserve = 7552L;
        private const long TargetRetainedReserve = TargetArtifactReserve + 1728L;

        /// <summary>Validates live placeholders and captures fresh mesh/render readbacks for all predicted targets.</summary>
        public static StaticModelTargetObservation[] Capture(
            StaticModelReplayContext context,
            StaticModelGatherPlan plan
        )
        {
            if (context == null)
                throw new ArgumentNullException("context");
            if (plan == null)
                throw new ArgumentNullException("plan");
            // A context with no environment, no expected model inputs or no expected render inputs
            // fails before the plan is touched.
            if (context.Environment == null ||
                context.ExpectedInputs?.Model == null || context.ExpectedInputs.Render == null)
            {
                throw new InvalidDataException(
                    "Static-model observation requires a complete replay context."
                );
            }
            // The count is widened to long and checked before multiplying, so the product cannot
            // overflow; 4096 targets give exactly 110592 samples and pass, while 4097 fail the
            // first clause.
            if (plan.OrderedTargets.Count > MaximumInstances ||
                checked(plan.OrderedTargets.Count * 27L) > MaximumSamples)
            {
                throw new InvalidDataException("Static-model observation target or sample bounds exceeded.");
            }
            // Plan-level validation runs before any target is resolved, so each later per-target
            // lookup can assume the plan itself is admissible.
            IxdeZaStaticModelPublicationGuard.ValidatePlan(context, plan);
            // Slots line up with plan order; the gather result is later matched against them by
            // index.
            TargetCapture[] captures = new TargetCapture[plan.OrderedTargets.Count];
            HashSet<StaticModelTargetId> targets = new HashSet<StaticModelTargetId>();
            long vertices = 0L;
            long indices = 0L;
            long artifactBytes = 0L;
            long retainedBytes = 0L;
            for (int index = 0; index < plan.OrderedTargets.Count; index++)
            {
                StaticModelGatherTarget plannedTarget = plan.OrderedTargets[index];
                // HashSet.Add returns false on a repeated Id, so any duplicate target fails here,
                // as does a null entry.
                if (plannedTarget == null || !targets.Add(plannedTarget.Id))
                    throw new InvalidDataException("Static-model plan contains a null or duplicate target.");
                // ResolveTarget throws on the first structural mismatch, so a capture is only ever
                // built for a fully consistent target.
                TargetCapture capture = ResolveTarget(context, plannedTarget);
                // The output mesh (the instance's mesh) and the live source mesh (the template's
                // mesh) are both preflighted against the same immutable source metadata.
                MeshBudget budget = PreflightMesh(capture.OutputMesh, capture.SourceMesh);
                MeshBudget liveBudget = PreflightMesh(capture.LiveSourceMesh, capture.SourceMesh);
                // Bound the complete isolated oracle and retained adapter state before
                // gather readback or artifact serialization can allocate proportional copies.
                vertices = checked(vertices + budget.Vertices);
                // Running totals use checked arithmetic, so an overflow surfaces as an exception
                // rather than a wrapped value that could pass the bound.
                indices = checked(indices + budget.Indices);
                artifactBytes = checked(artifactBytes + budget.ArtifactBytes + TargetArtifactReserve);
                // Retained bytes are tested inside AddRetainedBytesWithinLimit as each target is
                // added; the vertex, index and artifact totals are tested just below.
                retainedBytes = AddRetainedBytesWithinLimit(
                    retainedBytes,
                    checked(
                        budget.RetainedBytes +
                        liveBudget.RetainedBytes +
                        EstimateSourceAndOracleRetained(capture.SourceMesh, budget.Vertices) +
                        AddSourceCopyRetainedBytes(capture.SourceMesh) +
                        TargetRetainedReserve
                    )
                );
                // These are sums across targets; for example, ten targets of 100000 vertices total
                // 1000000 and pass, but an eleventh brings the total to 1100000 and exceeds
                // 1048576.
                if (vertices > MaximumExpandedVertices || indices > MaximumExpandedIndices)
                    throw new InvalidDataException("Expanded observed mesh totals exceed the M4 vertex or index bound.");
                if (artifactBytes > MaximumArtifactBytes)
                {
                    throw new InvalidDataException(
                        "Static-model observations exceed aggregate artifact or retained-memory bounds before stream allocation."
                    );
                }
                // MeshBudget is set here rather than in the TargetCapture constructor, because it
                // is only known once preflight has run.
                capture.MeshBudget = budget;
                captures[index] = capture;
            }
            // This second pass starts only after every target has resolved and fits the budget, so
            // an oversized plan never triggers full mesh readback.
            foreach (TargetCapture capture in captures)
            {
                // The template mesh is read back now and compared field by field, so an edit to
                // the shared source after preparation is caught.
                StaticModelMeshContent liveSource = IxdeZaStaticModelAssets.CaptureMeshForObservation(capture.LiveSourceMesh);
                if (!SameMeshContent(capture.SourceMesh, liveSource))
                    throw new InvalidDataException("Target placeholder's live source mesh differs from immutable inputs.");
                // The placeholder's retained colors must byte-match the immutable Color stream, or
                // must be absent.
                if (!SourceColorsMatch(capture.SourceMesh, capture.OriginalColors32))
                    throw new InvalidDataException("Target placeholder's retained source colors differ from immutable inputs.");
            }

            // Gathering independently resolves each plan target from its immutable
            // chunk coordinate; any added/removed resident instance has already
            // failed the exact preceding target-set validation.
            IReadOnlyList<StaticModelCellSample[]> samples =
                IxdeZaStaticModelGather.ReadSamplesForValidatedPlan(context, plan);
            // Samples are matched to captures by position, so any difference in count would
            // misalign targets and their samples.
            if (samples.Count != captures.Length)
                throw new InvalidDataException("Gather returned an unexpected target sample count.");

            StaticModelTargetObservation[] observed =
                new StaticModelTargetObservation[captures.Length];
            // Third pass: samples are validated, then output mesh content is read back and checked
            // for each target in plan order.
            for (int index = 0; index < captures.Length; index++)
            {
                TargetCapture capture = captures[index];
                StaticModelCellSample[] targetSamples = samples[index];
                ValidateSamples(capture.Target, targetSamples);
                // The output mesh is read back only after its samples have passed validation,
                // because the color oracle consumes those samples.
                StaticModelMeshContent outputMesh =
                    IxdeZaStaticModelAssets.CaptureMeshForObservation(capture.OutputMesh);
                ValidateMeshOutput(capture, targetSamples, outputMesh);
                // Every float field is stored as hex bit strings; NativeBakeRotation is the
                // placeholder's world rotation captured during ResolveTarget.
                observed[index] = new StaticModelTargetObservation(
                    capture.Target.Id,
                    FloatBits(capture.Observed.Position),
                    FloatBits(capture.Observed.Rotation),
                    FloatBits(capture.Observed.NativeBakeRotation),
                    FloatBits(capture.Observed.Scale),
                    GatherCenterBits(capture.Target),
                    targetSamples,
                    outputMesh,
                    capture.MaterialIdentities,
                    capture.ExpectedModel.Node.ComponentTypes,
                    true
                );
            }
            return observed;
        }

        /// <summary>
        /// Walks from the stable key to the prepared model, reference, binding, placeholder and
        /// live instance, demanding reference-equal links at each step, and captures what the later
        /// passes need.
        /// </summary>
        private static TargetCapture ResolveTarget(
            StaticModelReplayContext context,
            StaticModelGatherTarget target
        )
        {
            // A missing model definition for the key is treated as a data error, not as a target
            // to skip.
            StaticModelDefinition expectedModel =
                IxdeZaStaticModelPublicationGuard.FindModel(context, target.Id.StableKey);
            if (expectedModel == null)
                throw new InvalidDataException("Target has no prepared model input: " + target.Id.StableKey);
            // Null rows are skipped, and keys are matched ordinally; zero matches and multiple
            // matches both fail below.
            StaticModelPreparedModelReference[] references = context.PreparedReferences
	            .Where(
                    delegate(StaticModelPreparedModelReference row)
                    {
                        return row != null &&
                               string.Equals(row.Key, target.Id.StableKey, StringComparison.Ordinal);
                    }
                )
	            .ToArray();
            if (references.Length != 1)
                throw new InvalidDataException("Target does not have exactly one prepared model reference.");
            StaticModelPreparedModelReference reference = references[0];
            // The definition's model and prefab must both be the very GameObject held by the
            // reference, not just an equal-looking copy.
            if (reference.Definition == null || reference.Model == null ||
                !ReferenceEquals(reference.Definition.model, reference.Model) ||
                !ReferenceEquals(reference.Definition.prefab, reference.Model))
            {
                throw new InvalidDataException(
                    "Prepared model/prefab reference changed for target " + target.Id.StableKey + "."
                );
            }
            // Any exception while resolving a binding's content key counts as a non-match, so a
            // broken binding is filtered out rather than aborting the filter.
            VoxelPlay4Binding[] bindings = context.Bindings
	            .Where(
                    delegate(VoxelPlay4Binding binding)
                    {
                        try
                        {
                            IxdeZa.Core.Content.ContentKey key =
                                context.Content.GetDeclaration(binding.Content).Key;
                            return key.Value == target.Id.StableKey;
                        }
                        catch
                        {
                            return false;
                        }
                    }
                )
	            .ToArray();
            // Exactly one binding must carry the key, and its Definition must be the same object
            // as the prepared reference's Definition.
            if (bindings.Length != 1 || !ReferenceEquals(bindings[0].Definition, reference.Definition))
                throw new InvalidDataException("Target binding does not resolve to its prepared definition.");
            // The catalog identity of the model GameObject must equal the immutable model identity
            // string exactly.
            if (!string.Equals(
                    context.ReferenceCatalog.Resolve(reference.Model),
                    expectedModel.ModelIdentity,
                    StringComparison.Ordinal))
            {
                throw new InvalidDataException("Prepared target template identity differs from immutable model inputs.");
            }

            GameObject sourceModel = reference.Model;
            // The prepared template itself must have the exact root shape; the live instance is
            // checked against the same node later.
            RequireExactRoot(sourceModel, expectedModel.Node, "prepared source model");
            MeshFilter sourceFilter = sourceModel.GetComponent<MeshFilter>();
            MeshRenderer sourceRenderer = sourceModel.GetComponent<MeshRenderer>();
            // The template's shared mesh identity must match the immutable mesh identity; this is
            // also the mesh later used as LiveSourceMesh.
            if (sourceFilter == null || sourceFilter.sharedMesh == null || sourceRenderer == null ||
                !string.Equals(
                    context.ReferenceCatalog.Resolve(sourceFilter.sharedMesh),
                    expectedModel.MeshIdentity,
                    StringComparison.Ordinal))
            {
                throw new InvalidDataException("Prepared source mesh reference differs from immutable model inputs.");
            }
            StaticModelMeshContent sourceMesh =
                IxdeZaStaticModelPublicationGuard.FindSourceMesh(context, expectedModel);
            Material[] sourceMaterials;
            // Material references collected here are compared slot by slot with the instance's
            // materials further down.
            ValidateMaterialSlots(
                context,
                sourceRenderer,
                expectedModel.MaterialIdentities,
                out sourceMaterials
            );

            VoxelPlaceholder placeholder =
                IxdeZaStaticModelPublicationGuard.FindPlaceholder(context.Environment, target);
            // The placeholder must sit in the one resident chunk whose coordinate matches the
            // target and be parented directly under that chunk's transform; a null chunk from
            // FindTargetChunk fails the reference check.
            if (placeholder == null || placeholder.chunk == null || placeholder.voxelIndex != target.Id.VoxelIndex ||
                !ReferenceEquals(placeholder.chunk, FindTargetChunk(context.Environment, target)) ||
                placeholder.transform.parent != placeholder.chunk.transform)
            {
                throw new InvalidDataException(
                    "Target placeholder is missing or does not belong to its admitted resident cell."
                );
            }
            // Also validates the placeholder's local pose, and returns the world-scale bit pattern
            // the instance must report.
            string[] expectedWorldScaleBits = RequireExactNativeHierarchy(
                context,
                target,
                reference.Definition,
                placeholder
            );
            // Only a shared-template placeholder that has a live instance is accepted; a dedicated
            // model fails here.
            if (placeholder.dedicatedModel ||
                !ReferenceEquals(placeholder.modelTemplate, reference.Model) ||
                placeholder.modelInstance == null)
            {
                throw new InvalidDataException(
                    "Target placeholder has an unexpected template, dedicated model, or missing instance."
                );
            }
            GameObject instance = placeholder.modelInstance;
            // The instance must be active, parented directly to the placeholder, and have no
            // children.
            if (!instance.activeSelf || !instance.activeInHierarchy ||
                instance.transform.parent != placeholder.transform ||
                instance.transform.childCount != 0)
            {
                throw new InvalidDataException(
                    "Target model instance is inactive or has an unexpected parent or child hierarchy."
                );
            }
            RequireExactRoot(instance, expectedModel.Node, "target model instance");
            MeshFilter instanceFilter = instance.GetComponent<MeshFilter>();
            MeshRenderer instanceRenderer = instance.GetComponent<MeshRenderer>();
            if (instanceFilter == null || instanceRenderer == null || !instanceRenderer.enabled)
            {
                throw new InvalidDataException(
                    "Target renderer is missing or disabled although the model object is active."
                );
            }
            // Exactly one part is allowed: its filter is the instance's filter and its
            // originalMesh is the template mesh, which ties output mesh and source mesh to this
            // target.
            if (placeholder.parts == null || placeholder.parts.Length != 1 ||
                !ReferenceEquals(placeholder.parts[0].meshFilter, instanceFilter) ||
                !ReferenceEquals(placeholder.parts[0].originalMesh, sourceFilter.sharedMesh))
            {
                throw new InvalidDataException(
                    "Target placeholder does not retain the exact single source/output mesh part."
                );
            }
            // May be null when no colors were retained; when present, the count must equal the
            // immutable Color stream's count.
            Color32[] colors =
                placeholder.parts[0].originalColors32;
            StaticModelStream liveColors = sourceMesh.Streams
                .SingleOrDefault(delegate(StaticModelStream row) { return row.Semantic == "Color"; });
            if (colors != null &&
                (liveColors == null || !liveColors.Present || liveColors.Count != colors.Length))
            {
                throw new InvalidDataException(
                    "Target placeholder's retained source color count differs from immutable inputs."
                );
            }
            // The placeholder must own exactly one renderer, and it must be the instance's
            // renderer.
            if (placeholder.modelMeshRenderers == null || placeholder.modelMeshRenderers.Length != 1 ||
                !ReferenceEquals(placeholder.modelMeshRenderers[0], instanceRenderer))
            {
                throw new InvalidDataException(
                    "Target placeholder renderer ownership is not the exact one-part model renderer."
                );
            }

            // The placeholder's world rotation is passed through as the bake rotation that the
            // color oracle later uses.
            CapturedTransform observed = CaptureAndValidateModelTransform(
                instance.transform,
                target,
                expectedModel.Node,
                placeholder.transform.rotation,
                expectedWorldScaleBits
            );
            Material[] instanceMaterials;
            ValidateMaterialSlots(
                context,
                instanceRenderer,
                expectedModel.MaterialIdentities,
                out instanceMaterials
            );
            // Beyond identity strings matching, the instance must use the very same Material
            // objects as the prepared template, slot for slot.
            if (sourceMaterials.Length != instanceMaterials.Length)
                throw new InvalidDataException("Target renderer material slot count differs from its prepared model.");
            for (int materialIndex = 0; materialIndex < sourceMaterials.Length; materialIndex++)
            {
                if (!ReferenceEquals(sourceMaterials[materialIndex], instanceMaterials[materialIndex]))
                    throw new InvalidDataException("Target renderer material reference differs from the prepared model slot.");
            }
            // MaterialIdentities is copied to a fresh array, so the observation does not share the
            // expected model's list.
            return new TargetCapture(
                target,
                expectedModel,
                sourceMesh,
                colors,
                sourceFilter.sharedMesh,
                instanceFilter.sharedMesh,
                expectedModel.MaterialIdentities.ToArray(),
                observed
            );
        }

        /// <summary>
        /// Expected placeholder local rotation bits (x, y, z, w) for each of the four allowed
        /// texture rotations, compared as exact strings.
        /// </summary>
        private static readonly string[] Turn0LocalRotationBits =
        {"00000000", "00000000", "00000000", "3f800000"};
        private static readonly string[] Turn90LocalRotationBits =
        {"00000000", "3f3504f4", "00000000", "3f3504f4"};
        private static readonly string[] Turn180LocalRotationBits =
        {"00000000", "3f800000", "00000000", "b33bbd2e"};
        private static readonly string[] Turn270LocalRotationBits =
        {"00000000", "3f3504f4", "00000000", "bf3504f4"};
        /// <summary>
        /// Used as the world scale expected for 0 and 180 turns, the required definition scale, and
        /// the required model root local scale.
        /// </summary>
        private static readonly string[] UnitScaleBits =
        {"3f800000", "3f800000", "3f800000"};
        /// <summary>
        /// Expected instance world-scale bits for 90 and 270 turns; the x and z entries differ from
        /// UnitScaleBits.
        /// </summary>
        private static readonly string[] QuarterTurnWorldScaleBits =
        {"3f800002", "3f800000", "3f800002"};

        /// <summary>
        /// Recomputes the placeholder's local pose from the voxel's definition, texture rotation
        /// and cell position, requires bit-exact agreement, and returns the expected instance
        /// world-scale bits.
        /// </summary>
        private static string[] RequireExactNativeHierarchy(
            StaticModelReplayContext context,
            StaticModelGatherTarget target,
            VoxelDefinition definition,
            VoxelPlaceholder placeholder
        )
        {
            VoxelChunk chunk = placeholder.chunk;
            IxdeZaStaticModelGather.RequireIdentityChunkHierarchy(chunk);
            // The chunk's published double-precision position, narrowed to float, must bit-match
            // its transform position.
            Vector3 chunkWorldPosition = (Vector3)chunk.position;
            if (!FloatBits(chunk.transform.position)
                .SequenceEqual(FloatBits(chunkWorldPosition), StringComparer.Ordinal))
            {
                throw new InvalidDataException(
                    "Target chunk world position differs from its published chunk position."
                );
            }
            // A voxel index outside the chunk's voxel array, or a missing array, fails before
            // indexing.
            if (chunk.voxels == null || placeholder.voxelIndex < 0 ||
                placeholder.voxelIndex >= chunk.voxels.Length)
            {
                throw new InvalidDataException("Target placeholder does not resolve to a resident voxel.");
            }
            Voxel voxel = chunk.voxels[placeholder.voxelIndex];
            // The resident voxel's type index must equal the bound definition's index.
            if (definition == null || voxel.typeIndex != definition.index)
            {
                throw new InvalidDataException(
                    "Target placeholder voxel definition differs from its prepared binding."
                );
            }
            Vector3d cellPosition =
                context.Environment.GetVoxelPosition(chunk, placeholder.voxelIndex);
            float textureRotation = voxel.GetTextureRotationDegrees();
            // The rotation and scale tables are exact bit patterns for one pinned engine version
            // string, so any other runtime version is rejected.
            if (!string.Equals(UnityEngine.Application.unityVersion, "6000.6.4f1", StringComparison.Ordinal))
            {
                throw new InvalidDataException(
                    "Pinned static-model transform readback is unsupported on Unity " +
                    UnityEngine.Application.unityVersion + "."
                );
            }
            string[] expectedLocalRotationBits;
            string[] expectedWorldScaleBits;
            // Matching uses exact float equality; a rotation such as 45 falls through to the
            // throw.
            if (textureRotation == 0f)
            {
                expectedLocalRotationBits = Turn0LocalRotationBits;
                expectedWorldScaleBits = UnitScaleBits;
            }
            else if (textureRotation == 90f)
            {
                expectedLocalRotationBits = Turn90LocalRotationBits;
                expectedWorldScaleBits = QuarterTurnWorldScaleBits;
            }
            else if (textureRotation == 180f)
            {
                expectedLocalRotationBits = Turn180LocalRotationBits;
                expectedWorldScaleBits = UnitScaleBits;
            }
            else if (textureRotation == 270f)
            {
                expectedLocalRotationBits = Turn270LocalRotationBits;
                expectedWorldScaleBits = QuarterTurnWorldScaleBits;
            }
            else
            {
                throw new InvalidDataException(
                    "Static-model texture rotation is outside the pinned four-turn readback table."
                );
            }
            // A zero turn uses identity and adds the offset unrotated, so no rotated offset can
            // differ from the plain one by rounding.
            Quaternion textureQuarterTurn = textureRotation == 0f
                ? Quaternion.identity
                : Quaternion.Euler(0f, textureRotation, 0f);
            // The definition's offset at this cell position, rotated by the quarter turn when
            // nonzero, is added to the voxel's in-chunk position to give the expected local
            // position.
            Vector3 offsetIndex = definition.GetOffset(cellPosition);
            Vector3 indexPosition =
                context.Environment.GetVoxelChunkPosition(placeholder.voxelIndex);
            indexPosition += textureRotation == 0f
                ? offsetIndex
                : textureQuarterTurn * offsetIndex;
            Transform root = placeholder.transform;
            // The target's raw scale bits must equal the definition's scale bits.
            if (!FloatBits(definition.scale).SequenceEqual(target.ScaleBits, StringComparer.Ordinal))
            {
                throw new InvalidDataException(
                    "Raw M3 target scale differs from the admitted native definition scale."
                );
            }
            // Local position, rotation and scale must all match bitwise, and the definition scale
            // must itself be unit scale; the error text lists actual against expected bits.
            if (!FloatBits(root.localPosition).SequenceEqual(FloatBits(indexPosition), StringComparer.Ordinal) ||
                !FloatBits(root.localRotation).SequenceEqual(expectedLocalRotationBits, StringComparer.Ordinal) ||
                !FloatBits(root.localScale).SequenceEqual(FloatBits(definition.scale), StringComparer.Ordinal) ||
                !FloatBits(definition.scale).SequenceEqual(UnitScaleBits, StringComparer.Ordinal))
            {
                throw new InvalidDataException(
                    "Target placeholder local pose differs from the " +
                    "pinned native transform setter inputs: position " +
                    string.Join(",", FloatBits(root.localPosition)) +
                    " expected " + string.Join(",", FloatBits(indexPosition)) +
                    "; rotation " + string.Join(",", FloatBits(root.localRotation)) +
                    " expected " + string.Join(",", expectedLocalRotationBits) +
                    "; scale " + string.Join(",", FloatBits(root.localScale)) +
                    " expected " + string.Join(",", FloatBits(definition.scale))
                );
            }
            return expectedWorldScaleBits;
        }

        /// <summary>
        /// Requires a childless root with exactly three components whose sorted type names equal
        /// the expected census, plus exact local pose, layer, active flag and renderer settings.
        /// </summary>
        private static void RequireExactRoot(
            GameObject gameObject,
            StaticModelNode expected,
            string label
        )
        {
            // A component count other than three, or any child, fails before components are
            // inspected.
            if (gameObject == null || expected == null || gameObject.GetComponentCount() != 3 ||
                gameObject.transform.childCount != 0)
            {
                throw new InvalidDataException(
                    label + " must be exactly one Transform/MeshFilter/MeshRenderer root with no children."
                );
            }
            if (gameObject.layer != expected.Layer)
                throw new InvalidDataException(label + " layer differs from immutable model inputs.");
            string[] actualTypes = new string[3];
            for (int index = 0; index < 3; index++)
            {
                Component component = gameObject.GetComponentAtIndex(index);
                if (component == null)
                    throw new InvalidDataException(label + " contains a missing component.");
                // Only short type names are collected; the census compares names, not assemblies.
                actualTypes[index] = component.GetType().Name;
            }
            // Both lists are sorted ordinally before comparing, so component order is ignored but
            // a repeated or substituted type still fails.
            if (!actualTypes.OrderBy(delegate(string value) { return value; }, StringComparer.Ordinal)
                    .SequenceEqual(
                        expected.ComponentTypes.OrderBy(
                            delegate(string value) { return value; },
                            StringComparer.Ordinal
                        ),
                        StringComparer.Ordinal
                    ))
                throw new InvalidDataException(label + " component census differs from immutable model inputs.");
            Transform transform = gameObject.transform;
            if (!FloatBits(transform.localPosition).SequenceEqual(expected.LocalPosition, StringComparer.Ordinal) ||
                !FloatBits(transform.localRotation).SequenceEqual(expected.LocalRotation, StringComparer.Ordinal) ||
                !FloatBits(transform.localScale).SequenceEqual(expected.LocalScale, StringComparer.Ordinal) ||
                gameObject.activeSelf != expected.ActiveSelf)
            {
                throw new InvalidDataException(label + " local pose or active state differs from immutable model inputs.");
            }
            MeshRenderer renderer = gameObject.GetComponent<MeshRenderer>();
            // Shadow casting mode is compared by its enum name string against the expected text.
            if (renderer == null || renderer.enabled != expected.RendererEnabled ||
                renderer.shadowCastingMode.ToString() != expected.ShadowCastingMode ||
                renderer.receiveShadows != expected.ReceiveShadows)
            {
                throw new InvalidDataException(label + " renderer state differs from immutable model inputs.");
            }
        }

        /// <summary>
        /// Checks the instance's world position and lossy scale against the prediction and its
        /// local transform against the template; world rotation is captured but not compared here.
        /// </summary>
        private static CapturedTransform CaptureAndValidateModelTransform(
            Transform transform,
            StaticModelGatherTarget target,
            StaticModelNode expectedNode,
            Quaternion nativeBakeRotation,
            string[] expectedWorldScaleBits
        )
        {
            Vector3 position = transform.position;
            Quaternion rotation = transform.rotation;
            Vector3 scale = transform.lossyScale;
            // World position must match the target's predicted bits, and lossyScale must match the
            // pinned per-turn scale table.
            if (!FloatBits(position).SequenceEqual(target.PositionBits, StringComparer.Ordinal) ||
                !FloatBits(scale).SequenceEqual(expectedWorldScaleBits, StringComparer.Ordinal))
            {
                throw new InvalidDataException(
                    "Target model world transform differs from the predicted native placement: position " +
                    string.Join(",", FloatBits(position)) +
                    " expected " + string.Join(",", target.PositionBits) +
                    "; world scale " + string.Join(",", FloatBits(scale)) +
                    " expected pinned readback " + string.Join(",", expectedWorldScaleBits)
                );
            }
            // The expected node itself must have unit local scale; otherwise the pinned scale
            // table would not apply.
            if (!expectedNode.LocalScale.SequenceEqual(UnitScaleBits, StringComparer.Ordinal))
                throw new InvalidDataException("Prepared model root scale is outside the pinned unit-scale hierarchy.");
            if (!FloatBits(transform.localPosition).SequenceEqual(expectedNode.LocalPosition, StringComparer.Ordinal) ||
                !FloatBits(transform.localRotation).SequenceEqual(expectedNode.LocalRotation, StringComparer.Ordinal) ||
                !FloatBits(transform.localScale).SequenceEqual(expectedNode.LocalScale, StringComparer.Ordinal))
            {
                throw new InvalidDataException("Target model local transform differs from the prepared template.");
            }
            return new CapturedTransform(position, rotation, scale, nativeBakeRotation);
        }

        /// <summary>
        /// Reads the slot count through reflection, requires it to equal the expected identities,
        /// then checks each shared material's catalog identity in order and returns the materials.
        /// </summary>
        private static void ValidateMaterialSlots(
            StaticModelReplayContext context,
            MeshRenderer renderer,
            IReadOnlyList<string> expectedIdentities,
            out Material[] materials
        )
        {
            MethodInfo countMethod = typeof(Renderer).GetMethod(
                "GetMaterialCount",
                InstanceMembers,
                null,
                Type.EmptyTypes,
                null
            );
            // A missing method, or one not returning int, is treated as an unsupported runtime.
            if (countMethod == null || countMethod.ReturnType != typeof(int))
                throw new InvalidDataException("Pinned Unity renderer material-count API is unavailable.");
            int count;
            try
            {
                // Any exception thrown by the invoked method is wrapped, so callers see only
                // InvalidDataException.
                count = (int)countMethod.Invoke(renderer, null);
            }
            catch (Exception error)
            {
                throw new InvalidDataException("Renderer material-count observation failed.", error);
            }
            if (count < 0 || count != expectedIdentities.Count)
                throw new InvalidDataException("Renderer material slot count differs from immutable model inputs.");
            // A null sharedMaterials array is treated as empty, so it passes only when the
            // expected count is zero.
            materials = renderer.sharedMaterials ?? Array.Empty<Material>();
            if (materials.Length != count)
                throw new InvalidDataException("Renderer material slots changed while being observed.");
            for (int index = 0; index < materials.Length; index++)
            {
                // An empty slot resolves to the literal "null", so the expected list must name it
                // that way.
                string identity = materials[index] == null
                    ? "null"
                    : context.ReferenceCatalog.Resolve(materials[index]);
                if (!string.Equals(identity, expectedIdentities[index], StringComparison.Ordinal))
                    throw new InvalidDataException("Renderer material identity differs from immutable model inputs.");
            }
        }

        /// <summary>
        /// Scans the loaded part of the native chunk pool for the single chunk whose 16-unit
        /// coordinate matches the target; returns null when none matches.
        /// </summary>
        private static VoxelChunk FindTargetChunk(
            VoxelPlayEnvironment environment,
            StaticModelGatherTarget target
        )
        {
            VoxelChunk[] pool = ReadPool(environment, out int loaded);
            VoxelChunk resolved = null;
            for (int index = 0; index < loaded; index++)
            {
                VoxelChunk chunk = pool[index];
                if (chunk == null)
                    continue;
                Vector3d position = chunk.position;
                // Floor division maps positions to chunk coordinates; x = -1 gives floor(-0.0625)
                // = -1, x = 15 gives 0, and x = 16 gives 1.
                if ((int)Math.Floor(position.x / 16.0) != target.Id.ChunkX ||
                    (int)Math.Floor(position.y / 16.0) != target.Id.ChunkY ||
                    (int)Math.Floor(position.z / 16.0) != target.Id.ChunkZ)
                {
                    continue;
                }
                // Two resident chunks with the same coordinate make the target ambiguous and fail.
                if (resolved != null)
                    throw new InvalidDataException("Target chunk coordinate resolves to multiple resident chunks.");
                resolved = chunk;
            }
            return resolved;
        }

        /// <summary>
        /// Reads the environment's chunk array and load index through reflection, and bounds both
        /// at 3000 entries.
        /// </summary>
        private static VoxelChunk[] ReadPool(VoxelPlayEnvironment environment, out int loaded)
        {
            Type type = environment.GetType();
            FieldInfo poolField = FindField(type, "chunksPool");
            FieldInfo loadField = FindField(type, "chunksPoolLoadIndex");
            if (poolField == null || loadField == null ||
                !(poolField.GetValue(environment) is VoxelChunk[] pool))
            {
                throw new InvalidDataException("Native resident pool is unavailable for target observation.");
            }
            // The load index is converted invariantly to int, whatever its numeric field type.
            loaded = Convert.ToInt32(loadField.GetValue(environment), CultureInfo.InvariantCulture);
            if (pool.Length > 3000 || loaded < 0 || loaded > pool.Length || loaded > 3000)
                throw new InvalidDataException("Native resident pool exceeds the observation bound.");
            return pool;
        }

        /// <summary>
        /// Checks a live mesh's metadata and layout against the immutable source using only counts
        /// and descriptors, then estimates artifact and retained bytes without reading any vertex
        /// or index buffer.
        /// </summary>
        private static MeshBudget PreflightMesh(Mesh mesh, StaticModelMeshContent expectedSource)
        {
            if (mesh == null)
                throw new InvalidDataException("Observed target mesh is missing.");
            // Vertex count, submesh count and index format name must match the source before any
            // buffer size is trusted.
            if (expectedSource == null || mesh.vertexCount != expectedSource.VertexCount ||
                mesh.subMeshCount != expectedSource.Submeshes.Count ||
                mesh.indexFormat.ToString() != expectedSource.IndexFormat)
            {
                throw new InvalidDataException("Observed mesh metadata differs from the immutable source before buffer preflight.");
            }
            int vertices = mesh.vertexCount;
            int submeshes = mesh.subMeshCount;
            if (vertices < 0 || vertices > MaximumMeshVertices ||
                submeshes < 0 || submeshes > 32768L)
            {
                throw new InvalidDataException("Observed mesh vertex or submesh count exceeds its bound.");
            }
            VertexAttributeDescriptor[] attributes = mesh.GetVertexAttributes();
            if (attributes == null || attributes.Length > 12)
                throw new InvalidDataException("Observed mesh has an unsupported attribute inventory.");
            long indexTotal = 0L;
            // Per-submesh index counts must equal the source, and the running total must stay
            // within 300000.
            for (int index = 0; index < submeshes; index++)
            {
                long count = mesh.GetIndexCount(index);
                if (count != expectedSource.Submeshes[index].Indices.Count)
                    throw new InvalidDataException("Observed mesh index count differs from immutable source before index allocation.");
                indexTotal = checked(indexTotal + count);
                if (indexTotal > MaximumMeshIndices)
                    throw new InvalidDataException("Observed mesh index limit exceeded before index allocation.");
            }
            long vertexBytes = 0L;
            foreach (VertexAttributeDescriptor descriptor in attributes)
            {
                // Only position, normal, tangent, color and the eight texture coordinate channels
                // are accepted.
                int type = (int)descriptor.attribute;
                bool builtIn = descriptor.attribute == UnityEngine.Rendering.VertexAttribute.Position ||
                    descriptor.attribute == UnityEngine.Rendering.VertexAttribute.Normal ||
                    descriptor.attribute == UnityEngine.Rendering.VertexAttribute.Tangent ||
                    descriptor.attribute == UnityEngine.Rendering.VertexAttribute.Color;
                bool generic = type >= (int)UnityEngine.Rendering.VertexAttribute.TexCoord0 &&
                    type <= (int)UnityEngine.Rendering.VertexAttribute.TexCoord7;
                if (!builtIn && !generic)
                    throw new InvalidDataException("Observed mesh contains an unsupported vertex semantic.");
                int maximumDimension = descriptor.attribute == UnityEngine.Rendering.VertexAttribute.Position ||
                    descriptor.attribute == UnityEngine.Rendering.VertexAttribute.Normal
                    ? 3
                    : 4;
                // Position and normal allow up to three components and the others up to four;
                // color must be four UNorm8 components, and streams are limited to 0 through 3.
                if (descriptor.dimension < 1 ||
                    descriptor.dimension > maximumDimension || descriptor.stream < 0 ||
                    descriptor.stream > 3 ||
                    (descriptor.attribute == UnityEngine.Rendering.VertexAttribute.Color &&
                     (descriptor.format != VertexAttributeFormat.UNorm8 ||
                      descriptor.dimension != 4)))
                {
                    throw new InvalidDataException("Observed mesh contains an unsupported vertex attribute layout.");
                }
                // Color costs 4 bytes per vertex; every other attribute is costed at 4 bytes per
                // component, so a three-component position at 1000 vertices adds 12000 bytes.
                long elementBytes = descriptor.attribute ==
                        UnityEngine.Rendering.VertexAttribute.Color
                    ? 4L
                    : checked(descriptor.dimension * 4L);
                vertexBytes = checked(vertexBytes + vertices * elementBytes);
            }
            // Indices are costed at 4 bytes each, whatever the mesh's index format.
            long indexBytes = checked(indexTotal * 4L);
            long encodedBytes = checked(vertexBytes + indexBytes);
            // Base64 length is ceil(n/3)×4; for example, 36000 bytes give (36002/3)×4 = 48000
            // characters.
            long encodedText = checked((encodedBytes + 2L) / 3L * 4L);
            // Fixed readback overhead of 4096 bytes, plus 1024 per submesh and 512 per attribute.
            long decodedReadback = checked(4096L + submeshes * 1024L + attributes.Length * 512L);
            // Example: 1000 vertices with position and normal, one submesh of 3000 indices gives
            // encoded 36000, text 48000, readback 6144, and retained
            // 216000+24000+128000+96000+24576 = 488576.
            long retainedBytes = checked(
                encodedBytes * 6L +
                indexBytes * 2L +
                vertices * 16L * 8L +
                encodedText * 2L +
                decodedReadback * 4L
            );
            // ArtifactBytes is encoded text plus readback overhead; 48000 + 6144 = 54144 in the
            // example above.
            return new MeshBudget(
                vertices,
                indexTotal,
                checked(encodedText + decodedReadback),
                retainedBytes
            );
        }

        /// <summary>
        /// Requires exactly 27 non-null samples whose coordinates equal the target's ordered cells,
        /// position by position.
        /// </summary>
        private static void ValidateSamples(
            StaticModelGatherTarget target,
            StaticModelCellSample[] samples
        )
        {
            if (samples == null || samples.Length != 27)
                throw new InvalidDataException("Each target observation must contain exactly 27 final samples.");
            for (int index = 0; index < samples.Length; index++)
            {
                StaticModelGatherCell expected = target.OrderedCells[index];
                StaticModelCellSample actual = samples[index];
                if (actual == null || actual.X != expected.X || actual.Y != expected.Y || actual.Z != expected.Z)
                    throw new InvalidDataException("Target sample coordinates differ from the immutable y/z/x gather lattice.");
            }
        }

        /// <summary>
        /// Requires the output mesh to equal its immutable source in every stream and submesh
        /// except Color, whose bytes must equal the oracle's colors computed from the gathered
        /// samples.
        /// </summary>
        private static void ValidateMeshOutput(
            TargetCapture capture,
            StaticModelCellSample[] samples,
            StaticModelMeshContent output
        )
        {
            StaticModelMeshContent source = capture.SourceMesh;
            // Both meshes must carry exactly 12 streams, with matching vertex count, index format,
            // bounds and submesh count.
            if (output == null || source == null || output.VertexCount != source.VertexCount ||
                output.IndexFormat != source.IndexFormat ||
                !output.Bounds.SequenceEqual(source.Bounds, StringComparer.Ordinal) ||
                output.Streams.Count != 12 ||
                source.Streams.Count != 12 ||
                output.Submeshes.Count != source.Submeshes.Count)
            {
                throw new InvalidDataException("Observed target mesh layout differs from its immutable source.");
            }
            // Expected colors are derived from the source mesh, this target's samples and the
            // captured bake rotation, not from any stored color stream.
            Color32[] expectedColors = IxdeZaStaticModelColorOracle.Compute(
                source,
                samples,
                FloatBits(capture.Observed.NativeBakeRotation)
            );
            for (int index = 0; index < source.Streams.Count; index++)
            {
                StaticModelStream expected = source.Streams[index];
                StaticModelStream actual = output.Streams[index];
                if (!string.Equals(expected.Semantic, actual.Semantic, StringComparison.Ordinal))
                    throw new InvalidDataException("Observed mesh stream order differs from the immutable source.");
                // The color stream must be present even if the source had none; when the source
                // had one, the encoding strings must match exactly.
                if (expected.Semantic == "Color")
                {
                    if (!actual.Present || actual.Dimension != 4 ||
                        actual.Count != output.VertexCount ||
                        !actual.Encoding.StartsWith("rgba8/UNorm8/4/", StringComparison.Ordinal))
                    {
                        throw new InvalidDataException("Observed baked color stream is missing or has an unsupported native layout.");
                    }
                    if (expected.Present && actual.Encoding != expected.Encoding)
                    {
                        throw new InvalidDataException(
                            "Observed baked color stream layout differs from the authored source layout."
                        );
                    }
                    byte[] colorBytes = Convert.FromBase64String(actual.DataBase64);
                    // Four bytes per vertex; the checked multiply guards the expected length
                    // against overflow.
                    if (colorBytes.Length != checked(expectedColors.Length * 4))
                        throw new InvalidDataException("Observed baked color stream byte count differs from its vertex count.");
                    // Compare readback bytes directly with the independent final
                    // samples; no M2 manifest or tinted source stream is trusted
                    // as the expected output.
                    for (int vertex = 0; vertex < expectedColors.Length; vertex++)
                    {
                        Color32 color = expectedColors[vertex];
                        int offset = vertex * 4;
                        if (colorBytes[offset] != color.r || colorBytes[offset + 1] != color.g ||
                            colorBytes[offset + 2] != color.b || colorBytes[offset + 3] != color.a)
                        {
                            throw new InvalidDataException(
                                "Observed target color bytes differ from the independent final-sample oracle."
                            );
                        }
                    }
                }
                else if (!SameStream(expected, actual))
                {
                    throw new InvalidDataException("Observed target mesh stream differs from the immutable source: " + expected.Semantic);
                }
            }
            // Submeshes must match in topology, base and first vertex, vertex count, bounds and
            // index stream.
            for (int index = 0; index < source.Submeshes.Count; index++)
            {
                StaticModelSubmesh expected = source.Submeshes[index];
                StaticModelSubmesh actual = output.Submeshes[index];
                if (expected.Topology != actual.Topology || expected.BaseVertex != actual.BaseVertex ||
                    expected.FirstVertex != actual.FirstVertex || expected.VertexCount != actual.VertexCount ||
                    !expected.Bounds.SequenceEqual(actual.Bounds, StringComparer.Ordinal) ||
                    !SameStream(expected.Indices, actual.Indices))
                {
                    throw new InvalidDataException("Observed target submesh differs from the immutable source.");
                }
            }
        }

        /// <summary>
        /// Exact match on every field, including the hash and the full base64 text; a null on
        /// either side is unequal.
        /// </summary>
        private static bool SameStream(StaticModelStream expected, StaticModelStream actual)
        {
            return expected != null && actual != null && expected.Semantic == actual.Semantic &&
                expected.Present == actual.Present && expected.Dimension == actual.Dimension &&
                expected.Count == actual.Count && expected.Encoding == actual.Encoding &&
                expected.Sha256 == actual.Sha256 && expected.DataBase64 == actual.DataBase64;
        }

        /// <summary>
        /// Structural equality of two mesh contents, covering all streams and submeshes in order;
        /// any difference, or a null argument, gives false.
        /// </summary>
        private static bool SameMeshContent(
            StaticModelMeshContent expected,
            StaticModelMeshContent actual
        )
        {
            if (expected == null || actual == null || expected.VertexCount != actual.VertexCount ||
                expected.IndexFormat != actual.IndexFormat ||
                !expected.Bounds.SequenceEqual(actual.Bounds, StringComparer.Ordinal) ||
                expected.Streams.Count != actual.Streams.Count ||
                expected.Submeshes.Count != actual.Submeshes.Count)
            {
                return false;
            }
            for (int index = 0; index < expected.Streams.Count; index++)
            {
                if (!SameStream(expected.Streams[index], actual.Streams[index]))
                    return false;
            }
            for (int index = 0; index < expected.Submeshes.Count; index++)
            {
                StaticModelSubmesh left = expected.Submeshes[index];
                StaticModelSubmesh right = actual.Submeshes[index];
                if (left.Topology != right.Topology || left.BaseVertex != right.BaseVertex ||
                    left.FirstVertex != right.FirstVertex || left.VertexCount != right.VertexCount ||
                    !left.Bounds.SequenceEqual(right.Bounds, StringComparer.Ordinal) ||
                    !SameStream(left.Indices, right.Indices))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Estimates retained memory for copying the immutable source: a 512-byte base, 64 per
        /// bounds entry, 2 bytes per base64 character, and 256 per stream and 512 per submesh.
        /// </summary>
        private static long AddSourceCopyRetainedBytes(StaticModelMeshContent source)
        {
            if (source == null)
                throw new InvalidDataException("Immutable source mesh is missing during retained-memory preflight.");
            // Reserve for the immutable-source copy and a potentially differing
            // fresh readback. Only strings/stream/submesh records remain retained
            // by the artifact tree; the temporary mirror lists are part of the
            // remaining bootstrap-heap margin.
            long retained = 512L + source.Bounds.Count * 64L;
            // Example: one stream of 4000 base64 characters with six bounds entries gives 512 +
            // 384 + 8000 + 256 = 9152 bytes.
            foreach (StaticModelStream stream in source.Streams)
                retained = checked(retained + (stream.DataBase64?.Length ?? 0) * 2L + 256L);
            foreach (StaticModelSubmesh submesh in source.Submeshes)
            {
                retained = checked(retained + (submesh.Bounds?.Count ?? 0) * 64L +
                    (submesh.Indices?.DataBase64?.Length ?? 0) * 2L + 512L);
            }
            return retained;
        }

        /// <summary>
        /// Adds one target's retained estimate to the running total and throws once the total
        /// passes 64 MiB; a negative input is rejected.
        /// </summary>
        private static long AddRetainedBytesWithinLimit(long current, long addition)
        {
            if (current < 0L || addition < 0L)
                throw new InvalidDataException("Negative retained-memory reservation.");
            long total = checked(current + addition);
            if (total > MaximumRetainedBytes)
            {
                throw new InvalidDataException(
                    "Static-model observations exceed aggregate retained-memory bounds before stream allocation."
                );
            }
            return total;
        }

        /// <summary>
        /// Estimates memory for holding source stream strings and oracle state: 2 bytes per base64
        /// character, 128 per stream, 256 per submesh, and 32 bytes per vertex.
        /// </summary>
        private static long EstimateSourceAndOracleRetained(
            StaticModelMeshContent source,
            int vertices
        )
        {
            long retained = 0L;
            foreach (StaticModelStream stream in source.Streams)
                retained = checked(retained + (stream.DataBase64?.Length ?? 0) * 2L + 128L);
            foreach (StaticModelSubmesh submesh in source.Submeshes)
                retained = checked(retained + (submesh.Indices.DataBase64?.Length ?? 0) * 2L + 256L);
            return checked(retained + vertices * 32L);
        }

        /// <summary>
        /// True when no colors were retained, or when the retained colors equal the source Color
        /// stream byte for byte in RGBA order.
        /// </summary>
        private static bool SourceColorsMatch(
            StaticModelMeshContent source,
            Color32[] colors
        )
        {
            if (colors == null)
                return true;
            StaticModelStream stream = source.Streams
                .SingleOrDefault(delegate(StaticModelStream row) { return row.Semantic == "Color"; });
            // When the stream is missing, absent or a different length, a match is possible only
            // for an empty color array with no present Color stream.
            if (stream == null || !stream.Present || stream.Count != colors.Length)
                return colors.Length == 0 && (stream == null || !stream.Present);
            byte[] bytes = Convert.FromBase64String(stream.DataBase64);
            if (bytes.Length != colors.Length * 4)
                return false;
            for (int index = 0; index < colors.Length; index++)
            {
                if (colors[index].r != bytes[index * 4] || colors[index].g != bytes[index * 4 + 1] ||
                    colors[index].b != bytes[index * 4 + 2] || colors[index].a != bytes[index * 4 + 3])
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Walks from the type up through its base types with DeclaredOnly, so a private field
        /// declared on a base class is still found.
        /// </summary>
        private static FieldInfo FindField(Type type, string name)
        {
            for (Type current = type; current != null; current = current.BaseType)
            {
                FieldInfo field = current.GetField(
        name,
        InstanceMembers | BindingFlags.DeclaredOnly
    );
                if (field != null)
                    return field;
            }
            return null;
        }

        /// <summary>
        /// Index 13 is the middle of the 27 ordered cells (1·9 + 1·3 + 1); half a unit is added on
        /// each axis, so cell (4, 10, -2) gives center (4.5, 10.5, -1.5).
        /// </summary>
        private static string[] GatherCenterBits(StaticModelGatherTarget target)
        {
            StaticModelGatherCell center = target.OrderedCells[13];
            return FloatBits(new Vector3(
                center.X + 0.5f,
                center.Y + 0.5f,
                center.Z + 0.5f
            ));
        }

        private static string[] FloatBits(Vector3 value)
        {
            return new[] { Bit(value.x), Bit(value.y), Bit(value.z) };
        }

        private static string[] FloatBits(Quaternion value)
        {
            return new[] { Bit(value.x), Bit(value.y), Bit(value.z), Bit(value.w) };
        }

        /// <summary>
        /// Encodes the raw IEEE bits as eight lowercase hex digits, so comparisons are exact and
        /// positive and negative zero produce different strings.
        /// </summary>
        private static string Bit(float value)
        {
            return BitConverter.ToUInt32(BitConverter.GetBytes(value), 0)
                .ToString("x8", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Per-target state carried from ResolveTarget through the mesh-comparison and observation
        /// passes of Capture.
        /// </summary>
        private sealed class TargetCapture
        {
            public StaticModelGatherTarget Target;
            public StaticModelDefinition ExpectedModel;
            public StaticModelMeshContent SourceMesh;
            public Color32[] OriginalColors32;
            public Mesh LiveSourceMesh;
            public Mesh OutputMesh;
            public string[] MaterialIdentities;
            public MeshBudget MeshBudget;
            public CapturedTransform Observed;

            public TargetCapture(
                StaticModelGatherTarget target,
                StaticModelDefinition expectedModel,
                StaticModelMeshContent sourceMesh,
                Color32[] originalColors32,
                Mesh liveSourceMesh,
                Mesh outputMesh,
                string[] materialIdentities,
                CapturedTransform observed
            )
            {
                Target = target;
                ExpectedModel = expectedModel;
                SourceMesh = sourceMesh;
                OriginalColors32 = originalColors32;
                LiveSourceMesh = liveSourceMesh;
                OutputMesh = outputMesh;
                MaterialIdentities = materialIdentities;
                Observed = observed;
            }
        }

        /// <summary>
        /// World pose read from the instance, plus the placeholder rotation that the color oracle
        /// uses.
        /// </summary>
        private struct CapturedTransform
        {
            public Vector3 Position;
            public Quaternion Rotation;
            public Vector3 Scale;
            public Quaternion NativeBakeRotation;

            public CapturedTransform(
                Vector3 position,
                Quaternion rotation,
                Vector3 scale,
                Quaternion nativeBakeRotation
            )
            {
                Position = position;
                Rotation = rotation;
                Scale = scale;
                NativeBakeRotation = nativeBakeRotation;
            }
        }

        /// <summary>
        /// Preflight estimates for one mesh; Capture adds these to the aggregate totals and checks
        /// them against the bounds above.
        /// </summary>
        private struct MeshBudget
        {
            public int Vertices;
            public long Indices;
            public long ArtifactBytes;
            public long RetainedBytes;

            public MeshBudget(int vertices, long indices, long artifactBytes, long retainedBytes)
            {
                Vertices = vertices;
                Indices = indices;
                ArtifactBytes = artifactBytes;
                RetainedBytes = retainedBytes;
            }
        }
    }
}
