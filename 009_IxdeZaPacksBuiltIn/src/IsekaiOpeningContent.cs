using System;
using System.Collections.Generic;
using IxdeZa.Core.Content;

namespace IxdeZa.Packs.BuiltIn
{
    /// <summary>
    /// Nội dung hội thoại cho màn mở đầu Isekai (theo kịch bản cụ thể).
    /// </summary>
    public static class IsekaiOpeningContent
    {
        public static readonly ContentKey SisterSpeaker = ContentKey.Parse("isekai:speaker/sister");
        public static readonly ContentKey MotherSpeaker = ContentKey.Parse("isekai:speaker/mother");
        public static readonly ContentKey FriendSpeaker = ContentKey.Parse("isekai:speaker/childhood_friend");
        public static readonly ContentKey VoiceSpeaker = ContentKey.Parse("isekai:speaker/summoning_voice");
        public static readonly ContentKey MerchantSpeaker = ContentKey.Parse("isekai:speaker/village_merchant");
        public static readonly ContentKey HerbalistSpeaker = ContentKey.Parse("isekai:speaker/village_herbalist");
        public static readonly ContentKey ElderSpeaker = ContentKey.Parse("isekai:speaker/village_elder");

        /// <summary>Tên hiển thị của các nhân vật trong kịch bản (giữ dấu tiếng Việt).</summary>
        public const string SisterName = "Bé Na";
        public const string MotherName = "Mẹ";
        public const string FriendName = "Mai";
        public const string MerchantName = "Thím Sáu";
        public const string HerbalistName = "Lan hái thuốc";
        public const string ElderName = "Cụ Trưởng làng";

        public static readonly ContentKey WakeDialogue = ContentKey.Parse("isekai:dialogue/opening_wake");
        public static readonly ContentKey SisterCallDialogue = ContentKey.Parse("isekai:dialogue/opening_sister_call");
        public static readonly ContentKey SisterDialogue = ContentKey.Parse("isekai:dialogue/opening_sister");
        public static readonly ContentKey StatusWindowDialogue = ContentKey.Parse("isekai:dialogue/opening_status_window");
        public static readonly ContentKey SeedDialogue = ContentKey.Parse("isekai:dialogue/opening_chore_seed");
        public static readonly ContentKey MedicineDialogue = ContentKey.Parse("isekai:dialogue/opening_chore_medicine");
        public static readonly ContentKey ElderDialogue = ContentKey.Parse("isekai:dialogue/opening_chore_elder");
        public static readonly ContentKey FriendDialogue = ContentKey.Parse("isekai:dialogue/opening_friend");
        public static readonly ContentKey CircleDialogue = ContentKey.Parse("isekai:dialogue/opening_circle");
        public static readonly ContentKey HomecomingDialogue = ContentKey.Parse("isekai:dialogue/opening_homecoming");

        /// <summary>Số bước vận động phải thử trước khi ra ngoài.</summary>
        public const int MoveCount = 4;

        /// <summary>
        /// Thông báo của hệ thống — không phải lời của ai cả, nên giữ giọng kỹ thuật, trang trọng để
        /// không lẫn với thoại nhân vật.
        /// </summary>
        public const string VoiceBodyCheck = "Kiểm tra cá thể... hoàn tất. Thân nhiệt: bình thường. Ký ức: không xác định.";
        public const string VoiceMovementBegin = "Cơ thể vừa hồi phục. Bắt đầu đồng bộ vận động.";
        public const string VoiceMovementDone = "Đồng bộ vận động: hoàn tất.";
        public const string VoiceStatusOpened = "Truy cập bảng trạng thái của cá thể. Một mục chưa thể hiển thị.";
        public const string VoiceMedicine = "Trạng thái 〔Suy nhược sau sốt〕 đã được giải trừ.";

        /// <summary>Thứ tự chơi thử — khác hẳn ý nghĩa số của enum Step bên dưới.</summary>
        public static int OrderOf(Step step) => Array.IndexOf(PlayOrder, step);

