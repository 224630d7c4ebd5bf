/*
 * Turns each network message and record type of the game into a fixed, flat sequence of primitive
 * writes on a FishNet Writer, and registers those methods with GenericWriter<T> when Unity loads,
 * so the library can find a writer for each type. Top-level broadcast writers call nested record
 * writers and array helpers directly, and each array helper hands the array to Writer.WriteArray.
 * The array element types, and the shared uint[], ulong[] and byte[] writers, are registered in
 * the same startup method. No method branches on its input: every field is written on every call,
 * in declaration order, even when a boolean flag beside it says the field is not meaningful. Any
 * reader of these messages has to consume the same fields, with the same widths, in exactly this
 * order. The methods keep no state of their own; the only shared state is the delegate stored for
 * each type through SetWrite.
 */
namespace FishNet.Serializing.Generated
{
    using System;
    using System.Runtime.InteropServices;
    using UnityEngine;
    using global::FishNet;
    using global::FishNet.Managing;
    using global::FishNet.Connection;
    using global::FishNet.Authenticating;
    using global::FishNet.Object;
    using global::FishNet.Broadcast;
    using global::FishNet.Transporting;
    using global::FishNet.Serializing;
    using global::FishNet.Object.Prediction;
    #pragma warning disable 1591

    /// <summary>
    /// A static holder with one extension method per wire type plus the registration hook. Because
    /// each method takes `this Writer`, callers can write `writer.Write_…(value)`, and the methods
    /// here call one another as plain static calls. A nested record therefore has a single layout
    /// wherever it appears: the ability target, for example, is laid out the same inside commands,
    /// casts and effect events. Changing one of the nested writers changes every message that
    /// embeds it, so both ends have to be updated together.
    /// </summary>
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
    public static class GeneratedWriters___Internal
    {

