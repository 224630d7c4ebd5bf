using System;
using System.Collections.Generic;
using IxdeZa.Core.Content;
using IxdeZa.Packs.BuiltIn;

namespace IxdeZa.Packs.Isekai.Runtime
{
    /// <summary>
    /// Hội Mạo Hiểm Giả is the isekai world's adventurer's guild. It has a
    /// five-rank ladder, a quest board of small contracts and every line the
    /// receptionist says. Every quest is one of three kinds: <i>Hunt</i>
    /// (slay N of a named species, or of any monster), <i>Gather</i> (bring
    /// N of an item) and <i>Deliver</i> (carry N of an item to a named person
    /// and come back).
    ///
    /// Kept pure and deterministic so the ladder is testable without the Unity
    /// shell.
    /// </summary>
    public static class IsekaiAdventurerGuild
    {
        public const string GuildName = "Hội Mạo Hiểm Giả";
        public const string QuestJournalId = "isekai_adventurer_guild";
        public const string CardJournalId = "isekai_adventurer_guild_card";
        public const string Chapter = "Hội Mạo Hiểm Giả";
        public const string ReceptionistName = "Lễ tân Hội Mạo Hiểm Giả";
        public const string ReceptionistAnchor = "stall_4";

        public const float KillCountReach = 28f;

        /// <summary>The first clear of each distinct quest banks a little extra
        /// silver on top of the quest's own silver. Re-running the same task
        /// pays the quest silver alone.</summary>
        public const int FirstClearBonusCoins = 10;

        /// <summary>
        /// Declaration order is the ladder order. Comparisons such as Rank &lt;= state.Rank and
        /// Rank + 1 rely on F being lowest and B highest.
        /// </summary>
        public enum Rank
        {
            F, E, D, C, B,
            NgoNgap = F,
        }

        public enum QuestKind
        {
            Hunt,
            Gather,
            Deliver,
        }

        /// <summary>The receptionist's prologue speaker.</summary>
        public static readonly ContentKey ReceptionistSpeaker =
            ContentKey.Parse("isekai:speaker/guild_receptionist");

        public static readonly ContentKey MeadowSlime =
            ContentKey.Parse("isekai:monster/meadow_slime");
        public static readonly ContentKey GoblinScout =
            ContentKey.Parse("isekai:monster/goblin_scout");
        public static readonly ContentKey GoblinShaman =
            ContentKey.Parse("isekai:monster/goblin_shaman");

        /// <summary>The five contract ranks, highest last. A receptionist only
        /// offers tasks at or below the worker's own rank.</summary>
        public static Rank HighestRank => Rank.B;

        /// <summary>Contract points a registered worker must reach before the
        /// guild calls them <see cref="Rank"/> up, indexed by rank. Rank F is
        /// the starting rank of every member, so it costs nothing.
        /// </summary>
        static readonly int[] RankPoints = { 0, 40, 100, 200, 350 };

        static readonly string[] RankNames = { "F · Tập sự", "E · Đồng", "D · Sắt", "C · Bạc", "B · Vàng" };

        /// <summary>
        /// RankPoints and RankNames are indexed by the Rank value, so both must have one entry per
        /// enum member in the same order.
        /// </summary>
        public static int PointsFor(Rank rank) => RankPoints[(int)rank];

        public static string RankName(Rank rank) => "Hạng " + RankNames[(int)rank];

        /// <summary>
        /// The rank earned by a running point total: the highest rung whose
        /// <see cref="RankPoints"/> threshold the total already reaches.
        /// </summary>
        public static Rank RankEarned(int points)
        {
            // Assumes RankPoints ascends, so the last threshold reached is the highest. For
            // example, 150 points gives D (100), and a negative total stays F.
            var rank = Rank.F;
            for (var r = 0; r < RankPoints.Length; r++)
            {
                if (points >= RankPoints[r]) rank = (Rank)r;
            }

            return rank;
        }

