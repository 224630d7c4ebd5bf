using System.Collections.Generic;
using IxdeZa.Core.Content;

namespace IxdeZa.Packs.BuiltIn;

/// <summary>
/// The hero judgment at the palace: the king questions, the status board is opened as
/// the appraisal instrument, and the spell board is unlocked for a judged hero, who
/// then casts a spell and writes one of their own in the spell workshop.
///
/// The appraisal reports a line about memory that does not match (see
/// <see cref="Appraise"/>'s Ký ức line).
/// </summary>
public static class IsekaiHeroTrialContent
{
  // Dialogue ids.
  public static readonly ContentKey TrialRequestDialogue = ContentKey.Parse("isekai:dialogue/hero_trial_request");
  public static readonly ContentKey VerdictDialogue = ContentKey.Parse("isekai:dialogue/hero_trial_verdict");

  public readonly struct QuestStep
  {
    public QuestStep(string text, bool done)
    {
      Text = text;
      Done = done;
    }

    public string Text { get; }
    public bool Done { get; }
  }

  /// <summary>The quest's step list, rebuilt whole and never persistent. Once the status
  /// board has been opened, the spell steps are listed only for a judged hero.</summary>
  public static IReadOnlyList<QuestStep> QuestSteps(Step step, Keys keys, bool judgedHero)
  {
    List<QuestStep> steps = new List<QuestStep>();
    // A step counts as done once the current step is past it, so this one is done from
    // OpenSpellBoard on.
    steps.Add(new QuestStep("Mở Bảng trạng thái (" + keys.Status + ") trước mặt Đức vua", step > Step.OpenStatus));
    // Before the status board is opened, all four steps show. After that, a hero who was not
    // judged sees only this first, finished step.
    if (step <= Step.OpenStatus || judgedHero)
    {
      steps.Add(new QuestStep("Mở Bảng phép (" + keys.Spells + ")", step > Step.OpenSpellBoard));
      steps.Add(new QuestStep("Thi triển một phép (" + keys.Slots + ")", step > Step.FirstCast));
      steps.Add(new QuestStep("Viết một phép ở Xưởng phép, Biên dịch và gắn vào ô", step > Step.Workshop));
    }

    return steps;
  }

  public static readonly ContentKey SpellLessonDialogue = ContentKey.Parse("isekai:dialogue/hero_trial_spell_lesson");
  public static readonly ContentKey WorkshopLessonDialogue = ContentKey.Parse("isekai:dialogue/hero_trial_workshop");
  public static readonly ContentKey TrialEndDialogue = ContentKey.Parse("isekai:dialogue/hero_trial_end");

  /// <summary>The quest's name.</summary>
  public const string QuestName = "Phán định Anh hùng";

  /// <summary>The title the judgment grants.</summary>
  public const string JudgedHeroTitle = "Danh hiệu: Anh hùng của Thượng Khung";
  public const string QuestId = "isekai_hero_trial";
  public const string QuestChapter = "Chương 2 · Điện Triệu hồi";

  /// <summary>
  /// The quest's summary line.
  /// </summary>
  public const string QuestSummary = "Đức vua muốn biết kẻ bước ra từ vòng triệu hồi có thật là Anh hùng không. Bảng trạng thái sẽ phán định; nếu đúng, Bảng phép mở ra và ngươi phải chứng tỏ mình dùng được phép, rồi tự viết lấy một phép.";
  /// <summary>
  /// The title comes first and is the same string as JudgedHeroTitle.
  /// </summary>
  public static readonly string[] QuestRewards = { JudgedHeroTitle, "Bảng phép và Xưởng phép" };

  /// <summary>The innate mana maximum a hero must reach.</summary>
  public const int HeroManaThreshold = 60;

  private static WorldDialogueLine King(string text) => new WorldDialogueLine(IsekaiSummoningContent.KingSpeaker, text);
  private static WorldDialogueLine Princess(string text) => new WorldDialogueLine(IsekaiSummoningContent.PrincessSpeaker, text);
  private static WorldDialogueLine Herald(string text) => new WorldDialogueLine(IsekaiSummoningContent.HeraldSpeaker, text);
  private static WorldDialogueLine Self(string text) => new WorldDialogueLine(IsekaiSummoningContent.SelfSpeaker, text);

