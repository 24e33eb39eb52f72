using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;
using CysaRa.Api;

namespace CysaRa.Content
{
	// A bow legend. Its arrows open stacking bleeds; a body that dies while bleeding bursts into a
	// blood bloom; enough hits on a bleeding foe rupture the vein and spread it; hits heal the
	// wielder; a held key lays a red feast on the ground; and the secondary attack looses seeking
	// night leeches.
	[HarmonyPatch]
	internal static class PellerelVeinTearer
	{
		private const string Call = "MP_VeinTearer_Feast";
		internal const string LeechTail = "_Leech";
		private const int MostWounds = 24;
		private const float BleedStep = 0.1f;
		private const int MostLinks = 6;

		// Set while the bow deals its own hits, so those hits open no further wound.
		private static bool _quiet;
		internal static bool Quiet { get { return _quiet; } }

		internal static bool Feasting
		{
			// A feast end time of zero means no feast has been laid.
			get { return _feastUntil > 0f && Time.time < _feastUntil; }
		}

		internal static float Growth(ItemDrop.ItemData item)
		{
			return item == null ? 0f : Mathf.Clamp01(LegendGrowth.Grown(item));
		}

		internal static void Forget()
		{
			Bleeding.Clear();
			Dying.Clear();
			_ruptures = 0;
			_ruptureUntil = 0f;
			_bloomReady = 0f;
			_leechReady = 0f;
		}

		internal static void BuildLook(RedFeast rule)
		{
			_lookRule = rule;
		}

		#region State the moment is built from

		private static T Power<T>(Legend legend, string name) where T : class
		{
			return LegendLibrary.StateOf<T>(legend, name);
		}

		// The bow in the hand, and the legend it is, from the weapon itself.
		private static Legend Held(Player player, out ItemDrop.ItemData held)
		{
			held = player != null ? player.GetCurrentWeapon() : null;
			return held != null ? SupporterLegendaries.Of(held) : null;
		}

		#endregion

		#region Who may be drunk on

		// Anyone but the player and the dead; other players only where they may be hit.
		private static bool Fair(Player player, Character who)
		{
			if (player == null || who == null || who == player || who.IsDead())
			{
				return false;
			}

			return who.IsPlayer() ? PowerApi.CanHit(player, who, true) : LegendPowers.Foe(player, who);
		}

		#endregion

		#region The wounds

		// Runs only while something is going on - wounds bleeding, a feast laid, the key held or
		// the bow in hand.
		internal static void Tick()
		{
			Player player = Player.m_localPlayer;
			// Without wounds, deaths, a feast, a held key or the bow in hand, the tick does
			// nothing.
			if (player == null || (Bleeding.Count == 0 && _feastUntil <= 0f && Dying.Count == 0 && _keyHeld <= 0f && !Armed(player)))
			{
				return;
			}

			try
			{
				if (player.IsDead())
				{
					Stop();
					return;
				}

				ItemDrop.ItemData held;
				Legend legend = Held(player, out held);

				if (Bleeding.Count > 0)
				{
					Bleed(player);
				}

				if (Dying.Count > 0)
				{
					Blooms(player, legend, held);
				}

				if (_feastUntil > 0f)
				{
					Feed(player, held);
				}

				RedFeast feast = Power<RedFeast>(legend, "red_feast");
				if (feast != null)
				{
					Great(player, held, feast);
				}
				else
				{
					_keyHeld = 0f;
				}
			}
			catch (Exception e)
			{
				LegendKit.Warn("the Vein Tearer lost the scent of blood", e);
			}
		}

		// Whether the weapon in hand carries this kit, remembered per shared data so the
		// legend is only looked up once.
		private static bool Armed(Player player)
		{
			ItemDrop.ItemData weapon = player.GetCurrentWeapon();
			if (weapon == null || weapon.m_shared == null)
			{
				return false;
			}

			// Only the last armed and the last unarmed shared data are kept, so swapping between
			// more weapons repeats the lookup.
			if (weapon.m_shared == _armed)
			{
				return true;
			}

			if (weapon.m_shared == _notArmed)
			{
				return false;
			}

			if (!Carries(SupporterLegendaries.Of(weapon)))
			{
				_notArmed = weapon.m_shared;
				return false;
			}

			_armed = weapon.m_shared;
			return true;
		}

		internal static bool Carries(Legend legend)
		{
			return legend != null && (legend.Classes.ContainsKey("red_feast") || legend.Classes.ContainsKey("vein_bolt") || legend.Classes.ContainsKey("blood_bloom") || legend.Classes.ContainsKey("vein_rupture") || legend.Classes.ContainsKey("blood_thirst") || legend.Classes.ContainsKey("night_leeches"));
		}

