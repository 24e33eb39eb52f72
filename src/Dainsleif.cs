using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content;

/// <summary>
/// Dainsleif, the dwarf's axe. Every landed melee hit lays a wound stack on
/// the body it strikes, up to the wound ledger's cap. A finishing swing on a
/// full wound pays it out, and the secondary swing swears Hogni's oath. A
/// wounded body that dies near the wielder feeds the hall, and holding the
/// legacy key looses Dain's legacy. Sealed wounds keep a body from mending
/// and cut the healing it receives.
/// </summary>
[HarmonyPatch]
internal static class Dainsleif
{
	internal const string Prefab = "MP_Legend_Dainsleif";

	internal const string CutTail = "_Cut";

	/// <summary>
	/// How far from the wielder a wounded body may die and still feed the hall.
	/// </summary>
	private const float DeathReach = 40f;

	/// <summary>
	/// One effect at a spot, through the shared effect pool.
	/// </summary>
	internal static void Show(string look, Vector3 at)
	{
		// Defaults to full scale, so a caller without a size gets the effect as authored.
		Show(look, at, 1f);
	}

	internal static void Show(string look, Vector3 at, float scale)
	{
		// An empty look name means the power has no effect configured, which is not an error.
		if (string.IsNullOrEmpty(look))
		{
			return;
		}
		LegendFx.Show(look, at, Quaternion.identity, scale, 6f, FxNear.Push);
	}

	/// <summary>
	/// One effect on the hand the axe is carried in.
	/// </summary>
	internal static void Hand(string look, Vector3 at)
	{
		if (!string.IsNullOrEmpty(look))
		{
			LegendFx.Show(look, at, Quaternion.identity, 1f, 1f, FxNear.Hand);
		}
	}

	/// <summary>
	/// How many wound stacks this body carries right now.
	/// </summary>
	internal static int Stacks(Character who)
	{
		if (who != null && Ledger.TryGetValue(who, out var many))
		{
			return many;
		}
		return 0;
	}

	/// <summary>
	/// Lays up to <paramref name="many"/> wound stacks on a body, never past
	/// the cap, and tells the wound ledger when the body is full.
	/// </summary>
	internal static void Wound(Player player, Character who, int many)
	{
		// Players never carry wounds, and a dead body or a non-positive count has nothing to take.
		if (player == null || who == null || who.IsDead() || who.IsPlayer() || many <= 0)
		{
			return;
		}
		var had = Stacks(who);
		// Floors the cap at one, so a body can always take at least one stack even before a frame
		// has set the cap.
		var cap = Mathf.Max(1, _cap);
		var landed = 0;
		// Stops at the cap. With a cap of 10, a body on 9 that is dealt 3 takes only 1.
		for (var hit = 0; hit < many && had < cap; hit++)
		{
			DainnWound.Send(who, 1, cap);
			had++;
			landed++;
		}
		// A body already carrying its full wound is only refreshed.
		if (landed == 0)
		{
			DainsleifLooks.Tally(who, had, cap, SealedUntil(who), _tone);
			return;
		}
		// Written only when a stack landed, so refreshing a full body never adds a ledger entry
		// for it.
		Ledger[who] = had;
		DainsleifLooks.Tally(who, had, cap, SealedUntil(who), _tone);
		// Fires only on the hit that lands the last stack, because a full body takes the early
		// return above.
		if (had >= cap
		    && Mine(player, out var held, out var legend))
		{
			Power<WoundLedger>(legend, "wound_ledger")?.Filled(player, who);
			LegendEcho.Stacked(player, held, legend, who);
		}
	}

	/// <summary>
	/// Spends the whole wound on this body and forgets it.
	/// </summary>
	internal static void Spend(Character who)
	{
		if (who == null)
		{
			return;
		}
		// Kind 2 with no amount empties the wound everywhere it is shown. The local ledger is
		// dropped to match.
		DainnWound.Send(who, 2, 0f);
		Ledger.Remove(who);
		DainsleifLooks.Tally(who, 0, Mathf.Max(1, _cap), SealedUntil(who), _tone);
	}

	/// <summary>
	/// Seals this body's wound for a number of seconds, extending any seal
	/// already on it.
	/// </summary>
	internal static void Seal(Character who, float seconds)
	{
		if (who == null || seconds <= 0f)
		{
			return;
		}
		DainnWound.Send(who, 3, seconds);
		// Takes the later end of the old and new seals, so a short seal never cuts a longer one
		// short.
		var until = Mathf.Max(SealedUntil(who), Time.time + seconds);
		Sealed[who] = until;
		DainsleifLooks.Tally(who, Stacks(who), Mathf.Max(1, _cap), until, _tone);
	}