        // Three hunts, two gathers and three... deliveries spread over ranks F
        // to D, in board order.
        public static IReadOnlyList<Quest> Quests { get; } = Array.AsReadOnly(new[]
        {
            Hunt("slime_sweep", Rank.F, "Dọn slime đồng cỏ",
                "Slime tràn ra đồng cỏ quanh Hoàng Thành, nhầy nhụa cả lối đi của nông dân. Hội cần người dọn bớt.",
                3, 20, 10, "Slime đồng cỏ", MeadowSlime),
            new Quest("herb_gather", Rank.F, QuestKind.Gather,
                "Linh thảo cho phòng thuốc",
                "Thầy thuốc Hoàng Thành cần linh thảo để sắc thuốc cho lính gác. Slime hay mang linh thảo trong mình.",
                5, 15, 8, BuiltInWorldPackIds.SpiritHerbItem, "Linh thảo"),
            new Quest("rice_delivery", Rank.F, QuestKind.Deliver,
                "Gạo cho bếp ngự thiện",
                "Bếp ngự thiện thiếu gạo cho bữa tối. Mang gạo trắng tới tận tay Đầu bếp ngự thiện rồi về báo hội.",
                3, 15, 8, BuiltInWorldPackIds.PolishedRiceItem, "Gạo trắng",
                "Đầu bếp ngự thiện"),
            Hunt("goblin_scouts", Rank.E, "Đẩy lui goblin trinh sát",
                "Goblin trinh sát rình rập các con đường quanh các thị trấn. Hạ chúng trước khi chúng báo về hang.",
                3, 40, 15, "Goblin trinh sát", GoblinScout),
            new Quest("ore_gather", Rank.E, QuestKind.Gather,
                "Linh quặng cho lò rèn",
                "Thợ rèn Hoàng Thành rèn giáo cho cấm quân, cần linh quặng từ mỏ Linh Thạch.",
                4, 35, 14, BuiltInWorldPackIds.SpiritOreItem, "Linh quặng"),
            new Quest("meat_delivery", Rank.E, QuestKind.Deliver,
                "Thịt cho quán trọ",
                "Quán trọ đông khách lữ hành. Chủ quán trọ cần thịt tươi, săn được ở quê nhà hay đâu cũng được.",
                4, 30, 12, IsekaiProvisionContent.RawMeat, "Thịt sống",
                "Chủ quán trọ"),
            Hunt("goblin_shamans", Rank.D, "Pháp sư goblin",
                "Goblin pháp sư dùng phép lửa và gai đất. Hội chỉ giao việc này cho mạo hiểm giả hạng Sắt trở lên.",
                2, 60, 22, "Goblin pháp sư", GoblinShaman),
            Hunt("road_clearing", Rank.D, "Dọn đường cho thương đoàn",
                "Thương đoàn sắp lên Hoàng Thành. Hạ quái vật bất kỳ dọc đường để đường đi an toàn.",
                8, 70, 25, null),
            new Quest("stone_delivery", Rank.D, QuestKind.Deliver,
                "Linh thạch cho pháp sư",
                "Pháp sư cung đình giữ kết giới Hoàng Thành, cần linh thạch đã tinh luyện để thay lõi.",
                2, 60, 20, BuiltInWorldPackIds.SpiritStoneItem, "Linh thạch",
                "Pháp sư cung đình"),
        });

        static Quest Hunt(string id, Rank rank, string title, string brief,
            int count, int coins, int points, string name, params ContentKey[] targets)
        {
            // HuntName is an internal field, not a constructor parameter, so it is set through the
            // initializer.
            return new Quest(id, rank, QuestKind.Hunt, title, brief, count, coins, points,
                targets: targets) { HuntName = name };
        }

        /// <summary>
        /// A fresh member: registered, at the starting rank, with no points and
        /// no contract.
        /// </summary>
        public static State NewMember => new(
            registered: true, rank: Rank.F, points: 0, active: -1, progress: 0, clearedMask: 0);

        /// <summary>
        /// The quests a worker can see on the board: tasks at their own rank or
        /// below, in listed order.
        /// </summary>
        public static List<int> Offered(State state)
        {
            var list = new List<int>();
            if (state.Registered)
            {
                for (var i = 0; i < Quests.Count; i++)
                {
                    // An unregistered visitor gets an empty list.
                    if (Quests[i].Rank <= state.Rank) list.Add(i);
                }
            }

            return list;
        }

        /// <summary>
        /// May this worker take this quest right now? They take one at a time
        /// and only from a quest at their own rank or below.
        /// </summary>
        public static bool CanTake(State state, int quest) =>
            state.Registered && state.Active < 0 &&
            quest >= 0 && quest < Quests.Count && Quests[quest].Rank <= state.Rank;

