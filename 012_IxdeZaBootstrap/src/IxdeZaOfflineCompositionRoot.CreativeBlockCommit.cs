/*
 * Turns a Creative block place or break that was already applied locally into a committed save
 * generation. It builds a mutation keyed by the affected block's content, captures abilities,
 * world chunks, inventory and progression, and hands them all to the identity session's Creative
 * commit. On success it copies the session's generation into SaveGeneration. Any refusal or
 * exception sets a status and returns false.
 */
using System;
using System.Collections.Generic;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Persistence;
using IxdeZa.Core.Simulation;
using IxdeZa.Core.World;

namespace IxdeZa.Bootstrap
{
    public sealed partial class IxdeZaOfflineCompositionRoot
    {
        /// <summary>
        /// Publishes an applied, not yet completed Creative block edit as its own generation
        /// through the session's Creative block commit, with the operation's stream sequence.
        /// False (status set) when the session refuses it; the caller's edit is then rolled back.
        /// </summary>
        private bool TryPublishCreativeBlockEdit(
            VoxelAddress address,
            CreativeOperation operation,
            ulong sequence,
            uint expectedChunkRevision,
            InventoryVoxelTransactionService.PreparedCreativeVoxelMutation edit)
        {
            try
            {
                // The background save is drained first, so it completes before any capture or
                // commit below begins.
                DrainBackgroundSave();
                bool place = operation == CreativeOperation.PlaceBlock;
                // A placement is keyed by the block that now exists, and a break by the block that
                // existed before it, so the key is never that of an empty cell.
                var key = _content.GetDeclaration(place ? edit.ResultingValue.Content : edit.PreviousValue.Content).Key;
                CreativeBlockMutation mutation = place
                    ? CreativeBlockMutation.PlaceBlock(_identitySession.Owner, _identitySession.DurableLineage,
                        _identitySession.CreativeOperationStreamId, sequence, address, expectedChunkRevision, key)
                    : CreativeBlockMutation.BreakBlock(_identitySession.Owner, _identitySession.DurableLineage,
                        _identitySession.CreativeOperationStreamId, sequence, address, expectedChunkRevision, key);
                // Without an ability authority, an empty actor list is used rather than null.
                IReadOnlyList<AbilityActorRuntimeSnapshot> actors =
                    _abilityAuthority == null ? Array.Empty<AbilityActorRuntimeSnapshot>() : _abilityAuthority.CaptureActors();
                EnsureIdentityRuntimeAbilityScope(actors, null);
                // If ability capture fails, nothing has been committed yet and the method returns
                // false with a save-not-ready status.
                if (!TryCaptureIdentityAbility(out AbilitySaveImage ability, out string _))
                {
                    SetTimedProjectileSaveNotReadyStatus();
                    return false;
                }
                // The capture carries block and light payloads for the current chunk revisions.
                WorldSaveCapturePackage capture = _identitySession.PrepareCapture(
                    VoxelCallers, _chunkRevisions,
                    ChunkPayloadFlags.Block | ChunkPayloadFlags.Light, _farmingAuthority);
                _identitySession.CommitCreativeBlockMutation(mutation, capture, CaptureIdentityInventory(null),
                    CaptureIdentityProgression(null), ability, _chunkRevisions, edit);
                // SaveGeneration follows the session only after a successful commit.
                SaveGeneration = _identitySession.Generation;
                return true;
            }
            catch (Exception exception)
            {
                // Every exception, including one thrown by the commit itself, ends here, and its
                // type name and message are shown in the status.
                SetRejectedStatus("Creative block thất bại: " + exception.GetType().Name + ": " + exception.Message);
                return false;
            }
        }
    }
}
