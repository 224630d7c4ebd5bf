/*
 * Watches for allocator failure signals and, on the first one, records the state of the world's
 * allocator file and its ".bak" and ".tmp" siblings: whether each exists, its length and
 * attributes, whether a DELETE-access open succeeds, and which processes Restart Manager reports
 * as using it. Install wires it up only when a report argument is given and the process is not a
 * native worker. Signals arrive through log messages, NotifyFailure or
 * SystemAtomicFileSystem.CommitFailed, possibly off the main thread. A captured Snapshot is handed
 * over through _pending and written as JSON by Update or OnApplicationQuit on the main thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;
using System.Threading;
using Microsoft.Win32.SafeHandles;
using UnityEngine;
using Debug = UnityEngine.Debug;
using IxdeZa.Core.Persistence;

namespace IxdeZa.Bootstrap
{
    /// <summary>
    /// Corroborates identified allocator entry-prefetch/publication failures without changing
    /// any file operation. It exists only in an explicitly configured diagnostic process.
    /// Reporting runs outside native/file handlers and never promotes an uncoordinated
    /// transaction on historical state, so ordinary delayed failures cannot become persisted state.
    /// </summary>
    public sealed class IxdeZaAllocatorFailureDiagnostics : MonoBehaviour
    {
        /// <summary>
        /// Set by Install, read by the static entry points and cleared by OnDestroy; null means no
        /// observer is installed.
        /// </summary>
        private static IxdeZaAllocatorFailureDiagnostics _instance;
        /// <summary>
        /// Read from log threads and replaced through Interlocked; null makes Capture record a "no
        /// world path" error instead of querying files.
        /// </summary>
        private string _allocatorPath;
        private string _reportPath;
        /// <summary>
        /// Capture gate, 0 or 1. The first CompareExchange to win closes it and nothing here sets
        /// it back, so at most one snapshot is taken per process.
        /// </summary>
        private int _capturing;
        /// <summary>
        /// Handoff slot between the signalling thread and Flush; a newer snapshot replaces an
        /// unflushed one.
        /// </summary>
        private Snapshot _pending;

        /// <summary>
        /// Unity calls this once after assemblies load, before the first scene loads.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterAssembliesLoaded)]
        private static void Install()
        {
            Install(Environment.GetCommandLineArgs());
        }

        /// <summary>
        /// Each early return leaves the observer uninstalled, so every other member stays inert.
        /// </summary>
        private static void Install(string[] args)
        {
            // Never touch files or Unity objects from the native worker or map-generation path.
            if (NativeWorkerLaunchOptions.IsWorkerInvocation(args)) return;
            // Substring after the first '=' keeps the value. For example,
            // "--ixdeza-allocator-failure-report=C:\r\a.json" yields "C:\r\a.json".
            string reportArg = FindArgWithPrefix(args, "--ixdeza-allocator-failure-report=");
            if (reportArg == null) return;
            string worldArg = FindArgWithPrefix(args, "--ixdeza-persistence-base=");
            string report = reportArg.Substring(reportArg.IndexOf('=') + 1);
            // Null when no world argument was passed.
            string world = worldArg?.Substring(worldArg.IndexOf('=') + 1);
            // The isolated offline menu probe selects its fresh world through the game's
            // ordinary load path. World-bound diagnostics still require an explicit world;
            // the presence of that opt-in probe distinguishes it from an arbitrary argument.
            bool menuProbe = ContainsArg(args, "--ixdeza-persistence-menu=true")
                && FindArgWithPrefix(args, "--ixdeza-persistence-probe=") != null;
            // Throws if the report path is relative, if a world is given but relative, or if no
            // world is given and the menu probe is absent.
            if (!Path.IsPathRooted(report)
                || (!String.IsNullOrEmpty(world) && !Path.IsPathRooted(world))
                || (String.IsNullOrEmpty(world) && !menuProbe))
            {
                throw new ArgumentException("Allocator diagnostics require an absolute report and either an absolute world path or the opt-in menu persistence probe.");
            }

            // DontDestroyOnLoad keeps the observer and its Update-driven Flush alive across scene
            // loads.
            var go = new GameObject("Allocator failure observer");
            DontDestroyOnLoad(go);
            _instance = go.AddComponent<IxdeZaAllocatorFailureDiagnostics>();
            // Without a world argument the allocator path stays null until SelectWorldPath binds
            // one.
            if (!String.IsNullOrEmpty(world)) _instance.BindWorldPath(world);
            _instance._reportPath = report;
            // The threaded callback may arrive from persistence's worker thread. The file query
            // never runs there; completed flow is detected immediately and can still abort the
            // main-thread persistence finish afterwards.
            Application.logMessageReceivedThreaded += _instance.OnLog;
            // Commit failures pass the affected path directly, so that route does not depend on
            // _allocatorPath.
            SystemAtomicFileSystem.CommitFailed += _instance.OnCommitFailed;
        }

        /// <summary>
        /// Strips NUL characters before matching. Observe runs before the warning is logged, and
        /// the logged warning re-enters Observe through OnLog, where the gate stops a second
        /// capture.
        /// </summary>
        internal static void NotifyFailure(Exception error)
        {
            IxdeZaAllocatorFailureDiagnostics instance = _instance;
            if (instance == null || error == null) return;
            string exception = error.ToString().Replace("\0", String.Empty);
            instance.Observe(exception);
            Debug.LogWarning("IXDEZA_PERSISTENCE_EXCEPTION " + exception);
        }

        /// <summary>
        /// A relative path clears the binding rather than keeping the previous world's path.
        /// </summary>
        internal static void SelectWorldPath(string basePath)
        {
            IxdeZaAllocatorFailureDiagnostics instance = _instance;
            if (instance == null) return;
            try { instance.BindWorldPath(basePath); }
            catch (ArgumentException) { Interlocked.Exchange(ref instance._allocatorPath, null); }
        }

        internal void BindWorldPath(string basePath)
        {
            // Relative paths are rejected before any path is derived.
            if (!Path.IsPathRooted(basePath)) throw new ArgumentException("Allocator observation requires an absolute selected world path.");
            Interlocked.Exchange(ref _allocatorPath, IdentityAwareWorldStoragePaths.GetAllocatorPath(basePath));
        }

        /// <summary>
        /// May run on any thread; only the message text is examined, not the stack trace or log
        /// type.
        /// </summary>
        private void OnLog(string message, string stackTrace, LogType type)
        {
            Observe(message);
        }

        /// <summary>
        /// Case-sensitive substring test for either marker; null gives false.
        /// </summary>
        internal static bool IsAllocatorFailure(string message)
        {
            return message != null
                && (message.Contains("IXDEZA_ENTITY_PREFETCH_FAILURE")
                    || message.Contains("Atomic allocator publication failed"));
        }

        private void Observe(string message)
        {
            if (!IsAllocatorFailure(message)) return;
            // A losing thread returns immediately, so concurrent signals never capture twice.
            if (Interlocked.CompareExchange(ref _capturing, 1, 0) != 0) return;
            try
            {
                // Capture runs within this call; the snapshot only reaches disk later in Flush.
                Snapshot snapshot = Capture(Volatile.Read(ref _allocatorPath), message);
                Interlocked.Exchange(ref _pending, snapshot);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Runs every frame; when no snapshot is waiting it costs one atomic exchange.
        /// </summary>
        private void Update()
        {
            Flush();
        }

        private void OnApplicationQuit()
        {
            Flush();
        }

        /// <summary>
        /// Taking the snapshot out with Exchange means each snapshot is written at most once, even
        /// if Update and OnApplicationQuit both run.
        /// </summary>
        private void Flush()
        {
            Snapshot snapshot = Interlocked.Exchange(ref _pending, null);
            if (snapshot == null) return;
            try
            {
                // Creates the report's parent folder if needed. WriteAllText replaces any earlier
                // report at that path.
                Directory.CreateDirectory(Path.GetDirectoryName(_reportPath));
                // Complete descriptive report. Holds no Unity, file or native handle.
                File.WriteAllText(_reportPath, JsonUtility.ToJson(snapshot, true));
            }
            catch (Exception error)
            {
                // A failed write only logs a warning; the taken snapshot is not put back.
                Debug.LogWarning("Allocator diagnostic report unavailable: " + error.Message);
            }
        }

        private void OnCommitFailed(string temporaryPath, string currentPath,
            string backupPath, IOException error)
        {
            // A null error is ignored without closing the gate.
            if (error == null || Interlocked.CompareExchange(ref _capturing, 1, 0) != 0) return;
            try
            {
                // X8 gives eight hex digits, so an HResult of -2147024864 prints as "80070020". A
                // missing operation tag prints as "?".
                string message = "CommitTemp failure hresult=0x"
                    + error.HResult.ToString("X8") + " op="
                    + (error.Data["IxdeZa.AtomicOperation"] ?? "?") + " "
                    + error.Message.Replace("\0", String.Empty);
                // Queries the commit's current path rather than the bound world path.
                Snapshot snapshot = Capture(currentPath, message);
                Interlocked.Exchange(ref _pending, snapshot);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Unsubscribes both handlers. The singleton is cleared only if it still points at this
        /// instance.
        /// </summary>
        private void OnDestroy()
        {
            Application.logMessageReceivedThreaded -= OnLog;
            SystemAtomicFileSystem.CommitFailed -= OnCommitFailed;
            if (_instance == this) _instance = null;
        }

        /// <summary>
        /// Records the trigger and a round-trip UTC timestamp first, so even a failed query yields
        /// a report.
        /// </summary>
        internal static Snapshot Capture(string allocatorPath, string trigger)
        {
            var snapshot = new Snapshot
            {
                timestampUtc = DateTime.UtcNow.ToString("O"),
                trigger = trigger,
            };
            // With no path, queryMilliseconds stays 0 and no file is touched.
            if (String.IsNullOrEmpty(allocatorPath))
            {
                snapshot.error = "No world path was selected before failure observation; no file query performed.";
                return snapshot;
            }
            Stopwatch stopwatch = Stopwatch.StartNew();
            try
            {
                // For example, "w.alloc" gives "w.alloc", "w.alloc.bak" and "w.alloc.tmp".
                string[] safeTargets = { allocatorPath, allocatorPath + ".bak", allocatorPath + ".tmp" };
                foreach (string path in safeTargets)
                {
                    FileState file = new FileState { path = path };
                    // Each file's error is recorded on that file alone, so one failing path does
                    // not hide the others.
                    try
                    {
                        var info = new FileInfo(path);
                        file.exists = info.Exists;
                        if (file.exists) { file.length = info.Length; file.attributes = info.Attributes.ToString(); }
                        if (file.exists) file.deleteProbe = ProbeDeleteAccess(path);
                    }
                    catch (Exception error) { file.error = error.ToString(); }
                    snapshot.files.Add(file);
                }
                // Only files seen to exist are registered with Restart Manager; if none exist, no
                // session is opened.
                string[] registered = CollectExistingPaths(snapshot.files);
                if (registered.Length > 0) Query(registered, snapshot);
            }
            catch (Exception error) { snapshot.error = error.ToString(); }
            // Covers the file probes and the Restart Manager query together.
            snapshot.queryMilliseconds = stopwatch.Elapsed.TotalMilliseconds;
            return snapshot;
        }

        /// <summary>
        /// Returns the first argument starting with the prefix (ordinal, case-sensitive), or null.
        /// </summary>
        private static string FindArgWithPrefix(string[] args, string prefix)
        {
            for (int index = 0; index < args.Length; index++)
            {
                if (args[index].StartsWith(prefix, StringComparison.Ordinal)) return args[index];
            }
            return null;
        }

        /// <summary>
        /// Exact ordinal match only; a differing case or a trailing space does not count.
        /// </summary>
        private static bool ContainsArg(string[] args, string value)
        {
            for (int index = 0; index < args.Length; index++)
            {
                if (String.Equals(args[index], value, StringComparison.Ordinal)) return true;
            }
            return false;
        }

        /// <summary>
        /// Keeps the order of the probed files.
        /// </summary>
        private static string[] CollectExistingPaths(List<FileState> files)
        {
            var paths = new List<string>(files.Count);
            for (int index = 0; index < files.Count; index++)
            {
                if (files[index].exists) paths.Add(files[index].path);
            }
            return paths.Count == 0 ? Array.Empty<string>() : paths.ToArray();
        }

        private static string ProbeDeleteAccess(string path)
        {
            const uint DeleteAccess = 0x00010000;
            // Sharing read, write and delete keeps this open from itself locking out other
            // handles.
            const uint shareAll = 0x00000001 | 0x00000002 | 0x00000004;
            const uint openExisting = 3;
            // Opens the existing file with DELETE access only, to see whether another handle
            // blocks deletion. No file-delete disposition, rename or Win32 delete is requested.
            using (SafeFileHandle handle = CreateFileW(path, DeleteAccess, shareAll,
                IntPtr.Zero, openExisting, 0, IntPtr.Zero))
            {
                if (!handle.IsInvalid) return "ok";
                int code = Marshal.GetLastWin32Error();
                // For example, a failure with code 32 gives "win32=32 sharing-violation"; codes
                // other than 32 and 5 get no label.
                return "win32=" + code + (code == 32 ? " sharing-violation" : code == 5 ? " access-denied" : String.Empty);
            }
        }

        /// <summary>
        /// Stores each Restart Manager status in the snapshot. A nonzero status stops further
        /// steps, and the finally still ends any session that did start.
        /// </summary>
        private static void Query(string[] paths, Snapshot snapshot)
        {
            snapshot.startError = RmStartSession(out uint session, 0,
                new StringBuilder(33));
            if (snapshot.startError != 0) return;
            try
            {
                snapshot.registerError = RmRegisterResources(session, (uint)paths.Length,
                    paths, 0, IntPtr.Zero, 0, IntPtr.Zero);
                if (snapshot.registerError != 0) return;

                // Starts with 64 slots; RmGetList reports the real count in needed.
                ProcessInfo[] processes = new ProcessInfo[64];
                uint capacity = (uint)processes.Length;
                snapshot.queryError = RmGetList(session, out snapshot.needed,
                    ref capacity, processes, out snapshot.rebootReasons);
                // When the first call returns 234 and needed is at most 256, the array is resized
                // to exactly needed and read once more. A larger count leaves queryError set and
                // records no users.
                if (snapshot.queryError == 234 && snapshot.needed <= 256)
                {
                    // Bounded retry until the exact set is read; deliberately never 'while true'.
                    processes = new ProcessInfo[snapshot.needed];
                    capacity = (uint)processes.Length;
                    snapshot.queryError = RmGetList(session, out snapshot.needed,
                        ref capacity, processes, out snapshot.rebootReasons);
                }
                if (snapshot.queryError != 0) return;
                // Marks that the user list is real, since a zero status alone cannot tell success
                // from a step that never ran.
                snapshot.queried = true;
                // RmGetList rewrites capacity to the number of filled entries, so only those are
                // read.
                for (uint index = 0; index < capacity; index++)
                {
                    ProcessInfo info = processes[index];
                    // The casts through uint stop a negative low half from sign-extending over the
                    // high 32 bits before the two halves are combined.
                    ulong started = ((ulong)(uint)info.process.started.dwHighDateTime << 32) | (uint)info.process.started.dwLowDateTime;
                    snapshot.users.Add(new FileUser
                    {
                        processId = info.process.processId,
                        startedFileTimeHex = started.ToString("X16"),
                        application = info.application,
                        service = info.service,
                    });
                }
            }
            finally
            {
                snapshot.endError = RmEndSession(session);
            }
        }

        /// <summary>
        /// Public fields so JsonUtility serializes them. deleteProbe stays null for a missing file.
        /// </summary>
        [Serializable]
        internal sealed class FileState
        {
            public string path;
            public string attributes;
            public string error;
            public string deleteProbe;
            public bool exists;
            public long length;
        }

        /// <summary>
        /// One process reported by Restart Manager; the start time is a hex FILETIME, which
        /// together with the id identifies that process instance.
        /// </summary>
        [Serializable]
        internal sealed class FileUser
        {
            public uint processId;
            public string startedFileTimeHex;
            public string application;
            public string service;
        }

        /// <summary>
        /// The status fields are 0 both on success and when a step never ran; queried and the lists
        /// tell the two apart.
        /// </summary>
        [Serializable]
        internal sealed class Snapshot
        {
            public string timestampUtc;
            public string trigger;
            /// <summary>
            /// Written into every report so readers know the limits of the evidence.
            /// </summary>
            public string scope = "Reported users of the registered file set at failure observation; not sharing flags, kernel filters or causal attribution. Empty results do not exclude transient readers.";
            public string error;
            public uint startError;
            public uint registerError;
            public uint queryError;
            public uint endError;
            public uint needed;
            public uint rebootReasons;
            public bool queried;
            public double queryMilliseconds;
            public List<FileState> files = new List<FileState>();
            public List<FileUser> users = new List<FileUser>();
        }

        /// <summary>
        /// Field order, Unicode strings and fixed string sizes (the extra 1 is the terminator) must
        /// match the native layout RmGetList fills.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct ProcessInfo
        {
            public UniqueProcess process;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 255 + 1)]
            public string application;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 63 + 1)]
            public string service;
            public uint type;
            public uint status;
            public uint session;
            [MarshalAs(UnmanagedType.Bool)]
            public bool restartable;
        }

        /// <summary>
        /// Process id plus start time, laid out sequentially for marshaling.
        /// </summary>
        private struct UniqueProcess
        {
            public uint processId;
            public FILETIME started;
        }

        /// <summary>
        /// Marshaled size of one entry, which depends on the layout above.
        /// </summary>
        internal static int DescriptorSize => Marshal.SizeOf(typeof(ProcessInfo));

        /// <summary>
        /// The key buffer receives the session key; nothing here reads it afterwards.
        /// </summary>
        [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
        private static extern uint RmStartSession(out uint session, uint flags, StringBuilder key);

        [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
        private static extern uint RmRegisterResources(uint session, uint fileCount,
            [In, MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPWStr)] string[] files,
            uint processCount, IntPtr processes, uint serviceCount, IntPtr services);

        [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
        private static extern uint RmGetList(uint session, out uint needed, ref uint count,
            [In, Out] ProcessInfo[] processes, out uint rebootReasons);

        [DllImport("rstrtmgr.dll")]
        private static extern uint RmEndSession(uint session);

        /// <summary>
        /// SetLastError is required for Marshal.GetLastWin32Error in ProbeDeleteAccess to return
        /// this call's error.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern SafeFileHandle CreateFileW(string name, uint access, uint share,
            IntPtr security, uint disposition, uint flags, IntPtr template);
    }
}
