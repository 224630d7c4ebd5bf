// Stand-in for UnityEngine.SceneManagement.SceneManager: scenes are built by code. The player registers a
// builder per scene name (RegisterSceneBuilder, not a Unity member); LoadScene runs it at the start of
// the next frame, destroying the objects of the scenes it replaces except those kept by DontDestroyOnLoad.
using System;
using System.Collections.Generic;

namespace UnityEngine.SceneManagement
{
    public static partial class SceneManager
    {
        internal sealed class SceneData
        {
            public int handle;
            public string name;
            public string path;
            public int buildIndex = -1;
            public bool loaded = true;
        }

        internal const int DontDestroyOnLoadHandle = -1;

        sealed class PendingLoad
        {
            public string name;
            public LoadSceneMode mode;
            public AsyncOperation operation;
        }

        static readonly List<string> s_BuildOrder = new List<string>();
        static readonly Dictionary<string, Action> s_Builders = new Dictionary<string, Action>(StringComparer.Ordinal);
        static readonly Dictionary<int, SceneData> s_Scenes = new Dictionary<int, SceneData>();
        static readonly List<PendingLoad> s_Pending = new List<PendingLoad>();
        static int s_NextHandle = 1;
        static int s_Active;
        static int s_Building;

        public static event UnityEngine.Events.UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static event UnityEngine.Events.UnityAction<Scene> sceneUnloaded;
        public static event UnityEngine.Events.UnityAction<Scene, Scene> activeSceneChanged;

        static SceneManager()
        {
            s_Scenes[DontDestroyOnLoadHandle] = new SceneData { handle = DontDestroyOnLoadHandle, name = "DontDestroyOnLoad", path = "" };
            CreateDefaultScene();
        }

        static void CreateDefaultScene()
        {
            s_Active = NewScene("", -1).handle;
        }

        static SceneData NewScene(string name, int buildIndex)
        {
            var data = new SceneData { handle = s_NextHandle++, name = name, path = string.IsNullOrEmpty(name) ? "" : "Assets/Scenes/" + name + ".unity", buildIndex = buildIndex };
            s_Scenes[data.handle] = data;
            return data;
        }

        internal static SceneData GetData(int handle) => s_Scenes.TryGetValue(handle, out SceneData d) ? d : null;

        internal static int CurrentHandleForNewObjects => s_Building != 0 ? s_Building : s_Active;

        // ---- stand-in entry points for the player ----

        /// <summary>Registers the code that builds a scene (its objects and their wiring), under its name;
        /// build indices follow the order of registration.</summary>
        public static void RegisterSceneBuilder(string sceneName, Action builder)
        {
            if (!s_Builders.ContainsKey(sceneName)) s_BuildOrder.Add(sceneName);
            s_Builders[sceneName] = builder;
        }

        internal static bool HasPendingLoads => s_Pending.Count > 0;

        internal static void ProcessPendingLoads()
        {
            while (s_Pending.Count > 0)
            {
                PendingLoad p = s_Pending[0];
                if (p.operation != null && !p.operation.allowSceneActivation) return;
                s_Pending.RemoveAt(0);
                LoadNow(p.name, p.mode);
                p.operation?.Complete();
            }
        }

