/*
 * Builds the controls list and drives the crafting and workstation surfaces of the gameplay HUD.
 * RefreshControlsList rebuilds a two-column grid of rebindable actions whenever the Controls panel
 * is active, and hides it otherwise. BuildCraftingScreen creates the crafting screen and two
 * station layers once and wires their events to whichever session interfaces the running session
 * implements; station actions then go through AfterStationAction, which forces the next refresh to
 * rebuild. RefreshCraftingScreen rebuilds recipe views when they are stale, applies the station
 * chosen by OpenCraftingAt, and then shows either the station panels via TryShowStation or the
 * crafting screen, docked or free. BuildCraftingViews supplies those views, filtered by hidden
 * content, superseded recipes and discovery.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using IxdeZa.Core.Content;
using IxdeZa.Packs.BuiltIn;
using IxdeZa.Core.Simulation;

namespace IxdeZa.UI;

public sealed partial class IxdeZaGameplayHud : MonoBehaviour
{
    /// <summary>
    /// Called on each panel refresh. It does nothing until the panel body text exists, and it
    /// switches the body alignment so the Controls panel reads top-left while other panels keep
    /// their own alignment.
    /// </summary>
    private void RefreshControlsList()
    {
        if (_panelBody == null)
        {
            return;
        }

        // The body's alignment is captured only once, before this method ever overrides it;
        // reading it on a later call could return the UpperLeft set here and lose the real value.
        if (!_panelBodyAlignmentKnown)
        {
            _panelBodyAlignment = _panelBody.alignment;
            _panelBodyAlignmentKnown = true;
        }

        var controlsOpen = _activePanel == IxdeZaGameplayPanel.Controls;
        _panelBody.alignment = controlsOpen ? TextAnchor.UpperLeft : _panelBodyAlignment;
        // Leaving the Controls panel only hides the grid; it is kept and reused on the next
        // opening.
        if (!controlsOpen)
        {
            if (_controlsListRoot != null)
            {
                _controlsListRoot.SetActive(false);
            }

            return;
        }

        // The grid is built lazily on the first opening. It stretches over the body but its top
        // edge sits 48 units below the body's top, and it has two fixed columns filled down first:
        // with 10 actions, actions 0–4 form the left column and 5–9 the right.
        if (_controlsListRoot == null)
        {
            _controlsListRoot = CreateObject(
                "Controls List",
                _panelBody.transform,
                typeof(GridLayoutGroup));
            var controlsListRectangle = _controlsListRoot.GetComponent<RectTransform>();
            controlsListRectangle.anchorMin = Vector2.zero;
            controlsListRectangle.anchorMax = Vector2.one;
            controlsListRectangle.offsetMin = Vector2.zero;
            controlsListRectangle.offsetMax = new Vector2(0f, -48f);
            var controlsGrid = _controlsListRoot.GetComponent<GridLayoutGroup>();
            controlsGrid.cellSize = ControlsCell;
            controlsGrid.spacing = new Vector2(8f, 2f);
            controlsGrid.startAxis = GridLayoutGroup.Axis.Vertical;
            controlsGrid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            controlsGrid.constraintCount = 2;
            controlsGrid.childAlignment = TextAnchor.UpperCenter;
        }

        _controlsListRoot.SetActive(true);
        // Every refresh throws away all rows and builds them anew, walking children backwards. In
        // play mode Destroy only takes effect at the end of the frame, so each row is deactivated
        // first so it neither draws nor takes a grid cell meanwhile; outside play mode
        // DestroyImmediate is used instead.
        for (var controlIndex = _controlsListRoot.transform.childCount - 1; controlIndex >= 0; controlIndex--)
        {
            var stale = _controlsListRoot.transform.GetChild(controlIndex).gameObject;
            stale.SetActive(false);
            if (Application.isPlaying)
            {
                UnityEngine.Object.Destroy(stale);
            }
            else
            {
                UnityEngine.Object.DestroyImmediate(stale);
            }
        }

        for (var rowIndex = 0; rowIndex < ShownRebindableActions.Length; rowIndex++)
        {
            var action = ShownRebindableActions[rowIndex];
            // True only for the row of the action currently waiting for a new key; that row is
            // drawn gold with dark text and shows an ellipsis in place of its key.
            var capturing = _rebindCaptureActive && _rebindAction == action;
            var row = CreateObject(
                "Control " + rowIndex,
                _controlsListRoot.transform,
                typeof(Image),
                typeof(Button));
            var background = row.GetComponent<Image>();
            background.color = capturing
                ? IxdeZaUiTheme.HudGold
                : SkillCard;
            var button = row.GetComponent<Button>();
            button.targetGraphic = background;
            // While any capture is under way every row is disabled, so only one rebind can run at
            // a time.
            button.interactable = !_rebindCaptureActive;
            // The loop variable is copied into a local because a C# for-loop variable is one
            // variable shared by all iterations; capturing it directly would give every listener
            // the final value.
            var captured = rowIndex;
            button.onClick.AddListener(() => BeginRebindFromList(captured));

            var textColour = capturing
                ? IxdeZaUiTheme.TextDarkOnMint
                : IxdeZaUiTheme.TextPrimary;
            var actionText = AddControlsText(
                row.transform,
                "Action",
                BindingActionLabel(action),
                textColour,
                TextAnchor.MiddleLeft);
            // The action label is inset from the left by KeyHintChipGap and ends 150 units short
            // of the right edge; the key label starts 150 units from the left and ends 12 from the
            // right, so the two labels sit at opposite ends of the row.
            actionText.rectTransform.offsetMin = new Vector2(KeyHintChipGap, 0f);
            actionText.rectTransform.offsetMax = new Vector2(-150f, 0f);
            var keyText = AddControlsText(
                row.transform,
                "Key",
                capturing
                    ? "…"
                    : _inputBindings.GetDisplayLabel(action),
                capturing
                    ? textColour
                    : IxdeZaUiTheme.HudGold,
                TextAnchor.MiddleRight);
            keyText.rectTransform.offsetMin = new Vector2(150f, 0f);
            keyText.rectTransform.offsetMax = new Vector2(-12f, 0f);
        }
    }


    /// <summary>
    /// One control-list label. Left-aligned for the action it names, right-aligned for the
    /// key it is bound to, so each row reads as two facing columns.
    /// </summary>
    private Text AddControlsText(
        Transform parent,
        string name,
        string value,
        Color colour,
        TextAnchor anchor)
    {
        // Overflow on both axes keeps long labels from being wrapped or clipped, and raycastTarget
        // is off so clicks pass through to the row's Button. The anchors stretch over the row; the
        // caller sets the offsets.
        var text = CreateObject(name, parent, typeof(Text)).GetComponent<Text>();
        text.font = UiRoot.BodyFont;
        text.fontSize = 14;
        text.fontStyle = FontStyle.Bold;
        text.color = colour;
        text.alignment = anchor;
        text.horizontalOverflow = HorizontalWrapMode.Overflow;
        text.verticalOverflow = VerticalWrapMode.Overflow;
        text.raycastTarget = false;
        text.text = value;
        text.rectTransform.anchorMin = Vector2.zero;
        text.rectTransform.anchorMax = Vector2.one;
        return text;
    }

    /// <summary>
    /// The crafting screen as an ordinary panel of the tabbed menu.
    /// </summary>
    public IxdeZaCraftingPanel CraftingScreen => _craftingScreen;

    /// <summary>The bench-table screen.</summary>
    public IxdeZaBenchTablePanel BenchTable => _benchTable;

    /// <summary>The station's own panel.</summary>
    public IxdeZaStationSidePanel StationSide => _stationSide;

    /// <summary>
    /// Uses activeSelf, the layer's own flag, together with the Crafting panel being the active
    /// one.
    /// </summary>
    public bool IsBenchTableShown => _activePanel == IxdeZaGameplayPanel.Crafting &&
                                     _benchTableRoot != null && _benchTableRoot.activeSelf;

    public bool IsStationPanelShown => _activePanel == IxdeZaGameplayPanel.Crafting &&
                                       _stationSideRoot != null && _stationSideRoot.activeSelf;

    /// <summary>
    /// True while the crafting screen, not a station panel, is open and docked beside a station.
    /// </summary>
    public bool IsCraftingDockedAtStation => _activePanel == IxdeZaGameplayPanel.Crafting &&
        _craftingScreenRoot != null && _craftingScreenRoot.activeSelf &&
        _craftingScreen != null && _craftingScreen.Docked;

    /// <summary>
    /// True when either form of station view is up: the station panel itself or the crafting screen
    /// docked at a station.
    /// </summary>
    public bool IsStationInView => IsStationPanelShown || IsCraftingDockedAtStation;

    /// <summary>
    /// Opens the crafting screen already filtered to one station.
    /// </summary>
    public void OpenCraftingAt(ContentKey station)
    {
        // The station is only stored here; RefreshCraftingScreen consumes it on the next refresh
        // and then clears it.
        _craftingStationOnOpen = station;
        _stationNoticeUntil = 0f; // one notice per opening, never one carried from the last time
        // Cleared so a working-to-stopped change seen at a previous station cannot raise a notice
        // at this one.
        _stationWasWorking = false;
        // When Crafting is not the active panel it is switched to through TogglePanel; when it
        // already is, RefreshPanel re-applies it so the new station takes effect at once.
        if (_activePanel != IxdeZaGameplayPanel.Crafting)
        {
            TogglePanel(IxdeZaGameplayPanel.Crafting);
            return;
        }

        RefreshPanel();
    }

    private void BuildCraftingScreen(Transform backdrop)
    {
        // The root is a full-size, fully transparent Image that ignores raycasts; it only hosts
        // the crafting panel component.
        _craftingScreenRoot = CreateObject("Crafting Screen", backdrop, typeof(Image));
        var rectangle = _craftingScreenRoot.GetComponent<RectTransform>();
        rectangle.anchorMin = Vector2.zero;
        rectangle.anchorMax = Vector2.one;
        rectangle.offsetMin = rectangle.offsetMax = Vector2.zero;
        var fill = _craftingScreenRoot.GetComponent<Image>();
        fill.color = new Color(0, 0, 0, 0);
        fill.raycastTarget = false;
        _craftingScreen = _craftingScreenRoot.AddComponent<IxdeZaCraftingPanel>();
        _craftingScreen.CloseRequested += ClosePanel;
        // Stopping work only does something when the session implements the work-stop interface;
        // otherwise the request is ignored.
        _craftingScreen.StopWorkRequested += () =>
        {
            if (_session is IIxdeZaStationWorkStopUiSession stop)
            {
                stop.StopStationWork();
            }
        };
        _craftingScreen.CraftRequested += (recipe, quantity) =>
        {
            // The craft carries the inventory revision of the latest snapshot along with the
            // recipe and quantity.
            SubmitPlayerAction(IxdeZaPlayerUiAction.CraftRecipe(recipe, _latestSnapshot.InventoryRevision, quantity));
            // Show the consumed stock now, not after the next half-second refresh.
            _craftingViewsAt = -10f;
        };
        _craftingScreenRoot.SetActive(false);

        // A workstation is not a menu that happens to be a process: it has its own place in
        // the world. The bench table covers the spot; the station panel sits beside it.
        _benchTableRoot = CreateStationLayer("Bench Table", backdrop);
        _benchTable = _benchTableRoot.AddComponent<IxdeZaBenchTablePanel>();
        // Each bench request acts only when the session implements the bench-table interface, and
        // only then calls AfterStationAction.
        _benchTable.PutRequested += (bagSlot, screen, quantity) =>
        {
            if (_session is IIxdeZaBenchTableUiSession bench)
            {
                bench.BenchPutAt(bagSlot, screen, quantity);
                AfterStationAction();
            }
        };
        _benchTable.TakeRequested += screen =>
        {
            if (!(_session is IIxdeZaBenchTableUiSession bench))
            {
                return;
            }

            // A take raises the notice only when it brought fresh words with it.
            var holding = _session as IIxdeZaStationPlaceUiSession;
            // The notice text is read before and after the take; without the station-place
            // interface the comparison is skipped and false is passed, so no notice deadline is
            // set.
            var noticeBefore = holding?.StationNotice;
            bench.BenchTakeAt(screen);
            AfterStationAction(holding != null && holding.StationNotice != noticeBefore);
        };
        // A predicate rather than an event: the bench table asks it whether a drop onto a screen
        // is allowed, and it answers false when the session has no bench-table support.
        _benchTable.DropAccepted = screen =>
            _session is IIxdeZaBenchTableUiSession bench && bench.BenchAccepts(screen);

        _stationSideRoot = CreateStationLayer("Station Side", backdrop);
        _stationSide = _stationSideRoot.AddComponent<IxdeZaStationSidePanel>();
        _stationSide.CloseRequested += ClosePanel;
        _stationSide.ArrangeRequested += recipe =>
        {
            if (_session is IIxdeZaBenchTableUiSession bench)
            {
                bench.BenchArrange(recipe);
                AfterStationAction();
            }
        };
        _stationSide.PullRequested += (item, quantity) =>
        {
            if (_session is IIxdeZaBenchTableUiSession bench)
            {
                bench.BenchPull(item, quantity);
                AfterStationAction();
            }
        };
        // The continuous flag only reaches the bench path. AfterStationAction runs even when
        // neither branch applies, so the view still redraws.
        _stationSide.CraftRequested += (recipe, quantity, continuous) =>
        {
            // A holding station crafts as a plain craft; a bench table crafts through the session.
            if (_stationSide.Holding)
            {
                SubmitPlayerAction(IxdeZaPlayerUiAction.CraftRecipe(recipe, _latestSnapshot.InventoryRevision, quantity));
            }
            else if (_session is IIxdeZaBenchTableUiSession bench)
            {
                bench.BenchCraft(recipe, quantity, continuous);
            }

            AfterStationAction();
        };
        _stationSide.StopRequested += () =>
        {
            if (_session is IIxdeZaStationWorkStopUiSession stop)
            {
                stop.StopStationWork();
                AfterStationAction();
            }
        };
        // Collects what a holding station has finished.
        _stationSide.CollectRequested += () =>
        {
            if (_session is IIxdeZaHoldingStationUiSession held)
            {
                held.CollectFromHoldingStation();
                AfterStationAction();
            }
        };
        // Both station layers start hidden; TryShowStation turns them on when the crafting filter
        // names a station the session knows.
        _benchTableRoot.SetActive(false);
        _stationSideRoot.SetActive(false);
    }

    /// <summary>
    /// A full-size layer over the crafting surroundings that holds one station panel.
    /// </summary>
    private GameObject CreateStationLayer(string name, Transform backdrop)
    {
        // The layer has no graphic of its own and fills the backdrop with zero offsets, leaving
        // placement to the panel component added to it.
        var layer = CreateObject(name, backdrop);
        var rectangle = layer.GetComponent<RectTransform>();
        rectangle.anchorMin = Vector2.zero;
        rectangle.anchorMax = Vector2.one;
        rectangle.offsetMin = rectangle.offsetMax = Vector2.zero;
        return layer;
    }

    /// <summary>
    /// A station action moved the Bag: redraw the station from the fresh Bag at once
    /// instead of waiting for the next half second.
    /// </summary>
    private void AfterStationAction(bool notice = true)
    {
        // Forces the next crafting refresh to rebuild the views, because the -10 timestamp fails
        // the half-second freshness test.
        _craftingViewsAt = -10f;
        // Callers pass false when an action brought no new notice text, so the last deadline stays
        // as it was.
        if (notice)
        {
            // The fresh sentences stay up for five seconds.
            _stationNoticeUntil = Time.unscaledTime + 5f;
        }

        RenderFreshSnapshot();
    }

    /// <summary>Hides both station panels. No-op when already hidden.</summary>
    private void HideStationPanels()
    {
        // SetActive is called only on a layer that is active, so repeated calls change nothing.
        if (_benchTableRoot != null && _benchTableRoot.activeSelf)
        {
            _benchTableRoot.SetActive(false);
        }

        if (_stationSideRoot != null && _stationSideRoot.activeSelf)
        {
            _stationSideRoot.SetActive(false);
        }

        // Reset so that returning to a station later does not read a stale working state as a
        // stop.
        _stationWasWorking = false;
    }

    /// <summary>
    /// Shows the station panels for a bench table or a holding station and refreshes them
    /// from the running session. False when this session has no such station.
    /// </summary>
    private bool TryShowStation(ContentKey station, bool vietnamese)
    {
        // Without a valid station or without both station components there is nothing to show, and
        // the caller hides the station panels.
        if (!station.IsValid || _benchTable == null || _stationSide == null)
        {
            return false;
        }

        IxdeZaBenchTableUiSnapshot table = null;
        IxdeZaHoldingStationUiSnapshot holding = default;
        // A bench table needs all three checks to pass. If any fails, including the describe call,
        // the station is tried as a holding station instead.
        var isTable = _session is IIxdeZaBenchTableUiSession benchSession &&
                      benchSession.IsBenchTableStation(station) &&
                      benchSession.TryDescribeBenchTable(station, out table);
        if (!isTable)
        {
            if (!(_session is IIxdeZaHoldingStationUiSession holdingSession) ||
                !holdingSession.IsHoldingStation(station))
            {
                return false;
            }

            // A holding station that cannot be described is still shown, bound to a default
            // snapshot.
            if (!holdingSession.TryDescribeHoldingStation(station, out holding))
            {
                holding = default;
            }
        }

        // A station that has just stopped working raises its notice.
        var working = isTable ? table.Working : holding.Working;
        // The notice is raised only on a change from working to not working between two refreshes:
        // working on the last call and idle now gives five seconds of notice from now.
        if (_stationWasWorking && !working)
        {
            _stationNoticeUntil = Time.unscaledTime + 5f;
        }

        _stationWasWorking = working;

        RefreshStationViews(station);
        var place = _session as IIxdeZaStationPlaceUiSession;
        // The session's notice text is passed only before the deadline; after it, or without the
        // station-place interface, the panel gets an empty string.
        var freshNotice = place != null && Time.unscaledTime < _stationNoticeUntil
            ? place.StationNotice
            : string.Empty;
        // A method-group delegate over the session's seconds-per-piece lookup, or null when the
        // session cannot place stations.
        System.Func<ContentKey, float> hourOf = place != null ? place.StationSecondsPerPiece : null;

        // The bench table shows only for a table; the station side always shows.
        if (_benchTableRoot.activeSelf != isTable)
        {
            _benchTableRoot.SetActive(isTable);
        }

        if (!_stationSideRoot.activeSelf)
        {
            _stationSideRoot.SetActive(true);
        }

        var station_name = StationDisplayName(station);
        if (isTable)
        {
            _benchTable.Bind(_benchBag, _itemIconResolver, vietnamese);
            // The count of remaining work pieces comes from the work interface and is 0 without
            // it.
            int benched = _session is IIxdeZaStationWorkUiSession worked ? worked.StationWorkRemaining : 0;
            _stationSide.BindBench(station, station_name, _stationRecipes, table,
                benched, freshNotice, hourOf, _itemIconResolver, vietnamese);
        }
        else
        {
            _stationSide.BindHolding(station, station_name, _stationRecipes,
                holding, freshNotice, hourOf, _itemIconResolver, vietnamese);
        }

        // The station panel sits beside the station on screen, never on top of it.
        var benchSource = _session as IIxdeZaStationPlaceUiSession;
        // Without the station-place interface, or when no rectangle is returned, an empty
        // rectangle is passed with hasArea false. For a table the bench strip's right edge is also
        // passed; for a holding station it is 0.
        var stationRect = default(Rect);
        var hasArea = benchSource != null && benchSource.TryGetStationScreenRect(out stationRect);
        _stationSide.PlaceBeside(stationRect, hasArea, isTable ? _benchTable.StripRightEdge : 0f);
        return true;
    }

    /// <summary>
    /// Rebinds the two station views from the session. The recipes are rebuilt only when
    /// the crafting views were rebuilt or the station changed; the Bag is copied each time.
    /// </summary>
    private void RefreshStationViews(ContentKey station)
    {
        // Cached on the pair (crafting build counter, station). When both match the last call the
        // method returns before touching either list, so the recipe list and the Bag copy are both
        // refreshed only on a new build or a new station.
        if (_stationRecipesBuild == _craftingViewsBuild && _stationRecipesFor == station)
        {
            return;
        }

        _stationRecipesBuild = _craftingViewsBuild;
        _stationRecipesFor = station;
        _stationRecipes.Clear();
        for (var recipeIndex = 0; recipeIndex < _craftingViews.Count; recipeIndex++)
        {
            var view = _craftingViews[recipeIndex];
            if (view.StationKey != station)
            {
                continue;
            }

            // Ingredient counts are recomputed with InventoryQuantity, whereas the crafting views
            // counted with InventoryQuantityWithSubstitutes.
            var stationIngredients = new IxdeZaCraftingIngredientView[view.Ingredients.Count];
            for (var ingredientIndex = 0; ingredientIndex < stationIngredients.Length; ingredientIndex++)
            {
                var ingredient = view.Ingredients[ingredientIndex];
                stationIngredients[ingredientIndex] = new IxdeZaCraftingIngredientView(
                    ingredient.ItemKey,
                    ingredient.Name,
                    InventoryQuantity(ingredient.ItemKey),
                    ingredient.Need);
            }

            _stationRecipes.Add(new IxdeZaCraftingRecipeView(
                view.RecipeKey, view.ProductKey, view.ProductName, view.ResultQuantity,
                view.StationKey, view.StationName, view.StationMet, view.CanCraft,
                view.Blocker, stationIngredients));
        }
        // One bench slot per snapshot slot, in snapshot order; empty slots get an empty name.
        _benchBag.Clear();
        for (var index = 0; index < _latestSnapshot.InventorySlots.Count; index++)
        {
            var slot = _latestSnapshot.InventorySlots[index];
            _benchBag.Add(new IxdeZaBenchBagSlotView(
                slot.Slot,
                slot.ItemKey,
                slot.IsEmpty ? string.Empty : ItemDisplayName(slot.ItemKey),
                slot.Quantity));
        }
    }

    private void RefreshCraftingScreen(bool vietnamese)
    {
        // The staleness timer uses realtimeSinceStartup, while notices use unscaledTime.
        var now = Time.realtimeSinceStartup;
        // The views are rebuilt when not in play mode, when there are none, when the inventory
        // revision or the language changed, or when they are over half a second old. Built at 12.0
        // s, a refresh at 12.4 s reuses them and one at 12.6 s rebuilds. An empty result is
        // therefore rebuilt on every refresh.
        if (!Application.isPlaying || _craftingViews.Count == 0 ||
            _craftingViewsRevision != _latestSnapshot.InventoryRevision ||
            _craftingViewsVietnamese != vietnamese ||
            now - _craftingViewsAt > 0.5f)
        {
            BuildCraftingViews(vietnamese);
            // Bumping the build counter is what tells RefreshStationViews that its station recipes
            // are out of date.
            _craftingViewsBuild++;
            _craftingViewsRevision = _latestSnapshot.InventoryRevision;
            _craftingViewsVietnamese = vietnamese;
            _craftingViewsAt = now;
            _craftingScreen.Bind(_craftingViews, _itemIconResolver, vietnamese);
        }

        // The commission's featured recipe is refreshed whenever this surface is open.
        RefreshCommissionCraft();

        // The filter follows the station the panel was opened at; an opening without one
        // goes back to hand crafting.
        if (!_craftingScreenWasShown || _craftingStationOnOpen.IsValid)
        {
            // Runs on the first showing, or whenever OpenCraftingAt left a station pending.
            // _craftingOpenedAt remembers that station for docking, and the pending value is then
            // cleared so later refreshes keep whatever filter the screen now has.
            _craftingOpenedAt = _craftingStationOnOpen;
            if (_craftingStationOnOpen.IsValid)
            {
                _craftingScreen.SetStationFilter(_craftingStationOnOpen);
            }
            else
            {
                _craftingScreen.SetHandOnly();
            }

            _craftingStationOnOpen = default;
            _craftingScreenWasShown = true;
        }

        var station_filter = _craftingScreen.StationFilter;
        // The station panels follow the screen's current filter, not only the station it was
        // opened at.
        var inStation = TryShowStation(station_filter, vietnamese);
        if (!inStation)
        {
            HideStationPanels();
        }

        // The crafting screen is visible exactly when no station panel is, and it is toggled only
        // when its state disagrees.
        if (_craftingScreenRoot.activeSelf == inStation)
        {
            _craftingScreenRoot.SetActive(!inStation);
        }

        // Away from a station panel, the screen docks beside the station it was opened for.
        if (!inStation && (station_filter.IsValid || _craftingOpenedAt.IsValid))
        {
            var stationRect = new Rect();
            var hasArea = _session is IIxdeZaStationPlaceUiSession station_area && station_area.TryGetStationScreenRect(out stationRect);
            _craftingScreen.DockBeside(stationRect, hasArea);
        }
        else
        {
            _craftingScreen.Undock();
        }

        ApplyPanelSurroundings();
        // A station panel shows its own work; otherwise the crafting screen shows it.
        if (inStation)
        {
            return;
        }

        // Without the work interface the screen is told that no work is under way, with zero
        // progress and nothing remaining.
        if (_session is IIxdeZaStationWorkUiSession work)
        {
            _craftingScreen.SetWork(work.IsStationWorkUnderWay, work.StationWorkProgress, work.StationWorkRemaining);
        }
        else
        {
            _craftingScreen.SetWork(false, 0f, 0);
        }
    }

    /// <summary>
    /// The summary of holding stations at work, as shown. Empty when its plate is hidden.
    /// </summary>
    public string StationsLine => _stationsLine != null && _stationsPlate != null &&
        _stationsPlate.activeSelf ? _stationsLine.text : string.Empty;

    /// <summary>
    /// Throttled to once every half second of unscaled time. The plate is hidden while a station
    /// panel is open. The text is written only while the plate shows, so a hidden plate keeps old
    /// text, which StationsLine hides by returning empty.
    /// </summary>
    private void RefreshStationsLine()
    {
        if (_stationsLine == null || Time.unscaledTime < _stationsLineAt)
        {
            return;
        }

        _stationsLineAt = Time.unscaledTime + 0.5f;
        var summary = _session is IIxdeZaHoldingStationUiSession holding
            ? holding.HoldingStationsSummary
            : null;
        // The plate shows only with a summary and while no station panel is open.
        var any = !string.IsNullOrEmpty(summary) && !IsStationPanelShown;
        if (_stationsPlate != null && _stationsPlate.activeSelf != any)
        {
            _stationsPlate.SetActive(any);
        }

        if (any)
        {
            _stationsLine.text = summary;
        }
    }

    /// <summary>
    /// The one featured recipe while a commission is active.
    /// </summary>
    private void RefreshCommissionCraft()
    {
        // The featured action is cleared unless the active pack supports the guild ward craft and
        // an objective title is set.
        if (!IxdeZaPlayerUiCapabilities.SupportsGuildWardCraft(_playerUiActivePack) ||
            !_latestSnapshot.ObjectiveTitleKey.IsValid)
        {
            _craftingScreen.SetFeaturedAction(null, false, null, null);
            return;
        }

        // The craft step enables panel button 0 with the Craft command; the gather step shows a
        // disabled, locked label with the missing-material count; any other step shows a disabled
        // success label with no command.
        if (_latestSnapshot.ObjectiveStepKey == BuiltInLocalizationKeys.GuildFirstCommissionCraft)
        {
            SetButton(0, BuiltInLocalizationKeys.CraftGuildWardAction, PanelCommand.Craft, true);
        }
        else if (_latestSnapshot.ObjectiveStepKey == BuiltInLocalizationKeys.GuildFirstCommissionGather)
        {
            // The shared argument dictionary is reused, and its count entry is overwritten on each
            // call.
            _countArguments["count"] = MissingCommissionMaterialCount();
            SetButtonLiteral(
                0,
                _localization.Format(BuiltInLocalizationKeys.CraftGuildWardLocked, _countArguments),
                PanelCommand.Craft,
                false);
        }
        else
        {
            SetButton(0, BuiltInLocalizationKeys.CraftGuildWardSuccess, PanelCommand.None, false);
        }

        var detail = new StringBuilder();
        detail.AppendLine(_localization.Resolve(BuiltInLocalizationKeys.CraftGuildWardName));
        detail.AppendLine(_localization.Resolve(BuiltInLocalizationKeys.CraftGuildWardDescription));
        detail.AppendLine(_localization.Format(BuiltInLocalizationKeys.CraftGuildWardRequirements, _craftArguments));
        // Material progress lines are added only during the gather and craft steps.
        if (_latestSnapshot.ObjectiveStepKey == BuiltInLocalizationKeys.GuildFirstCommissionGather ||
            _latestSnapshot.ObjectiveStepKey == BuiltInLocalizationKeys.GuildFirstCommissionCraft)
        {
            AppendCommissionMaterialProgress(detail, BuiltInLocalizationKeys.ItemBambooPlank);
            AppendCommissionMaterialProgress(detail, BuiltInLocalizationKeys.ItemPaperWall);
            AppendCommissionMaterialProgress(detail, BuiltInLocalizationKeys.ItemSpiritStone);
        }

        // The featured action copies panel button 0's text and enabled state, which SetButton or
        // SetButtonLiteral wrote just above, and its click invokes that same button. TrimEnd drops
        // the newline left by the last AppendLine.
        _craftingScreen.SetFeaturedAction(
            _panelButtonTexts[0].text,
            _panelButtons[0].interactable,
            () => InvokePanelButton(0),
            detail.ToString().TrimEnd());
    }

    /// <summary>
    /// When set, a recipe is listed only once its result or one of its ingredients has
    /// been in the Bag; otherwise every recipe is listed.
    /// </summary>
    public bool RecipesOpenByDiscovery { get; set; }

    /// <summary>
    /// Remembers every item currently in the Bag as discovered.
    /// </summary>
    private void NoteDiscoveredItems()
    {
        // Does nothing without a snapshot or slot list. Items are only ever added here, so an item
        // stays discovered after it leaves the Bag.
        if (_latestSnapshot?.InventorySlots is null)
        {
            return;
        }

        foreach (var slot in _latestSnapshot.InventorySlots)
        {
            if (!slot.IsEmpty && slot.ItemKey.IsValid)
            {
                _discoveredItems.Add(slot.ItemKey);
            }
        }
    }

    /// <summary>
    /// A recipe stays off the listing until its result or one of its ingredients has been
    /// discovered. A recipe without ingredients is always listed.
    /// </summary>
    private bool IsRecipeDiscovered(
        FrozenContentRegistry content,
        ResolvedCraftingRecipeDefinition recipe,
        ContentKey productKey)
    {
        // Discovery is checked only when RecipesOpenByDiscovery is on. A recipe with no
        // ingredients, or whose product was seen, passes at once; otherwise one seen ingredient is
        // enough. With ingredients A and B, having once held only B lists the recipe.
        if (!RecipesOpenByDiscovery ||
            recipe.Ingredients.Count == 0 ||
            _discoveredItems.Contains(productKey))
        {
            return true;
        }

        foreach (var ingredient in recipe.Ingredients)
        {
            // Ingredients are stored as references, so each is resolved to its content key before
            // the lookup.
            if (_discoveredItems.Contains(content.GetDeclaration(ingredient.Item).Key))
            {
                return true;
            }
        }

        return false;
    }

    private void BuildCraftingViews(bool vietnamese)
    {
        _craftingViews.Clear();
        // The list is cleared first, so a snapshot outside client mode, or with no pack, leaves no
        // views.
        if (_latestSnapshot is null || _latestSnapshot.Mode != IxdeZaPlayerUiMode.Client || _playerUiActivePack is null)
        {
            return;
        }

        var content = _playerUiActivePack.Content;
        // Noting the current Bag first means an item picked up now already counts for this build's
        // discovery check.
        NoteDiscoveredItems();
        foreach (var recipe in _playerUiActivePack.CraftingRecipes)
        {
            var recipeKey = content.GetDeclaration(recipe.Recipe).Key;
            var productKey = content.GetDeclaration(recipe.ResultItem).Key;
            // Hidden products and superseded recipes are dropped before the discovery check.
            if (BuiltInPlayerHiddenContent.IsHidden(productKey) ||
                IsekaiMaterialContent.IsSupersededIn(content, recipeKey))
            {
                continue;
            }

            if (!IsRecipeDiscovered(content, recipe, productKey))
            {
                continue;
            }

            // One ingredient view per bucket from GroupCraftingIngredients, using the bucket's
            // Amount as the need and a held count that includes substitutes.
            var buckets = GroupCraftingIngredients(recipe.Ingredients);
            var ingredients = new List<IxdeZaCraftingIngredientView>(buckets.Count);
            for (var bucketIndex = 0; bucketIndex < buckets.Count; bucketIndex++)
            {
                var ingredient = content.GetDeclaration(buckets[bucketIndex].Item).Key;
                ingredients.Add(new IxdeZaCraftingIngredientView(
                    ingredient,
                    ItemDisplayName(ingredient),
                    InventoryQuantityWithSubstitutes(ingredient),
                    buckets[bucketIndex].Amount));
            }

            var hasIngredients = HasRecipeIngredients(recipe);
            // Only an explicit false counts as no room for the result.
            var hasCapacity = HasRecipeCapacity(recipe) != false;
            var requirements = RecipeRequirementStatus(recipe);
            var stationMet = requirements == CraftingTransactionStatus.Success;
            var station = recipe.RequiredStation.IsValid
                ? content.GetDeclaration(recipe.RequiredStation).Key
                : default;
            // A recipe with no required station is craftable regardless of its requirement status.
            var canCraft = !station.IsValid || stationMet;
            // Only the first failing check supplies the blocker: missing ingredients, then no
            // room, then an unmet station or requirement. Missing both ingredients and room shows
            // only the ingredient message; when every check passes the blocker is empty.
            var blocker = !hasIngredients
                ? vietnamese ? "Còn thiếu nguyên liệu." : "Ingredients are missing."
                : !hasCapacity
                    ? vietnamese ? "Túi không đủ chỗ cho thành phẩm." : "No room in the bag for the result."
                    : !stationMet
                        ? station.IsValid
                            ? vietnamese
                                ? "Hãy đứng gần " + StationDisplayName(station) + " rồi làm."
                                : "Stand by the " + StationDisplayName(station) + " to make this."
                            : RequirementMessage(requirements, vietnamese)
                        : string.Empty;
            _craftingViews.Add(new IxdeZaCraftingRecipeView(
                recipeKey,
                productKey,
                ItemDisplayName(productKey),
                recipe.ResultQuantity,
                station,
                station.IsValid ? StationDisplayName(station) : string.Empty,
                canCraft,
                hasIngredients && hasCapacity && stationMet,
                blocker,
                ingredients));
        }

        // Runs only after the full list exists, because name clashes can only be counted across
        // all views.
        TellSameNamedRecipesApart();
    }

    /// <summary>
    /// Two recipes can share one produced result, and both entries would read identically.
    /// A clash appends the name of the recipe's last ingredient.
    /// </summary>
    private void TellSameNamedRecipesApart()
    {
        // Clashes are counted over the names before any renaming. Two "Rope" recipes ending in
        // "Hemp" and "Vine" become "Rope · Hemp" and "Rope · Vine"; a clashing recipe with no
        // ingredients keeps its bare name.
        var counts = new Dictionary<string, int>();
        foreach (var view in _craftingViews)
        {
            counts[view.ProductName] = counts.TryGetValue(view.ProductName, out var count) ? count + 1 : 1;
        }

        for (var index = 0; index < _craftingViews.Count; index++)
        {
            var view = _craftingViews[index];
            if (counts[view.ProductName] < 2 || view.Ingredients.Count == 0)
            {
                continue;
            }

            _craftingViews[index] = new IxdeZaCraftingRecipeView(
                view.RecipeKey,
                view.ProductKey,
                view.ProductName + " · " + view.Ingredients[view.Ingredients.Count - 1].Name,
                view.ResultQuantity,
                view.StationKey,
                view.StationName,
                view.StationMet,
                view.CanCraft,
                view.Blocker,
                view.Ingredients);
        }
    }

    /// <summary>
    /// The name and title shown on the status window; defaults apply when blank.
    /// </summary>
    public string StatusName { get; set; }
    public string StatusTitle { get; set; }

    /// <summary>
    /// A name made only of whitespace counts as blank and falls back to the default for the current
    /// language.
    /// </summary>
    private string StatusWindowName(bool vietnamese) =>
        string.IsNullOrWhiteSpace(StatusName)
            ? vietnamese ? "Lữ khách vô danh" : "Nameless traveller"
            : StatusName;

    /// <summary>
    /// The title falls back the same way as the name, with its own default per language.
    /// </summary>
    private string StatusWindowTitle(bool vietnamese) =>
        string.IsNullOrWhiteSpace(StatusTitle)
            ? vietnamese ? "Danh hiệu: Dân làng" : "Title: Villager"
            : StatusTitle;
}