	private static float SealedUntil(Character who)
	{
		return who != null && Sealed.TryGetValue(who, out var until) ? until : 0f;
	}

	private static T Power<T>(Legend legend, string name)
		where T : class
	{
		return LegendLibrary.StateOf<T>(legend, name);
	}

	/// <summary>
	/// Whether this is the local player holding a legendary that carries any
	/// of the dwarf's powers, and which weapon and legend that is.
	/// </summary>
	private static bool Mine(Humanoid who, out ItemDrop.ItemData held, out Legend legend)
	{
		held = null;
		legend = null;
		// Only the local player's own weapon counts; other players' swings and hits are handled on
		// their own clients.
		if (who == null || who != Player.m_localPlayer)
		{
			return false;
		}
		held = who.GetCurrentWeapon();
		legend = held is null ? null : SupporterLegendaries.Of(held);
		return legend != null
		       && (Power<UnclosingCut>(legend, "unclosing_cut") != null
		           || Power<Hjadningavig>(legend, "hjadningavig") != null
		           || Power<HognisOath>(legend, "hognis_oath") != null
		           || Power<WoundLedger>(legend, "wound_ledger") != null
		           || Power<DainsLegacy>(legend, "dains_legacy") != null);
	}

	/// <summary>
	/// One frame of the axe in the local player's hand.
	/// </summary>
	internal static void Tick()
	{
		var player = Player.m_localPlayer;
		if (player == null)
		{
			return;
		}
		if (!Mine(player, out var held, out var legend))
		{
			// Putting the axe away drops any half-held legacy, so the hold restarts the next time
			// it is drawn.
			_keyHeld = 0f;
			_saidReady = false;
			return;
		}
		try
		{
			_tone = legend.HaloColour;
			var ledger = Power<WoundLedger>(legend, "wound_ledger");
			// Falls back to ten stacks when the legend has no wound ledger. Wound still floors the
			// cap at one.
			_cap = ledger != null ? Mathf.Max(1, ledger.Most) : 10;
			Power<HognisOath>(legend, "hognis_oath")?.Tick(player);
			Power<Hjadningavig>(legend, "hjadningavig")?.Tick(player);
			var grown = LegendGrowth.Grown(held);
			var lit = legend.Lit.a > 0f ? legend.Lit : legend.HaloColour;
			// Scrape strength runs from 0.1 at no growth to 1.0 at full growth. At half growth it
			// is 0.1 + 0.45 = 0.55.
			DainsleifLooks.Scrapes(player, lit, 0.1f + 0.9f * grown);
			DainsleifLooks.Drip(player, legend.HaloColour, grown);
			// Pruning runs at most once every four seconds, not every frame.
			if (Time.time - _prunedAt > 4f)
			{
				_prunedAt = Time.time;
				Prune();
			}
			Curse(player, held, legend);
		}
		catch (Exception e)
		{
			LegendKit.Warn("the dwarf's axe lost its ledger", e);
		}
	}

	/// <summary>
	/// Drops dead or destroyed bodies and expired seals from the records.
	/// </summary>
	private static void Prune()
	{
		// Dead keys are collected first and removed afterwards, because a dictionary cannot be
		// changed while it is being enumerated.
		var stale = new List<Character>();
		foreach (var pair in Ledger)
		{
			if (pair.Key == null || pair.Key.IsDead())
			{
				stale.Add(pair.Key);
			}
		}
		foreach (var who in stale)
		{
			Ledger.Remove(who);
		}
		stale.Clear();
		foreach (var pair in Sealed)
		{
			if (pair.Key == null || pair.Key.IsDead() || Time.time > pair.Value)
			{
				stale.Add(pair.Key);
			}
		}
		foreach (var who in stale)
		{
			Sealed.Remove(who);
		}
		// Destroyed bodies compare equal to null under Unity, so this drops them from the death
		// record.
		Gone.RemoveWhere(who => who == null);
	}

	private static float _keyHeld;
	private static bool _saidReady;
	private static float _prunedAt;

	/// <summary>
	/// The secondary swing that swore the oath, and the swing that ends the
	/// current combo.
	/// </summary>
	private static Attack _secondary;
	private static Attack _finisher;

