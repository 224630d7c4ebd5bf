/*
 * Chooses the name shown for an item, trying a localized name, then a built-in name for the
 * requested language, then the authored name, and finally a title-cased name built from the item
 * key. Localized and authored strings are tested with IsPlayerFacing, and any that look like a key
 * are skipped.
 */
using System;

namespace IxdeZa.UI
{
    public static class IxdeZaItemDisplayName
    {
        // Authored names values normally look like keys ("material:mud");
        // treating those as player-facing UI text hides its readable block name.
        public static string Resolve(IxdeZa.Core.Content.ContentKey item, IxdeZa.Core.Content.ContentKey nameKey, string authoredName, Func<IxdeZa.Core.Content.ContentKey, string> localize = null, bool? vietnamese = null)
        {
            if (nameKey.IsValid && localize != null)
            {
                string localized = localize(nameKey);
                // If the localized text is still shaped like a key, the next source is tried.
                if (IsPlayerFacing(localized)) return localized;
            }
            // Built-in names are looked up only when a language flag is passed.
            if (vietnamese.HasValue
                && IxdeZa.Packs.BuiltIn.BuiltInItemPresentationNames.TryGet(item, vietnamese.Value, out string builtIn))
            {
                return builtIn;
            }

            if (IsPlayerFacing(authoredName)) return authoredName;
            return Readable(item);
        }

        private static bool IsPlayerFacing(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return false;
            int separator = text.IndexOf(':');
            // Text with no colon, or with a colon as its first character, counts as ordinary text.
            if (separator < 1) return true;
            for (int i = 0; i < separator; i++)
            {
                char c = text[i];
                // Any character before the colon other than lowercase letters, digits, '_', '-' or
                // '.' marks the text as readable, so "Note: mud" passes because of 'N'.
                if ((c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '_' || c == '-' || c == '.') continue;
                return true;
            }
            // An all-key prefix, as in "material:mud", is treated as a key.
            return false;
        }

        public static string Readable(IxdeZa.Core.Content.ContentKey key)
        {
            string path = key.Value ?? string.Empty;
            // The last '/' or ':' marks off the final segment; when neither is present, separator
            // is -1 and the whole value is kept.
            int separator = Math.Max(path.LastIndexOf('/'), path.LastIndexOf(':'));
            string leaf = path.Substring(separator + 1);
            // Shape-only leaves take the previous segment as a prefix, so "material:mud/block"
            // becomes "mud block", unless that segment is "item" or "voxel".
            if (leaf is "block" or "slab" or "stairs" or "wall" or "fence" or "pillar")
            {
                string owner = path.Substring(0, separator);
                int ownerSeparator = Math.Max(owner.LastIndexOf('/'), owner.LastIndexOf(':'));
                string ownerName = owner.Substring(ownerSeparator + 1);
                if (ownerName != "item" && ownerName != "voxel") leaf = ownerName + " " + leaf;
            }
            leaf = leaf.Replace('_', ' ').Replace('-', ' ').Replace('.', ' ');
            // For example, "mud_brick" becomes "Mud Brick", and an empty leaf gives "Item".
            return string.IsNullOrWhiteSpace(leaf) ? "Item" : System.Globalization.CultureInfo.InvariantCulture.TextInfo.ToTitleCase(leaf);
        }
    }
}
