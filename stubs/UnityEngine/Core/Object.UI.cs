// Stand-in for UnityEngine.Object.FindObjectsByType<T>(FindObjectsInactive): the live objects of a
// type, unsorted.
namespace UnityEngine
{
    public partial class Object
    {
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive) where T : Object
            => FindObjectsByType<T>(findObjectsInactive, FindObjectsSortMode.None);
    }
}
