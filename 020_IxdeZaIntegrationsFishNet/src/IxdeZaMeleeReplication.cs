/*
 * Connects melee item commands to a FishNet NetworkManager in both directions: the server executes
 * commands from clients, and clients send commands and receive decoded results. On the server, a
 * command broadcast is admitted only while the binding is open and idle. It then runs through the
 * injected callbacks in a fixed order: map the connection to an actor, prepare the actor, read the
 * tick, advance to it, execute the handler, and publish state on a committed outcome. A result
 * broadcast then goes back on the reliable channel. Closing marks the binding closed at once, but
 * clears the callbacks only once no command is running. Methods that read or change the server
 * binding are pinned to the first thread that called any of them.
 */
namespace IxdeZa.Integrations.FishNet
{
    using System;
    using System.Threading;
    using global::FishNet.Connection;
    using global::FishNet.Managing;
    using global::FishNet.Transporting;
    using UnityEngine;
    using IxdeZa.Core.Application;
    using IxdeZa.Core.Kernel;
    using IxdeZa.Core.Simulation;


    [DisallowMultipleComponent, RequireComponent(typeof(NetworkManager))]
    public sealed class IxdeZaMeleeReplication : MonoBehaviour
    {
        /// <summary>
        /// Zero means no thread has claimed ownership yet; RequireServerOwnerThread stores the
        /// first caller's managed thread ID here, and nothing in this class ever resets it.
        /// </summary>
        private int _serverOwnerThreadId;
        /// <summary>
        /// Starts at 1 because the codec and the server both refuse request ID 0. After
        /// ulong.MaxValue is handed out, the post-increment wraps this to 0, and Submit then throws
        /// instead of reusing IDs.
        /// </summary>
        private ulong _nextRequestId = 1UL;
        /// <summary>
        /// Only CloseServer sets this, and nothing in this class clears it, so after a close
        /// InitializeServer always throws.
        /// </summary>
        private bool _serverClosed;
        /// <summary>
        /// True from TryBeginServerCommand until EndServerCommand. It admits one command at a time
        /// and postpones DetachServerBindings while the injected callbacks are still in use.
        /// </summary>
        private bool _serverCommandActive;
        private Action<EntityId, MeleeCommandDecision> _serverCommandCompleted;
        private NetworkManager _networkManager;
        private IxdeZaFishNetAuthenticator _authenticator;
        private MeleeItemCommandHandler _serverHandler;
        private Action<EntityId> _prepareServerActor;
        private Func<ulong> _serverTick;
        private Action<ulong> _advanceServer;
        private Action _publishServerStateChanges;
        /// <summary>
        /// Guards RegisterHandlers and UnregisterHandlers so the broadcast handlers are never
        /// registered twice or unregistered when absent.
        /// </summary>
        private bool _registered;

        /// <summary>
        /// Subscriptions are refused once the binding is closed, but removals stay allowed;
        /// DetachServerBindings drops every remaining subscriber at once.
        /// </summary>
        public event Action<EntityId, MeleeCommandDecision> ServerCommandCompleted
        {
            add
            {
                RequireServerOwnerThread();
                if (_serverClosed)
                {
                    throw new InvalidOperationException("The melee server binding is closed.");
                }
                _serverCommandCompleted += value;
            }
            remove
            {
                RequireServerOwnerThread();
                _serverCommandCompleted -= value;
            }
        }

        /// <summary>
        /// True only after a close has fully drained: closed, no command running, and every
        /// injected callback and subscriber cleared. DetachServerBindings does all of that clearing
        /// in one step.
        /// </summary>
        public bool IsServerRetired => _serverClosed &&
            !_serverCommandActive &&
            _serverHandler == null &&
            _authenticator is null &&
            _prepareServerActor == null &&
            _serverTick == null &&
            _advanceServer == null &&
            _publishServerStateChanges == null &&
            _serverCommandCompleted == null;

