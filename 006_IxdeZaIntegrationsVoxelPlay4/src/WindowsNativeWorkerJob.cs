using System;
using System.Diagnostics;
using System.Threading;

namespace IxdeZa.Integrations.VoxelPlay4
{
    /// <summary>
    /// One launched native worker process, owned by its supervisor: disposing the job ends the
    /// worker and everything it started, as a Windows job object closing would. The native worker
    /// runs on Windows only; elsewhere every launch refuses with PlatformNotSupportedException
    /// and the game keeps its in-process path.
    /// </summary>
    internal sealed class WindowsNativeWorkerJob : IDisposable
    {
        private Process _process;
        private int _disposed;

        private WindowsNativeWorkerJob(Process process)
        {
            _process = process;
            ProcessId = (uint)process.Id;
        }

        public uint ProcessId { get; }

        public bool IsAlive
        {
            get
            {
                Process process = _process;
                if (process == null) return false;
                try { return !process.HasExited; }
                catch (InvalidOperationException) { return false; }
            }
        }

        public static void EnsureWindows()
        {
            if (!OperatingSystem.IsWindows())
                throw new PlatformNotSupportedException("The native worker runs on Windows only.");
        }

        /// <summary>Throws once the caller cancelled or the deadline ran out.</summary>
        public static void CheckActive(NativeDeadline deadline, CancellationToken cancellation = default)
        {
            if (deadline == null) throw new ArgumentNullException(nameof(deadline));
            cancellation.ThrowIfCancellationRequested();
            if (deadline.IsExpired) throw new TimeoutException("The native worker deadline expired.");
        }

        /// <summary>
        /// Starts the worker executable with its arguments and hands the job to owner at once, so
        /// the caller owns (and disposes) the child even when a later step fails.
        /// </summary>
        public static void LaunchOwned(string executable, string arguments, NativeDeadline deadline,
            CancellationToken cancellation, Action<WindowsNativeWorkerJob> owner)
        {
            EnsureWindows();
            if (string.IsNullOrEmpty(executable)) throw new ArgumentException("A worker executable is required.", nameof(executable));
            if (owner == null) throw new ArgumentNullException(nameof(owner));
            CheckActive(deadline, cancellation);
            var start = new ProcessStartInfo(executable, arguments ?? "")
            {
                UseShellExecute = false,
                CreateNoWindow = true
            };
            Process process = Process.Start(start) ?? throw new InvalidOperationException("The native worker did not start.");
            var job = new WindowsNativeWorkerJob(process);
            try { owner(job); }
            catch { job.Dispose(); throw; }
        }

        /// <summary>Waits for the worker to exit within the deadline; false when it is still running.</summary>
        public bool WaitForExit(NativeDeadline deadline)
        {
            if (deadline == null) throw new ArgumentNullException(nameof(deadline));
            Process process = _process;
            if (process == null) return true;
            double milliseconds = Math.Min(int.MaxValue, Math.Max(0, deadline.Remaining.TotalMilliseconds));
            return process.WaitForExit((int)milliseconds);
        }

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
            Process process = _process;
            _process = null;
            if (process == null) return;
            try
            {
                if (!process.HasExited) process.Kill(entireProcessTree: true);
            }
            catch (InvalidOperationException) { }
            finally { process.Dispose(); }
        }
    }
}
