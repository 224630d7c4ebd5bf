using System;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Simulation;
using IxdeZa.Packs.BuiltIn;
using IxdeZa.Vfx;

namespace IxdeZa.Packs.Isekai
{
    /// <summary>
    /// Derives a skill's vfx style from the formula itself, never from a description
    /// field, which nothing keeps in sync. Element, motif, and flight motion come from
    /// the template and the pieces the cells actually bind. Scale comes from the formula
    /// numbers. Descriptive words in the display name can set the element and the motif.
    /// The same blueprint gives the same style on every peer.
    /// </summary>
    public static class IsekaiSkillVfxStyles
    {
        private static readonly ContentKey EmberBolt = ContentKey.Parse("isekai:formula/template/ember_bolt");
        private static readonly ContentKey HuntersShot = ContentKey.Parse("isekai:formula/template/hunters_shot");
        private static readonly ContentKey GuidedShot = ContentKey.Parse("isekai:formula/template/guided_shot");
        private static readonly ContentKey ScoutFlare = ContentKey.Parse("isekai:formula/template/scout_flare");
        private static readonly ContentKey GentleRain = ContentKey.Parse("isekai:formula/template/gentle_rain");
        private static readonly ContentKey SwordStrike = ContentKey.Parse("isekai:formula/template/sword_strike");
        private static readonly ContentKey HealingLight = ContentKey.Parse("isekai:formula/template/healing_light");

