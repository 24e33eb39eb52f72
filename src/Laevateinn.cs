using System;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Utils;
using UnityEngine;
namespace CysaRa.Content
{
	/// <summary>
	/// The Wand of Harm (Laevateinn), the mistletoe twig.
	///
	/// Its swings cast the nine locks, which open Sinmara's chest once enough of them
	/// stand; its secondary blow is the runecut, which also tells which kinds of
	/// creature have their spirit hide broken; a landed melee hit is Vidofnir's Fall;
	/// and a held key sets the Gates of Death over a place, where foes take more and
	/// resist less. Every softening is kept per creature and per damage kind, along the
	/// ladder of damage modifiers.
	/// </summary>
	[HarmonyPatch]
	internal static class Laevateinn
	{
		/// <summary>the wand of harm's own name, its tag and its prefab</summary>
		internal const string Prefab = "MP_Legend_Laevateinn";

		/// <summary>the prefab tail that is the lock made where a cast landed</summary>
		internal const string LockTail = "_Lock";

		/// <summary>the prefab tail that is the gate made over a place the wand has set</summary>
		internal const string GateTail = "_Gate";

		/// <summary>the secondary attack the wand last began, which the runecut waits on</summary>
		private static Attack _secondary;

		/// <summary>the attack whose landing last counted, so one swing counts once</summary>
		private static Attack _lastLanded;

		/// <summary>the chain the last swing was at</summary>
		private static int _chain;

		/// <summary>how long the gate's key has been held</summary>
		private static float _keyHeld;

		/// <summary>whether the half-held line has been said</summary>
		private static bool _saidReady;

		/// <summary>the runecut of the wand in hand, for the softened modifiers</summary>
		private static Runecut _bestiary;

		/// <summary>the ladder, from the toughest modifier to the weakest</summary>
		private static readonly HitData.DamageModifier[] Ladder =
		{
			HitData.DamageModifier.Immune,
			HitData.DamageModifier.VeryResistant,
			HitData.DamageModifier.Resistant,
			HitData.DamageModifier.Normal,
			HitData.DamageModifier.Weak,
			HitData.DamageModifier.VeryWeak
		};

		/// <summary>
		/// The kinds the ladder applies to, in the order a tie between two of them is
		/// settled by, which is the order the modifiers object names them in.
		/// </summary>
		private static readonly HitData.DamageType[] Kinds =
		{
			HitData.DamageType.Blunt,
			HitData.DamageType.Slash,
			HitData.DamageType.Pierce,
			HitData.DamageType.Fire,
			HitData.DamageType.Frost,
			HitData.DamageType.Lightning,
			HitData.DamageType.Poison,
			HitData.DamageType.Spirit
		};

		/// <summary>the attack's owner, so a swing is known to be a player's</summary>
		private static readonly AccessTools.FieldRef<Attack, Humanoid> AttackOwner =
			SafeAccess.FieldRef<Attack, Humanoid>("m_character");

		/// <summary>the weapon an attack was begun with, to know which swings are the wand's</summary>
		private static readonly AccessTools.FieldRef<Attack, ItemDrop.ItemData> AttackWeapon =
			SafeAccess.FieldRef<Attack, ItemDrop.ItemData>("m_weapon");

		/// <summary>the chain a combo attack is at, passed on to Vidofnir's Fall</summary>
		private static readonly AccessTools.FieldRef<Attack, int> ChainLevel =
			SafeAccess.FieldRef<Attack, int>("m_currentAttackCainLevel");

		/// <summary>the humanoid's current attack, to know a secondary swing and a landed one</summary>
		private static readonly AccessTools.FieldRef<Humanoid, Attack> CurrentAttack =
			SafeAccess.FieldRef<Humanoid, Attack>("m_currentAttack");

		/// <summary>the player's wands in the world, one per cast at most, so nine is the most at once</summary>
		private static readonly List<Standing> Spears = new List<Standing>(9);

