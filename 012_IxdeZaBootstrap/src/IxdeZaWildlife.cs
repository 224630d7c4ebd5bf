using System;
using System.Collections.Generic;
using UnityEngine;
using IxdeZa.Core.Simulation;
using IxdeZa.Packs.Isekai.Runtime;
using IxdeZa.Vfx;

namespace IxdeZa.Bootstrap
{
    /// <summary>
    /// The creatures around the player, placed on the voxel ground. They wander,
    /// graze, flee and hunt with their own animation clips.
    ///
    /// A creature's prefab is the pack's "Character" object with its "Visual" rig.
    /// The ones near the player think in main-thread chunks; hunters think every
    /// frame.
    /// </summary>
    public sealed class IxdeZaWildlife : MonoBehaviour
    {
        public readonly struct Column
        {
            public Column(string biome, bool water, float ground, float waterTop)
            {
                Biome = biome;
                Water = water;
                Ground = ground;
                WaterTop = waterTop;
            }

            public string Biome { get; }
            public bool Water { get; }
            public float Ground { get; }
            public float WaterTop { get; }
        }

        private const string Idle = "clip_idle";
        private const string Walk = "clip_walk";
        private const string Run = "clip_run";
        private const string Eat = "clip_eat";
        private const string Hurt = "clip_hurt";
        private const string Death = "clip_death";

        private readonly Dictionary<IsekaiWildlife.Species, GameObject> _prefabs = new Dictionary<IsekaiWildlife.Species, GameObject>();
        private readonly List<Animal> _animals = new List<Animal>();
        private Func<string, bool, List<IsekaiWildlife.Species>> _kinds = IsekaiWildlife.LivingIn;
        public string LastBiome { get; private set; } = string.Empty;
        public bool Spawning { get; set; } = true;
        public int MaxAround { get; set; } = 9;
        public float SpawnMin { get; set; } = 14f;

        private static readonly int SpeedParameter = Animator.StringToHash("Speed");
        private static readonly int BaseColor = Shader.PropertyToID("_BaseColor");
        private static readonly Color PawDust = new Color(0.62f, 0.5f, 0.36f, 1f);
        private static readonly Color HowlBreath = new Color(0.85f, 0.88f, 0.95f, 1f);
        private static readonly Color CasterTint = new Color(0.62f, 0.28f, 1f, 1f);
        private static readonly Color SpikeTint = new Color(0.85f, 0.42f, 0.95f, 1f);

        private Func<Vector3> _player;
        private Func<float, float, Column?> _column;
        private Func<Vector3, float?> _ground;
        private Func<Vector3, bool> _quiet;
        private Func<Vector3, float> _light;
        private Action<IsekaiWildlife.Species, Vector3> _fallen;
        private readonly Dictionary<string, GameObject> _standIns = new Dictionary<string, GameObject>();
        private VoxelPlay.VoxelPlayEnvironment _environment;
        private System.Random _random;
        private float _spawnClock;
        private float _lightClock;
        private int _spawnedCount;
        private readonly List<Spikes> _spikes = new List<Spikes>();
        private readonly List<Bolt> _bolts = new List<Bolt>();

        /// <summary>How long laying takes, in seconds.</summary>
        public const float LayingSeconds = 40f;

        public const int PointsPerHit = 3;

        public IReadOnlyList<Animal> Animals => _animals;
        public Action<IsekaiWildlife.Species, Vector3> Laid { get; set; }
        public int Fallen { get; private set; }
        public int Bites { get; private set; }

        /// <summary>
        /// Whether the wild may hunt the player now. Unset means always.
        /// </summary>
        public Func<bool> MayHunt { get; set; }

        /// <summary>True when the hit connected. The wildlife just bites - it knows
        /// nothing about who or what it bit.</summary>
        public Func<IsekaiWildlife.Species, Vector3, bool> Bitten { get; set; }

        /// <summary>
        /// Who the game is being played as. The hunters follow it.
        /// </summary>
        public Transform Quarry { get; set; }

        /// <summary>
        /// Given a monster that hates someone else - a dragon with its eye on a
        /// farm animal - naming that one. May be null while following the player.
        /// </summary>
        public Func<Animal, Transform> FindRival { get; set; }

        /// <summary>
        /// A bite at something that isn't the player - a dragon with its eye on a
        /// farm animal. True when it landed.
        /// </summary>
        public Func<IsekaiWildlife.Species, Transform, Vector3, bool> RivalBitten { get; set; }
        public Action<IsekaiWildlife.Species, Vector3, bool> SpellLanded { get; set; }

        /// <summary>
        /// A monster winding up after it has spotted its prey - the telegraph
        /// before the hunt comes.
        /// </summary>
        public Action<IsekaiWildlife.Species, Vector3> Warned { get; set; }

        public static IxdeZaWildlife Create(
            Transform parent,
            Func<Vector3> player,
            Func<float, float, Column?> column,
            Func<Vector3, float?> ground,
            Func<Vector3, bool> quiet,
            Func<Vector3, float> light,
            Action<IsekaiWildlife.Species, Vector3> fallen,
            int seed,
            VoxelPlay.VoxelPlayEnvironment environment = null,
            Func<string, bool, List<IsekaiWildlife.Species>> kinds = null)
        {
            GameObject holder = new GameObject("IxdeZa Wildlife");
            holder.transform.SetParent(parent, false);
            IxdeZaWildlife wildlife = holder.AddComponent<IxdeZaWildlife>();
            wildlife._player = player;
            wildlife._column = column;
            wildlife._ground = ground;
            wildlife._quiet = quiet;
            wildlife._light = light;
            wildlife._fallen = fallen;
            wildlife._environment = environment;
            wildlife._random = new System.Random(seed);
            if (kinds != null)
            {
                wildlife._kinds = kinds;
            }
            return wildlife;
        }

        // ------------------------------------------------------------------
        // Loading - the animal's prefab is the pack's Character object that
        // holds its Visual rig.
        // ------------------------------------------------------------------

        public static GameObject LoadPrefab(IsekaiWildlife.Species species)
        {
            return species == null ? null : LoadPrefab(species.Model);
        }

        public static GameObject LoadPrefab(string model)
        {
            if (string.IsNullOrEmpty(model))
            {
                return null;
            }
            foreach (GameObject prefab in Resources.LoadAll<GameObject>("IsekaiCreatures/" + model))
            {
                if (prefab.name == "Character" && prefab.transform.Find("Visual") != null)
                {
                    return prefab;
                }
            }
            return null;
        }

        private void Update()
        {
            // dt is capped at 0.1 s so a stalled frame cannot move bolts or bodies far in one
            // step. For example, a 0.5 s hitch moves a bolt 2.2 m, not 11.
            float dt = Mathf.Min(Time.deltaTime, 0.1f);
            // Bolts and spikes are serviced before the animals and are not tied to their caster,
            // so a spell in flight still lands after the caster dies or despawns.
            ServiceBolts(dt);
            ServiceSpikes();
            Vector3 player = _player != null ? _player() : transform.position;

            bool relight = (_lightClock -= dt) <= 0f;
            if (relight)
            {
                _lightClock = 0.5f;
            }

            // The loop walks backwards because Remove deletes by index.
            for (int i = _animals.Count - 1; i >= 0; i--)
            {
                Animal animal = _animals[i];
                if (animal.Root == null)
                {
                    _animals.RemoveAt(i);
                    continue;
                }

                // Shade follows the cave ceiling - twice a second is plenty for a
                // condition that changes with walking.
                if (relight)
                {
                    Relight(animal);
                }

                // A body stays listed for its death clock so the death clip can play. Until then
                // it still counts in WildCount and AliveOrFalling.
                if (animal.Dead)
                {
                    if ((animal.DeathClock -= dt) <= 0f)
                    {
                        Remove(i);
                    }
                    continue;
                }
                // Poise recovers before the despawn and leased checks, so it recovers for every
                // living body.
                animal.Poise.Tick(dt);

                // Too far away - despawn and let the nearby ring refill.
                Vector3 gap = animal.Root.position - player;
                gap.y = 0f;
                // The distance is measured across the ground only. Spawns fall 14 to 34 m out and
                // despawns happen past 60 m, so a new arrival is not removed at once. Tame and
                // leased animals never despawn by distance.
                if (!animal.Tame && !animal.Driven && gap.magnitude > 60f)
                {
                    Remove(i);
                    continue;
                }

                // Laying finished: -1 marks it spent, and the egg is dropped
                // behind the animal.
                if (animal.Laying > 0f && (animal.Laying -= dt) <= 0f)
                {
                    animal.Laying = -1f;
                    animal.EatClock = 2f;
                    animal.Wait = Mathf.Max(animal.Wait, 2f);
                    Laid?.Invoke(animal.Species, animal.Root.position + animal.Root.forward * -0.3f + Vector3.up * 0.2f);
                }

                // Detail culling runs before the leased and chunk checks, so every
                // living animal gets it.
                animal.Detail.Apply(animal.Root.gameObject, animal.Root.position);

                // A leased animal is moved by whoever leased it.
                if (animal.Driven)
                {
                    continue;
                }

                // Only the ones whose chunk is due think this frame, in bounded
                // main-thread chunks. A hunt never waits for its chunk - it would
                // freeze on its quarry's trail whenever the chunk was not due.
                if (!animal.Hunting)
                {
                    if (IxdeZaSimulationChunks.DueNow(animal.Root.position, animal.SimulationPhase, ref animal.SimulationCarry, dt, out float elapsed))
                    {
                        // elapsed is the time since this animal last thought, capped at 0.5 s. For
                        // example, 1.4 s owed moves it as 0.5 s.
                        Move(animal, player, Mathf.Min(elapsed, 0.5f));
                    }
                }
                else
                {
                    // The owed time is cleared so that a hunt ending does not leave a backlog for
                    // the chunk.
                    animal.SimulationCarry = 0f;
                    Move(animal, player, dt);
                }
            }

            // There is one spawn attempt every 1.2 s, and it may place nothing.
            if (Spawning && (_spawnClock -= dt) <= 0f)
            {
                _spawnClock = 1.2f;
                if (WildCount < MaxAround)
                {
                    TrySpawnAround(player);
                }
            }
        }

