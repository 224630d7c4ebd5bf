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
        KeysRemoved
    }
}
