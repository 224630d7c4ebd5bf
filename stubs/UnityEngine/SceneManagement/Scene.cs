// Stand-in for UnityEngine.SceneManagement.Scene: a handle to a loaded scene and its root objects.
using System;
using System.Collections.Generic;

namespace UnityEngine.SceneManagement
{
    [Serializable]
    public partial struct Scene : IEquatable<Scene>
    {
        readonly int m_Handle;

        internal Scene(int handle) { m_Handle = handle; }

        public int handle => m_Handle;

        internal SceneManager.SceneData Data => SceneManager.GetData(m_Handle);

        public bool IsValid() => Data != null;
        public string name
        {
            get => Data?.name;
            set { if (Data != null) Data.name = value; }
        }
        public string path => Data?.path ?? "";
        public int buildIndex => Data?.buildIndex ?? -1;
        public bool isLoaded => Data != null && Data.loaded;
        /// <summary>
        /// Always false here, whereas the Unity editor reports unsaved changes.
        /// </summary>
        public bool isDirty => false;
        public bool isSubScene { get; set; }
        public int rootCount => GetRootGameObjects().Length;

        public GameObject[] GetRootGameObjects()
        {
            var list = new List<GameObject>();
            GetRootGameObjects(list);
            return list.ToArray();
        }

        public void GetRootGameObjects(List<GameObject> rootGameObjects)
        {
            rootGameObjects.Clear();
            foreach (GameObject go in EngineLoop.AllGameObjects())
                if (go.m_Transform.m_Parent is null && go.m_SceneHandle == m_Handle) rootGameObjects.Add(go);
        }

        /// <summary>
        /// Gives a new default PhysicsScene, not one tied to this scene as in Unity.
        /// </summary>
        public PhysicsScene GetPhysicsScene() => new PhysicsScene();

        public static bool operator ==(Scene lhs, Scene rhs) => lhs.m_Handle == rhs.m_Handle;
        public static bool operator !=(Scene lhs, Scene rhs) => lhs.m_Handle != rhs.m_Handle;
        public override bool Equals(object other) => other is Scene s && s.m_Handle == m_Handle;
        public bool Equals(Scene other) => other.m_Handle == m_Handle;
        public override int GetHashCode() => m_Handle;
    }
}
