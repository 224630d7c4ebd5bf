/*
 * Relays timed-projectile item commands from FishNet clients into a server-side command handler
 * and replicates the outcomes back: a per-request result to the submitter, an inventory update,
 * observer snapshots, and numbered detonation broadcasts. On the server, each network callback
 * takes a borrow on a depth counter, runs the delegates installed by InitializeServer, then
 * releases the borrow. CloseServer only sets a closed flag, and the bindings are nulled when the
 * depth returns to zero. The client side mirrors this with its own closed flag and borrow counter,
 * keeps the newest snapshot by revision, and filters detonations through an event cursor. Most
 * entry points first pin the calling thread as the single owner thread.
 */
using FishNet;
using FishNet.Broadcast;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Serializing;
using FishNet.Transporting;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace IxdeZa.Integrations.FishNet
{
    /// <summary>
    /// Bridges consumer input into the shared item authority and exchanges
    /// compact state-refresh notifications with clients.
    /// Attach one instance to the scene's FishNet NetworkManager.
    /// </summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(NetworkManager))]
    public sealed class IxdeZaTimedProjectileReplication : MonoBehaviour
    {
        /// <summary>
        /// Set by CloseClientReceiver and never cleared in this class; once true, client callbacks
        /// are refused and InitializeClient throws.
        /// </summary>
        private bool _clientReceiverClosed;
        /// <summary>
        /// Number of client callbacks currently running. While it is above zero, detaching the
        /// receiver is deferred so a handler in the middle of a call keeps its delegates.
        /// </summary>
        private int _clientReceiverBorrowDepth;
        /// <summary>
        /// Managed thread ID of the first caller of RequireServerOwnerThread. Zero means no thread
        /// has claimed ownership yet, because managed thread IDs are positive.
        /// </summary>
        private int _serverOwnerThreadId;
        /// <summary>
        /// Nesting depth of active server work. An accepted command holds one borrow, its snapshot
        /// publication nests a second, and the capture nests a third (1 → 2 → 3).
        /// DetachServerBindings runs only when a closed bridge unwinds back to zero.
        /// </summary>
        private int _serverBorrowDepth;
        /// <summary>
        /// One-way server close flag. Nothing here resets it, so InitializeServerCore rejects any
        /// later rebind, including after OnDisable, OnDestroy or InitializeClient.
        /// </summary>
        private bool _serverClosed;
        private IxdeZaFishNetAuthenticator _clientAuthenticator;
        private Action<IxdeZa.Core.Kernel.EntityId,
            IxdeZa.Core.Application.TimedProjectileCommandDecision> _serverCommandCompleted;
        private NetworkManager _networkManager;
        private IxdeZaFishNetAuthenticator _authenticator;
        private IxdeZa.Core.Application.TimedProjectileItemCommandHandler _serverHandler;
        private Action<IxdeZa.Core.Kernel.EntityId> _prepareServerActor;
        private Func<ulong> _serverTick;
        private Action<ulong> _advanceServer;
        private Action _publishServerStateChanges;
        /// <summary>
        /// Holds either a Func that returns a snapshot or a
        /// TryCaptureTimedProjectileObserverSnapshot delegate; TryCaptureObserverSnapshot
        /// dispatches on the runtime type.
        /// </summary>
        private Delegate _captureObserverSnapshot;
        /// <summary>
        /// Guards RegisterHandlers and UnregisterHandlers so repeated enable or disable calls
        /// neither register twice nor unregister twice.
        /// </summary>
        private bool _registered;
        /// <summary>
        /// These two flags record whether this object's handler is attached to each authenticator's
        /// event, so unsubscription only removes what was actually added.
        /// </summary>
        private bool _serverSessionSubscribed;
        private bool _clientSessionSubscribed;
        /// <summary>
        /// Highest snapshot revision accepted on the client. Zero means none has been accepted, so
        /// after a reset any positive revision is taken.
        /// </summary>
        private ulong _clientObserverRevision;
        /// <summary>
        /// Last detonation event ID committed by PublishDetonationWire. It is zero until the first
        /// publication, so the first event carries ID 1.
        /// </summary>
        private ulong _serverDetonationEventId;
        /// <summary>
        /// Client request IDs start at 1 because the server drops a zero request ID without
        /// replying.
        /// </summary>
        private ulong _nextRequestId = 1;
        /// <summary>
        /// Client-side ordering filter for detonation event IDs. It is reset wherever the snapshot
        /// cache is reset, and accepted snapshots advance it.
        /// </summary>
        private readonly IxdeZaProjectileEventCursor _detonationCursor =
            new IxdeZaProjectileEventCursor();
        /// <summary>
        /// Client cache of the latest accepted snapshot, keyed by projectile instance ID. Each
        /// accepted snapshot replaces it as a whole.
        /// </summary>
        private readonly Dictionary<ulong, IxdeZaTimedProjectileObserverWire>
            _clientObservedProjectiles =
                new Dictionary<ulong, IxdeZaTimedProjectileObserverWire>();

        /// <summary>
        /// True once receiver shutdown has been requested. Session
        /// subscriptions remain owned until their owner disables receivers or
        /// destroys this object.
        /// </summary>
        public bool IsClientReceiverClosed => _clientReceiverClosed;

        /// <summary>
        /// True only after a closed receiver has drained borrows and detached
        /// all externally retainable callbacks while this object remains alive.
        /// It additionally proves no cached presentation state is current.
        /// </summary>
        public bool IsClientReceiverRetired =>
            _clientReceiverClosed
            && _clientReceiverBorrowDepth == 0
            && _clientObservedProjectiles.Count == 0
            && _clientObserverRevision == 0
            && _detonationCursor.IsReset
            && !_clientSessionSubscribed
            && _clientAuthenticator is null
            && ClientCommandCompleted is null
            && ClientObserverSnapshotChanged is null
            && ClientDetonationCommitted is null;

        /// <summary>
        /// True only after the server authenticator, prediction handler,
        /// simulation tick, snapshot capture, and completion observers have
        /// all been unpublished and drained.
        /// </summary>
        public bool IsFullyRetired => IsServerRetired && IsClientReceiverRetired;

        /// <summary>Immediately prevents later client callbacks from publishing rebound state.</summary>
        public void CloseClientReceiver()
        {
            // Closing while a client callback is running only sets the flag. The final
            // EndClientReceiverBorrow then performs the detach, so a running handler is not
            // stripped of its event subscribers in the middle of its call.
            RequireServerOwnerThread();
            _clientReceiverClosed = true;
            if (_clientReceiverBorrowDepth == 0)
            {
                DetachClientReceiverBindings();
            }
        }

        /// <summary>Admits one callback unless the receiver is closed.</summary>
        private bool TryBeginClientReceiverBorrow()
        {
            // The client receiver shares the server's owner-thread pin, so both roles must run on
            // the same thread.
            RequireServerOwnerThread();
            if (_clientReceiverClosed)
            {
                return false;
            }

            _clientReceiverBorrowDepth++;
            return true;
        }

        /// <summary>Ends one exact receiver borrow without accepting another.</summary>
        private void EndClientReceiverBorrow()
        {
            // An unmatched end is ignored, so the depth never drops below zero.
            if (_clientReceiverBorrowDepth <= 0)
            {
                return;
            }

            _clientReceiverBorrowDepth--;
            // The last borrow to leave after a close performs the deferred detach.
            if (_clientReceiverBorrowDepth == 0 && _clientReceiverClosed)
            {
                DetachClientReceiverBindings();
            }
        }

        /// <summary>
        /// Releases handlers, payloads, authenticator identity, and retainable
        /// callback state after close while retaining the bridge itself for any
        /// owner that still correctly holds its object reference.
        /// </summary>
        private void DetachClientReceiverBindings()
        {
            // Unsubscribes before clearing the authenticator reference, because
            // UnsubscribeClientAuthenticator needs that reference to remove the handler.
            UnsubscribeClientAuthenticator();
            _clientAuthenticator = null;
            _clientObservedProjectiles.Clear();
            _clientObserverRevision = 0;
            _detonationCursor.Reset();
            // Assigning null to these field-like events drops every external subscriber at once.
            // IsClientReceiverRetired then checks all three.
            ClientCommandCompleted = null;
            ClientObserverSnapshotChanged = null;
            ClientDetonationCommitted = null;
        }

        /// <summary>
        /// Optional server-owned bridge from this authority to external world
        /// coordination. The handler runs only after a command borrow is
        /// admitted and before closed handlers are detached.
        /// </summary>
        public event Action<IxdeZa.Core.Kernel.EntityId,
                IxdeZa.Core.Application.TimedProjectileCommandDecision>
            ServerCommandCompleted
        {
            add
            {
                RequireServerOwnerThread();
                // Adding a subscriber is refused after close so that detached bindings cannot be
                // filled again. Removal stays allowed so existing subscribers can still unhook.
                if (_serverClosed)
                {
                    throw new InvalidOperationException(
                        "The projectile server binding is closed.");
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
        /// True only after close has drained the existing borrow and all live
        /// server-owned authority bindings have been detached.
        /// </summary>
        public bool IsServerRetired =>
            _serverClosed
            && _serverBorrowDepth == 0
            && !_serverSessionSubscribed
            && _serverHandler is null
            && _authenticator is null
            && _prepareServerActor is null
            && _serverTick is null
            && _advanceServer is null
            && _publishServerStateChanges is null
            && _captureObserverSnapshot is null
            && _serverCommandCompleted is null;

        /// <summary>
        /// Immediately prevents any later server projectile command or observer
        /// snapshot from using the prepared bindings.
        /// </summary>
        public void CloseServer()
        {
            // Same deferred pattern as the client side: with a borrow outstanding, the nulling
            // waits until EndServerBorrow brings the depth back to zero.
            RequireServerOwnerThread();
            _serverClosed = true;
            if (_serverBorrowDepth == 0)
            {
                DetachServerBindings();
            }
        }

        /// <summary>
        /// Enforces that every command, callback, close operation, .NET shutdown
        /// path, and Unity shutdown path uses one server-owned thread.
        /// </summary>
        private void RequireServerOwnerThread()
        {
            int threadId = System.Threading.Thread.CurrentThread
                .ManagedThreadId;
            // The first call, from any thread, claims ownership. Awake makes this the thread that
            // runs Unity's lifecycle callbacks, unless another entry point was called earlier.
            if (_serverOwnerThreadId == 0)
            {
                _serverOwnerThreadId = threadId;
                return;
            }

            if (_serverOwnerThreadId != threadId)
            {
                throw new InvalidOperationException(
                    "The projectile server binding must be used on its owner " +
                    "thread.");
            }
        }

        /// <summary>Admits one server borrow; a command is never nested inside another borrow.</summary>
        private bool TryBeginServerBorrow(bool command = false,
            bool allowValueDrain = false)
        {
            RequireServerOwnerThread();
            // Traced cases. Closed with depth 0 always rejects. Closed with depth 1 admits only
            // when allowValueDrain is true, and the depth becomes 2. A command is rejected
            // whenever any borrow is active, open or closed. Detonation publication can therefore
            // finish inside a draining borrow, but a new command can never start inside another
            // borrow.
            if ((_serverClosed && (!allowValueDrain
                || _serverBorrowDepth == 0))
                || (command
                    && _serverBorrowDepth != 0))
            {
                return false;
            }

            // Without this guard the increment would wrap to a negative depth in C#'s default
            // unchecked context.
            if (_serverBorrowDepth == int.MaxValue)
            {
                throw new InvalidOperationException(
                    "Projectile server borrower depth is exhausted.");
            }
            _serverBorrowDepth++;
            return true;
        }

        /// <summary>Ends the exact server borrow and drains close intent.</summary>
        private void EndServerBorrow()
        {
            // Has no underflow guard; the callers reach this only after a successful
            // TryBeginServerBorrow.
            _serverBorrowDepth--;
            if (_serverClosed && _serverBorrowDepth == 0)
            {
                DetachServerBindings();
            }
        }

        /// <summary>Rejects final per-command work after close intent.</summary>
        private void RequireServerCommandOpen()
        {
            // Called between the command's external delegates because any of them could close the
            // server. The exception is caught in OnServerCommand and reported to the client as a
            // rejection.
            if (_serverClosed)
            {
                throw new InvalidOperationException(
                    "Timed-projectile authority is closing.");
            }
        }

        /// <summary>Releases this bridge's live authenticator subscription.</summary>
        private void UnsubscribeServerAuthenticator()
        {
            // Removes the handler only if this object added it, then clears the flag in every case
            // so a stale true cannot outlive the authenticator reference.
            if (!(_authenticator is null) && _serverSessionSubscribed)
            {
                _authenticator.OnServerSessionAccepted -=
                    OnServerSessionAccepted;
            }
            _serverSessionSubscribed = false;
        }

        /// <summary>Releases this bridge's live client authenticator.</summary>
        private void UnsubscribeClientAuthenticator()
        {
            if (!(_clientAuthenticator is null) && _clientSessionSubscribed)
            {
                _clientAuthenticator.OnClientSessionAccepted -=
                    OnClientSessionAccepted;
            }
            _clientSessionSubscribed = false;
        }

        /// <summary>Releases all prepared server bindings once borrows drain.</summary>
        private void DetachServerBindings()
        {
            // Unsubscribes first because that step reads _authenticator, which is nulled just
            // after.
            UnsubscribeServerAuthenticator();
            _serverHandler = null;
            _authenticator = null;
            _prepareServerActor = null;
            _serverTick = null;
            _advanceServer = null;
            _publishServerStateChanges = null;
            _captureObserverSnapshot = null;
            _serverCommandCompleted = null;
        }

        /// <summary>
        /// Owns Unity teardown so active authority credentials are revoked
        /// without depending on every remote server-stop path invoking Stop.
        /// </summary>
        private void OnDestroy()
        {
            // If CloseServer throws, the finally block still unregisters the FishNet handlers and
            // authenticator events. The client receiver is not closed here, so its event
            // subscribers stay attached.
            RequireServerOwnerThread();
            try { CloseServer(); }
            finally { UnregisterHandlers(); UnsubscribeAuthenticator(); }
        }

        /// <summary>
        /// Raised on clients with the shared submit ID, including accepted,
        /// resume-required, and typed rejected outcomes.
        /// </summary>
        public event Action<ulong, IxdeZaTimedProjectileResultBroadcast>
            ClientCommandCompleted;

        /// <summary>
        /// Raised on the client after each accepted world observation snapshot.
        /// </summary>
        public event Action<
            IReadOnlyDictionary<
                ulong,
                IxdeZaTimedProjectileObserverWire
            >
        > ClientObserverSnapshotChanged;

        /// <summary>
        /// Raised immediately, but at most once, when its event ID is the next
        /// accepted value. A snapshot fast-forward omits skipped detonations.
        /// </summary>
        public event Action<IxdeZaTimedProjectileDetonationBroadcast>
            ClientDetonationCommitted;

        /// <summary>Last committed replicated event ID; always zero on clients.</summary>
        public ulong ServerDetonationEventId => _serverDetonationEventId;

        /// <summary>Read-only view of the latest client projectile observations.</summary>
        public IReadOnlyDictionary<ulong, IxdeZaTimedProjectileObserverWire>
            ClientObservedProjectiles => _clientObservedProjectiles;

        /// <summary>
        /// Arms command handling with a direct snapshot capture. Snapshots are
        /// sent only on session acceptance, snapshot requests, and accepted
        /// launches.
        /// </summary>
        public void InitializeServer(
            IxdeZa.Core.Application.TimedProjectileItemCommandHandler handler,
            IxdeZaFishNetAuthenticator authenticator,
            Action<IxdeZa.Core.Kernel.EntityId> prepareActor,
            Func<ulong> serverTick,
            Action<ulong> advanceServer,
            Action publishServerStateChanges,
            Func<IxdeZaTimedProjectileObserverSnapshotBroadcast>
                captureObserverSnapshot) =>
            InitializeServerCore(
                handler,
                authenticator,
                prepareActor,
                serverTick,
                advanceServer,
                publishServerStateChanges,
                captureObserverSnapshot);

        /// <summary>
        /// Arms a snapshot bridge that atomically waits for an external world
        /// owner to finish lifecycle work before the snapshot body reads state.
        /// </summary>
        public void InitializeServerWithCaptureAdmission(
            IxdeZa.Core.Application.TimedProjectileItemCommandHandler handler,
            IxdeZaFishNetAuthenticator authenticator,
            Action<IxdeZa.Core.Kernel.EntityId> prepareActor,
            Func<ulong> serverTick,
            Action<ulong> advanceServer,
            Action publishServerStateChanges,
            TryCaptureTimedProjectileObserverSnapshot captureObserverSnapshot) =>
            InitializeServerCore(
                handler,
                authenticator,
                prepareActor,
                serverTick,
                advanceServer,
                publishServerStateChanges,
                captureObserverSnapshot);

        /// <summary>Validates and installs the server bindings, then subscribes to session acceptance.</summary>
        private void InitializeServerCore(
            IxdeZa.Core.Application.TimedProjectileItemCommandHandler handler,
            IxdeZaFishNetAuthenticator authenticator,
            Action<IxdeZa.Core.Kernel.EntityId> prepareActor,
            Func<ulong> serverTick,
            Action<ulong> advanceServer,
            Action publishServerStateChanges,
            Delegate captureObserverSnapshot)
        {
            // Rebinding requires an open, idle server. Because the close flag is never cleared, a
            // bridge whose server side was closed can never be armed again.
            RequireServerOwnerThread();
            if (_serverClosed || _serverBorrowDepth != 0)
            {
                throw new InvalidOperationException(
                    "The projectile server binding is closed or still " +
                    "borrowed.");
            }
            if (handler is null)
            {
                throw new ArgumentNullException(nameof(handler));
            }
            if (authenticator is null)
            {
                throw new ArgumentNullException(nameof(authenticator));
            }
            if (prepareActor is null)
            {
                throw new ArgumentNullException(nameof(prepareActor));
            }
            if (serverTick is null)
            {
                throw new ArgumentNullException(nameof(serverTick));
            }
            if (advanceServer is null)
            {
                throw new ArgumentNullException(nameof(advanceServer));
            }
            if (publishServerStateChanges is null)
            {
                throw new ArgumentNullException(nameof(publishServerStateChanges));
            }
            if (captureObserverSnapshot is null)
            {
                throw new ArgumentNullException(
                    nameof(captureObserverSnapshot));
            }

            // Drops any subscription tied to a previous authenticator before replacing it, so a
            // rebind does not leave the old authenticator calling back into this bridge.
            UnsubscribeServerAuthenticator();
            _serverHandler = handler;
            _authenticator = authenticator;
            _prepareServerActor = prepareActor;
            _serverTick = serverTick;
            _advanceServer = advanceServer;
            _publishServerStateChanges = publishServerStateChanges;
            _captureObserverSnapshot = captureObserverSnapshot;
            // Subscribes at once, even if the component is disabled. A later OnEnable finds the
            // subscribed flag already set and does not subscribe twice.
            SubscribeAuthenticator();
        }

        /// <summary>
        /// Invokes the optional atomic-admission snapshot bridge. The bridge
        /// waits until its owner is quiescent before its captured action runs.
        /// </summary>
        private bool TryCaptureObserverSnapshot(
            out IxdeZaTimedProjectileObserverSnapshotBroadcast snapshot)
        {
            snapshot = default;
            // Takes its own borrow, so a close issued from inside the capture delegate defers
            // unbinding until the capture returns.
            if (!TryBeginServerBorrow())
            {
                return false;
            }

            try
            {
                bool captured;
                // The installed delegate's runtime type decides the call shape. The atomic form
                // may return false to decline, while the direct form always counts as captured.
                if (_captureObserverSnapshot is
                    TryCaptureTimedProjectileObserverSnapshot
                    atomicCapture)
                {
                    captured = atomicCapture(out snapshot);
                }
                else if (_captureObserverSnapshot is
                    Func<IxdeZaTimedProjectileObserverSnapshotBroadcast>
                    directCapture)
                {
                    snapshot = directCapture();
                    captured = true;
                }
                else
                {
                    // A null field, as after detach, matches neither pattern and ends up here,
                    // reporting no capture.
                    return false;
                }

                // Rechecks close after the delegate runs. A close requested during capture
                // discards the snapshot, so nothing captured from a closing authority is sent.
                if (!_serverClosed && captured)
                {
                    return true;
                }
                snapshot = default;
                return false;
            }
            finally
            {
                EndServerBorrow();
            }
        }

        /// <summary>
        /// Switches this bridge to actor-aware client mode. Runtime mode changes and
        /// reinitialization are rejected until all prior actor receivers drain.
        /// </summary>
        public void InitializeClient(
            IxdeZaFishNetAuthenticator authenticator)
        {
            RequireServerOwnerThread();
            // Client rebinding needs an open, idle receiver. CloseClientReceiver is one-way, so a
            // closed receiver cannot be initialized again.
            if (_clientReceiverClosed || _clientReceiverBorrowDepth != 0)
            {
                throw new InvalidOperationException(
                    "The projectile client receiver is closed or still " +
                    "borrowed.");
            }
            if (authenticator is null)
            {
                throw new ArgumentNullException(nameof(authenticator));
            }

            // Entering client mode closes the server side for good. If a server borrow is still
            // active, the bindings stay attached, IsServerRetired is false, and the call throws
            // with the server already closed.
            CloseServer();
            if (!IsServerRetired)
            {
                throw new InvalidOperationException(
                    "The projectile server binding must drain before " +
                    "switching to client mode."
                );
            }

            // Releases any subscription to an earlier client authenticator before replacing it.
            UnsubscribeClientAuthenticator();
            _clientAuthenticator = authenticator;
            SubscribeAuthenticator();
        }

        /// <summary>
        /// Broadcasts only the consumer context. Clients never send an actor,
        /// inventory reference, world pointer, or callback.
        /// The returned ID identifies the eventual result broadcast.
        /// </summary>
        public ulong Submit(
            IxdeZa.Core.Application.TimedProjectileItemCommand command
        )
        {
            if (command is null)
            {
                throw new ArgumentNullException(nameof(command));
            }
            if (_networkManager == null || !_networkManager.IsClientStarted)
            {
                throw new InvalidOperationException(
                    "A connected FishNet client is required."
                );
            }
            // Exhaustion check. Issuing ulong.MaxValue increments the counter to zero in the
            // default unchecked context, so the next call throws instead of reusing 1 or sending
            // the zero ID that the server drops.
            if (_nextRequestId == 0)
            {
                throw new OverflowException(
                    "Timed-projectile request ID space is exhausted."
                );
            }

            // The ID is consumed before broadcasting, so if Broadcast throws, the counter has
            // still advanced and the caller receives no ID.
            ulong requestId = _nextRequestId++;
            _networkManager.ClientManager.Broadcast(
                IxdeZaTimedProjectileWireCodec.ToWire(
                    requestId,
                    command
                )
            );
            return requestId;
        }

        private void Awake()
        {
            // Pins the owner thread at the earliest Unity callback, before any network traffic can
            // arrive.
            RequireServerOwnerThread();
            _networkManager = GetComponent<NetworkManager>();
        }

        private void OnEnable()
        {
            RequireServerOwnerThread();
            if (_networkManager == null)
            {
                _networkManager = GetComponent<NetworkManager>();
            }
            // Handlers for both roles are registered whichever role was initialized. Each
            // callback's own null and close checks decide whether it acts.
            RegisterHandlers();
            SubscribeAuthenticator();
        }

        private void OnDisable()
        {
            RequireServerOwnerThread();
            // Disabling closes the server for good, while the client receiver only loses its
            // cache. Its event subscribers are dropped only if it was already closed and has no
            // running callbacks.
            try { CloseServer(); }
            finally
            {
                UnregisterHandlers();
                UnsubscribeAuthenticator();
                _clientObservedProjectiles.Clear();
                _clientObserverRevision = 0;
                _detonationCursor.Reset();
                if (_clientReceiverClosed && _clientReceiverBorrowDepth == 0)
                {
                    DetachClientReceiverBindings();
                }
            }
        }

        private void RegisterHandlers()
        {
            if (_registered || _networkManager == null)
            {
                return;
            }

            // The trailing true is FishNet's requireAuthentication flag, so these handlers receive
            // commands and snapshot requests only from authenticated connections.
            _networkManager.ServerManager.RegisterBroadcast<
                IxdeZaTimedProjectileCommandBroadcast
            >(OnServerCommand, true);
            _networkManager.ServerManager.RegisterBroadcast<
                IxdeZaTimedProjectileObserverSnapshotRequestBroadcast
            >(OnServerObserverSnapshotRequest, true);
            _networkManager.ClientManager.RegisterBroadcast<
                IxdeZaTimedProjectileResultBroadcast
            >(OnClientResult);
            _networkManager.ClientManager.RegisterBroadcast<
                IxdeZaTimedProjectileObserverSnapshotBroadcast
            >(OnClientObserverSnapshot);
            _networkManager.ClientManager.RegisterBroadcast<
                IxdeZaTimedProjectileDetonationBroadcast
            >(OnClientDetonation);
            // Connection-state changes let the client drop its cache whenever the local connection
            // leaves the Started state.
            _networkManager.ClientManager.OnClientConnectionState +=
                OnClientConnectionState;
            _registered = true;
        }

        private void UnregisterHandlers()
        {
            if (!_registered || _networkManager == null)
            {
                return;
            }

            _networkManager.ServerManager.UnregisterBroadcast<
                IxdeZaTimedProjectileCommandBroadcast
            >(OnServerCommand);
            _networkManager.ServerManager.UnregisterBroadcast<
                IxdeZaTimedProjectileObserverSnapshotRequestBroadcast
            >(OnServerObserverSnapshotRequest);
            _networkManager.ClientManager.UnregisterBroadcast<
                IxdeZaTimedProjectileResultBroadcast
            >(OnClientResult);
            _networkManager.ClientManager.UnregisterBroadcast<
                IxdeZaTimedProjectileObserverSnapshotBroadcast
            >(OnClientObserverSnapshot);
            _networkManager.ClientManager.UnregisterBroadcast<
                IxdeZaTimedProjectileDetonationBroadcast
            >(OnClientDetonation);
            _networkManager.ClientManager.OnClientConnectionState -=
                OnClientConnectionState;
            _registered = false;
        }

        private void OnServerCommand(
            NetworkConnection connection,
            IxdeZaTimedProjectileCommandBroadcast wire,
            Channel channel
        )
        {
            // The borrow is requested before the try block so the finally releases only a borrow
            // that was granted. A refused borrow still runs through the body and produces a
            // ServerUnavailable reply.
            bool admitted = TryBeginServerBorrow(command: true);
            try
            {
            // Zero is reserved, since Submit never issues it. A zero ID gets no result reply,
            // because replies are matched to requests by ID.
            if (wire.RequestId == 0)
            {
                Debug.LogWarning(
                    "IxdeZa timed-projectile command was rejected: " +
                    "request ID must be non-zero.",
                    this
                );
                return;
            }

            // status records the stage reached, so an exception leaves behind the stage that
            // failed: Unauthenticated at actor lookup, Malformed during decode, and
            // ServerUnavailable for the world delegates and the handler.
            IxdeZaTimedProjectileTransportStatus status =
                IxdeZaTimedProjectileTransportStatus.ServerUnavailable;
            IxdeZa.Core.Application.TimedProjectileCommandDecision decision = null;
            string message = string.Empty;
            IxdeZa.Core.Kernel.EntityId actorId = default;

            try
            {
                if (!admitted)
                {
                    throw new InvalidOperationException(
                        "Timed-projectile authority is closing or already active.");
                }

                if (_serverHandler is null
                    || _serverTick is null
                    || _advanceServer is null
                    || _prepareServerActor is null
                    || _publishServerStateChanges is null)
                {
                    throw new InvalidOperationException(
                        "Timed-projectile authority is unavailable.");
                }
                // The actor always comes from the authenticator's mapping for this connection; the
                // wire message carries no actor.
                if (_authenticator == null
                    || !_authenticator.TryGetActor(
                        connection, out ulong authenticatedActorId))
                {
                    status =
                        IxdeZaTimedProjectileTransportStatus.Unauthenticated;
                    throw new InvalidOperationException(
                        "Authenticated timed-projectile actor mapping is unavailable.");
                }
                actorId = new IxdeZa.Core.Kernel.EntityId(
                    authenticatedActorId);

                status = IxdeZaTimedProjectileTransportStatus.Malformed;
                IxdeZa.Core.Application.TimedProjectileItemCommand command =
                    IxdeZaTimedProjectileWireCodec.FromWire(wire);

                status = IxdeZaTimedProjectileTransportStatus.ServerUnavailable;
                // Prepare, tick read and advance run in that order. Each is followed by a close
                // check, because any of them can close the server partway through the command.
                _prepareServerActor(actorId);
                RequireServerCommandOpen();
                ulong tick = _serverTick();
                RequireServerCommandOpen();
                _advanceServer(tick);
                RequireServerCommandOpen();

                // The tick is read once and used both as the advance target and as the tick passed
                // to Execute, so the two always match.
                decision = _serverHandler.Execute(
                    wire.RequestId,
                    new IxdeZa.Core.Application.WorldCommandContext(
                        actorId.Value, authenticated: true),
                    command,
                    tick);
                // A decision without a launch becomes a rejection. decision stays non-null, so the
                // completion observer and the result reply below still receive it, with status
                // ServerUnavailable.
                if (decision.Launch == null)
                {
                    throw new InvalidOperationException(
                        "Timed-projectile authority returned no decision.");
                }
                status = IxdeZaTimedProjectileTransportStatus.Accepted;
            }
            catch (Exception failure)
            {
                message = failure.Message;
                Debug.LogWarning(
                    "IxdeZa timed-projectile command was rejected: " +
                    failure.Message,
                    this
                );
            }

            // Only an accepted launch publishes. The inventory goes to the submitting connection
            // alone, then the broader state changes follow. Failures here are logged and swallowed
            // because the command has already committed and the result must still be sent.
            if (decision != null
                && decision.Launch?.Status ==
                    IxdeZa.Core.Simulation.TimedProjectileItemStatus.Accepted)
            {
                try
                {
                    _networkManager.ServerManager.Broadcast(
                        connection,
                        IxdeZaInventoryReplication.ToWire(
                            decision.Launch.Inventory),
                        true
                    );
                    _publishServerStateChanges();
                }
                catch (Exception publicationFailure)
                {
                    Debug.LogWarning(
                        "IxdeZa timed-projectile state publication " +
                        "failed after commit: " +
                        publicationFailure.Message,
                        this);
                }
            }

            // The observer runs for any command that reached a decision, whether accepted or not.
            // Its exceptions are contained so the submitter still gets its reply.
            if (actorId.IsValid && decision != null)
            {
                try
                {
                    _serverCommandCompleted?.Invoke(actorId, decision);
                }
                catch (Exception observerFailure)
                {
                    Debug.LogWarning(
                        "Timed-projectile completion observer failed: " +
                        observerFailure.Message,
                        this);
                }
            }

            // Sent for every non-zero request ID, refusals included, so every Submit ID receives
            // one reply unless this broadcast itself throws.
            _networkManager.ServerManager.Broadcast(
                connection,
                IxdeZaTimedProjectileWireCodec.ToWire(
                    wire.RequestId, status, decision, message),
                true
            );

            // After an accepted launch, all clients get a fresh snapshot. This nests the publish
            // and capture borrows, which are allowed because neither is a command.
            if (!_serverClosed
                && decision != null
                && decision.Launch?.Status ==
                    IxdeZa.Core.Simulation.TimedProjectileItemStatus.Accepted)
            {
                PublishObserverSnapshot();
            }
            }
            finally
            {
                if (admitted)
                {
                    EndServerBorrow();
                }
            }
        }

        private void OnClientResult(
            IxdeZaTimedProjectileResultBroadcast wire,
            Channel channel
        )
        {
            // Returns silently once the receiver is closed, so results that arrive after
            // CloseClientReceiver are dropped.
            if (!TryBeginClientReceiverBorrow())
            {
                return;
            }

            try
            {
            // Decoding failures and subscriber exceptions are both caught and logged rather than
            // thrown to the caller.
            IxdeZaTimedProjectileResultBroadcast result =
                IxdeZaTimedProjectileWireCodec.FromWire(wire);
            // The raw wire RequestId is passed along so subscribers can match it to the value
            // returned by Submit.
            ClientCommandCompleted?.Invoke(wire.RequestId, result);
            }
            catch (Exception failure)
            {
                Debug.LogWarning(
                    "IxdeZa timed-projectile result was rejected: " +
                    failure.Message,
                    this
                );
            }
            finally
            {
                EndClientReceiverBorrow();
            }
        }

        /// <summary>
        /// Publishes a versioned, revisioned capture of every authoritative
        /// projectile.
        /// </summary>
        public void PublishObserverSnapshot()
        {
            // Takes its own borrow without allowValueDrain, so after close this call does nothing,
            // even while another borrow is draining.
            if (!TryBeginServerBorrow())
            {
                return;
            }

            try
            {
            if (_networkManager == null
                || !_networkManager.IsServerStarted
                || _captureObserverSnapshot is null)
            {
                return;
            }

            if (!TryCaptureObserverSnapshot(out
                    IxdeZaTimedProjectileObserverSnapshotBroadcast
                    snapshot))
            {
                return;
            }

            // Validates on the server before sending, so a snapshot that clients would reject
            // throws here instead. The finally block still releases the borrow.
            IxdeZaTimedProjectileWireCodec.ValidateObserverSnapshot(
                snapshot);
            // Sent to all authenticated clients; each client discards revisions it has already
            // passed.
            _networkManager.ServerManager.Broadcast(snapshot, true);
            }
            finally
            {
                EndServerBorrow();
            }
        }

        /// <summary>
        /// Broadcasts a detonation to all clients under the next event ID.
        /// Still runs while close is pending and another borrow is draining.
        /// </summary>
        public void PublishDetonation(
            IxdeZa.Core.Simulation.TimedProjectileDetonation detonation,
            IxdeZa.Core.Content.ContentKey itemKey)
        {
            // allowValueDrain lets a detonation produced while another borrow is active still go
            // out after close was requested. After close with no borrow active, the detonation is
            // dropped.
            if (!TryBeginServerBorrow(allowValueDrain: true))
            {
                return;
            }

            try
            {
            // Returns without sending when the server has not started or the handler is unbound.
            if (!TryGetNextDetonationEventId(out ulong eventId))
            {
                return;
            }

            IxdeZaTimedProjectileDetonationBroadcast wire =
                IxdeZaTimedProjectileWireCodec.ToWire(
                    eventId,
                    detonation,
                    itemKey);
            // The ID is committed only inside PublishDetonationWire, after ToWire has succeeded. A
            // codec failure therefore leaves the counter unchanged, and the next detonation gets
            // the same ID.
            PublishDetonationWire(wire);
            }
            finally
            {
                EndServerBorrow();
            }
        }

        /// <summary>
        /// Broadcasts a detonation taken from a projection value under the
        /// next event ID. Still runs while close is pending and another borrow
        /// is draining.
        /// </summary>
        public void PublishDetonationProjection(
            IxdeZa.Core.Simulation.TimedProjectileDetonationProjection projection,
            IxdeZa.Core.Content.ContentKey itemKey)
        {
            if (!TryBeginServerBorrow(allowValueDrain: true))
            {
                return;
            }

            try
            {
            if (!TryGetNextDetonationEventId(out ulong eventId))
            {
                return;
            }

            IxdeZaTimedProjectileDetonationBroadcast wire =
                IxdeZaTimedProjectileWireCodec.ToDetonationWire(
                    eventId,
                    in projection,
                    itemKey);
            PublishDetonationWire(wire);
            }
            finally
            {
                EndServerBorrow();
            }
        }

        /// <summary>
        /// Computes the next event ID without committing it. Fails once the
        /// counter is exhausted instead of wrapping around.
        /// </summary>
        private bool TryGetNextDetonationEventId(out ulong eventId)
        {
            eventId = 0;
            // Requires a started server and a bound handler. After detach, _serverHandler is null,
            // so draining publications stop once the bindings are released.
            if (_networkManager == null
                || !_networkManager.IsServerStarted
                || _serverHandler is null)
            {
                return false;
            }

            // Example: with 41 committed, this proposes 42. At ulong.MaxValue it throws rather
            // than wrapping to zero.
            if (_serverDetonationEventId == ulong.MaxValue)
            {
                throw new OverflowException(
                    "Projectile detonation event IDs exhausted.");
            }
            eventId = _serverDetonationEventId + 1;
            return true;
        }

        private void PublishDetonationWire(
            IxdeZaTimedProjectileDetonationBroadcast wire)
        {
            // Commits before broadcasting, so if Broadcast throws the ID is still consumed and
            // clients see a gap in the sequence.
            _serverDetonationEventId = wire.EventId;
            _networkManager.ServerManager.Broadcast(wire, true);
        }

        private void OnClientDetonation(
            IxdeZaTimedProjectileDetonationBroadcast wire,
            Channel channel)
        {
            if (!TryBeginClientReceiverBorrow())
            {
                return;
            }

            try
            {
            // Validation comes before the cursor, so a malformed detonation neither advances the
            // cursor nor reaches subscribers.
            IxdeZaTimedProjectileWireCodec.ValidateDetonation(wire);
            // Only IDs the cursor accepts reach ClientDetonationCommitted. The ordering rules live
            // in the cursor, which snapshots also advance through ObserveSnapshot.
            if (_detonationCursor.TryAccept(wire.EventId))
            {
                ClientDetonationCommitted?.Invoke(wire);
            }
            }
            catch (Exception failure)
            {
                Debug.LogWarning(
                    "Projectile detonation presentation rejected: " +
                    failure.Message,
                    this);
            }
            finally
            {
                EndClientReceiverBorrow();
            }
        }

        private void OnClientConnectionState(ClientConnectionStateArgs args)
        {
            // Any state other than Started, such as stopping or stopped, drops the cache so a
            // reconnect starts again from revision zero.
            if (args.ConnectionState == LocalConnectionState.Started)
            {
                return;
            }

            _clientObservedProjectiles.Clear();
            _clientObserverRevision = 0;
            _detonationCursor.Reset();
        }

        private void OnServerObserverSnapshotRequest(
            NetworkConnection connection,
            IxdeZaTimedProjectileObserverSnapshotRequestBroadcast wire,
            Channel channel)
        {
            // Uses a plain borrow, so requests arriving after close go unanswered.
            if (!TryBeginServerBorrow())
            {
                return;
            }

            try
            {
            // Snapshot requests are served only to connections the authenticator maps to an actor;
            // other connections get no reply.
            if (_captureObserverSnapshot is null
                || _authenticator == null
                || !_authenticator.TryGetActor(connection, out _))
            {
                return;
            }

            if (!TryCaptureObserverSnapshot(out
                    IxdeZaTimedProjectileObserverSnapshotBroadcast
                    snapshot))
            {
                return;
            }

            IxdeZaTimedProjectileWireCodec.ValidateObserverSnapshot(
                snapshot);
            // The reply goes only to the requesting connection.
            _networkManager.ServerManager.Broadcast(
                connection, snapshot, true);
            }
            finally
            {
                EndServerBorrow();
            }
        }

        private void OnClientObserverSnapshot(
            IxdeZaTimedProjectileObserverSnapshotBroadcast wire,
            Channel channel)
        {
            if (!TryBeginClientReceiverBorrow())
            {
                return;
            }

            try
            {
            IxdeZaTimedProjectileWireCodec.ValidateObserverSnapshot(wire);
            // Only strictly newer revisions are taken. With 5 cached, a repeated 5 or a late 4 is
            // ignored, and 6 replaces the cache.
            if (wire.Revision <= _clientObserverRevision)
            {
                return;
            }
            _clientObserverRevision = wire.Revision;
            // Tells the cursor which detonations the snapshot already covers, so events skipped by
            // this fast-forward are not raised later.
            _detonationCursor.ObserveSnapshot(wire.LastDetonationEventId);

            _clientObservedProjectiles.Clear();
            // A null projectile array counts as empty, and when an InstanceId repeats, the last
            // entry wins.
            foreach (IxdeZaTimedProjectileObserverWire observation in
                wire.Projectiles ?? Array.Empty<
                    IxdeZaTimedProjectileObserverWire>())
            {
                _clientObservedProjectiles[observation.InstanceId] =
                    observation;
            }

            // Subscribers receive the live dictionary, not a copy. It is cleared and refilled by
            // the next accepted snapshot or reset.
            ClientObserverSnapshotChanged?.Invoke(_clientObservedProjectiles);
            }
            catch (Exception failure)
            {
                Debug.LogWarning(
                    "IxdeZa timed-projectile observer snapshot was " +
                    "rejected: " + failure.Message,
                    this);
            }
            finally
            {
                EndClientReceiverBorrow();
            }
        }

        private void SubscribeAuthenticator()
        {
            // The server subscription needs an open server with both the authenticator and the
            // handler bound. The flag prevents a double subscription when OnEnable and
            // initialization both call this.
            if (!_serverClosed && !(_authenticator is null)
                && !(_serverHandler is null) && !_serverSessionSubscribed)
            {
                _authenticator.OnServerSessionAccepted +=
                    OnServerSessionAccepted;
                _serverSessionSubscribed = true;
            }
            // The client subscription needs an open receiver and a bound client authenticator.
            if (!_clientReceiverClosed && !(_clientAuthenticator is null)
                && !_clientSessionSubscribed)
            {
                _clientAuthenticator.OnClientSessionAccepted +=
                    OnClientSessionAccepted;
                _clientSessionSubscribed = true;
            }
        }

        private void UnsubscribeAuthenticator()
        {
            UnsubscribeServerAuthenticator();
            UnsubscribeClientAuthenticator();
        }

        private void OnServerSessionAccepted(
            NetworkConnection connection,
            ulong actorId)
        {
            // A newly accepted session gets the current snapshot directly, so it does not wait for
            // the next accepted launch. The actorId argument is not used.
            if (!TryBeginServerBorrow())
            {
                return;
            }

            try
            {
                if (_captureObserverSnapshot is null || connection == null)
                {
                    return;
                }

                if (!TryCaptureObserverSnapshot(out
                        IxdeZaTimedProjectileObserverSnapshotBroadcast
                        snapshot))
                {
                    return;
                }

                IxdeZaTimedProjectileWireCodec.ValidateObserverSnapshot(
                    snapshot);
                _networkManager.ServerManager.Broadcast(
                    connection, snapshot, true);
            }
            finally
            {
                EndServerBorrow();
            }
        }

        private void OnClientSessionAccepted(
            ulong actorId,
            string resumeToken)
        {
            if (!TryBeginClientReceiverBorrow())
            {
                return;
            }

            try
            {
                // Clears stale state before requesting, so a snapshot from the new session is
                // accepted at any positive revision.
                _clientObservedProjectiles.Clear();
                _clientObserverRevision = 0;
                _detonationCursor.Reset();
                // The request carries no data. The server answers it through
                // OnServerObserverSnapshotRequest, and only when the connection has an
                // authenticated actor mapping.
                if (_networkManager != null && _networkManager.IsClientStarted)
                {
                    _networkManager.ClientManager.Broadcast(
                        new IxdeZaTimedProjectileObserverSnapshotRequestBroadcast());
                }
            }
            finally
            {
                EndClientReceiverBorrow();
            }
        }
    }
}