        /// <summary>
        /// Takes a quest, resetting its progress. A take the worker is not
        /// allowed is a no-op and returns the state unchanged.
        /// </summary>
        public static State Take(State state, int quest)
        {
            // Rejects taking a quest while one is active, so switching contracts requires Abandon
            // first.
            if (!CanTake(state, quest)) return state;
            return state.With(active: quest, progress: 0, handedOver: false);
        }

        /// <summary>
        /// Gives the current contract up with no reward, so the worker can take
        /// another.
        /// </summary>
        public static State Abandon(State state) => state.With(active: -1, progress: 0,
            handedOver: false);

        /// <summary>
        /// Notes a slain creature against the active quest: a Hunt advances by
        /// one when the creature counts for it, up to the quest's count.
        /// Anything else leaves the state untouched.
        /// </summary>
        public static State NoteKill(State state, ContentKey species, bool isMonster)
        {
            var quest = state.ActiveQuest;
            // Kills past the quest's count are ignored, so progress never exceeds Count.
            if (quest == null || !quest.Counts(species, isMonster) || state.Progress >= quest.Count)
            {
                return state;
            }

            return state.With(progress: state.Progress + 1);
        }

        /// <summary>
        /// Whether the worker can report their active quest right now: a Hunt
        /// needs its kills banked, a Gather needs the items in the bag, and a
        /// Deliver needs the hand-over recorded via <see cref="HandOver"/>.
        /// </summary>
        public static bool ReadyToReport(State state, int itemsInBag)
        {
            var quest = state.ActiveQuest;
            // Gather readiness depends only on the bag count the caller passes in. The state does
            // not track items, and Report does not remove them.
            return quest != null && quest.Kind switch
            {
                QuestKind.Hunt => state.Progress >= quest.Count,
                QuestKind.Gather => itemsInBag >= quest.Count,
                _ => state.HandedOver,
            };
        }

        /// <summary>
        /// Records that the worker has handed their Deliver item over to the
        /// recipient. For a non-Deliver quest this is a no-op.
        /// </summary>
        public static State HandOver(State state)
        {
            // Without this guard a Hunt or Gather could carry a hand-over flag that ReadyToReport
            // would never read but Encode would save.
            if (state.ActiveQuest == null || state.ActiveQuest.Kind != QuestKind.Deliver)
            {
                return state;
            }

            return state.With(handedOver: true);
        }

        /// <summary>
        /// Whether <paramref name="personName"/> is the worker's active Deliver
        /// recipient that still needs the parcel.
        /// </summary>
        public static bool IsRecipient(State state, string personName) =>
            state.ActiveQuest is { Kind: QuestKind.Deliver } quest &&
            !state.HandedOver && !string.IsNullOrEmpty(personName) &&
            string.Equals(quest.Recipient, personName, StringComparison.Ordinal);

        /// <summary>
        /// Completes the worker's active quest and pays the reward. With no
        /// active quest the state is returned unchanged with a zero payout.
        /// </summary>
        public static State Report(State state, out Payout payout)
        {
            var quest = state.ActiveQuest;
            if (quest == null)
            {
                payout = default;
                return state;
            }

            // The first clear of each distinct quest pays the bonus once; its
            // bit in the cleared mask keeps a re-run from paying it again.
            var firstClear = !state.HasCleared(state.Active);
            // Worked example: a first clear of slime_sweep pays 20 + 10 = 30 coins and 10 points;
            // a re-run pays 20 coins and 10 points.
            payout = new Payout(
                quest.Coins + (firstClear ? FirstClearBonusCoins : 0), quest.Points, firstClear);
            // Shift binds tighter than |, so this sets bit Active. Index 31 and above get no bit,
            // so such quests pay the first-clear bonus on every run.
            var clearedMask = state.Active < 31 ? state.ClearedMask | 1 << state.Active : state.ClearedMask;
            // Report adds points but never changes rank. The rank moves only through Promote, so a
            // member can sit at CanPromote until they visit the receptionist.
            return state.With(
                points: state.Points + quest.Points,
                active: -1,
                progress: 0,
                clearedMask: clearedMask,
                handedOver: false);
        }

        /// <summary>
        /// Promotes a worker who has met the next rank's point threshold, one
        /// rung at a time.
        /// </summary>
        public static State Promote(State state) =>
            state.CanPromote ? state.With(rank: state.Rank + 1) : state;

        /// <summary>The quest's reward in coins and guild points.</summary>
        public static string RewardLine(Quest quest) =>
            quest.Coins + " Đồng xu đồng · " + quest.Points + " điểm hội";

