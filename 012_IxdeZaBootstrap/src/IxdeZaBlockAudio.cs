/*
 * Plays block build, break and hit sounds through its own small pool of positional audio sources,
 * and mutes the voxel engine's own clips for bound blocks while it runs. Configure saves each
 * bound voxel definition's original clips, applies the built-in material sound set where the
 * catalog has one, and caches the resulting clips per content handle before blanking the
 * definitions and the environment defaults. OnDisable and the next Configure write the saved clips
 * back. Capture and CaptureHit turn a voxel address into a Cue holding a clip and a world
 * position. Mutation cues go through Track and Complete, and hit cues are rate-limited by PlayHit.
 */
using System.Collections.Generic;
using UnityEngine;
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.World;
using IxdeZa.Integrations.VoxelPlay4;
using IxdeZa.Packs.BuiltIn;
using IxdeZa.UI;

namespace IxdeZa.Bootstrap
{
    // WHY: a block change can finish several fixed ticks after the local action.
    // Pending cues wait until the authoritative result accepts the change, so
    // denied or mispredicted actions never play a sound.
    public sealed class IxdeZaBlockAudio : MonoBehaviour
    {
        /// <summary>
        /// Resource folder prefix that Load puts in front of every path.
        /// </summary>
        private const string Sounds = "Worlds/Earth/Sounds/";
        /// <summary>
        /// Prefix for the stone and wood sets, whose clips are named "&lt;material&gt;_hit" and
        /// "&lt;material&gt;_step_N".
        /// </summary>
        private const string SoftSounds = "IxdeZa/Audio/Blocks/";
        public const float FootstepPitchVariation = 0.06f;
        /// <summary>
        /// Gain that PlayHit passes to Play; mutation cues play at full gain 1.
        /// </summary>
        private const float HitGain = 0.60f;
        /// <summary>
        /// Measured against Time.unscaledTime, so time scale has no effect. With hits at 0.00, 0.10
        /// and 0.13 s, the second hit is dropped and the third plays.
        /// </summary>
        private const float MinimumHitInterval = 0.12f; // Fast hits should feel present without becoming constant noise.

        /// <summary>
        /// Snapshot of a definition's three clips, taken before suppression so RestoreNativeSounds
        /// can put them back.
        /// </summary>
        private readonly struct NativeSounds
        {
            public readonly AudioClip Impact;
            public readonly AudioClip Build;
            public readonly AudioClip Destruction;

            public NativeSounds(AudioClip impact, AudioClip build, AudioClip destruction)
            {
                Impact = impact; Build = build; Destruction = destruction;
            }
        }

        /// <summary>
        /// A default Cue has a null Clip, and every method here treats a null Clip as nothing to
        /// play.
        /// </summary>
        public readonly struct Cue
        {
            public Cue(AudioClip clip, Vector3 position) { Clip = clip; Position = position; }
            public AudioClip Clip { get; }
            public Vector3 Position { get; }
        }

        /// <summary>
        /// Content handle to engine definition; At rejects any handle that Configure did not record
        /// here.
        /// </summary>
        private readonly Dictionary<ContentHandle, VoxelPlay.VoxelDefinition> _voxels =
            new Dictionary<ContentHandle, VoxelPlay.VoxelDefinition>();
        /// <summary>
        /// These three caches are filled after the material set is applied and before suppression,
        /// so they keep the clips once the definitions are blanked.
        /// </summary>
        private readonly Dictionary<ContentHandle, AudioClip> _buildClips =
            new Dictionary<ContentHandle, AudioClip>();
        private readonly Dictionary<ContentHandle, AudioClip> _breakClips =
            new Dictionary<ContentHandle, AudioClip>();
        private readonly Dictionary<ContentHandle, AudioClip> _hitClips =
            new Dictionary<ContentHandle, AudioClip>();
        /// <summary>
        /// Keyed by definition rather than handle, because several handles can share one
        /// definition.
        /// </summary>
        private readonly Dictionary<VoxelPlay.VoxelDefinition, NativeSounds> _nativeSounds =
            new Dictionary<VoxelPlay.VoxelDefinition, NativeSounds>();
        /// <summary>
        /// Cues waiting for an accept or deny result, keyed by request id and capped at 128 entries
        /// by Track.
        /// </summary>
        private readonly Dictionary<ulong, Cue> _pending = new Dictionary<ulong, Cue>();
        /// <summary>
        /// Voices are created on demand, up to 8, and reused once idle.
        /// </summary>
        private readonly List<AudioSource> _voices = new List<AudioSource>();
        /// <summary>
        /// Only refreshed when Configure gets a non-null environment.
        /// </summary>
        private NativeSounds _nativeDefaults;
        /// <summary>
        /// Stays false until the first Configure, so OnEnable and OnDisable before that neither
        /// blank nor overwrite any clips.
        /// </summary>
        private bool _configured;
        private VoxelPlay.VoxelPlayEnvironment _environment;
        /// <summary>
        /// Negative infinity makes the first hit always pass the interval check.
        /// </summary>
        private float _lastHitTime = float.NegativeInfinity;
        public int PlayedCount { get; private set; }
        public int PendingCount { get { return _pending.Count; } }

