/*
 * Starts and stops one server-side agent session for the body's VoxelPlay4AgentMotor. The session
 * comes from the composition root, and the motor may simulate only while that session allows it.
 * Disabling or destroying the component disposes the session.
 */
using System;
using UnityEngine;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Simulation;
using IxdeZa.Integrations.VoxelPlay4;

namespace IxdeZa.Bootstrap
{
    /// <summary>
    /// Server-owned AI/intent host for one voxel-entity body.
    /// </summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(VoxelPlay4AgentMotor))]
    public sealed class IxdeZaServerAgentHost : MonoBehaviour
    {
        public IxdeZaNetworkCompositionRoot.ServerAgentSession Session { get; private set; }
        public bool IsRunning => Session != null && Session.IsScheduled;
        public EntityId Actor => Session != null ? Session.Actor : EntityId.Invalid;

        public IxdeZaNetworkCompositionRoot.ServerAgentSession Run(
            IxdeZaNetworkCompositionRoot root,
            EntityId actor,
            Func<IxdeZaNetworkCompositionRoot.ServerAgentSession, BehaviorNode> compose,
            AbilityVector originOffset = default(AbilityVector))
        {
            // The composition delegate is required, and originOffset must be finite.
            if (!isActiveAndEnabled || root == null || compose == null || !originOffset.IsFinite)
                throw new InvalidOperationException("An enabled host, ready root and fresh goal are required.");
            // A session that may still simulate must be stopped first; a stopped one can be
            // replaced.
            if (Session != null && Session.MaySimulate)
                throw new InvalidOperationException("Stop the current host session before assigning fresh work.");

            var motor = GetComponent<VoxelPlay4AgentMotor>();
            IxdeZaNetworkCompositionRoot.ServerAgentSession session =
                root.BindServerAgent(actor, motor, compose, originOffset);
            try
            {
                // The motor's permission asks the session through this delegate, so disposing the
                // session withdraws it.
                motor.BindSimulationPermission(() => session.MaySimulate);
                root.ScheduleServerAgent(session);
                Session = session;
                return session;
            }
            catch
            {
                // If binding or scheduling throws, the new session is disposed and Session keeps
                // its earlier value.
                session.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Session stays assigned after disposal, so Actor still reports its id.
        /// </summary>
        public void Stop() => Session?.Dispose();
        private void OnDisable() => Stop();
        private void OnDestroy() => Stop();
    }
}
