// Stand-in for FishNet.Object.Synchronizing.SyncVar<T>: a value the server sets on a network
// object. Objects stay where the server runs in this stand-in, so the value is held in place.
namespace FishNet.Object.Synchronizing
{
    public partial class SyncVar<T>
    {
        public T Value { get; set; }
    }
}
