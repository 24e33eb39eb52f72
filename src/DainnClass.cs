/*
 * Turns each power's definition parameters into a live power object, and later hands that object
 * back to the power for forging and describing. Each sealed class's Attach starts from a new power
 * object and overwrites its fields from the parameter dictionary `p`. Numbers pass through the
 * DainnClass clamps into fixed ranges, and strings are taken as given. The returned object is
 * opaque state that Forge, Describe and, in four of the five classes, Forget receive again and
 * cast back to the expected type. Only unclosing_cut checks the legend's slot, and for a slotted
 * legend its Attach returns null with a problem recorded.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content;

/// <summary>
/// Base for the five power classes below, holding the slot check and the clamped readers they
/// share.
/// </summary>
internal abstract class DainnClass : LegendPowerClass
{
	/// <summary>
	/// Whether the legend is a shipped legendary rather than one in a slot;
	/// a slot gets a problem logged instead, because the power makes a new
	/// network prefab.
	/// </summary>
	protected static bool Shipped(Legend legend, string name, List<string> problems)
	{
		// Any slot of zero or below counts as shipped, so negative values pass too.
		if (legend.Slot <= 0)
		{
			return true;
		}
		// The caller gets false and only this message, and it decides what to do next.
		problems.Add($"legend {legend.Id} {name} makes a new network prefab, so it works only on a shipped legendary, not in a slot");
		return false;
	}

	/// <summary>
	/// Passes the current field value as `now` to LegendDefinitions.Num and clamps whatever comes
	/// back. A default outside [low, high] is therefore pulled in as well, for example a speed of
	/// 200 with range 10..120 becomes 120.
	/// </summary>
	protected static float Num(Dictionary<string, object> p, string key, float now, float low, float high)
	{
		return Mathf.Clamp(LegendDefinitions.Num(p, key, now), low, high);
	}

	/// <summary>
	/// Integer twin of Num, using Mathf's int Clamp overload so no rounding step is involved.
	/// </summary>
	protected static int Int(Dictionary<string, object> p, string key, int now, int low, int high)
	{
		return Mathf.Clamp(LegendDefinitions.Int(p, key, now), low, high);
	}
}

/// <summary>
/// The definition's <c>unclosing_cut</c> power class. Shipped legendaries only.
/// </summary>
internal sealed class UnclosingCutClass : DainnClass
{
	internal const string Key = "unclosing_cut";

	internal override string Name => Key;

	internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
	{
		// The check runs before anything is built, so a slotted legend never gets an UnclosingCut
		// object.
		if (!Shipped(legend, Key, problems))
		{
			return null;
		}

		// The new object's own field values act as defaults, since each read passes the current
		// field as its fallback.
		var cut = new UnclosingCut();
		cut.Share = Num(p, "share", cut.Share, 0f, 2f);
		cut.Speed = Num(p, "speed", cut.Speed, 10f, 120f);
		cut.Range = Num(p, "range", cut.Range, 4f, 60f);
		cut.Cooldown = Num(p, "cooldown", cut.Cooldown, 0f, 10f);
		// At most four wounds, and never fewer than one.
		cut.Wounds = Int(p, "wounds", cut.Wounds, 1, 4);
		cut.Push = Num(p, "push", cut.Push, 0f, 200f);
		// The narrowest range here: a width of 0.5 in the definition is stored as 0.2.
		cut.Width = Num(p, "width", cut.Width, 0.005f, 0.2f);
		cut.Length = Num(p, "length", cut.Length, 0.2f, 4f);
		// String parameters have no clamp or check at this point and go straight onto the power.
		cut.Source = LegendDefinitions.Str(p, "source", cut.Source);
		cut.Cast = LegendDefinitions.Str(p, "cast", cut.Cast);
		cut.Hit = LegendDefinitions.Str(p, "hit", cut.Hit);
		cut.Sound = LegendDefinitions.Str(p, "sound", cut.Sound);
		return cut;
	}

	internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend, object state)
	{
		// A null or wrongly typed state yields an empty string rather than throwing.
		var power = state as UnclosingCut;
		return power == null ? "" : power.Forge(legend);
	}

	internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
	{
		// Unlike the other classes, this also requires Made to be non-null before describing;
		// otherwise it returns an empty string.
		return state is UnclosingCut power && power.Made != null ? power.Describe(item) : "";
	}
}

/// <summary>
/// The definition's <c>hjadningavig</c> power class.
/// </summary>
internal sealed class HjadningavigClass : DainnClass
{
	internal const string Key = "hjadningavig";

	internal override string Name => Key;

	internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
	{
		// There is no Shipped check here, so this power attaches to slotted legends as well.
		var open = new Hjadningavig();
		open.Wounds = Int(p, "wounds", open.Wounds, 1, 20);
		open.Radius = Num(p, "radius", open.Radius, 3f, 30f);
		open.Lasts = Num(p, "lasts", open.Lasts, 1f, 40f);
		open.Feed = Num(p, "feed", open.Feed, 0f, 10f);
		// Most is a float here, clamped to 1..60.
		open.Most = Num(p, "most", open.Most, 1f, 60f);
		open.Share = Num(p, "share", open.Share, 0f, 4f);
		open.Gain = Num(p, "gain", open.Gain, 0f, 1f);
		open.Reach = Num(p, "reach", open.Reach, 1f, 20f);
		open.Push = Num(p, "push", open.Push, 0f, 400f);
		open.Stagger = Num(p, "stagger", open.Stagger, 0f, 20f);
		// The cooldown floor is 1 second, not 0 as for unclosing_cut.
		open.Cooldown = Num(p, "cooldown", open.Cooldown, 1f, 180f);
		open.Open = LegendDefinitions.Str(p, "open", open.Open);
		open.Rise = LegendDefinitions.Str(p, "rise", open.Rise);
		open.Strike = LegendDefinitions.Str(p, "strike", open.Strike);
		open.Sound = LegendDefinitions.Str(p, "sound", open.Sound);
		open.Fall = LegendDefinitions.Str(p, "fall", open.Fall);
		return open;
	}

	/// <summary>
	/// The null-conditional makes this a no-op when the state is null or of another type.
	/// </summary>
	internal override void Forget(Legend legend, object state)
	{
		(state as Hjadningavig)?.Forget();
	}

	internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend, object state)
	{
		var power = state as Hjadningavig;
		return power == null ? "" : power.Forge(legend);
	}

	internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
	{
		return state is Hjadningavig power ? power.Describe(item) : "";
	}
}

/// <summary>
/// The definition's <c>hognis_oath</c> power class.
/// </summary>
internal sealed class HognisOathClass : DainnClass
{
	internal const string Key = "hognis_oath";

	internal override string Name => Key;

	internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
	{
		var oath = new HognisOath();
		oath.Reach = Num(p, "reach", oath.Reach, 2f, 20f);
		oath.Pull = Num(p, "pull", oath.Pull, 0f, 16f);
		oath.Lasts = Num(p, "lasts", oath.Lasts, 1f, 30f);
		oath.Gain = Num(p, "gain", oath.Gain, 0f, 2f);
		// Cut is capped at 0.9, so a definition value of 1.5 becomes 0.9.
		oath.Cut = Num(p, "cut", oath.Cut, 0f, 0.9f);
		oath.Share = Num(p, "share", oath.Share, 0f, 4f);
		// Wounds may be 0 here, while the other powers require at least one.
		oath.Wounds = Int(p, "wounds", oath.Wounds, 0, 4);
		oath.Push = Num(p, "push", oath.Push, 0f, 400f);
		oath.Stagger = Num(p, "stagger", oath.Stagger, 0f, 20f);
		oath.Stamina = Num(p, "stamina", oath.Stamina, 0f, 100f);
		oath.Cooldown = Num(p, "cooldown", oath.Cooldown, 0f, 120f);
		oath.Bind = LegendDefinitions.Str(p, "bind", oath.Bind);
		oath.Look = LegendDefinitions.Str(p, "look", oath.Look);
		oath.Sound = LegendDefinitions.Str(p, "sound", oath.Sound);
		oath.Kept = LegendDefinitions.Str(p, "kept", oath.Kept);
		return oath;
	}

	/// <summary>
	/// Same cast-and-forget pattern as the other classes, doing nothing for state that is not a
	/// HognisOath.
	/// </summary>
	internal override void Forget(Legend legend, object state)
	{
		(state as HognisOath)?.Forget();
	}

	internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend, object state)
	{
		var power = state as HognisOath;
		return power == null ? "" : power.Forge(legend);
	}

	internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
	{
		return state is HognisOath power ? power.Describe(item) : "";
	}
}

/// <summary>
/// The definition's <c>wound_ledger</c> power class.
/// </summary>
internal sealed class WoundLedgerClass : DainnClass
{
	internal const string Key = "wound_ledger";

	internal override string Name => Key;

	internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
	{
		var ledger = new WoundLedger();
		// Most is an int here, clamped 1..30, unlike Hjadningavig's float Most.
		ledger.Most = Int(p, "most", ledger.Most, 1, 30);
		// Cut tops out at 0.2, far below HognisOath's 0.9.
		ledger.Cut = Num(p, "cut", ledger.Cut, 0f, 0.2f);
		ledger.Share = Num(p, "share", ledger.Share, 0f, 2f);
		ledger.Push = Num(p, "push", ledger.Push, 0f, 400f);
		ledger.Stagger = Num(p, "stagger", ledger.Stagger, 0f, 20f);
		ledger.Look = LegendDefinitions.Str(p, "look", ledger.Look);
		ledger.Sound = LegendDefinitions.Str(p, "sound", ledger.Sound);
		ledger.Full = LegendDefinitions.Str(p, "full", ledger.Full);
		return ledger;
	}

	/// <summary>
	/// Nothing is forgotten unless the state really is a WoundLedger.
	/// </summary>
	internal override void Forget(Legend legend, object state)
	{
		(state as WoundLedger)?.Forget();
	}

	internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend, object state)
	{
		var power = state as WoundLedger;
		return power == null ? "" : power.Forge(legend);
	}

	internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
	{
		return state is WoundLedger power ? power.Describe(item) : "";
	}
}

/// <summary>
/// The definition's <c>dains_legacy</c> power class.
/// </summary>
internal sealed class DainsLegacyClass : DainnClass
{
	internal const string Key = "dains_legacy";

	internal override string Name => Key;

	internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
	{
		var legacy = new DainsLegacy();
		// Hold is clamped to 0.2..4, so 0 becomes 0.2.
		legacy.Hold = Num(p, "hold", legacy.Hold, 0.2f, 4f);
		legacy.Radius = Num(p, "radius", legacy.Radius, 3f, 40f);
		legacy.Share = Num(p, "share", legacy.Share, 0f, 2f);
		legacy.Bleed = Num(p, "bleed", legacy.Bleed, 0f, 20f);
		// Ticks is always at least 1; a definition of 0 becomes 1.
		legacy.Ticks = Int(p, "ticks", legacy.Ticks, 1, 30);
		legacy.Seal = Num(p, "seal", legacy.Seal, 0f, 60f);
		legacy.Stamina = Num(p, "stamina", legacy.Stamina, 0f, 100f);
		// As with Hjadningavig, the cooldown cannot go below 1.
		legacy.Cooldown = Num(p, "cooldown", legacy.Cooldown, 1f, 180f);
		legacy.Charge = LegendDefinitions.Str(p, "charge", legacy.Charge);
		legacy.Burst = LegendDefinitions.Str(p, "burst", legacy.Burst);
		legacy.Sound = LegendDefinitions.Str(p, "sound", legacy.Sound);
		legacy.Sealing = LegendDefinitions.Str(p, "sealing", legacy.Sealing);
		return legacy;
	}

	internal override void Forget(Legend legend, object state)
	{
		(state as DainsLegacy)?.Forget();
	}

	internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend, object state)
	{
		var power = state as DainsLegacy;
		return power == null ? "" : power.Forge(legend);
	}

	internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
	{
		// Describes whenever the state is a DainsLegacy, with no further condition.
		return state is DainsLegacy power ? power.Describe(item) : "";
	}
}
