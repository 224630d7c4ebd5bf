// Stand-in for Voxel Play's VoxelDefinition: the look, texture, lighting, vegetation, sound and
// transformation settings the game's start (Bootstrap) reads and sets. Nothing is drawn or heard, so
// they only hold values.
using System;
using UnityEngine;

namespace VoxelPlay {

    public partial class VoxelDefinition {

        // Look.
        public int animationSpeed;
        public float colorVariation;
        public bool castShadows = true, receiveShadows = true;
        /// <summary>The voxel is lit by the world's light (custom voxels).</summary>
        public bool computeLighting = true;
        public bool isUpsideDown;
        public bool rotationAffectsGeometryOnly;
        public bool supportsBevel;
        public bool showFoam;
        public int horizontalSpreadLimit;
        public bool denseLeaves;
        /// <summary>Dense leaves are drawn when the definition asks for them.</summary>
        public bool usesDenseLeaves => denseLeaves;
        public bool meshNoVertexPacking;
        /// <summary>The voxel that casts this voxel's shadow instead of itself, if any.</summary>
        public VoxelDefinition secondaryShadowVD;

        // Materials and textures.
        public ScriptableObject materialProfile, secondaryMaterialProfile;
        public bool overrideMaterial;
        public Material overrideMaterialNonGeo;
        public bool overrideMainTexture;
        public bool texturesByMaterial;
        public bool texturesCustomPacking;
        public int texturesPackingSize = 512;
        public float texturesPackingScale = 1f;
        public bool texturesPackingNormalMap, texturesPackingReliefMap, texturesPackingPBRMap;
        public bool worldSpaceUVs;
        public bool disableAntiTiling;
        /// <summary>Scripts that make a face's texture (or its variations) instead of its texture field.</summary>
        public ScriptableObject customTextureProviderTop, customTextureProviderBottom, customTextureProviderLeft;
        public ScriptableObject customTextureProviderRight, customTextureProviderForward, customTextureProviderBack;
        public ScriptableObject customTextureVariationsProviderTop, customTextureVariationsProviderBottom, customTextureVariationsProviderLeft;
        public ScriptableObject customTextureVariationsProviderRight, customTextureVariationsProviderForward, customTextureVariationsProviderBack;
        /// <summary>Small images of the faces made at run time (never saved).</summary>
        [NonSerialized]
        public Texture2D textureThumbnailTop, textureThumbnailSide, textureThumbnailBottom;
        [NonSerialized]
        public bool textureThumbnailTopInstanced, textureThumbnailSideInstanced, textureThumbnailBottomInstanced;

        /// <summary>Slices of the faces in the material's texture array and the material buffer that holds it.</summary>
        [NonSerialized]
        public int textureIndexTop, textureIndexSide, textureIndexBottom, textureIndexLeft, textureIndexRight, textureIndexForward;
        [NonSerialized]
        public int materialBufferIndex;
        /// <summary>Side texture slices for each texture rotation.</summary>
        [NonSerialized]
        public TextureRotationIndices[] textureSideIndices;

        // Custom voxel models.
        public bool generateCollider = true;
        public bool generateNavMesh;
        public bool offsetRandomVegetation;

        // Vegetation.
        public bool windAnimation = true;
        public VegetationWindMode vegetationWindMode;
        public float vegetationMinHeight = 1f, vegetationMaxHeight = 1f;
        public float vegetationMinWidth = 1f, vegetationMaxWidth = 1f;
        /// <summary>Range of extra cells a plant grows.</summary>
        public int vegetationMinGrow, vegetationMaxGrow;

        // Behaviour.
        /// <summary>The voxel this one becomes when it burns, is promoted, is replaced, is seen through or is turned upside down.</summary>
        public VoxelDefinition burnsInto, promotesTo, replacedBy, seeThroughVoxel, upsideDownVoxel;
        /// <summary>The voxels that stand for this one in other biomes (as dirt, as surface).</summary>
        public VoxelDefinition biomeDirtCounterpart, biomeSurfaceCounterpart;
        /// <summary>Damage the voxel deals to a player touching it, every playerDamageDelay seconds.</summary>
        public int playerDamage;
        public float playerDamageDelay = 1f;
        public AudioClip landingSound, jumpSound;
    }
}
