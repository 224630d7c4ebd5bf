/*
 * Turns the formula pieces of an active world pack set into a sorted, read-only palette for the
 * formula editor. Project walks the pack set's formula pieces. It resolves each key again to a
 * content handle and definition, picks a name text key, and marks the piece learned only when the
 * caller's known keys cover all its prerequisites. Each piece becomes an
 * AbilityFormulaPieceProjection, which checks its inputs and builds its port lists for all four
 * quarter turns up front. The palette constructor orders entries by category, name key and handle,
 * and rejects duplicate handles. Category descriptors come from one static table shared by every
 * palette.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Simulation;
using IxdeZa.Packs.BuiltIn;

namespace IxdeZa.UI.FormulaEditor
{
    /// <summary>
    /// Display data for one piece category: the enum value plus the text and icon keys the editor
    /// shows for it. The constructor rejects undefined enum values and invalid keys, but a default
    /// instance skips those checks.
    /// </summary>
    public readonly struct AbilityFormulaPieceCategoryProjection
    {
        public AbilityFormulaPieceCategoryProjection(
            FormulaPieceCategory category,
            ContentKey textKey,
            ContentKey iconKey)
        {
            if (!Enum.IsDefined(typeof(FormulaPieceCategory), category))
            {
                throw new ArgumentOutOfRangeException(nameof(category));
            }
            if (!textKey.IsValid)
            {
                throw new ArgumentException("Category text key must be valid.", nameof(textKey));
            }
            if (!iconKey.IsValid)
            {
                throw new ArgumentException("Category icon key must be valid.", nameof(iconKey));
            }

            Category = category;
            TextKey = textKey;
            IconKey = iconKey;
        }

        public FormulaPieceCategory Category { get; }

        public ContentKey TextKey { get; }

        public ContentKey IconKey { get; }
    }

    /// <summary>
    /// One port as the editor shows it, after rotation. Direction is the rotated direction, while
    /// IsInput and IsRequired are copied unchanged from the definition.
    /// </summary>
    public readonly struct AbilityFormulaPortProjection
    {
        public AbilityFormulaPortProjection(
            FormulaDirection direction,
            FormulaValueType valueType,
            ContentKey valueTypeTextKey,
            bool isInput,
            bool isRequired)
        {
            if (!Enum.IsDefined(typeof(FormulaDirection), direction))
            {
                throw new ArgumentOutOfRangeException(nameof(direction));
            }
            // A value type that is defined in the enum but has no case in PortValueTypeTextKey
            // throws there, before this constructor runs, when the projection is built from a
            // definition.
            if (!Enum.IsDefined(typeof(FormulaValueType), valueType))
            {
                throw new ArgumentOutOfRangeException(nameof(valueType));
            }
            if (!valueTypeTextKey.IsValid)
            {
                throw new ArgumentException(
                    "Port value-type text key must be valid.",
                    nameof(valueTypeTextKey));
            }

            Direction = direction;
            ValueType = valueType;
            ValueTypeTextKey = valueTypeTextKey;
            IsInput = isInput;
            IsRequired = isRequired;
        }

        public FormulaDirection Direction { get; }

        public FormulaValueType ValueType { get; }

        public ContentKey ValueTypeTextKey { get; }

        public bool IsInput { get; }

        public bool IsRequired { get; }
    }

    /// <summary>
    /// Immutable editor view of one formula piece, built only by
    /// AbilityFormulaPiecePalette.ProjectEntry within this assembly. Category fields are flattened
    /// from the descriptor, and ports are stored pre-rotated.
    /// </summary>
    public sealed class AbilityFormulaPieceProjection
    {
        private readonly ReadOnlyCollection<ContentKey> _prerequisites;
        /// <summary>
        /// Index n holds the ports after n quarter turns, so there are always four lists, each
        /// sorted by direction.
        /// </summary>
        private readonly ReadOnlyCollection<AbilityFormulaPortProjection>[] _rotatedPorts;

        internal AbilityFormulaPieceProjection(
            ContentHandle piece,
            ContentKey pieceKey,
            ContentKey nameTextKey,
            bool hasLocalizedName,
            AbilityFormulaPieceCategoryProjection category,
            FormulaOpcode opcode,
            int parameterMinimum,
            int parameterMaximum,
            ContentKey? effectPayloadKey,
            IEnumerable<ContentKey> prerequisites,
            IEnumerable<FormulaPortDefinition> ports,
            bool isLearned,
            ContentKey lockedReasonTextKey)
        {
            if (!piece.IsValid)
            {
                throw new ArgumentException(
                    "Formula piece handle must be valid.",
                    nameof(piece));
            }
            if (!pieceKey.IsValid)
            {
                throw new ArgumentException("Formula piece key must be valid.", nameof(pieceKey));
            }
            if (!nameTextKey.IsValid)
            {
                throw new ArgumentException(
                    "Formula piece name text key must be valid.",
                    nameof(nameTextKey));
            }
            if (!Enum.IsDefined(typeof(FormulaOpcode), opcode))
            {
                throw new ArgumentOutOfRangeException(nameof(opcode));
            }
            // Equal bounds are accepted. For example, minimum 2 with maximum 1 throws, while 2
            // with 2 passes.
            if (parameterMaximum < parameterMinimum)
            {
                throw new ArgumentException("Formula piece parameter range is invalid.");
            }
            // These two checks together keep IsLearned and LockedReasonTextKey.IsValid opposite: a
            // locked piece must carry a valid reason, and a learned one must carry an invalid key.
            // The value ProjectEntry passes for learned pieces must therefore fail IsValid, or
            // this constructor throws.
            if (!isLearned && !lockedReasonTextKey.IsValid)
            {
                throw new ArgumentException(
                    "A locked piece requires a reason text key.",
                    nameof(lockedReasonTextKey));
            }
            if (isLearned && lockedReasonTextKey.IsValid)
            {
                throw new ArgumentException(
                    "A learned piece cannot expose a locked reason.",
                    nameof(lockedReasonTextKey));
            }
            if (prerequisites == null)
            {
                throw new ArgumentNullException(nameof(prerequisites));
            }

            // The sequence is copied into a new array before validation, so the projection keeps
            // its own snapshot and reads the caller's enumerable only once.
            var prerequisiteArray = new List<ContentKey>(prerequisites).ToArray();
            for (int i = 0; i < prerequisiteArray.Length; i++)
            {
                if (!prerequisiteArray[i].IsValid)
                {
                    throw new ArgumentException(
                        "Formula prerequisite keys must be valid.",
                        nameof(prerequisites));
                }
            }

            if (ports == null)
            {
                throw new ArgumentNullException(nameof(ports));
            }
            // Port definitions are not checked here. Bad value types surface later through
            // PortValueTypeTextKey or the port projection constructor, while ProjectRotations
            // runs.
            var portArray = new List<FormulaPortDefinition>(ports).ToArray();

            Piece = piece;
            PieceKey = pieceKey;
            NameTextKey = nameTextKey;
            HasLocalizedName = hasLocalizedName;
            Category = category.Category;
            CategoryTextKey = category.TextKey;
            CategoryIconKey = category.IconKey;
            Opcode = opcode;
            ParameterMinimum = parameterMinimum;
            ParameterMaximum = parameterMaximum;
            EffectPayloadKey = effectPayloadKey;
            IsLearned = isLearned;
            LockedReasonTextKey = lockedReasonTextKey;
            _prerequisites = Array.AsReadOnly(prerequisiteArray);
            // All four rotations are computed now, so PortsForRotation is a plain array lookup. A
            // piece with no ports gets four empty lists.
            _rotatedPorts = ProjectRotations(portArray);
        }

        public ContentHandle Piece { get; }

        public ContentKey PieceKey { get; }

        public ContentKey NameTextKey { get; }

        public bool HasLocalizedName { get; }

        public FormulaPieceCategory Category { get; }

        public ContentKey CategoryTextKey { get; }

        public ContentKey CategoryIconKey { get; }

        public FormulaOpcode Opcode { get; }

        public int ParameterMinimum { get; }

        public int ParameterMaximum { get; }

        public ContentKey? EffectPayloadKey { get; }

        public IReadOnlyList<ContentKey> Prerequisites => _prerequisites;

        public bool IsLearned { get; }

        public ContentKey LockedReasonTextKey { get; }

        /// <summary>
        /// Valid turns are 0 to 3. The parameter is a byte, so it cannot be negative, and only
        /// values above 3 throw. Each call for the same turn count returns the same read-only list
        /// instance.
        /// </summary>
        public IReadOnlyList<AbilityFormulaPortProjection> PortsForRotation(byte quarterTurns)
        {
            if (quarterTurns > 3)
            {
                throw new ArgumentOutOfRangeException(nameof(quarterTurns));
            }

            return _rotatedPorts[quarterTurns];
        }

        /// <summary>
        /// Builds the smaller catalog form from the handle, name key, category and lock fields
        /// only. Ports, opcode, parameters and prerequisites are left out.
        /// </summary>
        public AbilityFormulaPieceCatalogEntry ToCatalogEntry()
        {
            return new AbilityFormulaPieceCatalogEntry(
                Piece,
                NameTextKey,
                Category,
                IsLearned,
                LockedReasonTextKey);
        }

        /// <summary>
        /// For each turn count 0 to 3, the compiler's RotateDirection maps every port's direction.
        /// Value type and flags are copied, and the value-type text key is looked up. The result is
        /// then insertion-sorted by direction.
        /// </summary>
        private static ReadOnlyCollection<AbilityFormulaPortProjection>[] ProjectRotations(
            IReadOnlyList<FormulaPortDefinition> ports)
        {
            var rotations = new ReadOnlyCollection<AbilityFormulaPortProjection>[4];
            for (byte quarterTurns = 0; quarterTurns < rotations.Length; quarterTurns++)
            {
                var projected = new AbilityFormulaPortProjection[ports.Count];
                for (int i = 0; i < ports.Count; i++)
                {
                    FormulaPortDefinition port = ports[i];
                    projected[i] = new AbilityFormulaPortProjection(
                        AbilityFormulaCompiler.RotateDirection(
                            port.Direction,
                            quarterTurns),
                        port.ValueType,
                        AbilityFormulaPiecePalette.PortValueTypeTextKey(
                            port.ValueType),
                        port.IsInput,
                        port.IsRequired);
                }

                // Keep a stable presentation order.
                for (int i = 1; i < projected.Length; i++)
                {
                    AbilityFormulaPortProjection current = projected[i];
                    int insertionIndex = i;
                    // The comparison is strictly greater than zero, so ports with equal directions
                    // never pass each other and keep their definition order. For example,
                    // underlying direction values 2, 0, 2 become 0, 2, 2, with the two 2-ports in
                    // their first order.
                    while (insertionIndex > 0 &&
                        projected[insertionIndex - 1].Direction
                            .CompareTo(current.Direction) > 0)
                    {
                        projected[insertionIndex] =
                            projected[insertionIndex - 1];
                        insertionIndex--;
                    }
                    projected[insertionIndex] = current;
                }

                rotations[quarterTurns] = Array.AsReadOnly(projected);
            }

            return rotations;
        }
    }

    /// <summary>
    /// An immutable, sorted list of piece projections plus the shared category table. Instances are
    /// created only through Project.
    /// </summary>
    public sealed class AbilityFormulaPiecePalette
    {
        /// <summary>
        /// A null pack set or a null known-key list throws. An invalid known key throws before any
        /// piece is projected. One failing piece, such as an unresolvable key or an unmapped
        /// category, aborts the whole palette.
        /// </summary>
        public static AbilityFormulaPiecePalette Project(
            ActiveWorldPackSet activeWorldPackSet,
            IEnumerable<ContentKey> knownPrerequisiteKeys)
        {
            if (activeWorldPackSet == null)
            {
                throw new ArgumentNullException(nameof(activeWorldPackSet));
            }

            // The known keys are validated and put into a set once, so each piece's prerequisite
            // check is a lookup rather than a scan.
            HashSet<ContentKey> known = KnownPrerequisites(knownPrerequisiteKeys);
            var entries = new List<AbilityFormulaPieceProjection>();
            foreach (AbilityFormulaPieceDefinition definition in activeWorldPackSet.FormulaPieces)
            {
                // Only the definition's key is passed on. ProjectEntry resolves it again through
                // Content and TryGetFormulaPiece, so the projection uses the pack set's resolved
                // definition and handle.
                entries.Add(ProjectEntry(activeWorldPackSet, definition.Key, known));
            }

            // Sorting and the duplicate-handle check happen in the constructor. Two definitions
            // whose keys resolve to the same handle make it throw.
            return new AbilityFormulaPiecePalette(entries.ToArray());
        }

        /// <summary>
        /// Builds one projection. Either lookup failing throws ArgumentException naming the key.
        /// Name, lock state and category descriptor are derived here, and the rest is copied from
        /// the definition.
        /// </summary>
        private static AbilityFormulaPieceProjection ProjectEntry(
            ActiveWorldPackSet activeWorldPackSet,
            ContentKey pieceKey,
            ISet<ContentKey> knownPrerequisiteKeys)
        {
            if (activeWorldPackSet == null)
            {
                throw new ArgumentNullException(nameof(activeWorldPackSet));
            }
            if (!pieceKey.IsValid)
            {
                throw new ArgumentException("Formula piece key must be valid.", nameof(pieceKey));
            }
            if (knownPrerequisiteKeys == null)
            {
                throw new ArgumentNullException(nameof(knownPrerequisiteKeys));
            }

            ContentHandle pieceHandle = default;
            AbilityFormulaPieceDefinition definition;
            if (!activeWorldPackSet.Content.TryResolve(pieceKey, out pieceHandle) ||
                !activeWorldPackSet.TryGetFormulaPiece(pieceHandle, out definition))
            {
                throw new ArgumentException(
                    $"Formula piece '{pieceKey}' is not active in the supplied world pack set.",
                    nameof(pieceKey));
            }

            bool hasLocalizedName;
            ContentKey nameKey = PieceNameTextKey(definition.Key, out hasLocalizedName);
            // A piece with no prerequisites is always unlocked, because the loop in
            // AllPrerequisitesKnown finds nothing missing.
            bool unlocked = AllPrerequisitesKnown(
                definition.Prerequisites,
                knownPrerequisiteKeys);
            return new AbilityFormulaPieceProjection(
                pieceHandle,
                definition.Key,
                nameKey,
                hasLocalizedName,
                FindSingleCategoryDescriptor(definition.Category),
                definition.Opcode,
                definition.ParameterMinimum,
                definition.ParameterMaximum,
                definition.EffectPayloadKey,
                definition.Prerequisites,
                definition.Ports,
                unlocked,
                unlocked
                    ? default
                    : BuiltInLocalizationKeys.FormulaPrereqUnmet);
        }

        /// <summary>
        /// Maps each of the eight handled value types to its built-in label key. Any other value
        /// throws ArgumentOutOfRangeException. It is internal so that ProjectRotations can call it.
        /// </summary>
        internal static ContentKey PortValueTypeTextKey(FormulaValueType valueType)
        {
            switch (valueType)
            {
                case FormulaValueType.Boolean:
                    return BuiltInLocalizationKeys.FormulaPortTypeBoolean;
                case FormulaValueType.ScalarFixed:
                    return BuiltInLocalizationKeys.FormulaPortTypeScalarFixed;
                case FormulaValueType.VectorFixed:
                    return BuiltInLocalizationKeys.FormulaPortTypeVectorFixed;
                case FormulaValueType.Entity:
                    return BuiltInLocalizationKeys.FormulaPortTypeEntity;
                case FormulaValueType.EntitySet:
                    return BuiltInLocalizationKeys.FormulaPortTypeEntitySet;
                case FormulaValueType.Voxel:
                    return BuiltInLocalizationKeys.FormulaPortTypeVoxel;
                case FormulaValueType.Item:
                    return BuiltInLocalizationKeys.FormulaPortTypeItem;
                case FormulaValueType.Resource:
                    return BuiltInLocalizationKeys.FormulaPortTypeResource;
                default:
                    throw new ArgumentOutOfRangeException(nameof(valueType));
            }
        }

        /// <summary>
        /// Copies and validates the caller's keys. Any invalid key throws, and duplicates simply
        /// collapse in the set. An empty input gives an empty set, which leaves every piece with
        /// prerequisites locked.
        /// </summary>
        private static HashSet<ContentKey> KnownPrerequisites(
            IEnumerable<ContentKey> keys)
        {
            if (keys == null)
            {
                throw new ArgumentNullException(nameof(keys));
            }

            var array = new List<ContentKey>(keys).ToArray();
            for (int i = 0; i < array.Length; i++)
            {
                if (!array[i].IsValid)
                {
                    throw new ArgumentException(
                        "Known prerequisite keys must be valid.",
                        nameof(keys));
                }
            }
            return new HashSet<ContentKey>(array);
        }

        /// <summary>
        /// Returns false at the first prerequisite missing from the set, and true when all are
        /// present or the list is empty.
        /// </summary>
        private static bool AllPrerequisitesKnown(
            IReadOnlyList<ContentKey> prerequisites,
            ISet<ContentKey> knownPrerequisiteKeys)
        {
            for (int i = 0; i < prerequisites.Count; i++)
            {
                if (!knownPrerequisiteKeys.Contains(prerequisites[i]))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Works like a single-match search over CategoryDescriptors. It throws
        /// InvalidOperationException when no descriptor or more than one matches a category, so
        /// every category a piece uses must appear in the table exactly once.
        /// </summary>
        private static AbilityFormulaPieceCategoryProjection
            FindSingleCategoryDescriptor(FormulaPieceCategory category)
        {
            bool found = false;
            // This placeholder is never returned, because a search that finds nothing throws
            // first.
            AbilityFormulaPieceCategoryProjection match =
                default(AbilityFormulaPieceCategoryProjection);
            for (int i = 0; i < CategoryDescriptors.Count; i++)
            {
                if (CategoryDescriptors[i].Category != category)
                {
                    continue;
                }
                if (found)
                {
                    throw new InvalidOperationException(
                        "Sequence contains more than one matching element.");
                }
                found = true;
                match = CategoryDescriptors[i];
            }

            if (!found)
            {
                throw new InvalidOperationException(
                    "Sequence contains no matching element.");
            }
            return match;
        }

        /// <summary>
        /// Orders entries by category enum value, then by name text key, then by handle. The order
        /// follows localization keys, not translated text.
        /// </summary>
        private static int CompareEntries(
            AbilityFormulaPieceProjection left,
            AbilityFormulaPieceProjection right)
        {
            int categoryComparison = left.Category.CompareTo(right.Category);
            if (categoryComparison != 0)
            {
                return categoryComparison;
            }

            int nameComparison = left.NameTextKey.CompareTo(right.NameTextKey);
            if (nameComparison != 0)
            {
                return nameComparison;
            }

            // Pieces without a localized name all share the same fallback key, so within a
            // category they end up ordered by handle alone.
            return left.Piece.CompareTo(right.Piece);
        }

        /// <summary>
        /// The slug becomes the middle of the icon key. For example, "selector" gives
        /// "ixdeza:ui/formula.category.selector.icon".
        /// </summary>
        private static AbilityFormulaPieceCategoryProjection Category(
            FormulaPieceCategory category,
            ContentKey textKey,
            string iconSlug)
        {
            // The icon key is parsed when the static table is built, so a slug that makes an
            // unparsable key would fail the type's static initialization.
            return new AbilityFormulaPieceCategoryProjection(
                category,
                textKey,
                ContentKey.Parse("ixdeza:ui/formula.category." + iconSlug + ".icon"));
        }

        /// <summary>
        /// Checks the piece key against the built-in piece ids in turn and returns the matching
        /// built-in name key. The out flag stays true for a match.
        /// </summary>
        private static ContentKey PieceNameTextKey(
            ContentKey pieceKey,
            out bool hasLocalizedName)
        {
            hasLocalizedName = true;
            if (pieceKey == BuiltInWorldPackIds.SelectCasterPiece)
            {
                return BuiltInLocalizationKeys.PieceSelectCaster;
            }
            if (pieceKey == BuiltInWorldPackIds.SelectAimedEntityPiece)
            {
                return BuiltInLocalizationKeys.PieceSelectAimedEntity;
            }
            if (pieceKey == BuiltInWorldPackIds.SelectAimedVoxelPiece)
            {
                return BuiltInLocalizationKeys.PieceSelectAimedVoxel;
            }
            if (pieceKey == BuiltInWorldPackIds.ConstantScalarPiece)
            {
                return BuiltInLocalizationKeys.PieceConstantScalar;
            }
            if (pieceKey == BuiltInWorldPackIds.EntityPositionPiece)
            {
                return BuiltInLocalizationKeys.PieceEntityPosition;
            }
            if (pieceKey == BuiltInWorldPackIds.VectorSubtractPiece)
            {
                return BuiltInLocalizationKeys.PieceVectorSubtract;
            }
            if (pieceKey == BuiltInWorldPackIds.VectorNormalizePiece)
            {
                return BuiltInLocalizationKeys.PieceVectorNormalize;
            }
            if (pieceKey == BuiltInWorldPackIds.ScalarMultiplyPiece)
            {
                return BuiltInLocalizationKeys.PieceScalarMultiply;
            }
            if (pieceKey == BuiltInWorldPackIds.IsHostilePiece)
            {
                return BuiltInLocalizationKeys.PieceIsHostile;
            }
            if (pieceKey == BuiltInWorldPackIds.IsAlivePiece)
            {
                return BuiltInLocalizationKeys.PieceIsAlive;
            }
            if (pieceKey == BuiltInWorldPackIds.HasLineOfSightPiece)
            {
                return BuiltInLocalizationKeys.PieceHasLineOfSight;
            }
            if (pieceKey == BuiltInWorldPackIds.SpawnProjectilePiece)
            {
                return BuiltInLocalizationKeys.PieceSpawnProjectile;
            }
            if (pieceKey == BuiltInWorldPackIds.QueryAreaPiece)
            {
                return BuiltInLocalizationKeys.PieceQueryArea;
            }
            if (pieceKey == BuiltInWorldPackIds.DomainActionPiece)
            {
                return BuiltInLocalizationKeys.PieceDomainAction;
            }
            if (pieceKey == BuiltInWorldPackIds.ApplyDamagePiece)
            {
                return BuiltInLocalizationKeys.PieceApplyDamage;
            }
            if (pieceKey == BuiltInWorldPackIds.ApplyHealPiece)
            {
                return BuiltInLocalizationKeys.PieceApplyHeal;
            }
            if (pieceKey == BuiltInWorldPackIds.ApplyFrostBindPiece)
            {
                return BuiltInLocalizationKeys.PieceApplyFrostBind;
            }
            if (pieceKey == BuiltInWorldPackIds.ApplyArcaneWardPiece)
            {
                return BuiltInLocalizationKeys.PieceApplyArcaneWard;
            }
            if (pieceKey == BuiltInWorldPackIds.ApplyStoneSkinPiece)
            {
                return BuiltInLocalizationKeys.PieceApplyStoneSkin;
            }
            if (pieceKey == BuiltInWorldPackIds.ApplyKnockbackPiece)
            {
                return BuiltInLocalizationKeys.PieceApplyKnockback;
            }

            // Any piece that is not built in gets the shared "unavailable" text, and the flag
            // tells callers that no real name exists.
            hasLocalizedName = false;
            return BuiltInLocalizationKeys.CommonUnavailable;
        }

        private readonly ReadOnlyCollection<AbilityFormulaPieceProjection> _entries;
        /// <summary>
        /// The static table of seven descriptors, one per category value listed.
        /// FindSingleCategoryDescriptor depends on each category appearing exactly once, and
        /// Categories exposes the table directly to every palette.
        /// </summary>
        private static readonly ReadOnlyCollection<AbilityFormulaPieceCategoryProjection>
            CategoryDescriptors = Array.AsReadOnly(new[]
            {
                Category(
                    FormulaPieceCategory.Selector,
                    BuiltInLocalizationKeys.FormulaCategorySelector,
                    "selector"),
                Category(
                    FormulaPieceCategory.Constant,
                    BuiltInLocalizationKeys.FormulaCategoryConstant,
                    "constant"),
                Category(
                    FormulaPieceCategory.Operator,
                    BuiltInLocalizationKeys.FormulaCategoryOperator,
                    "operator"),
                Category(
                    FormulaPieceCategory.Condition,
                    BuiltInLocalizationKeys.FormulaCategoryCondition,
                    "condition"),
                Category(
                    FormulaPieceCategory.Connector,
                    BuiltInLocalizationKeys.FormulaCategoryConnector,
                    "connector"),
                Category(
                    FormulaPieceCategory.Action,
                    BuiltInLocalizationKeys.FormulaCategoryAction,
                    "action"),
                Category(
                    FormulaPieceCategory.Effect,
                    BuiltInLocalizationKeys.FormulaCategoryEffect,
                    "effect")
            });

        /// <summary>
        /// Copies and sorts the entries, then rejects any repeated handle. Sorting first does not
        /// affect detection, because the set catches repeats in any order. Each piece handle can
        /// appear only once in Entries.
        /// </summary>
        private AbilityFormulaPiecePalette(
            IEnumerable<AbilityFormulaPieceProjection> entries)
        {
            if (entries == null)
            {
                throw new ArgumentNullException(nameof(entries));
            }

            var array = new List<AbilityFormulaPieceProjection>(entries).ToArray();
            // CompareEntries ends with a handle comparison, so once duplicates are rejected no two
            // entries compare equal. The unstable Array.Sort therefore still gives one fixed
            // order.
            Array.Sort(array, CompareEntries);
            var pieceHandles = new HashSet<ContentHandle>();
            for (int i = 0; i < array.Length; i++)
            {
                if (!pieceHandles.Add(array[i].Piece))
                {
                    throw new ArgumentException(
                        "Formula piece palette contains duplicate handles.",
                        nameof(entries));
                }
            }
            _entries = Array.AsReadOnly(array);
        }

        /// <summary>
        /// The same static list for every palette, whether or not any entry uses a given category.
        /// </summary>
        public IReadOnlyList<AbilityFormulaPieceCategoryProjection> Categories =>
            CategoryDescriptors;

        /// <summary>
        /// Entries in CompareEntries order, grouped by category first.
        /// </summary>
        public IReadOnlyList<AbilityFormulaPieceProjection> Entries => _entries;
    }
}