        /// <summary>
        /// The receptionist's opening line by the worker's standing: an
        /// unregistered visitor is welcomed to join, a member ready to rank up
        /// is congratulated, a member with a contract is asked about it, and
        /// anyone else is pointed at the board.
        /// </summary>
        public static string Greeting(State state)
        {
            if (!state.Registered)
            {
                return "Chào mừng tới Hội Mạo Hiểm Giả. Muốn nhận ủy thác thì phải đăng ký trước. Chỉ cần ghi tên, phí đăng ký hội miễn cho người mới.";
            }
            // Checked before the active quest, so a member due for promotion hears this even with
            // a contract open.
            if (state.CanPromote)
            {
                return "Điểm hội của người đã đủ để thăng hạng. Hội xin chúc mừng!";
            }

            var quest = state.ActiveQuest;
            if (quest != null)
            {
                return "Ủy thác \"" + quest.Title + "\" thế nào rồi? Xong thì quay lại báo cho tôi.";
            }

            return "Bảng ủy thác hôm nay có việc hợp với " + RankName(state.Rank) + " của người.";
        }

        /// <summary>
        /// The receptionist's answer right after a worker has registered.
        /// </summary>
        public static string RegisteredLine =>
            "Xong rồi, đây là thẻ hội của người: " + RankName(Rank.F) +
            ". Làm ủy thác để tích điểm hội, đủ điểm thì lên hạng và nhận việc khó hơn. Mỗi lần chỉ nhận một ủy thác.";

        /// <summary>The receptionist's line right after a worker takes a quest.</summary>
        public static string TakenLine(Quest quest) =>
            "Ủy thác \"" + quest.Title + "\": " + quest.Task + ". Phần thưởng " + RewardLine(quest) + ". Chúc người may mắn!";

        /// <summary>
        /// The receptionist's line when a worker returns before their quest is
        /// done, with what is still missing.
        /// </summary>
        public static string NotReadyLine(State state, int itemsInBag)
        {
            var quest = state.ActiveQuest;
            if (quest == null)
            {
                return "Người chưa nhận ủy thác nào.";
            }

            return quest.Kind switch
            {
                QuestKind.Hunt =>
                    "Mới hạ " + state.Progress + "/" + quest.Count + ". Còn " + (quest.Count - state.Progress) + " nữa.",
                QuestKind.Gather =>
                    "Trong túi mới có " + itemsInBag + "/" + quest.Count + " " + quest.ItemName + ".",
                _ =>
                    "Người chưa giao hàng cho " + quest.Recipient + ".",
            };
        }

        /// <summary>The receptionist's line when a worker reports a completed
        /// quest, paying them on the spot. Mentions the first-clear bonus when
        /// it was paid.</summary>
        public static string ReportedLine(Quest quest, Payout payout) =>
            "Hoàn thành \"" + quest.Title + "\". Đây là " + payout.Coins + " Đồng xu đồng" +
            (payout.FirstClear ? " (có " + FirstClearBonusCoins + " xu thưởng lần đầu)" : string.Empty) +
            ", cộng " + payout.Points + " điểm hội.";

        /// <summary>The receptionist's line when the worker is promoted to a
        /// new rank.</summary>
        public static string PromotedLine(Rank rank) =>
            "Từ hôm nay người là mạo hiểm giả " + RankName(rank) + ". Bảng ủy thác đã mở thêm việc cho hạng mới.";

        /// <summary>
        /// The recipient's line when a worker hands over a Deliver item; it asks
        /// for the return to the guild desk.
        /// </summary>
        public static string HandOverLine(Quest quest) =>
            "Ồ, " + quest.ItemName + " của hội đây à? Cảm ơn nhé. Người về báo với hội là ta đã nhận đủ.";

