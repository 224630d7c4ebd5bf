/*
 * Builds gameplay definitions for the Isekai pack from three JSON data tables stored as Unity
 * Resources text assets: commissions, formula templates and dungeons. Each table is parsed with
 * JsonUtility and fully validated the first time one of the private table properties is read, then
 * kept in a static field for later calls. The public Create methods look up rows by key with
 * ordinal string matching and turn them into runtime definitions. Along the way, every key is
 * parsed, every enum name is checked and every number is range-checked. Any bad or missing data
 * raises InvalidOperationException, except some narrowing casts, which raise OverflowException.
 * Keys that the pack itself owns must carry the "isekai:" prefix, while display-name and other
 * foreign keys only have to be non-blank.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Simulation;

namespace IxdeZa.Packs.Isekai.Runtime
{
    /// <summary>
    /// Stateless apart from the three lazily filled document caches. Callers may use the Create
    /// methods in any order, because each one reaches its table through a property that loads and
    /// validates on first use.
    /// </summary>
    internal static class IsekaiGameplayDataTables
    {
        /// <summary>
        /// Every table's schemaVersion field must equal this exact value, or validation rejects the
        /// whole document.
        /// </summary>
        private const int SchemaVersion = 1;
        /// <summary>
        /// Resources paths are given relative to a Resources folder and without a file extension,
        /// as Resources.Load expects.
        /// </summary>
        private const string CommissionResourcePath = "DataTables/IsekaiCommissions";
        private const string FormulaTemplateResourcePath = "DataTables/IsekaiFormulaTemplates";
        private const string DungeonResourcePath = "DataTables/IsekaiDungeons";
        /// <summary>
        /// Null until CommissionTable is first read; after that it holds the parsed document for
        /// the rest of the process.
        /// </summary>
        private static CommissionTableDocument _commissionTable;
        /// <summary>
        /// Used only when CreateFormulaTemplates gets no authoringJson. An authoring document
        /// passed as a string is parsed per call and never stored here.
        /// </summary>
        private static FormulaTemplateTableDocument _formulaTemplateTable;
        /// <summary>
        /// Shared by CreateDungeon, CreateDungeonModules and CreateCollapseProfile, so one load
        /// serves all three.
        /// </summary>
        private static DungeonTableDocument _dungeonTable;

        /// <summary>
        /// Builds a board's commission pool in the order the board row lists it. Validation has
        /// already confirmed that each listed key names an existing commission row, so this method
        /// only rejects the same key appearing twice on one board. That case is not caught at load
        /// time.
        /// </summary>
        public static CommissionBoardPoolDefinition CreateCommissionBoard(ContentKey boardKey)
        {
            var document = CommissionTable;
            CommissionBoardRow board = FindBoard(document, boardKey);
            // A board with no commissionKeys produces an empty commission array rather than
            // failing.
            string[] rawKeys = board.commissionKeys ?? Array.Empty<string>();
            var commissions = new CommissionDefinition[rawKeys.Length];
            // Duplicates are tracked per board only, so the same commission may appear on several
            // boards.
            var seenCommissionKeys = new HashSet<ContentKey>();

            for (int index = 0; index < rawKeys.Length; index++)
            {
                var key = ParseOwnedKey(rawKeys[index], "board commission key");
                if (!seenCommissionKeys.Add(key))
                    throw new InvalidOperationException(
                        $"Commission board data table contains duplicate commission key: {key.Value}");
                // Each commission is materialized anew, so boards sharing a key get separate
                // CommissionDefinition instances built from the same row.
                commissions[index] = MaterializeCommission(FindCommission(document, key));
            }

            return new CommissionBoardPoolDefinition(
                ParseOwnedKey(board.key, "board key"),
                checked((uint)Positive(board.cycleDurationTicks, "cycleDurationTicks")),
                Positive(board.slotCount, "slotCount"),
                NonNegative(board.minCombatCount, "minCombatCount"),
                NonNegative(board.minEconomicCount, "minEconomicCount"),
                commissions);
        }

        /// <summary>
        /// Looks up one commission by key and materializes it. If the key is absent, FindCommission
        /// throws instead of returning null.
        /// </summary>
        public static CommissionDefinition CreateCommission(ContentKey commissionKey)
        {
            return MaterializeCommission(FindCommission(CommissionTable, commissionKey));
        }

        /// <summary>
        /// Converts one dungeon row into a DungeonDefinition. Validation has already ensured the
        /// allowed modules exist and are unique, the collapse profile exists and maxModules is not
        /// below minModules.
        /// </summary>
        public static DungeonDefinition CreateDungeon(ContentKey dungeonKey)
        {
            DungeonRow row = FindDungeon(DungeonTable, dungeonKey);
            string[] rawModules = row.allowedModuleKeys ?? Array.Empty<string>();
            var modules = new ContentKey[rawModules.Length];
            for (int index = 0; index < rawModules.Length; index++)
                modules[index] = ParseOwnedKey(rawModules[index], "dungeon allowed module key");

            return new DungeonDefinition(
                ParseOwnedKey(row.key, "dungeon key"),
                ParseOwnedKey(row.entranceLandmarkKey, "dungeon entrance landmark key"),
                Positive(row.minModules, "dungeon minModules"),
                Positive(row.maxModules, "dungeon maxModules"),
                ParseOwnedKey(row.bossCreatureKey, "dungeon boss creature key"),
                ParseOwnedKey(row.defaultCollapseProfileKey, "dungeon collapse profile key"),
                modules,
                1200u,
                200u,
                1200u);
        }

        /// <summary>
        /// Returns every module row in table order as a read-only list, re-parsing each on every
        /// call. The result is not cached, so each call allocates new definitions.
        /// </summary>
        public static IReadOnlyList<DungeonModuleDefinition> CreateDungeonModules()
        {
            DungeonModuleRow[] rows = DungeonTable.modules ?? Array.Empty<DungeonModuleRow>();
            var modules = new DungeonModuleDefinition[rows.Length];

            for (int moduleIndex = 0; moduleIndex < rows.Length; moduleIndex++)
            {
                DungeonModuleRow moduleRow = rows[moduleIndex];
                // A module with no possibleEncounters is accepted and gets an empty encounter
                // array.
                string[] rawEncounters = moduleRow.possibleEncounters ?? Array.Empty<string>();
                var encounters = new ContentKey[rawEncounters.Length];
                for (int encounterIndex = 0; encounterIndex < rawEncounters.Length; encounterIndex++)
                    encounters[encounterIndex] = ParseOwnedKey(
                        rawEncounters[encounterIndex],
                        "dungeon encounter key");

                modules[moduleIndex] = new DungeonModuleDefinition(
                    ParseOwnedKey(moduleRow.key, "dungeon module key"),
                    ParseEnum<DungeonModuleKind>(moduleRow.kind, "dungeon module kind"),
                    ParseConnectors(moduleRow.connectors),
                    new DungeonModuleBounds(
                        Positive(moduleRow.width, "dungeon module width"),
                        Positive(moduleRow.height, "dungeon module height"),
                        Positive(moduleRow.length, "dungeon module length")),
                    NonNegative(
                        moduleRow.requiredTraversalCapability,
                        "dungeon required traversal capability"),
                    encounters);
            }

            return Array.AsReadOnly(modules);
        }

        /// <summary>
        /// Builds a collapse profile and its events in table order. Event rows are assumed non-null
        /// and well-formed here because ValidateCollapseEvents ran when the dungeon table loaded.
        /// </summary>
        public static CollapseProfileDefinition CreateCollapseProfile(ContentKey profileKey)
        {
            CollapseProfileRow row = FindCollapseProfile(DungeonTable, profileKey);
            CollapseEventRow[] rows = row.events ?? Array.Empty<CollapseEventRow>();
            var events = new CollapseEventDefinition[rows.Length];

            for (int eventIndex = 0; eventIndex < rows.Length; eventIndex++)
            {
                CollapseEventRow eventRow = rows[eventIndex];
                // The checked context covers the int-to-uint casts. Each value has passed
                // NonNegative first, so for example a triggerOffsetTicks of 30 becomes 30u.
                events[eventIndex] = checked(new CollapseEventDefinition(
                    (uint)NonNegative(eventRow.triggerOffsetTicks, "collapse triggerOffsetTicks"),
                    ParseEnum<CollapseEventKind>(eventRow.kind, "collapse event kind"),
                    NonNegative(eventRow.targetNodeIndex, "collapse targetNodeIndex"),
                    eventRow.secondaryNodeIndex,
                    (uint)NonNegative(eventRow.warningDurationTicks, "collapse warningDurationTicks"),
                    (uint)NonNegative(eventRow.damageAmount, "collapse damageAmount")));
            }

            return checked(new CollapseProfileDefinition(
                ParseOwnedKey(row.key, "collapse profile key"),
                (uint)Positive(row.warningDurationTicks, "collapse warningDurationTicks"),
                (uint)Positive(row.escapeCountdownTicks, "collapse escapeCountdownTicks"),
                events));
        }

        /// <summary>
        /// Produces formula templates for one group, resolving each cell's piece key against
        /// packSet. The default source is the cached table; a non-null authoringJson is parsed and
        /// validated in its place, so edited data can be tried without touching the cache. Passing
        /// "*" selects every group. Any other group value that no row uses ends in the "no rows for
        /// group" exception, because validation only admits "core" and "ranged" rows.
        /// </summary>
        public static IReadOnlyList<IsekaiFormulaTemplateDefinition> CreateFormulaTemplates(
            ActiveWorldPackSet packSet,
            EntityId templateOwner,
            string group = "core",
            string authoringJson = null)
        {
            if (packSet == null)
                throw new ArgumentNullException(nameof(packSet));
            // The owner is stamped into every blueprint built below, so an invalid id is rejected
            // before any parsing happens.
            if (!templateOwner.IsValid)
                throw new ArgumentException("Template owner must be valid.", nameof(templateOwner));
            if (string.IsNullOrWhiteSpace(group))
                throw new ArgumentException("Formula template group is required.", nameof(group));

            FormulaTemplateTableDocument document =
                authoringJson == null
                    ? FormulaTemplateTable
                    : JsonUtility.FromJson<FormulaTemplateTableDocument>(authoringJson);
            if (document == null)
                throw new InvalidOperationException("Formula authoring document is missing.");
            // The authoring path depends on this call for the same schema, group, key and
            // blueprint checks that the cached table got when it first loaded.
            ValidateFormulaDocument(document);
            FormulaTemplateRow[] rows = document.templates ?? Array.Empty<FormulaTemplateRow>();
            var selectedRows = new List<FormulaTemplateRow>();
            for (int rowIndex = 0; rowIndex < rows.Length; rowIndex++)
            {
                FormulaTemplateRow row = rows[rowIndex];
                if (row == null)
                    continue;
                // The group comparison is ordinal and case-sensitive, so "Core" does not match
                // rows whose group is "core".
                if (group == "*" || string.Equals(
                    row.group,
                    group,
                    StringComparison.Ordinal))
                    selectedRows.Add(row);
            }

            FormulaTemplateRow[] selectedTemplates = selectedRows.ToArray();
            if (selectedTemplates.Length == 0)
                throw new InvalidOperationException(
                    "Formula template data table contains no rows for group: " + group);

            var templates = new IsekaiFormulaTemplateDefinition[selectedTemplates.Length];
            // These sets repeat the document-wide uniqueness checks for the selected subset.
            // Together with the checks below, they keep each returned template self-consistent
            // even when it comes from authoring input.
            var seenTemplateKeys = new HashSet<ContentKey>();
            var seenBlueprintIds = new HashSet<ulong>();

            for (int index = 0; index < selectedTemplates.Length; index++)
            {
                FormulaTemplateRow row = selectedTemplates[index];
                var templateKey = ParseOwnedKey(row.templateKey, "formula template key");
                if (!seenTemplateKeys.Add(templateKey))
                    throw new InvalidOperationException(
                        $"Formula template data table contains duplicate key: {templateKey.Value}");

                // blueprintId is stored as a decimal string and parsed into a ulong. Non-numeric
                // text, null and zero are all rejected, so "42" passes while "0" and "-1" fail.
                if (!ulong.TryParse(row.blueprintId, out ulong blueprintValue) ||
                    blueprintValue == 0UL)
                    throw new InvalidOperationException(
                        $"Formula template has invalid blueprintId: {row.blueprintId ?? "<null>"}");
                if (!seenBlueprintIds.Add(blueprintValue))
                    throw new InvalidOperationException(
                        $"Formula template data table contains duplicate blueprintId: {blueprintValue}");

                // Only protected templates are allowed, and the flag is also copied into the
                // resulting definition.
                if (!row.isProtected)
                    throw new InvalidOperationException(
                        $"Pack formula templates must remain protected: {templateKey.Value}");

                // Display names need not be in the isekai namespace. The key's raw string becomes
                // the blueprint's display name while the parsed key is kept on the definition.
                ContentKey displayNameKey = ParseRequiredKey(
                    row.displayNameKey,
                    "formula displayNameKey");
                // Cells are validated against packSet here, so a template whose pieces are not
                // registered in the active packs fails at creation time, not later at use.
                AbilityFormulaCell[] cells = MaterializeFormulaCells(row.cells, packSet, templateKey);
                // Revision must be at least 1; a zero or negative revision throws before the
                // blueprint is built.
                uint revision = checked((uint)Positive(row.revision, "formula revision"));

                var blueprint = new AbilityFormulaBlueprint(
                    new AbilityFormulaId(blueprintValue),
                    templateOwner,
                    revision,
                    displayNameKey.Value,
                    cells);

                // Prerequisites are only required to be non-blank and unique within the template.
                // They are not checked against other template keys, and an empty list is allowed.
                string[] rawPrerequisites = row.prerequisites ?? Array.Empty<string>();
                var prerequisites = new ContentKey[rawPrerequisites.Length];
                var seenPrerequisites = new HashSet<ContentKey>();
                for (int prerequisiteIndex = 0;
                     prerequisiteIndex < rawPrerequisites.Length;
                     prerequisiteIndex++)
                {
                    ContentKey prerequisite = ParseRequiredKey(
                        rawPrerequisites[prerequisiteIndex],
                        "formula prerequisite");
                    if (!seenPrerequisites.Add(prerequisite))
                        throw new InvalidOperationException(
                            $"Formula template contains duplicate prerequisite: {prerequisite.Value}");
                    prerequisites[prerequisiteIndex] = prerequisite;
                }

                // The definition pairs the parsed template key with the blueprint built above, so
                // the key and the blueprint id are tied together one-to-one by the duplicate
                // checks.
                templates[index] = new IsekaiFormulaTemplateDefinition(
                    templateKey,
                    displayNameKey,
                    blueprint,
                    row.isProtected,
                    prerequisites);
            }

            return Array.AsReadOnly(templates);
        }

        /// <summary>
        /// Lazy accessor: the first read loads and validates the commission document, and later
        /// reads return the cached instance without validating again.
        /// </summary>
        private static CommissionTableDocument CommissionTable
        {
            get
            {
                if (_commissionTable == null)
                {
                    _commissionTable = Load<CommissionTableDocument>(CommissionResourcePath);
                    // Validation runs after the field is assigned, so an exception here surfaces
                    // from the first property read.
                    ValidateCommissionDocument(_commissionTable);
                }

                return _commissionTable;
            }
        }

        private static FormulaTemplateTableDocument FormulaTemplateTable
        {
            get
            {
                if (_formulaTemplateTable == null)
                {
                    _formulaTemplateTable = Load<FormulaTemplateTableDocument>(FormulaTemplateResourcePath);
                    ValidateFormulaDocument(_formulaTemplateTable);
                }

                return _formulaTemplateTable;
            }
        }

        /// <summary>
        /// Loads a TextAsset and deserializes its text. A missing asset and a null parse result are
        /// reported separately, each with the resource path.
        /// </summary>
        private static T Load<T>(string resourcePath)
            where T : class
        {
            TextAsset asset = Resources.Load<TextAsset>(resourcePath);
            if (asset == null)
                throw new InvalidOperationException(
                    $"Required gameplay data table is missing from Resources: {resourcePath}");

            // JsonUtility leaves fields that are absent from the JSON at their defaults, which is
            // why the callers treat null arrays as empty.
            T document = JsonUtility.FromJson<T>(asset.text);
            if (document == null)
                throw new InvalidOperationException(
                    $"Gameplay data table could not be parsed: {resourcePath}");
            return document;
        }

        /// <summary>
        /// Checks the schema version, the uniqueness of board, commission and objective keys, and
        /// the enum values. It then confirms that every key a board lists names a commission row.
        /// This runs in two passes because all commission keys must be collected before any board
        /// reference can be checked.
        /// </summary>
        private static void ValidateCommissionDocument(CommissionTableDocument document)
        {
            if (document.schemaVersion != SchemaVersion)
                throw new InvalidOperationException(
                    $"Unsupported commission data-table schema version: {document.schemaVersion}");

            var boardKeys = new HashSet<ContentKey>();
            // Board rows are checked for null here, which lets the later reference pass and
            // FindBoard read board.key without guarding.
            CommissionBoardRow[] boardRows = document.boards ?? Array.Empty<CommissionBoardRow>();
            for (int index = 0; index < boardRows.Length; index++)
            {
                var boardRow = boardRows[index] ??
                               throw new InvalidOperationException(
                                   "Commission board data table contains a null row.");
                ContentKey boardKey = ParseOwnedKey(boardRow.key, "board key");
                if (!boardKeys.Add(boardKey))
                    throw new InvalidOperationException(
                        $"Duplicate commission board key: {boardKey.Value}");
            }

            var commissionKeys = new HashSet<ContentKey>();
            // Objective keys share a single set across all commissions, so two different
            // commissions cannot reuse the same objective key.
            var objectiveKeys = new HashSet<ContentKey>();
            foreach (CommissionRow row in document.commissions ?? Array.Empty<CommissionRow>())
            {
                if (row == null)
                    throw new InvalidOperationException(
                        "Commission data table contains a null row.");
                var commissionKey = ParseOwnedKey(row.key, "commission key");
                if (!commissionKeys.Add(commissionKey))
                    throw new InvalidOperationException(
                        $"Duplicate commission key: {commissionKey.Value}");
                // The enum is parsed only to validate it here; the parsed value is thrown away and
                // parsed again later in MaterializeCommission.
                ParseEnum<CommissionCategory>(row.category, "commission category");
                ObjectiveRow[] objectives = row.objectives ?? Array.Empty<ObjectiveRow>();
                if (objectives.Length == 0)
                    throw new InvalidOperationException(
                        $"Commission requires at least one objective: {commissionKey.Value}");
                for (int objectiveIndex = 0; objectiveIndex < objectives.Length; objectiveIndex++)
                {
                    ObjectiveRow objective = objectives[objectiveIndex] ??
                                             throw new InvalidOperationException(
                                                 $"Commission contains a null objective row: {commissionKey.Value}");
                    ContentKey objectiveKey = ParseOwnedKey(objective.key, "objective key");
                    if (!objectiveKeys.Add(objectiveKey))
                        throw new InvalidOperationException(
                            $"Duplicate objective key: {objectiveKey.Value}");
                    ParseEnum<QuestObjectiveKind>(objective.kind, "objective kind");
                    // Only targetCount is checked at load time. The other objective fields, and
                    // the whole reward row, are not validated until MaterializeCommission.
                    Positive(objective.targetCount, "objective targetCount");
                }
            }

            for (int boardIndex = 0; boardIndex < boardRows.Length; boardIndex++)
            {
                CommissionBoardRow board = boardRows[boardIndex];
                string[] rawKeys = board.commissionKeys ?? Array.Empty<string>();
                for (int keyIndex = 0; keyIndex < rawKeys.Length; keyIndex++)
                {
                    var commissionKey = ParseOwnedKey(rawKeys[keyIndex], "board commission key");
                    if (!commissionKeys.Contains(commissionKey))
                        throw new InvalidOperationException(
                            $"Commission board references missing commission row: {commissionKey.Value}");
                }
            }
        }

        /// <summary>
        /// Checks the whole formula document, whichever group is later requested. Because blueprint
        /// ids must be unique table-wide, templates from the core and ranged groups can never share
        /// an id.
        /// </summary>
        private static void ValidateFormulaDocument(FormulaTemplateTableDocument document)
        {
            if (document.schemaVersion != SchemaVersion)
                throw new InvalidOperationException(
                    $"Unsupported formula data-table schema version: {document.schemaVersion}");
            if (document.templates == null || document.templates.Length == 0)
                throw new InvalidOperationException(
                    "Formula template data table is empty.");

            var keys = new HashSet<ContentKey>();
            var blueprintIds = new HashSet<ulong>();
            for (int templateIndex = 0; templateIndex < document.templates.Length; templateIndex++)
            {
                FormulaTemplateRow row = document.templates[templateIndex] ??
                                          throw new InvalidOperationException(
                                              "Formula template data table contains a null row.");
                // Only the literal groups "core" and "ranged" are accepted, compared
                // case-sensitively. The "*" selector is a query option and never a valid row
                // value.
                if (row.group != "core" && row.group != "ranged")
                    throw new InvalidOperationException(
                        $"Formula template has invalid group: {row.group ?? "<null>"}");
                var key = ParseOwnedKey(row.templateKey, "formula template key");
                if (!keys.Add(key))
                    throw new InvalidOperationException(
                        $"Formula template data table contains duplicate key: {key.Value}");
                // Parsing, the zero check and the uniqueness check share one condition, which is
                // why the single message covers both invalid and duplicate ids.
                if (!ulong.TryParse(row.blueprintId, out ulong blueprintValue) ||
                    blueprintValue == 0UL ||
                    !blueprintIds.Add(blueprintValue))
                    throw new InvalidOperationException(
                        $"Formula template has invalid or duplicate blueprintId: {row.blueprintId ?? "<null>"}");
                ParseRequiredKey(row.displayNameKey, "formula displayNameKey");
                if (!row.isProtected)
                    throw new InvalidOperationException(
                        $"Pack formula templates must remain protected: {key.Value}");
                // Cells are only counted here, because resolving pieces needs an
                // ActiveWorldPackSet that is not available at load time.
                if (row.cells == null || row.cells.Length == 0)
                    throw new InvalidOperationException(
                        $"Formula template has no cells: {key.Value}");
            }
        }

        /// <summary>
        /// Validates the dungeon document in stages. Module and profile rows are checked first to
        /// collect their key sets. Dungeons are then checked against those sets, and encounter
        /// lists and collapse events are checked last. The later helpers rely on the null-row
        /// checks made in the earlier loops.
        /// </summary>
        private static void ValidateDungeonDocument(DungeonTableDocument document)
        {
            if (document == null)
                throw new InvalidOperationException("Dungeon data table could not be parsed.");
            if (document.schemaVersion != SchemaVersion)
                throw new InvalidOperationException(
                    $"Unsupported dungeon data-table schema version: {document.schemaVersion}");

            DungeonRow[] dungeons = document.dungeons ?? Array.Empty<DungeonRow>();
            DungeonModuleRow[] modules = document.modules ?? Array.Empty<DungeonModuleRow>();
            CollapseProfileRow[] profiles = document.collapseProfiles ?? Array.Empty<CollapseProfileRow>();
            // Each of the three sections must contain at least one row, so a document with any
            // empty section fails to load.
            if (dungeons.Length == 0)
                throw new InvalidOperationException("Dungeon data table contains no dungeons.");
            if (modules.Length == 0)
                throw new InvalidOperationException("Dungeon data table contains no modules.");
            if (profiles.Length == 0)
                throw new InvalidOperationException("Dungeon data table contains no collapse profiles.");

            var moduleKeys = new HashSet<ContentKey>();
            for (int moduleIndex = 0; moduleIndex < modules.Length; moduleIndex++)
            {
                DungeonModuleRow module = modules[moduleIndex];
                if (module == null)
                    throw new InvalidOperationException("Dungeon module table contains a null row.");
                var key = ParseOwnedKey(module.key, "dungeon module key");
                if (!moduleKeys.Add(key))
                    throw new InvalidOperationException($"Duplicate dungeon module key: {key.Value}");
                ParseEnum<DungeonModuleKind>(module.kind, "dungeon module kind");
                // Run for its exceptions only: no connectors, None, unknown names and repeated
                // directions all fail here.
                ParseConnectors(module.connectors);
                Positive(module.width, "dungeon module width");
                Positive(module.height, "dungeon module height");
                Positive(module.length, "dungeon module length");
                NonNegative(module.requiredTraversalCapability, "dungeon required traversal capability");
            }

            var profileKeys = new HashSet<ContentKey>();
            for (int profileIndex = 0; profileIndex < profiles.Length; profileIndex++)
            {
                CollapseProfileRow profile = profiles[profileIndex] ??
                                             throw new InvalidOperationException(
                                                 "Collapse profile table contains a null row.");
                var key = ParseOwnedKey(profile.key, "collapse profile key");
                if (!profileKeys.Add(key))
                    throw new InvalidOperationException($"Duplicate collapse profile key: {key.Value}");
                Positive(profile.warningDurationTicks, "collapse warningDurationTicks");
                Positive(profile.escapeCountdownTicks, "collapse escapeCountdownTicks");
                if (profile.events == null || profile.events.Length == 0)
                    throw new InvalidOperationException(
                        $"Collapse profile requires events: {key.Value}");
            }

            ValidateDungeonReferences(dungeons, moduleKeys, profileKeys);
            ValidateDungeonModuleReferences(modules);
            // Profile nulls were already rejected above, so ValidateCollapseEvents can read
            // profile.events and profile.key without a guard.
            ValidateCollapseEvents(profiles);
        }

        /// <summary>
        /// Checks each dungeon row's keys, that its collapse profile exists, that its module count
        /// range is consistent, and that its allowed modules are unique and exist in the module
        /// table.
        /// </summary>
        private static void ValidateDungeonReferences(
            DungeonRow[] dungeons,
            HashSet<ContentKey> moduleKeys,
            HashSet<ContentKey> profileKeys)
        {
            var dungeonKeys = new HashSet<ContentKey>();
            for (int dungeonIndex = 0; dungeonIndex < dungeons.Length; dungeonIndex++)
            {
                DungeonRow dungeon = dungeons[dungeonIndex] ??
                                     throw new InvalidOperationException(
                                         "Dungeon table contains a null row.");
                var key = ParseOwnedKey(dungeon.key, "dungeon key");
                if (!dungeonKeys.Add(key))
                    throw new InvalidOperationException($"Duplicate dungeon key: {key.Value}");
                // The landmark and boss keys only need the isekai prefix; they are not resolved
                // against any other table.
                ParseOwnedKey(dungeon.entranceLandmarkKey, "dungeon entrance landmark key");
                ParseOwnedKey(dungeon.bossCreatureKey, "dungeon boss creature key");

                ContentKey profileKey = ParseOwnedKey(
                    dungeon.defaultCollapseProfileKey,
                    "dungeon collapse profile key");
                if (!profileKeys.Contains(profileKey))
                    throw new InvalidOperationException(
                        $"Dungeon references missing collapse profile: {profileKey.Value}");

                int minimumModules = Positive(dungeon.minModules, "dungeon minModules");
                int maximumModules = Positive(dungeon.maxModules, "dungeon maxModules");
                // A range where the two values are equal is accepted: for example minModules 3
                // with maxModules 3 passes, while maxModules 2 with minModules 3 throws.
                if (maximumModules < minimumModules)
                    throw new InvalidOperationException(
                        $"Dungeon maxModules cannot be less than minModules: {key.Value}");

                string[] allowedModules = dungeon.allowedModuleKeys ?? Array.Empty<string>();
                if (allowedModules.Length == 0)
                    throw new InvalidOperationException(
                        $"Dungeon requires allowed modules: {key.Value}");
                // Uniqueness is per dungeon, so several dungeons may list the same module.
                var localModuleKeys = new HashSet<ContentKey>();
                for (int moduleIndex = 0; moduleIndex < allowedModules.Length; moduleIndex++)
                {
                    var moduleKey = ParseOwnedKey(
                        allowedModules[moduleIndex],
                        "dungeon allowed module key");
                    if (!localModuleKeys.Add(moduleKey))
                        throw new InvalidOperationException(
                            $"Dungeon contains duplicate allowed module key: {moduleKey.Value}");
                    if (!moduleKeys.Contains(moduleKey))
                        throw new InvalidOperationException(
                            $"Dungeon references missing module row: {moduleKey.Value}");
                }
            }
        }

        /// <summary>
        /// Rejects a repeated encounter key within a single module. Null modules were already
        /// rejected by the caller, and the encounter keys are not checked against any encounter
        /// table.
        /// </summary>
        private static void ValidateDungeonModuleReferences(DungeonModuleRow[] modules)
        {
            for (int moduleIndex = 0; moduleIndex < modules.Length; moduleIndex++)
            {
                DungeonModuleRow module = modules[moduleIndex];
                var encounters = new HashSet<ContentKey>();
                foreach (string raw in module.possibleEncounters ?? Array.Empty<string>())
                {
                    var key = ParseOwnedKey(raw, "dungeon encounter key");
                    if (!encounters.Add(key))
                        throw new InvalidOperationException(
                            $"Duplicate dungeon encounter key in module {module.key}: {key.Value}");
                }
            }
        }

        /// <summary>
        /// Applies per-kind rules to each event. DebrisWarning needs a positive
        /// warningDurationTicks, DebrisImpact needs a positive damageAmount, and Bridge and
        /// Corridor need a secondaryNodeIndex of 0 or more. Every other kind only gets the general
        /// range checks.
        /// </summary>
        private static void ValidateCollapseEvents(CollapseProfileRow[] profiles)
        {
            for (int profileIndex = 0; profileIndex < profiles.Length; profileIndex++)
            {
                CollapseProfileRow profile = profiles[profileIndex];
                foreach (CollapseEventRow rawEvent in profile.events ?? Array.Empty<CollapseEventRow>())
                {
                    CollapseEventRow row = rawEvent ??
                                           throw new InvalidOperationException(
                                               $"Collapse profile contains a null event: {profile.key}");
                    CollapseEventKind kind = ParseEnum<CollapseEventKind>(row.kind, "collapse event kind");
                    NonNegative(row.triggerOffsetTicks, "collapse triggerOffsetTicks");
                    NonNegative(row.targetNodeIndex, "collapse targetNodeIndex");
                    // -1 is the only negative secondary index accepted, and it appears to stand
                    // for "no secondary node" on kinds that do not need one.
                    if (row.secondaryNodeIndex < -1)
                        throw new InvalidOperationException(
                            "collapse secondaryNodeIndex cannot be less than -1.");
                    NonNegative(row.warningDurationTicks, "collapse warningDurationTicks");
                    NonNegative(row.damageAmount, "collapse damageAmount");
                    if (kind == CollapseEventKind.DebrisWarning && row.warningDurationTicks <= 0)
                        throw new InvalidOperationException(
                            $"DebrisWarning requires warningDurationTicks: {profile.key}");
                    if (kind == CollapseEventKind.DebrisImpact && row.damageAmount <= 0)
                        throw new InvalidOperationException(
                            $"DebrisImpact requires damageAmount: {profile.key}");
                    if ((kind == CollapseEventKind.Bridge || kind == CollapseEventKind.Corridor) &&
                        row.secondaryNodeIndex < 0)
                        throw new InvalidOperationException(
                            $"{kind} requires secondaryNodeIndex: {profile.key}");
                }
            }
        }

        /// <summary>
        /// Lazy accessor for the dungeon table, with the same load-once-then-validate pattern as
        /// the other two tables.
        /// </summary>
        private static DungeonTableDocument DungeonTable
        {
            get
            {
                if (_dungeonTable == null)
                {
                    _dungeonTable = Load<DungeonTableDocument>(DungeonResourcePath);
                    ValidateDungeonDocument(_dungeonTable);
                }

                return _dungeonTable;
            }
        }

        /// <summary>
        /// Linear ordinal scan that returns the first row whose raw key string equals the requested
        /// key's Value. Validation guarantees the rows are non-null and the keys unique, so at most
        /// one row can match.
        /// </summary>
        private static DungeonRow FindDungeon(
            DungeonTableDocument document,
            ContentKey dungeonKey)
        {
            DungeonRow[] rows = document.dungeons ?? Array.Empty<DungeonRow>();
            for (int rowIndex = 0; rowIndex < rows.Length; rowIndex++)
            {
                if (string.Equals(rows[rowIndex].key, dungeonKey.Value, StringComparison.Ordinal))
                    return rows[rowIndex];
            }

            throw new InvalidOperationException(
                $"Dungeon row not found: {dungeonKey.Value}");
        }

        /// <summary>
        /// Same scan as FindDungeon, applied to collapse profiles. CreateCollapseProfile accepts
        /// any profile key, not only those referenced by a dungeon.
        /// </summary>
        private static CollapseProfileRow FindCollapseProfile(
            DungeonTableDocument document,
            ContentKey profileKey)
        {
            CollapseProfileRow[] rows = document.collapseProfiles ??
                                        Array.Empty<CollapseProfileRow>();
            for (int rowIndex = 0; rowIndex < rows.Length; rowIndex++)
            {
                if (string.Equals(rows[rowIndex].key, profileKey.Value, StringComparison.Ordinal))
                    return rows[rowIndex];
            }

            throw new InvalidOperationException(
                $"Collapse profile row not found: {profileKey.Value}");
        }

        /// <summary>
        /// Folds the connector names into one flag mask. For example, ["North", "East"] yields
        /// North | East, while ["North", "North"] fails on the second entry because it overlaps the
        /// mask already built.
        /// </summary>
        private static ModuleConnectorDirection ParseConnectors(string[] values)
        {
            string[] rawValues = values ?? Array.Empty<string>();
            if (rawValues.Length == 0)
                throw new InvalidOperationException(
                    "Dungeon module requires at least one connector.");

            ModuleConnectorDirection mask = ModuleConnectorDirection.None;
            for (int index = 0; index < rawValues.Length; index++)
            {
                // Each entry must name a single defined member. A comma-joined combination parses
                // to a value that Enum.IsDefined does not recognize unless that combination is
                // itself declared.
                var connector = ParseEnum<ModuleConnectorDirection>(
                    rawValues[index],
                    "dungeon connector");
                if (connector == ModuleConnectorDirection.None)
                    throw new InvalidOperationException(
                        "Dungeon connector cannot be None.");
                // Any overlap with the bits already collected counts as a duplicate, so a member
                // that shares bits with an earlier entry is also rejected.
                if ((mask & connector) != ModuleConnectorDirection.None)
                    throw new InvalidOperationException(
                        $"Dungeon module contains duplicate connector: {connector}");
                mask |= connector;
            }

            return mask;
        }

        /// <summary>
        /// Linear ordinal lookup over board rows that throws if no row has the requested key.
        /// </summary>
        private static CommissionBoardRow FindBoard(
            CommissionTableDocument document,
            ContentKey boardKey)
        {
            CommissionBoardRow[] rows = document.boards ?? Array.Empty<CommissionBoardRow>();
            for (int rowIndex = 0; rowIndex < rows.Length; rowIndex++)
            {
                if (string.Equals(rows[rowIndex].key, boardKey.Value, StringComparison.Ordinal))
                    return rows[rowIndex];
            }

            throw new InvalidOperationException(
                $"Commission board row not found: {boardKey.Value}");
        }

        /// <summary>
        /// Linear ordinal lookup over commission rows. CreateCommissionBoard and CreateCommission
        /// both use it, so a missing key fails the same way in both.
        /// </summary>
        private static CommissionRow FindCommission(
            CommissionTableDocument document,
            ContentKey commissionKey)
        {
            CommissionRow[] rows = document.commissions ?? Array.Empty<CommissionRow>();
            for (int rowIndex = 0; rowIndex < rows.Length; rowIndex++)
            {
                if (string.Equals(rows[rowIndex].key, commissionKey.Value, StringComparison.Ordinal))
                    return rows[rowIndex];
            }

            throw new InvalidOperationException(
                $"Commission row not found: {commissionKey.Value}");
        }

        /// <summary>
        /// Converts one commission row, including its objectives and reward, into a
        /// CommissionDefinition. The reward row, item rows and most numeric fields are checked here
        /// rather than at load time, so bad reward data only surfaces when that commission is
        /// created.
        /// </summary>
        private static CommissionDefinition MaterializeCommission(CommissionRow row)
        {
            var key = ParseOwnedKey(row.key, "commission key");
            var category = ParseEnum<CommissionCategory>(row.category, "commission category");
            ObjectiveRow[] objectiveRows = row.objectives ?? Array.Empty<ObjectiveRow>();
            var objectives = new QuestObjectiveDefinition[objectiveRows.Length];
            for (int index = 0; index < objectiveRows.Length; index++)
            {
                ObjectiveRow objective = objectiveRows[index];
                objectives[index] = new QuestObjectiveDefinition(
                    ParseOwnedKey(objective.key, "objective key"),
                    ParseEnum<QuestObjectiveKind>(objective.kind, "objective kind"),
                    ParseOptionalKey(objective.targetContentKey),
                    Positive(objective.targetCount, "objective targetCount"),
                    ParseOptionalKey(objective.regionKey),
                    NonNegative(objective.requiredRadius, "objective requiredRadius"),
                    default(VoxelAddress),
                    objective.requiresReservation,
                    checked((uint)NonNegative(
                        objective.timeLimitTicks,
                        "objective timeLimitTicks")));
            }

            // A commission with no reward row is rejected, but a reward with no item rows is
            // allowed and produces an empty item array.
            RewardRow reward = row.reward ??
                               throw new InvalidOperationException(
                                   $"Commission reward row is missing: {key.Value}");
            ItemRewardRow[] itemRows = reward.itemRewards ?? Array.Empty<ItemRewardRow>();
            var items = new CommissionItemReward[itemRows.Length];
            for (int index = 0; index < itemRows.Length; index++)
            {
                ItemRewardRow itemReward = itemRows[index] ??
                                           throw new InvalidOperationException(
                                               $"Commission reward contains a null item row: {key.Value}");
                items[index] = new CommissionItemReward(
                    ParseRequiredKey(itemReward.itemKey, "commission reward itemKey"),
                    Positive(
                        itemReward.amount,
                        "commission reward item amount"));
            }
            var commissionReward = new CommissionReward(
                NonNegative(reward.currencyReward, "commission currencyReward"),
                ParseOptionalKey(reward.reputationFactionKey),
                NonNegative(reward.reputationReward, "commission reputationReward"),
                items);

            return new CommissionDefinition(
                key,
                category,
                ParseRequiredKey(row.displayNameKey, "commission displayNameKey"),
                ParseRequiredKey(row.descriptionKey, "commission descriptionKey"),
                objectives,
                commissionReward,
                NonNegative(row.requiredReputation, "commission requiredReputation"),
                ParseOptionalKey(row.requiredFactionKey),
                checked((uint)NonNegative(row.durationTicks, "commission durationTicks")));
        }

        /// <summary>
        /// Converts cell rows into AbilityFormulaCell values sorted by coordinate. Every piece key
        /// must resolve in packSet to a registered formula piece. x, y and quarterTurns must each
        /// fit in a byte, and a value above 255 throws OverflowException from the checked cast.
        /// </summary>
        private static AbilityFormulaCell[] MaterializeFormulaCells(
            FormulaCellRow[] sourceRows,
            ActiveWorldPackSet packSet,
            ContentKey templateKey)
        {
            FormulaCellRow[] rows = sourceRows ?? Array.Empty<FormulaCellRow>();
            if (rows.Length == 0)
                throw new InvalidOperationException(
                    $"Formula template has no cells: {templateKey.Value}");

            var cells = new AbilityFormulaCell[rows.Length];
            var seenCoordinates = new HashSet<int>();
            for (int index = 0; index < rows.Length; index++)
            {
                FormulaCellRow row = rows[index] ??
                                     throw new InvalidOperationException(
                                         $"Formula template contains a null cell: {templateKey.Value}");
                byte x = checked((byte)NonNegative(row.x, "formula cell x"));
                byte y = checked((byte)NonNegative(row.y, "formula cell y"));
                // Packs the two bytes into a single int so coordinates can be tracked in a
                // HashSet. For example, x=2 and y=3 give (2<<8)|3 = 515, and no other pair
                // produces 515.
                int coordinateKey = (x << 8) | y;
                if (!seenCoordinates.Add(coordinateKey))
                    throw new InvalidOperationException(
                        $"Formula template contains duplicate cell coordinate: {templateKey.Value} ({x},{y})");

                ContentKey pieceKey = ParseRequiredKey(row.pieceKey, "formula pieceKey");
                // Resolve is called before the piece check. Whatever Resolve does with an unknown
                // key, TryGetFormulaPiece must then succeed for the handle, or the row is
                // rejected.
                ContentHandle handle = packSet.Content.Resolve(pieceKey);
                if (!packSet.TryGetFormulaPiece(handle, out _))
                    throw new InvalidOperationException(
                        $"Formula data table references a non-piece key: {pieceKey.Value}");

                cells[index] = new AbilityFormulaCell(
                    new FormulaCoordinate(x, y),
                    handle,
                    checked((byte)NonNegative(row.quarterTurns, "formula quarterTurns")),
                    row.literalValue);
            }

            // Sorting by coordinate makes the cell order independent of row order in the JSON, so
            // reordering rows leaves the blueprint unchanged.
            Array.Sort(cells, (left, right) => left.Coordinate.CompareTo(right.Coordinate));
            return cells;
        }

        /// <summary>
        /// Requires a non-blank key whose raw string starts with "isekai:", compared
        /// case-sensitively. For example "isekai:guild_board" passes, while "Isekai:guild_board"
        /// and "core:sword" throw.
        /// </summary>
        private static ContentKey ParseOwnedKey(string value, string field)
        {
            var key = ParseRequiredKey(value, field);
            // The prefix is tested on the parsed key's Value, so it applies to whatever form
            // ContentKey.Parse stores.
            if (!key.Value.StartsWith("isekai:", StringComparison.Ordinal))
                throw new InvalidOperationException(
                    $"{field} must be owned by the Isekai namespace: {key.Value}");
            return key;
        }

        /// <summary>
        /// Blank and whitespace-only strings are rejected here with the field name in the message.
        /// Other malformed text is left for ContentKey.Parse to handle.
        /// </summary>
        private static ContentKey ParseRequiredKey(string value, string field)
        {
            if (string.IsNullOrWhiteSpace(value))
                throw new InvalidOperationException($"{field} is required.");
            return ContentKey.Parse(value);
        }

        /// <summary>
        /// Null, empty and whitespace-only values all map to default(ContentKey). Anything else
        /// must parse.
        /// </summary>
        private static ContentKey ParseOptionalKey(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? default : ContentKey.Parse(value);
        }

        /// <summary>
        /// Case-sensitive enum parse. Enum.TryParse also accepts numeric strings such as "7", and
        /// the IsDefined check then rejects numbers that match no declared member. A null value
        /// fails TryParse and is reported as "&lt;null&gt;".
        /// </summary>
        private static TEnum ParseEnum<TEnum>(string value, string field)
            where TEnum : struct
        {
            if (!Enum.TryParse(value, false, out TEnum parsed) || !Enum.IsDefined(typeof(TEnum), parsed))
                throw new InvalidOperationException(
                    $"Invalid {field}: {value ?? "<null>"}");
            return parsed;
        }

        /// <summary>
        /// Returns the value unchanged so it can be used inline as a constructor argument; zero
        /// counts as invalid.
        /// </summary>
        private static int Positive(int value, string field)
        {
            if (value <= 0)
                throw new InvalidOperationException($"{field} must be greater than zero.");
            return value;
        }

        /// <summary>
        /// Zero is accepted here, which is what separates this check from Positive.
        /// </summary>
        private static int NonNegative(int value, string field)
        {
            if (value < 0)
                throw new InvalidOperationException($"{field} cannot be negative.");
            return value;
        }

        /// <summary>
        /// Float overload with the same rule. A NaN value compares false against zero and passes
        /// this check.
        /// </summary>
        private static float NonNegative(float value, string field)
        {
            if (value < 0F)
                throw new InvalidOperationException($"{field} cannot be negative.");
            return value;
        }
    }
}
