// Stand-in for what the player's camera shows of the world besides the UI (the `view` command): the
// drawn objects (those with a renderer) in front of the main camera, within 60 degrees of its view and
// 64 metres, nearest first, each by name and distance; a 3D text shows its text, marked "(turned away)"
// when it faces away from the camera (it reads mirrored).
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace UnityPlayer
{
    public static class PlayerView
    {
        const float Range = 64f;

        public static List<string> Lines()
        {
            var lines = new List<string>();
            Camera camera = Camera.main;
            if (camera == null) return lines;
            Transform eye = camera.transform;
            var seen = new List<(float Distance, string Line)>();
            foreach (Renderer renderer in Object.FindObjectsByType<Renderer>(FindObjectsSortMode.None))
            {
                if (!renderer.enabled) continue;
                Vector3 to = renderer.transform.position - eye.position;
                float distance = to.magnitude;
                if (distance > Range || distance < 0.01f || Vector3.Dot(eye.forward, to / distance) < 0.5f) continue;
                string line = "view " + renderer.gameObject.name + " " + distance.ToString("0.0", CultureInfo.InvariantCulture) + " m";
                TextMesh text = renderer.GetComponent<TextMesh>();
                if (text != null)
                    line += " \"" + text.text.Replace("\n", " / ") + "\"" + (Vector3.Dot(text.transform.forward, to) > 0f ? "" : " (turned away)");
                seen.Add((distance, line));
            }
            lines.AddRange(seen.OrderBy(s => s.Distance).Select(s => s.Line));
            return lines;
        }
    }
}
