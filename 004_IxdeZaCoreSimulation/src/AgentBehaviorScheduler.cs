/*
 * Runs per-actor tick callbacks in a bounded round-robin. Each Tick advances a shared clock and
 * pass counter, then takes entries from the front of the queue, moves each one to the back and
 * calls it. It stops when the budget is spent, or when the front entry has already run this pass
 * or is not yet eligible. A result other than Running, or a thrown exception, ends the entry
 * through Finish, which Remove and Clear also use; faults from either callback are caught and only
 * remembered as the last fault.
 */
using System;
using System.Collections.Generic;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.Simulation
{
    public sealed class AgentBehaviorScheduler
    {
        private readonly int _capacity;
        private readonly Dictionary<EntityId, Entry> _entries = new Dictionary<EntityId, Entry>();
        private readonly LinkedList<Entry> _queue = new LinkedList<Entry>();
        private double _time;
        private ulong _pass;
        /// <summary>
        /// These flags stop Tick from running inside a callback of Tick or Clear, and stop Register
        /// from running during Clear.
        /// </summary>
        private bool _dispatching;
        private bool _clearing;

        public AgentBehaviorScheduler(int capacity = 256)
        {
            if (capacity < 1 || capacity > 4096) throw new ArgumentOutOfRangeException("capacity");
            _capacity = capacity;
        }
        public int Count { get { return _entries.Count; } }
        public EntityId LastFaultActor { get; private set; }
        public Exception LastFault { get; private set; }
        public bool Contains(EntityId actor) { return _entries.ContainsKey(actor); }

        public void Register(EntityId actor, Func<double, BehaviorStatus> tick,
            Action<BehaviorStatus, Exception> complete)
        {
            if (_clearing) throw new InvalidOperationException("Cannot register while canceling schedules.");
            if (!actor.IsValid) throw new ArgumentException("A stable actor is required.", "actor");
            if (tick == null) throw new ArgumentNullException("tick");
            if (complete == null) throw new ArgumentNullException("complete");
            if (_entries.ContainsKey(actor) || Count == _capacity)
                throw new InvalidOperationException("Duplicate actor or scheduler capacity reached.");
            Entry entry = new Entry { Actor = actor, Tick = tick, Complete = complete,
                LastTime = _time, EligiblePass = _pass + 1UL };
            entry.Node = _queue.AddLast(entry);
            _entries.Add(actor, entry);
        }

        public bool Remove(EntityId actor)
        {
            Entry entry;
            if (!_entries.TryGetValue(actor, out entry)) return false;
            Finish(entry, BehaviorStatus.Failure, null);
            return true;
        }

        public void Clear()
        {
            if (_clearing) return;
            _clearing = true;
            // Each Finish unlinks the front node, so the loop drains the queue, and every
            // completion callback gets Failure with no exception.
            try { while (_queue.First != null) Finish(_queue.First.Value, BehaviorStatus.Failure, null); }
            finally { _clearing = false; }
        }

        public int Tick(double seconds, int budget)
        {
            if (_dispatching || _clearing) throw new InvalidOperationException("Scheduler dispatch cannot be reentered.");
            if (double.IsNaN(seconds) || double.IsInfinity(seconds) || seconds < 0 ||
                double.IsInfinity(_time + seconds)) throw new ArgumentOutOfRangeException("seconds");
            if (budget < 1 || budget > _capacity) throw new ArgumentOutOfRangeException("budget");
            if (_pass == ulong.MaxValue) throw new OverflowException("Scheduler pass space exhausted.");
            _time += seconds;
            _pass++;
            _dispatching = true;
            int ticks = 0;
            // The limit is fixed from the entry count before dispatch, so actors registered by
            // callbacks don't raise it; with budget 2 and five entries, only the first two in the
            // queue run.
            int limit = Math.Min(budget, Count);
            try
            {
                while (ticks < limit && _queue.First != null)
                {
                    Entry entry = _queue.First.Value;
                    // Stops at the first entry that already ran in this pass, which means the
                    // rotation wrapped, or at one registered during this Tick.
                    if (entry.EligiblePass > _pass || entry.DispatchedPass == _pass) break;
                    _queue.Remove(entry.Node);
                    _queue.AddLast(entry.Node);
                    entry.DispatchedPass = _pass;
                    // This is the time since this entry last ran or was registered, not the Tick's
                    // seconds: an entry skipped by one Tick(0.5) and reached by the next Tick(0.5)
                    // sees 1.0.
                    double delta = _time - entry.LastTime;
                    entry.LastTime = _time;
                    ticks++;
                    BehaviorStatus status; Exception fault = null;
                    try
                    {
                        status = entry.Tick(delta);
                        if (status != BehaviorStatus.Running && status != BehaviorStatus.Success &&
                            status != BehaviorStatus.Failure)
                            throw new InvalidOperationException("A tree returned an invalid behavior status.");
                    }
                    catch (Exception exception)
                    { status = BehaviorStatus.Failure; fault = exception; RecordFault(entry.Actor, exception); }
                    Entry current;
                    // A callback may have removed or replaced its own actor, so only the entry
                    // still registered as this very object is finished; Running keeps it queued.
                    if (_entries.TryGetValue(entry.Actor, out current) && ReferenceEquals(current, entry) &&
                        status != BehaviorStatus.Running) Finish(entry, status, fault);
                }
                return ticks;
            }
            finally { _dispatching = false; }
        }

        /// <summary>
        /// Unregisters before calling back, so the callback may register the same actor again; an
        /// exception from the callback is recorded, not rethrown.
        /// </summary>
        private void Finish(Entry entry, BehaviorStatus status, Exception fault)
        {
            _entries.Remove(entry.Actor);
            _queue.Remove(entry.Node);
            try { entry.Complete(status, fault); }
            catch (Exception exception) { RecordFault(entry.Actor, exception); }
        }
        private void RecordFault(EntityId actor, Exception fault)
        { LastFaultActor = actor; LastFault = fault; }

        private sealed class Entry
        {
            public EntityId Actor;
            public Func<double, BehaviorStatus> Tick;
            public Action<BehaviorStatus, Exception> Complete;
            public LinkedListNode<Entry> Node;
            public double LastTime;
            public ulong EligiblePass;
            public ulong DispatchedPass;
        }
    }
}
