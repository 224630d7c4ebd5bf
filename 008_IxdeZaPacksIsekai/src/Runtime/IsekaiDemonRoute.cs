/*
 * Script and quest-log text for the demon-throne branch. The Create methods build a fixed dialogue
 * sequence for each beat. Guidance, QuestSummary, QuestSteps, FolkTopic and FolkAnswer map the
 * caller's current Step, the rolled IsekaiDemonFolk.Folk and a crystal count to display text. No
 * route state is held here. The Folk may be null, and the methods then fall back to a generic
 * demon-folk name or a default temper. The crystal target of 3 is written inline in dialogue,
 * guidance, steps and answers, so changing it means changing every one of them.
 */
using System;
using System.Collections.Generic;
using IxdeZa.Core.Content;
using IxdeZa.Packs.BuiltIn;

namespace IxdeZa.Packs.Isekai.Runtime
{
    public static class IsekaiDemonRoute
    {
        /// <summary>
        /// ThroneName is also what SpeakerName returns for ThroneSpeaker.
        /// </summary>
        public const string ThroneName = "Ngai Thống Khổ";
        public const string QuestId = "isekai_demon_route";
        public const string QuestChapter = "Nhánh Ma Vương · Ngai Thống Khổ";
        public const string QuestTitle = "Kẻ suýt thức tỉnh";

        /// <summary>
        /// Parsed once when the type loads. Speaker keys are compared with == in SpeakerName and
        /// SpeakerRole, and dialogue keys label each sequence built below.
        /// </summary>
        public static readonly ContentKey ThroneSpeaker = ContentKey.Parse("isekai:speaker/throne_of_suffering");
        public static readonly ContentKey FolkSpeaker = ContentKey.Parse("isekai:speaker/abyss_folk");
        public static readonly ContentKey VisionDialogue = ContentKey.Parse("isekai:dialogue/demon_vision");
        public static readonly ContentKey StewardDialogue = ContentKey.Parse("isekai:dialogue/demon_steward");
        public static readonly ContentKey FolkDialogue = ContentKey.Parse("isekai:dialogue/demon_folk");
        public static readonly ContentKey CrystalsDoneDialogue = ContentKey.Parse("isekai:dialogue/demon_crystals_done");
        public static readonly ContentKey SecondVisionDialogue = ContentKey.Parse("isekai:dialogue/demon_second_vision");
        public static readonly ContentKey EpilogueDialogue = ContentKey.Parse("isekai:dialogue/demon_epilogue");

        public static readonly int[] FirstAwakening = { 12, 31, 47, 66, 88, 97, 99 };
        public static readonly int[] SecondAwakening = { 64, 81, 93, 98, 99 };

        /// <summary>
        /// QuestSummary and QuestSteps compare steps with &lt; and &gt;, so the numeric order from
        /// Vision (0) to Done (5) must be kept.
        /// </summary>
        public enum Step
        {
            Vision = 0,
            Steward = 1,
            MeetFolk = 2,
            Crystals = 3,
            ReturnToThrone = 4,
            Done = 5,
            // The names the offline root's route record uses for the same steps.
            None = Vision,
            FindGate = Vision,
            MetSteward = Steward,
            SeeFolk = MeetFolk,
            NeedsCrystals = Crystals,
            Enthroned = ReturnToThrone,
            /// <summary>
            /// Enthroned and ThroneResolved share value 4 with ReturnToThrone, and None and
            /// FindGate share 0 with Vision. A switch over Step can therefore hold only one case
            /// per value and cannot tell aliases apart.
            /// </summary>
            ThroneResolved = ReturnToThrone,
            PrototypeEnd = Done
        }

        /// <summary>
        /// The throne and demon-folk speakers are resolved here. Any other key, including the self
        /// and steward speakers, goes to IsekaiSummoningContent.
        /// </summary>
        public static string SpeakerName(ContentKey speaker, IsekaiDemonFolk.Folk folk)
        {
            if (speaker == ThroneSpeaker)
            {
                return ThroneName;
            }

            if (speaker == FolkSpeaker)
            {
                return folk == null ? "Kẻ ma tộc" : folk.Name;
            }

            return IsekaiSummoningContent.SpeakerName(speaker);
        }

        /// <summary>
        /// Shorthands that pair one speaker key with a line. Self and Steward reuse keys from
        /// IsekaiSummoningContent.
        /// </summary>
        private static WorldDialogueLine Throne(string text)
        {
            return new WorldDialogueLine(ThroneSpeaker, text);
        }

        private static WorldDialogueLine Self(string text)
        {
            return new WorldDialogueLine(IsekaiSummoningContent.SelfSpeaker, text);
        }

        private static WorldDialogueLine Steward(string text)
        {
            return new WorldDialogueLine(IsekaiSummoningContent.StewardSpeaker, text);
        }