        /// <summary>
        /// Layers three sources, each overriding the one before: bound effect pieces, then the
        /// template, then name words. A null blueprint gets the Arcane projectile default. A null
        /// keyOf skips the cells, so only the template and the name apply.
        /// </summary>
        public static VfxSkillStyle Derive(AbilityFormulaBlueprint blueprint, Func<ContentHandle, ContentKey?> keyOf)
        {
            VfxSkillStyle style = VfxSkillStyle.For(VfxElement.Arcane, VfxMotif.Orb);
            if (blueprint == null)
            {
                return style;
            }

            bool hasSpawn = false;
            bool hasDamage = false;
            bool hasHeal = false;
            bool hasFrost = false;
            bool hasArcaneWard = false;
            bool hasStoneSkin = false;
            bool hasKnockback = false;
            bool hasDomain = false;
            int speed = 0;
            int power = 0;

            if (keyOf != null)
            {
                foreach (AbilityFormulaCell cell in blueprint.Cells)
                {
                    // Pieces whose key cannot be resolved are skipped instead of ending the
                    // derivation.
                    ContentKey? pieceKey = keyOf(cell.Piece);
                    if (!pieceKey.HasValue)
                    {
                        continue;
                    }
                    ContentKey id = pieceKey.Value;
                    if (id == BuiltInWorldPackIds.SpawnProjectilePiece)
                    {
                        hasSpawn = true;
                        // If several cells bind the same piece, the largest literal wins, so cell
                        // order never matters. Speed and power start at 0, so negative literals
                        // never lower them.
                        speed = Math.Max(speed, cell.LiteralValue);
                    }
                    else if (id == BuiltInWorldPackIds.ApplyDamagePiece)
                    {
                        hasDamage = true;
                        power = Math.Max(power, cell.LiteralValue);
                    }
                    else if (id == BuiltInWorldPackIds.ApplyHealPiece)
                    {
                        hasHeal = true;
                    }
                    else if (id == BuiltInWorldPackIds.ApplyFrostBindPiece)
                    {
                        hasFrost = true;
                    }
                    else if (id == BuiltInWorldPackIds.ApplyArcaneWardPiece)
                    {
                        hasArcaneWard = true;
                    }
                    else if (id == BuiltInWorldPackIds.ApplyStoneSkinPiece)
                    {
                        hasStoneSkin = true;
                    }
                    else if (id == BuiltInWorldPackIds.ApplyKnockbackPiece)
                    {
                        hasKnockback = true;
                    }
                    else if (id == BuiltInWorldPackIds.DomainActionPiece)
                    {
                        hasDomain = true;
                    }
                }
            }

            // A formula may bind several effects at once, so this ordering is a
            // deliberate, stable priority.
            if (hasFrost)
            {
                Set(style, VfxElement.Frost, VfxMotif.Orb);
            }
            else if (hasStoneSkin)
            {
                Set(style, VfxElement.Earth, VfxMotif.Orb);
            }
            else if (hasHeal)
            {
                Set(style, VfxElement.Holy, VfxMotif.Orb);
            }
            else if (hasKnockback)
            {
                Set(style, VfxElement.Physical, VfxMotif.Orb);
            }
            else if (hasArcaneWard)
            {
                Set(style, VfxElement.Arcane, VfxMotif.Orb);
            }
            else if (hasDomain)
            {
                Set(style, VfxElement.Lightning, VfxMotif.Orb);
            }

            // Power and speed are the formula's own numbers: a skill composed with a doubled
            // spawn speed reads faster than its template, with no number ever re-stated.
            if (hasDamage)
            {
                // Power 20 gives 0.75 + 20/80 = 1.0, and power 60 or more reaches the 1.5 cap.
                // Power never drops below 0, so size is at least 0.75.
                style.size = Clamp(0.75f + power / 80f, 0.7f, 1.5f);
            }
            if (hasSpawn)
            {
                // Speed 20 gives a trail of 1.0. Below 12 the trail sits at 0.6, and from 28 up it
                // sits at 1.4.
                style.trail = Clamp(speed / 20f, 0.6f, 1.4f);
            }

            // Known templates set their own element and motif.
            ContentKey? templateKey = blueprint.SourceTemplateKey;
            // This runs after the scale step, so a template replaces element, motif and palette
            // but keeps the size and trail taken from the formula numbers.
            if (templateKey.HasValue)
            {
                ContentKey template = templateKey.Value;
                if (template == EmberBolt)
                {
                    Set(style, VfxElement.Fire, VfxMotif.Orb);
                }
                else if (template == HuntersShot)
                {
                    Set(style, VfxElement.Physical, VfxMotif.Arrow);
                }
                else if (template == GuidedShot)
                {
                    Set(style, VfxElement.Arcane, VfxMotif.Arrow);
                }
                else if (template == ScoutFlare)
                {
                    Set(style, VfxElement.Fire, VfxMotif.Spark);
                    // Set does not touch impact, so the flare's upward burst has to be assigned
                    // after it.
                    style.impact = VfxImpactShape.Pillar;
                }
                else if (template == GentleRain)
                {
                    Set(style, VfxElement.Lightning, VfxMotif.Orb);
                }
                else if (template == SwordStrike)
                {
                    Set(style, VfxElement.Physical, VfxMotif.Shard);
                }
                else if (template == HealingLight)
                {
                    Set(style, VfxElement.Holy, VfxMotif.Orb);
                }
            }

            // Descriptive name words: a non-arcane element, or an explicitly arcane word,
            // sets the element; a motif hint sets the motif.
            if (VfxSkillStyle.TryHintFromName(blueprint.DisplayName, out VfxElement nameElement, out VfxMotif? nameMotif))
            {
                // An Arcane hint counts only when the name holds one of these words. A name with
                // only a motif word keeps the element chosen so far.
                bool nameOwnsElement = nameElement != VfxElement.Arcane
                                       || VfxSkillStyle.Tokens(blueprint.DisplayName).Overlaps(new[] { "arcane", "phep", "mana", "rune", "magic", "astral" });
                if (nameOwnsElement)
                {
                    // Passing the current motif changes only the element and palette here. The
                    // motif hint is applied next.
                    Set(style, nameElement, style.motif);
                }
                if (nameMotif.HasValue)
                {
                    style.motif = nameMotif.Value;
                }

                // A shot with no element of its own reads as physical, unless it comes
                // from the guided shot template.
                if (style.motif == VfxMotif.Arrow && style.element == VfxElement.Arcane && !nameOwnsElement
                    && !(templateKey.HasValue && templateKey.Value == GuidedShot))
                {
                    style.element = VfxElement.Physical;
                }
            }

            return style;
        }

        /// <summary>
        /// Element and palette are written together so the primary and secondary colours follow the
        /// element.
        /// </summary>
        private static void Set(VfxSkillStyle style, VfxElement element, VfxMotif motif)
        {
            style.element = element;
            style.motif = motif;
            style.primary = VfxSkillStyle.ElementPrimary(element);
            style.secondary = VfxSkillStyle.ElementSecondary(element);
        }

        private static float Clamp(float v, float min, float max)
        {
            return v < min ? min : (v > max ? max : v);
        }
    }
}