        public void CloseServer()
        {
            RequireServerOwnerThread();
            _serverClosed = true;
            // A running OnServerCommand still calls the injected callbacks, so in that case
            // EndServerCommand performs the detach when the command finishes.
            if (!_serverCommandActive)
            {
                DetachServerBindings();
            }
        }

        /// <summary>
        /// The first call from any thread claims ownership; every later call from a different
        /// thread throws.
        /// </summary>
        private void RequireServerOwnerThread()
        {
            var current = Thread.CurrentThread.ManagedThreadId;
            if (_serverOwnerThreadId == 0)
            {
                _serverOwnerThreadId = current;
                return;
            }
            if (_serverOwnerThreadId != current)
            {
                throw new InvalidOperationException("The melee server binding must be used on its owner thread.");
            }
        }

        /// <summary>
        /// Returns false when the binding is closed or a command is already running, so the caller
        /// can reply ServerUnavailable without touching any callback.
        /// </summary>
        private bool TryBeginServerCommand()
        {
            RequireServerOwnerThread();
            if (_serverClosed || _serverCommandActive) return false;
            _serverCommandActive = true;
            return true;
        }

        /// <summary>
        /// Runs from the finally block in OnServerCommand, so the flag clears even when execution
        /// throws; it also completes a close that was requested mid-command.
        /// </summary>
        private void EndServerCommand()
        {
            _serverCommandActive = false;
            if (_serverClosed)
            {
                DetachServerBindings();
            }
        }

        /// <summary>
        /// A callback can close the binding while it runs, so this is checked between callbacks.
        /// Setting the status before throwing keeps ServerUnavailable instead of letting the catch
        /// turn it into Malformed.
        /// </summary>
        private void RequireServerCommandOpen(ref IxdeZaMeleeTransportStatus transport)
        {
            if (!_serverClosed) return;
            transport = IxdeZaMeleeTransportStatus.ServerUnavailable;
            throw new InvalidOperationException("Melee authority is closing.");
        }

        /// <summary>
        /// Drops every injected collaborator and event subscriber; the NetworkManager reference and
        /// the broadcast registration are left for UnregisterHandlers.
        /// </summary>
        private void DetachServerBindings()
        {
            _serverHandler = null;
            _authenticator = null;
            _prepareServerActor = null;
            _serverTick = null;
            _advanceServer = null;
            _publishServerStateChanges = null;
            _serverCommandCompleted = null;
        }

        private void OnDestroy()
        {
            RequireServerOwnerThread();
            try
            {
                // The finally block below ties handler unregistration to leaving this state.
                CloseServer();
            }
            finally
            {
                UnregisterHandlers();
            }
        }

        private void Awake()
        {
            RequireServerOwnerThread();
            // RequireComponent guarantees a NetworkManager on the same GameObject; this first
            // lifecycle call also claims the owner thread.
            _networkManager = GetComponent<NetworkManager>();
        }

        private void OnEnable()
        {
            RequireServerOwnerThread();
            if (_networkManager == null) _networkManager = GetComponent<NetworkManager>();
            RegisterHandlers();
        }

        private void OnDisable()
        {
            RequireServerOwnerThread();
            try
            {
                CloseServer();
            }
            finally
            {
                UnregisterHandlers();
            }
        }

        private void RegisterHandlers()
        {
            if (_registered || _networkManager == null) return;
            // The true argument is FishNet's require-authentication flag, so commands from
            // unauthenticated connections never reach OnServerCommand.
            _networkManager.ServerManager.RegisterBroadcast<IxdeZaMeleeCommandBroadcast>(OnServerCommand, true);
            _networkManager.ClientManager.RegisterBroadcast<IxdeZaMeleeResultBroadcast>(OnClientResult);
            _registered = true;
        }

        private void UnregisterHandlers()
        {
            if (!_registered || _networkManager == null) return;
            _networkManager.ServerManager.UnregisterBroadcast<IxdeZaMeleeCommandBroadcast>(OnServerCommand);
            _networkManager.ClientManager.UnregisterBroadcast<IxdeZaMeleeResultBroadcast>(OnClientResult);
            _registered = false;
        }

