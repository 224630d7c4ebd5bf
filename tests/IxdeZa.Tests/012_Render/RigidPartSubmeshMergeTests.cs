using System.Collections.Generic;
using IxdeZa.Bootstrap;
using UnityEngine;
using Xunit;

namespace IxdeZa.Tests.Render;

[Collection("UnityEngine")]
public sealed class RigidPartSubmeshMergeTests
{
    static void Part(GameObject body, string name, params Material[] materials)
    {
        var part = new GameObject(name);
        part.transform.SetParent(body.transform, false);
        var mesh = new Mesh();
        mesh.SetVertices(new[] { Vector3.zero, Vector3.right, Vector3.up });
        for (int i = 0; i < materials.Length; i++) mesh.SetIndices(new[] { 0, 1, 2 }, MeshTopology.Triangles, i);
        part.AddComponent<MeshFilter>().sharedMesh = mesh;
        part.AddComponent<MeshRenderer>().sharedMaterials = materials;
    }

    // The torso's cloth submesh merges with the arm's; its gem submesh is the only one in its
    // material, yet the torso renderer is hidden, so the gem must still be drawn by a merged mesh.
    [Fact]
    public void ASubmeshAloneInItsMaterialStaysDrawnWhenItsPartIsMerged()
    {
        EngineLoop.Reset();
        var body = new GameObject("body");
        var cloth = new Material(Shader.Find("Standard"));
        var gem = new Material(Shader.Find("Standard"));
        Part(body, "torso", cloth, gem);
        Part(body, "arm", cloth);

        IxdeZaRigidPartMerger.Attach(body).Refresh();

        var drawn = new List<Material>();
        foreach (SkinnedMeshRenderer merged in body.GetComponentsInChildren<SkinnedMeshRenderer>())
            drawn.Add(merged.sharedMaterial);
        Assert.Contains(cloth, drawn);
        Assert.Contains(gem, drawn);
    }
}
