/*
 * Stores client settings as JSON through a pluggable string store, and provides a store backed by
 * Unity PlayerPrefs. On save, the repository copies the settings into a private serializable class
 * and writes them with Unity's JsonUtility. On load, it parses that JSON back and migrates older
 * schema versions by putting fixed defaults in place of fields those versions lacked. A missing,
 * malformed or out-of-range payload, or any exception, yields the default settings instead. Input
 * bindings are written as enum-name strings and read back onto a default profile, skipping any
 * entry that fails validation.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using IxdeZa.Core.Content;

namespace IxdeZa.UI
{
    public sealed class IxdeZaClientSettingsRepository
    {
        private readonly IIxdeZaClientSettingsStore _store;

        public IxdeZaClientSettingsRepository(IIxdeZaClientSettingsStore store)
        {
            // The store is checked once here, so Load and Save can use it without null checks.
            _store = store ?? throw new ArgumentNullException(nameof(store));
        }

        public IxdeZaClientSettings Load()
        {
            // Exceptions from the store, from JsonUtility or from the settings constructor all end
            // in the catch and return Default, so Load never throws.
            try
            {
                var json = _store.Load();
                if (string.IsNullOrWhiteSpace(json))
                    return IxdeZaClientSettings.Default;
                var data = JsonUtility.FromJson<SettingsData>(json);
                // Only versions 1 through 8 are accepted; a payload without the field deserializes
                // to 0 and gets the defaults.
                if (data == null || data.schemaVersion < 1 || data.schemaVersion > 8)
                    return IxdeZaClientSettings.Default;
                if (!LocaleId.TryParse(data.locale, out var locale))
                    return IxdeZaClientSettings.Default;
                // Bindings were first stored in version 2, so version 1 payloads get the default
                // profile.
                var bindings = data.schemaVersion >= 2 ? DeserializeBindings(data.bindings) : IxdeZaGameplayInputBindingProfile.CreateDefault();
                // Each argument falls back to a fixed value when the payload predates its field.
                // Version 1 has no per-channel volumes, below 4 has no display settings (distance
                // 8, fullscreen and vsync on, limit 0), below 5 has no quality settings, and below
                // 7 has no distance and detail settings, with cave culling off. Distant terrain is
                // taken as stored in version 8 and raised to at least 1 otherwise: a version 6
                // value of 0 becomes Math.Max(0, 1) = 1, and a version 3 payload also yields 1.
                return new IxdeZaClientSettings(
                    locale, data.uiScale, data.masterVolume, data.mouseSensitivity, data.onboardingEnabled,
                    data.schemaVersion == 1 ? 1f : data.effectsVolume,
                    data.schemaVersion == 1 ? 0.7f : data.environmentVolume,
                    data.schemaVersion == 1 ? 0.4f : data.musicVolume,
                    data.schemaVersion == 1 ? 0.6f : data.uiVolume,
                    bindings,
                    data.schemaVersion >= 4 ? data.viewDistance : 8,
                    data.schemaVersion < 4 || data.fullscreen,
                    data.schemaVersion < 4 || data.verticalSync,
                    data.schemaVersion >= 4 ? data.frameRateLimit : 0,
                    data.schemaVersion >= 5 ? data.shadowQuality : 2,
                    data.schemaVersion >= 5 ? data.antiAliasing : 2,
                    data.schemaVersion < 5 || data.smoothLighting,
                    data.schemaVersion < 5 || data.bloom,
                    data.schemaVersion >= 5 ? data.effectsDetail : 2,
                    data.schemaVersion >= 8 ? data.distantTerrain : Math.Max(data.schemaVersion >= 6 ? data.distantTerrain : 0, 1),
                    data.schemaVersion >= 7 ? data.shadowDistance : 1,
                    data.schemaVersion >= 7 ? data.shaderDetail : 2,
                    data.schemaVersion >= 7 ? data.simulationDistance : 1,
                    data.schemaVersion >= 7 ? data.detailDistance : 2,
                    data.schemaVersion >= 7 && data.caveCulling);
            }
            catch (Exception)
            {
                return IxdeZaClientSettings.Default;
            }
        }

        public void Save(IxdeZaClientSettings settings)
        {
            // Unlike Load, Save rejects bad input by throwing.
            if (settings == null)
                throw new ArgumentNullException(nameof(settings));
            // The version comes from the settings object, not a constant; if it fell outside 1..8,
            // Load would return the defaults for the saved data.
            var data = new SettingsData
            {
                schemaVersion = settings.SchemaVersion, locale = settings.Locale.Value,
                uiScale = settings.UiScale, masterVolume = settings.MasterVolume,
                mouseSensitivity = settings.MouseSensitivity, onboardingEnabled = settings.OnboardingEnabled,
                effectsVolume = settings.EffectsVolume, environmentVolume = settings.EnvironmentVolume,
                musicVolume = settings.MusicVolume, uiVolume = settings.UiVolume,
                bindings = SerializeBindings(settings.InputBindings),
                viewDistance = settings.ViewDistanceChunks, fullscreen = settings.Fullscreen,
                verticalSync = settings.VerticalSync, frameRateLimit = settings.FrameRateLimit,
                shadowQuality = settings.ShadowQuality,
                antiAliasing = settings.AntiAliasing, smoothLighting = settings.SmoothLighting,
                bloom = settings.Bloom, effectsDetail = settings.EffectsDetail, distantTerrain = settings.DistantTerrain,
                shadowDistance = settings.ShadowDistance, shaderDetail = settings.ShaderDetail,
                simulationDistance = settings.SimulationDistance, detailDistance = settings.DetailDistance,
                caveCulling = settings.CaveCulling
            };
            _store.Save(JsonUtility.ToJson(data));
        }

        /// <summary>
        /// Writes one entry per value of the action enum, including values that DeserializeBindings
        /// later skips. A null profile is stored as the default one.
        /// </summary>
        private static BindingData[] SerializeBindings(IxdeZaGameplayInputBindingProfile profile)
        {
            var source = profile ?? IxdeZaGameplayInputBindingProfile.CreateDefault();
            var result = new List<BindingData>();
            foreach (IxdeZaGameplayInputAction action in Enum.GetValues(typeof(IxdeZaGameplayInputAction)))
            {
                var binding = source.GetBinding(action);
                result.Add(new BindingData
                {
                    action = action.ToString(),
                    primary = binding.Primary.ToString(),
                    secondary = binding.Secondary == Key.None ? string.Empty : binding.Secondary.ToString(),
                    requiredModifiers = binding.RequiredModifiers.ToString(),
                    exactModifiers = binding.ExactModifiers
                });
            }
            return result.ToArray();
        }

        /// <summary>
        /// Starts from the default profile, so any action that is absent or rejected keeps its
        /// default binding.
        /// </summary>
        private static IxdeZaGameplayInputBindingProfile DeserializeBindings(BindingData[] serialized)
        {
            var result = IxdeZaGameplayInputBindingProfile.CreateDefault();
            if (serialized == null) return result;
            for (var i = 0; i < serialized.Length; i++)
            {
                var item = serialized[i];
                // Enum.TryParse also accepts numeric strings, so the IsDefined checks reject
                // numbers outside the enums. The None and PointerMode actions are never loaded.
                if (item == null || !Enum.TryParse(item.action, false, out IxdeZaGameplayInputAction action)
                    || !Enum.TryParse(item.primary, false, out Key primary) || primary == Key.None
                    || !Enum.IsDefined(typeof(Key), primary)
                    || !Enum.IsDefined(typeof(IxdeZaGameplayInputAction), action)
                    || action == IxdeZaGameplayInputAction.None
                    || action == IxdeZaGameplayInputAction.PointerMode)
                    continue;
                var secondary = Key.None;
                // A non-empty secondary that does not parse to a defined key other than None
                // discards the whole entry, not just the secondary key.
                if (!string.IsNullOrWhiteSpace(item.secondary)
                    && (!Enum.TryParse(item.secondary, false, out secondary) || secondary == Key.None
                        || !Enum.IsDefined(typeof(Key), secondary)))
                    continue;
                var required = IxdeZaInputModifiers.None;
                // TryParse accepts the comma-separated flag names that ToString writes, such as
                // "Shift, Control".
                if (!string.IsNullOrWhiteSpace(item.requiredModifiers)
                    && !Enum.TryParse(item.requiredModifiers, false, out required))
                    continue;
                // Rejects any modifier bit other than Shift, Control or Alt; for example, a
                // numeric string that sets another bit parses but is skipped here.
                if ((required & ~(IxdeZaInputModifiers.Shift | IxdeZaInputModifiers.Control
                    | IxdeZaInputModifiers.Alt)) != IxdeZaInputModifiers.None)
                    continue;
                var binding = new IxdeZaKeyBinding(primary, secondary, required, item.exactModifiers);
                // A binding that uses a reserved key is dropped, and the action keeps its default.
                if (!IxdeZaGameplayInputBindingProfile.UsesReservedKey(binding))
                    result = result.WithBinding(action, binding);
            }
            return result;
        }

        [Serializable]
        private sealed class SettingsData
        {
            public int schemaVersion;
            public string locale;
            public float uiScale;
            public float masterVolume;
            public float mouseSensitivity;
            public bool onboardingEnabled;
            public float effectsVolume;
            public float environmentVolume;
            public float musicVolume;
            public float uiVolume;
            public BindingData[] bindings;
            public int viewDistance;
            public bool fullscreen;
            public bool verticalSync;
            public int frameRateLimit;
            public int shadowQuality;
            public int antiAliasing;
            public int effectsDetail;
            public int distantTerrain;
            public int shadowDistance;
            public int shaderDetail;
            public int simulationDistance;
            public int detailDistance;
            public bool smoothLighting;
            public bool bloom;
            public bool caveCulling;
        }

        /// <summary>
        /// Actions, keys and modifiers are stored by name, so their meaning does not depend on the
        /// enums' numeric values.
        /// </summary>
        [Serializable] private sealed class BindingData { public string action; public string primary; public string secondary; public string requiredModifiers; public bool exactModifiers; }
    }

    public sealed class PlayerPrefsIxdeZaClientSettingsStore : IIxdeZaClientSettingsStore
    {
        /// <summary>
        /// Renaming this key would leave data saved under the old key unread, and Load would return
        /// defaults.
        /// </summary>
        private const string SettingsKey = "ixdeza.client-settings.v1";

        public string Load()
        {
            // A missing key returns null, which the repository treats as no saved settings.
            if (!PlayerPrefs.HasKey(SettingsKey))
                return null;
            return PlayerPrefs.GetString(SettingsKey);
        }

        public void Save(string value)
        {
            if (value == null)
                throw new ArgumentNullException(nameof(value));
            PlayerPrefs.SetString(SettingsKey, value);
            // Writes the preferences to storage now instead of waiting for Unity to do so on exit.
            PlayerPrefs.Save();
        }
    }
}