        /// <summary>
        /// The steps of the active quest for a tracker, each with whether it is
        /// done.
        /// </summary>
        public static (string, bool)[] Steps(State state, int itemsInBag)
        {
            var quest = state.ActiveQuest;
            if (quest == null)
            {
                return Array.Empty<(string, bool)>();
            }

            switch (quest.Kind)
            {
                case QuestKind.Hunt:
                    return new[]
                    {
                        (quest.Task + " (" + state.Progress + "/" + quest.Count + ")", state.Progress >= quest.Count),
                        ("Về báo với " + ReceptionistName, false),
                    };
                case QuestKind.Gather:
                    // Shows at most the required count; 7 of 5 in the bag displays as 5/5.
                    var gathered = Math.Min(itemsInBag, quest.Count);
                    return new[]
                    {
                        ("Gom " + quest.Count + " " + quest.ItemName + " (" + gathered + "/" + quest.Count + ")", itemsInBag >= quest.Count),
                        ("Nộp cho " + ReceptionistName, false),
                    };
                // The first step stays done after the hand-over even if the items have left the
                // bag.
                default:
                    return new[]
                    {
                        ("Có đủ " + quest.Count + " " + quest.ItemName + " (" + Math.Min(itemsInBag, quest.Count) + "/" + quest.Count + ")",
                            state.HandedOver || itemsInBag >= quest.Count),
                        ("Giao cho " + quest.Recipient + " ở Hoàng Thành", state.HandedOver),
                        ("Về báo với " + ReceptionistName, false),
                    };
            }
        }

        /// <summary>A one-line summary of the worker's standing and the points
        /// to the next rank.</summary>
        public static string CardSummary(State state)
        {
            var summary = RankName(state.Rank) + " · " + state.Points + " điểm hội.";
            if (state.Rank < HighestRank)
            {
                // Worked example: rank F with 25 points needs 40 − 25 = 15 more for E.
                var needed = PointsFor(state.Rank + 1);
                summary += state.Points >= needed
                    ? " Đã đủ điểm lên " + RankName(state.Rank + 1) + ": gặp lễ tân để thăng hạng."
                    : " Cần " + (needed - state.Points) + " điểm nữa để lên " + RankName(state.Rank + 1) + ".";
            }
            else
            {
                summary += " Hạng cao nhất trong bản demo.";
            }

            return summary;
        }

        /// <summary>
        /// A board entry; fields not used by its Kind stay at their defaults (no item for Hunt, no
        /// targets outside Hunt, no recipient outside Deliver).
        /// </summary>
        public sealed class Quest
        {
            internal string HuntName;

            internal Quest(string id, Rank rank, QuestKind kind, string title, string brief,
                int count, int coins, int points, ContentKey item = default,
                string itemName = null, string recipient = null, params ContentKey[] targets)
            {
                Id = id;
                Rank = rank;
                Kind = kind;
                Title = title;
                Brief = brief;
                Count = count;
                Coins = coins;
                Points = points;
                Item = item;
                ItemName = itemName;
                Recipient = recipient;
                // Passing null as the params argument (as road_clearing does) yields a null array,
                // which becomes an empty target list meaning any monster.
                Targets = Array.AsReadOnly(targets ?? Array.Empty<ContentKey>());
            }

            public string Id { get; }
            public Rank Rank { get; }
            public QuestKind Kind { get; }
            public string Title { get; }
            public string Brief { get; }
            public int Count { get; }
            public int Coins { get; }
            public int Points { get; }
            public ContentKey Item { get; }
            public string ItemName { get; }
            public string Recipient { get; }
            public IReadOnlyList<ContentKey> Targets { get; }

            /// <summary>Whether a slain creature counts for this Hunt: one of its
            /// targets, or any monster when it names none.</summary>
            public bool Counts(ContentKey species, bool isMonster)
            {
                if (Kind != QuestKind.Hunt)
                {
                    return false;
                }
                // With no named targets, any creature flagged as a monster counts, whatever its
                // species.
                if (Targets.Count == 0)
                {
                    return isMonster;
                }

                for (var i = 0; i < Targets.Count; i++)
                {
                    if (Targets[i] == species)
                    {
                        return true;
                    }
                }

                return false;
            }

            public string Task => Kind switch
            {
                QuestKind.Hunt => "Hạ " + Count + " " + (Targets.Count == 0 ? "quái vật bất kỳ" : HuntName),
                QuestKind.Gather => "Nộp " + Count + " " + ItemName,
                _ => "Giao " + Count + " " + ItemName + " cho " + Recipient,
            };
        }

