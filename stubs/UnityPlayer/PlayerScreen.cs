// Stand-in for the player's display: what a user would read on screen, as lines of text. The active
// UI elements (texts, buttons, toggles, fields, sliders, drop-downs) in hierarchy order, then the texts
// that the scripts' OnGUI passes label.
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

namespace UnityPlayer
{
    public static class PlayerScreen
    {
        static readonly Dictionary<System.Type, MethodInfo> OnGuiMethods = new Dictionary<System.Type, MethodInfo>();

        /// <summary>The lines of the active UI, one element a line, in hierarchy order.</summary>
        public static List<string> Lines()
        {
            var lines = new List<string>();
            foreach (GameObject root in EngineLoop.RootObjects())
                Visit(root.transform, lines);
            // Then what the enabled scripts' OnGUI passes label, as the immediate-mode GUI draws it over the rest.
            foreach (MonoBehaviour script in Object.FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None))
            {
                if (!script.isActiveAndEnabled) continue;
                if (!OnGuiMethods.TryGetValue(script.GetType(), out MethodInfo onGui))
                    OnGuiMethods[script.GetType()] = onGui = script.GetType().GetMethod("OnGUI", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (onGui == null) continue;
                try { lines.AddRange(GUI.Read(() => onGui.Invoke(script, null))); }
                catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
            }
            return lines;
        }

        static void Visit(Transform t, List<string> lines)
        {
            GameObject go = t.gameObject;
            if (!go.activeInHierarchy) return;
            var button = go.GetComponent<Button>();
            if (button != null && button.isActiveAndEnabled)
            {
                lines.Add("[" + Label(t) + "]" + (button.interactable ? "" : " (disabled)"));
                return;
            }
            var toggle = go.GetComponent<Toggle>();
            if (toggle != null && toggle.isActiveAndEnabled)
            {
                lines.Add((toggle.isOn ? "[x] " : "[ ] ") + Label(t));
                return;
            }
            var field = go.GetComponent<InputField>();
            if (field != null && field.isActiveAndEnabled)
            {
                string shown = field.text.Length == 0 && field.placeholder is Text placeholder ? "(" + placeholder.text + ")" : field.text;
                lines.Add("field: " + shown + (field.isFocused ? "_" : ""));
                return;
            }
            var dropdown = go.GetComponent<Dropdown>();
            if (dropdown != null && dropdown.isActiveAndEnabled)
            {
                string caption = dropdown.options.Count > dropdown.value ? dropdown.options[dropdown.value].text : "";
                lines.Add("choice: " + caption);
                return;
            }
            var slider = go.GetComponent<Slider>();
            if (slider != null && slider.isActiveAndEnabled)
            {
                lines.Add("slider: " + slider.value.ToString("0.##", CultureInfo.InvariantCulture));
                return;
            }
            var text = go.GetComponent<Text>();
            if (text != null && text.isActiveAndEnabled && !string.IsNullOrWhiteSpace(text.text))
                lines.Add(text.text);
            for (int i = 0; i < t.childCount; i++)
                Visit(t.GetChild(i), lines);
        }

        /// <summary>The texts shown inside an element (a button's label), joined.</summary>
        public static string Label(Transform t)
        {
            var sb = new StringBuilder();
            foreach (Text text in t.GetComponentsInChildren<Text>())
            {
                if (!text.isActiveAndEnabled || string.IsNullOrWhiteSpace(text.text)) continue;
                if (sb.Length > 0) sb.Append(' ');
                sb.Append(text.text.Trim());
            }
            return sb.ToString();
        }
    }
}
