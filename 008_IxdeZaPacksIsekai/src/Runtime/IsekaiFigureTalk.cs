/*
 * Builds a dialogue profile for a placed world figure and picks lines from it. The profile holds a
 * title, a service kind, chat lines and lore lines. For checks three things in turn and takes the
 * first that matches: keywords in the placement's name (through ByName), then a few fixed story
 * characters, then the role that IsekaiPeople reports for the character. If none matches, it falls
 * back to a generic passer-by. Opening, Chat and CraftLine each choose one line by taking the
 * caller's turn counter modulo the length of a pool. Bearing turns a horizontal offset into one of
 * eight compass words.
 */
namespace IxdeZa.Packs.Isekai.Runtime
{
    #region Usings
    using System;
    using System.Collections.Generic;
    using IxdeZa.Core.Content;

    #endregion

    public static class IsekaiFigureTalk
    {
        #region Static Methods

        /// <summary>
        /// Maps a service kind to its menu label. None and any value not listed return null, so
        /// callers must treat null as "no service to offer".
        /// </summary>
        public static string LabelOf(IsekaiFigureService service)
        {
            return service switch
            {
                IsekaiFigureService.Lodging => "Thuê chỗ nghỉ",
                IsekaiFigureService.Healing => "Nhờ chữa thương",
                IsekaiFigureService.Meal => "Xin bữa ăn",
                IsekaiFigureService.Trade => "Mua bán",
                IsekaiFigureService.Craft => "Hỏi về nghề",
                IsekaiFigureService.Directions => "Hỏi đường",
                IsekaiFigureService.Lore => "Nghe chuyện xưa",
                _ => null,
            };
        }

        #endregion

        #region Static Methods

        /// <summary>
        /// The order of checks decides the result. A name keyword beats the character key, so a
        /// King placement whose name contains "quán trọ" still becomes an innkeeper. A null Name
        /// becomes the empty string, which contains none of the keywords, so ByName returns null
        /// and the character checks run.
        /// </summary>
        public static Profile For(WorldFigurePlacement placement)
        {
            if (placement == null) throw new ArgumentNullException(nameof(placement));
            var named = ByName(placement.Name ?? string.Empty);
            if (named != null) return named;
            var character = placement.Character;
            // The fixed story characters are checked against the character key itself, before any
            // role lookup, so their profiles never depend on what IsekaiPeople returns.
            if (character == IsekaiFigures.King)
                return new Profile("Quốc vương", IsekaiFigureService.Lore, KingChat, Lore);
            if (character == IsekaiFigures.Princess)
                return new Profile("Công chúa", IsekaiFigureService.Directions, PrincessChat, Array.Empty<string>());
            if (character == IsekaiFigures.Herald)
                return new Profile("Quan truyền lệnh", IsekaiFigureService.Directions, HeraldChat, Array.Empty<string>());
            if (character == IsekaiFigures.AbyssSteward)
                return new Profile("Quản gia", IsekaiFigureService.Lore, StewardChat, StewardLore);
            // person may be null; the branches below test for that before reading Role.
            IsekaiPersonKind person = IsekaiPeople.KindOf(character);
            ContentKey role = IsekaiPeople.RoleOf(character);
            if (role == IsekaiFigures.Smith)
                return new Profile("Thợ rèn", IsekaiFigureService.Craft, SmithChat, Array.Empty<string>());
            if (role == IsekaiFigures.Merchant)
                return new Profile("Thương nhân", IsekaiFigureService.Trade, MerchantChat, Array.Empty<string>());
            if (role == IsekaiFigures.Herbalist)
                return new Profile("Thầy thuốc", IsekaiFigureService.Healing, HerbChat, Array.Empty<string>());
            if (role == IsekaiFigures.Watchman)
                return new Profile("Lính gác", IsekaiFigureService.Directions, GuardChat, Array.Empty<string>());
            if (role == IsekaiFigures.Elder)
                return new Profile("Bô lão", IsekaiFigureService.Lore, ElderChat, Lore);
            if (role == IsekaiFigures.Child)
                return new Profile("Trẻ con", IsekaiFigureService.None, ChildChat, Array.Empty<string>());
            // Both farmer role keys share one profile and one chat pool.
            if (role == IsekaiFigures.Farmer || role == IsekaiFigures.FarmerWoman)
                return new Profile("Nông dân", IsekaiFigureService.None, FarmerChat, Array.Empty<string>());
            if (role == IsekaiFigures.Maiden)
                return new Profile("Thôn nữ", IsekaiFigureService.None, MaidenChat, Array.Empty<string>());
            // This is reached only when no role key above matched. It falls back to the free-form
            // Role string on the person kind.
            if (person != null && person.Role == "worker")
                return new Profile("Thợ", IsekaiFigureService.Craft, WorkerChat, Array.Empty<string>());
            // Both fallbacks offer no service and use FolkChat. An empty Role gives the resident
            // title; a null person or any other unmatched Role gives the passer-by title.
            return new Profile(person != null && person.Role.Length == 0 ? "Người dân" : "Người qua đường", IsekaiFigureService.None, FolkChat, Array.Empty<string>());
        }

