// Stand-in for UnityEngine.Collision: the contact handed to OnCollisionEnter (the stand-in has no
// physics simulation; a caller sends the message with SendMessage).
namespace UnityEngine
{
    public partial class Collision
    {
    }
}