        // Serializer methods initialization.
        [global::UnityEngine.RuntimeInitializeOnLoadMethodAttribute]
        private static void InitializeOnce()
        {
            // The entries from here through the equip result cover formula editing: the edit,
            // delete and equip commands, their results, the error enum, and the owner snapshot
            // that both result types embed in full.
            GenericWriter<global::IxdeZa.Integrations.FishNet.IxdeZaFormulaEditCommandBroadcast>.SetWrite(Write_IxdeZa_Integrations_FishNet_IxdeZaFormulaEditCommandBroadcast);
            GenericWriter<global::IxdeZa.Integrations.FishNet.IxdeZaFormulaCellWire>.SetWrite(Write_IxdeZa_Integrations_FishNet_IxdeZaFormulaCellWire);
            GenericWriter<global::IxdeZa.Integrations.FishNet.IxdeZaFormulaCellWire[]>.SetWrite(Write_IxdeZa_Integrations_FishNet_IxdeZaFormulaCellWire_Array);
            GenericWriter<global::IxdeZa.Integrations.FishNet.IxdeZaFormulaDeleteCommandBroadcast>.SetWrite(Write_IxdeZa_Integrations_FishNet_IxdeZaFormulaDeleteCommandBroadcast);
            GenericWriter<global::IxdeZa.Integrations.FishNet.IxdeZaFormulaEditResultBroadcast>.SetWrite(Write_IxdeZa_Integrations_FishNet_IxdeZaFormulaEditResultBroadcast);
            GenericWriter<global::IxdeZa.Core.Simulation.FormulaAuthorityError>.SetWrite(Write_IxdeZa_Core_Simulation_FormulaAuthorityError);
            GenericWriter<global::IxdeZa.Integrations.FishNet.IxdeZaFormulaOwnerSnapshotBroadcast>.SetWrite(Write_IxdeZa_Integrations_FishNet_IxdeZaFormulaOwnerSnapshotBroadcast);
            GenericWriter<global::IxdeZa.Integrations.FishNet.IxdeZaFormulaSourceSnapshotBroadcast>.SetWrite(Write_IxdeZa_Integrations_FishNet_IxdeZaFormulaSourceSnapshotBroadcast);
            GenericWriter<global::IxdeZa.Integrations.FishNet.IxdeZaFormulaSourceSnapshotBroadcast[]>.SetWrite(Write_IxdeZa_Integrations_FishNet_IxdeZaFormulaSourceSnapshotBroadcast_Array);
            GenericWriter<global::IxdeZa.Integrations.FishNet.IxdeZaFormulaEquipCommandBroadcast>.SetWrite(Write_IxdeZa_Integrations_FishNet_IxdeZaFormulaEquipCommandBroadcast);
            GenericWriter<global::IxdeZa.Integrations.FishNet.IxdeZaFormulaEquipResultBroadcast>.SetWrite(Write_IxdeZa_Integrations_FishNet_IxdeZaFormulaEquipResultBroadcast);
            // The ability entries cover the command, the target record shared by casts and
            // effects, the actor and target snapshots, and the event batch that nests decisions,
            // results and effect events.
            GenericWriter<global::IxdeZa.Integrations.FishNet.IxdeZaAbilityCommandBroadcast>.SetWrite(Write_IxdeZa_Integrations_FishNet_IxdeZaAbilityCommandBroadcast);
            GenericWriter<global::IxdeZa.Integrations.FishNet.IxdeZaAbilityTargetWire>.SetWrite(Write_IxdeZa_Integrations_FishNet_IxdeZaAbilityTargetWire);
            GenericWriter<global::IxdeZa.Integrations.FishNet.IxdeZaAbilityActorSnapshotBroadcast>.SetWrite(Write_IxdeZa_Integrations_FishNet_IxdeZaAbilityActorSnapshotBroadcast);
            GenericWriter<global::IxdeZa.Integrations.FishNet.IxdeZaAbilityActorSnapshotWire>.SetWrite(Write_IxdeZa_Integrations_FishNet_IxdeZaAbilityActorSnapshotWire);
            GenericWriter<global::IxdeZa.Integrations.FishNet.IxdeZaAbilityCastWire>.SetWrite(Write_IxdeZa_Integrations_FishNet_IxdeZaAbilityCastWire);
            GenericWriter<global::IxdeZa.Integrations.FishNet.IxdeZaAbilityResourceWire>.SetWrite(Write_IxdeZa_Integrations_FishNet_IxdeZaAbilityResourceWire);
            GenericWriter<global::IxdeZa.Integrations.FishNet.IxdeZaAbilityResourceWire[]>.SetWrite(Write_IxdeZa_Integrations_FishNet_IxdeZaAbilityResourceWire_Array);
            // A single uint[] writer serves every handle list in this class: unlocked abilities,
            // effect children, techniques, knowledge and titles. Registering it once is enough for
            // all of them.
            GenericWriter<uint[]>.SetWrite(Write_System_UInt32_Array);
            GenericWriter<global::IxdeZa.Integrations.FishNet.IxdeZaAbilityCooldownWire>.SetWrite(Write_IxdeZa_Integrations_FishNet_IxdeZaAbilityCooldownWire);
            GenericWriter<global::IxdeZa.Integrations.FishNet.IxdeZaAbilityCooldownWire[]>.SetWrite(Write_IxdeZa_Integrations_FishNet_IxdeZaAbilityCooldownWire_Array);
            GenericWriter<global::IxdeZa.Integrations.FishNet.IxdeZaAbilityStatusWire>.SetWrite(Write_IxdeZa_Integrations_FishNet_IxdeZaAbilityStatusWire);
            GenericWriter<global::IxdeZa.Integrations.FishNet.IxdeZaAbilityStatusWire[]>.SetWrite(Write_IxdeZa_Integrations_FishNet_IxdeZaAbilityStatusWire_Array);
            GenericWriter<global::IxdeZa.Integrations.FishNet.IxdeZaAbilityTargetSnapshotBroadcast>.SetWrite(Write_IxdeZa_Integrations_FishNet_IxdeZaAbilityTargetSnapshotBroadcast);
            GenericWriter<global::IxdeZa.Integrations.FishNet.IxdeZaAbilityTargetSnapshotWire>.SetWrite(Write_IxdeZa_Integrations_FishNet_IxdeZaAbilityTargetSnapshotWire);
            GenericWriter<global::IxdeZa.Integrations.FishNet.IxdeZaAbilityTargetSnapshotWire[]>.SetWrite(Write_IxdeZa_Integrations_FishNet_IxdeZaAbilityTargetSnapshotWire_Array);
            GenericWriter<global::IxdeZa.Integrations.FishNet.IxdeZaAbilityEventBatchBroadcast>.SetWrite(Write_IxdeZa_Integrations_FishNet_IxdeZaAbilityEventBatchBroadcast);
            GenericWriter<global::IxdeZa.Integrations.FishNet.IxdeZaAbilityDecisionWire>.SetWrite(Write_IxdeZa_Integrations_FishNet_IxdeZaAbilityDecisionWire);
            GenericWriter<global::IxdeZa.Integrations.FishNet.IxdeZaAbilityResultWire>.SetWrite(Write_IxdeZa_Integrations_FishNet_IxdeZaAbilityResultWire);
            GenericWriter<global::IxdeZa.Integrations.FishNet.IxdeZaAbilityEffectEventWire>.SetWrite(Write_IxdeZa_Integrations_FishNet_IxdeZaAbilityEffectEventWire);
            GenericWriter<global::IxdeZa.Integrations.FishNet.IxdeZaAbilityEffectEventWire[]>.SetWrite(Write_IxdeZa_Integrations_FishNet_IxdeZaAbilityEffectEventWire_Array);
            GenericWriter<global::IxdeZa.Integrations.FishNet.IxdeZaAbilityDecisionWire[]>.SetWrite(Write_IxdeZa_Integrations_FishNet_IxdeZaAbilityDecisionWire_Array);
            GenericWriter<global::IxdeZa.Integrations.FishNet.IxdeZaAbilityResultBroadcast>.SetWrite(Write_IxdeZa_Integrations_FishNet_IxdeZaAbilityResultBroadcast);
            // The creature and progression entries follow. The progression snapshot wire is reused
            // inside the attribute result, the creature interaction result and the owner action
            // result.
            GenericWriter<global::IxdeZa.Integrations.FishNet.IxdeZaCreatureInteractionCommandBroadcast>.SetWrite(Write_IxdeZa_Integrations_FishNet_IxdeZaCreatureInteractionCommandBroadcast);
            GenericWriter<global::IxdeZa.Integrations.FishNet.IxdeZaCreatureSnapshotBroadcast>.SetWrite(Write_IxdeZa_Integrations_FishNet_IxdeZaCreatureSnapshotBroadcast);
            GenericWriter<global::IxdeZa.Integrations.FishNet.IxdeZaCreatureSnapshotWire>.SetWrite(Write_IxdeZa_Integrations_FishNet_IxdeZaCreatureSnapshotWire);
            GenericWriter<global::IxdeZa.Integrations.FishNet.IxdeZaCreatureSnapshotWire[]>.SetWrite(Write_IxdeZa_Integrations_FishNet_IxdeZaCreatureSnapshotWire_Array);
            GenericWriter<global::IxdeZa.Integrations.FishNet.IxdeZaCreatureStateBroadcast>.SetWrite(Write_IxdeZa_Integrations_FishNet_IxdeZaCreatureStateBroadcast);
            GenericWriter<global::IxdeZa.Integrations.FishNet.IxdeZaProgressionSnapshotBroadcast>.SetWrite(Write_IxdeZa_Integrations_FishNet_IxdeZaProgressionSnapshotBroadcast);
            GenericWriter<global::IxdeZa.Integrations.FishNet.IxdeZaProgressionSnapshotWire>.SetWrite(Write_IxdeZa_Integrations_FishNet_IxdeZaProgressionSnapshotWire);
            GenericWriter<global::IxdeZa.Integrations.FishNet.IxdeZaQuestProgressWire>.SetWrite(Write_IxdeZa_Integrations_FishNet_IxdeZaQuestProgressWire);
            GenericWriter<global::IxdeZa.Integrations.FishNet.IxdeZaQuestProgressWire[]>.SetWrite(Write_IxdeZa_Integrations_FishNet_IxdeZaQuestProgressWire_Array);
            GenericWriter<global::IxdeZa.Integrations.FishNet.IxdeZaReputationWire>.SetWrite(Write_IxdeZa_Integrations_FishNet_IxdeZaReputationWire);
            GenericWriter<global::IxdeZa.Integrations.FishNet.IxdeZaReputationWire[]>.SetWrite(Write_IxdeZa_Integrations_FishNet_IxdeZaReputationWire_Array);
            GenericWriter<global::IxdeZa.Integrations.FishNet.IxdeZaBondWire>.SetWrite(Write_IxdeZa_Integrations_FishNet_IxdeZaBondWire);
            GenericWriter<global::IxdeZa.Integrations.FishNet.IxdeZaBondWire[]>.SetWrite(Write_IxdeZa_Integrations_FishNet_IxdeZaBondWire_Array);
            GenericWriter<global::IxdeZa.Integrations.FishNet.IxdeZaAttributeAllocationWire>.SetWrite(Write_IxdeZa_Integrations_FishNet_IxdeZaAttributeAllocationWire);
            GenericWriter<global::IxdeZa.Integrations.FishNet.IxdeZaAttributeAllocationWire[]>.SetWrite(Write_IxdeZa_Integrations_FishNet_IxdeZaAttributeAllocationWire_Array);
            GenericWriter<global::IxdeZa.Integrations.FishNet.IxdeZaMasteryWire>.SetWrite(Write_IxdeZa_Integrations_FishNet_IxdeZaMasteryWire);
            GenericWriter<global::IxdeZa.Integrations.FishNet.IxdeZaMasteryWire[]>.SetWrite(Write_IxdeZa_Integrations_FishNet_IxdeZaMasteryWire_Array);
            GenericWriter<global::IxdeZa.Integrations.FishNet.IxdeZaAttributeIntentWire>.SetWrite(Write_IxdeZa_Integrations_FishNet_IxdeZaAttributeIntentWire);
            GenericWriter<global::IxdeZa.Integrations.FishNet.IxdeZaAttributeResultWire>.SetWrite(Write_IxdeZa_Integrations_FishNet_IxdeZaAttributeResultWire);
            GenericWriter<global::IxdeZa.Integrations.FishNet.IxdeZaCreatureInteractionResultBroadcast>.SetWrite(Write_IxdeZa_Integrations_FishNet_IxdeZaCreatureInteractionResultBroadcast);
            GenericWriter<global::IxdeZa.Integrations.FishNet.IxdeZaOwnerActionCommandBroadcast>.SetWrite(Write_IxdeZa_Integrations_FishNet_IxdeZaOwnerActionCommandBroadcast);
            GenericWriter<global::IxdeZa.Integrations.FishNet.IxdeZaOwnerActionResultBroadcast>.SetWrite(Write_IxdeZa_Integrations_FishNet_IxdeZaOwnerActionResultBroadcast);
            // The inventory snapshot is registered as a broadcast but is also embedded whole
            // inside the owner action result. Its item stack element gets its own entry, and so
            // does the array of stacks.
            GenericWriter<global::IxdeZa.Integrations.FishNet.IxdeZaInventorySnapshotBroadcast>.SetWrite(Write_IxdeZa_Integrations_FishNet_IxdeZaInventorySnapshotBroadcast);
            GenericWriter<global::IxdeZa.Integrations.FishNet.IxdeZaItemStackWire>.SetWrite(Write_IxdeZa_Integrations_FishNet_IxdeZaItemStackWire);
            GenericWriter<global::IxdeZa.Integrations.FishNet.IxdeZaItemStackWire[]>.SetWrite(Write_IxdeZa_Integrations_FishNet_IxdeZaItemStackWire_Array);
            // The dimension-scoped entries all begin with the route scope record, so registering
            // DimensionRouteScopeWire alone also covers the admission message, which contains
            // nothing else.
            GenericWriter<global::IxdeZa.Integrations.FishNet.DimensionAdmissionBroadcast>.SetWrite(Write_IxdeZa_Integrations_FishNet_DimensionAdmissionBroadcast);
            GenericWriter<global::IxdeZa.Integrations.FishNet.DimensionRouteScopeWire>.SetWrite(Write_IxdeZa_Integrations_FishNet_DimensionRouteScopeWire);
            GenericWriter<global::IxdeZa.Integrations.FishNet.DimensionScopedVoxelCommandBroadcast>.SetWrite(Write_IxdeZa_Integrations_FishNet_DimensionScopedVoxelCommandBroadcast);
            GenericWriter<global::IxdeZa.Integrations.FishNet.DimensionScopedVoxelCommandResultBroadcast>.SetWrite(Write_IxdeZa_Integrations_FishNet_DimensionScopedVoxelCommandResultBroadcast);
            GenericWriter<global::IxdeZa.Integrations.FishNet.DimensionScopedVoxelDeltaBroadcast>.SetWrite(Write_IxdeZa_Integrations_FishNet_DimensionScopedVoxelDeltaBroadcast);
            GenericWriter<global::IxdeZa.Integrations.FishNet.IxdeZaVoxelWriteWire>.SetWrite(Write_IxdeZa_Integrations_FishNet_IxdeZaVoxelWriteWire);
            GenericWriter<global::IxdeZa.Integrations.FishNet.IxdeZaVoxelWriteWire[]>.SetWrite(Write_IxdeZa_Integrations_FishNet_IxdeZaVoxelWriteWire_Array);
            GenericWriter<global::IxdeZa.Integrations.FishNet.DimensionScopedChunkSnapshotRequestBroadcast>.SetWrite(Write_IxdeZa_Integrations_FishNet_DimensionScopedChunkSnapshotRequestBroadcast);
            GenericWriter<global::IxdeZa.Integrations.FishNet.DimensionScopedChunkSnapshotBroadcast>.SetWrite(Write_IxdeZa_Integrations_FishNet_DimensionScopedChunkSnapshotBroadcast);
            // A single byte[] writer carries both chunk payloads and the dungeon participant
            // status list.
            GenericWriter<byte[]>.SetWrite(Write_System_Byte_Array);
            GenericWriter<global::IxdeZa.Integrations.FishNet.IxdeZaDungeonSnapshotBroadcast>.SetWrite(Write_IxdeZa_Integrations_FishNet_IxdeZaDungeonSnapshotBroadcast);
            GenericWriter<global::IxdeZa.Integrations.FishNet.IxdeZaDungeonInstanceWire>.SetWrite(Write_IxdeZa_Integrations_FishNet_IxdeZaDungeonInstanceWire);
            // ulong[] is registered for the dungeon participant id list. It is the only ulong
            // array written in this class.
            GenericWriter<ulong[]>.SetWrite(Write_System_UInt64_Array);
            GenericWriter<global::IxdeZa.Integrations.FishNet.IxdeZaDungeonDeltaBroadcast>.SetWrite(Write_IxdeZa_Integrations_FishNet_IxdeZaDungeonDeltaBroadcast);
            // The handshake pair covers the client hello and the server response. Both carry a
            // resume token string.
            GenericWriter<global::IxdeZa.Integrations.FishNet.IxdeZaHelloBroadcast>.SetWrite(Write_IxdeZa_Integrations_FishNet_IxdeZaHelloBroadcast);
            GenericWriter<global::IxdeZa.Integrations.FishNet.IxdeZaHandshakeResponseBroadcast>.SetWrite(Write_IxdeZa_Integrations_FishNet_IxdeZaHandshakeResponseBroadcast);
            GenericWriter<global::IxdeZa.Integrations.FishNet.IxdeZaHitscanCommandBroadcast>.SetWrite(Write_IxdeZa_Integrations_FishNet_IxdeZaHitscanCommandBroadcast);
            GenericWriter<global::IxdeZa.Integrations.FishNet.IxdeZaHitscanResultBroadcast>.SetWrite(Write_IxdeZa_Integrations_FishNet_IxdeZaHitscanResultBroadcast);
            GenericWriter<global::IxdeZa.Integrations.FishNet.IxdeZaInventoryCommandBroadcast>.SetWrite(Write_IxdeZa_Integrations_FishNet_IxdeZaInventoryCommandBroadcast);
            GenericWriter<global::IxdeZa.Integrations.FishNet.IxdeZaInventoryCommandResultBroadcast>.SetWrite(Write_IxdeZa_Integrations_FishNet_IxdeZaInventoryCommandResultBroadcast);
            GenericWriter<global::IxdeZa.Integrations.FishNet.IxdeZaDroppedItemDeltaBroadcast>.SetWrite(Write_IxdeZa_Integrations_FishNet_IxdeZaDroppedItemDeltaBroadcast);
            GenericWriter<global::IxdeZa.Integrations.FishNet.IxdeZaDroppedItemWire>.SetWrite(Write_IxdeZa_Integrations_FishNet_IxdeZaDroppedItemWire);
            GenericWriter<global::IxdeZa.Integrations.FishNet.IxdeZaDroppedItemSnapshotRequestBroadcast>.SetWrite(Write_IxdeZa_Integrations_FishNet_IxdeZaDroppedItemSnapshotRequestBroadcast);
            GenericWriter<global::IxdeZa.Integrations.FishNet.IxdeZaDroppedItemSnapshotBroadcast>.SetWrite(Write_IxdeZa_Integrations_FishNet_IxdeZaDroppedItemSnapshotBroadcast);
            GenericWriter<global::IxdeZa.Integrations.FishNet.IxdeZaDroppedItemWire[]>.SetWrite(Write_IxdeZa_Integrations_FishNet_IxdeZaDroppedItemWire_Array);
            GenericWriter<global::IxdeZa.Integrations.FishNet.IxdeZaGatheringNodeSnapshotBroadcast>.SetWrite(Write_IxdeZa_Integrations_FishNet_IxdeZaGatheringNodeSnapshotBroadcast);
            GenericWriter<global::IxdeZa.Integrations.FishNet.IxdeZaGatheringNodeWire>.SetWrite(Write_IxdeZa_Integrations_FishNet_IxdeZaGatheringNodeWire);
            GenericWriter<global::IxdeZa.Integrations.FishNet.IxdeZaGatheringNodeWire[]>.SetWrite(Write_IxdeZa_Integrations_FishNet_IxdeZaGatheringNodeWire_Array);
            GenericWriter<global::IxdeZa.Integrations.FishNet.IxdeZaGatheringNodeDeltaBroadcast>.SetWrite(Write_IxdeZa_Integrations_FishNet_IxdeZaGatheringNodeDeltaBroadcast);
            GenericWriter<global::IxdeZa.Integrations.FishNet.IxdeZaGatheringInteractCommandBroadcast>.SetWrite(Write_IxdeZa_Integrations_FishNet_IxdeZaGatheringInteractCommandBroadcast);
            GenericWriter<global::IxdeZa.Integrations.FishNet.IxdeZaGatheringInteractResultBroadcast>.SetWrite(Write_IxdeZa_Integrations_FishNet_IxdeZaGatheringInteractResultBroadcast);
            // The market, commission, melee, soak, regional and surface-attachment entries follow.
            // Each command type sits next to its result type, and each snapshot sits next to its
            // record and array types.
            GenericWriter<global::IxdeZa.Integrations.FishNet.IxdeZaMarketSnapshotBroadcast>.SetWrite(Write_IxdeZa_Integrations_FishNet_IxdeZaMarketSnapshotBroadcast);
            GenericWriter<global::IxdeZa.Integrations.FishNet.IxdeZaMarketCommodityWire>.SetWrite(Write_IxdeZa_Integrations_FishNet_IxdeZaMarketCommodityWire);
            GenericWriter<global::IxdeZa.Integrations.FishNet.IxdeZaMarketCommodityWire[]>.SetWrite(Write_IxdeZa_Integrations_FishNet_IxdeZaMarketCommodityWire_Array);
            GenericWriter<global::IxdeZa.Integrations.FishNet.IxdeZaMarketTradeCommandBroadcast>.SetWrite(Write_IxdeZa_Integrations_FishNet_IxdeZaMarketTradeCommandBroadcast);
            GenericWriter<global::IxdeZa.Integrations.FishNet.IxdeZaMarketTradeResultBroadcast>.SetWrite(Write_IxdeZa_Integrations_FishNet_IxdeZaMarketTradeResultBroadcast);
            GenericWriter<global::IxdeZa.Integrations.FishNet.IxdeZaCommissionBoardSnapshotBroadcast>.SetWrite(Write_IxdeZa_Integrations_FishNet_IxdeZaCommissionBoardSnapshotBroadcast);
            GenericWriter<global::IxdeZa.Integrations.FishNet.IxdeZaCommissionSlotWire>.SetWrite(Write_IxdeZa_Integrations_FishNet_IxdeZaCommissionSlotWire);
            GenericWriter<global::IxdeZa.Integrations.FishNet.IxdeZaCommissionSlotWire[]>.SetWrite(Write_IxdeZa_Integrations_FishNet_IxdeZaCommissionSlotWire_Array);
            GenericWriter<global::IxdeZa.Integrations.FishNet.IxdeZaPlayerCommissionsSnapshotBroadcast>.SetWrite(Write_IxdeZa_Integrations_FishNet_IxdeZaPlayerCommissionsSnapshotBroadcast);
            GenericWriter<global::IxdeZa.Integrations.FishNet.IxdeZaActiveCommissionWire>.SetWrite(Write_IxdeZa_Integrations_FishNet_IxdeZaActiveCommissionWire);
            GenericWriter<global::IxdeZa.Integrations.FishNet.IxdeZaCommissionObjectiveWire>.SetWrite(Write_IxdeZa_Integrations_FishNet_IxdeZaCommissionObjectiveWire);
            GenericWriter<global::IxdeZa.Integrations.FishNet.IxdeZaCommissionObjectiveWire[]>.SetWrite(Write_IxdeZa_Integrations_FishNet_IxdeZaCommissionObjectiveWire_Array);
            GenericWriter<global::IxdeZa.Integrations.FishNet.IxdeZaCommissionRewardWire>.SetWrite(Write_IxdeZa_Integrations_FishNet_IxdeZaCommissionRewardWire);
            GenericWriter<global::IxdeZa.Integrations.FishNet.IxdeZaCommissionItemRewardWire>.SetWrite(Write_IxdeZa_Integrations_FishNet_IxdeZaCommissionItemRewardWire);
            GenericWriter<global::IxdeZa.Integrations.FishNet.IxdeZaCommissionItemRewardWire[]>.SetWrite(Write_IxdeZa_Integrations_FishNet_IxdeZaCommissionItemRewardWire_Array);
            GenericWriter<global::IxdeZa.Integrations.FishNet.IxdeZaActiveCommissionWire[]>.SetWrite(Write_IxdeZa_Integrations_FishNet_IxdeZaActiveCommissionWire_Array);
            GenericWriter<global::IxdeZa.Integrations.FishNet.IxdeZaCommissionActionCommandBroadcast>.SetWrite(Write_IxdeZa_Integrations_FishNet_IxdeZaCommissionActionCommandBroadcast);
            GenericWriter<global::IxdeZa.Integrations.FishNet.IxdeZaCommissionActionResultBroadcast>.SetWrite(Write_IxdeZa_Integrations_FishNet_IxdeZaCommissionActionResultBroadcast);
            GenericWriter<global::IxdeZa.Integrations.FishNet.IxdeZaMeleeCommandBroadcast>.SetWrite(Write_IxdeZa_Integrations_FishNet_IxdeZaMeleeCommandBroadcast);
            GenericWriter<global::IxdeZa.Integrations.FishNet.IxdeZaMeleeResultBroadcast>.SetWrite(Write_IxdeZa_Integrations_FishNet_IxdeZaMeleeResultBroadcast);
            GenericWriter<global::IxdeZa.Integrations.FishNet.IxdeZaSoakControlBroadcast>.SetWrite(Write_IxdeZa_Integrations_FishNet_IxdeZaSoakControlBroadcast);
            GenericWriter<global::IxdeZa.Integrations.FishNet.IxdeZaSoakStatusBroadcast>.SetWrite(Write_IxdeZa_Integrations_FishNet_IxdeZaSoakStatusBroadcast);
            // The escort wagon, faction front and elite boss records are registered both on their
            // own and through the regional bundle that embeds all three.
            GenericWriter<global::IxdeZa.Integrations.FishNet.IxdeZaEscortWagonSnapshotBroadcast>.SetWrite(Write_IxdeZa_Integrations_FishNet_IxdeZaEscortWagonSnapshotBroadcast);
            GenericWriter<global::IxdeZa.Integrations.FishNet.IxdeZaEscortWagonWire>.SetWrite(Write_IxdeZa_Integrations_FishNet_IxdeZaEscortWagonWire);
            GenericWriter<global::IxdeZa.Integrations.FishNet.IxdeZaEscortWagonDeltaBroadcast>.SetWrite(Write_IxdeZa_Integrations_FishNet_IxdeZaEscortWagonDeltaBroadcast);
            GenericWriter<global::IxdeZa.Integrations.FishNet.IxdeZaFactionFrontSnapshotBroadcast>.SetWrite(Write_IxdeZa_Integrations_FishNet_IxdeZaFactionFrontSnapshotBroadcast);
            GenericWriter<global::IxdeZa.Integrations.FishNet.IxdeZaFactionFrontWire>.SetWrite(Write_IxdeZa_Integrations_FishNet_IxdeZaFactionFrontWire);
            GenericWriter<global::IxdeZa.Integrations.FishNet.IxdeZaFactionFrontWire[]>.SetWrite(Write_IxdeZa_Integrations_FishNet_IxdeZaFactionFrontWire_Array);
            GenericWriter<global::IxdeZa.Integrations.FishNet.IxdeZaFactionFrontDeltaBroadcast>.SetWrite(Write_IxdeZa_Integrations_FishNet_IxdeZaFactionFrontDeltaBroadcast);
            GenericWriter<global::IxdeZa.Integrations.FishNet.IxdeZaEliteBossSnapshotBroadcast>.SetWrite(Write_IxdeZa_Integrations_FishNet_IxdeZaEliteBossSnapshotBroadcast);
            GenericWriter<global::IxdeZa.Integrations.FishNet.IxdeZaEliteBossWire>.SetWrite(Write_IxdeZa_Integrations_FishNet_IxdeZaEliteBossWire);
            GenericWriter<global::IxdeZa.Integrations.FishNet.IxdeZaMultiMarketSnapshotBroadcast>.SetWrite(Write_IxdeZa_Integrations_FishNet_IxdeZaMultiMarketSnapshotBroadcast);
            GenericWriter<global::IxdeZa.Integrations.FishNet.IxdeZaMarketSnapshotBroadcast[]>.SetWrite(Write_IxdeZa_Integrations_FishNet_IxdeZaMarketSnapshotBroadcast_Array);
            GenericWriter<global::IxdeZa.Integrations.FishNet.IxdeZaRegionalSnapshotBundleBroadcast>.SetWrite(Write_IxdeZa_Integrations_FishNet_IxdeZaRegionalSnapshotBundleBroadcast);
            GenericWriter<global::IxdeZa.Integrations.FishNet.IxdeZaRegionalRefreshCommandBroadcast>.SetWrite(Write_IxdeZa_Integrations_FishNet_IxdeZaRegionalRefreshCommandBroadcast);
            GenericWriter<global::IxdeZa.Integrations.FishNet.IxdeZaSurfaceAttachmentResultBroadcast>.SetWrite(Write_IxdeZa_Integrations_FishNet_IxdeZaSurfaceAttachmentResultBroadcast);
            GenericWriter<global::IxdeZa.Integrations.FishNet.IxdeZaSurfaceAttachmentSnapshotBroadcast>.SetWrite(Write_IxdeZa_Integrations_FishNet_IxdeZaSurfaceAttachmentSnapshotBroadcast);
            GenericWriter<global::IxdeZa.Integrations.FishNet.IxdeZaSurfaceAttachmentObserverWire>.SetWrite(Write_IxdeZa_Integrations_FishNet_IxdeZaSurfaceAttachmentObserverWire);
            GenericWriter<global::IxdeZa.Integrations.FishNet.IxdeZaSurfaceAttachmentObserverWire[]>.SetWrite(Write_IxdeZa_Integrations_FishNet_IxdeZaSurfaceAttachmentObserverWire_Array);
            GenericWriter<global::IxdeZa.Integrations.FishNet.IxdeZaSurfaceAttachmentSnapshotRequestBroadcast>.SetWrite(Write_IxdeZa_Integrations_FishNet_IxdeZaSurfaceAttachmentSnapshotRequestBroadcast);
            GenericWriter<global::IxdeZa.Integrations.FishNet.IxdeZaSurfaceAttachmentOwnerStateBroadcast>.SetWrite(Write_IxdeZa_Integrations_FishNet_IxdeZaSurfaceAttachmentOwnerStateBroadcast);
            GenericWriter<global::IxdeZa.Integrations.FishNet.IxdeZaSurfaceAttachmentCommandBroadcast>.SetWrite(Write_IxdeZa_Integrations_FishNet_IxdeZaSurfaceAttachmentCommandBroadcast);
            // The timed projectile entries cover the launch command and result, the observer
            // snapshot request and reply, and the detonation event.
            GenericWriter<global::IxdeZa.Integrations.FishNet.IxdeZaTimedProjectileCommandBroadcast>.SetWrite(Write_IxdeZa_Integrations_FishNet_IxdeZaTimedProjectileCommandBroadcast);
            GenericWriter<global::IxdeZa.Integrations.FishNet.IxdeZaTimedProjectileResultBroadcast>.SetWrite(Write_IxdeZa_Integrations_FishNet_IxdeZaTimedProjectileResultBroadcast);
            GenericWriter<global::IxdeZa.Integrations.FishNet.IxdeZaTimedProjectileObserverSnapshotRequestBroadcast>.SetWrite(Write_IxdeZa_Integrations_FishNet_IxdeZaTimedProjectileObserverSnapshotRequestBroadcast);
            GenericWriter<global::IxdeZa.Integrations.FishNet.IxdeZaTimedProjectileObserverSnapshotBroadcast>.SetWrite(Write_IxdeZa_Integrations_FishNet_IxdeZaTimedProjectileObserverSnapshotBroadcast);
            GenericWriter<global::IxdeZa.Integrations.FishNet.IxdeZaTimedProjectileObserverWire>.SetWrite(Write_IxdeZa_Integrations_FishNet_IxdeZaTimedProjectileObserverWire);
            GenericWriter<global::IxdeZa.Integrations.FishNet.IxdeZaTimedProjectileObserverWire[]>.SetWrite(Write_IxdeZa_Integrations_FishNet_IxdeZaTimedProjectileObserverWire_Array);
            GenericWriter<global::IxdeZa.Integrations.FishNet.IxdeZaTimedProjectileDetonationBroadcast>.SetWrite(Write_IxdeZa_Integrations_FishNet_IxdeZaTimedProjectileDetonationBroadcast);
            // The voxel entries close the list: batched chunk deltas with string content keys,
            // snapshot batch requests and replies, and the single-voxel command, result, delta and
            // state interaction messages.
            GenericWriter<global::IxdeZa.Integrations.FishNet.IxdeZaVoxelDeltaBatchBroadcast>.SetWrite(Write_IxdeZa_Integrations_FishNet_IxdeZaVoxelDeltaBatchBroadcast);
            GenericWriter<global::IxdeZa.Integrations.FishNet.IxdeZaVoxelChunkDeltaWire>.SetWrite(Write_IxdeZa_Integrations_FishNet_IxdeZaVoxelChunkDeltaWire);
            GenericWriter<global::IxdeZa.Integrations.FishNet.IxdeZaStableVoxelWriteWire>.SetWrite(Write_IxdeZa_Integrations_FishNet_IxdeZaStableVoxelWriteWire);
            GenericWriter<global::IxdeZa.Integrations.FishNet.IxdeZaStableVoxelWriteWire[]>.SetWrite(Write_IxdeZa_Integrations_FishNet_IxdeZaStableVoxelWriteWire_Array);
            GenericWriter<global::IxdeZa.Integrations.FishNet.IxdeZaVoxelChunkDeltaWire[]>.SetWrite(Write_IxdeZa_Integrations_FishNet_IxdeZaVoxelChunkDeltaWire_Array);
            GenericWriter<global::IxdeZa.Integrations.FishNet.IxdeZaVoxelSnapshotBatchRequest>.SetWrite(Write_IxdeZa_Integrations_FishNet_IxdeZaVoxelSnapshotBatchRequest);
            GenericWriter<global::IxdeZa.Integrations.FishNet.IxdeZaChunkSnapshotRequestBroadcast>.SetWrite(Write_IxdeZa_Integrations_FishNet_IxdeZaChunkSnapshotRequestBroadcast);
            GenericWriter<global::IxdeZa.Integrations.FishNet.IxdeZaChunkSnapshotRequestBroadcast[]>.SetWrite(Write_IxdeZa_Integrations_FishNet_IxdeZaChunkSnapshotRequestBroadcast_Array);
            GenericWriter<global::IxdeZa.Integrations.FishNet.IxdeZaVoxelSnapshotBatchBroadcast>.SetWrite(Write_IxdeZa_Integrations_FishNet_IxdeZaVoxelSnapshotBatchBroadcast);
            GenericWriter<global::IxdeZa.Integrations.FishNet.IxdeZaChunkSnapshotBroadcast>.SetWrite(Write_IxdeZa_Integrations_FishNet_IxdeZaChunkSnapshotBroadcast);
            GenericWriter<global::IxdeZa.Integrations.FishNet.IxdeZaChunkSnapshotBroadcast[]>.SetWrite(Write_IxdeZa_Integrations_FishNet_IxdeZaChunkSnapshotBroadcast_Array);
            GenericWriter<global::IxdeZa.Integrations.FishNet.IxdeZaVoxelCommandBroadcast>.SetWrite(Write_IxdeZa_Integrations_FishNet_IxdeZaVoxelCommandBroadcast);
            GenericWriter<global::IxdeZa.Integrations.FishNet.IxdeZaVoxelCommandResultBroadcast>.SetWrite(Write_IxdeZa_Integrations_FishNet_IxdeZaVoxelCommandResultBroadcast);
            GenericWriter<global::IxdeZa.Integrations.FishNet.IxdeZaVoxelDeltaBroadcast>.SetWrite(Write_IxdeZa_Integrations_FishNet_IxdeZaVoxelDeltaBroadcast);
            GenericWriter<global::IxdeZa.Integrations.FishNet.IxdeZaVoxelStateInteractionBroadcast>.SetWrite(Write_IxdeZa_Integrations_FishNet_IxdeZaVoxelStateInteractionBroadcast);
        }

        
        /// <summary>
        /// Writes eight fields in fixed order. First come the request id and formula id. Then come
        /// two expected revisions, the formula revision and the progression revision, which let the
        /// receiver compare the client's view with its own. The display name and the cell grid
        /// follow, and the template flag and key come last. The cell array goes through the array
        /// helper, so its layout is whatever WriteArray produces for IxdeZaFormulaCellWire
        /// elements.
        /// </summary>
        public static void Write_IxdeZa_Integrations_FishNet_IxdeZaFormulaEditCommandBroadcast(this Writer writer, global::IxdeZa.Integrations.FishNet.IxdeZaFormulaEditCommandBroadcast value)
        {
            writer.WriteUInt64(value.RequestId);
            writer.WriteUInt64(value.FormulaId);
            writer.WriteUInt32(value.ExpectedFormulaRevision);
            writer.WriteUInt32(value.ExpectedProgressionRevision);
            writer.WriteString(value.DisplayName);
            Write_IxdeZa_Integrations_FishNet_IxdeZaFormulaCellWire_Array(writer, value.Cells);
            // The template key is written on the next line whether this flag is true or false. The
            // message length therefore does not depend on the flag, only on the key's string
            // contents.
            writer.WriteBoolean(value.HasSourceTemplate);
            writer.WriteString(value.SourceTemplateKey);
        }


