// Stand-in for UnityEngine.Object.FindObjectsByType<T>() (the overload without a sort mode: active
// objects, unsorted) and Object.GetEntityId(). Unity returns an EntityId struct; the stand-in gives
// the object's instance id, since a type named EntityId here would clash with the project's own.
namespace UnityEngine
{
    public partial class Object
    {
        public static T[] FindObjectsByType<T>() where T : Object
            => FindObjectsByType<T>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);

        public int GetEntityId() => GetInstanceID();
    }
}