		// Another weapon carrying the vein bolt opens wounds with any shot it fires.
		internal static bool OpensOnAnyShot(ItemDrop.ItemData weapon)
		{
			// The bow itself is left out here; its own arrows are judged by name when they land.
			if (weapon == null || weapon.m_dropPrefab == null || weapon.m_dropPrefab.name == "MP_Legend_PellerelVeinTearer")
			{
				return false;
			}

			Legend legend = SupporterLegendaries.Of(weapon);
			return legend != null && legend.Classes.ContainsKey("vein_bolt");
		}

		internal static void Arm(ItemDrop.ItemData.SharedData shared)
		{
			if (shared != null)
			{
				_armed = shared;
			}
		}

		private static void Stop()
		{
			Bleeding.Clear();
			Dying.Clear();
			_keyHeld = 0f;
			EndFeast();
		}

		private static void Hurt(Player player, ItemDrop.ItemData item, Character who, float amount, float push, float stagger)
		{
			if (player == null || item == null || who == null || who == player || who.IsDead() || amount <= 0f)
			{
				return;
			}

			Vector3 away = who.transform.position - player.transform.position;
			away.y = 0f;

			HitData hit = new HitData();
			hit.m_damage = JarlPowers.Of(HitData.DamageType.Slash, amount);
			hit.m_pushForce = push;
			hit.m_staggerMultiplier = stagger;
			hit.m_blockable = false;
			hit.m_dodgeable = false;
			hit.m_ranged = true;
			hit.m_skill = item.m_shared.m_skillType;
			hit.m_skillRaiseAmount = 0f;
			hit.m_hitType = HitData.HitType.PlayerHit;
			hit.m_point = who.GetCenterPoint();
			hit.m_dir = away.sqrMagnitude < 0.01f ? player.transform.forward : away.normalized;
			hit.SetAttacker(player);

			// The bow's own hit, so the damage postfix opens no wound from it.
			bool quiet = _quiet;
			_quiet = true;
			try
			{
				who.Damage(hit);
			}
			finally
			{
				_quiet = quiet;
			}
		}

		// A fresh arrow stacks on a wound up to its class's cap and renews how long it lasts.
		private static void Open(Player player, ItemDrop.ItemData item, VeinBolt rule, Character who, int add)
		{
			if (rule == null || item == null || who == null || who.IsDead() || who.GetHealth() <= 0f)
			{
				return;
			}

			float now = Time.time;
			Wound existing;
			if (!Bleeding.TryGetValue(who, out existing))
			{
				if (Bleeding.Count >= MostWounds)
				{
					// At the cap, the wound closest to running out is dropped to make room.
					Oldest();
				}

				// A new wound first bleeds one period after it opens, not at once.
				existing = new Wound { Next = now + rule.Every };
				Bleeding[who] = existing;
			}

			bool pvp = who.IsPlayer();
			existing.Item = item;
			existing.Every = rule.Every;
			existing.Pvp = pvp;
			existing.Look = rule.Look;
			existing.Each = LegendKit.Roll(player, item, rule.Share * rule.Every) * (pvp ? rule.Pvp : 1f);
			// Never below one stack, so a new wound (Stacks 0) opened with add 1 starts at 1. It
			// is capped by the class's depth for this item.
			existing.Stacks = Mathf.Clamp(existing.Stacks + add, 1, rule.DeepOf(item));
			existing.Until = now + rule.LastsOf(item);
		}

		private static void Oldest()
		{
			Character oldest = null;
			float until = float.MaxValue;

			foreach (KeyValuePair<Character, Wound> pair in Bleeding)
			{
				if (pair.Value.Until < until)
				{
					until = pair.Value.Until;
					oldest = pair.Key;
				}
			}

			// On an empty set nothing was found, so nothing is removed.
			if (until < float.MaxValue)
			{
				Bleeding.Remove(oldest);
			}
		}