		/// <summary>the gates standing over a place</summary>
		private static readonly List<Gate> Gates = new List<Gate>(2);

		/// <summary>what has been opened to a kind, with how many steps</summary>
		private static readonly Dictionary<Character, Opened> Marks = new Dictionary<Character, Opened>();

		/// <summary>a wand standing in the world under the nine-locks power</summary>
		private sealed class Standing
		{
			internal GameObject Body;
			internal Vector3 At;
			internal float Until;
		}

		/// <summary>a gate made over a place</summary>
		private sealed class Gate
		{
			internal Vector3 At;
			internal float Wide;
			internal float Until;
			internal float Gain;
		}

		/// <summary>
		/// The wand's own damage, all of it spirit.
		/// </summary>
		internal static HitData.DamageTypes Ghost(float amount)
		{
			HitData.DamageTypes damage = new HitData.DamageTypes();
			damage.m_spirit = amount;
			return damage;
		}

		/// <summary>a little above the player's centre, or zero with no player</summary>
		internal static Vector3 Middle(Player player)
		{
			// The lift of 0.2 puts looks slightly above the centre point. With no player this
			// returns the world origin, not a place near anyone.
			return player != null ? player.GetCenterPoint() + (Vector3.up * 0.2f) : Vector3.zero;
		}

		/// <summary>
		/// The look made at a place, at its own size. An empty look makes nothing.
		/// </summary>
		internal static void Show(string look, Vector3 at)
		{
			Show(look, at, 1f);
		}

		/// <summary>
		/// The same, at a scale.
		/// </summary>
		internal static void Show(string look, Vector3 at, float scale)
		{
			// A null or empty look name is skipped here, so a power whose look is left blank shows
			// nothing.
			if (string.IsNullOrEmpty(look))
			{
				return;
			}

			LegendFx.Show(look, at, Quaternion.identity, scale, 6f, FxNear.Push);
		}

		/// <summary>
		/// The same, as a look held at the wielder's hand.
		/// </summary>
		internal static void Hand(string look, Vector3 at)
		{
			if (string.IsNullOrEmpty(look))
			{
				return;
			}

			LegendFx.Show(look, at, Quaternion.identity, 1f, 1f, FxNear.Hand);
		}

		/// <summary>
		/// Destroys a piece made by the wand. A valid network object is destroyed
		/// through the zone scene, anything else directly.
		/// </summary>
		internal static void Unmake(GameObject made)
		{
			if (made == null)
			{
				return;
			}

			ZNetView view = made.GetComponent<ZNetView>();
			// A piece with a valid network view is removed through the zone scene, so the removal
			// reaches every peer. Anything else, such as a local-only object, is destroyed on this
			// machine only.
			if (view != null && view.IsValid() && ZNetScene.instance != null)
			{
				ZNetScene.instance.Destroy(made);
			}
			else
			{
				UnityEngine.Object.Destroy(made);
			}
		}

		/// <summary>
		/// The prefab name of a creature, or null where it has none.
		/// </summary>
		internal static string Kind(Character who)
		{
			if (who == null)
			{
				return null;
			}

			string name = Utils.GetPrefabName(who.gameObject);
			// An empty prefab name is folded into null, so callers test for one value meaning "no
			// kind".
			return string.IsNullOrEmpty(name) ? null : name;
		}

		/// <summary>
		/// Where a modifier stands on the ladder; one off it stands where Normal does.
		/// </summary>
		private static int Rung(HitData.DamageModifier mod)
		{
			for (int one = 0; one < Ladder.Length; one++)
			{
				if (Ladder[one] == mod)
				{
					return one;
				}
			}

			// Any modifier not on the ladder, Ignore among them, is treated as Normal. This keeps
			// Softer and Wide from indexing off the ladder.
			return 3; // Normal's rung
		}