        /// <summary>Bước kế tiếp; tới cuối (hoặc bước lạ) thì coi như xong.</summary>
        public static Step Next(Step step)
        {
            // OrderOf is -1 for a step missing from PlayOrder, and Next turns that into Done just
            // like the last entry. Next(Wake) is Movement (saved as 5), not FindSister (saved as
            // 1).
            var at = OrderOf(step);
            return at >= 0 && at + 1 < PlayOrder.Length ? PlayOrder[at + 1] : Step.Done;
        }

        /// <summary>
        /// Step numbers are what gets saved, not play positions. A number with no Step value, such
        /// as 8 or -1, loads as Done, so the opening is skipped rather than failing. 5 loads as
        /// Movement, which is second in play order.
        /// </summary>
        public static Step FromSaved(int number)
            => Enum.IsDefined(typeof(Step), number) ? (Step)number : Step.Done;

        /// <summary>
        /// Tên hiển thị cho mọi người nói trong cảnh mở đầu; người nói khác do
        /// <see cref="IsekaiSummoningContent.SpeakerName"/> đặt tên.
        /// </summary>
        public static string SpeakerName(ContentKey speaker)
        {
            // Speakers not listed here, including the player's own Self lines, take their names
            // from the summoning content.
            if (speaker == SisterSpeaker) return SisterName;
            if (speaker == MotherSpeaker) return MotherName;
            if (speaker == FriendSpeaker) return FriendName;
            if (speaker == MerchantSpeaker) return MerchantName;
            if (speaker == HerbalistSpeaker) return HerbalistName;
            if (speaker == ElderSpeaker) return ElderName;
            // The summoning voice's display name is written here directly and has no constant
            // beside the other names.
            if (speaker == VoiceSpeaker) return "Giọng nói lạ";
            return IsekaiSummoningContent.SpeakerName(speaker);
        }

        /// <summary>
        /// Player lines use the summoning pack's speaker key, so their name comes from the fallback
        /// in SpeakerName.
        /// </summary>
        private static WorldDialogueLine Self(string text) => new WorldDialogueLine(IsekaiSummoningContent.SelfSpeaker, text);
        private static WorldDialogueLine Na(string text) => new WorldDialogueLine(SisterSpeaker, text);
        private static WorldDialogueLine Mai(string text) => new WorldDialogueLine(FriendSpeaker, text);
        private static WorldDialogueLine Sau(string text) => new WorldDialogueLine(MerchantSpeaker, text);
        private static WorldDialogueLine Lan(string text) => new WorldDialogueLine(HerbalistSpeaker, text);
        private static WorldDialogueLine Elder(string text) => new WorldDialogueLine(ElderSpeaker, text);

        /// <summary>Cảnh 1: Tỉnh giấc.</summary>
        public static WorldDialogueSequence CreateWakeDialogue() => new(WakeDialogue, new[] {
            Self("...Nóng quá. Đầu nặng như đeo đá."),
            Self("Mái tranh, vách gỗ, mùi khói bếp. Đây là đâu?"),
            Self("Mình là ai...? Cố nghĩ thế nào cũng chỉ thấy một khoảng trắng.") });

        /// <summary>Cảnh 2: Em gái gọi.</summary>
        public static WorldDialogueSequence CreateSisterCallDialogue() => new(SisterCallDialogue, new[] {
            Na("(ngoài cửa) Anh Hai ơi! Em nghe tiếng anh đi lại rồi nha! Ra đây em coi nào!") });