		private static void Bleed(Player player)
		{
			float now = Time.time;
			if (now < _bleedAt)
			{
				return;
			}
			_bleedAt = now + BleedStep;

			Order.Clear();
			// Works from a copy of the keys. Hurt re-enters the damage postfix, which can remove
			// or add wounds, and changing the dictionary while enumerating it would throw. A key
			// that is gone by its turn is skipped by the lookup below.
			Order.AddRange(Bleeding.Keys);
			Gone.Clear();

			foreach (Character who in Order)
			{
				Wound wound;
				if (!Bleeding.TryGetValue(who, out wound))
				{
					continue;
				}

				if (who == null)
				{
					Gone.Add(who);
					continue;
				}

				if (who.IsDead() || who.GetHealth() <= 0f)
				{
					// A body that died under a PvE wound bursts on the next bloom pass.
					Gone.Add(who);
					if (!wound.Pvp)
					{
						Dying.Add(who.GetCenterPoint());
					}
					continue;
				}

				if (now >= wound.Until)
				{
					Gone.Add(who);
					continue;
				}

				if (now < wound.Next)
				{
					continue;
				}

				// Never more than one tick at once, however far behind the clock fell.
				wound.Next = Mathf.Max(wound.Next + wound.Every, now + wound.Every * 0.5f);

				Hurt(player, wound.Item, who, wound.Each * wound.Stacks, 0f, 0f);

				// The drip is shown on every other tick.
				if ((wound.Ticks++ % 2) == 0 && who != null)
				{
					GameObject drip = LegendFx.Show(wound.Look, who.GetCenterPoint(), Quaternion.identity, LegendFx.Big(0.6f, 0.9f) * (0.8f + 0.15f * wound.Stacks), 1.5f, FxNear.Push);
					if (drip != null)
					{
						LegendKit.Repaint(drip, new Color(0.6f, 0.01f, 0.08f, 1f), 1.3f);
					}
				}
			}

			foreach (Character who in Gone)
			{
				Bleeding.Remove(who);
			}
			Gone.Clear();
			Order.Clear();
		}

		#endregion

		#region The blood bloom

		// One burst per death, while the bloom is off its cooldown.
		private static void Blooms(Player player, Legend legend, ItemDrop.ItemData held)
		{
			BloodBloom bloom = Power<BloodBloom>(legend, "blood_bloom");
			VeinBolt vein = Power<VeinBolt>(legend, "vein_bolt");
			if (bloom == null || held == null)
			{
				Dying.Clear();
				return;
			}

			// Copied and cleared before bursting, because each burst's hits can add new death
			// points to Dying through the damage postfix. Those are left for the next pass.
			Vector3[] deaths = Dying.ToArray();
			Dying.Clear();

			foreach (Vector3 death in deaths)
			{
				Bloom(player, held, bloom, vein, death);
			}
		}

		private static void Bloom(Player player, ItemDrop.ItemData held, BloodBloom rule, VeinBolt vein, Vector3 at)
		{
			if (Time.time < _bloomReady)
			{
				return;
			}
			// The cooldown starts on the first burst. Any other deaths in the same batch, or
			// inside the cooldown, are dropped rather than queued.
			_bloomReady = Time.time + rule.Cooldown;

			float reach = rule.RadiusOf(held);

			// The flare grows with the bloom's reach, painted to the bow's tone.
			GameObject flare = LegendFx.Show(rule.Look, at, Quaternion.identity, LegendFx.Big(1.1f, 1.6f) * (reach / Mathf.Max(1f, rule.Radius)), 4f, FxNear.Push);
			if (flare != null)
			{
				LegendKit.Repaint(flare, new Color(0.55f, 0.01f, 0.1f, 1f), 1.5f);
			}
			OdinsTwinBlades.Show(rule.Sound, at);

			OdinsTwinBlades.Around(player, at, reach, Near);
			// Near is shared by every sweep, so it is copied and cleared before any damage is
			// dealt.
			Character[] victims = Near.ToArray();
			Near.Clear();

			int linked = 0;
			foreach (Character victim in victims)
			{
				if (!Fair(player, victim))
				{
					continue;
				}

				Hurt(player, held, victim, LegendKit.Roll(player, held, rule.Share), rule.Push, 0.5f);
				Open(player, held, vein, victim, 1);

				if (linked < MostLinks && LegendFx.Allow())
				{
					LegendChain.Link(null, at, victim, victim.GetCenterPoint(), 0.5f, new Color(0.6f, 0.01f, 0.1f, 1f), 0.05f);
				}
				// Counts every victim struck, though at most six links are drawn.
				linked++;
			}

			Plugin.Detail("Supporter legendaries: the Vein Tearer's blood bloom burst over " + reach.ToString("0.0", CultureInfo.InvariantCulture) + " m and opened " + linked + " vein(s).");
		}