	/// <summary>
	/// The legacy's hold: the key is held while the player is free to act,
	/// the rising line is said halfway in, and the legacy is loosed once the
	/// full hold time has passed.
	/// </summary>
	private static void Curse(Player player, ItemDrop.ItemData held, Legend legend)
	{
		var legacy = Power<DainsLegacy>(legend, "dains_legacy");
		if (legacy == null)
		{
			_keyHeld = 0f;
			return;
		}
		var free = !player.IsDead()
		           && !player.InAttack()
		           && !player.IsSwimming()
		           && !player.IsTeleporting()
		           && !player.IsStaggering()
		           && !LegendKit.Busy(player);
		// Any frame where the gate fails resets the hold, so the key has to be held in one
		// unbroken stretch.
		if (!LegendHold.Gate(player, "Dainsleif", free, legacy.Ready, null))
		{
			_keyHeld = 0f;
			_saidReady = false;
			return;
		}
		_keyHeld += Time.deltaTime;
		legacy.Hum(player, _keyHeld);
		// Floors the hold at 0.2 s. With a hold of 2 s, the rising line is said at 1 s and the
		// legacy is loosed at 2 s.
		var hold = Mathf.Max(0.2f, legacy.Hold);
		if (!_saidReady && _keyHeld >= hold * 0.5f)
		{
			_saidReady = true;
			LegendKit.Say(player, "legend_dainsleif_legacy_rising");
		}
		if (_keyHeld < hold)
		{
			return;
		}
		// Resets before loosing, so a loose that fails still needs a full new hold.
		_keyHeld = 0f;
		_saidReady = false;
		var loosed = legacy.Loose(player, held, legend);
		LegendHold.Loosed("Dainsleif", loosed);
		if (loosed)
		{
			// The charge is spent only when the legacy actually went off.
			LegendCharge.Spend();
		}
	}

	private static void Died(Character who)
	{
		if (who == null)
		{
			return;
		}
		Died(who, who.transform.position);
	}

	/// <summary>
	/// A body's death, answered once: its wound is forgotten, and if the
	/// local wielder is near, the hall hears how deep the wound went.
	/// </summary>
	private static void Died(Character who, Vector3 at)
	{
		// Gone.Add fails for a body already answered, so a death reported by more than one of
		// OnDeath, OnDestroy and the slain watch is handled once.
		if (who is null || who.IsPlayer() || !Gone.Add(who))
		{
			return;
		}
		var player = Player.m_localPlayer;
		// Read before the ledger entry is removed, so the hall still learns how deep the wound
		// went.
		var stacks = Stacks(who);
		Ledger.Remove(who);
		Sealed.Remove(who);
		if (player == null || player.IsDead() || !Mine(player, out var held, out var legend))
		{
			return;
		}
		// Uses squared distance: 40 m is compared as 1600 against sqrMagnitude, which avoids a
		// square root.
		if ((at - player.transform.position).sqrMagnitude > DeathReach * DeathReach)
		{
			return;
		}
		Power<Hjadningavig>(legend, "hjadningavig")?.Died(player, held, legend, who, at, stacks);
	}

	[HarmonyPostfix, HarmonyPatch(typeof(Humanoid), "StartAttack", new[] { typeof(Character), typeof(bool) })]
	private static void Begun(Humanoid __instance, bool secondaryAttack, bool __result)
	{
		// Only a secondary swing that actually started, made with the local player's legend,
		// swears the oath.
		if (!__result || !secondaryAttack || CurrentAttack == null || !Mine(__instance, out var held, out var legend))
		{
			return;
		}
		_secondary = CurrentAttack(__instance);
		try
		{
			Power<HognisOath>(legend, "hognis_oath")?.Swear(__instance as Player, held, legend);
		}
		catch (Exception e)
		{
			LegendKit.Warn("the oath would not hold", e);
		}
	}

	[HarmonyPrefix, HarmonyPatch(typeof(Attack), "OnAttackTrigger")]
	private static void Trigger(Attack __instance)
	{
		if (__instance is null || AttackOwner == null || AttackWeapon == null)
		{
			return;
		}
		var owner = AttackOwner(__instance);
		if (owner == null
		    || owner != Player.m_localPlayer
		    || !Mine(owner, out var held, out var legend)
		    || AttackWeapon(__instance) != held)
		{
			return;
		}
		var player = owner as Player;
		try
		{
			// The oath's own swing arrives here, and it neither fires the cut nor becomes a
			// finisher.
			if (__instance == _secondary)
			{
				_secondary = null;
				Power<HognisOath>(legend, "hognis_oath")?.Arrive(player, held, legend);
				return;
			}
			if (__instance.m_attackType == Attack.AttackType.Projectile)
			{
				return;
			}
			Power<UnclosingCut>(legend, "unclosing_cut")?.Loose(player, held, legend);
			var chain = ChainLevel != null ? ChainLevel(__instance) : 0;
			// The last link of the chain is the finisher. With three chain levels, level 2 is the
			// finisher; with no chain, level 0 is.
			_finisher = chain >= Mathf.Max(1, __instance.m_attackChainLevels) - 1 ? __instance : null;
		}
		catch (Exception e)
		{
			LegendKit.Warn("the dwarf's axe would not swing", e);
		}
	}