        private static WorldDialogueLine Folk(string text)
        {
            return new WorldDialogueLine(FolkSpeaker, text);
        }

        public static WorldDialogueSequence CreateVision()
        {
            return new WorldDialogueSequence(
                VisionDialogue,
                Throne("...Lại một linh hồn nữa ngồi lên ta."),
                Throne("Ta là Ngai Thống Khổ. Mọi vị vua của Vực thẳm đều phải đau cùng ta trước khi ta nhận họ."),
                Throne("Ngươi nghe thấy chưa? Tiếng khóc của những kẻ đã ngồi đây trước ngươi."),
                Self("Đau quá... như có ai đang rút từng đốt xương ra khỏi người mình..."),
                Throne("Đừng chống lại. Thả mình xuống. Mở mắt ra mà nhìn ngai vàng của ngươi."),
                Throne("...Khoan. Có một sợi dây. Linh hồn ngươi vẫn còn buộc vào một nơi khác."));
        }

        /// <summary>
        /// The last line names the rolled folk, pointing the player to the MeetFolk step. A null
        /// folk gets a generic phrase.
        /// </summary>
        public static WorldDialogueSequence CreateStewardDialogue(IsekaiDemonFolk.Folk folk)
        {
            return new WorldDialogueSequence(
                StewardDialogue,
                Steward("Ngài tỉnh rồi! Thưa Ma Vương... à không, thưa ngài. Chỉ suýt chút nữa thôi."),
                Steward("Ngai Thống Khổ đã ngủ một nghìn năm. Nó gần như nhận ngài, rồi lại buông ra."),
                Self("Nó nói linh hồn tôi còn buộc vào nơi khác... Một ngôi làng. Một ruộng lúa."),
                Steward("Một sợi dây về quê nhà. Ma tố của Vực này đủ nặng để làm sợi dây đó lỏng ra, nếu ngài hấp thụ được Vực tinh."),
                Steward("Còn trên trời kia, vương quốc bay vừa gọi một Anh hùng. Kẻ đó đã từ chối họ. Kẻ đó chính là ngài."),
                Self("Vậy ra từ chối cũng là một câu trả lời."),
                Steward("Ấn ký Vực thẳm đã hiện trên tay ngài. Xin khoác lấy bộ áo của ngai này."),
                Steward((folk == null ? "Một kẻ ma tộc" : folk.Name) + " đã đứng chờ dưới chân ngai từ lúc ngai rung lên. Ngài nên gặp người đó trước."));
        }

        public static WorldDialogueSequence CreateFolkDialogue(IsekaiDemonFolk.Folk folk)
        {
            // Built in a list because the first four lines depend on temper, while the last three
            // are shared by every temper.
            var lines = new List<WorldDialogueLine>();
            var name = folk == null ? "Kẻ ma tộc" : folk.Name;
            // A null folk counts as Trader here, but FolkAnswer treats a null folk as Warden, so
            // the two can disagree for the same missing folk.
            switch (folk == null ? IsekaiDemonFolk.Temper.Trader : folk.Temper)
            {
                case IsekaiDemonFolk.Temper.Trader:
                    lines.Add(Folk("Ồ, vị vua mới đây rồi. Ta là " + name + ", buôn bán khắp Vực Ma, cái gì cũng có giá cả."));
                    lines.Add(Folk("Ngai vừa nhả ngài ra, đúng không? Nhìn mặt là biết. Ngai ấy kén chọn lắm."));
                    lines.Add(Self("Ông... à, người biết cách làm nó nhận tôi sao?"));
                    lines.Add(Folk("Biết chứ. Lần này ta cho không, coi như quà ra mắt. Lần sau thì tính tiền."));
                    break;
                case IsekaiDemonFolk.Temper.Scholar:
                    lines.Add(Folk("Ngài đến rồi. Ta là " + name + ", người chép sử cho những vị vua chưa từng tỉnh dậy."));
                    lines.Add(Folk("Mười ba người đã ngồi lên Ngai Thống Khổ trước ngài. Không ai đi quá chín mươi chín phần trăm."));
                    lines.Add(Self("Còn phần trăm cuối cùng?"));
                    lines.Add(Folk("Là thứ họ không chịu buông. Một cái tên, một mái nhà... Ngai không nhận kẻ còn đường về."));
                    break;
                default:
                    lines.Add(Folk("Hừm. Ta là " + name + ". Ta đứng gác cái ngai này từ trước khi Quản gia biết đi."));
                    lines.Add(Folk("Ngài trông yếu quá. Ngai mà cũng chọn loại người này sao?"));
                    lines.Add(Self("Nó đâu có chọn. Nó nhả tôi ra đấy thôi."));
                    lines.Add(Folk("Ha! Thành thật đấy. Được, ta chỉ cho ngài một lần. Làm không nổi thì đừng quay lại."));
                    break;
            }

            lines.Add(Folk("Quanh ngai, đất cháy mọc lên những viên Vực tinh. Thứ đá đó đặc ma tố của cả Vực thẳm."));
            // The crystal count is the literal 3, the same target used in Guidance, QuestSteps and
            // FolkAnswer.
            lines.Add(Folk("Tìm " + 3 + " viên, đặt tay lên (chuột phải) để hấp thụ. Rồi quay về ngồi lên ngai lần nữa."));
            lines.Add(Folk("Cẩn thận: ma tố vào người sẽ ồn ào lắm. Có khi ngài sẽ nghe thấy tiếng của cả những kẻ đã chết."));
            return new WorldDialogueSequence(FolkDialogue, lines.ToArray());
        }

