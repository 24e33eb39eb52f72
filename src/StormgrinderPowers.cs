using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Rendering;
using Random = UnityEngine.Random;

namespace CysaRa.Content
{
    /// <summary>
    /// The Spark of Gungnir (serves Odin_Stormgrinder). A swing throws a thin spear of lightning
    /// along the player's aim; it flies until its range runs out or it meets something.
    ///
    /// Where it hits, it forks to up to <see cref="Forks"/> foes near the first one, each fork a
    /// smaller spear that seeks the foe it was thrown at.
    /// </summary>
    internal sealed class GungnirSpark
    {
        /// <summary>
        /// Prefab name looked up through the PrefabManager on every swing; if the game has no such
        /// prefab the swing looses nothing and a warning is logged once.
        /// </summary>
        internal string Spear = "projectile_splitner_lightning";
        internal float Share = 0.35f;   // of the hammer's might per point of lightning weight
        internal float Speed = 45f;
        internal float Range = 46f;
        internal float Scale = 0.6f;
        internal float Push = 40f;
        internal float Cooldown = 2.5f;
        internal float Delay = 0.35f;
        internal string Flash = "vfx_lightningstaff_fire";
        internal string Sound = "sfx_StaffLightning_fire";
        internal int Forks = 3;
        internal float ForkRange = 10f;
        internal float ForkShare = 0.2f;
        internal string Spark = "fx_chainlightning_spread";

        private float _readyAt;
        private bool _warned;

        /// <summary>
        /// Clears the cooldown so a freshly forged hammer can loose at once, and returns the line
        /// added to the weapon's description.
        /// </summary>
        internal string Forge()
        {
            _readyAt = 0f;
            return ", and a swing looses a spark of Gungnir " + Mathf.RoundToInt(Range).ToString(CultureInfo.InvariantCulture) + " m along your aim";
        }

        internal void Swing(Player player, ItemDrop.ItemData item)
        {
            // No spark while the cooldown runs or while the hammer is out on a returning throw.
            if (player == null || item == null || Time.time < _readyAt || ReturningThrow.IsOut(item)) return;

            // The forged nodes gate the loosing too: a charge left unlifted is still one weapon.
            WorthRule gate = WorthyLift.RuleOf(item);
            if (gate != null && !WorthyLift.Lifted(gate, item)) return;
            GameObject prefab = PrefabManager.Instance.GetPrefab(Spear);
            Projectile model = prefab == null ? null : prefab.GetComponent<Projectile>();
            // A missing prefab or one without a Projectile both end here, and the cooldown is not
            // started.
            if (model == null)
            {
                // No spear found: the hammer strikes as it always has, this charge simply looses nothing.
                if (!_warned)
                {
                    // Warn only once per instance, so every swing does not repeat the log line.
                    _warned = true;
                    Plugin.Log.LogWarning("Supporter legendaries: the game has no " + Spear + " for the Spark of Gungnir, so the hammer looses nothing. Everything else is unaffected.");
                }
                return;
            }
            // The cooldown starts when the spark is queued, before the delay, so a second swing
            // inside the delay cannot queue another.
            _readyAt = Time.time + Cooldown;
            Supporters.Run(Loose(player, item, prefab));
        }

        private IEnumerator Loose(Player player, ItemDrop.ItemData item, GameObject spear)
        {
            if (Delay > 0f) yield return new WaitForSeconds(Delay);
            // After the delay the player may have died, switched weapons or stopped being the
            // local player; any of these drops the spark.
            if (player == null || player.IsDead() || item == null || player != Player.m_localPlayer || player.GetCurrentWeapon() != item) yield break;
            Vector3 from = player.GetCenterPoint(), along = player.GetAimDir(from);
            // An aim direction near zero cannot be normalized, so the body's facing is used
            // instead.
            if (along.sqrMagnitude < 0.01f) along = player.transform.forward;
            along.Normalize();
            // Starts ahead of and a little above the centre so the spear does not meet the
            // wielder's own collider.
            Vector3 muzzle = from + Vector3.up * 0.3f + along * 1.2f;

            HitData.DamageTypes spread = default(HitData.DamageTypes);
            spread.m_lightning = OdinsTwinBlades.Roll(player, item, Share);
            float reach = LegendGrowth.Reach(item);

            // Time-limited range is the only way these Projectiles stop on their own.
            Projectile shot = JarlPowers.Shoot(spear, player, item, muzzle, along, Speed, spread, Push, Range * reach / Speed);
            if (shot == null) yield break;
            // Thinner and straight.
            shot.m_gravity = 0f;
            shot.m_stayAfterHitStatic = false;
            float thin = Scale * LegendGrowth.Loud(item);
            // Scales whatever size the spawned spear already has, so Scale 0.6 at Loud 1 makes it
            // 60% of its spawned size.
            shot.transform.localScale = shot.transform.localScale * thin;

            LegendFx.Show(Flash, muzzle, Quaternion.LookRotation(along), 1f, 1f, FxNear.Hand);
            OdinsTwinBlades.Show(Sound, muzzle);
            if (Forks > 0)
            {
                // Forking hangs on the hit callback, so with Forks at zero or below the spear just
                // strikes and stops.
                shot.m_onHit = (Collider hit, Vector3 point, bool water) => Fork(player, item, LegendKit.Struck(hit), point, spear);
            }
        }

