using System;
using UnityEngine;
using VoxelPlay;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Bootstrap
{
	internal static partial class NativeWholeTreeWork
	{
		/// <summary>
		/// Projects the selected whole tree bit by bit onto the envelope. Each non-empty bit is
		/// addressed through the recorded root and rotation, its chunk resolved (through the
		/// source fence while capturing, through the declared aliases when replaying), its cell
		/// and the cell below read into the envelope, and the bit written by the single-bit rule;
		/// a bit without its own definition uses the default binding. Capture records the ordered
		/// reads and the resolve cache; a replay must reproduce every read exactly. A bit the rule
		/// cannot support retires the whole tree.
		/// </summary>
		internal static void Project(NativeWholeTreeEnvelope e, VoxelPlayEnvironment env, VoxelChunk[] aliases,
			VoxelDefinition[] definitions, NativeTreeModelImage models, byte[] lookup,
			NativeRootTreeRingInputFence fence, bool capture)
		{
			NativeWholeTreeEnvelope.Need(e != null && env != null && models != null && models.Models != null &&
				(capture ? fence != null : aliases != null), "whole TREE projection inputs missing");
			NativeWholeTreeHeader h = e.Header;
			NativeWholeTreeEnvelope.Need(h.SelectedModel >= 0 && h.SelectedModel < models.Models.Length, "selected TREE model alias");
			NativeTreeModelImage.Model model = models.Models[h.SelectedModel];
			NativeWholeTreeEnvelope.Need(model != null && model.Bits != null && model.Bits.Length == h.B && e.Reads.Length == h.B,
				"selected TREE model bit count changed");
			NativeTreeResolveStamp stamp = NativeTreePlacementProjection.NextStamp(h.InitialStamp);
			NativeWholeTreeEnvelope.Need(stamp.Stamp == h.FinalStamp, "TREE resolve stamp transition changed");
			bool exclusive, random, fit;
			model.Header.TreePlacementPolicy(out exclusive, out random, out fit);
			NativeWholeTreeEnvelope.Need(!fit && random == h.RandomUsed, "TREE placement policy changed");
			for (int k = 0; k < h.K; k++)
			{
				models.Check(false);
				VoxelDefinition bound = Definition(e, k, env, definitions);
				byte cached = lookup != null && bound != null && bound.index < lookup.Length ? lookup[bound.index] : (byte)255;
				NativeWholeTreeEnvelope.Need(cached == e.Bindings[k].CachedLight, "cached TREE emitter lookup changed");
			}
			int last = -1;
			for (int b = 0; b < h.B; b++)
			{
				models.Check(false);
				NativeEffectiveModelInputs.TreeBit bit = model.Bits[b];
				var read = new NativeWholeTreeRead { Bit = b, Alias = -1, Index = -1, BottomAlias = -1, BottomIndex = -1, EffectiveKey = -1, CacheSlot = -1 };
				if (bit.Empty) { SaveRead(e, b, read, capture); continue; }
				NativeTreePlacementAddress address = NativeTreePlacementProjection.Address(h.RootPosition, model.Header, bit, h.Rotation);
				VoxelChunk chunk = Resolve(address.Coordinate, aliases, fence, capture, models);
				NativeWholeTreeEnvelope.Need((object)chunk != null, "reached TREE destination physically missing");
				int alias = capture ? fence.IncludeWholeTreeAlias(chunk) : Alias(aliases, chunk, models);
				long hash = NativeTreeRingLayout.Hash(chunk.position);
				int slot = (int)(hash & 127);
				if (capture) e.Cache[slot] = new NativeWholeTreeCache { Hash = hash, Stamp = stamp.Stamp, Alias = alias };
				NativeWholeTreeEnvelope.Need(bit.Key.IsValid || models.DefaultBinding != null, "TREE bit has neither a definition nor a default");
				int effective = Stable(e, bit.Key.IsValid ? bit.Key : models.DefaultBinding.Key, models);
				int cell = Cell(e, alias, address.VoxelIndex, chunk, capture, definitions, models);
				int meta = Meta(e, alias, chunk, capture, models);
				read.Alias = alias; read.Index = address.VoxelIndex; read.EffectiveKey = effective; read.CacheSlot = slot;
				// The bottom layer also fills the cell below: inside the same chunk from the second
				// layer up, else at the top of the chunk underneath when that chunk is reached.
				int bottomCell = -1, bottomMeta = -1;
				if (address.Bottom)
				{
					read.BottomIndex = address.VoxelIndex >= 256 ? address.VoxelIndex - 256 : address.VoxelIndex + 3840;
					VoxelChunk below = address.VoxelIndex >= 256 ? chunk
						: Resolve(new ChunkCoord(address.Coordinate.X, address.Coordinate.Y - 1, address.Coordinate.Z), aliases, fence, capture, models, true);
					if ((object)below != null)
					{
						read.BottomAlias = address.VoxelIndex >= 256 ? alias : capture ? fence.IncludeWholeTreeAlias(below) : Alias(aliases, below, models);
						bottomCell = Cell(e, read.BottomAlias, read.BottomIndex, below, capture, definitions, models);
						bottomMeta = Meta(e, read.BottomAlias, below, capture, models);
					}
				}
				int oldKey = e.Cells[cell].ProjectedKey;
				NativeReadyWriteDefinitionFacts oldFacts = oldKey >= 0 ? e.Bindings[oldKey].Facts : default(NativeReadyWriteDefinitionFacts);
				var row = new NativeTreeBitRow
				{
					Index = address.VoxelIndex, DefinitionKey = effective, Color = Color(bit.Color),
					MicroKind = (byte)(bit.Fallback ? 1 : 0), Exclusive = exclusive, Above = h.Above, Bottom = address.Bottom
				};
				var rootCell = new NativeReadyWriteCell { Alias = alias, Index = address.VoxelIndex, Value = e.Cells[cell].Projected };
				var lowerCell = bottomCell >= 0
					? new NativeReadyWriteCell { Alias = read.BottomAlias, Index = read.BottomIndex, Value = e.Cells[bottomCell].Projected }
					: new NativeReadyWriteCell { Alias = -1, Index = read.BottomIndex };
				var proof = new NativeReadyWriteProof
				{
					SupportedDefinition = true, PreviousEmitterZero = oldKey < 0 || oldFacts.Light == 0,
					CachedEmitterZero = oldKey < 0 || e.Bindings[oldKey].CachedLight == 0, RootMicroAbsent = true,
					BottomPresent = bottomCell >= 0, BottomMicroAbsent = true
				};
				NativeTreeBitResult result = NativeTreePlacementProjection.ProjectBit(row, rootCell, lowerCell, e.Metadata[meta].Projected,
					bottomMeta >= 0 ? e.Metadata[bottomMeta].Projected : default(NativeReadyWriteMetadata), oldFacts, e.Bindings[effective].Facts,
					proof, last, Definition(e, effective, env, definitions));
				read.Outcome = (int)result.Values.Decision;
				NativeWholeTreeEnvelope.Need(result.Values.Decision != NativeReadyWriteDecision.UnsupportedRetire,
					"unsupported whole TREE bit: " + result.Values.Reason);
				if (result.Values.Decision == NativeReadyWriteDecision.Projected)
				{
					e.Cells[cell].Projected = result.Values.First.Voxel; e.Cells[cell].ProjectedKey = effective;
					if (result.Values.Count == 2 && bottomCell >= 0) { e.Cells[bottomCell].Projected = result.Values.Second.Voxel; e.Cells[bottomCell].ProjectedKey = effective; }
					if ((result.Values.MetadataMask & 1) != 0) e.Metadata[meta].Projected = result.Values.RootMetadata;
					if ((result.Values.MetadataMask & 2) != 0 && bottomMeta >= 0) e.Metadata[bottomMeta].Projected = result.Values.BottomMetadata;
					last = result.LastSuccessfulAlias;
				}
				SaveRead(e, b, read, capture);
			}
		}

		/// <summary>
		/// The chunk at a coordinate: through the fence while capturing (which declares it), else
		/// the declared alias centred there. With optional set, an unreached chunk gives null.
		/// </summary>
		static VoxelChunk Resolve(ChunkCoord coordinate, VoxelChunk[] aliases, NativeRootTreeRingInputFence fence, bool capture,
			NativeTreeModelImage clock, bool optional = false)
		{
			Vector3d center = new Vector3d(coordinate.X * 16.0 + 8.0, coordinate.Y * 16.0 + 8.0, coordinate.Z * 16.0 + 8.0);
			if (capture)
			{
				try { return fence.WholeAddressChunk(coordinate); }
				catch (InvalidOperationException) when (optional) { return null; }
			}
			for (int i = 0; i < aliases.Length; i++)
			{
				clock.Check(false);
				if ((object)aliases[i] != null && NativeTreeRingLayout.Same(aliases[i].position, center)) return aliases[i];
			}
			NativeWholeTreeEnvelope.Need(optional, "TREE destination has no declared alias");
			return null;
		}

		static Color32 Color(uint value)
		{
			return new Color32((byte)(value & 0xff), (byte)((value >> 8) & 0xff), (byte)((value >> 16) & 0xff), (byte)(value >> 24));
		}
	}
}