        /// <summary>Cảnh 3: Gặp Bé Na.</summary>
        public static WorldDialogueSequence CreateSisterDialogue() => new(SisterDialogue, new[] {
            Na("Anh Hai dậy rồi! Mẹ ơi... à quên, mẹ ra vườn rau từ sớm rồi."),
            Self("Em... là ai vậy?"),
            Na("Anh nói gì kỳ vậy? Em là Na, em gái anh nè! Anh sốt mê man ba ngày liền, cả nhà lo muốn chết."),
            Na("Chị Lan hái thuốc dặn khỏi sốt rồi anh sẽ quên quên nhớ nhớ ít bữa. Ai ngờ quên luôn cả em!"),
            Self("Xin lỗi... anh không nhớ gì thật."),
            Self("Còn nữa... lúc nãy có một khung chữ sáng hiện ra trước mắt anh. Còn có giọng ai đọc thân nhiệt với ký ức gì đó."),
            Na("Bảng trạng thái hả? Trời đất, cái đó ai mà chẳng có! Từ lúc mới sinh ra là có rồi."),
            Na("Anh sốt tới quên luôn cả cái đó hả? Hồi nhỏ anh còn hay khoe bảng của anh nhiều chữ hơn bảng em mà."),
            Self("Vậy à... chắc tại anh không nhớ thôi."),
            Na("Ừa. Mà khoan... \"giọng đọc\" là sao? Bảng của em có biết nói đâu, chỉ hiện chữ thôi à."),
            Self("(Ai cũng có từ lúc sinh ra... Vậy giọng nói vừa rồi là gì?)"),
            Na("Không tin thì anh mở bảng ra coi thử đi. Nghĩ tới nó là nó hiện ra liền à.") });

        /// <summary>Cảnh 3b: Bảng trạng thái.</summary>
        public static WorldDialogueSequence CreateStatusWindowDialogue() => new(StatusWindowDialogue, new[] {
            Self("(Tên, sức lực, mấy con số... Đúng là một bảng trạng thái, y như Na nói.)"),
            Self("(Nhưng lúc bảng mở ra, giọng nói kia lại vang lên. Nó bảo có một mục chưa thể hiển thị.)"),
            Na("Thấy chưa, em nói có sai đâu! Mai mốt anh chịu khó làm lụng thì mấy con số đó tăng lên đó."),
            Na("À, mẹ để sẵn cơm với nước trên bàn đó. Anh ăn uống cho no rồi hẵng đi, kẻo lại xỉu giữa đường."),
            Self("(Cơm nguội, rau luộc, bát nước chè... Lâu lắm rồi mới thấy đói như vậy.)"),
            Na("Giờ tới việc nè. Mẹ dặn anh ghé sạp thím Sáu ngoài chợ mua một túi hạt giống lúa, gặt xong còn gieo lại."),
            Na("Rồi qua chị Lan hái thuốc lấy thang thuốc cuối. Chị dặn phải uống cho đủ mới hết hẳn."),
            Na("À, Cụ Trưởng làng ngày nào cũng hỏi thăm anh. Đi ngang đình thì vào chào cụ một tiếng nha."),
            Na("Xong hết thì ra ruộng, chị Mai đợi ngoài đó. Tối nay làng mở hội, về sớm nha anh Hai!"),
            Self("(Một ngày bình thường ở một ngôi làng mình không nhớ... Thôi thì bắt đầu lại từ đây.)") });

        /// <summary>Cảnh 4a: Thím Sáu bán lúa.</summary>
        public static WorldDialogueSequence CreateSeedDialogue() => new(SeedDialogue, new[] {
            Sau("Ôi, cháu dậy được rồi! Mẹ cháu mừng lắm đấy. Hôm qua còn ngồi đây khóc với thím."),
            Self("Cháu chào thím. Mẹ cháu dặn mua một túi hạt giống lúa ạ."),
            Sau("Biết ngay mà. Hạt giống lúa của thím chắc hạt nhất xóm, gieo là lên đều."),
            Sau("Cháu coi hàng rồi chọn đi. Có gì dư, như lúa gạo hay thảo dược, thì bán lại cho thím, thím trả giá hời.") });

        /// <summary>Cảnh 4b: Lan hái thuốc.</summary>
        public static WorldDialogueSequence CreateMedicineDialogue() => new(MedicineDialogue, new[] {
            Lan("Cậu ra được tới đây rồi à? Để chị bắt mạch coi... Ừm, mạch đã êm."),
            Lan("Thang cuối đây. Sắc ba bát nước còn một bát, uống lúc còn ấm."),
            Lan("Còn bát nước chè này uống luôn cho đỡ khát. Trời nắng mà cậu chạy khắp làng."),
            Self("Chị Lan, em quên hết mọi chuyện. Sốt thì có bị vậy không chị?"),
            Lan("Sốt lâu thì người ta lơ mơ ít bữa. Nhưng quên sạch như cậu... chị hái thuốc chừng ấy năm, chưa thấy ai cả."),
            Lan("Thôi, cứ uống cho đủ thang đã. Thân có khỏe thì trí mới về.") });

