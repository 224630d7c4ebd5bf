/*
 * Upgrades serialized content payloads one schema version at a time. A ContentMigrationStep wraps
 * a byte-array transform from version N to N+1 for one ContentKind. The builder accepts at most
 * one step per kind and starting version, and BuildAndFreeze hands a copy of those steps to an
 * immutable FrozenContentMigrationRegistry. That registry checks whether a version range is
 * covered and runs the chain, reporting each failure as a ContentMigrationException whose Code
 * tells missing steps, failing transforms, null payloads and downgrades apart.
 */
using System;
using System.Collections.Generic;

namespace IxdeZa.Core.Content
{
    /// <summary>
    /// Carries a ContentMigrationError code so callers can branch on the kind of failure without
    /// parsing the message.
    /// </summary>
    public sealed class ContentMigrationException : InvalidOperationException
    {
        public ContentMigrationException(
            ContentMigrationError code,
            string message,
            Exception innerException = null)
            : base(message, innerException)
        {
            Code = code;
        }

        public ContentMigrationError Code { get; }
    }

    /// <summary>
    /// Lookup key for steps: one entry per kind and starting version, since a step's target is
    /// always the next version.
    /// </summary>
    internal readonly struct ContentMigrationKey : IEquatable<ContentMigrationKey>
    {
        public ContentMigrationKey(ContentKind kind, ushort fromVersion)
        {
            Kind = kind;
            FromVersion = fromVersion;
        }

        public ContentKind Kind { get; }
        public ushort FromVersion { get; }
        public bool Equals(ContentMigrationKey other)
            => Kind == other.Kind && FromVersion == other.FromVersion;
        public override bool Equals(object obj)
            => obj is ContentMigrationKey other && Equals(other);
        public override int GetHashCode()
            => unchecked(((int)Kind * 397) ^ FromVersion);
    }

    public sealed class ContentMigrationStep
    {
        private readonly Func<byte[], byte[]> _transform;

        public ContentMigrationStep(
            ContentKind kind,
            ushort fromVersion,
            Func<byte[], byte[]> transform)
        {
            if (kind == ContentKind.Unknown) throw new ArgumentOutOfRangeException(nameof(kind));
            // 0 is rejected as a starting version, and ushort.MaxValue because it has no next
            // version; with that guard, the checked addition below cannot overflow.
            if (fromVersion == 0 || fromVersion == ushort.MaxValue)
                throw new ArgumentOutOfRangeException(nameof(fromVersion));
            Kind = kind;
            FromVersion = fromVersion;
            ToVersion = checked((ushort)(fromVersion + 1));
            _transform = transform ?? throw new ArgumentNullException(nameof(transform));
        }

        public ContentKind Kind { get; }
        public ushort FromVersion { get; }
        public ushort ToVersion { get; }
        /// <summary>
        /// Runs the transform as given; the frozen registry adds the exception wrapping and the
        /// null check.
        /// </summary>
        internal byte[] Apply(byte[] payload) => _transform(payload);
    }

    public sealed class ContentMigrationRegistryBuilder
    {
        private readonly Dictionary<ContentMigrationKey, ContentMigrationStep> _steps =
            new Dictionary<ContentMigrationKey, ContentMigrationStep>();

        public bool IsFrozen { get; private set; }
        public void Register(ContentMigrationStep step)
        {
            if (IsFrozen)
            {
                throw new ContentMigrationException(
                    ContentMigrationError.Frozen, "The migration registry is frozen.");
            }
            if (step == null) throw new ArgumentNullException(nameof(step));
            var key = new ContentMigrationKey(step.Kind, step.FromVersion);
            // A second step for the same kind and starting version throws instead of replacing the
            // first.
            if (_steps.ContainsKey(key))
            {
                throw new ContentMigrationException(
                    ContentMigrationError.DuplicateStep,
                    $"Migration {step.Kind} v{step.FromVersion}->v{step.ToVersion} is registered " +
                    "more than once.");
            }
            _steps.Add(key, step);
        }

        public FrozenContentMigrationRegistry BuildAndFreeze()
        {
            if (IsFrozen)
            {
                throw new ContentMigrationException(
                    ContentMigrationError.Frozen, "The migration registry was already frozen.");
            }
            // The frozen registry copies the step dictionary, so the builder and the registry do
            // not share it.
            IsFrozen = true;
            return new FrozenContentMigrationRegistry(_steps);
        }
    }

    public sealed class FrozenContentMigrationRegistry
    {
        private readonly Dictionary<ContentMigrationKey, ContentMigrationStep> _steps;

        internal FrozenContentMigrationRegistry(
            Dictionary<ContentMigrationKey, ContentMigrationStep> steps)
        {
            _steps = new Dictionary<ContentMigrationKey, ContentMigrationStep>(steps);
        }

        public bool CanMigrate(ContentKind kind, ushort fromVersion, ushort toVersion)
        {
            // Equal versions need no steps and report true; e.g. going from 2 to 4 needs the steps
            // that start at 2 and 3.
            if (fromVersion > toVersion) return false;
            // The loop variable stays below toVersion, which is at most ushort.MaxValue, so the
            // increment cannot wrap.
            for (ushort version = fromVersion; version < toVersion; version++)
            {
                if (!_steps.ContainsKey(new ContentMigrationKey(kind, version))) return false;
            }
            return true;
        }

        /// <summary>
        /// Atomically executes every adjacent step. The caller supplies an immutable source
        /// payload; partial transformations are never returned after a failure.
        /// </summary>
        public byte[] Migrate(
            ContentKind kind,
            ushort fromVersion,
            ushort toVersion,
            byte[] payload)
        {
            if (payload == null)
            {
                throw new ContentMigrationException(
                    ContentMigrationError.InvalidPayload, "Migration payload cannot be null.");
            }
            if (fromVersion > toVersion)
            {
                throw new ContentMigrationException(
                    ContentMigrationError.DowngradeNotSupported,
                    "Content schema downgrades are not supported.");
            }
            // The first step works on a clone, so a transform that mutates its input cannot alter
            // the caller's array; later steps get the previous step's output directly.
            byte[] current = (byte[])payload.Clone();
            for (ushort version = fromVersion; version < toVersion; version++)
            {
                // Steps are looked up as the loop advances, so a gap is only found after the
                // earlier steps have run; their output is dropped when the exception is thrown.
                if (!_steps.TryGetValue(new ContentMigrationKey(kind, version), out var step))
                {
                    throw new ContentMigrationException(
                        ContentMigrationError.MissingStep,
                        $"Missing migration {kind} v{version}->v{version + 1}.");
                }
                try
                {
                    current = step.Apply(current);
                }
                catch (Exception exception)
                {
                    throw new ContentMigrationException(
                        ContentMigrationError.TransformFailed,
                        $"Migration {kind} v{version}->v{version + 1} failed.", exception);
                }
                // A step that returns null stops the chain instead of passing null to the next
                // step.
                if (current == null)
                {
                    throw new ContentMigrationException(
                        ContentMigrationError.InvalidPayload,
                        $"Migration {kind} v{version}->v{version + 1} returned a null payload.");
                }
            }
            // When fromVersion equals toVersion, no step runs and the clone is returned.
            return current;
        }
    }
}