        private void OnServerCommand(NetworkConnection connection, IxdeZaMeleeCommandBroadcast wire, Channel channel)
        {

            RequireServerOwnerThread();
            // A zero ID gets no reply at all, because the result codec refuses ID 0 and the client
            // could not match the reply to anything.
            if (wire.RequestId == 0)
            {
                Debug.LogWarning("IxdeZa melee command was rejected: request ID must be non-zero.", this);
                return;
            }
            // The reply reuses the incoming request ID so the client can match it, and it carries
            // no authority result.
            if (!TryBeginServerCommand())
            {
                _networkManager.ServerManager.Broadcast(connection, IxdeZaMeleeWireCodec.ToWire(
                    wire.RequestId,
                    IxdeZaMeleeTransportStatus.ServerUnavailable,
                    null,
                    "Melee authority is closing or a command is already active."),
                    true, Channel.Reliable);
                return;
            }

            try
            {
            // Each guard below sets a specific status before throwing; an exception caught while
            // the status is still Accepted becomes Malformed.
            var transport = IxdeZaMeleeTransportStatus.Accepted;
            MeleeCommandDecision decision = null;
            var rejection = string.Empty;
            var actor = default(EntityId);
                try
                {
                // All five callbacks are required; any of them is null after DetachServerBindings.
                if (_serverHandler == null || _serverTick == null || _advanceServer == null ||
                    _prepareServerActor == null || _publishServerStateChanges == null)
                {
                    transport = IxdeZaMeleeTransportStatus.ServerUnavailable;
                    throw new InvalidOperationException("Melee authority is unavailable.");
                }
                // The acting entity comes only from the authenticator's mapping of the connection,
                // never from the wire, which is why the context below is marked authenticated.
                if (_authenticator == null || !_authenticator.TryGetActor(connection, out var actorValue))
                {
                    transport = IxdeZaMeleeTransportStatus.Unauthenticated;
                    throw new InvalidOperationException("Authenticated melee actor mapping is unavailable.");
                }
                actor = new EntityId(actorValue);
                var command = IxdeZaMeleeWireCodec.FromWire(wire);
                _prepareServerActor(actor);
                RequireServerCommandOpen(ref transport);
                    var tick = _serverTick();
                    RequireServerCommandOpen(ref transport);
                    _advanceServer(tick);
                    RequireServerCommandOpen(ref transport);
                    decision = _serverHandler.Execute(
                        wire.RequestId,
                        new WorldCommandContext(actor.Value, authenticated: true),
                            command,
                            tick);
                // Only a CommittedContinue outcome publishes state; every other status, or a
                // decision with no melee part, publishes nothing.
                if (decision.Melee?.Status == MeleeItemStatus.CommittedContinue) _publishServerStateChanges();
                }
                catch (Exception exception)
                {
                    // For example, an exception from decoding or from any callback that set no
                    // status of its own is reported to the client as Malformed.
                    if (transport == IxdeZaMeleeTransportStatus.Accepted)
                    {
                        transport = IxdeZaMeleeTransportStatus.Malformed;
                    }
                    rejection = exception.Message;
                    Debug.LogWarning("IxdeZa melee command was rejected: " + exception.Message, this);
                }
                // Fires whenever the handler produced a decision for a mapped actor. Rejections
                // before execution reach the client but not this event.
                if (actor.IsValid && decision != null) _serverCommandCompleted?.Invoke(actor, decision);
                _networkManager.ServerManager.Broadcast(connection, IxdeZaMeleeWireCodec.ToWire(wire.RequestId, transport, decision, rejection),
                    true, Channel.Reliable);
            }
            finally
            {
                // Clears the active flag on every path, including the early throws above.
                EndServerCommand();
            }
        }

