// Stand-in for the scene of the voxel workshop: the environment and the first-person player
// (DemoScenes.VoxelPlayScene), and the workshop's object holding VoxelWorkshopController (its
// serialized environment, characterController and activeVoxel wired) with its floating panels under it:
// a board of buttons (cubes holding VoxelWorkshopPanelButton, each with its 3D text label) and the
// readout of the current settings (VoxelWorkshopCurrentPanel), which VoxelWorkshopPanelLayout places
// three metres before the player's eyes, half a metre up, once the player stands.
using System.Reflection;
using IxdeZa.Integrations.VoxelPlay4;
using UnityEngine;
using VoxelPlay;

namespace UnityPlayer
{
    public static class VoxelWorkshopScene
    {
        public const string Name = "VoxelWorkshop";

        static readonly (VoxelWorkshopPanelAction Action, string Label, VoxelWorkshopMode Task)[] Buttons =
        {
            (VoxelWorkshopPanelAction.SetTask, "Build", VoxelWorkshopMode.Build),
            (VoxelWorkshopPanelAction.SetTask, "Sculpt", VoxelWorkshopMode.Sculpt),
            (VoxelWorkshopPanelAction.SetTask, "Paint", VoxelWorkshopMode.Paint),
            (VoxelWorkshopPanelAction.SetTask, "Rotate", VoxelWorkshopMode.Rotate),
            (VoxelWorkshopPanelAction.SetTask, "Select", VoxelWorkshopMode.Select),
            (VoxelWorkshopPanelAction.UndoLastEdit, "Undo", VoxelWorkshopMode.Build),
            (VoxelWorkshopPanelAction.AutoSelectAll, "Select All", VoxelWorkshopMode.Build),
            (VoxelWorkshopPanelAction.CaptureModel, "Capture", VoxelWorkshopMode.Build),
            (VoxelWorkshopPanelAction.CreatePreview, "Preview", VoxelWorkshopMode.Build),
            (VoxelWorkshopPanelAction.ExportObj, "Export OBJ", VoxelWorkshopMode.Build),
        };

        public static void Build()
        {
            VoxelPlayEnvironment environment = DemoScenes.VoxelPlayScene(Name, out VoxelPlayFirstPersonController controller);
            // The workshop stands at its workspace before the player (its auto-selection searches around it).
            var go = new GameObject("Voxel Workshop");
            go.transform.position = new Vector3(0.5f, DemoScenes.GroundY, 4.5f);
            var workshop = go.AddComponent<VoxelWorkshopController>();
            SetSerializedField(workshop, "environment", environment);
            SetSerializedField(workshop, "characterController", controller);
            SetSerializedField(workshop, "activeVoxel", environment.defaultVoxel);

            var panels = new GameObject("Panels");
            panels.transform.SetParent(go.transform, false);
            panels.AddComponent<VoxelWorkshopPanelLayout>().Configure(environment, controller, new Vector3(0f, 0.5f, 0f));
            var board = new GameObject("Tools Board");
            board.transform.SetParent(panels.transform, false);
            board.transform.localPosition = new Vector3(0f, 0f, 3f);
            board.AddComponent<VoxelWorkshopFloatingPanel>();
            for (int i = 0; i < Buttons.Length; i++)
            {
                GameObject button = GameObject.CreatePrimitive(PrimitiveType.Cube);
                button.name = Buttons[i].Label;
                button.transform.SetParent(board.transform, false);
                button.transform.localPosition = new Vector3((i % 5 - 2) * 0.8f, i < 5 ? 0.4f : 0f, 0f);
                button.transform.localScale = new Vector3(0.7f, 0.3f, 0.05f);
                button.AddComponent<VoxelWorkshopPanelButton>().Configure(Buttons[i].Action, Buttons[i].Label, new Color32(35, 65, 90, 255), Buttons[i].Task);
                Label(button.transform, Buttons[i].Label);
            }
            var readout = new GameObject("Current Panel");
            readout.transform.SetParent(panels.transform, false);
            readout.transform.localPosition = new Vector3(2.5f, 0f, 3f);
            readout.AddComponent<VoxelWorkshopCurrentPanel>().Configure(workshop, Label(readout.transform, ""));
        }

        static TextMesh Label(Transform parent, string text)
        {
            var label = new GameObject("Label");
            label.transform.SetParent(parent, false);
            label.transform.localPosition = new Vector3(0f, 0f, -0.6f);
            TextMesh mesh = label.AddComponent<TextMesh>();
            mesh.text = text;
            mesh.anchor = TextAnchor.MiddleCenter;
            return mesh;
        }

        // The scene stores the references under the fields' names, as Unity's serializer sets them.
        static void SetSerializedField(Object target, string field, Object value) =>
            target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(target, value);
    }
}
