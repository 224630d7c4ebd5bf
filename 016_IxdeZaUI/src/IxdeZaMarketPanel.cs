/*
 * Builds a market window anchored to the right edge from an IxdeZaMarketSnapshot and routes Buy
 * and Sell clicks to an IIxdeZaMarketUiSession as one-piece trades. Bind must come first: it
 * stores the snapshot, session, name resolver and labels. Rebuild then throws away the old content
 * object and buttons and creates new text rows and buttons from the snapshot. SetVendor rebuilds
 * only once a snapshot is bound. Trade finds the commodity again in the bound snapshot, submits
 * the trade with the snapshot's revision and price, shows the outcome in the feedback line, and
 * raises TradeCompleted only when the session returned a result.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using IxdeZa.Core.Content;
using IxdeZa.Core.Simulation;

namespace IxdeZa.UI
{
    /// <summary>
    /// The market window a market node opens: funds on both sides, one row a commodity with its
    /// stock, prices and what the player carries, and Buy and Sell buttons for one piece at the
    /// snapshot's revision and price. Trades go through the session; the result shows as feedback
    /// and is raised through <see cref="TradeCompleted"/>.
    /// </summary>
    public sealed class IxdeZaMarketPanel : MonoBehaviour
    {
        /// <summary>
        /// Handles of the buttons in the current build; every Rebuild disposes and empties them so
        /// no handle outlives its content.
        /// </summary>
        private readonly List<IxdeZaUiButtonHandle> _buttons = new List<IxdeZaUiButtonHandle>();
        private RectTransform _content;
        private Text _feedbackText;
        private IxdeZaMarketSnapshot _snapshot;
        private IIxdeZaMarketUiSession _session;
        private Func<ContentKey, string> _contentNameResolver;
        private Func<ContentKey, Texture2D> _itemIconResolver;
        private IxdeZaMarketLabels _labels;
        private string _vendor;
        private string _place;
        /// <summary>
        /// Survives rebuilds: Rebuild writes it into the new feedback text, so a message shown
        /// before SetVendor stays visible.
        /// </summary>
        private string _feedback = string.Empty;

        /// <summary>Raised only when the session returns a result, success or failure.</summary>
        public event Action<IxdeZaMarketTradeAction, MarketTradeResult> TradeCompleted;
        public event Action CloseRequested;

        /// <summary>
        /// Stays the snapshot given to Bind; a trade does not replace it, so the stock and funds
        /// shown are those at bind time until Bind is called again.
        /// </summary>
        public IxdeZaMarketSnapshot CurrentSnapshot => _snapshot;
        public string Feedback => _feedback;

        public void Bind(
            IxdeZaMarketSnapshot snapshot,
            IIxdeZaMarketUiSession session,
            Func<ContentKey, string> contentNameResolver,
            IxdeZaMarketLabels labels)
        {
            // Fields are assigned in order, so a null session throws after _snapshot has already
            // been replaced.
            _snapshot = snapshot ?? throw new ArgumentNullException(nameof(snapshot));
            _session = session ?? throw new ArgumentNullException(nameof(session));
            _contentNameResolver = contentNameResolver ?? throw new ArgumentNullException(nameof(contentNameResolver));
            _labels = labels ?? throw new ArgumentNullException(nameof(labels));
            // Every Bind rebuilds all rows; the last feedback message is carried into the new
            // build.
            Rebuild();
        }

        public void SetItemIconResolver(Func<ContentKey, Texture2D> resolver)
        {
            _itemIconResolver = resolver;
        }

        /// <summary>Names the vendor and place in the heading; null clears them.</summary>
        public void SetVendor(string vendor, string place)
        {
            _vendor = vendor;
            _place = place;
            // Before Bind there are no labels or snapshot to build from, so the names are only
            // stored and first appear on Bind.
            if (_snapshot != null) Rebuild();
        }

        public void ClearFeedback()
        {
            SetFeedback(string.Empty);
        }

        /// <summary>Sizes the window to its rows.</summary>
        public void FitToContent()
        {
            // Each child counts as at least 24 units tall: rows of 10, 30 and 0 give 24 + 30 + 24
            // = 78. The width is kept.
            if (_content == null) return;
            float height = 0f;
            for (int i = 0; i < _content.childCount; i++)
            {
                var child = _content.GetChild(i) as RectTransform;
                if (child != null) height += Mathf.Max(24f, child.sizeDelta.y);
            }

            _content.sizeDelta = new Vector2(_content.sizeDelta.x, height);
        }

        /// <summary>Submits a trade of one piece at the bound snapshot's revision and price.</summary>
        public void Trade(ContentKey itemKey, MarketTradeType tradeType)
        {
            // Does nothing before Bind. It also returns silently when the key is no longer in the
            // snapshot, so a button left over from an old build cannot trade an item that has left
            // the list.
            if (_snapshot == null || _session == null) return;
            // Nullable because commodity rows are structs; null means no row matched, and only the
            // first match is used.
            IxdeZaMarketCommodityUiSnapshot? commodity = null;
            foreach (var row in _snapshot.Commodities)
            {
                if (row.ItemKey == itemKey) { commodity = row; break; }
            }

            if (commodity == null) return;
            // Any tradeType other than Buy is sent as a sell at SellPrice. The revision sent is
            // the one in the bound snapshot.
            var action = tradeType == MarketTradeType.Buy
                ? IxdeZaMarketTradeAction.Buy(_snapshot.MarketKey, itemKey, 1, _snapshot.Revision, commodity.Value.BuyPrice)
                : IxdeZaMarketTradeAction.Sell(_snapshot.MarketKey, itemKey, 1, _snapshot.Revision, commodity.Value.SellPrice);
            var submission = _session.ExecuteMarketTrade(action);
            // Without a result, only the Pending status shows the pending message; every other
            // status, such as Busy or Rejected, shows the not-ready message, and no event is
            // raised.
            if (!submission.HasResult)
            {
                SetFeedback(submission.Status == IxdeZaPlayerUiSubmissionStatus.Pending
                    ? _labels.PendingMessage
                    : _labels.NotReadyMessage);
                return;
            }

            MarketTradeResult result = submission.Result;
            SetFeedback(Message(result.Status));
            // Raised after the feedback is set, with the exact action sent, so handlers can pair
            // it with the result.
            TradeCompleted?.Invoke(action, result);
        }

        /// <summary>
        /// QuoteExpired and StaleRevision share one message; any status not listed gets the default
        /// error message.
        /// </summary>
        private string Message(MarketTradeStatus status)
        {
            switch (status)
            {
                case MarketTradeStatus.Success: return _labels.TradeSuccessMessage;
                case MarketTradeStatus.InsufficientPlayerCurrency: return _labels.InsufficientFundsMessage;
                case MarketTradeStatus.InsufficientMarketStock: return _labels.InsufficientStockMessage;
                case MarketTradeStatus.InsufficientMarketCurrency: return _labels.MarketOutOfMoneyMessage;
                case MarketTradeStatus.InventoryCapacityExceeded: return _labels.InventoryFullMessage;
                case MarketTradeStatus.QuoteExpired:
                case MarketTradeStatus.StaleRevision: return _labels.QuoteExpiredMessage;
                case MarketTradeStatus.InsufficientPlayerItems: return _labels.NothingToSellMessage;
                default: return _labels.DefaultErrorMessage;
            }
        }

        private void SetFeedback(string message)
        {
            // Null becomes an empty string, so Feedback never returns null; before the first
            // Rebuild the message is only stored.
            _feedback = message ?? string.Empty;
            if (_feedbackText != null) _feedbackText.text = _feedback;
        }

        private void Rebuild()
        {
            // Old handles are disposed before their content is destroyed. DestroyImmediate removes
            // the old rows at once, so the old and new content objects are never under the panel
            // together.
            foreach (var button in _buttons) button.Dispose();
            _buttons.Clear();
            if (_content != null) DestroyImmediate(_content.gameObject);
            var contentObject = new GameObject("Market Content", typeof(RectTransform), typeof(VerticalLayoutGroup));
            contentObject.transform.SetParent(transform, false);
            _content = (RectTransform)contentObject.transform;
            // Anchored and pivoted on the right edge and centred vertically, at 520 by 560 until
            // FitToContent changes the height.
            _content.anchorMin = new Vector2(1f, 0.5f);
            _content.anchorMax = new Vector2(1f, 0.5f);
            _content.pivot = new Vector2(1f, 0.5f);
            _content.sizeDelta = new Vector2(520f, 560f);

            string title = _labels.PanelTitle;
            // A null or empty vendor or place is left out; with both set the heading reads title ·
            // vendor · place.
            if (!string.IsNullOrEmpty(_vendor)) title += " · " + _vendor;
            if (!string.IsNullOrEmpty(_place)) title += " · " + _place;
            AddText(title, 20, FontStyle.Bold);
            AddText(_labels.MarketCurrencyLabel + ": " + _snapshot.MarketCurrency + "   "
                + _labels.PlayerCurrencyLabel + ": " + _snapshot.PlayerCurrency + "   "
                + _labels.RevisionLabel + " " + _snapshot.Revision, 14, FontStyle.Normal);
            // While the snapshot is pending, this line is shown and every Buy and Sell button
            // below is built disabled.
            if (_snapshot.IsPending) AddText(_labels.PendingMessage, 14, FontStyle.Italic);
            foreach (var commodity in _snapshot.Commodities)
            {
                // Copied to a local so each button's lambda captures this row's key.
                ContentKey item = commodity.ItemKey;
                // The row's NameKey supplies the name when it is valid; otherwise the item key
                // itself is resolved.
                string name = _contentNameResolver(commodity.NameKey.IsValid ? commodity.NameKey : item);
                // Stock of zero or less shows the out-of-stock label instead of the number.
                AddText(name + "   " + _labels.StockLabel + ": "
                    + (commodity.CurrentStock > 0 ? commodity.CurrentStock.ToString() : _labels.OutOfStockLabel)
                    + "   " + _labels.InventoryLabel + ": " + commodity.PlayerInventoryCount, 15, FontStyle.Bold);
                // Buy is enabled only when stock is above zero, Sell only when the player holds at
                // least one piece, and neither while pending.
                AddButton(_labels.BuyLabel + " " + name + " (" + commodity.BuyPrice + ")",
                    () => Trade(item, MarketTradeType.Buy), !_snapshot.IsPending && commodity.CurrentStock > 0);
                AddButton(_labels.SellLabel + " " + name + " (" + commodity.SellPrice + ")",
                    () => Trade(item, MarketTradeType.Sell), !_snapshot.IsPending && commodity.PlayerInventoryCount > 0);
            }

            // Made after the rows so it sits below them; it starts with the stored feedback.
            _feedbackText = AddText(_feedback, 14, FontStyle.Italic);
            AddButton(_labels.CloseLabel, () => CloseRequested?.Invoke(), true);
        }

        private Text AddText(string value, int size, FontStyle style)
        {
            var textObject = new GameObject("Text", typeof(RectTransform), typeof(Text));
            textObject.transform.SetParent(_content, false);
            var text = textObject.GetComponent<Text>();
            text.font = IxdeZaUiTheme.LoadBodyFont();
            text.fontSize = size;
            text.fontStyle = style;
            text.color = IxdeZaUiTheme.TextPrimary;
            text.horizontalOverflow = HorizontalWrapMode.Wrap;
            text.text = value;
            return text;
        }

        private void AddButton(string label, Action onClick, bool enabled)
        {
            var button = IxdeZaUiComponents.CreateButton(_content, "Button", label, onClick);
            // enabled only picks the Normal or Disabled state for the handle.
            button.SetState(enabled ? IxdeZaUiVisualState.Normal : IxdeZaUiVisualState.Disabled);
            _buttons.Add(button);
        }
    }
}
