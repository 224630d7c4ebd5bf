/*
 * Builds a commission board side panel at runtime under this component's own RectTransform, then
 * turns its button clicks into accept, turn-in and abandon requests on a session. Bind checks and
 * stores the snapshot, session, name resolver and labels, then calls Rebuild. Rebuild destroys the
 * previously generated hierarchy and creates the surface, the scroll view, the rows for the stored
 * snapshot, and finally fits the height. Each action handler checks the snapshot's pending flag,
 * submits through the session, writes a message into the shared feedback text and, only when a
 * result came back, raises the matching event. Actions never rebuild the panel, so rows and button
 * states stay as bound until Bind is called again.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;

namespace IxdeZa.UI
{
    /// <summary>
    /// Needs a RectTransform on its own GameObject, because every layout step casts transform to
    /// one; everything it creates lives under a single generated child.
    /// </summary>
    public sealed class IxdeZaCommissionBoardPanel : MonoBehaviour
    {
        /// <summary>
        /// Upper bound for the surface width; CreateSurface also caps it at the available width.
        /// </summary>
        private const float MaximumSurfaceWidth = 560f;
        /// <summary>
        /// Lower bound for the surface width, used only when the available width is at least this
        /// large; otherwise the available width is the floor.
        /// </summary>
        private const float MinimumPreferredSurfaceWidth = 460f;
        private const float HorizontalScreenMargin = 16f;
        /// <summary>
        /// Used as the top and bottom margin of the surface, the inset of the scroll view inside
        /// the surface, and the lower height bound in FitToContent.
        /// </summary>
        private const float VerticalScreenMargin = 16f;
        /// <summary>
        /// Share of the available width the surface would like before clamping.
        /// </summary>
        private const float SurfaceWidthRatio = 0.34f;
        /// <summary>
        /// Cast to int when building the RectOffset, so a fractional value would be truncated.
        /// </summary>
        private const float ContentPadding = 4f;
        private const float RowSpacing = 6f;
        /// <summary>
        /// Also used as the close button's minimum height and the height of every action button.
        /// </summary>
        private const float HeadingHeight = 36f;
        private const float SummaryHeight = 22f;
        private const float FeedbackHeight = 20f;

        /// <summary>
        /// Single child that holds the whole generated hierarchy, so destroying it removes a
        /// previous render in one step.
        /// </summary>
        private RectTransform _generatedRoot;
        private RectTransform _surface;
        private RectTransform _content;
        /// <summary>
        /// Null until the first BuildContent; SetFeedback ignores calls until then.
        /// </summary>
        private Text _feedbackText;
        /// <summary>
        /// Read by BuildContent and by every submit handler (IsPending, BoardKey); actions never
        /// replace it.
        /// </summary>
        private IxdeZaCommissionBoardSnapshot _snapshot;
        private IIxdeZaCommissionBoardUiSession _session;
        private Func<ContentKey, string> _contentNameResolver;
        private IxdeZaCommissionBoardLabels _labels;

        /// <summary>
        /// The three result events are raised after the feedback text is set, for both success and
        /// failure, but not when the snapshot is pending or the submission has no result.
        /// </summary>
        public event Action<IxdeZaCommissionAcceptAction, CommissionAcceptResult> AcceptCompleted;
        public event Action<IxdeZaCommissionCompleteAction, CommissionCompleteResult> CompleteCompleted;
        public event Action<IxdeZaCommissionAbandonAction, CommissionAbandonResult> AbandonCompleted;
        /// <summary>
        /// Raised by the close button; the panel does not hide or destroy itself.
        /// </summary>
        public event Action CloseRequested;

        /// <summary>
        /// The currently bound snapshot.
        /// </summary>
        public IxdeZaCommissionBoardSnapshot CurrentSnapshot => _snapshot;

        /// <summary>
        /// Binds a prebuilt snapshot to this panel and renders the presentation.
        /// </summary>
        public void Bind(
            IxdeZaCommissionBoardSnapshot snapshot,
            IIxdeZaCommissionBoardUiSession session,
            Func<ContentKey, string> contentNameResolver,
            IxdeZaCommissionBoardLabels labels)
        {
            // All checks run before any field is assigned, so a Bind that throws leaves the
            // previous binding and render untouched.
            if (snapshot == null) throw new ArgumentNullException(nameof(snapshot));
            if (session == null) throw new ArgumentNullException(nameof(session));
            if (contentNameResolver == null) throw new ArgumentNullException(nameof(contentNameResolver));
            if (labels == null) throw new ArgumentNullException(nameof(labels));
            if (!(transform is RectTransform)) throw new InvalidOperationException("The commission board panel requires a RectTransform.");

            _snapshot = snapshot;
            _session = session;
            _contentNameResolver = contentNameResolver;
            _labels = labels;

            // Every Bind rebuilds from scratch, so binding a new snapshot is how the panel
            // reflects the outcome of an action.
            Rebuild();
        }

        private void Rebuild()
        {
            // Order matters: the root parents the surface, the scroll view stretches inside the
            // surface, BuildContent needs _content from the scroll view, and fitting needs the
            // rows to exist.
            ReplaceGeneratedRoot();
            CreateSurface();
            CreateScrollView();
            BuildContent();
            FitToContent();
        }

        /// <summary>
        /// Ensures the side surface is sized to fit all content.
        /// </summary>
        public void FitToContent()
        {
            // Before the first Bind there is no surface, so the call does nothing.
            if (_surface == null) return;
            var root = (RectTransform)transform;
            // The bounds are 32 (both vertical margins) and the root height less those margins,
            // never below zero; for a root 1080 high that is 1048, the same height CreateSurface
            // first gives the surface.
            IxdeZaUiSystemWindow.FitHeight(_surface, _content, VerticalScreenMargin * 2f, Mathf.Max(0f, root.rect.height - VerticalScreenMargin * 2f));
        }

        private void ReplaceGeneratedRoot()
        {
            if (_generatedRoot != null)
            {
                // DestroyImmediate removes the old hierarchy now instead of at the end of the
                // frame, so the old and new generated roots never sit under this transform
                // together.
                DestroyImmediate(_generatedRoot.gameObject);
                _generatedRoot = null;
            }

            var rootObject = CreateObject("CommissionBoardGeneratedRoot", (RectTransform)transform, typeof(CanvasRenderer));
            _generatedRoot = rootObject.GetComponent<RectTransform>();
            // The root fills the panel's whole rect, giving the surface the full area to anchor
            // against.
            Stretch(_generatedRoot);
        }

        private void CreateSurface()
        {
            var root = (RectTransform)transform;
            // Width left after a 16-unit margin on each side, kept at zero or above for tiny
            // rects.
            float availableWidth = Mathf.Max(0f, root.rect.width - HorizontalScreenMargin * 2f);
            // With a root 1920 wide the available width is 1888, 34% is 641.92, clamped to 560; at
            // 1280 wide, 424.32 is raised to 460; at 400 wide both bounds become 368, so the
            // surface takes all the available width.
            float preferredWidth = Mathf.Clamp(
                availableWidth * SurfaceWidthRatio,
                Mathf.Min(MinimumPreferredSurfaceWidth, availableWidth),
                Mathf.Min(MaximumSurfaceWidth, availableWidth));

            var surfaceObject = CreateObject("CommissionBoardSurface", _generatedRoot, typeof(CanvasRenderer), typeof(Image));
            _surface = surfaceObject.GetComponent<RectTransform>();
            // Anchor and pivot on the right edge at mid-height, so the surface stays docked to the
            // right and centred vertically while its size changes.
            _surface.anchorMin = new Vector2(1f, 0.5f);
            _surface.anchorMax = new Vector2(1f, 0.5f);
            _surface.pivot = new Vector2(1f, 0.5f);
            // Moves the surface left by the margin so it does not touch the screen edge.
            _surface.anchoredPosition = new Vector2(-HorizontalScreenMargin, 0f);
            // Starting height is the full height less the margins; FitToContent adjusts it
            // afterwards.
            _surface.sizeDelta = new Vector2(preferredWidth, Mathf.Max(0f, root.rect.height - VerticalScreenMargin * 2f));

            var background = surfaceObject.GetComponent<Image>();
            background.color = IxdeZaUiTheme.Surface;
            // Lets the background catch pointer events, so clicks on the panel do not reach UI
            // behind it.
            background.raycastTarget = true;
            IxdeZaUiSystemWindow.Apply(_surface, null, 50f, true);
        }

        private void CreateScrollView()
        {
            var scrollObject = CreateObject("CommissionBoardScroll", _surface,
                typeof(ScrollRect));

            var scrollRect = scrollObject.GetComponent<RectTransform>();
            // Insets the scroll area 16 units from every edge of the surface.
            Stretch(scrollRect, VerticalScreenMargin);

            var scroll = scrollObject.GetComponent<ScrollRect>();
            scroll.horizontal = false;
            scroll.vertical = true;
            // Clamped movement stops scrolling at the content edges without elastic overshoot.
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.scrollSensitivity = 32f;

            var viewportObject = CreateObject(
                "Viewport",
                scrollRect,
                typeof(CanvasRenderer),
                typeof(Image),
                typeof(Mask));
            var viewport = viewportObject.GetComponent<RectTransform>();
            Stretch(viewport);
            var viewportImage = viewportObject.GetComponent<Image>();
            // Almost transparent, and the mask graphic is hidden below, but it stays a raycast
            // target so drags and wheel input over empty viewport space still reach the
            // ScrollRect; the Mask clips rows to the viewport.
            viewportImage.color = new Color(1f, 1f, 1f, 0.01f);
            viewportImage.raycastTarget = true;
            viewportObject.GetComponent<Mask>().showMaskGraphic = false;

            var contentObject = CreateObject(
                "Content",
                viewport,
                typeof(VerticalLayoutGroup),
                typeof(ContentSizeFitter));
            _content = contentObject.GetComponent<RectTransform>();
            // Anchored across the top with a top pivot, so the content spans the viewport width
            // and grows downward from the top edge.
            _content.anchorMin = new Vector2(0f, 1f);
            _content.anchorMax = new Vector2(1f, 1f);
            _content.pivot = new Vector2(0.5f, 1f);
            _content.anchoredPosition = Vector2.zero;
            _content.sizeDelta = Vector2.zero;

            var layout = contentObject.GetComponent<VerticalLayoutGroup>();
            layout.padding = new RectOffset((int)ContentPadding, (int)ContentPadding, (int)ContentPadding, (int)ContentPadding);
            layout.spacing = RowSpacing;
            layout.childAlignment = TextAnchor.UpperLeft;
            // Children get the full column width and their own preferred heights, with no extra
            // vertical stretching.
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = true;
            layout.childForceExpandHeight = false;

            var fitter = contentObject.GetComponent<ContentSizeFitter>();
            // Width is driven by panel size, so disable fitting here
            fitter.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
            // Vertical PreferredSize makes the content as tall as its rows, which is what gives
            // the ScrollRect its scroll range.
            fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            scroll.viewport = viewport;
            scroll.content = _content;
        }

        private void BuildContent()
        {
            // Board name header
            var boardName = _snapshot.NameKey.IsValid ? Resolve(_snapshot.NameKey) : _labels.PanelTitle;
            AddText("PanelTitle", boardName, 24, FontStyle.Bold, HeadingHeight);

            // Cycle and quota summary
            var cycleText = $"{_labels.CycleLabel}: {_snapshot.CycleIndex} | {_labels.QuotaLabel}: {_snapshot.ActiveCommissionCount}/{_snapshot.MaxActiveCommissions}";
            var cycleRow = AddText("CycleSummary", cycleText, 14, FontStyle.Normal, SummaryHeight, IxdeZaUiTheme.Primary);

            // Feedback area (initialized empty, shown after actions)
            _feedbackText = CreateText(_content, "FeedbackText", string.Empty);
            _feedbackText.fontSize = 14;
            _feedbackText.alignment = TextAnchor.MiddleLeft;
            var feedbackLayout = _feedbackText.gameObject.AddComponent<LayoutElement>();
            feedbackLayout.preferredHeight = FeedbackHeight;
            feedbackLayout.minHeight = 0f;

            // Show pending message if processing
            if (_snapshot.IsPending)
            {
                SetFeedback(_labels.PendingMessage, IxdeZaUiTheme.TextSecondary);
            }

            // Commission slots
            for (int i = 0; i < _snapshot.Slots.Count; i++)
            {
                AddCommissionSlotRow(i, _snapshot.Slots[i]);
            }

            // Close button
            var closeRow = IxdeZaUiSystemWindow.CreateButtonRow(_content, "CloseRow");
            var closeButton = CreateButton(closeRow, "CloseButton", _labels.CloseButton, true);
            var closeLayout = closeButton.gameObject.AddComponent<LayoutElement>();
            // Width comes from the label text, so longer close labels give a wider button.
            closeLayout.preferredWidth = IxdeZaUiSystemWindow.ButtonWidth(closeButton.GetComponentInChildren<Text>(true));
            closeLayout.minHeight = HeadingHeight;
            // The event is read when the button is clicked, so subscribers added after Bind are
            // still called.
            closeButton.onClick.AddListener(() => CloseRequested?.Invoke());
        }

        /// <summary>
        /// Builds one card for a slot: header with name and category badge, optional description,
        /// reputation and objective lines, a rewards line, then actions chosen by the slot status.
        /// </summary>
        private void AddCommissionSlotRow(int index, IxdeZaCommissionSlotUiSnapshot slot)
        {
            // The object name uses the slot's own SlotIndex, not its position in the list.
            var rowObject = CreateObject(
                $"CommissionSlotRow_{slot.SlotIndex}",
                _content,
                typeof(Image),
                typeof(VerticalLayoutGroup),
                typeof(LayoutElement));

            var background = rowObject.GetComponent<Image>();
            background.color = IxdeZaUiTheme.SurfaceRaised;
            // The card background takes no pointer events; the buttons inside it still do.
            background.raycastTarget = false;

            var layout = rowObject.GetComponent<VerticalLayoutGroup>();
            layout.padding = new RectOffset(10, 10, 8, 8);
            layout.spacing = 4f;
            layout.childAlignment = TextAnchor.UpperLeft;
            layout.childControlHeight = true;
            layout.childControlWidth = true;
            layout.childForceExpandHeight = false;
            layout.childForceExpandWidth = true;

            // Header row with name and badges
            var headerObject = CreateObject("HeaderRow", rowObject.transform,
                typeof(HorizontalLayoutGroup),
                typeof(LayoutElement));
            var headerLayout = headerObject.GetComponent<HorizontalLayoutGroup>();
            headerLayout.spacing = 8f;
            headerLayout.childControlHeight = true;
            headerLayout.childControlWidth = true;
            headerLayout.childForceExpandHeight = true;
            // Children are not stretched in width, so the name and badge split space only through
            // their LayoutElements.
            headerLayout.childForceExpandWidth = false;

            // Commission name
            var name = slot.DisplayNameKey.IsValid ? Resolve(slot.DisplayNameKey) : slot.CommissionKey.Value;
            var nameText = CreateText(headerObject.transform, "CommissionName", name);
            nameText.fontSize = 18;
            nameText.fontStyle = FontStyle.Bold;
            // Minimum width 0 and flexible width 1 let the name take whatever the badge leaves.
            ConfigureLayout(nameText.gameObject, 0f, 1f);  // flexible width

            // Category badge
            var categoryLabel = GetCategoryLabel(slot.Category);
            var badge = CreateText(headerObject.transform, "CategoryBadge", $"[{categoryLabel}]");
            badge.fontSize = 14;
            badge.fontStyle = FontStyle.Bold;
            // Combat badges get a warm highlight; every other category uses the primary theme
            // color.
            badge.color = slot.Category == CommissionCategory.Combat
                ? new Color(0.95f, 0.45f, 0.35f, 1f)  // combat highlight
                : IxdeZaUiTheme.Primary;
            badge.alignment = TextAnchor.MiddleRight;
            // The badge keeps at least 100 units and never grows.
            ConfigureLayout(badge.gameObject, 100f, 0f);

            // Description
            if (slot.DescriptionKey.IsValid)
            {
                var desc = Resolve(slot.DescriptionKey);
                var descText = CreateText(rowObject.transform, "Description", desc);
                descText.fontSize = 14;
                descText.color = IxdeZaUiTheme.TextSecondary;
            }

            // Reputation requirement
            if (slot.RequiredReputation > 0)
            {
                var repText = $"{_labels.ReputationRequiredLabel}: {slot.RequiredReputation} ({_labels.YourReputationLabel}: {slot.PlayerReputation})";
                var repDisplay = CreateText(rowObject.transform, "ReputationInfo", repText);
                repDisplay.fontSize = 14;
                repDisplay.color = slot.PlayerReputation >= slot.RequiredReputation
                    ? IxdeZaUiTheme.TextSecondary
                    : new Color(0.95f, 0.45f, 0.35f, 1f);  // unsatisfied highlight
            }

            // Objectives
            if (slot.Objectives != null && slot.Objectives.Count > 0)
            {
                for (int i = 0; i < slot.Objectives.Count; i++)
                {
                    var objective = slot.Objectives[i];
                    var objName = objective.DescriptionKey.IsValid ? Resolve(objective.DescriptionKey) : "Objective";
                    var objStatus = objective.IsCompleted ? "✓ " : "• ";
                    // An unfinished objective at 2 of 5 reads "• <name>: 2/5"; a finished one
                    // starts with a check mark and uses the primary color.
                    var objText = $"{objStatus}{objName}: {objective.CurrentProgress}/{objective.TargetProgress}";

                    var objDisplay = CreateText(rowObject.transform, $"Objective_{i}", objText);
                    objDisplay.fontSize = 14;
                    objDisplay.color = objective.IsCompleted ? IxdeZaUiTheme.Primary : IxdeZaUiTheme.TextPrimary;
                }
            }

            // Rewards preview
            var rewardsList = new List<string>();
            if (slot.CurrencyReward > 0)
            {
                rewardsList.Add($"{slot.CurrencyReward} gold");
            }
            if (slot.ReputationReward > 0)
            {
                rewardsList.Add($"+{slot.ReputationReward} rep");
            }
            if (slot.ItemRewards != null)
            {
                foreach (var reward in slot.ItemRewards)
                {
                    // Item names go through Resolve without an IsValid check, unlike the other
                    // keys.
                    var itemName = Resolve(reward.ItemKey);
                    rewardsList.Add($"{itemName} x{reward.Amount}");
                }
            }

            var rewardsText = _labels.RewardsHeading + ": " + (rewardsList.Count > 0 ? string.Join(", ", rewardsList) : "None");
            var rewardsLabel = CreateText(rowObject.transform, "Rewards", rewardsText);
            rewardsLabel.fontSize = 14;
            rewardsLabel.color = IxdeZaUiTheme.Primary;

            // Action row (buttons)
            var actionRowObject = CreateObject("ActionsRow", rowObject.transform,
                typeof(HorizontalLayoutGroup),
                typeof(LayoutElement));
            var actionLayout = actionRowObject.GetComponent<HorizontalLayoutGroup>();
            actionLayout.spacing = 8f;
            actionLayout.childControlHeight = true;
            // Width is not driven by the layout, so each button keeps the size ConfigureButtonSize
            // gives it.
            actionLayout.childControlWidth = false;
            actionLayout.childForceExpandHeight = false;
            actionLayout.childForceExpandWidth = false;

            // Slot state determines what buttons appear
            if (slot.Status == CommissionSlotStatus.Available)
            {
                var acceptButton = CreateButton(actionRowObject.transform, "AcceptButton", _labels.AcceptButton, slot.CanAccept && !_snapshot.IsPending);
                ConfigureButtonSize(acceptButton.gameObject, 110f, HeadingHeight);
                // The lambda captures the slot, so the click sends the SlotIndex from the snapshot
                // this row was built from.
                acceptButton.onClick.AddListener(() => SubmitAccept(slot.SlotIndex));
            }
            else if (slot.Status == CommissionSlotStatus.Accepted)
            {
                if (slot.CanComplete)
                {
                    var turnInButton = CreateButton(actionRowObject.transform, "TurnInButton", _labels.TurnInButton, !_snapshot.IsPending);
                    ConfigureButtonSize(turnInButton.gameObject, 110f, HeadingHeight);
                    // Turn-in and abandon address the accepted commission by InstanceId rather
                    // than by slot index.
                    turnInButton.onClick.AddListener(() => SubmitComplete(slot.InstanceId));
                }
                else
                {
                    var acceptedDisplay = CreateText(actionRowObject.transform, "StatusText", $"[{_labels.StatusAccepted}]");
                    acceptedDisplay.fontSize = 14;
                    acceptedDisplay.color = IxdeZaUiTheme.TextSecondary;
                }
                
                if (slot.CanAbandon)
                {
                    var abandonButton = CreateButton(actionRowObject.transform, "AbandonButton", _labels.AbandonButton, !_snapshot.IsPending);
                    ConfigureButtonSize(abandonButton.gameObject, 90f, HeadingHeight);
                    abandonButton.onClick.AddListener(() => SubmitAbandon(slot.InstanceId));
                }
            }
            else
            {
                // For non-available and non-accepted states, show status text instead
                var statusText = GetStatusLabel(slot.Status);
                var statusDisplay = CreateText(actionRowObject.transform, "StatusText", $"[{statusText}]");
                statusDisplay.fontSize = 14;
                // Completed slots use the primary color; any other status shown here is secondary.
                statusDisplay.color = slot.Status == CommissionSlotStatus.Completed
                    ? IxdeZaUiTheme.Primary
                    : IxdeZaUiTheme.TextSecondary;
            }
        }

        /// <summary>
        /// Accept flow: stop when the snapshot is pending, submit, stop when no result came back,
        /// then show the success or mapped error message and raise AcceptCompleted.
        /// </summary>
        private void SubmitAccept(int slotIndex)
        {
            // Re-checks the stored snapshot at click time, not only the interactable state set
            // when the button was built.
            if (ShowPendingSnapshot()) return;

            var action = new IxdeZaCommissionAcceptAction(_snapshot.BoardKey, slotIndex);
            var submission = _session.AcceptCommission(action);
            // With no result there is nothing to report, so the handler returns after the status
            // message and raises no event.
            if (ShowIncompleteSubmission(submission.Status, submission.HasResult)) return;

            var result = submission.Result;
            if (result.IsSuccess)
            {
                SetFeedback(_labels.SuccessAcceptMessage, IxdeZaUiTheme.Primary);
            }
            else
            {
                var errorMessage = FormatAcceptErrorMessage(result.Status);
                SetFeedback(errorMessage, new Color(0.95f, 0.35f, 0.35f, 1f));
            }

            // Raised for failures too; listeners read the result's status to tell them apart.
            AcceptCompleted?.Invoke(action, result);
        }

        /// <summary>
        /// Same flow as SubmitAccept, keyed by instance id and with its own error mapping.
        /// </summary>
        private void SubmitComplete(ulong instanceId)
        {
            if (ShowPendingSnapshot()) return;

            var action = new IxdeZaCommissionCompleteAction(instanceId);
            var submission = _session.CompleteCommission(action);
            if (ShowIncompleteSubmission(submission.Status, submission.HasResult)) return;

            var result = submission.Result;
            if (result.IsSuccess)
            {
                SetFeedback(_labels.SuccessCompleteMessage, IxdeZaUiTheme.Primary);
            }
            else
            {
                var errorMessage = FormatCompleteErrorMessage(result.Status);
                SetFeedback(errorMessage, new Color(0.95f, 0.35f, 0.35f, 1f));
            }

            CompleteCompleted?.Invoke(action, result);
        }

        /// <summary>
        /// Same flow again; any abandon failure shows the default error message whatever its
        /// status.
        /// </summary>
        private void SubmitAbandon(ulong instanceId)
        {
            if (ShowPendingSnapshot()) return;

            var action = new IxdeZaCommissionAbandonAction(instanceId);
            var submission = _session.AbandonCommission(action);
            if (ShowIncompleteSubmission(submission.Status, submission.HasResult)) return;

            var result = submission.Result;
            if (result.IsSuccess)
            {
                SetFeedback(_labels.SuccessAbandonMessage, IxdeZaUiTheme.Primary);
            }
            else
            {
                SetFeedback(_labels.DefaultErrorMessage, new Color(0.95f, 0.35f, 0.35f, 1f));
            }

            AbandonCompleted?.Invoke(action, result);
        }

        /// <summary>
        /// Returns true, after showing the pending message, when the caller must not submit.
        /// </summary>
        private bool ShowPendingSnapshot()
        {
            if (!_snapshot.IsPending) return false;
            SetFeedback(_labels.PendingMessage, IxdeZaUiTheme.TextSecondary);
            return true;
        }

        /// <summary>
        /// A submission with a result lets the caller continue. Without one, a Pending status shows
        /// the pending message and every other status shows the not-ready message; both return
        /// true.
        /// </summary>
        private bool ShowIncompleteSubmission(IxdeZaPlayerUiSubmissionStatus status, bool hasResult)
        {
            if (hasResult) return false;
            SetFeedback(status == IxdeZaPlayerUiSubmissionStatus.Pending
                    ? _labels.PendingMessage
                    : _labels.NotReadyMessage,
                IxdeZaUiTheme.TextSecondary);
            return true;
        }

        /// <summary>
        /// SlotNotAvailable and SlotEmpty share one message; statuses not listed, success included,
        /// map to the default error message.
        /// </summary>
        private string FormatAcceptErrorMessage(CommissionAcceptStatus status)
        {
            switch (status)
            {
                case CommissionAcceptStatus.QuotaExceeded:
                    return _labels.QuotaExceededMessage;
                case CommissionAcceptStatus.ReputationTooLow:
                    return _labels.ReputationTooLowMessage;
                case CommissionAcceptStatus.SlotNotAvailable:
                case CommissionAcceptStatus.SlotEmpty:
                    return _labels.SlotUnavailableMessage;
                default:
                    return _labels.DefaultErrorMessage;
            }
        }

        /// <summary>
        /// Besides the outcome errors, Pending and NotReady can also come back as result statuses
        /// and get the same messages as incomplete submissions.
        /// </summary>
        private string FormatCompleteErrorMessage(CommissionCompleteStatus status)
        {
            switch (status)
            {
                case CommissionCompleteStatus.ObjectivesIncomplete:
                    return _labels.ObjectivesIncompleteMessage;
                case CommissionCompleteStatus.InventoryFull:
                    return _labels.InventoryFullMessage;
                case CommissionCompleteStatus.RewardItemInvalid:
                    return _labels.InvalidRewardMessage;
                case CommissionCompleteStatus.RewardOverflow:
                    return _labels.RewardOverflowMessage;
                case CommissionCompleteStatus.Pending:
                    return _labels.PendingMessage;
                case CommissionCompleteStatus.NotReady:
                    return _labels.NotReadyMessage;
                default:
                    return _labels.DefaultErrorMessage;
            }
        }

        /// <summary>
        /// Only text and color change; the row keeps its fixed preferred height.
        /// </summary>
        private void SetFeedback(string message, Color color)
        {
            if (_feedbackText != null)
            {
                _feedbackText.text = message;
                _feedbackText.color = color;
            }
        }

        /// <summary>
        /// Categories without a label fall back to the enum member name.
        /// </summary>
        private string GetCategoryLabel(CommissionCategory category)
        {
            switch (category)
            {
                case CommissionCategory.Combat:
                    return _labels.CategoryCombat;
                case CommissionCategory.Gathering:
                    return _labels.CategoryGathering;
                case CommissionCategory.Crafting:
                    return _labels.CategoryCrafting;
                case CommissionCategory.Delivery:
                    return _labels.CategoryDelivery;
                case CommissionCategory.Civic:
                    return _labels.CategoryCivic;
                default:
                    return category.ToString();
            }
        }

        /// <summary>
        /// Called only for statuses other than Available and Accepted, yet it maps those two as
        /// well; unknown values fall back to the enum name.
        /// </summary>
        private string GetStatusLabel(CommissionSlotStatus status)
        {
            switch (status)
            {
                case CommissionSlotStatus.Available:
                    return _labels.StatusAvailable;
                case CommissionSlotStatus.Accepted:
                    return _labels.StatusAccepted;
                case CommissionSlotStatus.Completed:
                    return _labels.StatusCompleted;
                case CommissionSlotStatus.Expired:
                    return _labels.StatusExpired;
                case CommissionSlotStatus.Abandoned:
                    return _labels.StatusAbandoned;
                default:
                    return status.ToString();
            }
        }

        /// <summary>
        /// Always adds to the content column; equal preferred and minimum heights give the row a
        /// fixed height. Without a color the CreateText default is kept.
        /// </summary>
        private Text AddText(string name, string content, int fontSize, FontStyle style, float height, Nullable<Color> color = null)
        {
            var text = CreateText(_content, name, content);
            text.fontSize = fontSize;
            text.fontStyle = style;
            if (color.HasValue)
            {
                text.color = color.Value;
            }

            var layout = text.gameObject.AddComponent<LayoutElement>();
            layout.preferredHeight = height;
            layout.minHeight = height;
            return text;
        }

        /// <summary>
        /// A disabled button gets a dim translucent image color and secondary label text. Button
        /// tints multiply the image color, so normalColor white leaves the base color as it is.
        /// </summary>
        private Button CreateButton(Transform parent, string name, string label, bool interactable)
        {
            var buttonObject = CreateObject(name, parent, typeof(CanvasRenderer), typeof(Image), typeof(Button));

            var image = buttonObject.GetComponent<Image>();
            image.color = interactable ? IxdeZaUiTheme.SurfaceRaised : new Color(0.15f, 0.2f, 0.25f, 0.5f);
            image.raycastTarget = true;

            var button = buttonObject.GetComponent<Button>();
            button.targetGraphic = image;
            button.interactable = interactable;

            var colors = button.colors;
            colors.normalColor = Color.white;
            colors.highlightedColor = IxdeZaUiTheme.PrimaryHighlighted;
            colors.pressedColor = IxdeZaUiTheme.Primary;
            colors.disabledColor = new Color(IxdeZaUiTheme.SurfaceRaised.r, IxdeZaUiTheme.SurfaceRaised.g, IxdeZaUiTheme.SurfaceRaised.b, 0.35f);
            button.colors = colors;

            var text = CreateText(buttonObject.transform, "Label", label);
            text.alignment = TextAnchor.MiddleCenter;
            text.fontSize = 14;
            text.color = interactable ? IxdeZaUiTheme.TextPrimary : IxdeZaUiTheme.TextSecondary;
            // The label fills the whole button so MiddleCenter alignment centres it.
            Stretch((RectTransform)text.transform);
            
            return button;
        }

        private string Resolve(ContentKey key)
        {
            // Keys go to the resolver stored by Bind, which Bind never lets be null.
            return _contentNameResolver == null ? key.Value : _contentNameResolver(key);
        }

        /// <summary>
        /// Puts RectTransform first so every generated object is a UI element, copies the parent's
        /// layer, and parents with worldPositionStays false so local layout values are kept as set.
        /// </summary>
        private static GameObject CreateObject(string name, Transform parent, params Type[] components)
        {
            var allComponents = new Type[components.Length + 1];
            allComponents[0] = typeof(RectTransform);
            Array.Copy(components, 0, allComponents, 1, components.Length);

            var gameObject = new GameObject(name, allComponents);
            gameObject.layer = parent.gameObject.layer;
            gameObject.transform.SetParent(parent, false);
            return gameObject;
        }

        /// <summary>
        /// Defaults: body font, size 18, primary text color, null shown as empty, and no raycasts
        /// so text never blocks clicks.
        /// </summary>
        private static Text CreateText(Transform parent, string name, string value)
        {
            var textObject = CreateObject(name, parent, typeof(CanvasRenderer), typeof(Text));
            var text = textObject.GetComponent<Text>();
            text.font = IxdeZaUiTheme.LoadBodyFont();
            text.fontSize = 18;
            text.color = IxdeZaUiTheme.TextPrimary;
            text.text = value ?? string.Empty;
            text.raycastTarget = false;
            return text;
        }

        /// <summary>
        /// Fills the parent with an even inset; a padding of 16 leaves 16 units on every side.
        /// </summary>
        private static void Stretch(RectTransform target, float padding = 0f)
        {
            target.anchorMin = Vector2.zero;
            target.anchorMax = Vector2.one;
            target.pivot = new Vector2(0.5f, 0.5f);
            target.offsetMin = new Vector2(padding, padding);
            target.offsetMax = new Vector2(-padding, -padding);
        }

        /// <summary>
        /// Reuses an existing LayoutElement, so calling it on an object that already has one does
        /// not add a second.
        /// </summary>
        private static void ConfigureLayout(GameObject target, float minWidth, float flexibleWidth)
        {
            var element = target.GetComponent<LayoutElement>();
            if (element == null) element = target.AddComponent<LayoutElement>();
            element.minWidth = minWidth;
            element.flexibleWidth = flexibleWidth;
        }

        /// <summary>
        /// Minimum equals preferred, so the layout never shrinks these buttons below the given
        /// size.
        /// </summary>
        private static void ConfigureButtonSize(GameObject target, float width, float height)
        {
            var element = target.GetComponent<LayoutElement>();
            if (element == null) element = target.AddComponent<LayoutElement>();
            element.preferredWidth = width;
            element.preferredHeight = height;
            element.minWidth = width;
            element.minHeight = height;
        }
    }
}
