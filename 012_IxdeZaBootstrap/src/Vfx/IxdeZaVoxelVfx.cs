/*
 * Spawns short-lived cube particles (chips, dust and rings) when voxels are broken, hit, placed or
 * changed in batches, and animates proxy cubes for voxels that move between cells. Configure
 * builds the content and definition maps from bindings and must run first, since a null
 * environment turns every effect off. Capture reads a voxel into a Snapshot before it changes, and
 * ApplyCommitted hands before/after batches to VoxelVfxMotionPlanner, which splits them into
 * moves, removals and additions. Particles sit in a fixed array compacted by swap-removal, and
 * movers sit in a list capped at MaxMovers. Each LateUpdate steps movers, then chips, then draws
 * instances grouped by texture array packer, with group 0 untextured.
 */
using System;
using System.Collections.Generic;
using VoxelPlay;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.World;
using IxdeZa.Integrations.VoxelPlay4;
using IxdeZa.Packs.BuiltIn;
using IxdeZa.Vfx;
using UnityEngine;

namespace IxdeZa.Bootstrap.Vfx;

/// <summary>Chip and dust effects for voxel changes, and animation of voxels that move.</summary>
public sealed class IxdeZaVoxelVfx : MonoBehaviour
{
	/// <summary>
	/// Capacity of the particle array; a spawn made while the array is full is dropped rather than
	/// replacing an older particle.
	/// </summary>
	public const int MaxChips = 1536;
	/// <summary>
	/// Once this many movers exist, StartMove creates no new ones, though it still retargets
	/// existing movers.
	/// </summary>
	public const int MaxMovers = 64;
	/// <summary>
	/// Downward acceleration in units per second squared, used by chips and by movers that are not
	/// Fast.
	/// </summary>
	public const float Gravity = 22f;
	/// <summary>
	/// Target duration of a fast mover's fall (0.08 s); the same value also serves as the minimum
	/// model box half extent and the minimum ring particle size.
	/// </summary>
	public const float FastFallSeconds = 0.08f;
	/// <summary>
	/// Effects farther than 72 units from the viewer are skipped; Near compares squared distances.
	/// </summary>
	public const float CullDistance = 72f;

	/// <summary>
	/// Static, so it applies to every instance; when false, LateUpdate clears live effects and
	/// ApplyCommitted and Active return early.
	/// </summary>
	public static bool Enabled = true;
	/// <summary>
	/// Scales spawn counts through Scaled after clamping to 0..1; at zero or below, Active rejects
	/// every snapshot-based effect.
	/// </summary>
	public static float Density = 1f;

	/// <summary>Source content for a voxel, read before it is changed.</summary>
	public readonly struct Snapshot(
		VoxelDefinition definition,
		ContentHandle content,
		Vector3 center,
		Vector3 half)
	{
		/// <summary>
		/// Uses a 0.5 half extent, which is a full unit cube.
		/// </summary>
		public Snapshot(
			VoxelDefinition definition,
			ContentHandle content,
			Vector3 center)
			: this(definition, content, center, Vector3.one * 0.5f)
		{
		}

		public VoxelDefinition Definition { get; } = definition;
		public ContentHandle Content { get; } = content;

		public Vector3 Center { get; } = center;

		public Vector3 Half { get; } = half;

		/// <summary>
		/// A zero Half, as in a default Snapshot, falls back to the unit cube's 0.5.
		/// </summary>
		public Vector3 Extent => Half == Vector3.zero ? Vector3.one * 0.5f : Half;

		/// <summary>
		/// Capture returns default on any failure, and its null Definition makes the snapshot
		/// invalid so that Active rejects it.
		/// </summary>
		public bool IsValid => Definition != null;
	}

	public int ChipCount => _chipCount;

	public int MoverCount => _movers.Count;

	/// <summary>
	/// Reports 0 until the first Render that has something to draw creates the renderer.
	/// </summary>
	public int LastDrawCalls => _renderer?.LastDrawCalls ?? 0;

	/// <summary>
	/// Returns the component already on the owner when there is one, so repeated calls share one
	/// instance per GameObject.
	/// </summary>
	public static IxdeZaVoxelVfx For(GameObject owner)
	{
		return owner.TryGetComponent(out IxdeZaVoxelVfx existing) ? existing : owner.AddComponent<IxdeZaVoxelVfx>();
	}

	public void Configure(
		FrozenContentRegistry content,
		IEnumerable<VoxelPlay4Binding> bindings,
		VoxelPlayEnvironment environment,
		Func<Vector3> viewer)
	{
		// Clear runs while the old environment is still set, so voxels hidden by current movers
		// are unhidden in the world that hid them.
		Clear();
		_environment = environment;
		_viewer = viewer;
		_definitions.Clear();
		_contents.Clear();
		_styles.Clear();
		_looks.Clear();
		_packers.Clear();
		// Slot 0 stays null as the untextured group; the look cache is cleared alongside it
		// because cached groups index into this list.
		_packers.Add(null);
		if (bindings == null)
		{
			return;
		}
		foreach (VoxelPlay4Binding binding in bindings)
		{
			// A later binding for the same content overwrites the earlier one, while the reverse
			// map keeps the first content seen for each definition.
			_definitions[binding.Content] = binding.Definition;
			if (!_contents.ContainsKey(binding.Definition))
			{
				_contents.Add(binding.Definition, binding.Content);
			}
			// Starts as Stone, the catalog lookup may overwrite it, and an exception from the
			// declaration or catalog restores Stone.
			BuiltInBlockSoundMaterial material = BuiltInBlockSoundMaterial.Stone;
			try
			{
				if (content != null)
				{
					BuiltInBlockSoundCatalog.TryGet(
						content.GetDeclaration(binding.Content).Key,
						out material);
				}
			}
			catch (Exception)
			{
				material = BuiltInBlockSoundMaterial.Stone;
			}
			_styles[binding.Content] = VoxelVfxStyle.For(material);
		}
	}

	/// <summary>
	/// Must be called before the voxel changes, because it reads the cell's current content.
	/// Failures yield the default, invalid snapshot: an unknown chunk, an index out of range, an
	/// empty cell or an unresolved definition. ModelHologram voxels use their model's bounds when
	/// TryModelBox succeeds; otherwise the snapshot is a unit cube at the voxel position.
	/// </summary>
	public Snapshot Capture(VoxelAddress address)
	{
		if (!TryGetCell(address, out VoxelChunk chunk, out int index))
		{
			return default;
		}
		Voxel voxel = chunk.voxels[index];
		if (!voxel.hasContent)
		{
			return default;
		}
		VoxelDefinition definition = DefinitionOf(in voxel);
		if (definition == null)
		{
			return default;
		}
		// Content stays default when this definition came from no binding.
		_contents.TryGetValue(definition, out ContentHandle content);
		Vector3 center = (Vector3)_environment.GetVoxelPosition(chunk, index);
		if (definition.renderType == RenderType.ModelHologram
			&& TryModelBox(chunk, index, definition, out Bounds modelBox))
		{
			return new Snapshot(definition, content, modelBox.center, modelBox.extents);
		}
		return new Snapshot(definition, content, center);
	}

