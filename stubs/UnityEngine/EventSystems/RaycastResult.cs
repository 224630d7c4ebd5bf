// Stand-in for UnityEngine.EventSystems.RaycastResult (what a pointer is over).
namespace UnityEngine.EventSystems
{
    public partial struct RaycastResult
    {
        public GameObject gameObject { get; set; }
        public BaseRaycaster module;
        public float distance;
        public float index;
        public int depth;
        public int sortingLayer;
        public int sortingOrder;
        public Vector3 worldPosition;
        public Vector3 worldNormal;
        public Vector2 screenPosition;
        public int displayIndex;
        public bool isValid => module != null && gameObject != null;
        /// <summary>
        /// Resetting to default leaves worldNormal zero, where Unity's Clear sets it to Vector3.up.
        /// </summary>
        public void Clear() => this = default;
    }
}