        /// <summary>
        /// Order matters. Restoring first uses the previous environment and puts original clips
        /// back, so the snapshots taken below are not the nulls that suppression wrote. Clear drops
        /// pending cues that belong to the old mapping.
        /// </summary>
        public void Configure(FrozenContentRegistry content,
            IEnumerable<VoxelPlay4Binding> bindings, VoxelPlay.VoxelPlayEnvironment environment)
        {
            RestoreNativeSounds();
            Clear();
            _environment = environment;
            _voxels.Clear();
            _nativeSounds.Clear();
            _buildClips.Clear();
            _breakClips.Clear();
            _hitClips.Clear();
            if (environment != null)
            {
                _nativeDefaults = new NativeSounds(environment.defaultImpactSound,
                    environment.defaultBuildSound, environment.defaultDestructionSound);
            }
            foreach (var binding in bindings)
            {
                _voxels[binding.Content] = binding.Definition;
                // Only the first binding for a definition is snapshotted. A later binding would
                // otherwise capture clips that ApplyMissingSounds has already replaced.
                if (!_nativeSounds.ContainsKey(binding.Definition))
                {
                    _nativeSounds.Add(binding.Definition, new NativeSounds(
                        binding.Definition.impactSound, binding.Definition.buildSound,
                        binding.Definition.destructionSound));
                }
                BuiltInBlockSoundMaterial material;
                // With the policy flag set to true, a catalog match replaces the definition's
                // clips instead of only filling gaps.
                if (BuiltInBlockSoundCatalog.TryGet(content.GetDeclaration(binding.Content).Key, out material))
                {
                    ApplyMissingSounds(binding.Definition, material, true);
                }
                // Read back after the material set is applied, so the caches hold catalog clips on
                // a match and the definition's own clips otherwise.
                _buildClips[binding.Content] = binding.Definition.buildSound;
                _breakClips[binding.Content] = binding.Definition.destructionSound;
                _hitClips[binding.Content] = binding.Definition.impactSound;
            }
            _configured = true;
            // When inactive, suppression waits until OnEnable.
            if (isActiveAndEnabled) SuppressNativeSounds();
        }

        /// <summary>
        /// Only impact, build and destruction clips are cleared, so footfall, jump, landing and
        /// pickup sounds stay with the engine.
        /// </summary>
        private void SuppressNativeSounds()
        {
            if (!_configured) return;
            foreach (var definition in _nativeSounds.Keys)
            {
                if (definition == null) continue;
                definition.impactSound = definition.buildSound = definition.destructionSound = null;
            }
            if (_environment != null)
            {
                _environment.defaultImpactSound = _environment.defaultBuildSound =
                    _environment.defaultDestructionSound = null;
            }
        }

        private void RestoreNativeSounds()
        {
            if (!_configured) return;
            foreach (var pair in _nativeSounds)
            {
                if (pair.Key == null) continue;
                pair.Key.impactSound = pair.Value.Impact;
                pair.Key.buildSound = pair.Value.Build;
                pair.Key.destructionSound = pair.Value.Destruction;
            }
            if (_environment != null)
            {
                _environment.defaultImpactSound = _nativeDefaults.Impact;
                _environment.defaultBuildSound = _nativeDefaults.Build;
                _environment.defaultDestructionSound = _nativeDefaults.Destruction;
            }
        }

        /// <summary>
        /// Returns null for a handle that Configure never saw, or one whose clip is unset.
        /// </summary>
        public AudioClip ResolveMutationClip(ContentHandle voxel, bool placing)
        {
            AudioClip clip; return (placing ? _buildClips : _breakClips).TryGetValue(voxel, out clip) ? clip : null;
        }