        /// <summary>Cảnh 4c: Cụ Trưởng làng.</summary>
        public static WorldDialogueSequence CreateElderDialogue() => new(ElderDialogue, new[] {
            Elder("Cháu khỏi bệnh rồi đấy à? Trời thương nhà cháu."),
            Self("Cháu chào cụ. Cháu... vẫn chưa nhớ được gì nhiều."),
            Elder("Không sao. Người còn là quý, ký ức rồi sẽ về."),
            Self("Cụ ơi, bảng trạng thái của cụ có bao giờ... biết nói không ạ?"),
            Elder("Biết nói? Già sống ngần này tuổi, chưa nghe ai kể chuyện bảng biết nói."),
            Elder("Chỉ có trong truyện cổ: người được trời cao gọi tên thì nghe thấy một giọng nói không ai khác nghe được."),
            Elder("...Thôi, chuyện cổ tích ấy mà. Ra đồng đi cháu, kẻo trưa nắng.") });

        /// <summary>Cảnh 5: Gặp Mai ngoài ruộng.</summary>
        public static WorldDialogueSequence CreateFriendDialogue() => new(FriendDialogue, new[] {
            Mai("Này! Đứng ngẩn ra đó làm gì vậy? Cuối cùng cũng chịu dậy rồi đấy à."),
            Self("Xin lỗi... bạn là...?"),
            Mai("...\"Bạn\"? Cậu gọi tớ là \"bạn\"?"),
            Mai("Na có kể cậu sốt xong thì quên nhiều chuyện. Hóa ra là thật."),
            Mai("Tớ là Mai. Nhà tớ ở cuối xóm, từ hồi chưa biết đi tụi mình đã chơi với nhau rồi."),
            Mai("Hồi nhỏ cậu còn hứa lớn lên sẽ... thôi, không có gì! Cậu không nhớ thì thôi."),
            Self("(Không hiểu sao tim mình đập nhanh hơn một chút.)"),
            Mai("Lúa nhà cậu chín rồi kìa, vàng cả một góc. Gặt thử vài bụi đi, tay chân chưa quên đâu."),
            Mai("Chuột phải vào bụi lúa chín để gặt. Tớ đứng đây trông, đừng có mà ngất nữa đấy.") });

        /// <summary>Cảnh 6: Vòng triệu hồi (dẫn dắt chuyển sang isekai).</summary>
        public static WorldDialogueSequence CreateCircleDialogue() => new(CircleDialogue, new[] {
            Mai("Khoan đã... Dưới chân cậu, cái gì đang sáng vậy?!"),
            Self("Mặt đất rung lên. Những vòng chữ lạ đang xoay quanh mình, mỗi lúc một sáng hơn."),
            Mai("Nắm lấy tay tớ! Đừng có đi đâu hết!"),
            new WorldDialogueLine(VoiceSpeaker, "Hỡi linh hồn đến từ bên kia bầu trời... xin hãy nghe lời khẩn cầu của chúng ta.") });

        /// <summary>Cảnh 7: Về nhà.</summary>
        public static WorldDialogueSequence CreateHomecomingDialogue() => new(HomecomingDialogue, new[] {
            Na("Anh Hai! Anh đi đâu cả đêm vậy?! Cả làng đốt đuốc đi tìm anh đó!"),
            Mai("Tớ thấy hết rồi. Cái vòng sáng đó nuốt cậu mất ngay trước mắt tớ..."),
            Self("Anh... vừa ở một nơi khác. Một vương quốc trên trời."),
            Mai("Lần sau có đi đâu thì nói với tớ một tiếng. Hứa đi."),
            Na("Hứa đi anh Hai! Không là em mách mẹ!") });

