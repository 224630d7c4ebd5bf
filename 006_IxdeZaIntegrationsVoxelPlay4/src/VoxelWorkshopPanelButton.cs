/*
 * Acts as a clickable 3D button on the workshop panel. A caller passes a workshop controller to
 * Interact, which sends the configured action to that controller and then refreshes the button's
 * look. The look is a MaterialPropertyBlock tint plus a scale multiplier, both taken from hover
 * and "selected". Selected means the controller's current state matches this button's value.
 * Slider buttons turn the hit point's local X into a 0..1 value and, every frame, move a marker
 * and rewrite a value label to match the controller. Code sets the button up through Configure,
 * ConfigureSlider or ConfigureColorPreview, and Update re-checks selection and slider state each
 * frame in play.
 */
using UnityEngine;

namespace IxdeZa.Integrations.VoxelPlay4
{
    [DisallowMultipleComponent]
    [RequireComponent(typeof(Renderer))]
    public sealed class VoxelWorkshopPanelButton : MonoBehaviour
    {
        [SerializeField]
        private VoxelWorkshopPanelAction action;

        /// <summary>
        /// The mode applied by SetTask and compared by IsSelected.
        /// </summary>
        [SerializeField]
        private VoxelWorkshopMode task;

        /// <summary>
        /// The colour applied by SetColor. IsSelected compares it exactly with the controller's
        /// paint colour.
        /// </summary>
        [SerializeField]
        private Color32 valueColor = Color.white;

        /// <summary>
        /// Its meaning depends on the action: a step for the brush and rotation adjustments, and an
        /// index for time presets, surface targets and texture presets.
        /// </summary>
        [SerializeField]
        private int amount;

        [SerializeField]
        private string interactionLabel = "Interact";

        [SerializeField]
        private bool canInteract = true;

        [SerializeField]
        private bool slider;

        [SerializeField]
        private Transform sliderMarker;

        [SerializeField]
        private TextMesh sliderValueLabel;

        /// <summary>
        /// The base tint before the selection and hover brightening. A colour-preview button
        /// ignores it once a controller is known.
        /// </summary>
        [SerializeField]
        private Color32 visualColor = new Color32(35, 65, 90, 255);

        private Renderer targetRenderer;
        /// <summary>
        /// Holds per-renderer colour overrides, so the shared material is never changed or
        /// instanced.
        /// </summary>
        private MaterialPropertyBlock propertyBlock;
        private VoxelWorkshopController workshop;
        /// <summary>
        /// Zero means the resting scale has not been captured yet.
        /// </summary>
        private Vector3 restingScale;
        private bool hovered;
        private bool selected;

        public string InteractionLabel => interactionLabel;

        /// <summary>
        /// None and ShowColorPreview can never be interacted with, whatever the flag says.
        /// </summary>
        public bool CanInteract =>
            canInteract &&
            action != VoxelWorkshopPanelAction.None &&
            action != VoxelWorkshopPanelAction.ShowColorPreview;

        public VoxelWorkshopPanelAction Action => action;

        public bool IsSlider => slider;

        private void Awake()
        {
            CacheReferences();
            ApplyVisual();
        }

        private void OnEnable()
        {
            CacheReferences();
            ApplyVisual();
        }

        /// <summary>
        /// Re-caching here lets inspector edits show up in the tint without entering play mode.
        /// </summary>
        private void OnValidate()
        {
            CacheReferences();
            ApplyVisual();
        }

        private void Update()
        {
            if (!Application.isPlaying) return;
            if (workshop == null)
                workshop = GetComponentInParent<VoxelWorkshopController>();

            // The property block is rewritten only when selection changes. ApplyDynamicState still
            // runs every frame so sliders and the colour preview follow the controller.
            bool nextSelected = IsSelected(workshop);
            if (nextSelected != selected)
            {
                selected = nextSelected;
                ApplyVisual();
            }

            ApplyDynamicState();
        }

        private void OnDisable()
        {
            // Restores the unscaled size so a hover or selection enlargement does not stay after
            // the button is disabled.
            if (restingScale != Vector3.zero)
                transform.localScale = restingScale;
        }

        public void Configure(
            VoxelWorkshopPanelAction nextAction,
            string label,
            Color32 color,
            VoxelWorkshopMode nextTask = VoxelWorkshopMode.Build,
            int nextAmount = 0,
            Color32 nextValueColor = default,
            bool interactable = true)
        {
            action = nextAction;
            // A blank or whitespace label falls back to "Interact".
            interactionLabel = string.IsNullOrWhiteSpace(label) ? "Interact" : label;
            visualColor = color;
            task = nextTask;
            amount = nextAmount;
            valueColor = nextValueColor;
            canInteract = interactable;
            // Slider settings are cleared here, which turns a reconfigured slider back into a
            // plain button. ConfigureSlider sets them again right after calling this.
            slider = false;
            sliderMarker = null;
            sliderValueLabel = null;
            CacheReferences();
            ApplyVisual();
        }

