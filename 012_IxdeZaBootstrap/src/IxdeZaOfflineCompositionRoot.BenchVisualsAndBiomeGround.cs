using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using VoxelPlay;
using IxdeZa.Core;
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Generation;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Network;
using IxdeZa.Core.Presentation;
using IxdeZa.Core.Simulation;
using IxdeZa.Core.World;
using IxdeZa.Integrations.FishNet;
using IxdeZa.Integrations.VoxelPlay4;
using IxdeZa.Packs.BuiltIn;
using IxdeZa.Packs.Isekai.Runtime;
using IxdeZa.UI;
using IxdeZa.Vfx;

namespace IxdeZa.Bootstrap
{
    public sealed partial class IxdeZaOfflineCompositionRoot : MonoBehaviour, IHotbarView
    {
        /// <summary>
        /// Forget where a slot's item was put down once that spot is no longer clear.
        /// </summary>
        private void ReleaseBenchSpotIfCovered(WorkstationSnapshot bench, int slot)
        {
            ValueTuple<VoxelAddress, int> key = new ValueTuple<VoxelAddress, int>(bench.Origin, slot);
            if (_benchSpots.TryGetValue(key, out Vector3 spot) && !IsBenchSpotClear(bench, slot, spot))
            {
                _benchSpots.Remove(key);
            }
        }

        private void ForgetBenchSurface(VoxelAddress origin)
        {
            _benchSurfaces.Remove(origin);
        }

        /// <summary>
        /// Items on a working bench drift towards its middle, bob and shrink as the batch
        /// progresses; once it stops they go back to where they were put down.
        /// </summary>
        private void AnimateBenchVisuals()
        {
            if (_benchVisuals.Count == 0)
            {
                return;
            }

            WorkstationStore store = IsReady ? ActiveWorkstations(false) : null;
            Camera camera = environment != null ? environment.cameraMain : null;
            foreach (KeyValuePair<ValueTuple<VoxelAddress, int>, BenchVisual> entry in _benchVisuals)
            {
                BenchVisual shown = entry.Value;
                if (shown.View == null)
                {
                    continue;
                }

                Transform view = shown.View.transform;
                WorkstationSnapshot bench = null;
                // Only slots below 9 move while working, although up to 10 slots are drawn. A
                // store of null, because the root is not ready, returns moved items to rest.
                bool working = entry.Key.Item2 < 9 && store != null
                    && store.TryGet(entry.Key.Item1, out bench) && bench.IsWorking;
                if (working)
                {
                    // BatchTicks of 0 would divide by zero. At progress 0.5, an item is 35% of the
                    // way to the middle horizontally (0.5 * 0.7) and at 0.8 scale.
                    float progress = bench.BatchTicks > 0u
                        ? Mathf.Clamp01((float)bench.ProgressTicks / bench.BatchTicks) : 0f;
                    // The per-slot offset keeps items on one bench from bobbing in step.
                    float phase = Time.time * 9f + entry.Key.Item2 * 1.7f;
                    Vector3 position = Vector3.Lerp(shown.Rest,
                        new Vector3(shown.Middle.x, shown.Rest.y, shown.Middle.z), progress * 0.7f);
                    position.y += Mathf.Abs(Mathf.Sin(phase)) * 0.035f;
                    view.SetPositionAndRotation(position,
                        Quaternion.Euler(0f, Mathf.Sin(phase * 0.5f) * WorldSettleTimeoutSeconds, Mathf.Sin(phase) * 8f)
                        * shown.RestRotation);
                    view.localScale = shown.RestScale * Mathf.Lerp(1f, 0.6f, progress);
                    // Moved lets an idle item be reset once rather than rewritten every frame.
                    shown.Moved = true;
                }
                else if (shown.Moved)
                {
                    view.SetPositionAndRotation(shown.Rest, shown.RestRotation);
                    view.localScale = shown.RestScale;
                    shown.Moved = false;
                }

                // The count stays just above the item and faces the camera.
                if (shown.Count != null && shown.Count.gameObject.activeSelf && camera != null)
                {
                    // The height comes from the rest bounds, so the label rides the bob and drift
                    // but does not sink as the item shrinks.
                    shown.Count.transform.position = view.position
                        + Vector3.up * (shown.RestBounds.max.y - shown.Rest.y + 0.035f);
                    shown.Count.transform.rotation = camera.transform.rotation;
                }
            }
        }

        public int BenchVisualCount
        {
            get { return _benchVisuals.Count; }
        }