	/// <summary>
	/// Tries the placeholder's model transform and local bounds first. Failing that, it applies the
	/// definition's rotation, any Y texture rotation, its offset and its scale to the mesh bounds.
	/// Any exception returns false. Each half extent is clamped to 0.08..0.5, so a mesh extent of
	/// 0.02 becomes 0.08 and 0.7 becomes 0.5.
	/// </summary>
	private bool TryModelBox(
		VoxelChunk chunk,
		int index,
		VoxelDefinition definition,
		out Bounds box)
	{
		box = default;
		try
		{
			VoxelPlaceholder placeholder = _environment.GetVoxelPlaceholder(
				chunk,
				index,
				false);
			if (placeholder != null
				&& placeholder.TryGetModelLocalBounds(out Transform model, out Bounds local))
			{
				box = TransformBox(model.localToWorldMatrix, local);
			}
			else if (definition.mesh != null)
			{
				Vector3d position = _environment.GetVoxelPosition(chunk, index);
				Quaternion rotation = definition.GetRotation(position);
				float textureRotation = chunk.voxels[index].GetTextureRotationDegrees();
				// Texture rotation adds only a yaw about Y, and only when it is nonzero.
				if (textureRotation != 0f)
				{
					rotation *= Quaternion.Euler(0f, textureRotation, 0f);
				}
				Vector3 center = (Vector3)(position + rotation * definition.GetOffset(position));
				box = TransformBox(
					Matrix4x4.TRS(center, rotation, definition.scale),
					definition.mesh.bounds);
			}
			else
			{
				return false;
			}
		}
		catch (Exception)
		{
			return false;
		}
		Vector3 extents = Vector3.Min(
			Vector3.Max(box.extents, Vector3.one * FastFallSeconds),
			Vector3.one * 0.5f);
		box = new Bounds(box.center, extents * 2f);
		return true;
	}

	/// <summary>
	/// Finds the world-axis-aligned box that encloses a transformed local box by transforming each
	/// local half axis and summing the absolute components per world axis. For example, yawing
	/// extents (0.5,0.5,0.5) by 45 degrees gives ax=(0.354,0,-0.354) and az=(0.354,0,0.354), so the
	/// x extent becomes 0.707.
	/// </summary>
	private static Bounds TransformBox(Matrix4x4 matrix, Bounds local)
	{
		Vector3 center = matrix.MultiplyPoint3x4(local.center);
		Vector3 e = local.extents;
		Vector3 ax = matrix.MultiplyVector(new Vector3(e.x, 0f, 0f));
		Vector3 ay = matrix.MultiplyVector(new Vector3(0f, e.y, 0f));
		Vector3 az = matrix.MultiplyVector(new Vector3(0f, 0f, e.z));
		Vector3 extents = new Vector3(
			Mathf.Abs(ax.x) + Mathf.Abs(ay.x) + Mathf.Abs(az.x),
			Mathf.Abs(ax.y) + Mathf.Abs(ay.y) + Mathf.Abs(az.y),
			Mathf.Abs(ax.z) + Mathf.Abs(ay.z) + Mathf.Abs(az.z));
		return new Bounds(center, extents * 2f);
	}

	/// <summary>
	/// Full destruction burst. The scale is the sum of the extents divided by 1.5, clamped to
	/// 0.3..1, so a unit cube gives 1 and a model box with 0.1 extents gives 0.2, raised to 0.3.
	/// Chip and dust counts are at least 1.
	/// </summary>
	public void Break(Snapshot snapshot)
	{
		if (!Active(snapshot))
		{
			return;
		}
		Look look = LookOf(snapshot.Definition, snapshot.Content);
		float light = LightAround(snapshot.Center);
		Vector3 extent = snapshot.Extent;
		float scale = Mathf.Clamp(
			(extent.x + extent.y + extent.z) / 1.5f,
			0.3f,
			1f);
		int count = Mathf.Max(
			1,
			Mathf.RoundToInt(Scaled(look.Style.Chips) * scale));
		for (int i = 0; i < count; i++)
		{
			// Offsets stay within 0.76 of the extent on each axis, so chips start inside the box
			// and fly outward from the center with an added upward component.
			Vector3 offset = Vector3.Scale(RandomInCube(0.76f), extent);
			Vector3 velocity = offset.normalized * look.Style.BurstSpeed * Range(0.45f, 1f)
				+ Vector3.up * look.Style.Upward * Range(0.4f, 1f);
			SpawnChip(
				in look,
				snapshot.Center + offset,
				velocity,
				light,
				look.Style.Life * Range(0.7f, 1.2f));
		}
		// Dust spreads over 0.9 of the largest half extent.
		SpawnDust(
			in look,
			snapshot.Center,
			Mathf.Max(1, Mathf.RoundToInt(Scaled(look.Style.Dust) * scale)),
			0.9f * Mathf.Max(extent.x, Mathf.Max(extent.y, extent.z)),
			light);
	}

	/// <summary>
	/// Small hit effect on the face nearest the viewer; with no viewer set, the top face is used.
	/// </summary>
	public void Chip(Snapshot snapshot, int count = 3)
	{
		if (!Active(snapshot))
		{
			return;
		}
		Look look = LookOf(snapshot.Definition, snapshot.Content);
		Vector3 toward = FaceToward(
			snapshot.Center,
			_viewer != null ? _viewer() : snapshot.Center + Vector3.up);
		// Light is sampled one unit out from the chosen face, where the chips appear, rather than
		// at the voxel center.
		float light = LightAround(snapshot.Center + toward);
		count = Scaled(count);
		for (int i = 0; i < count; i++)
		{
			Vector3 extent = snapshot.Extent;
			// Start point lies just past the face, at 1.04 of the extent along the face normal,
			// plus a random offset projected onto the face plane so chips spread across the face.
			Vector3 edge = snapshot.Center + Vector3.Scale(toward, extent) * 1.04f
				+ Vector3.ProjectOnPlane(Vector3.Scale(RandomInCube(0.8f), extent), toward);
			// Speed scales with the style's burst speed relative to 2.4, with a floor factor of
			// 0.6.
			Vector3 velocity = (toward * Range(1.2f, 2.4f)
				+ RandomInCube(1f) * 0.9f
				+ Vector3.up * Range(0.6f, 1.6f))
				* Mathf.Max(0.6f, look.Style.BurstSpeed / 2.4f);
			// Chips here are 0.75 of normal size and live 0.5..0.8 of the style life.
			SpawnChip(in look, edge, velocity, light, look.Style.Life * Range(0.5f, 0.8f), 0.75f);
		}
	}

