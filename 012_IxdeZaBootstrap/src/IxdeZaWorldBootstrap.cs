/*
 * Derives a standing-capsule arrival profile from a bundled character-controller prefab and checks
 * incoming arrival intents against it. It also wraps a pack binding provider so the native
 * execution contract is chosen from launch arguments. CreateStanding reads the capsule shape from
 * the prefab, and RequireOwnStandingProfile rebuilds that intent at the incoming position and
 * compares the two. CreateValidationContext adds contact settings and a per-voxel solidity
 * catalog. ParseSelection turns the command line into the V1 contract or null, and the wrapper
 * registers that contract before delegating all content registration to the inner provider.
 */
using FishNet.Object;
using FishNet.Transporting.Multipass;
using FishNet.Transporting.Tugboat;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.EventSystems;
using VoxelPlay;
using IxdeZa.Core.Content;
using IxdeZa.Core.Simulation;
using IxdeZa.Integrations.FishNet;
using IxdeZa.Integrations.VoxelPlay4;
using IxdeZa.UI;
using IxdeZa.Vfx;
using UnityEngine.Rendering.Universal;
using UnityEngine.Rendering;
using System.Collections.Generic;
using IxdeZa.Packs.Isekai.Runtime;
using System.IO;
using Unity.Mathematics;
using System.Linq;
using System.Collections;
using System;
using System.Security.Cryptography;

namespace IxdeZa.Bootstrap
{
    /// <summary>
    /// Every helper here reloads the prefab through Resources.Load on each call rather than caching
    /// a controller.
    /// </summary>
    internal static class IxdeZaNativeArrivalProfiles
    {
        internal static readonly ContentKey StandingCapsule = ContentKey.Parse(
            "ixdeza:arrival/standing-capsule-v1");
        internal const string ControllerResourcePath = "VoxelPlay/Prefabs/FPSController";

        internal static NativeArrivalIntent CreateStanding(AbilityVector position)
        {
            // The intent copies center, radius and height straight from the prefab's capsule, so
            // its shape digest depends only on that asset.
            CharacterController controller = LoadStandingController();
            return new NativeArrivalIntent(StandingCapsule, position,
                new AbilityVector(controller.center.x, controller.center.y, controller.center.z),
                controller.radius, controller.height);
        }

        internal static NativeArrivalValidationContext CreateValidationContext(
            NativeArrivalIntent intent,
            FrozenContentRegistry content,
            System.Collections.Generic.IEnumerable<VoxelPlay4Binding> voxelBindings)
        {
            // The intent is checked before the null checks, so a foreign or altered intent fails
            // with InvalidDataException even when the other arguments are null.
            RequireOwnStandingProfile(intent);
            if (content == null) throw new ArgumentNullException(nameof(content));
            if (voxelBindings == null) throw new ArgumentNullException(nameof(voxelBindings));
            ReadStandingPhysicsSettings(out float supportDistance, out float minimumUpNormal);
            Dictionary<ContentKey, bool> catalog = new();
            foreach (VoxelPlay4Binding binding in voxelBindings)
            {
                ContentDeclaration declaration = content.GetDeclaration(binding.Content);
                // One binding that is not a voxel declaration, or has no definition, aborts the
                // whole context rather than being skipped.
                if (declaration.Kind != ContentKind.Voxel || binding.Definition == null)
                    throw new InvalidDataException("Own frozen voxel solidity binding is unavailable.");
                VoxelDefinition definition = binding.Definition;
                // A voxel counts as solid if its render type is opaque, if its opaque value is 15,
                // or if it is navigatable and its render type supports navigation.
                bool solid = VoxelPlay.RenderTypeExtensions.isOpaque(definition.renderType)
                    || definition.opaque == 15
                    || (definition.navigatable
                        && VoxelPlay.RenderTypeExtensions.supportsNavigation(definition.renderType));
                // Dictionary.Add throws on a repeated key, so two bindings for the same content
                // key make the context fail.
                catalog.Add(declaration.Key, solid);
            }
            // The context holds a freshly rebuilt standing intent, which has already been proven
            // byte-identical to the caller's intent.
            NativeArrivalValidationContext context = new(
                CreateStanding(intent.Position),
                supportDistance, minimumUpNormal, catalog);
            return context;
        }

