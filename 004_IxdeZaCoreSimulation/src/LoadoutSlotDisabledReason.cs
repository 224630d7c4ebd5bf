/*
 * Reasons a loadout slot is disabled, with None at zero; two names alias FormulaInvalid.
 */
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.Simulation;

public enum LoadoutSlotDisabledReason : byte
{
    None = 0, EquipmentUnequipped, FormulaInvalid,
    InvalidFormula = FormulaInvalid,
    FormulaInvalidForCreature = FormulaInvalid
}