	/// <summary>
	/// Captures the cell's current content, so it must be called after the voxel is placed; it
	/// emits a dust ring at the voxel's base, 0.48 below the center.
	/// </summary>
	public void Place(VoxelAddress address)
	{
		Snapshot snapshot = Capture(address);
		if (!Active(snapshot))
		{
			return;
		}
		Look look = LookOf(snapshot.Definition, snapshot.Content);
		SpawnRing(
			in look,
			snapshot.Center + Vector3.down * 0.48f,
			Scaled(10),
			1.1f,
			LightAround(snapshot.Center));
	}

	/// <summary>
	/// Handles a committed batch. It converts each change to a world cell and plans moves, removals
	/// and additions, during which the planner reads current cells through ReadAfter. It then
	/// starts movers, marks stacked movers, breaks removed voxels and puffs dust for added ones.
	/// </summary>
	public void ApplyCommitted(IReadOnlyList<(VoxelAddress Address, VoxelValue Before, VoxelValue After)> changes)
	{
		if (!Enabled || _environment == null || changes == null || changes.Count == 0)
		{
			return;
		}
		// These lists persist across calls, so they are emptied before the planner fills them.
		_changes.Clear();
		_moves.Clear();
		_removed.Clear();
		_added.Clear();
		Dictionary<Vector3Int, (VoxelChunk, int)> cells = new Dictionary<Vector3Int, (VoxelChunk, int)>();
		foreach ((VoxelAddress address, VoxelValue before, VoxelValue after) in changes)
		{
			if (!TryGetCell(address, out VoxelChunk chunk, out int localIndex))
			{
				continue;
			}
			// The world voxel position is floored to an integer cell; later code adds 0.5 to
			// return to the cell center.
			Vector3Int cell = Vector3Int.FloorToInt((Vector3)_environment.GetVoxelPosition(
				chunk,
				localIndex));
			cells[cell] = (chunk, localIndex);
			_changes.Add(new VoxelVfxChange<ContentHandle>(
				cell,
				!before.IsEmpty,
				before.Content,
				!after.IsEmpty,
				after.Content));
		}
		VoxelVfxMotionPlanner.Plan(
			_changes,
			ReadAfter,
			_moves,
			_removed,
			_added);
		// Movers start before the Stacked pass so that new movers take part in it.
		foreach (VoxelVfxMove<ContentHandle> move in _moves)
		{
			StartMove(move);
		}
		// A mover is Stacked when another mover targets the cell directly below it; stacked movers
		// land without a ring.
		foreach (Mover mover in _movers)
		{
			mover.Stacked = _movers.Exists((Mover other) => other != mover
				&& other.TargetCell == mover.TargetCell + Vector3Int.down);
		}
		// Removals get at most 24 Break effects per batch, and fluid or unbound content is skipped
		// without using budget.
		int removedBudget = 0;
		foreach (var cell in _removed)
		{
			if (!_definitions.TryGetValue(cell.Content, out VoxelDefinition definition)
				|| IsFluid(definition))
			{
				continue;
			}
			Snapshot snapshot = new Snapshot(
				definition,
				cell.Content,
				(Vector3)cell.Cell + Vector3.one * 0.5f);
			if (removedBudget++ < 24)
			{
				Break(snapshot);
			}
		}
		int addedBudget = 0;
		// Batches with more than 12 additions get no dust; smaller ones get at most 8 puffs, and
		// only near the viewer.
		if (_added.Count <= 12)
		{
			foreach (var cell in _added)
			{
				if (!_definitions.TryGetValue(cell.Content, out VoxelDefinition definition)
					|| IsFluid(definition))
				{
					continue;
				}
				Look look = LookOf(definition, cell.Content);
				Vector3 center = (Vector3)cell.Cell + Vector3.one * 0.5f;
				if (!Near(center))
				{
					continue;
				}
				if (addedBudget++ < 8)
				{
					SpawnDust(in look, center, Scaled(2), 0.35f, LightAround(center));
				}
			}
		}
	}

	/// <summary>
	/// Breakup driven by an external impulse: each chip carries the impulse times 0.7..1.2 plus an
	/// outward burst. The scale multiplies the style's chip count before Scaled, so a scale of 0
	/// gives no chips, though dust still spawns.
	/// </summary>
	public void Burst(Snapshot snapshot, Vector3 impulse, float scale = 1f)
	{
		if (!Active(snapshot))
		{
			return;
		}
		Look look = LookOf(snapshot.Definition, snapshot.Content);
		float light = LightAround(snapshot.Center);
		int count = Scaled(Mathf.RoundToInt(look.Style.Chips * scale));
		Vector3 extent = snapshot.Extent;
		for (int i = 0; i < count; i++)
		{
			Vector3 offset = Vector3.Scale(RandomInCube(0.8f), extent);
			SpawnChip(
				in look,
				snapshot.Center + offset,
				impulse * Range(0.7f, 1.2f) + offset.normalized * look.Style.BurstSpeed * Range(0.3f, 1f),
				light,
				look.Style.Life * Range(0.8f, 1.3f));
		}
		SpawnDust(in look, snapshot.Center, Scaled(look.Style.Dust), 0.5f, light);
	}

	/// <summary>
	/// Drops all particles by resetting the count and unhides each mover's hidden voxel before the
	/// list is emptied; bindings and cached looks are kept.
	/// </summary>
	public void Clear()
	{
		_chipCount = 0;
		foreach (Mover mover in _movers)
		{
			Unhide(mover);
		}
		_movers.Clear();
	}

