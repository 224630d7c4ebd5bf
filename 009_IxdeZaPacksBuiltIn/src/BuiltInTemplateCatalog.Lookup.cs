/*
 * Finds the built-in template row for a content key and resolves it to a frozen voxel template
 * definition through the content registry.
 */
using System;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.World;

namespace IxdeZa.Packs.BuiltIn
{
	public static partial class BuiltInTemplateCatalog
	{
		public const double HousePlacementRange = 20.0;

		public static bool TryGet(ContentKey item, out BuiltInTemplateRow row)
		{
			row = null;
			foreach (BuiltInTemplateRow candidate in Rows)
			{
				if (candidate.Item != item) continue;
				// A second matching row throws instead of returning the first.
				if (row != null) throw new InvalidOperationException("Sequence contains more than one matching element.");
				row = candidate;
			}
			return row != null;
		}

		public static bool TryResolve(ContentKey item, FrozenContentRegistry content, out FrozenVoxelTemplateDefinition definition)
		{
			if (content == null) throw new ArgumentNullException(nameof(content));
			definition = null;
			ContentHandle handle = default;
			// Resolve runs only after the registry accepts the row's key; otherwise false returns
			// with definition null.
			if (!TryGet(item, out BuiltInTemplateRow row) || !content.TryResolve(row.Key, ref handle)) return false;
			definition = row.Resolve(content);
			return true;
		}
	}
}
