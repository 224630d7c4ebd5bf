// Stand-in for UnityEngine.Application: the running player (paths, batch mode, quitting, log events).
#pragma warning disable CS0067, CS0414 // events kept for callers; the stand-in raises only focusChanged
using System;
using System.IO;

namespace UnityEngine
{
    public static partial class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceived;
        public static event LogCallback logMessageReceivedThreaded;
        public static event Action quitting;
        public static event Func<bool> wantsToQuit;
        public static event Action<bool> focusChanged;
        public static event Action unloading;

        static string s_PersistentDataPath;
        static bool? s_BatchMode;

        public static string companyName => "IxdeZa";
        public static string productName => "IxdeZa";
        public static string identifier => "com.IxdeZa.IxdeZa";
        public static string version => "1.0";
        public static string unityVersion => "6000.0.0f1";
        public static string buildGUID => "";
        public static bool isPlaying => true;
        public static bool isEditor => false;
        public static bool isMobilePlatform => false;
        public static bool isConsolePlatform => false;
        public static bool genuine => true;
        public static bool genuineCheckAvailable => false;
        public static RuntimePlatform platform => RuntimePlatform.LinuxPlayer;
        /// <summary>
        /// Language, reachability and platform are fixed here; Unity reports those of the running
        /// machine.
        /// </summary>
        public static SystemLanguage systemLanguage => SystemLanguage.English;
        public static NetworkReachability internetReachability => NetworkReachability.ReachableViaLocalAreaNetwork;
        public static int targetFrameRate { get; set; } = -1;
        public static bool runInBackground { get; set; } = true;
        public static ThreadPriority backgroundLoadingPriority { get; set; } = ThreadPriority.Normal;

        public static bool isBatchMode
        {
            get
            {
                if (s_BatchMode == null) s_BatchMode = HasArgument("-batchmode");
                return s_BatchMode.Value;
            }
        }

        internal static bool HasArgument(string name)
        {
            foreach (string a in Environment.GetCommandLineArgs())
                if (string.Equals(a, name, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        // ~/.config/unity3d/<company>/<product>, as the Linux player keeps it.
        public static string persistentDataPath
        {
            get
            {
                if (s_PersistentDataPath == null)
                {
                    string config = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
                    if (string.IsNullOrEmpty(config))
                        config = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config");
                    s_PersistentDataPath = Path.Combine(config, "unity3d", companyName, productName);
                    Directory.CreateDirectory(s_PersistentDataPath);
                }
                return s_PersistentDataPath;
            }
        }

        public static string dataPath => Path.Combine(AppContext.BaseDirectory, productName + "_Data");
        public static string streamingAssetsPath => Path.Combine(dataPath, "StreamingAssets");
        public static string consoleLogPath => "";

        public static string temporaryCachePath
        {
            get
            {
                string p = Path.Combine(Path.GetTempPath(), "unity3d", companyName, productName);
                Directory.CreateDirectory(p);
                return p;
            }
        }

        public static void Quit() => Quit(0);

        public static void Quit(int exitCode) => EngineLoop.RequestQuit(exitCode);

        /// <summary>
        /// Does nothing here; Unity opens the URL with the system's handler.
        /// </summary>
        public static void OpenURL(string url) { }

        /// <summary>
        /// Ends the run here; Unity's Unload unloads the player but keeps the process running.
        /// </summary>
        public static void Unload() => EngineLoop.RequestQuit(0);

        internal static bool RaiseWantsToQuit()
        {
            if (wantsToQuit == null) return true;
            foreach (Func<bool> f in wantsToQuit.GetInvocationList())
            {
                try { if (!f()) return false; }
                catch (Exception e) { Debug.LogException(e); }
            }
            return true;
        }

        internal static void RaiseQuitting()
        {
            try { quitting?.Invoke(); }
            catch (Exception e) { Debug.LogException(e); }
        }

        internal static void RaiseLog(string condition, string stackTrace, LogType type)
        {
            LogCallback main = logMessageReceived, threaded = logMessageReceivedThreaded;
            try
            {
                threaded?.Invoke(condition, stackTrace, type);
                main?.Invoke(condition, stackTrace, type);
            }
            catch (Exception e)
            {
                Console.Out.WriteLine(e);
            }
        }

        internal static void ResetState()
        {
            quitting = null;
            wantsToQuit = null;
            focusChanged = null;
            unloading = null;
            s_Focused = true;
        }
    }
}