        /// <summary>
        /// Writes one grid cell. X, Y and QuarterTurns are bytes, each sent as a single unpacked
        /// byte, so a cell coordinate can only be 0–255 on each axis. For example, a cell at (3, 7)
        /// with two quarter turns sends bytes 3, 7 and 2 around the handle. LiteralValue goes out
        /// through WriteInt32, so negative literals such as −5 survive the trip.
        /// </summary>
        public static void Write_IxdeZa_Integrations_FishNet_IxdeZaFormulaCellWire(this Writer writer, global::IxdeZa.Integrations.FishNet.IxdeZaFormulaCellWire value)
        {
            writer.WriteUInt8Unpacked(value.X);
            writer.WriteUInt8Unpacked(value.Y);
            writer.WriteUInt32(value.PieceHandle);
            writer.WriteUInt8Unpacked(value.QuarterTurns);
            writer.WriteInt32(value.LiteralValue);
        }


        /// <summary>
        /// Forwards the whole array to Writer.WriteArray, which writes it together with its length.
        /// The same helper serves the cells of both the edit command and the source snapshot, so
        /// both messages carry cell grids in an identical format.
        /// </summary>
        public static void Write_IxdeZa_Integrations_FishNet_IxdeZaFormulaCellWire_Array(this Writer writer, global::IxdeZa.Integrations.FishNet.IxdeZaFormulaCellWire[] value)
        {
            writer.WriteArray<global::IxdeZa.Integrations.FishNet.IxdeZaFormulaCellWire>(value);
        }


        /// <summary>
        /// Writes the same request id and formula id header as the edit command, followed by two
        /// revisions. The field written here is FormulaRevision, while the edit command writes
        /// ExpectedFormulaRevision. There is no name, cell grid or template data, so this is the
        /// shortest formula command.
        /// </summary>
        public static void Write_IxdeZa_Integrations_FishNet_IxdeZaFormulaDeleteCommandBroadcast(this Writer writer, global::IxdeZa.Integrations.FishNet.IxdeZaFormulaDeleteCommandBroadcast value)
        {
            writer.WriteUInt64(value.RequestId);
            writer.WriteUInt64(value.FormulaId);
            writer.WriteUInt32(value.FormulaRevision);
            writer.WriteUInt32(value.ExpectedProgressionRevision);
        }


        /// <summary>
        /// Writes the result in this order: request id, transport status byte, success flag,
        /// formula id, new revision, error, the complete owner snapshot, and finally
        /// FormulaRevision. The error and snapshot are written even when Success is true, so every
        /// result carries the owner's full formula list and limits. NewRevision and FormulaRevision
        /// are separate values written at different positions and must not be swapped when reading.
        /// </summary>
        public static void Write_IxdeZa_Integrations_FishNet_IxdeZaFormulaEditResultBroadcast(this Writer writer, global::IxdeZa.Integrations.FishNet.IxdeZaFormulaEditResultBroadcast value)
        {
            writer.WriteUInt64(value.RequestId);
            writer.WriteUInt8Unpacked(value.TransportStatus);
            writer.WriteBoolean(value.Success);
            writer.WriteUInt64(value.FormulaId);
            writer.WriteUInt32(value.NewRevision);
            Write_IxdeZa_Core_Simulation_FormulaAuthorityError(writer, value.Error);
            Write_IxdeZa_Integrations_FishNet_IxdeZaFormulaOwnerSnapshotBroadcast(writer, value.OwnerSnapshot);
            writer.WriteUInt32(value.FormulaRevision);
        }


        /// <summary>
        /// Converts the enum to its low eight bits with an unchecked cast, so no overflow exception
        /// is possible. An underlying value of 3 sends 3, and an underlying value of 259 also sends
        /// 3, because 259 − 256 = 3. Only enum values from 0 to 255 are sent without change.
        /// </summary>
        public static void Write_IxdeZa_Core_Simulation_FormulaAuthorityError(this Writer writer, global::IxdeZa.Core.Simulation.FormulaAuthorityError value)
        {
            writer.WriteUInt8Unpacked(unchecked((byte)value));
        }


        /// <summary>
        /// Writes the owner's formulas as an array of source snapshots, followed by the progression
        /// and loadout revisions and then the limits. MaximumWidth and MaximumHeight are single
        /// bytes, so grid limits stop at 255. Complexity and potency are sent as 16-bit unsigned
        /// values. Reach is sent as a whole number of millimetres, so a reach of 2.5 m travels as
        /// 2500.
        /// </summary>
        public static void Write_IxdeZa_Integrations_FishNet_IxdeZaFormulaOwnerSnapshotBroadcast(this Writer writer, global::IxdeZa.Integrations.FishNet.IxdeZaFormulaOwnerSnapshotBroadcast value)
        {
            Write_IxdeZa_Integrations_FishNet_IxdeZaFormulaSourceSnapshotBroadcast_Array(writer, value.Formulas);
            writer.WriteUInt32(value.ProgressionRevision);
            writer.WriteUInt32(value.LoadoutRevision);
            writer.WriteUInt16(value.MaximumComplexity);
            writer.WriteUInt8Unpacked(value.MaximumWidth);
            writer.WriteUInt8Unpacked(value.MaximumHeight);
            writer.WriteUInt16(value.MaximumPotency);
            writer.WriteUInt32(value.MaximumReachMillimeters);
        }


        /// <summary>
        /// Lays out one saved formula: id, revision, display name, cells, template flag and key.
        /// These are the same content fields as the edit command, but without the request id or the
        /// expected revisions. As in the edit command, the template key is written whatever the
        /// flag says.
        /// </summary>
        public static void Write_IxdeZa_Integrations_FishNet_IxdeZaFormulaSourceSnapshotBroadcast(this Writer writer, global::IxdeZa.Integrations.FishNet.IxdeZaFormulaSourceSnapshotBroadcast value)
        {
            writer.WriteUInt64(value.FormulaId);
            writer.WriteUInt32(value.FormulaRevision);
            writer.WriteString(value.DisplayName);
            Write_IxdeZa_Integrations_FishNet_IxdeZaFormulaCellWire_Array(writer, value.Cells);
            writer.WriteBoolean(value.HasSourceTemplate);
            writer.WriteString(value.SourceTemplateKey);
        }


        /// <summary>
        /// Forwards to WriteArray. Because the element type is registered as well, each element is
        /// written with the source snapshot layout directly above.
        /// </summary>
        public static void Write_IxdeZa_Integrations_FishNet_IxdeZaFormulaSourceSnapshotBroadcast_Array(this Writer writer, global::IxdeZa.Integrations.FishNet.IxdeZaFormulaSourceSnapshotBroadcast[] value)
        {
            writer.WriteArray<global::IxdeZa.Integrations.FishNet.IxdeZaFormulaSourceSnapshotBroadcast>(value);
        }


        /// <summary>
        /// Writes request id, formula id and formula revision, then two single-byte fields, Slot
        /// and PreparationContext, each limited to 0–255. It ends with the expected loadout and
        /// progression revisions. There is no formula content here; the formula is referred to by
        /// id and revision only.
        /// </summary>
        public static void Write_IxdeZa_Integrations_FishNet_IxdeZaFormulaEquipCommandBroadcast(this Writer writer, global::IxdeZa.Integrations.FishNet.IxdeZaFormulaEquipCommandBroadcast value)
        {
            writer.WriteUInt64(value.RequestId);
            writer.WriteUInt64(value.FormulaId);
            writer.WriteUInt32(value.FormulaRevision);
            writer.WriteUInt8Unpacked(value.Slot);
            writer.WriteUInt8Unpacked(value.PreparationContext);
            writer.WriteUInt32(value.ExpectedLoadoutRevision);
            writer.WriteUInt32(value.ExpectedProgressionRevision);
        }


        /// <summary>
        /// Writes the equip result in this order: request id, transport status, success, slot byte,
        /// error byte and the complete owner snapshot. It shares the error writer and the owner
        /// snapshot layout with the edit result. It has no formula id or revision of its own,
        /// because those sit inside the snapshot's formula list.
        /// </summary>
        public static void Write_IxdeZa_Integrations_FishNet_IxdeZaFormulaEquipResultBroadcast(this Writer writer, global::IxdeZa.Integrations.FishNet.IxdeZaFormulaEquipResultBroadcast value)
        {
            writer.WriteUInt64(value.RequestId);
            writer.WriteUInt8Unpacked(value.TransportStatus);
            writer.WriteBoolean(value.Success);
            writer.WriteUInt8Unpacked(value.Slot);
            Write_IxdeZa_Core_Simulation_FormulaAuthorityError(writer, value.Error);
            Write_IxdeZa_Integrations_FishNet_IxdeZaFormulaOwnerSnapshotBroadcast(writer, value.OwnerSnapshot);
        }


        /// <summary>
        /// Writes the ability command. SchemaVersion comes second and is sent as a 16-bit unsigned
        /// value. UsesLoadoutSlot and LoadoutSlot are both always sent, and IsAuthored is followed
        /// by both the catalogue handle and the formula id and revision. The byte layout is
        /// therefore identical whichever way the ability is chosen. The target record and two
        /// expected revisions close the message.
        /// </summary>
        public static void Write_IxdeZa_Integrations_FishNet_IxdeZaAbilityCommandBroadcast(this Writer writer, global::IxdeZa.Integrations.FishNet.IxdeZaAbilityCommandBroadcast value)
        {
            writer.WriteUInt64(value.RequestId);
            writer.WriteUInt16(value.SchemaVersion);
            writer.WriteBoolean(value.UsesLoadoutSlot);
            writer.WriteUInt8Unpacked(value.LoadoutSlot);
            writer.WriteBoolean(value.IsAuthored);
            writer.WriteUInt32(value.AbilityHandle);
            writer.WriteUInt64(value.FormulaId);
            writer.WriteUInt32(value.FormulaRevision);
            Write_IxdeZa_Integrations_FishNet_IxdeZaAbilityTargetWire(writer, value.Target);
            writer.WriteUInt32(value.ExpectedActorAbilityRevision);
            writer.WriteUInt32(value.ExpectedTargetRevision);
        }


        /// <summary>
        /// Writes the target mode byte and then the fields for every kind of target: entity id, a
        /// world point as three doubles, a chunk coordinate as three 32-bit integers, and a voxel
        /// index. Mode only tells the receiver which of these fields matter. Every target has the
        /// same size apart from any packing Writer applies, and this record is reused by commands,
        /// casts and effect events.
        /// </summary>
        public static void Write_IxdeZa_Integrations_FishNet_IxdeZaAbilityTargetWire(this Writer writer, global::IxdeZa.Integrations.FishNet.IxdeZaAbilityTargetWire value)
        {
            writer.WriteUInt8Unpacked(value.Mode);
            writer.WriteUInt64(value.EntityId);
            writer.WriteDouble(value.X);
            writer.WriteDouble(value.Y);
            writer.WriteDouble(value.Z);
            writer.WriteInt32(value.ChunkX);
            writer.WriteInt32(value.ChunkY);
            writer.WriteInt32(value.ChunkZ);
            writer.WriteInt32(value.VoxelIndex);
        }


        /// <summary>
        /// Writes only the nested actor state. The broadcast adds no framing of its own, so its
        /// bytes are the actor snapshot wire's bytes.
        /// </summary>
        public static void Write_IxdeZa_Integrations_FishNet_IxdeZaAbilityActorSnapshotBroadcast(this Writer writer, global::IxdeZa.Integrations.FishNet.IxdeZaAbilityActorSnapshotBroadcast value)
        {
            Write_IxdeZa_Integrations_FishNet_IxdeZaAbilityActorSnapshotWire(writer, value.ActorState);
        }


        /// <summary>
        /// Writes the actor header (schema version, actor id, revision), the position as three
        /// doubles, and then the active cast. The cast record is written in full even when
        /// HasActiveCast is false. Four lists follow in fixed order: resources, unlocked ability
        /// handles, cooldowns and statuses. The ability result broadcast embeds this same layout,
        /// so both messages change together.
        /// </summary>
        public static void Write_IxdeZa_Integrations_FishNet_IxdeZaAbilityActorSnapshotWire(this Writer writer, global::IxdeZa.Integrations.FishNet.IxdeZaAbilityActorSnapshotWire value)
        {
            writer.WriteUInt16(value.SchemaVersion);
            writer.WriteUInt64(value.ActorId);
            writer.WriteUInt32(value.Revision);
            writer.WriteDouble(value.PositionX);
            writer.WriteDouble(value.PositionY);
            writer.WriteDouble(value.PositionZ);
            writer.WriteBoolean(value.HasActiveCast);
            Write_IxdeZa_Integrations_FishNet_IxdeZaAbilityCastWire(writer, value.ActiveCast);
            Write_IxdeZa_Integrations_FishNet_IxdeZaAbilityResourceWire_Array(writer, value.Resources);
            Write_System_UInt32_Array(writer, value.UnlockedAbilityHandles);
            Write_IxdeZa_Integrations_FishNet_IxdeZaAbilityCooldownWire_Array(writer, value.Cooldowns);
            Write_IxdeZa_Integrations_FishNet_IxdeZaAbilityStatusWire_Array(writer, value.Statuses);
        }


        /// <summary>
        /// Writes a running cast. The authored flag and both ability identifiers come first, the
        /// shared target record follows, and the start and completion ticks come last. The ticks
        /// are sent as 64-bit unsigned values, the same width as the cooldown ready tick and the
        /// status expiry tick.
        /// </summary>
        public static void Write_IxdeZa_Integrations_FishNet_IxdeZaAbilityCastWire(this Writer writer, global::IxdeZa.Integrations.FishNet.IxdeZaAbilityCastWire value)
        {
            writer.WriteBoolean(value.IsAuthored);
            writer.WriteUInt32(value.AbilityHandle);
            writer.WriteUInt64(value.FormulaId);
            writer.WriteUInt32(value.FormulaRevision);
            Write_IxdeZa_Integrations_FishNet_IxdeZaAbilityTargetWire(writer, value.Target);
            writer.WriteUInt64(value.StartedAtTick);
            writer.WriteUInt64(value.CompletesAtTick);
        }


        /// <summary>
        /// Writes one resource as a handle and a signed value, so a resource can be sent as
        /// negative, for example −10.
        /// </summary>
        public static void Write_IxdeZa_Integrations_FishNet_IxdeZaAbilityResourceWire(this Writer writer, global::IxdeZa.Integrations.FishNet.IxdeZaAbilityResourceWire value)
        {
            writer.WriteUInt32(value.ResourceHandle);
            writer.WriteInt32(value.Value);
        }


        /// <summary>
        /// Forwards the resource list to WriteArray. The list's order is kept on the wire exactly
        /// as it is in the array.
        /// </summary>
        public static void Write_IxdeZa_Integrations_FishNet_IxdeZaAbilityResourceWire_Array(this Writer writer, global::IxdeZa.Integrations.FishNet.IxdeZaAbilityResourceWire[] value)
        {
            writer.WriteArray<global::IxdeZa.Integrations.FishNet.IxdeZaAbilityResourceWire>(value);
        }


        /// <summary>
        /// A general uint[] writer that forwards to WriteArray. It is used for several handle lists
        /// that have the same element type. A reader cannot tell these lists apart by their
        /// content, only by their position.
        /// </summary>
        public static void Write_System_UInt32_Array(this Writer writer, uint[] value)
        {
            writer.WriteArray<uint>(value);
        }


        /// <summary>
        /// Writes which ability is cooling down and the tick at which it becomes ready. The tick is
        /// sent as a 64-bit unsigned value.
        /// </summary>
        public static void Write_IxdeZa_Integrations_FishNet_IxdeZaAbilityCooldownWire(this Writer writer, global::IxdeZa.Integrations.FishNet.IxdeZaAbilityCooldownWire value)
        {
            writer.WriteUInt32(value.AbilityHandle);
            writer.WriteUInt64(value.ReadyAtTick);
        }