	/// <summary>
	/// A mover already heading to this move's From cell is retargeted from its current position.
	/// Otherwise, a look without a packed texture gets only a small ring at the destination.
	/// Fluids, unbound content and destinations beyond CullDistance produce nothing.
	/// </summary>
	private void StartMove(VoxelVfxMove<ContentHandle> move)
	{
		if (!_definitions.TryGetValue(move.Content, out VoxelDefinition definition) || IsFluid(definition))
		{
			return;
		}
		Look look = LookOf(definition, move.Content);
		Vector3 from = (Vector3)move.From + Vector3.one * 0.5f;
		Vector3 to = (Vector3)move.To + Vector3.one * 0.5f;
		if (!Near(to))
		{
			return;
		}
		Mover mover = _movers.Find((Mover m) => m.TargetCell == move.From);
		if (mover != null)
		{
			// Any voxel hidden for the old target is restored before the mover is retargeted.
			Unhide(mover);
			// The look is replaced only when proxy ability differs; otherwise the mover keeps its
			// current look.
			if (mover.Look.CanProxy != look.CanProxy)
			{
				mover.Look = look;
			}
		}
		else
		{
			if (!look.CanProxy)
			{
				SpawnRing(in look, to + Vector3.down * 0.48f, Scaled(3), 0.6f, LightAround(to));
				return;
			}
			if (_movers.Count >= MaxMovers)
			{
				return;
			}
			mover = new Mover
			{
				Position = from,
				Look = look,
				Light = LightAround(from),
				StartY = from.y
			};
			_movers.Add(mover);
		}
		mover.Target = to;
		mover.TargetCell = move.To;
		// Fast movers fall at a fixed speed without gravity and hide nothing, while slow movers
		// hide the destination voxel until they finish.
		mover.Fast = !_environment.seeThrough;
		Vector2 horizontal = new Vector2(to.x - mover.Position.x, to.z - mover.Position.z);
		float horizontalSeconds = mover.Fast ? 0.1f : 0.22f;
		// Horizontal travel takes 0.1 s when fast or 0.22 s when slow, at no less than 2.5 per
		// second; one slow cell gives 1/0.22 = 4.55. Moves under 0.01 units horizontally give 0.
		mover.SlideSpeed = horizontal.sqrMagnitude > 0.0001f
			? Mathf.Max(2.5f, horizontal.magnitude / horizontalSeconds)
			: 0f;
		if (mover.Fast)
		{
			// The fall speed is drop divided by 0.08 s, at least 8, so a drop of 3 gives 37.5. Min
			// keeps an existing faster speed, and StartY keeps the highest point for the streak
			// drawn in Render.
			float drop = Mathf.Max(0f, mover.Position.y - to.y);
			mover.VelocityY = Mathf.Min(
				mover.VelocityY,
				-Mathf.Max(8f, drop / FastFallSeconds));
			mover.StartY = Mathf.Max(mover.StartY, mover.Position.y);
			return;
		}
		// The real voxel at the destination is hidden at once and remembered so that Unhide can
		// restore it.
		if (_environment.GetVoxelIndex(new Vector3d(to.x, to.y, to.z), out VoxelChunk chunk, out int index, false))
		{
			_environment.VoxelSetHidden(chunk, index, true, HideStyle.Instant);
			mover.HiddenChunk = chunk;
			mover.HiddenIndex = index;
		}
	}

	/// <summary>
	/// Iterates backward so RemoveAt does not skip entries. Each mover slides horizontally, then
	/// falls, by gravity when slow or at a constant velocity when Fast, snapping to the target when
	/// it passes it. A target above the mover is approached at 4 per second. A mover finishes once
	/// the slide is done and its height matches, or after 4 s regardless.
	/// </summary>
	private void UpdateMovers(float dt)
	{
		for (int i = _movers.Count - 1; i >= 0; i--)
		{
			Mover mover = _movers[i];
			mover.Age += dt;
			Vector3 position = mover.Position;
			if (mover.SlideSpeed > 0f)
			{
				Vector2 moved = Vector2.MoveTowards(
					new Vector2(position.x, position.z),
					new Vector2(mover.Target.x, mover.Target.z),
					mover.SlideSpeed * dt);
				position.x = moved.x;
				position.z = moved.y;
				if (Mathf.Approximately(position.x, mover.Target.x)
					&& Mathf.Approximately(position.z, mover.Target.z))
				{
					mover.SlideSpeed = 0f;
				}
			}
			bool landed = false;
			if (position.y > mover.Target.y)
			{
				if (!mover.Fast)
				{
					mover.VelocityY -= Gravity * dt;
				}
				position.y += mover.VelocityY * dt;
				if (position.y <= mover.Target.y)
				{
					position.y = mover.Target.y;
					landed = true;
				}
			}
			else if (position.y < mover.Target.y)
			{
				position.y = Mathf.MoveTowards(position.y, mover.Target.y, 4f * dt);
			}
			mover.Position = position;
			// Light is resampled every 0.2 s rather than every frame.
			if (Time.time >= mover.NextLightSample)
			{
				mover.Light = LightAround(position);
				mover.NextLightSample = Time.time + 0.2f;
			}
			if ((mover.SlideSpeed <= 0f
				&& Mathf.Approximately(position.y, mover.Target.y))
				|| mover.Age >= 4f)
			{
				// Fall is the downward speed at landing. A ring appears only when the mover landed
				// this frame faster than 2 and is not stacked. With fall 10, it has round(8)=8
				// particles at speed 1.2, clamped to 3..10 particles and 0.6..1.8 speed.
				float fall = -mover.VelocityY;
				Unhide(mover);
				_movers.RemoveAt(i);
				if (landed && fall > 2f && !mover.Stacked)
				{
					SpawnRing(
						in mover.Look,
						mover.Target + Vector3.down * 0.48f,
						Scaled(Mathf.Clamp(Mathf.RoundToInt(fall * 0.8f), 3, 10)),
						Mathf.Clamp(fall * 0.12f, 0.6f, 1.8f),
						mover.Light);
				}
			}
		}
	}

	/// <summary>
	/// Does nothing when nothing is hidden. Environment exceptions are swallowed, and the fields
	/// are reset so a second call does nothing.
	/// </summary>
	private void Unhide(Mover mover)
	{
		if (mover.HiddenChunk == null || mover.HiddenIndex < 0 || _environment == null)
		{
			return;
		}
		try
		{
			_environment.VoxelSetHidden(
				mover.HiddenChunk,
				mover.HiddenIndex,
				false,
				HideStyle.Instant);
		}
		catch (Exception)
		{
		}
		mover.HiddenChunk = null;
		mover.HiddenIndex = -1;
	}

	/// <summary>
	/// Returns without spawning when the array is full. A chip is textured when its look has a
	/// packer group and the style is not TintOnly. Textured chips take the top slice with 30%
	/// chance when that slice is valid, else the side slice, and show a random quarter-by-quarter
	/// cell of a 4x4 UV grid. Untextured chips use the average color jittered by 0.85..1.1.
	/// </summary>
	private void SpawnChip(
		in Look look,
		Vector3 position,
		Vector3 velocity,
		float light,
		float life,
		float sizeScale = 1f)
	{
		if (_chipCount >= MaxChips)
		{
			return;
		}
		float size = Range(look.Style.ChipSize.x, look.Style.ChipSize.y) * sizeScale;
		Vector3 stretch = look.Style.ChipStretch;
		bool atlas = look.Group != 0 && !look.Style.TintOnly;
		float slice = !atlas ? -1f
			: look.Slices.x >= 0f && _random.NextDouble() < 0.3 ? look.Slices.x : look.Slices.y;
		float cellSize = 0.25f;
		Vector4 uv = new Vector4(
			_random.Next(4) * cellSize,
			_random.Next(4) * cellSize,
			cellSize,
			cellSize);
		// Writes at the current count and then increments it; slots at or above the count hold
		// stale data.
		_chips[_chipCount++] = new Particle
		{
			Position = position,
			Velocity = velocity,
			Rotation = UnityEngine.Random.rotationUniform,
			Spin = RandomInCube(1f) * 900f,
			Size = new Vector3(size * stretch.x, size * stretch.y, size * stretch.z),
			Life = life,
			Bounce = look.Style.Bounce,
			Gravity = Gravity,
			Drag = 0.4f,
			Light = light,
			Uv = uv,
			Slices = new Vector3(slice, slice, slice),
			Tint = atlas ? look.Tint : look.Average * Range(0.85f, 1.1f),
			Group = atlas ? look.Group : 0,
			Collides = true
		};
	}

