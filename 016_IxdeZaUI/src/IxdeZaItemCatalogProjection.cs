/*
 * Builds a sorted list of visible item rows from frozen content catalogs and serves bounded,
 * filtered pages of it to the inventory library. The public projection constructor first checks
 * the catalogs against the content registry: every item declaration must have a catalog entry, and
 * every block binding must point at real item and voxel declarations with a matching stack size.
 * It then makes one row per item that is not hidden, asking the caller's delegates for the display
 * text and the icon, and sorts the rows by item key. WithLanguage rebuilds the rows with localized
 * names and keeps their order. GetPage filters the rows, counts every match, and copies only the
 * requested window into an immutable page.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;
using IxdeZa.Packs.BuiltIn;

namespace IxdeZa.UI
{
    /// <summary>
    /// Immutable display row resolved from frozen item content and catalog data.
    /// </summary>
    public readonly struct IxdeZaItemCatalogItemView
    {
        /// <summary>
        /// Creates a validated, immutable item-catalog display row.
        /// </summary>
        public IxdeZaItemCatalogItemView(
            ContentKey itemKey,
            string displayText,
            ushort maximumStack,
            bool isPlaceable,
            ContentKey? iconIdentifier = null)
        {
            // Invalid input is rejected here, so any row that exists has a valid key, a non-blank
            // name, a stack of at least 1 and either no icon or a valid icon key.
            if (!itemKey.IsValid)
            {
                throw new ArgumentException("Item key must be valid.", "itemKey");
            }

            if (String.IsNullOrWhiteSpace(displayText))
            {
                throw new ArgumentException("Display text must not be empty.", "displayText");
            }

            // The stack is a ushort, so any value from 1 to 65535 is accepted; only 0 throws.
            if (maximumStack == 0)
            {
                throw new ArgumentOutOfRangeException("maximumStack");
            }

            // A null icon is allowed. Only an icon that is supplied and invalid throws.
            if (iconIdentifier.HasValue && !iconIdentifier.Value.IsValid)
            {
                throw new ArgumentException("Icon identifier must be valid when supplied.", "iconIdentifier");
            }

            ItemKey = itemKey;
            DisplayText = displayText;
            MaximumStack = maximumStack;
            IsPlaceable = isPlaceable;
            IconIdentifier = iconIdentifier;
        }

        /// <summary>
        /// Canonical dependency-free item content key.
        /// </summary>
        public ContentKey ItemKey { get; }

        /// <summary>
        /// Presentation-resolved UI display text.
        /// </summary>
        public string DisplayText { get; }

        /// <summary>
        /// Canonical maximum item stack from the frozen catalog.
        /// </summary>
        public ushort MaximumStack { get; }

        /// <summary>
        /// Whether the frozen bindings define a world placement for this item.
        /// </summary>
        public bool IsPlaceable { get; }

        /// <summary>
        /// Optional opaque icon identifier supplied by presentation; not a sprite or texture reference.
        /// </summary>
        public ContentKey? IconIdentifier { get; }
    }

    /// <summary>
    /// Immutable, deterministically ordered page of item-catalog display rows.
    /// </summary>
    public sealed class IxdeZaItemCatalogPage
    {
        /// <summary>
        /// The constructor wraps a clone of the caller's array, so later writes to that array do
        /// not change the page.
        /// </summary>
        private readonly ReadOnlyCollection<IxdeZaItemCatalogItemView> _items;

        /// <summary>
        /// Internal factory so only the projection can manufacture coherent pages.
        /// </summary>
        internal IxdeZaItemCatalogPage(
            string query,
            int pageIndex,
            int pageSize,
            int totalCount,
            int matchingCount,
            IxdeZaItemCatalogItemView[] items)
        {
            // A null query is stored as an empty string, matching how GetPage treats it.
            Query = query ?? String.Empty;
            PageIndex = pageIndex;
            PageSize = pageSize;
            TotalCount = totalCount;
            MatchingCount = matchingCount;
            _items = Array.AsReadOnly((IxdeZaItemCatalogItemView[])items.Clone());
        }

        /// <summary>
        /// Trimmed query used to build this page.
        /// </summary>
        public string Query { get; }

        /// <summary>
        /// Zero-based page index.
        /// </summary>
        public int PageIndex { get; }

        /// <summary>
        /// Page size supplied by the caller.
        /// </summary>
        public int PageSize { get; }

        /// <summary>
        /// Complete frozen catalog cardinality before search filtering.
        /// </summary>
        public int TotalCount { get; }

        /// <summary>
        /// Number of catalog rows matching the query before paging.
        /// </summary>
        public int MatchingCount { get; }

        /// <summary>
        /// Immutable rows selected for the requested page in deterministic content-key order.
        /// </summary>
        public IReadOnlyList<IxdeZaItemCatalogItemView> Items
        {
            get { return _items; }
        }
    }

    /// <summary>
    /// Presentation projection from frozen item catalogs to bounded Inventory library pages.
    /// </summary>
    public sealed class IxdeZaItemCatalogProjection
    {
        /// <summary>
        /// Maximum number of rows a client may request at once.
        /// </summary>
        public const int MaximumPageSize = 100;

        /// <summary>
        /// Maximum exact query length, preventing unbounded presentation work from retained input.
        /// </summary>
        public const int MaximumQueryLength = 256;

        /// <summary>
        /// Holds the rows after hidden items are removed, in ordinal item-key order. The read-only
        /// wrapper keeps callers from reordering or replacing them.
        /// </summary>
        private readonly ReadOnlyCollection<IxdeZaItemCatalogItemView> _items;

        /// <summary>
        /// Builds all active item rows from their frozen catalogs without filtering presentation data.
        /// </summary>
        public IxdeZaItemCatalogProjection(
            FrozenItemCatalog items,
            FrozenContentRegistry content,
            FrozenItemBlockCatalog blockBindings,
            Func<ContentKey, string> displayTextPresenter,
            Func<ContentKey, ContentKey?> iconIdentifierPresenter = null)
        {
            // Only iconIdentifierPresenter may be null. A null in any of the other four arguments
            // throws before any catalog work starts.
            if (items == null)
            {
                throw new ArgumentNullException("items");
            }

            if (content == null)
            {
                throw new ArgumentNullException("content");
            }

            if (blockBindings == null)
            {
                throw new ArgumentNullException("blockBindings");
            }

            if (displayTextPresenter == null)
            {
                throw new ArgumentNullException("displayTextPresenter");
            }

            // The full catalog must provide every item, not only items currently in a presentation page.
            ValidateItemCatalogCompleteness(items, content);

            // Guard that a frozen placement binding cannot silently dangle independently of either catalog.
            ValidateBlockBindings(items, content, blockBindings);

            // The capacity counts every catalog entry, but hidden items are skipped below, so the
            // final list can be shorter.
            List<IxdeZaItemCatalogItemView> rows =
                new List<IxdeZaItemCatalogItemView>(items.Count);
            for (int index = 0; index < items.Items.Count; index++)
            {
                ItemCatalogEntry entry = items.Items[index];
                // Resolving and validating the handle throws InvalidOperationException if the
                // handle is outside the registry, if it is not an Item, or if its key does not
                // resolve back to the same handle.
                ContentDeclaration itemDeclaration = ResolveDeclaration(content, entry.Item, "item catalog");
                ValidateDeclaration(
                    content,
                    entry.Item,
                    itemDeclaration,
                    ContentKind.Item,
                    "item catalog");

                ContentKey itemKey = itemDeclaration.Key;
                // Hidden items are dropped here. Count and every page's TotalCount therefore
                // exclude them.
                if (BuiltInAuthoringItemCatalog.IsHidden(itemKey) || BuiltInPlayerHiddenContent.IsHidden(itemKey))
                {
                    continue;
                }

                // The presenter's text goes through IxdeZaItemDisplayName.Resolve. Whatever
                // Resolve returns must be non-blank, or the row constructor throws
                // ArgumentException.
                string displayText = displayTextPresenter.Invoke(itemKey);
                displayText = IxdeZaItemDisplayName.Resolve(itemKey, default(ContentKey), displayText);

                // Without an icon presenter, every row has a null icon identifier.
                ContentKey? iconIdentifier = iconIdentifierPresenter != null
                    ? iconIdentifierPresenter.Invoke(itemKey)
                    : (ContentKey?)null;
                // This check runs before the row constructor's own check, so the error names the
                // item and is an InvalidOperationException rather than an argument error.
                if (iconIdentifier.HasValue && !iconIdentifier.Value.IsValid)
                {
                    throw new InvalidOperationException(
                        "Presentation for item '" + itemKey + "' returned an invalid icon identifier.");
                }

                // An item counts as placeable exactly when the block-binding catalog has an entry
                // for its handle. The binding itself is discarded.
                rows.Add(new IxdeZaItemCatalogItemView(
                    itemKey,
                    displayText,
                    entry.MaximumStack,
                    blockBindings.TryGetByItem(entry.Item, out _),
                    iconIdentifier));
            }

            // The ordinal comparison ignores culture and sorts by character code. For example, a
            // key "Zeta" sorts before "alpha", because uppercase letters have lower codes than
            // lowercase ones.
            rows.Sort(static delegate (IxdeZaItemCatalogItemView left, IxdeZaItemCatalogItemView right)
            {
                return String.Compare(
                    left.ItemKey.Value,
                    right.ItemKey.Value,
                    StringComparison.Ordinal);
            });
            // The wrapper is built over a fresh array copied from the list, not over the list
            // itself.
            _items = Array.AsReadOnly(rows.ToArray());
        }

        /// <summary>
        /// Total projected item rows.
        /// </summary>
        public int Count
        {
            get { return _items.Count; }
        }

        /// <summary>
        /// Immutable deterministically ordered rows.
        /// </summary>
        public IReadOnlyList<IxdeZaItemCatalogItemView> Items
        {
            get { return _items; }
        }

        /// <summary>
        /// Used only by WithLanguage, which passes a newly built array in the order already sorted.
        /// No validation or sort is repeated, and the array is wrapped without copying.
        /// </summary>
        private IxdeZaItemCatalogProjection(IxdeZaItemCatalogItemView[] items)
        {
            _items = Array.AsReadOnly(items);
        }

        /// <summary>
        /// Returns a presentation-only rendition selected by the player's global language setting.
        /// Stable item identifiers, stacks, placement state, ordering, and icon identifiers are retained.
        /// </summary>
        public IxdeZaItemCatalogProjection WithLanguage(bool vietnamese)
        {
            // Each row keeps its key, stack, placement flag and icon. Only the name is
            // re-resolved, with the current display text passed in as input. Because the index
            // order is preserved, the key ordering still holds.
            IxdeZaItemCatalogItemView[] localized = new IxdeZaItemCatalogItemView[_items.Count];
            for (int index = 0; index < localized.Length; index++)
            {
                IxdeZaItemCatalogItemView current = _items[index];
                string name = IxdeZaItemDisplayName.Resolve(current.ItemKey, default, current.DisplayText, vietnamese: vietnamese);
                localized[index] = new IxdeZaItemCatalogItemView(current.ItemKey, name,
                    current.MaximumStack, current.IsPlaceable, current.IconIdentifier);
            }
            return new IxdeZaItemCatalogProjection(localized);
        }

        /// <summary>
        /// Returns a single, bounded, deterministic library page. Filtering happens before page extraction.
        /// </summary>
        public IxdeZaItemCatalogPage GetPage(
            string query,
            int pageIndex,
            int pageSize,
            IxdeZaItemCatalogFilter filter = IxdeZaItemCatalogFilter.All)
        {
            // IsDefined rejects integers cast to the filter type that match no named value.
            if (!Enum.IsDefined(typeof(IxdeZaItemCatalogFilter), filter))
            {
                throw new ArgumentOutOfRangeException("filter");
            }

            // A null query becomes empty, and an empty query matches every row. The length limit
            // counts raw characters; the query is not trimmed first.
            string searchQuery = query ?? String.Empty;
            if (searchQuery.Length > MaximumQueryLength)
            {
                throw new ArgumentOutOfRangeException(
                    "query",
                    "Query length cannot exceed " + MaximumQueryLength + " characters.");
            }

            if (pageIndex < 0)
            {
                throw new ArgumentOutOfRangeException("pageIndex");
            }

            // Page size must be between 1 and 100. Checking it here also keeps the list capacity
            // below bounded.
            if (pageSize < 1 || pageSize > MaximumPageSize)
            {
                throw new ArgumentOutOfRangeException(
                    "pageSize",
                    "Page size must be between 1 and " + MaximumPageSize + ".");
            }

            // The multiplication is done in long to avoid overflow. For example, pageIndex
            // int.MaxValue times 100 does not fit in an int. As a long, the start simply exceeds
            // every match count, so the page comes back empty instead of wrapping to a negative
            // start.
            long pageStart = (long)pageIndex * pageSize;
            List<IxdeZaItemCatalogItemView> selected = new List<IxdeZaItemCatalogItemView>(pageSize);
            int matchingCount = 0;
            for (int index = 0; index < _items.Count; index++)
            {
                IxdeZaItemCatalogItemView item = _items[index];
                if (filter == IxdeZaItemCatalogFilter.Placeable && !item.IsPlaceable)
                {
                    continue;
                }
                if (filter == IxdeZaItemCatalogFilter.NonPlaceable && item.IsPlaceable)
                {
                    continue;
                }

                if (!Matches(item, searchQuery))
                {
                    continue;
                }

                // Matches are numbered in order from zero. With pageIndex 2 and pageSize 10,
                // pageStart is 20, and matches 20 to 29 are taken. The loop keeps running after
                // the page is full so that MatchingCount is the total number of matches. A page
                // past the end returns no items and raises no error.
                if (matchingCount >= pageStart && selected.Count < pageSize)
                {
                    selected.Add(item);
                }

                // The counter is incremented after the window check, so the first match has
                // position 0.
                matchingCount++;
            }

            return new IxdeZaItemCatalogPage(
                searchQuery,
                pageIndex,
                pageSize,
                _items.Count,
                matchingCount,
                selected.ToArray());
        }

        private static bool Matches(IxdeZaItemCatalogItemView item, string query)
        {
            if (query.Length == 0)
            {
                return true;
            }

            // The match is a case-insensitive ordinal substring test against either the display
            // name or the raw key. For example, a query of "ORE" matches a display text containing
            // "ore".
            return item.DisplayText.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0 ||
                item.ItemKey.Value.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static void ValidateItemCatalogCompleteness(
            FrozenItemCatalog items,
            FrozenContentRegistry content)
        {
            // Handle ids are visited from 1 to content.Count inclusive, so id 0 is never looked
            // up. Declarations of any kind other than Item are skipped.
            for (uint id = 1; id <= content.Count; id++)
            {
                ContentHandle handle = new ContentHandle(id);
                ContentDeclaration declaration = content.GetDeclaration(handle);
                if (declaration.Kind != ContentKind.Item)
                {
                    continue;
                }

                ItemCatalogEntry ignored;
                // An Item declaration with no catalog entry fails the whole projection. It is not
                // silently left out.
                if (!items.TryGet(handle, out ignored))
                {
                    throw new InvalidOperationException(
                        "Active item '" + declaration.Key +
                        "' is missing from the frozen item catalog.");
                }
            }
        }

        private static void ValidateBlockBindings(
            FrozenItemCatalog items,
            FrozenContentRegistry content,
            FrozenItemBlockCatalog blockBindings)
        {
            // For each binding, both ends must resolve to declarations of the right kind. The item
            // must be in the item catalog, and both catalogs must agree on its stack. For example,
            // a binding stack of 64 against a catalog stack of 99 throws.
            for (int index = 0; index < blockBindings.Bindings.Count; index++)
            {
                ItemBlockBinding binding = blockBindings.Bindings[index];
                ContentDeclaration itemDeclaration = ResolveDeclaration(content, binding.Item, "item/block catalog");
                ValidateDeclaration(
                    content,
                    binding.Item,
                    itemDeclaration,
                    ContentKind.Item,
                    "item/block catalog");

                ContentDeclaration voxelDeclaration = ResolveDeclaration(content, binding.Voxel, "item/block catalog");
                ValidateDeclaration(
                    content,
                    binding.Voxel,
                    voxelDeclaration,
                    ContentKind.Voxel,
                    "item/block catalog");

                ItemCatalogEntry entry;
                if (!items.TryGet(binding.Item, out entry))
                {
                    throw new InvalidOperationException(
                        "Placeable item '" + itemDeclaration.Key +
                        "' is missing from the frozen item catalog.");
                }

                if (entry.MaximumStack != binding.MaximumStack)
                {
                    throw new InvalidOperationException(
                        "Placeable item '" + itemDeclaration.Key +
                        "' has conflicting maximum stack values.");
                }
            }
        }

        private static ContentDeclaration ResolveDeclaration(
            FrozenContentRegistry content,
            ContentHandle handle,
            string catalogName)
        {
            // Only an ArgumentOutOfRangeException from the registry is rewrapped, with the catalog
            // name added. Other exceptions pass through unchanged.
            try
            {
                return content.GetDeclaration(handle);
            }
            catch (ArgumentOutOfRangeException exception)
            {
                throw new InvalidOperationException(
                    "Handle " + handle + " from the " + catalogName +
                    " is not present in the frozen content registry.",
                    exception);
            }
        }

        private static void ValidateDeclaration(
            FrozenContentRegistry content,
            ContentHandle handle,
            ContentDeclaration declaration,
            ContentKind expectedKind,
            string catalogName)
        {
            // A handle that points at the wrong kind of content, such as a voxel inside the item
            // catalog, is rejected before the round-trip check.
            if (declaration.Kind != expectedKind)
            {
                throw new InvalidOperationException(
                    "Handle " + handle + " from the " + catalogName +
                    " resolves to " + declaration.Kind + ", expected " + expectedKind + ".");
            }

            ContentHandle resolvedHandle;
            // The key must resolve back to the same handle it came from. This rejects a registry
            // where the key maps to a different handle. If TryResolve fails, the handles are not
            // compared.
            if (!content.TryResolve(declaration.Key, out resolvedHandle) || resolvedHandle != handle)
            {
                throw new InvalidOperationException(
                    "Content key '" + declaration.Key + "' does not resolve back to handle " + handle +
                    " in the frozen registry.");
            }
        }
    }
}