  // ── dialogue sequences ──

  public static WorldDialogueSequence CreateRequestDialogue(Keys keys)
  {
    return new WorldDialogueSequence(TrialRequestDialogue,
        Princess("Trước khi người nghỉ ngơi... theo lệ của Thượng Khung, ai được vòng triệu hồi đưa tới đều phải qua Phán định."),
        King("Vòng triệu hồi gọi kẻ có tố chất, nhưng không phải ai bước ra từ nó cũng là Anh hùng. Đã có lần nó mang về một kẻ chỉ biết bỏ chạy."),
        Self("(Phán định...? Nghe như đi thi vậy.)"),
        Princess("Xin người hãy mở Bảng trạng thái của mình. Ở thế giới này, bảng của người được triệu hồi sẽ tự lên tiếng."),
        Self("(Bảng trạng thái... cái khung chữ sáng hiện ra hôm mình tỉnh dậy sau cơn sốt.)"),
        Princess("Chỉ cần nhấn " + keys.Status + ". Mọi người trong điện sẽ cùng nghe lời phán định."));
  }

  public static WorldDialogueSequence CreateVerdictDialogue(Keys keys)
  {
    return new WorldDialogueSequence(VerdictDialogue,
        Herald("Bảng... bảng của ngài ấy sáng màu vàng kim! Kính bẩm Bệ hạ, là Anh hùng thật!"),
        King("Ha! Vậy là vòng triệu hồi không gọi nhầm người. Từ hôm nay, ngươi là Anh hùng của Thượng Khung."),
        Princess("Bảng phép của người cũng đã mở. Ấn ký Ánh sáng dẫn ma lực theo bốn phép đầu tiên."),
        Self("(Có điều... lúc nãy cái bảng khựng lại một nhịp ở dòng \"ký ức\". Mình nghe rõ mà.)"),
        Princess("Hãy mở Bảng phép, nhấn " + keys.Spells + ". Ta sẽ chỉ người cách dùng."));
  }

  public static WorldDialogueSequence CreateSpellLessonDialogue(Keys keys)
  {
    return new WorldDialogueSequence(SpellLessonDialogue,
        Princess("Mỗi phép đã học nằm trong một ô: " + keys.Slots + ". " + keys.Page + " lật sang trang ô thứ hai."),
        Princess("Hỏa tinh Tiễn bay theo hướng người nhìn. Phong bộ lướt người tới trước sáu bước."),
        Princess("Ánh sáng Hồi phục chữa cho đồng đội đang ngắm; không ngắm ai thì nó chữa cho chính người."),
        Princess("Ma lực tự hồi theo thời gian. Thử thi triển một phép đi, trong điện này không ai trách đâu."));
  }

  public static WorldDialogueSequence CreateWorkshopDialogue(Keys keys)
  {
    return new WorldDialogueSequence(WorkshopLessonDialogue,
        Princess("Tuyệt lắm! Lần đầu mà ma lực đã chảy gọn như vậy."),
        Princess("Phép ở thế giới này không chỉ là phép được ban. Người có thể tự viết phép ở Xưởng phép."),
        Princess("Mở Bảng phép (" + keys.Spells + "), chọn ◈ Xưởng phép. Lấy một mẫu, sửa tùy ý, đặt tên, rồi Biên dịch và gắn vào một ô."),
        King("Anh hùng đời trước tự viết được cả trăm phép. Ta muốn xem phép thứ nhất của ngươi."));
  }

  public static WorldDialogueSequence CreateEndDialogue()
  {
    return new WorldDialogueSequence(TrialEndDialogue,
        Princess("Phép của chính người... ánh sáng của nó cũng mang màu của người."),
        King("Tốt. Ngươi đã qua Phán định. Nghỉ lại Điện này, rồi xuống thành Thanh Vân xem dân của ta sống ra sao."),
        Self("(Anh hùng à... Còn chưa nhớ nổi mình là ai, đã thành Anh hùng của cả một vương quốc.)"));
  }

