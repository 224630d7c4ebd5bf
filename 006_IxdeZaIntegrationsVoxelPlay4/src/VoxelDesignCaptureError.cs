/*
 * Carries the grid cell, content key and message of one capture failure; the setters are private,
 * so the values are fixed at construction.
 */
using UnityEngine;

namespace IxdeZa.Integrations.VoxelPlay4
{
    public sealed class VoxelDesignCaptureError
    {
        public VoxelDesignCaptureError(Vector3Int cell, IxdeZa.Core.Content.ContentKey key, string message)
        {
            Cell = cell;
            Key = key;
            Message = message;
        }

        public Vector3Int Cell { get; private set; }
        public IxdeZa.Core.Content.ContentKey Key { get; private set; }
        public string Message { get; private set; }
    }
}