        public void ConfigureSlider(
            VoxelWorkshopPanelAction nextAction,
            string label,
            Color32 color,
            Transform marker,
            TextMesh valueLabel)
        {
            // Task, amount and value colour take their defaults, because slider actions read only
            // the hit position.
            Configure(nextAction, label, color);
            slider = true;
            sliderMarker = marker;
            sliderValueLabel = valueLabel;
            ApplyDynamicState();
        }

        public void ConfigureColorPreview(string label)
        {
            // Made non-interactable. ApplyVisual tints this button with the controller's live
            // paint colour instead of visualColor.
            Configure(VoxelWorkshopPanelAction.ShowColorPreview, label, Color.white, interactable: false);
        }

        public bool Interact(VoxelWorkshopController targetWorkshop)
        {
            // The button's own position maps to local X 0, so a slider set through this overload
            // receives 0.5.
            return Interact(targetWorkshop, transform.position);
        }

        public bool Interact(VoxelWorkshopController targetWorkshop, Vector3 worldPoint)
        {
            if (!CanInteract || targetWorkshop == null) return false;
            // The controller is kept so that later Updates and visual refreshes use it.
            workshop = targetWorkshop;
            // Computed for every action, but only slider actions use it. A hit at local X 0.3
            // gives 0.8, and a hit at -0.7 clamps to 0.
            float value = SliderValueFromLocalX(transform.InverseTransformPoint(worldPoint).x);

            switch (action)
            {
                case VoxelWorkshopPanelAction.SetTask:
                    targetWorkshop.SetMode(task);
                    break;
                case VoxelWorkshopPanelAction.SetColor:
                    targetWorkshop.SetPaintColor(valueColor);
                    break;
                case VoxelWorkshopPanelAction.AdjustBlockBrush:
                    targetWorkshop.AdjustBlockBrush(amount); break;
                case VoxelWorkshopPanelAction.AdjustMicroBrush:
                    targetWorkshop.AdjustMicroBrush(amount); break;
                case VoxelWorkshopPanelAction.AdjustPlacementRotation:
                    targetWorkshop.StepPlacementRotation(amount); break;
                case VoxelWorkshopPanelAction.ClearSelection:
                    targetWorkshop.ClearSelection(); break;
                case VoxelWorkshopPanelAction.CaptureModel:
                    targetWorkshop.CaptureSelectionToMemory(); break;
                case VoxelWorkshopPanelAction.CreatePreview:
                    targetWorkshop.CreateOrReplacePreview(); break;
                case VoxelWorkshopPanelAction.SetHue:
                    targetWorkshop.SetHue(value); break;
                case VoxelWorkshopPanelAction.SetSaturation:
                    targetWorkshop.SetSaturation(value); break;
                case VoxelWorkshopPanelAction.SetBrightness:
                    targetWorkshop.SetBrightness(value); break;
                case VoxelWorkshopPanelAction.SetColorAlpha:
                    targetWorkshop.SetColorAlpha(value); break;
                case VoxelWorkshopPanelAction.SetMaterialOpacity:
                    targetWorkshop.SetMaterialOpacity(value); break;
                case VoxelWorkshopPanelAction.SetVoxelLight:
                    targetWorkshop.SetVoxelLightNormalized(value); break;
                case VoxelWorkshopPanelAction.SetMaterialPresetOpaque:
                    targetWorkshop.ApplyMaterialPreset(VoxelWorkshopMaterialPreset.Opaque); break;
                case VoxelWorkshopPanelAction.SetMaterialPresetGlass:
                    targetWorkshop.ApplyMaterialPreset(VoxelWorkshopMaterialPreset.Glass); break;
                case VoxelWorkshopPanelAction.SetMaterialPresetGlow:
                    targetWorkshop.ApplyMaterialPreset(VoxelWorkshopMaterialPreset.Glow); break;
                case VoxelWorkshopPanelAction.SetTimeOfDay:
                    targetWorkshop.SetTimeOfDayNormalized(value); break;
                case VoxelWorkshopPanelAction.SetDayCycleSpeed:
                    targetWorkshop.SetDayCycleSpeedNormalized(value); break;
                case VoxelWorkshopPanelAction.PauseDayCycle:
                    targetWorkshop.PauseDayCycle(); break;
                case VoxelWorkshopPanelAction.ResumeDayCycle:
                    targetWorkshop.ResumeDayCycle(); break;
                case VoxelWorkshopPanelAction.SetTimePreset:
                    targetWorkshop.SetTimePreset(amount); break;
                case VoxelWorkshopPanelAction.UndoLastEdit:
                    targetWorkshop.UndoLastEdit(); break;
                case VoxelWorkshopPanelAction.SetSurfaceTarget:
                    targetWorkshop.SetSurfaceTarget(amount); break;
                case VoxelWorkshopPanelAction.SetTexturePreset:
                    targetWorkshop.SetTexturePreset(amount); break;
                case VoxelWorkshopPanelAction.AutoSelectAll:
                    targetWorkshop.AutoSelectEditingBounds(); break;
                case VoxelWorkshopPanelAction.ClearPreview:
                    targetWorkshop.ClearPreview(); break;
                case VoxelWorkshopPanelAction.ExportObj:
                    targetWorkshop.ExportCurrentSelectionObj(); break;
                case VoxelWorkshopPanelAction.ExportMeshPrefab:
                    targetWorkshop.ExportCurrentSelectionPrefab(); break;
                // Any other action returns false and skips the visual refresh.
                default:
                    return false;
            }

            // Selection is recomputed at once, so the highlight changes in the same frame as the
            // click and not on the next Update.
            selected = IsSelected(targetWorkshop);
            ApplyVisual();
            ApplyDynamicState();
            return true;
        }

