using System;
using System.Linq;
using HarmonyLib;
using Jotunn.Configs;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// The nailed legendary hammer. Its powers are looked up by name on the
    /// held legendary: <c>overtax</c> winds a big overhead swing that breaks
    /// the nail when it lands, <c>shard_burst</c> and <c>hondgemot</c> answer
    /// the basic swing, <c>reforge</c> counts broken blows until the nail is
    /// whole and harder, and <c>wyrm_head</c> is a held-key strike at the
    /// nearest foe ahead.
    /// </summary>
    [HarmonyPatch]
    internal static class Naegling
    {
        /// <summary>
        /// The prefab registered for the nailed legendary.
        /// </summary>
        internal const string Prefab = "MP_Legend_Naegling";
        internal const string ShardTail = "_Shard";
        /// <summary>
        /// How long a blow stays armed after it is called.
        /// </summary>
        internal const float ArmedFor = 3f;
        /// <summary>
        /// The attack a secondary swing began, so its trigger can be told
        /// from any other swing.
        /// </summary>
        private static Attack _secondary;
        /// <summary>
        /// The attack a landed blow is counted for, so several victims of one
        /// swing are one blow.
        /// </summary>
        private static Attack _lastLanded;
        /// <summary>
        /// How long the special key has been held.
        /// </summary>
        private static float _keyHeld;
        /// <summary>
        /// Whether the player has been told the wyrm will strike, so a held key
        /// says it once.
        /// </summary>
        private static bool _saidReady;
        private static bool _through;
        /// <summary>
        /// The power with a swing already gathering, so it can be forgotten
        /// when the hammer is put away.
        /// </summary>
        private static Overtax _busy;

        /// <summary>
        /// The colour the nail's effects are tinted with.
        /// </summary>
        internal static Color Tone(Legend legend)
        {
            // A lit colour with zero alpha counts as unset, and the halo colour is used instead.
            return legend.Lit.a > 0f ? legend.Lit : legend.HaloColour;
        }

        /// <summary>
        /// Whether the nail lies broken, read from the shared legend state.
        /// </summary>
        internal static bool Broken(Legend legend)
        {
            // State 1 is broken and state 0 is whole; Break, Again and the wyrm strike all write
            // these two values.
            return LegendStates.Of(legend) == 1;
        }

        /// <summary>
        /// A strike of the nail: blunt damage, with the share of the tier's
        /// element given as that element.
        /// </summary>
        internal static HitData.DamageTypes Blow(float amount, Legend legend)
        {
            float body = legend != null && legend.Tier != null ? legend.Tier.Physical : 0f;
            float element = legend != null && legend.Tier != null ? legend.Tier.Element : 0f;
            // The element takes its share of the strike in proportion to the tier, e.g. physical
            // 30 and element 10 give 10 / 40 = 0.25, so a 100 blow is 75 blunt and 25 given to the
            // element. With no tier, or either part zero, it is all blunt.
            float share = body > 0f && element > 0f
                ? Mathf.Clamp01(element / (body + element))
                : 0f;
            HitData.DamageTypes d = default(HitData.DamageTypes);
            d.m_blunt = amount * (1f - share);
            if (share > 0f)
            {
                // The element's damage is added field by field so any blunt, slash or pierce it
                // carries stacks on the blunt body rather than replacing it.
                HitData.DamageTypes lent = LegendKit.Bite(legend.Element, amount * share);
                d.m_blunt += lent.m_blunt;
                d.m_slash += lent.m_slash;
                d.m_pierce += lent.m_pierce;
                d.m_fire += lent.m_fire;
                d.m_frost += lent.m_frost;
                d.m_lightning += lent.m_lightning;
                d.m_poison += lent.m_poison;
                d.m_spirit += lent.m_spirit;
            }
            return d;
        }

        /// <summary>
        /// The nail's head: added to the prefab itself rather than to its
        /// visual, so it is drawn and put away with the hammer.
        /// </summary>
        /// <param name="prefab"></param>
        /// <param name="legend"></param>
        internal static void Shape(GameObject prefab, Legend legend)
        {
            if (prefab != null && legend != null && legend.Shaped)
            {
                NaeglingHead.Build(prefab, legend);
            }
        }

        /// <summary>
        /// The player's centre, a little raised.
        /// </summary>
        internal static Vector3 Middle(Player player)
        {
            return player != null ? player.GetCenterPoint() + Vector3.up * 0.2f : Vector3.zero;
        }

        /// <summary>
        /// Where the nail's head is in the world. A player whose head was not
        /// built falls back to the hand.
        /// </summary>
        internal static Vector3 HeadAt(Player player)
        {
            if (player == null)
            {
                return Vector3.zero;
            }
            VisEquipment vis = player.GetVisEquipment();
            // Either field accessor may be missing, in which case the hand position is used.
            GameObject right = vis == null || RightInstance == null ? null : RightInstance(vis);
            NaeglingHead head = right == null ? null : right.GetComponentInChildren<NaeglingHead>();
            return head != null
                ? head.transform.TransformPoint(head.Heart)
                : OdinsTwinBlades.HandOf(player, false) + Vector3.up * 0.6f;
        }

        /// <summary>
        /// Runs an attack with the blow allowed to pass the guard this class
        /// keeps on <c>StartAttack</c>.
        /// </summary>
        internal static bool Through(Func<bool> act)
        {
            // The flag is cleared in finally so a throwing attack cannot leave the StartAttack
            // guard open for every later swing.
            _through = true;
            try
            {
                return act();
            }
            finally
            {
                _through = false;
            }
        }

        /// <summary>
        /// Leaves the nail broken the first time a blow comes out of it and
        /// restarts the reforge count.
        /// </summary>
        internal static void Break(Player player, ItemDrop.ItemData item, Legend legend)
        {
            // A nail already broken is not broken again, so the reforge count is not reset by a
            // second breaking blow.
            if (player == null || legend == null || Broken(legend) || !LegendStates.Knows(legend))
            {
                return;
            }
            LegendStates.Soon(player, legend, 1);
            Reforge reforge = Power<Reforge>(legend, "reforge");
            if (reforge != null)
            {
                reforge.Reset();
            }
            LegendKit.Shout(player, "legend_naegling_broken");
        }

        /// <summary>
        /// The power of a held legendary by its name in the loaded definition.
        /// </summary>
        private static T Power<T>(Legend legend, string name) where T : class
        {
            return LegendLibrary.StateOf<T>(legend, name);
        }

        /// <summary>
        /// Returns whether the local player's weapon is a legendary with one of
        /// these powers.
        /// </summary>
        /// <param name="who"></param>
        /// <param name="held"></param>
        /// <param name="legend"></param>
        /// <returns></returns>
        private static bool Mine(Humanoid who, out ItemDrop.ItemData held, out Legend legend)
        {
            held = null;
            legend = null;
            // Only the local player's hammer is tracked, since all the per-swing state here is
            // static and single.
            if (who == null || who != Player.m_localPlayer)
            {
                return false;
            }
            held = who.GetCurrentWeapon();
            legend = held != null ? SupporterLegendaries.Of(held) : null;
            return legend != null && (Power<Overtax>(legend, "overtax") != null
                || Power<ShardBurst>(legend, "shard_burst") != null
                || Power<Hondgemot>(legend, "hondgemot") != null
                || Power<Reforge>(legend, "reforge") != null
                || Power<WyrmHead>(legend, "wyrm_head") != null);
        }

        /// <summary>
        /// Counts a gathering swing down and forgets it if the player puts the
        /// hammer away.
        /// </summary>
        internal static void Tick()
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }
            ItemDrop.ItemData held;
            Legend legend;
            if (!Mine(player, out held, out legend))
            {
                // Putting the hammer away drops a held key and any gathering swing, so nothing
                // fires after the weapon changes.
                _keyHeld = 0f;
                _saidReady = false;
                if (_busy != null)
                {
                    _busy.Forget();
                    _busy = null;
                }
                return;
            }
            try
            {
                // A lapsed wyrm swing is settled before anything else so a nail made whole for it
                // breaks again even if the key is not touched.
                Power<WyrmHead>(legend, "wyrm_head")?.Lapse(player, legend);
                Overtax overtax = Power<Overtax>(legend, "overtax");
                // Tick returns true only once, on the frame the wind-up completes, because it
                // clears the end time as it does.
                if (overtax != null && overtax.Tick(player, held, legend))
                {
                    overtax.Swing(player, held, legend);
                }
                Special(player, held, legend, overtax);
            }
            catch (Exception ex)
            {
                LegendKit.Warn("the nailed hammer lost its count", ex);
            }
        }

        /// <summary>
        /// Holds the special key down and looses the wyrm strike once it has
        /// been held long enough.
        /// </summary>
        /// <param name="player"></param>
        /// <param name="held"></param>
        /// <param name="legend"></param>
        /// <param name="tax"></param>
        private static void Special(Player player, ItemDrop.ItemData held, Legend legend, Overtax tax)
        {
            WyrmHead wyrm = Power<WyrmHead>(legend, "wyrm_head");
            if (wyrm == null)
            {
                _keyHeld = 0f;
                return;
            }
            // The key only charges while the player is free and no overhead swing is gathering or
            // armed, so the two powers never overlap.
            bool idle = !player.IsDead()
                && !player.InAttack()
                && !player.IsSwimming()
                && !player.IsTeleporting()
                && !player.IsStaggering()
                && !LegendKit.Busy(player)
                && (tax == null || (!tax.Gathering && !tax.Armed));
            // When the gate refuses, the held time and the spoken cue restart, so the key must be
            // held a full span again.
            if (!LegendHold.Gate(player, "Naegling", idle, wyrm.Ready && !wyrm.Armed, "the Overtax swing is gathering"))
            {
                _keyHeld = 0f;
                _saidReady = false;
                return;
            }
            _keyHeld += Time.deltaTime;
            wyrm.Hum(player, legend, _keyHeld);
            // The hold is never shorter than 0.2 s, e.g. a Hold of 1.3 speaks at 0.65 s and fires
            // at 1.3 s.
            float wind = Mathf.Max(0.2f, wyrm.Hold);
            if (!_saidReady && _keyHeld >= wind * 0.5f)
            {
                _saidReady = true;
                LegendKit.Say(player, "legend_naegling_wyrm_rising");
            }
            if (_keyHeld < wind)
            {
                return;
            }
            // The counter is cleared before loosing so a held key does not fire again on the next
            // frame.
            _keyHeld = 0f;
            _saidReady = false;
            bool began = wyrm.Loose(player, held, legend);
            LegendHold.Loosed("Naegling", began);
            if (began)
            {
                LegendCharge.Spend();
            }
        }

        /// <summary>
        /// Turns a secondary swing of a whole nail into the Overtax wind-up,
        /// and refuses any swing while a called blow is away.
        /// </summary>
        /// <param name="__instance"></param>
        /// <param name="secondaryAttack"></param>
        /// <param name="__result"></param>
        /// <returns></returns>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack), new Type[] { typeof(Character), typeof(bool) })]
        private static bool Gather(Humanoid __instance, bool secondaryAttack, ref bool __result)
        {
            // Swings started through Through pass unchanged, or the power's own StartAttack call
            // would be refused by this guard.
            if (_through || __instance == null || __instance != Player.m_localPlayer || !Mine(__instance, out ItemDrop.ItemData held, out Legend legend))
            {
                return true;
            }
            Overtax tax = Power<Overtax>(legend, "overtax");
            WyrmHead wyrm = Power<WyrmHead>(legend, "wyrm_head");
            // While a called blow waits for its trigger, any new swing is refused with a false
            // result.
            if ((tax != null && (tax.Gathering || tax.Armed)) || (wyrm != null && wyrm.Armed))
            {
                // A second swing must not stand on top of the one in the air.
                __result = false;
                return false;
            }
            // A broken nail keeps the vanilla secondary swing.
            if (!secondaryAttack || tax == null || Broken(legend) || !LegendStates.Knows(legend))
            {
                return true;
            }
            Player player = __instance as Player;
            if (player == null)
            {
                return true;
            }
            // From here the vanilla secondary is replaced by the wind-up, so the call always
            // reports no attack started.
            __result = false;
            if (player.InAttack())
            {
                return false;
            }
            try
            {
                tax.Begin(player, held, legend);
                // Only a wind-up that actually began is remembered, so Tick can cancel it if the
                // hammer is put away.
                _busy = tax.Gathering ? tax : null;
            }
            catch (Exception ex)
            {
                LegendKit.Warn("the nailed hammer would not gather", ex);
            }
            return false;
        }

        /// <summary>
        /// The attack a secondary swing began, remembered so its trigger can
        /// be told apart.
        /// </summary>
        /// <param name="__instance"></param>
        /// <param name="secondaryAttack"></param>
        /// <param name="__result"></param>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack), new Type[] { typeof(Character), typeof(bool) })]
        private static void Begun(Humanoid __instance, bool secondaryAttack, bool __result)
        {
            // The attack is only remembered when a secondary swing truly started for this hammer.
            if (!__result || !secondaryAttack || CurrentAttack == null || !Mine(__instance, out ItemDrop.ItemData held, out Legend legend))
            {
                return;
            }
            _secondary = CurrentAttack(__instance);
        }

        /// <summary>
        /// Lands the armed wyrm strike or overhead blow on the secondary
        /// swing's trigger, and the shard and nail powers on a basic swing.
        /// </summary>
        /// <param name="__instance"></param>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Attack), nameof(Attack.OnAttackTrigger))]
        private static void Trigger(Attack __instance)
        {
            if (__instance == null || AttackOwner == null || AttackWeapon == null)
            {
                return;
            }
            Humanoid owner = AttackOwner(__instance);
            // The trigger must belong to the attack of the held hammer, so a trigger from another
            // weapon's attack is ignored.
            if (owner == null || owner != Player.m_localPlayer || !Mine(owner, out ItemDrop.ItemData held, out Legend legend) || AttackWeapon(__instance) != held)
            {
                return;
            }
            Player player = owner as Player;
            try
            {
                ShardBurst burst = Power<ShardBurst>(legend, "shard_burst");
                // The secondary trigger is consumed once; it lands the wyrm strike before the
                // overhead, and with neither armed it falls back to the shard burst.
                if (__instance == _secondary)
                {
                    _secondary = null;
                    WyrmHead wyrmHead = Power<WyrmHead>(legend, "wyrm_head");
                    if (wyrmHead != null && wyrmHead.Armed)
                    {
                        wyrmHead.Strike(player, held, legend);
                        return;
                    }
                    Overtax tax = Power<Overtax>(legend, "overtax");
                    if (tax != null && tax.Armed)
                    {
                        tax.Blow(player, held, legend);
                        return;
                    }
                    burst?.Loose(player, held, legend);
                    return;
                }
                // Projectile attacks skip the basic-swing powers.
                if (__instance.m_attackType == Attack.AttackType.Projectile)
                {
                    return;
                }
                burst?.Loose(player, held, legend);
                Hondgemot nail = Power<Hondgemot>(legend, "hondgemot");
                if (nail != null)
                {
                    nail.Swung(player, held, legend);
                }
            }
            catch (Exception ex)
            {
                LegendKit.Warn("the nailed hammer would not swing", ex);
            }
        }

        /// <summary>
        /// Remembers whether a melee hit about to be dealt is the local
        /// player's with the nailed hammer.
        /// </summary>
        /// <param name="__instance"></param>
        /// <param name="hit"></param>
        /// <param name="__state"></param>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
        private static void Weigh(Character __instance, HitData hit, out bool __state)
        {
            __state = false;
            // Only live non-player targets hit in melee are weighed, and the result is handed to
            // the postfix through __state.
            if (__instance == null || hit == null || __instance.IsPlayer() || __instance.IsDead() || hit.m_ranged)
            {
                return;
            }
            Player player = Player.m_localPlayer;
            __state = player != null && GameAccess.ByLocal(hit, player) && Mine(player, out ItemDrop.ItemData held, out Legend legend);
        }

        /// <summary>
        /// Counts a landed blow of the hammer towards the reforge, once per
        /// attack however many it strikes.
        /// </summary>
        /// <param name="__instance"></param>
        /// <param name="hit"></param>
        /// <param name="__state"></param>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
        private static void Landed(Character __instance, HitData hit, bool __state)
        {
            if (!__state || __instance == null || hit == null)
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
                Attack blow = CurrentAttack != null ? CurrentAttack(player) : null;
                // Several victims of one attack call Damage repeatedly; only the first with a new
                // attack is passed on.
                if (blow == null || blow == _lastLanded)
                {
                    return;
                }
                _lastLanded = blow;
                Reforge reforge = Power<Reforge>(legend, "reforge");
                if (reforge != null)
                {
                    reforge.Landed(player, held, legend, blow);
                }
            }
            catch (Exception ex)
            {
                LegendKit.Warn("the nailed hammer lost a blow", ex);
            }
        }

        /// <summary>
        /// Lifts the damage of a reforged nail by the reforge's factor.
        /// </summary>
        /// <param name="__instance"></param>
        /// <param name="__result"></param>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetDamage), new Type[] { typeof(int), typeof(float) })]
        private static void Tempered(ItemDrop.ItemData __instance, ref HitData.DamageTypes __result)
        {
            // With no reforges in this world the factor would be 1, so the lookup is skipped.
            if (__instance == null || Reforge.Cycles <= 0)
            {
                return;
            }
            Legend legend = SupporterLegendaries.Of(__instance.m_shared);
            Reforge reforge = legend == null ? null : Power<Reforge>(legend, "reforge");
            if (reforge != null)
            {
                __result.Modify(reforge.Factor());
            }
        }

        /// <summary>
        /// Clears what a life left behind when the player spawns.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
        private static void Woke()
        {
            // Every piece of static state and every power's timers are cleared on spawn, so
            // nothing armed or counted survives a death.
            _secondary = null;
            _lastLanded = null;
            _keyHeld = 0f;
            _saidReady = false;
            _through = false;
            _busy = null;
            foreach (Legend legend in SupporterLegendaries.All)
            {
                Power<Overtax>(legend, "overtax")?.Forget();
                Power<Hondgemot>(legend, "hondgemot")?.Forget();
                Power<Reforge>(legend, "reforge")?.Forget();
                Power<WyrmHead>(legend, "wyrm_head")?.Forget();
            }
        }

        /// <summary>
        /// Who swings an attack, and with what.
        /// </summary>
        private static readonly AccessTools.FieldRef<Attack, Humanoid> AttackOwner =
            SafeAccess.FieldRef<Attack, Humanoid>("m_character");
        private static readonly AccessTools.FieldRef<Attack, ItemDrop.ItemData> AttackWeapon =
            SafeAccess.FieldRef<Attack, ItemDrop.ItemData>("m_weapon");
        /// <summary>What a humanoid is doing right now, so a landed blow can
        /// carry its own attack with it.</summary>
        private static readonly AccessTools.FieldRef<Humanoid, Attack> CurrentAttack =
            SafeAccess.FieldRef<Humanoid, Attack>("m_currentAttack");
        /// <summary>
        /// The instance the visible equipment holds in the right hand.
        /// </summary>
        private static readonly AccessTools.FieldRef<VisEquipment, GameObject> RightInstance =
            SafeAccess.FieldRef<VisEquipment, GameObject>("m_rightItemInstance");
    }
}