        // adoptCurrent: the first scene of the player takes the objects made before it loads
        // (by [RuntimeInitializeOnLoadMethod] code) instead of destroying them.
        internal static void LoadNow(string sceneName, LoadSceneMode mode, bool adoptCurrent = false)
        {
            var adopted = new List<GameObject>();
            if (mode == LoadSceneMode.Single)
            {
                foreach (GameObject go in new List<GameObject>(EngineLoop.AllGameObjects()))
                {
                    if (go.m_Destroyed || !(go.m_Transform.m_Parent is null) || go.m_SceneHandle == DontDestroyOnLoadHandle || go.m_IsAsset) continue;
                    if (adoptCurrent) adopted.Add(go);
                    else EngineLoop.DestroyNow(go);
                }
                foreach (SceneData old in new List<SceneData>(s_Scenes.Values))
                {
                    if (old.handle == DontDestroyOnLoadHandle) continue;
                    s_Scenes.Remove(old.handle);
                    old.loaded = false;
                    try { sceneUnloaded?.Invoke(new Scene(old.handle)); }
                    catch (Exception e) { Debug.LogException(e); }
                }
            }
            Scene previous = new Scene(s_Active);
            SceneData data = NewScene(sceneName, s_BuildOrder.IndexOf(sceneName));
            if (mode == LoadSceneMode.Single) s_Active = data.handle;
            foreach (GameObject go in adopted) go.m_SceneHandle = data.handle;
            Time.s_LevelLoadTime = Time.s_Time;
            s_Builders.TryGetValue(sceneName, out Action builder);
            s_Building = data.handle;
            EngineLoop.BeginDeferredAwake();
            try { builder?.Invoke(); }
            catch (Exception e) { Debug.LogException(e); }
            finally
            {
                s_Building = 0;
                EngineLoop.EndDeferredAwake();
            }
            if (mode == LoadSceneMode.Single)
            {
                try { activeSceneChanged?.Invoke(previous, new Scene(s_Active)); }
                catch (Exception e) { Debug.LogException(e); }
            }
            try { sceneLoaded?.Invoke(new Scene(data.handle), mode); }
            catch (Exception e) { Debug.LogException(e); }
        }

        internal static void ResetState()
        {
            s_Pending.Clear();
            s_Scenes.Clear();
            s_Scenes[DontDestroyOnLoadHandle] = new SceneData { handle = DontDestroyOnLoadHandle, name = "DontDestroyOnLoad", path = "" };
            s_Building = 0;
            CreateDefaultScene();
        }

        // ---- Unity members ----

        public static int sceneCount
        {
            get
            {
                int n = 0;
                foreach (SceneData d in s_Scenes.Values) if (d.handle != DontDestroyOnLoadHandle) n++;
                return n;
            }
        }

        public static int loadedSceneCount => sceneCount;
        public static int sceneCountInBuildSettings => s_BuildOrder.Count;

        public static Scene GetActiveScene() => new Scene(s_Active);

        public static bool SetActiveScene(Scene scene)
        {
            if (!scene.IsValid() || scene.handle == DontDestroyOnLoadHandle) return false;
            Scene previous = new Scene(s_Active);
            s_Active = scene.handle;
            activeSceneChanged?.Invoke(previous, scene);
            return true;
        }

        /// <summary>
        /// An index outside the loaded scenes gives an invalid default Scene here, whereas Unity
        /// throws an ArgumentException.
        /// </summary>
        public static Scene GetSceneAt(int index)
        {
            int i = 0;
            foreach (SceneData d in s_Scenes.Values)
            {
                if (d.handle == DontDestroyOnLoadHandle) continue;
                if (i++ == index) return new Scene(d.handle);
            }
            return default;
        }

        /// <summary>
        /// Only an exact scene name matches here, whereas Unity also accepts the scene's path.
        /// </summary>
        public static Scene GetSceneByName(string name)
        {
            foreach (SceneData d in s_Scenes.Values)
                if (d.name == name && d.handle != DontDestroyOnLoadHandle) return new Scene(d.handle);
            return default;
        }

        public static Scene GetSceneByBuildIndex(int buildIndex)
        {
            foreach (SceneData d in s_Scenes.Values)
                if (d.buildIndex == buildIndex && d.handle != DontDestroyOnLoadHandle) return new Scene(d.handle);
            return default;
        }

        static string NameOf(int sceneBuildIndex)
            => sceneBuildIndex >= 0 && sceneBuildIndex < s_BuildOrder.Count ? s_BuildOrder[sceneBuildIndex] : null;

        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);

        public static void LoadScene(string sceneName, LoadSceneMode mode) => Queue(sceneName, mode, null);

