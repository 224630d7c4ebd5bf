// Stand-in for the player's keyboard, mouse and screen: one command a line, as the user would act.
//   key E          tap a key (one frame)          hold W 30     hold a key for 30 frames
//   look 0 -400    move the mouse by dx dy pixels (one frame)
//   mouse left     click a mouse button           click <text>  click the UI element showing <text>
//   type <text>    type text into the focused field              wait <frames> let frames pass
//   screen         print the active UI            quit          Application.Quit
//   run <seconds>  let frames pass in real time (a waiting server, or a player waiting on another process)
//   aim            print the voxel the crosshair points at: `aim <x> <y> <z> <voxel>` or `aim none`
//   key Ctrl+Shift+F8  a chord: the modifiers go down, the key is tapped, the modifiers go up (one frame each)
//   press K / release K    hold a key across other commands, let it go
//   mousedown left / mouseup left  hold a mouse button across other commands, let it go
//   point <text or name>   move the pointer onto a UI element (enter/exit; begin drag and drag while a button is held)
//   click <text> right     right click a UI element      slider <text or name> <value>  drag a slider to a value
//   view           print the drawn objects before the camera: `view <name> <metres> m ["<3D text>"]` (PlayerView)
//   focus off / focus on   the window loses / regains the OS focus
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
        MouseState _held;                // the mouse buttons held across commands
        GameObject _pointed;             // the UI element under the pointer
        PointerEventData _pointer;       // the pointer's UI event data, as the input module keeps it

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
                    if (TryChord(rest, out KeyControl[] chord))
                    {
                        // The modifiers go down a frame before the key and come up a frame after it.
                        for (int i = 0; i < chord.Length - 1; i++) chord[i].Press();
                        if (chord.Length > 1) Frames(1);
                        chord[chord.Length - 1].Tap();
                        Frames(1);
                        for (int i = 0; i < chord.Length - 1; i++) chord[i].Release();
                        if (chord.Length > 1) Frames(1);
                    }
                    break;
                case "hold":
                {
                    string[] parts = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    int frames = parts.Length > 1 && int.TryParse(parts[1], out int n) ? n : 1;
                    if (parts.Length > 0 && TryChord(parts[0], out KeyControl[] held))
                    {
                        foreach (KeyControl k in held) k.Press();
                        Frames(frames);
                        foreach (KeyControl k in held) k.Release();
                        Frames(1);
                    }
                    break;
                }
                case "press":
                case "release":
                    if (TryChord(rest, out KeyControl[] keys))
                    {
                        foreach (KeyControl k in keys) { if (verb == "press") k.Press(); else k.Release(); }
                        Frames(1);
                    }
                    break;
                case "mouse":
                case "mousedown":
                case "mouseup":
                {
                    // A click reaches the game as the device's state events do: the button down for
                    // one frame, then up; the UI element under the pointer gets its pointer events.
                    if (!TryMouseButton(rest, out var which)) { Say("no mouse button '" + rest + "'"); break; }
                    if (verb != "mouseup") MouseButtonDown(which);
                    if (verb != "mousedown") MouseButtonUp(which);
                    break;
                }
                case "click":
                {
                    GameObject target = FindShown(rest);
                    if (target == null && rest.EndsWith(" right", StringComparison.OrdinalIgnoreCase)
                        && (target = FindShown(rest.Substring(0, rest.Length - 6).Trim())) != null)
                        Click(target, PointerEventData.InputButton.Right);
                    else if (target == null) Say("nothing to click shows '" + rest + "'");
                    else Click(target, PointerEventData.InputButton.Left);
                    break;
                }
                case "point":
                {
                    GameObject target = FindShown(rest);
                    if (target == null) Say("nothing to point at shows '" + rest + "'");
                    else PointAt(target);
                    break;
                }
                case "slider":
                {
                    int space2 = rest.LastIndexOf(' ');
                    Slider slider = space2 < 0 ? null : FindSlider(rest.Substring(0, space2).Trim());
                    if (slider == null || !float.TryParse(rest.Substring(space2 + 1), NumberStyles.Float, CultureInfo.InvariantCulture, out float level))
                    {
                        Say("no slider '" + rest + "'");
                        break;
                    }
                    // A drag of the handle: pressed on the slider, moved to the value, let go.
                    PointAt(slider.gameObject);
                    MouseButtonDown(UnityEngine.InputSystem.LowLevel.MouseButton.Left);
                    slider.value = level;
                    MouseButtonUp(UnityEngine.InputSystem.LowLevel.MouseButton.Left);
                    break;
                }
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
                case "focus":
                    // The window loses (off) or regains the OS focus; the buttons held let go with it.
                    if (rest == "off") _held = default;
                    Application.SetFocus(rest != "off");
                    Frames(1);
                    break;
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

        // The keys of `K` or a chord `Ctrl+Shift+K` (Ctrl, Shift and Alt name the left ones), the key last.
        bool TryChord(string chord, out KeyControl[] keys)
        {
            string[] names = chord.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            keys = new KeyControl[names.Length];
            for (int i = 0; i < names.Length; i++)
            {
                string name = names[i];
                if (name.Length == 1 && char.IsDigit(name[0])) name = "Digit" + name;
                if (i < names.Length - 1 && (name.Equals("Ctrl", StringComparison.OrdinalIgnoreCase) || name.Equals("Shift", StringComparison.OrdinalIgnoreCase) || name.Equals("Alt", StringComparison.OrdinalIgnoreCase)))
                    name = "Left" + name;
                if (!Enum.TryParse(name, true, out Key k) || k == Key.None || (int)k > Keyboard.KeyCount)
                {
                    Say("no key '" + name + "'");
                    return false;
                }
                keys[i] = Keyboard.current[k];
            }
            return keys.Length > 0;
        }

        static bool TryMouseButton(string name, out UnityEngine.InputSystem.LowLevel.MouseButton button)
        {
            return Enum.TryParse(name, true, out button) && button <= UnityEngine.InputSystem.LowLevel.MouseButton.Middle;
        }

        // The pointer as the UI input module sees it: the device's state event for the button, then
        // the pointer events of the element under the pointer (down; up, click, drop and end of drag).
        void MouseButtonDown(UnityEngine.InputSystem.LowLevel.MouseButton which)
        {
            _held = _held.WithButton(which);
            InputSystem.QueueStateEvent(Mouse.current, new MouseState { position = Mouse.current.position.ReadValue(), buttons = _held.buttons });
            PointerEventData data = Pointer();
            if (data != null && _pointed != null && _pointed.activeInHierarchy && data.pointerPress == null)
            {
                data.button = (PointerEventData.InputButton)(int)which;
                data.eligibleForClick = true;
                data.dragging = false;
                data.pressPosition = data.position;
                data.rawPointerPress = _pointed;
                data.pointerPress = ExecuteEvents.ExecuteHierarchy(_pointed, data, ExecuteEvents.pointerDownHandler) ?? ExecuteEvents.GetEventHandler<IPointerClickHandler>(_pointed);
                data.pointerDrag = ExecuteEvents.GetEventHandler<IDragHandler>(_pointed);
                if (data.pointerDrag != null) ExecuteEvents.Execute(data.pointerDrag, data, ExecuteEvents.initializePotentialDrag);
            }
            Frames(1);
        }

        void MouseButtonUp(UnityEngine.InputSystem.LowLevel.MouseButton which)
        {
            _held = _held.WithButton(which, false);
            InputSystem.QueueStateEvent(Mouse.current, new MouseState { position = Mouse.current.position.ReadValue(), buttons = _held.buttons });
            PointerEventData data = Pointer();
            if (data != null && (int)which == (int)data.button && (data.pointerPress != null || data.pointerDrag != null)) MouseButtonUpOnUi(data);
            Frames(1);
        }

        void MouseButtonUpOnUi(PointerEventData data)
        {
            GameObject over = _pointed != null && _pointed.activeInHierarchy ? _pointed : null;
            ExecuteEvents.Execute(data.pointerPress, data, ExecuteEvents.pointerUpHandler);
            if (data.eligibleForClick && data.pointerPress != null && data.pointerPress == ExecuteEvents.GetEventHandler<IPointerClickHandler>(over))
                ExecuteEvents.Execute(data.pointerPress, data, ExecuteEvents.pointerClickHandler);
            if (data.dragging && data.pointerDrag != null && over != null) ExecuteEvents.ExecuteHierarchy(over, data, ExecuteEvents.dropHandler);
            if (data.dragging && data.pointerDrag != null) ExecuteEvents.Execute(data.pointerDrag, data, ExecuteEvents.endDragHandler);
            data.eligibleForClick = data.dragging = false;
            data.pointerPress = data.rawPointerPress = data.pointerDrag = null;
        }

        // Moves the pointer onto the element: exit and enter, and while a button is held over a
        // draggable element, the beginning of the drag and the drag itself.
        void PointAt(GameObject target)
        {
            PointerEventData data = Pointer();
            var corners = new Vector3[4];
            (target.transform as RectTransform)?.GetWorldCorners(corners);
            Vector2 at = (corners[0] + corners[2]) / 2f;
            InputSystem.QueueStateEvent(Mouse.current, new MouseState { position = at, buttons = _held.buttons });
            if (data != null)
            {
                data.delta = at - data.position;
                data.position = at;
                if (_pointed != target)
                {
                    if (_pointed != null) ExecuteEvents.Execute(_pointed, data, ExecuteEvents.pointerExitHandler);
                    ExecuteEvents.Execute(target, data, ExecuteEvents.pointerEnterHandler);
                    data.pointerEnter = target;
                }
                if (data.pointerDrag != null && !data.dragging)
                {
                    ExecuteEvents.Execute(data.pointerDrag, data, ExecuteEvents.beginDragHandler);
                    data.dragging = true;
                }
                if (data.dragging)
                {
                    if (data.pointerPress != data.pointerDrag)
                    {
                        ExecuteEvents.Execute(data.pointerPress, data, ExecuteEvents.pointerUpHandler);
                        data.eligibleForClick = false;
                        data.pointerPress = data.rawPointerPress = null;
                    }
                    ExecuteEvents.Execute(data.pointerDrag, data, ExecuteEvents.dragHandler);
                }
            }
            _pointed = target;
            Frames(1);
        }

        // The pointer's event data of the current event system (a new one after a scene load).
        PointerEventData Pointer()
        {
            EventSystem system = EventSystem.current;
            if (system == null) return null;
            if (_pointer == null || _pointer.currentEventSystem != system) _pointer = new PointerEventData(system) { position = Mouse.current.position.ReadValue() };
            return _pointer;
        }

        GameObject FindShown(string text) => Find(text, true) ?? Find(text, false);

        // Clicks the element at once, as the existing `click` does: a button or toggle by its label, a
        // field by its text or its placeholder.
        void Click(GameObject target, PointerEventData.InputButton button)
        {
            EventSystem system = EventSystem.current;
            var data = new PointerEventData(system) { button = button };
            if (system != null && button == PointerEventData.InputButton.Left && target.GetComponent<Selectable>() != null) system.SetSelectedGameObject(target);
            ExecuteEvents.Execute(target, data, ExecuteEvents.pointerClickHandler);
            Frames(1);
        }

        // The active slider named <text>, in a row named <text>, or in a row whose texts start with <text>.
        static Slider FindSlider(string text)
        {
            foreach (GameObject root in EngineLoop.RootObjects())
                foreach (Slider s in root.GetComponentsInChildren<Slider>())
                {
                    Transform row = s.transform.parent;
                    if (s.isActiveAndEnabled && (s.name.Equals(text, StringComparison.OrdinalIgnoreCase) || row != null
                        && (row.name.Equals(text, StringComparison.OrdinalIgnoreCase) || PlayerScreen.Label(row).StartsWith(text, StringComparison.OrdinalIgnoreCase))))
                        return s;
                }
            return null;
        }

        // The active element whose shown text is <text> (or, exactly, whose name is <text>); an exact
        // match first, then one that starts with it.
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
                    if (exact ? string.Equals(shown, text, StringComparison.OrdinalIgnoreCase) || string.Equals(s.name, text, StringComparison.OrdinalIgnoreCase)
                              : shown.StartsWith(text, StringComparison.OrdinalIgnoreCase))
                        return s.gameObject;
                }
            return null;
        }

        void Say(string message) => _output.WriteLine("player: " + message);
    }
}
