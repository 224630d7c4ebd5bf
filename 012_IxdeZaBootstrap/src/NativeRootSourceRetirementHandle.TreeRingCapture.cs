/*
 * Builds the current-value capture that follows model capture: it captures the tree ring in the
 * profile the transfer picks, then the requested chunk's current data, either as one chunk or as a
 * required group, then either captures deferred data or hands the exported images to the transfer.
 * The fields _ring, _ringImage, _groupSource, _groupImage, _source and _currentImage are filled in
 * that order. Each later capture reads the earlier ring and ring image. RequestedAlias locates the
 * requested chunk inside the exported ring when no group is required.
 */
using System;
using VoxelPlay;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.World;
using IxdeZa.Integrations.VoxelPlay4;

namespace IxdeZa.Bootstrap
{
    internal sealed partial class NativeRootSourceRetirementHandle
    {
        /// <summary>
        /// After the models, captures the tree ring in the form the transfer's profile names,
        /// then the requested chunk's current data (the required group when the transfer asks for
        /// one), then the deferred data of a combined transfer, and finally hands the exported
        /// images to the transfer. Every capture lands in its field first, so Pump releases a
        /// partial capture in its normal order.
        /// </summary>
        private void CaptureCurrentCore(NativeStorageBudget budget, NativeDeadline deadline,
            VoxelTemplatePlan borrowedPlan, NativeRootSeedInputs seed)
        {
            ThreadOnly();
            // Preconditions: models and their image are captured, no ring or chunk source exists
            // yet, and a borrowed plan is present exactly when the handle requires a read
            // manifest. Running twice, or before model capture, fails here.
            NativeCurrentChunkLayout.Need(!_terminal && _models != null && _modelImage != null && _ring == null &&
                _source == null && _groupSource == null && (borrowedPlan != null) == RequiresReadManifest,
                "retirement current capture context changed");
            NativeCurrentValueTransfer transfer = _transfer;
            bool dependencies = transfer != null && transfer.RequiresRootSourceReadDependencies;
            // Only the source-read-dependency path needs the permit, because its Directory is
            // passed to both the ring and the group capture below.
            NativeCurrentChunkLayout.Need(!dependencies || _rootSourcePermit != null, "root source dependency permit is missing");
            // Every capture below receives this same end value taken from the model image.
            long end = _modelImage.End;
            // The first matching transfer flag picks the ring profile, so the order of these
            // branches decides the result. A transfer asking for both whole tree and ready write
            // gets the whole-tree ring. The dependency profile applies only when none of the
            // flagged profiles matched. Without a borrowed plan the plain ring is captured
            // whatever the transfer asks.
            if (borrowedPlan == null)
                _ring = NativeRootTreeRingInputFence.CaptureForTreeRingImage(_environment, _models, _modelImage, budget, deadline, end);
            else if (transfer != null && transfer.RequiresWholeTree)
                _ring = NativeRootTreeRingInputFence.CaptureForRequiredReadTreeRingImageWithWholeTree(_environment, _models, _modelImage, borrowedPlan, budget, deadline, end, seed);
            else if (transfer != null && transfer.RequiresReadyWrite)
                _ring = NativeRootTreeRingInputFence.CaptureForRequiredReadTreeRingImageWithReadyWrite(_environment, _models, _modelImage, borrowedPlan, budget, deadline, end);
            else if (transfer != null && transfer.RequiresNativeGrowth)
                _ring = NativeRootTreeRingInputFence.CaptureForRequiredReadTreeRingImageWithNativeGrowth(_environment, _models, _modelImage, borrowedPlan, budget, deadline, end, seed);
            else if (transfer != null && transfer.RequiresExplicitGrowth)
                _ring = NativeRootTreeRingInputFence.CaptureForRequiredReadTreeRingImageWithExplicitGrowth(_environment, _models, _modelImage, borrowedPlan, budget, deadline, end);
            else if (transfer != null && transfer.RequiresVegetationOrientation)
                _ring = NativeRootTreeRingInputFence.CaptureForRequiredReadTreeRingImageWithVegetationOrientation(_environment, _models, _modelImage, borrowedPlan, budget, deadline, end);
            else if (transfer != null && transfer.RequiresNextVegetationDestination)
                _ring = NativeRootTreeRingInputFence.CaptureForRequiredReadTreeRingImageWithNextVegetationDestination(_environment, _models, _modelImage, borrowedPlan, budget, deadline, end);
            else if (transfer != null && transfer.RequiresImmediateVegetationRing)
                _ring = NativeRootTreeRingInputFence.CaptureForRequiredReadTreeRingImageWithImmediateVegetation(_environment, _models, _modelImage, borrowedPlan, budget, deadline, end);
            else if (transfer != null && transfer.RequiresCachedNullWriteLookup)
                _ring = NativeRootTreeRingInputFence.CaptureForRequiredReadTreeRingImageWithCachedNullWriteLookup(_environment, _models, _modelImage, borrowedPlan, budget, deadline, end);
            else if (transfer != null && transfer.RequiresConditionalWriteLookup)
                _ring = NativeRootTreeRingInputFence.CaptureForRequiredReadTreeRingImageWithConditionalWriteLookup(_environment, _models, _modelImage, borrowedPlan, budget, deadline, end);
            else if (dependencies)
                _ring = NativeRootTreeRingInputFence.CaptureForRequiredReadTreeRingImageWithSourceReadDependencies(_environment, _models, _modelImage, borrowedPlan, _rootSourcePermit.Directory, transfer, budget, deadline, end);
            else
                _ring = NativeRootTreeRingInputFence.CaptureForRequiredReadTreeRingImage(_environment, _models, _modelImage, borrowedPlan, budget, deadline, end);
            // The exported ring image is what the current-data captures and the transfer
            // preparation read.
            _ringImage = _ring.ExportTreeRing();
            if (RequiresCurrentGroup)
            {
                // Here dependencies are checked first, unlike the ring chain. Among whole-tree
                // transfers, GraphProfile 2 selects physical graphs and any other value selects
                // properties.
                if (dependencies)
                    _groupSource = NativeRootCurrentChunkDataGroupInputFence.CaptureForRequiredCurrentChunkDataGroupWithSourceReadDependencies(_environment, _models, _ring, _ringImage, borrowedPlan, _rootSourcePermit.Directory, transfer, budget, deadline, end);
                else if (transfer != null && transfer.RequiresWholeTree && transfer.GraphProfile == 2)
                    _groupSource = NativeRootCurrentChunkDataGroupInputFence.CaptureForRequiredCurrentChunkDataGroupWithWholeTreePhysicalGraphs(_environment, _models, _ring, _ringImage, borrowedPlan, budget, deadline, end);
                else if (transfer != null && transfer.RequiresWholeTree)
                    _groupSource = NativeRootCurrentChunkDataGroupInputFence.CaptureForRequiredCurrentChunkDataGroupWithWholeTreeProperties(_environment, _models, _ring, _ringImage, borrowedPlan, budget, deadline, end);
                else if (transfer != null && transfer.RequiresNextVegetationDestination)
                    _groupSource = NativeRootCurrentChunkDataGroupInputFence.CaptureForRequiredCurrentChunkDataGroupWithNextVegetationDestination(_environment, _models, _ring, _ringImage, borrowedPlan, budget, deadline, end);
                else
                    _groupSource = NativeRootCurrentChunkDataGroupInputFence.CaptureForRequiredCurrentChunkDataGroupImage(_environment, _models, _ring, _ringImage, borrowedPlan, budget, deadline, end);
                _groupImage = _groupSource.ExportRequiredCurrentChunkData();
                // The permit is told its membership was copied only after the group image exists,
                // so a failed export leaves it untouched.
                if (dependencies) _rootSourcePermit.MembershipCopied();
            }
            else
            {
                // The single-chunk path needs the requested chunk and its voxel array loaded.
                NativeCurrentChunkLayout.Need(_requested != null && _requested.voxels != null, "requested CURRENT chunk is unavailable");
                int alias = RequestedAlias(borrowedPlan);
                // A chunk whose every cell is the literal empty type takes the present-empty
                // profile; any other chunk the normal one.
                bool presentEmpty = Array.TrueForAll(_requested.voxels, voxel => voxel.typeIndex == 0);
                // For example, a chunk of 4096 cells all with typeIndex 0 takes the present-empty
                // capture. One cell with type 3 sends it to the normal capture.
                _source = presentEmpty
                    ? NativeRootCurrentChunkDataInputFence.CaptureForPresentEmptyCurrentChunkDataImage(_environment, _models, _ring, _ringImage, alias, budget, deadline, end)
                    : NativeRootCurrentChunkDataInputFence.CaptureForCurrentChunkDataImage(_environment, _models, _ring, _ringImage, alias, budget, deadline, end);
                _currentImage = _source.ExportCurrentChunkData();
            }
            // Deferred-data capture replaces the preparation step here. With neither deferred data
            // nor a transfer, nothing is prepared.
            if (RequiresDeferredData) CaptureDeferredData(budget, deadline);
            else if (transfer != null)
            {
                // The transfer is prepared with the group image or the single-chunk image,
                // matching whichever branch ran above.
                if (RequiresCurrentGroup) transfer.PrepareRequiredGroup(_modelImage, _ringImage, _groupImage);
                else transfer.Prepare(_modelImage, _ringImage, _currentImage);
            }
        }

