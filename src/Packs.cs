/*
 * Builds per-power settings for several legend packs and holds the tunable numbers for the
 * Jardvordr powers. Each PackClass subclass's Attach starts from a fresh state object's defaults
 * and overwrites them with entries read from the dictionary p. The returned object comes back
 * later as `state` to Forge, Describe and, where overridden, Forget. Each of those casts it and
 * returns an empty string or does nothing if it is a different type. The plain data classes pair a
 * base value with a "Grown" value, blend them by the item's growth from ZalrerexJardvordr.Growth
 * through Mathf.Lerp, and format the results into localized text with Loc.T.
 */
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
	/// <summary>
	/// Pack entry for Taproot: reads its settings, then hands forging and tooltip text to the
	/// Taproot state object.
	/// </summary>
	internal sealed class TaprootClass : PackClass
	{
		internal const string Key = "taproot";
		internal override string Name => Key;

		/// <summary>
		/// Each setting is read with the Taproot default as fallback, together with a lower and
		/// upper bound; strings go through LegendDefinitions.Str and the colour through Tone.
		/// </summary>
		internal override object Attach(
			Legend legend, Dictionary<string, object> p, List<string> problems)
		{
			Taproot s = new Taproot();
			s.Delay = Num(p, "delay", s.Delay, 0f, 3f);
			s.Speed = Num(p, "speed", s.Speed, 4f, 120f);
			s.Step = Num(p, "step", s.Step, 0.5f, 5f);
			s.Lane = Num(p, "lane", s.Lane, 0.5f, 8f);
			// The lower bound here is the lane value already read just above, so the base lane
			// must be assigned before its grown counterpart; the same order holds for grown_share.
			s.GrownLane = Num(p, "grown_lane", s.GrownLane, s.Lane, 10f);
			s.Share = Num(p, "share", s.Share, 0f, 3f);
			s.GrownShare = Num(p, "grown_share", s.GrownShare, s.Share, 4f);
			s.Poison = Num(p, "poison", s.Poison, 0f, 1f);
			s.Burst = Num(p, "burst", s.Burst, 0f, 3f);
			s.Pull = Num(p, "pull", s.Pull, 0f, 300f);
			s.Reach = Num(p, "reach", s.Reach, 5f, 80f);
			s.Pvp = Num(p, "pvp", s.Pvp, 0f, 1f);
			s.Look = LegendDefinitions.Str(p, "look", s.Look);
			s.Sound = LegendDefinitions.Str(p, "sound", s.Sound);
			s.Home = LegendDefinitions.Str(p, "home", s.Home);
			s.HomeSound = LegendDefinitions.Str(p, "home_sound", s.HomeSound);
			s.Pop = LegendDefinitions.Str(p, "pop", s.Pop);
			s.Tint = Tone(p, "tint", s.Tint);
			return s;
		}

		/// <summary>
		/// Returns an empty string when state is null or not a Taproot, so a mismatched state
		/// yields no forge text instead of an exception.
		/// </summary>
		internal override string Forge(
			GameObject prefab, ItemDrop.ItemData.SharedData shared,
			Legend legend, object state)
		{
			Taproot s = state as Taproot;
			return s == null ? "" : s.Forge();
		}

		internal override string Describe(
			ItemDrop.ItemData item, Legend legend, object state)
		{
			Taproot s = state as Taproot;
			// Passes the local player along with the item, unlike the RatatoskrRun and AskrBloom
			// descriptions, which take only the item.
			return s == null ? "" : s.Describe(Player.m_localPlayer, item);
		}
	}

	/// <summary>
	/// Pack entry for RatatoskrRun; unlike TaprootClass it also overrides Forget to pass the call
	/// on to its state.
	/// </summary>
	internal sealed class RatatoskrRunClass : PackClass
	{
		internal const string Key = "ratatoskr_run";
		internal override string Name => Key;

		/// <summary>
		/// Every, hops and grown_hops are read as integers; grown_hops uses the hops value just
		/// read as its lower bound, so those two lines must stay in this order.
		/// </summary>
		internal override object Attach(
			Legend legend, Dictionary<string, object> p, List<string> problems)
		{
			RatatoskrRun s = new RatatoskrRun();
			s.Every = Int(p, "every", s.Every, 1, 12);
			s.Window = Num(p, "window", s.Window, 0.5f, 20f);
			s.Hops = Int(p, "hops", s.Hops, 1, 12);
			s.GrownHops = Int(p, "grown_hops", s.GrownHops, s.Hops, 16);
			s.Range = Num(p, "range", s.Range, 2f, 30f);
			s.Share = Num(p, "share", s.Share, 0f, 3f);
			s.GrownShare = Num(p, "grown_share", s.GrownShare, s.Share, 4f);
			s.Poison = Num(p, "poison", s.Poison, 0f, 1f);
			s.Burst = Num(p, "burst", s.Burst, 0f, 3f);
			// The gap's lower bound is 0.03 rather than zero, unlike most other bounds in this
			// method.
			s.Gap = Num(p, "gap", s.Gap, 0.03f, 1f);
			s.Push = Num(p, "push", s.Push, 0f, 300f);
			s.Pvp = Num(p, "pvp", s.Pvp, 0f, 1f);
			s.Look = LegendDefinitions.Str(p, "look", s.Look);
			s.Trail = LegendDefinitions.Str(p, "trail", s.Trail);
			s.Sound = LegendDefinitions.Str(p, "sound", s.Sound);
			s.Pop = LegendDefinitions.Str(p, "pop", s.Pop);
			s.Tint = Tone(p, "tint", s.Tint);
			return s;
		}

		/// <summary>
		/// The null-conditional call does nothing when state is null or another type.
		/// </summary>
		internal override void Forget(Legend legend, object state)
		{
			(state as RatatoskrRun)?.Forget();
		}

		internal override string Forge(
			GameObject prefab, ItemDrop.ItemData.SharedData shared,
			Legend legend, object state)
		{
			RatatoskrRun s = state as RatatoskrRun;
			return s == null ? "" : s.Forge();
		}

		internal override string Describe(
			ItemDrop.ItemData item, Legend legend, object state)
		{
			RatatoskrRun s = state as RatatoskrRun;
			return s == null ? "" : s.Describe(item);
		}
	}

	/// <summary>
	/// Pack entry for AskrBloom, following the same Attach, Forget, Forge and Describe pattern as
	/// RatatoskrRunClass.
	/// </summary>
	internal sealed class AskrBloomClass : PackClass
	{
		internal const string Key = "askr_bloom";
		internal override string Name => Key;

		internal override object Attach(
			Legend legend, Dictionary<string, object> p, List<string> problems)
		{
			AskrBloom s = new AskrBloom();
			s.Radius = Num(p, "radius", s.Radius, 2f, 30f);
			// Grown radius and grown share are bounded below by their base values, read on the
			// line before each.
			s.GrownRadius = Num(p, "grown_radius", s.GrownRadius, s.Radius, 40f);
			s.Share = Num(p, "share", s.Share, 0f, 3f);
			s.GrownShare = Num(p, "grown_share", s.GrownShare, s.Share, 4f);
			s.Poison = Num(p, "poison", s.Poison, 0f, 1f);
			s.Cooldown = Num(p, "cooldown", s.Cooldown, 0.5f, 60f);
			// Here the base value is the upper bound instead: grown_cooldown is capped by the
			// cooldown already read. For example, with cooldown 8 the allowed range for
			// grown_cooldown is 0.5 to 8.
			s.GrownCooldown = Num(p, "grown_cooldown", s.GrownCooldown,
				0.5f, s.Cooldown);
			s.Unseeded = Num(p, "unseeded", s.Unseeded, 0.1f, 1f);
			s.Rings = Int(p, "rings", s.Rings, 1, 8);
			s.Push = Num(p, "push", s.Push, 0f, 300f);
			s.Stagger = Num(p, "stagger", s.Stagger, 0f, 20f);
			s.Lasts = Num(p, "lasts", s.Lasts, 0f, 60f);
			s.Pvp = Num(p, "pvp", s.Pvp, 0f, 1f);
			s.Look = LegendDefinitions.Str(p, "look", s.Look);
			s.Centre = LegendDefinitions.Str(p, "centre", s.Centre);
			s.Sound = LegendDefinitions.Str(p, "sound", s.Sound);
			s.Mark = LegendDefinitions.Str(p, "mark", s.Mark);
			s.Tint = Tone(p, "tint", s.Tint);
			return s;
		}

		internal override void Forget(Legend legend, object state)
		{
			(state as AskrBloom)?.Forget();
		}

		internal override string Forge(
			GameObject prefab, ItemDrop.ItemData.SharedData shared,
			Legend legend, object state)
		{
			AskrBloom s = state as AskrBloom;
			return s == null ? "" : s.Forge();
		}

		internal override string Describe(
			ItemDrop.ItemData item, Legend legend, object state)
		{
			AskrBloom s = state as AskrBloom;
			return s == null ? "" : s.Describe(item);
		}
	}

	/// <summary>
	/// Pack entry for YggdrasilRises; its Describe, like Taproot's, also receives the local player.
	/// </summary>
	internal sealed class YggdrasilRisesClass : PackClass
	{
		internal const string Key = "yggdrasil_rises";
		internal override string Name => Key;

		internal override object Attach(
			Legend legend, Dictionary<string, object> p, List<string> problems)
		{
			YggdrasilRises s = new YggdrasilRises();
			// Each grown_ setting (radius, lasts, fall, fall_radius) takes its base value as lower
			// bound, so every base read must come before its grown partner.
			s.Hold = Num(p, "hold", s.Hold, 0.2f, 4f);
			s.Charge = Num(p, "charge", s.Charge, 0.1f, 6f);
			s.Range = Num(p, "range", s.Range, 4f, 60f);
			s.Radius = Num(p, "radius", s.Radius, 2f, 30f);
			s.GrownRadius = Num(p, "grown_radius", s.GrownRadius, s.Radius, 40f);
			s.Lasts = Num(p, "lasts", s.Lasts, 1f, 20f);
			s.GrownLasts = Num(p, "grown_lasts", s.GrownLasts, s.Lasts, 30f);
			s.Pulse = Num(p, "pulse", s.Pulse, 0.2f, 3f);
			s.Tick = Num(p, "tick", s.Tick, 0f, 1f);
			s.Pull = Num(p, "pull", s.Pull, 0f, 300f);
			s.Fall = Num(p, "fall", s.Fall, 0f, 4f);
			s.GrownFall = Num(p, "grown_fall", s.GrownFall, s.Fall, 6f);
			s.FallRadius = Num(p, "fall_radius", s.FallRadius, 1f, 20f);
			s.GrownFallRadius = Num(p, "grown_fall_radius", s.GrownFallRadius,
				s.FallRadius, 30f);
			s.PerSeed = Num(p, "per_seed", s.PerSeed, 0f, 1f);
			// most_seeds allows 0 as its lower bound, while per_seed ranges from 0 to 1.
			s.MostSeeds = Int(p, "most_seeds", s.MostSeeds, 0, 12);
			s.Poison = Num(p, "poison", s.Poison, 0f, 1f);
			s.Push = Num(p, "push", s.Push, 0f, 400f);
			s.Stagger = Num(p, "stagger", s.Stagger, 0f, 20f);
			s.Pvp = Num(p, "pvp", s.Pvp, 0f, 1f);
			s.Gather = LegendDefinitions.Str(p, "gather", s.Gather);
			s.Trunk = LegendDefinitions.Str(p, "trunk", s.Trunk);
			s.Grip = LegendDefinitions.Str(p, "grip", s.Grip);
			s.Crown = LegendDefinitions.Str(p, "crown", s.Crown);
			s.Crash = LegendDefinitions.Str(p, "crash", s.Crash);
			s.Sound = LegendDefinitions.Str(p, "sound", s.Sound);
			s.FallSound = LegendDefinitions.Str(p, "fall_sound", s.FallSound);
			s.Mark = LegendDefinitions.Str(p, "mark", s.Mark);
			s.Tint = Tone(p, "tint", s.Tint);
			return s;
		}

		internal override void Forget(Legend legend, object state)
		{
			(state as YggdrasilRises)?.Forget();
		}

		internal override string Forge(
			GameObject prefab, ItemDrop.ItemData.SharedData shared,
			Legend legend, object state)
		{
			YggdrasilRises s = state as YggdrasilRises;
			return s == null ? "" : s.Forge();
		}

		internal override string Describe(
			ItemDrop.ItemData item, Legend legend, object state)
		{
			YggdrasilRises s = state as YggdrasilRises;
			return s == null ? "" : s.Describe(Player.m_localPlayer, item);
		}
	}

	/// <summary>
	/// Pack entry for WardensKin; it reads only integer and multiplier settings and overrides
	/// neither Forge nor Forget.
	/// </summary>
	internal sealed class WardensKinClass : PackClass
	{
		internal const string Key = "wardens_kin";
		internal override string Name => Key;

		internal override object Attach(
			Legend legend, Dictionary<string, object> p, List<string> problems)
		{
			WardensKin s = new WardensKin();
			s.Two = Int(p, "two", s.Two, 1, 4);
			// four is bounded below by two, which was just read, and both share the upper bound 4.
			s.Four = Int(p, "four", s.Four, s.Two, 4);
			s.Seed = Int(p, "seed", s.Seed, 0, 3);
			s.Wider = Num(p, "wider", s.Wider, 1f, 2f);
			s.Longer = Num(p, "longer", s.Longer, 1f, 3f);
			return s;
		}

		internal override string Describe(
			ItemDrop.ItemData item, Legend legend, object state)
		{
			WardensKin s = state as WardensKin;
			// Only the local player is passed here, not the item.
			return s == null ? "" : s.Describe(Player.m_localPlayer);
		}
	}

	/// <summary>
	/// Settings for the "fist" power; each pair such as Every/GrownEvery is a base and a grown
	/// value.
	/// </summary>
	internal sealed class JordsFist
	{
		internal float Every = 6f;
		internal float GrownEvery = 3f;
		internal float Damage = 50f;
		internal float GrownDamage = 180f;
		internal float Range = 30f;
		internal float Speed = 40f;
		internal float Scale = 2.6f;
		internal float Push = 60f;
		internal string Look = "Greydwarf_throw_projectile";
		internal string Torn = "fx_gdking_rootspawn";
		internal string Sound = "sfx_gdking_rock_destroyed";
		internal Color Tint = new Color(0.32f, 1f, 0.4f);
		internal float Glow = 1.4f;
		internal float Pvp = 0.5f;

		/// <summary>
		/// Mathf.Lerp clamps growth to 0..1, so at growth 0.5 EveryOf gives 4.5 and DamageOf gives
		/// 115. Values below 0 or above 1 give the base or grown value.
		/// </summary>
		internal float EveryOf(float growth) { return Mathf.Lerp(Every, GrownEvery, growth); }
		internal float DamageOf(float growth) { return Mathf.Lerp(Damage, GrownDamage, growth); }

		/// <summary>
		/// The interval and damage are rounded to whole numbers and formatted with the invariant
		/// culture, so the digits do not depend on the player's locale.
		/// </summary>
		internal string Describe(ItemDrop.ItemData item)
		{
			float growth = ZalrerexJardvordr.Growth(item);
			return Loc.T("legend_power_zalrerex_jardvordr_fist",
				Mathf.RoundToInt(EveryOf(growth)).ToString(System.Globalization.CultureInfo.InvariantCulture),
				Mathf.RoundToInt(DamageOf(growth)).ToString(System.Globalization.CultureInfo.InvariantCulture));
		}
	}

	/// <summary>
	/// Settings for the stone skin power; Still shrinks and Cut grows as growth rises.
	/// </summary>
	internal sealed class StoneSkin
	{
		internal float Still = 0.6f;
		internal float GrownStill = 0.3f;
		internal float Cut = 0.2f;
		internal float GrownCut = 0.4f;
		internal string Look = "fx_GP_Activation";
		internal string Sound = "sfx_stonegolem_wakeup";
		internal Color Tint = new Color(0.55f, 0.6f, 0.5f);
		internal float Glow = 1.2f;

		internal float StillOf(float growth) { return Mathf.Lerp(Still, GrownStill, growth); }
		internal float CutOf(float growth) { return Mathf.Lerp(Cut, GrownCut, growth); }

		/// <summary>
		/// Cut is shown as a percentage; at growth 0.5 CutOf is 0.3, giving "30". A second line
		/// with no arguments is always appended after a newline.
		/// </summary>
		internal string Describe(ItemDrop.ItemData item)
		{
			float growth = ZalrerexJardvordr.Growth(item);
			return Loc.T("legend_power_zalrerex_jardvordr_skin",
				StillOf(growth).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture),
				Mathf.RoundToInt(CutOf(growth) * 100f).ToString(System.Globalization.CultureInfo.InvariantCulture))
				+ "\n" + Loc.T("legend_power_zalrerex_jardvordr_bedrock");
		}
	}

	/// <summary>
	/// Settings for the tremor power and its slam variant; Slam and SlamWide multiply the tremor's
	/// damage and radius.
	/// </summary>
	internal sealed class Tremor
	{
		internal float Fall = 0.55f;
		internal float Radius = 4f;
		internal float GrownRadius = 6f;
		internal float Damage = 40f;
		internal float GrownDamage = 140f;
		internal float Cooldown = 10f;
		internal float GrownCooldown = 6f;
		internal float Push = 25f;
		internal float Stagger = 3f;
		internal float Slam = 1.5f;
		internal float SlamWide = 1.15f;
		internal float SlamSpeed = 24f;
		internal string Look = "fx_eikthyr_stomp";
		internal string Sound = "sfx_gdking_stomp";
		internal Color Tint = new Color(0.45f, 0.75f, 0.3f);
		internal float Glow = 1.2f;
		internal float Pvp = 0.5f;

		internal float RadiusOf(float growth) { return Mathf.Lerp(Radius, GrownRadius, growth); }
		internal float DamageOf(float growth) { return Mathf.Lerp(Damage, GrownDamage, growth); }
		internal float CooldownOf(float growth) { return Mathf.Lerp(Cooldown, GrownCooldown, growth); }

		/// <summary>
		/// The slam line reuses the tremor values scaled: at growth 0.5 the radius is 5 and the
		/// damage 90, so the slam shows 6 (5 × 1.15 = 5.75 rounded) and 135. The cooldown keeps one
		/// decimal: 8 at growth 0.5.
		/// </summary>
		internal string Describe(ItemDrop.ItemData item)
		{
			float growth = ZalrerexJardvordr.Growth(item);
			return Loc.T("legend_power_zalrerex_jardvordr_tremor",
				Mathf.RoundToInt(RadiusOf(growth)).ToString(System.Globalization.CultureInfo.InvariantCulture),
				Mathf.RoundToInt(DamageOf(growth)).ToString(System.Globalization.CultureInfo.InvariantCulture),
				CooldownOf(growth).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture))
				+ "\n" + Loc.T("legend_power_zalrerex_jardvordr_slam",
				Mathf.RoundToInt(RadiusOf(growth) * SlamWide).ToString(System.Globalization.CultureInfo.InvariantCulture),
				Mathf.RoundToInt(DamageOf(growth) * Slam).ToString(System.Globalization.CultureInfo.InvariantCulture));
		}
	}

	/// <summary>
	/// Settings for the moss heal power; Below is a single fraction that does not change with
	/// growth.
	/// </summary>
	internal sealed class MossMend
	{
		internal float Below = 0.35f;
		internal float Heal = 0.15f;
		internal float GrownHeal = 0.35f;
		internal float Radius = 8f;
		internal float GrownRadius = 14f;
		internal float Cooldown = 90f;
		internal float GrownCooldown = 45f;
		internal string Look = "vfx_HealthUpgrade";
		internal string Sound = "sfx_greydwarf_shaman_heal";
		internal Color Tint = new Color(0.32f, 1f, 0.4f);

		internal float HealOf(float growth) { return Mathf.Lerp(Heal, GrownHeal, growth); }
		internal float RadiusOf(float growth) { return Mathf.Lerp(Radius, GrownRadius, growth); }
		internal float CooldownOf(float growth) { return Mathf.Lerp(Cooldown, GrownCooldown, growth); }

		/// <summary>
		/// Fractions are turned into percentages: Below 0.35 shows as 35, and at growth 0.5 the
		/// heal is 0.25 (25), the radius 11 and the cooldown 67.5, which rounds to 68.
		/// </summary>
		internal string Describe(ItemDrop.ItemData item)
		{
			float growth = ZalrerexJardvordr.Growth(item);
			return Loc.T("legend_power_zalrerex_jardvordr_moss",
				Mathf.RoundToInt(Below * 100f).ToString(System.Globalization.CultureInfo.InvariantCulture),
				Mathf.RoundToInt(HealOf(growth) * 100f).ToString(System.Globalization.CultureInfo.InvariantCulture),
				Mathf.RoundToInt(RadiusOf(growth)).ToString(System.Globalization.CultureInfo.InvariantCulture),
				Mathf.RoundToInt(CooldownOf(growth)).ToString(System.Globalization.CultureInfo.InvariantCulture));
		}
	}

	/// <summary>
	/// Shared fields for powers tied to the armour set named by Set; Pieces defaults to 2 and
	/// subclasses needing more set it in their constructors.
	/// </summary>
	internal abstract class JardvordrSetPower
	{
		internal string Set = "jardvordr";
		internal int Pieces = 2;
		internal float Pvp = 0.5f;
	}

	/// <summary>
	/// Two-piece set power, keeping the base Pieces of 2.
	/// </summary>
	internal sealed class Rootbind : JardvordrSetPower
	{
		internal float Hold = 1f;
		internal float GrownHold = 2.5f;
		internal float Poison = 20f;
		internal float GrownPoison = 70f;
		internal float Rest = 0.5f;
		internal string Look = "fx_greenroots_projectile_hit";
		internal string Sound = "sfx_staff_elder_root_hit";
		internal Color Tint = new Color(0.32f, 1f, 0.4f);

		internal float HoldOf(float growth) { return Mathf.Lerp(Hold, GrownHold, growth); }
		internal float PoisonOf(float growth) { return Mathf.Lerp(Poison, GrownPoison, growth); }

		/// <summary>
		/// The first two arguments are the ZalrerexJardvordr.WornOf value for key "rootbind" and
		/// this set, and the required Pieces; the hold time keeps one decimal.
		/// </summary>
		internal string Describe(ItemDrop.ItemData item)
		{
			float growth = ZalrerexJardvordr.Growth(item);
			return Loc.T("legend_power_zalrerex_jardvordr_rootbind",
				ZalrerexJardvordr.WornOf("rootbind", Set).ToString(System.Globalization.CultureInfo.InvariantCulture),
				Pieces.ToString(System.Globalization.CultureInfo.InvariantCulture),
				HoldOf(growth).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture),
				Mathf.RoundToInt(PoisonOf(growth)).ToString(System.Globalization.CultureInfo.InvariantCulture));
		}
	}

	/// <summary>
	/// Four-piece set power whose description switches text keys and numbers depending on Words and
	/// Volley.
	/// </summary>
	internal sealed class HeartOfJord : JardvordrSetPower
	{
		internal int Every = 5;
		internal bool Quiet;
		internal bool Volley;
		internal float Gap = 3f;
		internal int Shards = 3;
		internal int GrownShards = 7;
		internal float Damage = 25f;
		internal float GrownDamage = 90f;
		internal float Speed = 36f;
		internal int Kills = 12;
		internal int GrownKills = 6;
		internal string Shard = "projectile_splitner_nature";
		internal string Look = "fx_gdking_rootspawn";
		internal string Sound = "sfx_rock_destroyed";
		internal Color Tint = new Color(0.32f, 1f, 0.4f);
		internal float Glow = 1.6f;
		internal HitData.DamageType Element = HitData.DamageType.Pierce;
		internal string Words = "";

		/// <summary>
		/// Raises the required pieces from the base 2 to 4.
		/// </summary>
		internal HeartOfJord() { Pieces = 4; }

		/// <summary>
		/// The blended count is rounded and kept at least 1; at growth 0.5 Lerp(3, 7) gives 5.
		/// </summary>
		internal int ShardsOf(float growth)
		{
			return Mathf.Max(1, Mathf.RoundToInt(Mathf.Lerp(Shards, GrownShards, growth)));
		}
		internal float DamageOf(float growth) { return Mathf.Lerp(Damage, GrownDamage, growth); }
		/// <summary>
		/// Unlike most pairs, the grown value is lower: at growth 0.5 Lerp(12, 6) gives 9, and the
		/// result never drops below 1.
		/// </summary>
		internal int KillsOf(float growth)
		{
			return Mathf.Max(1, Mathf.RoundToInt(Mathf.Lerp(Kills, GrownKills, growth)));
		}

		internal string Describe(ItemDrop.ItemData item)
		{
			float growth = ZalrerexJardvordr.Growth(item);
			// A non-empty Words chooses the key Words + "_power". Its third argument is KillsOf
			// when Volley is set and Every otherwise, and its last argument is the rounded damage.
			if (Words.Length > 0)
			{
				return Loc.T(Words + "_power",
					ZalrerexJardvordr.WornOf("heart_of_jord", Set).ToString(System.Globalization.CultureInfo.InvariantCulture),
					Pieces.ToString(System.Globalization.CultureInfo.InvariantCulture),
					(Volley ? KillsOf(growth) : Every).ToString(System.Globalization.CultureInfo.InvariantCulture),
					ShardsOf(growth).ToString(System.Globalization.CultureInfo.InvariantCulture),
					Mathf.RoundToInt(DamageOf(growth)).ToString(System.Globalization.CultureInfo.InvariantCulture));
			}
			// Default text: it always shows Every and ends with the kill count instead of damage.
			return Loc.T("legend_power_zalrerex_jardvordr_heart",
				ZalrerexJardvordr.WornOf("heart_of_jord", Set).ToString(System.Globalization.CultureInfo.InvariantCulture),
				Pieces.ToString(System.Globalization.CultureInfo.InvariantCulture),
				Every.ToString(System.Globalization.CultureInfo.InvariantCulture),
				ShardsOf(growth).ToString(System.Globalization.CultureInfo.InvariantCulture),
				KillsOf(growth).ToString(System.Globalization.CultureInfo.InvariantCulture));
		}
	}

	/// <summary>
	/// Four-piece set power; only reach and wall appear in its description, though damage is also
	/// blended.
	/// </summary>
	internal sealed class GroundSurge : JardvordrSetPower
	{
		internal float Hold = 0.4f;
		internal float Charge = 1.5f;
		internal float Reach = 10f;
		internal float GrownReach = 18f;
		internal float Damage = 60f;
		internal float GrownDamage = 240f;
		internal float Wall = 6f;
		internal float GrownWall = 10f;
		internal float Push = 120f;
		internal string Look = "fx_gdking_rootspawn";
		internal string Rise = "fx_eikthyr_stomp";
		internal string Sound = "sfx_gameltroll_stomp_attack_impact";
		internal Color Tint = new Color(0.32f, 1f, 0.4f);

		/// <summary>
		/// Raises the required pieces from the base 2 to 4.
		/// </summary>
		internal GroundSurge() { Pieces = 4; }

		internal float ReachOf(float growth) { return Mathf.Lerp(Reach, GrownReach, growth); }
		internal float DamageOf(float growth) { return Mathf.Lerp(Damage, GrownDamage, growth); }
		internal float WallOf(float growth) { return Mathf.Lerp(Wall, GrownWall, growth); }

		internal string Describe(ItemDrop.ItemData item)
		{
			float growth = ZalrerexJardvordr.Growth(item);
			return Loc.T("legend_power_zalrerex_jardvordr_surge",
				ZalrerexJardvordr.WornOf("ground_surge", Set).ToString(System.Globalization.CultureInfo.InvariantCulture),
				Pieces.ToString(System.Globalization.CultureInfo.InvariantCulture),
				Mathf.RoundToInt(ReachOf(growth)).ToString(System.Globalization.CultureInfo.InvariantCulture),
				Mathf.RoundToInt(WallOf(growth)).ToString(System.Globalization.CultureInfo.InvariantCulture));
		}
	}

	/// <summary>
	/// Four-piece set power; its description shows the share as a percentage and the hold time.
	/// </summary>
	internal sealed class SpearOfJord : JardvordrSetPower
	{
		internal float Share = 0.08f;
		internal float GrownShare = 0.2f;
		internal float Hold = 1f;
		internal float GrownHold = 2.5f;
		internal int Shards = 3;
		internal int GrownShards = 6;
		internal float Damage = 25f;
		internal float GrownDamage = 90f;
		internal float Rest = 2f;
		internal string Shard = "projectile_splitner_nature";
		internal string Look = "fx_greenroots_projectile_hit";
		internal string Sound = "sfx_staff_elder_root_hit";
		internal Color Tint = new Color(0.32f, 1f, 0.4f);

		/// <summary>
		/// Raises the required pieces from the base 2 to 4.
		/// </summary>
		internal SpearOfJord() { Pieces = 4; }

		internal float ShareOf(float growth) { return Mathf.Lerp(Share, GrownShare, growth); }
		internal float HoldOf(float growth) { return Mathf.Lerp(Hold, GrownHold, growth); }
		/// <summary>
		/// Rounded and kept at least 1, like HeartOfJord.ShardsOf; at growth 0.5 Lerp(3, 6) gives
		/// 4.5 before rounding.
		/// </summary>
		internal int ShardsOf(float growth)
		{
			return Mathf.Max(1, Mathf.RoundToInt(Mathf.Lerp(Shards, GrownShards, growth)));
		}
		internal float DamageOf(float growth) { return Mathf.Lerp(Damage, GrownDamage, growth); }

		internal string Describe(ItemDrop.ItemData item)
		{
			float growth = ZalrerexJardvordr.Growth(item);
			// At growth 0.5 ShareOf is 0.14, shown as 14, and HoldOf is 1.75, printed with at most
			// one decimal.
			return Loc.T("legend_power_zalrerex_jardvordr_spear",
				ZalrerexJardvordr.WornOf("spear_of_jord", Set).ToString(System.Globalization.CultureInfo.InvariantCulture),
				Pieces.ToString(System.Globalization.CultureInfo.InvariantCulture),
				Mathf.RoundToInt(ShareOf(growth) * 100f).ToString(System.Globalization.CultureInfo.InvariantCulture),
				HoldOf(growth).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture));
		}
	}

	/// <summary>
	/// Settings for the root parry power; it stands alone rather than deriving from
	/// JardvordrSetPower.
	/// </summary>
	internal sealed class RootParry
	{
		internal float Cooldown = 6f;
		internal float GrownCooldown = 3f;
		internal float Hold = 1.5f;
		internal float GrownHold = 3f;
		internal float Radius = 3f;
		internal float GrownRadius = 5f;
		internal float Damage = 30f;
		internal float GrownDamage = 120f;
		internal float Push = 45f;
		internal string Look = "fx_gdking_rootspawn";
		internal string Burst = "fx_eikthyr_stomp";
		internal string Sound = "sfx_staff_elder_root_hit";
		internal Color Tint = new Color(0.32f, 1f, 0.4f);
		internal float Pvp = 0.5f;

		internal float CooldownOf(float growth) { return Mathf.Lerp(Cooldown, GrownCooldown, growth); }
		internal float HoldOf(float growth) { return Mathf.Lerp(Hold, GrownHold, growth); }
		internal float RadiusOf(float growth) { return Mathf.Lerp(Radius, GrownRadius, growth); }
		internal float DamageOf(float growth) { return Mathf.Lerp(Damage, GrownDamage, growth); }

		internal string Describe(ItemDrop.ItemData item)
		{
			float growth = ZalrerexJardvordr.Growth(item);
			// At growth 0.5 this gives a hold of 2.25 (one decimal at most), a radius of 4, a
			// damage of 75 and a cooldown of 4.5.
			return Loc.T("legend_power_zalrerex_jardvordr_rootparry",
				HoldOf(growth).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture),
				Mathf.RoundToInt(RadiusOf(growth)).ToString(System.Globalization.CultureInfo.InvariantCulture),
				Mathf.RoundToInt(DamageOf(growth)).ToString(System.Globalization.CultureInfo.InvariantCulture),
				CooldownOf(growth).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture));
		}
	}
}
