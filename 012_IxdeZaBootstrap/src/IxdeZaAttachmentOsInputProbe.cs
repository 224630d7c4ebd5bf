/*
 * Runs a scripted input test of surface-attachment placement and recovery against real OS mouse
 * and keyboard events, configured entirely by command-line arguments. Install adds a persistent
 * object only when a report path argument is present. Start then drives Execute one step per
 * frame: it waits for the offline composition root, puts one attachment item in the inventory
 * through reflection, finds a nearby support voxel, and raises _stage through optional focus-guard
 * or UI-guard phases and then place and recover phases. Update keeps the player and camera aimed
 * at the support, and LateUpdate counts presses per stage and rewrites a ready marker file
 * whenever its text changes. Finish writes the JSON report and requests the exit code.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.InputSystem;
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Simulation;
using IxdeZa.Core.World;
using IxdeZa.Integrations.VoxelPlay4;
using IxdeZa.Packs.BuiltIn;
using IxdeZa.UI;

namespace IxdeZa.Bootstrap
{
    /// <summary>
    /// Execution order 300 makes this component's Update run after components with lower order
    /// values, so the camera pose it sets in Update is written after theirs.
    /// </summary>
    [DefaultExecutionOrder(300)]
    public sealed class IxdeZaAttachmentOsInputProbe : MonoBehaviour
    {
        /// <summary>
        /// Serialized by JsonUtility in Finish, so each public field becomes a key in the report
        /// file; the bool flags are only ever set to true during a run.
        /// </summary>
        [Serializable]
        public sealed class Report
        {
            /// <summary>
            /// Set only on the last line of Execute, after every Require has passed, and cleared
            /// again if the report file cannot be written.
            /// </summary>
            public bool success;
            public bool focusedOnRight;
            public bool focusedOnLeft;
            public bool projected;
            public bool uiCaptured;
            public bool uiBlocked;
            public bool uiReleased;
            public bool focusedHoldDown;
            public bool focusLost;
            public bool focusRestored;
            public bool focusBlocked;
            public string pack;
            /// <summary>
            /// Holds the full exception text from setup or Execute; any non-null value forces exit
            /// code 1 even when success is true.
            /// </summary>
            public string failure;
            public int rightPresses;
            public int leftPresses;
            public int uiRightPresses;
            public int focusHeldPresses;
            public int focusReentryPresses;
            public int ePresses;
            public int inventory;
            public ulong attachment;
            /// <summary>
            /// Per-actor sequence read from the authority checkpoint after recovery; Execute
            /// requires it to be 2, one step for placement and one for recovery.
            /// </summary>
            public ulong sequence;
        }

        /// <summary>
        /// One instance shared by Execute and LateUpdate, both on the main thread; Execute reads
        /// the counters LateUpdate increments.
        /// </summary>
        private readonly Report _report = new Report();
        private IxdeZaOfflineCompositionRoot _root;
        private SurfaceAttachmentAuthority _authority;
        private EntityId _actor;
        /// <summary>
        /// Address and cell center of the support voxel, set once by the search in Execute and used
        /// by Update to aim and by LateUpdate to test the crosshair.
        /// </summary>
        private VoxelAddress _support;
        private Vector3 _supportCenter;
        private string _readyPath;
        /// <summary>
        /// Last marker text written to the ready file; Execute sets it to null on stage changes so
        /// the next LateUpdate always rewrites the file.
        /// </summary>
        private string _marker;
        /// <summary>
        /// 0 means idle, and Update and LateUpdate do nothing; 1 place, 2 recover, 3 ui-open, 4
        /// ui-block, 5 ui-close, 6 focus-start, 7 focus-away.
        /// </summary>
        private int _stage;
        private bool _uiGuard;
        private bool _focusGuard;
        /// <summary>
        /// Frame of the right press seen in stage 4; Execute waits until at least three frames
        /// after it before checking the result.
        /// </summary>
        private int _uiPressFrame;

        /// <summary>
        /// Returns the text after the first command-line argument that starts with prefix, compared
        /// ordinally, or null when none matches; for prefix "--a=" and argument "--a=true" it
        /// returns "true".
        /// </summary>
        private static string Argument(string prefix)
        {
            return Environment.GetCommandLineArgs()
                .FirstOrDefault(value => value.StartsWith(prefix, StringComparison.Ordinal))?
                .Substring(prefix.Length);
        }

        /// <summary>
        /// Reads a private instance field by name through reflection; a wrong name makes GetField
        /// return null and the GetValue call throw, which inside Execute ends up in the report's
        /// failure.
        /// </summary>
        private static T Field<T>(object owner, string name)
        {
            return (T)owner.GetType()
                .GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)
                .GetValue(owner);
        }

        private static void Require(bool condition, string message)
        {
            if (!condition)
            {
                throw new InvalidOperationException(message);
            }
        }

        /// <summary>
        /// Runs once after the first scene loads; without the report argument the game starts
        /// normally with no fixture, and DontDestroyOnLoad keeps the fixture alive across scene
        /// changes.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Install()
        {
            if (Argument("--ixdeza-attachment-os-report=") == null) return;
            var owner = new GameObject("Attachment OS input fixture");
            DontDestroyOnLoad(owner);
            owner.AddComponent<IxdeZaAttachmentOsInputProbe>();
        }

        /// <summary>
        /// True only when the application window has OS focus and the environment's input object
        /// exists, is enabled and reports focus; the null-conditional chain returns false before
        /// the root or environment exists.
        /// </summary>
        private bool Focused
        {
            get
            {
                return Application.isFocused &&
                    _root?.Environment?.input != null &&
                    _root.Environment.input.enabled &&
                    _root.Environment.input.focused;
            }
        }

        /// <summary>
        /// Each frame of an active stage, pins the player 2.5 units along x and 1.4 up from the
        /// support center and puts the camera 2.2 above it looking down. In stage 1 it looks at the
        /// center; otherwise it looks at 0.51 above the center, just over the top face at +0.5
        /// where an attachment on the PositiveY face sits.
        /// </summary>
        private void Update()
        {
            if (_stage == 0 || _root == null) return;
            _root.Controller.MoveTo(_supportCenter + new Vector3(2.5f, 1.4f, 0f));
            var camera = _root.Environment.cameraMain;
            if (camera == null) return;
            var look = _stage == 1 ? _supportCenter : _supportCenter + Vector3.up * 0.51f;
            camera.transform.position = _supportCenter + Vector3.up * 2.2f;
            camera.transform.rotation = Quaternion.LookRotation((look - camera.transform.position).normalized);
            // Forces the crosshair refresh and syncs physics transforms so raycasts in the same
            // frame see the camera pose just set.
            _root.Controller.ForceUpdateCrosshair(3);
            Physics.SyncTransforms();
        }

        /// <summary>
        /// Counts new presses (edge-triggered by wasPressedThisFrame) into stage-specific counters,
        /// then writes a marker describing the state for the external input driver.
        /// </summary>
        private void LateUpdate()
        {
            if (_stage == 0 || _root == null) return;
            var mouse = Mouse.current;
            if (Keyboard.current?.eKey.wasPressedThisFrame == true) _report.ePresses++;
            if (mouse != null && mouse.rightButton.wasPressedThisFrame)
            {
                if (_stage == 4)
                {
                    _report.uiRightPresses++;
                    _uiPressFrame = Time.frameCount;
                }
                else if (_stage == 6)
                {
                    _report.focusHeldPresses++;
                    // OR-ing keeps the flag true once any press in this stage arrived while
                    // Focused held.
                    _report.focusedHoldDown |= Focused;
                }
                else if (_stage == 7)
                {
                    _report.focusReentryPresses++;
                }
                else
                {
                    // Stages 1, 2, 3 and 5 share this counter, and the final checks of stages 1
                    // and 6/7 depend on it.
                    _report.rightPresses++;
                    _report.focusedOnRight |= Focused;
                }
            }
            if (mouse != null && mouse.leftButton.wasPressedThisFrame)
            {
                _report.leftPresses++;
                _report.focusedOnLeft |= Focused;
            }
            // Stage 2 counts as aimed without a crosshair check; in other stages the crosshair
            // must hit a block whose resolved address equals the support. Because && binds tighter
            // than ||, the whole crosshair chain is one alternative.
            var aimed = _stage == 2 ||
                _root.Controller.crosshairOnBlock &&
                _root.Controller.crosshairHitInfo.chunk != null &&
                _root.TryGetAddress(_root.Controller.crosshairHitInfo.chunk,
                    _root.Controller.crosshairHitInfo.voxelIndex,
                    out var aimed_address) &&
                aimed_address == _support;
            var hud = UnityEngine.Object.FindAnyObjectByType<IxdeZaGameplayHud>();
            var hudSuppressed = hud == null || hud.GameplayInputSuppressed;
            // Any stage not matched earlier, which in practice is 7, is labelled focus-away.
            var frames = _stage == 1
                ? "place"
                : _stage == 2 ? "recover"
                : _stage == 3 ? "ui-open"
                : _stage == 4 ? "ui-block"
                : _stage == 5 ? "ui-close"
                : _stage == 6 ? "focus-start" : "focus-away";
            // The focused field means a different ready condition per stage: in stage 7 the window
            // has lost focus; in stages 4 and 5 the window is focused and the HUD suppresses
            // gameplay input; otherwise gameplay input is focused, not suppressed, and aimed at
            // the support.
            var focused = _stage == 7
                ? !Application.isFocused
                : _stage == 4 || _stage == 5
                    ? Application.isFocused && hudSuppressed
                    : Focused && !hudSuppressed && aimed;
            var marker = "stage=" + frames + "\nfocused=" + (focused ? "true" : "false") +
                "\nappFocus=" + Application.isFocused +
                "\ninputFocus=" + _root.Environment.input.focused +
                "\naimed=" + aimed +
                "\nhudSuppressed=" + hudSuppressed +
                "\ncontrollerEnabled=" + _root.Controller.enabled +
                "\nrightPresses=" + _report.rightPresses +
                "\nuiRightPresses=" + _report.uiRightPresses +
                "\nfocusHeldPresses=" + _report.focusHeldPresses +
                "\nfocusReentryPresses=" + _report.focusReentryPresses +
                "\nePresses=" + _report.ePresses +
                "\nleftPresses=" + _report.leftPresses +
                "\nobjects=" + _authority.Capture().Count +
                "\nhitNormal=" + _root.Controller.crosshairHitInfo.normal +
                "\nplayer=" + _root.Controller.transform.position +
                "\ntargetDistanceSq=" + (_root.Controller.transform.position -
                    (_supportCenter + Vector3.up)).sqrMagnitude +
                "\nstatus=" + _root.StatusMessage +
                "\n";
            // The marker includes the player position and counters, so the file is rewritten only
            // when some reported value actually changes.
            if (marker == _marker) return;
            _marker = marker;
            File.WriteAllText(_readyPath, marker);
        }

        /// <summary>
        /// Coroutine entry point; runInBackground keeps frames running while the window is
        /// unfocused, which stage 7 relies on.
        /// </summary>
        private IEnumerator Start()
        {
            Application.runInBackground = true;
            _readyPath = Argument("--ixdeza-attachment-os-ready=");
            var reportPath = Argument("--ixdeza-attachment-os-report=");
            try
            {
                // Path.IsPathRooted returns false for null, so a missing ready argument fails here
                // and is reported through Finish like any other setup error.
                Require(Path.IsPathRooted(reportPath) && Path.IsPathRooted(_readyPath),
                    "Absolute isolated report/ready paths required.");
                Directory.CreateDirectory(Path.GetDirectoryName(reportPath));
                Directory.CreateDirectory(Path.GetDirectoryName(_readyPath));
            }
            catch (Exception exception)
            {
                _report.failure = exception.ToString();
                Finish(reportPath);
                yield break;
            }

            // Steps Execute by hand because C# forbids yield return inside a try block that has a
            // catch; wrapping only MoveNext lets each step's exception be recorded while frames
            // still yield.
            using (var run = Execute())
            {
                while (true)
                {
                    bool moved;
                    try { moved = run.MoveNext(); }
                    catch (Exception exception)
                    {
                        _report.failure = exception.ToString();
                        // Stops the run on the first exception; the using block disposes Execute
                        // before Finish writes the report.
                        break;
                    }
                    if (!moved) break;
                    yield return run.Current;
                }
            }
            Finish(reportPath);
        }

        /// <summary>
        /// Setting _stage to 0 first stops Update and LateUpdate from acting during shutdown. The
        /// report is written only to a rooted path, and a write error clears success so the exit
        /// code becomes 1.
        /// </summary>
        private void Finish(string path)
        {
            _stage = 0;
            try
            {
                if (Path.IsPathRooted(path))
                    File.WriteAllText(path, JsonUtility.ToJson(_report, true));
            }
            catch (Exception exception)
            {
                Debug.LogError(exception);
                _report.success = false;
            }
            IxdeZaApplicationExit.Request(_report.success && _report.failure == null ? 0 : 1);
        }

        /// <summary>
        /// Performs the whole scenario as a sequence of timed waits, each followed by a Require
        /// that throws on timeout or a wrong result.
        /// </summary>
        private IEnumerator<object> Execute()
        {
            var deadline = Time.realtimeSinceStartup + 240f;
            // Looks up a private method once; if it were not found, hasWork would be null and the
            // first Invoke would throw into the report.
            var hasWork = typeof(IxdeZaOfflineCompositionRoot).GetMethod(
                "HasGenerationWorkInProgress", BindingFlags.Instance | BindingFlags.NonPublic);
            var item = default(ContentHandle);
            // Polls for up to 240 real-time seconds until the root is ready, has a controller and
            // reports no generation work.
            while (Time.realtimeSinceStartup < deadline)
            {
                _root = FindAnyObjectByType<IxdeZaOfflineCompositionRoot>();
                if (_root != null && _root.IsReady && _root.Controller != null &&
                    !(bool)hasWork.Invoke(_root, null)) break;
                yield return null;
            }

            // Checking the deadline again makes a loop that ended by timeout fail here even if the
            // root became ready late.
            Require(_root != null && _root.IsReady && Time.realtimeSinceStartup < deadline,
                "Runtime did not become ready.");
            _report.pack = _root.ActivePackId.ToString();
            _uiGuard = Argument("--ixdeza-attachment-os-ui-guard=") == "true";
            _focusGuard = Argument("--ixdeza-attachment-os-focus-guard=") == "true";
            Require(!_uiGuard || !_focusGuard, "Only one OS guard mode may run at a time.");
            _actor = Field<EntityId>(_root, "_actor");
            _authority = Field<SurfaceAttachmentAuthority>(_root, "_surfaceAttachmentAuthority");
            var inventories = Field<InventoryStore>(_root, "_inventories");
            item = _root.Content.Resolve(BuiltInSurfaceAttachmentCatalog.Items[0]);
            var inventory = _root.Inventory;
            // Copies the slots, puts exactly one attachment item in slot 0, and builds a snapshot
            // with the next revision; it is restored into the store and then passed to the root's
            // private ApplyInventory so both see the same contents.
            var slots = inventory.CopySlots();
            slots[0] = new ItemStack(item, 1);
            var loaded = new InventorySnapshot(_actor, inventory.Revision + 1u,
                inventory.HotbarSlotCount, 0, slots);
            inventories.RestoreExact(loaded);
            typeof(IxdeZaOfflineCompositionRoot)
                .GetMethod("ApplyInventory", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(_root, new object[] { loaded });
            var occupancy = Field<VoxelPlay4AttachmentOccupancy>(_root, "_surfaceAttachmentOccupancy");
            var view = new VoxelPlay4AttachmentReadView(_root.Environment, occupancy.Read);
            var grids = new VoxelGridLayout(16);
            var found = false;
            // Searches for up to 120 seconds, re-centering on the player's current cell each pass.
            deadline = Time.realtimeSinceStartup + 120f;
            while (!found && Time.realtimeSinceStartup < deadline)
            {
                var a = _root.Controller.transform.position;
                var px = Mathf.FloorToInt(a.x);
                var py = Mathf.FloorToInt(a.y);
                var pz = Mathf.FloorToInt(a.z);
                // Scans y from 3 below to 1 above the player and x and z within 4, 5 × 9 × 9 = 405
                // cells, stopping at the first match because every loop also tests !found.
                for (var y = py - 3; y <= py + 1 && !found; y++)
                    for (var z = pz - 4; z <= pz + 4 && !found; z++)
                        for (var x = px - 4; x <= px + 4 && !found; x++)
                        {
                            var center = new Vector3(x + .5f, y + .5f, z + .5f);
                            var plan = default(SurfaceAttachmentPlan);
                            // Skips cells that do not resolve to a populated chunk and an address.
                            if (!_root.Environment.GetVoxelIndex(new VoxelPlay.Vector3d(center.x, center.y, center.z),
                                out var chunk, out var index, false) || chunk == null || !chunk.isPopulated ||
                                !_root.TryGetAddress(chunk, index, out var address)) continue;
                            // Accepts a cell only if a LowerBeam attachment can be planned on its
                            // top face and a downward ray of length 3 from 2.2 above its center,
                            // the camera position Update uses, hits exactly this voxel.
                            if (SurfaceAttachmentPlacement.TryPlan(view, grids, address,
                                    VoxelHitFace.PositiveY, AttachmentFaces.LowerBeam,
                                    ref plan) != AttachmentPlacementStatus.Ready ||
                                !_root.Environment.RayCast(center + Vector3.up * 2.2f, Vector3.down,
                                    out var probe, 3f, 0, VoxelPlay.ColliderTypes.IgnorePlayer,
                                    _root.Controller.crosshairHitLayerMask, false, false,
                                    default(VoxelPlay.IgnoreWaterOption)) ||
                                probe.chunk != chunk || probe.voxelIndex != index) continue;
                            _support = address; _supportCenter = center; found = true;
                        }
                // Waits one frame before rescanning so more chunks can load.
                if (!found) yield return null;
            }
            Require(found, "No naturally loaded support with a clear camera ray.");
            // Flying mode lets the controller hold the position set by MoveTo.
            _root.Controller.isFlying = true;
            _root.Controller.MoveTo(_supportCenter + new Vector3(2.5f, 1.4f, 0f));
            // Focus guard: stage 6 waits for one focused right press still held down, stage 7
            // waits for the window to lose and then regain gameplay focus, and the held press must
            // not have placed anything.
            if (_focusGuard)
            {
                _stage = 6;
                deadline = Time.realtimeSinceStartup + 60f;
                while (_report.focusHeldPresses == 0 && Time.realtimeSinceStartup < deadline)
                    yield return null;
                Require(_report.focusHeldPresses == 1 && _report.focusedHoldDown &&
                    Mouse.current?.rightButton.isPressed == true,
                    "Focused OS right-button down was not held in Player.");
                _stage = 7;
                _marker = null;
                deadline = Time.realtimeSinceStartup + 30f;
                while (Application.isFocused && Time.realtimeSinceStartup < deadline)
                    yield return null;
                Require(!Application.isFocused, "Player did not lose OS window focus.");
                _report.focusLost = true;
                deadline = Time.realtimeSinceStartup + 60f;
                while (!Focused && Time.realtimeSinceStartup < deadline)
                    yield return null;
                Require(Focused, "Player did not regain gameplay focus.");
                _report.focusRestored = true;
                // Waits 1.5 seconds after focus returns, so any placement caused by the held
                // button has frames to appear before the checks.
                var reentryDeadline = Time.realtimeSinceStartup + 1.5f;
                while (Time.realtimeSinceStartup < reentryDeadline)
                    yield return null;
                // Passes only if the button was released, no attachment exists, no right press
                // landed in the shared counter, the item count is still 1, and the actor has no
                // sequence or a sequence of 0.
                if (Mouse.current?.rightButton.isPressed != true &&
                    _authority.Capture().Count == 0 && _report.rightPresses == 0 &&
                    inventories.TryGetSnapshot(_actor, out var reentrySnapshot) &&
                    reentrySnapshot.Slots.Where(slot => slot.Item == item).Sum(slot => slot.Quantity) == 1 &&
                    (!_authority.CaptureCheckpoint().Sequences.TryGetValue(_actor, out var reentrySequence) ||
                    reentrySequence == 0))
                {
                    _report.focusBlocked = true;
                }
                Require(_report.focusBlocked, "Held click crossed focus transition into authority mutation.");
            }
            // UI guard: stage 3 waits for the HUD to capture gameplay input, stage 4 checks that
            // one right press changes nothing, and stage 5 waits for the HUD to release input.
            if (_uiGuard)
            {
                _stage = 3;
                deadline = Time.realtimeSinceStartup + 60f;
                var hud = UnityEngine.Object.FindAnyObjectByType<IxdeZaGameplayHud>();
                while ((hud == null || !hud.GameplayInputSuppressed) &&
                    Time.realtimeSinceStartup < deadline) yield return null;
                Require(hud != null && hud.GameplayInputSuppressed,
                    "OS inventory key did not capture gameplay input.");
                _report.uiCaptured = true;
                _stage = 4;
                _marker = null;
                deadline = Time.realtimeSinceStartup + 60f;
                // Waits until one press was seen, the button is up, and three frames have passed
                // since the press, giving any effect of the click time to show.
                while ((_report.uiRightPresses == 0 ||
                        Mouse.current?.rightButton.isPressed == true ||
                        Time.frameCount < _uiPressFrame + 3) &&
                    Time.realtimeSinceStartup < deadline) yield return null;
                Require(_report.uiRightPresses == 1 && hud.GameplayInputSuppressed &&
                    _authority.Capture().Count == 0 &&
                    inventories.TryGetSnapshot(_actor, out var uiSnapshot) &&
                    uiSnapshot.Slots.Where(slot => slot.Item == item).Sum(slot => slot.Quantity) == 1,
                    "OS right-click through captured UI changed attachment or inventory.");
                _report.uiBlocked = true;
                _stage = 5;
                _marker = null;
                deadline = Time.realtimeSinceStartup + 60f;
                while (hud.GameplayInputSuppressed && Time.realtimeSinceStartup < deadline)
                    yield return null;
                Require(!hud.GameplayInputSuppressed && _authority.Capture().Count == 0,
                    "OS Escape did not release gameplay input cleanly.");
                _report.uiReleased = true;
                hud = null;
            }
            // Stage 1 waits up to 120 seconds for the right click that places the attachment.
            _stage = 1;
            _marker = null;
            deadline = Time.realtimeSinceStartup + 120f;
            while (_authority.Capture().Count == 0 && Time.realtimeSinceStartup < deadline)
                yield return null;
            Require(_authority.Capture().Count == 1 && _report.rightPresses > 0 && _report.focusedOnRight,
                "Focused OS right-click did not place one attachment.");
            var record = _authority.Capture().Single();
            _report.attachment = record.Id.Value;
            // The single record must sit on the found support, belong to the actor, and the
            // inventory must hold none of the item afterwards.
            Require(record.Support == _support && record.Owner == _actor &&
                inventories.TryGetSnapshot(_actor, out var placed) &&
                placed.Slots.Where(slot => slot.Item == item).Sum(slot => slot.Quantity) == 0,
                "OS placement identity or debit mismatch.");
            // Waits up to 30 seconds for the presentation to show an active visual for the record,
            // since projection can follow placement by some frames.
            deadline = Time.realtimeSinceStartup + 30f;
            var deferredProjectionObserved = false;
            while (Time.realtimeSinceStartup < deadline)
            {
                if (Field<IxdeZaSurfaceAttachmentPresentation>(_root, "_surfaceAttachmentPresentation")
                    ?.GetVisual(record.Id)?.activeInHierarchy == true)
                {
                    deferredProjectionObserved = true;
                    break;
                }
                yield return null;
            }
            _report.projected = deferredProjectionObserved;
            Require(_report.projected, "Placed attachment was not projected.");
            // Stage 2 waits for a left click to remove the attachment; Update now aims just above
            // the support.
            _stage = 2;
            _marker = null;
            deadline = Time.realtimeSinceStartup + 120f;
            while (_authority.Capture().Count != 0 && Time.realtimeSinceStartup < deadline)
                yield return null;
            Require(_authority.Capture().Count == 0 && _report.leftPresses > 0 && _report.focusedOnLeft,
                "Focused OS left-click did not recover attachment.");
            Require(inventories.TryGetSnapshot(_actor, out var recovered) &&
                recovered.Slots.Where(slot => slot.Item == item).Sum(slot => slot.Quantity) == 1,
                "OS recovery did not refund exactly one item.");
            // Indexing throws if the actor has no sequence, which also ends up in the report's
            // failure.
            _report.sequence = _authority.CaptureCheckpoint().Sequences[_actor];
            Require(_report.sequence == 2, "OS placement/recovery sequence mismatch.");
            _report.inventory = 1;
            _report.success = true;
        }
    }
}