        /// <summary>
        /// Where the item shown at the given index rests: the middle of its bounds and its bottom.
        /// </summary>
        public bool TryGetBenchVisual(int index, out Vector3 middle, out float bottom)
        {
            middle = default;
            bottom = 0f;
            foreach (BenchVisual shown in _benchVisuals.Values)
            {
                // The index is a position in the dictionary's current enumeration and holds only
                // until it changes. A negative or too large index never reaches 0 and returns
                // false.
                if (index-- == 0)
                {
                    middle = shown.RestBounds.center;
                    bottom = shown.RestBounds.min.y;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Four times a second, bring what is drawn on the benches near the player in line
        /// with what they hold; whatever is no longer held is removed.
        /// </summary>
        private void ServiceBenchVisuals()
        {
            // Real time is used, so pausing or time scale does not stop the pulse. Setting
            // _benchVisualsAt to -10 forces the next call through.
            if (Time.realtimeSinceStartup - _benchVisualsAt < 0.25f)
            {
                return;
            }

            _benchVisualsAt = Time.realtimeSinceStartup;
            WorkstationStore store = IsReady && controller != null ? ActiveWorkstations(false) : null;
            // On a dimension change, spots and surfaces are cleared along with the views. The
            // stale list built next is then empty.
            if (IsReady && _benchVisualsDimension != ActiveDimension)
            {
                _benchVisualsDimension = ActiveDimension;
                ClearBenchVisuals();
            }

            // This is mark and sweep: every drawn key starts stale and is unmarked only if its
            // slot still holds something. When the store is null, everything drawn is removed.
            _benchVisualStale.Clear();
            foreach (ValueTuple<VoxelAddress, int> key in _benchVisuals.Keys)
            {
                _benchVisualStale.Add(key);
            }

            if (store != null && store.Count > 0)
            {
                Vector3 player = controller.transform.position;
                IReadOnlyList<WorkstationSnapshot> benches = store.CaptureAll();
                for (int index = 0; index < benches.Count; index++)
                {
                    WorkstationSnapshot bench = benches[index];
                    if (HoldingStations.Contains(bench.Station) || bench.IsEmpty)
                    {
                        continue;
                    }

                    // Only benches within 24 blocks of the player.
                    Vector3 centre = WorkstationWorldCentre(bench.Origin);
                    if ((centre - player).sqrMagnitude > 576f)
                    {
                        continue;
                    }

                    for (int slot = 0; slot < bench.Slots.Count && slot < 10; slot++)
                    {
                        ItemStack stack = bench.Slots[slot];
                        if (stack.IsEmpty)
                        {
                            continue;
                        }

                        ValueTuple<VoxelAddress, int> key = new ValueTuple<VoxelAddress, int>(bench.Origin, slot);
                        _benchVisualStale.Remove(key);
                        ShowBenchVisual(key, stack, centre + BenchSpot(bench, slot), centre);
                    }
                }
            }

            for (int index = 0; index < _benchVisualStale.Count; index++)
            {
                if (_benchVisuals.TryGetValue(_benchVisualStale[index], out BenchVisual stale) && stale.View != null)
                {
                    Destroy(stale.View);
                }

                _benchVisuals.Remove(_benchVisualStale[index]);
                // The spot is forgotten with the view, so a later item in that slot is given a
                // fresh spot.
                _benchSpots.Remove(_benchVisualStale[index]);
            }
        }

        /// <summary>
        /// Draw one bench slot's item at its spot, scaled to the bench and standing on it.
        /// An item already drawn there is only given its new count.
        /// </summary>
        private void ShowBenchVisual(ValueTuple<VoxelAddress, int> key, ItemStack held, Vector3 spot, Vector3 middle)
        {
            // The view is reused only for the same item at the same spot. Anything else rebuilds
            // it, and a quantity change alone only relabels.
            if (_benchVisuals.TryGetValue(key, out BenchVisual shown) && shown.View != null
                && shown.Item == held.Item && shown.Spot == spot)
            {
                if (shown.Quantity != held.Quantity)
                {
                    SetBenchVisualCount(shown, held.Quantity);
                }

                return;
            }

            if (shown != null && shown.View != null)
            {
                Destroy(shown.View);
            }

            GameObject view = IxdeZaDropVisual.CreateDropView(
                new EntityId(ulong.MaxValue - (ulong)_benchVisuals.Count), spot, held.Item, 1,
                _content, _packBindings, _itemBlockCatalog, environment);
            view.name = "IxdeZa Bench Item " + key.Item2.ToString();
            view.transform.SetParent(transform, true);
            // The scale is reset before measuring, so the size found below is not compounded with
            // a scale set by CreateDropView.
            view.transform.localScale = Vector3.one;

            // Scale the largest side of the item to the bench's item size.
            MeshFilter[] meshes = view.GetComponentsInChildren<MeshFilter>();
            float largest = 0f;
            foreach (MeshFilter mesh in meshes)
            {
                if (mesh.sharedMesh == null)
                {
                    continue;
                }

                Vector3 size = Vector3.Scale(mesh.sharedMesh.bounds.size, mesh.transform.lossyScale);
                largest = Mathf.Max(largest, Mathf.Max(Mathf.Abs(size.x), Mathf.Max(Mathf.Abs(size.y), Mathf.Abs(size.z))));
            }

            // The guard keeps an empty or flat mesh from dividing by zero. An item whose largest
            // side is 2 gets a scale of BenchItemScale / 2.
            view.transform.localScale = Vector3.one * (largest > 0.001f ? BenchItemScale / largest : BenchItemScale);

            // Centre it on the spot and stand it on the board.
            if (TryMeasureMeshes(meshes, out Bounds measured))
            {
                Vector3 shift = new Vector3(spot.x - measured.center.x, spot.y - measured.min.y + 0.003f,
                    spot.z - measured.center.z);
                view.transform.position += shift;
                // The bounds are moved with the view, so RestBounds matches it without measuring
                // again.
                measured.center += shift;
            }
            else
            {
                measured = new Bounds(spot, Vector3.one * BenchItemScale);
            }

            foreach (Collider part in view.GetComponentsInChildren<Collider>())
            {
                // Picking goes by RestBounds, not colliders, so the drawn items need none.
                part.enabled = false;
            }

            shown = new BenchVisual
            {
                View = view,
                Item = held.Item,
                Spot = spot,
                Middle = middle,
                Rest = view.transform.position,
                RestRotation = view.transform.rotation,
                RestScale = view.transform.localScale,
                RestBounds = measured,
            };
            _benchVisuals[key] = shown;
            SetBenchVisualCount(shown, held.Quantity);
        }

        /// <summary>
        /// The world-space bounds of the given meshes, from the eight corners of each.
        /// </summary>
        private static bool TryMeasureMeshes(MeshFilter[] meshes, out Bounds measured)
        {
            measured = default;
            bool any = false;
            foreach (MeshFilter mesh in meshes)
            {
                if (mesh.sharedMesh == null)
                {
                    continue;
                }

                Bounds local = mesh.sharedMesh.bounds;
                for (int corner = 0; corner < 8; corner++)
                {
                    // Bits 0, 1 and 2 pick the sign on x, y and z, giving all 8 corners.
                    // Transforming the corners keeps the bounds right under rotation.
                    Vector3 point = mesh.transform.TransformPoint(local.center + Vector3.Scale(local.extents, new Vector3(
                        (corner & 1) == 0 ? -1f : 1f,
                        (corner & 2) == 0 ? -1f : 1f,
                        (corner & 4) == 0 ? -1f : 1f)));
                    if (any)
                    {
                        measured.Encapsulate(point);
                    }
                    else
                    {
                        // The first point starts the bounds at zero size. Starting from default
                        // Bounds would stretch them to include the origin.
                        measured = new Bounds(point, Vector3.zero);
                    }

                    any = true;
                }
            }

            return any;
        }

        /// <summary>
        /// Show how many there are above an item, only where there is more than one.
        /// </summary>
        private void SetBenchVisualCount(BenchVisual shown, ushort quantity)
        {
            shown.Quantity = quantity;
            // Quantities 0 and 1 hide the label, which is kept for reuse.
            if (quantity <= 1)
            {
                if (shown.Count != null)
                {
                    shown.Count.gameObject.SetActive(false);
                }

                return;
            }

            if (shown.Count == null)
            {
                GameObject label = new GameObject("Count", typeof(MeshRenderer), typeof(TextMesh));
                label.transform.SetParent(shown.View.transform, false);
                shown.Count = label.GetComponent<TextMesh>();
                shown.Count.font = IxdeZaUiTheme.LoadNumberFont();
                // TextMesh draws only with its font's material on the renderer.
                label.GetComponent<MeshRenderer>().sharedMaterial = shown.Count.font.material;
                shown.Count.anchor = TextAnchor.MiddleCenter;
                shown.Count.fontSize = StructureClearanceMaxRise;
                // Dividing by the item's scale keeps the text the same size in the world. A scale
                // of 0.5 gives 0.013, and the floor of 0.01 keeps a tiny scale from blowing it up.
                shown.Count.characterSize = 0.0065f / Mathf.Max(0.01f, shown.RestScale.x);
                shown.Count.color = Color.white;
            }

            shown.Count.gameObject.SetActive(true);
            shown.Count.text = quantity.ToString();
        }

        private void ClearBenchVisuals()
        {
            foreach (BenchVisual shown in _benchVisuals.Values)
            {
                if (shown.View != null)
                {
                    Destroy(shown.View);
                }
            }

            _benchVisuals.Clear();
            _benchSpots.Clear();
            _benchSurfaces.Clear();
        }

        /// <summary>
        /// The ray from the camera through the cursor, while a station is open.
        /// </summary>
        private bool TryGetEyeRay(Vector2 screen, out Ray ray)
        {
            ray = default;
            if (!_hasUsedStation || environment == null || environment.cameraMain == null)
            {
                return false;
            }

            ray = environment.cameraMain.ScreenPointToRay(screen);
            return true;
        }

        /// <summary>
        /// Where the cursor meets the open bench, relative to its centre: on the board where
        /// the ray comes down onto it, otherwise wherever it enters the bench's box.
        /// </summary>
        private bool TryBenchPointAt(Vector2 screen, out Vector3 onTop)
        {
            onTop = default;
            if (!TryGetEyeRay(screen, out Ray ray))
            {
                return false;
            }

            Vector3 centre = WorkstationWorldCentre(_usedStationAddress);
            float board = SurfaceOfBench(_usedStationAddress).Board;
            if (ray.direction.y < -0.01f)
            {
                // This is the ray-plane distance to the board. A camera 1.6 above the board with
                // direction y = -0.5 gives 3.2. Near-level or upward rays skip to the box test.
                float distance = (centre.y + board - ray.origin.y) / ray.direction.y;
                Vector3 local = ray.origin + ray.direction * distance - centre;
                // ±0.5 is the block's footprint around its centre.
                if (distance > 0f && Mathf.Abs(local.x) <= 0.5f && Mathf.Abs(local.z) <= 0.5f)
                {
                    onTop = local;
                    return true;
                }
            }

            Bounds box = default;
            box.SetMinMax(centre - Vector3.one * 0.5f, centre + new Vector3(0.5f, board + BenchItemScale, 0.5f));
            if (!box.IntersectRay(ray, out float hit) || hit < 0f)
            {
                return false;
            }

            onTop = ray.origin + ray.direction * hit - centre;
            return true;
        }

        /// <summary>
        /// The slot whose drawn item the cursor's ray hits first, or -1.
        /// </summary>
        private int PickBenchSlot(WorkstationSnapshot bench, Vector2 screen)
        {
            if (!TryGetEyeRay(screen, out Ray ray))
            {
                return -1;
            }

            int picked = -1;
            float nearest = float.MaxValue;
            foreach (KeyValuePair<ValueTuple<VoxelAddress, int>, BenchVisual> entry in _benchVisuals)
            {
                // Only this bench's visuals count, and only slots that still hold something.
                if (!entry.Key.Item1.Equals(bench.Origin) || entry.Key.Item2 >= bench.Slots.Count
                    || bench.Slots[entry.Key.Item2].IsEmpty)
                {
                    continue;
                }

                Bounds bounds = entry.Value.RestBounds;
                // Expand adds to the size, so each face moves out by 0.03.
                bounds.Expand(0.06f);
                if (bounds.IntersectRay(ray, out float distance) && distance < nearest)
                {
                    nearest = distance;
                    picked = entry.Key.Item2;
                }
            }

            return picked;
        }

        /// <summary>
        /// Whether an item dropped at the cursor would land on the open bench.
        /// </summary>
        public bool BenchAccepts(Vector2 screen)
        {
            // A drop is also refused while the bench's work is under way.
            return TryBenchPointAt(screen, out _) && !IsBenchWorkUnderWay;
        }

        /// <summary>
        /// Put a dropped item down onto the bench the player has open,
        /// into whichever bench slot it lands on.
        /// </summary>
        /// <param name="bagSlot">Where it comes from.</param>
        /// <param name="screen">Where the cursor is, which is where it lands and so where its slot is chosen.</param>
        /// <param name="quantity">How much of the stack.</param>
        public bool BenchPutAt(int bagSlot, Vector2 screen, int quantity)
        {
            if (_inventory == null || bagSlot < 0 || bagSlot >= _inventory.SlotCount
                || !TryBenchPointAt(screen, out Vector3 point))
            {
                SetRejectedStatus("Hãy thả món đồ lên mặt bàn.");
                return false;
            }

            ItemStack held = _inventory.GetSlot(bagSlot);
            if (held.IsEmpty)
            {
                // An empty bag slot is refused without a status message.
                return false;
            }

            if (!TryGetBenchInUse(true, out WorkstationStore store, out WorkstationSnapshot bench))
            {
                SetRejectedStatus("Không đặt được lên bàn này.");
                return false;
            }

            if (bench.IsWorking)
            {
                SetRejectedStatus("Bàn đang làm dở, chờ xong hoặc dừng rồi hãy xếp lại.");
                return false;
            }

            // Join a like stack the cursor is on; otherwise take a free slot and put it
            // where the cursor is; otherwise join any like stack with room.
            ushort cap = WorkstationMaximumStack(held.Item);
            int chosen = -1;
            int join = -1;
            int empty = -1;
            // The distance is compared squared, so a like stack joins only when its spot is within
            // 0.17 horizontally of the cursor point. Starting nearest at that threshold lets the
            // closest such stack win.
            const float sameSpot = 0.17f * 0.17f;
            float nearest = sameSpot;
            // bench.Slots must have at least 9 entries here.
            for (int candidate = 0; candidate < 9; candidate++)
            {
                ItemStack stack = bench.Slots[candidate];
                if (stack.IsEmpty)
                {
                    if (empty < 0)
                    {
                        empty = candidate;
                    }
                }
                else if (stack.Item == held.Item && stack.Quantity < cap)
                {
                    if (join < 0)
                    {
                        join = candidate;
                    }

                    // Only where the cursor is ON what is drawn: dropped onto an empty
                    // part of the bench it is a new slot, so the nearest item is never
                    // chosen just because it happens to be nearest.
                    Vector3 offset = BenchSpot(bench, candidate) - point;
                    // Only the horizontal distance counts, since the point may lie on a side of
                    // the box rather than on the board.
                    offset.y = 0f;
                    if (offset.sqrMagnitude < nearest)
                    {
                        nearest = offset.sqrMagnitude;
                        chosen = candidate;
                    }
                }
            }

            if (chosen < 0 && empty >= 0)
            {
                chosen = empty;

                // Where the cursor is, not where the item was taken from.
                _benchSpots[new ValueTuple<VoxelAddress, int>(bench.Origin, chosen)]
                    = NearestFreeBenchSpot(bench, chosen, point);
            }

            if (chosen < 0)
            {
                chosen = join;
            }

            if (chosen < 0)
            {
                SetRejectedStatus("Mặt bàn đã kín chỗ.");
                return false;
            }

            bool put = BenchPut(bagSlot, chosen, quantity);
            _benchVisualsAt = -10f; // show it now, not when the pulse next comes round
            return put;
        }

        /// <summary>
        /// Take one item back off the bench the player has open: the item whose drawn
        /// bounds the ray through the cursor hits first.
        /// </summary>
        public bool BenchTakeAt(Vector2 screen)
        {
            if (!TryGetBenchInUse(false, out WorkstationStore store, out WorkstationSnapshot bench))
            {
                return false;
            }

            int slot = PickBenchSlot(bench, screen);
            if (slot < 0)
            {
                return false;
            }

            bool taken = BenchTake(slot);
            // This forces the next ServiceBenchVisuals pass to run at once.
            _benchVisualsAt = -10f;
            return taken;
        }

        /// <summary>
        /// The bench, on screen: the one the player has open, framed by the four bottom
        /// corners of its block and the four at the top of what stands on its board,
        /// projected and rejoined.
        /// The caller keeps its own GUI inside it, so it never needs to know the size.
        /// </summary>
        public bool TryGetStationScreenRect(out Rect screen)
        {
            screen = default;
            if (!_hasUsedStation || environment == null || environment.cameraMain == null)
            {
                return false;
            }

            Camera camera = environment.cameraMain;
            Vector3 top = WorkstationWorldCentre(_usedStationAddress);

            // The top is what stands on the board, but never above the block itself.
            float board = SurfaceOfBench(_usedStationAddress).Board;
            // 0.5 above the centre is the top of the block.
            float topY = Mathf.Min(0.5f, board + BenchItemScale);
            float minX = float.MaxValue;
            float maxX = float.MinValue;
            float minY = float.MaxValue;
            float maxY = float.MinValue;
            for (int corner = 0; corner < 8; corner++)
            {
                Vector3 point = top + new Vector3(
                    (corner & 1) == 0 ? -0.5f : 0.5f,
                    (corner & 2) == 0 ? -0.5f : topY,
                    (corner & 4) == 0 ? -0.5f : 0.5f);
                Vector3 projected = camera.WorldToScreenPoint(point);
                // Corners behind the camera project mirrored and are skipped. If all are behind,
                // minX stays above maxX and the method returns false.
                if (projected.z <= 0f)
                {
                    continue;
                }

                minX = Mathf.Min(minX, projected.x);
                maxX = Mathf.Max(maxX, projected.x);
                minY = Mathf.Min(minY, projected.y);
                maxY = Mathf.Max(maxY, projected.y);
            }

            if (minX > maxX)
            {
                return false;
            }

            // These are screen coordinates with y counted up from the bottom, as
            // WorldToScreenPoint gives them.
            screen = Rect.MinMaxRect(minX, minY, maxX, maxY);
            return true;
        }

        /// <summary>
        /// The value a block's own definition stands for, where its pack contributes
        /// that block.
        /// </summary>
        /// <remarks>
        /// The biome speaks in VoxelPlay's own blocks, so the material under a structure
        /// would be too - and a structure only knows values from its own pack. The biome's
        /// definition and the pack's contributed block are the same definition reached
        /// two ways, so a definition-to-value table translates one.
        /// </remarks>
        /// <returns>False where the pack does not contribute the block - the caller keeps
        /// its own surface then rather than minting a value nothing holds.</returns>
        private bool TryBiomeGroundValue(VoxelDefinition definition, out VoxelValue value)
        {
            value = VoxelValue.Empty;
            if (definition == null || _packBindings == null || _packBindings.VoxelBindings == null)
            {
                return false;
            }

            // The tables are built once, on first use, from the bindings present then. Where two
            // bindings share a definition or a name, the first one wins.
            if (_biomeGroundHandles == null)
            {
                _biomeGroundHandles = new Dictionary<VoxelDefinition, ContentHandle>();

                // By name as well: the biome's definition is a reference into VoxelPlay's
                // own assets and need not be the same object the pack loaded.
                _biomeGroundHandlesByName = new Dictionary<string, ContentHandle>(StringComparer.Ordinal);
                foreach (VoxelPlay4Binding binding in _packBindings.VoxelBindings)
                {
                    if (!_biomeGroundHandles.ContainsKey(binding.Definition))
                    {
                        _biomeGroundHandles.Add(binding.Definition, binding.Content);
                    }

                    if (!_biomeGroundHandlesByName.ContainsKey(binding.Definition.name))
                    {
                        _biomeGroundHandlesByName.Add(binding.Definition.name, binding.Content);
                    }
                }
            }

            // The lookup goes by reference first and then by name. A handle found by reference but
            // invalid also falls through to the name.
            if (!_biomeGroundHandles.TryGetValue(definition, out ContentHandle handle) || !handle.IsValid)
            {
                if (!_biomeGroundHandlesByName.TryGetValue(definition.name, out handle) || !handle.IsValid)
                {
                    return false;
                }
            }

            value = new VoxelValue(handle);
            return true;
        }

        /// <summary>
        /// Whether VoxelPlay has the column's surface answer in hand - which is what
        /// GetBiome() would answer from.
        /// </summary>
        /// <remarks>
        /// The cache is private, so it is reached through reflection.
        /// </remarks>
        private bool HeightMapColumnCached(double x, double z)
        {
            // The FieldInfo is looked up once. If the field is not found it stays null, the lookup
            // is tried again on every call, and every column counts as uncached.
            if (_heightMapCacheField == null)
            {
                _heightMapCacheField = typeof(VoxelPlayEnvironment).GetField("heightMapCache",
                    BindingFlags.Instance | BindingFlags.NonPublic);
            }

            // The as-cast yields null if the field holds something else, which also reads as
            // uncached.
            HeightMapCache cache = _heightMapCacheField?.GetValue(environment) as HeightMapCache;
            return cache != null && cache.TryGet(x, z, out _, out _);
        }

        /// <summary>
        /// The biome a ground column's surface is. With the point test off, or without the
        /// water-aware generator, VoxelPlay answers. Otherwise a column VoxelPlay has cached
        /// answers from its heightmap, and any other column is asked of the generator's point
        /// test, falling back to VoxelPlay where the test declines.
        /// </summary>
        /// <remarks>
        /// In checked mode the point answer is computed as well and compared with VoxelPlay's;
        /// VoxelPlay's answer is returned and disagreements are logged, up to a limit.
        /// </remarks>
        private VoxelPlay.BiomeDefinition SurfaceBiomeForGround(double x, double z)
        {
            VoxelPlay.Vector3d world = new VoxelPlay.Vector3d(x, 4000d, z);
            VoxelPlay4WaterAwareTerrain3DGenerator.GroundPointBiomeMode pointMode =
                VoxelPlay4WaterAwareTerrain3DGenerator.GroundPointBiome;
            if (pointMode == VoxelPlay4WaterAwareTerrain3DGenerator.GroundPointBiomeMode.Off)
            {
                return environment.GetBiome(world);
            }

            if (!(environment.world?.terrainGenerator is VoxelPlay4WaterAwareTerrain3DGenerator generator))
            {
                return environment.GetBiome(world);
            }

            _groundAsks++;
            bool columnCached = HeightMapColumnCached(x, z);
            if (columnCached)
            {
                _groundCached++;
            }
            else
            {
                // Keyed by 16-block chunk, so the report can compare it with the player's chunk.
                _groundMissedColumns.Add(((long)Mathf.FloorToInt((float)x / 16f) << 32)
                    ^ (uint)Mathf.FloorToInt((float)z / 16f));
            }

            if (pointMode == VoxelPlay4WaterAwareTerrain3DGenerator.GroundPointBiomeMode.Checked)
            {
                bool declined = !generator.TryGetSurfaceBiomeAtCell(x, z, out VoxelPlay.BiomeDefinition point);
                // In checked mode VoxelPlay is always asked too, and its answer is the one
                // returned whether or not the point test agrees.
                VoxelPlay.BiomeDefinition fallback = environment.GetBiome(world);
                if (declined)
                {
                    _groundDeclined++;
                    return fallback;
                }

                _groundChecked++;
                // This compares definition references, not names.
                if (point != fallback)
                {
                    if (_groundMismatches < StructureWarmupFrameBudgetMs)
                    {
                        // The column's height from VoxelPlay's own cache, where it has one.
                        string columnHeight = "";
                        HeightMapCache cache = _heightMapCacheField?.GetValue(environment) as HeightMapCache;
                        if (cache != null && cache.TryGet(x, z, out HeightMapInfo[] column, out int index))
                        {
                            columnHeight = " columnHeight=" + column[index].height.ToString("F3");
                        }

                        UnityEngine.Debug.Log("IXDEZA_GROUND_POINT_MISMATCH"
                            + " x=" + x.ToString() + " z=" + z.ToString()
                            + " point=" + point.name
                            + " column=" + (fallback != null ? fallback.name : "null")
                            + " wasCached=" + columnCached.ToString()
                            + columnHeight
                            + " " + generator.LastPointDiagnostic
                            + " cursor=" + VoxelPlay4WaterAwareTerrain3DGenerator.ReadBiomeCursor());
                    }

                    _groundMismatches++;
                }

                return fallback;
            }

            // A cached column takes VoxelPlay's answer, so the point test is used only where
            // VoxelPlay would have had to compute the column.
            if (columnCached)
            {
                return environment.GetBiome(world);
            }

            if (generator.TryGetSurfaceBiomeAtCell(x, z, out VoxelPlay.BiomeDefinition surface))
            {
                _groundPoint++;
                return surface;
            }

            _groundDeclined++;
            return environment.GetBiome(world);
        }

        /// <summary>
        /// The per-column verdicts since the last call, as a report line - and reset, so
        /// the line that follows says what THIS build cost rather than a running total.
        /// </summary>
        private string TakeGroundPointReport()
        {
            if (VoxelPlay4WaterAwareTerrain3DGenerator.GroundPointBiome == VoxelPlay4WaterAwareTerrain3DGenerator.GroundPointBiomeMode.Off)
            {
                return "";
            }

            // How many of the missed columns lie within WorldSettleNearChunks chunks of
            // the player's own chunk.
            int missedNear = 0;
            int playerChunkX = 0;
            int playerChunkZ = 0;
            if (controller != null)
            {
                Vector3 anchor = controller.transform.position;
                playerChunkX = Mathf.FloorToInt(anchor.x / 16f);
                playerChunkZ = Mathf.FloorToInt(anchor.z / 16f);
                foreach (long key in _groundMissedColumns)
                {
                    // The arithmetic shift gives the signed chunk X back, and the int cast of the
                    // low half gives the signed chunk Z back. A key made from chunk (-1, -2)
                    // unpacks to (-1, -2).
                    int keyChunkX = (int)(key >> 32) - playerChunkX;
                    int keyChunkZ = (int)key - playerChunkZ;
                    // This is a circle in chunk units, compared squared. With the player in chunk
                    // (2,3), chunk (4,3) is 2 away and counts when WorldSettleNearChunks is 2 or
                    // more.
                    if (keyChunkX * keyChunkX + keyChunkZ * keyChunkZ <= WorldSettleNearChunks * WorldSettleNearChunks)
                    {
                        missedNear++;
                    }
                }
            }

            string verdict = " pointMode=" + VoxelPlay4WaterAwareTerrain3DGenerator.GroundPointBiome
                + " asks=" + _groundAsks
                + " cachedAsks=" + _groundCached
                + " missedColumns=" + _groundMissedColumns.Count
                + " missedNear=" + missedNear
                + " (player chunk " + playerChunkX.ToString() + "," + playerChunkZ.ToString() + ")"
                + " point=" + _groundPoint
                + " declined=" + _groundDeclined
                + " checked=" + _groundChecked
                + " mismatches=" + _groundMismatches;
            // Every counter and the missed set are cleared together, so each report covers only
            // the asks since the previous one.
            _groundMismatches = _groundChecked = _groundDeclined = _groundPoint = _groundCached = _groundAsks = 0;
            _groundMissedColumns.Clear();
            return verdict;
        }

        /// <summary>
        /// What the ground is made of at a block: the top and dirt blocks of the biome of
        /// its 8x8 cell, looked up once per cell and world, with the given defaults where
        /// the biome or its pack has none.
        /// </summary>
        private void BiomeGroundAt(int x, int z, VoxelValue defaultTurf, VoxelValue defaultSoil,
            out VoxelValue turf, out VoxelValue soil)
        {
            int step = 8;
            // FloorToInt, not a cast, so negative coordinates fall into their own cell. x = -1
            // gives cell -1; truncation would put -7..7 together in cell 0.
            int column = Mathf.FloorToInt((float)x / step);
            int row = Mathf.FloorToInt((float)z / step);
            // The row is cast to uint so that a negative row fills only the low 32 bits.
            // Sign-extended to long, row -1 would XOR all ones into the column half. Column 1, row
            // -1 packs to 0x1_FFFFFFFF. The same packing is used for the missed-column keys and is
            // unpacked in TakeGroundPointReport.
            long key = ((long)column << 32) ^ (uint)row;
            VoxelPlay.WorldDefinition world = environment != null ? environment.world : null;
            // The whole cache is dropped whenever the world changes, including to null when there
            // is no environment.
            if (_biomeGroundCache == null || _biomeGroundWorld != world)
            {
                _biomeGroundCache = new Dictionary<long, ValueTuple<VoxelValue, VoxelValue>>();
                _biomeGroundWorld = world;
            }

            if (!_biomeGroundCache.TryGetValue(key, out ValueTuple<VoxelValue, VoxelValue> pair))
            {
                // Empty here means the biome gave no value. Defaults are applied only when
                // reading, so the cache holds biome answers alone and callers may pass different
                // defaults for the same cell.
                pair = new ValueTuple<VoxelValue, VoxelValue>(VoxelValue.Empty, VoxelValue.Empty);

                // Sampled at the middle of the cell.
                VoxelPlay.BiomeDefinition biome = environment != null
                    ? SurfaceBiomeForGround(column * step + step / 2 + 0.5, row * step + step / 2 + 0.5) : null;
                if (biome != null)
                {
                    if (TryBiomeGroundValue(biome.voxelTop, out VoxelValue turfValue))
                    {
                        pair.Item1 = turfValue;
                    }

                    if (TryBiomeGroundValue(biome.voxelDirt, out VoxelValue soilValue))
                    {
                        pair.Item2 = soilValue;
                    }
                }

                _biomeGroundCache[key] = pair;
            }

            turf = pair.Item1.IsEmpty ? defaultTurf : pair.Item1;
            soil = pair.Item2.IsEmpty ? defaultSoil : pair.Item2;
        }

        /// <summary>
        /// Per column, what the ground is made of under a footprint, sampled in one pass.
        /// </summary>
        private StructureGroundMaterials SampleGroundMaterials(
            int minX, int minZ, int maxX, int maxZ, VoxelValue defaultTurf, VoxelValue defaultSoil)
        {
            StructureGroundMaterials sample = BeginGroundMaterials(minX, minZ, maxX, maxZ, defaultTurf, defaultSoil);
            int cursor = 0;
            StepGroundMaterials(sample, ref cursor, long.MaxValue);
            return sample;
        }

        private StructureGroundMaterials BeginGroundMaterials(
            int minX, int minZ, int maxX, int maxZ, VoxelValue defaultTurf, VoxelValue defaultSoil)
        {
            StructureGroundMaterials sample = new StructureGroundMaterials
            {
                DefaultTurf = defaultTurf,
                DefaultSoil = defaultSoil,
                MinX = minX,
                MinZ = minZ,
            };
            // An empty or inverted footprint returns with no arrays and both counts at 0.
            if (environment == null || maxX < minX || maxZ < minZ)
            {
                return sample;
            }

            // One sample per 8x8 cell.
            const int step = 8;
            // The range is inclusive and uses integer division: minX 0 to maxX 20 gives 20/8 + 1 =
            // 3 samples.
            sample.CountX = (maxX - minX) / step + 1;
            sample.CountZ = (maxZ - minZ) / step + 1;
            sample.Turf = new VoxelValue[sample.CountX * sample.CountZ];
            sample.Soil = new VoxelValue[sample.Turf.Length];
            sample.Names = new SortedSet<string>();
            return sample;
        }
    }

}