		/// <summary>
		/// The modifier the given steps softer along the ladder, unless it is Ignore,
		/// which softening must not touch.
		/// </summary>
		private static HitData.DamageModifier Softer(HitData.DamageModifier mod, int steps)
		{
			// Zero or negative steps leave the modifier unchanged. Ignore is never moved.
			if (steps <= 0 || mod == HitData.DamageModifier.Ignore)
			{
				return mod;
			}

			// The rung is clamped into 0..5. For example, Resistant (rung 2) softened by 3 steps
			// gives rung 5, VeryWeak, and Immune plus 8 steps also stops at VeryWeak.
			return Ladder[Mathf.Clamp(Rung(mod) + steps, 0, Ladder.Length - 1)];
		}

		/// <summary>
		/// The modifier for one damage kind of the modifiers set given.
		/// </summary>
		private static HitData.DamageModifier ModOf(HitData.DamageModifiers mods, HitData.DamageType kind)
		{
			switch (kind)
			{
				case HitData.DamageType.Blunt:
					return mods.m_blunt;
				case HitData.DamageType.Slash:
					return mods.m_slash;
				case HitData.DamageType.Pierce:
					return mods.m_pierce;
				case HitData.DamageType.Fire:
					return mods.m_fire;
				case HitData.DamageType.Frost:
					return mods.m_frost;
				case HitData.DamageType.Lightning:
					return mods.m_lightning;
				case HitData.DamageType.Poison:
					return mods.m_poison;
				default:
					return mods.m_spirit;
			}
		}

		/// <summary>
		/// The kind a creature resists most, the first of them on a tie, and spirit
		/// where there is no creature.
		/// </summary>
		internal static HitData.DamageType Toughest(Character who)
		{
			if (who == null)
			{
				return HitData.DamageType.Spirit;
			}

			HitData.DamageModifiers mods = who.GetDamageModifiers(null);
			HitData.DamageType kind = HitData.DamageType.Spirit;
			// The value -1 marks "nothing taken yet". The strict less-than keeps the first kind on
			// a tie, in the order of Kinds. A creature with every kind at Normal gives Blunt, not
			// Spirit.
			int least = -1;
			foreach (HitData.DamageType one in Kinds)
			{
				int rung = Rung(ModOf(mods, one));
				if (least < 0 || rung < least)
				{
					least = rung;
					kind = one;
				}
			}

			return kind;
		}

		/// <summary>
		/// Softens a kind on a creature by some steps, up to eight, and sets the mark
		/// to last the life given. The steps now standing come back.
		/// </summary>
		internal static int Peel(Character who, HitData.DamageType kind, int steps, float life)
		{
			return Peel(who, kind, steps, life, 8);
		}

		/// <summary>
		/// The same, with the ceiling given instead of eight. Set to the life either way.
		/// </summary>
		internal static int Peel(Character who, HitData.DamageType kind, int steps, float life, int most)
		{
			if (who == null || steps <= 0)
			{
				return 0;
			}

			// A spent mark is replaced with a fresh one, so steps from an earlier softening never
			// carry into a new one.
			if (!Marks.TryGetValue(who, out Opened mark) || mark == null || mark.Spent)
			{
				mark = new Opened();
				Marks[who] = mark;
			}

			int done = mark.StepsOf(kind);
			// The ceiling is at least 1. It is checked before adding, so the steps given are added
			// in full whenever the count is still under it.
			int ceiling = Mathf.Max(1, most);
			if (done >= ceiling)
			{
				// At the ceiling no steps are added, but the mark's life is still renewed.
				// Repeated hits keep a full mark standing.
				mark.Until = Time.time + life;
				return done;
			}

			mark.Add(kind, steps);
			mark.Until = Time.time + life;
			return mark.StepsOf(kind);
		}

		/// <summary>
		/// Opens a gate over a place, dropping the gates that have run out.
		/// </summary>
		internal static void OpenGate(Vector3 at, float wide, float until, float gain)
		{
			// Gates that have run out are dropped before the new gate is added, so the list does
			// not grow with dead entries.
			Gates.RemoveAll(one => one == null || Time.time > one.Until);
			Gates.Add(new Gate { At = at, Wide = wide, Until = until, Gain = gain });
		}

