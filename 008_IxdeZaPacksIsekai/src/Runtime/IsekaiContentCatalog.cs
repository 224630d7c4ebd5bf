/*
 * Defines an immutable formula template record that checks its keys, blueprint, protection flag
 * and prerequisites when it is built, plus a static catalog that produces lists of these
 * templates. Both catalog methods pass the shared TemplateOwner id to
 * IsekaiGameplayDataTables.CreateFormulaTemplates. ReadAuthoring forwards caller-supplied JSON
 * with "*", while CreateTemplates passes no JSON with "core".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Simulation;

namespace IxdeZa.Packs.Isekai.Runtime;

public sealed class IsekaiFormulaTemplateDefinition
{
    public IsekaiFormulaTemplateDefinition(
        ContentKey templateKey,
        ContentKey displayNameKey,
        AbilityFormulaBlueprint blueprint,
        bool isProtected,
        IEnumerable<ContentKey> prerequisites)
    {
        if (!templateKey.IsValid)
        {
            throw new ArgumentException("Template key must be valid.", nameof(templateKey));
        }

        if (!displayNameKey.IsValid)
        {
            throw new ArgumentException("Display-name key must be valid.", nameof(displayNameKey));
        }

        if (blueprint is null)
        {
            throw new ArgumentNullException(nameof(blueprint));
        }

        if (prerequisites is null)
        {
            throw new ArgumentNullException(nameof(prerequisites));
        }

        // A template is protected exactly when its blueprint has no SourceTemplateKey, so passing
        // isProtected true for an attributed blueprint throws.
        if (isProtected != !blueprint.SourceTemplateKey.HasValue)
        {
            throw new ArgumentException("Template protection must match source attribution.", nameof(isProtected));
        }

        // The input sequence is copied once so it is enumerated a single time before validation
        // and sorting.
        var prerequisiteList = new List<ContentKey>();
        foreach (var prerequisite in prerequisites)
        {
            prerequisiteList.Add(prerequisite);
        }

        var sorted = prerequisiteList.ToArray();
        foreach (var prerequisite in sorted)
        {
            if (!prerequisite.IsValid)
            {
                throw new ArgumentException("Template prerequisites must be valid content keys.", nameof(prerequisites));
            }
        }

        // Sorting puts equal keys next to each other so one adjacent pass finds duplicates; for
        // example, [b, a, b] sorts to [a, b, b] and fails at index 2.
        Array.Sort(sorted);
        for (var index = 1; index < sorted.Length; index++)
        {
            if (sorted[index] == sorted[index - 1])
            {
                throw new ArgumentException("Template prerequisites must be unique.", nameof(prerequisites));
            }
        }

        TemplateKey = templateKey;
        DisplayNameKey = displayNameKey;
        Blueprint = blueprint;
        IsProtected = isProtected;
        // Prerequisites are stored in sorted order, not input order, behind a read-only wrapper.
        Prerequisites = Array.AsReadOnly(sorted);
    }

    public ContentKey TemplateKey { get; }

    public ContentKey DisplayNameKey { get; }

    public AbilityFormulaBlueprint Blueprint { get; }

    public bool IsProtected { get; }

    public IReadOnlyList<ContentKey> Prerequisites { get; }
}

public static class IsekaiFormulaCatalog
{
    /// <summary>
    /// This fixed owner id is passed to every template-creation call in this catalog.
    /// </summary>
    public static readonly EntityId TemplateOwner = new(1UL);

    public static IReadOnlyList<IsekaiFormulaTemplateDefinition> ReadAuthoring(string json, ActiveWorldPackSet packSet)
    {
        if (json is null)
        {
            throw new ArgumentNullException(nameof(json));
        }

        // A null json is rejected before delegating.
        return IsekaiGameplayDataTables.CreateFormulaTemplates(packSet, TemplateOwner, "*", json);
    }

    public static IReadOnlyList<IsekaiFormulaTemplateDefinition> CreateTemplates(ActiveWorldPackSet packSet)
    {
        if (packSet is null)
        {
            throw new ArgumentNullException(nameof(packSet));
        }

        // Built-in templates are created with no JSON text.
        return IsekaiGameplayDataTables.CreateFormulaTemplates(packSet, TemplateOwner, "core", null);
    }
}