        /// <summary>
        /// Forwards the cooldown list to WriteArray. Each element goes through the cooldown layout
        /// above.
        /// </summary>
        public static void Write_IxdeZa_Integrations_FishNet_IxdeZaAbilityCooldownWire_Array(this Writer writer, global::IxdeZa.Integrations.FishNet.IxdeZaAbilityCooldownWire[] value)
        {
            writer.WriteArray<global::IxdeZa.Integrations.FishNet.IxdeZaAbilityCooldownWire>(value);
        }


        /// <summary>
        /// Writes one active status: its handle, where it came from (authored flag, ability handle,
        /// formula id and revision, source actor), its stack count, its expiry tick and its
        /// persistence mode. Stacks and Persistence are single bytes, so a status cannot be sent
        /// with more than 255 stacks.
        /// </summary>
        public static void Write_IxdeZa_Integrations_FishNet_IxdeZaAbilityStatusWire(this Writer writer, global::IxdeZa.Integrations.FishNet.IxdeZaAbilityStatusWire value)
        {
            writer.WriteUInt32(value.StatusHandle);
            writer.WriteBoolean(value.IsAuthored);
            writer.WriteUInt32(value.SourceAbilityHandle);
            writer.WriteUInt64(value.SourceFormulaId);
            writer.WriteUInt32(value.SourceFormulaRevision);
            writer.WriteUInt64(value.SourceActorId);
            writer.WriteUInt8Unpacked(value.Stacks);
            writer.WriteUInt64(value.ExpiresAtTick);
            writer.WriteUInt8Unpacked(value.Persistence);
        }


        /// <summary>
        /// Forwards the status list to WriteArray.
        /// </summary>
        public static void Write_IxdeZa_Integrations_FishNet_IxdeZaAbilityStatusWire_Array(this Writer writer, global::IxdeZa.Integrations.FishNet.IxdeZaAbilityStatusWire[] value)
        {
            writer.WriteArray<global::IxdeZa.Integrations.FishNet.IxdeZaAbilityStatusWire>(value);
        }


        /// <summary>
        /// Writes the server tick first, as a 64-bit unsigned value, and then the target list.
        /// Every target in one message is therefore tied to that single tick.
        /// </summary>
        public static void Write_IxdeZa_Integrations_FishNet_IxdeZaAbilityTargetSnapshotBroadcast(this Writer writer, global::IxdeZa.Integrations.FishNet.IxdeZaAbilityTargetSnapshotBroadcast value)
        {
            writer.WriteUInt64(value.ServerTick);
            Write_IxdeZa_Integrations_FishNet_IxdeZaAbilityTargetSnapshotWire_Array(writer, value.Targets);
        }


        /// <summary>
        /// Writes only the schema version, actor id and revision, and no position or state. This is
        /// the smallest actor record in the ability group.
        /// </summary>
        public static void Write_IxdeZa_Integrations_FishNet_IxdeZaAbilityTargetSnapshotWire(this Writer writer, global::IxdeZa.Integrations.FishNet.IxdeZaAbilityTargetSnapshotWire value)
        {
            writer.WriteUInt16(value.SchemaVersion);
            writer.WriteUInt64(value.ActorId);
            writer.WriteUInt32(value.Revision);
        }


        /// <summary>
        /// Forwards the target snapshot list to WriteArray.
        /// </summary>
        public static void Write_IxdeZa_Integrations_FishNet_IxdeZaAbilityTargetSnapshotWire_Array(this Writer writer, global::IxdeZa.Integrations.FishNet.IxdeZaAbilityTargetSnapshotWire[] value)
        {
            writer.WriteArray<global::IxdeZa.Integrations.FishNet.IxdeZaAbilityTargetSnapshotWire>(value);
        }


        /// <summary>
        /// Writes a sequence number and then the decisions. The nesting goes four levels deep:
        /// batch, decision, result plus effect list, and each effect's target record and child
        /// handle list. Every level is written in full for each element.
        /// </summary>
        public static void Write_IxdeZa_Integrations_FishNet_IxdeZaAbilityEventBatchBroadcast(this Writer writer, global::IxdeZa.Integrations.FishNet.IxdeZaAbilityEventBatchBroadcast value)
        {
            writer.WriteUInt64(value.Sequence);
            Write_IxdeZa_Integrations_FishNet_IxdeZaAbilityDecisionWire_Array(writer, value.Decisions);
        }


        /// <summary>
        /// Writes the phase byte, the full result record and the effect list. Each decision carries
        /// its own copy of the result fields, even when several decisions concern the same actor.
        /// </summary>
        public static void Write_IxdeZa_Integrations_FishNet_IxdeZaAbilityDecisionWire(this Writer writer, global::IxdeZa.Integrations.FishNet.IxdeZaAbilityDecisionWire value)
        {
            writer.WriteUInt8Unpacked(value.Phase);
            Write_IxdeZa_Integrations_FishNet_IxdeZaAbilityResultWire(writer, value.Result);
            Write_IxdeZa_Integrations_FishNet_IxdeZaAbilityEffectEventWire_Array(writer, value.Effects);
        }


        /// <summary>
        /// Writes the outcome of one ability use: schema version, status byte, actor, the ability
        /// identifiers, the two revisions the server applied, and the server tick. It is embedded
        /// both in decisions and in the ability result broadcast.
        /// </summary>
        public static void Write_IxdeZa_Integrations_FishNet_IxdeZaAbilityResultWire(this Writer writer, global::IxdeZa.Integrations.FishNet.IxdeZaAbilityResultWire value)
        {
            writer.WriteUInt16(value.SchemaVersion);
            writer.WriteUInt8Unpacked(value.Status);
            writer.WriteUInt64(value.ActorId);
            writer.WriteBoolean(value.IsAuthored);
            writer.WriteUInt32(value.AbilityHandle);
            writer.WriteUInt64(value.FormulaId);
            writer.WriteUInt32(value.FormulaRevision);
            writer.WriteUInt32(value.ActorAbilityRevision);
            writer.WriteUInt32(value.TargetRevision);
            writer.WriteUInt64(value.ServerTick);
        }


        /// <summary>
        /// Writes one effect. First come the ability identifiers, with FormulaOperationIndex sent
        /// as a 16-bit unsigned value (0–65535). Then come the effect handle, the family byte, the
        /// source actor, the full target record and the affected entity. Payload, magnitude,
        /// duration and radius follow, with the radius in whole millimetres, so 1.5 m is sent as
        /// 1500. The server tick comes next. Child effects are sent only as a list of handles and
        /// not as nested events, so an effect record never contains another effect record.
        /// </summary>
        public static void Write_IxdeZa_Integrations_FishNet_IxdeZaAbilityEffectEventWire(this Writer writer, global::IxdeZa.Integrations.FishNet.IxdeZaAbilityEffectEventWire value)
        {
            writer.WriteBoolean(value.IsAuthored);
            writer.WriteUInt32(value.AbilityHandle);
            writer.WriteUInt64(value.FormulaId);
            writer.WriteUInt32(value.FormulaRevision);
            writer.WriteUInt16(value.FormulaOperationIndex);
            writer.WriteUInt32(value.EffectHandle);
            writer.WriteUInt8Unpacked(value.Family);
            writer.WriteUInt64(value.SourceActorId);
            Write_IxdeZa_Integrations_FishNet_IxdeZaAbilityTargetWire(writer, value.Target);
            writer.WriteUInt64(value.AffectedEntityId);
            writer.WriteUInt32(value.PayloadHandle);
            writer.WriteInt32(value.Magnitude);
            writer.WriteUInt32(value.DurationTicks);
            writer.WriteUInt32(value.RadiusMillimeters);
            writer.WriteUInt64(value.ServerTick);
            Write_System_UInt32_Array(writer, value.ChildEffectHandles);
        }


        /// <summary>
        /// Forwards the effect list to WriteArray.
        /// </summary>
        public static void Write_IxdeZa_Integrations_FishNet_IxdeZaAbilityEffectEventWire_Array(this Writer writer, global::IxdeZa.Integrations.FishNet.IxdeZaAbilityEffectEventWire[] value)
        {
            writer.WriteArray<global::IxdeZa.Integrations.FishNet.IxdeZaAbilityEffectEventWire>(value);
        }


        /// <summary>
        /// Forwards the decision list to WriteArray. Each decision includes a result record and its
        /// own effect list.
        /// </summary>
        public static void Write_IxdeZa_Integrations_FishNet_IxdeZaAbilityDecisionWire_Array(this Writer writer, global::IxdeZa.Integrations.FishNet.IxdeZaAbilityDecisionWire[] value)
        {
            writer.WriteArray<global::IxdeZa.Integrations.FishNet.IxdeZaAbilityDecisionWire>(value);
        }


        /// <summary>
        /// Writes the request id, the transport status byte and HasAuthorityResult, then the result
        /// record and the full actor snapshot. The result and snapshot are written even when
        /// HasAuthorityResult is false, so this message is never shorter for a transport failure.
        /// </summary>
        public static void Write_IxdeZa_Integrations_FishNet_IxdeZaAbilityResultBroadcast(this Writer writer, global::IxdeZa.Integrations.FishNet.IxdeZaAbilityResultBroadcast value)
        {
            writer.WriteUInt64(value.RequestId);
            writer.WriteUInt8Unpacked(value.TransportStatus);
            writer.WriteBoolean(value.HasAuthorityResult);
            Write_IxdeZa_Integrations_FishNet_IxdeZaAbilityResultWire(writer, value.Result);
            Write_IxdeZa_Integrations_FishNet_IxdeZaAbilityActorSnapshotWire(writer, value.ActorState);
        }


        /// <summary>
        /// Writes the request id, the target creature id, an expected revision and an action key
        /// string. Here the revision goes through WriteInt32, while most other commands in this
        /// class send revisions as unsigned values.
        /// </summary>
        public static void Write_IxdeZa_Integrations_FishNet_IxdeZaCreatureInteractionCommandBroadcast(this Writer writer, global::IxdeZa.Integrations.FishNet.IxdeZaCreatureInteractionCommandBroadcast value)
        {
            writer.WriteUInt64(value.RequestId);
            writer.WriteUInt64(value.TargetId);
            writer.WriteInt32(value.ExpectedRevision);
            writer.WriteString(value.ActionKey);
        }


        /// <summary>
        /// Writes only the creature list. The broadcast adds no header, tick or revision around it.
        /// </summary>
        public static void Write_IxdeZa_Integrations_FishNet_IxdeZaCreatureSnapshotBroadcast(this Writer writer, global::IxdeZa.Integrations.FishNet.IxdeZaCreatureSnapshotBroadcast value)
        {
            Write_IxdeZa_Integrations_FishNet_IxdeZaCreatureSnapshotWire_Array(writer, value.Creatures);
        }


        /// <summary>
        /// Writes one creature: entity id, creature key, corruption, revision, resolution byte and
        /// the bond eligibility flag. Corruption and Revision go through WriteInt32, so they are
        /// sent as signed values.
        /// </summary>
        public static void Write_IxdeZa_Integrations_FishNet_IxdeZaCreatureSnapshotWire(this Writer writer, global::IxdeZa.Integrations.FishNet.IxdeZaCreatureSnapshotWire value)
        {
            writer.WriteUInt64(value.EntityId);
            writer.WriteString(value.CreatureKey);
            writer.WriteInt32(value.Corruption);
            writer.WriteInt32(value.Revision);
            writer.WriteUInt8Unpacked(value.Resolution);
            writer.WriteBoolean(value.BondEligible);
        }


        /// <summary>
        /// Forwards the creature list to WriteArray.
        /// </summary>
        public static void Write_IxdeZa_Integrations_FishNet_IxdeZaCreatureSnapshotWire_Array(this Writer writer, global::IxdeZa.Integrations.FishNet.IxdeZaCreatureSnapshotWire[] value)
        {
            writer.WriteArray<global::IxdeZa.Integrations.FishNet.IxdeZaCreatureSnapshotWire>(value);
        }


        /// <summary>
        /// Writes a single creature record with the same layout as one element of the snapshot
        /// list. A receiver can read both with the same record reader.
        /// </summary>
        public static void Write_IxdeZa_Integrations_FishNet_IxdeZaCreatureStateBroadcast(this Writer writer, global::IxdeZa.Integrations.FishNet.IxdeZaCreatureStateBroadcast value)
        {
            Write_IxdeZa_Integrations_FishNet_IxdeZaCreatureSnapshotWire(writer, value.Creature);
        }


        /// <summary>
        /// Writes the progression record and then TrackedStatValue as a signed 32-bit value. The
        /// order matters because the record has variable length: the tracked value can only be
        /// found after the whole record has been read.
        /// </summary>
        public static void Write_IxdeZa_Integrations_FishNet_IxdeZaProgressionSnapshotBroadcast(this Writer writer, global::IxdeZa.Integrations.FishNet.IxdeZaProgressionSnapshotBroadcast value)
        {
            Write_IxdeZa_Integrations_FishNet_IxdeZaProgressionSnapshotWire(writer, value.Progression);
            writer.WriteInt32(value.TrackedStatValue);
        }


        /// <summary>
        /// Writes the owner, the revision and then the lists, in this order: quests, technique
        /// handles, reputations, bonds, unspent points, attributes, masteries, knowledge and
        /// titles. TechniqueHandles, Knowledge and Titles all use the uint[] writer. If two of them
        /// were read in swapped order, the data would still parse but would be assigned to the
        /// wrong list, so a reader must keep this exact order.
        /// </summary>
        public static void Write_IxdeZa_Integrations_FishNet_IxdeZaProgressionSnapshotWire(this Writer writer, global::IxdeZa.Integrations.FishNet.IxdeZaProgressionSnapshotWire value)
        {
            writer.WriteUInt64(value.OwnerId);
            writer.WriteUInt32(value.Revision);
            Write_IxdeZa_Integrations_FishNet_IxdeZaQuestProgressWire_Array(writer, value.Quests);
            Write_System_UInt32_Array(writer, value.TechniqueHandles);
            Write_IxdeZa_Integrations_FishNet_IxdeZaReputationWire_Array(writer, value.Reputations);
            Write_IxdeZa_Integrations_FishNet_IxdeZaBondWire_Array(writer, value.Bonds);
            writer.WriteInt32(value.UnspentAttributePoints);
            Write_IxdeZa_Integrations_FishNet_IxdeZaAttributeAllocationWire_Array(writer, value.Attributes);
            Write_IxdeZa_Integrations_FishNet_IxdeZaMasteryWire_Array(writer, value.Masteries);
            Write_System_UInt32_Array(writer, value.Knowledge);
            Write_System_UInt32_Array(writer, value.Titles);
        }


        /// <summary>
        /// Writes the quest handle, a one-byte status (0–255) and the outcome handle. The outcome
        /// is sent whatever the status is.
        /// </summary>
        public static void Write_IxdeZa_Integrations_FishNet_IxdeZaQuestProgressWire(this Writer writer, global::IxdeZa.Integrations.FishNet.IxdeZaQuestProgressWire value)
        {
            writer.WriteUInt32(value.QuestHandle);
            writer.WriteUInt8Unpacked(value.Status);
            writer.WriteUInt32(value.OutcomeHandle);
        }


        /// <summary>
        /// Forwards the quest list to WriteArray.
        /// </summary>
        public static void Write_IxdeZa_Integrations_FishNet_IxdeZaQuestProgressWire_Array(this Writer writer, global::IxdeZa.Integrations.FishNet.IxdeZaQuestProgressWire[] value)
        {
            writer.WriteArray<global::IxdeZa.Integrations.FishNet.IxdeZaQuestProgressWire>(value);
        }


        /// <summary>
        /// Writes the faction handle and a signed standing, so a reputation can be sent as
        /// negative, for example −250.
        /// </summary>
        public static void Write_IxdeZa_Integrations_FishNet_IxdeZaReputationWire(this Writer writer, global::IxdeZa.Integrations.FishNet.IxdeZaReputationWire value)
        {
            writer.WriteUInt32(value.FactionHandle);
            writer.WriteInt32(value.Value);
        }


        /// <summary>
        /// Forwards the reputation list to WriteArray.
        /// </summary>
        public static void Write_IxdeZa_Integrations_FishNet_IxdeZaReputationWire_Array(this Writer writer, global::IxdeZa.Integrations.FishNet.IxdeZaReputationWire[] value)
        {
            writer.WriteArray<global::IxdeZa.Integrations.FishNet.IxdeZaReputationWire>(value);
        }


        /// <summary>
        /// Writes the creature handle and a signed affinity value.
        /// </summary>
        public static void Write_IxdeZa_Integrations_FishNet_IxdeZaBondWire(this Writer writer, global::IxdeZa.Integrations.FishNet.IxdeZaBondWire value)
        {
            writer.WriteUInt32(value.CreatureHandle);
            writer.WriteInt32(value.Affinity);
        }


        /// <summary>
        /// Forwards the bond list to WriteArray.
        /// </summary>
        public static void Write_IxdeZa_Integrations_FishNet_IxdeZaBondWire_Array(this Writer writer, global::IxdeZa.Integrations.FishNet.IxdeZaBondWire[] value)
        {
            writer.WriteArray<global::IxdeZa.Integrations.FishNet.IxdeZaBondWire>(value);
        }


        /// <summary>
        /// Writes the attribute handle and a rank, sent through WriteInt32.
        /// </summary>
        public static void Write_IxdeZa_Integrations_FishNet_IxdeZaAttributeAllocationWire(this Writer writer, global::IxdeZa.Integrations.FishNet.IxdeZaAttributeAllocationWire value)
        {
            writer.WriteUInt32(value.AttributeHandle);
            writer.WriteInt32(value.Rank);
        }


        /// <summary>
        /// Forwards the attribute list to WriteArray.
        /// </summary>
        public static void Write_IxdeZa_Integrations_FishNet_IxdeZaAttributeAllocationWire_Array(this Writer writer, global::IxdeZa.Integrations.FishNet.IxdeZaAttributeAllocationWire[] value)
        {
            writer.WriteArray<global::IxdeZa.Integrations.FishNet.IxdeZaAttributeAllocationWire>(value);
        }


        /// <summary>
        /// Writes the handle, the experience as a 64-bit signed value, and the level as a 16-bit
        /// unsigned value. A level above 65535 cannot be sent.
        /// </summary>
        public static void Write_IxdeZa_Integrations_FishNet_IxdeZaMasteryWire(this Writer writer, global::IxdeZa.Integrations.FishNet.IxdeZaMasteryWire value)
        {
            writer.WriteUInt32(value.Handle);
            writer.WriteInt64(value.Experience);
            writer.WriteUInt16(value.Level);
        }


