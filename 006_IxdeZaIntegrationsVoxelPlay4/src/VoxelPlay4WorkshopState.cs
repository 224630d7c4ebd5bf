
/*
 * Byte enums for the workshop's mode, material preset, surface target and panel actions. Their
 * values follow the order in which they are declared, starting at zero.
 */
namespace IxdeZa.Integrations.VoxelPlay4
{
    public enum VoxelWorkshopMode : byte { Build, Sculpt, Paint, Rotate, Select }
    public enum VoxelWorkshopMaterialPreset : byte { Custom, Opaque, Glass, Glow }
    /// <summary>
    /// All is 0 and the slots follow it, so Slot0 is 1 and Slot5 is 6.
    /// </summary>
    public enum VoxelWorkshopSurfaceTarget : byte { All, Slot0, Slot1, Slot2, Slot3, Slot4, Slot5 }
    public enum VoxelWorkshopPanelAction : byte
    {
        /// <summary>
        /// None is 0, so an unset action means no action.
        /// </summary>
        None,
        SetTask,
        SetColor,
        AdjustBlockBrush,
        AdjustMicroBrush,
        AdjustPlacementRotation,
        ClearSelection,
        CaptureModel,
        CreatePreview,
        SetHue,
        SetSaturation,
        SetBrightness,
        SetColorAlpha,
        SetMaterialOpacity,
        SetVoxelLight,
        SetMaterialPresetOpaque,
        SetMaterialPresetGlass,
        SetMaterialPresetGlow,
        SetTimeOfDay,
        SetDayCycleSpeed,
        PauseDayCycle,
        ResumeDayCycle,
        SetTimePreset,
        ShowColorPreview,
        UndoLastEdit,
        SetSurfaceTarget,
        SetTexturePreset,
        AutoSelectAll,
        ClearPreview,
        ExportObj,
        ExportMeshPrefab
    }
}
