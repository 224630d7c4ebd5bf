/*
 * Builds the in-panel settings page on demand and applies a confirmed settings object across the
 * client. BuildSettingsControls hides the generic panel body and reuses the page if it already
 * exists. Otherwise it creates the page, right after the title, around a draft that persists
 * between builds. ApplySettings stores and saves the settings, rebuilds localization and display
 * state, notifies listeners, closes the panel and re-renders the latest snapshot.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using IxdeZa.Core.Content;
using IxdeZa.Core.Presentation;

namespace IxdeZa.UI
{
    public sealed partial class IxdeZaGameplayHud : MonoBehaviour
    {
        private float SettingsControlsHeight() =>
            SettingsPanelHeight;

        private void ResetSettingsControls()
        {
            // The object is deactivated first, so it disappears at once even though Destroy takes
            // effect only at the end of the frame; in edit mode DestroyImmediate is used instead.
            if (_settingsControls != null)
            {
                _settingsControls.SetActive(false);
                if (Application.isPlaying)
                {
                    Destroy(_settingsControls);
                }
                else
                {
                    DestroyImmediate(_settingsControls);
                }
            }

            _settingsControls = null;
        }

        private void BuildSettingsControls()
        {
            _panelBody.gameObject.SetActive(false);
            if (_settingsControls != null)
            {
                _settingsControls.SetActive(true);
                return;
            }

            // The draft is created only once, so edits survive closing and reopening the page
            // until _settingsDraft is replaced elsewhere.
            _settingsDraft ??= new IxdeZaClientSettingsDraft(_playerUiSettings);
            _settingsControls = CreateObject("Gameplay Settings", _panelSurface,
                typeof(VerticalLayoutGroup), typeof(LayoutElement));
            _settingsControls.transform.SetSiblingIndex(_panelTitle.transform.GetSiblingIndex() + 1);
            _settingsControls.GetComponent<LayoutElement>().flexibleHeight = 1f;
            _settingsControls.GetComponent<LayoutElement>().flexibleWidth = 1f;
            _settingsControls.GetComponent<LayoutElement>().preferredHeight = SettingsPanelHeight;
            var layout = _settingsControls.GetComponent<VerticalLayoutGroup>();
            layout.childControlHeight = layout.childControlWidth = true;
            layout.childForceExpandHeight = false;
            var settings = new IxdeZaSettingsPage(_settingsControls.GetComponent<RectTransform>(), _localization,
                HudVietnamese, _settingsDraft, ApplySettings, ClosePanel,
                () => TogglePanel(IxdeZaGameplayPanel.Controls),
                () => IxdeZaAudioChannel.Apply(_settingsDraft.ToSettings()));
            settings.Build();
        }

        private void ApplySettings(IxdeZaClientSettings applied)
        {
            _playerUiSettings = applied;
            ConfigureInputBindings(_playerUiSettings.InputBindings);
            _playerUiSettingsRepository?.Save(_playerUiSettings);
            // Localization is rebuilt for the new locale before Render, so the re-rendered HUD
            // uses the new language.
            _localization = new LocalizationService(_playerUiActivePack, _playerUiSettings.Locale);
            // The item catalog is switched to Vietnamese only when the locale is vi-VN, and only
            // if a projection exists.
            _itemCatalogProjection = _itemCatalogProjection?.WithLanguage(
                _playerUiSettings.Locale == LocaleId.Parse("vi-VN"));
            UiRoot.SetUiScale(_playerUiSettings.UiScale);
            IxdeZaAudioChannel.Apply(_playerUiSettings);
            IxdeZaDisplaySettings.Apply(_playerUiSettings);
            ClientSettingsChanged?.Invoke(_playerUiSettings);
            ClosePanel();
            Render(_latestSnapshot);
        }
    }
}