		/// <summary>
		/// The newest gate standing over a place, or null with none.
		/// </summary>
		private static Gate GateOver(Vector3 at)
		{
			// The walk runs backwards, so RemoveAt does not skip the next entry. Since gates are
			// appended, the newest standing gate is found first.
			for (int one = Gates.Count - 1; one >= 0; one--)
			{
				Gate gate = Gates[one];
				if (gate == null || Time.time > gate.Until)

				{
					Gates.RemoveAt(one);
					continue;
				}

				Vector3 off = at - gate.At;
				// Height is zeroed, so only horizontal distance counts. Squared lengths avoid a
				// square root. For example, Wide 5 and an offset of (3, 10, 4) give 9 + 16 = 25,
				// which is inside.
				off.y = 0f;
				if (off.sqrMagnitude <= gate.Wide * gate.Wide)
				{
					return gate;
				}
			}

			return null;
		}

		/// <summary>
		/// Puts the cast in where it landed. A cast sets a lock, or, once as many stand
		/// as the power allows, the chest that then gathers everything onto their places.
		/// </summary>
		internal static void Plant(Player player, ItemDrop.ItemData item, Legend legend,
			GameObject body, Vector3 at, int most, float life)
		{
			// Locks that have expired or lost their body are pruned before counting. Only locks
			// still standing count toward opening the chest.
			Spears.RemoveAll(one => one == null || Time.time > one.Until || one.Body == null);
			Spears.Add(new Standing { Body = body, At = at, Until = Time.time + life });

			// The wanted count is held to 1..9, the same range Attach allows for Most.
			int want = Mathf.Clamp(most, 1, 9);
			if (Spears.Count < want)
			{
				LegendKit.Say(player, "legend_laevateinn_locks_set", Spears.Count, want);
				return;
			}

			// The places are copied out first because Clear empties Spears. After that the chest
			// has no other way to learn where the locks stood.
			List<Vector3> places = new List<Vector3>(Spears.Count);
			foreach (Standing spear in Spears)
			{
				places.Add(spear.At);
			}

			// The locks come down before the chest opens, and the next cast starts counting again
			// from one.
			Clear();
			Power<SinmarasChest>(legend, SinmarasChestClass.Key)?.Open(player, item, legend, places);
			LegendKit.Shout(player, "legend_laevateinn_chest");
		}

		/// <summary>
		/// Takes every wand in the world back down without the chest.
		/// </summary>
		private static void Clear()
		{
			foreach (Standing spear in Spears)
			{
				Unmake(spear?.Body);
			}

			Spears.Clear();
		}

		/// <summary>the state of a power of the legendary, or null where it has none</summary>
		private static T Power<T>(Legend legend, string name) where T : class
		{
			return LegendLibrary.StateOf<T>(legend, name);
		}

		/// <summary>
		/// Whether the one given is the local player holding a legendary with any of the
		/// wand's powers, with the weapon held and its legendary.
		/// </summary>
		private static bool Mine(Humanoid who, out ItemDrop.ItemData held, out Legend legend)
		{
			held = null;
			legend = null;
			// Only the local player counts. Swings and hits by other players never trigger the
			// wand's powers here.
			if (who == null || who != Player.m_localPlayer)
			{
				return false;
			}

			held = who.GetCurrentWeapon();
			legend = held != null ? SupporterLegendaries.Of(held) : null;
			if (legend == null)
			{
				return false;
			}

			return Power<NineLocks>(legend, NineLocksClass.Key) != null
				|| Power<SinmarasChest>(legend, SinmarasChestClass.Key) != null
				|| Power<Runecut>(legend, RunecutClass.Key) != null
				|| Power<VidofnirsFall>(legend, VidofnirsFallClass.Key) != null
				|| Power<GatesOfDeath>(legend, GatesOfDeathClass.Key) != null;
		}