	/// <summary>
	/// Dust has no gravity, high drag and no collision, and grows by 80% over its life. Its tint is
	/// the average color moved 20% toward a pale grey, and spawning stops when the array fills.
	/// </summary>
	private void SpawnDust(
		in Look look,
		Vector3 center,
		int count,
		float spread,
		float light)
	{
		Color tint = Color.Lerp(look.Average, new Color(0.92f, 0.9f, 0.86f), 0.2f);
		for (int i = 0; i < count && _chipCount < MaxChips; i++)
		{
			float size = Range(0.07f, 0.13f);
			_chips[_chipCount++] = new Particle
			{
				Position = center + RandomInCube(spread),
				Velocity = RandomInCube(0.6f)
					+ Vector3.up * look.Style.DustLift * Range(0.5f, 1.2f),
				Rotation = UnityEngine.Random.rotationUniform,
				Spin = RandomInCube(1f) * 90f,
				Size = Vector3.one * size,
				Life = Range(0.55f, 0.9f),
				Gravity = 0f,
				Drag = 2.5f,
				Grow = 0.8f,
				Light = light,
				Uv = new Vector4(0f, 0f, 1f, 1f),
				Slices = new Vector3(-1f, -1f, -1f),
				Tint = tint * Range(0.9f, 1.05f),
				Group = 0,
				Collides = false
			};
		}
	}

	/// <summary>
	/// Spreads particles evenly around a circle of radius 0.45 at the base, each slot jittered by
	/// up to 0.3 of a step and moving outward. For a count of 4, the angles fall near 0, 90, 180
	/// and 270 degrees.
	/// </summary>
	private void SpawnRing(
		in Look look,
		Vector3 baseCenter,
		int count,
		float speed,
		float light)
	{
		Color tint = Color.Lerp(look.Average, new Color(0.92f, 0.9f, 0.86f), 0.22f);
		for (int i = 0; i < count && _chipCount < MaxChips; i++)
		{
			float angle = (i + Range(-0.3f, 0.3f)) / Mathf.Max(1, count) * Mathf.PI * 2f;
			Vector3 outward = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
			float size = Range(FastFallSeconds, 0.14f);
			_chips[_chipCount++] = new Particle
			{
				Position = baseCenter + outward * 0.45f + Vector3.up * 0.06f,
				Velocity = outward * speed * Range(0.7f, 1.2f)
					+ Vector3.up * Range(0.2f, 0.6f),
				Rotation = UnityEngine.Random.rotationUniform,
				Spin = RandomInCube(1f) * 120f,
				Size = Vector3.one * size,
				Life = Range(0.45f, 0.75f),
				Gravity = 0f,
				Drag = 3f,
				Grow = 0.6f,
				Light = light,
				Uv = new Vector4(0f, 0f, 1f, 1f),
				Slices = new Vector3(-1f, -1f, -1f),
				Tint = tint * Range(0.9f, 1.05f),
				Group = 0,
				Collides = false
			};
		}
	}

	/// <summary>
	/// Iterates backward so that swapping an expired chip with the last one is safe; the swapped-in
	/// chip came from a higher index and was already updated this frame.
	/// </summary>
	private void UpdateChips(float dt)
	{
		for (int i = _chipCount - 1; i >= 0; i--)
		{
			ref Particle chip = ref _chips[i];
			chip.Age += dt;
			if (chip.Age >= chip.Life)
			{
				_chips[i] = _chips[--_chipCount];
				continue;
			}
			// Resting chips keep aging toward expiry but no longer move.
			if (chip.Resting)
			{
				continue;
			}
			chip.Velocity.y -= chip.Gravity * dt;
			// The drag factor is clamped at zero so a large drag times dt cannot reverse the
			// velocity.
			chip.Velocity *= Mathf.Max(0f, 1f - chip.Drag * dt);
			Vector3 next = chip.Position + chip.Velocity * dt;
			// While falling, the test point is the bottom of the rotated chip, so the chip lands
			// on its underside rather than its center.
			float down = chip.Velocity.y < 0f
				? VerticalHalf(chip.Rotation, chip.Size)
				: 0f;
			Vector3 leading = new Vector3(next.x, next.y - down, next.z);
			// A solid cell straight below the old horizontal position means a floor or ceiling
			// hit; otherwise each horizontal axis is tested separately as a wall.
			if (chip.Collides && IsSolid(leading))
			{
				if (IsSolid(new Vector3(chip.Position.x, leading.y, chip.Position.z)))
				{
					bool wasFalling = chip.Velocity.y < 0f;
					chip.Velocity.y = -chip.Velocity.y * chip.Bounce;
					chip.Velocity.x *= 0.55f;
					chip.Velocity.z *= 0.55f;
					next.y = chip.Position.y;
					// A falling chip rests once its rebound speed drops below 0.9. It keeps its
					// yaw and lies flat, or lies on its side when its y size exceeds 1.2 times
					// both x and z, and it sits on the block top at floor(leading.y) + 1 + half
					// its height.
					if (wasFalling && Mathf.Abs(chip.Velocity.y) < 0.9f)
					{
						chip.Resting = true;
						float yaw = chip.Rotation.eulerAngles.y;
						chip.Rotation = chip.Size.y > chip.Size.x * 1.2f
							&& chip.Size.y > chip.Size.z * 1.2f
							? Quaternion.Euler(0f, yaw, 90f)
							: Quaternion.Euler(0f, yaw, 0f);
						next.y = Mathf.Floor(leading.y) + 1f
							+ VerticalHalf(chip.Rotation, chip.Size);
					}
				}
				else
				{
					if (IsSolid(new Vector3(next.x, leading.y, chip.Position.z)))
					{
						chip.Velocity.x = -chip.Velocity.x * chip.Bounce;
						next.x = chip.Position.x;
					}
					if (IsSolid(new Vector3(chip.Position.x, leading.y, next.z)))
					{
						chip.Velocity.z = -chip.Velocity.z * chip.Bounce;
						next.z = chip.Position.z;
					}
				}
				// Any contact halves the spin.
				chip.Spin *= 0.5f;
			}
			chip.Position = next;
			if (!chip.Resting)
			{
				chip.Rotation = Quaternion.Euler(chip.Spin * dt) * chip.Rotation;
			}
		}
	}

