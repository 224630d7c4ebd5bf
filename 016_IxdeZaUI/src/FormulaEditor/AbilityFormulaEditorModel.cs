/*
 * Describes one formula piece in the editor's catalog and rejects inconsistent entries when it is
 * constructed. The handle and name key must be valid, the category must be a declared enum member,
 * and a piece that is not learned must name a locked-reason text key. FormulaPieceLockedException
 * carries a piece's handle and reason key, so code that catches it can show the reason text
 * instead of the message string.
 */
using System;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Simulation;
using IxdeZa.Core.Content;

namespace IxdeZa.UI.FormulaEditor
{
    public readonly struct AbilityFormulaPieceCatalogEntry
    {
        public AbilityFormulaPieceCatalogEntry(
            ContentHandle piece,
            ContentKey nameTextKey,
            FormulaPieceCategory category,
            bool isLearned,
            ContentKey lockedReasonTextKey = default)
        {
            if (!piece.IsValid)
                throw new ArgumentException("Formula piece handle must be valid.", "piece");
            if (!nameTextKey.IsValid)
                throw new ArgumentException("Formula piece name text key must be valid.", "nameTextKey");
            if (!Enum.IsDefined(typeof(FormulaPieceCategory), category))
                throw new ArgumentOutOfRangeException("category");
            // Learned pieces may keep the default reason key; the key is only checked when
            // isLearned is false.
            if (!isLearned && !lockedReasonTextKey.IsValid)
                throw new ArgumentException(
                    "A locked formula piece requires a prerequisite text key.",
                    "lockedReasonTextKey");

            Piece = piece;
            NameTextKey = nameTextKey;
            Category = category;
            IsLearned = isLearned;
            LockedReasonTextKey = lockedReasonTextKey;
        }

        public ContentHandle Piece { get; }
        public ContentKey NameTextKey { get; }
        public FormulaPieceCategory Category { get; }
        public bool IsLearned { get; }
        public ContentKey LockedReasonTextKey { get; }
    }

    public sealed class FormulaPieceLockedException : InvalidOperationException
    {
        /// <summary>
        /// The message embeds the handle through its string conversion.
        /// </summary>
        public FormulaPieceLockedException(
            ContentHandle piece,
            ContentKey reasonTextKey) : base("Formula piece '" + piece + "' is locked.")
        {
            Piece = piece;
            ReasonTextKey = reasonTextKey;
        }

        public ContentHandle Piece { get; }
        public ContentKey ReasonTextKey { get; }
    }
}