		// Cashes every tick the wound still owed at once, then spreads a fresh wound to the foes
		// around it.
		private static void Rupture(Player player, ItemDrop.ItemData held, VeinRupture rule, VeinBolt vein, Character who)
		{
			Wound wound;
			if (!Bleeding.TryGetValue(who, out wound))
			{
				return;
			}

			float lasts = Mathf.Max(0f, wound.Until - Time.time);
			// Counts the ticks the wound still owes, never fewer than one. With 3.2 s left and
			// Every 1 that is ceil(3.2) = 4. With Each 5, Stacks 3 and Mult 2, the rupture deals 5
			// * 3 * 4 * 2 = 120.
			float count = Mathf.Max(1f, Mathf.Ceil(lasts / Mathf.Max(BleedStep, wound.Every)));

			float dmg = wound.Each * wound.Stacks * count * rule.Mult;

			// The wound is removed before the rupture hit lands. If that hit kills, the damage
			// postfix finds no wound and adds no death point, so a rupture kill does not also
			// bloom.
			Bleeding.Remove(who);
			Vector3 at = who.GetCenterPoint();

			Hurt(player, held, who, dmg, 20f, 1f);

			GameObject flare = LegendFx.Show(rule.Look, at, Quaternion.identity, LegendFx.Big(0.8f, 1.2f), 3f, FxNear.Push);
			if (flare != null)
			{
				LegendKit.Repaint(flare, new Color(0.6f, 0.01f, 0.1f, 1f), 1.5f);
			}
			OdinsTwinBlades.Show(rule.Sound, at);

			OdinsTwinBlades.Around(player, at, rule.RadiusOf(held), Near);
			Character[] victims = Near.ToArray();
			Near.Clear();

			int threaded = 0;
			foreach (Character victim in victims)
			{
				if (victim == who || !Fair(player, victim))
				{
					continue;
				}

				Open(player, held, vein, victim, 1);

				if (threaded < MostLinks && LegendFx.Allow())
				{
					LegendChain.Link(who, at, victim, victim.GetCenterPoint(), 0.4f, new Color(0.6f, 0.01f, 0.1f, 1f), 0.04f);
				}
				threaded++;
			}

			LegendKit.Say(player, "legend_pellerel_vein_tearer_rupture", Mathf.RoundToInt(dmg));
			Plugin.Detail("Supporter legendaries: the Vein Tearer ruptured a vein for " + Mathf.RoundToInt(dmg) + " and spread it to " + threaded + " foe(s).");
		}

		#endregion

		#region The draught

		// A share of the damage dealt heals the player, up to a cap per second; the cap is
		// raised while the feast is open.
		private static void Drink(Player player, ItemDrop.ItemData held, BloodThirst rule, float dealt, bool pvp)
		{
			if (rule == null || dealt <= 0f || player.GetHealth() >= player.GetMaxHealth())
			{
				return;
			}

			float now = Time.time;
			// The heal cap is counted per one-second window that opens with the first heal after
			// the last window ran out.
			if (now >= _drinkUntil)
			{
				_drinkUntil = now + 1f;
				_drunk = 0f;
			}

			float pct = pvp ? rule.Pvp : 1f;
			// With a cap of 10, PvP share 0.5 and a feast multiplier of 2, at most 10 * 0.5 * 2 =
			// 10 health per window.
			float cap = rule.CapOf(held) * pct * (Feasting && _feastRule != null ? _feastRule.Drink : 1f);
			// Never more than what remains of this window's cap. Once the cap is spent, granted is
			// zero or less and nothing heals.
			float granted = Mathf.Min(dealt * rule.ShareOf(held) * pct, cap - _drunk);
			if (granted <= 0.01f)
			{
				return;
			}

			_drunk += granted;
			// showEffects = (amount >= 1f)
			player.Heal(granted, granted >= 1f);
		}

		#endregion

		#region The red feast

		// The key must be held for the rule's hold time while the player is free to act.
		private static void Great(Player player, ItemDrop.ItemData held, RedFeast rule)
		{
			bool free = !player.InAttack() && !player.IsDead() && !player.IsSwimming()
				&& !player.IsTeleporting() && !player.IsStaggering() && !LegendKit.Busy(player);

			if (!LegendHold.Gate(player, "PellerelVeinTearer", free, _feastUntil <= 0f, "the Red Feast is already open"))
			{
				_keyHeld = 0f;
				return;
			}

			// Hold time builds frame by frame. Any frame the gate refuses starts it from zero.
			_keyHeld += Time.deltaTime;
			if (_keyHeld < rule.Hold)
			{
				return;
			}
			_keyHeld = 0f;

			bool granted = Begin(player, held, rule);
			LegendHold.Loosed("PellerelVeinTearer", granted);
			if (granted)
			{
				LegendCharge.Spend();
			}
		}

