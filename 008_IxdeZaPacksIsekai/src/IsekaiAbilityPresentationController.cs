/*
 * Turns ability presentation events into short-lived sphere visuals on a Unity component.
 * Initialize must run once before anything else: it validates recipes against the frozen content
 * registry, keys them by resolved effect handle, builds one shared material and pre-fills a view
 * pool. TryPresent matches each event to its recipe and resolves a world origin through the
 * supplied callback. It then checks the event against the recipe's visual kind, and either hands
 * it to ExternalVisual or rents a pooled view and records it as active. AdvancePresentation,
 * driven from Update with unscaled time, moves and rescales active views and returns expired ones
 * to the pool.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Simulation;

namespace IxdeZa.Packs.Isekai
{
    [DisallowMultipleComponent]
    public sealed class IsekaiAbilityPresentationController : MonoBehaviour
    {
        /// <summary>
        /// Default number of views Initialize builds up front so early events need not create
        /// objects.
        /// </summary>
        private const int DefaultInitialPoolSize = 4;
        /// <summary>
        /// Default cap on the total number of views ever created; once this many exist and none are
        /// pooled, RentView returns null.
        /// </summary>
        private const int DefaultMaximumPoolSize = 32;

        /// <summary>
        /// Recipes keyed by the content handle their effect key resolves to; filled only during
        /// Initialize and read by TryPresent.
        /// </summary>
        private readonly Dictionary<ContentHandle, IsekaiAbilityPresentationRecipe> _recipes =
            new Dictionary<ContentHandle, IsekaiAbilityPresentationRecipe>();
        /// <summary>
        /// Inactive views ready for reuse; expired visuals are pushed back here rather than
        /// destroyed.
        /// </summary>
        private readonly Stack<VisualView> _pool = new Stack<VisualView>();
        /// <summary>
        /// Visuals currently on screen; AdvancePresentation updates these entries in place and
        /// removes the expired ones.
        /// </summary>
        private readonly List<ActiveVisual> _active = new List<ActiveVisual>(32);

        /// <summary>
        /// Maps an entity to its world position, or null when it cannot be located, in which case
        /// TryPresent rejects the event.
        /// </summary>
        private Func<EntityId, Vector3?> _resolveOrigin;
        private Material _sharedMaterial;
        private uint _ticksPerSecond;
        private int _maximumPoolSize;
        /// <summary>
        /// Counts every view built, whether pooled or active, and is the figure RentView compares
        /// against the maximum pool size.
        /// </summary>
        private int _createdVisualCount;

        /// <summary>
        /// Optional hook tried after an event passes every check; returning true counts the event
        /// as presented and skips the built-in pooled visual.
        /// </summary>
        public Func<IsekaiAbilityPresentationEvent, bool> ExternalVisual { get; set; }
        public bool IsInitialized { get; private set; }
        public int RecipeCount => _recipes.Count;
        public int ActiveVisualCount => _active.Count;
        public int PooledVisualCount => _pool.Count;
        public int CreatedVisualCount => _createdVisualCount;
        /// <summary>
        /// Running tallies; an unresolved origin increments both UnresolvedOriginCount and
        /// RejectedEventCount, so rejections include unresolved origins.
        /// </summary>
        public ulong PresentedEventCount { get; private set; }
        public ulong RejectedEventCount { get; private set; }
        public ulong UnresolvedOriginCount { get; private set; }

        /// <summary>
        /// Throws on a second call, on null arguments, on a zero tick rate, on bad pool sizes, on
        /// any invalid or duplicate recipe, and on an empty recipe set.
        /// </summary>
        public void Initialize(
            FrozenContentRegistry content,
            IEnumerable<IsekaiAbilityPresentationRecipe> recipes,
            uint ticksPerSecond,
            Func<EntityId, Vector3?> resolveOrigin,
            int initialPoolSize = DefaultInitialPoolSize,
            int maximumPoolSize = DefaultMaximumPoolSize)
        {
            if (IsInitialized)
            {
                throw new InvalidOperationException("Isekai ability presentation is already initialized.");
            }

            if (content == null)
            {
                throw new ArgumentNullException(nameof(content));
            }

            if (recipes == null)
            {
                throw new ArgumentNullException(nameof(recipes));
            }

            if (ticksPerSecond == 0)
            {
                throw new ArgumentOutOfRangeException(nameof(ticksPerSecond));
            }

            _resolveOrigin = resolveOrigin ?? throw new ArgumentNullException(nameof(resolveOrigin));

            if (initialPoolSize < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(initialPoolSize));
            }

            // For example, initial 4 with maximum 32 passes, while initial 40 with maximum 32
            // throws because the pool would start above its own cap.
            if (maximumPoolSize <= 0 || initialPoolSize > maximumPoolSize)
            {
                throw new ArgumentOutOfRangeException(nameof(maximumPoolSize));
            }

            foreach (var recipe in recipes)
            {
                if (recipe == null)
                {
                    throw new ArgumentException("Presentation recipe collection contains null.", nameof(recipes));
                }

                // Validate re-runs the recipe's Configure checks on its serialized fields, so bad
                // inspector data fails here instead of at presentation time.
                recipe.Validate();
                var handle = content.Resolve(recipe.EffectKey);
                // Only keys declared as ability effects are accepted, because presentation events
                // are matched to recipes by effect handle.
                if (content.GetDeclaration(handle).Kind != ContentKind.AbilityEffect)
                {
                    throw new InvalidOperationException(
                        $"Presentation recipe does not resolve to an ability effect: {recipe.EffectKey}.");
                }

                // Two recipes resolving to the same handle is an error, so each effect maps to
                // exactly one recipe.
                if (!_recipes.TryAdd(handle, recipe))
                {
                    throw new InvalidOperationException(
                        $"Duplicate presentation recipe for effect {recipe.EffectKey}.");
                }
            }

            if (_recipes.Count == 0)
            {
                throw new InvalidOperationException("At least one ability presentation recipe is required.");
            }

            _ticksPerSecond = ticksPerSecond;
            _maximumPoolSize = maximumPoolSize;
            // The material must exist before CreateView runs, because each new view's renderer and
            // trail are given it.
            _sharedMaterial = CreateSharedMaterial();
            for (var index = 0; index < initialPoolSize; index++)
            {
                _pool.Push(CreateView());
            }

            // Set last, so TryPresent keeps throwing and AdvancePresentation keeps doing nothing
            // until setup has fully succeeded.
            IsInitialized = true;
        }

        public bool TryPresent(IsekaiAbilityPresentationEvent presentationEvent)
        {
            if (!IsInitialized)
            {
                throw new InvalidOperationException("Isekai ability presentation is not initialized.");
            }

            // Rejected when no recipe matches the effect handle or the matching recipe was
            // authored for a different effect family.
            if (!_recipes.TryGetValue(presentationEvent.Effect, out var recipe) ||
                recipe.ExpectedFamily != presentationEvent.Family)
            {
                RejectedEventCount++;
                return false;
            }

            // Heal and restore effects appear at the affected entity when it is valid, falling
            // back to the caster; every other family appears at the caster.
            var positionEntity = presentationEvent.Family is AbilityEffectFamily.HealHealth or
                AbilityEffectFamily.HealMana or
                AbilityEffectFamily.RestoreStamina
                ? presentationEvent.AffectedEntity.IsValid
                    ? presentationEvent.AffectedEntity
                    : presentationEvent.SourceActor
                : presentationEvent.SourceActor;
            var sourcePosition = _resolveOrigin(positionEntity);
            // A null or non-finite origin is counted both as unresolved and as rejected.
            if (!sourcePosition.HasValue || !IsFinite(sourcePosition.Value))
            {
                UnresolvedOriginCount++;
                RejectedEventCount++;
                return false;
            }

            var direction = Vector3.zero;
            var velocity = Vector3.zero;
            switch (recipe.VisualKind)
            {
                case IsekaiAbilityVisualKind.Projectile:
                    // A projectile needs a damage event aimed along a vector, with a positive
                    // magnitude and a nonzero duration; any other combination is rejected.
                    if (presentationEvent.Family != AbilityEffectFamily.Damage ||
                        presentationEvent.Target.Mode != AbilityTargetMode.Vector ||
                        presentationEvent.Magnitude <= 0 ||
                        presentationEvent.DurationTicks == 0)
                    {
                        RejectedEventCount++;
                        return false;
                    }

                    var authoritativeDirection = presentationEvent.Target.Vector;
                    direction = new Vector3(
                        (float)authoritativeDirection.X,
                        (float)authoritativeDirection.Y,
                        (float)authoritativeDirection.Z);
                    // A zero or near-zero vector has no usable direction and cannot be normalized,
                    // so the event is rejected.
                    if (!IsFinite(direction) || direction.sqrMagnitude <= Mathf.Epsilon)
                    {
                        RejectedEventCount++;
                        return false;
                    }
                    direction.Normalize();
                    // Speed is the magnitude divided by 1000; for example, magnitude 5000 aimed
                    // along +X gives a velocity of (5, 0, 0) units per second.
                    velocity = direction * (presentationEvent.Magnitude / 1000f);
                    break;
                case IsekaiAbilityVisualKind.Pulse:
                    if (presentationEvent.Family != AbilityEffectFamily.HealHealth &&
                        presentationEvent.Family != AbilityEffectFamily.HealMana &&
                        presentationEvent.Family != AbilityEffectFamily.RestoreStamina)
                    {
                        RejectedEventCount++;
                        return false;
                    }
                    // Pulses keep a zero velocity; the downward direction only moves the spawn
                    // point SpawnOffset units below the origin.
                    direction = Vector3.down;
                    break;
                // Any visual kind without a case here is rejected.
                default:
                    RejectedEventCount++;
                    return false;
            }

            // The external hook runs only after all validation, so it never receives an event the
            // built-in path would have rejected.
            if (ExternalVisual != null && ExternalVisual(presentationEvent))
            {
                PresentedEventCount++;
                return true;
            }

            // A null view means the pool is empty and the creation cap has been reached, so the
            // event is dropped and counted as rejected.
            var view = RentView();
            if (view == null)
            {
                RejectedEventCount++;
                return false;
            }

            // Lifetime is the larger of the recipe minimum and the scaled authoritative duration;
            // for example, 30 ticks at 20 ticks per second with scale 1 gives 1.5 s, and a 0.2 s
            // minimum applies only when that product is smaller.
            var durationSecs = (float)presentationEvent.DurationTicks / _ticksPerSecond;
            var lifetime = Mathf.Max(
                recipe.MinimumLifetimeSeconds,
                durationSecs * recipe.AuthoredLifetimeScale);
            view.Transform.position = sourcePosition.Value + direction * recipe.SpawnOffset;
            view.Transform.localScale = Vector3.one * recipe.StartScale;
            ApplyRecipe(view, recipe);
            // The view is activated only after its position, scale and recipe are applied, and the
            // trail is then cleared so it does not streak from the view's previous position.
            view.GameObject.SetActive(true);
            if (view.Trail.enabled)
            {
                view.Trail.Clear();
            }

            _active.Add(new ActiveVisual
            {
                View = view,
                Recipe = recipe,
                Velocity = velocity,
                Elapsed = 0f,
                Lifetime = lifetime
            });
            PresentedEventCount++;
            return true;
        }

        /// <summary>
        /// Does nothing before Initialize or for a zero step; a negative, NaN or infinite step
        /// throws.
        /// </summary>
        public void AdvancePresentation(float deltaSeconds)
        {
            if (!IsInitialized || deltaSeconds == 0f)
            {
                return;
            }

            if (!IsFinite(deltaSeconds) || deltaSeconds < 0f)
            {
                throw new ArgumentOutOfRangeException(nameof(deltaSeconds));
            }

            // Iterates backwards so that RemoveAt only shifts entries that have already been
            // visited.
            for (var index = _active.Count - 1; index >= 0; index--)
            {
                var active = _active[index];
                active.Elapsed += deltaSeconds;
                active.View.Transform.position += active.Velocity * deltaSeconds;
                // Progress runs from 0 to 1 over the lifetime and never divides by zero, since
                // recipes require a positive minimum lifetime; with start 0.25, end 0.5 and a 1 s
                // lifetime, 0.5 s in gives scale 0.375.
                var progress = Mathf.Clamp01(active.Elapsed / active.Lifetime);
                var scale = Mathf.Lerp(active.Recipe.StartScale, active.Recipe.EndScale, progress);
                active.View.Transform.localScale = Vector3.one * scale;

                if (active.Elapsed >= active.Lifetime)
                {
                    _active.RemoveAt(index);
                    ReturnView(active.View);
                    continue;
                }

                // ActiveVisual is a struct, so the updated copy must be written back to the list
                // or Elapsed would never advance.
                _active[index] = active;
            }
        }

        /// <summary>
        /// Indexes follow the active list, so they shift as visuals expire; scale is read from the
        /// x axis because scaling is always uniform.
        /// </summary>
        public bool TryGetActiveVisual(int index, out Vector3 position, out float scale)
        {
            if (index < 0 || index >= _active.Count)
            {
                position = default;
                scale = 0f;
                return false;
            }

            position = _active[index].View.Transform.position;
            scale = _active[index].View.Transform.localScale.x;
            return true;
        }

        private void Update()
        {
            // Unscaled time keeps visuals animating even when Time.timeScale is changed or set to
            // zero.
            AdvancePresentation(Time.unscaledDeltaTime);
        }

        private VisualView RentView()
        {
            if (_pool.Count > 0)
            {
                return _pool.Pop();
            }

            // A fresh view is created only while the total created stays below the cap, and views
            // currently in use count toward that total.
            return _createdVisualCount < _maximumPoolSize ? CreateView() : null;
        }

        private void ReturnView(VisualView view)
        {
            // The trail is cleared and the object deactivated before pooling, so a returned view
            // stays hidden until its next rent.
            view.Trail.Clear();
            view.GameObject.SetActive(false);
            _pool.Push(view);
        }

        private VisualView CreateView()
        {
            var visual = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            visual.name = "Pooled Ability Visual " + (_createdVisualCount + 1).ToString();
            visual.layer = 2;
            visual.transform.SetParent(transform, false);
            visual.SetActive(false);

            // The primitive's collider is removed so the visual takes no part in physics.
            var collider = visual.GetComponent<Collider>();
            if (collider != null)
            {
                Destroy(collider);
            }

            var renderer = visual.GetComponent<Renderer>();
            renderer.sharedMaterial = _sharedMaterial;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;

            // The trail starts disabled; ApplyRecipe enables it for each rent according to the
            // recipe.
            var trail = visual.AddComponent<TrailRenderer>();
            trail.sharedMaterial = _sharedMaterial;
            trail.autodestruct = false;
            trail.emitting = true;
            trail.enabled = false;

            _createdVisualCount++;
            // Each view keeps its own property block, so per-recipe colours don't need separate
            // material instances.
            return new VisualView
            {
                GameObject = visual,
                Transform = visual.transform,
                Renderer = renderer,
                Trail = trail,
                Properties = new MaterialPropertyBlock()
            };
        }

        private static void ApplyRecipe(VisualView view, IsekaiAbilityPresentationRecipe recipe)
        {
            // The colour is written under three shader property names so that whichever shader
            // CreateSharedMaterial found can pick it up; emission is the colour scaled by 1.5.
            view.Properties.Clear();
            view.Properties.SetColor(ColorProperty, recipe.Color);
            view.Properties.SetColor(BaseColorProperty, recipe.Color);
            view.Properties.SetColor(EmissionColorProperty, recipe.Color * 1.5f);
            view.Renderer.SetPropertyBlock(view.Properties);
            // The trail width tapers from 0.7 of the start scale to zero, and its colour fades
            // from the recipe colour to fully transparent.
            view.Trail.enabled = recipe.UseTrail;
            view.Trail.time = recipe.TrailTime;
            view.Trail.startWidth = recipe.StartScale * 0.7f;
            view.Trail.endWidth = 0f;
            view.Trail.startColor = recipe.Color;
            view.Trail.endColor = new Color(recipe.Color.r, recipe.Color.g, recipe.Color.b, 0f);
        }

        private static Material CreateSharedMaterial()
        {
            // Shaders are tried in order and the first one found is used; if none is found,
            // Initialize fails.
            var shader = Shader.Find("Voxel Play/Models/VertexLit") ??
                Shader.Find("Universal Render Pipeline/Unlit") ??
                Shader.Find("Unlit/Color");
            if (shader == null)
            {
                throw new InvalidOperationException("No supported ability presentation shader is available.");
            }

            // DontSave keeps this runtime-only material out of saved scenes, and OnDestroy
            // destroys it explicitly.
            return new Material(shader)
            {
                name = "Isekai Ability Presentation (Runtime)",
                hideFlags = HideFlags.DontSave
            };
        }

        private void OnDestroy()
        {
            if (_sharedMaterial != null)
            {
                Destroy(_sharedMaterial);
            }
        }

        /// <summary>
        /// Rejects NaN and both infinities.
        /// </summary>
        private static bool IsFinite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        private static bool IsFinite(Vector3 value)
        {
            return IsFinite(value.x) && IsFinite(value.y) && IsFinite(value.z);
        }

        private static readonly int ColorProperty = Shader.PropertyToID("_Color");
        private static readonly int BaseColorProperty = Shader.PropertyToID("_BaseColor");
        private static readonly int EmissionColorProperty = Shader.PropertyToID("_EmissionColor");

        /// <summary>
        /// Cached references to one pooled object's components, created once by CreateView and
        /// reused on every rent.
        /// </summary>
        private sealed class VisualView
        {
            public GameObject GameObject;
            public Transform Transform;
            public Renderer Renderer;
            public TrailRenderer Trail;
            public MaterialPropertyBlock Properties;
        }

        /// <summary>
        /// Animation state for one shown visual, stored by value in the active list.
        /// </summary>
        private struct ActiveVisual
        {
            public VisualView View;
            public IsekaiAbilityPresentationRecipe Recipe;
            public Vector3 Velocity;
            public float Elapsed;
            public float Lifetime;
        }
    }
}