        /// <summary>
        /// The first foe, when there is one, goes into the set so no fork turns back on it; a hit
        /// on terrain forks from the hit point.
        /// </summary>
        private void Fork(Player player, ItemDrop.ItemData item, Character first, Vector3 point, GameObject spear)
        {
            if (player == null || item == null || player.IsDead()) return;
            HashSet<Character> struck = new HashSet<Character>();
            if (first != null) struck.Add(first);
            Vector3 from = first != null ? first.GetCenterPoint() : point;
            HitData.DamageTypes spread = default(HitData.DamageTypes);
            spread.m_lightning = OdinsTwinBlades.Roll(player, item, ForkShare);
            // Each fork seeks the nearest foe not yet struck from the same origin, and the loop
            // stops early once none is left in range.
            for (int i = 0; i < Forks; i++)
            {
                Character prey = LegendKit.Nearest(player, from, ForkRange * LegendGrowth.Reach(item), struck);
                if (prey == null) break;
                struck.Add(prey);
                // The arc starts one unit below the origin.
                JarlPowers.Arc(Spark, from - Vector3.up, prey.transform.position);
                Vector3 way = prey.GetCenterPoint() - from;
                // Lifetime is the flight to the foe plus half a second of slack: a foe 9 m off at
                // Speed 45 gives 0.2 + 0.5 = 0.7 s.
                Projectile loose = LegendKit.Shoot(spear, player, item, from + way.normalized * 0.6f, way, Speed, spread, Push * 0.5f, way.magnitude / Speed + 0.5f);
                if (loose != null)
                {
                    loose.m_gravity = 0f;
                    // It has to reach what it names: a fork that flies out straight may simply miss.
                    LegendSeeker seeker = loose.gameObject.AddComponent<LegendSeeker>();
                    seeker.Prey = prey;
                    seeker.Speed = Speed;
                    seeker.Turn = 14f;
                }
            }
        }

        /// <summary>
        /// The numbers shown are the mean share, the grown range, the cooldown and the fork count,
        /// in the order the localized string expects.
        /// </summary>
        internal string Describe(ItemDrop.ItemData item, Legend legend)
        {
            return Loc.T(LegendCharge.Key(legend, "_power_spark", "legend_odins_stormgrinder_power_spark"),
                Mathf.RoundToInt(OdinsTwinBlades.Might(item) * Share).ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(Range * LegendGrowth.Reach(item)).ToString(CultureInfo.InvariantCulture),
                Cooldown.ToString("0.#", CultureInfo.InvariantCulture),
                Forks.ToString(CultureInfo.InvariantCulture));
        }
    }

    /// <summary>
    /// The Anvil's Strike (serves Odin_Stormgrinder).
    ///
    /// Every few blows landed without a pause the hammer comes down: a heavy strike around what was
    /// hit, thunder, and a ring of bolts with one out of the sky. A pause longer than <see cref="Gap"/>
    /// starts the count again. Each stroke also fills the legend's charge by <see cref="Fill"/>.
    /// </summary>
    internal sealed class AnvilStrike
    {
        internal int Chain = 3;
        internal float Gap = 2.5f;
        internal float Radius = 5f;
        internal float Share = 0.6f;
        internal float Push = 140f;
        internal float Stagger = 3f;
        internal int Fill = 2;
        internal string Look = "vfx_seekerbrute_groundslam";
        internal string Sound = "sfx_seeker_brute_groundslam_impact";
        internal string Hit = "fx_lightningweapon_hit";
        // The thunder of it: bolts of lightning around the stroke.
        internal int Bolts = 8;
        internal float BoltShare = 0.25f;
        internal float BoltSpeed = 30f;
        internal float BoltRange = 21f;
        internal string Bolt = "staff_lightning_projectile";
        internal string Sky = "JotunWitch_projectile_lightningbolt";

