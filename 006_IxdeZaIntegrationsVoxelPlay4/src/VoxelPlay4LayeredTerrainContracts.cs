/*
 * Declares the outcome and reason codes of a hole evaluation, and the hooks around native chunk
 * painting and disposal. A paint scope matches a chunk and is called before paint, before the
 * effect and at the end, with completed and painted flags. Custody objects observe native disposal
 * and are then released.
 */
using System.Collections.Concurrent;
using UnityEngine;
using VoxelPlay;
using IxdeZa.Core.World;

namespace IxdeZa.Integrations.VoxelPlay4
{
    internal enum HoleOutcome
    {
        /// <summary>
        /// DisabledByLayout has this same value, so the two are equal at runtime and cannot both be
        /// case labels in one switch.
        /// </summary>
        NotEvaluated = 0,
        UnchangedAir = 1,
        Water = 2,
        DirtSeal = 3,
        // The Bootstrap's name for a column whose layout disables hole evaluation.
        DisabledByLayout = NotEvaluated,
    }

    internal enum HoleReason
    {
        /// <summary>
        /// Equal to NotEvaluated below, so a test for either one matches both.
        /// </summary>
        ColumnUnavailable = 0,
        WaterDisabled = 1,
        AboveWater = 2,
        LocalWet = 3,
        AboveWet = 4,
        SideWet = 5,
        Enclosed = 6,
        // The Bootstrap's name for a column that was not evaluated.
        NotEvaluated = ColumnUnavailable,
    }

    internal interface ICanonicalChunkPaintScope
    {
        bool Matches(VoxelChunk chunk);
        void BeforePaint(VoxelPlay4LayeredTerrainGenerator terrain, VoxelPlayEnvironment environment, VoxelChunk chunk);
        void BeforeEffect(VoxelChunk chunk);
        void EndPaint(VoxelChunk chunk, bool completed, bool painted);
    }

    internal interface INativeRootEmptyAttemptCustody
    {
        void JoinBeforeNativeDispose(VoxelPlayEnvironment environment, WorldDefinition world);
        void ObserveNativeDisposed(VoxelPlayEnvironment environment, WorldDefinition world);
        void Release();
    }

    internal interface INativeRootKnownEmptyCompletionCustody
    {
        void ObserveNativeDisposed(VoxelPlayEnvironment environment, WorldDefinition world);
        void Release();
    }
}