        /// <summary>
        /// The materials are per-body copies made in SpawnFrom, so they are destroyed here along
        /// with the body.
        /// </summary>
        private void Remove(int index)
        {
            Animal animal = _animals[index];
            foreach (Material material in animal.Materials)
            {
                if (material != null)
                {
                    Destroy(material);
                }
            }
            if (animal.Root != null)
            {
                Destroy(animal.Root.gameObject);
            }
            _animals.RemoveAt(index);
        }

        /// <summary>
        /// The bodies are children of this object and go with it. Only the material copies need
        /// destroying by hand.
        /// </summary>
        private void OnDestroy()
        {
            foreach (Animal animal in _animals)
            {
                foreach (Material material in animal.Materials)
                {
                    if (material != null)
                    {
                        Destroy(material);
                    }
                }
            }
        }

        /// <summary>Dark under a leafy canopy, full noon, dark in a cave.</summary>
        private void Relight(Animal animal)
        {
            if (_light == null)
            {
                return;
            }
            float light = _light(animal.Root.position + Vector3.up);
            // A negative light means no reading, and the tint stays as it was.
            if (light < 0f)
            {
                return;
            }
            // The light is never below 0.12, so a body in a cave stays faintly visible. Changes
            // under 0.01 are skipped to spare the SetColor calls.
            light = Mathf.Clamp(light, 0.12f, 1f);
            if (Mathf.Abs(light - animal.Light) < 0.01f)
            {
                return;
            }
            animal.Light = light;
            // The base colour becomes grey at the light level. For example, 0.5 gives (0.5, 0.5,
            // 0.5, 1), and full light gives white.
            Color tint = new Color(light, light, light, 1f);
            foreach (Material material in animal.Materials)
            {
                if (material.HasProperty(BaseColor))
                {
                    material.SetColor(BaseColor, tint);
                }
            }
        }

        private void TrySpawnAround(Vector3 player)
        {
            // Somewhere just outside the visual range, in any direction.
            double angle = _random.NextDouble() * Math.PI * 2.0;
            // The distance is uniform between SpawnMin and max(SpawnMin, 34). With the default of
            // 14 that is 14 to 34 m. A SpawnMin above 34 always uses SpawnMin.
            float radius = Mathf.Lerp(SpawnMin, Mathf.Max(SpawnMin, 34f), (float)_random.NextDouble());
            float x = player.x + (float)Math.Cos(angle) * radius;
            float z = player.z + (float)Math.Sin(angle) * radius;

            Column? column = _column?.Invoke(x, z);
            if (column == null)
            {
                return;
            }

            Column here = column.Value;
            // LastBiome is set even when the checks below then stop the spawn.
            LastBiome = here.Biome ?? string.Empty;
            // In water the spawn point is 0.75 m below the surface.
            Vector3 at = new Vector3(x, here.Water ? here.WaterTop - 0.75f : here.Ground, z);
            if (_quiet != null && _quiet(at))
            {
                return;
            }
            // Water shallower than 1.2 m gets no spawn.
            if (here.Water && here.WaterTop - here.Ground < 1.2f)
            {
                return;
            }

            IsekaiWildlife.Species species = IsekaiWildlife.Pick(_kinds(here.Biome, here.Water), _random.NextDouble());
            if (species == null)
            {
                return;
            }

            // A few of the same on the screen at once is enough.
            int same = 0;
            foreach (Animal animal in _animals)
            {
                if (animal.Species == species && !animal.Dead)
                {
                    same++;
                }
            }
            // Tame members of the species count toward these three as well.
            if (same >= 3)
            {
                return;
            }

            int herd = HerdSize(species.Body);
            Animal leader = null;
            // Each member counts toward MaxAround as soon as it spawns, so a herd can come out
            // short.
            for (int i = 0; i < herd && WildCount < MaxAround; i++)
            {
                // Some members of a herd are the other build, not the same animal.
                IsekaiWildlife.Species kind = i > 0 && species.Mate != null ? species.Mate : species;
                // The first member stands on the spot. Member i is placed within 1.5·i m on each
                // axis. For example, the third member (i = 2) can be up to 3 m off on x and on z.
                Animal spawned = Spawn(kind, at + new Vector3(((float)_random.NextDouble() * 2f - 1f), 0f, ((float)_random.NextDouble() * 2f - 1f)) * i * 1.5f);
                if (spawned == null)
                {
                    continue;
                }
                // If the first member fails to spawn, the next one that succeeds leads.
                if (leader == null)
                {
                    leader = spawned;
                }
                else
                {
                    spawned.Leader = leader;
                }
            }
        }

        /// <summary>
        /// How many are out together - the first leads, the rest follow it.
        /// </summary>
        public static int HerdSize(IsekaiWildlife.Body body)
        {
            return body switch
            {
                IsekaiWildlife.Body.Canine => 3,
                IsekaiWildlife.Body.Ram => 3,
                IsekaiWildlife.Body.StagDeer => 3,
                IsekaiWildlife.Body.SeaPredator => 3,
                IsekaiWildlife.Body.CloudHorse => 2,
                IsekaiWildlife.Body.Bovine => 2,
                IsekaiWildlife.Body.Fish => 2,
                _ => 1,
            };
        }

        /// <summary>
        /// Dead wild bodies still falling take up a slot here.
        /// </summary>
        private int WildCount
        {
            get
            {
                int wild = 0;
                foreach (Animal animal in _animals)
                {
                    if (!animal.Tame && !animal.Driven)
                    {
                        wild++;
                    }
                }
                return wild;
            }
        }

        /// <summary>
        /// This includes tame, leased and dead-but-falling bodies.
        /// </summary>
        public int AliveOrFalling => _animals.Count;