        public static WorldDialogueSequence CreateCrystalsDone()
        {
            return new WorldDialogueSequence(
                CrystalsDoneDialogue,
                Self("Đủ rồi... Ma tố chảy trong người nặng như chì."),
                Throne("(vọng từ xa) Về đây. Về với ta."));
        }

        public static WorldDialogueSequence CreateSecondVision()
        {
            return new WorldDialogueSequence(
                SecondVisionDialogue,
                Throne("Ngươi mang ma tố về cho ta. Tốt lắm."),
                Throne("Giờ thì buông ra. Cái làng nhỏ, ruộng lúa vàng, tất cả chỉ là giấc mơ của một kẻ phàm."),
                Self("..."),
                Throne("Buông ra, và ngươi sẽ là vua."),
                Self("(Có tiếng ai gọi, rất xa: \"Anh Hai ơi! Gặt xong về sớm nha!\")"),
                Self("...Na?"),
                Throne("Chừng nào ngươi còn nhớ tên một ai đó ở thế giới cũ, ngươi chưa thể là vua của ta."));
        }

        public static WorldDialogueSequence CreateEpilogue(IsekaiDemonFolk.Folk folk)
        {
            return new WorldDialogueSequence(
                EpilogueDialogue,
                Steward("Chưa phải lúc, thưa ngài. Nhưng ngai đã nhớ mặt ngài rồi."),
                Self("Tôi không muốn quên con bé. Nếu làm vua nghĩa là phải quên, thì..."),
                Folk("Thì ngài sẽ là vị vua đầu tiên tìm ra đường khác. Ta sẽ chờ xem."),
                Steward("Khối pha lê kết giới bên cạnh ngai vẫn đưa ngài về quê nhà. Vực Ma sẽ chờ ngài trở lại."));
        }

        /// <summary>
        /// Returns the on-screen hint for a step, or null for Vision and Steward. crystals is
        /// printed as given, so 2 shows (2/3), and it is not clamped the way QuestSteps clamps it.
        /// </summary>
        public static string Guidance(Step step, IsekaiDemonFolk.Folk folk, int crystals)
        {
            switch (step)
            {
                case Step.MeetFolk:
                    return "Gặp " + (folk == null ? "kẻ ma tộc" : folk.Name) + " đang chờ dưới chân Ngai Thống Khổ.";
                case Step.Crystals:
                    return "Tìm Vực tinh trong vùng đất cháy quanh ngai và chuột phải để hấp thụ (" + crystals + "/" + 3 + ").";
                case Step.ReturnToThrone:
                    return "Ma tố đã đủ. Quay về ngồi lên Ngai Thống Khổ.";
                case Step.Done:
                    return "Ngai đã nhớ mặt bạn. Pha lê kết giới bên ngai đưa bạn về quê nhà (chuột phải).";
                default:
                    return null;
            }
        }

        /// <summary>
        /// Tests thresholds from the highest step down, so each branch covers its step and all
        /// later ones. For example, MeetFolk (2) fails all three tests and gets the opening text,
        /// just like Vision and Steward.
        /// </summary>
        public static string QuestSummary(Step step)
        {
            if (step >= Step.Done)
            {
                return "Hai lần ngai kéo bạn xuống, hai lần tiếng Bé Na gọi bạn về. Ngai đã nhớ mặt bạn; Vực Ma sẽ chờ.";
            }

            if (step >= Step.ReturnToThrone)
            {
                return "Ba khối Vực tinh đã tan vào người bạn. Ngai Thống Khổ đang gọi, lần này mạnh hơn.";
            }

            if (step >= Step.Crystals)
            {
                return "Kẻ ma tộc dưới chân ngai nói: chỉ ma tố của chính Vực Ma mới giữ được bạn tỉnh táo trên ngai.";
            }

            return "Vòng triệu hồi ném bạn vào Vực Ma. Chiếc ngai đen đã nhận ra bạn, và suýt đánh thức thứ gì đó trong bạn.";
        }

