// Stand-in for Voxel Play's RenderType extension methods: whether a render type can be walked on by
// the path finder (a solid full cube) and whether its textures can be turned (any cube kind).
namespace VoxelPlay {

    public static partial class RenderTypeExtensions {

        public static bool supportsNavigation(this RenderType renderType) {
            switch (renderType) {
                case RenderType.Opaque:
                case RenderType.Cutout:
                case RenderType.Transp6tex:
                case RenderType.Opaque6tex:
                case RenderType.OpaqueAnimated:
                case RenderType.OpaqueNoAO:
                case RenderType.Log:
                    return true;
                default:
                    return false;
            }
        }

        public static bool supportsTextureRotation(this RenderType renderType) {
            switch (renderType) {
                case RenderType.Opaque:
                case RenderType.Cutout:
                case RenderType.Transp6tex:
                case RenderType.Opaque6tex:
                case RenderType.OpaqueAnimated:
                case RenderType.OpaqueNoAO:
                case RenderType.Log:
                    return true;
                default:
                    return false;
            }
        }
    }
}
