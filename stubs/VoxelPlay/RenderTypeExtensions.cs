// Stand-in for Voxel Play's RenderType extension methods: whether a render type draws as opaque.
namespace VoxelPlay {

    public static partial class RenderTypeExtensions {

        public static bool isOpaque(this RenderType renderType) {
            switch (renderType) {
                case RenderType.Opaque:
                case RenderType.Opaque6tex:
                case RenderType.OpaqueNoAO:
                    return true;
                default:
                    return false;
            }
        }
    }
}
