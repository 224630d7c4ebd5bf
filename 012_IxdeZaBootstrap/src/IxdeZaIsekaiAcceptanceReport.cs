/*
 * Defines the acceptance-report records and a strict gate that a JSON report must pass before it
 * is turned into them. TryValidateJson first checks the raw text: it must be non-empty, wrapped in
 * braces and within size. It then parses the text into a Newtonsoft JObject, rejecting duplicate
 * keys, and checks the schema string. Next, every name in the top-level, mastery and formula field
 * lists must be present, and the array sizes must be within their caps. Only then does Unity's
 * JsonUtility map the same text onto IxdeZaIsekaiAcceptanceReport. After that mapping, the schema,
 * non-null collections and non-null elements are checked again, and report is nulled on any such
 * failure.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace IxdeZa.Bootstrap
{
    /// <summary>
    /// One mastery record in a report. TryValidateJson requires each of these seven fields by name
    /// in every masteryProofs element.
    /// </summary>
    [Serializable]
    public sealed class IxdeZaIsekaiMasteryAcceptanceProof
    {
        public uint masteryHandle;
        public long experience;
        public int level;
        public ulong evidenceId;
        public string evidenceStatus = string.Empty;
        public long awardedExperience;
        public int noveltyPermille;
    }

    /// <summary>
    /// One formula record in a report. Each of its fields must be present in every formulaProofs
    /// element, and its committed handle array is capped at 64 entries.
    /// </summary>
    [Serializable]
    public sealed class IxdeZaIsekaiFormulaAcceptanceProof
    {
        public ulong formulaId;
        public uint revision;
        public string sourceHash = string.Empty;
        public string compiledHash = string.Empty;
        public int occupiedCells;
        public string diagnosticStatus = string.Empty;
        public int complexityUsed;
        public int complexityMaximum;
        public int potencyUsed;
        public int potencyMaximum;
        public int reachUsed;
        public int reachMaximum;
        public int energyCost;
        public int cooldownTicks;
        public int loadoutSlot;
        public ulong cooldownReadyTick;
        public uint[] committedEffectHandles = Array.Empty<uint>();
    }

    [Serializable]
    public sealed class IxdeZaIsekaiAcceptanceReport
    {
        /// <summary>
        /// The default must stay equal to IxdeZaIsekaiAcceptanceReportSchema.CurrentSchema. A
        /// report written with any other value fails both schema checks in TryValidateJson.
        /// </summary>
        public string schema = "ixdeza.isekai-capability-acceptance.v7";
        public bool success;
        public bool complete;
        public string role;
        public string failure;
        public string timestampUtc;
        public int processId;
        public int port;
        public double durationTargetSeconds;
        public double elapsedSeconds;
        public string packId;
        public string packSetHash;
        public ulong actorId;
        public int acceptedSessions;
        public bool reconnected;
        public bool resumeActorPreserved;
        public bool resourcesCollected;
        public int weakenActionsAccepted;
        public bool craftAccepted;
        public bool turnInAccepted;
        public bool techniqueAccepted;
        public bool bondAccepted;
        public bool meditationAccepted;
        public bool emberBoltAccepted;
        public bool frostBindAccepted;
        public bool stoneSkinAccepted;
        public bool healingLightAccepted;
        public bool windStepAccepted;
        public bool frostBindObserved;
        public bool projectileDamageObserved;
        public bool healingObserved;
        public bool stoneSkinBeforeReconnect;
        public bool stoneSkinAfterReconnect;
        public bool persistentCooldownRetained;
        public float windStepDistance;
        public uint inventoryRevision;
        public uint progressionRevision;
        public uint preReconnectAbilityRevision;
        public uint postReconnectAbilityRevision;
        public uint preReconnectInventoryRevision;
        public uint preReconnectProgressionRevision;
        public int mana;
        public int health;
        /// <summary>
        /// Field names are matched by ordinal, case-sensitive comparison against TopLevelFields.
        /// Renaming any field here without renaming its list entry makes every report fail
        /// validation.
        /// </summary>
        public int minimumObservedHealth = 100;
        public int bambooPlankQuantity;
        public int paperWallQuantity;
        public int spiritStoneQuantity;
        public int guildWardQuantity;
        public string questStatus;
        public bool techniqueUnlocked;
        public int guildReputation;
        public int forestSpriteBondAffinity;
        public int forestSpriteCorruption;
        public int forestSpriteRevision;
        public string forestSpriteResolution;
        public bool forestSpriteBondEligible;
        public bool clientAValidated;
        public bool clientBValidated;
        /// <summary>
        /// These four arrays are among the fields re-checked for null after JsonUtility has mapped
        /// the text.
        /// </summary>
        public IxdeZaIsekaiMasteryAcceptanceProof[] masteryProofs =
            Array.Empty<IxdeZaIsekaiMasteryAcceptanceProof>();
        public uint[] knowledgeHandles = Array.Empty<uint>();
        public uint[] titleHandles = Array.Empty<uint>();
        public IxdeZaIsekaiFormulaAcceptanceProof[] formulaProofs =
            Array.Empty<IxdeZaIsekaiFormulaAcceptanceProof>();
        public ulong saveGeneration;
        public ulong restoredSaveGeneration;
        public bool restoredFromSave;
        public bool m7Resolved;
        public bool formulaCastAccepted;
        public bool swordEvidenceAccepted;
        public bool cropEvidenceAccepted;
        public bool marketTradeAccepted;
        public bool gatheringYieldAccepted;
        public bool craftingAccepted;
        public bool slimeDefeated;
        public bool catReturned;
        public bool settlementTravelProven;
        public bool tradeRouteTransactionAccepted;
        public bool escortMissionCompleted;
        public bool discoveryProven;
        public bool regionalEliteDefeated;
        public bool bowActionProven;
        public bool dungeonInstanceFormed;
        public bool dungeonBossDefeated;
        public bool atomicRewardRetained;
        public bool fairCollapseTelegraphed;
        public bool dungeonExtracted;
        public bool instanceCleanedUp;
        public bool regionalTiersSimulated;
        public bool exploitSuiteEnforced;
        public bool onboardingProgressionProven;
        public bool economyBounded;
        public bool worldStateConverged;
        public bool foreignSourceVisible = true;
    }

    /// <summary>
    /// Strictly validates the acceptance-owned wire contract before Unity's
    /// intentionally lenient JSON mapper is allowed to default absent fields.
    /// </summary>
    public static class IxdeZaIsekaiAcceptanceReportSchema
    {
        /// <summary>
        /// Compared ordinally twice: once on the parsed JObject and once on the mapped report.
        /// </summary>
        public const string CurrentSchema = "ixdeza.isekai-capability-acceptance.v7";

        /// <summary>
        /// The caps apply to the JSON array lengths before mapping. The committed-effect cap is
        /// checked again on the mapped objects.
        /// </summary>
        private const int MaximumMasteryProofs = 32;
        private const int MaximumUnlockHandles = 256;
        private const int MaximumFormulaProofs = 16;
        private const int MaximumCommittedEffectHandles = 64;
        /// <summary>
        /// 1024 × 1024 = 1,048,576 characters, measured after trimming.
        /// </summary>
        private const int MaximumJsonCharacters = 1024 * 1024;

        /// <summary>
        /// Only presence is checked for these names. Properties not in the list are neither
        /// required nor rejected. A report field left out of this list is not required to appear in
        /// the JSON.
        /// </summary>
        private static readonly IReadOnlyList<string> TopLevelFields = Array.AsReadOnly(new[]
        {
            "schema", "success", "complete", "role", "failure", "timestampUtc", "processId", "port",
            "durationTargetSeconds", "elapsedSeconds", "packId", "packSetHash", "actorId",
            "acceptedSessions", "reconnected", "resumeActorPreserved", "resourcesCollected",
            "weakenActionsAccepted", "craftAccepted", "turnInAccepted", "techniqueAccepted",
            "bondAccepted", "meditationAccepted", "emberBoltAccepted", "frostBindAccepted",
            "stoneSkinAccepted", "healingLightAccepted", "windStepAccepted", "frostBindObserved",
            "projectileDamageObserved", "healingObserved", "stoneSkinBeforeReconnect",
            "stoneSkinAfterReconnect", "persistentCooldownRetained", "windStepDistance",
            "inventoryRevision", "progressionRevision", "preReconnectAbilityRevision",
            "postReconnectAbilityRevision", "preReconnectInventoryRevision", "preReconnectProgressionRevision",
            "mana", "health", "minimumObservedHealth", "bambooPlankQuantity", "paperWallQuantity",
            "spiritStoneQuantity", "guildWardQuantity", "questStatus", "techniqueUnlocked",
            "guildReputation", "forestSpriteBondAffinity", "forestSpriteCorruption", "forestSpriteRevision",
            "forestSpriteResolution", "forestSpriteBondEligible", "clientAValidated", "clientBValidated",
            "masteryProofs", "knowledgeHandles", "titleHandles", "formulaProofs", "saveGeneration",
            "restoredSaveGeneration", "restoredFromSave", "foreignSourceVisible", "m7Resolved",
            "formulaCastAccepted", "swordEvidenceAccepted", "cropEvidenceAccepted", "marketTradeAccepted",
            "gatheringYieldAccepted", "craftingAccepted", "slimeDefeated", "catReturned",
            "settlementTravelProven", "tradeRouteTransactionAccepted", "escortMissionCompleted",
            "discoveryProven", "regionalEliteDefeated", "bowActionProven", "dungeonInstanceFormed",
            "dungeonBossDefeated", "atomicRewardRetained", "fairCollapseTelegraphed", "dungeonExtracted",
            "instanceCleanedUp", "regionalTiersSimulated", "exploitSuiteEnforced",
            "onboardingProgressionProven", "economyBounded", "worldStateConverged"
        });

        private static readonly IReadOnlyList<string> MasteryFields = Array.AsReadOnly(new[]
        {
            "masteryHandle", "experience", "level", "evidenceId", "evidenceStatus",
            "awardedExperience", "noveltyPermille"
        });

        private static readonly IReadOnlyList<string> FormulaFields = Array.AsReadOnly(new[]
        {
            "formulaId", "revision", "sourceHash", "compiledHash", "occupiedCells", "diagnosticStatus",
            "complexityUsed", "complexityMaximum", "potencyUsed", "potencyMaximum", "reachUsed",
            "reachMaximum", "energyCost", "cooldownTicks", "loadoutSlot", "cooldownReadyTick",
            "committedEffectHandles"
        });

        /// <summary>
        /// Exposes the same read-only lists used by the checks, so callers see exactly what
        /// TryValidateJson demands.
        /// </summary>
        public static IReadOnlyList<string> RequiredTopLevelFields => TopLevelFields;
        public static IReadOnlyList<string> RequiredMasteryProofFields => MasteryFields;
        public static IReadOnlyList<string> RequiredFormulaProofFields => FormulaFields;

        /// <summary>
        /// Checks every classified field and every array-element field
        /// before deserialization. This intentionally rejects older reports:
        /// defaulted booleans and collections corrupt claim evidence rather
        /// than merely leaving it incomplete.
        /// </summary>
        public static bool TryValidateJson(string json, out IxdeZaIsekaiAcceptanceReport report,
            out string failure)
        {
            // Both outputs are set at entry, so every early return leaves report null and failure
            // filled in.
            report = null;
            failure = string.Empty;
            if (string.IsNullOrWhiteSpace(json))
            {
                failure = "Acceptance report JSON is empty.";
                return false;
            }
            string document = json.Trim();
            // This cheap brace check comes before the size check and the full parse. Text that is
            // not a single object is turned away without building a token tree.
            if (document.Length < 2 || document[0] != '{' || document[document.Length - 1] != '}')
            {
                failure = "Acceptance report JSON is malformed.";
                return false;
            }
            if (document.Length > MaximumJsonCharacters)
            {
                failure = "Acceptance report JSON exceeds the maximum supported size.";
                return false;
            }

            JObject root;
            try
            {
                // Duplicate property names raise an error instead of silently keeping one value,
                // so a report cannot carry two conflicting claims under one key. Comments are
                // skipped.
                root = JToken.Parse(document, new JsonLoadSettings
                {
                    CommentHandling = CommentHandling.Ignore,
                    DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error,
                    LineInfoHandling = LineInfoHandling.Ignore
                }) as JObject;
            }
            catch (JsonException exception)
            {
                failure = "Acceptance report JSON is malformed: " + exception.Message;
                return false;
            }
            if (root == null)
            {
                failure = "Acceptance report JSON root must be an object.";
                return false;
            }
            // A missing or null schema casts to null and fails here. The schema is checked before
            // the field list, so an older report gets the schema message rather than a
            // missing-field one.
            if (!string.Equals((string)root["schema"], CurrentSchema, StringComparison.Ordinal))
            {
                failure = "Acceptance report schema must be " + CurrentSchema + ".";
                return false;
            }
            if (!HasRequiredProperties(root, TopLevelFields, "root", out failure))
            {
                return false;
            }

            // The as-casts give null both when a property holds JSON null and when it holds a
            // non-array value, so both cases fail with the same message.
            var masteryValue = root["masteryProofs"] as JArray;
            var knowledgeValue = root["knowledgeHandles"] as JArray;
            var titleValue = root["titleHandles"] as JArray;
            var formulaValue = root["formulaProofs"] as JArray;
            if (masteryValue == null || knowledgeValue == null || titleValue == null || formulaValue == null)
            {
                failure = "Acceptance report proof and unlock fields must be arrays.";
                return false;
            }
            if (masteryValue.Count > MaximumMasteryProofs)
            {
                failure = "Acceptance report masteryProofs exceeds the maximum supported count.";
                return false;
            }
            if (knowledgeValue.Count > MaximumUnlockHandles)
            {
                failure = "Acceptance report knowledgeHandles exceeds the maximum supported count.";
                return false;
            }
            if (titleValue.Count > MaximumUnlockHandles)
            {
                failure = "Acceptance report titleHandles exceeds the maximum supported count.";
                return false;
            }
            if (formulaValue.Count > MaximumFormulaProofs)
            {
                failure = "Acceptance report formulaProofs exceeds the maximum supported count.";
                return false;
            }

            // Arrays are checked element-by-element. An empty array can thus
            // neither satisfy nor be mistaken for enumerated proof.
            for (int index = 0; index < masteryValue.Count; index++)
            {
                // A non-object element skips HasRequiredProperties. failure still holds the empty
                // string left by the root check, so the generic invalid-record message fills it
                // in.
                var value = masteryValue[index] as JObject;
                if (value == null || !HasRequiredProperties(value, MasteryFields,
                    "masteryProofs[" + index.ToString() + "]", out failure))
                {
                    if (string.IsNullOrEmpty(failure))
                    {
                        failure = "Acceptance report masteryProofs contains an invalid record.";
                    }
                    return false;
                }
            }
            for (int index = 0; index < formulaValue.Count; index++)
            {
                var value = formulaValue[index] as JObject;
                if (value == null || !HasRequiredProperties(value, FormulaFields,
                    "formulaProofs[" + index.ToString() + "]", out failure))
                {
                    if (string.IsNullOrEmpty(failure))
                    {
                        failure = "Acceptance report formulaProofs contains an invalid record.";
                    }
                    return false;
                }
                // Presence was checked above, but only this cast proves the value is an array and
                // not null, a number or an object.
                var handles = value["committedEffectHandles"] as JArray;
                if (handles == null)
                {
                    failure = "Acceptance report committedEffectHandles must be an array.";
                    return false;
                }
                if (handles.Count > MaximumCommittedEffectHandles)
                {
                    failure = "Acceptance report committedEffectHandles exceeds the maximum supported count.";
                    return false;
                }
            }

            try
            {
                // The same trimmed text that passed the structural checks is mapped again here.
                // Any exception from the mapper becomes a malformed-report failure rather than
                // escaping to the caller.
                report = JsonUtility.FromJson<IxdeZaIsekaiAcceptanceReport>(document);
            }
            catch (Exception exception)
            {
                failure = "Acceptance report JSON is malformed: " + exception.Message;
                return false;
            }
            if (report == null)
            {
                failure = "Acceptance report JSON did not produce a report.";
                return false;
            }
            // From this point report has been assigned. Each failure below resets it to null, so
            // callers never receive an object that failed a later check.
            if (!string.Equals(report.schema, CurrentSchema, StringComparison.Ordinal))
            {
                failure = "Acceptance report schema must be " + CurrentSchema + ".";
                report = null;
                return false;
            }
            if (report.masteryProofs == null || report.knowledgeHandles == null
                || report.titleHandles == null || report.formulaProofs == null)
            {
                failure = "Acceptance report proof and unlock collections cannot be null.";
                report = null;
                return false;
            }
            // Knowledge and title handle arrays hold plain numbers, so only the two record arrays
            // need a per-element null check.
            for (int index = 0; index < report.masteryProofs.Length; index++)
            {
                if (report.masteryProofs[index] == null)
                {
                    failure = "Acceptance report masteryProofs contains a null record.";
                    report = null;
                    return false;
                }
            }
            for (int index = 0; index < report.formulaProofs.Length; index++)
            {
                var formula = report.formulaProofs[index];
                if (formula == null || formula.committedEffectHandles == null)
                {
                    failure = "Acceptance report formulaProofs contains an incomplete record.";
                    report = null;
                    return false;
                }
                // Repeats the 64-entry cap on the mapped arrays, matching the limit applied to the
                // JSON arrays before mapping.
                if (formula.committedEffectHandles.Length > MaximumCommittedEffectHandles)
                {
                    failure = "Acceptance report committedEffectHandles exceeds the maximum supported count.";
                    report = null;
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Walks the list in order and reports the first missing name with its context, for example
        /// "masteryProofs[2]". A property whose value is JSON null still counts as present. On
        /// success failure is set to empty, and the mastery and formula loops rely on that.
        /// </summary>
        private static bool HasRequiredProperties(JObject value, IReadOnlyList<string> fields,
            string context, out string failure)
        {
            for (int index = 0; index < fields.Count; index++)
            {
                string field = fields[index];
                if (value.Property(field, StringComparison.Ordinal) == null)
                {
                    failure = "Acceptance report field '" + field + "' is missing from " + context + ".";
                    return false;
                }
            }
            failure = string.Empty;
            return true;
        }
    }
}
