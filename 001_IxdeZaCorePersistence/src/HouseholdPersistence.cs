/*
 * Builds a household checkpoint from workstation stores and a respawn anchor, and turns a
 * checkpoint's container section back into staged stores. A checkpoint captured with no non-empty
 * store has a null container section, which StageContainers turns into an empty dictionary.
 */
using System;
using System.Collections.Generic;
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.World;

namespace IxdeZa.Core.Persistence
{
    public static class HouseholdPersistence
    {
        public static HouseholdCheckpoint Capture(
            IEnumerable<KeyValuePair<ContentKey, WorkstationStore>> containers,
            RespawnAnchorSaveState respawn,
            FrozenContentRegistry content,
            FrozenItemCatalog items,
            VoxelGridLayout layout)
        {
            if (layout == null) {
                throw new ArgumentNullException(nameof(layout));
            }

            // Stays null when containers is null or when every store is null or empty, so the
            // checkpoint then carries no container section.
            WorkstationCheckpoint capturedContainers = null;
            if (containers != null) {
                List<KeyValuePair<ContentKey, WorkstationStore>> stores = new List<KeyValuePair<ContentKey, WorkstationStore>>();
                foreach (KeyValuePair<ContentKey, WorkstationStore> entry in containers) {
                    if (entry.Value != null && entry.Value.Count > 0) {
                        stores.Add(entry);
                    }
                }
                if (stores.Count > 0) {
                    capturedContainers = WorkstationPersistence.Capture(stores, content, items, layout, 0L);
                }
            }

            return new HouseholdCheckpoint(layout.ChunkEdge, capturedContainers, respawn);
        }

        public static Dictionary<ContentKey, WorkstationStore> StageContainers(
            HouseholdCheckpoint checkpoint,
            FrozenContentRegistry content,
            FrozenItemCatalog items,
            VoxelGridLayout layout)
        {
            // An empty dictionary instead of null lets callers iterate without a check; this is
            // the path for checkpoints captured with no non-empty stores.
            if (checkpoint == null || checkpoint.Containers == null) {
                return new Dictionary<ContentKey, WorkstationStore>();
            }
            return WorkstationPersistence.StageRestore(checkpoint.Containers, content, items, layout);
        }
    }
}