	/// <summary>
	/// Does nothing until an environment is assigned. While the environment is uninitialized,
	/// effects are dropped without unhiding voxels. The step dt is capped at 0.05 s, so a long
	/// frame advances effects by at most that much.
	/// </summary>
	private void LateUpdate()
	{
		if (_environment == null)
		{
			return;
		}
		if (!_environment.initialized)
		{
			_chipCount = 0;
			_movers.Clear();
			return;
		}
		float dt = Mathf.Min(Time.deltaTime, 0.05f);
		if (!Enabled)
		{
			if (_chipCount > 0 || _movers.Count > 0)
			{
				Clear();
			}
			return;
		}
		UpdateMovers(dt);
		UpdateChips(dt);
		Render();
	}

	/// <summary>
	/// Builds one instance list per packer group, growing the lists because LookOf can add packers.
	/// Chips fade over their last 0.25 s and grow by their Grow fraction over their life. With Life
	/// 0.6, Age 0.5 and Grow 0.8, fade is 0.4 and grow is 1.667, so the size factor is 0.667.
	/// </summary>
	private void Render()
	{
		if (_chipCount == 0 && _movers.Count == 0)
		{
			return;
		}
		_renderer ??= new VfxCubeRenderer();
		if (!_renderer.IsSupported)
		{
			return;
		}
		while (_byGroup.Count < _packers.Count)
		{
			_byGroup.Add(new List<VfxCubeRenderer.Instance>());
		}
		foreach (List<VfxCubeRenderer.Instance> list in _byGroup)
		{
			list.Clear();
		}
		Vector3 min = Vector3.positiveInfinity;
		Vector3 max = Vector3.negativeInfinity;
		for (int c = 0; c < _chipCount; c++)
		{
			ref Particle chip = ref _chips[c];
			float fade = Mathf.Clamp01((chip.Life - chip.Age) / 0.25f);
			float grow = 1f + chip.Grow * Mathf.Clamp01(chip.Age / chip.Life);
			Vector3 size = chip.Size * (fade * grow);
			Vector3 at = chip.Position;
			// A resting chip shrinking in place is lowered by its half height times (1 - factor),
			// so its bottom stays on the surface.
			if (chip.Resting)
			{
				at.y -= VerticalHalf(chip.Rotation, chip.Size) * (1f - fade * grow);
			}
			_byGroup[chip.Group].Add(new VfxCubeRenderer.Instance
			{
				PositionLight = new Vector4(at.x, at.y, at.z, chip.Light),
				Rotation = chip.Rotation,
				Scale = new Vector4(size.x, size.y, size.z, 0f),
				UvRect = chip.Uv,
				Tint = chip.Tint,
				Slices = new Vector4(chip.Slices.x, chip.Slices.y, chip.Slices.z, 0f)
			});
			min = Vector3.Min(min, chip.Position);
			max = Vector3.Max(max, chip.Position);
		}
		foreach (Mover mover in _movers)
		{
			// Movers are drawn as a 1.001 unit cube, slightly larger than a voxel, with the full
			// texture and no rotation.
			_byGroup[mover.Look.Group].Add(new VfxCubeRenderer.Instance
			{
				PositionLight = new Vector4(
					mover.Position.x,
					mover.Position.y,
					mover.Position.z,
					mover.Light),
				Rotation = Quaternion.identity,
				Scale = new Vector4(1.001f, 1.001f, 1.001f, 0f),
				UvRect = new Vector4(0f, 0f, 1f, 1f),
				Tint = mover.Look.Tint,
				Slices = new Vector4(mover.Look.Slices.x, mover.Look.Slices.y, mover.Look.Slices.z, 0f)
			});
			min = Vector3.Min(min, mover.Position);
			max = Vector3.Max(max, mover.Position);
			// Fast movers falling faster than 4 get a 0.62-wide streak above them whose height is
			// min(speed * 0.06, distance fallen). For example, speed 37.5 after falling 3 gives
			// 2.25, and the streak is skipped below 0.2.
			if (mover.Fast && mover.VelocityY <= -4f)
			{
				float drop = Mathf.Min(
					-mover.VelocityY * 0.06f,
					mover.StartY - mover.Position.y);
				if (drop >= 0.2f)
				{
					Vector3 center = mover.Position + Vector3.up * (0.5f + drop * 0.5f);
					_byGroup[mover.Look.Group].Add(new VfxCubeRenderer.Instance
					{
						PositionLight = new Vector4(center.x, center.y, center.z, mover.Light),
						Rotation = Quaternion.identity,
						Scale = new Vector4(0.62f, drop, 0.62f, 0f),
						UvRect = new Vector4(0.25f, 0f, 0.5f, 1f),
						Tint = mover.Look.Tint,
						Slices = new Vector4(mover.Look.Slices.y, mover.Look.Slices.y, mover.Look.Slices.y, 0f)
					});
					max = Vector3.Max(max, center + Vector3.up * drop);
				}
			}
		}
		_instances.Clear();
		_drawArrays.Clear();
		_drawStarts.Clear();
		_drawCounts.Clear();
		// Packs non-empty groups contiguously into one list, recording each group's texture array
		// (null for group 0), start and count.
		for (int g = 0; g < _byGroup.Count; g++)
		{
			if (_byGroup[g].Count == 0)
			{
				continue;
			}
			_drawArrays.Add(g == 0 ? null : _packers[g]?.textureArray);
			_drawStarts.Add(_instances.Count);
			_drawCounts.Add(_byGroup[g].Count);
			_instances.AddRange(_byGroup[g]);
		}
		// The bounds enclose all particle and mover positions, padded by 4 units in each
		// dimension.
		var bounds = new Bounds((min + max) * 0.5f, max - min + Vector3.one * 4f);
		_renderer.Draw(
			_instances,
			_drawArrays,
			_drawStarts,
			_drawCounts,
			bounds,
			null);
	}

	/// <summary>
	/// Restores hidden voxels when the component is disabled.
	/// </summary>
	private void OnDisable()
	{
		Clear();
	}

	/// <summary>
	/// After disposal, a later Render with something to draw would create a new renderer.
	/// </summary>
	private void OnDestroy()
	{
		Clear();
		_renderer?.Dispose();
		_renderer = null;
	}

	/// <summary>True when the cell at a world position holds a solid voxel.</summary>
	public bool IsSolidAt(Vector3 position)
	{
		// The environment check comes first because IsSolid uses the environment without checking
		// it.
		return _environment != null && IsSolid(position);
	}

	/// <summary>Voxel light at a world position.</summary>
	public float LightAt(Vector3 position)
	{
		// Returns 1 when there is no environment or the light lookup throws.
		return LightAround(position);
	}