        /// <summary>
        /// Hội thoại nào để nhân vật vẫy tay chào hoặc cúi chào, và ở dòng nào. Chỉ dòng đầu của
        /// một số hội thoại có dáng; các dòng khác trả về <see cref="Gesture.None"/>.
        /// </summary>
        public static Gesture GestureAt(ContentKey sequence, int line)
        {
            // Only the first line of a sequence (index 0) ever carries a gesture. Every later
            // index, including negative ones, gets None.
            if (line != 0) return Gesture.None;
            if (sequence == SisterDialogue || sequence == FriendDialogue || sequence == HomecomingDialogue) return Gesture.Wave;
            if (sequence == SeedDialogue || sequence == ElderDialogue) return Gesture.Bow;
            return Gesture.None;
        }

        /// <summary>
        /// Mục tiêu đang làm ở một bước. Tách khỏi hướng dẫn để dòng hướng dẫn không phải đoán công việc
        /// từ chuỗi gợi ý.
        /// </summary>
        public static Objective ObjectiveOf(Step step, int moves, Chore chores, Keys keys)
        {
            // Done and any undefined step have no case and return null. GuidanceLine then gives
            // null too.
            switch (step)
            {
                case Step.Wake:
                    // This entry is never marked done, so the Wake hint always shows this text.
                    return new Objective(step, "Tỉnh giấc", new[] { new ObjectiveEntry("Bạn vừa tỉnh dậy sau cơn sốt dài", false) });

                case Step.Movement:
                    // moves is the count of movement tries already made, checked against each Move
                    // value. With moves = 2, Look (0) and Walk (1) are done, Jump (2) is not.
                    // MoveCount (4) equals the number of Move values, so moves = 4 completes them
                    // all.
                    return new Objective(step, "Đồng bộ vận động", new[]
                    {
                        new ObjectiveEntry("Rê chuột để nhìn quanh căn phòng", moves > (int)Move.Look),
                        new ObjectiveEntry($"Bước đi: giữ {keys.Move}", moves > (int)Move.Walk),
                        new ObjectiveEntry($"Nhảy: nhấn {keys.Jump}", moves > (int)Move.Jump),
                        new ObjectiveEntry($"Chạy: giữ {keys.Sprint} trong khi bước", moves > (int)Move.Sprint),
                    });

                case Step.FindSister:
                    return new Objective(step, "Tiếng gọi ngoài cửa", new[]
                    {
                        new ObjectiveEntry("Có người gọi ngoài cửa. Ra gặp Bé Na", false, SisterSpeaker),
                    });

                case Step.OpenStatus:
                    return new Objective(step, "Bảng trạng thái", new[]
                    {
                        new ObjectiveEntry($"Mở bảng trạng thái: nhấn {keys.Status}, xem xong thì đóng lại", false),
                    });

                // Each chore is checked by its own bit, so they can finish in any order. The next
                // hint always follows this listed order. With only Medicine done, it reads "Việc
                // mẹ dặn (1/3): Mua …" for the seed.
                case Step.Chores:
                    return new Objective(step, "Việc mẹ dặn", new[]
                    {
                        new ObjectiveEntry("Mua \"Hạt lúa\" (giống) ở sạp Thím Sáu ngoài chợ", (chores & Chore.Seed) != 0, MerchantSpeaker),
                        new ObjectiveEntry("Lấy thang thuốc cuối ở chỗ Lan hái thuốc", (chores & Chore.Medicine) != 0, HerbalistSpeaker),
                        new ObjectiveEntry("Vào chào Cụ Trưởng làng", (chores & Chore.Elder) != 0, ElderSpeaker),
                    });

                case Step.ToField:
                    return new Objective(step, "Ra đồng", new[]
                    {
                        new ObjectiveEntry("Ra ruộng nhà mình ngoài cổng làng, Mai đang đợi", false, FriendSpeaker),
                    });

                // The key label is lowercased to sit mid-sentence. With the default label, the
                // hint reads "chuột phải vào bụi lúa".
                case Step.Harvest:
                    return new Objective(step, "Vụ gặt đầu", new[]
                    {
                        new ObjectiveEntry($"Gặt lúa chín ở ruộng nhà mình ({keys.Interact.ToLowerInvariant()} vào bụi lúa)", false),
                    });
            }
            return null;
        }