        /// <summary>
        /// Without the policy flag, only null or empty fields are filled. With it, impact, build,
        /// destruction, footfalls and landing are overwritten, while jump and pickup are still only
        /// filled when null. Silent leaves the definition untouched.
        /// </summary>
        public static void ApplyMissingSounds(VoxelPlay.VoxelDefinition voxel, BuiltInBlockSoundMaterial material, bool useMaterialPolicy = false)
        {
            if (voxel == null || material == BuiltInBlockSoundMaterial.Silent) return;
            switch (material)
            {
                // Stone and wood use the separate multi-step sets and skip the mapping below.
                case BuiltInBlockSoundMaterial.Stone: ApplySoftSounds(voxel, "stone", 4, useMaterialPolicy); return;
                case BuiltInBlockSoundMaterial.Wood: ApplySoftSounds(voxel, "wood", 3, useMaterialPolicy); return;
            }
            string impact, footfall;
            switch (material)
            {
                case BuiltInBlockSoundMaterial.Dirt: impact = "hit_dirt1"; footfall = "footstep_dirt1"; break;
                case BuiltInBlockSoundMaterial.Sand: impact = "hit_dirt2"; footfall = "footstep_soft1"; break;
                case BuiltInBlockSoundMaterial.Grass: impact = "hit_grass1"; footfall = "footstep_grass1"; break;
                case BuiltInBlockSoundMaterial.Snow: impact = "hit_dirt3"; footfall = "footstep_snow1"; break;
                case BuiltInBlockSoundMaterial.Glass: impact = "window_impact"; footfall = "footstep_hard1"; break;
                case BuiltInBlockSoundMaterial.MetalHeavy: impact = "hit_hard2"; footfall = "footstep_hard4"; break;
                case BuiltInBlockSoundMaterial.Leaves: impact = "hit_grass1"; footfall = "footstep_soft1"; break;
                case BuiltInBlockSoundMaterial.Water: impact = "hit_water"; footfall = "footstep_soft1"; break;
                // Any material not listed above gets the hard hit and rocky footstep.
                default: impact = "hit_hard1"; footfall = "footstep_rocks1"; break;
            }
            if (useMaterialPolicy || voxel.impactSound == null) voxel.impactSound = Load("Impact/" + impact);
            // Build reuses the impact clip that was just resolved.
            if (useMaterialPolicy || voxel.buildSound == null) voxel.buildSound = voxel.impactSound;
            if (useMaterialPolicy || voxel.destructionSound == null)
                voxel.destructionSound = material == BuiltInBlockSoundMaterial.Glass ? Load("Impact/glass_break") : voxel.impactSound;
            // Footfalls count as missing when null, empty, or made up only of null entries.
            if (useMaterialPolicy || voxel.footfalls == null || voxel.footfalls.Length == 0 ||
                System.Array.TrueForAll(voxel.footfalls, clip => clip == null))
            {
                voxel.footfalls = new[] { Load("Footfalls/" + footfall) };
            }
            if (voxel.jumpSound == null) voxel.jumpSound = Load("Footfalls/jump1");
            // Landing reuses the first footfall clip.
            if (useMaterialPolicy || voxel.landingSound == null) voxel.landingSound = voxel.footfalls[0];
            if (voxel.pickupSound == null) voxel.pickupSound = Load("Interaction/pickup");
        }
        private static AudioClip Load(string path) { return Resources.Load<AudioClip>(Sounds + path); }
        /// <summary>
        /// Steps sets the number of numbered footstep clips; stone with 4 loads stone_step_1
        /// through stone_step_4. Unlike the other path, jump is overwritten under the policy,
        /// taking the first step, and landing takes the last step.
        /// </summary>
        private static void ApplySoftSounds(VoxelPlay.VoxelDefinition voxel, string material, int steps, bool useMaterialPolicy)
        {
            if (useMaterialPolicy || voxel.impactSound == null)
                voxel.impactSound = Resources.Load<AudioClip>(SoftSounds + material + "_hit");
            if (useMaterialPolicy || voxel.buildSound == null) voxel.buildSound = voxel.impactSound;
            if (useMaterialPolicy || voxel.destructionSound == null) voxel.destructionSound = voxel.impactSound;
            if (useMaterialPolicy || voxel.footfalls == null || voxel.footfalls.Length == 0 ||
                System.Array.TrueForAll(voxel.footfalls, clip => clip == null))
            {
                var clips = new AudioClip[steps];
                for (var index = 0; index < steps; index++)
                    clips[index] = Resources.Load<AudioClip>(SoftSounds + material + "_step_" + (index + 1).ToString());
                voxel.footfalls = clips;
            }
            if (useMaterialPolicy || voxel.jumpSound == null) voxel.jumpSound = voxel.footfalls[0];
            if (useMaterialPolicy || voxel.landingSound == null) voxel.landingSound = voxel.footfalls[voxel.footfalls.Length - 1];
            if (voxel.pickupSound == null) voxel.pickupSound = Load("Interaction/pickup");
        }

        /// <summary>
        /// When placing, the target cell is not yet filled, so the block comes from the selected
        /// hotbar item through the item-to-block catalog. When breaking, it reads the voxel now at
        /// the address, so it has to run before the removal is applied.
        /// </summary>
        public Cue Capture(VoxelPlay4Backend backend, VoxelAddress address,
            InventorySnapshot inventory, FrozenItemBlockCatalog blocks, bool placing)
        {
            ContentHandle voxel = new ContentHandle();
            if (placing)
            {
                if (inventory == null || blocks == null) return new Cue();
                var stack = inventory.GetSlot(inventory.SelectedHotbarSlot);
                ItemBlockBinding binding;
                if (stack.IsEmpty || !blocks.TryGetByItem(stack.Item, out binding)) return new Cue();
                voxel = binding.Voxel;
            }
            else
            {
                VoxelValue value;
                if (backend == null || !backend.TryRead(address, out value)) return new Cue();
                voxel = value.Content;
            }
            return At(voxel, address, placing ? _buildClips : _breakClips);
        }