		/// <summary>
		/// Each frame: drops what has run out, remembers the runecut in hand and
		/// follows the gate's held key.
		/// </summary>
		internal static void Tick()
		{
			Player player = Player.m_localPlayer;
			if (player == null)
			{
				return;
			}

			if (!Mine(player, out ItemDrop.ItemData held, out Legend legend))
			{
				// Letting go of the wand resets the held key and the spoken line, so holding the
				// key later starts again from zero.
				_keyHeld = 0f;
				_saidReady = false;
				_bestiary = null;
				return;
			}

			// A fault in one frame is logged and swallowed, so the game's update keeps running.
			try
			{
				if (Gates.Count > 0)
				{
					Gates.RemoveAll(one => one == null || Time.time > one.Until);
				}

				if (Spears.Count > 0)
				{
					Spears.RemoveAll(one => one == null || Time.time > one.Until || one.Body == null);
				}

				_bestiary = Power<Runecut>(legend, RunecutClass.Key);
				Throw(player, held, legend);
			}
			catch (Exception e)
			{
				LegendKit.Warn("the wand of harm lost its place", e);
			}
		}

		/// <summary>
		/// Counts the gate's key while it is held and the player is free, and looses
		/// the gate once it has been held long enough.
		/// </summary>
		private static void Throw(Player player, ItemDrop.ItemData held, Legend legend)
		{
			GatesOfDeath gates = Power<GatesOfDeath>(legend, GatesOfDeathClass.Key);
			if (gates == null || gates.Made == null)
			{
				_keyHeld = 0f;
				return;
			}

			// The key counts only while the player is free: alive, not attacking, swimming,
			// teleporting, staggering or otherwise busy.
			bool free = !player.IsDead() && !player.InAttack() && !player.IsSwimming()
				&& !player.IsTeleporting() && !player.IsStaggering() && !LegendKit.Busy(player);
			if (!LegendHold.Gate(player, "Laevateinn", free, gates.Ready, null))
			{
				// Any frame where the hold is refused resets the count, so the hold must be
				// unbroken.
				_keyHeld = 0f;
				_saidReady = false;
				return;
			}

			_keyHeld += Time.deltaTime;
			gates.Hum(player, _keyHeld);
			// The hold is at least 0.2 seconds, matching the lowest value Attach allows. For
			// example, a Hold of 2 says the rising line at 1 second and looses the gate at 2.
			float hold = Mathf.Max(0.2f, gates.Hold);
			if (!_saidReady && _keyHeld >= hold * 0.5f)
			{
				_saidReady = true;
				LegendKit.Say(player, "legend_laevateinn_gate_rising");
			}

			if (_keyHeld < hold)
			{
				return;
			}

			// The count resets before the loose, so counting starts over whether or not the gate
			// is loosed.
			_keyHeld = 0f;
			_saidReady = false;
			bool loosed = gates.Loose(player, held, legend);
			LegendHold.Loosed("Laevateinn", loosed);
			if (loosed)
			{
				// Charge is spent only when the gate was actually loosed.
				LegendCharge.Spend();
			}
		}

		/// <summary>
		/// Remembers a secondary attack begun with the wand, so its trigger is the runecut.
		/// </summary>
		[HarmonyPostfix]
		[HarmonyPatch(typeof(Humanoid), "StartAttack", typeof(Character), typeof(bool))]
		private static void Begun(Humanoid __instance, bool secondaryAttack, bool __result)
		{
			// Only a secondary attack that actually started, made by the wand's wielder, is
			// remembered.
			if (!__result || !secondaryAttack || CurrentAttack == null || !Mine(__instance, out _, out _))
			{
				return;
			}

			_secondary = CurrentAttack(__instance);
		}

