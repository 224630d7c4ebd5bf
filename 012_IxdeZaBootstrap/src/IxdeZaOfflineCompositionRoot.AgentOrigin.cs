using IxdeZa.Core.Simulation;

namespace IxdeZa.Bootstrap
{
    public sealed partial class IxdeZaOfflineCompositionRoot
    {
        public sealed partial class OfflineAgentSession
        {
            /// <summary>
            /// The agent's eyes: the motor's feet raised by the offset the session was bound with.
            /// A disposed session has no origin.
            /// </summary>
            public bool TryGetOrigin(out AbilityVector origin)
            {
                RequireAgentOwnerThread();
                origin = default(AbilityVector);
                if (_disposed || _motor == null) return false;
                AbilityVector feet = _motor.FootPosition;
                origin = new AbilityVector(feet.X + _offset.X, feet.Y + _offset.Y, feet.Z + _offset.Z);
                return true;
            }
        }
    }
}