        private int _chained;
        private float _lastAt;

        internal string Forge()
        {
            _chained = 0;
            _lastAt = 0f;
            return ", and every " + Chain.ToString(CultureInfo.InvariantCulture) + "rd blow in a chain comes down like an anvil";
        }

        /// <summary>
        /// From the Stormgrinder's postfix when one of the local player's swings lands.
        /// </summary>
        internal void Land(Player player, ItemDrop.ItemData item, Legend legend, Character struck)
        {
            if (player == null || item == null || legend == null || struck == null) return;
            float now = Time.time;
            // A blow after a pause longer than Gap starts a fresh chain, and it counts as its
            // first blow.
            if (_chained > 0 && now - _lastAt > Gap) _chained = 0;
            _chained++;
            _lastAt = now;
            // A Chain below 2 is held at 2, so the anvil never falls on every single blow.
            if (_chained < Mathf.Max(2, Chain)) return;
            // The count resets on the blow that brings the anvil down, so the next anvil needs
            // another full chain.
            _chained = 0;

            Vector3 ground = struck.transform.position;
            // The effect sits at most 1.5 m below the foe's feet but never under the terrain, so
            // it lands on the ground under a foe that stands or falls.
            if (ZoneSystem.instance != null) ground.y = Mathf.Max(ground.y - 1.5f, ZoneSystem.instance.GetGroundHeight(ground));
            JarlPowers.Show(Look, ground, player.transform.forward, LegendFx.Big(0.6f, 1f));
            OdinsTwinBlades.Show(Sound, ground);

            List<Character> caught = new List<Character>(16);
            OdinsTwinBlades.Around(player, struck.GetCenterPoint(), Radius * LegendGrowth.Reach(item), caught);
            HitData.DamageTypes thump = default(HitData.DamageTypes);
            float might = OdinsTwinBlades.Roll(player, item, Share);
            // The rolled share is split evenly between blunt and lightning.
            thump.m_blunt = might * 0.5f;
            thump.m_lightning = might * 0.5f;
            foreach (Character hit in caught)
            {
                JarlPowers.Strike(player, item, hit, thump, Push, Stagger, hit.transform.position - ground);
                OdinsTwinBlades.Show(Hit, hit.GetCenterPoint());
            }

            Thunder(player, item, struck, ground);
            // No fill while the charge is already full.
            if (Fill > 0 && !LegendCharge.Ready) LegendCharge.Fill(player, legend, Fill);
            Plugin.Detail("Supporter legendaries: the anvil came down on " + caught.Count + ".");
            LegendEcho.Stacked(player, item, legend, struck, 1f);
        }

        private void Thunder(Player player, ItemDrop.ItemData item, Character struck, Vector3 ground)
        {
            float reach = LegendGrowth.Reach(item);
            HitData.DamageTypes spread = default(HitData.DamageTypes);
            spread.m_lightning = OdinsTwinBlades.Roll(player, item, BoltShare);

            // A ring of bolts flying out from the stroke.
            GameObject bolt = LegendKit.Prefab(Bolt);
            if (bolt != null && Bolts > 0)
            {
                // The ring gets a random turn of 0 to 45 degrees, so bolts do not fly along the
                // same lines each time.
                LegendKit.Radial(bolt, player, item, ground + Vector3.up * 0.9f, Bolts, BoltSpeed, spread, 40f, BoltRange * reach / BoltSpeed, 0.02f,
                     Random.Range(0f, 45f));
            }
            // A lightning bolt out of the sky onto what was struck.
            GameObject down = LegendKit.Prefab(Sky);
            // The sky bolt needs the struck foe still alive after the ring and strike above.
            if (down != null && struck != null && !struck.IsDead()) LegendKit.SkyBolt(down, player, item, struck.transform.position, spread, 60f, 22f);
        }

