/*
 * Measures the interval between successive frames in a graphical Player and turns it into a
 * serializable report. The probe snapshots device, screen and quality settings when it is
 * constructed. Tick is called once per frame and stores the elapsed milliseconds since the
 * previous call, and Complete is called afterwards to copy the samples and derive percentiles.
 * Tick and Complete share the same sample buffer and report object.
 */
using System;
using System.Diagnostics;
using UnityEngine;

namespace IxdeZa.Bootstrap {
    [Serializable] public sealed class IxdeZaPlayerCadenceReport {
        public string phase; public string unity; public string gpu; public string cpu; public string graphicsApi; public bool developmentBuild;
        public int width; public int height; public int vSyncCount; public int targetFrameRate; public int qualityLevel;
        public int samples; public int droppedFrames; public int unfocusedFrames; public double elapsedSeconds;
        public double p50Ms; public double p95Ms; public double p99Ms; public double maxMs; public double[] milliseconds;
    }
    internal sealed class IxdeZaPlayerCadenceProbe {
        readonly IxdeZaPlayerCadenceReport _report = new IxdeZaPlayerCadenceReport();
        /// <summary>
        /// The preallocated buffer holds 524288 intervals (about 4 MiB of doubles), so Tick never
        /// allocates; _previous of 0 marks that no frame has been seen yet.
        /// </summary>
        readonly double[] _frames = new double[512 * 1024]; long _previous; double _total;
        public IxdeZaPlayerCadenceProbe(string phase) {
            if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null) throw new InvalidOperationException("Cadence capture requires a graphical Player.");
            _report.phase = phase; _report.unity = Application.unityVersion; _report.developmentBuild = UnityEngine.Debug.isDebugBuild;
            _report.gpu = SystemInfo.graphicsDeviceName; _report.cpu = SystemInfo.processorType; _report.graphicsApi = SystemInfo.graphicsDeviceType.ToString();
            _report.width = Screen.width; _report.height = Screen.height; _report.vSyncCount = QualitySettings.vSyncCount;
            _report.targetFrameRate = Application.targetFrameRate; _report.qualityLevel = QualitySettings.GetQualityLevel();
        }
        public void Tick() {
            long now = Stopwatch.GetTimestamp();
            // The first Tick only records a timestamp, so N calls produce N-1 intervals.
            if (_previous != 0) {
                double ms = (now - _previous) * 1000.0 / Stopwatch.Frequency;
                // Once the buffer is full, further intervals are counted but not stored; any such
                // count makes Complete throw.
                if (_report.samples == _frames.Length) _report.droppedFrames++; else { _frames[_report.samples++] = ms; _total += ms; }
                if (!Application.isFocused) _report.unfocusedFrames++;
            }
            _previous = now;
        }
        public IxdeZaPlayerCadenceReport Complete() {
            // At least 120 stored intervals and no overflow are required.
            if (_report.samples < 120 || _report.droppedFrames != 0) throw new InvalidOperationException("Cadence capture lacks samples or overflowed.");
            var frames = new double[_report.samples]; Array.Copy(_frames, frames, frames.Length); _report.milliseconds = frames; _report.elapsedSeconds = _total / 1000.0;
            var sorted = (double[])frames.Clone(); Array.Sort(sorted);
            // Nearest-rank percentile: with 200 samples, p50 uses sorted[99], p95 uses sorted[189]
            // (ceil(190)-1) and p99 uses sorted[197].
            _report.p50Ms = sorted[(int)Math.Ceiling(frames.Length * 0.50) - 1];
            _report.p95Ms = sorted[(int)Math.Ceiling(frames.Length * 0.95) - 1];
            _report.p99Ms = sorted[(int)Math.Ceiling(frames.Length * 0.99) - 1];
            _report.maxMs = sorted[sorted.Length - 1];
            return _report;
        }
    }
}
