// Stand-in for the player's keyboard, mouse and screen: one command a line, as the user would act.
//   key E          tap a key (one frame)          hold W 30     hold a key for 30 frames
//   look 0 -400    move the mouse by dx dy pixels (one frame)
//   mouse left     click a mouse button           click <text>  click the UI element showing <text>
//   type <text>    type text into the focused field              wait <frames> let frames pass
//   screen         print the active UI            quit          Application.Quit
//   run <seconds>  let frames pass in real time (a waiting server, or a player waiting on another process)
//   aim            print the voxel the crosshair points at: `aim <x> <y> <z> <voxel>` or `aim none`
//   view           print the drawn objects before the camera: `view <name> <metres> m ["<3D text>"]` (PlayerView)
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.UI;

namespace UnityPlayer
{
    public sealed class PlayerCommands
    {
        readonly TextWriter _output;

        public PlayerCommands(TextWriter output)
        {
            _output = output;
        }

        /// <summary>Carries out one command line; frames pass as the command says.</summary>
        public void Run(string line)
        {
            line = (line ?? "").Trim();
            if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal)) return;
            int space = line.IndexOf(' ');
            string verb = (space < 0 ? line : line.Substring(0, space)).ToLowerInvariant();
            string rest = space < 0 ? "" : line.Substring(space + 1).Trim();
            switch (verb)
            {
                case "key":
                    if (TryKey(rest, out KeyControl tapped)) { tapped.Tap(); Frames(1); }
                    break;
                case "hold":
                {
                    string[] parts = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    int frames = parts.Length > 1 && int.TryParse(parts[1], out int n) ? n : 1;
                    if (parts.Length > 0 && TryKey(parts[0], out KeyControl held))
                    {
                        held.Press();
                        Frames(frames);
                        held.Release();
                        Frames(1);
                    }
                    break;
                }
                case "mouse":
                {
                    ButtonControl button = MouseButton(rest);
                    if (button == null) { Say("no mouse button '" + rest + "'"); break; }
                    // A click reaches the game as the device's state events do: the button down for
                    // one frame, then up.
                    Mouse mouse = Mouse.current;
                    var which = button == mouse.leftButton ? UnityEngine.InputSystem.LowLevel.MouseButton.Left : button == mouse.rightButton ? UnityEngine.InputSystem.LowLevel.MouseButton.Right : UnityEngine.InputSystem.LowLevel.MouseButton.Middle;
                    InputSystem.QueueStateEvent(mouse, new MouseState { position = mouse.position.ReadValue() }.WithButton(which));
                    Frames(1);
                    InputSystem.QueueStateEvent(mouse, new MouseState { position = mouse.position.ReadValue() });
                    Frames(1);
                    break;
                }
                case "click":
                    Click(rest);
                    break;
                case "look":
                {
                    // Moves the mouse by <dx> <dy> pixels for one frame (turns and tilts the view).
                    string[] parts = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    float dx = parts.Length > 0 && float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float x) ? x : 0f;
                    float dy = parts.Length > 1 && float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float y) ? y : 0f;
                    Mouse.current.delta.Add(new Vector2(dx, dy));
                    Frames(1);
                    break;
                }
                case "type":
                    Keyboard.current.QueueText(rest);
                    Frames(1);
                    break;
                case "wait":
                    Frames(int.TryParse(rest, out int wait) ? wait : 1);
                    break;
                case "run":
                    RealTime(double.TryParse(rest, NumberStyles.Float, CultureInfo.InvariantCulture, out double seconds) ? seconds : 1);
                    break;
                case "screen":
                    foreach (string shown in PlayerScreen.Lines()) _output.WriteLine(shown);
                    _output.WriteLine("--");
                    break;
                case "view":
                    foreach (string shown in PlayerView.Lines()) _output.WriteLine(shown);
                    break;
                case "aim":
                {
                    VoxelPlay.VoxelPlayFirstPersonController player = VoxelPlay.VoxelPlayFirstPersonController.instance;
                    VoxelPlay.VoxelHitInfo aim = player != null ? player.crosshairHitInfo : default;
                    _output.WriteLine(!aim.hit ? "aim none" : string.Format(CultureInfo.InvariantCulture, "aim {0} {1} {2} {3}",
                        Math.Floor(aim.voxelCenter.x), Math.Floor(aim.voxelCenter.y), Math.Floor(aim.voxelCenter.z), aim.voxel.type != null ? aim.voxel.type.name : "?"));
                    break;
                }
                case "quit":
                    Application.Quit();
                    break;
                default:
                    Say("unknown command '" + line + "'");
                    break;
            }
            _output.Flush();
        }

        // Frames at 60 a second of real time, as a waiting server, or a player waiting on another process, runs.
        static void RealTime(double seconds)
        {
            var clock = System.Diagnostics.Stopwatch.StartNew();
            for (long frame = 1; clock.Elapsed.TotalSeconds < seconds && !EngineLoop.HasQuit; frame++)
            {
                EngineLoop.RunFrame();
                int ahead = (int)(frame * 1000 / 60 - clock.ElapsedMilliseconds);
                if (ahead > 0) System.Threading.Thread.Sleep(ahead);
            }
        }

        static void Frames(int count)
        {
            for (int i = 0; i < count && !EngineLoop.HasQuit; i++) EngineLoop.RunFrame();
        }

        bool TryKey(string name, out KeyControl key)
        {
            key = null;
            if (name.Length == 1 && char.IsDigit(name[0])) name = "Digit" + name;
            if (!Enum.TryParse(name, true, out Key k) || k == Key.None || (int)k > Keyboard.KeyCount)
            {
                Say("no key '" + name + "'");
                return false;
            }
            key = Keyboard.current[k];
            return true;
        }

        static ButtonControl MouseButton(string name)
        {
            Mouse mouse = Mouse.current;
            switch (name.ToLowerInvariant())
            {
                case "left": return mouse.leftButton;
                case "right": return mouse.rightButton;
                case "middle": return mouse.middleButton;
                default: return null;
            }
        }

        // Clicks the active element whose shown text is <text>: a button or toggle by its label, a field
        // by its text or its placeholder; an exact match first, then one that starts with it.
        void Click(string text)
        {
            GameObject target = Find(text, true) ?? Find(text, false);
            if (target == null) { Say("nothing to click shows '" + text + "'"); return; }
            EventSystem system = EventSystem.current;
            var data = new PointerEventData(system) { button = PointerEventData.InputButton.Left };
            if (system != null && target.GetComponent<Selectable>() != null) system.SetSelectedGameObject(target);
            ExecuteEvents.Execute(target, data, ExecuteEvents.pointerClickHandler);
            Frames(1);
        }

        static GameObject Find(string text, bool exact)
        {
            var found = new List<GameObject>();
            foreach (GameObject root in EngineLoop.RootObjects())
                foreach (Selectable s in root.GetComponentsInChildren<Selectable>())
                {
                    if (!s.isActiveAndEnabled) continue;
                    string shown = PlayerScreen.Label(s.transform);
                    if (s is InputField field && field.placeholder is Text placeholder && field.text.Length == 0)
                        shown = placeholder.text;
                    shown = shown.Trim();
                    if (exact ? string.Equals(shown, text, StringComparison.OrdinalIgnoreCase)
                              : shown.StartsWith(text, StringComparison.OrdinalIgnoreCase))
                        return s.gameObject;
                }
            return null;
        }

        void Say(string message) => _output.WriteLine("player: " + message);
    }
}