  /// <summary>
  /// The persistent task line, built from live action keys so a customized binding
  /// still reads true; null once no step remains.
  /// </summary>
  public static string Guidance(Step step, Keys keys)
  {
    // Done, and any value outside the enum, give null, meaning no task line.
    return step switch
    {
      Step.OpenStatus => "Phán định Anh hùng: mở Bảng trạng thái (" + keys.Status + ") để được phán định.",
      Step.OpenSpellBoard => "Phán định Anh hùng: mở Bảng phép (" + keys.Spells + ").",
      Step.FirstCast => "Phán định Anh hùng: thi triển một phép (" + keys.Slots + ").",
      Step.Workshop => "Phán định Anh hùng: viết một phép ở Xưởng phép (" + keys.Spells + " → ◈ Xưởng phép), Biên dịch và gắn vào ô.",
      _ => null,
    };
  }

  public static string Verdict(AppraisalFacts facts)
  {
    // Goes through IsHero alone, while the appraisal rows are computed apart from it.
    bool hero = IsHero(facts);
    return "Kết quả phán định: " + (hero ? "ANH HÙNG" : "KHÔNG PHẢI ANH HÙNG");
  }

  // ── the appraisal: the board reads what the save holds. The judgment is stateless and
  // re-derived on every call. ──

  /// <summary>What the rule demands: the summons accepted, the hero's seal, and mana
  /// at or above the threshold.</summary>
  public static bool IsHero(AppraisalFacts facts)
  {
    // The mana check is inclusive: a maximum of 60 passes and 59 fails.
    return facts.Outcome == IsekaiSummoningContent.AcceptedOutcome
        && facts.Seal == IsekaiSummoningContent.ArrivalSeal(BuiltInWorldPackIds.HeroMantleItem)
        && facts.ManaMaximum >= HeroManaThreshold;
  }

  public enum AppraisalMark : byte
  {
    Info,
    Pass,
    Fail,
    Glitch,
    Win = Pass,
    Loss = Fail,
    Mystery = Glitch
  }

  public readonly struct AppraisalLine
  {
    public AppraisalLine(string label, string value, AppraisalMark mark)
    {
      // A null label or value is stored as empty, so readers never get null.
      Label = label ?? string.Empty;
      Value = value ?? string.Empty;
      Mark = mark;
    }

    public string Label { get; }
    public string Value { get; }
    public AppraisalMark Mark { get; }
  }

  /// <summary>What the appraisal reads from the player's state - one snapshot, so every
  /// row agrees on the instant.</summary>
  public readonly struct AppraisalFacts
  {
    public AppraisalFacts(ContentKey outcome, string seal, int manaMaximum, IReadOnlyList<ContentKey> spells)
    {
      Outcome = outcome;
      Seal = seal;
      ManaMaximum = manaMaximum;
      Spells = spells;
    }

    public ContentKey Outcome { get; }
    public string Seal { get; }
    public int ManaMaximum { get; }
    public IReadOnlyList<ContentKey> Spells { get; }
  }

  public static IReadOnlyList<AppraisalLine> Appraise(AppraisalFacts facts)
  {
    // These three checks repeat IsHero. The board's rows and the Verdict line agree only while
    // both keep the same rules.
    bool accepted = facts.Outcome == IsekaiSummoningContent.AcceptedOutcome;
    string heroSeal = IsekaiSummoningContent.ArrivalSeal(BuiltInWorldPackIds.HeroMantleItem);
    bool sealed_ = facts.Seal == heroSeal;
    bool manaEnough = facts.ManaMaximum >= HeroManaThreshold;
    List<AppraisalLine> lines = new List<AppraisalLine>();
    // Rows come in a fixed order, and the list always has six of them.
    lines.Add(new AppraisalLine("Cá thể", "Người được triệu hồi · nguồn gốc: thế giới khác", AppraisalMark.Info));
    lines.Add(new AppraisalLine("Ý chí", accepted ? "đã chấp thuận lời triệu hồi" : "không chấp thuận lời triệu hồi", accepted ? AppraisalMark.Pass : AppraisalMark.Fail));
    // A null or empty seal shows as "không có". The seal is compared as an exact string.
    lines.Add(new AppraisalLine("Ấn ký", string.IsNullOrEmpty(facts.Seal) ? "không có" : facts.Seal, sealed_ ? AppraisalMark.Pass : AppraisalMark.Fail));
    // Reads, for example, "45 (cần 60)" with a Fail mark.
    lines.Add(new AppraisalLine("Ma lực bẩm sinh", facts.ManaMaximum + " (cần " + HeroManaThreshold + ")", manaEnough ? AppraisalMark.Pass : AppraisalMark.Fail));
    lines.Add(new AppraisalLine("Thuộc tính", Affinities(facts.Spells), AppraisalMark.Info));
    // Added on every appraisal, whatever the facts, as the last of six rows.
    lines.Add(new AppraisalLine("Ký ức", "...không khớp dữ liệu... bỏ qua", AppraisalMark.Glitch));
    return lines;
  }