	/// <summary>
	/// Weighs a local hit on a living body by the running oath, and notes
	/// whether the body was alive before the hit.
	/// </summary>
	[HarmonyPrefix, HarmonyPatch(typeof(Character), "Damage")]
	private static void Weigh(Character __instance, HitData hit, out bool __state)
	{
		__state = false;
		if (__instance == null || hit is null || __instance.IsPlayer() || __instance.IsDead())
		{
			return;
		}
		var player = Player.m_localPlayer;
		if (player == null || !GameAccess.ByLocal(hit, player) || !Mine(player, out _, out var legend))
		{
			return;
		}
		var oath = Power<HognisOath>(legend, "hognis_oath");
		if (oath != null && oath.Running)
		{
			hit.ApplyModifier(oath.Weight(__instance));
		}
		// Set only when the body was alive before the hit, so the postfix can tell whether this
		// hit did the killing.
		__state = __instance.GetHealth() > 0f;
	}

	/// <summary>
	/// A landed hit: a kill is answered at once, otherwise the body's death
	/// is watched for, and a melee hit is matched once per swing -- paying
	/// out a full wound on the finisher, or laying more wound.
	/// </summary>
	[HarmonyPostfix, HarmonyPatch(typeof(Character), "Damage")]
	private static void Landed(Character __instance, HitData hit, bool __state)
	{
		if (!__state || __instance == null || hit is null)
		{
			return;
		}
		var player = Player.m_localPlayer;
		if (!Mine(player, out var held, out var legend))
		{
			return;
		}
		try
		{
			if (__instance.GetHealth() <= 0f)
			{
				Died(__instance);
				return;
			}
			var body = __instance;
			// A body that survives the hit may die later from other causes; this hands that death
			// back to Died.
			LegendSlain.When(__instance, "dainsleif", (who, at) => Died(body, at));
			if (hit.m_ranged)
			{
				return;
			}
			var attack = CurrentAttack != null ? CurrentAttack(player) : null;
			// A new swing starts a new set of struck bodies, so each body counts once per swing.
			if (attack != _struckBy)
			{
				_struckBy = attack;
				Struck.Clear();
			}
			if (!Struck.Add(__instance))
			{
				return;
			}
			var ledger = Power<WoundLedger>(legend, "wound_ledger");
			var stacks = Stacks(__instance);
			// A finisher that lands on a full wound pays it out instead of adding to it.
			if (ledger != null && attack != null && attack == _finisher && stacks >= Mathf.Max(1, ledger.Most))
			{
				ledger.Pay(player, held, legend, __instance, stacks);
				return;
			}
			var oath = Power<HognisOath>(legend, "hognis_oath");
			var deeper = oath != null ? oath.Deeper(__instance) : 0;
			if (ledger != null)
			{
				// One stack per hit, plus whatever extra the running oath adds against this body.
				Wound(player, __instance, 1 + deeper);
			}
		}
		catch (Exception e)
		{
			LegendKit.Warn("the dwarf's axe lost a wound", e);
		}
	}

	[HarmonyPrefix, HarmonyPatch(typeof(Character), "OnDestroy")]
	private static void Unmade(Character __instance)
	{
		if (__instance == null || Ledger.Count == 0 && Sealed.Count == 0)
		{
			return;
		}
		if (!Ledger.ContainsKey(__instance) && !Sealed.ContainsKey(__instance))
		{
			return;
		}
		// During shutdown or a scene unload, a destroyed body is only forgotten, never counted as
		// a death.
		if (Game.instance == null || Game.instance.IsShuttingDown() || ZNetScene.instance == null)
		{
			Ledger.Remove(__instance);
			Sealed.Remove(__instance);
			return;
		}
		try
		{
			Died(__instance);
		}
		catch (Exception e)
		{
			LegendKit.Warn("a wounded body slipped the ledger", e);
		}
	}

