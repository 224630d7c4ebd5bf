/*
 * Holds the outcome of one melee probe run as plain public fields, with no methods or validation,
 * so whatever fills it decides every value; any field left unset keeps the C# default of false,
 * zero or null.
 */
namespace IxdeZa.Bootstrap
{
    // Diagnostic report. Field names are serialized directly.
    [System.Serializable]
    public sealed class IxdeZaNetworkMeleeProbeReport
    {
        /// <summary>
        /// success and complete are independent flags, so a report can be complete yet
        /// unsuccessful.
        /// </summary>
        public bool success;
        public bool complete;
        public string role;
        /// <summary>
        /// failure stays null unless it is assigned.
        /// </summary>
        public string failure;
        public string timestampUtc;
        public int processId;
        public int port;
        public ulong actorId;
        public ulong targetId;
        public bool swordAccepted;
        public int swordDamage;
        public bool replayRejected;
        public bool secondSwordAccepted;
        public int secondSwordDamage;
        public bool maceAccepted;
        public int maceDamage;
        /// <summary>
        /// The target revision is an unsigned 32-bit value, recorded as a pair of first and final
        /// readings.
        /// </summary>
        public uint firstTargetRevision;
        public uint finalTargetRevision;
        public string inputMode;
        public bool osInputReady;
        public bool osInputObserved;
        public bool osInputApplicationFocused;
        public bool maceOsInputObserved;
        public bool maceOsSelectionObserved;
        public int maceHotbarKeyPresses;
        public int keyboardStateEvents;
        public int rawDigit2PressEvents;
        public int readinessInvalidations;
        public double elapsedSeconds;
        public int mouseDownFrames;
        public int mouseUpFrames;
        public int mouseStateEvents;
        public int mousePressedEvents;
        public int focusedMousePressedEvents;
        public string inputUpdateMode;
        public string mouseDevice;
        public string lastInputTarget;
        public bool gameplayInputSuppressed;
        public string clientPhase;
        public bool arrangedPosition;
        /// <summary>
        /// combatPosition is a Vector3 struct, so it is never null and reads as (0, 0, 0) until it
        /// is set.
        /// </summary>
        public UnityEngine.Vector3 combatPosition;
    }
}