        /// <summary>
        /// Forwards the mastery list to WriteArray.
        /// </summary>
        public static void Write_IxdeZa_Integrations_FishNet_IxdeZaMasteryWire_Array(this Writer writer, global::IxdeZa.Integrations.FishNet.IxdeZaMasteryWire[] value)
        {
            writer.WriteArray<global::IxdeZa.Integrations.FishNet.IxdeZaMasteryWire>(value);
        }


        /// <summary>
        /// Writes the attribute request. Amount is sent as signed, so a negative amount, for
        /// example −1, can be sent. Kind is a single byte written last. OwnerId and
        /// ExpectedRevision let the receiver check the request against the progression record it
        /// holds.
        /// </summary>
        public static void Write_IxdeZa_Integrations_FishNet_IxdeZaAttributeIntentWire(this Writer writer, global::IxdeZa.Integrations.FishNet.IxdeZaAttributeIntentWire value)
        {
            writer.WriteUInt64(value.RequestId);
            writer.WriteUInt64(value.OwnerId);
            writer.WriteUInt32(value.ExpectedRevision);
            writer.WriteUInt32(value.AttributeHandle);
            writer.WriteInt32(value.Amount);
            writer.WriteUInt8Unpacked(value.Kind);
        }


        /// <summary>
        /// Writes the request id, the kind, the transport status, the success flag and the error
        /// byte, followed by the full progression record. The error here is a plain byte field, not
        /// the formula error enum. The progression record is written even on failure.
        /// </summary>
        public static void Write_IxdeZa_Integrations_FishNet_IxdeZaAttributeResultWire(this Writer writer, global::IxdeZa.Integrations.FishNet.IxdeZaAttributeResultWire value)
        {
            writer.WriteUInt64(value.RequestId);
            writer.WriteUInt8Unpacked(value.Kind);
            writer.WriteUInt8Unpacked(value.TransportStatus);
            writer.WriteBoolean(value.Success);
            writer.WriteUInt8Unpacked(value.Error);
            Write_IxdeZa_Integrations_FishNet_IxdeZaProgressionSnapshotWire(writer, value.Snapshot);
        }


        /// <summary>
        /// Writes the interaction result. Its status fields go through WriteInt32, unlike the byte
        /// statuses used elsewhere. The resource block (flag, status, stat key, previous and
        /// current values, tracked stat) and the progression block (flag, status, full progression
        /// record) are both always written. Each flag only says whether its block is meaningful.
        /// </summary>
        public static void Write_IxdeZa_Integrations_FishNet_IxdeZaCreatureInteractionResultBroadcast(this Writer writer, global::IxdeZa.Integrations.FishNet.IxdeZaCreatureInteractionResultBroadcast value)
        {
            writer.WriteUInt64(value.RequestId);
            writer.WriteInt32(value.Status);
            writer.WriteUInt64(value.ActorId);
            writer.WriteString(value.ActionKey);
            Write_IxdeZa_Integrations_FishNet_IxdeZaCreatureSnapshotWire(writer, value.Snapshot);
            writer.WriteBoolean(value.HasResourceResult);
            writer.WriteInt32(value.ResourceStatus);
            writer.WriteString(value.ResourceStatKey);
            writer.WriteInt32(value.ResourcePreviousValue);
            writer.WriteInt32(value.ResourceCurrentValue);
            writer.WriteInt32(value.TrackedStatValue);
            writer.WriteBoolean(value.HasProgressionResult);
            writer.WriteInt32(value.ProgressionStatus);
            Write_IxdeZa_Integrations_FishNet_IxdeZaProgressionSnapshotWire(writer, value.Progression);
        }


        /// <summary>
        /// Writes the request id, the kind byte, expected inventory and progression revisions, and
        /// a target id. Both revisions are sent whatever Kind is.
        /// </summary>
        public static void Write_IxdeZa_Integrations_FishNet_IxdeZaOwnerActionCommandBroadcast(this Writer writer, global::IxdeZa.Integrations.FishNet.IxdeZaOwnerActionCommandBroadcast value)
        {
            writer.WriteUInt64(value.RequestId);
            writer.WriteUInt8Unpacked(value.Kind);
            writer.WriteUInt32(value.ExpectedInventoryRevision);
            writer.WriteUInt32(value.ExpectedProgressionRevision);
            writer.WriteUInt64(value.TargetId);
        }


        /// <summary>
        /// Writes the request id and status, then the full inventory snapshot, the full progression
        /// record and the tracked stat. The inventory is written through the broadcast writer, so
        /// it contains the complete slot array every time.
        /// </summary>
        public static void Write_IxdeZa_Integrations_FishNet_IxdeZaOwnerActionResultBroadcast(this Writer writer, global::IxdeZa.Integrations.FishNet.IxdeZaOwnerActionResultBroadcast value)
        {
            writer.WriteUInt64(value.RequestId);
            writer.WriteUInt8Unpacked(value.Status);
            Write_IxdeZa_Integrations_FishNet_IxdeZaInventorySnapshotBroadcast(writer, value.Inventory);
            Write_IxdeZa_Integrations_FishNet_IxdeZaProgressionSnapshotWire(writer, value.Progression);
            writer.WriteInt32(value.TrackedStatValue);
        }


        /// <summary>
        /// Writes the owner, the revision, the hotbar slot count and selected slot, and all slots.
        /// The two hotbar values go through WriteInt32, so a value such as −1 can be sent.
        /// </summary>
        public static void Write_IxdeZa_Integrations_FishNet_IxdeZaInventorySnapshotBroadcast(this Writer writer, global::IxdeZa.Integrations.FishNet.IxdeZaInventorySnapshotBroadcast value)
        {
            writer.WriteUInt64(value.OwnerId);
            writer.WriteUInt32(value.Revision);
            writer.WriteInt32(value.HotbarSlotCount);
            writer.WriteInt32(value.SelectedHotbarSlot);
            Write_IxdeZa_Integrations_FishNet_IxdeZaItemStackWire_Array(writer, value.Slots);
        }


        /// <summary>
        /// Writes the item handle and the quantity as a 16-bit unsigned value. A single stack can
        /// carry at most 65535 items on the wire.
        /// </summary>
        public static void Write_IxdeZa_Integrations_FishNet_IxdeZaItemStackWire(this Writer writer, global::IxdeZa.Integrations.FishNet.IxdeZaItemStackWire value)
        {
            writer.WriteUInt32(value.ItemHandle);
            writer.WriteUInt16(value.Quantity);
        }


        /// <summary>
        /// Forwards the slot list to WriteArray. Slot positions follow array order.
        /// </summary>
        public static void Write_IxdeZa_Integrations_FishNet_IxdeZaItemStackWire_Array(this Writer writer, global::IxdeZa.Integrations.FishNet.IxdeZaItemStackWire[] value)
        {
            writer.WriteArray<global::IxdeZa.Integrations.FishNet.IxdeZaItemStackWire>(value);
        }


        /// <summary>
        /// Writes only the route scope. An admission message carries nothing beyond the scope
        /// prefix used by the other dimension-scoped messages.
        /// </summary>
        public static void Write_IxdeZa_Integrations_FishNet_DimensionAdmissionBroadcast(this Writer writer, global::IxdeZa.Integrations.FishNet.DimensionAdmissionBroadcast value)
        {
            Write_IxdeZa_Integrations_FishNet_DimensionRouteScopeWire(writer, value.Scope);
        }


        /// <summary>
        /// Writes the world id, dimension key, session nonce and epoch. Every dimension-scoped
        /// writer below calls this first, so these four fields always lead those messages.
        /// </summary>
        public static void Write_IxdeZa_Integrations_FishNet_DimensionRouteScopeWire(this Writer writer, global::IxdeZa.Integrations.FishNet.DimensionRouteScopeWire value)
        {
            writer.WriteString(value.WorldId);
            writer.WriteString(value.DimensionKey);
            writer.WriteString(value.SessionNonce);
            writer.WriteUInt64(value.Epoch);
        }


        /// <summary>
        /// Writes the route scope, then the same fields in the same order as the unscoped voxel
        /// command further down. The scoped and unscoped forms differ only by this prefix.
        /// </summary>
        public static void Write_IxdeZa_Integrations_FishNet_DimensionScopedVoxelCommandBroadcast(this Writer writer, global::IxdeZa.Integrations.FishNet.DimensionScopedVoxelCommandBroadcast value)
        {
            Write_IxdeZa_Integrations_FishNet_DimensionRouteScopeWire(writer, value.Scope);
            writer.WriteUInt64(value.RequestId);
            writer.WriteInt32(value.ChunkX);
            writer.WriteInt32(value.ChunkY);
            writer.WriteInt32(value.ChunkZ);
            writer.WriteInt32(value.LocalIndex);
            writer.WriteUInt8Unpacked(value.Operation);
            writer.WriteUInt32(value.ContentHandle);
            writer.WriteUInt32(value.ExpectedRevision);
        }


        /// <summary>
        /// Writes the scope, then the same request id, accepted flag, signed status and message as
        /// the unscoped voxel command result.
        /// </summary>
        public static void Write_IxdeZa_Integrations_FishNet_DimensionScopedVoxelCommandResultBroadcast(this Writer writer, global::IxdeZa.Integrations.FishNet.DimensionScopedVoxelCommandResultBroadcast value)
        {
            Write_IxdeZa_Integrations_FishNet_DimensionRouteScopeWire(writer, value.Scope);
            writer.WriteUInt64(value.RequestId);
            writer.WriteBoolean(value.Accepted);
            writer.WriteInt32(value.Status);
            writer.WriteString(value.Message);
        }


        /// <summary>
        /// Writes the scope, the chunk coordinate, then BaseRevision and Revision, and finally the
        /// list of writes. The delta carries both the revision it starts from and the revision it
        /// produces; for example, base 41 and revision 42.
        /// </summary>
        public static void Write_IxdeZa_Integrations_FishNet_DimensionScopedVoxelDeltaBroadcast(this Writer writer, global::IxdeZa.Integrations.FishNet.DimensionScopedVoxelDeltaBroadcast value)
        {
            Write_IxdeZa_Integrations_FishNet_DimensionRouteScopeWire(writer, value.Scope);
            writer.WriteInt32(value.ChunkX);
            writer.WriteInt32(value.ChunkY);
            writer.WriteInt32(value.ChunkZ);
            writer.WriteUInt32(value.BaseRevision);
            writer.WriteUInt32(value.Revision);
            Write_IxdeZa_Integrations_FishNet_IxdeZaVoxelWriteWire_Array(writer, value.Writes);
        }


        /// <summary>
        /// Writes the voxel index within its chunk and a numeric content handle. The stable write
        /// record further down sends a string content key instead.
        /// </summary>
        public static void Write_IxdeZa_Integrations_FishNet_IxdeZaVoxelWriteWire(this Writer writer, global::IxdeZa.Integrations.FishNet.IxdeZaVoxelWriteWire value)
        {
            writer.WriteInt32(value.LocalIndex);
            writer.WriteUInt32(value.ContentHandle);
        }


        /// <summary>
        /// Forwards the write list to WriteArray. Writes are sent in array order.
        /// </summary>
        public static void Write_IxdeZa_Integrations_FishNet_IxdeZaVoxelWriteWire_Array(this Writer writer, global::IxdeZa.Integrations.FishNet.IxdeZaVoxelWriteWire[] value)
        {
            writer.WriteArray<global::IxdeZa.Integrations.FishNet.IxdeZaVoxelWriteWire>(value);
        }


        /// <summary>
        /// Writes the scope, the chunk coordinate and the revision the requester already holds.
        /// </summary>
        public static void Write_IxdeZa_Integrations_FishNet_DimensionScopedChunkSnapshotRequestBroadcast(this Writer writer, global::IxdeZa.Integrations.FishNet.DimensionScopedChunkSnapshotRequestBroadcast value)
        {
            Write_IxdeZa_Integrations_FishNet_DimensionRouteScopeWire(writer, value.Scope);
            writer.WriteInt32(value.ChunkX);
            writer.WriteInt32(value.ChunkY);
            writer.WriteInt32(value.ChunkZ);
            writer.WriteUInt32(value.KnownRevision);
        }


        /// <summary>
        /// Writes the scope, then the same fields as the unscoped chunk snapshot: schema version,
        /// coordinate, revision, three hash strings, flags, declared payload length and hash, and
        /// the payload. The declared length and hash are fields of their own, separate from the
        /// length that WriteArray writes for the payload. This method sends all three values as
        /// given.
        /// </summary>
        public static void Write_IxdeZa_Integrations_FishNet_DimensionScopedChunkSnapshotBroadcast(this Writer writer, global::IxdeZa.Integrations.FishNet.DimensionScopedChunkSnapshotBroadcast value)
        {
            Write_IxdeZa_Integrations_FishNet_DimensionRouteScopeWire(writer, value.Scope);
            writer.WriteUInt16(value.SchemaVersion);
            writer.WriteInt32(value.ChunkX);
            writer.WriteInt32(value.ChunkY);
            writer.WriteInt32(value.ChunkZ);
            writer.WriteUInt32(value.Revision);
            writer.WriteString(value.PackSetHash);
            writer.WriteString(value.MappingHash);
            writer.WriteString(value.ContentHash);
            writer.WriteUInt16(value.Flags);
            writer.WriteInt32(value.DeclaredPayloadLength);
            writer.WriteString(value.DeclaredPayloadHash);
            Write_System_Byte_Array(writer, value.Payload);
        }


        /// <summary>
        /// Forwards to WriteArray. It is used for chunk payloads and for dungeon participant
        /// statuses, which get no special byte handling here.
        /// </summary>
        public static void Write_System_Byte_Array(this Writer writer, byte[] value)
        {
            writer.WriteArray<byte>(value);
        }


        /// <summary>
        /// Writes the full dungeon instance and then the server tick as a 32-bit unsigned value.
        /// The delta message uses the same layout.
        /// </summary>
        public static void Write_IxdeZa_Integrations_FishNet_IxdeZaDungeonSnapshotBroadcast(this Writer writer, global::IxdeZa.Integrations.FishNet.IxdeZaDungeonSnapshotBroadcast value)
        {
            Write_IxdeZa_Integrations_FishNet_IxdeZaDungeonInstanceWire(writer, value.Instance);
            writer.WriteUInt32(value.ServerTick);
        }


        /// <summary>
        /// Writes the identity fields (id, key, seed), the lifecycle byte and five tick values,
        /// then two flags and the boss health values. Two countdowns follow as singles, in seconds,
        /// then two parallel participant lists, then the safe entrance and extraction points as
        /// singles. Ticks are 32-bit here, while the ability messages use 64-bit ticks.
        /// </summary>
        public static void Write_IxdeZa_Integrations_FishNet_IxdeZaDungeonInstanceWire(this Writer writer, global::IxdeZa.Integrations.FishNet.IxdeZaDungeonInstanceWire value)
        {
            writer.WriteUInt64(value.InstanceId);
            writer.WriteString(value.DungeonKey);
            writer.WriteUInt32(value.Seed);
            writer.WriteUInt8Unpacked(value.Lifecycle);
            writer.WriteUInt32(value.CreatedTick);
            writer.WriteUInt32(value.LifecycleChangeTick);
            writer.WriteUInt32(value.ReconnectGraceTicks);
            writer.WriteUInt32(value.CollapseWarningTicks);
            writer.WriteUInt32(value.EscapeCountdownTicks);
            writer.WriteBoolean(value.BossDefeated);
            writer.WriteBoolean(value.RewardCommitted);
            writer.WriteUInt32(value.BossCurrentHealth);
            writer.WriteUInt32(value.BossMaxHealth);
            writer.WriteSingle(value.EscapeTimeRemainingSeconds);
            writer.WriteSingle(value.WarningTimeRemainingSeconds);
            // Participant ids and statuses are written as two separate arrays, each with its own
            // length. Nothing in this method checks that the two lengths match.
            Write_System_UInt64_Array(writer, value.ParticipantIds);
            Write_System_Byte_Array(writer, value.ParticipantStatuses);
            writer.WriteSingle(value.SafeEntranceX);
            writer.WriteSingle(value.SafeEntranceY);
            writer.WriteSingle(value.SafeEntranceZ);
            writer.WriteSingle(value.ExtractionX);
            writer.WriteSingle(value.ExtractionY);
            writer.WriteSingle(value.ExtractionZ);
        }


        /// <summary>
        /// Forwards to WriteArray. This writer exists for the dungeon participant id list.
        /// </summary>
        public static void Write_System_UInt64_Array(this Writer writer, ulong[] value)
        {
            writer.WriteArray<ulong>(value);
        }


        /// <summary>
        /// Writes the same bytes as the dungeon snapshot: the full instance followed by the tick. A
        /// receiver can only tell the two apart by message type, because the bytes are identical.
        /// </summary>
        public static void Write_IxdeZa_Integrations_FishNet_IxdeZaDungeonDeltaBroadcast(this Writer writer, global::IxdeZa.Integrations.FishNet.IxdeZaDungeonDeltaBroadcast value)
        {
            Write_IxdeZa_Integrations_FishNet_IxdeZaDungeonInstanceWire(writer, value.Instance);
            writer.WriteUInt32(value.ServerTick);
        }


        /// <summary>
        /// Writes the protocol major and minor numbers as 16-bit unsigned values, then five
        /// identity strings and a resume token. The pack set, mapping and content hash strings are
        /// the same three that chunk snapshots carry.
        /// </summary>
        public static void Write_IxdeZa_Integrations_FishNet_IxdeZaHelloBroadcast(this Writer writer, global::IxdeZa.Integrations.FishNet.IxdeZaHelloBroadcast value)
        {
            writer.WriteUInt16(value.ProtocolMajor);
            writer.WriteUInt16(value.ProtocolMinor);
            writer.WriteString(value.GamePackId);
            writer.WriteString(value.GamePackVersion);
            writer.WriteString(value.PackSetHash);
            writer.WriteString(value.MappingHash);
            writer.WriteString(value.ContentHash);
            writer.WriteString(value.ResumeToken);
        }


        /// <summary>
        /// Writes the accepted flag, a signed rejection code, a message, the assigned actor id and
        /// a resume token. All five fields are sent whether the connection was accepted or
        /// rejected.
        /// </summary>
        public static void Write_IxdeZa_Integrations_FishNet_IxdeZaHandshakeResponseBroadcast(this Writer writer, global::IxdeZa.Integrations.FishNet.IxdeZaHandshakeResponseBroadcast value)
        {
            writer.WriteBoolean(value.Accepted);
            writer.WriteInt32(value.RejectionCode);
            writer.WriteString(value.Message);
            writer.WriteUInt64(value.ActorId);
            writer.WriteString(value.ResumeToken);
        }


