/*
 * Describes a voxel design capture driven in stages through Begin, Step, and then Complete or
 * Cancel, with Status, Error and CapturedCells readable between calls.
 */
using System.Collections.Generic;
using IxdeZa.Core.Authoring;
using IxdeZa.Integrations.VoxelPlay4;
using UnityEngine;

namespace IxdeZa.Bootstrap
{
    public interface IDesignExtractionCapture
    {
        VoxelDesignCaptureStatus Status { get; }
        string Error { get; }
        int CapturedCells { get; }

        void Begin(Vector3Int min, Vector3Int max, Vector3Int pivot);
        void Begin(Vector3Int min, Vector3Int max, Vector3Int pivot, IReadOnlyList<bool> includedCells);
        void Step();
        VoxelDesignDocument Complete(string name, string category);
        void Cancel();
    }
}