        /// <summary>
        /// Returns an invalid default Scene, whereas Unity returns the scene being loaded. The
        /// physics mode in the parameters is ignored.
        /// </summary>
        public static Scene LoadScene(string sceneName, LoadSceneParameters parameters)
        {
            Queue(sceneName, parameters.loadSceneMode, null);
            return default;
        }

        public static void LoadScene(int sceneBuildIndex) => LoadScene(sceneBuildIndex, LoadSceneMode.Single);

        public static void LoadScene(int sceneBuildIndex, LoadSceneMode mode) => Queue(NameOf(sceneBuildIndex), mode, null);

        public static AsyncOperation LoadSceneAsync(string sceneName) => LoadSceneAsync(sceneName, LoadSceneMode.Single);

        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode)
        {
            var op = new AsyncOperation();
            return Queue(sceneName, mode, op) ? op : null;
        }

        /// <summary>
        /// The physics mode in the parameters is dropped, and only the load mode is passed on.
        /// </summary>
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneParameters parameters)
            => LoadSceneAsync(sceneName, parameters.loadSceneMode);

        public static AsyncOperation LoadSceneAsync(int sceneBuildIndex) => LoadSceneAsync(NameOf(sceneBuildIndex), LoadSceneMode.Single);

        public static AsyncOperation LoadSceneAsync(int sceneBuildIndex, LoadSceneMode mode) => LoadSceneAsync(NameOf(sceneBuildIndex), mode);

        static bool Queue(string sceneName, LoadSceneMode mode, AsyncOperation op)
        {
            if (sceneName == null || !s_Builders.ContainsKey(sceneName))
            {
                Debug.LogError("Scene '" + sceneName + "' couldn't be loaded because it has not been added to the build settings or the AssetBundle has not been loaded.");
                return false;
            }
            s_Pending.Add(new PendingLoad { name = sceneName, mode = mode, operation = op });
            return true;
        }

        public static Scene CreateScene(string sceneName) => CreateScene(sceneName, new CreateSceneParameters(LocalPhysicsMode.None));

        /// <summary>
        /// The physics mode in the parameters is ignored.
        /// </summary>
        public static Scene CreateScene(string sceneName, CreateSceneParameters parameters)
        {
            SceneData data = NewScene(sceneName, -1);
            return new Scene(data.handle);
        }

        public static AsyncOperation UnloadSceneAsync(string sceneName) => UnloadSceneAsync(GetSceneByName(sceneName));

        public static AsyncOperation UnloadSceneAsync(int sceneBuildIndex) => UnloadSceneAsync(GetSceneByBuildIndex(sceneBuildIndex));

        /// <summary>
        /// The unload happens during this call: the roots are destroyed and sceneUnloaded is raised
        /// before it returns. Unity spreads an unload over later frames.
        /// </summary>
        public static AsyncOperation UnloadSceneAsync(Scene scene)
        {
            if (!scene.IsValid() || scene.handle == DontDestroyOnLoadHandle) return null;
            foreach (GameObject go in scene.GetRootGameObjects()) EngineLoop.DestroyNow(go);
            SceneData data = scene.Data;
            data.loaded = false;
            s_Scenes.Remove(scene.handle);
            // If the active scene is unloaded, the first remaining scene becomes active. When no
            // scene is left, a new unnamed default scene is made, whereas Unity refuses to unload
            // the last loaded scene.
            if (s_Active == scene.handle)
            {
                s_Active = 0;
                foreach (SceneData d in s_Scenes.Values)
                    if (d.handle != DontDestroyOnLoadHandle) { s_Active = d.handle; break; }
                if (s_Active == 0) CreateDefaultScene();
            }
            try { sceneUnloaded?.Invoke(scene); }
            catch (Exception e) { Debug.LogException(e); }
            var op = new AsyncOperation();
            op.Complete();
            return op;
        }

        public static void MoveGameObjectToScene(GameObject go, Scene scene)
        {
            // A null object, an invalid scene or a child object is skipped without error, whereas
            // Unity reports an error.
            if (go == null || !scene.IsValid() || !(go.transform.parent is null)) return;
            go.m_SceneHandle = scene.handle;
        }
    }
}
