using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.Simulation;

public sealed partial class AbilityAuthority
{
    public readonly partial struct MutationScope
    {
        public bool IsEntered => _scope.IsEntered;

        /// <summary>
        /// A scope opened with a backing operation ends it through its owner, which also releases
        /// the kernel mutation; a legacy scope only releases the kernel mutation.
        /// </summary>
        public void Dispose()
        {
            if (_owner != null) _owner.EndActorMutation(_operation, _generation, in _scope);
            else _scope.Dispose();
        }
    }
}
