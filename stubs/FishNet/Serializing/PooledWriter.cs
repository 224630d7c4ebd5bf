// Stand-in for FishNet.Serializing.PooledWriter: a Writer lent by WriterPool and handed back
// with Store.
namespace FishNet.Serializing
{
    public sealed partial class PooledWriter : Writer
    {
        public void Store() => WriterPool.Store(this);
    }
}
