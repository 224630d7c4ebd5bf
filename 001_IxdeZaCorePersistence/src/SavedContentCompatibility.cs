namespace IxdeZa.Core.Persistence
{
    public enum SavedContentCompatibility
    {
        /// <summary>
        /// Unknown is zero, so a default value is never Match.
        /// </summary>
        Unknown,
        Match,
        ContentChanged,
        MappingChanged,
        PackChanged,
        KeysAdded,
        KeysRemoved,

        // Names the Bootstrap's save checks use for the members above.
        None = Unknown,
        Compatible = Match,
        BreakingSchema = MappingChanged,
        DifferentCatalog = PackChanged,
        MissingContent = KeysRemoved,
        RemovedRequiredContent = KeysRemoved,

        // Names the world catalog uses: newer or changed content only warns; a changed mapping
        // or removed content blocks loading.
        NewerAddressable = KeysAdded,
        SameVersionStructural = ContentChanged,
        SameVersionChangedAddresses = MappingChanged,
        CurrentMissingOrUnsupported = KeysRemoved
    }
}
