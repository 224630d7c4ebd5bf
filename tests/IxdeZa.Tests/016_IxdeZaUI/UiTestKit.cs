/*
 * Shared helpers for the UI tests. They expose the built-in Isekai pack, which is activated once
 * and reused. They find and click active buttons by object name or label, read all shown text, and
 * press keys across two engine frames. They also collect exceptions that the player loop logs. A
 * test calls `WatchFaults` before it runs frames and `AssertNoFaults` after.
 */
using System.Linq;
using System.Text;
using IxdeZa.Core.Kernel;
using IxdeZa.Packs.BuiltIn;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.UI;
using Xunit;

namespace IxdeZa.Tests.UI
{
    /// <summary>What the UI tests share: the built-in Isekai pack, clicking a shown button by its
    /// object name and pressing a key for one frame.</summary>
    static class UiTestKit
    {
        /// <summary>
        /// Filled on first use of `Isekai` and kept for every later test in the process.
        /// </summary>
        static Core.Content.ActiveWorldPackSet s_Isekai;
        static readonly System.Collections.Generic.List<string> s_Faults = new System.Collections.Generic.List<string>();
        /// <summary>
        /// Ensures the log handler is subscribed only once, however many tests call `WatchFaults`.
        /// </summary>
        static bool s_Watching;

        /// <summary>Starts collecting the exceptions the player loop logs (it catches what a
        /// MonoBehaviour throws, as Unity does).</summary>
        public static void WatchFaults()
        {
            if (!s_Watching)
            {
                s_Watching = true;
                UnityEngine.Application.logMessageReceived += (condition, stack, type) =>
                {
                    // Only `Exception` entries count. Errors, warnings and plain logs are ignored.
                    if (type == LogType.Exception) s_Faults.Add(condition);
                };
            }

            // Clearing on every call keeps faults from an earlier test out of this one.
            s_Faults.Clear();
        }

        public static void AssertNoFaults() => Assert.Empty(s_Faults);

        public static Core.Content.ActiveWorldPackSet Isekai => s_Isekai ??= BuiltInWorldPackFactory.Activate(
            IxdeZaBuiltInPack.BuiltInIsekai, Hash256.Compute(Encoding.UTF8.GetBytes("Worlds/DefaultWorld/Voxels/SampleVoxel")));

        /// <summary>
        /// Searches only active objects and matches the exact object name. It returns null when
        /// nothing matches.
        /// </summary>
        public static Button Find(Component root, string objectName) =>
            root.GetComponentsInChildren<Button>(false).FirstOrDefault(b => b.gameObject.name == objectName);

        /// <summary>
        /// Asserts that the button exists and is interactable, then invokes `onClick` directly
        /// rather than through the event system.
        /// </summary>
        public static void Click(Component root, string objectName)
        {
            Button button = Find(root, objectName);
            Assert.True(button != null, "No shown button " + objectName);
            Assert.True(button.interactable, objectName + " is not interactable");
            button.onClick.Invoke();
        }

        /// <summary>Clicks the shown button whose label contains the text.</summary>
        public static void ClickLabel(Component root, string label)
        {
            Button button = root.GetComponentsInChildren<Button>(false).FirstOrDefault(b =>
                b.GetComponentsInChildren<Text>(false).Any(t => t.text != null && t.text.Contains(label)));
            Assert.True(button != null, "No shown button labelled " + label);
            button.onClick.Invoke();
        }

        /// <summary>
        /// Joins the text of every active `Text` under the root with newlines, skipping null and
        /// empty strings.
        /// </summary>
        public static string Shown(Component root) =>
            string.Join("\n", root.GetComponentsInChildren<Text>(false).Select(t => t.text).Where(t => !string.IsNullOrEmpty(t)));

        public static void Press(params Key[] keys)
        {
            // The first frame sees the keys held down. The second queues an all-released state, so
            // a later press of the same key registers again.
            InputSystem.QueueStateEvent(Keyboard.current, new KeyboardState(keys));
            EngineLoop.RunFrame();
            InputSystem.QueueStateEvent(Keyboard.current, new KeyboardState());
            EngineLoop.RunFrame();
        }
    }
}
