using System;
using IxdeZa.Core.Content;

namespace IxdeZa.Packs.Isekai.Runtime
{
    /// <summary>
    /// A pool of kin together with what a person of it wears and how the cap sits on
    /// them.
    /// </summary>
    public sealed class IsekaiPersonKind
    {
        public IsekaiPersonKind(
            string name,
            string key,
            string role,
            CharacterGenePool pool,
            string[] femaleOutfits,
            string[] maleOutfits,
            string[] dyes,
            int hatPermille,
            string femaleHat,
            string maleHat,
            bool anyShoe,
            bool festival)
        {
            Name = name;
            // A malformed key fails here, when the kind is built, not later at lookup.
            Key = ContentKey.Parse(key);
            // A null role becomes empty, which RoleOf treats as having no named role.
            Role = role ?? string.Empty;
            Pool = pool ?? throw new ArgumentNullException(nameof(pool));
            // The arrays are stored as given, so changes made through the caller's references show
            // through.
            FemaleOutfits = femaleOutfits;
            MaleOutfits = maleOutfits;
            Dyes = dyes;
            // This is compared against a roll below 1000. A value of 1000 or more caps everyone
            // eligible, and 0 caps no one.
            HatPermille = hatPermille;
            FemaleHat = femaleHat;
            MaleHat = maleHat;
            AnyShoe = anyShoe;
            Festival = festival;
        }

        public string Name { get; }
        public ContentKey Key { get; }

        /// <summary>
        /// The job the pack's roles know this kind by, or empty.
        /// </summary>
        public string Role { get; }
        public CharacterGenePool Pool { get; }

        public string[] FemaleOutfits { get; }
        public string[] MaleOutfits { get; }

        /// <summary>
        /// The dyes a kind's people are drawn in.
        /// </summary>
        public string[] Dyes { get; }

        /// <summary>
        /// Permille of a kind that wears a cap; zero where a kind's people wear
        /// none.
        /// </summary>
        public int HatPermille { get; }
        public string FemaleHat { get; }
        public string MaleHat { get; }

        /// <summary>Whether a kind's people roll any shoe, not only the first.</summary>
        public bool AnyShoe { get; }

        /// <summary>Whether a kind's people have a festival dress and sash for it.</summary>
        public bool Festival { get; }
    }
}
