/*
 * Immutable tuning for one actor's needs: which ability resources stand for hunger, thirst and
 * health, how fast hunger and thirst fall, and how often and how hard starvation, dehydration and
 * regeneration act. A resource handle that is not valid switches that need off through HasHunger,
 * HasThirst and HasHealth, and SurvivalNeedsAuthority then skips every step tied to it.
 */
using System;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.Simulation
{
    /// <summary>
    /// Content-driven configuration for an actor's hunger and thirst survival needs.
    /// Hunger/thirst are stored as resource levels registered with <see cref="AbilityAuthority"/>.
    /// </summary>
    public sealed class SurvivalNeedsProfile
    {
        /// <summary>
        /// With the defaults, hunger falls one point every 20 s and thirst one every 12.5 s;
        /// starvation deals 2 health every 4 s, dehydration 3 every 3 s, and regeneration adds 1
        /// every 5 s once hunger is at least 80 and thirst at least 50.
        /// </summary>
        public SurvivalNeedsProfile(
            ContentHandle hungerResource,
            ContentHandle thirstResource,
            ContentHandle healthResource,
            float hungerDecayRatePerSecond = 0.05f,
            float thirstDecayRatePerSecond = 0.08f,
            float starvationDamageInterval = 4.0f,
            int starvationDamage = 2,
            float dehydrationDamageInterval = 3.0f,
            int dehydrationDamage = 3,
            int satiatedThreshold = 80,
            int hydratedThreshold = 50,
            float healthRegenInterval = 5.0f,
            int healthRegenAmount = 1)
        {
            // Decay rates and damage or regeneration amounts may be zero, which disables that
            // effect, but not negative; the three intervals must be strictly positive.
            if (hungerDecayRatePerSecond < 0f) throw new ArgumentOutOfRangeException(nameof(hungerDecayRatePerSecond));
            if (thirstDecayRatePerSecond < 0f) throw new ArgumentOutOfRangeException(nameof(thirstDecayRatePerSecond));
            if (starvationDamageInterval <= 0f) throw new ArgumentOutOfRangeException(nameof(starvationDamageInterval));
            if (starvationDamage < 0) throw new ArgumentOutOfRangeException(nameof(starvationDamage));
            if (dehydrationDamageInterval <= 0f) throw new ArgumentOutOfRangeException(nameof(dehydrationDamageInterval));
            if (dehydrationDamage < 0) throw new ArgumentOutOfRangeException(nameof(dehydrationDamage));
            if (healthRegenInterval <= 0f) throw new ArgumentOutOfRangeException(nameof(healthRegenInterval));
            if (healthRegenAmount < 0) throw new ArgumentOutOfRangeException(nameof(healthRegenAmount));

            // Resource handles are not checked here; a handle that is not valid simply marks that
            // need as absent.
            HungerResource = hungerResource;
            ThirstResource = thirstResource;
            HealthResource = healthResource;
            HungerDecayRatePerSecond = hungerDecayRatePerSecond;
            ThirstDecayRatePerSecond = thirstDecayRatePerSecond;
            StarvationDamageInterval = starvationDamageInterval;
            StarvationDamage = starvationDamage;
            DehydrationDamageInterval = dehydrationDamageInterval;
            DehydrationDamage = dehydrationDamage;
            // Thresholds are unchecked and compared with >= against current levels, so a threshold
            // of 0 is already met while the need sits at 0.
            SatiatedThreshold = satiatedThreshold;
            HydratedThreshold = hydratedThreshold;
            HealthRegenInterval = healthRegenInterval;
            HealthRegenAmount = healthRegenAmount;
        }

        public ContentHandle HungerResource { get; }
        public ContentHandle ThirstResource { get; }
        public ContentHandle HealthResource { get; }

        public float HungerDecayRatePerSecond { get; }
        public float ThirstDecayRatePerSecond { get; }

        public float StarvationDamageInterval { get; }
        public int StarvationDamage { get; }

        public float DehydrationDamageInterval { get; }
        public int DehydrationDamage { get; }

        public int SatiatedThreshold { get; }
        public int HydratedThreshold { get; }

        public float HealthRegenInterval { get; }
        public int HealthRegenAmount { get; }

        public bool HasHunger => HungerResource.IsValid;
        public bool HasThirst => ThirstResource.IsValid;
        public bool HasHealth => HealthResource.IsValid;
    }
}
