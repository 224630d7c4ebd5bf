/*
 * Shows crack overlays on a voxel that is being mined. It either places and textures a box from
 * the damaged-voxel prefab or, for custom-model voxels, draws the model's meshes again with a
 * crack shader. Show picks the crack texture from the damage percent, uses the model path when it
 * can and falls back to the box, while Hide turns both off. Materials are created lazily, owned by
 * each component and destroyed with it. The model overlay is submitted for one frame at a time, so
 * it stays visible only while Show keeps being called.
 */
using System.Collections.Generic;
using UnityEngine;
using VoxelPlay;

namespace IxdeZa.Integrations.VoxelPlay4
{
    public sealed class VoxelPlay4MiningCracks : MonoBehaviour
    {
        /// <summary>
        /// Renderer of the prefab instance; the next field holds its private material copy.
        /// </summary>
        private Renderer _renderer;
        private Material _material;
        private Material _modelMaterial;
        /// <summary>
        /// True when the last Show drew the model overlay.
        /// </summary>
        private bool _modelVisible;

        public bool Visible => (_renderer!=null && _renderer.enabled)||
            _modelVisible;

        public bool OnModel => _modelVisible;

        /// <summary>
        /// Index into the world's damage textures chosen by the last accepted Show; it is -1 until
        /// then.
        /// </summary>
        public int TextureIndex{get;private set;}=-1;

        public void Hide()
        {
            if(_renderer!=null)_renderer.enabled=false;
            _modelVisible=false;
        }

        /// <summary>
        /// Returns false and hides everything when there is nothing to crack: an empty or
        /// out-of-range voxel, damage outside 1 to 99 percent, no damage textures or a cutout-cross
        /// voxel. It also returns false if the prefab cannot be loaded. It returns true when either
        /// the model overlay or the box is shown.
        /// </summary>
        public bool Show(VoxelPlayEnvironment environment,VoxelChunk chunk,int index,
            int percent)
        {
            Texture2D[] textures=environment!=null&&environment.world!=null?
                environment.world.voxelDamageTextures:null;
            if(chunk==null||index<0||index>=chunk.voxels.Length||
                !chunk.voxels[index].hasContent||percent<=0||percent>=100||
                textures==null||textures.Length==0)
            {
                Hide();
                return false;
            }
            // Higher damage selects lower indices: with 10 textures, 25 percent gives floor(7.5) =
            // 7 and 95 percent gives floor(0.5) = 0. The clamp keeps the index in range.
            TextureIndex=Mathf.Clamp(Mathf.FloorToInt(textures.Length*
                (1f-percent/100f)),0,textures.Length-1);
            VoxelDefinition definition=environment.GetVoxelDefinition(chunk.voxels[index].typeIndex);
            // Cross-shaped cutout voxels get no cracks at all.
            if(definition!=null&&definition.renderType==RenderType.CutoutCross)
            {
                Hide();
                return false;
            }
            // Custom voxels try the model overlay first; if it cannot be drawn, control falls
            // through to the box.
            if(definition!=null&&definition.renderType==RenderType.Custom&&
                ShowOnModel(environment,chunk,index,definition,
                    textures[TextureIndex]))
            {
                if(_renderer!=null)_renderer.enabled=false;
                return true;
            }
            _modelVisible=false;
            // The prefab is instantiated once, under this object, and given its own material copy,
            // so texture and light changes do not affect the shared asset.
            if(_renderer==null)
            {
                GameObject prefab=Resources.Load<GameObject>(
                    "VoxelPlay/Prefabs/DamagedVoxel");
                if(prefab==null)return false;
                GameObject instance=Instantiate(prefab,transform);
                instance.name="Authoritative mining cracks";
                _renderer=instance.GetComponent<Renderer>();
                _material=new Material(_renderer.sharedMaterial);
                _renderer.sharedMaterial=_material;
            }
            VoxelPlaceholder placeholder=environment.GetVoxelPlaceholder(
                chunk,index,true);
            Transform surface=placeholder.transform;
            Bounds bounds=placeholder.bounds;
            // Prefers the model mesh's own bounds and transform when the placeholder has one, so
            // the box wraps the visible model rather than the placeholder.
            if(placeholder.modelMeshFilter!=null&&
                placeholder.modelMeshFilter.sharedMesh!=null)
            {
                surface=placeholder.modelMeshFilter.transform;
                bounds=placeholder.modelMeshFilter.sharedMesh.bounds;
            }
            // The centre, rotation and world-scaled size of those bounds make the box cover the
            // surface.
            _renderer.transform.position=surface.TransformPoint(bounds.center);
            _renderer.transform.rotation=surface.rotation;
            _renderer.transform.localScale=Vector3.Scale(bounds.size,
                surface.lossyScale);
            _material.mainTexture=textures[TextureIndex];
            // Lighting is sampled from the cell one unit above the voxel.
            _material.SetInt("_VoxelLight",environment.GetVoxelLightPacked(
                environment.GetVoxelPosition(chunk,index)+Vector3d.up));
            _renderer.enabled=true;
            return true;
        }