        public void SetHovered(bool value)
        {
            // An unchanged hover state returns early so the property block is not rewritten for
            // nothing.
            if (hovered == value) return;
            hovered = value;
            ApplyScale();
            ApplyVisual();
        }

        /// <summary>
        /// Lets a caller push a controller in and resync the tint, scale and slider without an
        /// interaction.
        /// </summary>
        public void RefreshVisual(VoxelWorkshopController targetWorkshop)
        {
            workshop = targetWorkshop;
            selected = IsSelected(targetWorkshop);
            ApplyVisual();
            ApplyDynamicState();
        }

        /// <summary>
        /// Only actions that pick a discrete value can show as selected. Every other action,
        /// including all sliders, returns false.
        /// </summary>
        private bool IsSelected(VoxelWorkshopController targetWorkshop)
        {
            if (targetWorkshop == null) return false;
            switch (action)
            {
                case VoxelWorkshopPanelAction.SetTask:
                    return targetWorkshop.Mode == task;
                case VoxelWorkshopPanelAction.SetColor:
                    // Equality covers all four channels, so a colour that differs only in alpha is
                    // not selected.
                    return targetWorkshop.PaintColor.Equals(valueColor);
                case VoxelWorkshopPanelAction.SetMaterialPresetOpaque:
                    return targetWorkshop.MaterialPreset == VoxelWorkshopMaterialPreset.Opaque;
                case VoxelWorkshopPanelAction.SetMaterialPresetGlass:
                    return targetWorkshop.MaterialPreset == VoxelWorkshopMaterialPreset.Glass;
                case VoxelWorkshopPanelAction.SetMaterialPresetGlow:
                    return targetWorkshop.MaterialPreset == VoxelWorkshopMaterialPreset.Glow;
                case VoxelWorkshopPanelAction.PauseDayCycle:
                    return targetWorkshop.DayCyclePaused;
                case VoxelWorkshopPanelAction.ResumeDayCycle:
                    return !targetWorkshop.DayCyclePaused;
                case VoxelWorkshopPanelAction.SetSurfaceTarget:
                    // The surface target enum is compared by its integer value against amount.
                    return (int)targetWorkshop.SurfaceTarget == amount;
                case VoxelWorkshopPanelAction.SetTexturePreset:
                    return targetWorkshop.TexturePaletteIndex == amount;
                default:
                    return false;
            }
        }

        private void CacheReferences()
        {
            if (targetRenderer == null)
                targetRenderer = GetComponent<Renderer>();
            if (propertyBlock == null)
                propertyBlock = new MaterialPropertyBlock();
            // A zero local scale counts as not captured, so it is read again on the next call.
            if (restingScale == Vector3.zero)
                restingScale = transform.localScale;
            if (workshop == null)
                workshop = GetComponentInParent<VoxelWorkshopController>();
        }

        private void ApplyScale()
        {
            if (restingScale == Vector3.zero)
                restingScale = transform.localScale;

            // The multipliers are 1.14 for hovered and selected, 1.09 for hovered only, 1.055 for
            // selected only, and 1 otherwise. A resting X of 0.2 becomes 0.228 when hovered and
            // selected.
            float multiplier = hovered ? (selected ? 1.14f : 1.09f) :
                (selected ? 1.055f : 1f);
            transform.localScale = restingScale * multiplier;
        }

