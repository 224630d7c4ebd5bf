// Stand-in for the Unity player's other scenes (besides IxdeZa, IxdeZaScene): the voxel workshop
// (VoxelWorkshopScene), the UI component gallery and the Voxel Play demo scenes, each made by its own
// short builder, registered under its name for SceneManager.LoadScene. `--scene=<name>` on the command
// line starts one of them in place of IxdeZa. A Voxel Play scene holds the environment with its world
// and, as Voxel Play's first-person scenes do, the first-person controller on "Player" with the main
// camera under it at the eyes; the environment's distanceAnchor is the player. The demos' own objects
// stand where the world's ground lies before the player, their serialized fields at their declared
// values except those wired here.
using System;
using IxdeZa.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem.UI;
using UnityEngine.SceneManagement;
using VoxelPlay;
using VoxelPlayDemos;

namespace UnityPlayer
{
    public static class DemoScenes
    {
        /// <summary>The world the Voxel Play scenes hold (the Earth terrain of the built-in worlds).</summary>
        public const string WorldPath = "Worlds/BuiltIn/BuiltIn";
        /// <summary>The height of that world's ground around the origin.</summary>
        public const float GroundY = 53f;
        const string DefaultVoxelPath = "WorldVoxels/built_in_voxel_stone_block";

        public static void Register()
        {
            SceneManager.RegisterSceneBuilder(VoxelWorkshopScene.Name, VoxelWorkshopScene.Build);
            SceneManager.RegisterSceneBuilder("UiComponentGallery", UiComponentGallery);
            SceneManager.RegisterSceneBuilder("GrenadeExploder", GrenadeExploder);
            SceneManager.RegisterSceneBuilder("DemoConverterTest", ConverterTest);
            SceneManager.RegisterSceneBuilder("DemoNativePathFinding", NativePathFinding);
            SceneManager.RegisterSceneBuilder("DemoLabelBillboard", LabelBillboard);
            SceneManager.RegisterSceneBuilder("FoeController", Foe);
        }

        /// <summary>The scene named by `--scene=<name>`, or null for the default scene.</summary>
        public static string Chosen(string[] args)
        {
            foreach (string arg in args)
                if (arg.StartsWith("--scene=", StringComparison.OrdinalIgnoreCase)) return arg.Substring("--scene=".Length);
            return null;
        }

        /// <summary>The environment of a Voxel Play scene with its world, and its first-person player.</summary>
        public static VoxelPlayEnvironment VoxelPlayScene(string name, out VoxelPlayFirstPersonController controller)
        {
            var go = new GameObject(name);
            var environment = go.AddComponent<VoxelPlayEnvironment>();
            environment.world = Resources.Load<WorldDefinition>(WorldPath);
            environment.defaultVoxel = Resources.Load<VoxelDefinition>(DefaultVoxelPath);
            var player = new GameObject("Player");
            controller = player.AddComponent<VoxelPlayFirstPersonController>();
            var view = new GameObject("Main Camera");
            view.transform.SetParent(player.transform, false);
            view.transform.localPosition = new Vector3(0f, controller.characterHeight * 0.4f, 0f);
            view.tag = "MainCamera";
            environment.cameraMain = view.AddComponent<Camera>();
            environment.characterController = controller;
            environment.distanceAnchor = player.transform;
            return environment;
        }

        // The game's UI root (its canvas) with an event system, and the gallery panel made on the safe
        // area as the panel makes itself, open as the scene starts; its close button closes it.
        static void UiComponentGallery()
        {
            new GameObject("EventSystem", typeof(EventSystem), typeof(InputSystemUIInputModule));
            IxdeZaUiComponentGalleryPanel.Create(IxdeZaUiRoot.Create().SafeArea).Open();
        }

        // A grenade (a sphere holding a body and GrenadeExploder) forty metres over the ground five
        // metres before the player: it falls and explodes where it lands.
        static void GrenadeExploder()
        {
            VoxelPlayScene("GrenadeExploder", out _);
            GameObject grenade = Placed(PrimitiveType.Sphere, "Grenade", new Vector3(0.5f, GroundY + 40f, 5.5f));
            grenade.transform.localScale = Vector3.one * 0.3f;
            grenade.AddComponent<Rigidbody>();
            grenade.AddComponent<GrenadeExploder>();
        }

        // DemoConverterTest with its model (the demo's data under 019_VoxelPlayDemos/Resources) and voxel.
        static void ConverterTest()
        {
            VoxelPlayScene("DemoConverterTest", out _);
            var test = new GameObject("Converter Test").AddComponent<DemoConverterTest>();
            test.treeModel = Resources.Load<ModelDefinition>("VoxelPlayDemos/HQ_TreeForest1");
            test.pbrVoxel = Resources.Load<VoxelDefinition>("WorldVoxels/built_in_voxel_sandstone_block");
        }

        // DemoNativePathFinding with its agent prefab (a capsule holding VoxelPlayPathAgent).
        static void NativePathFinding()
        {
            VoxelPlayScene("DemoNativePathFinding", out _);
            VoxelPlayPathAgent agent = EngineLoop.CreateAsset(() => Placed(PrimitiveType.Capsule, "Agent", Vector3.zero).AddComponent<VoxelPlayPathAgent>());
            new GameObject("Demo").AddComponent<DemoNativePathFinding>().agentPrefab = agent.gameObject;
        }

        // A 3D text label three metres over the ground six metres before the player, held turned to
        // the camera by DemoLabelBillboard.
        static void LabelBillboard()
        {
            VoxelPlayScene("DemoLabelBillboard", out _);
            var label = new GameObject("DemoLabel");
            label.transform.position = new Vector3(0.5f, GroundY + 3f, 6.5f);
            label.AddComponent<TextMesh>().text = "LABEL\nfaces the camera";
            label.AddComponent<DemoLabelBillboard>();
        }

        // A foe (a capsule holding FoeController, which gives it its NavMeshAgent) twelve metres before
        // the player.
        static void Foe()
        {
            VoxelPlayScene("FoeController", out _);
            Placed(PrimitiveType.Capsule, "Foe", new Vector3(0.5f, GroundY, 12.5f)).AddComponent<FoeController>();
        }

        static GameObject Placed(PrimitiveType shape, string name, Vector3 position)
        {
            GameObject go = GameObject.CreatePrimitive(shape);
            go.name = name;
            go.transform.position = position;
            return go;
        }
    }
}