        /// <summary>
        /// A result that fails FromWire validation is logged and dropped, so subscribers only ever
        /// see decoded results.
        /// </summary>
        private void OnClientResult(IxdeZaMeleeResultBroadcast wire, Channel channel)
        {
            try
            {
                var result = IxdeZaMeleeWireCodec.FromWire(wire);
                ClientCommandCompleted?.Invoke(wire.RequestId, result);
            }
            catch (Exception exception)
            {
                Debug.LogWarning("IxdeZa melee result was rejected: " + exception.Message, this);
            }
        }
        /// <summary>
        /// The first argument is the request ID that Submit returned for the command.
        /// </summary>
        public event Action<ulong, IxdeZaReplicatedMeleeResult> ClientCommandCompleted;

        /// <summary>
        /// Can replace an earlier set of bindings, but not after a close or while a command runs.
        /// All six arguments are required.
        /// </summary>
        public void InitializeServer(
            MeleeItemCommandHandler handler,
            IxdeZaFishNetAuthenticator authenticator,
            Action<EntityId> prepareActor,
            Func<ulong> serverTick,
            Action<ulong> advanceServer,
            Action publishServerStateChanges)
        {
            RequireServerOwnerThread();
            if (_serverClosed || _serverCommandActive)
            {
                throw new InvalidOperationException("A closed or active melee server binding cannot be replaced.");
            }
            _serverHandler = handler ?? throw new ArgumentNullException(nameof(handler));
            _authenticator = authenticator ?? throw new ArgumentNullException(nameof(authenticator));
            _prepareServerActor = prepareActor ?? throw new ArgumentNullException(nameof(prepareActor));
            _serverTick = serverTick ?? throw new ArgumentNullException(nameof(serverTick));
            _advanceServer = advanceServer ?? throw new ArgumentNullException(nameof(advanceServer));
            _publishServerStateChanges = publishServerStateChanges
                ?? throw new ArgumentNullException(nameof(publishServerStateChanges));
        }

        public void InitializeClient(IxdeZaFishNetAuthenticator authenticator)
        {
            RequireServerOwnerThread();
            // The authenticator is only null-checked here and is not stored.
            _ = authenticator ?? throw new ArgumentNullException(nameof(authenticator));
            CloseServer();
            // A command still in flight keeps the binding from retiring, for example when this is
            // called from inside one of its callbacks.
            if (!IsServerRetired)
            {
                throw new InvalidOperationException("The melee server command must drain before switching to client mode.");
            }
        }

        /// <summary>
        /// Needs a started FishNet client. The returned ID is what ClientCommandCompleted later
        /// reports alongside the decoded result.
        /// </summary>
        public ulong Submit(MeleeItemCommand command)
        {
                if (command == null) throw new ArgumentNullException(nameof(command));
                if (_networkManager == null || !_networkManager.IsClientStarted)
                {
                    throw new InvalidOperationException("A connected FishNet client is required.");
                }
                if (_nextRequestId == 0) throw new OverflowException("Melee request ID space is exhausted.");
                var requestId = _nextRequestId++;
                _networkManager.ClientManager.Broadcast(IxdeZaMeleeWireCodec.ToWire(requestId, command),
                    Channel.Reliable);
                return requestId;
        }

    }

    /// <summary>
    /// Client-side view of one result broadcast after FromWire has validated it.
    /// </summary>
    public readonly struct IxdeZaReplicatedMeleeResult
    {
        public IxdeZaReplicatedMeleeResult(
            IxdeZaMeleeTransportStatus transportStatus,
            bool hasAuthorityResult,
            MeleeItemStatus meleeStatus,
            int actualDamage,
            EntityId target,
            uint targetRevision,
            string message)
        {
            TransportStatus = transportStatus;
            HasAuthorityResult = hasAuthorityResult;
            MeleeStatus = meleeStatus;
            ActualDamage = actualDamage;
            Target = target;
            TargetRevision = targetRevision;
            // A null message becomes empty, so readers never see null here.
            Message = message ?? string.Empty;
        }

        public IxdeZaMeleeTransportStatus TransportStatus { get; }
        public bool HasAuthorityResult { get; }
        public MeleeItemStatus MeleeStatus { get; }
        public int ActualDamage { get; }
        public EntityId Target { get; }
        public uint TargetRevision { get; }
        public string Message { get; }
    }
}