        #endregion

        #region Static Methods

        /// <summary>
        /// Placement-specific greetings replace the profile's chat entirely whenever the array has
        /// at least one entry. Negative turns are folded with Math.Abs, so turn 5 and turn -5 both
        /// give index 2 from a three-line pool. Every Chat array defined here has two or three
        /// lines, so profiles from For never make the modulo divide by zero.
        /// </summary>
        public static string Opening(WorldFigurePlacement placement, Profile profile, int turn)
        {
            var greetings = placement.Greetings;
            if (greetings != null && greetings.Length > 0) return greetings[Math.Abs(turn) % greetings.Length];
            return profile.Chat[Math.Abs(turn) % profile.Chat.Length];
        }

        /// <summary>
        /// Builds a new list so the shared static arrays are never altered. Greetings go first,
        /// then the profile chat. With 2 greetings and 3 chat lines, turn 6 gives index 6 % 5 = 1,
        /// the second greeting. Unlike Opening, an empty greetings array just adds nothing.
        /// </summary>
        public static string Chat(WorldFigurePlacement placement, Profile profile, int turn)
        {
            var pool = new List<string>(profile.Chat);
            if (placement.Greetings != null) pool.InsertRange(0, placement.Greetings);
            return pool[Math.Abs(turn) % pool.Count];
        }

        #endregion

        #region Static Methods

        /// <summary>
        /// Chooses the pool by exact Title text, so these strings must match the titles assigned in
        /// For and ByName. Carpenter uses CarpenterCraft. Both cloth-seller titles use ClothCraft.
        /// Miner, mine foreman and the generic worker title use MinerCraft. Every other title, the
        /// smith included, uses SmithCraft.
        /// </summary>
        public static string CraftLine(Profile profile, int turn)
        {
            var pool = profile.Title == "Thợ mộc" ? CarpenterCraft : profile.Title == "Người bán vải"
                || profile.Title == "Người bán hàng xén" ? ClothCraft : profile.Title == "Thợ mỏ"
                || profile.Title == "Đốc công mỏ" || profile.Title == "Thợ" ? MinerCraft : SmithCraft;
            return pool[Math.Abs(turn) % pool.Length];
        }

        /// <summary>
        /// Atan2(dx, dz) measures the angle clockwise from +Z toward +X, which matches compass
        /// order. For example, dx = 1 and dz = 1 give 45°, and dx = 0 and dz = -1 give 180°. A zero
        /// offset gives Atan2(0, 0) = 0, so it reads as north.
        /// </summary>
        public static string Bearing(float dx, float dz)
        {
            // Player simulation convention: north = +Z, east = +X.
            double degrees = Math.Atan2(dx, dz) * 180.0 / Math.PI;
            // Shifts the (-180, 180] range from Atan2 into [0, 360), so the index below is never
            // negative.
            if (degrees < 0d) degrees += 360d;
            // The eight words run clockwise from north in 45° steps, matching the index computed
            // below.
            string[] names =
            {
                "bắc", "đông bắc", "đông", "đông nam",
                "nam", "tây nam", "tây", "tây bắc",
            };
            // Rounding centres a 45° sector on each word. At 350°, 350 / 45 ≈ 7.78 rounds to 8,
            // and % 8 wraps it back to 0, which is north.
            int index = (int)Math.Round(degrees / 45d) % 8;
            return names[index];
        }

