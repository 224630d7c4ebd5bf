/*
 * Defines validated voxel content transitions, keyed by source content and interaction action, and
 * a read-only catalog that answers which content an action turns a voxel into. The catalog checks
 * every definition again and rejects a second destination for the same source and action, so a
 * lookup gives at most one result, and that result always differs from the source.
 */
using System;
using System.Collections.Generic;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.World
{
    /// <summary>
    /// The constructor rejects invalid handles, undefined actions and transitions that leave the
    /// content unchanged.
    /// </summary>
    public readonly struct VoxelStateTransitionDefinition
    {
        public VoxelStateTransitionDefinition(ContentHandle source, VoxelInteractionAction action, ContentHandle destination)
        {
            if (!source.IsValid) throw new ArgumentException("Source voxel content must be valid.", "source");
            if (!destination.IsValid) throw new ArgumentException("Destination voxel content must be valid.", "destination");
            if (!Enum.IsDefined(typeof(VoxelInteractionAction), action)) throw new ArgumentOutOfRangeException("action");
            if (source == destination) throw new ArgumentException("A voxel state transition must change content.", "destination");
            Source = source;
            Action = action;
            Destination = destination;
        }

        public ContentHandle Source { get; }
        public VoxelInteractionAction Action { get; }
        public ContentHandle Destination { get; }
    }

    public sealed class FrozenVoxelStateTransitionCatalog
    {
        private readonly Dictionary<TransitionKey, ContentHandle> _transitions;

        public FrozenVoxelStateTransitionCatalog(IEnumerable<VoxelStateTransitionDefinition> transitions)
        {
            _transitions = new Dictionary<TransitionKey, ContentHandle>();
            if (transitions == null) throw new ArgumentNullException("transitions");
            foreach (var transition in transitions)
            {
                // default(VoxelStateTransitionDefinition) skips the struct constructor. Rebuilding
                // each entry runs its checks again, so zeroed or invalid input is rejected here.
                var normalized = new VoxelStateTransitionDefinition(transition.Source, transition.Action, transition.Destination);
                var key = new TransitionKey(normalized.Source, normalized.Action);
                if (_transitions.ContainsKey(key))
                    throw new ArgumentException("Duplicate voxel state transition for the same source/action.", "transitions");
                _transitions.Add(key, normalized.Destination);
            }
        }

        public int Count { get { return _transitions.Count; } }

        /// <summary>
        /// An invalid source returns false without a lookup. An undefined action simply finds no
        /// entry.
        /// </summary>
        public bool TryResolve(ContentHandle source, VoxelInteractionAction action, out ContentHandle destination)
        {
            destination = default(ContentHandle);
            return source.IsValid && _transitions.TryGetValue(new TransitionKey(source, action), out destination);
        }

        /// <summary>
        /// Open is checked before Close, so content that supports both reports Open. Only the
        /// action is returned; the destination is discarded.
        /// </summary>
        public bool TryGetPrimaryAction(ContentHandle source, out VoxelInteractionAction action)
        {
            ContentHandle destination;
            if (TryResolve(source, VoxelInteractionAction.Open, out destination)) { action = VoxelInteractionAction.Open; return true; }
            if (TryResolve(source, VoxelInteractionAction.Close, out destination)) { action = VoxelInteractionAction.Close; return true; }
            action = default(VoxelInteractionAction);
            return false;
        }

        private readonly struct TransitionKey : IEquatable<TransitionKey>
        {
            public TransitionKey(ContentHandle source, VoxelInteractionAction action)
            {
                Source = source;
                Action = action;
            }

            private ContentHandle Source { get; }
            private VoxelInteractionAction Action { get; }
            public bool Equals(TransitionKey other) { return Source == other.Source && Action == other.Action; }
            public override bool Equals(object obj) { return obj is TransitionKey && Equals((TransitionKey)obj); }
            public override int GetHashCode() { unchecked { return Source.GetHashCode() * 397 ^ (byte)Action; } }
        }
    }
}
