/*
 * Round-trips client settings through IxdeZaClientSettingsRepository over an in-memory string
 * store, and checks how loading treats stored text it cannot use. Unparseable JSON, an unknown
 * schema version and an empty locale all fall back to the defaults, and a binding moved onto F5
 * keeps the default key.
 */
using IxdeZa.Core.Content;
using IxdeZa.UI;
using UnityEngine.InputSystem;
using Xunit;

namespace IxdeZa.Tests.UI
{
    public sealed class ClientSettingsRepositoryTests
    {
        /// <summary>
        /// Store that holds the serialized settings in one string, so a test can read or edit
        /// exactly what was saved.
        /// </summary>
        sealed class MemoryStore : IIxdeZaClientSettingsStore
        {
            public string Value;
            public string Load() => Value;
            public void Save(string value) => Value = value;
        }

        [Fact]
        public void SavedSettingsAndARebindingReadBack()
        {
            var store = new MemoryStore();
            var repository = new IxdeZaClientSettingsRepository(store);
            var bindings = IxdeZaGameplayInputBindingProfile.CreateDefault()
                .WithBinding(IxdeZaGameplayInputAction.Inventory, new IxdeZaKeyBinding(Key.I, Key.None, IxdeZaInputModifiers.None, true))
                .WithBinding(IxdeZaGameplayInputAction.Escape, new IxdeZaKeyBinding(Key.Backquote));
            repository.Save(new IxdeZaClientSettings(LocaleId.Parse("en-US"), 1.25f, 0.5f, 2f, false,
                musicVolume: 0.1f, inputBindings: bindings));

            IxdeZaClientSettings read = repository.Load();

            Assert.Equal(LocaleId.Parse("en-US"), read.Locale);
            Assert.Equal(1.25f, read.UiScale);
            Assert.Equal(0.5f, read.MasterVolume);
            Assert.Equal(2f, read.MouseSensitivity);
            Assert.Equal(0.1f, read.MusicVolume);
            Assert.False(read.OnboardingEnabled);
            Assert.Equal(Key.I, read.InputBindings.GetBinding(IxdeZaGameplayInputAction.Inventory).Primary);
            Assert.Equal("I", read.InputBindings.GetDisplayLabel(IxdeZaGameplayInputAction.Inventory));
            Assert.Equal(Key.Backquote, read.InputBindings.GetBinding(IxdeZaGameplayInputAction.Escape).Primary);
        }

        [Theory]
        [InlineData("not json")]
        [InlineData("{\"schemaVersion\":9,\"locale\":\"en-US\",\"uiScale\":1}")]
        [InlineData("{\"schemaVersion\":3,\"locale\":\"\",\"uiScale\":1}")]
        public void AStoredValueTheCodeCannotUseGivesTheDefaults(string stored)
        {
            var repository = new IxdeZaClientSettingsRepository(new MemoryStore { Value = stored });

            IxdeZaClientSettings read = repository.Load();
            Assert.Equal(IxdeZaClientSettings.Default.Locale, read.Locale);
            Assert.Equal(IxdeZaClientSettings.Default.UiScale, read.UiScale);
            Assert.Equal(IxdeZaClientSettings.Default.MouseSensitivity, read.MouseSensitivity);
        }

        [Fact]
        public void AStoredBindingOnTheReservedViewKeyKeepsTheDefault()
        {
            var store = new MemoryStore();
            var repository = new IxdeZaClientSettingsRepository(store);
            repository.Save(IxdeZaClientSettings.Default);
            // The default settings store Inventory's primary as E; rewriting that text to F5 puts
            // the binding on the key the test name calls reserved.
            store.Value = store.Value.Replace("\"primary\":\"E\"", "\"primary\":\"F5\"");

            Assert.Contains("F5", store.Value);
            // Load keeps E for Inventory instead of taking F5.
            Assert.Equal(Key.E, repository.Load().InputBindings.GetBinding(IxdeZaGameplayInputAction.Inventory).Primary);
        }
    }
}
