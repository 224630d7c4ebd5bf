/*
 * Shows a multi-line readout of a workshop controller's current settings on a TextMesh and
 * rebuilds it on a throttled timer during play. Configure and Update both go through RefreshNow.
 * RefreshNow looks for the controller among the parents when none is assigned, and does nothing
 * while the controller or the text is missing. The timer runs on unscaled time, so the readout
 * keeps updating when the time scale is zero.
 */
using UnityEngine;

namespace IxdeZa.Integrations.VoxelPlay4
{
    [DisallowMultipleComponent]
    public sealed class VoxelWorkshopCurrentPanel : MonoBehaviour
    {
        [SerializeField]
        private VoxelWorkshopController workshop;

        [SerializeField]
        private TextMesh valueText;

        [SerializeField]
        [Min(0.05f)]
        private float refreshInterval = 0.12f;

        /// <summary>
        /// Starts at zero, so the first Update in play mode refreshes at once.
        /// </summary>
        private float nextRefresh;

        public void Configure(VoxelWorkshopController targetWorkshop, TextMesh targetText)
        {
            workshop = targetWorkshop;
            valueText = targetText;
            // Refreshes immediately so the text is right before the first timed refresh.
            RefreshNow();
        }

        private void Update()
        {
            if (!Application.isPlaying || Time.unscaledTime < nextRefresh) return;
            // The next deadline is taken from the current time, not the previous deadline, so a
            // long frame never triggers catch-up refreshes; at unscaled time 10.00 with the
            // default 0.12 interval, the next refresh happens at 10.12 or later.
            nextRefresh = Time.unscaledTime + refreshInterval;
            RefreshNow();
        }

        public void RefreshNow()
        {
            // The lookup is retried on every call until a controller is found.
            if (workshop == null)
                workshop = GetComponentInParent<VoxelWorkshopController>();
            if (workshop == null || valueText == null)
                return;

            Color32 color = workshop.PaintColor;
            // QuarterTurns of 3 displays as 270°. The colour is written as eight hex digits in
            // RGBA order, so (255, 128, 0, 255) becomes #FF8000FF. Opacity uses percent format
            // with no decimals, so 0.5 shows as about 50%. The time line ends in PAUSED, or in the
            // cycle speed to one decimal, such as 1.5x.
            valueText.text = $"MODE       {workshop.Mode}\n" +
                             "BLOCK      " + workshop.BlockDimensionsLabel + "\n" +
                             "MICRO      " + workshop.MicroDimensionsLabel + "\n" +
                             $"ROTATION   {workshop.QuarterTurns * 90}°\n" +
                             $"COLOR      #{color.r:X2}{color.g:X2}{color.b:X2}{color.a:X2}\n" +
                             "TARGET     " + workshop.CurrentSurfaceLabel + "\n" +
                             "TEXTURE    " + workshop.CurrentTextureName + "\n" +
                             "MATERIAL   " + workshop.CurrentMaterialLabel + "\n" +
                             $"OPACITY    {workshop.MaterialOpacity:P0}\n" +
                             $"LIGHT      {workshop.VoxelLight}/15\n" +
                             "TIME       " + VoxelWorkshopController.FormatTime(workshop.TimeOfDay) +
                             " " + (workshop.DayCyclePaused ? "PAUSED" : workshop.DayCycleSpeed.ToString("0.0") + "x") + "\n" +
                             $"UNDO       {workshop.UndoCount}  (CTRL+Z)";
        }
    }
}
