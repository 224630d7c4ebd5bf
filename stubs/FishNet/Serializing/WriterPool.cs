// Stand-in for FishNet.Serializing.WriterPool: lends emptied writers and takes them back.
using System.Collections.Generic;

namespace FishNet.Serializing
{
    public static partial class WriterPool
    {
        private static readonly Stack<PooledWriter> Pool = new Stack<PooledWriter>();

        public static PooledWriter Retrieve()
        {
            PooledWriter writer;
            lock (Pool) writer = Pool.Count > 0 ? Pool.Pop() : new PooledWriter();
            writer.Reset();
            return writer;
        }

        internal static void Store(PooledWriter writer)
        {
            lock (Pool) Pool.Push(writer);
        }
    }
}
