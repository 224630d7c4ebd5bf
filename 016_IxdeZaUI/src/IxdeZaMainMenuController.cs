/*
 * Two UI-side helpers for the main menu. IxdeZaLaunchShellModel tracks which menu screen is
 * showing and whether Continue is offered. IxdeZaMenuBackdrop captures a play frame with chosen
 * canvases hidden and stores it as one JPEG, plus a PlayerPrefs record of the world slot it came
 * from. It later loads that frame back only for the same slot. Capture runs as a coroutine and
 * hands the frame to Store, Load is the read side, and all three share FilePath and
 * SlotPreferenceKey.
 */
using System;
using System.Collections;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;
using IxdeZa.Packs.BuiltIn;

namespace IxdeZa.UI
{
    /// <summary>
    /// UI-only model of first-launch, resume, and intentional profile reset.
    /// It does not persist a launch request or characters; applications receive
    /// immutable intent and own repository/session lifecycle.
    /// </summary>
    public sealed class IxdeZaLaunchShellModel
    {
        /// <summary>
        /// Every model starts on MainMenu; HasProfile is fixed here and never changes afterward.
        /// </summary>
        public IxdeZaLaunchShellModel(bool hasProfile)
        {
            HasProfile = hasProfile;
            State = IxdeZaLaunchShellState.MainMenu;
        }

        public IxdeZaLaunchShellState State { get; private set; }
        public bool HasProfile { get; }
        /// <summary>
        /// Continue is offered only on the main menu screen itself; once any Show method moves
        /// elsewhere it reads false until ShowMainMenu is called again.
        /// </summary>
        public bool CanContinue =>
            HasProfile && State == IxdeZaLaunchShellState.MainMenu;

        /// <summary>
        /// The Show methods perform no transition checks and any state can move to any other, so
        /// the order of screens is up to the caller.
        /// </summary>
        public void ShowMainMenu()
        {
            State = IxdeZaLaunchShellState.MainMenu;
        }

        public void ShowProfileConfirmation()
        {
            State = IxdeZaLaunchShellState.ProfileConfirmation;
        }

        public void ShowNewWorld()
        {
            State = IxdeZaLaunchShellState.NewWorld;
        }

        public void ShowWorldList()
        {
            State = IxdeZaLaunchShellState.WorldList;
        }

        public void ShowWorldDeletionConfirmation()
        {
            State = IxdeZaLaunchShellState.WorldDeletionConfirmation;
        }

        public void ShowMultiplayer()
        {
            State = IxdeZaLaunchShellState.MultiplayerSetup;
        }

        public void ShowSettings()
        {
            State = IxdeZaLaunchShellState.Settings;
        }

        public void ShowHelp()
        {
            State = IxdeZaLaunchShellState.Help;
        }

        public void ShowLoading()
        {
            State = IxdeZaLaunchShellState.Loading;
        }

        public void ShowConnecting()
        {
            State = IxdeZaLaunchShellState.Connecting;
        }

        public void ShowConnectionFailure()
        {
            State = IxdeZaLaunchShellState.ConnectionFailure;
        }

        public void ShowWorldLaunchFailure()
        {
            State = IxdeZaLaunchShellState.WorldLaunchFailure;
        }

        public void ShowFatalError()
        {
            State = IxdeZaLaunchShellState.FatalError;
        }

        public void ShowWorldPackManager()
        {
            State = IxdeZaLaunchShellState.WorldPackManager;
        }
    }


    /// <summary>
    /// Keeps the most recent play frame as a backdrop for the main menu. The
    /// capture is a single downscaled JPEG in Unity's persistent data folder
    /// next to the save repositories, keyed to the world it was captured in.
    /// </summary>
    public static class IxdeZaMenuBackdrop
    {
        /// <summary>
        /// Saved-world slot of the world the stored backdrop was captured in.
        /// </summary>
        public const string SlotPreferenceKey = "ixdeza.menu-backdrop-slot.v1";
        public const string FileName = "menu-backdrop.jpg";

        /// <summary>
        /// Wider captures are downscaled to this width before encoding.
        /// </summary>
        private const int MaximumWidth = 1920;
        private const int JpegQuality = 88;

        /// <summary>
        /// Resolved on each access from Unity's persistent data path. Store writes and Load reads
        /// this one file, so each new capture replaces the previous one, whatever world it came
        /// from.
        /// </summary>
        public static string FilePath =>
            System.IO.Path.Combine(Application.persistentDataPath, FileName);