        private const float ModelCrackTiling=1.5f;
        /// <summary>
        /// Reused list of meshes with their world matrices to draw; it is cleared on each call.
        /// </summary>
        private readonly List<(Mesh mesh,Matrix4x4 matrix)> _modelParts=
            new List<(Mesh,Matrix4x4)>();

        /// <summary>
        /// Gathers meshes from the placeholder's active parts and, if there are none, builds one
        /// instance from the definition's mesh. Returns false when there is nothing to draw or the
        /// shader cannot be loaded.
        /// </summary>
        private bool ShowOnModel(VoxelPlayEnvironment environment,
            VoxelChunk chunk,int index,VoxelDefinition definition,Texture2D crack)
        {
            _modelParts.Clear();
            VoxelPlaceholder placeholder=environment.GetVoxelPlaceholder(
                chunk,index,false);
            if(placeholder!=null&&placeholder.parts!=null)
                foreach(VoxelPlaceholder.ModelParts part in placeholder.parts)
                {
                    MeshFilter filter=part.meshFilter;
                    if(filter==null||filter.sharedMesh==null||
                        !filter.gameObject.activeInHierarchy)continue;
                    _modelParts.Add((filter.sharedMesh,
                        filter.transform.localToWorldMatrix));
                }
            if(_modelParts.Count==0&&definition.mesh!=null)
            {
                Vector3d position=environment.GetVoxelPosition(chunk,index);
                Quaternion rotation=definition.GetRotation(position);
                float customRotation=chunk.voxels[index].GetTextureRotationDegrees();
                // A per-voxel texture rotation is applied as an extra turn about the vertical
                // axis.
                if(customRotation!=0)rotation*=Quaternion.Euler(0,customRotation,0);
                // The definition's offset is rotated along with the model before it is added to
                // the voxel position.
                Vector3 translation=(Vector3)(position+rotation*
                    definition.GetOffset(position));
                _modelParts.Add((definition.mesh,Matrix4x4.TRS(
                    translation,rotation,definition.scale)));
            }
            if(_modelParts.Count==0)
            {
                _modelVisible=false;return false;
            }
            if(_modelMaterial==null)
            {
                Shader shader=Resources.Load<Shader>(
                    "IxdeZa/MiningCracksOnModel");
                if(shader==null)return false;
                _modelMaterial=new Material(shader)
                {name="Mining cracks on a model"};
            }
            _modelMaterial.mainTexture=crack;
            _modelMaterial.SetFloat("_Tiling",ModelCrackTiling);
            _modelMaterial.SetFloat("_Light",Mathf.Clamp(
                environment.GetVoxelLight(environment.GetVoxelPosition(chunk,index)+
                Vector3d.up),0.15f,1f));
            RenderParams parameters=new RenderParams(_modelMaterial)
            {
                shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off,
                receiveShadows=false,layer=gameObject.layer
            };
            // Every submesh is drawn with the crack material, so models with several materials are
            // fully covered.
            foreach((Mesh mesh,Matrix4x4 matrix) in _modelParts)
                for(int submesh=0;submesh<mesh.subMeshCount;submesh++)
                    Graphics.RenderMesh(ref parameters,mesh,submesh,matrix);
            _modelVisible=true;
            return true;
        }

        /// <summary>
        /// Hiding on disable clears the visible state, so Visible reports false while the component
        /// is off.
        /// </summary>
        private void OnDisable()
        {
            Hide();
        }

        /// <summary>
        /// Only the two material copies are destroyed here; the prefab instance is a child and is
        /// destroyed along with this object.
        /// </summary>
        private void OnDestroy()
        {
            if(_material!=null)Destroy(_material);
            if(_modelMaterial!=null)Destroy(_modelMaterial);
        }
    }
}
