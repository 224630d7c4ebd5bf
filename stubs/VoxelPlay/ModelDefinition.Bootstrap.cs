// Stand-in for Voxel Play's ModelDefinition: torches, build time, tree exclusivity, the cached model object
// and the bounds of the occupied bits.
using UnityEngine;

namespace VoxelPlay {

    public partial class ModelDefinition {
        public TorchBit[] torches;
        /// <summary>Seconds a model takes to build, spread over its bits (0 builds at once).</summary>
        public float buildDuration;
        /// <summary>No other tree is placed in the cells this tree takes.</summary>
        public bool exclusiveTree;
        /// <summary>The game object made from the model, kept once created.</summary>
        public GameObject modelGameObject;

        int _xMin, _xMax, _yMin, _yMax, _zMin, _zMax;
        Bounds _bounds;
        bool _boundsComputed;

        /// <summary>Lowest and highest occupied cell on each axis (0 for an empty model), computed once.</summary>
        public int xMin { get { EnsureBounds(); return _xMin; } }
        public int xMax { get { EnsureBounds(); return _xMax; } }
        public int yMax { get { EnsureBounds(); return _yMax; } }
        public int zMin { get { EnsureBounds(); return _zMin; } }
        public int zMax { get { EnsureBounds(); return _zMax; } }

        /// <summary>Bounds of the occupied bits in model space (offsets applied), computed once.</summary>
        public Bounds bounds {
            get {
                EnsureBounds();
                return _bounds;
            }
        }

        void EnsureBounds() {
            if (!_boundsComputed) ComputeBounds();
        }

        void ComputeBounds() {
            _xMin = _yMin = _zMin = int.MaxValue;
            _xMax = _yMax = _zMax = int.MinValue;
            if (bits != null && sizeX > 0 && sizeZ > 0) {
                for (int k = 0; k < bits.Length; k++) {
                    if (bits[k].isEmpty || bits[k].voxelDefinition == null) continue;
                    int i = bits[k].voxelIndex;
                    int y = i / (sizeZ * sizeX), z = i / sizeX % sizeZ, x = i % sizeX;
                    if (x < _xMin) _xMin = x; if (x > _xMax) _xMax = x;
                    if (y < _yMin) _yMin = y; if (y > _yMax) _yMax = y;
                    if (z < _zMin) _zMin = z; if (z > _zMax) _zMax = z;
                }
            }
            if (_xMin > _xMax) { _xMin = _xMax = _yMin = _yMax = _zMin = _zMax = 0; _bounds = new Bounds(Vector3.zero, Vector3.zero); }
            else {
                Vector3 min = new Vector3(_xMin + offsetX, _yMin + offsetY, _zMin + offsetZ);
                Vector3 max = new Vector3(_xMax + 1 + offsetX, _yMax + 1 + offsetY, _zMax + 1 + offsetZ);
                _bounds = new Bounds((min + max) * 0.5f, max - min);
            }
            yMin = _yMin;
            _boundsComputed = true;
        }
    }
}
