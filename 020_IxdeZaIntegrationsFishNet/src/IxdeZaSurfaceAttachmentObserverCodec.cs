/*
 * Converts between lists of SurfaceAttachmentObject and the attachment snapshot broadcast in both
 * directions. ToWire flattens each row into a wire record holding its ids, item key, support and
 * target voxel addresses (chunk coordinates plus local index), and face and debit as bytes.
 * FromWire rebuilds the objects and rejects malformed or duplicate rows. Both directions refuse
 * revision 0 and a missing list, and every failure is thrown as an ArgumentException.
 */
using System;
using System.Collections.Generic;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Simulation;
using IxdeZa.Core.World;

namespace IxdeZa.Integrations.FishNet
{
    public static class IxdeZaSurfaceAttachmentObserverCodec
    {
        public static IxdeZaSurfaceAttachmentSnapshotBroadcast ToWire(
            ulong revision,
            IReadOnlyList<SurfaceAttachmentObject> rows)
        {
            // Revision 0 counts as invalid. An empty list is accepted and gives an empty
            // Attachments array.
            if (revision == 0 || rows == null)
                throw new ArgumentException("Attachment snapshot requires a revision and rows.");
            var values = new IxdeZaSurfaceAttachmentObserverWire[rows.Count];
            for (int i = 0; i < rows.Count; i++)
            {
                // A single null row aborts the whole conversion, so a partial snapshot is never
                // returned.
                SurfaceAttachmentObject row = rows[i] ??
                    throw new ArgumentException("Null attachment row.", nameof(rows));
                values[i] = new IxdeZaSurfaceAttachmentObserverWire
                {
                    EntityId = row.Id.Value,
                    OwnerId = row.Owner.Value,
                    ItemKey = row.ItemKey.Value,
                    SupportChunkX = row.Support.Chunk.X,
                    SupportChunkY = row.Support.Chunk.Y,
                    SupportChunkZ = row.Support.Chunk.Z,
                    SupportLocalIndex = row.Support.LocalIndex,
                    TargetChunkX = row.Target.Chunk.X,
                    TargetChunkY = row.Target.Chunk.Y,
                    TargetChunkZ = row.Target.Chunk.Z,
                    TargetLocalIndex = row.Target.LocalIndex,
                    Face = (byte)row.Face,
                    Debit = (byte)row.Debit
                };
            }
            return new IxdeZaSurfaceAttachmentSnapshotBroadcast
            { Revision = revision, Attachments = values };
        }

        public static IReadOnlyList<SurfaceAttachmentObject> FromWire(
            IxdeZaSurfaceAttachmentSnapshotBroadcast wire)
        {
            if (wire.Revision == 0 || wire.Attachments == null)
                throw new ArgumentException("Invalid attachment snapshot.", nameof(wire));
            var values = new SurfaceAttachmentObject[wire.Attachments.Length];
            var entityIds = new HashSet<ulong>();
            var targets = new HashSet<VoxelAddress>();
            for (int i = 0; i < values.Length; i++)
            {
                IxdeZaSurfaceAttachmentObserverWire row = wire.Attachments[i];
                // A row fails if its entity id was already seen, if either local index is
                // negative, or if the item key does not parse. Two rows with EntityId 7, for
                // example, throw on the second.
                if (!entityIds.Add(row.EntityId) || row.SupportLocalIndex < 0 ||
                    row.TargetLocalIndex < 0 || !ContentKey.TryParse(row.ItemKey, out ContentKey itemKey))
                    throw new ArgumentException("Invalid or duplicate attachment row.", nameof(wire));
                var support = new VoxelAddress(new ChunkCoord(row.SupportChunkX, row.SupportChunkY,
                    row.SupportChunkZ), row.SupportLocalIndex);
                var target = new VoxelAddress(new ChunkCoord(row.TargetChunkX, row.TargetChunkY,
                    row.TargetChunkZ), row.TargetLocalIndex);
                // Target voxels must be unique across the snapshot, though several attachments may
                // share a support voxel.
                if (!targets.Add(target))
                    throw new ArgumentException("Duplicate attachment target.", nameof(wire));
                // Owner ids may repeat, since only entity ids and targets are checked for
                // uniqueness.
                values[i] = new SurfaceAttachmentObject(new EntityId(row.EntityId),
                    new EntityId(row.OwnerId), itemKey, support, target,
                    (VoxelHitFace)row.Face, (SurfaceAttachmentDebit)row.Debit);
            }
            // Returned as a read-only wrapper over the array, so callers cannot replace rows.
            return Array.AsReadOnly(values);
        }
    }
}
