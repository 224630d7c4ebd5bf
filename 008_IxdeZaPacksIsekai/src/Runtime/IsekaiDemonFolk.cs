/*
 * Builds a demon NPC from a 32-bit seed, with the same seed always giving the same Folk. Roll
 * scrambles the seed through Mix and reads separate bit ranges of the hash to pick sex, look, a
 * two-part name and a Temper. It then attaches that temper's greetings. Title and Label turn a
 * rolled Folk into display text, and no state is kept between calls.
 */
using IxdeZa.Core.Content;

namespace IxdeZa.Packs.Isekai.Runtime
{
    public static class IsekaiDemonFolk
    {
        /// <summary>
        /// Male is used when hash bit 0 is clear and FemaleLooks when it is set, and each is
        /// indexed by (hash &gt;&gt; 1) modulo its length.
        /// </summary>
        private static readonly ContentKey[] Male =
        {
            IsekaiFigures.DemonWandererA, IsekaiFigures.DemonWandererB
        };

        private static readonly ContentKey[] FemaleLooks =
        {
            IsekaiFigures.DemonWandererC, IsekaiFigures.DemonWandererD
        };

        /// <summary>
        /// Family is shared by both sexes, while the given-name table depends on sex. Resizing any
        /// table changes the names that existing seeds produce.
        /// </summary>
        private static readonly string[] Family = { "Hắc", "Huyết", "Dạ", "Ám", "U", "Tà", "Diêm", "Mặc" };
        private static readonly string[] MaleGiven = { "Lân", "Sát", "Hồn", "Kiêu", "Phong", "Viêm", "Cuồng", "Tịch" };
        private static readonly string[] FemaleGiven = { "Cơ", "Mị", "Nguyệt", "Lam", "Vân", "Diệp", "Tuyết", "Yên" };

        public enum Temper
        {
            Trader = 0,
            Scholar = 1,
            Warden = 2
        }

        public sealed class Folk
        {
            public ContentKey Character;
            public bool Female;
            public string Name;
            public Temper Temper;
            public string[] Greetings;
        }

        public static Folk Roll(uint seed)
        {
            // Mix maps 0 to 0, so without the XOR a seed of 0 would give a hash of 0. With it,
            // seed 0 reaches Mix as the constant.
            uint hash = Mix(unchecked(seed ^ 0xD3A10F0Bu));
            bool female = (hash & 1u) != 0u;
            ContentKey[] looks = female ? FemaleLooks : Male;
            ContentKey the = looks[(hash >> 1) % (uint)looks.Length];
            string[] givens = female ? FemaleGiven : MaleGiven;
            // Each pick reads a different shift of one hash: bit 0 for sex, from bit 1 for look,
            // from bit 3 for family, from bit 7 for given name and from bit 11 for temper. For
            // example, family (hash >> 3) % 8 uses only bits 3 to 5.
            string name = Family[(hash >> 3) % (uint)Family.Length] + " " + givens[(hash >> 7) % (uint)givens.Length];
            // (hash >> 11) % 3 is always 0 to 2, so the cast yields Trader, Scholar or Warden.
            Temper temper = (Temper)((hash >> 11) % 3u);
            return new Folk { Character = the, Female = female, Name = name, Temper = temper, Greetings = GreetingsOf(temper) };
        }

        private static string[] GreetingsOf(Temper temper)
        {
            // Warden reaches the default branch, as would any other Temper value.
            switch (temper)
            {
                case Temper.Trader:
                    return new[] { "Vực tinh đẹp không? Ta mà bán thì đắt lắm đó.", "Ở Vực Ma, ai cũng có giá." };
                case Temper.Scholar:
                    return new[] { "Ta vẫn còn chỗ trong sử cho tên ngài.", "Ngai này đã khóc một nghìn năm." };
                default:
                    return new[] { "Đứng thẳng lên, ngài là vua kia mà.", "Ngai không nhận kẻ yếu bóng vía." };
            }
        }

        /// <summary>
        /// Indexed by (int)Temper, so the order must stay Trader, Scholar, Warden.
        /// </summary>
        private static readonly string[] Titles = { "con buôn Vực Ma", "kẻ chép sử", "lính gác ngai" };

        public static string Title(Folk folk)
        {
            return Titles[(int)folk.Temper];
        }

        public static string Label(Folk folk)
        {
            return folk.Name + " · " + Title(folk);
        }

        /// <summary>
        /// Integer finalizer: alternating xor-shifts and odd-constant multiplications spread every
        /// input bit across the output. The multiplications wrap modulo 2^32 in the default
        /// unchecked context.
        /// </summary>
        private static uint Mix(uint h)
        {
            h ^= h >> 16;
            h *= 0x7FEB352Du;
            h ^= h >> 15;
            h *= 0x846CA68Bu;
            h ^= h >> 16;
            return h;
        }

    }
}