        /// <summary>
        /// Builds the five quest-log entries in order, each flagged true once step has moved past
        /// it. At Done every entry is true, and at Vision none are.
        /// </summary>
        public static (string, bool)[] QuestSteps(Step step, IsekaiDemonFolk.Folk folk, int crystals)
        {
            // The shown count is clamped to 0 to 3, so crystals 5 shows 3 and -1 shows 0. Once
            // past the Crystals step it is forced to 3 whatever count is passed.
            int shown = Math.Max(0, Math.Min(crystals, 3));
            if (step > Step.Crystals)
            {
                shown = 3;
            }

            return new (string, bool)[]
            {
                ("Chạm vào Ngai Thống Khổ", step > Step.Vision),
                ("Nghe quản gia Vực Ma", step > Step.Steward),
                ("Gặp " + (folk == null ? "kẻ ma tộc" : folk.Name) + " dưới chân ngai", step > Step.MeetFolk),
                ("Hấp thụ Vực tinh quanh ngai (" + shown + "/" + 3 + ")", step > Step.Crystals),
                ("Ngồi lại lên Ngai Thống Khổ", step > Step.ReturnToThrone)
            };
        }

        /// <summary>
        /// Returns a subtitle for a speaker, or null for any speaker not listed, such as the self
        /// speaker. The folk's role comes from IsekaiDemonFolk.Title and so follows its temper.
        /// </summary>
        public static string SpeakerRole(ContentKey speaker, IsekaiDemonFolk.Folk folk)
        {
            if (speaker == ThroneSpeaker)
            {
                return "Tiếng vọng từ ngai";
            }

            if (speaker == FolkSpeaker)
            {
                return folk == null ? "Ma tộc" : IsekaiDemonFolk.Title(folk);
            }

            if (speaker == IsekaiSummoningContent.StewardSpeaker)
            {
                return "Quản gia Vực Ma";
            }

            return null;
        }

        /// <summary>
        /// Returns the label of the topic the player can raise with the folk at each step, and null
        /// before MeetFolk.
        /// </summary>
        public static string FolkTopic(Step step)
        {
            switch (step)
            {
                case Step.MeetFolk:
                    return "Hỏi về Ngai Thống Khổ";
                case Step.Crystals:
                    return "Hỏi lại về Vực tinh";
                case Step.ReturnToThrone:
                    return "Ma tố đã đủ";
                case Step.Done:
                    return "Hỏi về con đường khác";
                default:
                    return null;
            }
        }

        /// <summary>
        /// A null folk answers as Warden. MeetFolk has no case here, so it returns null, as do
        /// earlier steps.
        /// </summary>
        public static string FolkAnswer(Step step, IsekaiDemonFolk.Folk folk, int crystals)
        {
            var temper = folk == null ? IsekaiDemonFolk.Temper.Warden : folk.Temper;
            // Crystals still to find, floored at zero: crystals 1 gives 2 and crystals 4 gives 0.
            int remaining = Math.Max(0, 3 - crystals);
            switch (step)
            {
                case Step.Crystals:
                    switch (temper)
                    {
                        case IsekaiDemonFolk.Temper.Trader:
                            return "Còn " + remaining + " khối nữa. Vực tinh mọc ở chỗ đất cháy sáng nhất, tím như mắt mèo đêm. Lấy đi, lần này ta không lấy tiền.";
                        case IsekaiDemonFolk.Temper.Scholar:
                            return "Sử chép rằng ma tố đọng lại thành tinh thể nơi đất chết hẳn. Còn " + remaining + " khối. Đặt tay lên và để nó tự tìm đường vào người ngươi.";
                        default:
                            return "Còn " + remaining + " khối. Đi vòng quanh ngai, nhìn chỗ lấp lánh trên đất đen. Đừng đi quá xa rìa Vực.";
                    }
                case Step.ReturnToThrone:
                    // At this step only Scholar has its own line, and Trader and Warden share the
                    // other one.
                    return temper == IsekaiDemonFolk.Temper.Scholar
                        ? "Ma tố đã ở trong ngươi. Lần này ngai sẽ kéo mạnh hơn. Ta sẽ chép lại những gì xảy ra."
                        : "Ta cảm thấy được. Lên ngai đi, lần này đừng buông tay giữa chừng.";
                case Step.Done:
                    // Here Trader is the only distinct voice, and Scholar and Warden share the
                    // first answer.
                    if (temper != IsekaiDemonFolk.Temper.Trader)
                    {
                        return "Chưa có vị vua nào bước xuống khỏi ngai mà vẫn nhớ tên người thân. Nếu có con đường khác, ngươi sẽ là người tìm ra.";
                    }

                    return "Một vị vua không chịu quên người thân... Thứ hàng hiếm như thế, ta chưa bán bao giờ. Ta sẽ chờ xem.";
                default:
                    return null;
            }
        }
    }
}
