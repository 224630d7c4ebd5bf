/*
 * Defines the plain values that pass between the player interface and the game core. An action
 * struct can only be built through validating factory methods. A submission wrapper reports
 * whether the outcome of an action is not ready, pending, accepted or rejected. Immutable
 * snapshots of a bench table, masteries, a holding station, a formula draft, attributes and worn
 * items reject or clamp bad input in their constructors. A static map turns built-in content keys
 * into localization keys for display, and it looks up ability descriptions from the name key
 * rather than from the ability key. No state is shared between these types, and each instance
 * holds only what its constructor stored.
 */
using System;
using System.Collections.Generic;
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Simulation;
namespace IxdeZa.UI
{
// Player interface intent crosses one seam.
public readonly struct IxdeZaPlayerUiAction
{
	/// <summary>
	/// Private, so instances come only from the factories below or from default. The optional
	/// arguments let each factory set just the fields its kind uses, and the rest stay a default
	/// key or 0.
	/// </summary>
	private IxdeZaPlayerUiAction(IxdeZaPlayerUiActionKind kind, int slot, ContentKey abilityKey = default(ContentKey), uint expectedLoadoutRevision = 0U, ContentKey recipeKey = default(ContentKey), uint expectedInventoryRevision = 0U)
	{
		Kind = kind;
		// Slot carries different meanings by kind: a hotbar or ability slot, an inventory slot to
		// consume, a craft quantity, or -1 when the kind has no slot.
		Slot = slot;
		AbilityKey = abilityKey;
		ExpectedLoadoutRevision = expectedLoadoutRevision;
		// RecipeKey holds the recipe for CraftRecipe and the consumed item key for ConsumeItem.
		RecipeKey = recipeKey;
		ExpectedInventoryRevision = expectedInventoryRevision;
	}

	public IxdeZaPlayerUiActionKind Kind { get; }
	public int Slot { get; }
	public ContentKey AbilityKey { get; }
	/// <summary>
	/// Only EquipAuthoredAbility sets this. Every other kind leaves it 0.
	/// </summary>
	public uint ExpectedLoadoutRevision { get; }
	public ContentKey RecipeKey { get; }
	/// <summary>
	/// Only CraftRecipe and ConsumeItem set this, and it is also 0 when the caller omits it.
	/// </summary>
	public uint ExpectedInventoryRevision { get; }

	public static IxdeZaPlayerUiAction SelectHotbar(int slot)
	{
		// Hotbar slots run from 0 to 8, so 9 or more throws.
		if (slot < 0 || slot >= 9) throw new ArgumentOutOfRangeException("slot");
		return new IxdeZaPlayerUiAction(IxdeZaPlayerUiActionKind.SelectHotbar, slot);
	}
	public static IxdeZaPlayerUiAction CastAbility(int slot)
	{
		// Ability slots run from 0 to 5, the same range EquipAuthoredAbility accepts.
		if (slot < 0 || slot >= 6)
		{
			throw new ArgumentOutOfRangeException("slot");
		}
		return new IxdeZaPlayerUiAction(IxdeZaPlayerUiActionKind.CastAbility, slot);
	}
	public static IxdeZaPlayerUiAction CraftGuildWard()
	{
		return WithoutSlot(IxdeZaPlayerUiActionKind.CraftGuildWard);
	}
	/// <summary>
	/// Reads the craft amount back out of Slot. The overload without a quantity stores -1, so
	/// Math.Max(1, -1) gives 1, and a craft of 3 gives 3. Every other kind reports 1 whatever its
	/// Slot holds.
	/// </summary>
	public int Quantity => Kind == IxdeZaPlayerUiActionKind.CraftRecipe ? Math.Max(1, Slot) : 1;
	public static IxdeZaPlayerUiAction CraftRecipe(ContentKey recipeKey, uint expectedInventoryRevision, int quantity)
	{
		if (!recipeKey.IsValid)
		{
			throw new ArgumentException("Recipe key must be valid.", "recipeKey");
		}

		// Accepts 1 to 99. The key is checked first, so a call with both an invalid key and a bad
		// quantity reports the key.
		if (quantity < 1 || quantity > 99)
		{
			throw new ArgumentOutOfRangeException("quantity");
		}

		return new IxdeZaPlayerUiAction(IxdeZaPlayerUiActionKind.CraftRecipe, quantity, default(ContentKey), 0U, recipeKey, expectedInventoryRevision);
	}
	public static IxdeZaPlayerUiAction CraftRecipe(ContentKey recipeKey, uint expectedInventoryRevision = 0U)
	{
		if (!recipeKey.IsValid)
		{
			throw new ArgumentException("Crafting recipe key must be valid.", "recipeKey");
		}
		// Stores -1 instead of 1. Quantity turns this into 1, but code that reads Slot directly
		// sees -1.
		return new IxdeZaPlayerUiAction(IxdeZaPlayerUiActionKind.CraftRecipe, -1, default(ContentKey), 0U, recipeKey, expectedInventoryRevision);
	}
	public static IxdeZaPlayerUiAction ConsumeItem(int slot, ContentKey itemKey, uint expectedInventoryRevision = 0U)
	{
		// Only the lower bound is checked here. No upper limit is applied to the inventory slot.
		if (slot < 0)
		{
			throw new ArgumentOutOfRangeException("slot");
		}

		if (!itemKey.IsValid)
		{
			throw new ArgumentException("Item key must be valid.", "itemKey");
		}

		// The item key goes into the RecipeKey field, and AbilityKey stays default.
		return new IxdeZaPlayerUiAction(IxdeZaPlayerUiActionKind.ConsumeItem, slot, default(ContentKey), 0U, itemKey, expectedInventoryRevision);
	}
	public static IxdeZaPlayerUiAction TurnInCommission()
	{
		return WithoutSlot(IxdeZaPlayerUiActionKind.TurnInCommission);
	}
	public static IxdeZaPlayerUiAction Meditate()
	{
		return WithoutSlot(IxdeZaPlayerUiActionKind.Meditate);
	}
	public static IxdeZaPlayerUiAction EquipAuthoredAbility(int slot, ContentKey abilityKey, uint expectedLoadoutRevision)
	{
		if (slot < 0 || slot >= 6)
		{
			throw new ArgumentOutOfRangeException("slot");
		}

		if (!abilityKey.IsValid)
		{
			throw new ArgumentException("Authored ability key must be valid.", "abilityKey");
		}

		// The revision fills ExpectedLoadoutRevision, while the inventory revision stays 0.
		return new IxdeZaPlayerUiAction(IxdeZaPlayerUiActionKind.EquipAuthoredAbility, slot, abilityKey, expectedLoadoutRevision);
	}

	public static IxdeZaPlayerUiAction BondTarget()
	{
		return WithoutSlot(IxdeZaPlayerUiActionKind.BondTarget);
	}

	public static IxdeZaPlayerUiAction WeakenTarget()
	{
		return WithoutSlot(IxdeZaPlayerUiActionKind.WeakenTarget);
	}

	public static IxdeZaPlayerUiAction DefeatTarget()
	{
		return WithoutSlot(IxdeZaPlayerUiActionKind.DefeatTarget);
	}

	public static IxdeZaPlayerUiAction InteractTarget()
	{
		return WithoutSlot(IxdeZaPlayerUiActionKind.InteractTarget);
	}

	public static IxdeZaPlayerUiAction OpenFormulaEditor()
	{
		return WithoutSlot(IxdeZaPlayerUiActionKind.OpenFormulaEditor);
	}

	public static IxdeZaPlayerUiAction CloseFormulaEditor()
	{
		return WithoutSlot(IxdeZaPlayerUiActionKind.CloseFormulaEditor);
	}

	public static IxdeZaPlayerUiAction Save()
	{
		return WithoutSlot(IxdeZaPlayerUiActionKind.Save);
	}

	public static IxdeZaPlayerUiAction SaveAndQuit()
	{
		return WithoutSlot(IxdeZaPlayerUiActionKind.SaveAndQuit);
	}

	public static IxdeZaPlayerUiAction ResetProfile()
	{
		return WithoutSlot(IxdeZaPlayerUiActionKind.ResetProfile);
	}

	private static IxdeZaPlayerUiAction WithoutSlot(IxdeZaPlayerUiActionKind kind)
	{
		// -1 marks the absence of a slot. Quantity ignores it because the kind is not CraftRecipe.
		return new IxdeZaPlayerUiAction(kind, -1);
	}
}

/// <summary>
/// Wraps the outcome of a submitted action together with its state. The struct constraint lets a
/// default result stand in when no outcome exists yet.
/// </summary>
public readonly struct IxdeZaUiSubmission<TResult>
	where TResult : struct
{
	/// <summary>
	/// A default instance has this false, so it reads as NotReady without any constructor running.
	/// Every constructed instance sets it to true.
	/// </summary>
	private readonly bool _initialized;
	private readonly IxdeZaPlayerUiSubmissionStatus _status;
	private readonly TResult _result;

	private IxdeZaUiSubmission(
		IxdeZaPlayerUiSubmissionStatus status,
		TResult result)
	{
		_initialized = true;
		_status = status;
		_result = result;
	}

	public IxdeZaPlayerUiSubmissionStatus Status =>
		_initialized ? _status : IxdeZaPlayerUiSubmissionStatus.NotReady;

	/// <summary>
	/// Only Completed and Rejected carry a result, and Pending and NotReady do not.
	/// </summary>
	public bool HasResult => Status == IxdeZaPlayerUiSubmissionStatus.Completed ||
		Status == IxdeZaPlayerUiSubmissionStatus.Rejected;

	public TResult Result
	{
		get
		{
			// Reading Result on a Pending or NotReady submission throws instead of returning the
			// stored default.
			if (!HasResult) throw new InvalidOperationException("The submission has no completed domain result.");
			return _result;
		}
	}

	/// <summary>
	/// The default result placed here is never exposed, because HasResult is false for Pending.
	/// </summary>
	public static IxdeZaUiSubmission<TResult> Pending => new IxdeZaUiSubmission<TResult>(
		IxdeZaPlayerUiSubmissionStatus.Pending,
		default(TResult));

	/// <summary>
	/// The same value as an uninitialized field or array element of this type.
	/// </summary>
	public static IxdeZaUiSubmission<TResult> NotReady => default(IxdeZaUiSubmission<TResult>);

	/// <summary>
	/// A rejected outcome still keeps its result. For example, Completed(r, false) has status
	/// Rejected and HasResult true, so callers can read why it was refused.
	/// </summary>
	public static IxdeZaUiSubmission<TResult> Completed(TResult result, bool accepted)
	{
		return new IxdeZaUiSubmission<TResult>(
			accepted
				? IxdeZaPlayerUiSubmissionStatus.Completed
				: IxdeZaPlayerUiSubmissionStatus.Rejected,
			result);
	}
}

public sealed class IxdeZaBenchTableUiSnapshot
{
	public const int GridSlots = 9;
	/// <summary>
	/// The output occupies index 9, right after grid indices 0 to 8, which gives SlotCount =
	/// GridSlots + 1.
	/// </summary>
	public const int OutputSlot = 9;
	public const int SlotCount = 10;
	/// <summary>
	/// The snapshot fills its own arrays, so later changes to the caller's lists do not reach it.
	/// </summary>
	private readonly ContentKey[] _items = new ContentKey[SlotCount];
	private readonly int[] _quantities = new int[SlotCount];
	public IxdeZaBenchTableUiSnapshot(IReadOnlyList<ContentKey> items, IReadOnlyList<int> quantities, ContentKey matchedRecipe, bool working, float progress, bool continuous)
	{
		// Fewer than ten entries in either list throws. Entries beyond the tenth are ignored.
		if (items == null || quantities == null || items.Count < SlotCount || quantities.Count < SlotCount)
		{
			throw new ArgumentException("The bench table has ten places.");
		}
		for (int slot = 0; slot < SlotCount; slot++)
		{
			// A slot counts as filled only when the key is valid and the quantity is positive.
			// Otherwise both are reset, so a valid key with quantity 0 becomes a default key with
			// 0. Afterwards a key is valid exactly when its quantity is above zero.
			bool present = items[slot].IsValid && quantities[slot] > 0;
			_items[slot] = present ? items[slot] : default(ContentKey);
			_quantities[slot] = present ? quantities[slot] : 0;
		}
		MatchedRecipe = matchedRecipe;
		Working = working;
		// Clamps into 0 to 1, so -0.2 becomes 0 and 1.5 becomes 1. NaN fails both comparisons and
		// is stored unchanged.
		Progress = progress < 0f ? 0f : progress > 1f ? 1f : progress;
		Continuous = continuous;
	}
	public ContentKey ItemAt(int slot)
	{
		// Only the array bounds limit this, so a slot outside 0 to 9 throws
		// IndexOutOfRangeException.
		return _items[slot];
	}
	public int QuantityAt(int slot)
	{
		return _quantities[slot];
	}
	/// <summary>
	/// The matched recipe is stored without validation, so it can be a default key.
	/// </summary>
	public ContentKey MatchedRecipe { get; }
	public bool Working { get; }
	public float Progress { get; }
	public bool Continuous { get; }
}

public readonly struct IxdeZaSkillMasteryUiSnapshot
{
	public IxdeZaSkillMasteryUiSnapshot(ContentKey mastery, int level, long gained, long needed)
	{
		// Each value is checked on its own. Gained is not compared with needed.
		if (!mastery.IsValid) throw new ArgumentException("Mastery key must be valid.", "mastery");
		if (level < 0) throw new ArgumentOutOfRangeException("level");
		if (gained < 0L) throw new ArgumentOutOfRangeException("gained");
		if (needed < 0L) throw new ArgumentOutOfRangeException("needed");
		Mastery = mastery;
		Level = level;
		Gained = gained;
		Needed = needed;
	}
	public ContentKey Mastery { get; }
	public int Level { get; }
	public long Gained { get; }
	public long Needed { get; }
}

public readonly struct IxdeZaHoldingStationUiSnapshot
{
	public IxdeZaHoldingStationUiSnapshot(bool working, float progress, int batchesLeft, int secondsLeft, string held, int collectable)
	{
		Working = working;
		// Progress is clamped the same way as on the bench table, and the counts below are floored
		// at 0.
		Progress = progress < 0f ? 0f : progress > 1f ? 1f : progress;
		BatchesLeft = batchesLeft < 0 ? 0 : batchesLeft;
		SecondsLeft = secondsLeft < 0 ? 0 : secondsLeft;
		// A null held value becomes an empty string, so display code never receives null.
		Held = held ?? string.Empty;
		Collectable = collectable < 0 ? 0 : collectable;
	}
	public bool Working { get; }
	public float Progress { get; }
	public int BatchesLeft { get; }
	public int SecondsLeft { get; }
	public string Held { get; }
	public int Collectable { get; }
}

public readonly struct IxdeZaFormulaDraftUiSnapshot
{
	public IxdeZaFormulaDraftUiSnapshot(
		AbilityFormulaId formulaId,
		uint revision,
		string displayName,
		ContentKey sourceTemplateKey)
	{
		if (!formulaId.IsValid) throw new ArgumentException("Formula draft identity must be valid.", "formulaId");
		// A revision of 0 is rejected. The source template key below is stored without a validity
		// check.
		if (revision == 0U) throw new ArgumentOutOfRangeException("revision");
		FormulaId = formulaId;
		Revision = revision;
		// Surrounding spaces are trimmed, so "  Ward  " becomes "Ward", and null becomes empty.
		DisplayName = displayName?.Trim() ?? string.Empty;
		SourceTemplateKey = sourceTemplateKey;
	}

	public AbilityFormulaId FormulaId { get; }
	public uint Revision { get; }
	public string DisplayName { get; }
	public ContentKey SourceTemplateKey { get; }
}

// Content projected to GUI keys whose translations match the authored pack.
public static class IxdeZaPlayerUiLocalizationMap
{
	/// <summary>
	/// Maps seven built-in ability keys to their name keys. Any other key yields CommonUnavailable.
	/// </summary>
	public static ContentKey AbilityName(ContentKey ability)
	{
		if (ability == IxdeZa.Packs.BuiltIn.BuiltInWorldPackIds.ArcaneWardAbility) return IxdeZa.Packs.BuiltIn.BuiltInLocalizationKeys.AbilityArcaneWardName;
		if (ability == IxdeZa.Packs.BuiltIn.BuiltInWorldPackIds.EmberBoltAbility) return IxdeZa.Packs.BuiltIn.BuiltInLocalizationKeys.AbilityEmberBoltName;
		if (ability == IxdeZa.Packs.BuiltIn.BuiltInWorldPackIds.FrostBindAbility) return IxdeZa.Packs.BuiltIn.BuiltInLocalizationKeys.AbilityFrostBindName;
		if (ability == IxdeZa.Packs.BuiltIn.BuiltInWorldPackIds.StoneSkinAbility) return IxdeZa.Packs.BuiltIn.BuiltInLocalizationKeys.AbilityStoneSkinName;
		if (ability == IxdeZa.Packs.BuiltIn.BuiltInWorldPackIds.HealingLightAbility) return IxdeZa.Packs.BuiltIn.BuiltInLocalizationKeys.AbilityHealingLightName;
		if (ability == IxdeZa.Packs.BuiltIn.BuiltInWorldPackIds.WindStepAbility) return IxdeZa.Packs.BuiltIn.BuiltInLocalizationKeys.AbilityWindStepName;
		// Meditation maps to the action label key, not to an ability-name key. AbilityDescription
		// accepts that same key to find its description.
		if (ability == IxdeZa.Packs.BuiltIn.BuiltInWorldPackIds.MeditationAbility) return IxdeZa.Packs.BuiltIn.BuiltInLocalizationKeys.ActionMeditate;
		return IxdeZa.Packs.BuiltIn.BuiltInLocalizationKeys.CommonUnavailable;
	}
	/// <summary>
	/// Expects the key returned by AbilityName, not the ability key, so callers chain
	/// AbilityDescription(AbilityName(a)). An ability key passed directly gets CommonUnavailable
	/// unless it equals one of these name keys.
	/// </summary>
	public static ContentKey AbilityDescription(ContentKey abilityName)
	{
		if (abilityName == IxdeZa.Packs.BuiltIn.BuiltInLocalizationKeys.AbilityArcaneWardName) return IxdeZa.Packs.BuiltIn.BuiltInLocalizationKeys.AbilityArcaneWardDescription;
		if (abilityName == IxdeZa.Packs.BuiltIn.BuiltInLocalizationKeys.AbilityEmberBoltName) return IxdeZa.Packs.BuiltIn.BuiltInLocalizationKeys.AbilityEmberBoltDescription;
		if (abilityName == IxdeZa.Packs.BuiltIn.BuiltInLocalizationKeys.AbilityFrostBindName) return IxdeZa.Packs.BuiltIn.BuiltInLocalizationKeys.AbilityFrostBindDescription;
		if (abilityName == IxdeZa.Packs.BuiltIn.BuiltInLocalizationKeys.AbilityStoneSkinName) return IxdeZa.Packs.BuiltIn.BuiltInLocalizationKeys.AbilityStoneSkinDescription;
		if (abilityName == IxdeZa.Packs.BuiltIn.BuiltInLocalizationKeys.AbilityHealingLightName) return IxdeZa.Packs.BuiltIn.BuiltInLocalizationKeys.AbilityHealingLightDescription;
		if (abilityName == IxdeZa.Packs.BuiltIn.BuiltInLocalizationKeys.AbilityWindStepName) return IxdeZa.Packs.BuiltIn.BuiltInLocalizationKeys.AbilityWindStepDescription;
		if (abilityName == IxdeZa.Packs.BuiltIn.BuiltInLocalizationKeys.ActionMeditate) return IxdeZa.Packs.BuiltIn.BuiltInLocalizationKeys.AbilityMeditationDescription;
		return IxdeZa.Packs.BuiltIn.BuiltInLocalizationKeys.CommonUnavailable;
	}
	public static ContentKey ItemName(ContentKey item)
	{
		if (item == IxdeZa.Packs.BuiltIn.BuiltInWorldPackIds.MossyEarthItem) return IxdeZa.Packs.BuiltIn.BuiltInLocalizationKeys.ItemMossyEarth;
		if (item == IxdeZa.Packs.BuiltIn.BuiltInWorldPackIds.BambooCulmItem) return IxdeZa.Packs.BuiltIn.BuiltInLocalizationKeys.ItemBambooCulm;
		if (item == IxdeZa.Packs.BuiltIn.BuiltInWorldPackIds.BambooPlankItem) return IxdeZa.Packs.BuiltIn.BuiltInLocalizationKeys.ItemBambooPlank;
		if (item == IxdeZa.Packs.BuiltIn.BuiltInWorldPackIds.ShrineStoneItem) return IxdeZa.Packs.BuiltIn.BuiltInLocalizationKeys.ItemShrineStone;
		if (item == IxdeZa.Packs.BuiltIn.BuiltInWorldPackIds.ShrineTimberItem) return IxdeZa.Packs.BuiltIn.BuiltInLocalizationKeys.ItemShrineTimber;
		if (item == IxdeZa.Packs.BuiltIn.BuiltInWorldPackIds.VermilionLacquerItem) return IxdeZa.Packs.BuiltIn.BuiltInLocalizationKeys.ItemVermilionLacquer;
		if (item == IxdeZa.Packs.BuiltIn.BuiltInWorldPackIds.RoofTileItem) return IxdeZa.Packs.BuiltIn.BuiltInLocalizationKeys.ItemRoofTile;
		if (item == IxdeZa.Packs.BuiltIn.BuiltInWorldPackIds.PaperWallItem) return IxdeZa.Packs.BuiltIn.BuiltInLocalizationKeys.ItemPaperWall;
		if (item == IxdeZa.Packs.BuiltIn.BuiltInWorldPackIds.SpiritStoneItem) return IxdeZa.Packs.BuiltIn.BuiltInLocalizationKeys.ItemSpiritStone;
		if (item == IxdeZa.Packs.BuiltIn.BuiltInWorldPackIds.BambooLeafItem) return IxdeZa.Packs.BuiltIn.BuiltInLocalizationKeys.ItemBambooLeaf;
		if (item == IxdeZa.Packs.BuiltIn.BuiltInWorldPackIds.MapleLeafItem) return IxdeZa.Packs.BuiltIn.BuiltInLocalizationKeys.ItemMapleLeaf;
		if (item == IxdeZa.Packs.BuiltIn.BuiltInWorldPackIds.GuildWardItem) return IxdeZa.Packs.BuiltIn.BuiltInLocalizationKeys.ItemGuildWard;
		if (item == IxdeZa.Packs.BuiltIn.BuiltInWorldPackIds.RiceSeedItem) return IxdeZa.Packs.BuiltIn.BuiltInLocalizationKeys.ItemRiceSeed;
		if (item == IxdeZa.Packs.BuiltIn.BuiltInWorldPackIds.PolishedRiceItem) return IxdeZa.Packs.BuiltIn.BuiltInLocalizationKeys.ItemPolishedRice;
		if (item == IxdeZa.Packs.BuiltIn.BuiltInWorldPackIds.SpiritHerbItem) return IxdeZa.Packs.BuiltIn.BuiltInLocalizationKeys.ItemSpiritHerb;
		if (item == IxdeZa.Packs.BuiltIn.BuiltInWorldPackIds.SpiritOreItem) return IxdeZa.Packs.BuiltIn.BuiltInLocalizationKeys.ItemSpiritOre;
		if (item == IxdeZa.Packs.BuiltIn.BuiltInWorldPackIds.HealingSalveItem) return IxdeZa.Packs.BuiltIn.BuiltInLocalizationKeys.ItemHealingSalve;
		if (item == IxdeZa.Packs.BuiltIn.BuiltInWorldPackIds.CopperCoinItem) return IxdeZa.Packs.BuiltIn.BuiltInLocalizationKeys.ItemCopperCoin;
		if (item == IxdeZa.Packs.BuiltIn.BuiltInWorldPackIds.WoodenBowItem) return IxdeZa.Packs.BuiltIn.BuiltInLocalizationKeys.ItemWoodenBow;
		if (item == IxdeZa.Packs.BuiltIn.BuiltInWorldPackIds.IronArrowItem) return IxdeZa.Packs.BuiltIn.BuiltInLocalizationKeys.ItemIronArrow;
		if (item == IxdeZa.Packs.BuiltIn.BuiltInWorldPackIds.MoonberrySeedItem) return IxdeZa.Packs.BuiltIn.BuiltInLocalizationKeys.ItemMoonberrySeed;
		if (item == IxdeZa.Packs.BuiltIn.BuiltInWorldPackIds.MoonberryItem) return IxdeZa.Packs.BuiltIn.BuiltInLocalizationKeys.ItemMoonberry;
		// An unknown item returns its own key unchanged, unlike the ability, creature and status
		// lookups, which fall back to CommonUnavailable.
		return item;
	}
	public static ContentKey CreatureName(ContentKey creature)
	{
		// Only two creatures are mapped.
		if (creature == IxdeZa.Packs.BuiltIn.BuiltInWorldPackIds.ForestSpriteCreature) return IxdeZa.Packs.BuiltIn.BuiltInLocalizationKeys.CreatureForestSprite;
		if (creature == IxdeZa.Packs.BuiltIn.BuiltInWorldPackIds.RoadMimicCreature) return IxdeZa.Packs.BuiltIn.BuiltInLocalizationKeys.CreatureRoadMimic;
		return IxdeZa.Packs.BuiltIn.BuiltInLocalizationKeys.CommonUnavailable;
	}
	public static ContentKey StatusName(ContentKey status)
	{
		// Status keys are separate constants from the ability keys, so an ability key passed here
		// yields CommonUnavailable unless it equals one of them.
		if (status == IxdeZa.Packs.BuiltIn.BuiltInWorldPackIds.ArcaneWardStatus) return IxdeZa.Packs.BuiltIn.BuiltInLocalizationKeys.StatusArcaneWard;
		if (status == IxdeZa.Packs.BuiltIn.BuiltInWorldPackIds.FrostBindStatus) return IxdeZa.Packs.BuiltIn.BuiltInLocalizationKeys.StatusFrostBind;
		if (status == IxdeZa.Packs.BuiltIn.BuiltInWorldPackIds.StoneSkinStatus) return IxdeZa.Packs.BuiltIn.BuiltInLocalizationKeys.StatusStoneSkin;
		return IxdeZa.Packs.BuiltIn.BuiltInLocalizationKeys.CommonUnavailable;
	}
}

// How far up a mastery has come. Immutable.
public readonly struct IxdeZaMasteryUiSnapshot
{
	/// <summary>
	/// Only the handle is checked. Experience is stored as given, and level is limited only by its
	/// ushort range of 0 to 65535.
	/// </summary>
	public IxdeZaMasteryUiSnapshot(ContentKey handle, long experience, ushort level)
	{
		if (!handle.IsValid)
		{
			throw new ArgumentException("Mastery handle must be valid.", "handle");
		}
		Handle = handle;
		Experience = experience;
		Level = level;
	}

	public ContentKey Handle { get; }
	public long Experience { get; }
	public ushort Level { get; }
}

// One character attribute with its rank and cap.
public readonly struct IxdeZaAttributeUiSnapshot
{
	public IxdeZaAttributeUiSnapshot(ContentKey attributeKey, int rank, int maximumRank)
	{
		if (!attributeKey.IsValid)
		{
			throw new ArgumentException("Attribute key must be valid.", "attributeKey");
		}
		// Together these enforce 0 <= rank <= maximumRank with maximumRank at least 1.
		if (rank < 0)
		{
			throw new ArgumentOutOfRangeException("rank");
		}
		if (maximumRank <= 0)
		{
			throw new ArgumentOutOfRangeException("maximumRank");
		}
		// Runs after the maximumRank check, so rank 0 with maximum 0 throws for maximumRank rather
		// than rank.
		if (rank > maximumRank)
		{
			throw new ArgumentOutOfRangeException("rank");
		}
		AttributeKey = attributeKey;
		Rank = rank;
		MaximumRank = maximumRank;
	}

	public ContentKey AttributeKey { get; }
	public int Rank { get; }
	public int MaximumRank { get; }
	/// <summary>
	/// Rank 5 with maximum 5 gives true. Because the constructor forbids rank above the maximum,
	/// equality marks the top.
	/// </summary>
	public bool IsAtCap => Rank == MaximumRank;
}

// One worn piece, where it sits and what it is.
public readonly struct IxdeZaEquippedItemUiSnapshot
{
	public IxdeZaEquippedItemUiSnapshot(EquipmentSlot slot, ContentKey itemKey)
	{
		// EquipmentSlot.None is refused, so every snapshot names a real slot and a valid item key.
		if (slot == EquipmentSlot.None)
		{
			throw new ArgumentOutOfRangeException("slot");
		}
		if (!itemKey.IsValid)
		{
			throw new ArgumentException("An equipped item needs its key.", "itemKey");
		}
		Slot = slot;
		ItemKey = itemKey;
	}

	public EquipmentSlot Slot { get; }
	public ContentKey ItemKey { get; }
}
}