		// Laid where the player aims, or a few metres ahead when the aim is too short or behind.
		private static bool Begin(Player player, ItemDrop.ItemData held, RedFeast rule)
		{
			Vector3 from = player.transform.position;
			Vector3 facing = JarlPowers.Flat(player.GetAimDir(player.GetCenterPoint()), player.transform.forward);

			Character who;
			Vector3 at = LegendKit.Ground(LegendKit.Aimed(player, rule.Reach, out who));
			Vector3 toward = at - from;
			toward.y = 0f;
			// Too near or behind the facing, the feast falls back to Ahead metres straight in
			// front, dropped to the ground.
			if (toward.magnitude < rule.Ahead || Vector3.Dot(toward, facing) <= 0f)
			{
				at = LegendKit.Ground(from + facing * rule.Ahead);
			}

			_feastCenter = at;
			_feastRadius = rule.RadiusOf(held);
			float lasts = rule.LastsOf(held);
			_feastUntil = Time.time + lasts;
			// The first feast pulse comes a quarter second after it is laid.
			_feastAt = Time.time + 0.25f;
			_feastRule = rule;
			// The bow this feast was laid under; the feast ends once it leaves the hand
			_feastItem = held;

			Send(at, _feastRadius, lasts);

			GameObject raise = LegendFx.Show(rule.Burst, at + Vector3.up * 0.5f, Quaternion.identity, LegendFx.Big(1f, 1.5f), 4f, FxNear.Push);
			if (raise != null)
			{
				LegendKit.Repaint(raise, rule.Tone, 1.5f);
			}

			OdinsTwinBlades.Show(rule.Start, at);

			LegendKit.Shout(player, "legend_pellerel_vein_tearer_feast_begun", Mathf.RoundToInt(lasts));
			Plugin.Detail("Supporter legendaries: the Vein Tearer opened the Red Feast " + Vector3.Distance(from, at).ToString("0.0", CultureInfo.InvariantCulture) + " m ahead, " + _feastRadius.ToString("0.0", CultureInfo.InvariantCulture) + " m wide for " + lasts.ToString("0.#", CultureInfo.InvariantCulture) + " s, grown " + Mathf.RoundToInt(Growth(held) * 100f) + "%.");
			return true;
		}

		private static void Feed(Player player, ItemDrop.ItemData held)
		{
			RedFeast rule = _feastRule;
			// The feast ends when the bow that laid it leaves the hand
			if (rule == null || held == null || held != _feastItem || Time.time >= _feastUntil)
			{
				EndFeast();
				return;
			}

			if (Time.time < _feastAt)
			{
				return;
			}
			_feastAt = Time.time + rule.Every;

			VeinBolt vein = Power<VeinBolt>(SupporterLegendaries.Of(held), "vein_bolt");

			OdinsTwinBlades.Around(player, _feastCenter + Vector3.up, _feastRadius, Near);
			Character[] victims = Near.ToArray();
			Near.Clear();

			int linked = 0;
			foreach (Character victim in victims)
			{
				if (!Fair(player, victim))
				{
					continue;
				}

				Hurt(player, held, victim, LegendKit.Roll(player, held, rule.Share), 0f, 0.2f);
				Open(player, held, vein, victim, 1);

				if (linked < MostLinks && LegendFx.Allow())
				{
					LegendChain.Link(victim, victim.GetCenterPoint(), null, _feastCenter + Vector3.up * 0.4f, 0.45f, new Color(0.6f, 0.01f, 0.1f, 1f), 0.035f);
					// Here only drawn links are counted, so every victim is hurt and at most six
					// links are drawn.
					linked++;
				}
			}

			if (victims.Length > 0)
			{
				OdinsTwinBlades.Show(rule.Sound, _feastCenter);
			}
		}

		private static void EndFeast()
		{
			_feastUntil = 0f;
			_feastRule = null;
			_feastItem = null;
		}

		private static void Send(Vector3 at, float radius, float lasts)
		{
			ZPackage all = new ZPackage();
			all.Write(at);
			all.Write(radius);
			all.Write(lasts);

			bool sent = false;
			if (ZRoutedRpc.instance != null)
			{
				try
				{
					ZRoutedRpc.instance.InvokeRoutedRPC(0L, Call, all);
					sent = true;
				}
				catch (Exception e)
				{
					LegendKit.Warn("the Red Feast did not reach everyone", e);
				}
			}

			// Without a network, or when the call failed, the feast is shown here alone.
			if (!sent)
			{
				// Writing moved the package's read position to the end; it is rewound so Heard
				// reads from the start.
				all.SetPos(0);
				Heard(0L, all);
			}
		}

		private static void Heard(long sender, ZPackage pkg)
		{
			if (pkg == null || LegendFx.Blind)
			{
				return;
			}

			try
			{
				Vector3 at = pkg.ReadVector3();
				// Values from the network are clamped before any look is built: radius 1 to 25 m,
				// lasting 0.5 to 30 s.
				float radius = Mathf.Clamp(pkg.ReadSingle(), 1f, 25f);
				float lasts = Mathf.Clamp(pkg.ReadSingle(), 0.5f, 30f);

				VeinFeastLook.Make(at, radius, lasts, _lookRule);
			}
			catch (Exception e)
			{
				LegendKit.Warn("the Red Feast could not be read", e);
			}
		}

