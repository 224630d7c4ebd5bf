/*
 * Shows at most 32 surface attachments, the nearest ones to an observer within 48 units, as Voxel
 * Play views, and keeps torch flame effects on the torch items among them. Present ranks the given
 * rows, disposes views whose ids fall out of the chosen set, creates or re-poses the rest and
 * refreshes their flames; Dispose tears all views down. A template projection reservation lets an
 * owner snapshot each view's transform and light state, then check on the same thread and frame
 * that nothing changed. While reserved, Present does nothing and Dispose throws, and a reservation
 * is refused while Present or Dispose runs.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using VoxelPlay;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Simulation;
using IxdeZa.Core.World;
using IxdeZa.Integrations.VoxelPlay4;
using IxdeZa.Vfx;
using UnityEngine;

namespace IxdeZa.Bootstrap
{
    public sealed class IxdeZaSurfaceAttachmentPresentation : IDisposable
    {
        /// <summary>
        /// The reserving owner, null when there is none; the thread, frame and invalidated flag
        /// below only count while it is set.
        /// </summary>
        private object _templateOwner;
        private int _templateThread;
        private int _templateFrame;
        /// <summary>
        /// Counts Present and Dispose calls in progress; nonzero blocks a new reservation and makes
        /// RequireTemplateProjection throw.
        /// </summary>
        private int _templateExecutionDepth;
        private bool _templateInvalidated;

        public const int MaximumViews = 32;
        /// <summary>
        /// Compared squared in PresentCore, so 48 becomes a limit of 2304.
        /// </summary>
        public const float VisibilityRange = 48.0f;
        private static readonly ContentKey TorchItem = ContentKey.Parse( "ixdeza:item/vp/worlds/earth/items/torch/torch" );
        private static readonly ContentKey RedTorchItem = ContentKey.Parse( "ixdeza:item/vp/worlds/earth/items/torch/torch_red" );
        private readonly Transform _parent;
        private readonly VoxelPlayEnvironment _environment;
        private readonly FrozenContentRegistry _content;
        private readonly FrozenSurfaceAttachmentCatalog _catalog;
        private readonly VoxelPlay4AttachmentReadView _support;
        /// <summary>
        /// Live views by attachment id; _candidates is the nearest-first buffer reused by each
        /// Present call and cleared at its end.
        /// </summary>
        private readonly Dictionary<EntityId, Entry> _views = new Dictionary<EntityId, Entry>();
        private readonly Candidate[] _candidates = new Candidate[MaximumViews];
        private readonly HashSet<EntityId> _seen = new HashSet<EntityId>();
        private readonly List<EntityId> _removed = new List<EntityId>( MaximumViews );
        private bool _disposed;
        private VfxSystem _vfx;

        /// <summary>
        /// Snapshot of one view taken at reservation: the entry and view wrapper identities, the
        /// visual's world pose, scale and active state, and the point light's transform and
        /// settings together with its VoxelPlayLight.
        /// </summary>
        internal readonly struct TemplateProjectionPin
        {
            private readonly EntityId _id;
            private readonly object _entry;
            private readonly VoxelPlay4SurfaceAttachmentView _wrapper;
            private readonly GameObject _visual;
            private readonly Vector3 _position;
            private readonly Vector3 _scale;
            private readonly Vector3 _lightPosition;
            private readonly Vector3 _lightScale;
            private readonly Quaternion _rotation;
            private readonly Quaternion _lightRotation;
            private readonly bool _activeSelf;
            private readonly bool _activeHierarchy;
            private readonly bool _lightEnabled;
            private readonly bool _vpEnabled;
            private readonly bool _virtual;
            private readonly bool _override;
            private readonly Light _light;
            private readonly VoxelPlayLight _vpLight;
            private readonly Color _color;
            private readonly Color _vpColor;
            private readonly float _intensity;
            private readonly float _range;
            private readonly float _vpIntensity;
            private readonly float _vpRange;
            private readonly float _scattering;

            internal TemplateProjectionPin( EntityId id, object entry, VoxelPlay4SurfaceAttachmentView wrapper )
            {
                _id = id;
                _entry = entry;
                _wrapper = wrapper;
                _visual = wrapper.Visual;
                _position = _visual.transform.position;
                _rotation = _visual.transform.rotation;
                _scale = _visual.transform.localScale;
                _activeSelf = _visual.activeSelf;
                _activeHierarchy = _visual.activeInHierarchy;
                _light = wrapper.PointLight;
                // The light must carry a VoxelPlayLight; TryReserveTemplateProjection checks this
                // before building any pin.
                _vpLight = _light.GetComponent<VoxelPlayLight>();
                _lightPosition = _light.transform.position;
                _lightRotation = _light.transform.rotation;
                _lightScale = _light.transform.localScale;
                _lightEnabled = _light.enabled;
                _color = _light.color;
                _intensity = _light.intensity;
                _range = _light.range;
                _vpEnabled = _vpLight.enabled;
                _virtual = _vpLight.virtualLight;
                _override = _vpLight.overrideWorldLighting;
                _vpColor = _vpLight.lightColor;
                _vpIntensity = _vpLight.lightIntensity;
                _vpRange = _vpLight.lightRange;
                _scattering = _vpLight.lightScattering;
            }

            /// <summary>
            /// True only when the id still maps to the same entry, view, visual and light objects,
            /// the VoxelPlayLight still points back at that light, and every captured value
            /// compares exactly equal, so any move, however small, fails it.
            /// </summary>
            internal bool IsCurrent( IxdeZaSurfaceAttachmentPresentation presenter )
            {
                return presenter._views.TryGetValue( _id, out Entry entry ) && ReferenceEquals( entry, _entry ) &&
                       ReferenceEquals( entry.View, _wrapper ) && ReferenceEquals( _wrapper.Visual, _visual ) &&
                       _visual != null && _visual.transform.position.Equals( _position ) &&
                       _visual.transform.rotation.Equals( _rotation ) && _visual.transform.localScale.Equals( _scale ) &&
                       _visual.activeSelf == _activeSelf && _visual.activeInHierarchy == _activeHierarchy &&
                       ReferenceEquals( _wrapper.PointLight, _light ) && _light != null && _vpLight != null &&
                       _light.GetComponent<VoxelPlayLight>() == _vpLight && ReferenceEquals( _vpLight.pointLight, _light ) &&
                       _light.transform.position.Equals( _lightPosition ) && _light.transform.rotation.Equals( _lightRotation ) &&
                       _light.transform.localScale.Equals( _lightScale ) && _light.enabled == _lightEnabled &&
                       _light.color.Equals( _color ) && _light.intensity.Equals( _intensity ) && _light.range.Equals( _range ) &&
                       _vpLight.enabled == _vpEnabled && _vpLight.virtualLight == _virtual &&
                       _vpLight.overrideWorldLighting == _override && _vpLight.lightColor.Equals( _vpColor ) &&
                       _vpLight.lightIntensity.Equals( _vpIntensity ) && _vpLight.lightRange.Equals( _vpRange ) &&
                       _vpLight.lightScattering.Equals( _scattering );
            }
        }


        /// <summary>
        /// Reserves the presentation for owner and pins each current view; refused for a null owner
        /// or metadata, once disposed, when already reserved, while Present or Dispose runs, or
        /// with more than MaximumViews views.
        /// </summary>
        internal bool TryReserveTemplateProjection(
            object owner,
            NativeStorageBudget.GrowingReservation metadata,
            out TemplateProjectionPin[] pins )
        {
            pins = null;
            if ( owner == null || metadata == null || _disposed || _templateOwner != null ||
                _templateExecutionDepth != 0 || _views.Count > MaximumViews )
            {
                return false;
            }
            int count = _views.Count;
            // Charges 256 plus 256 per view, so 3 views add 1024; checked arithmetic throws on
            // overflow instead of wrapping.
            metadata.Add( checked( 256L + 256L * count ) );
            
            var result = count == 0 ? Array.Empty<TemplateProjectionPin>() : new TemplateProjectionPin[count];
            int index = 0;
            foreach ( var row in _views )
            {
                var wrapper = row.Value?.View;
                // A view lacking a visual, point light or VoxelPlayLight fails the whole
                // reservation, leaving pins null and no owner recorded.
                if ( wrapper == null || wrapper.Visual == null || wrapper.PointLight == null ||
                    wrapper.PointLight.GetComponent<VoxelPlayLight>() == null )
                {
                    return false;
                }
                result[index++] = new TemplateProjectionPin( row.Key, row.Value, wrapper );
            }
            // The owner is recorded last, so a false return anywhere above leaves the presentation
            // unreserved.
            _templateThread = Thread.CurrentThread.ManagedThreadId;
            _templateFrame = Time.frameCount;
            _templateInvalidated = false;
            _templateOwner = owner;
            pins = result;
            return true;
        }

        /// <summary>
        /// Throws unless the current owner calls on the reserving thread and frame, outside Present
        /// and Dispose, with pins; a count change or a pin no longer current marks the reservation
        /// invalidated, so every later call throws until release.
        /// </summary>
        internal void RequireTemplateProjection( object owner, TemplateProjectionPin[] pins )
        {
            if ( !ReferenceEquals( owner, _templateOwner ) || owner == null || _templateInvalidated ||
                _templateThread != Thread.CurrentThread.ManagedThreadId ||
                _templateFrame != Time.frameCount || _templateExecutionDepth != 0 ||
                _disposed || pins == null )
            {
                throw new InvalidOperationException( "Template attachment presentation owner changed." );
            }
            // Pins only check the views they captured, so comparing counts first is what catches
            // an added view.
            if ( pins.Length != _views.Count )
            {
                _templateInvalidated = true;
                throw new InvalidOperationException( "Template attachment membership changed." );
            }
            foreach ( var expected in pins )
            {
                if ( !expected.IsCurrent( this ) )
                {
                    _templateInvalidated = true;
                    throw new InvalidOperationException( "Template attachment projection changed." );
                }
            }
        }

        /// <summary>
        /// Ignores a null or non-owning caller; the owner must release from the reserving thread,
        /// though the frame may differ.
        /// </summary>
        internal void ReleaseTemplateProjectionIfOwned( object owner )
        {
            if ( owner == null || !ReferenceEquals( owner, _templateOwner ) )
            {
                return;
            }
            if ( _templateThread != Thread.CurrentThread.ManagedThreadId )
            {
                throw new InvalidOperationException( "Template attachment presentation changed thread." );
            }
            _templateOwner = null;
            _templateThread = _templateFrame = 0;
            _templateInvalidated = false;
        }

        public IxdeZaSurfaceAttachmentPresentation( Transform parent,
            VoxelPlayEnvironment environment, FrozenContentRegistry content )
        {
            _parent = parent;
            _environment = environment;
            _content = content ?? throw new ArgumentNullException( nameof( content ) );
            _catalog = IxdeZaSurfaceAttachmentCatalog.Create( content );
            // Support that is not known is reported as unknown, so such attachments are omitted.
            _support = new VoxelPlay4AttachmentReadView( environment, _ => null );
        }

        public int Count => _views.Count;

        /// <summary>
        ///     The presented object of an attachment, or null when it is not shown.
        /// </summary>
        public GameObject GetVisual( EntityId id )
        {
            return _views.TryGetValue( id, out Entry entry ) ? entry.View.Visual : null;
        }

        public void Present( IReadOnlyList<SurfaceAttachmentObject> rows, Vector3 observer )
        {
            // While reserved, the whole call is skipped, so pinned views keep their state.
            if ( _templateOwner != null )
            {
                return;
            }
            // Raising the depth refuses any reservation attempt during the work; finally lowers it
            // even when PresentCore throws.
            _templateExecutionDepth++;
            try
            {
                PresentCore( rows, observer );
            }
            finally
            {
                _templateExecutionDepth--;
            }
        }

        private void PresentCore( IReadOnlyList<SurfaceAttachmentObject> rows, Vector3 observer )
        {
            if ( _disposed )
            {
                return;
            }
            // The disposed check comes first, so a disposed presenter ignores null rows as well.
            if ( rows == null )
            {
                throw new ArgumentNullException( nameof( rows ) );
            }

            int count = 0;
            for ( int i = 0; i < rows.Count; i++ )
            {
                var row = rows[i];
                // Skips a null row, an item with no catalog definition, a definition whose faces
                // lack bit 1 << Face (Face 2 needs flag 4), and a row with no anchor.
                if ( row == null || !_catalog.TryGet( row.ItemKey, out var definition ) ||
                    ( (int)definition.Faces & ( 1 << (int)row.Face ) ) == 0 ||
                    !VoxelPlay4SurfaceAttachmentView.TryGetAnchor( row, out var position ) )
                {
                    continue;
                }
                // Squared distance avoids a square root; a NaN distance is dropped, as is anything
                // beyond 48 units.
                float distance = ( position - observer ).sqrMagnitude;
                if ( float.IsNaN( distance ) || distance > VisibilityRange * VisibilityRange )
                {
                    continue;
                }
                var candidate = new Candidate { Row = row, Position = position, Distance = distance };
                // Once 32 are held, a row not ranked before the current last is dropped before its
                // pose and support are read; rows also drop when no pose is found, support is
                // unknown, or support lacks the row's face bit.
                if ( count == MaximumViews && Compare( candidate, _candidates[count - 1] ) >= 0 ||
                    !VoxelPlay4SurfaceAttachmentView.TryGetPose( _environment, row, out position, out var rotation ) ||
                    !_support.TryReadSupport( row.Support, out var support ) || ( (int)support & ( 1 << (int)row.Face ) ) == 0 )
                {
                    continue;
                }
                // Ranking keeps the anchor distance, while the view is placed at the pose
                // position.
                candidate.Position = position;
                candidate.Rotation = rotation;
                // Insertion sort: with a full buffer it starts at slot 31, so the farthest entry
                // is overwritten as later entries shift down to make room.
                int insertion = Math.Min( count, MaximumViews - 1 );
                while ( insertion > 0 && Compare( candidate, _candidates[insertion - 1] ) < 0 )
                {
                    _candidates[insertion] = _candidates[insertion - 1];
                    insertion--;
                }
                _candidates[insertion] = candidate;
                if ( count < MaximumViews )
                {
                    count++;
                }
            }

            // _seen first holds the chosen ids, so every view outside them is collected for
            // removal.
            _seen.Clear();
            for ( int i = 0; i < count; i++ )
            {
                _seen.Add( _candidates[i].Row.Id );
            }

            // Values are mutated while a dictionary is enumerated; remove afterwards.
            _removed.Clear();
            foreach ( var item in _views )
            {
                if ( !_seen.Contains( item.Key ) )
                {
                    _removed.Add( item.Key );
                }
            }
            foreach ( var id in _removed )
            {
                // The flame is stopped before the view is disposed and the entry dropped.
                StopFlame( _views[id] );
                _views[id].View.Dispose();
                _views.Remove( id );
            }

            // _seen is reused to skip a repeated id; since candidates are sorted, only its nearest
            // occurrence is shown.
            _seen.Clear();
            for ( int i = 0; i < count; i++ )
            {
                var candidate = _candidates[i];
                var row = candidate.Row;
                if ( !_seen.Add( row.Id ) )
                {
                    continue;
                }
                // An existing view is rebuilt when the row's item changed or its visual is null or
                // destroyed.
                if ( _views.TryGetValue( row.Id, out var entry ) &&
                    ( entry.Row.ItemKey != row.ItemKey || entry.View.Visual == null ) )
                {
                    StopFlame( entry );
                    entry.View.Dispose();
                    _views.Remove( row.Id );
                    entry = null;
                }
                if ( entry == null )
                {
                    // An item the palette cannot load leaves that id without a view on this call.
                    var item = IxdeZaItemPalette.LoadNativeItem( _content, row.ItemKey );
                    if ( item == null )
                    {
                        continue;
                    }
                    entry = new Entry { Row = row, View = new VoxelPlay4SurfaceAttachmentView( _parent, item ) };
                    _views.Add( row.Id, entry );
                }
                // The pose is set on every call, moved or not, and the flame is then kept in step
                // with it.
                entry.View.SetPose( candidate.Position, candidate.Rotation );
                KeepFlame( entry );
            }
            // Clearing the buffer drops the row references it held until the next call.
            Array.Clear( _candidates, 0, _candidates.Length );
        }

        /// <summary>
        /// Counts entries whose handle is valid; it does not ask the effect system whether each one
        /// is alive.
        /// </summary>
        public int FlameCount
        {
            get
            {
                int count = 0;
                foreach ( var entry in _views.Values )
                {
                    if ( entry.Flame.IsValid ) count++;
                }
                return count;
            }
        }

        /// <summary>
        /// Only the two torch items get a flame, red or plain; it sits at a child named TorchFire
        /// anywhere under the visual, else half a unit along the visual's up.
        /// </summary>
        private void KeepFlame( Entry entry )
        {
            // No flame effects in batch mode or while the effect system is disabled.
            bool red = entry.Row.ItemKey == RedTorchItem;
            if ( ( !red && entry.Row.ItemKey != TorchItem ) || Application.isBatchMode ||
                !VfxSystem.Enabled || entry.View.Visual == null )
            {
                return;
            }
            var visual = entry.View.Visual;
            var flameSocket = FindChild( visual.transform, "TorchFire" );
            var position = flameSocket != null
                ? flameSocket.position
                : visual.transform.position + visual.transform.up * 0.5f;
            // The shared effect system is fetched on the first flame; until then StopFlame only
            // resets handles.
            if ( _vfx == null )
            {
                _vfx = VfxSystem.Shared;
            }
            // A live flame within 0.01 units of the new position (0.0001 squared) is left alone;
            // otherwise it is stopped and played again there.
            if ( entry.Flame.IsValid && _vfx.IsAlive( entry.Flame ) &&
                ( entry.FlameAt - position ).sqrMagnitude < 0.0001f )
            {
                return;
            }
            StopFlame( entry );
            entry.Flame = _vfx.Play( red ? "torch_flame_red" : "torch_flame", position,
                Quaternion.identity );
            entry.FlameAt = position;
        }

        private void StopFlame( Entry entry )
        {
            if ( entry == null || !entry.Flame.IsValid )
            {
                return;
            }
            if ( _vfx != null )
            {
                _vfx.Stop( entry.Flame );
            }
            // The handle is reset to default whether or not an effect system was there to stop it.
            entry.Flame = default;
        }

        /// <summary>
        /// Depth-first search that checks the node itself first, so a root named TorchFire is
        /// returned.
        /// </summary>
        private static Transform FindChild( Transform root, string name )
        {
            if ( root.name == name )
            {
                return root;
            }
            for ( int index = 0; index < root.childCount; index++ )
            {
                var found = FindChild( root.GetChild( index ), name );
                if ( found != null )
                {
                    return found;
                }
            }
            return null;
        }

        /// <summary>
        /// Orders by squared distance with ties broken by id, so equal distances rank the same way
        /// on every call.
        /// </summary>
        private static int Compare( Candidate first, Candidate second )
        {
            int order = first.Distance.CompareTo( second.Distance );
            return order == 0 ? first.Row.Id.CompareTo( second.Row.Id ) : order;
        }

        /// <summary>
        /// Row is the row the view was created from and is not replaced on later calls, so item
        /// comparisons use the key at creation.
        /// </summary>
        private sealed class Entry
        {
            public SurfaceAttachmentObject Row;
            public VoxelPlay4SurfaceAttachmentView View;
            public VfxHandle Flame;
            public Vector3 FlameAt;
        }

        private struct Candidate
        {
            public SurfaceAttachmentObject Row;
            public Vector3 Position;
            public Quaternion Rotation;
            public float Distance;
        }

        /// <summary>
        /// Throws while reserved instead of tearing down pinned views; the depth is held during
        /// teardown as in Present.
        /// </summary>
        public void Dispose()
        {
            if ( _templateOwner != null )
            {
                throw new InvalidOperationException( "Template attachment presentation is reserved." );
            }
            _templateExecutionDepth++;
            try
            {
                DisposeCore();
            }
            finally
            {
                _templateExecutionDepth--;
            }
        }

        private void DisposeCore()
        {
            // A second call does nothing; each view's flame is stopped before the view itself is
            // disposed.
            if ( _disposed ) return;
            foreach ( var entry in _views.Values )
            {
                StopFlame( entry );
                entry.View.Dispose();
            }
            _views.Clear();
            _seen.Clear();
            _removed.Clear();
            Array.Clear( _candidates, 0, _candidates.Length );
            _disposed = true;
        }
    }
}
