using System;
using System.Diagnostics;
using IxdeZa.Core.Content;
using VoxelPlay;

namespace IxdeZa.Integrations.VoxelPlay4
{
    internal sealed partial class NativeVegetationRingInstallation
    {
        /// <summary>
        /// Installs a captured vegetation ring into the owned child, once. The child must hold its
        /// original empty ring; the portable rows are staged into a fresh native ring (each key
        /// resolved to its owned paint binding, borrowed for as long as the ring lives), checked
        /// again, then swapped in with the captured cursors and count. From the swap on, native
        /// code may alias the storage, so Release needs a retirement proof.
        /// </summary>
        internal void StageAndInstall(NativeVegetationRingRow[] rows, int first, int last, int count,
            NativeVegetationRingLayout layout, FrozenContentRegistry content, VoxelPlay4ChunkCodec codec,
            NativeStorageBudget budget, NativeDeadline deadline, VoxelFrozenColumnInputs.PaintNumericInstallation numeric,
            ref long sharedEnd)
        {
            if (_released || _ticket != null || _borrow != null || _array != null)
                throw new InvalidOperationException("Vegetation child installation is single use.");
            if (rows == null || layout == null || content == null || budget == null || deadline == null ||
                rows.Length != NativeVegetationRingLayout.Capacity)
                throw new ArgumentException("Vegetation child installation requires the full captured ring.");
            layout.CheckHeader(first, last, count);
            // The deadline can only tighten the shared ceiling.
            sharedEnd = Math.Min(sharedEnd, deadline.CaptureSharedExpiry(Stopwatch.GetTimestamp, Stopwatch.Frequency));
            CheckExpiry(sharedEnd);
            RequireTarget(layout, content, codec, budget, numeric);
            Array original = layout.ReadArray(_environment);
            int originalFirst = (int)layout.First.GetValue(_environment), originalLast = (int)layout.Last.GetValue(_environment);
            RequireOriginal(layout, original, originalFirst, originalLast);
            // The staged native ring costs 48 bytes a slot.
            _ticket = budget.ReserveAuthorityProof(checked(48L * NativeVegetationRingLayout.Capacity));
            _borrow = codec.BorrowOwnedPaintBindings();
            Array staged = Array.CreateInstance(layout.RowType, NativeVegetationRingLayout.Capacity);
            _array = staged;
            for (int slot = 0; slot < staged.Length; slot++)
            {
                if ((slot & 255) == 0) CheckExpiry(sharedEnd);
                NativeVegetationRingRow row = rows[slot];
                object native = Activator.CreateInstance(layout.RowType);
                layout.Position.SetValue(native, row.Position);
                layout.Definition.SetValue(native, row.Key.IsValid ? codec.RequirePaintBinding(row.Key) : null);
                layout.Remaining.SetValue(native, row.GrowRemaining);
                layout.Direction.SetValue(native, row.GrowDirection);
                layout.Modified.SetValue(native, row.AllowModified);
                staged.SetValue(native, slot);
            }
            RequireTarget(layout, content, codec, budget, numeric);
            RequireOriginal(layout, original, originalFirst, originalLast);
            CheckExpiry(sharedEnd);
            _mayAlias = true;
            layout.Array.SetValue(_environment, staged);
            layout.First.SetValue(_environment, first);
            layout.Last.SetValue(_environment, last);
            _environment.vegetationInCreationQueueCount = count;
            if (!ReferenceEquals(layout.ReadArray(_environment), staged) || (int)layout.First.GetValue(_environment) != first ||
                (int)layout.Last.GetValue(_environment) != last || _environment.vegetationInCreationQueueCount != count)
                throw new InvalidOperationException("Vegetation child did not keep its installed ring.");
        }
    }
}