        internal static void ReadStandingPhysicsSettings(out float supportDistance, out float minimumUpNormal)
        {
            CharacterController controller = LoadStandingController();
            // The skin width must be finite, above zero and no larger than the radius. The slope
            // limit must lie within 0 to 90 degrees, and NaN is rejected.
            if (float.IsNaN(controller.skinWidth) || float.IsInfinity(controller.skinWidth) ||
                controller.skinWidth <= 0.0f || controller.skinWidth > controller.radius ||
                float.IsNaN(controller.slopeLimit) || controller.slopeLimit < 0.0f ||
                controller.slopeLimit > 90.0f)
                throw new InvalidDataException("Own standing contact settings are unsupported.");
            // The skin width becomes the distance within which a surface counts as support below
            // the capsule.
            supportDistance = controller.skinWidth;
            // The limit becomes the lowest acceptable surface-normal up component, the cosine of
            // the slope. For example, 45 degrees gives about 0.707, and at 90 degrees any tiny
            // negative float result of the cosine is clamped to 0.
            minimumUpNormal = Mathf.Max(0.0f,
                Mathf.Cos(controller.slopeLimit * Mathf.Deg2Rad));
        }

        private static CharacterController LoadStandingController()
        {
            GameObject asset = Resources.Load<GameObject>(ControllerResourcePath);
            if (asset == null)
                throw new InvalidDataException("Own paired standing controller asset is missing.");
            CharacterController[] controllers = asset.GetComponentsInChildren<CharacterController>(true);
            // Exactly one CharacterController must exist and it must sit on the root. Scale and
            // rotation are compared exactly, so the capsule's local center, radius and height can
            // be used without any transform.
            if (controllers.Length != 1 || controllers[0].gameObject != asset ||
                asset.transform.localScale.Equals(Vector3.one) == false ||
                asset.transform.localRotation.Equals(Quaternion.identity) == false)
                throw new InvalidDataException(
                    "The standing profile requires one upright, unscaled root capsule.");
            return controllers[0];
        }

        internal static void RequireOwnStandingProfile(NativeArrivalIntent intent)
        {
            // The key is checked first, so intents for other profiles are rejected without loading
            // the prefab.
            if (intent == null || intent.CapsuleProfileKey != StandingCapsule)
                throw new InvalidDataException(
                    "Arrival capsule profile is not supported by this worker.");
            // The expected intent uses the caller's own position, so only a difference in capsule
            // shape or encoding can fail the comparison below.
            NativeArrivalIntent expected = CreateStanding(intent.Position);
            if (expected.ShapeDigest != intent.ShapeDigest ||
                !expected.CanonicalBytes().SequenceEqual(intent.CanonicalBytes()))
                throw new InvalidDataException(
                    "Arrival capsule geometry differs from the worker's own paired asset.");
        }
    }

