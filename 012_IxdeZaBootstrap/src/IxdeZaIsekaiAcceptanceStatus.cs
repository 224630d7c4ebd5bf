/*
 * A FishNet broadcast that carries one acceptance probe's results as a single flat value. It holds
 * the probe's kind, sequence and role, an overall success flag with a message, and the pack
 * identity. It then records per-feature accepted or observed flags, and revision counters taken
 * before and after a reconnect. It ends with health, mana, item quantities, quest status and the
 * bond state of one companion.
 */
using FishNet.Broadcast;

namespace IxdeZa.Bootstrap
{
    /// <summary>
    /// A probe message; its fields are written and read in this order by the generated serializers
    /// (FishNet.Generated.cs).
    /// </summary>
    public struct IxdeZaIsekaiAcceptanceStatus : IBroadcast
    {
        /// <summary>
        /// Because the generated serializers write and read these fields by position, adding,
        /// removing or reordering any field here must be matched in both serializers, or every
        /// later field is misread.
        /// </summary>
        public byte Kind;
        public uint Sequence;
        public string Role;
        public bool Success;
        public string Message;
        public string PackId;
        public string PackSetHash;
        public ulong ActorId;
        public int AcceptedSessions;
        public bool Reconnected;
        public bool ResumeActorPreserved;
        public bool ResourcesCollected;
        public int WeakenActionsAccepted;
        public bool CraftAccepted;
        public bool TurnInAccepted;
        public bool TechniqueAccepted;
        public bool BondAccepted;
        public bool MeditationAccepted;
        public bool EmberBoltAccepted;
        public bool FrostBindAccepted;
        public bool StoneSkinAccepted;
        public bool HealingLightAccepted;
        public bool WindStepAccepted;
        public bool FrostBindObserved;
        public bool ProjectileDamageObserved;
        public bool HealingObserved;
        public bool StoneSkinBeforeReconnect;
        public bool StoneSkinAfterReconnect;
        public bool PersistentCooldownRetained;
        /// <summary>
        /// This is the only floating-point field in the message.
        /// </summary>
        public float WindStepDistance;
        public uint InventoryRevision;
        public uint ProgressionRevision;
        public uint PreReconnectAbilityRevision;
        public uint PostReconnectAbilityRevision;
        public uint PreReconnectInventoryRevision;
        public uint PreReconnectProgressionRevision;
        public int Mana;
        public int Health;
        public int MinimumObservedHealth;
        public int BambooPlankQuantity;
        public int PaperWallQuantity;
        public int SpiritStoneQuantity;
        public int GuildWardQuantity;
        /// <summary>
        /// QuestStatus and ForestSpriteResolution are sent as raw bytes, so the receiver must share
        /// the encoding of whatever enum they come from.
        /// </summary>
        public byte QuestStatus;
        public bool TechniqueUnlocked;
        public int GuildReputation;
        public int ForestSpriteBondAffinity;
        public int ForestSpriteCorruption;
        public int ForestSpriteRevision;
        public byte ForestSpriteResolution;
        public bool ForestSpriteBondEligible;
    }
}
