/*
 * Hosts one offline agent session on a GameObject that carries a VoxelPlay4AgentMotor. Run binds a
 * session through the composition root, or rebinds it when restorePose is set. It then gives the
 * motor a permission callback that reads the session's MaySimulate and schedules the session.
 * Stop, disabling or destroying the component disposes the latest session, and Run refuses new
 * work while that session may still simulate.
 */
using System;
using UnityEngine;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Simulation;
using IxdeZa.Integrations.VoxelPlay4;

namespace IxdeZa.Bootstrap
{
    /// <summary>
    /// One generic host for an offline behavior tree. It owns no tree semantics: the caller composes
    /// a fresh tree against <see cref="IxdeZaOfflineCompositionRoot.OfflineAgentSession"/> and submits it once.
    /// </summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(VoxelPlay4AgentMotor))]
    public sealed class IxdeZaOfflineAgentHost : MonoBehaviour
    {
        public IxdeZaOfflineCompositionRoot.OfflineAgentSession Session { get; private set; }
        /// <summary>
        /// False with no session; otherwise it is whatever the session reports for IsScheduled.
        /// </summary>
        public bool IsRunning => Session != null && Session.IsScheduled;
        public EntityId Actor => Session != null ? Session.Actor : EntityId.Invalid;

        /// <summary>Binds and schedules a fresh session; refused while the current session may
        /// still simulate.</summary>
        public IxdeZaOfflineCompositionRoot.OfflineAgentSession Run(IxdeZaOfflineCompositionRoot root, EntityId actor,
            Func<IxdeZaOfflineCompositionRoot.OfflineAgentSession, BehaviorNode> compose,
            AbilityVector originOffset = default, bool restorePose = false)
        {
            if (!isActiveAndEnabled || root == null || compose == null || !originOffset.IsFinite)
                throw new InvalidOperationException("An enabled host, ready root and fresh goal are required.");
            // A session that may no longer simulate is replaced without complaint; only one that
            // still may simulate blocks new work.
            if (Session != null && Session.MaySimulate)
                throw new InvalidOperationException("Stop the current host session before assigning fresh work.");

            var motor = GetComponent<VoxelPlay4AgentMotor>();
            IxdeZaOfflineCompositionRoot.OfflineAgentSession session = restorePose
                ? root.RebindOfflineAgent(actor, motor, compose, originOffset)
                : root.BindOfflineAgent(actor, motor, compose, originOffset);
            try
            {
                // The lambda captures this local session, so the motor's permission follows this
                // session even if Session is later replaced.
                motor.BindSimulationPermission(() => session.MaySimulate);
                root.ScheduleOfflineAgent(session);
                Session = session;
                return session;
            }
            catch
            {
                // If binding permission or scheduling throws, the new session is disposed and
                // Session keeps its previous value.
                session.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Session is disposed but not cleared, so IsRunning and Actor keep reading whatever the
        /// disposed session reports.
        /// </summary>
        public void Stop() => Session?.Dispose();
        void OnDisable() => Stop();
        void OnDestroy() => Stop();
    }
}