		#endregion

		#region Night leeches

		// Costs stamina and waits out its cooldown; each leech seeks one of the bleeding foes
		// nearby, nearest first, or the one aimed at.
		private static void Loose(Player player, ItemDrop.ItemData held, NightLeeches rule)
		{
			if (rule.Made == null)
			{
				return;
			}

			if (Time.time < _leechReady)
			{
				LegendKit.Say(player, "legend_pellerel_vein_tearer_leeches_rest", Mathf.CeilToInt(_leechReady - Time.time));
				return;
			}

			if (!player.HaveStamina(rule.Stamina))
			{
				Hud.instance?.StaminaBarEmptyFlash();
				return;
			}
			player.UseStamina(rule.Stamina);
			_leechReady = Time.time + rule.Cooldown;

			List<Character> prey = Prey(player, rule.Seek);

			Vector3 nose = player.GetCenterPoint() + player.transform.forward * 0.9f + Vector3.up * 0.35f;
			Character aimed;
			Vector3 aim = LegendKit.Aimed(player, rule.Seek, out aimed) - nose;
			if (aim.sqrMagnitude < 0.01f)
			{
				aim = player.transform.forward;
			}
			aim.Normalize();

			// With no bleeding prey in range, the body under the aim is the only target. With
			// neither, the leeches fly unguided.
			if (prey.Count == 0 && aimed != null)
			{
				prey.Add(aimed);
			}

			HitData.DamageTypes bits = JarlPowers.Of(HitData.DamageType.Slash, LegendKit.Roll(player, held, rule.Share));

			int loosed = 0;
			int n = rule.LeechesOf(held);
			for (int index = 0; index < n; index++)
			{
				// Fans the leeches evenly about the aim. With 3 leeches and Spread 10 they fly at
				// -10, 0 and +10 degrees.
				float spread = (index - (n - 1) * 0.5f) * rule.Spread;
				// Each leech is also tilted 8 degrees upward about the sideways axis.
				Vector3 dir = Quaternion.AngleAxis(spread, Vector3.up) * Quaternion.AngleAxis(-8f, Vector3.Cross(Vector3.up, aim)) * aim;

				// Lives long enough to cross the seek range plus 1.5 s. A Seek of 30 at Speed 20
				// gives 3 s.
				Projectile shot = LegendKit.Shoot(rule.Made, player, held, nose, dir, rule.Speed, bits, 5f, rule.Seek / rule.Speed + 1.5f);
				if (shot == null)
				{
					continue;
				}

				LegendSeeker seeker = shot.gameObject.GetComponent<LegendSeeker>() ?? shot.gameObject.AddComponent<LegendSeeker>();
				// Prey is dealt round-robin, nearest first, so with more leeches than prey the
				// nearest foes get extra.
				seeker.Prey = prey.Count > 0 ? prey[index % prey.Count] : null;
				seeker.Turn = rule.Turn;
				seeker.Speed = rule.Speed;
				loosed++;
			}

			OdinsTwinBlades.Show(rule.Sound, nose);
			Plugin.Detail("Supporter legendaries: the Vein Tearer loosed " + loosed + " night leech(es) at " + prey.Count + " foe(s).");
		}

		private static List<Character> Prey(Player player, float reach)
		{
			List<Character> chosen = new List<Character>(8);

			Vector3 from = player.transform.position;
			foreach (KeyValuePair<Character, Wound> pair in Bleeding)
			{
				Character who = pair.Key;

				if (who == null || !Fair(player, who))
				{
					continue;
				}

				if ((who.transform.position - from).sqrMagnitude > reach * reach)
				{
					continue;
				}

				chosen.Add(who);
			}

			chosen.Sort((a, b) =>
			{
				Vector3 offa = a.transform.position - from;
				Vector3 offb = b.transform.position - from;
				return offa.sqrMagnitude.CompareTo(offb.sqrMagnitude);
			});

			return chosen;
		}

		#endregion

		#region Reading and firing the draw, and striking the body