		/// <summary>
		/// On the wand's attack trigger: the secondary cuts, any other swing that is not
		/// a projectile casts the nine locks.
		/// </summary>
		[HarmonyPrefix]
		[HarmonyPatch(typeof(Attack), "OnAttackTrigger")]
		private static void Trigger(Attack __instance)
		{
			if (__instance == null || AttackOwner == null || AttackWeapon == null)
			{
				return;
			}

			Humanoid owner = AttackOwner(__instance);
			if (owner == null || owner != Player.m_localPlayer
				|| !Mine(owner, out ItemDrop.ItemData held, out Legend legend)
				|| AttackWeapon(__instance) != held)
			{
				return;
			}

			Player player = owner as Player;
			try
			{
				// The check is by identity with the remembered secondary. It is cleared at once so
				// that attack cuts only on its first trigger.
				if (__instance == _secondary)
				{
					_secondary = null;
					Power<Runecut>(legend, RunecutClass.Key)?.Cut(player, held, legend);
					return;
				}

				if (__instance.m_attackType == Attack.AttackType.Projectile)
				{
					return;
				}

				// The chain is kept for the landed-hit postfix, which runs later and has no attack
				// to read it from.
				_chain = ChainLevel != null ? ChainLevel(__instance) : 0;
				Power<NineLocks>(legend, NineLocksClass.Key)?.Loose(player, held, legend);
			}
			catch (Exception e)
			{
				LegendKit.Warn("the wand of harm would not throw", e);
			}
		}

		/// <summary>
		/// Raises a hit on a creature under a gate, and notes whether the hit is the
		/// local wielder's on a living creature.
		/// </summary>
		[HarmonyPrefix]
		[HarmonyPatch(typeof(Character), "Damage")]
		private static void Weigh(Character __instance, HitData hit, out bool __state)
		{
			__state = false;
			// Players and creatures already dead are never raised or counted.
			if (__instance == null || hit == null || __instance.IsPlayer() || __instance.IsDead())
			{
				return;
			}

			Gate gate = GateOver(__instance.transform.position);
			if (gate != null && gate.Gain > 0f)
			{
				// The gain is applied as a multiplier. For example, a Gain of 0.5 makes the hit
				// 1.5 times as strong.
				hit.ApplyModifier(1f + gate.Gain);
			}

			Player player = Player.m_localPlayer;
			// This is decided before Damage runs, because the hit may bring health to zero. The
			// postfix receives the answer through __state.
			__state = player != null && GameAccess.ByLocal(hit, player) && __instance.GetHealth() > 0f
				&& Mine(player, out _, out _);
		}

		/// <summary>
		/// After the wielder's melee hit has landed, once per attack, Vidofnir's Fall.
		/// </summary>
		[HarmonyPostfix]
		[HarmonyPatch(typeof(Character), "Damage")]
		private static void Landed(Character __instance, HitData hit, bool __state)
		{
			// Ranged hits are skipped, so only melee hits trigger Vidofnir's Fall.
			if (!__state || __instance == null || hit == null || hit.m_ranged)
			{
				return;
			}

			Player player = Player.m_localPlayer;
			if (!Mine(player, out ItemDrop.ItemData held, out Legend legend))
			{
				return;
			}

			try
			{
				Attack attack = CurrentAttack != null ? CurrentAttack(player) : null;
				// One attack that strikes several creatures triggers the thrust only once. A null
				// attack is never matched and so always triggers.
				if (attack != null && attack == _lastLanded)
				{
					return;
				}

				_lastLanded = attack;
				Power<VidofnirsFall>(legend, VidofnirsFallClass.Key)?.Landed(player, held, legend, __instance, _chain);
			}
			catch (Exception e)
			{
				LegendKit.Warn("the wand of harm lost a thrust", e);
			}
		}

