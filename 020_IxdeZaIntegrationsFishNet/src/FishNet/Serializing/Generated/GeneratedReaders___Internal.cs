/*
 * Decodes the game's network messages from a FishNet Reader into broadcast and wire values. At
 * load, InitializeOnce registers one Func<Reader, T> per message, nested wire type, enum and array
 * type with GenericReader<T>, so any of these types can be decoded by type alone. Each Read method
 * builds its result in an object initializer, which C# evaluates top to bottom, so member order is
 * the byte order and must match what the sender wrote. Nested single values are decoded by calling
 * the sibling Read methods directly, while arrays go through reader.ReadArrayAllocated<T>, which
 * resolves element decoding by type. No state is kept between calls; each method consumes bytes
 * from the reader it is given and leaves the position just past its last field.
 */
using System;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Object;
using FishNet.Serializing;
using FishNet.Transporting;
using GameKit.Dependencies.Utilities;
using UnityEngine;


namespace FishNet.Serializing.Generated
{
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto, CharSet = System.Runtime.InteropServices.CharSet.Auto)]
    public static class GeneratedReaders___Internal
    {
        /// <summary>
        /// Unity calls this private static method on its own at player start, and it has no callers
        /// in this class. With no load-type argument the attribute uses Unity's default timing,
        /// which is after the first scene has loaded.
        /// </summary>
        [RuntimeInitializeOnLoadMethod]
        private static void InitializeOnce()
        {
            // The order of these registrations carries no dependency. Nested single values are
            // read by direct method calls, not through GenericReader, and array elements are
            // resolved only when an array is actually read, which is after this method has
            // finished. Each type in the list is registered exactly once.
            GenericReader<IxdeZa.Integrations.FishNet.IxdeZaFormulaEditCommandBroadcast>.SetRead(new Func<Reader, IxdeZa.Integrations.FishNet.IxdeZaFormulaEditCommandBroadcast>(ReadFormulaEditCommandBroadcast));
            GenericReader<IxdeZa.Integrations.FishNet.IxdeZaFormulaCellWire>.SetRead(new Func<Reader, IxdeZa.Integrations.FishNet.IxdeZaFormulaCellWire>(ReadFormulaCellWire));
            GenericReader<IxdeZa.Integrations.FishNet.IxdeZaFormulaCellWire[]>.SetRead(new Func<Reader, IxdeZa.Integrations.FishNet.IxdeZaFormulaCellWire[]>(ReadFormulaCellWireArray));
            GenericReader<IxdeZa.Integrations.FishNet.IxdeZaFormulaDeleteCommandBroadcast>.SetRead(new Func<Reader, IxdeZa.Integrations.FishNet.IxdeZaFormulaDeleteCommandBroadcast>(ReadFormulaDeleteCommandBroadcast));
            GenericReader<IxdeZa.Integrations.FishNet.IxdeZaFormulaEditResultBroadcast>.SetRead(new Func<Reader, IxdeZa.Integrations.FishNet.IxdeZaFormulaEditResultBroadcast>(ReadFormulaEditResultBroadcast));
            // FormulaAuthorityError is the one enum registered here, and its reader is a byte cast
            // rather than an object initializer. Any generic read of this type therefore takes
            // exactly one byte from the stream.
            GenericReader<IxdeZa.Core.Simulation.FormulaAuthorityError>.SetRead(new Func<Reader, IxdeZa.Core.Simulation.FormulaAuthorityError>(ReadFormulaAuthorityError));
            GenericReader<IxdeZa.Integrations.FishNet.IxdeZaFormulaOwnerSnapshotBroadcast>.SetRead(new Func<Reader, IxdeZa.Integrations.FishNet.IxdeZaFormulaOwnerSnapshotBroadcast>(ReadFormulaOwnerSnapshotBroadcast));
            GenericReader<IxdeZa.Integrations.FishNet.IxdeZaFormulaSourceSnapshotBroadcast>.SetRead(new Func<Reader, IxdeZa.Integrations.FishNet.IxdeZaFormulaSourceSnapshotBroadcast>(ReadFormulaSourceSnapshotBroadcast));
            GenericReader<IxdeZa.Integrations.FishNet.IxdeZaFormulaSourceSnapshotBroadcast[]>.SetRead(new Func<Reader, IxdeZa.Integrations.FishNet.IxdeZaFormulaSourceSnapshotBroadcast[]>(ReadFormulaSourceSnapshotBroadcastArray));
            GenericReader<IxdeZa.Integrations.FishNet.IxdeZaFormulaEquipCommandBroadcast>.SetRead(new Func<Reader, IxdeZa.Integrations.FishNet.IxdeZaFormulaEquipCommandBroadcast>(ReadFormulaEquipCommandBroadcast));
            GenericReader<IxdeZa.Integrations.FishNet.IxdeZaFormulaEquipResultBroadcast>.SetRead(new Func<Reader, IxdeZa.Integrations.FishNet.IxdeZaFormulaEquipResultBroadcast>(ReadFormulaEquipResultBroadcast));
            GenericReader<IxdeZa.Integrations.FishNet.IxdeZaAbilityCommandBroadcast>.SetRead(new Func<Reader, IxdeZa.Integrations.FishNet.IxdeZaAbilityCommandBroadcast>(ReadAbilityCommandBroadcast));
            GenericReader<IxdeZa.Integrations.FishNet.IxdeZaAbilityTargetWire>.SetRead(new Func<Reader, IxdeZa.Integrations.FishNet.IxdeZaAbilityTargetWire>(ReadAbilityTargetWire));
            GenericReader<IxdeZa.Integrations.FishNet.IxdeZaAbilityActorSnapshotBroadcast>.SetRead(new Func<Reader, IxdeZa.Integrations.FishNet.IxdeZaAbilityActorSnapshotBroadcast>(ReadAbilityActorSnapshotBroadcast));
            GenericReader<IxdeZa.Integrations.FishNet.IxdeZaAbilityActorSnapshotWire>.SetRead(new Func<Reader, IxdeZa.Integrations.FishNet.IxdeZaAbilityActorSnapshotWire>(ReadAbilityActorSnapshotWire));
            GenericReader<IxdeZa.Integrations.FishNet.IxdeZaAbilityCastWire>.SetRead(new Func<Reader, IxdeZa.Integrations.FishNet.IxdeZaAbilityCastWire>(ReadAbilityCastWire));
            GenericReader<IxdeZa.Integrations.FishNet.IxdeZaAbilityResourceWire>.SetRead(new Func<Reader, IxdeZa.Integrations.FishNet.IxdeZaAbilityResourceWire>(ReadAbilityResourceWire));
            GenericReader<IxdeZa.Integrations.FishNet.IxdeZaAbilityResourceWire[]>.SetRead(new Func<Reader, IxdeZa.Integrations.FishNet.IxdeZaAbilityResourceWire[]>(ReadAbilityResourceWireArray));
            // uint[] is registered beside the custom types because ReadUInt32Array backs several
            // different members: UnlockedAbilityHandles, ChildEffectHandles, TechniqueHandles,
            // Knowledge and Titles. All of them share one array format, so a change to it affects
            // every one of those fields at once.
            GenericReader<uint[]>.SetRead(new Func<Reader, uint[]>(ReadUInt32Array));
            GenericReader<IxdeZa.Integrations.FishNet.IxdeZaAbilityCooldownWire>.SetRead(new Func<Reader, IxdeZa.Integrations.FishNet.IxdeZaAbilityCooldownWire>(ReadAbilityCooldownWire));
            GenericReader<IxdeZa.Integrations.FishNet.IxdeZaAbilityCooldownWire[]>.SetRead(new Func<Reader, IxdeZa.Integrations.FishNet.IxdeZaAbilityCooldownWire[]>(ReadAbilityCooldownWireArray));
            GenericReader<IxdeZa.Integrations.FishNet.IxdeZaAbilityStatusWire>.SetRead(new Func<Reader, IxdeZa.Integrations.FishNet.IxdeZaAbilityStatusWire>(ReadAbilityStatusWire));
            GenericReader<IxdeZa.Integrations.FishNet.IxdeZaAbilityStatusWire[]>.SetRead(new Func<Reader, IxdeZa.Integrations.FishNet.IxdeZaAbilityStatusWire[]>(ReadAbilityStatusWireArray));
            GenericReader<IxdeZa.Integrations.FishNet.IxdeZaAbilityTargetSnapshotBroadcast>.SetRead(new Func<Reader, IxdeZa.Integrations.FishNet.IxdeZaAbilityTargetSnapshotBroadcast>(ReadAbilityTargetSnapshotBroadcast));
            GenericReader<IxdeZa.Integrations.FishNet.IxdeZaAbilityTargetSnapshotWire>.SetRead(new Func<Reader, IxdeZa.Integrations.FishNet.IxdeZaAbilityTargetSnapshotWire>(ReadAbilityTargetSnapshotWire));
            GenericReader<IxdeZa.Integrations.FishNet.IxdeZaAbilityTargetSnapshotWire[]>.SetRead(new Func<Reader, IxdeZa.Integrations.FishNet.IxdeZaAbilityTargetSnapshotWire[]>(ReadAbilityTargetSnapshotWireArray));
            GenericReader<IxdeZa.Integrations.FishNet.IxdeZaAbilityEventBatchBroadcast>.SetRead(new Func<Reader, IxdeZa.Integrations.FishNet.IxdeZaAbilityEventBatchBroadcast>(ReadAbilityEventBatchBroadcast));
            GenericReader<IxdeZa.Integrations.FishNet.IxdeZaAbilityDecisionWire>.SetRead(new Func<Reader, IxdeZa.Integrations.FishNet.IxdeZaAbilityDecisionWire>(ReadAbilityDecisionWire));
            GenericReader<IxdeZa.Integrations.FishNet.IxdeZaAbilityResultWire>.SetRead(new Func<Reader, IxdeZa.Integrations.FishNet.IxdeZaAbilityResultWire>(ReadAbilityResultWire));
            GenericReader<IxdeZa.Integrations.FishNet.IxdeZaAbilityEffectEventWire>.SetRead(new Func<Reader, IxdeZa.Integrations.FishNet.IxdeZaAbilityEffectEventWire>(ReadAbilityEffectEventWire));
            GenericReader<IxdeZa.Integrations.FishNet.IxdeZaAbilityEffectEventWire[]>.SetRead(new Func<Reader, IxdeZa.Integrations.FishNet.IxdeZaAbilityEffectEventWire[]>(ReadAbilityEffectEventWireArray));
            GenericReader<IxdeZa.Integrations.FishNet.IxdeZaAbilityDecisionWire[]>.SetRead(new Func<Reader, IxdeZa.Integrations.FishNet.IxdeZaAbilityDecisionWire[]>(ReadAbilityDecisionWireArray));
            GenericReader<IxdeZa.Integrations.FishNet.IxdeZaAbilityResultBroadcast>.SetRead(new Func<Reader, IxdeZa.Integrations.FishNet.IxdeZaAbilityResultBroadcast>(ReadAbilityResultBroadcast));
            GenericReader<IxdeZa.Integrations.FishNet.IxdeZaCreatureInteractionCommandBroadcast>.SetRead(new Func<Reader, IxdeZa.Integrations.FishNet.IxdeZaCreatureInteractionCommandBroadcast>(ReadCreatureInteractionCommandBroadcast));
            GenericReader<IxdeZa.Integrations.FishNet.IxdeZaCreatureSnapshotBroadcast>.SetRead(new Func<Reader, IxdeZa.Integrations.FishNet.IxdeZaCreatureSnapshotBroadcast>(ReadCreatureSnapshotBroadcast));
            GenericReader<IxdeZa.Integrations.FishNet.IxdeZaCreatureSnapshotWire>.SetRead(new Func<Reader, IxdeZa.Integrations.FishNet.IxdeZaCreatureSnapshotWire>(ReadCreatureSnapshotWire));
            GenericReader<IxdeZa.Integrations.FishNet.IxdeZaCreatureSnapshotWire[]>.SetRead(new Func<Reader, IxdeZa.Integrations.FishNet.IxdeZaCreatureSnapshotWire[]>(ReadCreatureSnapshotWireArray));
            GenericReader<IxdeZa.Integrations.FishNet.IxdeZaCreatureStateBroadcast>.SetRead(new Func<Reader, IxdeZa.Integrations.FishNet.IxdeZaCreatureStateBroadcast>(ReadCreatureStateBroadcast));
            GenericReader<IxdeZa.Integrations.FishNet.IxdeZaProgressionSnapshotBroadcast>.SetRead(new Func<Reader, IxdeZa.Integrations.FishNet.IxdeZaProgressionSnapshotBroadcast>(ReadProgressionSnapshotBroadcast));
            GenericReader<IxdeZa.Integrations.FishNet.IxdeZaProgressionSnapshotWire>.SetRead(new Func<Reader, IxdeZa.Integrations.FishNet.IxdeZaProgressionSnapshotWire>(ReadProgressionSnapshotWire));
            GenericReader<IxdeZa.Integrations.FishNet.IxdeZaQuestProgressWire>.SetRead(new Func<Reader, IxdeZa.Integrations.FishNet.IxdeZaQuestProgressWire>(ReadQuestProgressWire));
            GenericReader<IxdeZa.Integrations.FishNet.IxdeZaQuestProgressWire[]>.SetRead(new Func<Reader, IxdeZa.Integrations.FishNet.IxdeZaQuestProgressWire[]>(ReadQuestProgressWireArray));
            GenericReader<IxdeZa.Integrations.FishNet.IxdeZaReputationWire>.SetRead(new Func<Reader, IxdeZa.Integrations.FishNet.IxdeZaReputationWire>(ReadReputationWire));
            GenericReader<IxdeZa.Integrations.FishNet.IxdeZaReputationWire[]>.SetRead(new Func<Reader, IxdeZa.Integrations.FishNet.IxdeZaReputationWire[]>(ReadReputationWireArray));
            GenericReader<IxdeZa.Integrations.FishNet.IxdeZaBondWire>.SetRead(new Func<Reader, IxdeZa.Integrations.FishNet.IxdeZaBondWire>(ReadBondWire));
            GenericReader<IxdeZa.Integrations.FishNet.IxdeZaBondWire[]>.SetRead(new Func<Reader, IxdeZa.Integrations.FishNet.IxdeZaBondWire[]>(ReadBondWireArray));
            GenericReader<IxdeZa.Integrations.FishNet.IxdeZaAttributeAllocationWire>.SetRead(new Func<Reader, IxdeZa.Integrations.FishNet.IxdeZaAttributeAllocationWire>(ReadAttributeAllocationWire));
            GenericReader<IxdeZa.Integrations.FishNet.IxdeZaAttributeAllocationWire[]>.SetRead(new Func<Reader, IxdeZa.Integrations.FishNet.IxdeZaAttributeAllocationWire[]>(ReadAttributeAllocationWireArray));
            GenericReader<IxdeZa.Integrations.FishNet.IxdeZaMasteryWire>.SetRead(new Func<Reader, IxdeZa.Integrations.FishNet.IxdeZaMasteryWire>(ReadMasteryWire));
            GenericReader<IxdeZa.Integrations.FishNet.IxdeZaMasteryWire[]>.SetRead(new Func<Reader, IxdeZa.Integrations.FishNet.IxdeZaMasteryWire[]>(ReadMasteryWireArray));
            GenericReader<IxdeZa.Integrations.FishNet.IxdeZaAttributeIntentWire>.SetRead(new Func<Reader, IxdeZa.Integrations.FishNet.IxdeZaAttributeIntentWire>(ReadAttributeIntentWire));
            GenericReader<IxdeZa.Integrations.FishNet.IxdeZaAttributeResultWire>.SetRead(new Func<Reader, IxdeZa.Integrations.FishNet.IxdeZaAttributeResultWire>(ReadAttributeResultWire));
            GenericReader<IxdeZa.Integrations.FishNet.IxdeZaCreatureInteractionResultBroadcast>.SetRead(new Func<Reader, IxdeZa.Integrations.FishNet.IxdeZaCreatureInteractionResultBroadcast>(ReadCreatureInteractionResultBroadcast));
            GenericReader<IxdeZa.Integrations.FishNet.IxdeZaOwnerActionCommandBroadcast>.SetRead(new Func<Reader, IxdeZa.Integrations.FishNet.IxdeZaOwnerActionCommandBroadcast>(ReadOwnerActionCommandBroadcast));
            GenericReader<IxdeZa.Integrations.FishNet.IxdeZaOwnerActionResultBroadcast>.SetRead(new Func<Reader, IxdeZa.Integrations.FishNet.IxdeZaOwnerActionResultBroadcast>(ReadOwnerActionResultBroadcast));
            GenericReader<IxdeZa.Integrations.FishNet.IxdeZaInventorySnapshotBroadcast>.SetRead(new Func<Reader, IxdeZa.Integrations.FishNet.IxdeZaInventorySnapshotBroadcast>(ReadInventorySnapshotBroadcast));
            GenericReader<IxdeZa.Integrations.FishNet.IxdeZaItemStackWire>.SetRead(new Func<Reader, IxdeZa.Integrations.FishNet.IxdeZaItemStackWire>(ReadItemStackWire));
            GenericReader<IxdeZa.Integrations.FishNet.IxdeZaItemStackWire[]>.SetRead(new Func<Reader, IxdeZa.Integrations.FishNet.IxdeZaItemStackWire[]>(ReadItemStackWireArray));
            GenericReader<IxdeZa.Integrations.FishNet.DimensionAdmissionBroadcast>.SetRead(new Func<Reader, IxdeZa.Integrations.FishNet.DimensionAdmissionBroadcast>(ReadDimensionAdmissionBroadcast));
            GenericReader<IxdeZa.Integrations.FishNet.DimensionRouteScopeWire>.SetRead(new Func<Reader, IxdeZa.Integrations.FishNet.DimensionRouteScopeWire>(ReadDimensionRouteScopeWire));
            GenericReader<IxdeZa.Integrations.FishNet.DimensionScopedVoxelCommandBroadcast>.SetRead(new Func<Reader, IxdeZa.Integrations.FishNet.DimensionScopedVoxelCommandBroadcast>(ReadDimensionScopedVoxelCommandBroadcast));
            GenericReader<IxdeZa.Integrations.FishNet.DimensionScopedVoxelCommandResultBroadcast>.SetRead(new Func<Reader, IxdeZa.Integrations.FishNet.DimensionScopedVoxelCommandResultBroadcast>(ReadDimensionScopedVoxelCommandResultBroadcast));
            GenericReader<IxdeZa.Integrations.FishNet.DimensionScopedVoxelDeltaBroadcast>.SetRead(new Func<Reader, IxdeZa.Integrations.FishNet.DimensionScopedVoxelDeltaBroadcast>(ReadDimensionScopedVoxelDeltaBroadcast));
            GenericReader<IxdeZa.Integrations.FishNet.IxdeZaVoxelWriteWire>.SetRead(new Func<Reader, IxdeZa.Integrations.FishNet.IxdeZaVoxelWriteWire>(ReadVoxelWriteWire));
            GenericReader<IxdeZa.Integrations.FishNet.IxdeZaVoxelWriteWire[]>.SetRead(new Func<Reader, IxdeZa.Integrations.FishNet.IxdeZaVoxelWriteWire[]>(ReadVoxelWriteWireArray));
            GenericReader<IxdeZa.Integrations.FishNet.DimensionScopedChunkSnapshotRequestBroadcast>.SetRead(new Func<Reader, IxdeZa.Integrations.FishNet.DimensionScopedChunkSnapshotRequestBroadcast>(ReadDimensionScopedChunkSnapshotRequestBroadcast));
            GenericReader<IxdeZa.Integrations.FishNet.DimensionScopedChunkSnapshotBroadcast>.SetRead(new Func<Reader, IxdeZa.Integrations.FishNet.DimensionScopedChunkSnapshotBroadcast>(ReadDimensionScopedChunkSnapshotBroadcast));
            GenericReader<IxdeZa.Integrations.FishNet.IxdeZaDungeonSnapshotBroadcast>.SetRead(new Func<Reader, IxdeZa.Integrations.FishNet.IxdeZaDungeonSnapshotBroadcast>(ReadDungeonSnapshotBroadcast));
            GenericReader<IxdeZa.Integrations.FishNet.IxdeZaDungeonInstanceWire>.SetRead(new Func<Reader, IxdeZa.Integrations.FishNet.IxdeZaDungeonInstanceWire>(ReadDungeonInstanceWire));
            // ulong[] backs only ParticipantIds in ReadDungeonInstanceWire. It is registered at
            // this point in the list, but as noted above, its position in the list has no effect
            // on decoding.
            GenericReader<ulong[]>.SetRead(new Func<Reader, ulong[]>(ReadUInt64Array));
            GenericReader<IxdeZa.Integrations.FishNet.IxdeZaDungeonDeltaBroadcast>.SetRead(new Func<Reader, IxdeZa.Integrations.FishNet.IxdeZaDungeonDeltaBroadcast>(ReadDungeonDeltaBroadcast));
            GenericReader<IxdeZa.Integrations.FishNet.IxdeZaHelloBroadcast>.SetRead(new Func<Reader, IxdeZa.Integrations.FishNet.IxdeZaHelloBroadcast>(ReadHelloBroadcast));
            GenericReader<IxdeZa.Integrations.FishNet.IxdeZaHandshakeResponseBroadcast>.SetRead(new Func<Reader, IxdeZa.Integrations.FishNet.IxdeZaHandshakeResponseBroadcast>(ReadHandshakeResponseBroadcast));
            GenericReader<IxdeZa.Integrations.FishNet.IxdeZaHitscanCommandBroadcast>.SetRead(new Func<Reader, IxdeZa.Integrations.FishNet.IxdeZaHitscanCommandBroadcast>(ReadHitscanCommandBroadcast));
            GenericReader<IxdeZa.Integrations.FishNet.IxdeZaHitscanResultBroadcast>.SetRead(new Func<Reader, IxdeZa.Integrations.FishNet.IxdeZaHitscanResultBroadcast>(ReadHitscanResultBroadcast));
            GenericReader<IxdeZa.Integrations.FishNet.IxdeZaInventoryCommandBroadcast>.SetRead(new Func<Reader, IxdeZa.Integrations.FishNet.IxdeZaInventoryCommandBroadcast>(ReadInventoryCommandBroadcast));
            GenericReader<IxdeZa.Integrations.FishNet.IxdeZaInventoryCommandResultBroadcast>.SetRead(new Func<Reader, IxdeZa.Integrations.FishNet.IxdeZaInventoryCommandResultBroadcast>(ReadInventoryCommandResultBroadcast));
            GenericReader<IxdeZa.Integrations.FishNet.IxdeZaDroppedItemDeltaBroadcast>.SetRead(new Func<Reader, IxdeZa.Integrations.FishNet.IxdeZaDroppedItemDeltaBroadcast>(ReadDroppedItemDeltaBroadcast));
            GenericReader<IxdeZa.Integrations.FishNet.IxdeZaDroppedItemWire>.SetRead(new Func<Reader, IxdeZa.Integrations.FishNet.IxdeZaDroppedItemWire>(ReadDroppedItemWire));
            GenericReader<IxdeZa.Integrations.FishNet.IxdeZaDroppedItemSnapshotRequestBroadcast>.SetRead(new Func<Reader, IxdeZa.Integrations.FishNet.IxdeZaDroppedItemSnapshotRequestBroadcast>(ReadDroppedItemSnapshotRequestBroadcast));
            GenericReader<IxdeZa.Integrations.FishNet.IxdeZaDroppedItemSnapshotBroadcast>.SetRead(new Func<Reader, IxdeZa.Integrations.FishNet.IxdeZaDroppedItemSnapshotBroadcast>(ReadDroppedItemSnapshotBroadcast));
            GenericReader<IxdeZa.Integrations.FishNet.IxdeZaDroppedItemWire[]>.SetRead(new Func<Reader, IxdeZa.Integrations.FishNet.IxdeZaDroppedItemWire[]>(ReadDroppedItemWireArray));
            GenericReader<IxdeZa.Integrations.FishNet.IxdeZaGatheringNodeSnapshotBroadcast>.SetRead(new Func<Reader, IxdeZa.Integrations.FishNet.IxdeZaGatheringNodeSnapshotBroadcast>(ReadGatheringNodeSnapshotBroadcast));
            GenericReader<IxdeZa.Integrations.FishNet.IxdeZaGatheringNodeWire>.SetRead(new Func<Reader, IxdeZa.Integrations.FishNet.IxdeZaGatheringNodeWire>(ReadGatheringNodeWire));
            GenericReader<IxdeZa.Integrations.FishNet.IxdeZaGatheringNodeWire[]>.SetRead(new Func<Reader, IxdeZa.Integrations.FishNet.IxdeZaGatheringNodeWire[]>(ReadGatheringNodeWireArray));
            GenericReader<IxdeZa.Integrations.FishNet.IxdeZaGatheringNodeDeltaBroadcast>.SetRead(new Func<Reader, IxdeZa.Integrations.FishNet.IxdeZaGatheringNodeDeltaBroadcast>(ReadGatheringNodeDeltaBroadcast));
            GenericReader<IxdeZa.Integrations.FishNet.IxdeZaGatheringInteractCommandBroadcast>.SetRead(new Func<Reader, IxdeZa.Integrations.FishNet.IxdeZaGatheringInteractCommandBroadcast>(ReadGatheringInteractCommandBroadcast));
            GenericReader<IxdeZa.Integrations.FishNet.IxdeZaGatheringInteractResultBroadcast>.SetRead(new Func<Reader, IxdeZa.Integrations.FishNet.IxdeZaGatheringInteractResultBroadcast>(ReadGatheringInteractResultBroadcast));
            GenericReader<IxdeZa.Integrations.FishNet.IxdeZaMarketSnapshotBroadcast>.SetRead(new Func<Reader, IxdeZa.Integrations.FishNet.IxdeZaMarketSnapshotBroadcast>(ReadMarketSnapshotBroadcast));
            GenericReader<IxdeZa.Integrations.FishNet.IxdeZaMarketCommodityWire>.SetRead(new Func<Reader, IxdeZa.Integrations.FishNet.IxdeZaMarketCommodityWire>(ReadMarketCommodityWire));
            GenericReader<IxdeZa.Integrations.FishNet.IxdeZaMarketCommodityWire[]>.SetRead(new Func<Reader, IxdeZa.Integrations.FishNet.IxdeZaMarketCommodityWire[]>(ReadMarketCommodityWireArray));
            GenericReader<IxdeZa.Integrations.FishNet.IxdeZaMarketTradeCommandBroadcast>.SetRead(new Func<Reader, IxdeZa.Integrations.FishNet.IxdeZaMarketTradeCommandBroadcast>(ReadMarketTradeCommandBroadcast));
            GenericReader<IxdeZa.Integrations.FishNet.IxdeZaMarketTradeResultBroadcast>.SetRead(new Func<Reader, IxdeZa.Integrations.FishNet.IxdeZaMarketTradeResultBroadcast>(ReadMarketTradeResultBroadcast));
            GenericReader<IxdeZa.Integrations.FishNet.IxdeZaCommissionBoardSnapshotBroadcast>.SetRead(new Func<Reader, IxdeZa.Integrations.FishNet.IxdeZaCommissionBoardSnapshotBroadcast>(ReadCommissionBoardSnapshotBroadcast));
            GenericReader<IxdeZa.Integrations.FishNet.IxdeZaCommissionSlotWire>.SetRead(new Func<Reader, IxdeZa.Integrations.FishNet.IxdeZaCommissionSlotWire>(ReadCommissionSlotWire));
            GenericReader<IxdeZa.Integrations.FishNet.IxdeZaCommissionSlotWire[]>.SetRead(new Func<Reader, IxdeZa.Integrations.FishNet.IxdeZaCommissionSlotWire[]>(ReadCommissionSlotWireArray));
            GenericReader<IxdeZa.Integrations.FishNet.IxdeZaPlayerCommissionsSnapshotBroadcast>.SetRead(new Func<Reader, IxdeZa.Integrations.FishNet.IxdeZaPlayerCommissionsSnapshotBroadcast>(ReadPlayerCommissionsSnapshotBroadcast));
            GenericReader<IxdeZa.Integrations.FishNet.IxdeZaActiveCommissionWire>.SetRead(new Func<Reader, IxdeZa.Integrations.FishNet.IxdeZaActiveCommissionWire>(ReadActiveCommissionWire));
            GenericReader<IxdeZa.Integrations.FishNet.IxdeZaCommissionObjectiveWire>.SetRead(new Func<Reader, IxdeZa.Integrations.FishNet.IxdeZaCommissionObjectiveWire>(ReadCommissionObjectiveWire));
            GenericReader<IxdeZa.Integrations.FishNet.IxdeZaCommissionObjectiveWire[]>.SetRead(new Func<Reader, IxdeZa.Integrations.FishNet.IxdeZaCommissionObjectiveWire[]>(ReadCommissionObjectiveWireArray));
            GenericReader<IxdeZa.Integrations.FishNet.IxdeZaCommissionRewardWire>.SetRead(new Func<Reader, IxdeZa.Integrations.FishNet.IxdeZaCommissionRewardWire>(ReadCommissionRewardWire));
            GenericReader<IxdeZa.Integrations.FishNet.IxdeZaCommissionItemRewardWire>.SetRead(new Func<Reader, IxdeZa.Integrations.FishNet.IxdeZaCommissionItemRewardWire>(ReadCommissionItemRewardWire));
            GenericReader<IxdeZa.Integrations.FishNet.IxdeZaCommissionItemRewardWire[]>.SetRead(new Func<Reader, IxdeZa.Integrations.FishNet.IxdeZaCommissionItemRewardWire[]>(ReadCommissionItemRewardWireArray));
            GenericReader<IxdeZa.Integrations.FishNet.IxdeZaActiveCommissionWire[]>.SetRead(new Func<Reader, IxdeZa.Integrations.FishNet.IxdeZaActiveCommissionWire[]>(ReadActiveCommissionWireArray));
            GenericReader<IxdeZa.Integrations.FishNet.IxdeZaCommissionActionCommandBroadcast>.SetRead(new Func<Reader, IxdeZa.Integrations.FishNet.IxdeZaCommissionActionCommandBroadcast>(ReadCommissionActionCommandBroadcast));
            GenericReader<IxdeZa.Integrations.FishNet.IxdeZaCommissionActionResultBroadcast>.SetRead(new Func<Reader, IxdeZa.Integrations.FishNet.IxdeZaCommissionActionResultBroadcast>(ReadCommissionActionResultBroadcast));
            GenericReader<IxdeZa.Integrations.FishNet.IxdeZaMeleeCommandBroadcast>.SetRead(new Func<Reader, IxdeZa.Integrations.FishNet.IxdeZaMeleeCommandBroadcast>(ReadMeleeCommandBroadcast));
            GenericReader<IxdeZa.Integrations.FishNet.IxdeZaMeleeResultBroadcast>.SetRead(new Func<Reader, IxdeZa.Integrations.FishNet.IxdeZaMeleeResultBroadcast>(ReadMeleeResultBroadcast));
            GenericReader<IxdeZa.Integrations.FishNet.IxdeZaSoakControlBroadcast>.SetRead(new Func<Reader, IxdeZa.Integrations.FishNet.IxdeZaSoakControlBroadcast>(ReadSoakControlBroadcast));
            GenericReader<IxdeZa.Integrations.FishNet.IxdeZaSoakStatusBroadcast>.SetRead(new Func<Reader, IxdeZa.Integrations.FishNet.IxdeZaSoakStatusBroadcast>(ReadSoakStatusBroadcast));
            GenericReader<IxdeZa.Integrations.FishNet.IxdeZaEscortWagonSnapshotBroadcast>.SetRead(new Func<Reader, IxdeZa.Integrations.FishNet.IxdeZaEscortWagonSnapshotBroadcast>(ReadEscortWagonSnapshotBroadcast));
            GenericReader<IxdeZa.Integrations.FishNet.IxdeZaEscortWagonWire>.SetRead(new Func<Reader, IxdeZa.Integrations.FishNet.IxdeZaEscortWagonWire>(ReadEscortWagonWire));
            GenericReader<IxdeZa.Integrations.FishNet.IxdeZaEscortWagonDeltaBroadcast>.SetRead(new Func<Reader, IxdeZa.Integrations.FishNet.IxdeZaEscortWagonDeltaBroadcast>(ReadEscortWagonDeltaBroadcast));
            GenericReader<IxdeZa.Integrations.FishNet.IxdeZaFactionFrontSnapshotBroadcast>.SetRead(new Func<Reader, IxdeZa.Integrations.FishNet.IxdeZaFactionFrontSnapshotBroadcast>(ReadFactionFrontSnapshotBroadcast));
            GenericReader<IxdeZa.Integrations.FishNet.IxdeZaFactionFrontWire>.SetRead(new Func<Reader, IxdeZa.Integrations.FishNet.IxdeZaFactionFrontWire>(ReadFactionFrontWire));
            GenericReader<IxdeZa.Integrations.FishNet.IxdeZaFactionFrontWire[]>.SetRead(new Func<Reader, IxdeZa.Integrations.FishNet.IxdeZaFactionFrontWire[]>(ReadFactionFrontWireArray));
            GenericReader<IxdeZa.Integrations.FishNet.IxdeZaFactionFrontDeltaBroadcast>.SetRead(new Func<Reader, IxdeZa.Integrations.FishNet.IxdeZaFactionFrontDeltaBroadcast>(ReadFactionFrontDeltaBroadcast));
            GenericReader<IxdeZa.Integrations.FishNet.IxdeZaEliteBossSnapshotBroadcast>.SetRead(new Func<Reader, IxdeZa.Integrations.FishNet.IxdeZaEliteBossSnapshotBroadcast>(ReadEliteBossSnapshotBroadcast));
            GenericReader<IxdeZa.Integrations.FishNet.IxdeZaEliteBossWire>.SetRead(new Func<Reader, IxdeZa.Integrations.FishNet.IxdeZaEliteBossWire>(ReadEliteBossWire));
            GenericReader<IxdeZa.Integrations.FishNet.IxdeZaMultiMarketSnapshotBroadcast>.SetRead(new Func<Reader, IxdeZa.Integrations.FishNet.IxdeZaMultiMarketSnapshotBroadcast>(ReadMultiMarketSnapshotBroadcast));
            GenericReader<IxdeZa.Integrations.FishNet.IxdeZaMarketSnapshotBroadcast[]>.SetRead(new Func<Reader, IxdeZa.Integrations.FishNet.IxdeZaMarketSnapshotBroadcast[]>(ReadMarketSnapshotBroadcastArray));
            GenericReader<IxdeZa.Integrations.FishNet.IxdeZaRegionalSnapshotBundleBroadcast>.SetRead(new Func<Reader, IxdeZa.Integrations.FishNet.IxdeZaRegionalSnapshotBundleBroadcast>(ReadRegionalSnapshotBundleBroadcast));
            GenericReader<IxdeZa.Integrations.FishNet.IxdeZaRegionalRefreshCommandBroadcast>.SetRead(new Func<Reader, IxdeZa.Integrations.FishNet.IxdeZaRegionalRefreshCommandBroadcast>(ReadRegionalRefreshCommandBroadcast));
            GenericReader<IxdeZa.Integrations.FishNet.IxdeZaSurfaceAttachmentResultBroadcast>.SetRead(new Func<Reader, IxdeZa.Integrations.FishNet.IxdeZaSurfaceAttachmentResultBroadcast>(ReadSurfaceAttachmentResultBroadcast));
            GenericReader<IxdeZa.Integrations.FishNet.IxdeZaSurfaceAttachmentSnapshotBroadcast>.SetRead(new Func<Reader, IxdeZa.Integrations.FishNet.IxdeZaSurfaceAttachmentSnapshotBroadcast>(ReadSurfaceAttachmentSnapshotBroadcast));
            GenericReader<IxdeZa.Integrations.FishNet.IxdeZaSurfaceAttachmentObserverWire>.SetRead(new Func<Reader, IxdeZa.Integrations.FishNet.IxdeZaSurfaceAttachmentObserverWire>(ReadSurfaceAttachmentObserverWire));
            GenericReader<IxdeZa.Integrations.FishNet.IxdeZaSurfaceAttachmentObserverWire[]>.SetRead(new Func<Reader, IxdeZa.Integrations.FishNet.IxdeZaSurfaceAttachmentObserverWire[]>(ReadSurfaceAttachmentObserverWireArray));
            GenericReader<IxdeZa.Integrations.FishNet.IxdeZaSurfaceAttachmentSnapshotRequestBroadcast>.SetRead(new Func<Reader, IxdeZa.Integrations.FishNet.IxdeZaSurfaceAttachmentSnapshotRequestBroadcast>(ReadSurfaceAttachmentSnapshotRequestBroadcast));
            GenericReader<IxdeZa.Integrations.FishNet.IxdeZaSurfaceAttachmentOwnerStateBroadcast>.SetRead(new Func<Reader, IxdeZa.Integrations.FishNet.IxdeZaSurfaceAttachmentOwnerStateBroadcast>(ReadSurfaceAttachmentOwnerStateBroadcast));
            GenericReader<IxdeZa.Integrations.FishNet.IxdeZaSurfaceAttachmentCommandBroadcast>.SetRead(new Func<Reader, IxdeZa.Integrations.FishNet.IxdeZaSurfaceAttachmentCommandBroadcast>(ReadSurfaceAttachmentCommandBroadcast));
            GenericReader<IxdeZa.Integrations.FishNet.IxdeZaTimedProjectileCommandBroadcast>.SetRead(new Func<Reader, IxdeZa.Integrations.FishNet.IxdeZaTimedProjectileCommandBroadcast>(ReadTimedProjectileCommandBroadcast));
            GenericReader<IxdeZa.Integrations.FishNet.IxdeZaTimedProjectileResultBroadcast>.SetRead(new Func<Reader, IxdeZa.Integrations.FishNet.IxdeZaTimedProjectileResultBroadcast>(ReadTimedProjectileResultBroadcast));
            GenericReader<IxdeZa.Integrations.FishNet.IxdeZaTimedProjectileObserverSnapshotRequestBroadcast>.SetRead(new Func<Reader, IxdeZa.Integrations.FishNet.IxdeZaTimedProjectileObserverSnapshotRequestBroadcast>(ReadTimedProjectileObserverSnapshotRequestBroadcast));
            GenericReader<IxdeZa.Integrations.FishNet.IxdeZaTimedProjectileObserverSnapshotBroadcast>.SetRead(new Func<Reader, IxdeZa.Integrations.FishNet.IxdeZaTimedProjectileObserverSnapshotBroadcast>(ReadTimedProjectileObserverSnapshotBroadcast));
            GenericReader<IxdeZa.Integrations.FishNet.IxdeZaTimedProjectileObserverWire>.SetRead(new Func<Reader, IxdeZa.Integrations.FishNet.IxdeZaTimedProjectileObserverWire>(ReadTimedProjectileObserverWire));
            GenericReader<IxdeZa.Integrations.FishNet.IxdeZaTimedProjectileObserverWire[]>.SetRead(new Func<Reader, IxdeZa.Integrations.FishNet.IxdeZaTimedProjectileObserverWire[]>(ReadTimedProjectileObserverWireArray));
            GenericReader<IxdeZa.Integrations.FishNet.IxdeZaTimedProjectileDetonationBroadcast>.SetRead(new Func<Reader, IxdeZa.Integrations.FishNet.IxdeZaTimedProjectileDetonationBroadcast>(ReadTimedProjectileDetonationBroadcast));
            GenericReader<IxdeZa.Integrations.FishNet.IxdeZaVoxelDeltaBatchBroadcast>.SetRead(new Func<Reader, IxdeZa.Integrations.FishNet.IxdeZaVoxelDeltaBatchBroadcast>(ReadVoxelDeltaBatchBroadcast));
            GenericReader<IxdeZa.Integrations.FishNet.IxdeZaVoxelChunkDeltaWire>.SetRead(new Func<Reader, IxdeZa.Integrations.FishNet.IxdeZaVoxelChunkDeltaWire>(ReadVoxelChunkDeltaWire));
            GenericReader<IxdeZa.Integrations.FishNet.IxdeZaStableVoxelWriteWire>.SetRead(new Func<Reader, IxdeZa.Integrations.FishNet.IxdeZaStableVoxelWriteWire>(ReadStableVoxelWriteWire));
            GenericReader<IxdeZa.Integrations.FishNet.IxdeZaStableVoxelWriteWire[]>.SetRead(new Func<Reader, IxdeZa.Integrations.FishNet.IxdeZaStableVoxelWriteWire[]>(ReadStableVoxelWriteWireArray));
            GenericReader<IxdeZa.Integrations.FishNet.IxdeZaVoxelChunkDeltaWire[]>.SetRead(new Func<Reader, IxdeZa.Integrations.FishNet.IxdeZaVoxelChunkDeltaWire[]>(ReadVoxelChunkDeltaWireArray));
            GenericReader<IxdeZa.Integrations.FishNet.IxdeZaVoxelSnapshotBatchRequest>.SetRead(new Func<Reader, IxdeZa.Integrations.FishNet.IxdeZaVoxelSnapshotBatchRequest>(ReadVoxelSnapshotBatchRequest));
            GenericReader<IxdeZa.Integrations.FishNet.IxdeZaChunkSnapshotRequestBroadcast>.SetRead(new Func<Reader, IxdeZa.Integrations.FishNet.IxdeZaChunkSnapshotRequestBroadcast>(ReadChunkSnapshotRequestBroadcast));
            GenericReader<IxdeZa.Integrations.FishNet.IxdeZaChunkSnapshotRequestBroadcast[]>.SetRead(new Func<Reader, IxdeZa.Integrations.FishNet.IxdeZaChunkSnapshotRequestBroadcast[]>(ReadChunkSnapshotRequestBroadcastArray));
            GenericReader<IxdeZa.Integrations.FishNet.IxdeZaVoxelSnapshotBatchBroadcast>.SetRead(new Func<Reader, IxdeZa.Integrations.FishNet.IxdeZaVoxelSnapshotBatchBroadcast>(ReadVoxelSnapshotBatchBroadcast));
            GenericReader<IxdeZa.Integrations.FishNet.IxdeZaChunkSnapshotBroadcast>.SetRead(new Func<Reader, IxdeZa.Integrations.FishNet.IxdeZaChunkSnapshotBroadcast>(ReadChunkSnapshotBroadcast));
            GenericReader<IxdeZa.Integrations.FishNet.IxdeZaChunkSnapshotBroadcast[]>.SetRead(new Func<Reader, IxdeZa.Integrations.FishNet.IxdeZaChunkSnapshotBroadcast[]>(ReadChunkSnapshotBroadcastArray));
            GenericReader<IxdeZa.Integrations.FishNet.IxdeZaVoxelCommandBroadcast>.SetRead(new Func<Reader, IxdeZa.Integrations.FishNet.IxdeZaVoxelCommandBroadcast>(ReadVoxelCommandBroadcast));
            GenericReader<IxdeZa.Integrations.FishNet.IxdeZaVoxelCommandResultBroadcast>.SetRead(new Func<Reader, IxdeZa.Integrations.FishNet.IxdeZaVoxelCommandResultBroadcast>(ReadVoxelCommandResultBroadcast));
            GenericReader<IxdeZa.Integrations.FishNet.IxdeZaVoxelDeltaBroadcast>.SetRead(new Func<Reader, IxdeZa.Integrations.FishNet.IxdeZaVoxelDeltaBroadcast>(ReadVoxelDeltaBroadcast));
            GenericReader<IxdeZa.Integrations.FishNet.IxdeZaVoxelStateInteractionBroadcast>.SetRead(new Func<Reader, IxdeZa.Integrations.FishNet.IxdeZaVoxelStateInteractionBroadcast>(ReadVoxelStateInteractionBroadcast));
        }   

        /// <summary>
        /// The read order is two UInt64 ids, two UInt32 expected revisions, the display name, the
        /// cell array, and then the template flag and key. SourceTemplateKey is read whether
        /// HasSourceTemplate is true or false, so the sender must put a string in that slot in both
        /// cases. For a message with two cells, the array call consumes X, Y, PieceHandle,
        /// QuarterTurns and LiteralValue for the first cell, then the same five fields for the
        /// second cell, before HasSourceTemplate is read.
        /// </summary>
        public static IxdeZa.Integrations.FishNet.IxdeZaFormulaEditCommandBroadcast ReadFormulaEditCommandBroadcast(Reader reader)
        {
            // Object initializer assignments run in the order they are written. Swapping two
            // members here therefore swaps the bytes they consume. If two same-width fields such
            // as RequestId and FormulaId were swapped, the message would still decode without
            // error, but each value would land in the other field.
            return new IxdeZa.Integrations.FishNet.IxdeZaFormulaEditCommandBroadcast()
            {
                RequestId = reader.ReadUInt64(),
                FormulaId = reader.ReadUInt64(),
                ExpectedFormulaRevision = reader.ReadUInt32(),
                ExpectedProgressionRevision = reader.ReadUInt32(),
                DisplayName = reader.ReadStringAllocated(),
                Cells = ReadFormulaCellWireArray(reader),
                HasSourceTemplate = reader.ReadBoolean(),
                SourceTemplateKey = reader.ReadStringAllocated(),
            };
        }
        /// <summary>
        /// X, Y and QuarterTurns are single bytes, so each holds 0 to 255. LiteralValue is a signed
        /// Int32, so negative literals come through intact. This element layout is shared by the
        /// edit command and every formula inside an owner snapshot, so a change here affects both.
        /// </summary>
        public static IxdeZa.Integrations.FishNet.IxdeZaFormulaCellWire ReadFormulaCellWire(Reader reader)
        {
            // The five fields are read unconditionally and none of them is variable-length. Every
            // cell therefore has the same size, and an array of N cells is N back-to-back copies
            // of this layout.
            return new IxdeZa.Integrations.FishNet.IxdeZaFormulaCellWire()
            {
                X = reader.ReadUInt8Unpacked(),
                Y = reader.ReadUInt8Unpacked(),
                PieceHandle = reader.ReadUInt32(),
                QuarterTurns = reader.ReadUInt8Unpacked(),
                LiteralValue = reader.ReadInt32(),
            };
        }
        /// <summary>
        /// ReadArrayAllocated&lt;T&gt; handles the array framing and returns a newly allocated
        /// array; there is no per-element code in this method. Each cell is decoded by whatever
        /// reader is resolved for IxdeZaFormulaCellWire, which InitializeOnce sets to
        /// ReadFormulaCellWire.
        /// </summary>
        public static IxdeZa.Integrations.FishNet.IxdeZaFormulaCellWire[] ReadFormulaCellWireArray(Reader reader)
        {
            return reader.ReadArrayAllocated<IxdeZa.Integrations.FishNet.IxdeZaFormulaCellWire>();
        }
        /// <summary>
        /// This message has a fixed size: two UInt64 ids followed by two UInt32 revisions, with no
        /// strings or arrays. Its slot order matches the first four fields of the edit command. In
        /// the third slot, however, the value is named FormulaRevision rather than
        /// ExpectedFormulaRevision.
        /// </summary>
        public static IxdeZa.Integrations.FishNet.IxdeZaFormulaDeleteCommandBroadcast ReadFormulaDeleteCommandBroadcast(Reader reader)
        {
            return new IxdeZa.Integrations.FishNet.IxdeZaFormulaDeleteCommandBroadcast()
            {
                RequestId = reader.ReadUInt64(),
                FormulaId = reader.ReadUInt64(),
                FormulaRevision = reader.ReadUInt32(),
                ExpectedProgressionRevision = reader.ReadUInt32(),
            };
        }
        /// <summary>
        /// Error and OwnerSnapshot are both read whatever value Success holds, because nothing in
        /// this method branches on Success. FormulaRevision comes after the variable-length
        /// snapshot, so its byte position depends on how many formulas, and how many cells in each,
        /// the snapshot carries.
        /// </summary>
        public static IxdeZa.Integrations.FishNet.IxdeZaFormulaEditResultBroadcast ReadFormulaEditResultBroadcast(Reader reader)
        {
            // Error is decoded by calling ReadFormulaAuthorityError directly, so it takes one
            // byte. OwnerSnapshot is decoded by calling ReadFormulaOwnerSnapshotBroadcast
            // directly. That call consumes the whole formula array plus the six limit fields
            // before FormulaRevision is read.
            return new IxdeZa.Integrations.FishNet.IxdeZaFormulaEditResultBroadcast()
            {
                RequestId = reader.ReadUInt64(),
                TransportStatus = reader.ReadUInt8Unpacked(),
                Success = reader.ReadBoolean(),
                FormulaId = reader.ReadUInt64(),
                NewRevision = reader.ReadUInt32(),
                Error = ReadFormulaAuthorityError(reader),
                OwnerSnapshot = ReadFormulaOwnerSnapshotBroadcast(reader),
                FormulaRevision = reader.ReadUInt32(),
            };
        }
        /// <summary>
        /// The byte is cast straight to the enum. In C#, an integer cast to an enum does not throw
        /// when the value has no named member, so an unknown byte such as 200 produces an enum
        /// value with no name instead of an error.
        /// </summary>
        public static IxdeZa.Core.Simulation.FormulaAuthorityError ReadFormulaAuthorityError(Reader reader)
        {
            return (IxdeZa.Core.Simulation.FormulaAuthorityError)reader.ReadUInt8Unpacked();
        }
        /// <summary>
        /// The formula array comes first, followed by fixed-size limits. MaximumWidth and
        /// MaximumHeight are bytes, giving 0 to 255. MaximumComplexity and MaximumPotency are
        /// UInt16, giving 0 to 65535. MaximumReachMillimeters is a UInt32. Each array element
        /// resolves to ReadFormulaSourceSnapshotBroadcast, so cells sit two array levels deep
        /// inside this value.
        /// </summary>
        public static IxdeZa.Integrations.FishNet.IxdeZaFormulaOwnerSnapshotBroadcast ReadFormulaOwnerSnapshotBroadcast(Reader reader)
        {
            return new IxdeZa.Integrations.FishNet.IxdeZaFormulaOwnerSnapshotBroadcast()
            {
                Formulas = ReadFormulaSourceSnapshotBroadcastArray(reader),
                ProgressionRevision = reader.ReadUInt32(),
                LoadoutRevision = reader.ReadUInt32(),
                MaximumComplexity = reader.ReadUInt16(),
                MaximumWidth = reader.ReadUInt8Unpacked(),
                MaximumHeight = reader.ReadUInt8Unpacked(),
                MaximumPotency = reader.ReadUInt16(),
                MaximumReachMillimeters = reader.ReadUInt32(),
            };
        }
        /// <summary>
        /// The layout is the edit command without RequestId and ExpectedProgressionRevision, and
        /// with a single FormulaRevision in place of the expected revision. As in the edit command,
        /// SourceTemplateKey is read regardless of HasSourceTemplate.
        /// </summary>
        public static IxdeZa.Integrations.FishNet.IxdeZaFormulaSourceSnapshotBroadcast ReadFormulaSourceSnapshotBroadcast(Reader reader)
        {
            return new IxdeZa.Integrations.FishNet.IxdeZaFormulaSourceSnapshotBroadcast()
            {
                FormulaId = reader.ReadUInt64(),
                FormulaRevision = reader.ReadUInt32(),
                DisplayName = reader.ReadStringAllocated(),
                Cells = ReadFormulaCellWireArray(reader),
                HasSourceTemplate = reader.ReadBoolean(),
                SourceTemplateKey = reader.ReadStringAllocated(),
            };
        }
        /// <summary>
        /// This is the array form used by ReadFormulaOwnerSnapshotBroadcast. Each element is
        /// decoded by the reader registered for IxdeZaFormulaSourceSnapshotBroadcast, so each
        /// element carries its own cell array.
        /// </summary>
        public static IxdeZa.Integrations.FishNet.IxdeZaFormulaSourceSnapshotBroadcast[] ReadFormulaSourceSnapshotBroadcastArray(Reader reader)
        {
            return reader.ReadArrayAllocated<IxdeZa.Integrations.FishNet.IxdeZaFormulaSourceSnapshotBroadcast>();
        }
        /// <summary>
        /// The message has a fixed size. Slot and PreparationContext are single bytes holding 0 to
        /// 255. The message carries two separate expected revisions, one for the loadout and one
        /// for progression, read in that order after the two bytes.
        /// </summary>
        public static IxdeZa.Integrations.FishNet.IxdeZaFormulaEquipCommandBroadcast ReadFormulaEquipCommandBroadcast(Reader reader)
        {
            return new IxdeZa.Integrations.FishNet.IxdeZaFormulaEquipCommandBroadcast()
            {
                RequestId = reader.ReadUInt64(),
                FormulaId = reader.ReadUInt64(),
                FormulaRevision = reader.ReadUInt32(),
                Slot = reader.ReadUInt8Unpacked(),
                PreparationContext = reader.ReadUInt8Unpacked(),
                ExpectedLoadoutRevision = reader.ReadUInt32(),
                ExpectedProgressionRevision = reader.ReadUInt32(),
            };
        }
        /// <summary>
        /// The shape matches the edit result minus FormulaId, NewRevision and the trailing
        /// revision, with a Slot byte inserted between Success and Error. Error and the full owner
        /// snapshot are read whatever Success holds.
        /// </summary>
        public static IxdeZa.Integrations.FishNet.IxdeZaFormulaEquipResultBroadcast ReadFormulaEquipResultBroadcast(Reader reader)
        {
            return new IxdeZa.Integrations.FishNet.IxdeZaFormulaEquipResultBroadcast()
            {
                RequestId = reader.ReadUInt64(),
                TransportStatus = reader.ReadUInt8Unpacked(),
                Success = reader.ReadBoolean(),
                Slot = reader.ReadUInt8Unpacked(),
                Error = ReadFormulaAuthorityError(reader),
                OwnerSnapshot = ReadFormulaOwnerSnapshotBroadcast(reader),
            };
        }
        /// <summary>
        /// RequestId is read before SchemaVersion, so SchemaVersion is not the first value in the
        /// stream. The loadout pair (UsesLoadoutSlot, LoadoutSlot) and the authored group
        /// (IsAuthored, AbilityHandle, FormulaId, FormulaRevision) are both read unconditionally.
        /// Every command therefore carries all of them, whatever the two flags hold.
        /// </summary>
        public static IxdeZa.Integrations.FishNet.IxdeZaAbilityCommandBroadcast ReadAbilityCommandBroadcast(Reader reader)
        {
            return new IxdeZa.Integrations.FishNet.IxdeZaAbilityCommandBroadcast()
            {
                RequestId = reader.ReadUInt64(),
                SchemaVersion = reader.ReadUInt16(),
                UsesLoadoutSlot = reader.ReadBoolean(),
                LoadoutSlot = reader.ReadUInt8Unpacked(),
                IsAuthored = reader.ReadBoolean(),
                AbilityHandle = reader.ReadUInt32(),
                FormulaId = reader.ReadUInt64(),
                FormulaRevision = reader.ReadUInt32(),
                Target = ReadAbilityTargetWire(reader),
                ExpectedActorAbilityRevision = reader.ReadUInt32(),
                ExpectedTargetRevision = reader.ReadUInt32(),
            };
        }
        /// <summary>
        /// The layout is fixed: a Mode byte, a UInt64 entity id, three doubles, three Int32 chunk
        /// coordinates and an Int32 voxel index. All nine fields are read whatever Mode holds. This
        /// reader is called directly from the ability command, the cast wire and the effect event,
        /// so a change here shifts every field after Target in those three layouts.
        /// </summary>
        public static IxdeZa.Integrations.FishNet.IxdeZaAbilityTargetWire ReadAbilityTargetWire(Reader reader)
        {
            return new IxdeZa.Integrations.FishNet.IxdeZaAbilityTargetWire()
            {
                Mode = reader.ReadUInt8Unpacked(),
                EntityId = reader.ReadUInt64(),
                X = reader.ReadDouble(),
                Y = reader.ReadDouble(),
                Z = reader.ReadDouble(),
                ChunkX = reader.ReadInt32(),
                ChunkY = reader.ReadInt32(),
                ChunkZ = reader.ReadInt32(),
                VoxelIndex = reader.ReadInt32(),
            };
        }
        /// <summary>
        /// The broadcast has no fields of its own. Its bytes are exactly the bytes of one
        /// ReadAbilityActorSnapshotWire call.
        /// </summary>
        public static IxdeZa.Integrations.FishNet.IxdeZaAbilityActorSnapshotBroadcast ReadAbilityActorSnapshotBroadcast(Reader reader)
        {
            return new IxdeZa.Integrations.FishNet.IxdeZaAbilityActorSnapshotBroadcast()
            {
                ActorState = ReadAbilityActorSnapshotWire(reader),
            };
        }
        /// <summary>
        /// After schema, id, revision and three double coordinates, HasActiveCast is read, and then
        /// ActiveCast is read in full even when the flag is false. Four arrays follow in a fixed
        /// order: resources, unlocked handles, cooldowns and statuses. Each array's encoded length
        /// decides where the next one starts. ReadAbilityResultBroadcast also embeds this wire.
        /// </summary>
        public static IxdeZa.Integrations.FishNet.IxdeZaAbilityActorSnapshotWire ReadAbilityActorSnapshotWire(Reader reader)
        {
            return new IxdeZa.Integrations.FishNet.IxdeZaAbilityActorSnapshotWire()
            {
                SchemaVersion = reader.ReadUInt16(),
                ActorId = reader.ReadUInt64(),
                Revision = reader.ReadUInt32(),
                PositionX = reader.ReadDouble(),
                PositionY = reader.ReadDouble(),
                PositionZ = reader.ReadDouble(),
                HasActiveCast = reader.ReadBoolean(),
                ActiveCast = ReadAbilityCastWire(reader),
                Resources = ReadAbilityResourceWireArray(reader),
                UnlockedAbilityHandles = ReadUInt32Array(reader),
                Cooldowns = ReadAbilityCooldownWireArray(reader),
                Statuses = ReadAbilityStatusWireArray(reader),
            };
        }
        /// <summary>
        /// The cast embeds a full nine-field target between FormulaRevision and the two ticks. Its
        /// size therefore includes the target's three doubles and four Int32 values. StartedAtTick
        /// and CompletesAtTick are UInt64 and are taken exactly as sent.
        /// </summary>
        public static IxdeZa.Integrations.FishNet.IxdeZaAbilityCastWire ReadAbilityCastWire(Reader reader)
        {
            return new IxdeZa.Integrations.FishNet.IxdeZaAbilityCastWire()
            {
                IsAuthored = reader.ReadBoolean(),
                AbilityHandle = reader.ReadUInt32(),
                FormulaId = reader.ReadUInt64(),
                FormulaRevision = reader.ReadUInt32(),
                Target = ReadAbilityTargetWire(reader),
                StartedAtTick = reader.ReadUInt64(),
                CompletesAtTick = reader.ReadUInt64(),
            };
        }
        /// <summary>
        /// A resource is a UInt32 handle paired with a signed Int32 Value, so negative amounts are
        /// carried as they are. Each element has a fixed size.
        /// </summary>
        public static IxdeZa.Integrations.FishNet.IxdeZaAbilityResourceWire ReadAbilityResourceWire(Reader reader)
        {
            return new IxdeZa.Integrations.FishNet.IxdeZaAbilityResourceWire()
            {
                ResourceHandle = reader.ReadUInt32(),
                Value = reader.ReadInt32(),
            };
        }
        /// <summary>
        /// Array of resources read through the generic element reader, registered as
        /// ReadAbilityResourceWire. It holds the first of the four arrays at the end of the actor
        /// snapshot.
        /// </summary>
        public static IxdeZa.Integrations.FishNet.IxdeZaAbilityResourceWire[] ReadAbilityResourceWireArray(Reader reader)
        {
            return reader.ReadArrayAllocated<IxdeZa.Integrations.FishNet.IxdeZaAbilityResourceWire>();
        }
        /// <summary>
        /// Reads an array of uint elements with no custom element code. Five different members
        /// across the ability and progression wires share this reader.
        /// </summary>
        public static uint[] ReadUInt32Array(Reader reader)
        {
            return reader.ReadArrayAllocated<uint>();
        }
        /// <summary>
        /// A cooldown is a UInt32 ability handle followed by a UInt64 ReadyAtTick. The tick has the
        /// same width as the cast ticks, so they can be compared without widening.
        /// </summary>
        public static IxdeZa.Integrations.FishNet.IxdeZaAbilityCooldownWire ReadAbilityCooldownWire(Reader reader)
        {
            return new IxdeZa.Integrations.FishNet.IxdeZaAbilityCooldownWire()
            {
                AbilityHandle = reader.ReadUInt32(),
                ReadyAtTick = reader.ReadUInt64(),
            };
        }
        /// <summary>
        /// The cooldown array sits third among the actor snapshot's arrays, between the unlocked
        /// handles and the statuses.
        /// </summary>
        public static IxdeZa.Integrations.FishNet.IxdeZaAbilityCooldownWire[] ReadAbilityCooldownWireArray(Reader reader)
        {
            return reader.ReadArrayAllocated<IxdeZa.Integrations.FishNet.IxdeZaAbilityCooldownWire>();
        }
        /// <summary>
        /// The status has nine fixed-size fields. Stacks and Persistence are single bytes, so
        /// Stacks tops out at 255. The source fields record an ability handle, formula id, formula
        /// revision and actor id, and all of them are read whatever IsAuthored holds.
        /// </summary>
        public static IxdeZa.Integrations.FishNet.IxdeZaAbilityStatusWire ReadAbilityStatusWire(Reader reader)
        {
            return new IxdeZa.Integrations.FishNet.IxdeZaAbilityStatusWire()
            {
                StatusHandle = reader.ReadUInt32(),
                IsAuthored = reader.ReadBoolean(),
                SourceAbilityHandle = reader.ReadUInt32(),
                SourceFormulaId = reader.ReadUInt64(),
                SourceFormulaRevision = reader.ReadUInt32(),
                SourceActorId = reader.ReadUInt64(),
                Stacks = reader.ReadUInt8Unpacked(),
                ExpiresAtTick = reader.ReadUInt64(),
                Persistence = reader.ReadUInt8Unpacked(),
            };
        }
        /// <summary>
        /// Last array of the actor snapshot; once it is consumed, the actor snapshot wire is
        /// complete.
        /// </summary>
        public static IxdeZa.Integrations.FishNet.IxdeZaAbilityStatusWire[] ReadAbilityStatusWireArray(Reader reader)
        {
            return reader.ReadArrayAllocated<IxdeZa.Integrations.FishNet.IxdeZaAbilityStatusWire>();
        }
        /// <summary>
        /// ServerTick is read as a UInt64 before the targets array. Each target in the array
        /// carries only schema, id and revision, with no position.
        /// </summary>
        public static IxdeZa.Integrations.FishNet.IxdeZaAbilityTargetSnapshotBroadcast ReadAbilityTargetSnapshotBroadcast(Reader reader)
        {
            return new IxdeZa.Integrations.FishNet.IxdeZaAbilityTargetSnapshotBroadcast()
            {
                ServerTick = reader.ReadUInt64(),
                Targets = ReadAbilityTargetSnapshotWireArray(reader),
            };
        }
        /// <summary>
        /// The layout is fixed: UInt16 schema, UInt64 actor id and UInt32 revision. Its first three
        /// fields match the first three of the actor snapshot wire.
        /// </summary>
        public static IxdeZa.Integrations.FishNet.IxdeZaAbilityTargetSnapshotWire ReadAbilityTargetSnapshotWire(Reader reader)
        {
            return new IxdeZa.Integrations.FishNet.IxdeZaAbilityTargetSnapshotWire()
            {
                SchemaVersion = reader.ReadUInt16(),
                ActorId = reader.ReadUInt64(),
                Revision = reader.ReadUInt32(),
            };
        }
        /// <summary>
        /// This array is the only variable-length part of the target snapshot broadcast.
        /// </summary>
        public static IxdeZa.Integrations.FishNet.IxdeZaAbilityTargetSnapshotWire[] ReadAbilityTargetSnapshotWireArray(Reader reader)
        {
            return reader.ReadArrayAllocated<IxdeZa.Integrations.FishNet.IxdeZaAbilityTargetSnapshotWire>();
        }
        /// <summary>
        /// A UInt64 Sequence is followed by the decisions. The nesting runs four levels deep: the
        /// batch holds a decisions array, each decision holds an effects array, and each effect
        /// holds a child-handle uint array. The byte length of the batch depends on every count
        /// along that chain.
        /// </summary>
        public static IxdeZa.Integrations.FishNet.IxdeZaAbilityEventBatchBroadcast ReadAbilityEventBatchBroadcast(Reader reader)
        {
            return new IxdeZa.Integrations.FishNet.IxdeZaAbilityEventBatchBroadcast()
            {
                Sequence = reader.ReadUInt64(),
                Decisions = ReadAbilityDecisionWireArray(reader),
            };
        }
        /// <summary>
        /// Phase is one byte. Result is read by a direct call and has a fixed size. Effects is the
        /// only variable-length part and comes last.
        /// </summary>
        public static IxdeZa.Integrations.FishNet.IxdeZaAbilityDecisionWire ReadAbilityDecisionWire(Reader reader)
        {
            return new IxdeZa.Integrations.FishNet.IxdeZaAbilityDecisionWire()
            {
                Phase = reader.ReadUInt8Unpacked(),
                Result = ReadAbilityResultWire(reader),
                Effects = ReadAbilityEffectEventWireArray(reader),
            };
        }
        /// <summary>
        /// The layout is ten fixed-size fields. SchemaVersion comes first here, unlike the command
        /// where RequestId precedes it. Status is one byte. Both ActorAbilityRevision and
        /// TargetRevision are present, and ServerTick is a UInt64 placed last.
        /// </summary>
        public static IxdeZa.Integrations.FishNet.IxdeZaAbilityResultWire ReadAbilityResultWire(Reader reader)
        {
            return new IxdeZa.Integrations.FishNet.IxdeZaAbilityResultWire()
            {
                SchemaVersion = reader.ReadUInt16(),
                Status = reader.ReadUInt8Unpacked(),
                ActorId = reader.ReadUInt64(),
                IsAuthored = reader.ReadBoolean(),
                AbilityHandle = reader.ReadUInt32(),
                FormulaId = reader.ReadUInt64(),
                FormulaRevision = reader.ReadUInt32(),
                ActorAbilityRevision = reader.ReadUInt32(),
                TargetRevision = reader.ReadUInt32(),
                ServerTick = reader.ReadUInt64(),
            };
        }
        /// <summary>
        /// The effect event carries sixteen fields. FormulaOperationIndex is a UInt16, giving 0 to
        /// 65535. Magnitude is signed, while DurationTicks and RadiusMillimeters are unsigned. A
        /// full target sits in the middle. ChildEffectHandles is last, so the effect's
        /// variable-length tail is at its end.
        /// </summary>
        public static IxdeZa.Integrations.FishNet.IxdeZaAbilityEffectEventWire ReadAbilityEffectEventWire(Reader reader)
        {
            return new IxdeZa.Integrations.FishNet.IxdeZaAbilityEffectEventWire()
            {
                IsAuthored = reader.ReadBoolean(),
                AbilityHandle = reader.ReadUInt32(),
                FormulaId = reader.ReadUInt64(),
                FormulaRevision = reader.ReadUInt32(),
                FormulaOperationIndex = reader.ReadUInt16(),
                EffectHandle = reader.ReadUInt32(),
                Family = reader.ReadUInt8Unpacked(),
                SourceActorId = reader.ReadUInt64(),
                Target = ReadAbilityTargetWire(reader),
                AffectedEntityId = reader.ReadUInt64(),
                PayloadHandle = reader.ReadUInt32(),
                Magnitude = reader.ReadInt32(),
                DurationTicks = reader.ReadUInt32(),
                RadiusMillimeters = reader.ReadUInt32(),
                ServerTick = reader.ReadUInt64(),
                ChildEffectHandles = ReadUInt32Array(reader),
            };
        }
        /// <summary>
        /// Each element resolves to ReadAbilityEffectEventWire, and each element's own
        /// ChildEffectHandles array makes element sizes differ from one another.
        /// </summary>
        public static IxdeZa.Integrations.FishNet.IxdeZaAbilityEffectEventWire[] ReadAbilityEffectEventWireArray(Reader reader)
        {
            return reader.ReadArrayAllocated<IxdeZa.Integrations.FishNet.IxdeZaAbilityEffectEventWire>();
        }
        /// <summary>
        /// This is the outer array of the event batch. Each element contains an inner effect array,
        /// so the total byte count cannot be known without reading every element.
        /// </summary>
        public static IxdeZa.Integrations.FishNet.IxdeZaAbilityDecisionWire[] ReadAbilityDecisionWireArray(Reader reader)
        {
            return reader.ReadArrayAllocated<IxdeZa.Integrations.FishNet.IxdeZaAbilityDecisionWire>();
        }
        /// <summary>
        /// HasAuthorityResult is followed by Result and ActorState, and both are read
        /// unconditionally. The message therefore carries a full actor snapshot, including its four
        /// arrays, whatever the flag and TransportStatus hold.
        /// </summary>
        public static IxdeZa.Integrations.FishNet.IxdeZaAbilityResultBroadcast ReadAbilityResultBroadcast(Reader reader)
        {
            return new IxdeZa.Integrations.FishNet.IxdeZaAbilityResultBroadcast()
            {
                RequestId = reader.ReadUInt64(),
                TransportStatus = reader.ReadUInt8Unpacked(),
                HasAuthorityResult = reader.ReadBoolean(),
                Result = ReadAbilityResultWire(reader),
                ActorState = ReadAbilityActorSnapshotWire(reader),
            };
        }
        /// <summary>
        /// ExpectedRevision is a signed Int32 here, the same type as the Revision field of
        /// IxdeZaCreatureSnapshotWire. Most other revisions in this file are UInt32. The
        /// variable-length ActionKey is read last.
        /// </summary>
        public static IxdeZa.Integrations.FishNet.IxdeZaCreatureInteractionCommandBroadcast ReadCreatureInteractionCommandBroadcast(Reader reader)
        {
            return new IxdeZa.Integrations.FishNet.IxdeZaCreatureInteractionCommandBroadcast()
            {
                RequestId = reader.ReadUInt64(),
                TargetId = reader.ReadUInt64(),
                ExpectedRevision = reader.ReadInt32(),
                ActionKey = reader.ReadStringAllocated(),
            };
        }
        /// <summary>
        /// The broadcast body is a single creature array with no tick or revision of its own.
        /// </summary>
        public static IxdeZa.Integrations.FishNet.IxdeZaCreatureSnapshotBroadcast ReadCreatureSnapshotBroadcast(Reader reader)
        {
            return new IxdeZa.Integrations.FishNet.IxdeZaCreatureSnapshotBroadcast()
            {
                Creatures = ReadCreatureSnapshotWireArray(reader),
            };
        }
        /// <summary>
        /// A creature entry is an id, a string key, signed Corruption and Revision, a Resolution
        /// byte and a bool. The key is a string, so entries differ in size. This reader is used by
        /// the snapshot array, the single-creature state broadcast and the interaction result.
        /// </summary>
        public static IxdeZa.Integrations.FishNet.IxdeZaCreatureSnapshotWire ReadCreatureSnapshotWire(Reader reader)
        {
            return new IxdeZa.Integrations.FishNet.IxdeZaCreatureSnapshotWire()
            {
                EntityId = reader.ReadUInt64(),
                CreatureKey = reader.ReadStringAllocated(),
                Corruption = reader.ReadInt32(),
                Revision = reader.ReadInt32(),
                Resolution = reader.ReadUInt8Unpacked(),
                BondEligible = reader.ReadBoolean(),
            };
        }
        /// <summary>
        /// Holds every creature entry in the snapshot broadcast. Each element resolves to
        /// ReadCreatureSnapshotWire.
        /// </summary>
        public static IxdeZa.Integrations.FishNet.IxdeZaCreatureSnapshotWire[] ReadCreatureSnapshotWireArray(Reader reader)
        {
            return reader.ReadArrayAllocated<IxdeZa.Integrations.FishNet.IxdeZaCreatureSnapshotWire>();
        }
        /// <summary>
        /// Wraps exactly one creature entry, read by a direct call, so it has the same bytes as a
        /// single array element.
        /// </summary>
        public static IxdeZa.Integrations.FishNet.IxdeZaCreatureStateBroadcast ReadCreatureStateBroadcast(Reader reader)
        {
            return new IxdeZa.Integrations.FishNet.IxdeZaCreatureStateBroadcast()
            {
                Creature = ReadCreatureSnapshotWire(reader),
            };
        }
        /// <summary>
        /// TrackedStatValue comes after the variable-length progression wire. Its position
        /// therefore depends on all eight array lengths inside that wire.
        /// </summary>
        public static IxdeZa.Integrations.FishNet.IxdeZaProgressionSnapshotBroadcast ReadProgressionSnapshotBroadcast(Reader reader)
        {
            return new IxdeZa.Integrations.FishNet.IxdeZaProgressionSnapshotBroadcast()
            {
                Progression = ReadProgressionSnapshotWire(reader),
                TrackedStatValue = reader.ReadInt32(),
            };
        }
        /// <summary>
        /// The wire has eleven members, eight of them arrays. The only scalar between arrays is the
        /// signed UnspentAttributePoints. Knowledge and Titles are adjacent arrays in the same uint
        /// format, so swapping their order would still decode cleanly but would exchange their
        /// contents. Four other readers embed this wire: progression, attribute result, creature
        /// interaction result and owner action result.
        /// </summary>
        public static IxdeZa.Integrations.FishNet.IxdeZaProgressionSnapshotWire ReadProgressionSnapshotWire(Reader reader)
        {
            return new IxdeZa.Integrations.FishNet.IxdeZaProgressionSnapshotWire()
            {
                OwnerId = reader.ReadUInt64(),
                Revision = reader.ReadUInt32(),
                Quests = ReadQuestProgressWireArray(reader),
                TechniqueHandles = ReadUInt32Array(reader),
                Reputations = ReadReputationWireArray(reader),
                Bonds = ReadBondWireArray(reader),
                UnspentAttributePoints = reader.ReadInt32(),
                Attributes = ReadAttributeAllocationWireArray(reader),
                Masteries = ReadMasteryWireArray(reader),
                Knowledge = ReadUInt32Array(reader),
                Titles = ReadUInt32Array(reader),
            };
        }
        /// <summary>
        /// A quest entry is a UInt32 handle, a Status byte and a UInt32 outcome handle. Each entry
        /// has a fixed size.
        /// </summary>
        public static IxdeZa.Integrations.FishNet.IxdeZaQuestProgressWire ReadQuestProgressWire(Reader reader)
        {
            return new IxdeZa.Integrations.FishNet.IxdeZaQuestProgressWire()
            {
                QuestHandle = reader.ReadUInt32(),
                Status = reader.ReadUInt8Unpacked(),
                OutcomeHandle = reader.ReadUInt32(),
            };
        }
        /// <summary>
        /// First array in the progression wire, read right after OwnerId and Revision.
        /// </summary>
        public static IxdeZa.Integrations.FishNet.IxdeZaQuestProgressWire[] ReadQuestProgressWireArray(Reader reader)
        {
            return reader.ReadArrayAllocated<IxdeZa.Integrations.FishNet.IxdeZaQuestProgressWire>();
        }
        /// <summary>
        /// Value is a signed Int32, so a faction standing below zero, such as -250, is carried as
        /// sent.
        /// </summary>
        public static IxdeZa.Integrations.FishNet.IxdeZaReputationWire ReadReputationWire(Reader reader)
        {
            return new IxdeZa.Integrations.FishNet.IxdeZaReputationWire()
            {
                FactionHandle = reader.ReadUInt32(),
                Value = reader.ReadInt32(),
            };
        }
        public static IxdeZa.Integrations.FishNet.IxdeZaReputationWire[] ReadReputationWireArray(Reader reader)
        {
            return reader.ReadArrayAllocated<IxdeZa.Integrations.FishNet.IxdeZaReputationWire>();
        }
        /// <summary>
        /// Affinity is a signed Int32 keyed by a UInt32 creature handle. Each entry has a fixed
        /// size.
        /// </summary>
        public static IxdeZa.Integrations.FishNet.IxdeZaBondWire ReadBondWire(Reader reader)
        {
            return new IxdeZa.Integrations.FishNet.IxdeZaBondWire()
            {
                CreatureHandle = reader.ReadUInt32(),
                Affinity = reader.ReadInt32(),
            };
        }
        public static IxdeZa.Integrations.FishNet.IxdeZaBondWire[] ReadBondWireArray(Reader reader)
        {
            return reader.ReadArrayAllocated<IxdeZa.Integrations.FishNet.IxdeZaBondWire>();
        }
        /// <summary>
        /// Rank is a signed Int32 paired with a UInt32 attribute handle.
        /// </summary>
        public static IxdeZa.Integrations.FishNet.IxdeZaAttributeAllocationWire ReadAttributeAllocationWire(Reader reader)
        {
            return new IxdeZa.Integrations.FishNet.IxdeZaAttributeAllocationWire()
            {
                AttributeHandle = reader.ReadUInt32(),
                Rank = reader.ReadInt32(),
            };
        }
        public static IxdeZa.Integrations.FishNet.IxdeZaAttributeAllocationWire[] ReadAttributeAllocationWireArray(Reader reader)
        {
            return reader.ReadArrayAllocated<IxdeZa.Integrations.FishNet.IxdeZaAttributeAllocationWire>();
        }
        /// <summary>
        /// Experience is an Int64 while Level is a UInt16, so Level tops out at 65535 even though
        /// Experience can go far higher.
        /// </summary>
        public static IxdeZa.Integrations.FishNet.IxdeZaMasteryWire ReadMasteryWire(Reader reader)
        {
            return new IxdeZa.Integrations.FishNet.IxdeZaMasteryWire()
            {
                Handle = reader.ReadUInt32(),
                Experience = reader.ReadInt64(),
                Level = reader.ReadUInt16(),
            };
        }
        public static IxdeZa.Integrations.FishNet.IxdeZaMasteryWire[] ReadMasteryWireArray(Reader reader)
        {
            return reader.ReadArrayAllocated<IxdeZa.Integrations.FishNet.IxdeZaMasteryWire>();
        }
        /// <summary>
        /// Amount is signed, so one message layout can carry either positive or negative changes.
        /// Kind is a byte read last. The message has a fixed size.
        /// </summary>
        public static IxdeZa.Integrations.FishNet.IxdeZaAttributeIntentWire ReadAttributeIntentWire(Reader reader)
        {
            return new IxdeZa.Integrations.FishNet.IxdeZaAttributeIntentWire()
            {
                RequestId = reader.ReadUInt64(),
                OwnerId = reader.ReadUInt64(),
                ExpectedRevision = reader.ReadUInt32(),
                AttributeHandle = reader.ReadUInt32(),
                Amount = reader.ReadInt32(),
                Kind = reader.ReadUInt8Unpacked(),
            };
        }
        /// <summary>
        /// Kind comes before TransportStatus here. Error is kept as a raw byte, not cast to an
        /// enum. Snapshot is a full progression wire, read whatever Success holds.
        /// </summary>
        public static IxdeZa.Integrations.FishNet.IxdeZaAttributeResultWire ReadAttributeResultWire(Reader reader)
        {
            return new IxdeZa.Integrations.FishNet.IxdeZaAttributeResultWire()
            {
                RequestId = reader.ReadUInt64(),
                Kind = reader.ReadUInt8Unpacked(),
                TransportStatus = reader.ReadUInt8Unpacked(),
                Success = reader.ReadBoolean(),
                Error = reader.ReadUInt8Unpacked(),
                Snapshot = ReadProgressionSnapshotWire(reader),
            };
        }
        /// <summary>
        /// This is the longest flat layout in the creature group, at fourteen members. Status is an
        /// Int32 rather than a byte. Two sections each start with a flag but are read
        /// unconditionally: the resource section (status, stat key, previous and current values)
        /// and the progression section. TrackedStatValue sits between the two sections.
        /// </summary>
        public static IxdeZa.Integrations.FishNet.IxdeZaCreatureInteractionResultBroadcast ReadCreatureInteractionResultBroadcast(Reader reader)
        {
            return new IxdeZa.Integrations.FishNet.IxdeZaCreatureInteractionResultBroadcast()
            {
                RequestId = reader.ReadUInt64(),
                Status = reader.ReadInt32(),
                ActorId = reader.ReadUInt64(),
                ActionKey = reader.ReadStringAllocated(),
                Snapshot = ReadCreatureSnapshotWire(reader),
                HasResourceResult = reader.ReadBoolean(),
                ResourceStatus = reader.ReadInt32(),
                ResourceStatKey = reader.ReadStringAllocated(),
                ResourcePreviousValue = reader.ReadInt32(),
                ResourceCurrentValue = reader.ReadInt32(),
                TrackedStatValue = reader.ReadInt32(),
                HasProgressionResult = reader.ReadBoolean(),
                ProgressionStatus = reader.ReadInt32(),
                Progression = ReadProgressionSnapshotWire(reader),
            };
        }
        /// <summary>
        /// The message has a fixed size. Kind is a byte, followed by two expected revisions and a
        /// UInt64 target id.
        /// </summary>
        public static IxdeZa.Integrations.FishNet.IxdeZaOwnerActionCommandBroadcast ReadOwnerActionCommandBroadcast(Reader reader)
        {
            return new IxdeZa.Integrations.FishNet.IxdeZaOwnerActionCommandBroadcast()
            {
                RequestId = reader.ReadUInt64(),
                Kind = reader.ReadUInt8Unpacked(),
                ExpectedInventoryRevision = reader.ReadUInt32(),
                ExpectedProgressionRevision = reader.ReadUInt32(),
                TargetId = reader.ReadUInt64(),
            };
        }
        /// <summary>
        /// Inventory is read by calling the inventory broadcast reader directly, so that
        /// broadcast's layout is embedded here. The progression wire follows, and TrackedStatValue
        /// is last. Any change to either nested layout moves TrackedStatValue.
        /// </summary>
        public static IxdeZa.Integrations.FishNet.IxdeZaOwnerActionResultBroadcast ReadOwnerActionResultBroadcast(Reader reader)
        {
            return new IxdeZa.Integrations.FishNet.IxdeZaOwnerActionResultBroadcast()
            {
                RequestId = reader.ReadUInt64(),
                Status = reader.ReadUInt8Unpacked(),
                Inventory = ReadInventorySnapshotBroadcast(reader),
                Progression = ReadProgressionSnapshotWire(reader),
                TrackedStatValue = reader.ReadInt32(),
            };
        }
        /// <summary>
        /// HotbarSlotCount and SelectedHotbarSlot are signed Int32 values read before Slots. This
        /// method does not relate either of them to the length of the Slots array.
        /// </summary>
        public static IxdeZa.Integrations.FishNet.IxdeZaInventorySnapshotBroadcast ReadInventorySnapshotBroadcast(Reader reader)
        {
            return new IxdeZa.Integrations.FishNet.IxdeZaInventorySnapshotBroadcast()
            {
                OwnerId = reader.ReadUInt64(),
                Revision = reader.ReadUInt32(),
                HotbarSlotCount = reader.ReadInt32(),
                SelectedHotbarSlot = reader.ReadInt32(),
                Slots = ReadItemStackWireArray(reader),
            };
        }
        /// <summary>
        /// Quantity is a UInt16, so a single stack entry tops out at 65535.
        /// </summary>
        public static IxdeZa.Integrations.FishNet.IxdeZaItemStackWire ReadItemStackWire(Reader reader)
        {
            return new IxdeZa.Integrations.FishNet.IxdeZaItemStackWire()
            {
                ItemHandle = reader.ReadUInt32(),
                Quantity = reader.ReadUInt16(),
            };
        }
        /// <summary>
        /// Holds all slot entries of an inventory snapshot. Each element resolves to
        /// ReadItemStackWire.
        /// </summary>
        public static IxdeZa.Integrations.FishNet.IxdeZaItemStackWire[] ReadItemStackWireArray(Reader reader)
        {
            return reader.ReadArrayAllocated<IxdeZa.Integrations.FishNet.IxdeZaItemStackWire>();
        }
        /// <summary>
        /// The admission message carries nothing but a route scope.
        /// </summary>
        public static IxdeZa.Integrations.FishNet.DimensionAdmissionBroadcast ReadDimensionAdmissionBroadcast(Reader reader)
        {
            return new IxdeZa.Integrations.FishNet.DimensionAdmissionBroadcast()
            {
                Scope = ReadDimensionRouteScopeWire(reader),
            };
        }
        /// <summary>
        /// The scope is three strings followed by a UInt64 Epoch. It is the first member of six
        /// dimension-scoped messages, and because its strings vary in length, it shifts every field
        /// that follows it.
        /// </summary>
        public static IxdeZa.Integrations.FishNet.DimensionRouteScopeWire ReadDimensionRouteScopeWire(Reader reader)
        {
            return new IxdeZa.Integrations.FishNet.DimensionRouteScopeWire()
            {
                WorldId = reader.ReadStringAllocated(),
                DimensionKey = reader.ReadStringAllocated(),
                SessionNonce = reader.ReadStringAllocated(),
                Epoch = reader.ReadUInt64(),
            };
        }
        /// <summary>
        /// After the scope, the eight members match ReadVoxelCommandBroadcast in name, type and
        /// order. The two layouts differ only by this leading scope.
        /// </summary>
        public static IxdeZa.Integrations.FishNet.DimensionScopedVoxelCommandBroadcast ReadDimensionScopedVoxelCommandBroadcast(Reader reader)
        {
            return new IxdeZa.Integrations.FishNet.DimensionScopedVoxelCommandBroadcast()
            {
                Scope = ReadDimensionRouteScopeWire(reader),
                RequestId = reader.ReadUInt64(),
                ChunkX = reader.ReadInt32(),
                ChunkY = reader.ReadInt32(),
                ChunkZ = reader.ReadInt32(),
                LocalIndex = reader.ReadInt32(),
                Operation = reader.ReadUInt8Unpacked(),
                ContentHandle = reader.ReadUInt32(),
                ExpectedRevision = reader.ReadUInt32(),
            };
        }
        /// <summary>
        /// After the scope, this matches ReadVoxelCommandResultBroadcast. Message is read whatever
        /// Accepted holds.
        /// </summary>
        public static IxdeZa.Integrations.FishNet.DimensionScopedVoxelCommandResultBroadcast ReadDimensionScopedVoxelCommandResultBroadcast(Reader reader)
        {
            return new IxdeZa.Integrations.FishNet.DimensionScopedVoxelCommandResultBroadcast()
            {
                Scope = ReadDimensionRouteScopeWire(reader),
                RequestId = reader.ReadUInt64(),
                Accepted = reader.ReadBoolean(),
                Status = reader.ReadInt32(),
                Message = reader.ReadStringAllocated(),
            };
        }
        /// <summary>
        /// After the scope, this matches ReadVoxelDeltaBroadcast. It uses the handle-based write
        /// array rather than the string-keyed writes of the batch path.
        /// </summary>
        public static IxdeZa.Integrations.FishNet.DimensionScopedVoxelDeltaBroadcast ReadDimensionScopedVoxelDeltaBroadcast(Reader reader)
        {
            return new IxdeZa.Integrations.FishNet.DimensionScopedVoxelDeltaBroadcast()
            {
                Scope = ReadDimensionRouteScopeWire(reader),
                ChunkX = reader.ReadInt32(),
                ChunkY = reader.ReadInt32(),
                ChunkZ = reader.ReadInt32(),
                BaseRevision = reader.ReadUInt32(),
                Revision = reader.ReadUInt32(),
                Writes = ReadVoxelWriteWireArray(reader),
            };
        }
        /// <summary>
        /// Content is a UInt32 handle here. The batch delta path uses string keys instead, through
        /// IxdeZaStableVoxelWriteWire.
        /// </summary>
        public static IxdeZa.Integrations.FishNet.IxdeZaVoxelWriteWire ReadVoxelWriteWire(Reader reader)
        {
            // Each write is an Int32 local index followed by a UInt32 handle, read
            // unconditionally. The size is fixed, so N writes occupy N identical-size pairs.
            return new IxdeZa.Integrations.FishNet.IxdeZaVoxelWriteWire()
            {
                LocalIndex = reader.ReadInt32(),
                ContentHandle = reader.ReadUInt32(),
            };
        }
        /// <summary>
        /// This array is shared by the scoped and unscoped delta broadcasts. A change to
        /// ReadVoxelWriteWire affects both.
        /// </summary>
        public static IxdeZa.Integrations.FishNet.IxdeZaVoxelWriteWire[] ReadVoxelWriteWireArray(Reader reader)
        {
            return reader.ReadArrayAllocated<IxdeZa.Integrations.FishNet.IxdeZaVoxelWriteWire>();
        }
        /// <summary>
        /// After the scope, this matches ReadChunkSnapshotRequestBroadcast: three Int32 chunk
        /// coordinates and a UInt32 KnownRevision.
        /// </summary>
        public static IxdeZa.Integrations.FishNet.DimensionScopedChunkSnapshotRequestBroadcast ReadDimensionScopedChunkSnapshotRequestBroadcast(Reader reader)
        {
            return new IxdeZa.Integrations.FishNet.DimensionScopedChunkSnapshotRequestBroadcast()
            {
                Scope = ReadDimensionRouteScopeWire(reader),
                ChunkX = reader.ReadInt32(),
                ChunkY = reader.ReadInt32(),
                ChunkZ = reader.ReadInt32(),
                KnownRevision = reader.ReadUInt32(),
            };
        }
        /// <summary>
        /// After the scope, this matches ReadChunkSnapshotBroadcast. DeclaredPayloadLength and
        /// DeclaredPayloadHash are plain values, while Payload is read by
        /// ReadUInt8ArrayAndSizeAllocated using its own size. This method does not compare the two,
        /// so a declared length of 4096 with a 4000-byte payload still decodes.
        /// </summary>
        public static IxdeZa.Integrations.FishNet.DimensionScopedChunkSnapshotBroadcast ReadDimensionScopedChunkSnapshotBroadcast(Reader reader)
        {
            return new IxdeZa.Integrations.FishNet.DimensionScopedChunkSnapshotBroadcast()
            {
                Scope = ReadDimensionRouteScopeWire(reader),
                SchemaVersion = reader.ReadUInt16(),
                ChunkX = reader.ReadInt32(),
                ChunkY = reader.ReadInt32(),
                ChunkZ = reader.ReadInt32(),
                Revision = reader.ReadUInt32(),
                PackSetHash = reader.ReadStringAllocated(),
                MappingHash = reader.ReadStringAllocated(),
                ContentHash = reader.ReadStringAllocated(),
                Flags = reader.ReadUInt16(),
                DeclaredPayloadLength = reader.ReadInt32(),
                DeclaredPayloadHash = reader.ReadStringAllocated(),
                Payload = reader.ReadUInt8ArrayAndSizeAllocated(),
            };
        }
        /// <summary>
        /// ServerTick is a UInt32 read after the instance. ReadDungeonDeltaBroadcast has the
        /// identical layout.
        /// </summary>
        public static IxdeZa.Integrations.FishNet.IxdeZaDungeonSnapshotBroadcast ReadDungeonSnapshotBroadcast(Reader reader)
        {
            return new IxdeZa.Integrations.FishNet.IxdeZaDungeonSnapshotBroadcast()
            {
                Instance = ReadDungeonInstanceWire(reader),
                ServerTick = reader.ReadUInt32(),
            };
        }
        /// <summary>
        /// There are twenty-three members. Tick fields are UInt32, while the two time-remaining
        /// fields and all six coordinates are Single. ParticipantIds and ParticipantStatuses are
        /// two separately sized arrays, and nothing here ties their lengths together, so three ids
        /// with two statuses decodes as is.
        /// </summary>
        public static IxdeZa.Integrations.FishNet.IxdeZaDungeonInstanceWire ReadDungeonInstanceWire(Reader reader)
        {
            return new IxdeZa.Integrations.FishNet.IxdeZaDungeonInstanceWire()
            {
                InstanceId = reader.ReadUInt64(),
                DungeonKey = reader.ReadStringAllocated(),
                Seed = reader.ReadUInt32(),
                Lifecycle = reader.ReadUInt8Unpacked(),
                CreatedTick = reader.ReadUInt32(),
                LifecycleChangeTick = reader.ReadUInt32(),
                ReconnectGraceTicks = reader.ReadUInt32(),
                CollapseWarningTicks = reader.ReadUInt32(),
                EscapeCountdownTicks = reader.ReadUInt32(),
                BossDefeated = reader.ReadBoolean(),
                RewardCommitted = reader.ReadBoolean(),
                BossCurrentHealth = reader.ReadUInt32(),
                BossMaxHealth = reader.ReadUInt32(),
                EscapeTimeRemainingSeconds = reader.ReadSingle(),
                WarningTimeRemainingSeconds = reader.ReadSingle(),
                ParticipantIds = ReadUInt64Array(reader),
                ParticipantStatuses = reader.ReadUInt8ArrayAndSizeAllocated(),
                SafeEntranceX = reader.ReadSingle(),
                SafeEntranceY = reader.ReadSingle(),
                SafeEntranceZ = reader.ReadSingle(),
                ExtractionX = reader.ReadSingle(),
                ExtractionY = reader.ReadSingle(),
                ExtractionZ = reader.ReadSingle(),
            };
        }
        /// <summary>
        /// Reads an array of ulong elements with no custom element code. Within this file, only
        /// ParticipantIds uses it.
        /// </summary>
        public static ulong[] ReadUInt64Array(Reader reader)
        {
            return reader.ReadArrayAllocated<ulong>();
        }
        /// <summary>
        /// The bytes are identical to the dungeon snapshot: one instance and a UInt32 ServerTick.
        /// Only the registered broadcast type distinguishes the two.
        /// </summary>
        public static IxdeZa.Integrations.FishNet.IxdeZaDungeonDeltaBroadcast ReadDungeonDeltaBroadcast(Reader reader)
        {
            return new IxdeZa.Integrations.FishNet.IxdeZaDungeonDeltaBroadcast()
            {
                Instance = ReadDungeonInstanceWire(reader),
                ServerTick = reader.ReadUInt32(),
            };
        }
        /// <summary>
        /// Two UInt16 protocol numbers form a fixed-size prefix. Six strings follow, ending with
        /// ResumeToken, so every field after the prefix depends on the lengths of the strings
        /// before it.
        /// </summary>
        public static IxdeZa.Integrations.FishNet.IxdeZaHelloBroadcast ReadHelloBroadcast(Reader reader)
        {
            return new IxdeZa.Integrations.FishNet.IxdeZaHelloBroadcast()
            {
                ProtocolMajor = reader.ReadUInt16(),
                ProtocolMinor = reader.ReadUInt16(),
                GamePackId = reader.ReadStringAllocated(),
                GamePackVersion = reader.ReadStringAllocated(),
                PackSetHash = reader.ReadStringAllocated(),
                MappingHash = reader.ReadStringAllocated(),
                ContentHash = reader.ReadStringAllocated(),
                ResumeToken = reader.ReadStringAllocated(),
            };
        }
        /// <summary>
        /// RejectionCode and Message are read whatever Accepted holds. ActorId and ResumeToken come
        /// last and are also read unconditionally.
        /// </summary>
        public static IxdeZa.Integrations.FishNet.IxdeZaHandshakeResponseBroadcast ReadHandshakeResponseBroadcast(Reader reader)
        {
            return new IxdeZa.Integrations.FishNet.IxdeZaHandshakeResponseBroadcast()
            {
                Accepted = reader.ReadBoolean(),
                RejectionCode = reader.ReadInt32(),
                Message = reader.ReadStringAllocated(),
                ActorId = reader.ReadUInt64(),
                ResumeToken = reader.ReadStringAllocated(),
            };
        }
        /// <summary>
        /// The direction is three doubles taken as sent, with no normalization here. The layout is
        /// identical to the timed projectile command, so the two messages differ only by registered
        /// type.
        /// </summary>
        public static IxdeZa.Integrations.FishNet.IxdeZaHitscanCommandBroadcast ReadHitscanCommandBroadcast(Reader reader)
        {
            return new IxdeZa.Integrations.FishNet.IxdeZaHitscanCommandBroadcast()
            {
                RequestId = reader.ReadUInt64(),
                DirectionX = reader.ReadDouble(),
                DirectionY = reader.ReadDouble(),
                DirectionZ = reader.ReadDouble(),
                ExpectedInventoryRevision = reader.ReadUInt32(),
                SelectedSlot = reader.ReadInt32(),
                Sequence = reader.ReadUInt64(),
            };
        }
        /// <summary>
        /// Following TransportStatus and HasAuthorityResult, the shot fields are read
        /// unconditionally. Distance is a double, ActualDamage a signed Int32, and Message is the
        /// final variable-length member.
        /// </summary>
        public static IxdeZa.Integrations.FishNet.IxdeZaHitscanResultBroadcast ReadHitscanResultBroadcast(Reader reader)
        {
            return new IxdeZa.Integrations.FishNet.IxdeZaHitscanResultBroadcast()
            {
                RequestId = reader.ReadUInt64(),
                TransportStatus = reader.ReadUInt8Unpacked(),
                HasAuthorityResult = reader.ReadBoolean(),
                ShotStatus = reader.ReadUInt8Unpacked(),
                HitKind = reader.ReadUInt8Unpacked(),
                Distance = reader.ReadDouble(),
                ActualDamage = reader.ReadInt32(),
                TargetId = reader.ReadUInt64(),
                TargetRevision = reader.ReadUInt32(),
                InventoryRevision = reader.ReadUInt32(),
                Message = reader.ReadStringAllocated(),
            };
        }
        /// <summary>
        /// Fourteen members cover several command kinds at once: a chunk address, a drop entity, an
        /// inventory revision, a hotbar slot and three placement bytes. All of them are read
        /// whatever Kind holds. The placement bytes each hold 0 to 255.
        /// </summary>
        public static IxdeZa.Integrations.FishNet.IxdeZaInventoryCommandBroadcast ReadInventoryCommandBroadcast(Reader reader)
        {
            return new IxdeZa.Integrations.FishNet.IxdeZaInventoryCommandBroadcast()
            {
                RequestId = reader.ReadUInt64(),
                Kind = reader.ReadUInt8Unpacked(),
                ChunkX = reader.ReadInt32(),
                ChunkY = reader.ReadInt32(),
                ChunkZ = reader.ReadInt32(),
                LocalIndex = reader.ReadInt32(),
                ExpectedChunkRevision = reader.ReadUInt32(),
                DropEntityId = reader.ReadUInt64(),
                ExpectedDropRevision = reader.ReadUInt32(),
                ExpectedInventoryRevision = reader.ReadUInt32(),
                HotbarSlot = reader.ReadInt32(),
                PlacementHitFace = reader.ReadUInt8Unpacked(),
                PlacementLocalHeight = reader.ReadUInt8Unpacked(),
                PlacementYawQuarterTurns = reader.ReadUInt8Unpacked(),
            };
        }
        /// <summary>
        /// Status and MiningProgressPercent are signed Int32 values. Message is read whatever
        /// Accepted holds.
        /// </summary>
        public static IxdeZa.Integrations.FishNet.IxdeZaInventoryCommandResultBroadcast ReadInventoryCommandResultBroadcast(Reader reader)
        {
            return new IxdeZa.Integrations.FishNet.IxdeZaInventoryCommandResultBroadcast()
            {
                RequestId = reader.ReadUInt64(),
                Accepted = reader.ReadBoolean(),
                Status = reader.ReadInt32(),
                MiningProgressPercent = reader.ReadInt32(),
                Message = reader.ReadStringAllocated(),
            };
        }
        /// <summary>
        /// BaseRevision and Revision are UInt64 collection-level counters, while the embedded item
        /// carries its own UInt32 Revision. There are two revision counters of different widths in
        /// one message.
        /// </summary>
        public static IxdeZa.Integrations.FishNet.IxdeZaDroppedItemDeltaBroadcast ReadDroppedItemDeltaBroadcast(Reader reader)
        {
            return new IxdeZa.Integrations.FishNet.IxdeZaDroppedItemDeltaBroadcast()
            {
                BaseRevision = reader.ReadUInt64(),
                Revision = reader.ReadUInt64(),
                Kind = reader.ReadUInt8Unpacked(),
                Item = ReadDroppedItemWire(reader),
            };
        }
        /// <summary>
        /// The entry has eight fixed-size members: UInt64 id, UInt32 revision and handle, UInt16
        /// Quantity (up to 65535) and a four-part Int32 chunk address.
        /// </summary>
        public static IxdeZa.Integrations.FishNet.IxdeZaDroppedItemWire ReadDroppedItemWire(Reader reader)
        {
            return new IxdeZa.Integrations.FishNet.IxdeZaDroppedItemWire()
            {
                EntityId = reader.ReadUInt64(),
                Revision = reader.ReadUInt32(),
                ItemHandle = reader.ReadUInt32(),
                Quantity = reader.ReadUInt16(),
                ChunkX = reader.ReadInt32(),
                ChunkY = reader.ReadInt32(),
                ChunkZ = reader.ReadInt32(),
                LocalIndex = reader.ReadInt32(),
            };
        }
        /// <summary>
        /// The message body is a single UInt64 KnownRevision, the same width as the Revision in the
        /// dropped-item snapshot and delta.
        /// </summary>
        public static IxdeZa.Integrations.FishNet.IxdeZaDroppedItemSnapshotRequestBroadcast ReadDroppedItemSnapshotRequestBroadcast(Reader reader)
        {
            return new IxdeZa.Integrations.FishNet.IxdeZaDroppedItemSnapshotRequestBroadcast()
            {
                KnownRevision = reader.ReadUInt64(),
            };
        }
        /// <summary>
        /// The UInt64 Revision comes first, followed by the item array.
        /// </summary>
        public static IxdeZa.Integrations.FishNet.IxdeZaDroppedItemSnapshotBroadcast ReadDroppedItemSnapshotBroadcast(Reader reader)
        {
            return new IxdeZa.Integrations.FishNet.IxdeZaDroppedItemSnapshotBroadcast()
            {
                Revision = reader.ReadUInt64(),
                Items = ReadDroppedItemWireArray(reader),
            };
        }
        /// <summary>
        /// Each element resolves to ReadDroppedItemWire and has a fixed size.
        /// </summary>
        public static IxdeZa.Integrations.FishNet.IxdeZaDroppedItemWire[] ReadDroppedItemWireArray(Reader reader)
        {
            return reader.ReadArrayAllocated<IxdeZa.Integrations.FishNet.IxdeZaDroppedItemWire>();
        }
        /// <summary>
        /// The body is only the node array, with no revision or tick.
        /// </summary>
        public static IxdeZa.Integrations.FishNet.IxdeZaGatheringNodeSnapshotBroadcast ReadGatheringNodeSnapshotBroadcast(Reader reader)
        {
            return new IxdeZa.Integrations.FishNet.IxdeZaGatheringNodeSnapshotBroadcast()
            {
                Nodes = ReadGatheringNodeWireArray(reader),
            };
        }
        /// <summary>
        /// There are eleven fixed-size members. CurrentStock and MaxStock are signed Int32.
        /// NextRespawnTick and ReservationExpiryTick are UInt32, and ClaimedOwner is a UInt64.
        /// </summary>
        public static IxdeZa.Integrations.FishNet.IxdeZaGatheringNodeWire ReadGatheringNodeWire(Reader reader)
        {
            return new IxdeZa.Integrations.FishNet.IxdeZaGatheringNodeWire()
            {
                NodeId = reader.ReadUInt64(),
                DefinitionHandle = reader.ReadUInt32(),
                ChunkX = reader.ReadInt32(),
                ChunkY = reader.ReadInt32(),
                ChunkZ = reader.ReadInt32(),
                LocalIndex = reader.ReadInt32(),
                CurrentStock = reader.ReadInt32(),
                MaxStock = reader.ReadInt32(),
                NextRespawnTick = reader.ReadUInt32(),
                ClaimedOwner = reader.ReadUInt64(),
                ReservationExpiryTick = reader.ReadUInt32(),
            };
        }
        /// <summary>
        /// Each element resolves to ReadGatheringNodeWire.
        /// </summary>
        public static IxdeZa.Integrations.FishNet.IxdeZaGatheringNodeWire[] ReadGatheringNodeWireArray(Reader reader)
        {
            return reader.ReadArrayAllocated<IxdeZa.Integrations.FishNet.IxdeZaGatheringNodeWire>();
        }
        /// <summary>
        /// Wraps exactly one node, read by a direct call.
        /// </summary>
        public static IxdeZa.Integrations.FishNet.IxdeZaGatheringNodeDeltaBroadcast ReadGatheringNodeDeltaBroadcast(Reader reader)
        {
            return new IxdeZa.Integrations.FishNet.IxdeZaGatheringNodeDeltaBroadcast()
            {
                Node = ReadGatheringNodeWire(reader),
            };
        }
        /// <summary>
        /// ActorDistance is a Single and ActorToolTier is a signed Int32. MaximumStack is a UInt16,
        /// giving up to 65535. The UInt64 IntentTicket is read last.
        /// </summary>
        public static IxdeZa.Integrations.FishNet.IxdeZaGatheringInteractCommandBroadcast ReadGatheringInteractCommandBroadcast(Reader reader)
        {
            return new IxdeZa.Integrations.FishNet.IxdeZaGatheringInteractCommandBroadcast()
            {
                RequestId = reader.ReadUInt64(),
                NodeId = reader.ReadUInt64(),
                ActorDistance = reader.ReadSingle(),
                EquippedToolHandle = reader.ReadUInt32(),
                ActorToolTier = reader.ReadInt32(),
                ExpectedInventoryRevision = reader.ReadUInt32(),
                MaximumStack = reader.ReadUInt16(),
                IntentTicket = reader.ReadUInt64(),
            };
        }
        /// <summary>
        /// Twelve members. Node is read in full, and the evidence group (id, actor, mastery handle,
        /// outcome magnitude) is read whatever HasEvidence holds.
        /// </summary>
        public static IxdeZa.Integrations.FishNet.IxdeZaGatheringInteractResultBroadcast ReadGatheringInteractResultBroadcast(Reader reader)
        {
            return new IxdeZa.Integrations.FishNet.IxdeZaGatheringInteractResultBroadcast()
            {
                RequestId = reader.ReadUInt64(),
                Status = reader.ReadUInt8Unpacked(),
                Message = reader.ReadStringAllocated(),
                Node = ReadGatheringNodeWire(reader),
                YieldItemHandle = reader.ReadUInt32(),
                YieldQuantity = reader.ReadUInt16(),
                Quality = reader.ReadUInt8Unpacked(),
                HasEvidence = reader.ReadBoolean(),
                EvidenceId = reader.ReadUInt64(),
                EvidenceActorId = reader.ReadUInt64(),
                EvidenceMasteryHandle = reader.ReadUInt32(),
                EvidenceOutcomeMagnitude = reader.ReadUInt32(),
            };
        }
        /// <summary>
        /// MarketKey is a string, so the fixed fields after it move with the key's length. Currency
        /// is an Int64. This layout is also the element type of the multi-market and regional
        /// arrays.
        /// </summary>
        public static IxdeZa.Integrations.FishNet.IxdeZaMarketSnapshotBroadcast ReadMarketSnapshotBroadcast(Reader reader)
        {
            return new IxdeZa.Integrations.FishNet.IxdeZaMarketSnapshotBroadcast()
            {
                MarketKey = reader.ReadStringAllocated(),
                Revision = reader.ReadUInt32(),
                Currency = reader.ReadInt64(),
                Commodities = ReadMarketCommodityWireArray(reader),
            };
        }
        /// <summary>
        /// Stock is a signed Int32, while both unit prices are Int64. The string ItemKey comes
        /// first.
        /// </summary>
        public static IxdeZa.Integrations.FishNet.IxdeZaMarketCommodityWire ReadMarketCommodityWire(Reader reader)
        {
            return new IxdeZa.Integrations.FishNet.IxdeZaMarketCommodityWire()
            {
                ItemKey = reader.ReadStringAllocated(),
                CurrentStock = reader.ReadInt32(),
                UnitBuyPrice = reader.ReadInt64(),
                UnitSellPrice = reader.ReadInt64(),
            };
        }
        /// <summary>
        /// Each element resolves to ReadMarketCommodityWire.
        /// </summary>
        public static IxdeZa.Integrations.FishNet.IxdeZaMarketCommodityWire[] ReadMarketCommodityWireArray(Reader reader)
        {
            return reader.ReadArrayAllocated<IxdeZa.Integrations.FishNet.IxdeZaMarketCommodityWire>();
        }
        /// <summary>
        /// TradeType is a byte placed between the two string keys. Quantity is a UInt16, giving up
        /// to 65535.
        /// </summary>
        public static IxdeZa.Integrations.FishNet.IxdeZaMarketTradeCommandBroadcast ReadMarketTradeCommandBroadcast(Reader reader)
        {
            return new IxdeZa.Integrations.FishNet.IxdeZaMarketTradeCommandBroadcast()
            {
                RequestId = reader.ReadUInt64(),
                MarketKey = reader.ReadStringAllocated(),
                TradeType = reader.ReadUInt8Unpacked(),
                ItemKey = reader.ReadStringAllocated(),
                Quantity = reader.ReadUInt16(),
                ExpectedRevision = reader.ReadUInt32(),
            };
        }
        /// <summary>
        /// Twelve members. Prices and both post-trade currencies are Int64, while
        /// PostTradeMarketStock is an Int32, the same width as CurrentStock in the commodity wire.
        /// </summary>
        public static IxdeZa.Integrations.FishNet.IxdeZaMarketTradeResultBroadcast ReadMarketTradeResultBroadcast(Reader reader)
        {
            return new IxdeZa.Integrations.FishNet.IxdeZaMarketTradeResultBroadcast()
            {
                RequestId = reader.ReadUInt64(),
                Status = reader.ReadUInt8Unpacked(),
                MarketKey = reader.ReadStringAllocated(),
                TradeType = reader.ReadUInt8Unpacked(),
                ItemKey = reader.ReadStringAllocated(),
                Quantity = reader.ReadUInt16(),
                UnitPrice = reader.ReadInt64(),
                TotalPrice = reader.ReadInt64(),
                PostTradeRevision = reader.ReadUInt32(),
                PostTradeMarketCurrency = reader.ReadInt64(),
                PostTradeMarketStock = reader.ReadInt32(),
                PostTradePlayerCurrency = reader.ReadInt64(),
            };
        }
        /// <summary>
        /// CycleIndex is a UInt64, while the two cycle ticks are UInt32. The slot array is read
        /// last.
        /// </summary>
        public static IxdeZa.Integrations.FishNet.IxdeZaCommissionBoardSnapshotBroadcast ReadCommissionBoardSnapshotBroadcast(Reader reader)
        {
            return new IxdeZa.Integrations.FishNet.IxdeZaCommissionBoardSnapshotBroadcast()
            {
                BoardKey = reader.ReadStringAllocated(),
                CycleIndex = reader.ReadUInt64(),
                CycleStartTick = reader.ReadUInt32(),
                NextCycleTick = reader.ReadUInt32(),
                Slots = ReadCommissionSlotWireArray(reader),
            };
        }
        /// <summary>
        /// Eight members. Status and Category are bytes, AcceptedBy is a UInt64, and CycleIndex
        /// repeats the board-level UInt64 for each slot.
        /// </summary>
        public static IxdeZa.Integrations.FishNet.IxdeZaCommissionSlotWire ReadCommissionSlotWire(Reader reader)
        {
            return new IxdeZa.Integrations.FishNet.IxdeZaCommissionSlotWire()
            {
                SlotIndex = reader.ReadInt32(),
                CommissionKey = reader.ReadStringAllocated(),
                Category = reader.ReadUInt8Unpacked(),
                CycleIndex = reader.ReadUInt64(),
                Status = reader.ReadUInt8Unpacked(),
                AcceptedBy = reader.ReadUInt64(),
                AcceptedTick = reader.ReadUInt32(),
                ExpiryTick = reader.ReadUInt32(),
            };
        }
        /// <summary>
        /// Each element resolves to ReadCommissionSlotWire and varies in size with its
        /// CommissionKey.
        /// </summary>
        public static IxdeZa.Integrations.FishNet.IxdeZaCommissionSlotWire[] ReadCommissionSlotWireArray(Reader reader)
        {
            return reader.ReadArrayAllocated<IxdeZa.Integrations.FishNet.IxdeZaCommissionSlotWire>();
        }
        /// <summary>
        /// The UInt64 OwnerId comes before the active commissions array.
        /// </summary>
        public static IxdeZa.Integrations.FishNet.IxdeZaPlayerCommissionsSnapshotBroadcast ReadPlayerCommissionsSnapshotBroadcast(Reader reader)
        {
            return new IxdeZa.Integrations.FishNet.IxdeZaPlayerCommissionsSnapshotBroadcast()
            {
                OwnerId = reader.ReadUInt64(),
                ActiveCommissions = ReadActiveCommissionWireArray(reader),
            };
        }
        /// <summary>
        /// The objectives array and the reward sit in the middle, and the reward carries its own
        /// item array. AcceptedTick, ExpiryTick and Status are therefore read only after two
        /// variable-length parts.
        /// </summary>
        public static IxdeZa.Integrations.FishNet.IxdeZaActiveCommissionWire ReadActiveCommissionWire(Reader reader)
        {
            return new IxdeZa.Integrations.FishNet.IxdeZaActiveCommissionWire()
            {
                InstanceId = reader.ReadUInt64(),
                BoardKey = reader.ReadStringAllocated(),
                SlotIndex = reader.ReadInt32(),
                CommissionKey = reader.ReadStringAllocated(),
                Category = reader.ReadUInt8Unpacked(),
                Owner = reader.ReadUInt64(),
                Objectives = ReadCommissionObjectiveWireArray(reader),
                Reward = ReadCommissionRewardWire(reader),
                AcceptedTick = reader.ReadUInt32(),
                ExpiryTick = reader.ReadUInt32(),
                Status = reader.ReadUInt8Unpacked(),
            };
        }
        /// <summary>
        /// CurrentProgress and TargetProgress are signed Int32 values, with a Kind byte before them
        /// and a Status byte after.
        /// </summary>
        public static IxdeZa.Integrations.FishNet.IxdeZaCommissionObjectiveWire ReadCommissionObjectiveWire(Reader reader)
        {
            return new IxdeZa.Integrations.FishNet.IxdeZaCommissionObjectiveWire()
            {
                ObjectiveId = reader.ReadUInt64(),
                Kind = reader.ReadUInt8Unpacked(),
                CurrentProgress = reader.ReadInt32(),
                TargetProgress = reader.ReadInt32(),
                Status = reader.ReadUInt8Unpacked(),
            };
        }
        /// <summary>
        /// Each element resolves to ReadCommissionObjectiveWire and has a fixed size.
        /// </summary>
        public static IxdeZa.Integrations.FishNet.IxdeZaCommissionObjectiveWire[] ReadCommissionObjectiveWireArray(Reader reader)
        {
            return reader.ReadArrayAllocated<IxdeZa.Integrations.FishNet.IxdeZaCommissionObjectiveWire>();
        }
        /// <summary>
        /// CurrencyReward is an Int32 here, while market currencies are Int64. ItemRewards is read
        /// last. The reader is shared by the active commission and the action result.
        /// </summary>
        public static IxdeZa.Integrations.FishNet.IxdeZaCommissionRewardWire ReadCommissionRewardWire(Reader reader)
        {
            return new IxdeZa.Integrations.FishNet.IxdeZaCommissionRewardWire()
            {
                CurrencyReward = reader.ReadInt32(),
                ReputationFactionKey = reader.ReadStringAllocated(),
                ReputationReward = reader.ReadInt32(),
                ItemRewards = ReadCommissionItemRewardWireArray(reader),
            };
        }
        /// <summary>
        /// A string key followed by a signed Int32 Amount.
        /// </summary>
        public static IxdeZa.Integrations.FishNet.IxdeZaCommissionItemRewardWire ReadCommissionItemRewardWire(Reader reader)
        {
            return new IxdeZa.Integrations.FishNet.IxdeZaCommissionItemRewardWire()
            {
                ItemKey = reader.ReadStringAllocated(),
                Amount = reader.ReadInt32(),
            };
        }
        /// <summary>
        /// Element type resolves to ReadCommissionItemRewardWire; this array closes the reward
        /// wire.
        /// </summary>
        public static IxdeZa.Integrations.FishNet.IxdeZaCommissionItemRewardWire[] ReadCommissionItemRewardWireArray(Reader reader)
        {
            return reader.ReadArrayAllocated<IxdeZa.Integrations.FishNet.IxdeZaCommissionItemRewardWire>();
        }
        /// <summary>
        /// Element type resolves to ReadActiveCommissionWire; each element holds two nested arrays,
        /// so sizes differ widely.
        /// </summary>
        public static IxdeZa.Integrations.FishNet.IxdeZaActiveCommissionWire[] ReadActiveCommissionWireArray(Reader reader)
        {
            return reader.ReadArrayAllocated<IxdeZa.Integrations.FishNet.IxdeZaActiveCommissionWire>();
        }
        /// <summary>
        /// BoardKey, SlotIndex and ActiveCommissionId are all read whatever Action holds.
        /// </summary>
        public static IxdeZa.Integrations.FishNet.IxdeZaCommissionActionCommandBroadcast ReadCommissionActionCommandBroadcast(Reader reader)
        {
            return new IxdeZa.Integrations.FishNet.IxdeZaCommissionActionCommandBroadcast()
            {
                RequestId = reader.ReadUInt64(),
                Action = reader.ReadUInt8Unpacked(),
                BoardKey = reader.ReadStringAllocated(),
                SlotIndex = reader.ReadInt32(),
                ActiveCommissionId = reader.ReadUInt64(),
            };
        }
        /// <summary>
        /// GrantedReward is read in full, including its item array, whatever Status holds.
        /// </summary>
        public static IxdeZa.Integrations.FishNet.IxdeZaCommissionActionResultBroadcast ReadCommissionActionResultBroadcast(Reader reader)
        {
            return new IxdeZa.Integrations.FishNet.IxdeZaCommissionActionResultBroadcast()
            {
                RequestId = reader.ReadUInt64(),
                Action = reader.ReadUInt8Unpacked(),
                Status = reader.ReadUInt8Unpacked(),
                Message = reader.ReadStringAllocated(),
                CommissionInstanceId = reader.ReadUInt64(),
                GrantedReward = ReadCommissionRewardWire(reader),
            };
        }
        /// <summary>
        /// Six fixed-size members, ending with a UInt64 Sequence.
        /// </summary>
        public static IxdeZa.Integrations.FishNet.IxdeZaMeleeCommandBroadcast ReadMeleeCommandBroadcast(Reader reader)
        {
            return new IxdeZa.Integrations.FishNet.IxdeZaMeleeCommandBroadcast()
            {
                RequestId = reader.ReadUInt64(),
                TargetId = reader.ReadUInt64(),
                ExpectedTargetRevision = reader.ReadUInt32(),
                ExpectedInventoryRevision = reader.ReadUInt32(),
                SelectedSlot = reader.ReadInt32(),
                Sequence = reader.ReadUInt64(),
            };
        }
        /// <summary>
        /// After TransportStatus and HasAuthorityResult, the melee fields are read unconditionally.
        /// Message is last.
        /// </summary>
        public static IxdeZa.Integrations.FishNet.IxdeZaMeleeResultBroadcast ReadMeleeResultBroadcast(Reader reader)
        {
            return new IxdeZa.Integrations.FishNet.IxdeZaMeleeResultBroadcast()
            {
                RequestId = reader.ReadUInt64(),
                TransportStatus = reader.ReadUInt8Unpacked(),
                HasAuthorityResult = reader.ReadBoolean(),
                MeleeStatus = reader.ReadUInt8Unpacked(),
                ActualDamage = reader.ReadInt32(),
                TargetId = reader.ReadUInt64(),
                TargetRevision = reader.ReadUInt32(),
                Message = reader.ReadStringAllocated(),
            };
        }
        /// <summary>
        /// Two bytes, two UInt32 values, an Abort bool and a trailing Message string.
        /// </summary>
        public static IxdeZa.Integrations.FishNet.IxdeZaSoakControlBroadcast ReadSoakControlBroadcast(Reader reader)
        {
            return new IxdeZa.Integrations.FishNet.IxdeZaSoakControlBroadcast()
            {
                Action = reader.ReadUInt8Unpacked(),
                Operation = reader.ReadUInt8Unpacked(),
                ExpectedRevision = reader.ReadUInt32(),
                ContentHandle = reader.ReadUInt32(),
                Abort = reader.ReadBoolean(),
                Message = reader.ReadStringAllocated(),
            };
        }
        /// <summary>
        /// Role and Message are strings, placed second and fourth, so later counters shift with
        /// their lengths. Reconnects, Repairs and MismatchRejections are signed Int32.
        /// </summary>
        public static IxdeZa.Integrations.FishNet.IxdeZaSoakStatusBroadcast ReadSoakStatusBroadcast(Reader reader)
        {
            return new IxdeZa.Integrations.FishNet.IxdeZaSoakStatusBroadcast()
            {
                Kind = reader.ReadUInt8Unpacked(),
                Role = reader.ReadStringAllocated(),
                Success = reader.ReadBoolean(),
                Message = reader.ReadStringAllocated(),
                Revision = reader.ReadUInt32(),
                ContentHandle = reader.ReadUInt32(),
                Reconnects = reader.ReadInt32(),
                Repairs = reader.ReadInt32(),
                MismatchRejections = reader.ReadInt32(),
            };
        }
        /// <summary>
        /// The wagon is followed by a UInt32 ServerTick. The layout is identical to the wagon delta
        /// broadcast.
        /// </summary>
        public static IxdeZa.Integrations.FishNet.IxdeZaEscortWagonSnapshotBroadcast ReadEscortWagonSnapshotBroadcast(Reader reader)
        {
            return new IxdeZa.Integrations.FishNet.IxdeZaEscortWagonSnapshotBroadcast()
            {
                Wagon = ReadEscortWagonWire(reader),
                ServerTick = reader.ReadUInt32(),
            };
        }
        /// <summary>
        /// Thirteen members. The string MissionKey comes first. ProgressRatio, the position and
        /// both timers are Single, health and waypoint fields are Int32, and AssignedPlayerId is a
        /// UInt64.
        /// </summary>
        public static IxdeZa.Integrations.FishNet.IxdeZaEscortWagonWire ReadEscortWagonWire(Reader reader)
        {
            return new IxdeZa.Integrations.FishNet.IxdeZaEscortWagonWire()
            {
                MissionKey = reader.ReadStringAllocated(),
                State = reader.ReadUInt8Unpacked(),
                ProgressRatio = reader.ReadSingle(),
                CurrentHealth = reader.ReadInt32(),
                MaxHealth = reader.ReadInt32(),
                CurrentWaypointIndex = reader.ReadInt32(),
                TotalWaypoints = reader.ReadInt32(),
                PositionX = reader.ReadSingle(),
                PositionY = reader.ReadSingle(),
                PositionZ = reader.ReadSingle(),
                RecoveryTimeRemaining = reader.ReadSingle(),
                LeashTimer = reader.ReadSingle(),
                AssignedPlayerId = reader.ReadUInt64(),
            };
        }
        /// <summary>
        /// The same bytes as the wagon snapshot. Only the registered type tells them apart.
        /// </summary>
        public static IxdeZa.Integrations.FishNet.IxdeZaEscortWagonDeltaBroadcast ReadEscortWagonDeltaBroadcast(Reader reader)
        {
            return new IxdeZa.Integrations.FishNet.IxdeZaEscortWagonDeltaBroadcast()
            {
                Wagon = ReadEscortWagonWire(reader),
                ServerTick = reader.ReadUInt32(),
            };
        }
        /// <summary>
        /// The fronts array comes first, then a single UInt32 ServerTick for all fronts.
        /// </summary>
        public static IxdeZa.Integrations.FishNet.IxdeZaFactionFrontSnapshotBroadcast ReadFactionFrontSnapshotBroadcast(Reader reader)
        {
            return new IxdeZa.Integrations.FishNet.IxdeZaFactionFrontSnapshotBroadcast()
            {
                Fronts = ReadFactionFrontWireArray(reader),
                ServerTick = reader.ReadUInt32(),
            };
        }
        /// <summary>
        /// Three strings lead, then a State byte and signed Int32 pressures. The three UInt16
        /// fields can each carry 0 to 65535.
        /// </summary>
        public static IxdeZa.Integrations.FishNet.IxdeZaFactionFrontWire ReadFactionFrontWire(Reader reader)
        {
            return new IxdeZa.Integrations.FishNet.IxdeZaFactionFrontWire()
            {
                FrontKey = reader.ReadStringAllocated(),
                SettlementKey = reader.ReadStringAllocated(),
                FactionKey = reader.ReadStringAllocated(),
                State = reader.ReadUInt8Unpacked(),
                Pressure = reader.ReadInt32(),
                MaxPressure = reader.ReadInt32(),
                PatrolSpawnRatePermille = reader.ReadUInt16(),
                CommissionBonusPermille = reader.ReadUInt16(),
                RouteThreatPermille = reader.ReadUInt16(),
            };
        }
        /// <summary>
        /// Each element resolves to ReadFactionFrontWire. The same array appears in the front
        /// snapshot and the regional bundle.
        /// </summary>
        public static IxdeZa.Integrations.FishNet.IxdeZaFactionFrontWire[] ReadFactionFrontWireArray(Reader reader)
        {
            return reader.ReadArrayAllocated<IxdeZa.Integrations.FishNet.IxdeZaFactionFrontWire>();
        }
        /// <summary>
        /// One front is followed by a UInt32 ServerTick.
        /// </summary>
        public static IxdeZa.Integrations.FishNet.IxdeZaFactionFrontDeltaBroadcast ReadFactionFrontDeltaBroadcast(Reader reader)
        {
            return new IxdeZa.Integrations.FishNet.IxdeZaFactionFrontDeltaBroadcast()
            {
                Front = ReadFactionFrontWire(reader),
                ServerTick = reader.ReadUInt32(),
            };
        }
        /// <summary>
        /// One boss is followed by a UInt32 ServerTick.
        /// </summary>
        public static IxdeZa.Integrations.FishNet.IxdeZaEliteBossSnapshotBroadcast ReadEliteBossSnapshotBroadcast(Reader reader)
        {
            return new IxdeZa.Integrations.FishNet.IxdeZaEliteBossSnapshotBroadcast()
            {
                Boss = ReadEliteBossWire(reader),
                ServerTick = reader.ReadUInt32(),
            };
        }
        /// <summary>
        /// Fourteen members. Health is a UInt32 here, while the escort wagon uses Int32.
        /// RespawnAvailableTick and RespawnSecondsRemaining are both carried, and the spawn address
        /// is four Int32 values.
        /// </summary>
        public static IxdeZa.Integrations.FishNet.IxdeZaEliteBossWire ReadEliteBossWire(Reader reader)
        {
            return new IxdeZa.Integrations.FishNet.IxdeZaEliteBossWire()
            {
                BossKey = reader.ReadStringAllocated(),
                CreatureKey = reader.ReadStringAllocated(),
                LandmarkKey = reader.ReadStringAllocated(),
                State = reader.ReadUInt8Unpacked(),
                CurrentHealth = reader.ReadUInt32(),
                MaxHealth = reader.ReadUInt32(),
                ClaimedPartyId = reader.ReadUInt64(),
                ReservationExpiryTick = reader.ReadUInt32(),
                RespawnAvailableTick = reader.ReadUInt32(),
                RespawnSecondsRemaining = reader.ReadUInt32(),
                SpawnAddressChunkX = reader.ReadInt32(),
                SpawnAddressChunkY = reader.ReadInt32(),
                SpawnAddressChunkZ = reader.ReadInt32(),
                SpawnAddressLocalIndex = reader.ReadInt32(),
            };
        }
        /// <summary>
        /// The markets array is followed by one UInt32 ServerTick.
        /// </summary>
        public static IxdeZa.Integrations.FishNet.IxdeZaMultiMarketSnapshotBroadcast ReadMultiMarketSnapshotBroadcast(Reader reader)
        {
            return new IxdeZa.Integrations.FishNet.IxdeZaMultiMarketSnapshotBroadcast()
            {
                Markets = ReadMarketSnapshotBroadcastArray(reader),
                ServerTick = reader.ReadUInt32(),
            };
        }
        /// <summary>
        /// Each element resolves to ReadMarketSnapshotBroadcast, so a broadcast type is also used
        /// as an array element.
        /// </summary>
        public static IxdeZa.Integrations.FishNet.IxdeZaMarketSnapshotBroadcast[] ReadMarketSnapshotBroadcastArray(Reader reader)
        {
            return reader.ReadArrayAllocated<IxdeZa.Integrations.FishNet.IxdeZaMarketSnapshotBroadcast>();
        }
        /// <summary>
        /// The bundle combines, in a fixed order, one wagon, the fronts array, one boss and the
        /// markets array, then a single UInt32 ServerTick. None of these wires carries a tick of
        /// its own, so this trailing tick is the bundle's only one.
        /// </summary>
        public static IxdeZa.Integrations.FishNet.IxdeZaRegionalSnapshotBundleBroadcast ReadRegionalSnapshotBundleBroadcast(Reader reader)
        {
            return new IxdeZa.Integrations.FishNet.IxdeZaRegionalSnapshotBundleBroadcast()
            {
                EscortWagon = ReadEscortWagonWire(reader),
                Fronts = ReadFactionFrontWireArray(reader),
                Boss = ReadEliteBossWire(reader),
                Markets = ReadMarketSnapshotBroadcastArray(reader),
                ServerTick = reader.ReadUInt32(),
            };
        }
        /// <summary>
        /// A UInt64 RequestId followed by a RegionKey string.
        /// </summary>
        public static IxdeZa.Integrations.FishNet.IxdeZaRegionalRefreshCommandBroadcast ReadRegionalRefreshCommandBroadcast(Reader reader)
        {
            return new IxdeZa.Integrations.FishNet.IxdeZaRegionalRefreshCommandBroadcast()
            {
                RequestId = reader.ReadUInt64(),
                RegionKey = reader.ReadStringAllocated(),
            };
        }
        /// <summary>
        /// TransportStatus is a byte, while AuthorityStatus is an Int32. LastAcceptedSequence is a
        /// UInt64 read before both.
        /// </summary>
        public static IxdeZa.Integrations.FishNet.IxdeZaSurfaceAttachmentResultBroadcast ReadSurfaceAttachmentResultBroadcast(Reader reader)
        {
            return new IxdeZa.Integrations.FishNet.IxdeZaSurfaceAttachmentResultBroadcast()
            {
                RequestId = reader.ReadUInt64(),
                OwnerId = reader.ReadUInt64(),
                LastAcceptedSequence = reader.ReadUInt64(),
                TransportStatus = reader.ReadUInt8Unpacked(),
                AuthorityStatus = reader.ReadInt32(),
                Message = reader.ReadStringAllocated(),
            };
        }
        /// <summary>
        /// The UInt64 Revision comes before the attachment array.
        /// </summary>
        public static IxdeZa.Integrations.FishNet.IxdeZaSurfaceAttachmentSnapshotBroadcast ReadSurfaceAttachmentSnapshotBroadcast(Reader reader)
        {
            return new IxdeZa.Integrations.FishNet.IxdeZaSurfaceAttachmentSnapshotBroadcast()
            {
                Revision = reader.ReadUInt64(),
                Attachments = ReadSurfaceAttachmentObserverWireArray(reader),
            };
        }
        /// <summary>
        /// Thirteen members. The string ItemKey comes third, followed by two four-part Int32
        /// addresses (support, then target) and two single bytes, Face and Debit.
        /// </summary>
        public static IxdeZa.Integrations.FishNet.IxdeZaSurfaceAttachmentObserverWire ReadSurfaceAttachmentObserverWire(Reader reader)
        {
            return new IxdeZa.Integrations.FishNet.IxdeZaSurfaceAttachmentObserverWire()
            {
                EntityId = reader.ReadUInt64(),
                OwnerId = reader.ReadUInt64(),
                ItemKey = reader.ReadStringAllocated(),
                SupportChunkX = reader.ReadInt32(),
                SupportChunkY = reader.ReadInt32(),
                SupportChunkZ = reader.ReadInt32(),
                SupportLocalIndex = reader.ReadInt32(),
                TargetChunkX = reader.ReadInt32(),
                TargetChunkY = reader.ReadInt32(),
                TargetChunkZ = reader.ReadInt32(),
                TargetLocalIndex = reader.ReadInt32(),
                Face = reader.ReadUInt8Unpacked(),
                Debit = reader.ReadUInt8Unpacked(),
            };
        }
        /// <summary>
        /// Each element resolves to ReadSurfaceAttachmentObserverWire.
        /// </summary>
        public static IxdeZa.Integrations.FishNet.IxdeZaSurfaceAttachmentObserverWire[] ReadSurfaceAttachmentObserverWireArray(Reader reader)
        {
            return reader.ReadArrayAllocated<IxdeZa.Integrations.FishNet.IxdeZaSurfaceAttachmentObserverWire>();
        }
        /// <summary>
        /// The body is a single UInt64 KnownRevision, the same width as the snapshot's Revision.
        /// </summary>
        public static IxdeZa.Integrations.FishNet.IxdeZaSurfaceAttachmentSnapshotRequestBroadcast ReadSurfaceAttachmentSnapshotRequestBroadcast(Reader reader)
        {
            return new IxdeZa.Integrations.FishNet.IxdeZaSurfaceAttachmentSnapshotRequestBroadcast()
            {
                KnownRevision = reader.ReadUInt64(),
            };
        }
        /// <summary>
        /// Two UInt64 values, OwnerId and LastAcceptedSequence. The same pair also appears inside
        /// the attachment result.
        /// </summary>
        public static IxdeZa.Integrations.FishNet.IxdeZaSurfaceAttachmentOwnerStateBroadcast ReadSurfaceAttachmentOwnerStateBroadcast(Reader reader)
        {
            return new IxdeZa.Integrations.FishNet.IxdeZaSurfaceAttachmentOwnerStateBroadcast()
            {
                OwnerId = reader.ReadUInt64(),
                LastAcceptedSequence = reader.ReadUInt64(),
            };
        }
        /// <summary>
        /// Eleven members. The UInt64 Sequence comes third. The support address and Face byte
        /// precede the final UInt64 AttachmentId, and all are read whatever Kind holds.
        /// </summary>
        public static IxdeZa.Integrations.FishNet.IxdeZaSurfaceAttachmentCommandBroadcast ReadSurfaceAttachmentCommandBroadcast(Reader reader)
        {
            return new IxdeZa.Integrations.FishNet.IxdeZaSurfaceAttachmentCommandBroadcast()
            {
                RequestId = reader.ReadUInt64(),
                Kind = reader.ReadUInt8Unpacked(),
                Sequence = reader.ReadUInt64(),
                ExpectedInventoryRevision = reader.ReadUInt32(),
                SelectedSlot = reader.ReadInt32(),
                SupportChunkX = reader.ReadInt32(),
                SupportChunkY = reader.ReadInt32(),
                SupportChunkZ = reader.ReadInt32(),
                SupportLocalIndex = reader.ReadInt32(),
                Face = reader.ReadUInt8Unpacked(),
                AttachmentId = reader.ReadUInt64(),
            };
        }
        /// <summary>
        /// The layout is identical to the hitscan command: id, three double directions, inventory
        /// revision, slot and sequence.
        /// </summary>
        public static IxdeZa.Integrations.FishNet.IxdeZaTimedProjectileCommandBroadcast ReadTimedProjectileCommandBroadcast(Reader reader)
        {
            return new IxdeZa.Integrations.FishNet.IxdeZaTimedProjectileCommandBroadcast()
            {
                RequestId = reader.ReadUInt64(),
                DirectionX = reader.ReadDouble(),
                DirectionY = reader.ReadDouble(),
                DirectionZ = reader.ReadDouble(),
                ExpectedInventoryRevision = reader.ReadUInt32(),
                SelectedSlot = reader.ReadInt32(),
                Sequence = reader.ReadUInt64(),
            };
        }
        /// <summary>
        /// Fifteen members. Position and velocity are six doubles, SpawnedAt and DetonatesAt are
        /// UInt64, and the launch fields are read whatever HasAuthorityResult holds.
        /// </summary>
        public static IxdeZa.Integrations.FishNet.IxdeZaTimedProjectileResultBroadcast ReadTimedProjectileResultBroadcast(Reader reader)
        {
            return new IxdeZa.Integrations.FishNet.IxdeZaTimedProjectileResultBroadcast()
            {
                RequestId = reader.ReadUInt64(),
                TransportStatus = reader.ReadUInt8Unpacked(),
                HasAuthorityResult = reader.ReadBoolean(),
                LaunchStatus = reader.ReadUInt8Unpacked(),
                InstanceId = reader.ReadUInt64(),
                PositionX = reader.ReadDouble(),
                PositionY = reader.ReadDouble(),
                PositionZ = reader.ReadDouble(),
                VelocityX = reader.ReadDouble(),
                VelocityY = reader.ReadDouble(),
                VelocityZ = reader.ReadDouble(),
                SpawnedAt = reader.ReadUInt64(),
                DetonatesAt = reader.ReadUInt64(),
                InventoryRevision = reader.ReadUInt32(),
                Message = reader.ReadStringAllocated(),
            };
        }
        /// <summary>
        /// The body is one Reserved byte, so the request takes exactly one byte.
        /// </summary>
        public static IxdeZa.Integrations.FishNet.IxdeZaTimedProjectileObserverSnapshotRequestBroadcast ReadTimedProjectileObserverSnapshotRequestBroadcast(Reader reader)
        {
            return new IxdeZa.Integrations.FishNet.IxdeZaTimedProjectileObserverSnapshotRequestBroadcast()
            {
                Reserved = reader.ReadUInt8Unpacked(),
            };
        }
        /// <summary>
        /// Two UInt64 counters are followed by the projectile array.
        /// </summary>
        public static IxdeZa.Integrations.FishNet.IxdeZaTimedProjectileObserverSnapshotBroadcast ReadTimedProjectileObserverSnapshotBroadcast(Reader reader)
        {
            return new IxdeZa.Integrations.FishNet.IxdeZaTimedProjectileObserverSnapshotBroadcast()
            {
                Revision = reader.ReadUInt64(),
                LastDetonationEventId = reader.ReadUInt64(),
                Projectiles = ReadTimedProjectileObserverWireArray(reader),
            };
        }
        /// <summary>
        /// Thirteen members. The string ItemKey is followed by six doubles, three UInt64 ticks
        /// including AdvancedThrough, and the IsStopped bool last.
        /// </summary>
        public static IxdeZa.Integrations.FishNet.IxdeZaTimedProjectileObserverWire ReadTimedProjectileObserverWire(Reader reader)
        {
            return new IxdeZa.Integrations.FishNet.IxdeZaTimedProjectileObserverWire()
            {
                InstanceId = reader.ReadUInt64(),
                OwnerId = reader.ReadUInt64(),
                ItemKey = reader.ReadStringAllocated(),
                PositionX = reader.ReadDouble(),
                PositionY = reader.ReadDouble(),
                PositionZ = reader.ReadDouble(),
                VelocityX = reader.ReadDouble(),
                VelocityY = reader.ReadDouble(),
                VelocityZ = reader.ReadDouble(),
                SpawnedAt = reader.ReadUInt64(),
                DetonatesAt = reader.ReadUInt64(),
                AdvancedThrough = reader.ReadUInt64(),
                IsStopped = reader.ReadBoolean(),
            };
        }
        /// <summary>
        /// Each element resolves to ReadTimedProjectileObserverWire.
        /// </summary>
        public static IxdeZa.Integrations.FishNet.IxdeZaTimedProjectileObserverWire[] ReadTimedProjectileObserverWireArray(Reader reader)
        {
            return reader.ReadArrayAllocated<IxdeZa.Integrations.FishNet.IxdeZaTimedProjectileObserverWire>();
        }
        /// <summary>
        /// Four UInt64 values lead, with EventId first. The string ItemKey precedes the three
        /// double coordinates.
        /// </summary>
        public static IxdeZa.Integrations.FishNet.IxdeZaTimedProjectileDetonationBroadcast ReadTimedProjectileDetonationBroadcast(Reader reader)
        {
            return new IxdeZa.Integrations.FishNet.IxdeZaTimedProjectileDetonationBroadcast()
            {
                EventId = reader.ReadUInt64(),
                InstanceId = reader.ReadUInt64(),
                OwnerId = reader.ReadUInt64(),
                CommittedAt = reader.ReadUInt64(),
                ItemKey = reader.ReadStringAllocated(),
                PositionX = reader.ReadDouble(),
                PositionY = reader.ReadDouble(),
                PositionZ = reader.ReadDouble(),
            };
        }
        /// <summary>
        /// The body is a single array of chunk deltas, and each delta holds its own array of
        /// string-keyed writes.
        /// </summary>
        public static IxdeZa.Integrations.FishNet.IxdeZaVoxelDeltaBatchBroadcast ReadVoxelDeltaBatchBroadcast(Reader reader)
        {
            return new IxdeZa.Integrations.FishNet.IxdeZaVoxelDeltaBatchBroadcast()
            {
                Chunks = ReadVoxelChunkDeltaWireArray(reader),
            };
        }
        /// <summary>
        /// The first five members match ReadVoxelDeltaBroadcast, but Writes uses the stable array.
        /// Bytes from one layout do not decode as the other once a write is present.
        /// </summary>
        public static IxdeZa.Integrations.FishNet.IxdeZaVoxelChunkDeltaWire ReadVoxelChunkDeltaWire(Reader reader)
        {
            return new IxdeZa.Integrations.FishNet.IxdeZaVoxelChunkDeltaWire()
            {
                ChunkX = reader.ReadInt32(),
                ChunkY = reader.ReadInt32(),
                ChunkZ = reader.ReadInt32(),
                BaseRevision = reader.ReadUInt32(),
                Revision = reader.ReadUInt32(),
                Writes = ReadStableVoxelWriteWireArray(reader),
            };
        }
        /// <summary>
        /// The stable write names content by a string key, whereas IxdeZaVoxelWriteWire uses a
        /// UInt32 handle. The two write arrays are not interchangeable on the wire.
        /// </summary>
        public static IxdeZa.Integrations.FishNet.IxdeZaStableVoxelWriteWire ReadStableVoxelWriteWire(Reader reader)
        {
            // Each write is an Int32 index followed by a string, so write size varies with the key
            // length.
            return new IxdeZa.Integrations.FishNet.IxdeZaStableVoxelWriteWire()
            {
                LocalIndex = reader.ReadInt32(),
                ContentKey = reader.ReadStringAllocated(),
            };
        }
        /// <summary>
        /// Each element resolves to ReadStableVoxelWriteWire.
        /// </summary>
        public static IxdeZa.Integrations.FishNet.IxdeZaStableVoxelWriteWire[] ReadStableVoxelWriteWireArray(Reader reader)
        {
            return reader.ReadArrayAllocated<IxdeZa.Integrations.FishNet.IxdeZaStableVoxelWriteWire>();
        }
        /// <summary>
        /// Each element resolves to ReadVoxelChunkDeltaWire and contains its own write array.
        /// </summary>
        public static IxdeZa.Integrations.FishNet.IxdeZaVoxelChunkDeltaWire[] ReadVoxelChunkDeltaWireArray(Reader reader)
        {
            return reader.ReadArrayAllocated<IxdeZa.Integrations.FishNet.IxdeZaVoxelChunkDeltaWire>();
        }
        /// <summary>
        /// The UInt64 RequestId is followed by an array whose elements use the same layout as a
        /// single chunk snapshot request.
        /// </summary>
        public static IxdeZa.Integrations.FishNet.IxdeZaVoxelSnapshotBatchRequest ReadVoxelSnapshotBatchRequest(Reader reader)
        {
            return new IxdeZa.Integrations.FishNet.IxdeZaVoxelSnapshotBatchRequest()
            {
                RequestId = reader.ReadUInt64(),
                Chunks = ReadChunkSnapshotRequestBroadcastArray(reader),
            };
        }
        /// <summary>
        /// Three Int32 coordinates and a UInt32 KnownRevision, with a fixed size.
        /// </summary>
        public static IxdeZa.Integrations.FishNet.IxdeZaChunkSnapshotRequestBroadcast ReadChunkSnapshotRequestBroadcast(Reader reader)
        {
            return new IxdeZa.Integrations.FishNet.IxdeZaChunkSnapshotRequestBroadcast()
            {
                ChunkX = reader.ReadInt32(),
                ChunkY = reader.ReadInt32(),
                ChunkZ = reader.ReadInt32(),
                KnownRevision = reader.ReadUInt32(),
            };
        }
        /// <summary>
        /// Each element resolves to ReadChunkSnapshotRequestBroadcast.
        /// </summary>
        public static IxdeZa.Integrations.FishNet.IxdeZaChunkSnapshotRequestBroadcast[] ReadChunkSnapshotRequestBroadcastArray(Reader reader)
        {
            return reader.ReadArrayAllocated<IxdeZa.Integrations.FishNet.IxdeZaChunkSnapshotRequestBroadcast>();
        }
        /// <summary>
        /// The Error string comes after the chunk array and is read whether or not any chunks are
        /// present.
        /// </summary>
        public static IxdeZa.Integrations.FishNet.IxdeZaVoxelSnapshotBatchBroadcast ReadVoxelSnapshotBatchBroadcast(Reader reader)
        {
            return new IxdeZa.Integrations.FishNet.IxdeZaVoxelSnapshotBatchBroadcast()
            {
                RequestId = reader.ReadUInt64(),
                Chunks = ReadChunkSnapshotBroadcastArray(reader),
                Error = reader.ReadStringAllocated(),
            };
        }
        /// <summary>
        /// Twelve members. Three hash strings precede Flags, and Payload is read with its own size,
        /// independent of DeclaredPayloadLength.
        /// </summary>
        public static IxdeZa.Integrations.FishNet.IxdeZaChunkSnapshotBroadcast ReadChunkSnapshotBroadcast(Reader reader)
        {
            return new IxdeZa.Integrations.FishNet.IxdeZaChunkSnapshotBroadcast()
            {
                SchemaVersion = reader.ReadUInt16(),
                ChunkX = reader.ReadInt32(),
                ChunkY = reader.ReadInt32(),
                ChunkZ = reader.ReadInt32(),
                Revision = reader.ReadUInt32(),
                PackSetHash = reader.ReadStringAllocated(),
                MappingHash = reader.ReadStringAllocated(),
                ContentHash = reader.ReadStringAllocated(),
                Flags = reader.ReadUInt16(),
                DeclaredPayloadLength = reader.ReadInt32(),
                DeclaredPayloadHash = reader.ReadStringAllocated(),
                Payload = reader.ReadUInt8ArrayAndSizeAllocated(),
            };
        }
        /// <summary>
        /// Each element resolves to ReadChunkSnapshotBroadcast, and each carries its own payload
        /// byte array.
        /// </summary>
        public static IxdeZa.Integrations.FishNet.IxdeZaChunkSnapshotBroadcast[] ReadChunkSnapshotBroadcastArray(Reader reader)
        {
            return reader.ReadArrayAllocated<IxdeZa.Integrations.FishNet.IxdeZaChunkSnapshotBroadcast>();
        }
        /// <summary>
        /// Eight fixed-size members. Operation is a byte, and ContentHandle and ExpectedRevision
        /// are UInt32.
        /// </summary>
        public static IxdeZa.Integrations.FishNet.IxdeZaVoxelCommandBroadcast ReadVoxelCommandBroadcast(Reader reader)
        {
            return new IxdeZa.Integrations.FishNet.IxdeZaVoxelCommandBroadcast()
            {
                RequestId = reader.ReadUInt64(),
                ChunkX = reader.ReadInt32(),
                ChunkY = reader.ReadInt32(),
                ChunkZ = reader.ReadInt32(),
                LocalIndex = reader.ReadInt32(),
                Operation = reader.ReadUInt8Unpacked(),
                ContentHandle = reader.ReadUInt32(),
                ExpectedRevision = reader.ReadUInt32(),
            };
        }
        /// <summary>
        /// Message is read whatever Accepted holds.
        /// </summary>
        public static IxdeZa.Integrations.FishNet.IxdeZaVoxelCommandResultBroadcast ReadVoxelCommandResultBroadcast(Reader reader)
        {
            return new IxdeZa.Integrations.FishNet.IxdeZaVoxelCommandResultBroadcast()
            {
                RequestId = reader.ReadUInt64(),
                Accepted = reader.ReadBoolean(),
                Status = reader.ReadInt32(),
                Message = reader.ReadStringAllocated(),
            };
        }
        /// <summary>
        /// Three Int32 coordinates, two UInt32 revisions, then the handle-based write array.
        /// </summary>
        public static IxdeZa.Integrations.FishNet.IxdeZaVoxelDeltaBroadcast ReadVoxelDeltaBroadcast(Reader reader)
        {
            return new IxdeZa.Integrations.FishNet.IxdeZaVoxelDeltaBroadcast()
            {
                ChunkX = reader.ReadInt32(),
                ChunkY = reader.ReadInt32(),
                ChunkZ = reader.ReadInt32(),
                BaseRevision = reader.ReadUInt32(),
                Revision = reader.ReadUInt32(),
                Writes = ReadVoxelWriteWireArray(reader),
            };
        }
        /// <summary>
        /// Both ExpectedRevision and ExpectedContentHandle are UInt32. Action is the final byte,
        /// and the message has a fixed size.
        /// </summary>
        public static IxdeZa.Integrations.FishNet.IxdeZaVoxelStateInteractionBroadcast ReadVoxelStateInteractionBroadcast(Reader reader)
        {
            return new IxdeZa.Integrations.FishNet.IxdeZaVoxelStateInteractionBroadcast()
            {
                RequestId = reader.ReadUInt64(),
                ChunkX = reader.ReadInt32(),
                ChunkY = reader.ReadInt32(),
                ChunkZ = reader.ReadInt32(),
                LocalIndex = reader.ReadInt32(),
                ExpectedRevision = reader.ReadUInt32(),
                ExpectedContentHandle = reader.ReadUInt32(),
                Action = reader.ReadUInt8Unpacked(),
            };
        }
    }
}
