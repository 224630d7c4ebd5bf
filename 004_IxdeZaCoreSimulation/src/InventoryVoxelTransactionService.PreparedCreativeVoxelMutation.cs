using IxdeZa.Core.World;

namespace IxdeZa.Core.Simulation
{
    public sealed partial class InventoryVoxelTransactionService
    {
        public sealed partial class PreparedCreativeVoxelMutation
        {
            /// <summary>
            /// An applied edit that was never completed is rolled back: the native change first,
            /// then the chunk revisions it committed. The native mutation and the admission scope
            /// are released either way. Disposing twice does nothing.
            /// </summary>
            public void Dispose()
            {
                if(_disposed) return;
                _disposed=true;
                try
                {
                    if(DeltaBatch!=null && !_completed)
                    {
                        _native.Rollback();
                        if(_beforeRevisions!=null) _owner.RestoreShapeRevisions(_beforeRevisions);
                    }
                }
                finally { try { _native.Dispose(); } finally { _admission.Dispose(); } }
            }
        }
    }
}