        /// <summary>
        /// Dòng hướng dẫn bám theo <see cref="ObjectiveOf"/>: việc kế tiếp chưa xong; khi mục tiêu có
        /// nhiều việc thì kèm <see cref="Objective.Title"/> và số việc đã xong.
        /// </summary>
        public static string? GuidanceLine(Objective? objective)
        {
            if (objective is null) return null;

            // When every entry is done, only the title is shown. Step objectives with a single
            // entry always pass false, so they never reach this.
            if (!objective.TryGetNext(out var next)) return objective.Title;
            // Single-entry objectives show the bare task text. Multi-entry ones add the title and
            // a done/total count, e.g. "Đồng bộ vận động (0/4): Rê chuột…".
            return objective.Entries.Count == 1
                ? next.Text
                : $"{objective.Title} ({objective.DoneCount}/{objective.Entries.Count}): {next.Text}";
        }

        /// <summary>Hướng dẫn mở đầu tương ứng từng bước (tiếng Việt). Dẫn xuất từ <see cref="ObjectiveOf"/>.</summary>
        public static string? Guidance(Step step) => GuidanceLine(ObjectiveOf(step, 0, Chore.None, Keys.Default));

        /// <summary>Việc mà người nói này giao; <see cref="Chore.None"/> nếu không có.</summary>
        public static Chore ChoreOf(ContentKey speaker)
        {
            // Only these three speakers give chores, each exactly one flag. Every other speaker,
            // including the sister and Mai, gives None.
            if (speaker == MerchantSpeaker) return Chore.Seed;
            if (speaker == HerbalistSpeaker) return Chore.Medicine;
            if (speaker == ElderSpeaker) return Chore.Elder;
            return Chore.None;
        }

        /// <summary>Hội thoại của một việc; null nếu không phải đúng một việc.</summary>
        public static WorldDialogueSequence CreateChoreDialogue(Chore chore)
        {
            // Only a single chore flag has a dialogue. None, All or any combination such as Seed |
            // Medicine returns null.
            switch (chore)
            {
                case Chore.Seed: return CreateSeedDialogue();
                case Chore.Medicine: return CreateMedicineDialogue();
                case Chore.Elder: return CreateElderDialogue();
            }
            return null;
        }

        /// <summary>Mọi hội thoại của cảnh mở đầu.</summary>
        public static IEnumerable<WorldDialogueSequence> All()
        {
            // Sequences are built anew on each enumeration and come in scene order. Chore
            // dialogues are listed as seed, medicine, elder.
            yield return CreateWakeDialogue();
            yield return CreateSisterCallDialogue();
            yield return CreateSisterDialogue();
            yield return CreateStatusWindowDialogue();
            yield return CreateSeedDialogue();
            yield return CreateMedicineDialogue();
            yield return CreateElderDialogue();
            yield return CreateFriendDialogue();
            yield return CreateCircleDialogue();
            yield return CreateHomecomingDialogue();
        }

        /// <summary>
        /// Phím trong câu hướng dẫn, thay vì ghi cứng "P" — đổi phím là câu hướng dẫn đổi theo.
        /// </summary>
        public readonly struct Keys
        {
            public Keys(string move, string jump, string sprint, string status, string interact)
            { Move = move; Jump = jump; Sprint = sprint; Status = status; Interact = interact; }

            public string Move { get; }
            public string Jump { get; }
            public string Sprint { get; }
            public string Status { get; }
            public string Interact { get; }

            /// <summary>
            /// These labels are what the no-argument Guidance shows, because it builds objectives
            /// from Default with zero moves and no chores.
            /// </summary>
            public static Keys Default => new Keys("W A S D", "Space", "Shift", "P", "Chuột phải");
        }

        /// <summary>
        /// Việc người trong thôn nhờ trước khi ra làm đồng cùng Mai (kịch bản: mua "Hạt lúa" ở sạp
        /// Thím Sáu, lấy thang thuốc cuối chỗ Lan hái thuốc, vào chào Cụ Trưởng).
        /// </summary>
        [Flags]
        public enum Chore { None = 0, Seed = 1 << 0, Medicine = 1 << 1, Elder = 1 << 2, All = Seed | Medicine | Elder, Errand = Seed, CaringForSick = Medicine }

