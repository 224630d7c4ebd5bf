/*
 * Queues submitted world commands in a bounded first-in-first-out buffer and runs them one at a
 * time, each through the single handler registered for its exact runtime type. Handlers must all
 * be registered and then frozen before any Submit call. Submit stamps each accepted command with
 * an increasing ticket. TryExecuteNext later dequeues the command and returns that ticket inside
 * the result. Every dequeued command yields a result: a rejection when no handler matches or when
 * its handler throws.
 */
using System;
using System.Collections.Generic;

namespace IxdeZa.Core.Application
{
    public sealed class WorldCommandBus
    {
        /// <summary>
        /// Upper bound on pending commands. When it is reached, Submit returns QueueFull instead of
        /// throwing.
        /// </summary>
        private readonly int _capacity;
        private readonly Queue<QueuedCommand> _queue;
        /// <summary>
        /// Keyed by the exact command type. Lookup uses GetType(), so a handler registered for a
        /// base type or interface never receives derived command types.
        /// </summary>
        private readonly Dictionary<Type, IUntypedHandler> _handlers = new Dictionary<Type, IUntypedHandler>();
        /// <summary>
        /// Starts at 1, so ticket 0 only ever appears on a rejected submission. After
        /// ulong.MaxValue is issued, the increment wraps to 0, and Submit then refuses further
        /// commands.
        /// </summary>
        private ulong _nextTicket = 1ul;

        public WorldCommandBus(int capacity = 256)
        {
            if (capacity <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(capacity));
            }

            _capacity = capacity;
            _queue = new Queue<QueuedCommand>(capacity);
        }

        public bool HandlersFrozen { get; private set; }
        public int PendingCount => _queue.Count;

        public void Register<TCommand>(IWorldCommandHandler<TCommand> handler)
            where TCommand : IWorldCommand
        {
            if (HandlersFrozen)
            {
                throw new InvalidOperationException("Command handlers are frozen.");
            }
            if (handler == null)
            {
                throw new ArgumentNullException(nameof(handler));
            }
            Type commandType = typeof(TCommand);
            if (_handlers.ContainsKey(commandType))
            {
                throw new InvalidOperationException(
                    "A handler is already registered for " + commandType.FullName + ".");
            }
            _handlers.Add(commandType, new HandlerAdapter<TCommand>(handler));
        }

        public void FreezeHandlers()
        {
            // One-way switch: nothing clears it, so registration is closed for the bus's lifetime.
            HandlersFrozen = true;
        }

        public WorldCommandSubmission Submit(WorldCommandContext context, IWorldCommand command)
        {
            if (command == null)
            {
                throw new ArgumentNullException(nameof(command));
            }
            // Refusing commands until freezing ensures no command is queued while the handler set
            // can still change.
            if (!HandlersFrozen)
            {
                throw new InvalidOperationException(
                    "Freeze command handlers before accepting commands.");
            }
            // Example: with capacity 256 and 256 pending, the command is dropped and reported as
            // QueueFull with ticket 0. The ticket counter is not advanced.
            if (_queue.Count >= _capacity)
            {
                return new WorldCommandSubmission(false, 0ul, WorldCommandStatus.QueueFull);
            }
            if (_nextTicket == 0ul)
            {
                throw new OverflowException("Command ticket space is exhausted.");
            }

            ulong ticket = _nextTicket++;
            _queue.Enqueue(new QueuedCommand(ticket, context, command));
            return new WorldCommandSubmission(true, ticket, WorldCommandStatus.Accepted);
        }

        /// <summary>
        /// Returns false only when the queue is empty. True means result holds an outcome,
        /// including rejections.
        /// </summary>
        public bool TryExecuteNext(out WorldCommandResult result)
        {
            if (_queue.Count == 0)
            {
                result = default(WorldCommandResult);
                return false;
            }
            // The command is removed before the handler lookup, so an unknown or failing command
            // is consumed and never retried.
            QueuedCommand queued = _queue.Dequeue();
            IUntypedHandler handler;
            if (!_handlers.TryGetValue(queued.Command.GetType(), out handler))
            {
                result = WorldCommandResult.Reject(
                    queued.Ticket,
                    WorldCommandStatus.UnknownCommand,
                    "No handler is registered for " + queued.Command.GetType().FullName + ".");
                return true;
            }
            try
            {
                result = handler.Execute(queued.Ticket, queued.Context, queued.Command);
            }
            catch (Exception exception)
            {
                // Handler exceptions are turned into an InternalError result carrying the
                // exception type name and message. A failing handler therefore does not stop later
                // commands from running.
                result = WorldCommandResult.Reject(
                    queued.Ticket,
                    WorldCommandStatus.InternalError,
                    exception.GetType().Name + ": " + exception.Message);
            }
            return true;
        }

        private readonly struct QueuedCommand
        {
            public QueuedCommand(
                ulong ticket,
                WorldCommandContext context,
                IWorldCommand command)
            {
                Ticket = ticket;
                Context = context;
                Command = command;
            }

            public ulong Ticket { get; }
            public WorldCommandContext Context { get; }
            public IWorldCommand Command { get; }
        }

        /// <summary>
        /// Lets handlers for different command types share one dictionary without reflection at
        /// dispatch time.
        /// </summary>
        private interface IUntypedHandler
        {
            WorldCommandResult Execute(
                ulong ticket,
                WorldCommandContext context,
                IWorldCommand command);
        }

        private sealed class HandlerAdapter<TCommand> : IUntypedHandler
            where TCommand : IWorldCommand
        {
            private readonly IWorldCommandHandler<TCommand> _handler;

            public HandlerAdapter(IWorldCommandHandler<TCommand> handler)
            {
                _handler = handler;
            }

            public WorldCommandResult Execute(
                ulong ticket,
                WorldCommandContext context,
                IWorldCommand command)
            {
                // The cast cannot fail when reached via TryExecuteNext, because the adapter was
                // looked up by the command's own runtime type, which equals TCommand.
                return _handler.Execute(ticket, context, (TCommand)command);
            }
        }
    }
}