		// The secondary attack is taken over while the bow carries the leeches: it never reaches
		// the game, and a press looses a volley instead.
		[HarmonyPrefix]
		[HarmonyPatch(typeof(Player), nameof(Player.SetControls))]
		private static void Reading(Player __instance, ref bool secondaryAttack, ref bool secondaryAttackHold)
		{
			if (__instance == null || __instance != Player.m_localPlayer)
			{
				return;
			}

			ItemDrop.ItemData held;
			NightLeeches rule = Power<NightLeeches>(Held(__instance, out held), "night_leeches");
			if (rule == null)
			{
				return;
			}

			bool hand = secondaryAttack;
			// Both secondary inputs are cleared before any check, so the game never sees the press
			// while the bow carries the leeches, even when no volley can fire.
			secondaryAttack = false;
			secondaryAttackHold = false;

			if (!hand || __instance.IsDead() || __instance.InAttack() || __instance.InDodge()
				|| __instance.IsStaggering() || LegendKit.Busy(__instance))
			{
				return;
			}

			try
			{
				Loose(__instance, held, rule);
			}
			catch (Exception e)
			{
				LegendKit.Warn("the night leeches would not fly", e);
			}
		}

		// Notes what kind of shot is landing, for the damage postfix: an arrow of a weapon that
		// opens wounds, a leech, or the bow's own energy shot.
		[HarmonyPrefix]
		[HarmonyPatch(typeof(Projectile), "OnHit")]
		private static void Landing(Projectile __instance, Character ___m_owner, ItemDrop.ItemData ___m_weapon)
		{
			// Reset on every projectile hit, so a flag left from an earlier shot never colours a
			// melee or unrelated hit.
			_bolt = false;
			_leech = false;

			if (__instance == null || ___m_owner == null || ___m_owner != Player.m_localPlayer)
			{
				return;
			}

			string name = LegendFx.NameOf(__instance.gameObject);
			if (!name.StartsWith("MP_Legend_PellerelVeinTearer", StringComparison.Ordinal))
			{
				_bolt = OpensOnAnyShot(___m_weapon);
				return;
			}

			if (name.StartsWith("MP_Legend_PellerelVeinTearer" + LeechTail, StringComparison.Ordinal))
			{
				_leech = true;
				return;
			}

			// Of the bow's own shots, only its energy shot opens wounds; anything else by that
			// name opens none.
			if (LegendEnergy.IsEnergy(__instance))
			{
				_bolt = true;
			}
		}

		// Clears the landing state even when OnHit throws.
		[HarmonyFinalizer]
		[HarmonyPatch(typeof(Projectile), "OnHit")]
		private static Exception Landed(Exception __exception)
		{
			// Runs even when OnHit throws, so the flags cannot leak into the next
			// Character.Damage.
			_bolt = false;
			_leech = false;
			return __exception;
		}

		// Whether the hit is the local player's on a living body.
		[HarmonyPrefix]
		[HarmonyPatch(typeof(Character), nameof(Character.Damage))]
		private static void Weigh(Character __instance, HitData hit, out bool __state)
		{
			__state = false;

			if (__instance == null || hit == null)
			{
				return;
			}

			Player local = Player.m_localPlayer;
			// Judged before the damage lands, because a killing hit leaves health at zero, and the
			// postfix needs to know the body was alive when struck.
			__state = local != null && __instance != local && GameAccess.ByLocal(hit, local) && __instance.GetHealth() > 0f;
		}