        private void ApplyVisual()
        {
            if (targetRenderer == null) return;
            Color color = action == VoxelWorkshopPanelAction.ShowColorPreview && workshop != null ?
                workshop.PaintColor : visualColor;

            // The blends stack: selection moves the colour 52% toward white, then hover moves it
            // another 32%. A channel of 0.2 becomes 0.616, then about 0.739.
            if (selected)
                color = Color.Lerp(color, Color.white, 0.52f);
            if (hovered)
                color = Color.Lerp(color, Color.white, 0.32f);

            targetRenderer.GetPropertyBlock(propertyBlock);
            // Both _BaseColor and _Color are set so the tint reaches shaders that use either
            // property name. Emission is 1.15 times the tint while highlighted and black
            // otherwise.
            propertyBlock.SetColor("_BaseColor", color);
            propertyBlock.SetColor("_Color", color);
            propertyBlock.SetColor("_EmissionColor", selected || hovered ? color * 1.15f : Color.black);
            targetRenderer.SetPropertyBlock(propertyBlock);
            // Scale is refreshed here too, so every visual update keeps size in step with hover
            // and selection.
            ApplyScale();
        }

        private void ApplyDynamicState()
        {
            if (workshop == null) return;
            // The colour preview is re-tinted every frame so it follows paint colour changes made
            // anywhere.
            if (action == VoxelWorkshopPanelAction.ShowColorPreview)
            {
                ApplyVisual();
                return;
            }
            if (!slider) return;

            float normalized = GetSliderNormalized(workshop);
            if (sliderMarker != null)
            {
                Vector3 position = sliderMarker.localPosition;
                // The marker's X is set in the same parent space as the button's localPosition and
                // spans the button's resting width. With normalized 0.25 and a resting X scale of
                // 2, the marker sits 0.5 left of the button's centre.
                position.x = transform.localPosition.x + (normalized - 0.5f) * restingScale.x;
                sliderMarker.localPosition = position;
            }
            if (sliderValueLabel != null)
                sliderValueLabel.text = GetSliderValueText(workshop, normalized);
        }

        /// <summary>
        /// Each value is brought into 0..1. Time of day is in hours over 24, so 18 gives 0.75, and
        /// cycle speed is divided by 10, so 2.5 gives 0.25.
        /// </summary>
        private float GetSliderNormalized(VoxelWorkshopController targetWorkshop)
        {
            switch (action)
            {
                case VoxelWorkshopPanelAction.SetHue: return targetWorkshop.Hue;
                case VoxelWorkshopPanelAction.SetSaturation: return targetWorkshop.Saturation;
                case VoxelWorkshopPanelAction.SetBrightness: return targetWorkshop.Brightness;
                case VoxelWorkshopPanelAction.SetColorAlpha: return targetWorkshop.ColorAlpha;
                case VoxelWorkshopPanelAction.SetMaterialOpacity: return targetWorkshop.MaterialOpacity;
                case VoxelWorkshopPanelAction.SetVoxelLight: return targetWorkshop.VoxelLightNormalized;
                case VoxelWorkshopPanelAction.SetTimeOfDay: return targetWorkshop.TimeOfDay / 24f;
                case VoxelWorkshopPanelAction.SetDayCycleSpeed: return targetWorkshop.DayCycleSpeed / 10f;
                default: return 0f;
            }
        }

        private string GetSliderValueText(VoxelWorkshopController targetWorkshop, float normalized)
        {
            switch (action)
            {
                // A hue of 0.5 shows as 180°. Slider values without a special case show as whole
                // percents, so 0.37 shows as 37%.
                case VoxelWorkshopPanelAction.SetHue: return Mathf.RoundToInt(normalized * 360f) + "°";
                case VoxelWorkshopPanelAction.SetVoxelLight: return targetWorkshop.VoxelLight + "/15";
                case VoxelWorkshopPanelAction.SetTimeOfDay: return VoxelWorkshopController.FormatTime(targetWorkshop.TimeOfDay);
                case VoxelWorkshopPanelAction.SetDayCycleSpeed: return targetWorkshop.DayCycleSpeed.ToString("0.0") + "x";
                default: return Mathf.RoundToInt(normalized * 100f) + "%";
            }
        }

        /// <summary>
        /// Maps local X from -0.5..0.5 onto 0..1 and clamps anything outside: -0.5 gives 0, 0 gives
        /// 0.5, and 0.5 gives 1.
        /// </summary>
        public static float SliderValueFromLocalX(float localX)
        {
            return Mathf.Clamp01(localX + 0.5f);
        }
    }
}
