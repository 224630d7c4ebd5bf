/*
 * Pairs one actor's entity ID with its appearance DNA and refuses construction unless both report
 * themselves valid, so every stored record has passed those checks.
 */
using System;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.Persistence
{
    /// <summary>
    /// The saved look of one actor.
    /// </summary>
    public sealed class CharacterAppearanceSaveState
    {
        public CharacterAppearanceSaveState(EntityId actor, CharacterDna dna)
        {
            if (!actor.IsValid) throw new ArgumentException("A valid actor is required.", nameof(actor));
            if (!dna.IsValid) throw new ArgumentException("A valid DNA is required.", nameof(dna));
            Actor = actor;
            Dna = dna;
        }

        public EntityId Actor { get; }
        public CharacterDna Dna { get; }
    }
}
