/*
 * Gates Isekai hand recipes on a nearby, learned station, runs station study (spending bag
 * materials to grant an unlock), retiles rug voxels from same-design neighbours, and grows mature
 * sapling crops into maple trees. It also keeps the shared simulation-chunk culling state
 * refreshed each frame, and turns harvests, crafts, melee hits, formula effects and gathering into
 * mastery evidence whose applied awards become status text. Station gating runs the superseded
 * check first, then station lookup, proximity and the learned check, stopping at the first
 * refusal. Rug lookup tables are built lazily on first use and shared by lookup and retiling. The
 * file ends with the permit and retirement checks used while capturing template sources.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using FishNet.Managing;
using GameKit.Dependencies.Utilities.Types;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.UI;
using IxdeZa.Core.Authoring;
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Network;
using IxdeZa.Core.Presentation;
using IxdeZa.Core.Simulation;
using IxdeZa.Core.World;
using IxdeZa.Integrations.FishNet;
using IxdeZa.Integrations.VoxelPlay4;
using IxdeZa.Packs.BuiltIn;
using IxdeZa.Packs.Isekai;
using IxdeZa.Packs.Isekai.Runtime;
using IxdeZa.UI;
using IxdeZa.Vfx;
using Object = UnityEngine.Object;

namespace IxdeZa.Bootstrap
{
	public sealed partial class IxdeZaOfflineCompositionRoot : MonoBehaviour, IHotbarView
	{
		/// <summary>
		/// Feeds the recipe key, result key and ingredient keys to
		/// IsekaiHandCraftPolicy.StationFor, then resolves the returned key to a handle; callers
		/// treat the default handle as "no station needed".
		/// </summary>
		private ContentHandle HandRecipeStation(ResolvedCraftingRecipeDefinition recipe)
		{
			// Only station-less recipes of the Isekai pack get a hand-craft station; recipes that
			// carry their own station keep it.
			if (recipe == null || recipe.RequiredStation.IsValid ||
				_selectedPack != IxdeZaBuiltInPack.Isekai || _selectedGameplayMode == WorldGameplayMode.ComponentValidation)
			{
				return default;
			}
			// Ingredient keys keep the recipe's ingredient order, sized up front to the ingredient
			// count.
			List<ContentKey> ingredients = new List<ContentKey>(recipe.Ingredients.Count);
			foreach (ResolvedCraftingIngredient ingredient in recipe.Ingredients)
			{
				ingredients.Add(_content.GetDeclaration(ingredient.Item).Key);
			}
			ContentKey station = IsekaiHandCraftPolicy.StationFor(
				_content.GetDeclaration(recipe.Recipe).Key,
				_content.GetDeclaration(recipe.ResultItem).Key,
				ingredients);
			ContentHandle stationHandle = default;
			// An invalid station key and a key the content set cannot resolve both yield the
			// default handle, so such recipes pass as station-free.
			return !station.IsValid || !_content.TryResolve(station, out stationHandle) ? default : stationHandle;
		}
		/// <summary>
		/// True only when a station of this handle is found and its distance is within
		/// MaxStationDistance inclusive; a distance of 3.0 against a maximum of 3.0 passes.
		/// </summary>
		private bool IsHandRecipeStationNear(ResolvedCraftingRecipeDefinition recipe, ContentHandle station)
		{
			return TryFindNearStation(station, out float distance) && distance <= recipe.MaxStationDistance;
		}

		/// <summary>
		/// Returns true when the craft must be refused, having already set the rejection status;
		/// false lets the craft proceed.
		/// </summary>
		private bool RejectHandRecipeAwayFromStation(ResolvedCraftingRecipeDefinition recipe)
		{
			if (RejectSupersededRecipe(recipe))
			{
				return true;
			}
			ContentHandle station = HandRecipeStation(recipe);
			if (!station.IsValid)
			{
				// A recipe with no hand-craft station skips the proximity and learning checks
				// entirely.
				return false;
			}
			ContentKey stationKey = _content.GetDeclaration(station).Key;
			string stationName = IsekaiStationName(stationKey);
			if (!IsHandRecipeStationNear(recipe, station))
			{
				// The message names the station twice, once as where the dish is made and once as
				// where to stand.
				SetRejectedStatus($"Món này phải làm ở {stationName}: " + $"hãy đứng gần {stationName}.");
				return true;
			}
			// The bench must be *learned* before it serves its recipes — owning its plan or its
			// components gets you onto a different bench, never onto this one unstudied.
			if (!IsStationWorkLearned(stationKey) &&
				IsekaiResearchContent.TryGetStudy(stationKey, out IsekaiResearchContent.Study study))
			{
				SetRejectedStatus($"Chưa học {study.VietnameseName}: hãy dùng chuột phải vào " +
					$"{stationName} với {study.Quantity} {ItemName(study.Material)} trong túi để nghiên cứu.");
				return true;
			}
			return false;
		}

		/// <summary>
		/// True, with a status set, when the Isekai material content marks this recipe key as
		/// superseded in the loaded content.
		/// </summary>
		private bool RejectSupersededRecipe(ResolvedCraftingRecipeDefinition recipe)
		{
			// Isekai pack only: the superseded chain stays craftable everywhere else on purpose.
			if (recipe == null || _selectedPack != IxdeZaBuiltInPack.Isekai ||
				_selectedGameplayMode == WorldGameplayMode.ComponentValidation)
			{
				return false;
			}
			ContentKey recipeKey = _content.GetDeclaration(recipe.Recipe).Key;
			if (!IsekaiMaterialContent.IsSupersededIn(_content, recipeKey))
			{
				return false;
			}
			SetRejectedStatus(
				"Công thức cũ này không còn dùng: hãy làm qua nguyên liệu trung gian (thỏi, than, que gỗ).");
			return true;
		}

		/// <summary>
		/// Forge, ApothecaryTable and the spirit refinery key each get their own display name; any
		/// other key falls back to one shared name.
		/// </summary>
		private static string IsekaiStationName(ContentKey station)
		{
			if (station == IsekaiHandCraftPolicy.Forge)
			{
				return "lò rèn";
			}
			return station == IsekaiHandCraftPolicy.ApothecaryTable ? "bàn thuốc" : station.Value switch
			{
				"isekai:voxel/spirit_refinery" => "lò luyện linh thạch",
				_ => "bàn mộc",
			};
		}

		/// <summary>
		/// Returns false only when nothing was attempted (already learned, no study defined, a
		/// missing service or unresolvable content), so the caller can fall through to its other
		/// handling; every other path returns true because a status message was set.
		/// </summary>
		private bool TryStudyStation(ContentKey station)
		{
			if (IsStationWorkLearned(station) ||
				!IsekaiResearchContent.TryGetStudy(station, out IsekaiResearchContent.Study study))
			{
				return false;
			}
			ContentHandle knowledge = default, material = default;
			if (_progressions == null || _inventories == null || _inventory == null ||
				!_content.TryResolve(study.Knowledge, out knowledge) ||
				!_content.TryResolve(study.Material, out material))
			{
				return false;
			}
			// Totals the material across all slots; slots holding 4, 0 and 5 of it give 9.
			int inBag = 0;
			for (int index = 0; index < _inventory.SlotCount; index++)
			{
				ItemStack stack = _inventory.GetSlot(index);
				if (!stack.IsEmpty && stack.Item == material)
				{
					inBag += stack.Quantity;
				}
			}
			string cost = $"{study.Quantity} {ItemName(study.Material)}";
			if (inBag < study.Quantity)
			{
				SetRejectedStatus($"Muốn học {study.VietnameseName} cần nghiên cứu {cost} " +
					$"(đang có {inBag}).");
				return true;
			}
			// The snapshot is taken before any material is spent, and its revision is the one the
			// unlock grant is later checked against.
			if (!_progressions.TryGetSnapshot(_actor, out ProgressionSnapshot progression))
			{
				SetRejectedStatus("Chưa nghiên cứu được lúc này.");
				return true;
			}
			// The materials are consumed slot by slot before the knowledge is granted.
			int remaining = study.Quantity;
			// Spending stops as soon as the quantity is met; needing 6 from stacks of 4 and 5
			// takes 4, then 2.
			for (int index = 0; index < _inventory.SlotCount && remaining > 0; index++)
			{
				ItemStack stack = _inventory.GetSlot(index);
				if (stack.IsEmpty || stack.Item != material)
				{
					continue;
				}
				// The amount taken never exceeds the stack's own quantity, so it fits the slot's
				// count.
				ushort take = (ushort)Math.Min(remaining, stack.Quantity);
				// Each removal passes _inventory.Revision, and ApplyInventory is called with the
				// result before the next slot's removal reads that revision again.
				if (!_inventories.TryRemoveFromSlot(_actor, _inventory.Revision, index, material, take,
					out InventorySnapshot after, out InventoryMutationError error))
				{
					// A refused removal ends spending; units already removed in earlier iterations
					// stay removed.
					break;
				}
				ApplyInventory(after);
				remaining -= take;
			}
			if (remaining > 0)
			{
				SetRejectedStatus("Chưa nghiên cứu được lúc này.");
				return true;
			}
			// The grant is keyed to the revision from the snapshot read before spending.
			if (!_progressions.TryGrantUnlock(_actor, progression.Revision, knowledge, false,
				out ProgressionSnapshot after2, out ProgressionMutationError error2))
			{
				SetRejectedStatus("Chưa nghiên cứu được lúc này.");
				return true;
			}
			CompleteAcceptedAction($"Đã nghiên cứu {cost} và học được {study.VietnameseName}. " +
				"Bàn đã mở các công thức của nó.");
			// The system announcement is limited to the Isekai pack, while the accepted-action
			// message is always completed.
			if (_selectedPack == IxdeZaBuiltInPack.Isekai)
			{
				// A learning event is announced once as system news.
				AnnounceSystem($"Đã học được: {study.VietnameseName}.", false);
			}
			return true;
		}

		/// <summary>
		/// Uses the English presentation name when one is registered, otherwise the raw key value.
		/// </summary>
		private string ItemName(ContentKey item)
		{
			return BuiltInItemPresentationNames.TryGet(item, english: true, out string name)
				? name : item.Value;
		}

		/// <summary>
		/// An unreadable or empty cell is not a rug piece; otherwise the cell's content handle is
		/// looked up in the rug tables.
		/// </summary>
		private bool TryGetRugPiece(VoxelAddress address, out IsekaiRugContent.Piece piece)
		{
			piece = default;
			if (!VoxelCallers.TryRead(address, out VoxelValue value) || value.IsEmpty)
			{
				return false;
			}
			EnsureRugTables();
			return _rugPieces.TryGetValue(value.Content, out piece);
		}

		/// <summary>
		/// Builds two tables once: content handle to piece, and "design/part" to handle, so a piece
		/// can be swapped for the same design's voxel of another part.
		/// </summary>
		private void EnsureRugTables()
		{
			if (_rugPieces != null)
			{
				return;
			}
			_rugPieces = new Dictionary<ContentHandle, IsekaiRugContent.Piece>();
			_rugVoxels = new Dictionary<string, ContentHandle>();
			if (_content == null)
			{
				return;
			}
			foreach (IsekaiRugContent.Piece spec in IsekaiRugContent.Pieces)
			{
				// Pieces whose voxel key does not resolve are left out of both tables.
				if (!_content.TryResolve(spec.Voxel, out ContentHandle handle))
				{
					continue;
				}
				_rugPieces[handle] = spec;
				// The composite key joins design and part with a slash, matching the lookup made
				// when retiling.
				_rugVoxels[spec.Design + "/" + spec.Part] = handle;
			}
		}

		/// <summary>
		/// Recomputes the part of every rug piece in the changed cell and its horizontal
		/// neighbours, then writes only the cells whose part differs.
		/// </summary>
		private void RetileRugsAround(VoxelAddress address)
		{
			if (_environmentCoordinator == null || _selectedPack != IxdeZaBuiltInPack.Isekai)
			{
				return;
			}
			EnsureRugTables();
			if (_rugPieces.Count == 0)
			{
				return;
			}
			// A piece arriving or leaving changes the connectivity of the rug and its neighbours,
			// so retile the changed cell and its four neighbours.
			VoxelGridLayout layout = _environmentCoordinator.DynamicSimulation.Layout;
			// The cell itself plus its neighbours along positive z, positive x, negative z and
			// negative x; steps the layout refuses are dropped.
			List<VoxelAddress> cells = new List<VoxelAddress> { address };
			if (layout.TryStep(address, 0, 0, 1, out VoxelAddress neighbour)) cells.Add(neighbour);
			if (layout.TryStep(address, 1, 0, 0, out neighbour)) cells.Add(neighbour);
			if (layout.TryStep(address, 0, 0, -1, out neighbour)) cells.Add(neighbour);
			if (layout.TryStep(address, -1, 0, 0, out neighbour)) cells.Add(neighbour);
			List<VoxelWrite> writes = new List<VoxelWrite>();
			// Neighbours of the same design in the horizontal plane decide the part.
			foreach (VoxelAddress cell in cells)
			{
				if (!TryGetRugPiece(cell, out IsekaiRugContent.Piece piece))
				{
					continue;
				}
				// Captures the current cell and piece, so each call compares a neighbour's design
				// against this iteration's piece.
				bool Same(int dx, int dz)
				{
					return layout.TryStep(cell, dx, 0, dz, out VoxelAddress other) &&
						TryGetRugPiece(other, out IsekaiRugContent.Piece one) && one.Design == piece.Design;
				}
				// Neighbour flags are passed in the order positive z, positive x, negative z,
				// negative x.
				string part = IsekaiRugContent.PartFromNeighbours(
					Same(0, 1), Same(1, 0), Same(0, -1), Same(-1, 0));
				// A piece that already shows the right part needs no write.
				if (part == piece.Part)
				{
					continue;
				}
				// If the design has no voxel for the computed part, the cell is left unchanged.
				if (_rugVoxels.TryGetValue(piece.Design + "/" + part, out ContentHandle handle))
				{
					writes.Add(new VoxelWrite(cell, new VoxelValue(handle)));
				}
			}
			if (writes.Count == 0)
			{
				return;
			}
			Debug.Log($"IXDEZA_RUG retiled={writes.Count} at={CellOf(address)}");
			// All retile writes go through a single environmental write call.
			ApplyEnvironmentalWrites(writes, null);
		}

		/// <summary>
		/// Compares against the resolved maple sapling crop; an invalid handle or unresolvable crop
		/// key is never a sapling.
		/// </summary>
		private bool IsSaplingCrop(ContentHandle crop)
		{
			return crop.IsValid &&
				_content.TryResolve(IsekaiProvisionContent.MapleSaplingCrop, out ContentHandle knownCrop) &&
				crop == knownCrop;
		}

		private bool TryGetSaplingLook(out ContentHandle look)
		{
			return _content.TryResolve(ContentKey.Parse(SaplingLookVoxel), out look);
		}

		/// <summary>
		/// Polls at most once every two seconds of real time, repainting sapling stages and turning
		/// mature saplings into trees.
		/// </summary>
		private void ServiceSaplings()
		{
			if (_farmingAuthority == null || _selectedPack != IxdeZaBuiltInPack.Isekai ||
				Time.realtimeSinceStartup < _nextSaplingCheckAt)
			{
				return;
			}
			// The next check is scheduled before content resolution, so a failed resolution also
			// waits the full interval.
			_nextSaplingCheckAt = Time.realtimeSinceStartup + 2f;
			if (!_content.TryResolve(IsekaiProvisionContent.MapleSaplingCrop, out ContentHandle saplingCrop) ||
				!_content.TryResolve(BuiltInWorldPackIds.MapleLogVoxel, out ContentHandle logHandle) ||
				!_content.TryResolve(BuiltInWorldPackIds.MapleLeafVoxel, out ContentHandle leafHandle))
			{
				return;
			}
			// Mature saplings are collected into a separate list first, so TryRemoveCrop is not
			// called while ActiveCrops is being enumerated.
			_grownSaplings.Clear();
			// Stages are repainted before growing, using the leaf voxel for the growing stage.
			ShowSaplingStages(saplingCrop, new VoxelValue(leafHandle));
			foreach (CropState state in _farmingAuthority.ActiveCrops)
			{
				if (state.Crop == saplingCrop && state.Stage == CropStage.Mature)
				{
					_grownSaplings.Add(state);
				}
			}
			foreach (CropState state in _grownSaplings)
			{
				// A sapling whose tree cannot be placed keeps its mature crop state and is tried
				// again on a later poll.
				if (GrowTree(state.Address, new VoxelValue(logHandle), new VoxelValue(leafHandle)))
				{
					// The crop state is released once the tree exists.
					_farmingAuthority.TryRemoveCrop(state.Address);
					Debug.Log($"IXDEZA_SAPLING grown at={state.Address}");
				}
			}
			// Cleared after use so the shared list holds no crop states between polls.
			_grownSaplings.Clear();
		}

		/// <summary>
		/// Repaints each sapling by stage: it lays the stage's own voxel back where the sapling,
		/// sprout or canopy voxel differs from it, and lays nothing on a sapling already painted
		/// or on a cell a world edit changed.
		/// </summary>
		private void ShowSaplingStages(ContentHandle saplingCrop, VoxelValue leaf)
		{
			// Without both the sapling look and sprout voxels, no stage is repainted.
			if (!TryGetSaplingLook(out ContentHandle look) ||
				!_content.TryResolve(ContentKey.Parse(SaplingSproutVoxel), out ContentHandle sprout))
			{
				return;
			}
			VoxelValue saplingLook = new VoxelValue(look), saplingSprout = new VoxelValue(sprout);
			foreach (CropState state in _farmingAuthority.ActiveCrops)
			{
				if (state.Crop != saplingCrop)
				{
					continue;
				}
				// Sprouting shows the sprout voxel, Growing shows the leaf voxel, and any other
				// stage maps to the sapling look.
				VoxelValue want = state.Stage == CropStage.Sprouting ? saplingSprout
					: state.Stage == CropStage.Growing ? leaf : saplingLook;
				// Only Seedling, Sprouting and Growing are painted; Mature and any other stage are
				// skipped.
				if (state.Stage != CropStage.Seedling && state.Stage != CropStage.Sprouting &&
					state.Stage != CropStage.Growing)
				{
					continue;
				}
				if (!VoxelCallers.TryRead(state.Address, out VoxelValue current) || current == want)
				{
					continue;
				}
				// Only a cell still holding one of the three stage voxels is overwritten.
				if (current != saplingLook && current != saplingSprout && current != leaf)
				{
					continue; // a world edit changed the cell — leave the player's edit alone
				}
				// Each sapling is committed as a one-write batch on its own chunk, and the chunk
				// revision is marked only when that commit succeeds.
				VoxelBackendResult write = VoxelCallers.Commit(state.Address.Chunk,
					new List<VoxelWrite> { new VoxelWrite(state.Address, want) });
				if (write.IsSuccess)
				{
					_chunkRevisions.CommitAccepted(state.Address.Chunk);
				}
			}
		}

		/// <summary>
		/// Plans a five-log trunk upward from the foot, which must be empty, and a four-tier canopy
		/// around its top, grouping writes by chunk before any is committed.
		/// </summary>
		private bool GrowTree(VoxelAddress foot, VoxelValue log, VoxelValue leaf)
		{
			const int halfRadius = 2;
			const int trunkHeight = 5;

			// Decodes the local index as x + z*16 + y*256 in 16-wide chunks; index 531 in chunk
			// (0,0,0) gives x 3, y 2, z 1.
			int cx = foot.Chunk.X * 16 + foot.LocalIndex % 16;
			int baseWy = foot.Chunk.Y * 16 + foot.LocalIndex / 256;
			int cz = foot.Chunk.Z * 16 + foot.LocalIndex / 16 % 16;
			int topWy = baseWy + trunkHeight - 1;

			Dictionary<ChunkCoord, List<VoxelWrite>> writes =
				new Dictionary<ChunkCoord, List<VoxelWrite>>();
			for (int wy = baseWy; wy <= topWy; wy++)
			{
				if (!TryAddCell(cx, wy, cz, log, verifyEmpty: wy == baseWy))
				{
					return false;
				}
			}
			// Tiers -1 and 0 sit at the trunk's top two cells with radius 2, a 5x5 square minus
			// corners and centre giving 20 leaves each; tiers 1 and 2 are a full 3x3 of 9 leaves
			// above the trunk.
			for (int tier = -1; tier <= 2; tier++)
			{
				int radius = tier <= 0 ? halfRadius : 1;
				for (int dz = -radius; dz <= radius; dz++)
				{
					for (int dx = -radius; dx <= radius; dx++)
					{
						// The centre is skipped on tiers that share a height with the trunk, so
						// leaves do not replace logs.
						if (dx == 0 && dz == 0 && tier <= 0)
						{
							continue;
						}
						// Cutting the four radius-2 corners rounds the lower canopy.
						if (radius == halfRadius && Mathf.Abs(dx) == halfRadius && Mathf.Abs(dz) == halfRadius)
						{
							continue;
						}
						if (!TryAddCell(cx + dx, topWy + tier, cz + dz, leaf))
						{
							return false;
						}
					}
				}
			}
			// Each chunk batch is committed in turn; the first failed commit returns false, and
			// only chunks that committed are marked in _chunkRevisions.
			foreach (KeyValuePair<ChunkCoord, List<VoxelWrite>> item in writes)
			{
				if (!VoxelCallers.Commit(item.Key, item.Value).IsSuccess)
				{
					return false;
				}
				_chunkRevisions.CommitAccepted(item.Key);
			}
			return true;

			// Only the trunk foot is read for emptiness; every other planned cell is written
			// whatever it currently holds.
			bool TryAddCell(int wx, int wy, int wz, VoxelValue value, bool verifyEmpty = false)
			{
				// World cells map to their chunk and local index as structure cells do.
				VoxelAddress address = StructureWorldAddress(wx, wy, wz);
				if (verifyEmpty &&
					(!VoxelCallers.TryRead(address, out VoxelValue current) || !current.IsEmpty))
				{
					return false;
				}
				if (!writes.TryGetValue(address.Chunk, out List<VoxelWrite> list))
				{
					list = new List<VoxelWrite>();
					writes[address.Chunk] = list;
				}
				list.Add(new VoxelWrite(address, value));
				return true;
			}
		}

		/// <summary>
		/// Creates the simulation-chunk tracker on first call, reconfigures it on every call and
		/// publishes it as the static current instance.
		/// </summary>
		private void ConfigureSimulationChunks(IxdeZaClientSettings settings)
		{
			_simulationChunks ??= new IxdeZaSimulationChunks();
			_simulationChunks.Configure(settings.SimulationDistance);
			// Per-light shadow casting is only requested when shadows are on.
			_simulationShadowsOn = settings.ShadowQuality > 0;
			IxdeZaDetailCulling.Configure(settings.DetailDistance);
			IxdeZaSimulationChunks.Current = _simulationChunks;
		}

		/// <summary>
		/// Runs after other updates: services far-land opening first, then refreshes simulation
		/// chunks around the controller using the camera, sun shadow direction and visible-chunk
		/// distance.
		/// </summary>
		private void LateUpdate()
		{
			ServiceFarLandOpening();
			if (_simulationChunks == null || environment == null || controller == null)
			{
				return;
			}
			// Reasserted every frame: the renderer-backend swap resets the static.
			if (IxdeZaSimulationChunks.Current != _simulationChunks)
			{
				IxdeZaSimulationChunks.Current = _simulationChunks;
			}
			Camera simulationCamera = environment.cameraMain != null ? environment.cameraMain : Camera.main;
			Light sun = environment.sun != null ? environment.sun : RenderSettings.sun;
			// A zero direction is passed when there is no active sun or its shadows are off.
			Vector3 shadowDirection = sun != null && sun.isActiveAndEnabled
				&& sun.shadows != LightShadows.None ? sun.transform.forward : Vector3.zero;
			// Uses the URP asset's shadow distance when that pipeline is active, otherwise 50.
			float shadowRange = GraphicsSettings.currentRenderPipeline is UniversalRenderPipelineAsset urpAsset
				? urpAsset.shadowDistance
				: 50f;
			_simulationChunks.Refresh(Time.frameCount, controller.transform.position, simulationCamera,
				shadowDirection, _simulationShadowsOn, shadowRange, environment.visibleChunksDistance);
		}

		/// <summary>
		/// Clears the static only if it still points at this root's tracker, leaving another
		/// instance's registration in place.
		/// </summary>
		private void ReleaseSimulationChunks()
		{
			if (IxdeZaSimulationChunks.Current == _simulationChunks)
			{
				IxdeZaSimulationChunks.Current = null;
			}
		}

		/// <summary>
		/// Builds harvest evidence from the crop state before harvesting and the harvest result; an
		/// empty string means nothing was awarded or described.
		/// </summary>
		private string AwardHarvestMastery(CropState before, FarmingTransactionResult result, int yield)
		{
			if (_selectedGameplayMode == WorldGameplayMode.ComponentValidation || _masteryEvidenceAdapter == null || _masteryEvidenceIds == null)
			{
				return string.Empty;
			}
			// Every award call allocates a fresh evidence id from _masteryEvidenceIds.
			IsekaiHarvestMasteryCommit harvest = new IsekaiHarvestMasteryCommit(
				_masteryEvidenceIds.Allocate().Value, IsekaiMasteryEvidenceCommitStatus.Accepted, _actor, before, result, yield, 1000,
				1000, 1000, 1, CurrentAbilityTick);
			if (!_masteryEvidenceAdapter.TryCreateHarvestEvidence(harvest, out MasteryEvidence farming))
			{
				return string.Empty;
			}
			return DescribePractice(CommitMasteryEvidence(farming), "Trồng trọt");
		}

		private string AwardCraftMastery(CraftingTransactionResult result)
		{
			if (_selectedGameplayMode == WorldGameplayMode.ComponentValidation || !result.IsAccepted || !result.HasEvidence)
			{
				return string.Empty;
			}
			// The label depends on whether the evidence's mastery key equals the built-in crafting
			// mastery.
			string name = _content.GetDeclaration(result.Evidence.Mastery).Key == BuiltInWorldPackIds.MasteryCrafting ? "Chế tạo" : "Thuần thục";
			return DescribePractice(CommitMasteryEvidence(result.Evidence), name);
		}

		/// <summary>
		/// Prefers evidence carried by an accepted crafting result; otherwise synthesises
		/// bench-work evidence for the work and quantity.
		/// </summary>
		private string AwardBenchMastery(CraftingTransactionResult result, ContentHandle work, int quantity)
		{
			if (!result.IsAccepted)
			{
				return string.Empty;
			}
			if (result.HasEvidence)
			{
				return AwardCraftMastery(result);
			}
			if (_selectedGameplayMode == WorldGameplayMode.ComponentValidation || _masteryEvidenceAdapter == null || _masteryEvidenceIds == null)
			{
				return string.Empty;
			}
			MasteryEvidence evidence;
			return !_masteryEvidenceAdapter.TryCreateBenchWorkEvidence(_masteryEvidenceIds.Allocate(), _actor,
				_content.GetDeclaration(work).Key, quantity, out evidence)
				? string.Empty
				: DescribePractice(CommitMasteryEvidence(evidence), "Chế tạo");
		}

		/// <summary>
		/// Table crafts award bench-work evidence keyed by the recipe's own key; an invalid recipe
		/// or a non-positive quantity awards nothing.
		/// </summary>
		private string AwardTableMastery(ContentHandle recipe, int quantity)
		{
			if (!CanAwardPractice || !recipe.IsValid || quantity <= 0) return string.Empty;
			return _masteryEvidenceAdapter.TryCreateBenchWorkEvidence(_masteryEvidenceIds.Allocate(), _actor, _content.GetDeclaration(recipe).Key, quantity, out MasteryEvidence evidence)
				? DescribePractice(CommitMasteryEvidence(evidence), "Chế tạo")
				: string.Empty;
		}

		/// <summary>
		/// Shared guard for the practice awards: outside component validation and with both the
		/// evidence adapter and id allocator present.
		/// </summary>
		private bool CanAwardPractice => _selectedGameplayMode != WorldGameplayMode.ComponentValidation && _masteryEvidenceAdapter != null && _masteryEvidenceIds != null;

		private void AwardFormulaEffectMastery(AbilityEffectRuntimeEvent effect)
		{
			// Only effects this actor cast, not authored invocations, and with a valid affected
			// entity count as practice.
			if (!CanAwardPractice || effect == null || effect.Invocation.IsAuthored || effect.SourceActor != _actor || !effect.AffectedEntity.IsValid) return;
			ContentKey target = default;
			// Self-targeted effects keep the default target key; effects on others need a
			// resolvable creature actor or award nothing.
			if (effect.AffectedEntity != _actor)
			{
				if (_creatureScene == null || !_creatureScene.TryGetActor(effect.AffectedEntity, out IxdeZa.Packs.Isekai.IsekaiCreatureActorView actor) || actor == null) return;
				target = actor.CreatureKey;
			}
			if (!_masteryEvidenceAdapter.TryCreateFormulaEffectEvidence(_masteryEvidenceIds.Allocate(), _actor, effect, target, out MasteryEvidence evidence)) return;
			string award = DescribePractice(CommitMasteryEvidence(evidence), "Pháp thức");
			// Unlike the other awards, formula practice appends its text straight onto the status
			// message.
			if (award.Length > 0) _statusMessage = (_statusMessage ?? string.Empty) + award;
		}

		/// <summary>
		/// Melee practice needs the hit target to be a known creature actor so its creature key can
		/// go into the evidence.
		/// </summary>
		private string AwardMeleeMastery(EntityId target, ContentKey weaponKey, int damage)
		{
			if (!CanAwardPractice || _creatureScene == null ||
				!_creatureScene.TryGetActor(target, out IxdeZa.Packs.Isekai.IsekaiCreatureActorView actor) || actor == null ||
				!_masteryEvidenceAdapter.TryCreateMeleeEvidence(_masteryEvidenceIds.Allocate(), _actor, target,
					actor.CreatureKey, weaponKey, damage, out MasteryEvidence evidence))
			{
				return string.Empty;
			}
			return DescribePractice(CommitMasteryEvidence(evidence), "Kiếm thuật");
		}

		private string AwardGatheringMastery(ContentHandle brokenVoxel, VoxelAddress address)
		{
			// Gathering evidence uses the broken voxel's content key and the address it stood at.
			if (!CanAwardPractice || !brokenVoxel.IsValid) return string.Empty;
			ContentKey voxel = _content.GetDeclaration(brokenVoxel).Key;
			if (!_masteryEvidenceAdapter.TryCreateGatheringEvidence(_masteryEvidenceIds.Allocate(), _actor, voxel, address,
				out MasteryEvidence evidence))
				return string.Empty;
			return DescribePractice(CommitMasteryEvidence(evidence), "Thu hái");
		}

		/// <summary>
		/// Anything but an applied award yields an empty string; an applied award of 12 under name
		/// N yields " N +12.", with the leading space letting it be appended to status text.
		/// </summary>
		private static string DescribePractice(MasteryAwardResult award, string name)
		{
			return award.Status != MasteryAwardStatus.Applied ? string.Empty
				: $" {name} +{award.AwardedExperience}.";
		}

		/// <summary>
		/// Formula practice snapshot for the status line: the mastery key, its authored level and
		/// how far the player is into that level, or false until the pack exposes practice and the
		/// progression snapshot is available.
		/// </summary>
		public bool TryDescribeFormulaMastery(out ContentKey mastery, out int level, out long gained, out long needed)
		{
			mastery = default;
			level = 0;
			gained = needed = 0;
			if (!IsReady || _masteryEvidenceAdapter == null || _activePack == null || _content == null ||
				_progressions == null || !_actor.IsValid || !_progressions.TryGetSnapshot(_actor, out ProgressionSnapshot snapshot))
			{
				return false;
			}
			ContentHandle practice = _masteryEvidenceAdapter.FormulaMastery;
			if (!practice.IsValid || !_activePack.TryGetMastery(practice, out MasteryDefinition definition))
			{
				return false;
			}
			// A mastery missing from the snapshot leaves experience and level at zero.
			long experience = 0;
			for (int index = 0; index < snapshot.Masteries.Count; index++)
			{
				if (snapshot.Masteries[index].Mastery == practice)
				{
					experience = snapshot.Masteries[index].Experience;
					level = snapshot.Masteries[index].Level;
					break;
				}
			}
			mastery = definition.Key;
			// Thresholds are read as cumulative: with thresholds [100, 250, 450], level 1 and
			// experience 180, the floor is 100, needed is 150 and gained is 80.
			long floor = level > 0 && level <= definition.LevelThresholds.Count
				? definition.LevelThresholds[level - 1] : 0;
			// At the top level no next threshold exists, so needed and gained stay zero while the
			// call still returns true.
			if (level < definition.LevelThresholds.Count)
			{
				needed = definition.LevelThresholds[level] - floor;
				// Gained is clamped into the range zero to needed.
				gained = Math.Max(0, Math.Min(needed, experience - floor));
			}
			return true;
		}

		// Issues the root source read dependency permit while the current request is in its
		// read-directory stage; any other context is rejected.
		private void CreateRootSourceReadDependencyPermit(TemplateSourceCaptureRequest request)
		{
			// Every precondition must hold together: this is the active request, still live and
			// non-terminal, in its read-directory stage, needing root dependencies, with no permit
			// yet and an exact native read directory.
			if (!ReferenceEquals(_templateSourceRequest, request) || !request.Active || request.Terminal ||
				!request.ReadDirectoryStage || request.Transfer == null ||
				!request.Transfer.RequiresRootSourceReadDependencies || request.RootSourcePermit != null ||
				!(request.ReadDirectory is NativeTemplatePotentialReadDirectory exactDirectory))
			{
				throw new InvalidOperationException("Root source dependency issuer context is unavailable.");
			}
			// Source intent and the bound present sources are checked before any budget is
			// reserved.
			request.RequireSourceIntentCurrent();
			exactDirectory.RequirePresentSourcesBoundTo(environment, request.Budget);
			// Reserves a 512-unit authority proof from the request budget and stores it on the
			// request before the permit is created.
			IDisposable borrowed = request.Budget.ReserveAuthorityProof(512L);
			request.RootSourcePermit = borrowed;
			RootSourceReadDependencyPermit permit;
			// A failed permit creation leaves the reserved proof in place as the request's permit.
			try
			{
				permit = RootSourceReadDependencyPermit.Create(this, request, borrowed);
			}
			catch (Exception prepareException)
			{
				request.RootSourcePermit = borrowed;
				throw;
			}
			// The created permit replaces the proof on the request, then is bound to the transfer
			// and attached to retirement in that order.
			request.RootSourcePermit = permit;
			request.Transfer.BindRootSourcePermit(permit, request.Budget);
			request.Retirement.AttachRootSourcePermit(permit);
		}

		internal object SourceRetirementToken => _sourceRetirementToken;

		/// <summary>
		/// Throws while a native pool preload is still held by the world or a source retirement is
		/// still pending.
		/// </summary>
		internal void RequireSourceRetirementClear()
		{
			if (VoxelPlay4RuntimeWorldOwnership.HasPoolPreload(environment == null ? null : environment.world))
			{
				throw new InvalidOperationException("Native pool effect retirement is still pending.");
			}
			if (_sourceRetirement != null)
			{
				throw new InvalidOperationException("Exact source reference retirement is still pending.");
			}
		}

		/// <summary>
		/// The retirement slot is static; only the handle currently occupying it may clear it, and
		/// any other caller throws.
		/// </summary>
		internal static void CompleteSourceRetirement(NativeRootSourceRetirementHandle owner)
		{
			if (!ReferenceEquals(_sourceRetirement, owner)) throw new InvalidOperationException("Source retirement slot belongs to another owner.");
			_sourceRetirement = null;
		}
	}
}
