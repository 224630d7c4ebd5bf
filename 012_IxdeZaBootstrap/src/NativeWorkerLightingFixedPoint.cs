using System;
using VoxelPlay;

namespace IxdeZa.Bootstrap
{
    /// <summary>
    /// The operands of one admitted native lighting call, held fixed across it: the environment
    /// and the admitted member chunks, as the pump declared them before the call. The copy is paid
    /// from the attempt's own reservation; after the call every operand must still be the one
    /// retained here.
    /// </summary>
    internal sealed class NativeWorkerLightingFixedPoint
    {
        private NativeWorkerWorldSession.PublicationPumpAdmission _owner;
        private VoxelPlayEnvironment _environment;
        private VoxelChunk[] _sourceMembers;
        private VoxelChunk[] _members;

        private NativeWorkerLightingFixedPoint() { }

        /// <summary>
        /// Retains the owner's environment and members for the attempt and hands the fixed point
        /// to the attempt, which keeps exactly one.
        /// </summary>
        internal static NativeWorkerLightingFixedPoint Create(
            NativeWorkerWorldSession.PublicationPumpAdmission owner,
            NativeWorkerWorldSession.PublicationAdmissionWork work)
        {
            NativeWorkerWorldSession.PublicationPumpAdmission.Need(owner != null && work != null &&
                ReferenceEquals(work.Owner, owner) && !owner.Closed && owner.Environment != null && owner.Members != null);
            int count = owner.Members.Length;
            work.AddLightingPayment(checked(NativeWorkerWorldSession.PublicationPumpAdmission.A(8, count) + 32L));
            var point = new NativeWorkerLightingFixedPoint
            {
                _owner = owner,
                _environment = owner.Environment,
                _sourceMembers = owner.Members,
                _members = new VoxelChunk[count]
            };
            Array.Copy(owner.Members, point._members, count);
            work.KeepLighting(point);
            return point;
        }

        /// <summary>Throws unless the environment, the member array and every member chunk are
        /// still the ones retained before the call.</summary>
        internal void RequireAfter()
        {
            NativeWorkerWorldSession.PublicationPumpAdmission.Need(_owner != null && _members != null &&
                ReferenceEquals(_owner.Environment, _environment) && ReferenceEquals(_owner.Members, _sourceMembers) &&
                _sourceMembers.Length == _members.Length);
            for (int i = 0; i < _members.Length; i++)
                NativeWorkerWorldSession.PublicationPumpAdmission.Need(ReferenceEquals(_sourceMembers[i], _members[i]));
        }

        internal void Clear()
        {
            _owner = null; _environment = null; _sourceMembers = null; _members = null;
        }
    }
}
