// Stand-in for Voxel Play's SuperChunkQualitySettings: how finely far columns are scanned at each quality.
namespace VoxelPlay {

    public static partial class SuperChunkQualitySettings {

        public struct Settings {
            /// <summary>Vertical distance between density samples, in voxels.</summary>
            public float yScanStep;
        }

        public static Settings Get(SuperChunksQuality quality) {
            switch (quality) {
                case SuperChunksQuality.Low: return new Settings { yScanStep = 16f };
                case SuperChunksQuality.High: return new Settings { yScanStep = 4f };
                default: return new Settings { yScanStep = 8f };
            }
        }
    }
}
