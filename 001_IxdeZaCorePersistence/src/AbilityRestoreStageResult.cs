/*
 * Bundles the ability authority, formula authority and loadout store into one read-only result
 * whose constructor rejects null for each.
 */
using System;
using IxdeZa.Core.Simulation;

namespace IxdeZa.Core.Persistence;

public sealed class AbilityRestoreStageResult
{
	/// <summary>
	/// Internal, so only code in this assembly can create a result.
	/// </summary>
	internal AbilityRestoreStageResult(AbilityAuthority abilityAuthority, AbilityFormulaAuthority formulaAuthority, AbilityLoadoutStore loadoutStore)
	{
		AbilityAuthority = abilityAuthority ?? throw new ArgumentNullException("abilityAuthority");
		FormulaAuthority = formulaAuthority ?? throw new ArgumentNullException("formulaAuthority");
		LoadoutStore = loadoutStore ?? throw new ArgumentNullException("loadoutStore");
	}

	public AbilityAuthority AbilityAuthority { get; }

	public AbilityFormulaAuthority FormulaAuthority { get; }

	public AbilityLoadoutStore LoadoutStore { get; }
}