        /// <summary>
        /// Writes the request id, a direction as three doubles, the expected inventory revision,
        /// the selected slot and a sequence number. The direction is sent as given; this method
        /// does not normalize it.
        /// </summary>
        public static void Write_IxdeZa_Integrations_FishNet_IxdeZaHitscanCommandBroadcast(this Writer writer, global::IxdeZa.Integrations.FishNet.IxdeZaHitscanCommandBroadcast value)
        {
            writer.WriteUInt64(value.RequestId);
            writer.WriteDouble(value.DirectionX);
            writer.WriteDouble(value.DirectionY);
            writer.WriteDouble(value.DirectionZ);
            writer.WriteUInt32(value.ExpectedInventoryRevision);
            writer.WriteInt32(value.SelectedSlot);
            writer.WriteUInt64(value.Sequence);
        }


        /// <summary>
        /// Writes the request id and transport status, then HasAuthorityResult and the shot status,
        /// hit kind, distance, damage, target id, target revision, inventory revision and message.
        /// The authority fields are written even when the flag is false.
        /// </summary>
        public static void Write_IxdeZa_Integrations_FishNet_IxdeZaHitscanResultBroadcast(this Writer writer, global::IxdeZa.Integrations.FishNet.IxdeZaHitscanResultBroadcast value)
        {
            writer.WriteUInt64(value.RequestId);
            writer.WriteUInt8Unpacked(value.TransportStatus);
            writer.WriteBoolean(value.HasAuthorityResult);
            writer.WriteUInt8Unpacked(value.ShotStatus);
            writer.WriteUInt8Unpacked(value.HitKind);
            writer.WriteDouble(value.Distance);
            writer.WriteInt32(value.ActualDamage);
            writer.WriteUInt64(value.TargetId);
            writer.WriteUInt32(value.TargetRevision);
            writer.WriteUInt32(value.InventoryRevision);
            writer.WriteString(value.Message);
        }


        /// <summary>
        /// Writes the request id and kind byte, then the fields for every inventory action: a voxel
        /// address with expected chunk revision, a drop id with expected drop revision, the
        /// expected inventory revision, the hotbar slot, and three placement bytes. Every action
        /// sends all of these fields, and Kind decides which ones matter.
        /// </summary>
        public static void Write_IxdeZa_Integrations_FishNet_IxdeZaInventoryCommandBroadcast(this Writer writer, global::IxdeZa.Integrations.FishNet.IxdeZaInventoryCommandBroadcast value)
        {
            writer.WriteUInt64(value.RequestId);
            writer.WriteUInt8Unpacked(value.Kind);
            writer.WriteInt32(value.ChunkX);
            writer.WriteInt32(value.ChunkY);
            writer.WriteInt32(value.ChunkZ);
            writer.WriteInt32(value.LocalIndex);
            writer.WriteUInt32(value.ExpectedChunkRevision);
            writer.WriteUInt64(value.DropEntityId);
            writer.WriteUInt32(value.ExpectedDropRevision);
            writer.WriteUInt32(value.ExpectedInventoryRevision);
            writer.WriteInt32(value.HotbarSlot);
            writer.WriteUInt8Unpacked(value.PlacementHitFace);
            writer.WriteUInt8Unpacked(value.PlacementLocalHeight);
            writer.WriteUInt8Unpacked(value.PlacementYawQuarterTurns);
        }


        /// <summary>
        /// Writes the request id, the accepted flag, a signed status, a mining progress value sent
        /// through WriteInt32, and a message.
        /// </summary>
        public static void Write_IxdeZa_Integrations_FishNet_IxdeZaInventoryCommandResultBroadcast(this Writer writer, global::IxdeZa.Integrations.FishNet.IxdeZaInventoryCommandResultBroadcast value)
        {
            writer.WriteUInt64(value.RequestId);
            writer.WriteBoolean(value.Accepted);
            writer.WriteInt32(value.Status);
            writer.WriteInt32(value.MiningProgressPercent);
            writer.WriteString(value.Message);
        }


        /// <summary>
        /// Writes BaseRevision and Revision as 64-bit unsigned values, then the change kind byte
        /// and one item. Here the collection-level revisions are 64-bit, while the item record's
        /// own revision is 32-bit.
        /// </summary>
        public static void Write_IxdeZa_Integrations_FishNet_IxdeZaDroppedItemDeltaBroadcast(this Writer writer, global::IxdeZa.Integrations.FishNet.IxdeZaDroppedItemDeltaBroadcast value)
        {
            writer.WriteUInt64(value.BaseRevision);
            writer.WriteUInt64(value.Revision);
            writer.WriteUInt8Unpacked(value.Kind);
            Write_IxdeZa_Integrations_FishNet_IxdeZaDroppedItemWire(writer, value.Item);
        }


        /// <summary>
        /// Writes the entity id and its 32-bit revision, the item handle, the 16-bit quantity (at
        /// most 65535) and the voxel address where the item lies.
        /// </summary>
        public static void Write_IxdeZa_Integrations_FishNet_IxdeZaDroppedItemWire(this Writer writer, global::IxdeZa.Integrations.FishNet.IxdeZaDroppedItemWire value)
        {
            writer.WriteUInt64(value.EntityId);
            writer.WriteUInt32(value.Revision);
            writer.WriteUInt32(value.ItemHandle);
            writer.WriteUInt16(value.Quantity);
            writer.WriteInt32(value.ChunkX);
            writer.WriteInt32(value.ChunkY);
            writer.WriteInt32(value.ChunkZ);
            writer.WriteInt32(value.LocalIndex);
        }


        /// <summary>
        /// Writes only the known revision. It is 64-bit, matching the collection revision in the
        /// snapshot and delta messages, so the two can be compared directly.
        /// </summary>
        public static void Write_IxdeZa_Integrations_FishNet_IxdeZaDroppedItemSnapshotRequestBroadcast(this Writer writer, global::IxdeZa.Integrations.FishNet.IxdeZaDroppedItemSnapshotRequestBroadcast value)
        {
            writer.WriteUInt64(value.KnownRevision);
        }


        /// <summary>
        /// Writes the 64-bit collection revision and then every dropped item.
        /// </summary>
        public static void Write_IxdeZa_Integrations_FishNet_IxdeZaDroppedItemSnapshotBroadcast(this Writer writer, global::IxdeZa.Integrations.FishNet.IxdeZaDroppedItemSnapshotBroadcast value)
        {
            writer.WriteUInt64(value.Revision);
            Write_IxdeZa_Integrations_FishNet_IxdeZaDroppedItemWire_Array(writer, value.Items);
        }


        /// <summary>
        /// Forwards the dropped item list to WriteArray.
        /// </summary>
        public static void Write_IxdeZa_Integrations_FishNet_IxdeZaDroppedItemWire_Array(this Writer writer, global::IxdeZa.Integrations.FishNet.IxdeZaDroppedItemWire[] value)
        {
            writer.WriteArray<global::IxdeZa.Integrations.FishNet.IxdeZaDroppedItemWire>(value);
        }


        /// <summary>
        /// Writes only the node list. This snapshot carries no revision or tick.
        /// </summary>
        public static void Write_IxdeZa_Integrations_FishNet_IxdeZaGatheringNodeSnapshotBroadcast(this Writer writer, global::IxdeZa.Integrations.FishNet.IxdeZaGatheringNodeSnapshotBroadcast value)
        {
            Write_IxdeZa_Integrations_FishNet_IxdeZaGatheringNodeWire_Array(writer, value.Nodes);
        }


        /// <summary>
        /// Writes the node id and definition, its voxel address, the current and maximum stock, the
        /// respawn tick, the claiming owner id and the reservation expiry tick. Both stock values
        /// go through WriteInt32.
        /// </summary>
        public static void Write_IxdeZa_Integrations_FishNet_IxdeZaGatheringNodeWire(this Writer writer, global::IxdeZa.Integrations.FishNet.IxdeZaGatheringNodeWire value)
        {
            writer.WriteUInt64(value.NodeId);
            writer.WriteUInt32(value.DefinitionHandle);
            writer.WriteInt32(value.ChunkX);
            writer.WriteInt32(value.ChunkY);
            writer.WriteInt32(value.ChunkZ);
            writer.WriteInt32(value.LocalIndex);
            writer.WriteInt32(value.CurrentStock);
            writer.WriteInt32(value.MaxStock);
            writer.WriteUInt32(value.NextRespawnTick);
            writer.WriteUInt64(value.ClaimedOwner);
            writer.WriteUInt32(value.ReservationExpiryTick);
        }


        /// <summary>
        /// Forwards the node list to WriteArray.
        /// </summary>
        public static void Write_IxdeZa_Integrations_FishNet_IxdeZaGatheringNodeWire_Array(this Writer writer, global::IxdeZa.Integrations.FishNet.IxdeZaGatheringNodeWire[] value)
        {
            writer.WriteArray<global::IxdeZa.Integrations.FishNet.IxdeZaGatheringNodeWire>(value);
        }


        /// <summary>
        /// Writes one node with the same layout as a snapshot element, so a delta replaces one
        /// whole node record.
        /// </summary>
        public static void Write_IxdeZa_Integrations_FishNet_IxdeZaGatheringNodeDeltaBroadcast(this Writer writer, global::IxdeZa.Integrations.FishNet.IxdeZaGatheringNodeDeltaBroadcast value)
        {
            Write_IxdeZa_Integrations_FishNet_IxdeZaGatheringNodeWire(writer, value.Node);
        }


        /// <summary>
        /// Writes the request id, the node id, the actor's distance as a single, the equipped tool
        /// handle and tier, the expected inventory revision, the maximum stack as a 16-bit value,
        /// and an intent ticket as a 64-bit value.
        /// </summary>
        public static void Write_IxdeZa_Integrations_FishNet_IxdeZaGatheringInteractCommandBroadcast(this Writer writer, global::IxdeZa.Integrations.FishNet.IxdeZaGatheringInteractCommandBroadcast value)
        {
            writer.WriteUInt64(value.RequestId);
            writer.WriteUInt64(value.NodeId);
            writer.WriteSingle(value.ActorDistance);
            writer.WriteUInt32(value.EquippedToolHandle);
            writer.WriteInt32(value.ActorToolTier);
            writer.WriteUInt32(value.ExpectedInventoryRevision);
            writer.WriteUInt16(value.MaximumStack);
            writer.WriteUInt64(value.IntentTicket);
        }


        /// <summary>
        /// Writes the request id, status and message, the full node record, the yield handle and
        /// quantity, and the quality byte. Then comes an evidence block of a flag plus id, actor,
        /// mastery handle and magnitude. The evidence fields are written even when HasEvidence is
        /// false.
        /// </summary>
        public static void Write_IxdeZa_Integrations_FishNet_IxdeZaGatheringInteractResultBroadcast(this Writer writer, global::IxdeZa.Integrations.FishNet.IxdeZaGatheringInteractResultBroadcast value)
        {
            writer.WriteUInt64(value.RequestId);
            writer.WriteUInt8Unpacked(value.Status);
            writer.WriteString(value.Message);
            Write_IxdeZa_Integrations_FishNet_IxdeZaGatheringNodeWire(writer, value.Node);
            writer.WriteUInt32(value.YieldItemHandle);
            writer.WriteUInt16(value.YieldQuantity);
            writer.WriteUInt8Unpacked(value.Quality);
            writer.WriteBoolean(value.HasEvidence);
            writer.WriteUInt64(value.EvidenceId);
            writer.WriteUInt64(value.EvidenceActorId);
            writer.WriteUInt32(value.EvidenceMasteryHandle);
            writer.WriteUInt32(value.EvidenceOutcomeMagnitude);
        }


        /// <summary>
        /// Writes the market key, its revision and its currency as a 64-bit signed value, followed
        /// by the commodity list.
        /// </summary>
        public static void Write_IxdeZa_Integrations_FishNet_IxdeZaMarketSnapshotBroadcast(this Writer writer, global::IxdeZa.Integrations.FishNet.IxdeZaMarketSnapshotBroadcast value)
        {
            writer.WriteString(value.MarketKey);
            writer.WriteUInt32(value.Revision);
            writer.WriteInt64(value.Currency);
            Write_IxdeZa_Integrations_FishNet_IxdeZaMarketCommodityWire_Array(writer, value.Commodities);
        }


        /// <summary>
        /// Writes the item key as a string, the stock through WriteInt32, and the buy and sell unit
        /// prices as 64-bit signed values.
        /// </summary>
        public static void Write_IxdeZa_Integrations_FishNet_IxdeZaMarketCommodityWire(this Writer writer, global::IxdeZa.Integrations.FishNet.IxdeZaMarketCommodityWire value)
        {
            writer.WriteString(value.ItemKey);
            writer.WriteInt32(value.CurrentStock);
            writer.WriteInt64(value.UnitBuyPrice);
            writer.WriteInt64(value.UnitSellPrice);
        }


        /// <summary>
        /// Forwards the commodity list to WriteArray.
        /// </summary>
        public static void Write_IxdeZa_Integrations_FishNet_IxdeZaMarketCommodityWire_Array(this Writer writer, global::IxdeZa.Integrations.FishNet.IxdeZaMarketCommodityWire[] value)
        {
            writer.WriteArray<global::IxdeZa.Integrations.FishNet.IxdeZaMarketCommodityWire>(value);
        }


        /// <summary>
        /// Writes the request id, market key, trade type byte, item key, quantity (16-bit, at most
        /// 65535) and the market revision the client expects.
        /// </summary>
        public static void Write_IxdeZa_Integrations_FishNet_IxdeZaMarketTradeCommandBroadcast(this Writer writer, global::IxdeZa.Integrations.FishNet.IxdeZaMarketTradeCommandBroadcast value)
        {
            writer.WriteUInt64(value.RequestId);
            writer.WriteString(value.MarketKey);
            writer.WriteUInt8Unpacked(value.TradeType);
            writer.WriteString(value.ItemKey);
            writer.WriteUInt16(value.Quantity);
            writer.WriteUInt32(value.ExpectedRevision);
        }


        /// <summary>
        /// Writes an echo of the trade (market, type, item, quantity), then the unit and total
        /// prices, and finally the post-trade state: market revision, market currency, market stock
        /// and player currency. All money values are 64-bit signed. This method only writes the
        /// values it is given and computes none of them.
        /// </summary>
        public static void Write_IxdeZa_Integrations_FishNet_IxdeZaMarketTradeResultBroadcast(this Writer writer, global::IxdeZa.Integrations.FishNet.IxdeZaMarketTradeResultBroadcast value)
        {
            writer.WriteUInt64(value.RequestId);
            writer.WriteUInt8Unpacked(value.Status);
            writer.WriteString(value.MarketKey);
            writer.WriteUInt8Unpacked(value.TradeType);
            writer.WriteString(value.ItemKey);
            writer.WriteUInt16(value.Quantity);
            writer.WriteInt64(value.UnitPrice);
            writer.WriteInt64(value.TotalPrice);
            writer.WriteUInt32(value.PostTradeRevision);
            writer.WriteInt64(value.PostTradeMarketCurrency);
            writer.WriteInt32(value.PostTradeMarketStock);
            writer.WriteInt64(value.PostTradePlayerCurrency);
        }


        /// <summary>
        /// Writes the board key, the cycle index as a 64-bit value, the cycle start and next cycle
        /// ticks as 32-bit values, and then the slots.
        /// </summary>
        public static void Write_IxdeZa_Integrations_FishNet_IxdeZaCommissionBoardSnapshotBroadcast(this Writer writer, global::IxdeZa.Integrations.FishNet.IxdeZaCommissionBoardSnapshotBroadcast value)
        {
            writer.WriteString(value.BoardKey);
            writer.WriteUInt64(value.CycleIndex);
            writer.WriteUInt32(value.CycleStartTick);
            writer.WriteUInt32(value.NextCycleTick);
            Write_IxdeZa_Integrations_FishNet_IxdeZaCommissionSlotWire_Array(writer, value.Slots);
        }


        /// <summary>
        /// Writes the slot index, commission key, category byte, cycle index, status byte, the
        /// accepting player and the accepted and expiry ticks. AcceptedBy and AcceptedTick are
        /// written whatever the status is.
        /// </summary>
        public static void Write_IxdeZa_Integrations_FishNet_IxdeZaCommissionSlotWire(this Writer writer, global::IxdeZa.Integrations.FishNet.IxdeZaCommissionSlotWire value)
        {
            writer.WriteInt32(value.SlotIndex);
            writer.WriteString(value.CommissionKey);
            writer.WriteUInt8Unpacked(value.Category);
            writer.WriteUInt64(value.CycleIndex);
            writer.WriteUInt8Unpacked(value.Status);
            writer.WriteUInt64(value.AcceptedBy);
            writer.WriteUInt32(value.AcceptedTick);
            writer.WriteUInt32(value.ExpiryTick);
        }


        /// <summary>
        /// Forwards the slot list to WriteArray.
        /// </summary>
        public static void Write_IxdeZa_Integrations_FishNet_IxdeZaCommissionSlotWire_Array(this Writer writer, global::IxdeZa.Integrations.FishNet.IxdeZaCommissionSlotWire[] value)
        {
            writer.WriteArray<global::IxdeZa.Integrations.FishNet.IxdeZaCommissionSlotWire>(value);
        }


        /// <summary>
        /// Writes the owner id and then that owner's active commissions.
        /// </summary>
        public static void Write_IxdeZa_Integrations_FishNet_IxdeZaPlayerCommissionsSnapshotBroadcast(this Writer writer, global::IxdeZa.Integrations.FishNet.IxdeZaPlayerCommissionsSnapshotBroadcast value)
        {
            writer.WriteUInt64(value.OwnerId);
            Write_IxdeZa_Integrations_FishNet_IxdeZaActiveCommissionWire_Array(writer, value.ActiveCommissions);
        }


        /// <summary>
        /// Writes the instance id and board position, the commission key and category, the owner,
        /// and then the objective list. Next comes the reward record, which carries its own item
        /// list, then the accepted and expiry ticks, with the status byte last. Each active
        /// commission therefore contains two nested arrays.
        /// </summary>
        public static void Write_IxdeZa_Integrations_FishNet_IxdeZaActiveCommissionWire(this Writer writer, global::IxdeZa.Integrations.FishNet.IxdeZaActiveCommissionWire value)
        {
            writer.WriteUInt64(value.InstanceId);
            writer.WriteString(value.BoardKey);
            writer.WriteInt32(value.SlotIndex);
            writer.WriteString(value.CommissionKey);
            writer.WriteUInt8Unpacked(value.Category);
            writer.WriteUInt64(value.Owner);
            Write_IxdeZa_Integrations_FishNet_IxdeZaCommissionObjectiveWire_Array(writer, value.Objectives);
            Write_IxdeZa_Integrations_FishNet_IxdeZaCommissionRewardWire(writer, value.Reward);
            writer.WriteUInt32(value.AcceptedTick);
            writer.WriteUInt32(value.ExpiryTick);
            writer.WriteUInt8Unpacked(value.Status);
        }


