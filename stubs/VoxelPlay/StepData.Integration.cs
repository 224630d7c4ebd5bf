// Stand-in for Voxel Play's StepData: the remaining settings of a heightmap graph step (noise
// shape, thresholds, weights, a constant, a terrain heightmap source) and the sources last loaded
// into noiseValues.
using System;
using UnityEngine;

namespace VoxelPlay {

    public partial struct StepData {
        public string description;
        public float frecuency;
        public Vector2 offset;
        public float noiseRangeMin, noiseRangeMax;
        public int octaves;
        public float persistence, lacunarity;
        public float threshold, thresholdShift, thresholdParam;
        public float weight0, weight1;
        public float value;
        public TerrainData terrainData;
        public uint editorHeightPercentMask, editorHeightUnitMask;
        [NonSerialized]
        public Texture2D lastTextureLoaded;
        [NonSerialized]
        public TerrainData lastTerrainDataLoaded;
    }
}