        public int TameAlive(IsekaiWildlife.Species species)
        {
            int count = 0;
            foreach (Animal animal in _animals)
            {
                if (animal.Tame && !animal.Dead && animal.Species == species)
                {
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// Put a tame animal down - it keeps to the ring of the given range around
        /// its home.
        /// </summary>
        public Animal SpawnTame(IsekaiWildlife.Species species, Vector3 home, float range, Vector3 at)
        {
            Animal animal = Spawn(species, at);
            if (animal == null)
            {
                return null;
            }
            animal.Tame = true;
            animal.Home = home;
            animal.Range = Mathf.Max(1f, range);
            // Target starts at the spawn point, so a body with no walker arrives at once and picks
            // a spot in its yard.
            animal.Target = at;
            return animal;
        }

        public Animal Spawn(IsekaiWildlife.Species species, Vector3 at)
        {
            if (!_prefabs.TryGetValue(species, out GameObject prefab))
            {
                prefab = LoadPrefab(species);
                // A null is cached too, so a missing model is looked up and warned about once per
                // species.
                _prefabs[species] = prefab;
                if (prefab == null)
                {
                    Debug.LogWarning("IXDEZA_WILDLIFE missing model " + species.Model);
                }
            }
            return prefab == null ? null : SpawnFrom(species, at, prefab, species.Scale);
        }

        /// <summary>
        /// A beast whose model isn't in the pack yet stands in with the given
        /// relative that is: a missing model is a visible default, never an
        /// invisible spawn. Once the pack has a real one the species spawns as
        /// itself and this path is not taken.
        /// </summary>
        public Animal Spawn(IsekaiWildlife.Species species, Vector3 at, string standIn, float standInScale)
        {
            if (!_prefabs.TryGetValue(species, out GameObject prefab))
            {
                prefab = LoadPrefab(species);
                // The miss is cached here before Spawn runs, so on this path Spawn's own warning
                // does not log.
                _prefabs[species] = prefab;
            }
            if (prefab != null || string.IsNullOrEmpty(standIn))
            {
                return Spawn(species, at);
            }
            if (!_standIns.TryGetValue(standIn, out GameObject model))
            {
                model = LoadPrefab(standIn);
                _standIns[standIn] = model;
                Debug.LogWarning("IXDEZA_WILDLIFE model " + species.Model + " not imported yet: stand-in " + standIn + (model == null ? " (missing too)" : string.Empty));
            }
            return model == null ? null : SpawnFrom(species, at, model, standInScale);
        }

        private Animal SpawnFrom(IsekaiWildlife.Species species, Vector3 at, GameObject prefab, float scale)
        {
            Transform root = new GameObject(species.Name).transform;
            root.SetParent(transform, false);
            root.position = at;
            root.rotation = Quaternion.Euler(0f, (float)_random.NextDouble() * 360f, 0f);
            GameObject rig = Instantiate(prefab, root, false);
            rig.name = "Model";
            Debug.Log("IXDEZA_WILDLIFE spawned " + species.Key + " at=" + at);
            rig.transform.localScale = Vector3.one * scale;

            Animal animal = new Animal
            {
                Species = species,
                Root = root,
                Health = Math.Max(1, species.Hits) * 3,
                Target = at,
                Wait = (float)_random.NextDouble() * 2f,
                SimulationPhase = _spawnedCount++,
            };

            animal.Animator = rig.GetComponentInChildren<Animator>(true);
            if (animal.Animator != null)
            {
                // Off-screen bodies skip updating their transforms.
                animal.Animator.cullingMode = AnimatorCullingMode.CullUpdateTransforms;
                // A random start time keeps a herd's idle clips out of step.
                animal.Animator.Play(Idle, 0, (float)_random.NextDouble());
                animal.State = Idle;
            }

            // Every material of its own, so the light is the body's and not all
            // the animals of that species at once.
            Dictionary<Material, Material> copies = new Dictionary<Material, Material>();
            Bounds bounds = default;
            bool boundsSet = false;
            foreach (Renderer renderer in rig.GetComponentsInChildren<Renderer>(true))
            {
                Material[] shared = renderer.sharedMaterials;
                for (int i = 0; i < shared.Length; i++)
                {
                    if (shared[i] == null)
                    {
                        continue;
                    }
                    if (!copies.TryGetValue(shared[i], out Material copy))
                    {
                        copy = new Material(shared[i]);
                        copies.Add(shared[i], copy);
                        animal.Materials.Add(copy);
                    }
                    shared[i] = copy;
                }
                renderer.sharedMaterials = shared;
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
                if (!boundsSet)
                {
                    bounds = renderer.bounds;
                    boundsSet = true;
                }
                else
                {
                    bounds.Encapsulate(renderer.bounds);
                }
            }

            // A box around the animal's own body - the whole of it, big
            // cattle included, so a blow always lands.
            animal.Hitbox = root.gameObject.AddComponent<BoxCollider>();
            animal.Hitbox.isTrigger = true;
            if (boundsSet)
            {
                Vector3 size = bounds.size;
                // The box is the narrower side wide and the wider side long, each plus 0.15, and
                // at least 0.35 wide. For example, bounds of 0.8 × 1.2 × 1.6 give a box of 0.95 ×
                // 1.3 × 1.75, centred on the root across the ground.
                float footprint = Mathf.Max(0.35f, Mathf.Min(size.x, size.z) + 0.15f);
                float reach = Mathf.Max(size.x, size.z) + 0.15f;
                animal.Hitbox.center = new Vector3(0f, bounds.center.y - at.y, 0f);
                animal.Hitbox.size = new Vector3(footprint, Mathf.Max(0.3f, size.y + 0.1f), reach);
            }

            // A fish swims, so the ground is not what holds it down.
            if (species.Body == IsekaiWildlife.Body.Fish)
            {
                // A fish gets no walker. Move steps it along at this height, under the water top.
                animal.Ground = at.y;
            }
            // Everything else walks the voxel ground with its kind's build.
            else if (_environment != null)
            {
                // Without a voxel world there is no walker, and the body steps itself in Move.
                animal.Walker = IxdeZaVoxelWalker.Attach(root.gameObject, _environment, BuildOf(species));
                animal.Walker.enabled = true;
            }

            // The first tint is applied now, so the body does not show untinted until the next
            // half-second relight.
            Relight(animal);
            _animals.Add(animal);
            return animal;
        }

        /// <summary>
        /// The animal the last landed blow struck.
        /// </summary>
        public Animal LastStruck { get; private set; }

        /// <summary>Strike by damage units - the old call, now 3 points each.</summary>
        public bool TryStrike(Ray ray, float reach, float voxelDistance, int damage, out string message)
        {
            // One damage unit is 3 points, and push is 1. TryStrikePoints uses the points as the
            // stagger too.
            return TryStrikePoints(ray, reach, voxelDistance, damage * 3, 1f, out message);
        }

        /// <summary>The blow that goes in - staggering whatever it does not kill.</summary>
        public bool TryStrikePoints(Ray ray, float reach, float voxelDistance, int points, float push, out string message)
        {
            message = string.Empty;
            Animal animal = Aim(ray, reach, voxelDistance);
            if (animal == null)
            {
                return false;
            }
            // The stagger equals the points.
            message = Land(animal, ray.direction, points, push, points, out _);
            return true;
        }

        public Animal Aim(Ray ray, float reach, float voxelDistance)
        {
            Animal closest = null;
            float closestDistance = float.MaxValue;
            foreach (Animal animal in _animals)
            {
                if (animal.Dead || animal.Hitbox == null)
                {
                    continue;
                }
                if (animal.Hitbox.Raycast(ray, out RaycastHit hit, reach) && hit.distance < closestDistance)
                {
                    closestDistance = hit.distance;
                    closest = animal;
                }
            }
            // Only the nearest body is held to voxelDistance. If it lies beyond, nothing is
            // struck.
            if (closest == null || closestDistance > voxelDistance)
            {
                return null;
            }
            return closest;
        }

        /// <summary>
        /// Lands a blow that aim has already found - one aimed swing, one struck
        /// target. Points go off its health; stagger fills its poise meter.
        /// </summary>
        public string Land(Animal animal, Vector3 direction, int points, float push, float stagger, out bool broke)
        {
            broke = false;
            if (animal == null || animal.Dead)
            {
                return string.Empty;
            }
            StrikePoints(animal, points, direction, push);
            // A blow from the player clears any rival, so a monster turns from it. FindRival can
            // pick one again a second later.
            animal.Rival = null;
            LastStruck = animal;
            animal.StruckAt = Time.time;
            // The guard holds regardless of numbers - armor blocks, it reads differently
            // from a true break, so it returns before stagger says anything.
            if (animal.Warded)
            {
                return animal.Species.Name + " được khiên pha lê che chắn: đòn không xuyên qua.";
            }
            // A blow that kills adds no stagger.
            if (!animal.Dead && animal.Poise.Add(stagger))
            {
                broke = true;
                StartStagger(animal);
            }
            // The bars round up. For example, 7 points show 3 bars and 12 show 4.
            int bars = (animal.Health + 3 - 1) / 3;
            return animal.Dead
                ? animal.Species.Name + " đã gục."
                : "Đánh trúng " + animal.Species.Name + " (" + bars + "/" + animal.Species.Hits + ")." +
                  (broke ? " Nó bị phá thế, choáng một lúc: đánh lúc này là chí mạng!" : string.Empty);
        }

        /// <summary>
        /// Broke open: the body stills, vulnerable, and whatever was walking it
        /// is set down so nothing fights the stagger.
        /// </summary>
        private void StartStagger(Animal animal)
        {
            // A Windup of -1 cancels a strike in wind-up. Replay restarts Hurt even when it is
            // already showing.
            animal.Windup = -1f;
            animal.Flee = 0f;
            animal.Wait = 0f;
            animal.EatClock = 0f;
            if (animal.Walker != null)
            {
                animal.Walker.Halt();
                animal.WasGoing = false;
            }
            Replay(animal, Hurt);
        }

        /// <summary>
        /// Feeds the tame animal on the ray: it stops to eat, and one that lays
        /// starts laying.
        /// </summary>
        public Animal TryFeed(Ray ray, float reach, float voxelDistance, out bool fed)
        {
            fed = false;
            Animal closest = null;
            float closestDistance = float.MaxValue;
            foreach (Animal animal in _animals)
            {
                if (!animal.Tame || animal.Dead || animal.Hitbox == null)
                {
                    continue;
                }
                if (animal.Hitbox.Raycast(ray, out RaycastHit hit, reach) && hit.distance < closestDistance)
                {
                    closestDistance = hit.distance;
                    closest = animal;
                }
            }

            if (closest == null || closestDistance > voxelDistance)
            {
                return null;
            }

            // A body already laying is returned with fed false and is left untouched.
            if (closest.Laying > 0f)
            {
                return closest;
            }
            if (closest.Species.Lays)
            {
                closest.Laying = LayingSeconds;
            }
            closest.EatClock = 2f;
            closest.Wait = Mathf.Max(closest.Wait, 2.5f);
            closest.Flee = 0f;
            closest.Walker?.Halt();
            // This is cleared so MoveWalking does not treat the halt as an arrival and roll a new
            // wait and graze.
            closest.WasGoing = false;
            Show(closest, Eat, 0f, 0.15f);
            fed = true;
            return closest;
        }

        /// <summary>
        /// A blow from someone other than the player - a monster that survives it
        /// turns on whoever struck.
        /// </summary>
        public void StrikeBy(Animal animal, int points, Vector3 from, Transform by)
        {
            if (animal == null || animal.Dead)
            {
                return;
            }
            StrikePoints(animal, points, from, 1f);
            // While the striker stays active it remains the rival. RivalClock only delays the next
            // FindRival after the striker is gone.
            if (!animal.Dead && animal.Species.IsMonster && by != null)
            {
                animal.Rival = by;
                animal.RivalClock = 2f;
            }
        }

        public void Strike(Animal animal, int damage, Vector3 from)
        {
            // At least 1 damage is dealt, which is 3 points.
            StrikePoints(animal, Math.Max(1, damage) * 3, from, 1f);
        }

        public void StrikePoints(Animal animal, int points, Vector3 from, float push)
        {
            if (animal == null || animal.Dead)
            {
                return;
            }
            if (animal.Warded)
            {
                animal.WardTurned++;
                animal.StruckAt = Time.time;
                return;
            }
            // At least one point is always taken, even for zero or negative points.
            animal.Health -= Math.Max(1, points);
            // "from" is used as the direction of the blow, flattened. A near-zero vector means no
            // shove and no turn.
            Vector3 away = from;
            away.y = 0f;

            if (animal.Health <= 0)
            {
                animal.Dead = true;
                // A leased body lies 9 s, any other 2.6 s.
                animal.DeathClock = animal.Driven ? 9f : 2.6f;
                if (animal.Walker != null)
                {
                    animal.Walker.Halt();
                    animal.Walker.enabled = false;
                }
                if (animal.Hitbox != null)
                {
                    animal.Hitbox.enabled = false;
                }
                Show(animal, Death, 0f, 0.1f);
                // Fallen counts every death, tame and leased included.
                Fallen++;
                _fallen?.Invoke(animal.Species, animal.Root.position + Vector3.up * 0.4f);
                return;
            }

            // A leased animal only flinches.
            if (animal.Driven)
            {
                animal.HurtClock = 0.3f;
                return;
            }
            animal.HurtClock = 0.45f;
            animal.EatClock = 0f;
            if (animal.Species.Fights)
            {
                // One blow and a fighter will not let go - wherever it came from.
                animal.Hunting = true;
                animal.Telling = 0f;
                animal.Windup = -1f;
                animal.ChaseClock = 0f;
                animal.Calm = animal.Species.CalmAfter;
            }
            Show(animal, Hurt, 0f, 0.05f);
            // The knockback, scaled by the blow's push.
            if (animal.Walker != null && away.sqrMagnitude > 0.001f)
            {
                // For example, push 2 gives a shove of 6. The push is floored at 0.1.
                animal.Walker.Shove(away.normalized * (3f * Mathf.Max(0.1f, push)));
            }

            if (animal.Species.Skittish && !animal.Species.Fights)
            {
                animal.Flee = 4f;
                if (away.sqrMagnitude <= 0.001f)
                {
                    return;
                }
                // A tame animal stays in its yard, even flat out along the fence.
                Vector3 bolt = animal.Root.position + away.normalized * (animal.Tame ? 3f : 10f);
                Send(animal, animal.Tame ? KeepInYard(animal, bolt) : bolt, animal.Species.Speed);
            }
            else
            {
                // Turn round and look.
                animal.Target = animal.Root.position;
                animal.Wait = 2f;
                animal.Walker?.Halt();
                if (away.sqrMagnitude > 0.001f)
                {
                    // The body faces back along the blow, toward where it came from.
                    animal.Root.rotation = Quaternion.LookRotation(-away);
                }
            }
        }

        private void Show(Animal animal, string state, float speed, float fade)
        {
            if (animal.Animator == null)
            {
                return;
            }
            animal.Animator.SetFloat(SpeedParameter, speed);
            // An unchanged state only updates Speed. Use Replay to restart a state.
            if (animal.State == state)
            {
                return;
            }
            animal.State = state;
            animal.Animator.CrossFadeInFixedTime(state, fade);
        }

        /// <summary>
        /// The target is clamped across the ground to Range from Home and keeps its own height. For
        /// example, with home (0, 0, 0), range 4 and target (6, y, 8), the result is (2.4, y, 3.2).
        /// </summary>
        private static Vector3 KeepInYard(Animal animal, Vector3 target)
        {
            Vector3 gap = target - animal.Home;
            gap.y = 0f;
            if (gap.magnitude > animal.Range)
            {
                gap = gap.normalized * animal.Range;
            }
            return new Vector3(animal.Home.x + gap.x, target.y, animal.Home.z + gap.z);
        }

        /// <summary>The kind's own way of moving about.</summary>
        public static IxdeZaVoxelWalker.Build BuildOf(IsekaiWildlife.Species species)
        {
            // Any body not listed gets (1, 0.30, 2).
            return species.Body switch
            {
                IsekaiWildlife.Body.Canine => new IxdeZaVoxelWalker.Build(2, 0.45f, 3),
                IsekaiWildlife.Body.Bovine => new IxdeZaVoxelWalker.Build(1, 0.45f, 2),
                IsekaiWildlife.Body.Biped => new IxdeZaVoxelWalker.Build(1, 0.30f, 3),
                IsekaiWildlife.Body.Goat => new IxdeZaVoxelWalker.Build(1, 0.35f, 2),
                IsekaiWildlife.Body.Ram => new IxdeZaVoxelWalker.Build(1, 0.25f, 2),
                IsekaiWildlife.Body.Bomb => new IxdeZaVoxelWalker.Build(1, 0.20f, 2),
                IsekaiWildlife.Body.StagDeer => new IxdeZaVoxelWalker.Build(1, 0.40f, 3),
                IsekaiWildlife.Body.CloudHorse => new IxdeZaVoxelWalker.Build(2, 0.35f, 3),
                IsekaiWildlife.Body.SeaPredator => new IxdeZaVoxelWalker.Build(1, 0.40f, 3),
                IsekaiWildlife.Body.Chimera => new IxdeZaVoxelWalker.Build(1, 0.50f, 3),
                IsekaiWildlife.Body.Titan => new IxdeZaVoxelWalker.Build(3, 0.70f, 3),
                _ => new IxdeZaVoxelWalker.Build(1, 0.30f, 2),
            };
        }

        /// <summary>A spot wandering around nearby, for a herd to scatter to.</summary>
        private Vector3 HerdOffset()
        {
            double angle = _random.NextDouble() * Math.PI * 2.0;
            // The spot lies 1.5 to 3.5 m from the given centre.
            float radius = 1.5f + (float)_random.NextDouble() * 2f;
            return new Vector3((float)Math.Cos(angle) * radius, 0f, (float)Math.Sin(angle) * radius);
        }

        private void Send(Animal animal, Vector3 to, float pace)
        {
            animal.Target = to;
            // GoClock restarts, so the 8 s give-up counts from this send. With no walker only
            // Target is set, and Move steps toward it.
            animal.GoClock = 0f;
            animal.Walker?.Go(to, pace);
        }

        public void PlayClip(Animal animal, string clip, float speed = 0f, float fade = 0.2f)
        {
            Show(animal, ClipState(animal, clip), speed, fade);
        }

        public static void ReplayClip(Animal animal, string clip)
        {
            Replay(animal, ClipState(animal, clip));
        }

        /// <summary>
        /// The animator state for a named clip; a rig that lacks it falls back to
        /// the closest clip it does have.
        /// </summary>
        private static string ClipState(Animal animal, string clip)
        {
            // Both the plain name and the layer-qualified name are tried. A missing clip with no
            // fallback is still returned as "clip_" + the name.
            string state = "clip_" + clip;
            Animator animator = animal != null ? animal.Animator : null;
            if (animator == null || animator.runtimeAnimatorController == null
                || animator.HasState(0, Animator.StringToHash(state))
                || animator.HasState(0, Animator.StringToHash(animator.GetLayerName(0) + "." + state)))
            {
                return state;
            }
            switch (clip)
            {
                case "slam":
                case "charge":
                    return Eat;
                case "roar":
                    return Hurt;
                default:
                    return state;
            }
        }

        public bool BlockedBetween(Vector3 from, Vector3 to)
        {
            return IsBlockedByVoxels(from, to, 0.6f);
        }

        public bool BlockedBetween(Vector3 from, Vector3 to, float eyeHeight)
        {
            // The path is blocked only when both the 0.6 m line and the given eye line are
            // blocked. An eye height at or below 0.6 uses the low line alone.
            return IsBlockedByVoxels(from, to, 0.6f) && (eyeHeight <= 0.6f || IsBlockedByVoxels(from, to, eyeHeight));
        }

        public void Release(Animal animal)
        {
            // The body is destroyed at once, with no death clock.
            int index = _animals.IndexOf(animal);
            if (index >= 0)
            {
                Remove(index);
            }
        }

        /// <summary>Plays the state from its start, even when it is already showing.</summary>
        private static void Replay(Animal animal, string state)
        {
            if (animal.Animator == null)
            {
                return;
            }
            animal.Animator.SetFloat(SpeedParameter, 0f);
            animal.State = state;
            animal.Animator.Play(state, 0, 0f);
        }

        // ------------------------------------------------------------------
        // Everything walking.
        // ------------------------------------------------------------------

        private void Move(Animal animal, Vector3 player, float dt)
        {
            // Staggered: it stands there hurting until the poise meter recovers.
            if (animal.Poise.Staggered)
            {
                // Only the hurt and bite clocks run during a stagger. Flee, Wait and Windup do not
                // run.
                animal.Walker?.Halt();
                animal.WasGoing = false;
                animal.Windup = -1f;
                if (animal.HurtClock > 0f)
                {
                    animal.HurtClock -= dt;
                }
                if (animal.BiteClock > 0f)
                {
                    animal.BiteClock -= dt;
                }
                Show(animal, Hurt, 0f, 0.1f);
                return;
            }

            if (animal.Walker != null)
            {
                MoveWalking(animal, player, dt);
                return;
            }

            // No walker: a fish, or a world without voxels - it steps along itself.
            IsekaiWildlife.Species species = animal.Species;
            bool fish = species.Body == IsekaiWildlife.Body.Fish;
            // The ground is sampled every 0.25 s. A step of less than 1.3 m is taken. No reading
            // keeps the old height.
            if (!fish && (animal.GroundClock -= dt) <= 0f)
            {
                animal.GroundClock = 0.25f;
                float? ground = _ground?.Invoke(animal.Root.position);
                if (ground.HasValue && (!animal.Ground.HasValue || Mathf.Abs(ground.Value - animal.Ground.Value) < 1.3f))
                {
                    animal.Ground = ground;
                }
                else if (ground.HasValue)
                {
                    // Too steep a step - turn back the way it came.
                    animal.Target = animal.Root.position - (animal.Target - animal.Root.position);
                }
            }

            Vector3 here = animal.Root.position;
            Vector3 away = here - player;
            away.y = 0f;
            // This fires only when not already fleeing. The flee lasts 2.5 s (1.2 tame) within 5 m
            // (2 tame), and the body runs 9 m out (3 tame).
            if (species.Skittish && away.magnitude < (animal.Tame ? 2f : 5f) && animal.Flee <= 0f)
            {
                animal.Flee = animal.Tame ? 1.2f : 2.5f;
                animal.EatClock = 0f;
                animal.Target = here + away.normalized * (animal.Tame ? 3f : 9f);
                if (animal.Tame)
                {
                    animal.Target = KeepInYard(animal, animal.Target);
                }
            }

            bool running = animal.Flee > 0f;
            float pace = running ? species.Speed : species.Speed * 0.3f;
            if (running)
            {
                animal.Flee -= dt;
            }
            if (animal.HurtClock > 0f)
            {
                animal.HurtClock -= dt;
            }

            Vector3 toward = animal.Target - here;
            toward.y = 0f;
            bool walking = false;
            // A flee overrides a pause, and the wait does not count down while running.
            if (animal.Wait > 0f && !running)
            {
                animal.Wait -= dt;
                if (animal.EatClock > 0f)
                {
                    animal.EatClock -= dt;
                }
            }
            else if (toward.magnitude < 0.2f)
            {
                // Arrived - a pause, maybe a bite of grass, then somewhere new.
                animal.Wait = 2f + (float)_random.NextDouble() * 4f;
                animal.EatClock = !fish && _random.NextDouble() < 0.6 ? 2f : 0f;
                if (animal.EatClock > 0f)
                {
                    animal.Wait = Mathf.Max(animal.Wait, 2f);
                }
                double angle = _random.NextDouble() * Math.PI * 2.0;
                float radius = fish ? 3f : 6f;
                animal.Target = here + new Vector3((float)Math.Cos(angle) * radius, 0f, (float)Math.Sin(angle) * radius);
                if (animal.Tame)
                {
                    // A tame body picks a point within Range of home, along the same angle.
                    double distance = _random.NextDouble() * animal.Range;
                    animal.Target = KeepInYard(animal, animal.Home + new Vector3((float)(Math.Cos(angle) * distance), 0f, (float)(Math.Sin(angle) * distance)));
                }
                // A fish only swims on into water.
                if (fish && _column != null)
                {
                    Column? column = _column(animal.Target.x, animal.Target.z);
                    if (!column.HasValue || !column.Value.Water)
                    {
                        // A dry target keeps the fish where it is, and it tries again after the
                        // wait.
                        animal.Target = here;
                    }
                }
            }
            else
            {
                // The step never overshoots the target.
                here += toward.normalized * Mathf.Min(toward.magnitude, pace * dt);
                animal.Root.rotation = Quaternion.Slerp(animal.Root.rotation, Quaternion.LookRotation(toward), dt * 6f);
                walking = true;
            }

            float height = animal.Ground ?? here.y;
            // The height eases toward the ground at 6 m/s. With no ground, it keeps its own
            // height.
            here.y = Mathf.MoveTowards(here.y, height, dt * 6f);
            animal.Root.position = here;

            if (animal.HurtClock > 0f)
            {
                return;
            }
            if (walking)
            {
                Show(animal, running ? Run : Walk, running ? 3f : 1f, 0.2f);
            }
            else if (animal.EatClock > 0f)
            {
                Show(animal, Eat, 0f, 0.25f);
            }
            else
            {
                Show(animal, Idle, 0f, 0.3f);
            }
        }

        private void MoveWalking(Animal animal, Vector3 player, float dt)
        {
            // A dead leader, or one whose body is gone, is ignored.
            Animal leader = animal.Leader != null && !animal.Leader.Dead && animal.Leader.Root != null ? animal.Leader : null;

            // Running with a hunt - a fighter joins its own kind's leader's hunt
            // for as long as the fight lasts.
            if (animal.Species.Fights && !animal.Hunting && leader != null && leader.Hunting && leader.Species == animal.Species
                && (MayHunt == null || MayHunt()))
            {
                animal.Hunting = true;
                animal.Calm = animal.Species.CalmAfter;
            }

            // A monster always thinks here, even when calm. Other fighters do so only while
            // hunting.
            if (animal.Species.Fights && (animal.Hunting || animal.Species.Temper == IsekaiWildlife.Temper.Monster))
            {
                MoveMonster(animal, player, dt);
                return;
            }

            IsekaiWildlife.Species species = animal.Species;
            IxdeZaVoxelWalker walker = animal.Walker;
            Vector3 here = animal.Root.position;

            Vector3 away = here - player;
            away.y = 0f;

            if (species.Skittish && away.magnitude < (animal.Tame ? 2f : 5f) && animal.Flee <= 0f)
            {
                animal.Flee = animal.Tame ? 1.2f : 2.5f;
                animal.EatClock = 0f;
                // The wait is cleared so the bolt starts at once.
                animal.Wait = 0f;
                Vector3 bolt = here + away.normalized * (animal.Tame ? 3f : 9f);
                Send(animal, animal.Tame ? KeepInYard(animal, bolt) : bolt, species.Speed);
            }
            else if (leader != null && leader.Flee > 0f && animal.Flee <= 0f)
            {
                // The herd spooked - so does this one.
                animal.Flee = leader.Flee;
                animal.EatClock = 0f;
                animal.Wait = 0f;
                Send(animal, leader.Target + HerdOffset(), species.Speed);
            }

            bool running = animal.Flee > 0f;
            if (running)
            {
                animal.Flee -= dt;
            }
            if (animal.HurtClock > 0f)
            {
                animal.HurtClock -= dt;
            }

            // The walker walks to the goal; this only sets its pace and decides
            // what comes next.
            if (walker.Going)
            {
                walker.Pace = running ? species.Speed : species.Speed * 0.3f;
                // One that can never get there stops trying after 8 seconds.
                if ((animal.GoClock += dt) > 8f)
                {
                    walker.Halt();
                }
                // This tells the next think that a walk has just ended.
                animal.WasGoing = true;
            }
            else if (animal.WasGoing)
            {
                // It has arrived - so it stops and looks around a bit, and may
                // graze where it stands.
                animal.WasGoing = false;
                walker.Halt();
                animal.Wait = 2f + (float)_random.NextDouble() * 4f;
                animal.EatClock = _random.NextDouble() < 0.6 ? 2f : 0f;
                if (animal.EatClock > 0f)
                {
                    animal.Wait = Mathf.Max(animal.Wait, 2f);
                }
            }
            else if (animal.Wait > 0f)
            {
                animal.Wait -= dt;
                if (animal.EatClock > 0f)
                {
                    animal.EatClock -= dt;
                }
            }
            else if (walker.Settled)
            {
                // Rested - off somewhere new nearby.
                double angle = _random.NextDouble() * Math.PI * 2.0;
                Vector3 anywhere = here + new Vector3((float)Math.Cos(angle) * 6f, 0f, (float)Math.Sin(angle) * 6f);
                if (animal.Tame)
                {
                    // A tame animal keeps to its own ring around where it was put down.
                    double distance = _random.NextDouble() * animal.Range;
                    anywhere = KeepInYard(animal, animal.Home + new Vector3((float)(Math.Cos(angle) * distance), 0f, (float)(Math.Sin(angle) * distance)));
                }
                else if (leader != null)
                {
                    // A herd grazes as one - it scatters out to wherever the leader is
                    // heading, or is standing.
                    anywhere = (leader.Walker != null && leader.Walker.Going ? leader.Target : leader.Position) + HerdOffset();
                }
                Send(animal, anywhere, species.Speed * 0.3f);
            }

            // How fast it actually moved is what picks the clip: walking,
            // running, grazing or standing.
            if (animal.HurtClock > 0f)
            {
                return;
            }
            float measured = walker.Measured;
            // Under 0.15 m/s counts as standing.
            if (measured > 0.15f)
            {
                // A measured speed above SpikesDelay (0.55) times the species speed shows Run.
                // Wandering is sent at 0.3 times the speed and fleeing or hunting at the full
                // speed, so the two fall on either side. Changing SpikesDelay moves this line too.
                Show(animal, measured > species.Speed * SpikesDelay ? Run : Walk,
                    measured > species.Speed * SpikesDelay ? 3f : 1f, 0.2f);
            }
            else if (animal.EatClock > 0f && !walker.Going)
            {
                Show(animal, Eat, 0f, 0.25f);
            }
            else
            {
                Show(animal, Idle, 0f, 0.3f);
            }
        }

        /// <summary>Hunting - a monster's, or a wild one's following your blow.</summary>
        private void MoveMonster(Animal animal, Vector3 player, float dt)
        {
            IsekaiWildlife.Species species = animal.Species;
            IxdeZaVoxelWalker walker = animal.Walker;
            Vector3 here = animal.Root.position;

            // A hunt on another's trail, when there is one to hunt - a farm animal
            // the dragon has set its eye on. Looked for once a second.
            Transform rival = animal.Rival != null && animal.Rival.gameObject.activeInHierarchy ? animal.Rival : null;
            // FindRival is asked at most once a second, and only while there is no rival. A rival
            // that stays active is kept without asking.
            if (rival == null && FindRival != null && (animal.RivalClock -= dt) <= 0f)
            {
                animal.RivalClock = 1f;
                rival = FindRival(animal);
            }
            // The walker's hunt of the old target is stopped, so the Hunt call below can switch to
            // the new one.
            if (rival != animal.Rival)
            {
                if (walker != null && walker.target != null)
                {
                    walker.StopHunt();
                }
                animal.Rival = rival;
            }
            // When there is a rival, every later use of "player" in this method means the rival's
            // position.
            bool clean = rival != null;
            if (clean)
            {
                player = rival.position;
            }

            Vector3 gap = player - here;
            float height = Mathf.Abs(gap.y);
            gap.y = 0f;
            float reach = gap.magnitude;

            // When the wild may not hunt, whatever is chasing the player gives up.
            // A rival is never called off.
            bool night = clean || MayHunt == null || MayHunt();
            if (animal.BiteClock > 0f)
            {
                animal.BiteClock -= dt;
            }
            if (animal.HurtClock > 0f)
            {
                animal.HurtClock -= dt;
            }

            // Monsters never calm down - only their sight and the hunting hours
            // limit them.
            bool devoted = species.Temper == IsekaiWildlife.Temper.Monster;
            // Calm only counts down while hunting and only for non-monsters. A blow or joining a
            // hunt sets it back to CalmAfter.
            bool calmed = !devoted && animal.Hunting && (animal.Calm -= dt) <= 0f;
            // The hunt is given up when hunting is not allowed, when the prey is beyond twice the
            // sight across the ground, or when the calm has run out. A monster drops into
            // wandering below, and any other fighter hands back to its own wandering next think.
            if (!night || reach > species.Sight * 2f || calmed)
            {
                if (animal.Hunting)
                {
                    // MoveMonster is only reached from MoveWalking, so the walker is never null
                    // here.
                    walker.StopHunt();
                    walker.Halt();
                }
                animal.Hunting = false;
                animal.Windup = -1f;
                animal.Telling = 0f;
                animal.WasGoing = false;
                if (!devoted)
                {
                    return;
                }
            }
            else if (devoted && !animal.Hunting && reach < species.Sight && height < 5f)
            {
                animal.Hunting = true;
                animal.ChaseClock = 0f;
                animal.Wait = 0f;
                // The tell is only given against the player. A rival is hunted at once.
                if (species.Tell > 0f && !clean)
                {
                    // It sees it first - the wind-up is the time you have to run.
                    animal.Telling = species.Tell;
                    walker.Halt();
                    Warn(animal);
                }
            }

            // The pack: one that follows a hunting leader joins the hunt.
            Animal leader = animal.Leader != null && !animal.Leader.Dead && animal.Leader.Root != null ? animal.Leader : null;
            // Unlike the join in MoveWalking, this one does not require the same species. The
            // leader's remaining tell is copied so the pack finishes winding up together.
            if (night && !animal.Hunting && leader != null && leader.Hunting && reach < species.Sight * 2f)
            {
                animal.Hunting = true;
                animal.Telling = leader.Telling;
                animal.Calm = species.CalmAfter;
            }

            if (animal.Telling > 0f)
            {
                // The tell: it stands and turns to face its prey.
                animal.Telling -= dt;
                walker.Halt();
                animal.WasGoing = false;
                if (gap.sqrMagnitude > 0.001f)
                {
                    animal.Root.rotation = Quaternion.Slerp(animal.Root.rotation, Quaternion.LookRotation(gap), dt * 8f);
                }
                if (animal.HurtClock <= 0f)
                {
                    Show(animal, species.Body == IsekaiWildlife.Body.Bovine ? Eat : Idle, 0f, 0.15f);
                }
                return;
            }

            // The telegraph in progress - everyone gets the same chance to run.
            if (animal.Windup >= 0f)
            {
                if (gap.sqrMagnitude > 0.001f)
                {
                    animal.Root.rotation = Quaternion.Slerp(animal.Root.rotation, Quaternion.LookRotation(gap), dt * 10f);
                }
                if ((animal.Windup -= dt) < 0f)
                {
                    animal.Windup = -1f;
                    // The range and height are re-checked when the wind-up ends, with 0.6 m of
                    // slack on reach. For example, Reach 2 still lands at 2.6 m. Line of sight and
                    // MayHunt are judged at this moment, not when the wind-up began.
                    bool clear = night && reach <= species.Reach + 0.6f && height < (species.Caster ? 5f : 2.2f)
                        && !IsBlockedByVoxels(here, player);
                    if (species.Caster)
                    {
                        // Bolts alternate with the ground opening.
                        bool firstThisTime = (animal.SpellTurn++ & 1) == 0;
                        if (firstThisTime)
                        {
                            LoosenBolt(here, player, clear, species, rival);
                        }
                        else if (clear)
                        {
                            RaiseSpikes(player, species, rival);
                        }
                    }
                    else if (clear)
                    {
                        Hit(species, rival, here);
                    }
                }
                return;
            }

            if (animal.Hunting)
            {
                // Only a caster needs a clear line to start its wind-up. A biter is checked for
                // voxels in between only when the wind-up ends.
                if (reach <= species.Reach && height < (species.Caster ? 5f : 2.2f)
                    && (!species.Caster || !IsBlockedByVoxels(here, player)))
                {
                    walker.Halt();
                    animal.WasGoing = false;
                    if (gap.sqrMagnitude > 0.001f)
                    {
                        animal.Root.rotation = Quaternion.Slerp(animal.Root.rotation, Quaternion.LookRotation(gap), dt * 10f);
                    }
                    if (animal.BiteClock <= 0f && animal.HurtClock <= 0f)
                    {
                        animal.BiteClock = species.BiteEvery;
                        // It telegraphs before it hits.
                        animal.Windup = species.Windup;
                        Replay(animal, Eat);
                        if (species.Caster)
                        {
                            // The casting circle, and on the spikes' turn the
                            // mark where the player stands now.
                            RaiseCastCircle(here, gap);
                            // SpellTurn only advances when the wind-up ends, so an odd value here
                            // means this wind-up ends in spikes. The mark goes down at the
                            // player's feet now, and the spikes later rise at the feet position
                            // read at release.
                            bool firstThisTime = (animal.SpellTurn & 1) == 1;
                            if (firstThisTime)
                            {
                                MarkSpikes(player);
                            }
                        }
                        return;
                    }
                }
                else
                {
                    if (clean || Quarry != null)
                    {
                        // Its rival or the quarry is hunted by the walker itself,
                        // which finds its own way round whatever stands between.
                        Transform prey = clean ? rival : Quarry;
                        // Hunt is only called again when the prey changes, so the walker keeps its
                        // path between frames.
                        if (walker.target != prey)
                        {
                            walker.Hunt(prey, species.Speed);
                        }
                    }
                    else
                    {
                        // With no Quarry, the animal is re-sent at most every 0.9 s, and only when
                        // the walker has stopped or the player has moved more than 1.5 m since the
                        // last send.
                        animal.ChaseClock -= dt;
                        Vector3 moved = player - animal.ChaseTarget;
                        moved.y = 0f;
                        if (animal.ChaseClock <= 0f)
                        {
                            // Only when there is somewhere new to be.
                            if (!walker.Going || moved.magnitude > 1.5f)
                            {
                                animal.ChaseClock = 0.9f;
                                animal.ChaseTarget = player;
                                Send(animal, player, species.Speed);
                            }
                        }
                    }
                }
                // The pace is full speed for the whole hunt, in reach or not.
                walker.Pace = species.Speed;
            }
            // Not hunting: it wanders like anything else.
            else if (walker.Going)
            {
                walker.Pace = species.Speed * 0.3f;
                if ((animal.GoClock += dt) > 8f)
                {
                    walker.Halt();
                }
                animal.WasGoing = true;
            }
            else if (animal.WasGoing)
            {
                animal.WasGoing = false;
                walker.Halt();
                animal.Wait = 2f + (float)_random.NextDouble() * 4f;
            }
            else if (animal.Wait > 0f)
            {
                animal.Wait -= dt;
            }
            else if (walker.Settled)
            {
                double angle = _random.NextDouble() * Math.PI * 2.0;
                Vector3 anywhere = here + new Vector3((float)Math.Cos(angle) * 6f, 0f, (float)Math.Sin(angle) * 6f);
                if (leader != null)
                {
                    anywhere = (leader.Walker != null && leader.Walker.Going ? leader.Target : leader.Position) + HerdOffset();
                }
                Send(animal, anywhere, species.Speed * 0.3f);
            }

            if (animal.HurtClock > 0f)
            {
                return;
            }
            // A bite is a fixed clip, not a walk - let it finish.
            if (animal.State == Eat && animal.BiteClock > species.BiteEvery - 0.75f)
            {
                return;
            }

            // How fast it actually moved picks the clip.
            float free = walker.Measured;
            if (free > 0.15f)
            {
                // The same 0.55-of-speed line as in MoveWalking, tied to SpikesDelay. Hunting runs
                // at full speed and wandering at 0.3.
                Show(animal, free > species.Speed * SpikesDelay ? Run : Walk,
                    free > species.Speed * SpikesDelay ? 3f : 1f, 0.2f);
                return;
            }
            Show(animal, Idle, 0f, 0.3f);
        }

        private void Warn(Animal animal)
        {
            Vector3 at = animal.Root.position;
            if (!Application.isBatchMode && VfxSystem.Enabled)
            {
                // A rearing body raises dust at its feet; the others' puff is their
                // breath at head height.
                bool rearing = animal.Species.Body == IsekaiWildlife.Body.Bovine;
                Vector3 place = rearing ? at + animal.Root.forward * 0.4f + Vector3.up * 0.1f : at + animal.Root.forward * 0.6f + Vector3.up * 1f;
                VfxSystem.Shared.Play("wind_step", place, Quaternion.identity, rearing ? 0.9f : 0.6f, rearing ? PawDust : HowlBreath);
            }
            Warned?.Invoke(animal.Species, at);
        }

        private void Hit(IsekaiWildlife.Species species, Transform rival, Vector3 from)
        {
            if (rival != null)
            {
                // Bites counts only the hits the callback reports as landed.
                if (RivalBitten != null && RivalBitten(species, rival, from))
                {
                    Bites++;
                }
            }
            else if (Bitten != null && Bitten(species, from))
            {
                Bites++;
            }
        }

        /// <summary>
        /// Where whoever the spell was aimed at stands NOW - a step aside is the
        /// whole of the counterplay, so this is where it is decided.
        /// </summary>
        private Vector3 TargetNow(Transform rival)
        {
            // This is read at impact. A dodge is judged against where the target stands then.
            return rival != null ? rival.position : (_player != null ? _player() : transform.position);
        }

        /// <summary>Lost the moment it leaves the square it sat on.</summary>
        public const float SpellDodge = 1.3f;

        /// <summary>
        /// How fast a bolt flies, in metres a second.
        /// </summary>
        private const float BoltSpeed = 22f;

        public int BoltsInFlight => _bolts.Count;

        /// <summary>
        /// The casting circle's wind-up under the caster, turned toward its target.
        /// </summary>
        private void RaiseCastCircle(Vector3 feet, Vector3 facing)
        {
            if (Application.isBatchMode || !VfxSystem.Enabled)
            {
                return;
            }
            Quaternion turned = facing.sqrMagnitude > 0.001f ? Quaternion.LookRotation(facing.normalized) : Quaternion.identity;
            VfxSystem.Shared.Play("cast_circle", feet + Vector3.up * 0.05f, turned, 0.8f, CasterTint);
        }

        private void LoosenBolt(Vector3 caster, Vector3 player, bool lands,
            IsekaiWildlife.Species species = null, Transform rival = null)
        {
            Vector3 from = caster + Vector3.up * 1.1f;
            Vector3 aim = player + Vector3.up * 1f;
            Vector3 gap = aim - from;
            if (!lands)
            {
                // A bolt that cannot land flies on past the target, at least 6 m from its mouth.
                // For example, with the player 3 m away it still ends 6 m out.
                Vector3 over = from + (gap.sqrMagnitude > 0.001f ? gap.normalized : Vector3.forward) * Mathf.Max(gap.magnitude, 6f);
                aim = over;
            }
            // The end point is fixed when the bolt is loosed. The bolt does not follow the target.
            Bolt bolt = new Bolt { From = from, To = aim, Length = (aim - from).magnitude, Lands = lands, Species = species, Rival = rival };
            if (!Application.isBatchMode && VfxSystem.Enabled)
            {
                // The handle is what moves the ball along its flight, and stopping
                // it is what turns the flight into the burst.
                bolt.Handle = VfxSystem.Shared.Play("fireball", from, Quaternion.LookRotation((aim - from).sqrMagnitude > 0.001f ? (aim - from).normalized : Vector3.forward),
                    0.8f, CasterTint);
            }
            _bolts.Add(bolt);
        }

        private void ServiceBolts(float dt)
        {
            for (int i = _bolts.Count - 1; i >= 0; i--)
            {
                Bolt bolt = _bolts[i];
                bolt.Travelled += BoltSpeed * dt;
                // The flight time is Length / 22. For example, 11 m takes 0.5 s. A bolt shorter
                // than 0.01 m arrives at once.
                float t = bolt.Length > 0.01f ? Mathf.Clamp01(bolt.Travelled / bolt.Length) : 1f;
                Vector3 place = Vector3.Lerp(bolt.From, bolt.To, t);
                Vector3 gap = bolt.To - bolt.From;
                Quaternion turn = Quaternion.LookRotation(gap.sqrMagnitude > 0.001f ? gap.normalized : Vector3.forward);
                // With no effects (batch mode or VFX off) the handle is invalid. The flight and
                // the hit are still timed and judged, only unseen.
                bool flying = bolt.Handle.IsValid && VfxSystem.Shared.IsAlive(bolt.Handle);
                if (flying)
                {
                    VfxSystem.Shared.SetPose(bolt.Handle, place, turn);
                }
                if (t < 1f)
                {
                    // Bolt is a struct, so the advanced copy must be written back.
                    _bolts[i] = bolt;
                    continue;
                }

                // It arrived - the travelling ball stops and the impact goes in.
                if (flying)
                {
                    VfxSystem.Shared.Stop(bolt.Handle);
                    VfxSystem.Shared.Play("fire_impact", place, turn * Quaternion.Euler(0f, 180f, 0f), 0.8f, CasterTint);
                }
                _bolts.RemoveAt(i);
                if (bolt.Lands && bolt.Species != null)
                {
                    bool vanished = bolt.Rival != null && !bolt.Rival.gameObject.activeInHierarchy;
                    // The bolt flew at chest height; the dodge is judged at the feet.
                    Vector3 aimed = bolt.To - Vector3.up * 1f;
                    // The target counts as struck when it is within SpellDodge (1.3 m) across the
                    // ground and less than 2.5 m up or down from the aimed spot. A player target
                    // is also spared when MayHunt says no at impact.
                    bool struck = !vanished && StillThere(aimed, TargetNow(bolt.Rival))
                        && (bolt.Rival != null || MayHunt == null || MayHunt());
                    SpellLanded?.Invoke(bolt.Species, place, struck);
                    if (struck)
                    {
                        Hit(bolt.Species, bolt.Rival, bolt.From);
                    }
                }
            }
        }

        public int SpikesPending => _spikes.Count;

        private void MarkSpikes(Vector3 feet)
        {
            if (Application.isBatchMode || !VfxSystem.Enabled)
            {
                return;
            }
            // The warning circle at the square it means to strike.
            VfxSystem.Shared.Play("cast_circle", feet + Vector3.up * 0.05f, Quaternion.identity, 0.9f, SpikeTint);
        }

        private void RaiseSpikes(Vector3 feet, IsekaiWildlife.Species species, Transform rival)
        {
            _spikes.Add(new Spikes
            {
                At = feet,
                RiseAt = Time.time + SpikesDelay,
                Species = species,
                // The one it was aimed at rides along - the square landing where
                // its quarry stood is what decides the hit.
                Rival = rival,
            });
        }

        /// <summary>Beat between the mark and the strike.</summary>
        public const float SpikesDelay = 0.55f;

        private void ServiceSpikes()
        {
            for (int i = _spikes.Count - 1; i >= 0; i--)
            {
                Spikes spikes = _spikes[i];
                if (Time.time < spikes.RiseAt)
                {
                    continue;
                }
                _spikes.RemoveAt(i);
                if (!Application.isBatchMode && VfxSystem.Enabled)
                {
                    VfxSystem.Shared.Play("explosion", spikes.At + Vector3.up * 0.2f, Quaternion.identity, 0.7f, SpikeTint);
                    VfxSystem.Shared.Play("stone_skin", spikes.At, Quaternion.identity, 0.8f, SpikeTint);
                }
                // The quarry of a spell aimed at a rival may be gone already.
                bool vanished = spikes.Rival != null && !spikes.Rival.gameObject.activeInHierarchy;
                bool struck = !vanished && StillThere(spikes.At, TargetNow(spikes.Rival))
                    && (spikes.Rival != null || MayHunt == null || MayHunt());
                SpellLanded?.Invoke(spikes.Species, spikes.At, struck);
                if (struck)
                {
                    Hit(spikes.Species, spikes.Rival, spikes.At);
                }
            }
        }

        private static bool StillThere(Vector3 aimed, Vector3 now)
        {
            Vector2 moved = new Vector2(now.x - aimed.x, now.z - aimed.z);
            // For example, a target that moved 1 m on x and 0.9 m on z has gone about 1.35 m,
            // which is past 1.3, so it dodged.
            return moved.magnitude <= SpellDodge && Mathf.Abs(now.y - aimed.y) < 2.5f;
        }

        private bool IsBlockedByVoxels(Vector3 from, Vector3 to, float eyeHeight = 0.6f)
        {
            // Whether voxels stand between the body's eyes and the target's chest.
            if (_environment == null || !_environment.initialized)
            {
                // With no voxel world, nothing ever blocks.
                return false;
            }
            Vector3 eyes = from + Vector3.up * eyeHeight;
            Vector3 aim = to + Vector3.up * 1f;
            Vector3 along = aim - eyes;
            float distance = along.magnitude;
            if (distance < 0.05f)
            {
                return false;
            }
            VoxelPlay.VoxelHitInfo hit = new VoxelPlay.VoxelHitInfo();
            // A voxel within 0.3 m of the aim point does not count as blocking. Only voxel
            // colliders are tested.
            return _environment.RayCast(new VoxelPlay.Vector3d(eyes.x, eyes.y, eyes.z), along / distance, ref hit,
                distance, 0, VoxelPlay.ColliderTypes.OnlyVoxels, -1, false, false, VoxelPlay.IgnoreWaterOption.None)
                && hit.distance < distance - 0.3f;
        }

        public sealed class Animal
        {
            public IsekaiWildlife.Species Species;
            public Transform Root;
            public Animator Animator;
            public BoxCollider Hitbox;
            public IxdeZaVoxelWalker Walker;
            public Vector3 Target;
            public float Wait;
            public float Flee;
            public float GroundClock;
            public float DeathClock;
            public float HurtClock;
            public float EatClock;
            public float GoClock;
            public float? Ground;
            public int Health;
            public bool Dead;
            public readonly List<Material> Materials = new List<Material>();
            /// <summary>
            /// How much stagger it can take before it breaks - scaled off its hit
            /// points once.
            /// </summary>
            public StaggerMeter Poise
            {
                // The meter is made on first use at Hits × 3, the same scale as Health.
                get { return _poise ?? (_poise = StaggerMeter.ForHealth(Math.Max(1, Species != null ? Species.Hits : 1) * 3)); }
            }

            /// <summary>
            /// A Light of -1 makes the first relight always apply.
            /// </summary>
            public float Light = -1f;
            /// <summary>Seconds left of laying; -1 when it is not laying.</summary>
            public float Laying = -1f;
            /// <summary>
            /// A Windup of -1 means none is pending. Zero or above is a wind-up in progress.
            /// </summary>
            public float Windup = -1f;
            public readonly IxdeZaDetailCulling.Group Detail = new IxdeZaDetailCulling.Group();
            /// <summary>
            /// StruckAt starts well in the past, so a body is never counted as just struck before a
            /// blow lands.
            /// </summary>
            public float StruckAt = -100f;
            public string State;
            public bool WasGoing;
            public bool Tame;
            public Animal Leader;
            public Vector3 Home;
            public float Range;
            public bool Hunting;
            public float BiteClock;
            public float ChaseClock;
            public Vector3 ChaseTarget;
            public Transform Rival;

            /// <summary>Time until it next looks for a rival.</summary>
            public float RivalClock;

            /// <summary>One bolt in two, one square in two - alternating.</summary>
            public int SpellTurn;
            public float Telling;
            public float Calm;

            // Time owed to it by the simulation chunks, and its place in their turn.
            public float SimulationCarry;
            public int SimulationPhase;

            private StaggerMeter _poise;
            public bool Driven;
            public bool Warded;
            public int WardTurned;

            public Vector3 Position => Root.position;
        }

        /// <summary>
        /// Bolt is a value type. ServiceBolts writes each advanced copy back into the list.
        /// </summary>
        private struct Bolt
        {
            public VfxHandle Handle;
            public Vector3 From;
            public Vector3 To;
            public float Travelled;
            public float Length;
            public bool Lands;
            public IsekaiWildlife.Species Species;
            public Transform Rival;
        }

        private struct Spikes
        {
            public Vector3 At;
            public float RiseAt;
            public IsekaiWildlife.Species Species;
            public Transform Rival;
        }
    }
}