        /// <summary>
        /// Writes the objective id, the kind byte, the current and target progress (both sent
        /// through WriteInt32) and a status byte. For example, 3 of 10 sends 3 and then 10.
        /// </summary>
        public static void Write_IxdeZa_Integrations_FishNet_IxdeZaCommissionObjectiveWire(this Writer writer, global::IxdeZa.Integrations.FishNet.IxdeZaCommissionObjectiveWire value)
        {
            writer.WriteUInt64(value.ObjectiveId);
            writer.WriteUInt8Unpacked(value.Kind);
            writer.WriteInt32(value.CurrentProgress);
            writer.WriteInt32(value.TargetProgress);
            writer.WriteUInt8Unpacked(value.Status);
        }


        /// <summary>
        /// Forwards the objective list to WriteArray.
        /// </summary>
        public static void Write_IxdeZa_Integrations_FishNet_IxdeZaCommissionObjectiveWire_Array(this Writer writer, global::IxdeZa.Integrations.FishNet.IxdeZaCommissionObjectiveWire[] value)
        {
            writer.WriteArray<global::IxdeZa.Integrations.FishNet.IxdeZaCommissionObjectiveWire>(value);
        }


        /// <summary>
        /// Writes the currency amount, a reputation faction key and amount, and the item rewards.
        /// It is shared by active commissions and by action results, which report GrantedReward in
        /// this same layout.
        /// </summary>
        public static void Write_IxdeZa_Integrations_FishNet_IxdeZaCommissionRewardWire(this Writer writer, global::IxdeZa.Integrations.FishNet.IxdeZaCommissionRewardWire value)
        {
            writer.WriteInt32(value.CurrencyReward);
            writer.WriteString(value.ReputationFactionKey);
            writer.WriteInt32(value.ReputationReward);
            Write_IxdeZa_Integrations_FishNet_IxdeZaCommissionItemRewardWire_Array(writer, value.ItemRewards);
        }


        /// <summary>
        /// Writes the item key as a string and the amount through WriteInt32.
        /// </summary>
        public static void Write_IxdeZa_Integrations_FishNet_IxdeZaCommissionItemRewardWire(this Writer writer, global::IxdeZa.Integrations.FishNet.IxdeZaCommissionItemRewardWire value)
        {
            writer.WriteString(value.ItemKey);
            writer.WriteInt32(value.Amount);
        }


        /// <summary>
        /// Forwards the item reward list to WriteArray.
        /// </summary>
        public static void Write_IxdeZa_Integrations_FishNet_IxdeZaCommissionItemRewardWire_Array(this Writer writer, global::IxdeZa.Integrations.FishNet.IxdeZaCommissionItemRewardWire[] value)
        {
            writer.WriteArray<global::IxdeZa.Integrations.FishNet.IxdeZaCommissionItemRewardWire>(value);
        }


        /// <summary>
        /// Forwards the active commission list to WriteArray. Each element contains objective and
        /// item reward arrays.
        /// </summary>
        public static void Write_IxdeZa_Integrations_FishNet_IxdeZaActiveCommissionWire_Array(this Writer writer, global::IxdeZa.Integrations.FishNet.IxdeZaActiveCommissionWire[] value)
        {
            writer.WriteArray<global::IxdeZa.Integrations.FishNet.IxdeZaActiveCommissionWire>(value);
        }


        /// <summary>
        /// Writes the request id and action byte, then a board position (board key and slot index)
        /// and an active commission id. Both ways of identifying a commission are sent on every
        /// command.
        /// </summary>
        public static void Write_IxdeZa_Integrations_FishNet_IxdeZaCommissionActionCommandBroadcast(this Writer writer, global::IxdeZa.Integrations.FishNet.IxdeZaCommissionActionCommandBroadcast value)
        {
            writer.WriteUInt64(value.RequestId);
            writer.WriteUInt8Unpacked(value.Action);
            writer.WriteString(value.BoardKey);
            writer.WriteInt32(value.SlotIndex);
            writer.WriteUInt64(value.ActiveCommissionId);
        }


        /// <summary>
        /// Writes the request id, the action and status bytes, a message, the instance id and the
        /// full reward record. The reward is written even for actions that grant nothing.
        /// </summary>
        public static void Write_IxdeZa_Integrations_FishNet_IxdeZaCommissionActionResultBroadcast(this Writer writer, global::IxdeZa.Integrations.FishNet.IxdeZaCommissionActionResultBroadcast value)
        {
            writer.WriteUInt64(value.RequestId);
            writer.WriteUInt8Unpacked(value.Action);
            writer.WriteUInt8Unpacked(value.Status);
            writer.WriteString(value.Message);
            writer.WriteUInt64(value.CommissionInstanceId);
            Write_IxdeZa_Integrations_FishNet_IxdeZaCommissionRewardWire(writer, value.GrantedReward);
        }


        /// <summary>
        /// Writes the request id, the target id, the expected target and inventory revisions, the
        /// selected slot and a sequence number.
        /// </summary>
        public static void Write_IxdeZa_Integrations_FishNet_IxdeZaMeleeCommandBroadcast(this Writer writer, global::IxdeZa.Integrations.FishNet.IxdeZaMeleeCommandBroadcast value)
        {
            writer.WriteUInt64(value.RequestId);
            writer.WriteUInt64(value.TargetId);
            writer.WriteUInt32(value.ExpectedTargetRevision);
            writer.WriteUInt32(value.ExpectedInventoryRevision);
            writer.WriteInt32(value.SelectedSlot);
            writer.WriteUInt64(value.Sequence);
        }


        /// <summary>
        /// Writes the request id and transport status, then the authority flag, melee status byte,
        /// damage, target id, target revision and message. The authority fields are written
        /// whatever the flag is.
        /// </summary>
        public static void Write_IxdeZa_Integrations_FishNet_IxdeZaMeleeResultBroadcast(this Writer writer, global::IxdeZa.Integrations.FishNet.IxdeZaMeleeResultBroadcast value)
        {
            writer.WriteUInt64(value.RequestId);
            writer.WriteUInt8Unpacked(value.TransportStatus);
            writer.WriteBoolean(value.HasAuthorityResult);
            writer.WriteUInt8Unpacked(value.MeleeStatus);
            writer.WriteInt32(value.ActualDamage);
            writer.WriteUInt64(value.TargetId);
            writer.WriteUInt32(value.TargetRevision);
            writer.WriteString(value.Message);
        }


        /// <summary>
        /// Writes the action and operation bytes, an expected revision, a content handle, an abort
        /// flag and a message.
        /// </summary>
        public static void Write_IxdeZa_Integrations_FishNet_IxdeZaSoakControlBroadcast(this Writer writer, global::IxdeZa.Integrations.FishNet.IxdeZaSoakControlBroadcast value)
        {
            writer.WriteUInt8Unpacked(value.Action);
            writer.WriteUInt8Unpacked(value.Operation);
            writer.WriteUInt32(value.ExpectedRevision);
            writer.WriteUInt32(value.ContentHandle);
            writer.WriteBoolean(value.Abort);
            writer.WriteString(value.Message);
        }


        /// <summary>
        /// Writes the kind byte, the role string, success, the message, the revision and content
        /// handle, and three counters sent through WriteInt32: reconnects, repairs and mismatch
        /// rejections.
        /// </summary>
        public static void Write_IxdeZa_Integrations_FishNet_IxdeZaSoakStatusBroadcast(this Writer writer, global::IxdeZa.Integrations.FishNet.IxdeZaSoakStatusBroadcast value)
        {
            writer.WriteUInt8Unpacked(value.Kind);
            writer.WriteString(value.Role);
            writer.WriteBoolean(value.Success);
            writer.WriteString(value.Message);
            writer.WriteUInt32(value.Revision);
            writer.WriteUInt32(value.ContentHandle);
            writer.WriteInt32(value.Reconnects);
            writer.WriteInt32(value.Repairs);
            writer.WriteInt32(value.MismatchRejections);
        }


        /// <summary>
        /// Writes the wagon record and then the server tick. The delta message has the same bytes.
        /// </summary>
        public static void Write_IxdeZa_Integrations_FishNet_IxdeZaEscortWagonSnapshotBroadcast(this Writer writer, global::IxdeZa.Integrations.FishNet.IxdeZaEscortWagonSnapshotBroadcast value)
        {
            Write_IxdeZa_Integrations_FishNet_IxdeZaEscortWagonWire(writer, value.Wagon);
            writer.WriteUInt32(value.ServerTick);
        }


        /// <summary>
        /// Writes the mission key, the state byte, progress as a single, the health and waypoint
        /// counts as signed 32-bit values, the position as singles, two timers as singles, and the
        /// assigned player id last.
        /// </summary>
        public static void Write_IxdeZa_Integrations_FishNet_IxdeZaEscortWagonWire(this Writer writer, global::IxdeZa.Integrations.FishNet.IxdeZaEscortWagonWire value)
        {
            writer.WriteString(value.MissionKey);
            writer.WriteUInt8Unpacked(value.State);
            writer.WriteSingle(value.ProgressRatio);
            writer.WriteInt32(value.CurrentHealth);
            writer.WriteInt32(value.MaxHealth);
            writer.WriteInt32(value.CurrentWaypointIndex);
            writer.WriteInt32(value.TotalWaypoints);
            writer.WriteSingle(value.PositionX);
            writer.WriteSingle(value.PositionY);
            writer.WriteSingle(value.PositionZ);
            writer.WriteSingle(value.RecoveryTimeRemaining);
            writer.WriteSingle(value.LeashTimer);
            writer.WriteUInt64(value.AssignedPlayerId);
        }


        /// <summary>
        /// Writes the wagon record and then the tick, exactly as the snapshot does. Only the
        /// message type tells the two apart.
        /// </summary>
        public static void Write_IxdeZa_Integrations_FishNet_IxdeZaEscortWagonDeltaBroadcast(this Writer writer, global::IxdeZa.Integrations.FishNet.IxdeZaEscortWagonDeltaBroadcast value)
        {
            Write_IxdeZa_Integrations_FishNet_IxdeZaEscortWagonWire(writer, value.Wagon);
            writer.WriteUInt32(value.ServerTick);
        }


        /// <summary>
        /// Writes the front list first and the tick after it. This is the reverse of the
        /// single-record messages, which put their record before the tick.
        /// </summary>
        public static void Write_IxdeZa_Integrations_FishNet_IxdeZaFactionFrontSnapshotBroadcast(this Writer writer, global::IxdeZa.Integrations.FishNet.IxdeZaFactionFrontSnapshotBroadcast value)
        {
            Write_IxdeZa_Integrations_FishNet_IxdeZaFactionFrontWire_Array(writer, value.Fronts);
            writer.WriteUInt32(value.ServerTick);
        }


        /// <summary>
        /// Writes three keys (front, settlement, faction), the state byte, the signed pressure and
        /// maximum pressure, and three rate fields, each sent as a 16-bit unsigned value limited to
        /// 0–65535.
        /// </summary>
        public static void Write_IxdeZa_Integrations_FishNet_IxdeZaFactionFrontWire(this Writer writer, global::IxdeZa.Integrations.FishNet.IxdeZaFactionFrontWire value)
        {
            writer.WriteString(value.FrontKey);
            writer.WriteString(value.SettlementKey);
            writer.WriteString(value.FactionKey);
            writer.WriteUInt8Unpacked(value.State);
            writer.WriteInt32(value.Pressure);
            writer.WriteInt32(value.MaxPressure);
            writer.WriteUInt16(value.PatrolSpawnRatePermille);
            writer.WriteUInt16(value.CommissionBonusPermille);
            writer.WriteUInt16(value.RouteThreatPermille);
        }


        /// <summary>
        /// Forwards the front list to WriteArray. The regional bundle uses it too.
        /// </summary>
        public static void Write_IxdeZa_Integrations_FishNet_IxdeZaFactionFrontWire_Array(this Writer writer, global::IxdeZa.Integrations.FishNet.IxdeZaFactionFrontWire[] value)
        {
            writer.WriteArray<global::IxdeZa.Integrations.FishNet.IxdeZaFactionFrontWire>(value);
        }


        /// <summary>
        /// Writes one front record and then the tick.
        /// </summary>
        public static void Write_IxdeZa_Integrations_FishNet_IxdeZaFactionFrontDeltaBroadcast(this Writer writer, global::IxdeZa.Integrations.FishNet.IxdeZaFactionFrontDeltaBroadcast value)
        {
            Write_IxdeZa_Integrations_FishNet_IxdeZaFactionFrontWire(writer, value.Front);
            writer.WriteUInt32(value.ServerTick);
        }


        /// <summary>
        /// Writes the boss record and then the tick.
        /// </summary>
        public static void Write_IxdeZa_Integrations_FishNet_IxdeZaEliteBossSnapshotBroadcast(this Writer writer, global::IxdeZa.Integrations.FishNet.IxdeZaEliteBossSnapshotBroadcast value)
        {
            Write_IxdeZa_Integrations_FishNet_IxdeZaEliteBossWire(writer, value.Boss);
            writer.WriteUInt32(value.ServerTick);
        }


        /// <summary>
        /// Writes three keys, the state byte, the current and maximum health as unsigned 32-bit
        /// values, the claiming party, the reservation and respawn ticks, the seconds left until
        /// respawn, and the spawn voxel address.
        /// </summary>
        public static void Write_IxdeZa_Integrations_FishNet_IxdeZaEliteBossWire(this Writer writer, global::IxdeZa.Integrations.FishNet.IxdeZaEliteBossWire value)
        {
            writer.WriteString(value.BossKey);
            writer.WriteString(value.CreatureKey);
            writer.WriteString(value.LandmarkKey);
            writer.WriteUInt8Unpacked(value.State);
            writer.WriteUInt32(value.CurrentHealth);
            writer.WriteUInt32(value.MaxHealth);
            writer.WriteUInt64(value.ClaimedPartyId);
            writer.WriteUInt32(value.ReservationExpiryTick);
            writer.WriteUInt32(value.RespawnAvailableTick);
            writer.WriteUInt32(value.RespawnSecondsRemaining);
            writer.WriteInt32(value.SpawnAddressChunkX);
            writer.WriteInt32(value.SpawnAddressChunkY);
            writer.WriteInt32(value.SpawnAddressChunkZ);
            writer.WriteInt32(value.SpawnAddressLocalIndex);
        }


        /// <summary>
        /// Writes every market snapshot and then one shared tick.
        /// </summary>
        public static void Write_IxdeZa_Integrations_FishNet_IxdeZaMultiMarketSnapshotBroadcast(this Writer writer, global::IxdeZa.Integrations.FishNet.IxdeZaMultiMarketSnapshotBroadcast value)
        {
            Write_IxdeZa_Integrations_FishNet_IxdeZaMarketSnapshotBroadcast_Array(writer, value.Markets);
            writer.WriteUInt32(value.ServerTick);
        }


        /// <summary>
        /// Forwards to WriteArray. Each element is a full market snapshot, including its commodity
        /// list, so this message grows with markets × commodities.
        /// </summary>
        public static void Write_IxdeZa_Integrations_FishNet_IxdeZaMarketSnapshotBroadcast_Array(this Writer writer, global::IxdeZa.Integrations.FishNet.IxdeZaMarketSnapshotBroadcast[] value)
        {
            writer.WriteArray<global::IxdeZa.Integrations.FishNet.IxdeZaMarketSnapshotBroadcast>(value);
        }


        /// <summary>
        /// Writes, in fixed order, one wagon, the front list, one boss, the market list and the
        /// tick. The result is the same data as the four regional messages above, combined into a
        /// single message with one tick instead of four.
        /// </summary>
        public static void Write_IxdeZa_Integrations_FishNet_IxdeZaRegionalSnapshotBundleBroadcast(this Writer writer, global::IxdeZa.Integrations.FishNet.IxdeZaRegionalSnapshotBundleBroadcast value)
        {
            Write_IxdeZa_Integrations_FishNet_IxdeZaEscortWagonWire(writer, value.EscortWagon);
            Write_IxdeZa_Integrations_FishNet_IxdeZaFactionFrontWire_Array(writer, value.Fronts);
            Write_IxdeZa_Integrations_FishNet_IxdeZaEliteBossWire(writer, value.Boss);
            Write_IxdeZa_Integrations_FishNet_IxdeZaMarketSnapshotBroadcast_Array(writer, value.Markets);
            writer.WriteUInt32(value.ServerTick);
        }


        /// <summary>
        /// Writes the request id and a region key string.
        /// </summary>
        public static void Write_IxdeZa_Integrations_FishNet_IxdeZaRegionalRefreshCommandBroadcast(this Writer writer, global::IxdeZa.Integrations.FishNet.IxdeZaRegionalRefreshCommandBroadcast value)
        {
            writer.WriteUInt64(value.RequestId);
            writer.WriteString(value.RegionKey);
        }


        /// <summary>
        /// Writes the request id, the owner, the last accepted sequence, the transport status byte,
        /// a signed authority status and a message.
        /// </summary>
        public static void Write_IxdeZa_Integrations_FishNet_IxdeZaSurfaceAttachmentResultBroadcast(this Writer writer, global::IxdeZa.Integrations.FishNet.IxdeZaSurfaceAttachmentResultBroadcast value)
        {
            writer.WriteUInt64(value.RequestId);
            writer.WriteUInt64(value.OwnerId);
            writer.WriteUInt64(value.LastAcceptedSequence);
            writer.WriteUInt8Unpacked(value.TransportStatus);
            writer.WriteInt32(value.AuthorityStatus);
            writer.WriteString(value.Message);
        }


        /// <summary>
        /// Writes the 64-bit revision and then every attachment record.
        /// </summary>
        public static void Write_IxdeZa_Integrations_FishNet_IxdeZaSurfaceAttachmentSnapshotBroadcast(this Writer writer, global::IxdeZa.Integrations.FishNet.IxdeZaSurfaceAttachmentSnapshotBroadcast value)
        {
            writer.WriteUInt64(value.Revision);
            Write_IxdeZa_Integrations_FishNet_IxdeZaSurfaceAttachmentObserverWire_Array(writer, value.Attachments);
        }