		[HarmonyPostfix]
		[HarmonyPatch(typeof(Character), nameof(Character.Damage))]
		private static void Drank(Character __instance, HitData hit, bool __state)
		{
			if (!__state || __instance == null || hit == null)
			{
				return;
			}

			Player player = Player.m_localPlayer;

			ItemDrop.ItemData held;
			Legend legend = Held(player, out held);
			if (legend == null)
			{
				return;
			}

			VeinBolt bolt = Power<VeinBolt>(legend, "vein_bolt");
			BloodThirst thirst = Power<BloodThirst>(legend, "blood_thirst");
			if (bolt == null && thirst == null)
			{
				return;
			}

			bool pvp = __instance.IsPlayer();

			// A body that is no longer fair game still counts when this hit killed a creature.
			if (!Fair(player, __instance) && (!(__instance.GetHealth() <= 0f) || pvp))
			{
				return;
			}

			// The bow's own damage (bleed ticks, blooms, ruptures, feast) never opens wounds or
			// counts toward a rupture. It can still heal through the draught.
			bool arrow = _bolt && !_quiet;
			bool sting = _leech && !_quiet;

			try
			{
				Drink(player, held, thirst, hit.GetTotalDamage(), pvp);

				if (__instance.GetHealth() <= 0f)
				{
					// A creature killed under a wound bursts on the next tick.
					if (Bleeding.Remove(__instance) && !pvp)
					{
						Dying.Add(__instance.GetCenterPoint());
					}
					return;
				}

				// A wounded creature that dies later bursts where it fell.
				if (!pvp && Bleeding.ContainsKey(__instance))
				{
					Character body = __instance;
					float rise = __instance.GetCenterPoint().y - __instance.transform.position.y;

					// Captures the body and its centre height now. The later death callback only
					// gets the ground position, so the burst is lifted by the same rise to sit at
					// the body's centre.
					LegendSlain.When(__instance, "veintearer", (who, at) =>
					{
						// Bursts only if the wound is still open at death. An expired or
						// already-cashed wound does nothing.
						if (Bleeding.Remove(body))
						{
							Dying.Add(at + Vector3.up * rise);
						}
					});
				}

				if (bolt != null && (arrow || sting))
				{
					// Enough arrows on an open wound within the window rupture it.
					if (arrow && Bleeding.ContainsKey(__instance))
					{
						VeinRupture rupture = Power<VeinRupture>(legend, "vein_rupture");

						if (rupture != null)
						{
							// Arrows more than one window apart start the count over.
							Wound struck = Bleeding[__instance];
							if (Time.time > struck.HitsUntil)
							{
								struck.Hits = 0;
							}

							_ruptures = ++struck.Hits;
							struck.HitsUntil = Time.time + rupture.Window;

							if (struck.Hits >= rupture.Every)
							{
								struck.Hits = _ruptures = 0;
								Rupture(player, held, rupture, bolt, __instance);
								// The rupturing arrow replaces the wound rather than deepening it,
								// so Open is skipped.
								return;
							}
						}
					}

					Open(player, held, bolt, __instance, 1);
				}
			}
			catch (Exception e)
			{
				LegendKit.Warn("the Vein Tearer spilled the blood", e);
			}
		}

		[HarmonyPostfix]
		[HarmonyPatch(typeof(Player), "OnDeath", new Type[0])]
		private static void Fallen(Player __instance)
		{
			if (__instance != null && __instance == Player.m_localPlayer)
			{
				Stop();
			}
		}

		[HarmonyPrefix]
		[HarmonyPatch(typeof(Player), "OnDestroy")]
		private static void Leaving(Player __instance)
		{
			if (__instance != null && __instance == Player.m_localPlayer)
			{
				Stop();
			}
		}

		[HarmonyPostfix]
		[HarmonyPatch(typeof(Game), "Start")]
		private static void Listen()
		{
			if (ZRoutedRpc.instance == null)
			{
				return;
			}

			try
			{
				ZRoutedRpc.instance.Register<ZPackage>(Call, Heard);
			}
			catch (Exception e)
			{
				Plugin.Log.LogDebug("Supporter legendaries: the Vein Tearer could not listen for its feast: " + e.Message);
			}
		}

		#endregion

		#region State

		// One wound per body; a further arrow deepens it rather than opening another.
		private sealed class Wound
		{
			internal int Stacks;
			internal float Until;
			internal float Next;
			internal float Every = 1f;
			internal float Each;
			internal int Ticks;
			// Arrows counted toward a rupture on this body, and when the count lapses
			internal int Hits;
			internal float HitsUntil;
			internal bool Pvp;
			internal string Look;
			internal ItemDrop.ItemData Item;
		}

		private static readonly Dictionary<Character, Wound> Bleeding = new Dictionary<Character, Wound>();
		private static readonly List<Character> Order = new List<Character>(MostWounds);
		private static readonly List<Character> Gone = new List<Character>(8);
		// Reused by every bloom, feast tick and rupture sweep
		private static readonly List<Character> Near = new List<Character>(32);

		// Where bodies died under a wound, burst on the next tick
		private static readonly List<Vector3> Dying = new List<Vector3>(4);

		private static float _bleedAt;

		// What kind of shot is landing right now
		private static bool _bolt;
		private static bool _leech;

		// What has been drunk this window, and when the window runs out
		private static float _drunk;
		private static float _drinkUntil;

		// Arrows counted toward a rupture on the body struck last (read by the pilot), and when the count lapses
		private static int _ruptures;
		private static float _ruptureUntil;

		private static float _bloomReady;
		private static float _leechReady;

		// The feast in the ground and the key held toward it
		private static float _keyHeld;
		private static float _feastUntil, _feastAt;
		private static Vector3 _feastCenter;
		private static float _feastRadius;

		// The rule the feast was laid under, and the bow that laid it
		private static RedFeast _feastRule;
		private static ItemDrop.ItemData _feastItem;

		// The look the feast is shown with, set by BuildLook
		private static RedFeast _lookRule;

		// Weapon shared data already judged, so the lookup runs once per weapon
		private static ItemDrop.ItemData.SharedData _notArmed;
		private static ItemDrop.ItemData.SharedData _armed;

		#endregion
	}
}
