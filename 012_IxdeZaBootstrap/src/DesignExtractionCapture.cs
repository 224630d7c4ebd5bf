/*
 * Adapts a voxel design capture session to the IDesignExtractionCapture interface by forwarding
 * status, error, cell count, begin, step, complete and cancel calls to the one session held from
 * construction.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using IxdeZa.Core.Authoring;
using IxdeZa.Integrations.VoxelPlay4;

namespace IxdeZa.Bootstrap
{
    public sealed class DesignExtractionCapture : IDesignExtractionCapture
    {
        private readonly VoxelDesignCaptureSession _session;
        public DesignExtractionCapture(
            VoxelDesignCaptureSession session)
        {
            // A null session is rejected here, so every forwarding member can use _session without
            // its own null check.
            _session = session ??
                throw new ArgumentNullException(nameof(session));
        }
        public VoxelDesignCaptureStatus Status
            => _session.Status;
        public string Error
            => _session.Error?.Message;
        public int CapturedCells
            => _session.CapturedCells;
        public void Begin(
            Vector3Int min,
            Vector3Int max,
            Vector3Int pivot)
        {
            _session.Begin(min, max, pivot);
        }
        public void Begin(
            Vector3Int min,
            Vector3Int max,
            Vector3Int pivot,
            IReadOnlyList<bool> includedCells)
        {
            _session.Begin(
                min, max, pivot, includedCells);
        }
        public void Step()
        {
            // Each call forwards the fixed value 1024, so callers pace a capture only by how often
            // they call Step until the status changes.
            _session.Step(1024);
        }
        public VoxelDesignDocument Complete(
            string name,
            string category)
        {
            return _session.Complete(name, category);
        }
        public void Cancel()
        {
            _session.Cancel();
        }
    }
}
