/*
 * Maps each built-in block sound material to an immutable bundle of break-effect numbers: chip
 * count, size and stretch, launch speeds, bounce, lifetime, dust and a fallback colour. For builds
 * a fresh value on every call through a single switch, so there is no cache, no shared state and
 * no call order to keep. Nothing here spawns particles; the struct only carries numbers for
 * whatever reads them.
 */
using IxdeZa.Packs.BuiltIn;
using UnityEngine;
using IxdeZa.Vfx;

namespace IxdeZa.Bootstrap.Vfx
{
    /// <summary>
    /// What a block leaves behind when it breaks: the shape and crowd of its chips, chosen
    /// per material. Materials without a style of their own get the default neutral grey
    /// crumble.
    /// </summary>
    public readonly struct VoxelVfxStyle
    {
        /// <summary>
        /// Every argument is stored as given, with no clamping or checks, so a negative count or a
        /// zero life passes straight through. dustLift and tintOnly are optional and default to 0.6
        /// and false. Note that default(VoxelVfxStyle) bypasses this constructor and yields zero
        /// chips, zero life and a fully transparent colour, not the grey default style.
        /// </summary>
        public VoxelVfxStyle(
            int chips,
            Vector2 chipSize,
            Vector3 chipStretch,
            float burstSpeed,
            float upward,
            float bounce,
            float life,
            int dust,
            Color fallbackColor,
            float dustLift = 0.6f,
            bool tintOnly = false)
        {
            Chips = chips;
            ChipSize = chipSize;
            ChipStretch = chipStretch;
            BurstSpeed = burstSpeed;
            Upward = upward;
            Bounce = bounce;
            Life = life;
            Dust = dust;
            FallbackColor = fallbackColor;
            DustLift = dustLift;
            TintOnly = tintOnly;
        }

        /// <summary>How many chips spawn at the cell.</summary>
        public int Chips { get; }

        /// <summary>Chip width/height.</summary>
        public Vector2 ChipSize { get; }

        /// <summary>How much the chip is stretched per axis.</summary>
        public Vector3 ChipStretch { get; }

        /// <summary>Outward speed baseline.</summary>
        public float BurstSpeed { get; }

        /// <summary>Upward kick.</summary>
        public float Upward { get; }

        /// <summary>Bounce weight.</summary>
        public float Bounce { get; }

        /// <summary>Particle lifetime in seconds.</summary>
        public float Life { get; }

        /// <summary>Dust count layered behind the chips.</summary>
        public int Dust { get; }

        /// <summary>
        /// The block's own colour when none is supplied.
        /// </summary>
        public Color FallbackColor { get; }

        /// <summary>How far the dust rises.</summary>
        public float DustLift { get; }

        /// <summary>The block has nothing to break up: colour only.</summary>
        public bool TintOnly { get; }

        /// <summary>
        /// Returns a new value per call; since this is a struct, nothing is allocated on the heap.
        /// Any material value not named below, cast integers included, falls through to the default
        /// case.
        /// </summary>
        public static VoxelVfxStyle For(BuiltInBlockSoundMaterial material)
        {
            switch (material)
            {
                // One of four cases with a non-uniform stretch (with Wood, MetalMesh and Clay);
                // here y is 1.9 against 0.6 on x and z, so chips come out tall and thin.
                case BuiltInBlockSoundMaterial.GenericStack:
                    return new VoxelVfxStyle(
                        chips: 12,
                        chipSize: new Vector2(0.07f, 0.13f),
                        chipStretch: new Vector3(0.6f, 1.9f, 0.6f),
                        burstSpeed: 2.6f, upward: 2.4f, bounce: 0.35f,
                        life: 1.4f, dust: 3,
                        fallbackColor: new Color(0.55f, 0.4f, 0.24f),
                        dustLift: 0.6f);

                // Six dust motes with a low lift of 0.45, more dust than the chip-heavy
                // GenericStack but kept lower.
                case BuiltInBlockSoundMaterial.Plant:
                    return new VoxelVfxStyle(
                        chips: 10,
                        chipSize: new Vector2(0.06f, 0.12f),
                        chipStretch: Vector3.one,
                        burstSpeed: 2.0f, upward: 2.2f, bounce: 0.15f,
                        life: 1.1f, dust: 6,
                        fallbackColor: new Color(0.45f, 0.32f, 0.2f),
                        dustLift: 0.45f);

                // Shares the smallest chip size (0.04 by 0.08) with Fluid and the largest dust
                // count (8) with Glass, with the lowest dust lift of 0.35.
                case BuiltInBlockSoundMaterial.Stone:
                    return new VoxelVfxStyle(
                        chips: 14,
                        chipSize: new Vector2(0.04f, 0.08f),
                        chipStretch: Vector3.one,
                        burstSpeed: 1.8f, upward: 2.0f, bounce: 0.1f,
                        life: 0.9f, dust: 8,
                        fallbackColor: new Color(0.86f, 0.78f, 0.55f),
                        dustLift: 0.35f);

                // The y stretch of 0.35 against 1.2 on x and z flattens chips into slabs, the
                // opposite of GenericStack.
                case BuiltInBlockSoundMaterial.Wood:
                    return new VoxelVfxStyle(
                        chips: 10,
                        chipSize: new Vector2(0.05f, 0.10f),
                        chipStretch: new Vector3(1.2f, 0.35f, 1.2f),
                        burstSpeed: 2.0f, upward: 2.6f, bounce: 0.2f,
                        life: 1.2f, dust: 3,
                        fallbackColor: new Color(0.38f, 0.6f, 0.25f),
                        dustLift: 0.6f);

                // Lowest non-zero bounce (0.05) and slow burst, so shards settle almost where they
                // land.
                case BuiltInBlockSoundMaterial.Glass:
                    return new VoxelVfxStyle(
                        chips: 12,
                        chipSize: new Vector2(0.05f, 0.10f),
                        chipStretch: Vector3.one,
                        burstSpeed: 1.6f, upward: 2.0f, bounce: 0.05f,
                        life: 0.9f, dust: 8,
                        fallbackColor: new Color(0.93f, 0.95f, 1.0f),
                        dustLift: 0.5f);

                // The most chips (16) and the fastest burst (3.2), no dust at all, and a z stretch
                // of 0.2 that makes each chip nearly flat in one axis.
                case BuiltInBlockSoundMaterial.MetalMesh:
                    return new VoxelVfxStyle(
                        chips: 16,
                        chipSize: new Vector2(0.05f, 0.12f),
                        chipStretch: new Vector3(1.3f, 1.3f, 0.2f),
                        burstSpeed: 3.2f, upward: 2.0f, bounce: 0.45f,
                        life: 1.0f, dust: 0,
                        fallbackColor: new Color(0.75f, 0.9f, 0.95f),
                        dustLift: 0.6f);

                // Highest bounce of any case (0.5), with only 9 chips and 2 dust.
                case BuiltInBlockSoundMaterial.Metal:
                    return new VoxelVfxStyle(
                        chips: 9,
                        chipSize: new Vector2(0.06f, 0.11f),
                        chipStretch: Vector3.one,
                        burstSpeed: 2.8f, upward: 2.6f, bounce: 0.5f,
                        life: 1.3f, dust: 2,
                        fallbackColor: new Color(0.6f, 0.62f, 0.66f),
                        dustLift: 0.6f);

                // Ties ClothAndHide for the slowest burst (1.5) but has the highest dust lift
                // (0.7).
                case BuiltInBlockSoundMaterial.Clay:
                    return new VoxelVfxStyle(
                        chips: 10,
                        chipSize: new Vector2(0.06f, 0.11f),
                        chipStretch: new Vector3(1.1f, 0.6f, 1.1f),
                        burstSpeed: 1.5f, upward: 2.4f, bounce: 0.1f,
                        life: 1.3f, dust: 4,
                        fallbackColor: new Color(0.9f, 0.88f, 0.84f),
                        dustLift: 0.7f);

                // The only case that sets tintOnly; it also has zero bounce, no dust, the shortest
                // life (0.6 s) and the strongest upward kick (3).
                case BuiltInBlockSoundMaterial.Fluid:
                    return new VoxelVfxStyle(
                        chips: 10,
                        chipSize: new Vector2(0.04f, 0.08f),
                        chipStretch: Vector3.one,
                        burstSpeed: 2.2f, upward: 3f, bounce: 0f,
                        life: 0.6f, dust: 0,
                        fallbackColor: new Color(0.35f, 0.55f, 0.85f),
                        dustLift: 0.6f,
                        tintOnly: true);

                // Fewest chips of any case (6).
                case BuiltInBlockSoundMaterial.ClothAndHide:
                    return new VoxelVfxStyle(
                        chips: 6,
                        chipSize: new Vector2(0.05f, 0.09f),
                        chipStretch: Vector3.one,
                        burstSpeed: 1.5f, upward: 2f, bounce: 0.2f,
                        life: 0.9f, dust: 2,
                        fallbackColor: new Color(0.7f, 0.7f, 0.7f),
                        dustLift: 0.6f);

                // Uniform stretch with the tallest base chip height (0.14) and the joint longest
                // life (1.4 s) alongside GenericStack.
                default:
                    return new VoxelVfxStyle(
                        chips: 12,
                        chipSize: new Vector2(0.07f, 0.14f),
                        chipStretch: Vector3.one,
                        burstSpeed: 2.4f, upward: 2.3f, bounce: 0.3f,
                        life: 1.4f, dust: 4,
                        fallbackColor: new Color(0.5f, 0.5f, 0.52f),
                        dustLift: 0.5f);
            }
        }
    }
}