  /// <summary>The distinct element names of the given spells, or "chưa rõ" when none
  /// is known.</summary>
  public static string Affinities(IReadOnlyList<ContentKey> spells)
  {
    List<string> names = new List<string>();
    // A null list is read as empty and yields "chưa rõ".
    if (spells != null)
    {
      for (int i = 0; i < spells.Count; i++)
      {
        string name = ElementName(spells[i]);
        // Spells with no element are skipped, and each element is kept once in first-seen order.
        // Ember bolt, wind step, ember bolt gives "Hỏa · Phong".
        if (name != null && !names.Contains(name))
        {
          names.Add(name);
        }
      }
    }

    return names.Count == 0 ? "chưa rõ" : string.Join(" · ", names);
  }

  /// <summary>
  /// The element name of a known spell, or null for any other.
  /// </summary>
  public static string ElementName(ContentKey spell)
  {
    // A spell not listed here adds nothing to the affinity line.
    if (spell == BuiltInWorldPackIds.EmberBoltAbility) return "Hỏa";
    if (spell == BuiltInWorldPackIds.WindStepAbility) return "Phong";
    if (spell == BuiltInWorldPackIds.HealingLightAbility) return "Quang";
    if (spell == BuiltInWorldPackIds.FrostBindAbility) return "Băng";
    if (spell == BuiltInWorldPackIds.StoneSkinAbility) return "Thạch";
    if (spell == BuiltInWorldPackIds.ArcaneWardAbility) return "Huyền";
    if (spell == BuiltInWorldPackIds.MeditationAbility) return "Tâm";

    return null;
  }

  /// <summary>The live action keys the task line names; a blank key falls back to its
  /// default.</summary>
  public readonly struct Keys
  {
    public Keys(string status, string spells, string slots, string page)
    {
      // A whitespace-only key counts as blank, so "  " still shows as P.
      Status = string.IsNullOrWhiteSpace(status) ? "P" : status;
      Spells = string.IsNullOrWhiteSpace(spells) ? "K" : spells;
      Slots = string.IsNullOrWhiteSpace(slots) ? "Z / X / C" : slots;
      Page = string.IsNullOrWhiteSpace(page) ? "Ctrl+Tab" : page;
    }

    public string Status { get; }
    public string Spells { get; }
    public string Slots { get; }
    public string Page { get; }

    /// <summary>
    /// Use this rather than default(Keys). The default struct skips the constructor, so all four
    /// keys would be null.
    /// </summary>
    public static Keys Default => new Keys(null, null, null, null);
  }

  /// <summary>
  /// Where the sequence stands.
  /// </summary>
  public enum Step
  {
    /// <summary>
    /// Order matters. QuestSteps compares steps with &lt; and &gt;, so a new step goes in its place
    /// in the sequence, before Done.
    /// </summary>
    OpenStatus,
    OpenSpellBoard,
    FirstCast,
    Workshop,
    /// <summary>
    /// At Done every listed step is done and Guidance returns null.
    /// </summary>
    Done,
    // Other names callers use for the same steps: the trial is assigned and inactive until the
    // appraisal, judged while the spell board waits, and a rejection ends it like completion.
    Inactive = OpenStatus,
    RequestAssigned = OpenStatus,
    Judged = OpenSpellBoard,
    ChooseSpellDomain = OpenSpellBoard,
    FirstSpellSet = FirstCast,
    SpellDelivered = Workshop,
    Rejected = Done,
    Complete = Done
  }
}
