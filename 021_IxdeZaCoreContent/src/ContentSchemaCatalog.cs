using System;
using System.Collections.Generic;

namespace IxdeZa.Core.Content
{
    /// <summary>
    /// Catalog of the current schema version per content kind.
    /// </summary>
    public sealed class ContentSchemaCatalog
    {
        /// <summary>
        /// Holds at most one current version per kind, and never stores Unknown or version 0.
        /// </summary>
        private readonly Dictionary<ContentKind, ushort> _currentVersions =
            new Dictionary<ContentKind, ushort>();

        public void Register(ContentKind kind, ushort currentVersion)
        {
            if (kind == ContentKind.Unknown) throw new ArgumentOutOfRangeException(nameof(kind));
            if (currentVersion == 0) throw new ArgumentOutOfRangeException(nameof(currentVersion));
            // A second registration throws instead of overwriting, so a kind's current version
            // cannot change once set.
            if (_currentVersions.ContainsKey(kind))
            {
                throw new InvalidOperationException(
                    $"A current schema is already registered for {kind}.");
            }
            _currentVersions.Add(kind, currentVersion);
        }

        public bool TryGetCurrentVersion(ContentKind kind, out ushort currentVersion)
            => _currentVersions.TryGetValue(kind, out currentVersion);

        public static ContentSchemaCatalog CreateVersionOneDefaults()
        {
            var catalog = new ContentSchemaCatalog();
            // Every kind except Unknown starts at version 1. GetValues lists an alias as its kind
            // again, so a kind already registered is skipped.
            foreach (ContentKind kind in Enum.GetValues(typeof(ContentKind)))
            {
                if (kind != ContentKind.Unknown && !catalog._currentVersions.ContainsKey(kind)) catalog.Register(kind, 1);
            }
            return catalog;
        }
    }
}