	/// <summary>
	/// The index comes directly from the address, and the chunk is found from a world position of
	/// chunk coordinates times 16. The result is true only when the chunk and its voxel array exist
	/// and the index is in range.
	/// </summary>
	private bool TryGetCell(VoxelAddress address, out VoxelChunk chunk, out int index)
	{
		chunk = null;
		index = address.LocalIndex;
		if (_environment == null)
		{
			return false;
		}
		const int snapshotSize = 16;
		chunk = _environment.GetChunk(new Vector3d(
			(double)address.Chunk.X * snapshotSize,
			(double)address.Chunk.Y * snapshotSize,
			(double)address.Chunk.Z * snapshotSize), false);
		return chunk != null && chunk.voxels != null
			&& index >= 0 && index < chunk.voxels.Length;
	}

	/// <summary>
	/// Callback for the planner: false when the cell lookup fails, and true with default content
	/// for an empty cell. A filled cell returns true only when its definition maps to bound
	/// content.
	/// </summary>
	private bool ReadAfter(Vector3Int cell, out ContentHandle content)
	{
		content = default;
		if (!_environment.GetVoxelIndex(
			new Vector3d(cell.x + 0.5, cell.y + 0.5, cell.z + 0.5),
			out VoxelChunk chunk,
			out int index,
			false))
		{
			return false;
		}
		Voxel voxel = chunk.voxels[index];
		if (!voxel.hasContent)
		{
			return true;
		}
		VoxelDefinition definition = DefinitionOf(in voxel);
		return definition != null && _contents.TryGetValue(definition, out content);
	}

	/// <summary>
	/// Returns null when the definitions array is missing or the type index is past its end.
	/// </summary>
	private VoxelDefinition DefinitionOf(in Voxel voxel)
	{
		VoxelDefinition[] definitions = _environment.voxelDefinitions;
		if (definitions == null || voxel.typeIndex >= definitions.Length)
		{
			return null;
		}
		return definitions[voxel.typeIndex];
	}

	/// <summary>
	/// The voxel's own solid flag is checked first. Cube, ModelAsVoxel and ModelHologram
	/// definitions also count as solid, so chips land on models, while all other render types let
	/// chips pass through.
	/// </summary>
	private bool IsSolid(Vector3 position)
	{
		if (!_environment.GetVoxelIndex(
			new Vector3d(position.x, position.y, position.z),
			out VoxelChunk chunk,
			out int index,
			false))
		{
			return false;
		}
		Voxel voxel = chunk.voxels[index];
		if (!voxel.hasContent)
		{
			return false;
		}
		if (voxel.isSolid)
		{
			return true;
		}
		VoxelDefinition definition = DefinitionOf(in voxel);
		if (definition == null)
		{
			return false;
		}
		return definition.renderType is RenderType.Cube
			or RenderType.ModelAsVoxel or RenderType.ModelHologram;
	}

	/// <summary>
	/// Takes the brighter of the cell and the cell above, clamped to 0..1.
	/// </summary>
	private float LightAround(Vector3 position)
	{
		if (_environment == null)
		{
			return 1f;
		}
		try
		{
			float here = _environment.GetVoxelLight(new Vector3d(position.x, position.y, position.z));
			float above = _environment.GetVoxelLight(new Vector3d(position.x, position.y + 1f, position.z));
			return Mathf.Clamp01(Mathf.Max(here, above));
		}
		catch (Exception)
		{
			return 1f;
		}
	}

	/// <summary>
	/// Cached per definition, so the content given on the first call fixes the style. Packed render
	/// types get a group index into the packer list (added on first sight), top/side/bottom slices,
	/// proxy ability, and an average color from the side slice times the tint. Transp6tex gets only
	/// an average color. An exception leaves the look at group 0 without a proxy.
	/// </summary>
	private Look LookOf(VoxelDefinition definition, ContentHandle content)
	{
		if (_looks.TryGetValue(definition, out Look cached))
		{
			return cached;
		}
		VoxelVfxStyle style = content.IsValid && _styles.TryGetValue(content, out VoxelVfxStyle value)
			? value : VoxelVfxStyle.For(BuiltInBlockSoundMaterial.Stone);
		var look = new Look
		{
			Style = style,
			Slices = new Vector3(-1f, -1f, -1f),
			Tint = Color.white,
			Average = style.FallbackColor
		};
		try
		{
			look.Tint = definition.tintColor;
			TextureArrayPacker packer = definition.textureArrayPacker;
			bool packed = packer != null && packer.textureArray != null && definition.renderType is
				RenderType.Cube or RenderType.CubeCutout or RenderType.CubeCutoutTranslucent
				or RenderType.CubeTranslucent or RenderType.Model or RenderType.ModelAsVoxel;
			if (packed)
			{
				int group = _packers.IndexOf(packer);
				if (group < 0)
				{
					_packers.Add(packer);
					group = _packers.Count - 1;
				}
				look.Group = group;
				look.Slices = new Vector3(
					Slice(definition.textureIndexTop),
					Slice(definition.textureIndexSide),
					Slice(definition.textureIndexBottom));
				look.CanProxy = true;
				if (TryAverage(packer, (int)look.Slices.y, out Color average))
				{
					look.Average = average * look.Tint;
				}
			}
			else if (definition.renderType == RenderType.Transp6tex
				&& packer != null
				&& TryAverage(packer, Slice(definition.textureIndexSide), out Color water))
			{
				look.Average = water * definition.tintColor;
			}
		}
		catch (Exception)
		{
			look.Group = 0;
			look.CanProxy = false;
		}
		_looks[definition] = look;
		return look;
	}

	/// <summary>
	/// Clears bit 0x800000 of the texture index; the remaining bits are used as the slice.
	/// </summary>
	private static int Slice(int textureIndex)
	{
		return textureIndex & ~0x800000;
	}

	/// <summary>
	/// Samples about 256 pixels using a stride, skipping those with alpha below 128, and fails when
	/// no sampled pixel qualifies. A 16x16 texture uses stride 1; a 64x64 texture uses stride 16.
	/// </summary>
	private static bool TryAverage(TextureArrayPacker packer, int slice, out Color average)
	{
		average = default;
		if (packer.textures == null || slice < 0 || slice >= packer.textures.Count)
		{
			return false;
		}
		Color32[] pixels = packer.textures[slice].colors;
		if (pixels == null || pixels.Length == 0)
		{
			return false;
		}
		long r = 0, g = 0, b = 0, n = 0;
		int stride = Mathf.Max(1, pixels.Length / 256);
		for (int i = 0; i < pixels.Length; i += stride)
		{
			if (pixels[i].a < 128)
			{
				continue;
			}
			r += pixels[i].r;
			g += pixels[i].g;
			b += pixels[i].b;
			n++;
		}
		if (n == 0)
		{
			return false;
		}
		average = new Color(r / (255f * n), g / (255f * n), b / (255f * n));
		return true;
	}

