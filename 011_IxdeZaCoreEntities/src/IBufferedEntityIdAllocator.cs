/*
 * Extends IEntityIdAllocator with a buffering mode whose allocation follows the Try pattern and
 * returns a bool.
 */
using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.Entities
{
    public interface IBufferedEntityIdAllocator : IEntityIdAllocator
    {
        bool IsBuffering { get; }
        bool TryAllocateBuffered(out EntityId entity);
    }
}
