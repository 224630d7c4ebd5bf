/*
 * A serializable, field-only record of one network probe run, with pass/fail flags, descriptive
 * strings, two actor ids, a final revision and content key, and per-kind response counters. It
 * holds no logic and checks no rules between its fields, so whatever code fills it decides what
 * each flag means and which combinations are consistent. `[Serializable]` with public fields lets
 * field-based serializers read and write every member directly.
 */
using System;

namespace IxdeZa.Bootstrap
{
    /// <summary>
    /// Durable completion record shared by one deliberate host run and one
    /// explicit headless confirmation. It intentionally contains no host ip,
    /// account token, profile path, or arbitrary asset path.
    /// </summary>
    [Serializable]
    public sealed class IxdeZaDoorNetworkProbeReport
    {
        public bool complete;
        public bool success;
        public bool lateJoinSnapshot;
        public bool observerDelta;
        public bool staleRace;
        public bool reconnected;
        public bool reconnectSnapshot;
        public bool osInputReady;
        public bool osInputObserved;
        public bool osInputApplicationFocused;
        public bool promptOpenVisible;
        public bool promptCloseVisible;
        public bool acceptedFeedbackVisible;
        public bool duplicateDispatchPrevented;
        public bool attachmentReservationChecked;
        public bool attachmentReservationClear;
        public bool attachmentReservationOccupied;
        public bool attachmentPreparedUnknown;
        public bool attachmentDropOccupied;
        public bool attachmentDropAboveOccupied;
        public bool attachmentDropCleared;
        public bool attachmentCreatureOccupied;
        public bool attachmentCreatureMismatchUnknown;
        public bool attachmentAbilityProjectileUnknownActive;
        public bool attachmentAbilityProjectileClearRetired;
        public bool attachmentUnmappedAbilityActorUnknown;
        /// <summary>
        /// Strings stay null until assigned, so readers must handle null as well as empty.
        /// </summary>
        public string role;
        public string pack;
        public string failure;
        public string inputMode;
        public string closedScreenshot;
        public string openScreenshot;
        public string attachmentReservationDiagnostic;
        public ulong actor;
        public ulong otherActor;
        public uint finalRevision;
        public string finalContentKey;
        /// <summary>
        /// Counters start at zero and are signed, so no sign or ordering rule between them is
        /// enforced here.
        /// </summary>
        public int acceptedRaceResponses;
        public int conflictRaceResponses;
        public int commandResponses;
        public int snapshotResponses;
        public int deltaResponses;
    }
}
