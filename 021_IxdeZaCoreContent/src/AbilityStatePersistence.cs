/*
 * Three byte persistence levels, 0 to 2. None, WorldSave and Serialized are aliases of these.
 */
namespace IxdeZa.Core.Content;

public enum AbilityStatePersistence : byte
{
    Transient = 0,
    Reconnect = 1,
    SaveAndReconnect = 2,
    None = Transient,
    WorldSave = SaveAndReconnect,
    Serialized = SaveAndReconnect,
}