        /// <summary>
        /// Writes the entity and owner ids, the item key, the support voxel address, the target
        /// voxel address, and the face and debit bytes. Each attachment carries two full addresses.
        /// </summary>
        public static void Write_IxdeZa_Integrations_FishNet_IxdeZaSurfaceAttachmentObserverWire(this Writer writer, global::IxdeZa.Integrations.FishNet.IxdeZaSurfaceAttachmentObserverWire value)
        {
            writer.WriteUInt64(value.EntityId);
            writer.WriteUInt64(value.OwnerId);
            writer.WriteString(value.ItemKey);
            writer.WriteInt32(value.SupportChunkX);
            writer.WriteInt32(value.SupportChunkY);
            writer.WriteInt32(value.SupportChunkZ);
            writer.WriteInt32(value.SupportLocalIndex);
            writer.WriteInt32(value.TargetChunkX);
            writer.WriteInt32(value.TargetChunkY);
            writer.WriteInt32(value.TargetChunkZ);
            writer.WriteInt32(value.TargetLocalIndex);
            writer.WriteUInt8Unpacked(value.Face);
            writer.WriteUInt8Unpacked(value.Debit);
        }


        /// <summary>
        /// Forwards the attachment list to WriteArray.
        /// </summary>
        public static void Write_IxdeZa_Integrations_FishNet_IxdeZaSurfaceAttachmentObserverWire_Array(this Writer writer, global::IxdeZa.Integrations.FishNet.IxdeZaSurfaceAttachmentObserverWire[] value)
        {
            writer.WriteArray<global::IxdeZa.Integrations.FishNet.IxdeZaSurfaceAttachmentObserverWire>(value);
        }


        /// <summary>
        /// Writes only the known revision. Like the snapshot revision, it is 64-bit.
        /// </summary>
        public static void Write_IxdeZa_Integrations_FishNet_IxdeZaSurfaceAttachmentSnapshotRequestBroadcast(this Writer writer, global::IxdeZa.Integrations.FishNet.IxdeZaSurfaceAttachmentSnapshotRequestBroadcast value)
        {
            writer.WriteUInt64(value.KnownRevision);
        }


        /// <summary>
        /// Writes the owner id and the last sequence number accepted from that owner.
        /// </summary>
        public static void Write_IxdeZa_Integrations_FishNet_IxdeZaSurfaceAttachmentOwnerStateBroadcast(this Writer writer, global::IxdeZa.Integrations.FishNet.IxdeZaSurfaceAttachmentOwnerStateBroadcast value)
        {
            writer.WriteUInt64(value.OwnerId);
            writer.WriteUInt64(value.LastAcceptedSequence);
        }


        /// <summary>
        /// Writes the request id, kind byte, sequence, expected inventory revision and selected
        /// slot, then the support voxel address, the face byte and the attachment id. The
        /// attachment id is sent for every kind of command.
        /// </summary>
        public static void Write_IxdeZa_Integrations_FishNet_IxdeZaSurfaceAttachmentCommandBroadcast(this Writer writer, global::IxdeZa.Integrations.FishNet.IxdeZaSurfaceAttachmentCommandBroadcast value)
        {
            writer.WriteUInt64(value.RequestId);
            writer.WriteUInt8Unpacked(value.Kind);
            writer.WriteUInt64(value.Sequence);
            writer.WriteUInt32(value.ExpectedInventoryRevision);
            writer.WriteInt32(value.SelectedSlot);
            writer.WriteInt32(value.SupportChunkX);
            writer.WriteInt32(value.SupportChunkY);
            writer.WriteInt32(value.SupportChunkZ);
            writer.WriteInt32(value.SupportLocalIndex);
            writer.WriteUInt8Unpacked(value.Face);
            writer.WriteUInt64(value.AttachmentId);
        }


        /// <summary>
        /// Has the same field layout as the hitscan command: request id, direction as three
        /// doubles, inventory revision, slot and sequence.
        /// </summary>
        public static void Write_IxdeZa_Integrations_FishNet_IxdeZaTimedProjectileCommandBroadcast(this Writer writer, global::IxdeZa.Integrations.FishNet.IxdeZaTimedProjectileCommandBroadcast value)
        {
            writer.WriteUInt64(value.RequestId);
            writer.WriteDouble(value.DirectionX);
            writer.WriteDouble(value.DirectionY);
            writer.WriteDouble(value.DirectionZ);
            writer.WriteUInt32(value.ExpectedInventoryRevision);
            writer.WriteInt32(value.SelectedSlot);
            writer.WriteUInt64(value.Sequence);
        }


        /// <summary>
        /// Writes the request id and transport status, then the authority flag, launch status,
        /// instance id, position and velocity as doubles, spawn and detonation times as 64-bit
        /// values, inventory revision and message. Everything after the flag is written whatever
        /// the flag is.
        /// </summary>
        public static void Write_IxdeZa_Integrations_FishNet_IxdeZaTimedProjectileResultBroadcast(this Writer writer, global::IxdeZa.Integrations.FishNet.IxdeZaTimedProjectileResultBroadcast value)
        {
            writer.WriteUInt64(value.RequestId);
            writer.WriteUInt8Unpacked(value.TransportStatus);
            writer.WriteBoolean(value.HasAuthorityResult);
            writer.WriteUInt8Unpacked(value.LaunchStatus);
            writer.WriteUInt64(value.InstanceId);
            writer.WriteDouble(value.PositionX);
            writer.WriteDouble(value.PositionY);
            writer.WriteDouble(value.PositionZ);
            writer.WriteDouble(value.VelocityX);
            writer.WriteDouble(value.VelocityY);
            writer.WriteDouble(value.VelocityZ);
            writer.WriteUInt64(value.SpawnedAt);
            writer.WriteUInt64(value.DetonatesAt);
            writer.WriteUInt32(value.InventoryRevision);
            writer.WriteString(value.Message);
        }


        /// <summary>
        /// Writes a single byte, so even a request with no real content has a one-byte body.
        /// </summary>
        public static void Write_IxdeZa_Integrations_FishNet_IxdeZaTimedProjectileObserverSnapshotRequestBroadcast(this Writer writer, global::IxdeZa.Integrations.FishNet.IxdeZaTimedProjectileObserverSnapshotRequestBroadcast value)
        {
            writer.WriteUInt8Unpacked(value.Reserved);
        }


        /// <summary>
        /// Writes the revision and the last detonation event id, both 64-bit, and then the live
        /// projectile list.
        /// </summary>
        public static void Write_IxdeZa_Integrations_FishNet_IxdeZaTimedProjectileObserverSnapshotBroadcast(this Writer writer, global::IxdeZa.Integrations.FishNet.IxdeZaTimedProjectileObserverSnapshotBroadcast value)
        {
            writer.WriteUInt64(value.Revision);
            writer.WriteUInt64(value.LastDetonationEventId);
            Write_IxdeZa_Integrations_FishNet_IxdeZaTimedProjectileObserverWire_Array(writer, value.Projectiles);
        }


        /// <summary>
        /// Writes the instance and owner, the item key, the position and velocity as doubles, the
        /// spawn, detonation and advanced-through times as 64-bit values, and the stopped flag
        /// last.
        /// </summary>
        public static void Write_IxdeZa_Integrations_FishNet_IxdeZaTimedProjectileObserverWire(this Writer writer, global::IxdeZa.Integrations.FishNet.IxdeZaTimedProjectileObserverWire value)
        {
            writer.WriteUInt64(value.InstanceId);
            writer.WriteUInt64(value.OwnerId);
            writer.WriteString(value.ItemKey);
            writer.WriteDouble(value.PositionX);
            writer.WriteDouble(value.PositionY);
            writer.WriteDouble(value.PositionZ);
            writer.WriteDouble(value.VelocityX);
            writer.WriteDouble(value.VelocityY);
            writer.WriteDouble(value.VelocityZ);
            writer.WriteUInt64(value.SpawnedAt);
            writer.WriteUInt64(value.DetonatesAt);
            writer.WriteUInt64(value.AdvancedThrough);
            writer.WriteBoolean(value.IsStopped);
        }


        /// <summary>
        /// Forwards the projectile list to WriteArray.
        /// </summary>
        public static void Write_IxdeZa_Integrations_FishNet_IxdeZaTimedProjectileObserverWire_Array(this Writer writer, global::IxdeZa.Integrations.FishNet.IxdeZaTimedProjectileObserverWire[] value)
        {
            writer.WriteArray<global::IxdeZa.Integrations.FishNet.IxdeZaTimedProjectileObserverWire>(value);
        }


        /// <summary>
        /// Writes the event id, the instance and owner, the commit time, the item key and the
        /// position as three doubles.
        /// </summary>
        public static void Write_IxdeZa_Integrations_FishNet_IxdeZaTimedProjectileDetonationBroadcast(this Writer writer, global::IxdeZa.Integrations.FishNet.IxdeZaTimedProjectileDetonationBroadcast value)
        {
            writer.WriteUInt64(value.EventId);
            writer.WriteUInt64(value.InstanceId);
            writer.WriteUInt64(value.OwnerId);
            writer.WriteUInt64(value.CommittedAt);
            writer.WriteString(value.ItemKey);
            writer.WriteDouble(value.PositionX);
            writer.WriteDouble(value.PositionY);
            writer.WriteDouble(value.PositionZ);
        }


        /// <summary>
        /// Writes only the chunk delta list. Each element carries its own revisions.
        /// </summary>
        public static void Write_IxdeZa_Integrations_FishNet_IxdeZaVoxelDeltaBatchBroadcast(this Writer writer, global::IxdeZa.Integrations.FishNet.IxdeZaVoxelDeltaBatchBroadcast value)
        {
            Write_IxdeZa_Integrations_FishNet_IxdeZaVoxelChunkDeltaWire_Array(writer, value.Chunks);
        }


        /// <summary>
        /// Writes the chunk coordinate, the base and new revisions, and that chunk's writes. It has
        /// the same shape as the single voxel delta, except that each write carries a string key.
        /// </summary>
        public static void Write_IxdeZa_Integrations_FishNet_IxdeZaVoxelChunkDeltaWire(this Writer writer, global::IxdeZa.Integrations.FishNet.IxdeZaVoxelChunkDeltaWire value)
        {
            writer.WriteInt32(value.ChunkX);
            writer.WriteInt32(value.ChunkY);
            writer.WriteInt32(value.ChunkZ);
            writer.WriteUInt32(value.BaseRevision);
            writer.WriteUInt32(value.Revision);
            Write_IxdeZa_Integrations_FishNet_IxdeZaStableVoxelWriteWire_Array(writer, value.Writes);
        }


        /// <summary>
        /// Writes the voxel index and a string content key in place of the numeric handle used by
        /// IxdeZaVoxelWriteWire.
        /// </summary>
        public static void Write_IxdeZa_Integrations_FishNet_IxdeZaStableVoxelWriteWire(this Writer writer, global::IxdeZa.Integrations.FishNet.IxdeZaStableVoxelWriteWire value)
        {
            writer.WriteInt32(value.LocalIndex);
            writer.WriteString(value.ContentKey);
        }


        /// <summary>
        /// Forwards the stable write list to WriteArray.
        /// </summary>
        public static void Write_IxdeZa_Integrations_FishNet_IxdeZaStableVoxelWriteWire_Array(this Writer writer, global::IxdeZa.Integrations.FishNet.IxdeZaStableVoxelWriteWire[] value)
        {
            writer.WriteArray<global::IxdeZa.Integrations.FishNet.IxdeZaStableVoxelWriteWire>(value);
        }


        /// <summary>
        /// Forwards the chunk delta list to WriteArray. The data nests two levels: chunks, then
        /// writes.
        /// </summary>
        public static void Write_IxdeZa_Integrations_FishNet_IxdeZaVoxelChunkDeltaWire_Array(this Writer writer, global::IxdeZa.Integrations.FishNet.IxdeZaVoxelChunkDeltaWire[] value)
        {
            writer.WriteArray<global::IxdeZa.Integrations.FishNet.IxdeZaVoxelChunkDeltaWire>(value);
        }


        /// <summary>
        /// Writes the request id and then the list of chunk requests, each with its own known
        /// revision.
        /// </summary>
        public static void Write_IxdeZa_Integrations_FishNet_IxdeZaVoxelSnapshotBatchRequest(this Writer writer, global::IxdeZa.Integrations.FishNet.IxdeZaVoxelSnapshotBatchRequest value)
        {
            writer.WriteUInt64(value.RequestId);
            Write_IxdeZa_Integrations_FishNet_IxdeZaChunkSnapshotRequestBroadcast_Array(writer, value.Chunks);
        }


        /// <summary>
        /// Writes the chunk coordinate and the known revision. This is the scoped chunk request
        /// without the scope prefix, and here it is also used as an array element.
        /// </summary>
        public static void Write_IxdeZa_Integrations_FishNet_IxdeZaChunkSnapshotRequestBroadcast(this Writer writer, global::IxdeZa.Integrations.FishNet.IxdeZaChunkSnapshotRequestBroadcast value)
        {
            writer.WriteInt32(value.ChunkX);
            writer.WriteInt32(value.ChunkY);
            writer.WriteInt32(value.ChunkZ);
            writer.WriteUInt32(value.KnownRevision);
        }


        /// <summary>
        /// Forwards the request list to WriteArray.
        /// </summary>
        public static void Write_IxdeZa_Integrations_FishNet_IxdeZaChunkSnapshotRequestBroadcast_Array(this Writer writer, global::IxdeZa.Integrations.FishNet.IxdeZaChunkSnapshotRequestBroadcast[] value)
        {
            writer.WriteArray<global::IxdeZa.Integrations.FishNet.IxdeZaChunkSnapshotRequestBroadcast>(value);
        }


        /// <summary>
        /// Writes the request id, the chunk snapshots and then an error string. The error is
        /// written after the list even when the list is full.
        /// </summary>
        public static void Write_IxdeZa_Integrations_FishNet_IxdeZaVoxelSnapshotBatchBroadcast(this Writer writer, global::IxdeZa.Integrations.FishNet.IxdeZaVoxelSnapshotBatchBroadcast value)
        {
            writer.WriteUInt64(value.RequestId);
            Write_IxdeZa_Integrations_FishNet_IxdeZaChunkSnapshotBroadcast_Array(writer, value.Chunks);
            writer.WriteString(value.Error);
        }


        /// <summary>
        /// Writes the schema version, coordinate, revision, three hash strings, the 16-bit flags,
        /// the declared payload length and hash, and the payload array. This method compares none
        /// of these values with one another.
        /// </summary>
        public static void Write_IxdeZa_Integrations_FishNet_IxdeZaChunkSnapshotBroadcast(this Writer writer, global::IxdeZa.Integrations.FishNet.IxdeZaChunkSnapshotBroadcast value)
        {
            writer.WriteUInt16(value.SchemaVersion);
            writer.WriteInt32(value.ChunkX);
            writer.WriteInt32(value.ChunkY);
            writer.WriteInt32(value.ChunkZ);
            writer.WriteUInt32(value.Revision);
            writer.WriteString(value.PackSetHash);
            writer.WriteString(value.MappingHash);
            writer.WriteString(value.ContentHash);
            writer.WriteUInt16(value.Flags);
            writer.WriteInt32(value.DeclaredPayloadLength);
            writer.WriteString(value.DeclaredPayloadHash);
            Write_System_Byte_Array(writer, value.Payload);
        }


        /// <summary>
        /// Forwards the snapshot list to WriteArray. Each element includes its own payload byte
        /// array.
        /// </summary>
        public static void Write_IxdeZa_Integrations_FishNet_IxdeZaChunkSnapshotBroadcast_Array(this Writer writer, global::IxdeZa.Integrations.FishNet.IxdeZaChunkSnapshotBroadcast[] value)
        {
            writer.WriteArray<global::IxdeZa.Integrations.FishNet.IxdeZaChunkSnapshotBroadcast>(value);
        }


        /// <summary>
        /// Writes the request id, the voxel address (chunk coordinate plus local index), the
        /// operation byte, the content handle and the expected revision.
        /// </summary>
        public static void Write_IxdeZa_Integrations_FishNet_IxdeZaVoxelCommandBroadcast(this Writer writer, global::IxdeZa.Integrations.FishNet.IxdeZaVoxelCommandBroadcast value)
        {
            writer.WriteUInt64(value.RequestId);
            writer.WriteInt32(value.ChunkX);
            writer.WriteInt32(value.ChunkY);
            writer.WriteInt32(value.ChunkZ);
            writer.WriteInt32(value.LocalIndex);
            writer.WriteUInt8Unpacked(value.Operation);
            writer.WriteUInt32(value.ContentHandle);
            writer.WriteUInt32(value.ExpectedRevision);
        }


        /// <summary>
        /// Writes the request id, the accepted flag, a signed status and a message.
        /// </summary>
        public static void Write_IxdeZa_Integrations_FishNet_IxdeZaVoxelCommandResultBroadcast(this Writer writer, global::IxdeZa.Integrations.FishNet.IxdeZaVoxelCommandResultBroadcast value)
        {
            writer.WriteUInt64(value.RequestId);
            writer.WriteBoolean(value.Accepted);
            writer.WriteInt32(value.Status);
            writer.WriteString(value.Message);
        }


        /// <summary>
        /// Writes the chunk coordinate, the base and new revisions and the list of writes. It is
        /// the scoped delta without the route scope prefix.
        /// </summary>
        public static void Write_IxdeZa_Integrations_FishNet_IxdeZaVoxelDeltaBroadcast(this Writer writer, global::IxdeZa.Integrations.FishNet.IxdeZaVoxelDeltaBroadcast value)
        {
            writer.WriteInt32(value.ChunkX);
            writer.WriteInt32(value.ChunkY);
            writer.WriteInt32(value.ChunkZ);
            writer.WriteUInt32(value.BaseRevision);
            writer.WriteUInt32(value.Revision);
            Write_IxdeZa_Integrations_FishNet_IxdeZaVoxelWriteWire_Array(writer, value.Writes);
        }


        /// <summary>
        /// Writes the request id, the voxel address, the expected revision and content handle, and
        /// finally the action byte. The content handle is sent together with the revision, so the
        /// receiver has both values to check against its own copy of the voxel.
        /// </summary>
        public static void Write_IxdeZa_Integrations_FishNet_IxdeZaVoxelStateInteractionBroadcast(this Writer writer, global::IxdeZa.Integrations.FishNet.IxdeZaVoxelStateInteractionBroadcast value)
        {
            writer.WriteUInt64(value.RequestId);
            writer.WriteInt32(value.ChunkX);
            writer.WriteInt32(value.ChunkY);
            writer.WriteInt32(value.ChunkZ);
            writer.WriteInt32(value.LocalIndex);
            writer.WriteUInt32(value.ExpectedRevision);
            writer.WriteUInt32(value.ExpectedContentHandle);
            writer.WriteUInt8Unpacked(value.Action);
        }


    }

    #pragma warning restore 1591
}
