using System;
using UnityEngine;
using VoxelPlay;
using Object = UnityEngine.Object;

namespace IxdeZa.Integrations.VoxelPlay4
{
    /// <summary>
    /// The preview of a block about to be placed: a ghost block at the cell it would fill and,
    /// when that is not the cell aimed at, a marker on the aimed cell. Both objects are made on
    /// first use, hidden between previews and destroyed with the view.
    /// </summary>
    public sealed class VoxelPlay4PlacementGhostView : IDisposable
    {
        private GameObject _ghost;
        private GameObject _marker;

        public bool IsVisible { get; private set; }

        /// <summary>
        /// Shows the ghost at <paramref name="previewCenter"/> and the marker at
        /// <paramref name="targetPosition"/> when asked; an invalid placement keeps the ghost shown
        /// but named blocked.
        /// </summary>
        public void Present(VoxelDefinition voxel, Vector3 targetPosition, Vector3 previewCenter, bool showTargetMarker, bool isValid)
        {
            if (_ghost == null) _ghost = new GameObject("Placement Ghost");
            if (_marker == null) _marker = new GameObject("Placement Target Marker");
            _ghost.name = (isValid ? "Placement Ghost" : "Placement Ghost (blocked)")
                + (voxel != null ? " " + voxel.name : string.Empty);
            _ghost.transform.position = previewCenter;
            _ghost.SetActive(true);
            _marker.transform.position = targetPosition;
            _marker.SetActive(showTargetMarker);
            IsVisible = true;
        }

        public void Hide()
        {
            if (_ghost != null) _ghost.SetActive(false);
            if (_marker != null) _marker.SetActive(false);
            IsVisible = false;
        }

        public void Dispose()
        {
            if (_ghost != null) Object.Destroy(_ghost);
            if (_marker != null) Object.Destroy(_marker);
            _ghost = null;
            _marker = null;
            IsVisible = false;
        }
    }
}
