// Stand-in for UnityEngine.ResourceRequest (an asynchronous Resources load, finished at once).
namespace UnityEngine
{
    public partial class ResourceRequest : AsyncOperation
    {
        readonly Object m_Asset;

        internal ResourceRequest(Object asset) { m_Asset = asset; }

        public Object asset => m_Asset;

        internal void Finish() => Complete();
    }
}