        /// <summary>
        /// The ring alias of the requested chunk: through the required-read manifest when a plan
        /// is borrowed, else the single ring chunk centred on the requested position.
        /// </summary>
        private int RequestedAlias(VoxelTemplatePlan borrowedPlan)
        {
            // Floor rather than truncation keeps negative positions in the right chunk. For
            // example, x = -8 gives floor(-0.5) = -1, while x = 24 gives 1.
            var coordinate = new ChunkCoord((int)Math.Floor(_requestedPosition.x / 16d), (int)Math.Floor(_requestedPosition.y / 16d), (int)Math.Floor(_requestedPosition.z / 16d));
            // With a borrowed plan the alias comes from the ring's required-current lookup for
            // this coordinate.
            if (borrowedPlan != null) return _ring.RequireRequiredCurrentAlias(_environment, _models, _ringImage, coordinate);
            int alias = -1;
            // Otherwise the ring is scanned for chunks whose position equals the requested
            // position exactly. A second match throws, and no match throws after the loop.
            for (int i = 0; i < _ringImage.Chunks.Length; i++)
            {
                Vector3d position = _ringImage.Chunks[i].Position;
                // The comparison uses exact double equality with no tolerance, so the requested
                // position must be the chunk's stored position itself.
                if (position.x != _requestedPosition.x || position.y != _requestedPosition.y || position.z != _requestedPosition.z) continue;
                NativeCurrentChunkLayout.Need(alias < 0, "requested CURRENT chunk has two ring aliases");
                alias = i;
            }
            NativeCurrentChunkLayout.Need(alias >= 0, "requested CURRENT chunk is outside its ring");
            return alias;
        }
    }
}