        /// <summary>
        /// Hides the supplied UI canvases, waits for a completed frame, and
        /// stores it, then restores the canvases.
        /// </summary>
        public static IEnumerator Capture(
            string worldSlot,
            Canvas[] hide)
        {
            // Nothing is captured for a blank slot or in batch mode, where no screen is presented;
            // the canvases are then left untouched.
            if (string.IsNullOrWhiteSpace(worldSlot)
                || Application.isBatchMode)
            {
                yield break;
            }

            // One flag per canvas entry records its prior state, so the finally block restores
            // exactly what was enabled. A null array gives length zero and skips both hiding and
            // restoring.
            bool[] wasEnabled = new bool[hide?.Length ?? 0];

            for (int index = 0; index < wasEnabled.Length; index++)
            {
                // Null entries are neither hidden nor restored, and their flag stays false.
                if (hide[index] == null)
                {
                    continue;
                }

                wasEnabled[index] = hide[index].enabled;
                hide[index].enabled = false;
            }

            // Waiting for the end of the frame lets it render with the canvases already disabled,
            // so the screenshot shows the world without that UI.
            yield return new WaitForEndOfFrame();

            Texture2D shot = null;

            // Failures are logged as warnings rather than thrown, so a failed capture does not
            // interrupt the caller. The finally block still frees the texture and restores the
            // canvases.
            try
            {
                shot = ScreenCapture.CaptureScreenshotAsTexture();
                Store(worldSlot, shot);
            }
            catch (Exception exception)
            {
                Debug.LogWarning(
                    "[IxdeZa Menu] Could not keep the world view for the menu: "
                    + exception.Message);
            }
            finally
            {
                if (shot != null)
                {
                    // The screenshot texture is freed here because Store only reads it and builds
                    // its own downscaled copy when needed.
                    UnityEngine.Object.Destroy(shot);
                }

                for (int index = 0; index < wasEnabled.Length; index++)
                {
                    if (hide[index] != null)
                    {
                        hide[index].enabled = wasEnabled[index];
                    }
                }
            }
        }

        /// <summary>
        /// Downscales, encodes, and stores one captured frame for menu
        /// re-display, keyed to the world it was captured in.
        /// </summary>
        public static void Store(string worldSlot, Texture2D shot)
        {
            // Store does nothing for a null frame or a blank slot, leaving the previous file and
            // slot record as they were.
            if (shot == null || string.IsNullOrWhiteSpace(worldSlot))
            {
                return;
            }

            Texture2D source = shot;
            Texture2D downscaled = null;

            // Only frames wider than 1920 pixels are scaled, keeping the aspect ratio. For
            // example, 3840x2160 becomes 1920 by round(2160 * 0.5) = 1080, and 2560x1440 also
            // becomes 1920x1080.
            if (shot.width > MaximumWidth)
            {
                int height = Mathf.RoundToInt(
                    shot.height * (MaximumWidth / (float)shot.width));
                RenderTexture scaled = RenderTexture.GetTemporary(
                    MaximumWidth,
                    height,
                    0);
                // ReadPixels reads from whichever render texture is active, so the scaled target
                // is made active for the read and the previous one is put back afterwards.
                RenderTexture previous = RenderTexture.active;

                Graphics.Blit(shot, scaled);
                RenderTexture.active = scaled;
                downscaled = new Texture2D(
                    MaximumWidth,
                    height,
                    TextureFormat.RGB24,
                    false);
                downscaled.ReadPixels(
                    new Rect(0, 0, MaximumWidth, height),
                    0,
                    0);
                downscaled.Apply();
                RenderTexture.active = previous;
                RenderTexture.ReleaseTemporary(scaled);
                source = downscaled;
            }

            try
            {
                // The slot record is written only after the JPEG write returns, so an exception
                // from the write leaves the slot key unchanged.
                System.IO.File.WriteAllBytes(
                    FilePath,
                    source.EncodeToJPG(JpegQuality));
                PlayerPrefs.SetString(SlotPreferenceKey, worldSlot);
                PlayerPrefs.Save();
            }
            finally
            {
                // Only the downscaled copy is destroyed here; the caller's original shot is left
                // for the caller to free.
                if (downscaled != null)
                {
                    DestroyTexture(downscaled);
                }
            }
        }

        /// <summary>
        /// The backdrop captured in this exact world, or null rather than a
        /// frame of another one.
        /// </summary>
        public static Texture2D Load(string worldSlot)
        {
            if (string.IsNullOrWhiteSpace(worldSlot))
            {
                return null;
            }

            string stored = PlayerPrefs.GetString(
                SlotPreferenceKey,
                string.Empty);

            // This is an exact string comparison against the recorded slot, so a frame from any
            // other world, or no recorded slot at all, yields null.
            if (stored != worldSlot)
            {
                return null;
            }

            try
            {
                if (!System.IO.File.Exists(FilePath))
                {
                    return null;
                }

                // The 2x2 size is only a starting size; LoadImage replaces it with the decoded
                // image's dimensions.
                Texture2D texture = new Texture2D(
                    2,
                    2,
                    TextureFormat.RGB24,
                    false)
                {
                    name = "Last World View"
                };

                // markNonReadable drops the CPU-side pixel copy after upload, so script cannot
                // read the returned texture back. The caller owns it and is responsible for
                // destroying it.
                if (texture.LoadImage(
                        System.IO.File.ReadAllBytes(FilePath),
                        markNonReadable: true))
                {
                    texture.wrapMode = TextureWrapMode.Clamp;
                    return texture;
                }

                // An image that fails to decode is destroyed here, and the method falls through to
                // return null.
                DestroyTexture(texture);
            }
            catch (Exception exception)
            {
                Debug.LogWarning(
                    "[IxdeZa Menu] Could not read the saved world view: "
                    + exception.Message);
            }

            return null;
        }

        private static void DestroyTexture(Texture2D texture)
        {
            // Destroy is used during play and DestroyImmediate in edit mode, where Unity does not
            // allow the deferred Destroy.
            if (Application.isPlaying)
            {
                UnityEngine.Object.Destroy(texture);
            }
            else
            {
                UnityEngine.Object.DestroyImmediate(texture);
            }
        }
    }
}
