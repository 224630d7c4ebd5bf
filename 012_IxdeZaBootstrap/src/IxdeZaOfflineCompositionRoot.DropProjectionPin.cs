using IxdeZa.Core.Kernel;

namespace IxdeZa.Bootstrap
{
    public sealed partial class IxdeZaOfflineCompositionRoot
    {
        /// <summary>
        /// One dropped item's view held by a template lease while it projects the scene
        /// (TemplateManagedOccupancyLease.TryReserveDropProjection).
        /// </summary>
        private readonly struct DropProjectionPin
        {
            public DropProjectionPin(EntityId entity, DropViewState view)
            {
                Entity = entity;
                View = view;
            }

            public EntityId Entity { get; }
            public DropViewState View { get; }
        }
    }
}
