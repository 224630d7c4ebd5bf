/*
 * Contract for handing out EntityId values through a single Allocate call.
 */
using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.Entities
{
    public interface IEntityIdAllocator
    {
        EntityId Allocate();
    }
}
