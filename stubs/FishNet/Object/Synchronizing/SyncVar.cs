// Stand-in for FishNet.Object.Synchronizing.SyncVar<T>: a value the server sets on a network
// object; clients get the value it has when the object is spawned (SyncVarValues.cs).
namespace FishNet.Object.Synchronizing
{
    public partial class SyncVar<T>
    {
        public T Value { get; set; }
    }
}
