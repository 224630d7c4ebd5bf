/*
 * Round-trips a skill style through ToJson and FromJson. Element and motif come back unchanged,
 * and an out-of-range size of 5 comes back clamped to MaxSize, so the key matches the clamped
 * original's. Malformed text gives null instead of throwing.
 */
using IxdeZa.Vfx;
using UnityEngine;
using Xunit;

namespace IxdeZa.Tests.Vfx
{
    public sealed class VfxStyleJsonTests
    {
        [Fact]
        public void AStyleReadsBackFromJsonClampedAndGarbledJsonGivesNull()
        {
            var style = new VfxSkillStyle { element = VfxElement.Frost, motif = VfxMotif.Arrow, customColors = true, primary = new Color(0.2f, 0.4f, 0.6f), size = 5f };

            VfxSkillStyle back = VfxSkillStyle.FromJson(style.ToJson());

            Assert.Equal(VfxElement.Frost, back.element);
            Assert.Equal(VfxMotif.Arrow, back.motif);
            Assert.Equal(VfxSkillStyle.MaxSize, back.size);
            Assert.Equal(style.Clamped().Key(), back.Key());
            Assert.Null(VfxSkillStyle.FromJson("{not json"));
        }
    }
}
