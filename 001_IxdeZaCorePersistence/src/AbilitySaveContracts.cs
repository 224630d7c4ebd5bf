/*
 * Ability save contract values: the persistence scope, decode failures, and reasons a decoded save
 * cannot match the loaded content.
 */
namespace IxdeZa.Core.Persistence
{
    public enum AbilityPersistenceScope : byte
    {
        Reconnect = 1,
        Save = 2,
        /// <summary>
        /// ActiveWorld and Full both equal Save (2), so no check can tell the three apart.
        /// </summary>
        ActiveWorld = Save,
        Full = Save
    }

    public enum AbilitySaveError
    {
        InvalidFormat,
        UnsupportedSchema,
        ChecksumMismatch,
        LimitExceeded,
        IncompatibleContent
    }

    public enum AbilitySaveCompatibilityError
    {
        None,
        UnsupportedSchema,
        InvalidScope,
        GamePackMismatch,
        GamePackVersionMismatch,
        PackSetMismatch,
        MappingMismatch,
        ContentMismatch,
        MissingDefinitions,
        InvalidContentHandle,
        PersistencePolicyMismatch,
        RuntimeBoundsViolation
    }

}
