/*
 * Exercises four demo components through a simulated engine loop and checks what they visibly do:
 * path agents and a foe close in on their target, a key press spawns converted meshes in front of
 * the camera, and a billboard turns its label. xUnit builds a fresh test object for each test, so
 * the constructor resets the engine loop before every test. Each test then builds its world and
 * objects, advances frames, and asserts on positions, meshes or voxels. The shared "UnityEngine"
 * collection keeps these tests from running in parallel with other tests that touch the same
 * engine state.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.InputSystem;
using VoxelPlay;
using VoxelPlayDemos;
using Xunit;

namespace IxdeZa.Tests.VoxelPlayDemos
{
    [Collection("UnityEngine")]
    public class DemoSceneTests
    {
        public DemoSceneTests() => EngineLoop.Reset();

        /// <summary>
        /// The "MainCamera" tag is what Unity's Camera.main lookup searches for.
        /// </summary>
        static Camera MainCamera(Vector3 position)
        {
            var go = new GameObject("Main Camera");
            go.tag = "MainCamera";
            go.transform.position = position;
            return go.AddComponent<Camera>();
        }

        [Fact]
        public void DemoNativePathFinding_builds_its_course_and_its_agents_walk_to_the_player()
        {
            DemoWorld demo = DemoWorld.Create(DemoWorld.Flat(60.5f));
            var player = new GameObject("Player");
            player.transform.position = new Vector3(0.5f, 62f, 0.5f);
            // The assertion at the agent filter only counts agents whose target is this player's
            // transform, which ties the check to the controller assigned here.
            demo.Env.characterController = player.AddComponent<VoxelPlayFirstPersonController>();
            var prefab = new GameObject("Agent");
            prefab.AddComponent<VoxelPlayPathAgent>();
            var scene = new GameObject("Demo").AddComponent<DemoNativePathFinding>();
            scene.agentPrefab = prefab;
            // Zero medium and giant agents leave exactly the three small ones, so the count check
            // can be exact.
            scene.agentCount = 3;
            scene.mediumAgentCount = 0;
            scene.giantAgentCount = 0;

            // Init runs one second after the environment is ready.
            EngineLoop.RunFrames(70);

            // The raised floor west of the spawn stands three voxels over the ground.
            Assert.Equal(demo.Grass, demo.Env.GetVoxel(new Vector3d(-19.5, 64.5, 5.5)).type);
            VoxelPlayPathAgent[] agents = VoxelPlayPathAgent.ActiveAgents.Where(a => a.target == player.transform).ToArray();
            Assert.Equal(3, agents.Length);
            // Distances are recorded once the agents exist, before they walk, so each agent is
            // compared with its own start.
            float[] before = agents.Select(a => Vector3.Distance(a.transform.position, player.transform.position)).ToArray();
            EngineLoop.RunFrames(300);
            for (int i = 0; i < agents.Length; i++)
            {
                float after = Vector3.Distance(agents[i].transform.position, player.transform.position);
                // An agent that started within three units of the player cannot gain another
                // three, so ending under three also passes; for example, an agent at 2.5 passes
                // even if it never moves.
                Assert.True(after < before[i] - 3f || after < 3f, "agent " + i + ": " + before[i] + " -> " + after);
            }
        }

        [Fact]
        public void FoeController_chases_the_camera()
        {
            DemoWorld demo = DemoWorld.Create(DemoWorld.Flat(60.5f));
            demo.Env.cameraMain = MainCamera(new Vector3(10f, 62f, 0f));
            var foe = new GameObject("Foe");
            foe.transform.position = new Vector3(0f, 61f, 0f);
            foe.AddComponent<FoeController>();
            // The NavMeshAgent must exist after one frame; a null here fails before the long wait
            // below.
            EngineLoop.RunFrame();
            NavMeshAgent agent = foe.GetComponent<NavMeshAgent>();
            Assert.NotNull(agent);

            // The foe starts at (0,61,0), so its first distance to the camera is about sqrt(10² +
            // 1²) ≈ 10.05, and 60 frames must cut that by more than three.
            Assert.True(EngineLoop.RunFramesUntil(() => agent.destination == new Vector3(10f, 62f, 0f), 3000));
            float before = Vector3.Distance(foe.transform.position, demo.Env.cameraMain.transform.position);
            EngineLoop.RunFrames(60);
            Assert.True(Vector3.Distance(foe.transform.position, demo.Env.cameraMain.transform.position) < before - 3f);
        }

        [Fact]
        public void DemoConverterTest_T_spawns_the_tree_model_and_the_voxel_in_front_of_the_camera()
        {
            DemoWorld demo = DemoWorld.Create(DemoWorld.Flat(60.5f));
            // The camera keeps the identity rotation, so it looks along +z from (0,62,0).
            MainCamera(new Vector3(0f, 62f, 0f));
            var tree = ScriptableObject.CreateInstance<ModelDefinition>();
            // A 1×2×1 model with stone at index 0 and grass at index 1 gives two stacked cubes.
            tree.sizeX = 1; tree.sizeY = 2; tree.sizeZ = 1;
            tree.bits = new[] { new ModelBit { voxelIndex = 0, voxelDefinition = demo.Stone }, new ModelBit { voxelIndex = 1, voxelDefinition = demo.Grass } };
            var test = new GameObject("Converter").AddComponent<DemoConverterTest>();
            test.treeModel = tree;
            test.pbrVoxel = demo.Grass;

            Keyboard.current[Key.T].Tap();
            EngineLoop.RunFrame();

            // Four metres ahead of the camera (looking along +z), two to each side.
            GameObject treeObject = GameObject.Find("Test_TreeModel");
            Assert.Equal(new Vector3(-2f, 62f, 4f), treeObject.transform.position);
            // Two stacked cubes share one hidden face each, which leaves 10 faces of 4 vertices,
            // or 40; the single voxel below has 6 faces, or 24.
            Assert.Equal(40, treeObject.GetComponent<MeshFilter>().sharedMesh.vertexCount);
            GameObject voxelObject = GameObject.Find("Test_PBRVoxel");
            Assert.Equal(new Vector3(2f, 62f, 4f), voxelObject.transform.position);
            Assert.Equal(24, voxelObject.GetComponent<MeshFilter>().sharedMesh.vertexCount);

            // Pressing T again replaces both objects.
            EngineLoop.RunFrame();
            Keyboard.current[Key.T].Tap();
            EngineLoop.RunFrames(2);
            // Unity overloads == so that a destroyed object compares equal to null even though the
            // C# reference remains; Assert.Null would not see that.
            Assert.True(treeObject == null);
            Assert.NotNull(GameObject.Find("Test_TreeModel"));
        }

        [Fact]
        public void DemoLabelBillboard_turns_the_label_to_face_away_from_the_camera()
        {
            // The camera sits at the origin and the label at (3,5,3).
            MainCamera(Vector3.zero);
            var label = new GameObject("Label");
            label.transform.position = new Vector3(3f, 5f, 3f);
            label.AddComponent<DemoLabelBillboard>();

            EngineLoop.RunFrame();

            // The horizontal direction from the camera to the label is (3,0,3), which normalises
            // to (0.7071, 0, 0.7071); the 5-unit height difference is dropped, so y is zero.
            Vector3 forward = label.transform.forward;
            Assert.Equal(0f, forward.y, 3);
            Assert.Equal(0.7071f, forward.x, 3);
            Assert.Equal(0.7071f, forward.z, 3);
        }
    }
}
