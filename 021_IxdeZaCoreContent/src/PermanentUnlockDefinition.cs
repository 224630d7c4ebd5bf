/*
 * Defines a permanent unlock by key and kind, and accepts only the Knowledge and Title kinds. Any
 * other PermanentUnlockKind value, including an undefined number cast to the enum, throws in the
 * constructor.
 */
using System;

namespace IxdeZa.Core.Content
{
    /// <summary>Non-elemental permanent unlock defined by data.</summary>
    public sealed class PermanentUnlockDefinition
    {
        /// <summary>Constructs non-elemental permanent unlock.</summary>
        public PermanentUnlockDefinition(ContentKey key, PermanentUnlockKind kind)
        {
            if (!key.IsValid)
                throw new ArgumentException("Unlock key must be valid.", nameof(key));
            if (kind != PermanentUnlockKind.Knowledge && kind != PermanentUnlockKind.Title)
                throw new ArgumentOutOfRangeException(nameof(kind));

            Key = key;
            Kind = kind;
        }

        /// <summary>Stable catalog key.</summary>
        public ContentKey Key { get; }

        /// <summary>Identity namespace.</summary>
        public PermanentUnlockKind Kind { get; }
    }
}