    internal sealed class IxdeZaNativeExecutionBindingProvider :
        IxdeZaPackBindingProvider
    {
        /// <summary>
        /// Accepted both bare and as "option=value". A bare option reaches the unsupported branch
        /// and throws.
        /// </summary>
        private const string Option = "--ixdeza-native-execution";
        private readonly IxdeZaPackBindingProvider _inner;
        private readonly NativeExecutionContractV1 _contract;

        /// <summary>Stands for the wrapped pack's provider under the same pack ID.</summary>
        internal IxdeZaNativeExecutionBindingProvider(IxdeZaPackBindingProvider inner,
            NativeExecutionContractV1 contract)
            : base((inner ?? throw new ArgumentNullException(nameof(inner))).PackId)
        {
            _inner = inner;
            _contract = contract;
        }

        /// <summary>
        /// Returns NativeExecutionContractV1.Instance only for "=NativeExecutionContractV1". It
        /// returns null when the option is absent or names a template V2 selector, and throws for
        /// any other value or a second occurrence.
        /// </summary>
        internal static NativeExecutionContractV1 ParseSelection(string[] args)
        {
            if (args == null)
                throw new InvalidDataException("Native execution argument list is missing.");
            bool found = false;
            bool templateRequested = false;
            for (int i = 0; i < args.Length; i++)
            {
                string argument = args[i];
                // Null entries in the argument array are skipped instead of failing.
                if (argument == null)
                    continue;
                if (argument == Option ||
                    argument.StartsWith(Option + "=", StringComparison.Ordinal))
                {
                    // A second occurrence throws even if it repeats the same value.
                    if (found)
                        throw new InvalidDataException("Duplicate native execution selection.");
                    if (argument == Option + "=" +
                            NativeTemplateExecutionContractV2.Instance.LaunchSelector ||
                        argument == Option + "=" +
                            NativeTemplateExecutionContractV2.OwnerDecodedReceipt.LaunchSelector)
                    {
                        try
                        {
                            // The full argument list must parse as a strict worker launch whose
                            // template contract has this exact selector. A mismatch between the
                            // two recognised V2 selectors is therefore rejected.
                            if (!NativeWorkerLaunchOptions.TryParse(args, out NativeWorkerLaunchOptions launch) ||
                                launch.TemplateExecutionContract == null ||
                                argument != Option + "=" + launch.TemplateExecutionContract.LaunchSelector)
                                throw new InvalidDataException(
                                    "Template V2 selection requires its exact strict worker launch.");
                        }
                        catch (ArgumentException exc)
                        {
                            // Parser ArgumentExceptions are rethrown as InvalidDataException, so
                            // callers see one failure type for bad selections.
                            throw new InvalidDataException(
                                "Template V2 worker launch is malformed.", exc);
                        }
                        templateRequested = true;
                    }
                    else if (argument != Option + "=" +
                        nameof(NativeExecutionContractV1))
                        throw new InvalidDataException(
                            "Native execution selection is unsupported or missing.");
                    found = true;
                }
            }
            // Found with V1 gives the instance. Not found, or found with a template selector,
            // gives null.
            return !found || templateRequested
                ? null
                : NativeExecutionContractV1.Instance;
        }

        public override void RegisterWorldContent(VoxelPlay4WorldContentRegistry registry)
        {
            if (registry == null) throw new ArgumentNullException(nameof(registry));
            // The contract, possibly null, reaches the registry before the inner provider adds any
            // content.
            registry.UseNativeExecution(_contract);
            _inner.RegisterWorldContent(registry);
        }

        public override void AppendVoxelBindings(
            WorldPackDefinition definition,
            IxdeZaPackBindingBuilder builder)
        {
            // Every append step passes through unchanged. The wrapper changes only world-content
            // registration.
            _inner.AppendVoxelBindings(definition, builder);
        }

        public override void AppendNativeItems(
            WorldPackDefinition definition,
            IxdeZaPackBindingBuilder builder)
        {
            _inner.AppendNativeItems(definition, builder);
        }

        public override void AppendNaturalDrops(
            WorldPackDefinition definition,
            IxdeZaPackBindingBuilder builder)
        {
            _inner.AppendNaturalDrops(definition, builder);
        }

        public override void AppendHarvestRequirements(
            WorldPackDefinition definition,
            IxdeZaPackBindingBuilder builder)
        {
            _inner.AppendHarvestRequirements(definition, builder);
        }

        public override void AppendPropertyBindings(
            WorldPackDefinition definition,
            IxdeZaPackBindingBuilder builder)
        {
            _inner.AppendPropertyBindings(definition, builder);
        }
    }
}
