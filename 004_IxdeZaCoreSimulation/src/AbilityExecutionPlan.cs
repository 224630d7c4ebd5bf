/*
 * Bundles what one ability use needs (invocation identity, targeting, costs, compiled operations,
 * cast and cooldown) into one object whose properties are all get-only. FromAuthored builds it
 * from a content-authored ability with no operations. FromFormula builds it from a compiled
 * formula and carries its operations over.
 */
using System;
using System.Collections.Generic;
using IxdeZa.Core.Content;

namespace IxdeZa.Core.Simulation;

public sealed class AbilityExecutionPlan
{
    public AbilityExecutionPlan(
        AbilityInvocation invocation,
        AbilityTargetingDefinition targeting,
        IEnumerable<ResolvedAbilityCostDefinition> costs,
        IEnumerable<CompiledFormulaOperation> operations,
        AbilityCastDefinition cast,
        AbilityCooldownDefinition cooldown)
    {
        Invocation = invocation;
        // Targeting, Cast and Cooldown reject null at construction, so readers of a plan can use
        // them without checks; Invocation is stored as given.
        Targeting = targeting ?? throw new ArgumentNullException(nameof(targeting));
        // Both sequences pass through AbilityRuntimeState.CopyToArray and are exposed only through
        // read-only wrappers.
        Costs = Array.AsReadOnly(AbilityRuntimeState.CopyToArray(costs));
        Operations = Array.AsReadOnly(AbilityRuntimeState.CopyToArray(operations));
        Cast = cast ?? throw new ArgumentNullException(nameof(cast));
        Cooldown = cooldown ?? throw new ArgumentNullException(nameof(cooldown));
    }

    public AbilityInvocation Invocation { get; }
    public AbilityTargetingDefinition Targeting { get; }
    public IReadOnlyList<ResolvedAbilityCostDefinition> Costs { get; }
    public IReadOnlyList<CompiledFormulaOperation> Operations { get; }
    public AbilityCastDefinition Cast { get; }
    public AbilityCooldownDefinition Cooldown { get; }

    public static AbilityExecutionPlan FromAuthored(ResolvedAbilityDefinition ability)
    {
        if (ability is null)
        {
            throw new ArgumentNullException(nameof(ability));
        }
        return new AbilityExecutionPlan(
            AbilityInvocation.Authored(ability.Handle),
            ability.Targeting,
            ability.Costs,
            Array.Empty<CompiledFormulaOperation>(),
            ability.Cast,
            ability.Cooldown);
    }

    public static AbilityExecutionPlan FromFormula(CompiledAbilityFormula formula)
    {
        if (formula is null)
        {
            throw new ArgumentNullException(nameof(formula));
        }
        return new AbilityExecutionPlan(
            AbilityInvocation.Formula(formula.Id, formula.SourceRevision),
            formula.Targeting,
            formula.Costs,
            formula.Operations,
            formula.Cast,
            formula.Cooldown);
    }
}