        /// <summary>
        /// Ordinal case-insensitive substring test. It folds letter case but does no Unicode
        /// normalization or accent folding, so a keyword written without its diacritics, or in a
        /// different Unicode form, will not match.
        /// </summary>
        private static bool Has(string name, string part)
        {
            return name.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// The first matching branch wins, so the order of checks matters. A name containing both
        /// "quán trọ" and "trà quán" gets the innkeeper profile. Returns null when nothing matches,
        /// and For then falls through to the character checks. The titles set here are the ones
        /// CraftLine compares against.
        /// </summary>
        private static Profile ByName(string name)
        {
            if (Has(name, "quán trọ"))
                return new Profile("Chủ quán trọ", IsekaiFigureService.Lodging, InnChat, Array.Empty<string>());
            if (Has(name, "nhà tắm"))
                return new Profile("Chủ nhà tắm", IsekaiFigureService.Lodging, BathChat, Array.Empty<string>());
            if (Has(name, "trà quán"))
                return new Profile("Chủ trà quán", IsekaiFigureService.Meal, TeaChat, Array.Empty<string>());
            // The title is chosen by a second keyword test inside the branch. "Đầu bếp" takes
            // priority; otherwise the branch matched on "bán rau".
            if (Has(name, "Đầu bếp") || Has(name, "bán rau"))
                return new Profile(Has(name, "Đầu bếp") ? "Đầu bếp" : "Người bán rau", IsekaiFigureService.Meal, CookChat, Array.Empty<string>());
            if (Has(name, "Thầy thuốc") || Has(name, "Bà lang") || Has(name, "bán thuốc") || Has(name, "hái thuốc"))
                return new Profile(Has(name, "bán thuốc") ? "Người bán thuốc" : "Thầy thuốc", IsekaiFigureService.Healing, HerbChat, Array.Empty<string>());
            if (Has(name, "bán vải") || Has(name, "hàng xén"))
                return new Profile(Has(name, "hàng xén") ? "Người bán hàng xén" : "Người bán vải", IsekaiFigureService.Craft, ClothChat, Array.Empty<string>());
            if (Has(name, "Thợ mộc"))
                return new Profile("Thợ mộc", IsekaiFigureService.Craft, CarpenterChat, Array.Empty<string>());
            if (Has(name, "Thợ mỏ") || Has(name, "Đốc công"))
                return new Profile(Has(name, "Đốc công") ? "Đốc công mỏ" : "Thợ mỏ", IsekaiFigureService.Craft, MinerChat, Array.Empty<string>());
            // When several keywords appear, the title takes the first match in this order: "Pháp
            // sư", "giữ miếu", "giữ mộ", then the hermit title. All four share ElderChat and the
            // common Lore pool.
            if (Has(name, "Pháp sư") || Has(name, "giữ miếu") || Has(name, "Ẩn sĩ") || Has(name, "giữ mộ"))
                return new Profile(Has(name, "Pháp sư") ? "Pháp sư" : Has(name, "giữ miếu") ? "Người giữ miếu" : Has(name, "giữ mộ") ? "Người giữ mộ" : "Ẩn sĩ", IsekaiFigureService.Lore, ElderChat, Lore);
            if (Has(name, "gánh hát"))
                return new Profile("Trưởng gánh hát", IsekaiFigureService.Lore, TroupeChat, Lore);
            if (Has(name, "coi kho"))
                return new Profile("Quan coi kho", IsekaiFigureService.Directions, GuardChat, Array.Empty<string>());
            return null;
        }

        #endregion

        /// <summary>
        /// Read-only holder for the result of For. Its arrays are the shared static pools
        /// themselves, not copies. Writing into Chat or Lore would change the lines for every
        /// profile that uses that pool.
        /// </summary>
        public sealed class Profile
        {
            #region Constructors

            /// <summary>
            /// Internal, so profiles are built inside this assembly; within this class, only For
            /// and ByName create them.
            /// </summary>
            internal Profile(string title, IsekaiFigureService service, string[] chat, string[] lore)
            {
                Title = title;
                Service = service;
                Chat = chat;
                Lore = lore;
            }

            #endregion

            #region Properties

            public string Title { get; }

            public IsekaiFigureService Service { get; }

            public string[] Chat { get; }

            public string[] Lore { get; }

            /// <summary>
            /// Recomputed through LabelOf on every access. It is null for None and for any service
            /// that LabelOf does not list.
            /// </summary>
            public string ServiceLabel => LabelOf(Service);

            #endregion
        }

        #region Class Members

        /// <summary>
        /// The static line pools below are created once and shared by every profile that points to
        /// them. Opening, Chat and CraftLine index into them with a turn modulo their length.
        /// </summary>
        private static readonly string[] InnChat =
        {
            "Phòng trên lầu sạch sẽ, chăn mới giặt hôm qua.",
            "Khách đi đường xa thì nghỉ lại một đêm cho lại sức.",
            "Tối nay bếp có canh gà hầm thuốc bắc đó.",
        };

        private static readonly string[] BathChat =
        {
            "Nước nóng lấy từ suối trên núi, ngâm một lát là hết mỏi.",
            "Tắm xong ra trà quán bên hồ ngồi cho mát.",
        };

        private static readonly string[] TeaChat =
        {
            "Trà sen hồ này ướp từ sáng sớm, thơm lắm.",
            "Ngồi đình giữa hồ nghe gió, khách nào cũng khen.",
        };

        private static readonly string[] CookChat =
        {
            "Cơm mới nấu, canh còn nóng, ăn đi cho có sức.",
            "Rau sáng nay hái trong vườn, tươi lắm.",
            "Đói thì cứ ghé, ở đây không ai để khách đi đường nhịn đói.",
        };

        private static readonly string[] HerbChat =
        {
            "Thảo dược vùng trời mọc nhanh, lá dày và thơm.",
            "Bị thương đừng để lâu, máu mất nhiều là nguy.",
            "Linh thảo hái lúc sương còn đọng là tốt nhất.",
        };

        private static readonly string[] SmithChat =
        {
            "Lò rèn đỏ lửa từ sáng tới tối.",
            "Sắt tốt phải tôi ba lần nước, một lần dầu.",
            "Kiếm của vệ binh đều qua tay thợ rèn trong thành.",
        };

        /// <summary>
        /// Default pool for CraftLine. Any title not listed there lands here.
        /// </summary>
        private static readonly string[] SmithCraft =
        {
            "Đồ sắt, đồ vàng, quặng và than đều phải làm ở lò rèn: cuốc, rìu, kiếm, mũi tên. Tay không thì chịu.",
            "Thảo dược với cao dán thì ra bàn thầy thuốc. Còn lại phần lớn đồ dùng là ở bàn thợ mộc.",
            "Đứng trước lò, kéo đồ từ túi đặt lên lò, rồi chọn món muốn rèn ở bảng bên cạnh.",
        };

        private static readonly string[] CarpenterChat =
        {
            "Gỗ cổ thụ bền cả trăm năm.",
            "Bào gỗ phải thuận thớ, ngược thớ là xơ ngay.",
        };

        private static readonly string[] CarpenterCraft =
        {
            "Xẻ khúc gỗ ra ván thì tay không cũng làm được, cả cái bàn thợ mộc cũng vậy. Còn lại phải ra bàn mà đóng.",
            "Giường đóng sáu tấm ván, rương tám tấm, tủ áo mười tấm. Gỗ loại nào thì ra đồ màu gỗ ấy.",
            "Nằm lên giường của mình là đặt chỗ hồi sinh ở đó. Đêm xuống thì ngủ một giấc tới sáng.",
        };

        private static readonly string[] ClothChat =
        {
            "Vải đỏ may áo cưới, vải lam may áo đi đường, loại nào cũng có.",
            "Lụa này dệt ở trấn dưới, mặc mát lắm.",
            "Kim chỉ, khuy áo, dây lưng, cần gì cứ hỏi.",
        };

        private static readonly string[] ClothCraft =
        {
            "Vải ở đây chỉ cắt may theo đơn, chưa bán lẻ cho khách đi đường. Muốn mua lương thực hay thảo dược thì tìm người coi chợ.",
            "Áo quần thay ở tủ áo trong nhà. Vải vóc của ta thì để may đồ cho dân trong thành.",
        };

        private static readonly string[] MinerChat =
        {
            "Hầm sâu lắm, coi chừng đá lở.",
            "Đẩy xe quặng cả ngày, tối về ngủ như chết.",
        };

        /// <summary>
        /// Also used for the generic worker title set at the worker fallback in For.
        /// </summary>
        private static readonly string[] MinerCraft =
        {
            "Linh thạch phát sáng trong tối, đi theo ánh xanh là thấy mạch.",
            "Quặng đào được thì đem lên lò rèn mà luyện, đừng để mốc trong kho.",
        };

        private static readonly string[] WorkerChat =
        {
            "Việc nặng thì nhiều mà ngày thì ngắn.",
            "Xong mẻ này là được nghỉ trưa rồi.",
        };

        private static readonly string[] MerchantChat =
        {
            "Hàng từ Hoàng Thành mới về, xem thử đi!",
            "Mua bán phải sòng phẳng, giá nào hàng nấy.",
            "Có gì dư thì bán lại cho ta, ta trả giá hời.",
        };

        private static readonly string[] GuardChat =
        {
            "Trong thành bình yên, cứ đi dạo thoải mái.",
            "Đêm xuống thì đừng ra khỏi tường, quái vật hay lảng vảng.",
            "Có giấy thông hành chưa? Thôi, khách của Bệ hạ thì khỏi cần.",
        };

        private static readonly string[] ElderChat =
        {
            "Già rồi, chỉ mong con cháu bình an.",
            "Ngồi xuống đây, uống chén trà rồi hẵng đi.",
        };

        private static readonly string[] TroupeChat =
        {
            "Tối nay diễn tích Anh hùng giáng thế!",
            "Mời ngồi ghế đầu, xem không mất tiền.",
        };

        private static readonly string[] ChildChat =
        {
            "Hi hi! Đuổi bắt không?",
            "Anh từ đâu tới vậy?",
            "Mẹ dặn không được chơi gần giếng.",
        };

        private static readonly string[] FarmerChat =
        {
            "Lúa năm nay trổ bông đều lắm.",
            "Trời này mà ra đồng thì mát.",
            "Cấy lúa phải lúc nước ngập mắt cá.",
        };

        private static readonly string[] MaidenChat =
        {
            "Chào người lạ!",
            "Giếng này chưa bao giờ cạn.",
            "Hội đèn lồng tối nay vui lắm đó.",
        };

        private static readonly string[] FolkChat =
        {
            "Chào người lạ.",
            "Hôm nay trời đẹp ghê.",
            "Đi đâu mà vội thế?",
        };

        private static readonly string[] KingChat =
        {
            "Điện này luôn mở cửa cho người.",
            "Thượng Khung nhờ cả vào người, Anh hùng.",
            "Ngồi ngai này rồi mới thấy gánh nặng của cả vương quốc.",
        };

        private static readonly string[] PrincessChat =
        {
            "Người đã quen với gió trên này chưa?",
            "Đừng ngại, cứ đi dạo quanh Điện.",
        };

        private static readonly string[] HeraldChat =
        {
            "Kính chào Anh hùng!",
            "Bệ hạ đang chờ người.",
        };

        private static readonly string[] StewardChat =
        {
            "Ngai vẫn chờ ngài, thưa Ma Vương.",
            "Vực Ma lặng gió, chỉ có lửa là còn thức.",
        };

        /// <summary>
        /// Shared lore pool for the king, the elder role, the four sage titles and the troupe
        /// leader.
        /// </summary>
        private static readonly string[] Lore =
        {
            "Vương quốc Thượng Khung dựng trên những hòn đảo giữa trời. Kết giới của Hoàng Thành giữ cho gió dữ không lọt vào.",
            "Vòng triệu hồi trong Điện có từ thời lập quốc. Mỗi khi vương quốc lâm nguy, Anh hùng từ thế giới khác lại được gọi tới.",
            "Linh thạch đào ở mỏ phía xa phát sáng trong tối. Người ta bảo đó là thứ giữ cho đảo trời không rơi.",
            "Dưới mây là Vực Ma. Ai từ chối lời triệu hồi, có khi lại bị kéo xuống đó.",
        };

        /// <summary>
        /// Used only by the AbyssSteward profile.
        /// </summary>
        private static readonly string[] StewardLore =
        {
            "Ngai Vực Ma được dựng từ đá rơi của đảo trời. Mỗi tảng đá là một lời nguyền chưa giải.",
            "Kẻ ngồi ngai này cũng từng được gọi từ một thế giới khác, như ngài.",
        };

        #endregion
    }
}
