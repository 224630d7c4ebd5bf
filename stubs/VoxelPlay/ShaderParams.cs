// Stand-in for Voxel Play's ShaderParams: the ids of the global shader properties the engine's
// materials read (the stand-in's shaders only hold the values).
using UnityEngine;

namespace VoxelPlay {

    public static partial class ShaderParams {
        public static readonly int VPFogAmount = Shader.PropertyToID("_VPFogAmount");
        public static readonly int VPFogTint = Shader.PropertyToID("_VPFogTint");
        public static readonly int VPAmbientLight = Shader.PropertyToID("_VPAmbientLight");
        public static readonly int VPExposure = Shader.PropertyToID("_VPExposure");
        public static readonly int VPSkyTint = Shader.PropertyToID("_VPSkyTint");
        public static readonly int VPSunMoonVisible = Shader.PropertyToID("_VPSunMoonVisible");
        public static readonly int VPLightIntensity = Shader.PropertyToID("_VPLightIntensity");
    }
}
