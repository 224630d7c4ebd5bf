/*
 * Walks the planned authored-design cells one by one as a coroutine. For each cell it parks the
 * controller and the streaming camera beside the cell and waits until that position is ready. It
 * then checks the native chunk against the plan and pushes the running checked, occupied and air
 * counts through the three callbacks. The first cell also records three relocation snapshots in
 * the report.
 */
using System.Collections.Generic;
using IxdeZa.Integrations.VoxelPlay4;
using UnityEngine;

namespace IxdeZa.Bootstrap
{
    public sealed partial class IxdeZaAuthoredDesignRestartProbe : MonoBehaviour
    {
        private static IEnumerator<object> VerifyPlacement(IxdeZaOfflineCompositionRoot root,
            IReadOnlyList<VoxelAuthoredDesignPlannedCell> cells, Vector3Int brokenTarget, bool afterRestore,
            float deadline, System.Action<int> setChecked, System.Action<int> setOccupied,
            System.Action<int> setAir, Report report)
        {
            root.Controller.enabled = false;
            var camera = root.Environment.cameraMain;
            Require(camera != null, "Gameplay streaming camera unavailable.");
            int checkedCount = 0, occupied = 0, air = 0;
            foreach (var cell in cells)
            {
                var native = new Vector3Int(cell.Position.X, cell.Position.Y, cell.Position.Z);
                bool first = checkedCount == 0;
                if (first)
                {
                    CaptureResidentRelocation(root, report, "before-first-placement-relocation", native);
                }
                // The viewer is centred on the cell in x, 2.5 above it and 4.5 toward negative z.
                // For a cell at (10, 5, 20) the controller goes to (10.5, 7.5, 15.5), and the
                // camera then looks at the cell centre (10.5, 5.5, 20.5).
                root.Controller.MoveTo(new Vector3(native.x + 0.5f, native.y + 2.5f, native.z - 4.5f));
                camera.transform.position = root.Controller.transform.position;
                camera.transform.LookAt((Vector3)native + Vector3.one * 0.5f);
                if (first)
                {
                    CaptureResidentRelocation(root, report, "immediate-after-first-placement-relocation", native);
                }
                Target target = cell.IsEmpty ? null : MakeTarget(cell);
                yield return WaitForPosition(root, native, deadline);
                if (first)
                {
                    CaptureResidentRelocation(root, report, "first-placement-position-ready", native);
                }
                // After a restore, the broken target only has to have been occupied in the plan,
                // and its contents are not compared. It adds to neither the occupied nor the air
                // count, so checked can exceed occupied plus air by one.
                if (afterRestore && native == brokenTarget) Require(!cell.IsEmpty, "Authority-broken target was not an original occupied placement cell.");
                else if (cell.IsEmpty) { Require(IsEmpty(root, native), "Planner included an air cell that is occupied in the native chunk at " + native + "."); air++; }
                else { Require(ReadMatches(root, target, out _, out _), "Native generated placement cell differs from active authored source/profile at " + native + "."); occupied++; }
                setChecked(++checkedCount); setOccupied(occupied); setAir(air);
            }
        }
    }
}
