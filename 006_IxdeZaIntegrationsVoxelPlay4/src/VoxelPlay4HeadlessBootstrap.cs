/*
 * Switches a Voxel Play scene into authoritative server mode when it runs without a presentation
 * role. That means a standalone player with a Null graphics device, or the editor when server mode
 * was requested by command-line role or environment variable. Awake decides once, then marks the
 * environment as server, anchors its distance to this object and turns off cameras and
 * first-person controllers. Static helpers expose the mode decision and a pass that turns off GPU
 * instancing on a world's voxel definitions when the device lacks support.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;
using IxdeZa.Core.Simulation;
using IxdeZa.Integrations.VoxelPlay4;
using VoxelPlay;

namespace IxdeZa.Integrations.VoxelPlay4
{
    /// <summary>
    /// The very early execution order lets Awake switch server mode before scripts with later order
    /// values run their own Awake.
    /// </summary>
    [DisallowMultipleComponent]
    [DefaultExecutionOrder(-11000)]
    public sealed class VoxelPlay4HeadlessBootstrap : MonoBehaviour
    {
        public const string EditorServerModeEnvironmentVariable = "IXDEZA_VP4_EDITOR_SERVER_MODE";
        private const string NetworkRolePrefix = "--ixdeza-network-role=";
        /// <summary>True after Voxel Play has been changed to authoritative server mode.</summary>
        public bool Applied { get; private set; }

        private void Awake()
        {
            // Headless batchmode and explicit editor server mode are serverMode;
            // a normal graphical client remains a presentation client.
            if (!ShouldEnableServerMode(
                    SystemInfo.graphicsDeviceType,
                    Application.isEditor,
                    IsEditorServerModeRequested()))
            {
                // A presentation client disables only this component, and Applied stays false.
                enabled = false;
                return;
            }

            var environment = FindAnyObjectByType<VoxelPlayEnvironment>(FindObjectsInactive.Include);
            if (environment == null)
            {
                Debug.LogError(
                    "IxdeZa could not enable Voxel Play headless mode because no environment was found.",
                    this);
                // Without an environment the component stays enabled, but Applied stays false
                // beside the logged error.
                return;
            }

            environment.serverMode = true;
            // Distance anchoring moves to this object's transform, and the cameras a client would
            // use are disabled next.
            environment.distanceAnchor = transform;
            DisableClientPresentation();
            Applied = true;
        }

        public static bool ShouldEnableServerMode(
            GraphicsDeviceType graphicsDeviceType,
            bool isEditor)
        {
            // The editor is treated as never requesting server mode, so this overload returns true
            // only for a standalone with a Null device.
            return ShouldEnableServerMode(graphicsDeviceType, isEditor, false);
        }

        public static bool ShouldEnableServerMode(
            GraphicsDeviceType graphicsDeviceType,
            bool isEditor,
            bool editorServerRequested)
        {
            // A real headless standalone reports Null; the editor only enters
            // server mode when it was explicitly requested.
            return isEditor
                ? editorServerRequested
                : graphicsDeviceType == GraphicsDeviceType.Null;
        }

        public static void SetEditorServerModeRequested(bool requested)
        {
        }

        private static bool IsEditorServerModeRequested()
        {
            if (!Application.isEditor)
                return false;

            // A command-line role takes precedence over the environment
            // variable when both are present.
            foreach (var argument in Environment.GetCommandLineArgs())
            {
                // Only the first argument carrying the role prefix decides. A role other than the
                // server role returns false even when the environment variable is "1".
                if (!argument.StartsWith(NetworkRolePrefix, StringComparison.OrdinalIgnoreCase))
                    continue;
                return string.Equals(
                    argument.Substring(NetworkRolePrefix.Length),
                    NetworkRuntimeContract.ServerRole,
                    StringComparison.OrdinalIgnoreCase);
            }

            // Only the exact value "1" enables editor server mode; an unset variable, "true" or "
            // 1" does not.
            return string.Equals(
                Environment.GetEnvironmentVariable(EditorServerModeEnvironmentVariable),
                "1",
                StringComparison.Ordinal);
        }

        /// <summary>Only rendered clients need forced chunks.</summary>
        public static bool RequiresRenderedForcedChunks(bool serverMode)
        {
            return !serverMode;
        }

        public static int DisableUnsupportedGpuInstancing(
            WorldDefinition world,
            bool supportsInstancing)
        {
            // Returns 0 without touching the world when there is no world or instancing is
            // supported.
            if (world == null || supportsInstancing)
                return 0;

            var disabled = 0;
            // Definitions are counted only while still instanced, so one reached twice, say as the
            // cloud voxel and again in moreVoxels, counts once.
            Disable(world.cloudVoxel);
            world.ForEachTerrainVoxelDefinition(Disable);
            if (world.moreVoxels != null)
            {
                for (var i = 0; i < world.moreVoxels.Length; i++)
                    Disable(world.moreVoxels[i]);
            }
            return disabled;

            void Disable(VoxelDefinition definition)
            {
                if (definition == null || !definition.gpuInstancing)
                    return;
                definition.gpuInstancing = false;
                disabled++;
            }
        }

        private static void DisableClientPresentation()
        {
            // Disable all cameras and first-person controllers, including inactive ones.
            foreach (var camera in FindObjectsByType<Camera>(FindObjectsInactive.Include))
                camera.enabled = false;
            // Controllers are deactivated as whole GameObjects, whereas cameras only have their
            // component disabled.
            foreach (var controller in FindObjectsByType<VoxelPlayFirstPersonController>(
                         FindObjectsInactive.Include))
                controller.gameObject.SetActive(false);
        }
    }
}
