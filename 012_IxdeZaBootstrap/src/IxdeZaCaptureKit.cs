/*
 * Stores a camera flight as a list of position-and-rotation keys, writes it as text with seven
 * invariant-culture floats per line and reads it back, and samples it over time. Sample eases
 * elapsed time with a smoothstep and turns it into a distance along the straight segments between
 * keys. It then takes position from a Catmull-Rom curve over that segment and its neighbours, and
 * rotation from a slerp between the segment's two keys. The remaining statics decide once, from an
 * environment variable or a command-line flag, whether capture is on, and help step an hour of
 * day, cycle a weather index and build file-name-safe text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace IxdeZa.Bootstrap
{
    public static class IxdeZaCaptureKit
    {
        public struct Key
        {
            public float X, Y, Z, Qx, Qy, Qz, Qw;
            /// <summary>
            /// Rotations are divided by their length, so every constructed key holds a unit
            /// quaternion: (0,0,0,2) becomes (0,0,0,1), and a length under 1e-6 becomes the
            /// identity rotation.
            /// </summary>
            public Key(float x, float y, float z, float qx, float qy, float qz, float qw)
            { X=x;Y=y;Z=z;float m=(float)Math.Sqrt(qx*qx+qy*qy+qz*qz+qw*qw);if(m<1e-6f){Qx=0;Qy=0;Qz=0;Qw=1;}else{Qx=qx/m;Qy=qy/m;Qz=qz/m;Qw=qw/m;} }
        }
 
        public sealed class CameraPath
        {
            readonly List<Key> _keys = new List<Key>();
            public int Count { get { return _keys.Count; } }
            public Key this[int index] { get { return _keys[index]; } }
            public void Add(Key key) { _keys.Add(key); }
            public void Clear() { _keys.Clear(); }
            public bool RemoveLast() { if (_keys.Count == 0) { return false; } _keys.RemoveAt(_keys.Count - 1); return true; }
 
            /// <summary>
            /// Sum of straight-line distances between neighbouring keys, ignoring rotation; zero
            /// with fewer than two keys.
            /// </summary>
            public float Length
            {
                get
                {
                    float total = 0;
                    for (int i = 1; i < _keys.Count; i++) { total += Distance(_keys[i - 1], _keys[i]); }
                    return total;
                }
            }
            /// <summary>
            /// Speed is floored at 0.05 and the result at half a second: length 10 at speed 2 gives
            /// 5 s, and length 0.1 at speed 1 gives 0.5 s.
            /// </summary>
            public float Duration(float speed) { return Math.Max(0.5f, Length / Math.Max(0.05f, speed)); }
 
            public Key Sample(float seconds, float speed)
            {
                if (_keys.Count == 0) { return new Key(0, 0, 0, 0, 0, 0, 1); }
                if (_keys.Count == 1) { return _keys[0]; }
                float d = Duration(speed);
                float e = Clamp01(seconds / d);
                // Smoothstep easing, so motion starts and ends slowly: e = 0.25 gives t = 0.15625,
                // and e = 0.5 gives 0.5.
                float t = e * e * (3f - 2f * e);
                float total = Length;
                // When all keys share one spot, only the rotation moves, from the first key to the
                // last, at the first key's position.
                if (total < 0.0001f) { return Turn(_keys[0], _keys[_keys.Count - 1], t); }
                float target = t * total;
                int i = 0;
                float walked = 0;
                // The walk stops one segment early so i + 1 always exists, and a target past the
                // end lands in the last segment. Keys at x = 0, 3, 4 with t = 0.5 give target 2,
                // which breaks at i = 0 with local = 2/3.
                for (; i < _keys.Count - 2; i++)
                {
                    float step = Distance(_keys[i], _keys[i + 1]);
                    if (target <= walked + step) { break; }
                    walked += step;
                }
                float span = Distance(_keys[i], _keys[i + 1]);
                // A zero-length segment jumps straight to its end key.
                float local = span < 0.0001f ? 1f : Clamp01((target - walked) / span);
                // Outer control points are clamped to the path ends, so the first and last
                // segments reuse their endpoint as the missing neighbour.
                Key a = _keys[Math.Max(0, i - 1)];
                Key b = _keys[i];
                Key c = _keys[i + 1];
                Key g = _keys[Math.Min(_keys.Count - 1, i + 2)];
                // Rotation is slerped between the segment's two keys only, not splined across
                // neighbours.
                Key at = Turn(b, c, local);
                return new Key(CatmullRom(a.X, b.X, c.X, g.X, local), CatmullRom(a.Y, b.Y, c.Y, g.Y, local), CatmullRom(a.Z, b.Z, c.Z, g.Z, local), at.Qx, at.Qy, at.Qz, at.Qw);
            }
        }
 
        public const string CommandLineArgument = "--ixdeza-capture";
        public const string EnvironmentVariable = "IXDEZA_CAPTURE";
        public const string TimeVariable = "IXDEZA_TIME";
        public const string FileHeader = "# IxdeZa capture path v1: x y z qx qy qz qw per line";
 
        /// <summary>
        /// Read once when the class is first used; later changes to the variable or the arguments
        /// are not seen.
        /// </summary>
        public static bool Enabled { get; } = IsRequested(Environment.GetEnvironmentVariable(EnvironmentVariable), Environment.GetCommandLineArgs());
 
        internal static bool IsRequested(string variable, string[] arguments)
        {
            // Any non-empty value other than 0 or false, in any case, turns capture on, so 1 or
            // yes does. Otherwise the flag must match a whole argument, ignoring case.
            if (!string.IsNullOrEmpty(variable) && variable != "0" && !string.Equals(variable, "false", StringComparison.OrdinalIgnoreCase)) { return true; }
            if (arguments == null) { return false; }
            for (int i = 0; i < arguments.Length; i++)
            {
                if (string.Equals(arguments[i], CommandLineArgument, StringComparison.OrdinalIgnoreCase)) { return true; }
            }
            return false;
        }
 
        public static bool TryParseHour(string text, out float hour)
        {
            hour = 0;
            if (string.IsNullOrWhiteSpace(text)) { return false; }
            float value;
            if (!float.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value)) { return false; }
            // Hours from 0 through 24 inclusive are accepted, and 24 wraps to 0; 24.5, negatives
            // and NaN fail with hour left at 0.
            if (float.IsNaN(value) || value < 0 || value > 24) { return false; }
            hour = value >= 24 ? 0 : value;
            return true;
        }
 
        public static float StepHour(float hour, float step)
        {
            // The remainder keeps the sign of the sum, so negatives are lifted by 24: hour 1 with
            // step -3 gives -2, then 22.
            float next = (hour + step) % 24f;
            return next < 0 ? next + 24f : next;
        }
 
        public static int NextWeather(int current, int kinds)
        {
            // Counts up to kinds - 1 and then gives -1, from which the next call returns 0: with
            // three kinds, 0, 1, 2, -1, 0.
            return current + 1 < kinds ? current + 1 : -1;
        }
 
        public static string Format(CameraPath path)
        {
            var text = new System.Text.StringBuilder();
            text.Append(FileHeader).Append('\n');
            for (int i = 0; i < path.Count; i++)
            {
                Key key = path[i];
                text.Append(F(key.X)).Append(' ').Append(F(key.Y)).Append(' ').Append(F(key.Z)).Append(' ')
                    .Append(F(key.Qx)).Append(' ').Append(F(key.Qy)).Append(' ').Append(F(key.Qz)).Append(' ').Append(F(key.Qw)).Append('\n');
            }
            return text.ToString();
        }
 
        public static bool TryParse(string text, out CameraPath path)
        {
            path = new CameraPath();
            if (text == null) { return false; }
            // Trim drops a trailing carriage return, so CRLF text parses too. Blank and # lines,
            // the header included, are skipped, so empty text yields true with an empty path.
            foreach (string raw in text.Split('\n'))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line[0] == '#') { continue; }
                string[] parts = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                // Any malformed line fails the whole read and leaves path empty rather than partly
                // filled.
                if (parts.Length != 7) { path = new CameraPath(); return false; }
                float[] v = new float[7];
                for (int i = 0; i < 7; i++)
                {
                    if (!float.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out v[i]) || float.IsNaN(v[i]) || float.IsInfinity(v[i])) { path = new CameraPath(); return false; }
                }
                // The Key constructor renormalizes the rotation, so unnormalized values in a file
                // come back changed.
                path.Add(new Key(v[0], v[1], v[2], v[3], v[4], v[5], v[6]));
            }
            return true;
        }
 
        public static string SafeName(string text)
        {
            if (string.IsNullOrEmpty(text)) { return "world"; }
            var b = new System.Text.StringBuilder(text.Length);
            // Only ASCII letters, digits, '-' and '_' survive: My World! becomes My_World_, and
            // null or empty gives world.
            foreach (char c in text) { b.Append(c < 128 && (char.IsLetterOrDigit(c) || c == '-' || c == '_') ? c : '_'); }
            return b.ToString();
        }
 
        /// <summary>
        /// The R format round-trips, so a written float parses back to the same value.
        /// </summary>
        static string F(float value) { return value.ToString("R", CultureInfo.InvariantCulture); }
 
        static float Clamp01(float value) { return value < 0 ? 0 : value > 1 ? 1 : value; }
 
        static float Distance(Key a, Key b)
        {
            float dx = b.X - a.X, dy = b.Y - a.Y, dz = b.Z - a.Z;
            return (float)Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }
 
        static float CatmullRom(float p0, float p1, float p2, float p3, float t)
        {
            float t2 = t * t, t3 = t2 * t;
            // Uniform Catmull-Rom: t = 0 gives p1 and t = 1 gives p2, with tangents taken from p0
            // and p3.
            return 0.5f * (2f * p1 + (p2 - p0) * t + (2f * p0 - 5f * p1 + 4f * p2 - p3) * t2 + (3f * p1 - p0 - 3f * p2 + p3) * t3);
        }
 
        static Key Turn(Key a, Key b, float t)
        {
            float qx = b.Qx, qy = b.Qy, qz = b.Qz, qw = b.Qw;
            float dot = a.Qx * qx + a.Qy * qy + a.Qz * qz + a.Qw * qw;
            // q and -q are the same rotation, so flipping to a positive dot takes the shorter arc.
            if (dot < 0) { qx = -qx; qy = -qy; qz = -qz; qw = -qw; dot = -dot; }
            float w0, w1;
            // Nearly equal rotations use linear weights to avoid dividing by a sine near zero; the
            // Key constructor renormalizes the blend.
            if (dot > 0.9995f) { w0 = 1f - t; w1 = t; }
            else
            {
                double omega = Math.Acos(dot);
                double sin = Math.Sin(omega);
                w0 = (float)(Math.Sin((1.0 - t) * omega) / sin);
                w1 = (float)(Math.Sin(t * omega) / sin);
            }
            return new Key(a.X, a.Y, a.Z, w0 * a.Qx + w1 * qx, w0 * a.Qy + w1 * qy, w0 * a.Qz + w1 * qz, w0 * a.Qw + w1 * qw);
        }
    }
}