	[HarmonyPostfix, HarmonyPatch(typeof(Character), "OnDeath")]
	private static void Fell(Character __instance)
	{
		if (__instance == null || __instance.IsPlayer() || Player.m_localPlayer == null)
		{
			return;
		}
		try
		{
			Died(__instance);
		}
		catch (Exception e)
		{
			LegendKit.Warn("a fallen body slipped the battle", e);
		}
	}

	/// <summary>
	/// A body whose wound is closed does not regenerate.
	/// </summary>
	[HarmonyPrefix, HarmonyPatch(typeof(BaseAI), "UpdateRegeneration")]
	private static bool Mending(BaseAI __instance)
	{
		if (__instance == null || AiBody == null)
		{
			return true;
		}
		var wound = DainnWound.On(AiBody(__instance));
		// Returning false skips the engine's regeneration for a body whose wound is closed.
		return wound == null || !wound.Closed;
	}

	/// <summary>
	/// A body whose wound is closed takes only part of any heal.
	/// </summary>
	[HarmonyPrefix, HarmonyPatch(typeof(Character), "RPC_Heal")]
	private static bool Healing(Character __instance, ref float hp)
	{
		if (__instance == null || hp <= 0f || __instance.IsPlayer())
		{
			return true;
		}
		var wound = DainnWound.On(__instance);
		if (wound == null || !wound.Closed)
		{
			return true;
		}
		// Scales the heal by the wound's healing share. A heal of 100 at 0.25 becomes 25.
		hp *= wound.Healing;
		// A heal left at about zero is skipped entirely.
		return hp > 0.001f;
	}

	/// <summary>
	/// One damage type the whole axe answers to: slash.
	/// </summary>
	internal static HitData.DamageTypes Bite(float amount)
	{
		return new HitData.DamageTypes { m_slash = amount };
	}

	/// <summary>
	/// Reset with the session so a new login does not inherit the last one's
	/// marks.
	/// </summary>
	[HarmonyPostfix, HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
	private static void Woke()
	{
		_secondary = null;
		_finisher = null;
		_struckBy = null;
		_keyHeld = 0f;
		_saidReady = false;
		// Bodies from an earlier session must not stay keyed here, or their deaths would feed the
		// hall.
		Ledger.Clear();
		Sealed.Clear();
		Gone.Clear();
		Struck.Clear();
		DainsleifLooks.Forget();
		foreach (var legend in SupporterLegendaries.All)
		{
			Power<Hjadningavig>(legend, "hjadningavig")?.Forget();
			Power<HognisOath>(legend, "hognis_oath")?.Forget();
		}
	}

	private static readonly AccessTools.FieldRef<BaseAI, Character>
		AiBody = SafeAccess.FieldRef<BaseAI, Character>("m_character");

	/// <summary>
	/// Accessors on the engine's private swing state.
	/// </summary>
	private static readonly AccessTools.FieldRef<Attack, Humanoid>
		AttackOwner = SafeAccess.FieldRef<Attack, Humanoid>("m_character");

	private static readonly AccessTools.FieldRef<Attack, ItemDrop.ItemData>
		AttackWeapon = SafeAccess.FieldRef<Attack, ItemDrop.ItemData>("m_weapon");

	private static readonly AccessTools.FieldRef<Attack, int>
		ChainLevel = SafeAccess.FieldRef<Attack, int>("m_currentAttackCainLevel");

	/// <inheritdoc cref="AttackOwner"/>
	private static readonly AccessTools.FieldRef<Humanoid, Attack>
		CurrentAttack = SafeAccess.FieldRef<Humanoid, Attack>("m_currentAttack");

	/// <summary>
	/// Every wounded body and how many stacks it carries.
	/// </summary>
	private static readonly Dictionary<Character, int> Ledger = new();

	private static readonly Dictionary<Character, float> Sealed = new();
	private static readonly HashSet<Character> Gone = new();

	/// <summary>
	/// The bodies a landed hit has already been matched to, cleared when a new
	/// swing begins, so a body struck through more than one collider counts
	/// once per swing.
	/// </summary>
	private static readonly HashSet<Character> Struck = new();

	/// <summary>
	/// The swing the current run of matched hits belongs to.
	/// </summary>
	private static Attack _struckBy;

	/// <summary>
	/// The colour the wound is shown in.
	/// </summary>
	private static Color _tone = new Color(0.85f, 0.06f, 0.08f, 1f);

	private static int _cap = 10;
}
