/*
 * Defines the Isekai formula board pieces and declares each one, with a source hash built from its
 * category, opcode, ports, parameter range and payload. Piece turns up to two optional input types
 * and an optional output type into grid ports: the first input faces west and is required, the
 * second faces north and is optional, and the output faces east. The pieces are returned so the
 * pack definition can list them, and a piece's payload key becomes the only reference its
 * declaration carries.
 */
using System.Collections.Generic;
using IxdeZa.Core.Content;

namespace IxdeZa.Packs.BuiltIn;

public static partial class BuiltInWorldPackFactory
{
    /// <summary>
    /// The formula board pieces of the Isekai pack. Every piece reads its inputs from the west
    /// (and a second one from the north) and hands its result east, so a formula is laid out west
    /// to east; effects end a chain and have no output.
    /// </summary>
    private static AbilityFormulaPieceDefinition[] AddIsekaiFormulaPieces(List<ContentDeclaration> declarations)
    {
        // A piece with no inputs, such as a selector or the scalar constant, only produces a
        // value. Pieces with no output, namely the effects and DomainAction, take a value and
        // produce nothing. Only the constant and the action and effect pieces are given a
        // parameter range; all the others keep the default 0 to 0.
        AbilityFormulaPieceDefinition[] pieces =
        {
            Piece(BuiltInWorldPackIds.SelectCasterPiece, FormulaPieceCategory.Selector, FormulaOpcode.SelectCaster, null, null, FormulaValueType.Entity),
            Piece(BuiltInWorldPackIds.SelectAimedEntityPiece, FormulaPieceCategory.Selector, FormulaOpcode.SelectAimedEntity, null, null, FormulaValueType.Entity),
            Piece(BuiltInWorldPackIds.SelectAimedVoxelPiece, FormulaPieceCategory.Selector, FormulaOpcode.SelectAimedVoxel, null, null, FormulaValueType.Voxel),
            Piece(BuiltInWorldPackIds.ConstantScalarPiece, FormulaPieceCategory.Constant, FormulaOpcode.ConstantScalar, null, null, FormulaValueType.ScalarFixed, 1, 100),
            Piece(BuiltInWorldPackIds.EntityPositionPiece, FormulaPieceCategory.Operator, FormulaOpcode.EntityPosition, FormulaValueType.Entity, null, FormulaValueType.VectorFixed),
            Piece(BuiltInWorldPackIds.VectorSubtractPiece, FormulaPieceCategory.Operator, FormulaOpcode.VectorSubtract, FormulaValueType.VectorFixed, FormulaValueType.VectorFixed, FormulaValueType.VectorFixed),
            Piece(BuiltInWorldPackIds.VectorNormalizePiece, FormulaPieceCategory.Operator, FormulaOpcode.VectorNormalize, FormulaValueType.VectorFixed, null, FormulaValueType.VectorFixed),
            Piece(BuiltInWorldPackIds.ScalarMultiplyPiece, FormulaPieceCategory.Operator, FormulaOpcode.ScalarMultiply, FormulaValueType.ScalarFixed, FormulaValueType.ScalarFixed, FormulaValueType.ScalarFixed),
            Piece(BuiltInWorldPackIds.IsHostilePiece, FormulaPieceCategory.Condition, FormulaOpcode.IsHostile, FormulaValueType.Entity, null, FormulaValueType.Boolean),
            Piece(BuiltInWorldPackIds.IsAlivePiece, FormulaPieceCategory.Condition, FormulaOpcode.IsAlive, FormulaValueType.Entity, null, FormulaValueType.Boolean),
            Piece(BuiltInWorldPackIds.HasLineOfSightPiece, FormulaPieceCategory.Condition, FormulaOpcode.HasLineOfSight, FormulaValueType.Entity, null, FormulaValueType.Boolean),
            Piece(BuiltInWorldPackIds.SpawnProjectilePiece, FormulaPieceCategory.Action, FormulaOpcode.SpawnProjectile, FormulaValueType.Entity, FormulaValueType.VectorFixed, FormulaValueType.Entity, 1, 64),
            Piece(BuiltInWorldPackIds.QueryAreaPiece, FormulaPieceCategory.Action, FormulaOpcode.QueryArea, FormulaValueType.Entity, null, FormulaValueType.EntitySet, 1, 16),
            Piece(BuiltInWorldPackIds.DomainActionPiece, FormulaPieceCategory.Action, FormulaOpcode.DomainAction, FormulaValueType.Voxel, null, null, 1, 1,
                BuiltInWorldPackIds.GentleRainCropCareAction),
            Piece(BuiltInWorldPackIds.ApplyDamagePiece, FormulaPieceCategory.Effect, FormulaOpcode.ApplyDamage, FormulaValueType.Entity, null, null, 1, 50, BuiltInWorldPackIds.Health),
            Piece(BuiltInWorldPackIds.ApplyHealPiece, FormulaPieceCategory.Effect, FormulaOpcode.ApplyHeal, FormulaValueType.Entity, null, null, 1, 50, BuiltInWorldPackIds.Health),
            Piece(BuiltInWorldPackIds.ApplyFrostBindPiece, FormulaPieceCategory.Effect, FormulaOpcode.ApplyStatus, FormulaValueType.Entity, null, null, 1, 10, BuiltInWorldPackIds.FrostBindStatus),
            Piece(BuiltInWorldPackIds.ApplyArcaneWardPiece, FormulaPieceCategory.Effect, FormulaOpcode.ApplyStatus, FormulaValueType.Entity, null, null, 1, 10, BuiltInWorldPackIds.ArcaneWardStatus),
            Piece(BuiltInWorldPackIds.ApplyStoneSkinPiece, FormulaPieceCategory.Effect, FormulaOpcode.ApplyStatus, FormulaValueType.Entity, null, null, 1, 10, BuiltInWorldPackIds.StoneSkinStatus),
            Piece(BuiltInWorldPackIds.ApplyKnockbackPiece, FormulaPieceCategory.Effect, FormulaOpcode.ApplyKnockback, FormulaValueType.Entity, null, null, 1, 10),
        };
        // Ports are recorded in the order Piece adds them (west, north, east). The piece's
        // descriptor therefore depends on that order as well as on the port types.
        foreach (AbilityFormulaPieceDefinition piece in pieces)
        {
            List<string> ports = new();
            // Each port is written as Direction:ValueType:IsInput:IsRequired. For example,
            // ScalarMultiply gives West:ScalarFixed:True:True, North:ScalarFixed:True:False and
            // East:ScalarFixed:False:False.
            foreach (FormulaPortDefinition port in piece.Ports) ports.Add(port.Direction + ":" + port.ValueType + ":" + port.IsInput + ":" + port.IsRequired);
            // A null EffectPayloadKey concatenates as an empty string, so pieces without a payload
            // end their descriptor with a trailing "|".
            string descriptor = piece.Key.Value + "|" + piece.Category + "|" + piece.Opcode + "|" + string.Join(",", ports) + "|" +
                piece.ParameterMinimum + "|" + piece.ParameterMaximum + "|" + piece.EffectPayloadKey;
            // The two constructor calls differ only in that a piece with a payload (a health stat,
            // a status or a crop care action) also references that key.
            declarations.Add(piece.EffectPayloadKey.HasValue
                ? new ContentDeclaration(piece.Key, ContentKind.AbilityFormulaPiece, 1, SourceHash(descriptor), piece.EffectPayloadKey.Value)
                : new ContentDeclaration(piece.Key, ContentKind.AbilityFormulaPiece, 1, SourceHash(descriptor)));
        }
        return pieces;
    }

    /// <summary>
    /// Input ports are always marked as inputs. Only the west port is required, and the east output
    /// is never marked required. A null type leaves that side of the piece without a port.
    /// </summary>
    private static AbilityFormulaPieceDefinition Piece(ContentKey key, FormulaPieceCategory category, FormulaOpcode opcode,
        FormulaValueType? input, FormulaValueType? secondInput, FormulaValueType? output, int parameterMinimum = 0, int parameterMaximum = 0,
        ContentKey? payload = null)
    {
        List<FormulaPortDefinition> ports = new();
        if (input.HasValue) ports.Add(new FormulaPortDefinition(FormulaDirection.West, input.Value, true, true));
        if (secondInput.HasValue) ports.Add(new FormulaPortDefinition(FormulaDirection.North, secondInput.Value, true, false));
        if (output.HasValue) ports.Add(new FormulaPortDefinition(FormulaDirection.East, output.Value, false, false));
        // Every piece gets an empty key array here. The only key a piece's declaration names comes
        // from its payload.
        return new AbilityFormulaPieceDefinition(key, category, opcode, ports, parameterMinimum, parameterMaximum, new ContentKey[0], payload);
    }
}
