/*
 * Draws a voxel selection in the scene: a translucent fill and a wireframe around the inclusive
 * box between two corner cells, a wireframe marker on each corner, and a hover marker while
 * selecting. EnsureSetup builds a child hierarchy once, with its own materials and shared meshes,
 * and is called from Awake, OnEnable or the first UpdateVisuals. Each UpdateVisuals call then
 * places, scales and shows the pieces, while HideAll and OnDisable hide them. The meshes and
 * materials are created in code, so Cleanup destroys them explicitly. BuildCubeMesh and
 * BuildBoxWireframeMesh are static helpers that return meshes centred on the origin.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace IxdeZa.Integrations.VoxelPlay4
{
    [DisallowMultipleComponent]
    public sealed class VoxelWorkshopSelectionVisualizer : MonoBehaviour
    {
        /// <summary>
        /// Side of the square cross section of every wireframe bar, in world units when the mesh is
        /// drawn at scale one.
        /// </summary>
        private const float DefaultBoxLineWidth = 0.035f;

        /// <summary>
        /// Parent of every visual. EnsureSetup treats null here as "not built yet" and uses no
        /// other check.
        /// </summary>
        private GameObject rootObject;
        private GameObject cornerAObject;
        private GameObject cornerBObject;
        private GameObject boundsBoxObject;
        private GameObject boundsLinesObject;
        private GameObject hoverBoxObject;

        private MeshFilter boundsBoxFilter;
        private MeshRenderer boundsBoxRenderer;
        private MeshFilter boundsLinesFilter;
        private MeshRenderer boundsLinesRenderer;
        private MeshFilter cornerAFilter;
        private MeshRenderer cornerARenderer;
        private MeshFilter cornerBFilter;
        private MeshRenderer cornerBRenderer;
        private MeshFilter hoverFilter;
        private MeshRenderer hoverRenderer;

        /// <summary>
        /// Each component creates its own materials in CreateMaterials and destroys them in
        /// Cleanup; they are not shared with other instances.
        /// </summary>
        private Material fillMaterial;
        private Material lineMaterial;
        private Material cornerAMaterial;
        private Material cornerBMaterial;
        private Material hoverMaterial;
        /// <summary>
        /// cubeFillMesh and unitBoxLinesMesh are built once and shared by several renderers, while
        /// boundsLinesMesh is rebuilt whenever a selection is drawn.
        /// </summary>
        private Mesh cubeFillMesh;
        private Mesh unitBoxLinesMesh;
        private Mesh boundsLinesMesh;

        /// <summary>
        /// Copies of the arguments of the latest UpdateVisuals call, written at the end of that
        /// call.
        /// </summary>
        private Vector3Int lastMin;
        private Vector3Int lastMax;
        private bool lastHasMin;
        private bool lastHasMax;
        private bool lastHasSelection;
        private Vector3Int? lastHoverCell;

        private void Awake()
        {
            // Builds the visuals at once; later EnsureSetup calls return immediately.
            EnsureSetup();
        }

        private void OnEnable()
        {
            // Re-enabling activates only the root. The children stay inactive, because OnDisable
            // hid them, until UpdateVisuals turns them on again.
            EnsureSetup();
            if (rootObject != null)
            {
                rootObject.SetActive(true);
            }
        }

        private void OnDisable()
        {
            // The children are hidden as well as the root, so a later enable starts with nothing
            // visible.
            HideAll();
            if (rootObject != null)
            {
                rootObject.SetActive(false);
            }
        }

        private void OnDestroy()
        {
            // Runtime-created meshes and materials are not freed along with the component, so
            // Cleanup destroys them.
            Cleanup();
        }

        private void EnsureSetup()
        {
            // Once the root exists, repeated calls from Awake, OnEnable and UpdateVisuals do
            // nothing.
            if (rootObject != null)
            {
                return;
            }

            rootObject = new GameObject("VoxelWorkshop_SelectionVisualizer");
            // A local identity transform places the root exactly on the host. UpdateVisuals,
            // however, positions the children in world coordinates.
            rootObject.transform.SetParent(transform, false);
            rootObject.transform.localPosition = Vector3.zero;
            rootObject.transform.localRotation = Quaternion.identity;
            rootObject.transform.localScale = Vector3.one;

            // The materials and shared meshes must exist before the children below assign them.
            CreateMaterials();
            CreateSharedMeshes();

            boundsBoxObject = new GameObject("SelectionBounds_Fill", typeof(MeshFilter), typeof(MeshRenderer));
            boundsBoxObject.transform.SetParent(rootObject.transform, false);
            boundsBoxFilter = boundsBoxObject.GetComponent<MeshFilter>();
            boundsBoxRenderer = boundsBoxObject.GetComponent<MeshRenderer>();
            boundsBoxFilter.sharedMesh = cubeFillMesh;
            boundsBoxRenderer.sharedMaterial = fillMaterial;
            boundsBoxRenderer.shadowCastingMode = ShadowCastingMode.Off;
            boundsBoxRenderer.receiveShadows = false;
            boundsBoxObject.SetActive(false);

            // No mesh is assigned here; UpdateVisuals builds one sized to the selection.
            boundsLinesObject = new GameObject("SelectionBounds_Lines", typeof(MeshFilter), typeof(MeshRenderer));
            boundsLinesObject.transform.SetParent(rootObject.transform, false);
            boundsLinesFilter = boundsLinesObject.GetComponent<MeshFilter>();
            boundsLinesRenderer = boundsLinesObject.GetComponent<MeshRenderer>();
            boundsLinesRenderer.sharedMaterial = lineMaterial;
            boundsLinesRenderer.shadowCastingMode = ShadowCastingMode.Off;
            boundsLinesRenderer.receiveShadows = false;
            boundsLinesObject.SetActive(false);

            // The corner markers and the hover marker share the single unit wireframe mesh and
            // differ only in material and position.
            cornerAObject = new GameObject("CornerA_Marker", typeof(MeshFilter), typeof(MeshRenderer));
            cornerAObject.transform.SetParent(rootObject.transform, false);
            cornerAFilter = cornerAObject.GetComponent<MeshFilter>();
            cornerARenderer = cornerAObject.GetComponent<MeshRenderer>();
            cornerAFilter.sharedMesh = unitBoxLinesMesh;
            cornerARenderer.sharedMaterial = cornerAMaterial;
            cornerARenderer.shadowCastingMode = ShadowCastingMode.Off;
            cornerARenderer.receiveShadows = false;
            cornerAObject.SetActive(false);

            cornerBObject = new GameObject("CornerB_Marker", typeof(MeshFilter), typeof(MeshRenderer));
            cornerBObject.transform.SetParent(rootObject.transform, false);
            cornerBFilter = cornerBObject.GetComponent<MeshFilter>();
            cornerBRenderer = cornerBObject.GetComponent<MeshRenderer>();
            cornerBFilter.sharedMesh = unitBoxLinesMesh;
            cornerBRenderer.sharedMaterial = cornerBMaterial;
            cornerBRenderer.shadowCastingMode = ShadowCastingMode.Off;
            cornerBRenderer.receiveShadows = false;
            cornerBObject.SetActive(false);

            hoverBoxObject = new GameObject("Hover_Marker", typeof(MeshFilter), typeof(MeshRenderer));
            hoverBoxObject.transform.SetParent(rootObject.transform, false);
            hoverFilter = hoverBoxObject.GetComponent<MeshFilter>();
            hoverRenderer = hoverBoxObject.GetComponent<MeshRenderer>();
            hoverFilter.sharedMesh = unitBoxLinesMesh;
            hoverRenderer.sharedMaterial = hoverMaterial;
            hoverRenderer.shadowCastingMode = ShadowCastingMode.Off;
            hoverRenderer.receiveShadows = false;
            hoverBoxObject.SetActive(false);
        }

        private void CreateMaterials()
        {
            // All five materials use this one shader and differ only in colour.
            Shader transparentShader = FindTransparentShader();

            fillMaterial = new Material(transparentShader) { name = "SelectionFill_Mat" };
            // Alpha 0.18 makes the fill faint; the lines and corners use 0.95 and the hover marker
            // 0.75.
            SetMaterialColor(fillMaterial, new Color(0f, 0.9f, 1f, 0.18f));
            ConfigureTransparentMaterial(fillMaterial);

            lineMaterial = new Material(transparentShader) { name = "SelectionLines_Mat" };
            SetMaterialColor(lineMaterial, new Color(0f, 0.95f, 1f, 0.95f));
            ConfigureTransparentMaterial(lineMaterial);

            cornerAMaterial = new Material(transparentShader) { name = "CornerA_Mat" };
            SetMaterialColor(cornerAMaterial, new Color(0.18f, 0.9f, 0.44f, 0.95f));
            ConfigureTransparentMaterial(cornerAMaterial);

            cornerBMaterial = new Material(transparentShader) { name = "CornerB_Mat" };
            SetMaterialColor(cornerBMaterial, new Color(0.20f, 0.60f, 1f, 0.95f));
            ConfigureTransparentMaterial(cornerBMaterial);

            hoverMaterial = new Material(transparentShader) { name = "Hover_Mat" };
            SetMaterialColor(hoverMaterial, new Color(1f, 0.85f, 0.2f, 0.75f));
            ConfigureTransparentMaterial(hoverMaterial);
        }

        private static Shader FindTransparentShader()
        {
            // Tries shaders in order from URP's unlit shader down to Standard and returns the
            // first one found, or null when none of the five is found.
            Shader shader = Shader.Find("Universal Render Pipeline/Unlit");
            if (shader == null)
            {
                shader = Shader.Find("Sprites/Default");
            }
            if (shader == null)
            {
                shader = Shader.Find("Unlit/Color");
            }
            if (shader == null)
            {
                shader = Shader.Find("Legacy Shaders/Transparent/Diffuse");
            }
            if (shader == null)
            {
                shader = Shader.Find("Standard");
            }
            return shader;
        }

        private static void SetMaterialColor(Material mat, Color color)
        {
            if (mat == null)
            {
                return;
            }

            // Writes the colour under both common property names, because which one the shader
            // reads depends on the shader; the HasProperty checks skip any name the shader lacks.
            if (mat.HasProperty("_BaseColor"))
            {
                mat.SetColor("_BaseColor", color);
            }
            if (mat.HasProperty("_Color"))
            {
                mat.SetColor("_Color", color);
            }
            mat.color = color;
        }

        private static void ConfigureTransparentMaterial(Material mat)
        {
            if (mat == null)
            {
                return;
            }

            // _Surface 1 and _Blend 0 are URP's material settings for transparent alpha blending.
            // The blend factors give standard alpha blending: result = src × a + dst × (1 − a).
            mat.SetFloat("_Surface", 1f);
            mat.SetFloat("_Blend", 0f);
            mat.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
            mat.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            // With no depth write, overlapping translucent pieces do not hide each other through
            // the depth buffer.
            mat.SetInt("_ZWrite", 0);
            // With culling off, back faces are drawn too, so the box's inner faces show when the
            // camera is inside the selection.
            mat.SetInt("_Cull", (int)CullMode.Off);
            // Queue 3100 (Transparent is 3000) draws these after ordinary transparent objects.
            mat.renderQueue = (int)RenderQueue.Transparent + 100;
        }

        private void CreateSharedMeshes()
        {
            // Both meshes are unit size: the fill is stretched by its transform scale, and each
            // marker covers exactly one cell.
            cubeFillMesh = BuildCubeMesh(Vector3.one);
            unitBoxLinesMesh = BuildBoxWireframeMesh(Vector3.one, DefaultBoxLineWidth);
        }

        public void UpdateVisuals(bool hasMin, Vector3Int minCell, bool hasMax, Vector3Int maxCell, bool isSelectMode, Vector3Int? hoveredVoxelCell = null)
        {
            // Builds the visuals on first use, so a caller does not depend on Awake having run.
            EnsureSetup();

            // The box needs both corners; a single corner still gets its own marker below.
            bool hasSelection = hasMin && hasMax;

            if (hasSelection)
            {
                // Component-wise min and max let the corners come in any order, even mixed from
                // axis to axis.
                Vector3Int selectionMin = Vector3Int.Min(minCell, maxCell);
                Vector3Int selectionMax = Vector3Int.Max(minCell, maxCell);
                // Bounds are inclusive cells, hence the +1. Example: corners (4,1,5) and (2,0,5)
                // give min (2,0,5), max (4,1,5), size (3,2,1) and centre (2,0,5) + (1.5,1,0.5) =
                // (3.5,1,5.5).
                Vector3 selectionSize = (Vector3)(selectionMax - selectionMin + Vector3Int.one);
                Vector3 selectionCenter = (Vector3)selectionMin + selectionSize * 0.5f;

                // Scaling the unit cube by the selection size gives the fill box.
                boundsBoxObject.transform.position = selectionCenter;
                boundsBoxObject.transform.localScale = selectionSize;
                boundsBoxObject.SetActive(true);

                // The previous selection mesh is destroyed before a new one replaces it, so a
                // fresh wireframe mesh is made on every call with a selection; Destroy takes
                // effect at the end of the frame.
                if (boundsLinesMesh != null)
                {
                    Destroy(boundsLinesMesh);
                }
                // The wireframe is rebuilt at its real size instead of being scaled. Scaling would
                // stretch each bar's 0.035 cross section along with the box.
                boundsLinesMesh = BuildBoxWireframeMesh(selectionSize, DefaultBoxLineWidth);
                boundsLinesFilter.sharedMesh = boundsLinesMesh;
                boundsLinesObject.transform.position = selectionCenter;
                // Scale stays one because the size is already built into the mesh.
                boundsLinesObject.transform.localScale = Vector3.one;
                boundsLinesObject.SetActive(true);
            }
            else
            {
                boundsBoxObject.SetActive(false);
                boundsLinesObject.SetActive(false);
            }

            if (hasMin)
            {
                // Cell c spans c to c+1, so its centre is c + 0.5. Corner A marks minCell as
                // passed in, not the sorted minimum.
                cornerAObject.transform.position = (Vector3)minCell + Vector3.one * 0.5f;
                cornerAObject.SetActive(true);
            }
            else
            {
                cornerAObject.SetActive(false);
            }

            if (hasMax)
            {
                // Corner B likewise marks maxCell as passed in, which may be the smaller corner.
                cornerBObject.transform.position = (Vector3)maxCell + Vector3.one * 0.5f;
                cornerBObject.SetActive(true);
            }
            else
            {
                cornerBObject.SetActive(false);
            }

            // The hover marker shows only in select mode and only when a hovered cell is supplied.
            if (isSelectMode && hoveredVoxelCell.HasValue)
            {
                Vector3Int v = hoveredVoxelCell.Value;
                hoverBoxObject.transform.position = (Vector3)v + Vector3.one * 0.5f;
                hoverBoxObject.SetActive(true);
            }
            else
            {
                hoverBoxObject.SetActive(false);
            }

            lastHasMin = hasMin;
            lastMin = minCell;
            lastHasMax = hasMax;
            lastMax = maxCell;
            lastHasSelection = hasSelection;
            lastHoverCell = hoveredVoxelCell;
        }

        public void HideAll()
        {
            // Every object is null-checked because HideAll is public and can run before setup has
            // built anything.
            if (boundsBoxObject != null)
            {
                boundsBoxObject.SetActive(false);
            }
            if (boundsLinesObject != null)
            {
                boundsLinesObject.SetActive(false);
            }
            if (cornerAObject != null)
            {
                cornerAObject.SetActive(false);
            }
            if (cornerBObject != null)
            {
                cornerBObject.SetActive(false);
            }
            if (hoverBoxObject != null)
            {
                hoverBoxObject.SetActive(false);
            }
        }

        private void Cleanup()
        {
            // Runtime meshes and materials are not owned by the GameObjects, so each is destroyed
            // on its own. The root goes last, taking all child objects with it.
            if (boundsLinesMesh != null)
            {
                DestroyImmediate(boundsLinesMesh);
            }
            if (cubeFillMesh != null)
            {
                DestroyImmediate(cubeFillMesh);
            }
            if (unitBoxLinesMesh != null)
            {
                DestroyImmediate(unitBoxLinesMesh);
            }
            if (fillMaterial != null)
            {
                DestroyImmediate(fillMaterial);
            }
            if (lineMaterial != null)
            {
                DestroyImmediate(lineMaterial);
            }
            if (cornerAMaterial != null)
            {
                DestroyImmediate(cornerAMaterial);
            }
            if (cornerBMaterial != null)
            {
                DestroyImmediate(cornerBMaterial);
            }
            if (hoverMaterial != null)
            {
                DestroyImmediate(hoverMaterial);
            }
            if (rootObject != null)
            {
                DestroyImmediate(rootObject);
            }
        }

        public static Mesh BuildCubeMesh(Vector3 size)
        {
            // Centred on the origin and spanning ±size/2 on each axis.
            Mesh mesh = new Mesh { name = "CubeMesh" };
            Vector3 extents = size * 0.5f;

            // Uses four vertices per face, 24 in all, rather than 8 shared corners.
            // RecalculateNormals therefore gives each face flat normals instead of averaging them
            // across edges.
            Vector3[] vertices = new Vector3[]
            {
                // Front face (Z+)
                new Vector3(-extents.x, -extents.y, extents.z),
                new Vector3(extents.x, -extents.y, extents.z),
                new Vector3(extents.x, extents.y, extents.z),
                new Vector3(-extents.x, extents.y, extents.z),

                // Back face (Z-)
                new Vector3(extents.x, -extents.y, -extents.z),
                new Vector3(-extents.x, -extents.y, -extents.z),
                new Vector3(-extents.x, extents.y, -extents.z),
                new Vector3(extents.x, extents.y, -extents.z),

                // Top face (Y+)
                new Vector3(-extents.x, extents.y, extents.z),
                new Vector3(extents.x, extents.y, extents.z),
                new Vector3(extents.x, extents.y, -extents.z),
                new Vector3(-extents.x, extents.y, -extents.z),

                // Bottom face (Y-)
                new Vector3(-extents.x, -extents.y, -extents.z),
                new Vector3(extents.x, -extents.y, -extents.z),
                new Vector3(extents.x, -extents.y, extents.z),
                new Vector3(-extents.x, -extents.y, extents.z),

                // Left face (X-)
                new Vector3(-extents.x, -extents.y, -extents.z),
                new Vector3(-extents.x, -extents.y, extents.z),
                new Vector3(-extents.x, extents.y, extents.z),
                new Vector3(-extents.x, extents.y, -extents.z),

                // Right face (X+)
                new Vector3(extents.x, -extents.y, extents.z),
                new Vector3(extents.x, -extents.y, -extents.z),
                new Vector3(extents.x, extents.y, -extents.z),
                new Vector3(extents.x, extents.y, extents.z),
            };

            // Two triangles per face, each using only that face's four vertices: 12 triangles, 36
            // indices.
            int[] triangles = new int[]
            {
                0, 2, 1, 0, 3, 2,    // Front
                4, 6, 5, 4, 7, 6,    // Back
                8, 10, 9, 8, 11, 10,  // Top
                12, 14, 13, 12, 15, 14, // Bottom
                16, 18, 17, 16, 19, 18, // Left
                20, 22, 21, 20, 23, 22, // Right
            };

            mesh.vertices = vertices;
            mesh.triangles = triangles;
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        public static Mesh BuildBoxWireframeMesh(Vector3 size, float lineWidth)
        {
            // Makes twelve bars, one per box edge. Each bar is centred on its edge, runs the full
            // edge length and has a lineWidth square cross section, so it reaches lineWidth/2 past
            // each face and the bars overlap at the corners.
            Mesh mesh = new Mesh { name = "BoxWireframeMesh" };
            Vector3 extents = size * 0.5f;

            // The capacities match the output exactly: 12 bars × 24 vertices = 288, and 12 × 36
            // indices = 432.
            List<Vector3> verts = new List<Vector3>(72 * 4);
            List<int> tris = new List<int>(108 * 4);

            // 12 edges of a box, each as a thin box bar.

            // Edges along X: 4 edges
            AddBar(verts, tris, new Vector3(0, extents.y, extents.z), new Vector3(size.x, lineWidth, lineWidth));   // Top-front (X edge at Z+)
            // Example for a unit box: this bar is centred at (0, 0.5, -0.5) with size (1, 0.035,
            // 0.035).
            AddBar(verts, tris, new Vector3(0, extents.y, -extents.z), new Vector3(size.x, lineWidth, lineWidth));  // Top-back
            AddBar(verts, tris, new Vector3(0, -extents.y, extents.z), new Vector3(size.x, lineWidth, lineWidth));  // Bottom-front
            AddBar(verts, tris, new Vector3(0, -extents.y, -extents.z), new Vector3(size.x, lineWidth, lineWidth)); // Bottom-back

            // Vertical edges (Y): 4 edges
            AddBar(verts, tris, new Vector3(-extents.x, 0, extents.z), new Vector3(lineWidth, size.y, lineWidth));  // Front-left
            AddBar(verts, tris, new Vector3(extents.x, 0, extents.z), new Vector3(lineWidth, size.y, lineWidth));   // Front-right
            AddBar(verts, tris, new Vector3(-extents.x, 0, -extents.z), new Vector3(lineWidth, size.y, lineWidth)); // Back-left
            AddBar(verts, tris, new Vector3(extents.x, 0, -extents.z), new Vector3(lineWidth, size.y, lineWidth));  // Back-right

            // Edges along Z: 4 edges
            AddBar(verts, tris, new Vector3(-extents.x, extents.y, 0), new Vector3(lineWidth, lineWidth, size.z));    // Top-left (Z edge)
            AddBar(verts, tris, new Vector3(extents.x, extents.y, 0), new Vector3(lineWidth, lineWidth, size.z));     // Top-right
            AddBar(verts, tris, new Vector3(-extents.x, -extents.y, 0), new Vector3(lineWidth, lineWidth, size.z));  // Bottom-left
            AddBar(verts, tris, new Vector3(extents.x, -extents.y, 0), new Vector3(lineWidth, lineWidth, size.z));   // Bottom-right

            mesh.vertices = verts.ToArray();
            mesh.triangles = tris.ToArray();
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        private static void AddBar(List<Vector3> verts, List<int> tris, Vector3 center, Vector3 barSize)
        {
            // Half extents, used as offsets from the bar's centre.
            Vector3 he = barSize * 0.5f;
            // This bar's indices start after the vertices already in the list, so the bars share
            // no vertices.
            int start = verts.Count;

            // 24 vertices per bar (6 faces * 4 verts) for proper normals
            Vector3[] barVerts = new Vector3[]
            {
                center + new Vector3(-he.x, -he.y, he.z),
                center + new Vector3(he.x, -he.y, he.z),
                center + new Vector3(he.x, he.y, he.z),
                center + new Vector3(-he.x, he.y, he.z),
                center + new Vector3(he.x, -he.y, -he.z),
                center + new Vector3(-he.x, -he.y, -he.z),
                center + new Vector3(-he.x, he.y, -he.z),
                center + new Vector3(he.x, he.y, -he.z),
                center + new Vector3(-he.x, he.y, he.z),
                center + new Vector3(he.x, he.y, he.z),
                center + new Vector3(he.x, he.y, -he.z),
                center + new Vector3(-he.x, he.y, -he.z),
                center + new Vector3(-he.x, -he.y, -he.z),
                center + new Vector3(he.x, -he.y, -he.z),
                center + new Vector3(he.x, -he.y, he.z),
                center + new Vector3(-he.x, -he.y, he.z),
                center + new Vector3(-he.x, -he.y, -he.z),
                center + new Vector3(-he.x, -he.y, he.z),
                center + new Vector3(-he.x, he.y, he.z),
                center + new Vector3(-he.x, he.y, -he.z),
                center + new Vector3(he.x, -he.y, he.z),
                center + new Vector3(he.x, -he.y, -he.z),
                center + new Vector3(he.x, he.y, -he.z),
                center + new Vector3(he.x, he.y, he.z),
            };
            // Uses the same face order and vertex layout as BuildCubeMesh, so the same index
            // pattern applies.
            verts.AddRange(barVerts);

            // Local indices 0 to 23, shifted by start below.
            int[] triIndices = new int[]
            {
                0, 2, 1, 0, 3, 2,
                4, 6, 5, 4, 7, 6,
                8, 10, 9, 8, 11, 10,
                12, 14, 13, 12, 15, 14,
                16, 18, 17, 16, 19, 18,
                20, 22, 21, 20, 23, 22,
            };

            for (int i = 0; i < triIndices.Length; i++)
            {
                tris.Add(start + triIndices[i]);
            }
        }
    }
}