		/// <summary>
		/// A creature's modifiers as the wand leaves them: under a gate no kind is
		/// tougher than Normal; otherwise a known kind's spirit is Weak, and what has
		/// been peeled is softened by its steps.
		/// </summary>
		[HarmonyPostfix]
		[HarmonyPatch(typeof(Character), "GetDamageModifiers", typeof(WeakSpot))]
		private static void Softened(Character __instance, ref HitData.DamageModifiers __result)
		{
			if (__instance == null || __instance.IsPlayer())
			{
				return;
			}

			try
			{
				// Under a gate only the widening applies. The runecut and any peeled steps are not
				// applied on top of it.
				if (GateOver(__instance.transform.position) != null)
				{
					__result.m_blunt = Wide(__result.m_blunt);
					__result.m_slash = Wide(__result.m_slash);
					__result.m_pierce = Wide(__result.m_pierce);
					__result.m_fire = Wide(__result.m_fire);
					__result.m_frost = Wide(__result.m_frost);
					__result.m_lightning = Wide(__result.m_lightning);
					__result.m_poison = Wide(__result.m_poison);
					__result.m_spirit = Wide(__result.m_spirit);
					return;
				}

				Runecut runecut = _bestiary;
				// Rungs under 4 are tougher than Weak. A spirit modifier already Weak or VeryWeak
				// is left as it stands.
				if (runecut != null && runecut.Knows(Kind(__instance)) && Rung(__result.m_spirit) < 4)
				{
					__result.m_spirit = HitData.DamageModifier.Weak;
				}

				if (!Marks.TryGetValue(__instance, out Opened mark) || mark == null || mark.Spent)
				{
					return;
				}

				// Peeled steps are applied after the runecut. For example, a known kind's Weak
				// spirit with one step becomes VeryWeak.
				__result.m_blunt = Softer(__result.m_blunt, mark.StepsOf(HitData.DamageType.Blunt));
				__result.m_slash = Softer(__result.m_slash, mark.StepsOf(HitData.DamageType.Slash));
				__result.m_pierce = Softer(__result.m_pierce, mark.StepsOf(HitData.DamageType.Pierce));
				__result.m_fire = Softer(__result.m_fire, mark.StepsOf(HitData.DamageType.Fire));
				__result.m_frost = Softer(__result.m_frost, mark.StepsOf(HitData.DamageType.Frost));
				__result.m_lightning = Softer(__result.m_lightning, mark.StepsOf(HitData.DamageType.Lightning));
				__result.m_poison = Softer(__result.m_poison, mark.StepsOf(HitData.DamageType.Poison));
				__result.m_spirit = Softer(__result.m_spirit, mark.StepsOf(HitData.DamageType.Spirit));
			}
			catch (Exception e)
			{
				LegendKit.Warn("the runes could not open the hide", e);
			}
		}

		/// <summary>
		/// A modifier tougher than Normal made Normal, Ignore and the rest left alone.
		/// </summary>
		private static HitData.DamageModifier Wide(HitData.DamageModifier mod)
		{
			// Rung 3 or more is Normal or softer. Values off the ladder also sit at rung 3, so
			// they are left alone.
			if (mod == HitData.DamageModifier.Ignore || Rung(mod) >= 3)
			{
				return mod;
			}

			return HitData.DamageModifier.Normal;
		}

		/// <summary>
		/// Forgets everything the wand held when the player spawns.
		/// </summary>
		[HarmonyPostfix]
		[HarmonyPatch(typeof(Player), "OnSpawned")]
		private static void Woke()
		{
			_secondary = null;
			_lastLanded = null;
			_chain = 0;
			_keyHeld = 0f;
			_saidReady = false;
			_bestiary = null;
			// Clear destroys the standing lock bodies. Clearing the list alone would leave them in
			// the world.
			Clear();
			Gates.Clear();
			Marks.Clear();
			// Every legendary's runecut forgets its known kinds, not only the one in hand.
			foreach (Legend legend in SupporterLegendaries.All)
			{
				Power<Runecut>(legend, RunecutClass.Key)?.Forget();
			}
		}
	}
}