        internal string Describe(ItemDrop.ItemData item, Legend legend)
        {
            return Loc.T(LegendCharge.Key(legend, "_power_anvil", "legend_odins_stormgrinder_power_anvil"),
                Chain.ToString(CultureInfo.InvariantCulture),
                Gap.ToString("0.#", CultureInfo.InvariantCulture),
                Mathf.RoundToInt(OdinsTwinBlades.Might(item) * Share).ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(Radius * LegendGrowth.Reach(item)).ToString(CultureInfo.InvariantCulture),
                Fill.ToString(CultureInfo.InvariantCulture),
                Bolts.ToString(CultureInfo.InvariantCulture));
        }
    }

    /// <summary>
    /// Thunder's Own (serves Odin_Stormgrinder). What the local player kills with the hammer is
    /// answered by thunder: a blast of lightning where it lay, and a jolt to everything near it.
    /// <see cref="Cooldown"/> keeps a field of kills from being a lightning-storm by another name.
    /// </summary>
    internal sealed class ThunderAnswer
    {
        /// <summary>
        /// No starting value is set here, so this is zero, and there is no cooldown, unless it is
        /// assigned elsewhere.
        /// </summary>
        internal float Cooldown;
        internal string Look = "staff_thunderblood_aoe";
        internal float Share = 0.7f;
        internal float Radius = 7f;
        internal float Push = 180f;
        internal float Stagger = 3f;
        internal string Hit = "fx_lightningweapon_hit";

        private float _readyAt;

        internal string Forge()
        {
            _readyAt = 0f;
            return ", and what dies under it is answered by thunder " + Mathf.RoundToInt(Radius).ToString(CultureInfo.InvariantCulture) + " m around";
        }

        internal void Slain(Player player, ItemDrop.ItemData item, Vector3 where)
        {
            if (player == null || item == null || Time.time < _readyAt) return;
            WorthRule gate = WorthyLift.RuleOf(item);
            if (gate != null && !WorthyLift.Lifted(gate, item)) return;
            // The cooldown is set before any strike, so a kill made by this blast cannot answer
            // itself.
            _readyAt = Time.time + Cooldown;

            Vector3 center = where;
            // As with the anvil, the blast sits no more than 1.5 m under the body and never under
            // the ground.
            if (ZoneSystem.instance != null) center.y = Mathf.Max(center.y - 1.5f, ZoneSystem.instance.GetGroundHeight(center));
            Thunder(center, LegendGrowth.Loud(item));
            List<Character> caught = new List<Character>(16);
            OdinsTwinBlades.Around(player, center + Vector3.up, Radius * LegendGrowth.Reach(item), caught);
            HitData.DamageTypes crash = default(HitData.DamageTypes);
            crash.m_lightning = OdinsTwinBlades.Roll(player, item, Share);
            // Pinned: a strike comes down where something suddenly dies, and striking any of them
            // could fell the next and chain the whole field in one blow.
            StormgrinderPowers.Striking++;
            try
            {
                foreach (Character hit in caught)
                {
                    JarlPowers.Strike(player, item, hit, crash, Push, Stagger, hit.transform.position - center);
                    OdinsTwinBlades.Show(Hit, hit.GetCenterPoint());
                }
            }
            finally
            {
                StormgrinderPowers.Striking--;
            }
            Plugin.Detail("Supporter legendaries: thunder answered a kill and struck " + caught.Count + ".");
        }

        private void Thunder(Vector3 at, float size)
        {
            // The burst is only for show: its own Aoe and Projectiles are taken out so it deals
            // nothing, and the strikes in Slain do the work.
            GameObject burst = LegendFx.Show(Look, at, Quaternion.identity, size * LegendFx.Big(0.6f, 1f), 4f, FxNear.Push);
            if (burst == null) return;
            // Both are disabled before Destroy because Destroy only takes effect at the end of the
            // frame, and they must not act in between.
            foreach (Aoe aoe in burst.GetComponentsInChildren<Aoe>(true))
            {
                if (aoe == null) continue;
                aoe.enabled = false;
                UnityEngine.Object.Destroy(aoe);
            }
            foreach (Projectile shot in burst.GetComponentsInChildren<Projectile>(true))
            {
                if (shot == null) continue;
                shot.enabled = false;
                UnityEngine.Object.Destroy(shot);
            }
        }

        internal string Describe(ItemDrop.ItemData item, Legend legend)
        {
            return Loc.T(LegendCharge.Key(legend, "_power_thunder", "legend_odins_stormgrinder_power_thunder"),
                Mathf.RoundToInt(OdinsTwinBlades.Might(item) * Share).ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(Radius * LegendGrowth.Reach(item)).ToString(CultureInfo.InvariantCulture));
        }
    }