        /// <summary>
        /// Immutable guild standing. Every change goes through With, which rebuilds it through the
        /// clamping constructor.
        /// </summary>
        public readonly struct State : IEquatable<State>
        {
            private readonly bool _registered;
            private readonly Rank _rank;
            private readonly int _points;
            /// <summary>
            /// Stores the active index plus one so that an all-zero State, including
            /// default(State), reads as having no active quest (Active == -1) rather than holding
            /// quest 0.
            /// </summary>
            private readonly int _activePlusOne;
            private readonly int _progress;
            private readonly int _clearedMask;
            private readonly bool _handedOver;

            public State(bool registered, Rank rank, int points, int active, int progress,
                int clearedMask, bool handedOver = false)
            {
                _registered = registered;
                // The rank is clamped into F..B, so a decoded rank value of 5 to 7 becomes B.
                _rank = (Rank)Math.Max(0, Math.Min((int)HighestRank, (int)rank));
                _points = Math.Max(0, points);
                // An out-of-range index means no quest. Active quests and cleared bits refer to
                // quests by their position in Quests, so an encoded state depends on that list's
                // order; reordering or inserting entries changes what an encoded state points at.
                _activePlusOne = active >= 0 && active < Quests.Count ? active + 1 : 0;
                // Progress is clamped to 0..Count of the active quest and forced to 0 with no
                // quest. For example, progress 9 on slime_sweep (count 3) is stored as 3.
                _progress = _activePlusOne == 0
                    ? 0
                    : Math.Max(0, Math.Min(Quests[_activePlusOne - 1].Count, progress));
                _clearedMask = clearedMask;
                // A hand-over can only be recorded while a quest is active. Clearing the active
                // quest always drops the flag.
                _handedOver = _activePlusOne != 0 & handedOver;
            }

            public bool Registered => _registered;
            public Rank Rank => _rank;
            public int Points => _points;
            public int Active => _activePlusOne - 1;
            public int Progress => _progress;
            public int ClearedMask => _clearedMask;
            public bool HandedOver => _handedOver;

            public Quest ActiveQuest => Active < 0 ? null : Quests[Active];

            /// <summary>
            /// Only quests 0..30 have a bit. Keeping bit 31 unused keeps the mask away from the
            /// sign bit. A quest at index 31 or above never reports as cleared.
            /// </summary>
            public bool HasCleared(int quest) =>
                quest >= 0 && quest < 31 && (ClearedMask & 1 << quest) != 0;

            public bool CanPromote =>
                Registered && Rank < HighestRank && Points >= PointsFor(Rank + 1);

            /// <summary>
            /// Packs the state into four ints. The second is bits 0–6 for active+1, bit 7 for
            /// handed over, and bits 8 and up for progress. For example, active 0 with progress 2
            /// gives 1 | 2&lt;&lt;8 = 513, and active 2 handed over gives 3 | 128 = 131. The fourth
            /// is bit 0 for registered and bits 1–3 for rank.
            /// </summary>
            public (int, int, int, int) Encode() =>
                (Points,
                    (Active + 1) | (HandedOver ? 128 : 0) | (Progress << 8),
                    ClearedMask,
                    (Registered ? 1 : 0) | ((int)Rank << 1));

            /// <summary>
            /// The inverse of Encode. Values go back through the constructor, so out-of-range
            /// fields are clamped and not rejected.
            /// </summary>
            public static State Decode(int points, int packed, int clearedMask, int flags) =>
                new State((flags & 1) != 0, (Rank)(flags >> 1 & 7), points,
                    (packed & 127) - 1, packed >> 8, clearedMask, (packed & 128) != 0);

            public State With(bool? registered = null, Rank? rank = null, int? points = null,
                int? active = null, int? progress = null, int? clearedMask = null,
                bool? handedOver = null) =>
                new State(
                    registered ?? Registered,
                    rank ?? Rank,
                    points ?? Points,
                    active ?? Active,
                    progress ?? Progress,
                    clearedMask ?? ClearedMask,
                    handedOver ?? HandedOver);

            /// <summary>
            /// Compares the encoded fields. The constructor has already normalised them, so states
            /// built from different raw inputs (for example progress 9 and 3 on a count-3 quest)
            /// are equal.
            /// </summary>
            public bool Equals(State other)
            {
                var mine = Encode();
                var theirs = other.Encode();
                return mine.Item1 == theirs.Item1 && mine.Item2 == theirs.Item2 &&
                       mine.Item3 == theirs.Item3 && mine.Item4 == theirs.Item4;
            }

            public override bool Equals(object obj) => obj is State other && Equals(other);

            public override int GetHashCode() => Encode().GetHashCode();
        }

        public readonly struct Payout
        {
            public Payout(int coins, int points, bool firstClear)
            {
                Coins = coins;
                Points = points;
                FirstClear = firstClear;
            }

            public int Coins { get; }
            public int Points { get; }
            public bool FirstClear { get; }
        }
    }
}
