/*
 * Turns an actor's ability state into a six-slot HUD model and draws it with Unity IMGUI. Both
 * public Build overloads take either a local runtime snapshot or a network wire snapshot. They
 * flatten it into unlocked handles, ready-at ticks and status views, then hand these to one shared
 * private Build that resolves each slot's content key in the active pack. Draw then lays the
 * finished model out as a header box plus a centred row of slot boxes. The model carries no tick,
 * so the caller must pass the current tick to Build and the tick rate to Draw.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Simulation;
using IxdeZa.Integrations.FishNet;
using IxdeZa.Packs.BuiltIn;

namespace IxdeZa.Bootstrap
{
    public sealed class IxdeZaIsekaiAbilityHudModel
    {
        /// <summary>
        /// Blank target or status text is swapped for a dash placeholder line, so Draw always has
        /// something to print; a null slot list throws at once.
        /// </summary>
        public IxdeZaIsekaiAbilityHudModel(int mana, int health, string target, string statuses,
            IReadOnlyList<IxdeZaIsekaiAbilitySlotHud> slots)
        {
            Mana = mana;
            Health = health;
            Target = string.IsNullOrWhiteSpace(target) ? "Mục tiêu: —" : target;
            Statuses = string.IsNullOrWhiteSpace(statuses) ? "Trạng thái: —" : statuses;
            Slots = slots ?? throw new ArgumentNullException(nameof(slots));
        }

        public int Mana { get; }
        public int Health { get; }
        public string Target { get; }
        public string Statuses { get; }
        public IReadOnlyList<IxdeZaIsekaiAbilitySlotHud> Slots { get; }
    }
	public static class IxdeZaIsekaiAbilityHud
	{
		/// <summary>
		/// AbilityKeys and AbilityNames are indexed by slot and must each keep exactly this many
		/// entries, or the slot loops read past their ends.
		/// </summary>
		public const int SlotCount = 6;

		public static ContentKey GetAbilityKey(int slot)
		{
			if (slot < 0 || slot >= SlotCount)
			{
				throw new ArgumentOutOfRangeException(nameof(slot));
			}
			return AbilityKeys[slot];
		}

		public static string GetAbilityName(int slot)
		{
			if (slot < 0 || slot >= SlotCount)
			{
				throw new ArgumentOutOfRangeException(nameof(slot));
			}
			return AbilityNames[slot];
		}

		/// <summary>
		/// A null actor still gives a full model through Empty, with all six slots locked. A
		/// resource the actor lacks reads as 0.
		/// </summary>
		public static IxdeZaIsekaiAbilityHudModel Build(
			ActiveWorldPackSet pack, AbilityActorRuntimeSnapshot actor, ContentHandle mana, ContentHandle health,
			ulong currentTick, string target)
		{
			if (pack == null)
			{
				throw new ArgumentNullException(nameof(pack));
			}
			if (actor == null)
			{
				return Empty(pack, target);
			}

			int manaAmount = actor.TryGetResource(mana, out int actualMana) ? actualMana : 0;
			int healthAmount = actor.TryGetResource(health, out int actualHealth) ? actualHealth : 0;
			var unlocked = new HashSet<uint>();
			foreach (ContentHandle ability in actor.UnlockedAbilities)
			{
				unlocked.Add(ability.Value);
			}
			var cooldowns = new Dictionary<uint, ulong>();
			foreach (AbilityCooldownRuntimeState cooldown in actor.AbilityState.Cooldowns)
			{
				// Dictionary.Add throws if the snapshot lists the same ability twice in its
				// cooldowns.
				cooldowns.Add(cooldown.Ability.Value, cooldown.ReadyAtTick);
			}
			var statuses = new List<StatusView>(actor.AbilityState.Statuses.Count);
			foreach (AbilityStatusRuntimeState status in actor.AbilityState.Statuses)
			{
				statuses.Add(new StatusView(InvocationName(pack, status.SourceInvocation),
					status.Stacks, status.ExpiresAtTick));
			}
			return Build(pack, manaAmount, healthAmount, unlocked, cooldowns, statuses, currentTick, target);
		}

		public static IxdeZaIsekaiAbilityHudModel BuildNetwork(
			ActiveWorldPackSet pack, IxdeZaAbilityActorSnapshotWire actor, ContentHandle mana,
			ContentHandle health, ulong currentTick, string target)
		{
			if (pack == null)
			{
				throw new ArgumentNullException(nameof(pack));
			}
			// An actor id of 0 is taken to mean no actor, the same as a null snapshot in the other
			// overload.
			if (actor.ActorId == 0UL)
			{
				return Empty(pack, target);
			}

			int manaAmount = actor.TryGetResource(mana, out int actualMana) ? actualMana : 0;
			int healthAmount = actor.TryGetResource(health, out int actualHealth) ? actualHealth : 0;
			// Null wire arrays are read as empty. Duplicate unlock handles collapse in the set,
			// but duplicate cooldown handles throw in the Add below.
			var unlocked = new HashSet<uint>(actor.UnlockedAbilityHandles ?? Array.Empty<uint>());
			var cooldowns = new Dictionary<uint, ulong>();
			if (actor.Cooldowns != null)
			{
				for (int i = 0; i < actor.Cooldowns.Length; i++)
				{
					cooldowns.Add(actor.Cooldowns[i].AbilityHandle, actor.Cooldowns[i].ReadyAtTick);
				}
			}
			var statuses = actor.Statuses != null ? new List<StatusView>(actor.Statuses.Length) : new List<StatusView>(0);
			if (actor.Statuses != null)
			{
				for (int i = 0; i < actor.Statuses.Length; i++)
				{
					IxdeZaAbilityStatusWire status = actor.Statuses[i];
					statuses.Add(new StatusView(StatusSourceName(pack, status), status.Stacks, status.ExpiresAtTick));
				}
			}
			return Build(pack, manaAmount, healthAmount, unlocked, cooldowns, statuses, currentTick, target);
		}

		/// <summary>
		/// NotReady and EventMismatch share one retry message. Any status not listed here falls
		/// through to a generic server-rejection line that ends with the enum name.
		/// </summary>
		public static string FormatRejection(AbilityResultStatus status)
		{
			switch (status)
			{
				case AbilityResultStatus.NotUnlocked: return "Phép này chưa học. Mở Bảng phép để xem các phép đã học và gắn chúng vào ô.";
				case AbilityResultStatus.NotReady:
				case AbilityResultStatus.EventMismatch: return "Trạng thái vừa thay đổi; hãy ngắm lại và thử lần nữa.";
				case AbilityResultStatus.InvalidTarget: return "Mục tiêu không hợp lệ cho phép này.";
				case AbilityResultStatus.OutOfRange: return "Mục tiêu ở ngoài tầm thi triển.";
				case AbilityResultStatus.Blocked: return "Tầm nhìn tới mục tiêu đang bị che.";
				case AbilityResultStatus.InsufficientResource: return "Không đủ mana để thi triển.";
				case AbilityResultStatus.OnCooldown: return "Phép vẫn đang hồi chiêu.";
				case AbilityResultStatus.ActorBusy: return "Một phép khác đang được thi triển.";
			}
			return "Phép bị server từ chối: " + status + ".";
		}

		public static void Draw(IxdeZaIsekaiAbilityHudModel model, uint ticksPerSecond)
		{
			// A zero tick rate must stop here, because FormatSeconds divides by it.
			if (model == null || model.Slots.Count == 0 || ticksPerSecond == 0U)
			{
				return;
			}

			float width = Mathf.Min(Screen.width - 24f, 610f);
			// HP and mana are always printed out of a fixed 100, whatever the actor's real
			// maximums are.
			GUI.Box(new Rect(12f, 184f, width, 48f), "HP " + model.Health.ToString() + "/100 | Mana " + model.Mana.ToString() + "/100 | " + model.Target + "\n" + model.Statuses);
			float totalWidth = Mathf.Max(0f, Screen.width - 24f);
			// Width is 116 at most, and otherwise the space left after five 4-pixel gaps, divided
			// by six. On a 1920-wide screen, (1896 - 20) / 6 ≈ 312, so the slot is 116 wide. The
			// row is then 116 × 6 + 20 = 716 wide, and originX = (1920 - 716) / 2 = 602.
			float slotWidth = Mathf.Min(116f, (totalWidth - 20f) / SlotCount);
			float contentWidth = slotWidth * SlotCount + 20f;
			float originX = (Screen.width - contentWidth) * 0.5f;
			float originY = Screen.height - 138f;
			// GUI.color is shared IMGUI state. It is saved here and restored after the loop so the
			// tints do not spill into later GUI calls.
			Color previous = GUI.color;
			for (int i = 0; i < model.Slots.Count; i++)
			{
				IxdeZaIsekaiAbilitySlotHud slot = model.Slots[i];
				// Locked beats cooldown: a locked slot is grey even if a cooldown is recorded for
				// it. An unlocked slot is amber while cooling down and light blue when ready.
				GUI.color = !slot.Unlocked
					? new Color(0.55f, 0.55f, 0.55f, 1f)
					: slot.RemainingCooldownTicks > 0UL
						? new Color(1f, 0.72f, 0.25f, 1f)
						: new Color(0.65f, 0.9f, 1f, 1f);
				string state = !slot.Unlocked
					? "KHÓA"
					: slot.RemainingCooldownTicks > 0UL
						? FormatSeconds(slot.RemainingCooldownTicks, ticksPerSecond).ToString() + "s"
						: "SẴN SÀNG";
				// The label numbers slots from 1 after the "S+" prefix, so slot index 0 shows as
				// "S+1".
				GUI.Box(new Rect(originX + i * (slotWidth + 4f), originY, slotWidth, 62f),
					"S+" + (slot.Slot + 1).ToString() + "  " + slot.Name + "\n"
					+ slot.ManaCost.ToString() + " mana | " + state);
			}
			GUI.color = previous;
		}

		private static IxdeZaIsekaiAbilityHudModel Build(ActiveWorldPackSet pack, int mana, int health,
			HashSet<uint> unlocked, Dictionary<uint, ulong> cooldowns, IReadOnlyList<StatusView> statuses,
			ulong currentTick, string target)
		{
			var slots = new IxdeZaIsekaiAbilitySlotHud[SlotCount];
			for (int i = 0; i < SlotCount; i++)
			{
				ContentHandle ability = pack.Content.Resolve(AbilityKeys[i]);
				// Every cost amount is summed, whatever its resource, and the total is shown as
				// the mana cost.
				int manaCost = SumCosts(pack.GetAbility(ability).Costs);
				// The subtraction runs only when ready is later than the current tick, so the
				// unsigned value cannot wrap. For example, ready 130 at tick 100 leaves 30 ticks;
				// a ready tick of 100 or less leaves 0.
				ulong remaining = cooldowns.TryGetValue(ability.Value, out ulong ready) && ready > currentTick ? ready - currentTick : 0UL;
				slots[i] = new IxdeZaIsekaiAbilitySlotHud(i, AbilityNames[i], manaCost,
					unlocked.Contains(ability.Value), remaining);
			}
			string statusText = FormatStatuses(statuses, currentTick);
			return new IxdeZaIsekaiAbilityHudModel(mana, health, target,
				string.IsNullOrEmpty(statusText) ? "Trạng thái: —" : "Trạng thái: " + statusText,
				slots);
		}

		private static int SumCosts(IReadOnlyList<ResolvedAbilityCostDefinition> costs)
		{
			int total = 0;
			for (int i = 0; i < costs.Count; i++)
			{
				total += costs[i].Amount;
			}
			return total;
		}

		private static string FormatStatuses(IReadOnlyList<StatusView> statuses, ulong currentTick)
		{
			// A status whose ExpiresAtTick equals the current tick counts as expired and is
			// hidden.
			var visible = new List<StatusView>();
			for (int i = 0; i < statuses.Count; i++)
			{
				if (statuses[i].ExpiresAtTick > currentTick)
				{
					visible.Add(statuses[i]);
				}
			}
			if (visible.Count == 0)
			{
				return string.Empty;
			}
			// Insertion sort by ordinal label. Equal labels keep their input order, so the text
			// stays steady between frames.
			for (int i = 1; i < visible.Count; i++)
			{
				StatusView value = visible[i];
				int position = i - 1;
				while (position >= 0 && string.CompareOrdinal(visible[position].SourceLabel, value.SourceLabel) > 0)
				{
					visible[position + 1] = visible[position];
					position--;
				}
				visible[position + 1] = value;
			}
			var builder = new StringBuilder();
			for (int i = 0; i < visible.Count; i++)
			{
				if (i > 0)
				{
					builder.Append(" | ");
				}
				StatusView status = visible[i];
				builder.Append(status.SourceLabel);
				builder.Append(' ');
				// Status durations always use 20 ticks per second here, not the rate passed to
				// Draw. For example, expiry 145 at tick 100 gives 45 ticks, and (45 + 19) / 20 =
				// 3, so the line reads "3s".
				builder.Append(FormatSeconds(status.ExpiresAtTick - currentTick, 20U));
				builder.Append('s');
				// The stack count is shown only above one, as in "Ember Bolt 3s x3".
				if (status.Stacks > 1)
				{
					builder.Append(" x");
					builder.Append(status.Stacks);
				}
			}
			return builder.ToString();
		}

		private static IxdeZaIsekaiAbilityHudModel Empty(ActiveWorldPackSet pack, string target)
		{
			// Tick 0 with no cooldowns and no statuses yields six locked, ready slots and the dash
			// status line.
			return Build(pack, 0, 0, new HashSet<uint>(), new Dictionary<uint, ulong>(),
				Array.Empty<StatusView>(), 0UL, target);
		}

		/// <summary>
		/// A handle of 0 maps to "Unknown". A handle that matches one of the six slot abilities
		/// gets that slot's display name. Any other handle falls back to its declaration key text,
		/// resolving every slot key on each call.
		/// </summary>
		private static string AbilityName(ActiveWorldPackSet pack, uint handleValue)
		{
			if (handleValue == 0U)
			{
				return "Unknown";
			}
			var handle = new ContentHandle(handleValue);
			for (int i = 0; i < SlotCount; i++)
			{
				if (pack.Content.Resolve(AbilityKeys[i]) == handle)
				{
					return AbilityNames[i];
				}
			}
			string identity = pack.Content.GetDeclaration(handle).Key.ToString();
			return identity;
		}

		private static string InvocationName(ActiveWorldPackSet pack, AbilityInvocation invocation)
		{
			return invocation.IsAuthored
				? AbilityName(pack, invocation.AuthoredAbility.Value)
				: FormulaName(invocation.FormulaId.Value, invocation.FormulaRevision);
		}

		private static string StatusSourceName(ActiveWorldPackSet pack, IxdeZaAbilityStatusWire status)
		{
			return status.IsAuthored
				? AbilityName(pack, status.SourceAbilityHandle)
				: FormulaName(status.SourceFormulaId, status.SourceFormulaRevision);
		}

		private static string FormulaName(ulong formulaId, uint revision)
		{
			// Either part being zero marks the formula as unknown. Otherwise id and revision use
			// invariant culture, so the digits do not depend on the client locale.
			return formulaId == 0UL || revision == 0U
				? "Công thức không xác định"
				: "Công thức #" + formulaId.ToString(CultureInfo.InvariantCulture) + " r" + revision.ToString(CultureInfo.InvariantCulture);
		}

		private static ulong FormatSeconds(ulong ticks, uint ticksPerSecond)
		{
			// Ceiling division, so any leftover part of a second counts as a whole one: 21 ticks
			// at 20 per second shows 2, and 20 ticks shows 1.
			return (ticks + ticksPerSecond - 1UL) / ticksPerSecond;
		}

		private static readonly ContentKey[] AbilityKeys =
		{
			BuiltInWorldPackIds.ArcaneWardAbility,
			BuiltInWorldPackIds.EmberBoltAbility,
			BuiltInWorldPackIds.FrostBindAbility,
			BuiltInWorldPackIds.StoneSkinAbility,
			BuiltInWorldPackIds.HealingLightAbility,
			BuiltInWorldPackIds.WindStepAbility
		};

		private static readonly string[] AbilityNames =
		{
			"Arcane Ward",
			"Ember Bolt",
			"Frost Bind",
			"Stone Skin",
			"Healing Light",
			"Wind Step"
		};

		private readonly struct StatusView
		{
			public StatusView(string sourceLabel, byte stacks, ulong expiresAtTick)
			{
				// A blank source label becomes a fixed unknown label, so the sort and the text
				// always have a non-null string.
				SourceLabel = string.IsNullOrWhiteSpace(sourceLabel) ? "Không xác định" : sourceLabel;
				Stacks = stacks;
				ExpiresAtTick = expiresAtTick;
			}

			public string SourceLabel { get; }
			public byte Stacks { get; }
			public ulong ExpiresAtTick { get; }
		}
	}
}