	/// <summary>
	/// Null counts as fluid, so unresolved definitions are skipped by the same check.
	/// </summary>
	private static bool IsFluid(VoxelDefinition definition)
	{
		return definition == null
			|| definition.renderType is RenderType.Water or RenderType.WaterSurfaceExternal
				or RenderType.Lava or RenderType.Liquid;
	}

	private bool Active(Snapshot snapshot)
	{
		return Enabled && Density > 0f && snapshot.IsValid
			&& _environment != null && Near(snapshot.Center);
	}

	/// <summary>
	/// With no viewer set, every position counts as near.
	/// </summary>
	private bool Near(Vector3 position)
	{
		return _viewer == null
			|| (position - _viewer()).sqrMagnitude <= CullDistance * CullDistance;
	}

	/// <summary>
	/// A positive count never drops below 1: count 10 at Density 0.3 gives 3, and count 1 at
	/// Density 0.1 rounds to 0, which becomes 1.
	/// </summary>
	private static int Scaled(int count)
	{
		return count <= 0 ? 0 : Mathf.Max(
			1,
			Mathf.RoundToInt(count * Mathf.Clamp01(Density)));
	}

	/// <summary>
	/// Draws from the seeded System.Random; rotations use UnityEngine.Random instead.
	/// </summary>
	private float Range(float min, float max)
	{
		return min + (float)_random.NextDouble() * (max - min);
	}

	private Vector3 RandomInCube(float half)
	{
		return new Vector3(
			Range(-half, half),
			Range(-half, half),
			Range(-half, half));
	}

	/// <summary>
	/// Half height of the rotated box along world Y. An unrotated chip of y size 0.1 gives 0.05;
	/// after a 90-degree roll about Z, the x size becomes the vertical one.
	/// </summary>
	private static float VerticalHalf(Quaternion rotation, Vector3 size)
	{
		Vector3 axisX = rotation * Vector3.right;
		Vector3 axisY = rotation * Vector3.up;
		Vector3 axisZ = rotation * Vector3.forward;
		return 0.5f * (
			Mathf.Abs(axisX.y) * size.x
			+ Mathf.Abs(axisY.y) * size.y
			+ Mathf.Abs(axisZ.y) * size.z);
	}

	/// <summary>
	/// Returns the unit vector of the dominant axis, with ties preferring x, then y. An offset of
	/// (1,3,-2) gives (0,1,0).
	/// </summary>
	private static Vector3 FaceToward(Vector3 center, Vector3 viewer)
	{
		Vector3 direction = viewer - center;
		Vector3 absolute = new Vector3(
			Mathf.Abs(direction.x),
			Mathf.Abs(direction.y),
			Mathf.Abs(direction.z));
		if (absolute.x >= absolute.y && absolute.x >= absolute.z)
		{
			return new Vector3(Mathf.Sign(direction.x), 0f, 0f);
		}
		if (absolute.y >= absolute.z)
		{
			return new Vector3(0f, Mathf.Sign(direction.y), 0f);
		}
		return new Vector3(0f, 0f, Mathf.Sign(direction.z));
	}

	/// <summary>
	/// Proxy cube for a moving voxel; a HiddenIndex of -1 means no voxel is hidden.
	/// </summary>
	private sealed class Mover
	{
		public Vector3 Position;
		public Vector3 Target;
		public Vector3Int TargetCell;
		public float VelocityY;
		public float SlideSpeed;
		public float Age;
		public float Light;
		public float NextLightSample;
		public Look Look;
		public VoxelChunk HiddenChunk;
		public bool Stacked;
		public bool Fast;
		public float StartY;
		public int HiddenIndex = -1;
	}

	/// <summary>
	/// Render data cached per definition. Group 0 is untextured, and slices of -1 mean no texture
	/// slice.
	/// </summary>
	private struct Look
	{
		public int Group;
		public Vector3 Slices;
		public Color Tint;
		public Color Average;
		public VoxelVfxStyle Style;
		public bool CanProxy;
	}

	/// <summary>
	/// A value type stored in the array and updated in place through ref.
	/// </summary>
	private struct Particle
	{
		public Vector3 Position;
		public Vector3 Velocity;
		public Vector3 Spin;
		public Vector3 Size;
		public Quaternion Rotation;
		public float Age;
		public float Life;
		public float Bounce;
		public float Gravity;
		public float Drag;
		public float Light;
		public float Grow;
		public Vector4 Uv;
		public Vector3 Slices;
		public Color Tint;
		public int Group;
		public bool Resting;
		public bool Collides;
	}

	/// <summary>
	/// Maps content to definition; _contents holds the reverse mapping, where the first content
	/// bound to a definition wins.
	/// </summary>
	private readonly Dictionary<ContentHandle, VoxelDefinition> _definitions = new Dictionary<ContentHandle, VoxelDefinition>();
	private readonly Dictionary<VoxelDefinition, ContentHandle> _contents = new Dictionary<VoxelDefinition, ContentHandle>();
	private readonly Dictionary<ContentHandle, VoxelVfxStyle> _styles = new Dictionary<ContentHandle, VoxelVfxStyle>();
	private readonly Dictionary<VoxelDefinition, Look> _looks = new Dictionary<VoxelDefinition, Look>();
	/// <summary>
	/// The index is the render group, and slot 0 is the null untextured group.
	/// </summary>
	private readonly List<TextureArrayPacker> _packers = new List<TextureArrayPacker> { null };
	private readonly Particle[] _chips = new Particle[MaxChips];
	private readonly List<Mover> _movers = new List<Mover>();
	private readonly List<VfxCubeRenderer.Instance> _instances = new List<VfxCubeRenderer.Instance>();
	/// <summary>
	/// Reused every frame, with one list per packer group.
	/// </summary>
	private readonly List<List<VfxCubeRenderer.Instance>> _byGroup = new List<List<VfxCubeRenderer.Instance>>();
	private readonly List<Texture2DArray> _drawArrays = new List<Texture2DArray>();
	private readonly List<int> _drawStarts = new List<int>();
	private readonly List<int> _drawCounts = new List<int>();
	private readonly List<VoxelVfxChange<ContentHandle>> _changes = new List<VoxelVfxChange<ContentHandle>>();
	private readonly List<VoxelVfxMove<ContentHandle>> _moves = new List<VoxelVfxMove<ContentHandle>>();
	private readonly List<VoxelVfxCell<ContentHandle>> _removed = new List<VoxelVfxCell<ContentHandle>>();
	private readonly List<VoxelVfxCell<ContentHandle>> _added = new List<VoxelVfxCell<ContentHandle>>();
	private VoxelPlayEnvironment _environment;
	private Func<Vector3> _viewer;
	private VfxCubeRenderer _renderer;
	private int _chipCount;
	/// <summary>
	/// Fixed seed, so the same sequence of calls produces the same random offsets each run.
	/// </summary>
	private System.Random _random = new System.Random(0x5EED);
}