        /// <summary>
        /// Dáng nhân vật khi nói, theo kịch bản. Chỉ là tín hiệu; lớp trình diễn đọc cái này rồi tự
        /// dựng dáng tương ứng.
        /// </summary>
        public enum Gesture { None, Wave, Bow }

        /// <summary>Bước vận động phải thử, theo đúng thứ tự kịch bản. Số của từng giá trị được so với số bước đã làm; đừng đổi thứ tự.</summary>
        public enum Move { Look, Walk, Jump, Sprint }

        /// <summary>Các bước của cảnh mở đầu (theo kịch bản). Giá trị số được lưu lại (xem <see cref="FromSaved"/>) — đừng đổi.</summary>
        public enum Step
        {
            Wake, FindSister, ToField, Harvest, Done, Movement, OpenStatus, Chores,
            // Other names callers use for the same steps.
            Waiting = Wake, Beginning = Wake, LookAround = Movement, SensoryTraining = Movement,
            BedroomCall = FindSister, ChildhoodFriend = FindSister, StatusHint = OpenStatus, StatusSheet = OpenStatus,
            Household = Chores, OpeningChoresDone = Chores, FriendCall = ToField, FarmAssignment = ToField,
            FieldWork = Harvest, FarmHarvest = Harvest, VoiceTransmission = Harvest, Aftermath = Done,
        }

        /// <summary>
        /// Thứ tự người chơi đi qua các bước.
        /// </summary>
        public static readonly Step[] PlayOrder =
        {
            Step.Wake, Step.Movement, Step.FindSister, Step.OpenStatus, Step.Chores, Step.ToField, Step.Harvest, Step.Done,
        };

        /// <summary>
        /// Một dòng mục tiêu: nên làm gì, đã xong chưa, và tuỳ chọn <see cref="Toward"/> — người mà
        /// việc này hướng tới (ví dụ việc "vào chào Cụ Trưởng" dẫn tới Cụ Trưởng làng).
        /// </summary>
        public readonly struct ObjectiveEntry
        {
            /// <summary>
            /// A default Toward means the task points at no particular speaker.
            /// </summary>
            public ObjectiveEntry(string text, bool done, ContentKey toward = default)
            {
                Text = text;
                Done = done;
                Toward = toward;
            }

            public string Text { get; }
            public bool Done { get; }

            /// <summary>Ai nên tiếp cận; <c>default</c> nếu việc không hướng vào người cụ thể.</summary>
            public ContentKey Toward { get; }
        }

        /// <summary>Một lần hiện: tiêu đề cố định của bước + các việc cần làm. Dẫn xuất từ <see cref="ObjectiveOf"/>.</summary>
        public sealed class Objective
        {
            /// <summary>
            /// The entries array is kept as passed, not copied. Later writes to it by the caller
            /// show through Entries and DoneCount.
            /// </summary>
            public Objective(Step step, string title, ObjectiveEntry[] entries)
            {
                Step = step;
                Title = title;
                Entries = entries;
            }

            public Step Step { get; }

            /// <summary>Giữ ổn định trong suốt bước — không nổ đếm "2/4" mỗi lần xong một việc.</summary>
            public string Title { get; }

            public IReadOnlyList<ObjectiveEntry> Entries { get; }

            /// <summary>
            /// Recounted on every read, so it always matches the current entries.
            /// </summary>
            public int DoneCount
            {
                get
                {
                    var count = 0;
                    foreach (var entry in Entries) if (entry.Done) count++;
                    return count;
                }
            }

            /// <summary>Việc đầu tiên chưa xong, theo thứ tự hiển thị (false khi không còn việc nào).</summary>
            public bool TryGetNext(out ObjectiveEntry next)
            {
                // Entries are scanned in display order, and the first unfinished one wins.
                foreach (var entry in Entries) if (!entry.Done) { next = entry; return true; }
                next = default;
                return false;
            }
        }
    }
}