    /// <summary>
    /// Hooks the Stormgrinder's powers into the game: a landed swing feeds the Anvil's Strike, a
    /// kill calls Thunder's Own, and a started swing looses the Spark of Gungnir
    /// (<see cref="GungnirSpark"/>).
    /// </summary>
    [HarmonyPatch]
    internal static class StormgrinderPowers
    {
        /// <summary>
        /// Set while a charge already in the air strikes, so a storm cannot build a storm.
        /// </summary>
        internal static int Striking;

        /// <summary>
        /// The last attack that fed the anvil; a swing that hits several foes feeds it only once.
        /// </summary>
        private static Attack _lastLanded;
        private static readonly AccessTools.FieldRef<Humanoid, Attack> CurrentAttack =
            SafeAccess.FieldRef<Humanoid, Attack>("m_currentAttack");

        /// <summary>
        /// The legend in the player's hand: wielded, then thrown and still flying.
        /// </summary>
        private static Legend Carried(Player player, out ItemDrop.ItemData item)
        {
            // The wielded weapon is tried first; failing that, a legend still counts while it is
            // in flight on a returning throw.
            item = player != null ? player.GetCurrentWeapon() : null;
            Legend legend = item == null ? null : SupporterLegendaries.Of(item);
            if (legend != null) return legend;
            legend = LegendThrow.Holding(player);
            item = legend == null ? null : ReturningThrow.Flying(player);
            return item != null ? legend : null;
        }

        /// <summary>
        /// Notes before the blow whether it falls on a living non-player and comes from the local
        /// player, so the postfix can tell a blow of ours from any other.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
        private static void Weigh(Character __instance, HitData hit, out bool __state)
        {
            __state = false;
            // Blows struck while Striking is above zero are ignored, so the powers' own strikes
            // cannot set off more strikes.
            if (__instance == null || hit == null || Striking > 0 || __instance.IsPlayer() || __instance.IsDead()) return;
            Player local = Player.m_localPlayer;
            // Only the local player's blows count here; another machine answers its own.
            __state = local != null && GameAccess.ByLocal(hit, local) && __instance.GetHealth() > 0f;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
        private static void Answer(Character __instance, HitData hit, bool __state)
        {
            // Striking is checked again because a strike can begin between the prefix and the
            // postfix.
            if (!__state || __instance == null || hit == null || Striking > 0) return;
            Player player = Player.m_localPlayer;
            Legend legend = Carried(player, out ItemDrop.ItemData item);
            if (legend == null || item == null || legend.Classes.Count == 0) return;
            try
            {
                // Not gated on the hammer in hand: a kill by the thrown hammer counts too.
                LegendSlain.When(__instance, "stormgrinder",
                    (who, at) => LegendLibrary.StateOf<ThunderAnswer>(legend, "thunder_answer")?.Slain(player, item, at));

                // Ranged hits and the returning throw do not feed the anvil: only a swing of the
                // hammer in hand does, once per swing.
                if (hit.m_ranged || ReturningThrow.Striking || player.GetCurrentWeapon() != item) return;

                AnvilStrike anvil = LegendLibrary.StateOf<AnvilStrike>(legend, "anvil_strike");
                if (anvil == null) return;
                Attack swing = CurrentAttack != null ? CurrentAttack(player) : null;
                // A missing attack, or the same attack as the last landing, feeds nothing.
                if (swing == null || swing == _lastLanded) return;
                _lastLanded = swing;
                anvil.Land(player, item, legend, __instance);
            }
            catch (Exception ex)
            {
                Plugin.Detail("Supporter legendaries: " + legend.Prefab + " could not answer a blow (" + ex.Message + ").");
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
        private static void Swung(Humanoid __instance, bool __result, bool secondaryAttack)
        {
            // Only primary attacks that the game has actually started loose the spark.
            if (!__result || secondaryAttack) return;
            Player player = __instance as Player;
            if (player == null || player != Player.m_localPlayer) return;
            ItemDrop.ItemData item = player.GetCurrentWeapon();
            Legend legend = item == null ? null : SupporterLegendaries.Of(item);
            GungnirSpark spark = LegendLibrary.StateOf<GungnirSpark>(legend, "gungnir_spark");
            if (spark == null) return;
            try
            {
                spark.Swing(player, item);
            }
            catch (Exception ex)
            {
                Plugin.Detail("Supporter legendaries: " + legend.Prefab + " could not loose the spark (" + ex.Message + ").");
            }
        }
    }
}
