using System.Collections.Generic;
using IxdeZa.Core.Content;

namespace IxdeZa.Packs.Isekai.Runtime
{
    /// <summary>Những người có tên trong các làng và trấn của hai thế giới.
    /// Mỗi người là một mã nhân vật (CharacterDna) lăn từ seed của họ,
    /// kèm thế giới họ sống và tên gọi</summary>
    public static class IsekaiTownsfolk
    {
        public enum Region
        {
            BenGioi,        // Bến Giới: thế giới nhà
            ThuongKhung,    // vương quốc trên mây
        }

        public sealed class Person
        {
            public Person(Region region, ulong seed, string calledVi)
            {
                Region = region;
                Seed = seed;
                Called = calledVi;
                // The kind depends on the region and Roll takes both the kind and the seed. Seeds
                // 1, 2 and 4 appear in both regions, so a person is told apart by region and seed
                // together, not by seed alone.
                Kind = region == Region.BenGioi ? IsekaiPeople.BenGioiPerson : IsekaiPeople.ThuongKhungPerson;
                Dna = IsekaiPeople.Roll(Kind, seed);
            }

            public Region Region { get; }
            public ulong Seed { get; }
            public string Called { get; }
            public ContentKey Kind { get; }
            public CharacterDna Dna { get; }
            public bool Female { get { return Dna.Sex == CharacterSex.Female; } }
        }

        /// <summary>Giờ hội: từ 17 giờ 30 tới trước 22 giờ</summary>
        public static bool IsFestivalHour(float hour)
        {
            // Hours are fractional, so 17.5 means 17:30. The 22 end is excluded, so 22.0 is
            // outside the festival.
            return hour >= 17.5f && hour < 22f;
        }

        /// <summary>Đặt mã nhân vật của một người vào chỗ đứng, mặc đồ lễ khi có hội</summary>
        public static IxdeZa.Core.Content.WorldFigurePlacement Dress(
            IsekaiTownsfolk.Person person, bool festival, IxdeZa.Core.Content.WorldFigurePlacement placement)
        {
            // When there is no festival, the outfit is set to the default key. Any outfit already
            // on the placement is therefore replaced in both cases, never kept.
            return placement.WithDna(person.Dna)
                .WithLoadout(festival
                    ? placement.Loadout.WithOutfit(IsekaiPeople.FestivalOutfit)
                    : placement.Loadout.WithOutfit(default(IxdeZa.Core.Content.ContentKey)));
        }

        /// <summary>Người trong một thế giới</summary>
        public static System.Collections.Generic.IEnumerable<Person> Of(Region region)
        {
            foreach (var person in All)
                if (person.Region == region) yield return person;
        }

        /// <summary>
        /// Of yields people in this list's order, filtered lazily on each enumeration.
        /// </summary>
        public static IReadOnlyList<Person> All { get; } = new Person[]
        {
            new Person(Region.BenGioi, 3, "Anh Bảy"),
            new Person(Region.BenGioi, 4, "Chú Hai Lúa"),
            new Person(Region.BenGioi, 5, "Anh Tí"),
            new Person(Region.BenGioi, 2, "Bác Sáu"),
            new Person(Region.BenGioi, 1, "Chị Út"),
            new Person(Region.BenGioi, 42, "Bà Chín"),
            new Person(Region.ThuongKhung, 1, "Công tử Vân"),
            new Person(Region.ThuongKhung, 9, "Cô Hạ"),
            new Person(Region.ThuongKhung, 10, "Cô Thu"),
            new Person(Region.ThuongKhung, 2, "Kiếm sĩ Phong"),
            new Person(Region.ThuongKhung, 17, "Tiểu thư Ánh"),
            new Person(Region.ThuongKhung, 4, "Thư sinh Lâm"),
        };
    }
}
