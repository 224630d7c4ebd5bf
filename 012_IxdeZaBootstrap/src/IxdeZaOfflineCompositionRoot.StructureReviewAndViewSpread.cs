/*
 * Builds the in-game structure review window, and paces how structure work enters the player's
 * view. A review note is written to a review file, with one retry at a second path if the write
 * fails. The sight helpers count chunks that are waiting to be populated near the player, release
 * deferred generated chunks only while that count stays small, and order placement jobs by their
 * footprint distance. The spread routine adds mountain-field sites from the combined registry as
 * the actor crosses chunks. The tidy helpers cut air columns above placed blueprints once tree and
 * vegetation queues drain.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Presentation;
using IxdeZa.Core.World;
using IxdeZa.Packs.Isekai.Runtime;
using IxdeZa.UI;
using Vng = VoxelPlay.Vector3d;
using Vc = VoxelPlay.VoxelChunk;

namespace IxdeZa.Bootstrap
{
    public sealed partial class IxdeZaOfflineCompositionRoot : MonoBehaviour, IHotbarView
    {
        /// <summary>
        /// Builds the window only once; later calls return until the window is cleared. It reads
        /// _structureReviewTarget when it is built, so a null target gives the short 200-high card
        /// with only a close button, and a target gives the 570-high form. It then captures story
        /// input, frees the cursor and focuses the note field.
        /// </summary>
        private void BuildStructureReviewWindow()
        {
            if (_structureReviewWindow != null)
            {
                return;
            }

            IxdeZaReviewableStructure target = _structureReviewTarget;
            GameObject root = new GameObject("IxdeZa Structure Review", typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            root.transform.SetParent(transform, false);
            Canvas canvas = root.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 20013;
            CanvasScaler scaler = root.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1280f, 720f);
            scaler.matchWidthOrHeight = 0.5f;

            GameObject card = new GameObject(
                "Card",
                typeof(RectTransform),
                typeof(Image),
                typeof(Outline),
                typeof(VerticalLayoutGroup));
            card.transform.SetParent(root.transform, false);
            RectTransform cardRect = (RectTransform)card.transform;
            Vector2 rightMiddle = new Vector2(1f, 0.5f);
            cardRect.pivot = rightMiddle;
            cardRect.anchorMax = rightMiddle;
            cardRect.anchorMin = rightMiddle;
            cardRect.anchoredPosition = new Vector2(-24f, 0f);
            // Anchor and pivot are both at the right-middle of the canvas, so the card sits
            // vertically centred, 24 units in from the right edge.
            cardRect.sizeDelta = new Vector2(520f, target != null ? 570f : 200f);
            IxdeZaUiSystemWindow.Apply(cardRect, null, 50f, true);
            VerticalLayoutGroup layout = card.GetComponent<VerticalLayoutGroup>();
            layout.padding = new RectOffset(20, 20, 18, 18);
            layout.spacing = 8f;
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = true;
            layout.childForceExpandHeight = false;

            AddSummoningLabel(card.transform, "Title", "Đánh giá công trình", 22, IxdeZaUiTheme.TextBright, 30f);
            if (target == null)
            {
                AddSummoningLabel(card.transform, "Nothing", "Không thấy công trình nào trước tâm ngắm. Hãy nhìn thẳng vào một công trình rồi bấm F8.", 15, IxdeZaUiTheme.TextSecondary, 46f);
                AddSummoningButton(card.transform, "CloseButton", "Đóng  (Esc)", CloseStructureReview);
            }
            else
            {
                // The cell line is added only when the looked-at cell lies inside the target, and
                // it is given relative to the blueprint origin. For example, cell (105, 64, 212)
                // with origin (100, 60, 210) shows as (5, 4, 2).
                string about = (string.IsNullOrEmpty(target.Name) ? target.Key : target.Name + "\n" + target.Key) +
                               (string.IsNullOrEmpty(target.World) ? "" : "\n" + target.World + " · " + target.Biome + " · " + target.Kind) +
                               "\nNơi đặt: " + target.Site +
                               (_structureReviewView.HasCell && target.Contains(_structureReviewView.CellX, _structureReviewView.CellY, _structureReviewView.CellZ)
                                   ? "\nÔ đang nhìn trong bản vẽ: (" + (_structureReviewView.CellX - target.OriginX) + ", " + (_structureReviewView.CellY - target.OriginY) + ", " + (_structureReviewView.CellZ - target.OriginZ) + ")" + (string.IsNullOrEmpty(_structureReviewView.Block) ? "" : " · " + _structureReviewView.Block)
                                   : "");
                AddSummoningLabel(card.transform, "About", about, 15, IxdeZaUiTheme.TextPrimary, 104f);

                List<string> open = IxdeZaInGameStructureReviews.OpenNotes(StructureReviewFile(), target.Key);
                // Only the two most recent open notes are joined. For 5 notes, GetRange(3, 2)
                // takes items 3 and 4; for 1 note, GetRange(0, 1) takes that note.
                string requests = open.Count == 0
                    ? "Chưa có yêu cầu nào đang mở cho công trình này."
                    : open.Count + " yêu cầu đang mở: " + string.Join(" | ", open.GetRange(Math.Max(0, open.Count - 2), Math.Min(2, open.Count)).ToArray());
                AddSummoningLabel(card.transform, "Open", requests, 13, IxdeZaUiTheme.TextSecondary, 40f);
                _structureReviewKindButton = IxdeZaUiComponents.CreateButton(card.transform, "KindButton", KindLabel(), () =>
                {
                    // Clicking cycles through Kinds with wraparound, and the handle's label is
                    // refreshed in place. The ?. covers a click that fires before the handle field
                    // is assigned.
                    _structureReviewKind = (_structureReviewKind + 1) % IxdeZaInGameStructureReviews.Kinds.Length;
                    _structureReviewKindButton?.SetLabel(KindLabel());
                });
                SizeButton(_structureReviewKindButton);
                _structureReviewAgentButton = IxdeZaUiComponents.CreateButton(card.transform, "AgentButton", AgentLabel(), () =>
                {
                    _structureReviewAgent = (_structureReviewAgent + 1) % IxdeZaInGameStructureReviews.Agents.Length;
                    _structureReviewAgentButton?.SetLabel(AgentLabel());
                });
                SizeButton(_structureReviewAgentButton);
                _structureReviewNote = AddStructureReviewNote(card.transform);
                // Clears any Text left from an earlier window, so SetStructureReviewStatus writes
                // nothing until this window's Status label is found below.
                _structureReviewStatus = null;
                AddSummoningButton(card.transform, "SendButton", "Ghi vào hàng đợi rà soát", SubmitStructureReview);
                AddSummoningButton(card.transform, "CloseButton", "Đóng  (Esc / F8)", CloseStructureReview);
                AddSummoningLabel(card.transform, "Status", "", 13, IxdeZaUiTheme.TextSecondary, 36f);
                _structureReviewStatus = card.transform.Find("Status")?.GetComponent<Text>();
            }

            _structureReviewWindow = root;
            _playerUi?.SetStoryInputCaptured(true);
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            if (_structureReviewNote != null)
            {
                _structureReviewNote.ActivateInputField();
            }
        }

        private string KindLabel()
        {
            return "Loại: " + IxdeZaInGameStructureReviews.Kinds[_structureReviewKind] + "   (bấm để đổi)";
        }

        private string AgentLabel()
        {
            return "Giao cho: " + IxdeZaInGameStructureReviews.Agents[_structureReviewAgent] + "   (bấm để đổi)";
        }

        /// <summary>
        /// Fixes the button height at 36 only when the created button root carries a LayoutElement;
        /// otherwise the layout group sizes it.
        /// </summary>
        private static void SizeButton(IxdeZaUiButtonHandle button)
        {
            LayoutElement layout = button.Root.GetComponent<LayoutElement>();
            if (layout != null)
            {
                layout.minHeight = 36f;
                layout.preferredHeight = 36f;
            }
        }

        /// <summary>
        /// Creates a 130-high multi-line note field with a 2000-character limit. The placeholder
        /// and value Text children are built alike and differ only in colour, italics and text.
        /// </summary>
        private static InputField AddStructureReviewNote(Transform parent)
        {
            GameObject root = new GameObject("Note", typeof(RectTransform), typeof(Image), typeof(InputField), typeof(LayoutElement));
            root.transform.SetParent(parent, false);
            root.GetComponent<Image>().color = IxdeZaUiTheme.SurfaceRaised;
            LayoutElement layout = root.GetComponent<LayoutElement>();
            layout.minHeight = 130f;
            layout.preferredHeight = 130f;

            InputField field = root.GetComponent<InputField>();
            Text placeholder = AddStructureReviewNoteText(root.transform, "Placeholder", IxdeZaUiTheme.TextSecondary);
            placeholder.text = "Cần sửa gì? Ví dụ: mái bị thủng ở góc bắc, cửa quá thấp, thiếu đèn trong nhà ...";
            placeholder.fontStyle = FontStyle.Italic;
            Text value = AddStructureReviewNoteText(root.transform, "Value", IxdeZaUiTheme.TextPrimary);
            field.textComponent = value;
            field.placeholder = placeholder;
            field.lineType = InputField.LineType.MultiLineNewline;
            field.characterLimit = 2000;
            field.text = "";
            return field;
        }

        /// <summary>
        /// Stretches the text over its parent with a 12-unit horizontal and 8-unit vertical inset.
        /// Rich text is off, so any markup the user types appears literally, and overflow past the
        /// field's height is cut off.
        /// </summary>
        private static Text AddStructureReviewNoteText(Transform parent, string name, Color color)
        {
            GameObject go = new GameObject(name, typeof(RectTransform), typeof(Text));
            go.transform.SetParent(parent, false);
            RectTransform rect = (RectTransform)go.transform;
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = new Vector2(12f, 8f);
            rect.offsetMax = new Vector2(-12f, -8f);
            Text text = go.GetComponent<Text>();
            text.font = IxdeZaUiTheme.LoadBodyFont();
            text.fontSize = 15;
            text.color = color;
            text.alignment = TextAnchor.UpperLeft;
            text.horizontalOverflow = HorizontalWrapMode.Wrap;
            text.verticalOverflow = VerticalWrapMode.Truncate;
            text.supportRichText = false;
            return text;
        }

        /// <summary>
        /// An empty or whitespace note is refused unless the kind is the exact Kinds string
        /// compared below. If the first Append throws an IO or access error, it retries once at the
        /// second file and lets a second failure propagate. After a successful write it clears the
        /// note but leaves the window open for more requests.
        /// </summary>
        private void SubmitStructureReview()
        {
            if (_structureReviewTarget == null)
            {
                return;
            }

            string kind = IxdeZaInGameStructureReviews.Kinds[_structureReviewKind];
            string agent = IxdeZaInGameStructureReviews.Agents[_structureReviewAgent];
            string note = _structureReviewNote != null ? _structureReviewNote.text : "";
            if (string.IsNullOrWhiteSpace(note) && kind != "Đã duyệt")
            {
                SetStructureReviewStatus("Hãy ghi cần sửa gì trước khi gửi.");
                return;
            }

            string file = StructureReviewFile();
            try
            {
                IxdeZaInGameStructureReviews.Append(file, _structureReviewTarget, _structureReviewView, kind, agent, note, DateTime.Now);
            }
            catch (Exception ex) when (ex is System.IO.IOException || ex is UnauthorizedAccessException)
            {
                string fallback = StructureReviewFallbackFile();
                Debug.LogWarning("IXDEZA_STRUCTURE_REVIEW_WRITE_FAILED path=" + file + " " + ex.Message + "; writing " + fallback);
                file = fallback;
                IxdeZaInGameStructureReviews.Append(file, _structureReviewTarget, _structureReviewView, kind, agent, note, DateTime.Now);
            }

            Debug.Log("IXDEZA_STRUCTURE_REVIEW_FILED key=" + _structureReviewTarget.Key + " kind=" + kind + " agent=" + agent + " file=" + file);
            if (_structureReviewNote != null)
            {
                _structureReviewNote.text = "";
            }

            SetStructureReviewStatus("Đã ghi vào hàng đợi (" + System.IO.Path.GetFileName(file) + "). Có thể ghi thêm yêu cầu khác, hoặc Esc để đóng.");
        }

        /// <summary>
        /// Does nothing while the window has no Status label, as in the no-target card.
        /// </summary>
        private void SetStructureReviewStatus(string text)
        {
            if (_structureReviewStatus != null)
            {
                _structureReviewStatus.text = text;
            }
        }

        /// <summary>
        /// True only when sight streaming is enabled, the environment is initialized, and no entry
        /// warmup, entry view wait, travel arrival hold, travel veil or structure arrival hold is
        /// in progress.
        /// </summary>
        private bool StructureSightFree
            => StructureSightEnabled && environment != null && environment.initialized
               && !_structureEntryWarmup && !_structureEntryViewWait && !_travelArrivalHoldActive && !_travelVeilActive
               && _structureArrivalHold == null;
        /// <summary>
        /// Sight is open only while at most 8 chunks are counted as pending in the view box.
        /// </summary>
        private bool StructureSightOpen => StructureSightFree && _structureSightBacklog <= 8;

        /// <summary>
        /// Chunk coordinates are compared with the player's chunk, found by flooring world position
        /// over 16. For example, x = -1 gives chunk -1, not 0. The horizontal and vertical reaches
        /// are each at least 1. Without an environment nothing counts as beyond.
        /// </summary>
        private bool IsBeyondStructureViewBox(ChunkCoord chunk)
        {
            if (environment == null)
            {
                return false;
            }

            Vector3 player = controller != null ? controller.transform.position : transform.position;
            int h = Mathf.Max(environment.visibleChunksDistance, 1);
            int v = Mathf.Max(environment.visibleChunksVerticalDistance, 1);
            return Mathf.Abs(chunk.X - Mathf.FloorToInt(player.x / 16f)) > h ||
                   Mathf.Abs(chunk.Z - Mathf.FloorToInt(player.z / 16f)) > h ||
                   Mathf.Abs(chunk.Y - Mathf.FloorToInt(player.y / 16f)) > v;
        }

        /// <summary>
        /// Runs at most once every 5 frames. A chunk in the view box counts as pending if it is
        /// populated but still queued, or if it was requested less than 10 seconds ago and is not
        /// populated yet. Requests older than that are dropped and stop counting.
        /// </summary>
        private void MeasureStructureSightBacklog()
        {
            if (Time.frameCount - _structureSightBacklogFrame < 5)
            {
                return;
            }

            _structureSightBacklogFrame = Time.frameCount;
            float now = Time.realtimeSinceStartup;
            int backlog = 0;
            foreach (ChunkCoord chunk in _structureGenerationChunks)
            {
                if (IsBeyondStructureViewBox(chunk))
                {
                    continue;
                }

                // The chunk is looked up at its centre point. Chunk (2, 3, -1) samples (40, 56,
                // -8).
                if (environment.GetChunk(new Vng((chunk.X + 0.5) * 16d, (chunk.Y + 0.5) * 16d, (chunk.Z + 0.5) * 16d), out Vc existing, false)
                    && existing != null && existing.isPopulated)
                {
                    _structureSightRequested.Remove(chunk);
                    if (existing.inqueue)
                    {
                        // Populated chunks still in the queue are set to ignore the frustum, so
                        // they are not held back for being outside the camera view.
                        existing.ignoreFrustum = true;
                        backlog++;
                    }

                    continue;
                }

                if (_structureSightRequested.TryGetValue(chunk, out float requestedAt))
                {
                    if (now - requestedAt < 10f)
                    {
                        backlog++;
                    }
                    else
                    {
                        _structureSightRequested.Remove(chunk);
                    }
                }
            }

            _structureSightBacklog = backlog;
        }

        /// <summary>
        /// Passes deferred chunks to the backend through a callback that turns down chunks outside
        /// the view box. Each accepted chunk stamps its request time and raises the backlog at
        /// once, so the count stays current before the next measurement.
        /// </summary>
        private void ReleaseStructureChunksInView()
        {
            if (!StructureSightFree || _backend == null)
            {
                return;
            }

            MeasureStructureSightBacklog();
            if (!StructureSightOpen || _backend.DeferredGeneratedChunkCreations == 0)
            {
                return;
            }

            if (_structureChunkComingIntoView == null)
            {
                // The callback is created once and reused, so each call does not allocate a new
                // delegate.
                _structureChunkComingIntoView = chunk =>
                {
                    if (IsBeyondStructureViewBox(chunk))
                    {
                        return false;
                    }

                    _structureSightRequested[chunk] = Time.realtimeSinceStartup;
                    _structureSightBacklog++;
                    return true;
                };
            }

            _backend.ReleaseDeferredGeneratedChunkCreation(_structureChunkComingIntoView, 4);
        }

        // Whether any of a job's settle steps still runs on its worker.
        static bool IsStructureSettleOnWorker(StructurePlacementJob job)
            => (job.Sampling != null && !job.Sampling.IsCompleted) ||
               (job.Choosing != null && !job.Choosing.IsCompleted) ||
               (job.Preparing != null && !job.Preparing.IsCompleted);

        /// <summary>
        /// A pending kingdom road task counts as worker activity on its own. Finished jobs are
        /// never counted.
        /// </summary>
        bool AnyStructureSettleOnWorker()
        {
            if (_kingdomRoadTask != null)
            {
                return true;
            }

            for (int i = 0; i < _structurePlacementJobs.Count; i++)
            {
                if (!_structurePlacementJobs[i].Finished && IsStructureSettleOnWorker(_structurePlacementJobs[i]))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The last entry of job.Chunks is a marker that is left in place. The chunk at index at
        /// moves to just before it, and ChunkOrder is renumbered over the shifted span. For
        /// example, [a, b, c, d, M] with at = 1 becomes [a, c, d, b, M], and b, c and d get indices
        /// 1 to 3.
        /// </summary>
        static void MoveStructureChunkBeforeMarker(StructurePlacementJob job, int at)
        {
            int lastProcessable = job.Chunks.Count - 2;
            if (at >= lastProcessable)
            {
                return;
            }

            ChunkCoord chunk = job.Chunks[at];
            job.Chunks.RemoveAt(at);
            job.Chunks.Insert(lastProcessable, chunk);
            if (job.ChunkOrder != null)
            {
                for (int i = at; i <= lastProcessable; i++)
                {
                    job.ChunkOrder[job.Chunks[i]] = i;
                }
            }
        }

        /// <summary>
        /// Collects unfinished jobs in the active dimension that are not already within 96 units of
        /// the actor, sorted nearest first. Town sites and jobs with a host that is not settled yet
        /// are held back until settled or recorded. Returns whether any job qualified.
        /// </summary>
        bool OrderStructureJobsInSight(Vector3 actorPosition, ContentKey? activeDimension)
        {
            _structureSightOrder.Clear();
            _structureSightDistances.Clear();
            if (!StructureSightOpen || _structurePlacementJobs == null)
            {
                return false;
            }

            for (int i = 0; i < _structurePlacementJobs.Count; i++)
            {
                StructurePlacementJob job = _structurePlacementJobs[i];
                if (job.Finished || StructureSiteDimension(job.Nominal) != activeDimension ||
                    IsWithinStructureRange(job, actorPosition, 96f))
                {
                    continue;
                }

                if (!job.Settled && !job.Recorded && IsekaiKingdomTowns.ForSite(job.Nominal.Key) != null)
                {
                    continue;
                }

                ContentKey host = job.Nominal.Options.Host;
                if (host.IsValid && !job.Settled && !job.Recorded)
                {
                    StructurePlacementJob hostJob = StructureHostJob(job);
                    if (hostJob == null || !hostJob.Settled)
                    {
                        continue;
                    }
                }

                float distance = StructureFootprintDistance(job, actorPosition);
                int at = _structureSightDistances.Count;
                // Insertion sort by footprint distance. The strict comparison keeps jobs at equal
                // distance in list order.
                while (at > 0 && _structureSightDistances[at - 1] > distance)
                {
                    at--;
                }

                _structureSightDistances.Insert(at, distance);
                _structureSightOrder.Insert(at, job);
            }

            return _structureSightOrder.Count > 0;
        }

        /// <summary>
        /// Takes the nearer of the nominal footprint and a different resolved site footprint, so a
        /// job that was moved is ranked by whichever rectangle is closer.
        /// </summary>
        private static float StructureFootprintDistance(StructurePlacementJob job, Vector3 position)
        {
            float distance = FootprintDistance(job.Nominal, position);
            if (job.Site != null && !ReferenceEquals(job.Site, job.Nominal))
            {
                return Mathf.Min(distance, FootprintDistance(job.Site, position));
            }

            return distance;
        }

        /// <summary>
        /// Gives the distance in the XZ plane to the footprint rectangle, or zero inside it. For an
        /// origin X of 10 with SizeX 5 and position x = 20, gx is max(0, -10, 5) = 5.
        /// </summary>
        private static float FootprintDistance(IsekaiStructureSite site, Vector3 position)
        {
            float gx = Mathf.Max(0f, site.OriginX - position.x, position.x - (site.OriginX + site.Blueprint.SizeX));
            float gz = Mathf.Max(0f, site.OriginZ - position.z, position.z - (site.OriginZ + site.Blueprint.SizeZ));
            return Mathf.Sqrt(gx * gx + gz * gz);
        }

        /// <summary>
        /// The combined registry is cached, and it is rebuilt when the active pack object or the
        /// selected citadel variant changes.
        /// </summary>
        internal WorldStructureRegistry StructureRegistry
        {
            get
            {
                int citadel = IsekaiCitadelBlueprints.SelectedVariant;
                if (_structureRegistry == null || !ReferenceEquals(_structureRegistryPack, _activePack) || _structureRegistryCitadel != citadel)
                {
                    _structureRegistryCitadel = citadel;
                    _structureRegistryPack = _activePack;
                    _structureRegistry = WorldStructureRegistry.Combine(_activePack?.Structures, IsekaiStructurePlacements.Registry);
                }

                return _structureRegistry;
            }
        }

        public int StructureSpreadSitesFound => _structureSpreadJobs;

        /// <summary>
        /// True only when other came from spread and job did not.
        /// </summary>
        static bool IsStructureSpreadUnseenBy(StructurePlacementJob job, StructurePlacementJob other)
            => other.Spread && !job.Spread;

        // Admits structure sites from the pack's deterministic registry as the visitor moves through the world.
        void ServiceStructureSpread(Vector3 actorPosition, ContentKey activeDimension)
        {
            // Runs only after the structure checkpoint is kept and a generation seed exists,
            // because the registry collects sites from that seed.
            if (!StructureSpreadEnabled || !StructureSightFree || _structurePlacementJobs == null)
            {
                return;
            }

            if (!_structureCheckpointKept || !_identityGenerationSeed.HasValue)
            {
                return;
            }

            int chunkX = Mathf.FloorToInt(actorPosition.x / 16f);
            int chunkZ = Mathf.FloorToInt(actorPosition.z / 16f);
            // A new job list object clears the spread bookkeeping, so sites are counted against
            // the list they were added to.
            if (!ReferenceEquals(_structureSpreadOwner, _structurePlacementJobs))
            {
                _structureSpreadOwner = _structurePlacementJobs;
                _structureSpreadKnown.Clear();
                _structureSpreadJobs = 0;
                _structureSpreadFull = false;
                _structureSpreadDimension = default;
            }

            // Skips the scan while the actor stays in the same dimension and moves less than 2
            // chunks on each axis from the last scanned chunk.
            if (_structureSpreadDimension == activeDimension && Mathf.Abs(chunkX - _structureSpreadChunkX) < 2 && Mathf.Abs(chunkZ - _structureSpreadChunkZ) < 2)
            {
                return;
            }

            _structureSpreadDimension = activeDimension;
            _structureSpreadChunkX = chunkX;
            _structureSpreadChunkZ = chunkZ;

            System.Diagnostics.Stopwatch scan = System.Diagnostics.Stopwatch.StartNew();
            // The scan square reaches past the visible chunk distance by 256 blocks. With a
            // visible distance of 8, reach is 8 * 16 + 256 = 384 blocks on each side.
            int reach = Mathf.Max(environment.visibleChunksDistance, 1) * 16 + 256;
            int x = Mathf.FloorToInt(actorPosition.x);
            int z = Mathf.FloorToInt(actorPosition.z);
            _structureSpreadFound.Clear();
            StructureRegistry.CollectSites(activeDimension, _identityGenerationSeed.Value, x - reach, z - reach, x + reach, z + reach, _structureSpreadFound);
            int fresh = 0;
            for (int i = 0; i < _structureSpreadFound.Count; i++)
            {
                WorldStructureSite site = _structureSpreadFound[i];
                if (site.Placement.Kind != WorldStructurePlacementKind.RidgedMountainField || _structureSpreadKnown.Contains(site.Key))
                {
                    continue;
                }

                if (_structureSpreadJobs >= 256)
                {
                    NoteStructureSpreadFull("jobs=" + _structureSpreadJobs);
                    break;
                }

                // The key is marked known before the job is created, so a site that fails to
                // resolve or is turned down at the record limit is not tried again until the job
                // list changes.
                _structureSpreadKnown.Add(site.Key);
                if (!TryCreateStructurePlacementJob(IsekaiStructurePlacements.ToSite(site), out StructurePlacementJob job))
                {
                    Debug.LogWarning("IXDEZA_STRUCTURE_PLACEMENT_SKIPPED site=" + site.Key + " reason=unresolved-voxel");
                    continue;
                }

                job.Spread = true;
                // A site is turned down only when no stored record applies to it and the recorded
                // count has reached the spread limit.
                if (!ApplyStructureRecord(job) && RecordedStructureCount >= StructureSpreadRecordLimit)
                {
                    NoteStructureSpreadFull("recorded=" + RecordedStructureCount);
                    continue;
                }

                _structurePlacementJobs.Add(job);
                _structureSpreadJobs++;
                fresh++;
                Debug.Log("IXDEZA_STRUCTURE_SPREAD_FOUND site=" + site.Key + " rule=" + site.Placement.Key + " arrival=(" + site.ArrivalX + "," + site.ArrivalZ + ") distance=" + site.FootprintDistance(x, z).ToString("F0") + " recorded=" + job.Recorded);
            }

            // The summary is logged only when sites were added or the scan took at least 1 ms.
            if (fresh > 0 || scan.Elapsed.TotalMilliseconds >= 1d)
            {
                Debug.Log("IXDEZA_STRUCTURE_SPREAD looked reach=" + reach + " found=" + fresh + " known=" + _structureSpreadJobs + " ms=" + scan.Elapsed.TotalMilliseconds.ToString("F2"));
            }
        }

        /// <summary>
        /// Warns once. The flag is cleared again only when the job list changes.
        /// </summary>
        private void NoteStructureSpreadFull(string detail)
        {
            if (_structureSpreadFull)
            {
                return;
            }

            _structureSpreadFull = true;
            Debug.LogWarning("IXDEZA_STRUCTURE_SPREAD_FULL " + detail);
        }

        /// <summary>
        /// Sets the job's rejection count to StructurePlacementMaxRejections and logs the skip
        /// reason, or "unwritable-layout" when the job has none.
        /// </summary>
        private void NoteStructureSpreadLeftOut(StructurePlacementJob job)
        {
            job.Rejections = StructurePlacementMaxRejections;
            Debug.Log("IXDEZA_STRUCTURE_SPREAD_LEFT_OUT site=" + job.Nominal.Key + " reason=" + (job.SkipReason ?? "unwritable-layout"));
        }

        /// <summary>
        /// Turns each air run of the plan into a cut column that runs from just above the run up to
        /// plan.Floor + maxCut. Inside the footprint the column never starts below the blueprint's
        /// top layer plus that column's lift, where lifts is indexed row by row as z * SizeX + x.
        /// For example, OriginY 60 and SizeY 10 give a top of 69, and a lift of 2 gives 71, so a
        /// run ending at 65 starts at 72. With Floor 64 and maxCut 12 the column is 72 to 76.
        /// Columns whose start would pass their end are dropped.
        /// </summary>
        private static List<EarthworksCutColumn> StructureTidyColumns(IsekaiStructureSite site, EarthworksPlan plan, int maxCut, int[] lifts = null)
        {
            List<EarthworksCutColumn> columns = new List<EarthworksCutColumn>();
            int sizeX = site.Blueprint.SizeX;
            int sizeY = site.Blueprint.SizeY;
            int sizeZ = site.Blueprint.SizeZ;
            int basalY = site.OriginY + sizeY - 1;
            foreach (EarthworksRun run in plan.Runs)
            {
                if (run.Material != EarthworksMaterial.Air)
                {
                    continue;
                }

                bool inside = run.X >= site.OriginX && run.X < site.OriginX + sizeX
                              && run.Z >= site.OriginZ && run.Z < site.OriginZ + sizeZ;
                int floorY = inside && lifts != null ? basalY + lifts[(run.Z - site.OriginZ) * sizeX + (run.X - site.OriginX)] : basalY;
                int fromY = (inside ? System.Math.Max(run.ToY, floorY) : run.ToY) + 1;
                int toY = plan.Floor + maxCut;
                if (fromY <= toY)
                {
                    columns.Add(new EarthworksCutColumn(run.X, run.Z, fromY, toY));
                }
            }

            return columns;
        }

        /// <summary>
        /// Returns false while it is still waiting and true once tidying is settled. Without a
        /// ready environment the job is marked tidied with no cut.
        /// </summary>
        bool TidyStructureEarthworks(StructurePlacementJob job)
        {
            if (job.Tidied)
            {
                return true;
            }

            if (environment == null || !environment.initialized)
            {
                job.Tidied = true;
                return true;
            }

            // The post-increment allows 30 waiting calls while tree or vegetation creation is
            // queued. After that it tidies anyway.
            if ((environment.treesInCreationQueueCount > 0 || environment.vegetationInCreationQueueCount > 0) && job.TidyWaitFrames++ < 30)
            {
                return false;
            }

            // Tidied is set before the run, so a throwing tidy is logged once and not repeated on
            // later calls.
            job.Tidied = true;
            try
            {
                RunStructureTidy(job);
            }
            catch (System.Exception ex)
            {
                Debug.LogWarning("IXDEZA_STRUCTURE_TIDY_FAULT site=" + job.Site.Key + " " + ex);
            }

            return true;
        }
    }
}
