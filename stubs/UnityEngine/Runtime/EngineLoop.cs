// Stand-in for the Unity player loop (not a Unity type): the player (stubs/UnityPlayer) boots the engine
// with Boot(scene) and runs one frame at a time with RunFrame(); tests do the same. Each frame: the
// clock advances 1/60 s, pending scene loads run, Start, FixedUpdate (0.02 s steps), Update, Invokes and
// coroutines, LateUpdate, end-of-frame coroutines, then deferred Destroy calls and a requested quit.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static partial class EngineLoop
    {
        static bool s_QuitRequested;
        static bool s_HasQuit;
        static bool s_Booted;
        static List<MethodInfo> s_Initializers;

        /// <summary>Raised at the start of each frame, before any script runs (the devices of the player update here).</summary>
        public static event Action FrameStarting;

        /// <summary>Raised after LateUpdate, where Unity would render the frame.</summary>
        public static event Action FrameRendering;

        /// <summary>True once Application.Quit has been carried out.</summary>
        public static bool HasQuit => s_HasQuit;

        /// <summary>The code given to Application.Quit.</summary>
        public static int ExitCode { get; private set; }

        /// <summary>True while RunFrame is running.</summary>
        public static bool InFrame { get; private set; }

        /// <summary>Runs the [RuntimeInitializeOnLoadMethod] methods of every loaded assembly in Unity's stage
        /// order, loading the scene named between BeforeSceneLoad and AfterSceneLoad (null: no scene).</summary>
        public static void Boot(string firstScene)
        {
            s_Booted = true;
            LoadReferencedAssemblies();
            RunRuntimeInitializers(RuntimeInitializeLoadType.SubsystemRegistration);
            RunRuntimeInitializers(RuntimeInitializeLoadType.AfterAssembliesLoaded);
            RunRuntimeInitializers(RuntimeInitializeLoadType.BeforeSplashScreen);
            RunRuntimeInitializers(RuntimeInitializeLoadType.BeforeSceneLoad);
            if (firstScene != null) SceneManagement.SceneManager.LoadNow(firstScene, SceneManagement.LoadSceneMode.Single, true);
            RunRuntimeInitializers(RuntimeInitializeLoadType.AfterSceneLoad);
        }

        public static bool Booted => s_Booted;

        static void LoadReferencedAssemblies()
        {
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var queue = new Queue<Assembly>(AppDomain.CurrentDomain.GetAssemblies());
            Assembly entry = Assembly.GetEntryAssembly();
            if (entry != null) queue.Enqueue(entry);
            while (queue.Count > 0)
            {
                Assembly a = queue.Dequeue();
                if (!seen.Add(a.GetName().Name)) continue;
                foreach (AssemblyName r in a.GetReferencedAssemblies())
                {
                    if (seen.Contains(r.Name) || IsFrameworkAssembly(r.Name)) continue;
                    try { queue.Enqueue(Assembly.Load(r)); }
                    catch { }
                }
            }
        }

        static bool IsFrameworkAssembly(string name)
            => name.StartsWith("System", StringComparison.Ordinal) || name.StartsWith("Microsoft", StringComparison.Ordinal)
               || name == "mscorlib" || name == "netstandard" || name.StartsWith("xunit", StringComparison.Ordinal);

        internal static IEnumerable<Type> SafeTypes(Assembly asm)
        {
            try { return asm.GetTypes(); }
            catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); }
            catch { return Array.Empty<Type>(); }
        }

        /// <summary>Runs the [RuntimeInitializeOnLoadMethod] methods of one load stage.</summary>
        public static void RunRuntimeInitializers(RuntimeInitializeLoadType loadType)
        {
            if (s_Initializers == null)
            {
                s_Initializers = new List<MethodInfo>();
                // Within each load stage, methods run sorted by assembly name and then by type
                // full name, while Unity gives no order among methods of the same stage.
                foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies().OrderBy(a => a.GetName().Name, StringComparer.Ordinal))
                {
                    if (IsFrameworkAssembly(asm.GetName().Name)) continue;
                    foreach (Type t in SafeTypes(asm).OrderBy(t => t.FullName, StringComparer.Ordinal))
                    {
                        if (t.ContainsGenericParameters) continue;
                        foreach (MethodInfo m in t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                            if (m.GetParameters().Length == 0 && m.IsDefined(typeof(RuntimeInitializeOnLoadMethodAttribute), false))
                                s_Initializers.Add(m);
                    }
                }
            }
            foreach (MethodInfo m in s_Initializers)
            {
                if (m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>().loadType != loadType) continue;
                try { m.Invoke(null, null); }
                catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        /// <summary>Runs one frame of the player loop.</summary>
        public static void RunFrame()
        {
            if (s_HasQuit) return;
            InFrame = true;
            Unity.Profiling.ProfilerFrameSamples.BeginFrame();
            try
            {
                Time.s_FrameCount++;
                // Scaled and unscaled time advance by the fixed FrameDuration each frame, however
                // much real time passes, while Unity's frame time follows the real clock.
                Time.s_Time += Time.FrameDuration * Time.timeScale;
                Time.s_UnscaledTime += Time.FrameDuration;
                Time.KeepRealTimeWithFrames();
                InputSystem.InputSystem.BeginFrame();
                Raise(FrameStarting);
                SceneManagement.SceneManager.ProcessPendingLoads();
                RunStarts();

                float step = Time.fixedDeltaTime;
                if (step > 0f)
                {
                    // Fixed steps repeat until fixed time catches up with the frame's time, with
                    // no maximumDeltaTime cap on how many run in one frame as Unity applies.
                    while (Time.s_FixedTime + step <= Time.s_Time + 1e-9)
                    {
                        Time.s_FixedTime += step;
                        Time.s_InFixedStep = true;
                        try
                        {
                            ForEachRunning(m => m.FixedUpdate);
                            Rigidbody.Simulate(step);
                            ResumeCoroutines(CoroutinePhase.FixedUpdate);
                        }
                        finally { Time.s_InFixedStep = false; }
                    }
                }

                RunStarts();
                ForEachRunning(m => m.Update);
                RunInvokes();
                ResumeCoroutines(CoroutinePhase.Update);
                ForEachRunning(m => m.LateUpdate);
                Raise(FrameRendering);
                ResumeCoroutines(CoroutinePhase.EndOfFrame);
                ProcessDestroys();
                if (s_QuitRequested) CarryOutQuit();
                Compact();
            }
            finally { InFrame = false; Unity.Profiling.ProfilerFrameSamples.EndFrame(); }
        }

        /// <summary>Runs frames until the predicate holds or the count runs out; true if the predicate held.</summary>
        public static bool RunFramesUntil(Func<bool> predicate, int maxFrames)
        {
            for (int i = 0; i < maxFrames; i++)
            {
                if (predicate()) return true;
                RunFrame();
            }
            return predicate();
        }

        public static void RunFrames(int count)
        {
            for (int i = 0; i < count; i++) RunFrame();
        }

        static void Raise(Action a)
        {
            if (a == null) return;
            try { a(); }
            catch (Exception e) { Debug.LogException(e); }
        }

        internal static void RequestQuit(int exitCode)
        {
            ExitCode = exitCode;
            s_QuitRequested = true;
            if (!InFrame) CarryOutQuit();
        }

        static void CarryOutQuit()
        {
            s_QuitRequested = false;
            if (s_HasQuit || !Application.RaiseWantsToQuit()) return;
            foreach (MonoBehaviour mb in s_Behaviours.ToArray())
                if (!mb.m_Destroyed && mb.m_Awoken) Call(mb, mb.Msg().OnApplicationQuit);
            Application.RaiseQuitting();
            PlayerPrefs.SaveOnQuit();
            DestroyAll();
            s_HasQuit = true;
        }

        static void DestroyAll()
        {
            foreach (GameObject go in s_GameObjects.ToArray())
                if (!go.m_Destroyed && go.m_Transform.m_Parent is null) DestroyNow(go);
            foreach (ScriptableObject so in s_ScriptableObjects.ToArray())
                if (!so.m_Destroyed) DestroyNow(so);
        }

        /// <summary>Destroys every object and puts the engine back in its starting state (for tests).</summary>
        public static void Reset()
        {
            DestroyAll();
            s_GameObjects.Clear();
            s_ScriptableObjects.Clear();
            s_Behaviours.Clear();
            s_StartQueue.Clear();
            s_Coroutines.Clear();
            s_Invokes.Clear();
            s_DestroyQueue.Clear();
            s_TimedDestroys.Clear();
            s_DeferDepth = 0;
            s_Deferred.Clear();
            s_QuitRequested = false;
            s_HasQuit = false;
            ExitCode = 0;
            Time.Reset();
            SceneManagement.SceneManager.ResetState();
            Application.ResetState();
            InputSystem.InputSystem.ResetDevices();
        }
    }
}
