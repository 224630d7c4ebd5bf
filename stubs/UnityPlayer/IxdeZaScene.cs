// Stand-in for the scene file IxdeZa of the Unity player: one GameObject holding the voxel
// environment and the offline composition root, with the first-person controller on a child object
// holding the main camera at its eyes (a dedicated server deactivates the controller's object and keeps the environment
// running); the root's serialized fields `environment` and `controller` point at the other two, as
// the scene stores them.
using System.Reflection;
using IxdeZa.Bootstrap;
using IxdeZa.Integrations.VoxelPlay4;
using UnityEngine;
using UnityEngine.SceneManagement;
using VoxelPlay;

namespace UnityPlayer
{
    public static class IxdeZaScene
    {
        public const string Name = "IxdeZa";

        /// <summary>Registers the builder for SceneManager.LoadScene("IxdeZa").</summary>
        public static void Register() => SceneManager.RegisterSceneBuilder(Name, Build);

        public static void Build()
        {
            var go = new GameObject("IxdeZa");
            var environment = go.AddComponent<VoxelPlayEnvironment>();
            // The scene's environment waits for the root to apply the selected world before it starts.
            environment.delayedInitialization = true;
            // The scene's first-person controller is the integration's spawn-aware one, which the root
            // asks to confirm the initial spawn; it stands on its own object, as a player does.
            var player = new GameObject("Player");
            player.transform.SetParent(go.transform, false);
            var controller = player.AddComponent<VoxelPlay4SpawnAwareFirstPersonController>();
            // The environment measures its distances (chunks made and kept in view) from the player.
            environment.distanceAnchor = player.transform;
            // The scene's main camera, held under the player at its eyes as a first-person scene
            // holds it (it turns with the player and tilts with the mouse); the environment takes
            // it as its cameraMain.
            var view = new GameObject("Main Camera");
            view.transform.SetParent(player.transform, false);
            view.transform.localPosition = new Vector3(0, controller.GetCharacterHeight() * 0.4f, 0);
            view.tag = "MainCamera";
            view.AddComponent<Camera>();
            // The scene's directional light, set as the environment's sun (the day clock turns it).
            var sun = new GameObject("Directional Light").AddComponent<Light>();
            sun.type = LightType.Directional;
            sun.transform.rotation = Quaternion.Euler(50f, 0f, 0f);
            environment.sun = sun;
            var root = go.AddComponent<IxdeZaOfflineCompositionRoot>();
            SetSerializedField(root, "environment", environment);
            SetSerializedField(root, "controller", controller);
        }

        // The scene stores the references under the fields' names; loading it sets them as Unity's
        // serializer would, whether the field is public or [SerializeField].
        static void SetSerializedField(Object target, string field, Object value)
        {
            FieldInfo f = target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            f.SetValue(target, value);
        }
    }
}