        /// <summary>
        /// Empty or unreadable cells give an empty cue.
        /// </summary>
        public Cue CaptureHit(VoxelPlay4Backend backend, VoxelAddress address)
        {
            VoxelValue value;
            return backend == null || !backend.TryRead(address, out value) || value.IsEmpty ? new Cue() : At(value.Content, address, _hitClips);
        }

        /// <summary>
        /// The chunk origin is the chunk coordinates times 16, so chunk (2, -1, 0) is looked up at
        /// (32, -16, 0). A known handle without a clip still yields a positioned cue with a null
        /// Clip.
        /// </summary>
        private Cue At(ContentHandle handle, VoxelAddress address, Dictionary<ContentHandle, AudioClip> clips)
        {
            if (!_voxels.ContainsKey(handle) || _environment == null) return new Cue();
            const int span = 16;
            var chunk = _environment.GetChunk(new VoxelPlay.Vector3d(
                address.Chunk.X * (double)span, address.Chunk.Y * (double)span, address.Chunk.Z * (double)span), false);
            // A local index outside the chunk's voxel array gives an empty cue instead of a
            // position.
            if (chunk == null || address.LocalIndex >= chunk.voxels.Length) return new Cue();
            AudioClip clip;
            return new Cue(clips.TryGetValue(handle, out clip) ? clip : null, _environment.GetVoxelPosition(chunk, address.LocalIndex));
        }

        /// <summary>
        /// Null-clip cues are not stored. A repeated id keeps its first cue, and once 128 are
        /// pending, new cues are dropped.
        /// </summary>
        public void Track(ulong requestId, Cue cue)
        {
            if (cue.Clip != null && _pending.Count < 128) _pending.TryAdd(requestId, cue);
        }

        /// <summary>
        /// Unknown ids do nothing; a denied result removes the cue without playing it.
        /// </summary>
        public void Complete(ulong requestId, bool accepted)
        {
            Cue cue;
            if (!_pending.Remove(requestId, out cue)) return;
            if (accepted) Play(cue);
        }

        public void PlayHit(Cue cue)
        {
            // Rejected hits leave the timestamp alone, so a steady stream still plays once per
            // interval.
            if (cue.Clip == null || Time.unscaledTime - _lastHitTime < MinimumHitInterval) return;
            _lastHitTime = Time.unscaledTime;
            Play(cue, HitGain);
        }

        public void Play(Cue cue) { Play(cue, 1f); }
        public void Play(Cue cue, float gain)
        {
            // Nothing plays, and PlayedCount stays the same, while disabled or in batch mode.
            if (cue.Clip == null || !isActiveAndEnabled || UnityEngine.Application.isBatchMode) return;
            // An idle voice is reused first; when all 8 exist and are busy, the cue is dropped.
            AudioSource voice = _voices.Find(item => !item.isPlaying);
            if (voice == null)
            {
                if (_voices.Count >= 8) return;
                var host = new GameObject("Block sound");
                host.transform.SetParent(transform, false);
                voice = host.AddComponent<AudioSource>();
                // The voice is fully 3D with linear falloff from 1 to 24 units.
                voice.playOnAwake = false; voice.loop = false; voice.spatialBlend = 1f;
                voice.ignoreListenerVolume = false; voice.minDistance = 1f; voice.maxDistance = 24f;
                voice.rolloffMode = AudioRolloffMode.Linear;
                _voices.Add(voice);
            }
            // Routes the voice through the Footsteps group at the requested gain.
            IxdeZaAudioChannel.Bind(voice, IxdeZaAudioGroup.Footsteps, gain);
            // Pitch is randomized between 0.96 and 1.04 on each play.
            voice.pitch = Random.Range(0.96f, 1.04f); voice.transform.position = cue.Position;
            voice.clip = cue.Clip; voice.Play(); PlayedCount++;
        }

        /// <summary>
        /// Voices are stopped but kept for reuse.
        /// </summary>
        public void Clear()
        {
            _pending.Clear();
            foreach (var voice in _voices) { voice.Stop(); voice.clip = null; }
        }

        void OnEnable() { SuppressNativeSounds(); }
        /// <summary>
        /// Restoring the clips lets the engine play its own block sounds again while this component
        /// is off.
        /// </summary>
        void OnDisable() { Clear(); RestoreNativeSounds(); }
    }
}
